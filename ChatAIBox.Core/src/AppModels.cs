/*
 * Two immutable records: a titled source link and the result of a manual compression.
 */
namespace ChatAIBox.Core;

public sealed record Source(string Title, string Url);
public sealed record ManualCompressionResult(string BackupPath, int Covered, bool Queued = false);

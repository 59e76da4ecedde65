/*
 * Declares records for context coverage progress and for prepared messages with their summary
 * cache and token estimate.
 */
using System.Text.Json.Nodes;

namespace ChatAIBox.Core;

public sealed record ContextProgress(int Covered, int Total, int Offset = 0, int TotalCharacters = 0);
public sealed record PreparedContext(JsonArray Messages, ContextSummary Cache, int Compressed, int EstimatedTokens)
{
    /// <summary>Shown under the reply once a run folded older messages into the summary.</summary>
    public string ContextInfo => Compressed > 0 ? $"已压缩 {Compressed} 条历史 · 约 {EstimatedTokens} tokens" : "";
}

/*
 * Fixed size limits; the sync code uses MaxEnvelopeBytes for payload bytes and MaxRecords for
 * inventory entries.
 */
namespace ChatAIBox.Core;

public static class Limits
{
	public const int MaxEnvelopeBytes = 100663296;
	public const int ChatOutput = 24576;
	public const int SummaryOutput = 81920;
	public const int SummaryCharacters = 1_000_000;
	public const int ContextBudget = 1_019_904;
	public const int MaxRecords = 30_000;
}

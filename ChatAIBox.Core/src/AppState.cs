/*
 * Defines immutable records for the client's saved state and for one AI provider's settings;
 * provider properties that are not set fall back to the defaults below.
 */
namespace ChatAIBox.Core;

public sealed record PendingChatReplacement(string ChatId, string PairingHash, string Token);
/// <summary>
/// Omitting PendingReplacements leaves it null, not an empty array.
/// </summary>
public sealed record AppState(
    int Schema,
    string DeviceId,
    ChatRecord[] Records,
    PendingChatReplacement[]? PendingReplacements = null);
public sealed record Provider
{
    public string Id { get; init; } = "deepseek";
    public string Name { get; init; } = "DeepSeek";
    public string BaseUrl { get; init; } = "https://api.deepseek.com";
    public string ApiKey { get; init; } = "";
    /// <summary>
    /// Nullable, so an explicit null replaces the two-model default.
    /// </summary>
    public string[]? Models { get; init; } = ["deepseek-flash", "deepseek-v4-pro"];
    public bool Vision { get; init; } = true;
    public bool Search { get; init; } = true;
    public string Thinking { get; init; } = "deepseek";
    public int ContextWindow { get; init; } = 1048576;
    public int MaxOutputTokens { get; init; } = 393216;
    public string AsrModel { get; init; } = "";
}

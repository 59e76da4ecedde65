/*
 * Holds one user's settings as an immutable record whose properties carry defaults, so any value
 * not supplied keeps its initializer. Provider resolves a provider id, falling back to
 * ActiveProviderId when none is passed. The built-in id "deepseek" yields a Provider carrying only
 * the top-level ApiKey. Any other id is looked up in Providers, and an unknown id throws
 * InvalidDataException.
 */
using System.Linq;
using System.Security.Cryptography;

namespace ChatAIBox.Core;

public sealed record Settings
{
    public string ApiKey { get; init; } = "";
    public string Model { get; init; } = "deepseek-flash";
    public string Proxy { get; init; } = "";
    public bool SyncEnabled { get; init; }
    /// <summary>
    /// Each instance that does not set this gets its own 32 random bytes, written as 64 lowercase
    /// hex characters, so two default Settings never share a key.
    /// </summary>
    public string SyncKey { get; init; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public int Port { get; init; } = 39281;
    public string PeerAddress { get; init; } = "";
    public string SyncMode { get; init; } = "relay"; // relay | direct
    public string RelayUrl { get; init; } = "";
    public string RelayAccessKey { get; init; } = "";
    public bool AutoCompress { get; init; } = true;
    public int ContextBudget { get; init; } = Limits.ContextBudget;
    public Provider[] Providers { get; init; } = [];
    public string ActiveProviderId { get; init; } = "deepseek";
    public string Theme { get; init; } = "system"; // system | light | dark
    public string WindowBackdrop { get; init; } = "acrylic"; // system | acrylic | opaque
    public double FontSize { get; init; } = 15;
    public string FontFamily { get; init; } = "HarmonyOS Sans SC";
    public string FontScope { get; init; } = "all";
    public bool FontCode { get; init; }
    public string FontFileId { get; init; } = "";
    public string FontFileName { get; init; } = "";
    public string BackgroundId { get; init; } = "";
    public string BackgroundName { get; init; } = "";
    public int BackgroundOpacity { get; init; } = 55;
    public int BackgroundBlur { get; init; } = 12;
    public string TtsVoice { get; init; } = "zh-CN-XiaoxiaoNeural";
    public int TtsRate { get; init; }

    /// <summary>
    /// For example, Provider("x") with no entry whose Id is "x" throws rather than returning null,
    /// so callers need no null check.
    /// </summary>
    public Provider Provider(string? id = null)
        => (id ?? ActiveProviderId) == "deepseek"
            ? new Provider { ApiKey = ApiKey }
            : Providers.FirstOrDefault(p => p.Id == (id ?? ActiveProviderId))
                ?? throw new InvalidDataException("提供方尚未配置");
}

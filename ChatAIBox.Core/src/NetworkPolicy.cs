/*
 * Checks user-supplied addresses and settings, throwing InvalidDataException with a user-facing
 * message at the first failure, and turns relay and peer addresses into endpoint URIs. Proxy picks
 * the proxy string, WebProxy checks it and builds the proxy object, and Client builds an
 * HttpClient on it. Validate applies the same address checks to a whole Settings, plus ranges for
 * ports, model names, appearance and providers.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace ChatAIBox.Core;

public static partial class NetworkPolicy
{
    /// <summary>Longest reply or reasoning text kept in one stored message; two of them stay within the record limit.</summary>
    public const int MaxStoredTextLength = 1_000_000;
    public static Uri RelayUri(string text, bool localTest = false)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "https" && !(localTest && uri.Scheme == "http" && uri.IsLoopback)) ||
            !string.IsNullOrEmpty(uri.UserInfo) || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("转发地址必须是 HTTPS，不含账号、参数或片段");
        // TrimEnd keeps a trailing slash from producing "//relay".
        return new Uri((uri.Scheme == "https" ? "wss" : "ws") + "://" + uri.Authority + uri.AbsolutePath.TrimEnd('/') + "/relay");
    }
    /// <summary>
    /// Accepts 32 to 256 letters, digits, underscores or hyphens, anchored so no other character
    /// may appear.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{32,256}$", RegexOptions.CultureInvariant)]
    private static partial Regex AccessKeyPattern();

    public static Uri PeerUri(string address, int port)
    {
        // Only an IPv6 literal without a zone suffix ('%') passes, with a port from 1024 to 65535;
        // IPv4 addresses are rejected.
        if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6 || address.Contains('%') || port is < 1024 or > 65535)
            throw new InvalidDataException("请输入完整 IPv6 地址和 1024–65535 端口");
        return new Uri($"http://[{ip}]:{port}/sync");
    }

    /// <summary>
    /// A configured proxy always wins. When it is empty and desktop is true, HTTPS_PROXY is tried,
    /// then HTTP_PROXY, then "". When desktop is false, the configured value is returned even if
    /// empty.
    /// </summary>
    public static string Proxy(Settings settings, bool desktop) => string.IsNullOrEmpty(settings.Proxy) && desktop
        ? Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? Environment.GetEnvironmentVariable("HTTP_PROXY") ?? ""
        : settings.Proxy;

    public static IWebProxy? WebProxy(string proxy)
    {
        if (string.IsNullOrEmpty(proxy)) return null;
        // Only a loopback http proxy without credentials is allowed. Client also calls this, so
        // passing it any other proxy string throws.
        if (!Uri.TryCreate(proxy, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback ||
            uri.UserInfo.Length != 0 || uri.Port is < 1 or > 65535)
            throw new InvalidDataException("代理应为本机 HTTP 地址");
        return new WebProxy(uri) { BypassProxyOnLocal = false,
            BypassList = ["^https?://localhost(?::|/|$)", "^https?://127\\.0\\.0\\.1(?::|/|$)", @"^https?://\[::1\](?::|/|$)"] };
    }

    /// <summary>
    /// An empty proxy turns proxying off. Redirects are not followed, connecting gives up after 15
    /// seconds, and a whole request defaults to 30 minutes.
    /// </summary>
    public static HttpClient Client(string proxy, TimeSpan? timeout = null) => new(new SocketsHttpHandler
    {
        UseProxy = !string.IsNullOrEmpty(proxy), Proxy = WebProxy(proxy), AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    }) { Timeout = timeout ?? TimeSpan.FromMinutes(30) };

    public static void Validate(Settings settings)
    {
        // Called only for its check: an unusable sync key throws here before any other field is
        // examined.
        _ = SyncCrypto.Key(settings.SyncKey);
        if (settings.Port is < 1024 or > 65535 || settings.Model.Length > 160 || settings.Model.Length == 0)
            throw new InvalidDataException("模型或同步端口无效");
        if (settings.SyncMode is not ("relay" or "direct")) throw new InvalidDataException("同步方式无效");
        if (settings.RelayAccessKey.Length > 0 && !AccessKeyPattern().IsMatch(settings.RelayAccessKey))
            throw new InvalidDataException("服务器访问密钥格式无效");
        // An empty RelayUrl passes unless relay sync is enabled, in which case RelayUri rejects
        // it.
        if (settings.RelayUrl.Length > 0 || settings.SyncEnabled && settings.SyncMode == "relay") RelayUri(settings.RelayUrl);
        if (settings.Proxy.Length > 0) WebProxy(settings.Proxy);
        if (settings.Theme is not ("system" or "light" or "dark") ||
            settings.WindowBackdrop is not ("system" or "acrylic" or "opaque")) throw new InvalidDataException("外观选项无效");
        var ids = new HashSet<string>();
        if (settings.Providers.Length > 30) throw new InvalidDataException("提供方过多");
        foreach (var p in settings.Providers)
        {
            // "deepseek" is reserved because Provider() answers that id with the built-in
            // provider, so a custom entry under it would never be reached. Duplicates are caught
            // by HashSet.Add returning false.
            if (!ids.Add(p.Id) || p.Id.Length > 160 || p.Id.Length == 0 || p.Id == "deepseek")
                throw new InvalidDataException("提供方 ID 无效");
            // Same rule as for the relay: https, or http only on loopback, with no credentials,
            // query or fragment.
            if (!Uri.TryCreate(p.BaseUrl, UriKind.Absolute, out var baseUri) || (baseUri.Scheme != "https" && (baseUri.Scheme != "http" || !baseUri.IsLoopback)) ||
                baseUri.UserInfo.Length > 0 || baseUri.Query.Length > 0 || baseUri.Fragment.Length > 0)
                throw new InvalidDataException("提供方地址必须使用 HTTPS");
            if (p.Models.Length > 100 || p.Models.Length == 0 || p.Models.Any(m => string.IsNullOrWhiteSpace(m) || m.Length > 160) ||
                p.ContextWindow is < 4096 or > 2097152 || p.MaxOutputTokens is < 256 or > 393216 ||
                p.Thinking is not ("deepseek" or "effort" or "none"))
                throw new InvalidDataException("提供方模型配置无效");
        }
    }
}

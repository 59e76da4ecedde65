/*
 * Sends chat requests to a provider's /chat/completions endpoint, either waiting for one JSON
 * reply or relaying a server-sent event stream, and also fetches DeepSeek share content. Each chat
 * request first goes through Adapt, which copies the body and strips fields the chosen provider
 * does not take. It then goes through ChatRequest, which adds the bearer key. Replies pass
 * CheckAsync, which turns error statuses into readable exceptions, and ReadLimitedAsync, which
 * caps how much body is buffered; MediaClient reuses both helpers. Settings are read fresh on each
 * call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace ChatAIBox.Core;

public sealed class ModelClient
{
    private readonly Func<Settings> get;
    private readonly bool desktop;
    public ModelClient(Func<Settings> getSettings, bool desktop) { get = getSettings; this.desktop = desktop; }

    public static JsonObject Adapt(JsonObject body, Provider provider, bool stream)
    {
        // A deep copy, so the caller's body stays untouched.
        var request = (JsonObject)body.DeepClone();
        request["stream"] = stream;
        // Everything inside runs only for providers other than deepseek, whose body passes through
        // with just stream set.
        if (provider.Id != "deepseek")
        {
            request.Remove("stream_options");
            // Effort mode maps thinking.type: enabled becomes reasoning_effort high, anything
            // else, including absent, becomes none. The thinking object is then dropped.
            if (provider.Thinking == "effort") { request["reasoning_effort"] = request["thinking"]?["type"]?.ToString() == "enabled" ? "high" : "none"; request.Remove("thinking"); }
            else if (provider.Thinking != "deepseek") request.Remove("thinking");
            if (!provider.Search) { request.Remove("tools"); request.Remove("web_search_options"); }
        }
        return request;
    }

    public async Task<JsonObject> CompleteAsync(JsonObject body, string? providerId, CancellationToken token)
    {
        var s = get(); var provider = s.Provider(providerId);
        using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop));
        using var request = ChatRequest(provider, Adapt(body, provider, false));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        await CheckAsync(response, token).ConfigureAwait(false);
        // The reply must parse to a JSON object within 16,000,000 bytes.
        return JsonNode.Parse(await ReadLimitedAsync(response, 16_000_000, token).ConfigureAwait(false))?.AsObject() ?? throw new InvalidDataException("模型返回内容无效");
    }

    public Task StreamAsync(JsonObject body, string? providerId, ChatStream stream, CancellationToken token)
        => StreamAsync(body, providerId, text => { stream.Feed(text); return Task.CompletedTask; }, stream, token);

    /// <summary>
    /// Builds the request from the prepared messages and streams it. Each raw chunk is parsed here
    /// first, so error frames stop the run, then handed to content; new or changed search traces
    /// are reported, and live snapshots that changed are handed to checkpoint, with deferContext
    /// at most every five seconds instead of after every chunk, and once more at the end.
    /// </summary>
    public async Task StreamAsync(JsonArray messages, string model, Provider provider, Func<string, Task> content,
        Func<string, string, Task> searching, Func<string, bool, Task> searched, Func<SearchVerify, Task> verify,
        Func<Task<(string Content, string Reasoning, Source[] Sources, SearchTrace[] Searches)?>> live, CancellationToken token,
        Func<string, Source[], SearchTrace[], Task> checkpoint, bool deferContext = false, bool thinking = true, bool web = false)
    {
        var body = new JsonObject
        {
            ["model"] = model, ["messages"] = messages.DeepClone(), ["max_tokens"] = provider.MaxOutputTokens,
            ["stream_options"] = new JsonObject { ["include_usage"] = true },
            ["thinking"] = new JsonObject { ["type"] = thinking ? "enabled" : "disabled" }
        };
        if (web) { body["tools"] = new JsonArray(new JsonObject { ["type"] = "web_search" }); body["web_search_options"] = new JsonObject(); }
        var parser = new ChatStream();
        var reported = new Dictionary<string, string>();
        var saved = System.Diagnostics.Stopwatch.StartNew();
        await StreamAsync(body, provider.Id, async text =>
        {
            parser.Feed(text);
            await content(text).ConfigureAwait(false);
            foreach (var trace in parser.Searches.Where(t => !reported.TryGetValue(t.Id, out var status) || status != t.Status))
            {
                reported[trace.Id] = trace.Status;
                var query = trace.Queries.FirstOrDefault() ?? "";
                if (trace.Kind == "verify") await verify(new(trace.Queries)).ConfigureAwait(false);
                else if (trace.Status == "searching") await searching(trace.Kind, query).ConfigureAwait(false);
                else await searched(trace.Url ?? query, trace.Status == "completed").ConfigureAwait(false);
            }
            if (deferContext && saved.Elapsed < TimeSpan.FromSeconds(5)) return;
            saved.Restart();
            if (await live().ConfigureAwait(false) is { } snapshot) await checkpoint(snapshot.Content, snapshot.Sources, snapshot.Searches).ConfigureAwait(false);
        }, parser, token).ConfigureAwait(false);
        // The last snapshot is always handed on, so a deferred checkpoint is never lost.
        if (await live().ConfigureAwait(false) is { } last) await checkpoint(last.Content, last.Sources, last.Searches).ConfigureAwait(false);
    }

    private async Task StreamAsync(JsonObject body, string? providerId, Func<string, Task> feed, ChatStream stream, CancellationToken token)
    {
        var s = get(); var provider = s.Provider(providerId);
        using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A hard 30-minute cap on the whole stream, on top of the caller's token.
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        using var request = ChatRequest(provider, Adapt(body, provider, true));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        await CheckAsync(response, timeout.Token).ConfigureAwait(false);
        // Checked after CheckAsync, so error statuses are reported first.
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream") throw new InvalidDataException("服务器没有返回 SSE 流式数据");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // The decoder throws on malformed UTF-8 instead of substituting characters.
        using var reader = new StreamReader(input, new UTF8Encoding(false, true));
        var chars = new char[8192];
        var size = 0;
        while (true)
        {
            var count = await reader.ReadAsync(chars.AsMemory(), timeout.Token).ConfigureAwait(false);
            if (count == 0) break;
            // This cap counts decoded characters, unlike ReadLimitedAsync, which counts bytes.
            size += count;
            if (size > 16_000_000) throw new InvalidDataException("模型返回内容过大");
            // Chunks go out as read, so one Feed call may hold part of an event or several events.
            await feed(new string(chars, 0, count)).ConfigureAwait(false);
        }
        // Reached only on a clean end of stream; exceptions and cancellation skip it.
        stream.Finish();
    }

    /// <summary>
    /// One JSON request to the provider's chat endpoint (path names it as the OpenAI form spells it),
    /// tried up to three times on network or server errors; retry hears about each new attempt.
    /// </summary>
    public async Task<JsonObject> SendJsonAsync(string? providerId, string path, JsonObject body, CancellationToken token, Action<string>? retry = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await CompleteAsync(body, providerId, token).ConfigureAwait(false); }
            catch (Exception error) when (attempt < 3 && !token.IsCancellationRequested && error is IOException or HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError or HttpStatusCode.TooManyRequests })
            {
                retry?.Invoke($"请求失败，正在重试（{attempt}/2）…");
                await Task.Delay(TimeSpan.FromSeconds(attempt), token).ConfigureAwait(false);
            }
        }
    }

    private static HttpRequestMessage ChatRequest(Provider provider, JsonObject body)
    {
        // Checked here so that no request is built without a key.
        if (string.IsNullOrEmpty(provider.ApiKey)) throw new InvalidDataException("请先填写当前提供方的 API Key");
        return new HttpRequestMessage(HttpMethod.Post, provider.BaseUrl.TrimEnd('/') + "/chat/completions") { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), Headers = { Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey) } };
    }

    internal static async Task CheckAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        // Only 400 and 413 bodies are inspected, up to 64 KiB; a larger body throws the size error
        // instead. A match on context-length wording yields an exception whose message starts with
        // CONTEXT_LIMIT:.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge && Regex.IsMatch(await ReadLimitedAsync(response, 65536, token).ConfigureAwait(false), "context_length|context.*(length|window|limit)|maximum context", RegexOptions.IgnoreCase))
            throw new InvalidDataException("CONTEXT_LIMIT: 模型上下文已达到上限");
        // 401, 402 and 429 get specific messages. Every other failure reports its numeric status,
        // and the status code travels on the exception.
        var message = response.StatusCode switch { HttpStatusCode.Unauthorized => "API Key 无效", HttpStatusCode.PaymentRequired => "模型服务余额不足", HttpStatusCode.TooManyRequests => "请求过于频繁，请稍后再试", _ => $"请求失败（HTTP {(int)response.StatusCode}）" };
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    // Decoding here is lenient, unlike the strict stream reader in StreamAsync.
    internal static async Task<string> ReadLimitedAsync(HttpResponseMessage response, int limit, CancellationToken token)
        => Encoding.UTF8.GetString(await ReadLimitedBytesAsync(response, limit, token).ConfigureAwait(false));

    internal static async Task<byte[]> ReadLimitedBytesAsync(HttpResponseMessage response, int limit, CancellationToken token)
    {
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[32768];
        int count;
        while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // Checked before writing: with a limit of 65,536, two full 32 KiB reads pass and any
            // further byte throws.
            if (output.Length + count > limit) throw new InvalidDataException("返回内容过大");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    public async Task<JsonObject> ShareAsync(string link, CancellationToken token)
    {
        // Accepts only https links to chat.deepseek.com on the default port, with no user info.
        // The path must be /share/ plus 5 to 128 letters, digits, underscores or hyphens, with an
        // optional trailing slash.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "chat.deepseek.com" || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || !Regex.IsMatch(uri.AbsolutePath, "^/share/[a-zA-Z0-9_-]{5,128}/?$")) throw new InvalidDataException("仅支持官方 DeepSeek HTTPS 分享链接");
        // The trailing slash is removed first, so /share/abc12/ still yields abc12.
        var id = uri.AbsolutePath.TrimEnd('/').Split('/')[^1];
        var s = get(); using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop));
        // The request goes to a fixed API address built from the id, not to the link itself. The
        // id is escaped even though the pattern already limits its characters.
        using var response = await client.GetAsync("https://chat.deepseek.com/api/v0/share/content?share_id=" + Uri.EscapeDataString(id), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        await CheckAsync(response, token).ConfigureAwait(false);
        // The object is returned as parsed; reading its code and data fields is left to the
        // caller.
        return JsonNode.Parse(await ReadLimitedAsync(response, 16_000_000, token).ConfigureAwait(false))?.AsObject() ?? throw new InvalidDataException("分享数据无效");
    }
}

/*
 * Sends recorded audio for transcription, asks for text read aloud as MP3 and downloads images
 * from HTTPS addresses. Each call builds its own HttpClient from NetworkPolicy, using the current
 * settings and the desktop flag. Every path caps payloads at 8 MiB: outgoing audio, and on the way
 * in the transcription reply, the speech and the image bytes. Failures surface as
 * InvalidDataException for bad input or content, and as IOException for a non-success status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ChatAIBox.Core;

public sealed class MediaClient
{
    /// <summary>
    /// Invoked on every request, so settings edits take effect on the next call.
    /// </summary>
    private readonly Func<Settings> get;
    private readonly bool desktop;
    public MediaClient(Func<Settings> getSettings, bool desktop) { get = getSettings; this.desktop = desktop; }

    public async Task<string> TranscribeAsync(byte[] bytes, string mime, CancellationToken token)
    {
        // Empty audio is rejected too; the upper limit is 8,388,608 bytes.
        if (bytes.Length is > 8 * 1024 * 1024 or 0) throw new InvalidDataException("音频应小于 8 MiB");
        var s = get();
        var provider = s.Provider(null);
        if (provider.ApiKey.Length == 0) throw new InvalidDataException("请先填写语音服务 API Key");
        using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop), TimeSpan.FromMinutes(3));
        // The deepseek provider goes to a fixed ASR endpoint; any other provider appends
        // /audio/transcriptions to its base URL.
        using var request = new HttpRequestMessage(HttpMethod.Post, provider.Id == "deepseek" ? "https://api.deepseek.com/v1/tools/asr" : provider.BaseUrl.TrimEnd('/') + "/audio/transcriptions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);
        var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(bytes); content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        // The file extension follows the MIME type: audio/ogg gives .ogg, and anything else gives
        // .wav.
        form.Add(content, "file", mime == "audio/ogg" ? "recording.ogg" : "recording.wav");
        // Only non-deepseek endpoints get a model field, which defaults to whisper-1 when none is
        // set.
        if (provider.Id != "deepseek") form.Add(new StringContent(provider.AsrModel.Length > 0 ? provider.AsrModel : "whisper-1"), "model");
        request.Content = form;
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new IOException($"语音识别失败（HTTP {(int)response.StatusCode}）");
        var text = await ModelClient.ReadLimitedAsync(response, 8 * 1024 * 1024, token).ConfigureAwait(false);
        // The reply must be JSON whose text field is a string.
        return JsonNode.Parse(text)?["text"]?.GetValue<string>() ?? throw new InvalidDataException("语音识别没有返回文字");
    }

    /// <summary>
    /// Asks the active provider's speech endpoint for the text read aloud as MP3, in the voice and
    /// at the rate the settings give (TtsRate is a percentage: 20 reads at 1.2 times the speed).
    /// </summary>
    public async Task<byte[]> SynthesizeAsync(string text, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("没有可朗读的文字");
        var s = get();
        var provider = s.Provider(null);
        if (provider.ApiKey.Length == 0) throw new InvalidDataException("请先填写语音服务 API Key");
        using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop), TimeSpan.FromMinutes(3));
        using var request = new HttpRequestMessage(HttpMethod.Post, provider.BaseUrl.TrimEnd('/') + "/audio/speech");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);
        var body = new JsonObject { ["input"] = text, ["voice"] = s.TtsVoice, ["speed"] = 1 + s.TtsRate / 100.0, ["response_format"] = "mp3" };
        request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new IOException($"语音合成失败（HTTP {(int)response.StatusCode}）");
        return await ModelClient.ReadLimitedBytesAsync(response, 8 * 1024 * 1024, token).ConfigureAwait(false);
    }

    public async Task<(byte[] Bytes, string Mime)> FetchImageAsync(string address, CancellationToken token)
    {
        // Refuses non-HTTPS links, links with user info, loopback host names and hosts written as
        // literal IP addresses.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0 || uri.IsLoopback || IPAddress.TryParse(uri.Host, out _)) throw new InvalidDataException("只支持普通 HTTPS 图片地址");
        var s = get();
        using var client = NetworkPolicy.Client(NetworkPolicy.Proxy(s, desktop), TimeSpan.FromSeconds(30));
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new IOException("图片加载失败");
        // The type comes from the response header, not from the bytes themselves.
        var mime = response.Content.Headers.ContentType?.MediaType ?? "";
        if (mime is not ("image/png" or "image/jpeg" or "image/webp" or "image/gif")) throw new InvalidDataException("仅支持 PNG/JPEG/WebP/GIF 图片");
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[32768];
        int count;
        while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so exactly 8 MiB passes and one more byte throws, after at
            // most one extra 32 KiB read.
            if (output.Length + count > 8 * 1024 * 1024) throw new InvalidDataException("图片超过8MiB");
            output.Write(buffer, 0, count);
        }
        return (output.ToArray(), mime);
    }
}

/*
 * Stand-in for the model provider's OpenAI-style HTTP API (which cannot be reached here), for the
 * tests and the example. POST {base}/chat/completions answers from the request it gets: the reply
 * repeats the last user message and counts the messages, as an SSE stream ending with
 * "data: [DONE]" when "stream" is true, else as one JSON reply, cut to max_completion_tokens or max_tokens. POST {base}/audio/transcriptions
 * reads the multipart upload and reports its size and model. POST {base}/audio/speech stands in for
 * a speech service: silent MP3 whose length follows the input and the speed. Listens on 127.0.0.1
 * at the given port.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ChatAIBox.Stubs;

public static class ModelServer
{
    public static WebApplication Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization.ToString() is not { Length: > 7 } auth || !auth.StartsWith("Bearer ")) return Results.Unauthorized();
            var body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())!.AsObject();
            var messages = body["messages"]!.AsArray();
            var last = messages.LastOrDefault(m => m?["role"]?.ToString() == "user")?["content"];
            var text = last is JsonArray parts ? string.Join(" ", parts.Select(p => p?["text"]?.ToString()).Where(t => t != null)) : last?.ToString() ?? "";
            var reply = $"Reply to \"{text}\" after {messages.Count} messages from {body["model"]}";
            // The output limit counts four characters a token.
            if ((body["max_completion_tokens"] ?? body["max_tokens"])?.GetValue<int>() * 4 is int limit && reply.Length > limit) reply = reply[..limit];
            if (body["stream"]?.GetValue<bool>() != true)
                return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } } });
            context.Response.ContentType = "text/event-stream";
            async Task Send(object delta, string? finish = null)
            {
                await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta, finish_reason = finish } } }) + "\n\n");
                await context.Response.Body.FlushAsync();
            }
            if (body["thinking"]?["type"]?.ToString() == "enabled") await Send(new { reasoning_content = $"Reading {messages.Count} messages. " });
            foreach (var word in reply.Split(' ')) await Send(new { content = word + " " });
            await Send(new { }, "stop");
            await context.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });
        app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            return file == null ? Results.BadRequest() : Results.Json(new { text = $"{file.Length} bytes of {file.ContentType} heard by {form["model"]}" });
        });
        // No synthesis: silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, mono; 417 bytes and
        // 26 ms each), eight a character of input at speed 1, fewer when faster.
        app.MapPost("/v1/audio/speech", async (HttpRequest request) =>
        {
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!.AsObject();
            var input = body["input"]?.ToString() ?? "";
            if (input.Length == 0) return Results.BadRequest();
            var frames = (int)Math.Ceiling(input.Length * 8 / (body["speed"]?.GetValue<double>() ?? 1));
            var audio = new byte[frames * 417];
            for (var i = 0; i < audio.Length; i += 417) new byte[] { 0xFF, 0xFB, 0x90, 0xC0 }.CopyTo(audio, i);
            return Results.Bytes(audio, "audio/mpeg");
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}

/*
 * Accumulates server-sent event text pushed through Feed and splits it at blank lines into frames
 * whose data lines are parsed as JSON chunks. Each chunk appends content and reasoning deltas,
 * replaces the source list, upserts search traces, records usage and finish reason, then raises
 * Updated. One lock guards the buffer and builders, so Feed, Finish and the text getters run one
 * at a time. Finish comes last: it parses any trailing frame and throws if [DONE] never arrived,
 * while the collected text stays readable.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChatAIBox.Core;

/// <summary>SSE parser that keeps content, reasoning, citations and usage usable even when the stream is interrupted.</summary>
public sealed partial class ChatStream
{
    /// <summary>
    /// Taken by Feed, Finish and the builder-backed getters; Updated handlers run while it is held.
    /// </summary>
    private readonly object sync = new();
    private string buffer = "";
    private readonly StringBuilder content = new(), reasoning = new();
    private readonly List<SearchTrace> searches = [];

    public string Content { get { lock (sync) return content.ToString(); } }
    public string Reasoning { get { lock (sync) return reasoning.ToString(); } }
    public int ReasoningLength { get { lock (sync) return reasoning.Length; } }
    public Source[] Sources { get; private set; } = [];
    public SearchTrace[] Searches { get { lock (sync) return [.. searches]; } }
    public string? FinishReason { get; private set; }
    public JsonObject? Usage { get; private set; }
    public bool Done { get; private set; }
    public event Action? Updated;

    [GeneratedRegex("""\r?\n\r?\n""", RegexOptions.CultureInvariant)]
    private static partial Regex Separator();

    public void Feed(string text)
    {
        lock (sync) FeedLocked(text);
    }

    private void FeedLocked(string text)
    {
        // The size check runs before splitting, so the limit counts the whole pending buffer,
        // including complete frames from this chunk.
        buffer += text;
        if (buffer.Length > 4_000_000) throw new InvalidDataException("流式数据帧过大");
        while (true)
        {
            // Example: buffer "data: a\r\n\r\ndata: b" yields frame "data: a" and keeps "data: b"
            // for the next call.
            var match = Separator().Match(buffer);
            if (!match.Success) break;
            var frame = buffer[..match.Index];
            buffer = buffer[(match.Index + match.Length)..];
            ParseEvent(frame);
        }
    }

    private void ParseEvent(string frame)
    {
        // Joins the frame's data: lines with newlines, dropping one optional space after the
        // colon; event: lines and comments are ignored.
        var data = string.Join('\n', frame.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.StartsWith("data:", StringComparison.Ordinal))
            .Select(l => l[5..].StartsWith(' ') ? l[6..] : l[5..]));
        if (data.Length == 0) return;
        if (data == "[DONE]") { Done = true; return; }
        // Frames after [DONE] are skipped rather than parsed.
        if (Done) return;
        var obj = JsonNode.Parse(data)?.AsObject() ?? throw new InvalidDataException("流式数据无效");
        if (obj["error"] is JsonObject error)
        {
            var text = error["message"]?.ToString() ?? "流式请求失败";
            // Code and message are matched together, so a context-window overflow named in either
            // becomes the fixed CONTEXT_LIMIT message.
            if (Regex.IsMatch(error["code"]?.ToString() + " " + text, "context_length|context.*(window|limit)|maximum context", RegexOptions.IgnoreCase))
                text = "CONTEXT_LIMIT: 模型上下文已达到上限";
            throw new InvalidDataException(text);
        }
        if (obj["usage"] is JsonObject usage) Usage = (JsonObject)usage.DeepClone();
        // Only the first choice is read; usage-only chunks return here without raising Updated.
        if (obj["choices"] is not JsonArray choices || choices.Count == 0 || choices[0] is not JsonObject choice) return;
        var delta = choice["delta"]?.AsObject();
        content.Append(delta?["content"]?.GetValue<string>() ?? "");
        reasoning.Append(delta?["reasoning_content"]?.GetValue<string>() ?? "");
        // The limit covers content and reasoning combined and is checked after appending.
        if (content.Length + reasoning.Length > 2_000_000) throw new InvalidDataException("回复超出保存容量");
        // Each annotations array replaces the earlier list; entries unwrap url_citation, need an
        // absolute http or https URL, and use the URL when untitled.
        if (delta?["annotations"] is JsonArray annotations)
            Sources = [.. annotations.Select(a => a?["url_citation"] ?? a)
                .Where(a => Uri.TryCreate(a?["url"]?.ToString(), UriKind.Absolute, out var u) && u.Scheme is "https" or "http")
                .Select(a => new Source(a?["title"]?.ToString() ?? a!["url"]!.ToString(), a!["url"]!.ToString()))];
        if (choice["server_tool_event"] is { } serverEvent && serverEvent["call"] is JsonObject call)
            SearchCall(call, serverEvent["type"]?.ToString() == "call_completed" ? "completed" : "searching", serverEvent["step"]?.ToString() ?? "0");
        if (delta?["server_tool_calls"] is JsonArray toolCalls)
            foreach (var status in toolCalls)
                if (status?["calls"] is JsonArray calls)
                    foreach (var toolCall in calls.OfType<JsonObject>())
                        SearchCall(toolCall, toolCall["status"]?.ToString() ?? "completed", status["index"]?.ToString() ?? "0");
        if (choice["finish_reason"] is JsonValue finish) FinishReason = finish.ToString();
        Updated?.Invoke();
    }

    private void SearchCall(JsonObject call, string status, string step)
    {
        var action = call["action"] ?? call["input"];
        // Calls without an id are keyed by step and index, e.g. "2:1", so later updates replace
        // the same trace.
        var id = call["id"]?.ToString() ?? (step + ":" + (call["index"]?.ToString() ?? "0"));
        var previous = searches.FirstOrDefault(s => s.Id == id);
        var queries = (action?["queries"] as JsonArray)?.Select(q => q?.ToString() ?? "").ToArray() ?? [];
        // A status on the call wins over the passed one; empty queries or a missing URL keep the
        // previous trace's values.
        var trace = new SearchTrace(id, call["kind"]?.ToString() ?? (action?["type"]?.ToString() ?? "search"),
            queries.Length == 0 ? (previous?.Queries ?? []) : queries,
            call["status"]?.ToString() ?? status, action?["url"]?.ToString() ?? previous?.Url);
        var index = searches.FindIndex(s => s.Id == id);
        if (index >= 0) searches[index] = trace; else searches.Add(trace);
    }

    /// <summary>Records a search step the client reported, unless a trace already names it.</summary>
    public void AddSearch(string name, string detail)
    {
        lock (sync)
            if (searches.All(s => s.Id != name && s.Kind != name && s.Url != name && !s.Queries.Contains(name)))
                searches.Add(new SearchTrace(name, "status", [detail], "completed", null));
    }

    /// <summary>Flush remaining SSE data. Throws when the server never sent [DONE].</summary>
    public void Finish()
    {
        lock (sync) FinishLocked();
    }

    private void FinishLocked()
    {
        // A last frame without a trailing blank line is still parsed, so its [DONE] counts.
        if (!string.IsNullOrWhiteSpace(buffer)) ParseEvent(buffer);
        buffer = "";
        // Content and Reasoning still hold everything received when this is thrown.
        if (!Done) throw new IOException("流式连接提前中断，已保留收到的内容");
    }
}

/// <summary>A model asking for more searches because the evidence found so far was too thin.</summary>
public sealed record SearchVerify(string[] Queries);

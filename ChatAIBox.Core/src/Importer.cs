/*
 * Turns imported data into validated chat records, either from a full JSON backup or from a parsed
 * share payload. Backup deserializes the whole app state and returns its records. Share walks a
 * loosely shaped message list and builds one chat record followed by one message record per kept
 * message, drawing a fresh revision number from the store for each. Every record leaves through
 * RecordStore.Validate, and both paths cap the total at 30,000 records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace ChatAIBox.Core;

public static class Importer
{
    public static ChatRecord[] Backup(string text)
    {
        // Counts bytes of the UTF-8 encoding rather than characters, so the ceiling is 64,000,000
        // bytes whatever script the text uses.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 64_000_000) throw new InvalidDataException("备份文件过大");
        var state = Json.Read<AppState>(text);
        // Only schema 1 is accepted, and the 30,000 cap matches the one Share applies to the chat
        // record plus its messages.
        if (state.Schema != 1 || state.Records.Length > Limits.MaxRecords) throw new InvalidDataException("备份版本或大小不受支持");
        return state.Records.Select(RecordStore.Validate).ToArray();
    }

    public static (string Id, ChatRecord[] Records) Share(JsonObject payload, RecordStore store)
    {
        if (payload["code"] != null && payload["code"]!.ToString() != "0") throw new InvalidDataException("分享已失效或需要登录");
        // Fields may sit under data.biz_data, directly under data, or at the top level; the first
        // one present wins.
        var data = payload["data"]?["biz_data"] ?? payload["data"] ?? payload;
        if (payload["data"]?["biz_code"] != null && payload["data"]!["biz_code"]!.ToString() != "0") throw new InvalidDataException("分享无法读取");
        var messages = (data["chat_messages"] ?? data["messages"] ?? data["share"]?["messages"]) as JsonArray ?? throw new InvalidDataException("无法识别分享内容，可使用JSON备份导入");
        var extracted = new List<(string Role, string Content, string Reasoning)>();
        foreach (var message in messages)
        {
            var role = message?["role"]?.ToString().ToLowerInvariant();
            if (role is not ("user" or "assistant")) continue;
            var fragments = message?["fragments"] as JsonArray;
            // A plain string content wins. Otherwise the text comes from fragments of type
            // RESPONSE, REQUEST or TEXT, taken from their content or text field and joined one per
            // line. With no fragments the result is an empty string.
            var content = (message?["content"] as JsonValue)?.TryGetValue<string>(out var directText) == true ? directText! : string.Join("\n", fragments?.Where(f => f?["type"]?.ToString().ToUpperInvariant() is "RESPONSE" or "REQUEST" or "TEXT").Select(f => f?["content"]?.ToString() ?? f?["text"]?.ToString() ?? "") ?? Array.Empty<string>());
            var reasoning = message?["reasoning_content"]?.ToString() ?? string.Join("\n", fragments?.Where(f => f?["type"]?.ToString().ToUpperInvariant() == "THINK").Select(f => f?["content"]?.ToString() ?? "") ?? Array.Empty<string>());
            // Messages with no text are dropped, even if they carry reasoning.
            if (content.Length > 0) extracted.Add((role!, content, reasoning));
        }
        if (extracted.Count == 0) throw new InvalidDataException("分享中没有可导入的文字");
        // The extra one counts the chat record that heads the result.
        if (extracted.Count + 1 > Limits.MaxRecords) throw new InvalidDataException("分享消息过多");
        var id = Guid.NewGuid().ToString();
        // Starting Count milliseconds back keeps every timestamp before the current time. With 3
        // messages, the chat and the first message get T-3, and the others get T-2 and T-1.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - extracted.Count;
        // The last fallback is the first 30 characters of the first kept message.
        var title = (data["chat_session"]?["title"]?.ToString() ?? data["title"]?.ToString() ?? extracted[0].Content[..Math.Min(30, extracted[0].Content.Length)]);
        var result = new List<ChatRecord> { new() { Id = id, Type = "chat", Rev = store.NextRevision(), Title = title, Created = now } };
        for (var i = 0; i < extracted.Count; i++)
        {
            var (role, content, reasoning) = extracted[i];
            result.Add(new ChatRecord { Id = Guid.NewGuid().ToString(), Type = "message", Rev = store.NextRevision(), ChatId = id, Role = role, Content = content, Reasoning = reasoning, Sources = Array.Empty<Source>(), Created = now + i });
        }
        return (id, result.Select(RecordStore.Validate).ToArray());
    }
}

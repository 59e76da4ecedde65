/*
 * Tests Importer on the program's own JSON backup and on a shared-chat payload, and checks the
 * cases it refuses. It also tests MediaClient transcription and speech against the stub model
 * server, and the link checks for image fetching and share import.
 */
using System.Text.Json.Nodes;
using ChatAIBox.Core;

namespace ChatAIBox.Tests;

public class ImportTests
{
    [Fact]
    public async Task ABackupOfTheProgramsOwnStateIsReadBack()
    {
        await using var engine = await Kit.Engine();
        var id = await engine.SendAsync(null, "back me up", []);
        await engine.Done(id);
        // A snapshot written by Json.Write is read back by Importer.Backup and merged into an
        // empty store; the message contents must match in order.
        var records = Importer.Backup(Json.Write(engine.Store.Snapshot()));
        var restored = new RecordStore();
        await restored.MergeAsync(records);
        Assert.Equal(engine.Store.Messages(id).Select(m => m.Content), restored.Messages(id).Select(m => m.Content));
    }

    [Fact]
    public async Task ASharedChatBecomesOneChatWithItsMessages()
    {
        var store = new RecordStore();
        // Under data.biz_data, the REQUEST fragment is expected to become the user content, THINK
        // the reasoning and RESPONSE the reply. The SYSTEM message and the empty assistant message
        // must be dropped, so only two messages remain.
        var payload = JsonNode.Parse("""
            {"code":0,"data":{"biz_code":0,"biz_data":{"chat_session":{"title":"Shared"},"chat_messages":[
              {"role":"USER","fragments":[{"type":"REQUEST","content":"What is 2+2?"}]},
              {"role":"ASSISTANT","fragments":[{"type":"THINK","content":"Add them."},{"type":"RESPONSE","content":"4"}]},
              {"role":"SYSTEM","content":"dropped"},{"role":"assistant","content":""}]}}}
            """)!.AsObject();
        // Share returns the new chat id and its records without storing them, so the test merges
        // them itself.
        var (id, records) = Importer.Share(payload, store);
        await store.MergeAsync(records);
        Assert.Equal("Shared", store.Chats().Single(c => c.Id == id).Title);
        Assert.Equal([("user", "What is 2+2?", ""), ("assistant", "4", "Add them.")], store.Messages(id).Select(m => (m.Role!, m.Content!, m.Reasoning!)));
    }

    [Fact]
    public void ImportsOutsideTheRulesAreRefused()
    {
        var store = new RecordStore();
        // In order, these are refused: a version other than 1, a record with a malformed revision,
        // a nonzero code, a nonzero biz_code, a payload with no messages, and messages that are
        // all empty.
        Assert.Throws<InvalidDataException>(() => Importer.Backup(Json.Write(new AppState(2, "d", []))));
        Assert.Throws<InvalidDataException>(() => Importer.Backup(Json.Write(new AppState(1, "d", [new ChatRecord { Id = "x", Type = "chat", Rev = "bad" }]))));
        Assert.Throws<InvalidDataException>(() => Importer.Share(JsonNode.Parse("""{"code":40003}""")!.AsObject(), store));
        Assert.Throws<InvalidDataException>(() => Importer.Share(JsonNode.Parse("""{"data":{"biz_code":1}}""")!.AsObject(), store));
        Assert.Throws<InvalidDataException>(() => Importer.Share(JsonNode.Parse("""{"title":"t"}""")!.AsObject(), store));
        Assert.Throws<InvalidDataException>(() => Importer.Share(JsonNode.Parse("""{"messages":[{"role":"user","content":""}]}""")!.AsObject(), store));
    }

    [Fact]
    public async Task RecordedAudioIsTranscribed()
    {
        // The stub's transcription endpoint echoes the upload size, content type and model, so the
        // expected string shows which ASR model was sent.
        await using var engine = await Kit.Engine(change: s => s with { Providers = [s.Provider() with { AsrModel = "stub-asr" }] });
        var media = new MediaClient(() => engine.Settings, true);
        Assert.Equal("4 bytes of audio/ogg heard by stub-asr", await media.TranscribeAsync([1, 2, 3, 4], "audio/ogg", default));
    }

    [Fact]
    public async Task ReplyIsReadAloudAsMp3ThatGrowsWithTheText()
    {
        await using var engine = await Kit.Engine();
        var media = new MediaClient(() => engine.Settings, true);
        // The stub returns silent MP3 frames whose count grows with the input length. A longer
        // sentence must therefore give more bytes, and the output starts with the FF FB frame
        // header that the stub writes.
        var shorter = await media.SynthesizeAsync("短句", default);
        var longer = await media.SynthesizeAsync("一个长一些的句子", default);
        Assert.Equal(new byte[] { 0xFF, 0xFB }, shorter[..2]);
        Assert.True(longer.Length > shorter.Length);
    }

    [Fact]
    public async Task MediaAndShareLinksOutsideTheRulesAreRefused()
    {
        await using var engine = await Kit.Engine();
        var media = new MediaClient(() => engine.Settings, true);
        // In order, these are refused: empty audio, audio one byte over 8 MiB, and whitespace-only
        // text.
        await Assert.ThrowsAsync<InvalidDataException>(() => media.TranscribeAsync([], "audio/wav", default));
        await Assert.ThrowsAsync<InvalidDataException>(() => media.TranscribeAsync(new byte[8 * 1024 * 1024 + 1], "audio/wav", default));
        await Assert.ThrowsAsync<InvalidDataException>(() => media.SynthesizeAsync(" ", default));
        // Image links refused: plain http, a user part, localhost, a literal IP address, and text
        // that is not a URL.
        foreach (var link in new[] { "http://images.example.com/a.png", "https://user@images.example.com/a.png", "https://localhost/a.png", "https://203.0.113.5/a.png", "not a link" })
            await Assert.ThrowsAsync<InvalidDataException>(() => media.FetchImageAsync(link, default));
        // Share links refused: plain http, another host, a non-default port, a two-character id,
        // and a path other than /share.
        foreach (var link in new[] { "http://chat.deepseek.com/share/abcde", "https://example.com/share/abcde", "https://chat.deepseek.com:8443/share/abcde", "https://chat.deepseek.com/share/ab", "https://chat.deepseek.com/other/abcde" })
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Models.ShareAsync(link, default));
        // Once the API key is empty, both media calls must be refused.
        await engine.SaveSettingsAsync(engine.Settings with { Providers = [engine.Settings.Provider() with { ApiKey = "" }] });
        await Assert.ThrowsAsync<InvalidDataException>(() => media.TranscribeAsync([1], "audio/wav", default));
        await Assert.ThrowsAsync<InvalidDataException>(() => media.SynthesizeAsync("hi", default));
    }
}

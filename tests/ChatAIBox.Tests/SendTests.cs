/*
 * Runs ChatEngine.SendAsync end to end against the stub model server. It covers the streamed reply
 * with its stored reasoning, refusals, retry, cancellation, keeping an over-limit reply, provider
 * lookup and settings validation.
 */
using ChatAIBox.Core;

namespace ChatAIBox.Tests;

public class SendTests
{
    [Fact]
    public async Task SendStreamsAndStoresTheReply()
    {
        await using var engine = await Kit.Engine();
        // A null chat id creates a new chat.
        var id = await engine.SendAsync(null, "Hello there", []);
        var job = await engine.Done(id);
        Assert.Equal("", job.Error);
        var messages = engine.Store.Messages(id);
        Assert.Equal(["user", "assistant"], messages.Select(m => m.Role));
        // The stub counts the messages it receives, so "1 messages" shows that only the user
        // message was sent.
        Assert.Equal("Reply to \"Hello there\" after 1 messages from stub-model", messages[1].Content.Trim());
        // The stub sends reasoning only when thinking is enabled in the request, so this shows
        // that a default send turns thinking on.
        Assert.Equal("Reading 1 messages.", messages[1].Reasoning!.Trim());
        Assert.Equal("Hello there", engine.Store.Snapshot().Records.Single(r => r.Type == "chat").Title);
    }

    [Fact]
    public async Task SendRefusesWhatTheRulesForbid()
    {
        // Each refusal is checked in turn by its message: a missing API key, a blank message, an
        // image sent to a provider without vision, and a second send while the chat is generating.
        await using var engine = await Kit.Engine(change: s => s with { Providers = [s.Provider() with { ApiKey = "" }] });
        Assert.Contains("API Key", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync(null, "hi", []))).Message);
        await engine.SaveSettingsAsync(engine.Settings.Stub());
        Assert.Equal("请输入消息", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync(null, "  ", []))).Message);
        await engine.SaveSettingsAsync(engine.Settings with { Providers = [engine.Settings.Provider() with { Vision = false }] });
        var image = new ImageAttachment("i", "a.png", "image/png", "data:image/png;base64,AAAA");
        Assert.StartsWith("当前模型不支持图像", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync(null, "look", [image]))).Message);
        var id = await engine.SendAsync(null, "first", []);
        Assert.Equal("此对话正在生成", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync(id, "second", []))).Message);
        await engine.Done(id);
        // Here the reply is still stored, and retry is refused; the retry test below deletes the
        // reply first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SendAsync(id, "", [], retry: true));
    }

    [Fact]
    public async Task RetryResendsTheLastUserMessageWithoutStoringItAgain()
    {
        await using var engine = await Kit.Engine();
        var id = await engine.SendAsync(null, "question", []);
        await engine.Done(id);
        var user = engine.Store.Messages(id)[0];
        // Deletion is a merged copy marked Deleted with a new revision, after which Messages no
        // longer lists the reply.
        await engine.Store.MergeAsync([engine.Store.Messages(id)[1] with { Deleted = true, Rev = engine.Store.NextRevision() }]);
        await engine.SendAsync(id, "", [], retry: true);
        Assert.Equal("", (await engine.Done(id)).Error);
        var messages = engine.Store.Messages(id);
        // After retry, the chat holds the original user message and one new reply. "1 messages"
        // shows that the user message was sent once and the deleted reply not at all.
        Assert.Equal([user.Id, messages[1].Id], messages.Select(m => m.Id));
        Assert.StartsWith("Reply to \"question\" after 1 messages", messages[1].Content);
    }

    [Fact]
    public async Task CancelStopsTheReply()
    {
        await using var engine = await Kit.Engine();
        var id = await engine.SendAsync(null, "stop me", []);
        // Cancel right after SendAsync: the job reports "stopped", the live reply has no revision,
        // and no assistant message with content is stored.
        engine.Cancel(id);
        var job = await engine.Done(id);
        Assert.Equal("已停止生成", job.Error);
        Assert.Empty(job.Live?.Rev ?? "");
        Assert.DoesNotContain(engine.Store.Messages(id), m => m.Role == "assistant" && m.Content.Length > 0);
        await engine.StopGenerationAsync();
    }

    [Fact]
    public async Task AReplyPastTheStorageLimitIsKeptOnlyOnRequest()
    {
        // An output limit of 393,216 tokens lets the stub return up to 1,572,864 characters.
        // Because the stub echoes the whole input, the reply is longer than MaxStoredTextLength.
        await using var engine = await Kit.Engine(change: s => s.Stub(window: 2097152, output: 393216));
        var id = await engine.SendAsync(null, new string('x', NetworkPolicy.MaxStoredTextLength), [], thinking: false);
        var job = await engine.Done(id);
        Assert.Contains("未保存该回复", job.Error);
        Assert.DoesNotContain(engine.Store.Messages(id), m => m.Role == "assistant");
        Assert.NotEmpty(job.Live!.Rev);
        // The live copy is expected to be cut at exactly MaxStoredTextLength and to have a
        // revision, while nothing is stored yet.
        Assert.Equal(NetworkPolicy.MaxStoredTextLength, job.Live.Content.Length);
        // Saving the recovered reply must clear the error and store the assistant message.
        await engine.SaveRecoveredAsync(id);
        Assert.Equal("", job.Error);
        Assert.Contains(engine.Store.Messages(id), m => m.Role == "assistant");
    }

    [Fact]
    public void EachProviderIdGivesItsOwnFields()
    {
        // Stub leaves only the "stub" provider, yet "deepseek" still resolves and takes its key
        // from the top-level ApiKey; an unknown id throws.
        var settings = new Settings { ApiKey = "top" }.Stub();
        Assert.Equal("top", settings.Provider("deepseek").ApiKey);
        Assert.Equal($"http://127.0.0.1:{Kit.ModelPort}/v1", settings.Provider("stub").BaseUrl);
        Assert.Throws<InvalidDataException>(() => settings.Provider("missing"));
    }

    [Fact]
    public async Task SettingsAreValidatedAndAPairedDesktopKeepsItsKey()
    {
        await using var engine = await Kit.Engine();
        // A base URL using plain http to a public host is rejected; any exception type is
        // accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => engine.SaveSettingsAsync(engine.Settings with { Providers = [engine.Settings.Provider() with { BaseUrl = "http://example.com/v1" }] }));
        var id = await engine.SendAsync(null, "keep", []);
        await engine.Done(id);
        // Once the desktop has a local chat, setting a sync key is refused with this message.
        Assert.StartsWith("电脑已有本地聊天", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SaveSettingsAsync(engine.Settings with { SyncKey = new string('a', 64) }))).Message);
    }
}

/*
 * Covers context compression. A chat that outgrows a small window gets a stored ContextSummary.
 * Manual compression backs up the state and, offline, queues a replacement. Manual compression is
 * refused while a reply is generating, and with IOException otherwise when sync is unavailable.
 * ContextBuilder.PrepareAsync reuses a cached summary only while the summarized rows keep their
 * revisions.
 */
using ChatAIBox.Core;

namespace ChatAIBox.Tests;

public class CompressionTests
{
    /// <summary>
    /// Sends four messages of about 1,510 characters each into one chat, with thinking off, and
    /// requires each reply to finish without error. The chat therefore ends with eight messages;
    /// the first send passes null and later ones reuse the returned id.
    /// </summary>
    static async Task<(ChatEngine Engine, string Id)> LongChat(int window)
    {
        var engine = await Kit.Engine(change: s => s.Stub(window: window));
        string? id = null;
        for (var i = 0; i < 4; i++)
        {
            id = await engine.SendAsync(id, $"message {i} " + new string('a', 1500), [], thinking: false);
            Assert.Equal("", (await engine.Done(id)).Error);
        }
        return (engine, id!);
    }

    [Fact]
    public async Task ALongHistoryIsFoldedIntoAStoredSummary()
    {
        // With a 4096-token window this history is expected not to fit. The summary text must
        // contain the stub's reply phrase, which shows that it was produced by a model call.
        var (engine, id) = await LongChat(4096);
        await using var _ = engine;
        var chat = engine.Store.Snapshot().Records.Single(r => r.Id == id);
        Assert.NotNull(chat.ContextSummary);
        Assert.True(chat.ContextSummary!.Covered > 0);
        Assert.Contains("messages from stub-model", chat.ContextSummary.Text);
    }

    [Fact]
    public async Task ManualCompressionOfflineBacksUpAndQueuesTheReplacement()
    {
        var (engine, id) = await LongChat(65536);
        await using var _ = engine;
        AppState? saved = null;
        // The callback receives the state to back up and returns the path reported in the result.
        // The assertions check that the backup held all eight messages, that the replacement is
        // pending for this chat, and that the summary is marked Manual.
        var result = await engine.ManualCompressAsync(id, state => { saved = state; return Task.FromResult("/backup.json"); }, forceOffline: true);
        Assert.Equal(8, saved!.Records.Count(r => r.Type == "message"));
        Assert.True(result.Queued);
        Assert.Equal("/backup.json", result.BackupPath);
        Assert.Equal(id, engine.Store.Snapshot().PendingReplacements!.Single().ChatId);
        Assert.True(engine.Store.Snapshot().Records.Single(r => r.Id == id).ContextSummary!.Manual);
    }

    [Fact]
    public async Task ManualCompressionIsRefusedWhileGeneratingOrWithoutSync()
    {
        await using var engine = await Kit.Engine();
        var id = await engine.SendAsync(null, "busy", []);
        Exception? refused = null;
        // The call is not awaited: while the chat is still generating, ManualCompressAsync is
        // expected to throw synchronously, before returning a Task, so only the surrounding try
        // can catch it.
        try { _ = engine.ManualCompressAsync(id, _ => Task.FromResult("")); } catch (Exception error) { refused = error; }
        Assert.IsType<InvalidOperationException>(refused);
        await engine.Done(id);
        // The Kit engine has no sync set up, so without forceOffline the call is expected to fail
        // with IOException.
        await Assert.ThrowsAsync<IOException>(() => engine.ManualCompressAsync(id, _ => Task.FromResult("")));
    }

    /// <summary>
    /// Six rows of 4,000 characters each, alternating user and assistant, with revisions r0 to r5
    /// and increasing Created values.
    /// </summary>
    static readonly ChatRecord[] rows = Enumerable.Range(0, 6).Select(i => new ChatRecord
    { Id = $"m{i}", Type = "message", Rev = $"r{i}", ChatId = "c", Role = i % 2 == 0 ? "user" : "assistant", Content = new string('b', 4000), Created = i }).ToArray();

    [Fact]
    public async Task ACachedSummaryIsReusedOnlyWhileItsPrefixIsUnchanged()
    {
        var calls = 0;
        ContextSummary? saved = null;
        Task<string> Summarize(string summary, string batch, CancellationToken _) { calls++; return Task.FromResult("summary of the earlier messages " + calls); }
        // Summarize counts its calls, and the save callback captures the summary for reuse below.
        var first = await ContextBuilder.PrepareAsync(rows, 3000, true, false, null, Summarize, s => { saved = s; return Task.CompletedTask; }, default);
        Assert.True(first.Compressed > 0);
        var made = calls;
        // The same rows with the saved summary must make no new Summarize call.
        await ContextBuilder.PrepareAsync(rows, 3000, true, false, saved, Summarize, _ => Task.CompletedTask, default);
        Assert.Equal(made, calls);
        // Changing only the revision of the first row must invalidate the cached summary and cause
        // summarizing again.
        var edited = rows.Select((r, i) => i == 0 ? r with { Rev = "r9" } : r).ToArray();
        await ContextBuilder.PrepareAsync(edited, 3000, true, false, saved, Summarize, _ => Task.CompletedTask, default);
        Assert.True(calls > made);
        // With the third argument false, the same oversized rows are refused with
        // InvalidDataException instead of being summarized.
        await Assert.ThrowsAsync<InvalidDataException>(() => ContextBuilder.PrepareAsync(rows, 3000, false, false, null, Summarize, _ => Task.CompletedTask, default));
    }
}

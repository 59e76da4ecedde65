/*
 * Keeps a record store in step with a paired peer and lets one chat on the peer be overwritten
 * under checks. On the desktop side (phone false), a sync sends the records whose revision the
 * peer has not yet acknowledged, plus an id and revision inventory of every record, then merges
 * the reply. Syncs start from a 20-second timer, from each store change and from the relay
 * reporting the phone online. One semaphore serializes regular syncs, queued replacements and
 * manual replacement sessions, and the merging flag stops the coordinator's own writes from
 * re-triggering a sync. GenerationJob holds the live state of one reply being generated for a
 * chat.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChatAIBox.Core;

/// <summary>
/// phone selects the passive role, which never starts syncs itself; chatBusy reports whether a chat
/// is generating, and when it is null no chat counts as busy.
/// </summary>
public sealed class SyncCoordinator(RecordStore store, Func<Settings> getSettings, bool phone, Func<string, bool>? chatBusy = null) : IAsyncDisposable
{
    private RecordStore store = store;
    private Func<Settings> getSettings = getSettings;
    private bool phone = phone;
    private Func<string, bool>? chatBusy = chatBusy;
    private RelayConnection? relay;
    private DirectSyncServer? server;
    private CancellationTokenSource? runStop;
    private Task? loop;
    /// <summary>
    /// One permit, shared three ways: SynchronizeAsync takes it with zero wait and skips if it is
    /// held, BeginChatReplacementAsync waits for it, and ChatReplacementSession.DisposeAsync gives
    /// it back.
    /// </summary>
    private readonly SemaphoreSlim syncGate = new(1, 1);
    /// <summary>
    /// Record id mapped to the last revision known to be on the peer; any record whose current Rev
    /// differs, or which has no entry, is sent on the next sync.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> acknowledged = new(StringComparer.Ordinal);
    /// <summary>
    /// True while the coordinator itself writes into the store, and for the whole life of a
    /// replacement session, so OnRecordsChanged does not start a sync from those changes.
    /// </summary>
    private bool merging;
    private Settings CurrentSettings() => getSettings();

    /// <summary>
    /// On success the gate stays held until the returned session is disposed, so the caller must
    /// dispose it. With defer the sync-enabled check and the phone inspection are skipped, a
    /// placeholder response is used, and disposal starts a normal sync.
    /// </summary>
    public async Task<ChatReplacementSession> BeginChatReplacementAsync(string chatId, CancellationToken token, bool defer = false)
    {
        if (phone || (!defer && !getSettings().SyncEnabled))
            throw new InvalidOperationException("请先在电脑启用设备同步并保持手机在线，或勾选强制执行");
        await syncGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            merging = true;
            var settings = getSettings();
            var inspection = defer
                ? new SyncMessage("response", "", 0L, [], Array.Empty<string[]>(), null, null, null, null)
                : await ControlExchangeAsync(settings, "inspect-chat", chatId, [], null, token).ConfigureAwait(false);
            return new ChatReplacementSession(this, settings, chatId, inspection, defer);
        }
        catch
        {
            // No session will exist to release the gate, so the failure path has to undo the flag
            // and the permit here.
            merging = false;
            syncGate.Release();
            throw;
        }
    }

    /// <summary>
    /// Wraps the operation in a request with a fresh id and timestamp and sends it over the relay
    /// or directly, depending on SyncMode. The reply must echo the same operation and chat id,
    /// carry no error and hold an ExpectedHash of exactly 64 characters.
    /// </summary>
    private async Task<SyncMessage> ControlExchangeAsync(Settings settings, string operation, string chatId, ChatRecord[] records, string? expectedHash, CancellationToken token)
    {
        var request = new SyncMessage("request", Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), records, Array.Empty<string[]>(), operation, chatId, expectedHash, null);
        var response = settings.SyncMode == "relay"
            ? await (relay ?? throw new IOException("转发连接尚未启动")).ExchangeAsync(request, token).ConfigureAwait(false)
            : await DirectSync.ExchangeAsync(settings, request, token).ConfigureAwait(false);
        // A reply that does not echo the control fields is treated as a peer without replacement
        // support, so nothing gets overwritten.
        if (response.Control != operation || response.ChatId != chatId)
            throw new InvalidOperationException("手机端版本不支持安全替换，请先更新手机端；未执行覆盖");
        if (response.Error is { Length: > 0 }) throw new InvalidOperationException(response.Error);
        if (response.ExpectedHash is not { Length: 64 }) throw new InvalidDataException("手机返回的对话校验值无效");
        return response;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 key, always 64 characters; queued replacements keep it so
    /// they only run against the same pairing.
    /// </summary>
    public static string PairingHash(string key) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>
    /// Any throw in this loop aborts the whole SynchronizeAsync call, so regular syncing stays
    /// stalled while a queued replacement cannot complete.
    /// </summary>
    private async Task FlushPendingReplacementsAsync(CancellationToken token)
    {
        foreach (var pending in store.Snapshot().PendingReplacements ?? [])
        {
            var settings = getSettings();
            if (pending.PairingHash != PairingHash(settings.SyncKey))
                throw new InvalidOperationException("待覆盖任务属于其他配对，请恢复原手机配对后继续");
            if (chatBusy?.Invoke(pending.ChatId) == true)
                throw new InvalidOperationException("当前对话正在生成，待生成结束后覆盖手机");
            var inspection = await ControlExchangeAsync(settings, "inspect-chat", pending.ChatId, [], null, token).ConfigureAwait(false);
            var snapshot = store.Snapshot();
            var scoped = snapshot.Records.Where(r => RecordStore.InChat(r, pending.ChatId)).ToArray();
            // This check also guarantees that the chat record exists in replacement, so chatIndex
            // below is never -1.
            if (!scoped.Any(r => r.Type == "chat" && r.Id == pending.ChatId && !r.Deleted))
                throw new InvalidOperationException("待覆盖对话已删除，请恢复对话后继续；普通同步已暂停");
            var known = SyncCrypto.Inventory(inspection.Known) ?? throw new InvalidDataException("手机未返回对话清单");
            // A phone id that the desktop holds in another chat would be overwritten by the
            // tombstones below, so it is refused.
            if (known.Keys.Any(id => snapshot.Records.Any(r => r.Id == id && !RecordStore.InChat(r, pending.ChatId))))
                throw new InvalidDataException("手机对话清单与其他对话标识冲突");
            store.ObserveRevisions(known.Values);
            // Every desktop record in the chat gets a fresh revision, drawn after the phone's
            // revisions have been passed to the store.
            var replacement = scoped.Select(r => r with { Rev = store.NextRevision() }).ToList();
            var ids = replacement.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            // Ids the phone has but the desktop lacks are sent as deleted empty messages. Example:
            // phone {a,b,c}, desktop {a,b}, so c goes out as a tombstone.
            foreach (var id in known.Keys.Where(id => !ids.Contains(id)))
                replacement.Add(new ChatRecord { Id = id, Type = "message", ChatId = pending.ChatId, Role = "user", Content = "", Deleted = true, Rev = store.NextRevision() });
            var orderedScoped = scoped.Where(r => r.Type == "message" && !r.Deleted).OrderBy(r => r.Created).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
            var orderedReplacement = replacement.Where(r => r.Type == "message" && !r.Deleted).OrderBy(r => r.Created).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
            var chatIndex = replacement.FindIndex(r => r.Type == "chat" && r.Id == pending.ChatId);
            var summary = replacement[chatIndex].ContextSummary;
            // The summary is carried over only if it still matches the first Covered messages in
            // the old order and a Partial's message still follows them. Because revisions changed,
            // the prefix hash is recomputed over the new records. Example: Covered 3 rehashes
            // messages 0 to 2, and Partial takes the Rev of message 3.
            if (summary is not null && summary.Covered <= orderedScoped.Length && (summary.Partial is null || summary.Covered < orderedScoped.Length) && summary.PrefixHash == ContextBuilder.PrefixHash(orderedScoped, summary.Covered))
                replacement[chatIndex] = replacement[chatIndex] with
                {
                    ContextSummary = summary with
                    {
                        PrefixHash = ContextBuilder.PrefixHash(orderedReplacement, summary.Covered),
                        Partial = summary.Partial is null ? null : summary.Partial with { Rev = orderedReplacement[summary.Covered].Rev }
                    }
                };
            // The store is read again after the awaited inspection; if the chat changed in the
            // meantime, the replacement is abandoned instead of sending a stale snapshot.
            if (RecordStore.ScopeHash(store.Snapshot().Records.Where(r => RecordStore.InChat(r, pending.ChatId))) != RecordStore.ScopeHash(scoped))
                throw new IOException("电脑当前对话已更新，稍后重新覆盖手机");
            // The hash returned by the inspection travels with the records, tying this replace to
            // the phone state that was inspected.
            var response = await ControlExchangeAsync(settings, "replace-chat", pending.ChatId, [.. replacement], inspection.ExpectedHash, token).ConfigureAwait(false);
            if (RecordStore.ScopeHash(response.Records) != RecordStore.ScopeHash(replacement))
                throw new IOException("手机替换确认与电脑快照不一致");
            // The coordinator's own merge must not fire another sync through OnRecordsChanged.
            merging = true;
            try { await store.MergeAsync(response.Records, null, pending.Token).ConfigureAwait(false); }
            finally { merging = false; }
            // Marked only after the merge succeeds, so the next regular sync does not resend these
            // records.
            foreach (var r in response.Records)
                acknowledged[r.Id] = r.Rev;
        }
    }

    public ConnectionStatus Connection { get; private set; } = new(false, false);
    public long LastSync { get; private set; }
    public string Error { get; private set; } = "";
    /// <summary>
    /// Always false on the phone; on the desktop it is true while any replacement is queued or any
    /// record is unacknowledged.
    /// </summary>
    public bool Pending => !phone && ((store.Snapshot().PendingReplacements?.Length ?? 0) > 0 || store.Snapshot().Records.Any(r => !acknowledged.TryGetValue(r.Id, out var rev) || rev != r.Rev));
    public bool ReplacementPending(string id) => store.Snapshot().PendingReplacements?.Any(p => p.ChatId == id) == true;
    public event Action? Changed;

    /// <summary>
    /// Tears everything down first; with sync disabled it stays stopped. In direct mode the desktop
    /// runs no listener, only the periodic loop, while the phone hosts the server and reports
    /// itself connected at once.
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAsync().ConfigureAwait(false);
        var s = getSettings();
        Error = "";
        if (!s.SyncEnabled)
        {
            Changed?.Invoke();
            return;
        }
        NetworkPolicy.Validate(s);
        runStop = new CancellationTokenSource();
        if (s.SyncMode == "relay")
        {
            relay = new RelayConnection(s, store, phone, NetworkPolicy.Proxy(s, !phone));
            // On the desktop, the relay reporting the phone online starts a sync straight away.
            relay.StatusChanged += st => { Connection = st; Error = st.Error; Changed?.Invoke(); if (!phone && st.PhoneOnline) _ = SynchronizeSafeAsync(); };
            relay.PhoneSaved += () => { LastSync = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); Error = ""; Changed?.Invoke(); };
            relay.Start();
        }
        else if (phone)
        {
            server = new DirectSyncServer(s.Port, s.SyncKey, store);
            server.Saved += () => { LastSync = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); Changed?.Invoke(); };
            server.Start();
            Connection = new ConnectionStatus(true, true);
        }
        // Removing first keeps exactly one handler attached no matter how often RestartAsync runs.
        store.Changed -= OnRecordsChanged;
        store.Changed += OnRecordsChanged;
        if (!phone) loop = PeriodicAsync(runStop.Token);
        Changed?.Invoke();
    }

    /// <summary>
    /// Each store change on the desktop starts a fire-and-forget sync unless the coordinator's own
    /// merge caused it.
    /// </summary>
    private void OnRecordsChanged()
    {
        Changed?.Invoke();
        if (!phone && !merging && getSettings().SyncEnabled) _ = SynchronizeSafeAsync();
    }

    /// <summary>
    /// Syncs once immediately, then every 20 seconds; a tick that meets a busy gate simply skips.
    /// Cancelling runStop ends the loop quietly.
    /// </summary>
    private async Task PeriodicAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        await SynchronizeSafeAsync().ConfigureAwait(false);
        try { while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) await SynchronizeSafeAsync().ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Fire-and-forget callers use this wrapper, so failures end up in Error instead of being
    /// unobserved.
    /// </summary>
    private async Task SynchronizeSafeAsync()
    {
        try { await SynchronizeAsync().ConfigureAwait(false); }
        catch (Exception e) { Error = e.Message; Changed?.Invoke(); }
    }

    public async Task SynchronizeAsync()
    {
        // WaitAsync(0) makes an overlapping call return at once instead of queueing behind a
        // running sync or replacement.
        if (phone || !getSettings().SyncEnabled || !await syncGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            await FlushPendingReplacementsAsync(runStop?.Token ?? CancellationToken.None).ConfigureAwait(false);
            var s = getSettings();
            var all = store.Snapshot().Records;
            // Example: record x at Rev r2 with r1 acknowledged is sent; x at r2 with r2
            // acknowledged is not.
            var sent = all.Where(r => !acknowledged.TryGetValue(r.Id, out var rev) || rev != r.Rev).ToArray();
            var known = all.Select(r => new[] { r.Id, r.Rev }).ToArray();
            var cancellation = runStop?.Token ?? CancellationToken.None;
            var response = s.SyncMode == "relay"
                ? await (relay ?? throw new IOException("转发连接尚未启动")).RequestAsync(sent, known, cancellation).ConfigureAwait(false)
                : await DirectSync.RequestAsync(s, sent, known, cancellation).ConfigureAwait(false);
            merging = true;
            try { await store.MergeAsync(response).ConfigureAwait(false); }
            finally { merging = false; }
            // Nothing is acknowledged if the request or merge throws, so the same records are sent
            // again next time.
            foreach (var r in sent.Concat(response))
                acknowledged[r.Id] = r.Rev;
            LastSync = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Error = "";
        }
        catch (Exception e)
        {
            Error = e.Message;
            // Rethrown so direct callers see the failure; SynchronizeSafeAsync is the one that
            // swallows it.
            throw;
        }
        finally
        {
            syncGate.Release();
            Changed?.Invoke();
        }
    }

    public Task PauseAsync() => StopAsync();
    /// <summary>
    /// With the map empty, every record counts as unacknowledged and goes out on the next sync.
    /// </summary>
    public void ResetAcknowledgements() => acknowledged.Clear();

    /// <summary>
    /// The token is cancelled first so the loop's timer wait ends; the token source is disposed
    /// only after the loop has finished using its token.
    /// </summary>
    private async Task StopAsync()
    {
        if (runStop is not null) await runStop.CancelAsync().ConfigureAwait(false);
        if (relay is not null) { await relay.DisposeAsync().ConfigureAwait(false); relay = null; }
        if (server is not null) { await server.DisposeAsync().ConfigureAwait(false); server = null; }
        if (loop is not null) { try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { } loop = null; }
        runStop?.Dispose(); runStop = null;
        Connection = new ConnectionStatus(false, false);
    }

    public async ValueTask DisposeAsync()
    {
        store.Changed -= OnRecordsChanged;
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the coordinator's gate from BeginChatReplacementAsync until disposal and keeps the
    /// settings captured at that moment.
    /// </summary>
    public sealed class ChatReplacementSession : IAsyncDisposable
    {
        private readonly SyncCoordinator owner;
        private readonly Settings settings;
        private readonly string chatId;
        private bool disposed;
        public SyncMessage Inspection { get; }
        public bool Deferred { get; }
        internal ChatReplacementSession(SyncCoordinator owner, Settings settings, string chatId, SyncMessage inspection, bool deferred = false)
        {
            this.owner = owner; this.settings = settings; this.chatId = chatId; Inspection = inspection; Deferred = deferred;
        }

        public async Task<ChatRecord[]> ReplaceAsync(ChatRecord[] records, CancellationToken token)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ChatReplacementSession));
            // Refuses to run if the settings returned now differ from those captured when the
            // session began.
            if (owner.CurrentSettings() != settings) throw new InvalidOperationException("同步设置已改变，请重新执行手动压缩");
            var response = await owner.ControlExchangeAsync(settings, "replace-chat", chatId, records, Inspection.ExpectedHash, token).ConfigureAwait(false);
            if (RecordStore.ScopeHash(response.Records) != RecordStore.ScopeHash(records))
                throw new IOException("手机返回的替换快照与电脑不一致");
            // The returned records are handed back rather than merged here, and they are marked
            // acknowledged so the next sync does not resend them.
            foreach (var r in response.Records)
                owner.acknowledged[r.Id] = r.Rev;
            owner.LastSync = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            owner.Error = "";
            return response.Records;
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops, so the gate is released exactly once.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (!disposed)
            {
                disposed = true;
                owner.merging = false;
                owner.syncGate.Release();
                owner.Changed?.Invoke();
                if (Deferred && owner.CurrentSettings().SyncEnabled) _ = owner.SynchronizeSafeAsync();
            }
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Live state of one reply for one chat: Busy starts true and Completion starts as an already
/// finished task until it is assigned.
/// </summary>
public sealed class GenerationJob(string chatId)
{
    internal Task Completion { get; set; } = Task.CompletedTask;
    public string ChatId { get; } = chatId;
    public CancellationTokenSource Cancellation { get; } = new();
    public ChatRecord? Live { get; internal set; }
    public string Phase { get; internal set; } = "";
    public string ContextInfo { get; internal set; } = "";
    public string Error { get; internal set; } = "";
    public bool Busy { get; internal set; } = true;
    /// <summary>Content, reasoning length, source and search counts at the last checkpoint save.</summary>
    internal string LiveCheckpoint { get; set; } = "";
    internal int LiveReasoningCheckpoint { get; set; }
    internal int LiveSourceCheckpoint { get; set; }
    internal int LiveSearchCheckpoint { get; set; }
}

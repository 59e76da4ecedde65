/*
 * Runs chat replies and manual history compression for one local chat library, keeping shared
 * per-chat jobs, summaries and size estimates in memory. SendAsync checks the request, saves the
 * user message, registers a GenerationJob and starts RunJobAsync without awaiting it. RunJobAsync
 * prepares the context, streams the reply with throttled live updates and checkpoint saves, and
 * stores the final record. Settings reach RecordStore, SyncCoordinator and ModelClient through
 * accessor lambdas, so SaveSettingsAsync pauses sync before swapping them. ManualCompressAsync
 * backs up a chat, summarises it and replaces the copy on the phone, or queues that replacement
 * for later.
 */
using System.Collections.Concurrent;
using System.IO;

namespace ChatAIBox.Core;

public sealed class ChatEngine : IAsyncDisposable
{
    private readonly IAppStorage storage;
    public Settings Settings { get; private set; }
    public RecordStore Store { get; }
    public SyncCoordinator Sync { get; }
    public ModelClient Models { get; }
    public ConcurrentDictionary<string, GenerationJob> Jobs { get; } = new();
    private readonly SemaphoreSlim settingsGate = new(1, 1);
    private readonly ConcurrentDictionary<string, ContextSummary> summaries = new();
    /// <summary>
    /// Size cache per chat: Signature is compared with the model name, Covered is a count of
    /// leading history messages, Tail must equal PrefixHash of that prefix, and Tokens is that
    /// prefix's cost.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Signature, int Covered, string Tail, int Tokens)> metrics = new();
    /// <summary>
    /// Chats in this set always get a full context (force flag) in PrepareContextAsync; manual
    /// compression removes the chat from the set.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> fullContexts = new();
    public event Action? Changed;
    public event Action? SettingsChanged;

    /// <summary>
    /// Sync gets a predicate that reports a chat as busy only while its job is generating. Models
    /// gets a settings accessor and a flag that is true on the desktop.
    /// </summary>
    private ChatEngine(IAppStorage storage, Settings settings, AppState state)
    {
        this.storage = storage;
        Settings = settings;
        Store = new(state, storage.SaveStateAsync, storage.ReplacementBackup, id => Jobs.TryGetValue(id, out var job) && job.Busy);
        Sync = new(Store, () => Settings, storage.IsPhone, id => Jobs.TryGetValue(id, out var job) && job.Busy);
        Models = new(() => Settings, !storage.IsPhone);
        Store.Changed += Notify;
        Sync.Changed += Notify;
    }
    /// <summary>
    /// Settings fall back to defaults and are validated before any state is loaded. They are then
    /// written back, so defaults reach storage, and sync starts only once the engine is built.
    /// </summary>
    public static async Task<ChatEngine> CreateAsync(IAppStorage storage)
    {
        var settings = await storage.ReadSettingsAsync().ConfigureAwait(false) ?? new Settings();
        NetworkPolicy.Validate(settings);
        var state = await storage.ReadStateAsync().ConfigureAwait(false);
        var engine = new ChatEngine(storage, settings, state);
        await storage.SaveSettingsAsync(settings).ConfigureAwait(false);
        await engine.Sync.RestartAsync().ConfigureAwait(false);
        return engine;
    }
    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// The gate serialises saves, so two concurrent calls cannot interleave pause, swap and restart
    /// on the shared sync runtime.
    /// </summary>
    public async Task SaveSettingsAsync(Settings next)
    {
        NetworkPolicy.Validate(next);
        await settingsGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var current = Settings;
            var pairing = current.SyncKey != next.SyncKey;
            // On the desktop, changing the pairing key is refused while any local record exists,
            // so two phones' histories are never merged into one store.
            if (!storage.IsPhone && pairing && Store.Snapshot().Records.Length > 0)
                throw new InvalidOperationException("电脑已有本地聊天，请使用独立资料目录配对其他手机，避免混合不同聊天库");
            var syncChanged = pairing || current.SyncMode != next.SyncMode ||
                              current.SyncEnabled != next.SyncEnabled || current.RelayUrl != next.RelayUrl ||
                              current.RelayAccessKey != next.RelayAccessKey || current.PeerAddress != next.PeerAddress ||
                              current.Port != next.Port || current.Proxy != next.Proxy;
            // Save before committing the in-memory settings so a failed write leaves the
            // engine and pairing state unchanged for a simple retry.
            await storage.SaveSettingsAsync(next).ConfigureAwait(false);

            // Sync reads Settings through a lambda, so it is paused before the swap and restarted
            // after it, never running against half-applied values.
            if (syncChanged)
                await Sync.PauseAsync().ConfigureAwait(false);
            Settings = next;
            // A new pairing on the desktop clears acknowledgements, so the new peer is not treated
            // as already having records.
            if (pairing && !storage.IsPhone)
                Sync.ResetAcknowledgements();
            if (syncChanged)
                await Sync.RestartAsync().ConfigureAwait(false);
            SettingsChanged?.Invoke();
            Notify();
        }
        finally { settingsGate.Release(); }
    }

    /// <summary>
    /// Returns the chat id as soon as the job starts; the reply arrives later through Changed and
    /// the job's state. A null or empty chatId starts a new chat with a fresh GUID.
    /// </summary>
    public async Task<string> SendAsync(string? chatId, string text, ImageAttachment[] images, bool web = true, bool thinking = true, bool retry = false)
    {
        var settings = Settings;
        var provider = settings.Provider();
        if (provider.ApiKey.Length == 0)
            throw new InvalidOperationException("请先在设置中填写当前提供方的 API Key");
        var id = string.IsNullOrEmpty(chatId) ? Guid.NewGuid().ToString() : chatId;
        var history = Store.Messages(id);
        var current = Store.Snapshot().Records.FirstOrDefault(r => r.Id == id && !r.Deleted);
        if (Jobs.TryGetValue(id, out var running) && running.Busy)
            throw new InvalidOperationException("此对话正在生成");
        // At most four jobs may be generating at once across all chats.
        if (Jobs.Values.Count(j => j.Busy) >= 4)
            throw new InvalidOperationException("最多同时生成4个会话");
        // For the deepseek provider, vision and search count as available only with the model
        // "deepseek-flash". Other providers use their own flags.
        var vision = provider.Vision && (provider.Id != "deepseek" || settings.Model == "deepseek-flash");
        var searching = web && provider.Search && (provider.Id != "deepseek" || settings.Model == "deepseek-flash");
        if (images.Length > 0 && !vision) throw new InvalidOperationException("当前模型不支持图像，请切换到支持视觉的模型");
        if (!retry && string.IsNullOrWhiteSpace(text) && images.Length == 0)
            throw new InvalidOperationException("请输入消息");
        // A retry reuses the last history record, which must have role "user". It is not stored
        // again before the run, and the history is passed on unchanged.
        var requestedRetry = retry ? history.LastOrDefault() : null;
        if (retry && requestedRetry?.Role != "user") throw new InvalidOperationException("仅可重新请求最后一条用户消息");
        // Keeps message times strictly increasing within a chat: if the last message was created
        // at 1000 and the clock reads 900, the new one gets 1001.
        var timestamp = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), history.LastOrDefault()?.Created + 1 ?? 0);
        var user = requestedRetry ?? new ChatRecord
        {
            Id = Guid.NewGuid().ToString(),
            Type = "message",
            Rev = Store.NextRevision(),
            ChatId = id,
            Role = "user",
            Content = text.Trim(),
            Images = images.Length > 0 ? images : null,
            ProviderId = provider.Id,
            Model = settings.Model,
            Created = timestamp
        };
        // Replaces any earlier, non-busy job for this chat, which drops its error and recovered
        // live reply.
        var job = new GenerationJob(id);
        Jobs[id] = job;
        try
        {
            // A chat record is created only when none exists. Its title is the trimmed text, else
            // the first image name, else a default, cut to 36 characters, so a 50-character
            // message keeps its first 36.
            if (!retry)
                await Store.MergeAsync(new[]
                {
                    (current is null ? new ChatRecord
                    {
                        Id = id,
                        Type = "chat",
                        Rev = Store.NextRevision(),
                        Title = (text.Trim().Length > 0 ? text.Trim() : images.FirstOrDefault()?.Name ?? "图像对话")[..Math.Min(36, (text.Trim().Length > 0 ? text.Trim() : images.FirstOrDefault()?.Name ?? "图像对话").Length)],
                        Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ProviderId = provider.Id,
                        Model = settings.Model
                    } : null)!,
                    user
                }.Where(r => r is not null)).ConfigureAwait(false);
        }
        catch { Jobs.TryRemove(id, out _); throw; }
        // If storing fails, the job was already removed in the catch above, so it does not block a
        // later send to this chat.
        Notify();
        // Completion holds the running task so StopGenerationAsync can await it. New messages are
        // appended to the history passed in, while retries send it unchanged.
        job.Completion = RunJobAsync(id, job, user, current, retry ? history : history.Append(user).ToArray(), settings, provider, vision, searching, thinking);
        return id;
    }

    private async Task RunJobAsync(string id, GenerationJob job, ChatRecord user, ChatRecord? current, ChatRecord[] history, Settings settings, Provider provider, bool vision, bool web, bool thinking)
    {
        var answerId = id + ":assistant:" + Guid.NewGuid();
        var stream = new ChatStream();
        var throttled = 0;
        // Leaves room for the reply plus a margin of at most 4096 tokens. With a 128000 window and
        // 8192 output tokens: 128000 − 8192 − min(4096, 16000) = 115712.
        var budget = provider.ContextWindow - provider.MaxOutputTokens - Math.Min(4096, provider.ContextWindow / 8);
        // Builds an unsaved assistant record from the stream so far. Its empty Rev means it has
        // not been stored yet.
        ChatRecord Build() => new()
        {
            Id = answerId,
            Type = "message",
            Rev = "",
            ChatId = id,
            Role = "assistant",
            Content = stream.Content,
            Reasoning = stream.Reasoning,
            Sources = stream.Sources,
            Searches = stream.Searches,
            Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ProviderId = provider.Id,
            Model = settings.Model
        };
        // Throttles live updates: only the caller that flips the flag from 0 to 1 schedules a
        // publish. That publish waits 60 ms, builds one snapshot and resets the flag, so bursts of
        // chunks become one notification.
        void UpdateLive()
        {
            async Task PublishAsync()
            {
                await Task.Delay(60).ConfigureAwait(false);
                lock (job)
                {
                    // Once the job has stopped, the final record owns Live. A late publish must
                    // not overwrite it, so it only resets the flag.
                    if (!job.Busy) { Interlocked.Exchange(ref throttled, 0); return; }
                    job.Live = Build();
                }
                job.Phase = stream.Content.Length > 0 ? "" : (web ? "正在检索与思考…" : "正在思考…");
                Interlocked.Exchange(ref throttled, 0);
                Notify();
            }
            if (Interlocked.Exchange(ref throttled, 1) == 0)
                _ = PublishAsync();
        }
        void OnPhase(string text) { job.Phase = text; Notify(); }
        // Stores a new summary on the chat record and in the in-memory cache. If the chat was
        // deleted meanwhile, it cancels the run instead of reviving the chat.
        async Task PersistSummaryAsync(ContextSummary summary)
        {
            var chat = Store.Snapshot().Records.FirstOrDefault(r => r.Id == id);
            if (chat is null || chat.Deleted)
                throw new OperationCanceledException("对话已删除");
            await Store.MergeAsync(new[] { chat with { ContextSummary = summary, Rev = Store.NextRevision() } }).ConfigureAwait(false);
            summaries[id] = summary;
        }
        try
        {
            async Task<PreparedContext> PrepareContextAsync(bool force = false)
            {
                // Reuses the cached prefix cost only if the model, prefix length and prefix hash
                // all still match, then adds the cost of messages after the prefix. Otherwise the
                // estimate is null and PrepareAsync must work it out.
                var known = (metrics.TryGetValue(id, out var cached) && cached.Signature == settings.Model &&
                             cached.Covered <= history.Length && ContextBuilder.PrefixHash(history, cached.Covered) == cached.Tail)
                    ? cached.Tokens + history.Skip(cached.Covered).Sum(ContextBuilder.Cost)
                    : (int?)null;
                return await ContextBuilder.PrepareAsync(
                    history, budget, settings.AutoCompress,
                    vision, current?.ContextSummary is { Manual: true } manual ? manual : summaries.GetValueOrDefault(id) ?? current?.ContextSummary,
                    (summary, batch, token) => ContextBuilder.SummarizeAsync(Models, settings.Model, provider.Id, summary, batch,
                        Math.Min(Limits.SummaryOutput, Math.Min(provider.MaxOutputTokens, budget / 4)), token, OnPhase),
                    PersistSummaryAsync,
                    job.Cancellation.Token,
                    progress => OnPhase($"正在压缩历史 {progress.Covered}/{progress.Total} 条" + (progress.Offset > 0 ? $"（当前消息 {progress.Offset}/{progress.TotalCharacters} 字符）" : "") + "…"),
                    force || fullContexts.ContainsKey(id), known,
                    provider.Id == "deepseek" ? 24_000 : Math.Max(512, budget / 8))
                    .ConfigureAwait(false);
            }
            var prepared = await PrepareContextAsync().ConfigureAwait(false);
            // Shows an empty assistant placeholder as soon as the context is ready, unless the job
            // has already ended.
            lock (job) if (job.Busy) job.Live = Build();
            Notify();
            job.Phase = web ? "正在检索与思考…" : "正在思考…";
            await Models.StreamAsync(
                prepared.Messages, settings.Model, provider,
                text =>
                {
                    stream.Feed(text);
                    // Generation stops once the content passes the storage limit. The catch block
                    // recognises this error by part of its message text.
                    if (stream.Content.Length > NetworkPolicy.MaxStoredTextLength)
                        throw new InvalidOperationException("回复超过本地存储安全上限，未保存该回复；已自动停止");
                    job.Phase = "";
                    UpdateLive();
                    return Task.CompletedTask;
                },
                (name, query) =>
                {
                    var detail = string.IsNullOrWhiteSpace(query) ? "正在检索最新信息…" : $"正在检索：{query}";
                    if (name == "connect_phone" && !query.Contains('✓')) detail = $"正在连接手机网络：{query}…";
                    stream.AddSearch(name, detail);
                    job.Phase = detail;
                    UpdateLive();
                    return Task.CompletedTask;
                },
                (name, success) =>
                {
                    var detail = success ? $"已找到：{name}" : $"检索失败，将继续回答：{name}";
                    stream.AddSearch(name, detail);
                    job.Phase = detail;
                    UpdateLive();
                    return Task.CompletedTask;
                },
                verification =>
                {
                    var detail = "依据不足，正在继续检索：" + string.Join(" / ", verification.Queries.Take(3));
                    stream.AddSearch("verify", detail);
                    job.Phase = detail;
                    UpdateLive();
                    return Task.CompletedTask;
                },
                () => Task.FromResult<(string Content, string Reasoning, Source[] Sources, SearchTrace[] Searches)?>(
                    (stream.Content.Length, stream.ReasoningLength, stream.Sources.Length, stream.Searches.Length) ==
                        (job.LiveCheckpoint.Length, job.LiveReasoningCheckpoint, job.LiveSourceCheckpoint, job.LiveSearchCheckpoint)
                    ? null
                    : (stream.Content, stream.Reasoning, stream.Sources, stream.Searches)),
                job.Cancellation.Token,
                async (text, sources, searches) =>
                {
                    job.LiveCheckpoint = text;
                    job.LiveReasoningCheckpoint = stream.ReasoningLength;
                    job.LiveSourceCheckpoint = sources.Length;
                    job.LiveSearchCheckpoint = searches.Length;
                    ChatRecord live;
                    lock (job) if (!job.Busy) return; else live = job.Live = new()
                    {
                        Id = answerId, Type = "message", Rev = "", ChatId = id, Role = "assistant",
                        Content = text, Reasoning = stream.Reasoning, Sources = stream.Sources, Searches = stream.Searches,
                        Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ProviderId = provider.Id, Model = settings.Model
                    };
                    await Store.MergeAsync(new[] { live with { Rev = Store.NextRevision() } }).ConfigureAwait(false);
                },
                deferContext: true, thinking: thinking, web: web);
            // Busy is cleared under the job lock before the final record is built. A pending
            // PublishAsync then sees the job stopped and leaves Live alone.
            lock (job) job.Busy = false;
            job.Phase = "";
            ChatRecord? record;
            // An empty reply is not stored. Otherwise the last live record, or a fresh build, gets
            // a new revision, and the user record is merged with it.
            lock (job) record = stream.Content.Length > 0 ? (job.Live ?? Build()) with { Rev = Store.NextRevision() } : null;
            var records = new List<ChatRecord>();
            records.Add(user);
            if (record is not null) records.Add(record);
            await Store.MergeAsync(records).ConfigureAwait(false);
            // Clears Live only if it still belongs to this answer. When no reply was kept, the
            // live text moves into Error first.
            lock (job) if (job.Live?.Id == answerId) { if (record is null) job.Error = job.Live.Content; job.Live = null; }
            if (!string.IsNullOrWhiteSpace(prepared.ContextInfo)) job.ContextInfo = prepared.ContextInfo;
            Notify();
        }
        catch (Exception error)
        {
            // Busy is cleared first, as on success, so a pending PublishAsync cannot overwrite the
            // Live set below. For the storage-limit error, the reply and reasoning are cut to the
            // limit and kept as Live. SaveRecoveredAsync can then store them.
            lock (job) job.Busy = false;
            if (error is not OperationCanceledException && error.Message.Contains("未保存该回复"))
            {
                job.Live = new()
                {
                    Id = answerId,
                    Type = "message",
                    Rev = Store.NextRevision(),
                    ChatId = id,
                    Role = "assistant",
                    Content = stream.Content.Length <= NetworkPolicy.MaxStoredTextLength ? stream.Content : stream.Content[..NetworkPolicy.MaxStoredTextLength],
                    Reasoning = stream.ReasoningLength <= NetworkPolicy.MaxStoredTextLength ? stream.Reasoning : stream.Reasoning[..NetworkPolicy.MaxStoredTextLength],
                    Sources = stream.Sources,
                    Searches = stream.Searches,
                    Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ProviderId = provider.Id,
                    Model = settings.Model
                };
            }
            // Cancellation is reported as a stopped run rather than as the exception text.
            job.Error = error is OperationCanceledException ? "已停止生成" : error.Message;
            job.Phase = "";
            Notify();
        }
    }

    public void Cancel(string chatId) { if (Jobs.TryGetValue(chatId, out var job)) job.Cancellation.Cancel(); }
    /// <summary>
    /// Only acts on a finished job that still holds a live reply, such as the truncated one from
    /// RunJobAsync. Once stored, it clears the reply and the error.
    /// </summary>
    public async Task SaveRecoveredAsync(string chatId)
    {
        if (Jobs.TryGetValue(chatId, out var job) && !job.Busy && job.Live is not null)
        {
            await Store.MergeAsync(new[] { job.Live }).ConfigureAwait(false);
            job.Live = null;
            job.Error = "";
            Notify();
        }
    }

    /// <summary>
    /// Cancels every registered job, then waits for all of their completions. Reply jobs catch
    /// their own errors, and manual jobs use a continuation that ignores the outcome.
    /// </summary>
    public async Task StopGenerationAsync()
    {
        var jobs = Jobs.Values.ToArray();
        foreach (var job in jobs)
            job.Cancellation.Cancel();
        await Task.WhenAll(jobs.Select(j => j.Completion)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel every active job before disposing runtimes; otherwise a live stream can
        // be torn down while its completion task is still unobserved.
        await StopGenerationAsync().ConfigureAwait(false);
        // Sync is disposed only after every job has finished.
        await Sync.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Desktop only, and refused while the chat is generating. The caller gets the operation's
    /// result or exception. The job's Completion is a continuation that ignores the outcome, so
    /// stopping all jobs does not rethrow a compression failure.
    /// </summary>
    public Task<ManualCompressionResult> ManualCompressAsync(string chatId, Func<AppState, Task<string>> backup, bool forceOffline = false)
    {
        if (storage.IsPhone) throw new InvalidOperationException("手动压缩仅在电脑端提供");
        if (Jobs.TryGetValue(chatId, out var active) && active.Busy)
            throw new InvalidOperationException("当前对话正在生成，请先停止");
        var settings = Settings;
        var provider = settings.Provider();
        if (provider.ApiKey.Length == 0) throw new InvalidOperationException("请先填写当前模型提供方的 API Key");
        var job = new GenerationJob(chatId);
        Jobs[chatId] = job;
        var operation = RunManualCompressionAsync(chatId, job, backup, settings, provider, forceOffline);
        job.Completion = operation.ContinueWith(_ => { }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return operation;
    }

    private async Task<ManualCompressionResult> RunManualCompressionAsync(
        string chatId, GenerationJob job, Func<AppState, Task<string>> backup,
        Settings settings, Provider provider, bool forceOffline)
    {
        void Status(string text)
        {
            job.Phase = text;
            Notify();
        }

        string? backupPath = null;
        var phoneMutated = false;
        try
        {
            Status(forceOffline ? "正在准备本地强制压缩…" : "正在检查手机版本与当前对话状态…");
            // Holds the sync replacement session for the whole operation and disposes it on every
            // exit path. forceOffline is passed to this session.
            await using var synchronization = await Sync.BeginChatReplacementAsync(
                chatId, job.Cancellation.Token, forceOffline).ConfigureAwait(false);
            var snapshot = Store.Snapshot();
            var records = snapshot.Records.Where(r => RecordStore.InChat(r, chatId)).ToArray();
            var chat = records.FirstOrDefault(r => r.Type == "chat" && !r.Deleted)
                ?? throw new InvalidOperationException("当前对话不存在或已删除");
            if (!records.Any(r => r.Type == "message" && !r.Deleted))
                throw new InvalidOperationException("当前对话没有可压缩的消息");
            // Hashes the chat's records before the long summarising step. The same hash is
            // compared afterwards to detect local edits made in between.
            var phoneScope = RecordStore.ScopeHash(records);
            var inventory = SyncCrypto.Inventory(synchronization.Inspection.Known)
                ?? throw new InvalidDataException("手机未返回对话清单");
            // Stops if any id the phone lists for this chat belongs to a different local chat,
            // since the replacement would then touch that chat.
            if (inventory.Keys.Any(id => snapshot.Records.Any(r => r.Id == id && !RecordStore.InChat(r, chatId))))
                throw new InvalidDataException("手机对话清单与电脑其他对话发生标识冲突");

            Status("正在自动备份当前对话原文…");
            var preserved = new AppState(1, snapshot.DeviceId, records);
            // The backup holds this chat's records only, and is written before any revision or
            // record changes.
            backupPath = await backup(preserved).ConfigureAwait(false);
            var token = job.Cancellation.Token;
            token.ThrowIfCancellationRequested();
            // Takes note of the phone's revisions before new ones are issued by NextRevision.
            Store.ObserveRevisions(inventory.Values);

            // Every local record is re-issued with a new revision. Ids known only to the phone are
            // added as deleted, empty messages, so the replacement covers the phone's full list.
            var replacement = records.Select(r => r with { Rev = Store.NextRevision() }).ToList();
            var known = replacement.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var id in inventory.Keys.Where(id => !known.Contains(id)))
                replacement.Add(new ChatRecord
                {
                    Id = id,
                    Rev = Store.NextRevision(),
                    Type = "message",
                    ChatId = chatId,
                    Role = "user",
                    Content = "",
                    Deleted = true
                });
            // Orders messages by creation time, with the id as an ordinal tie-break, so equal
            // timestamps always sort the same way.
            var messages = replacement
                .Where(r => r.Type == "message" && !r.Deleted)
                .OrderBy(r => r.Created)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .ToArray();
            // Reserve is min(24576, MaxOutputTokens, window/4), and the budget is capped at
            // 1019904. With a 128000 window and 8192 output tokens: reserve 8192, budget 128000 −
            // 8192 − 4096 = 115712.
            var reserve = Math.Min(Limits.ChatOutput, Math.Min(provider.MaxOutputTokens, provider.ContextWindow / 4));
            var budget = Math.Min(Limits.ContextBudget,
                provider.ContextWindow - reserve - Math.Min(4096, provider.ContextWindow / 8));

            Status("正在手动压缩历史，原文已备份…");
            // Forces a full compression with no existing summary. The summary is returned rather
            // than stored through persistSummary.
            var prepared = await ContextBuilder.PrepareAsync(
                messages, budget, enabled: true, includeImages: false, cache: null,
                summarize: (summary, batch, cancellation) => ContextBuilder.SummarizeAsync(
                    Models, settings.Model, provider.Id, summary, batch,
                    Math.Min(Limits.SummaryOutput, Math.Min(provider.MaxOutputTokens, budget / 4)), cancellation, Status),
                checkpoint: _ => Task.CompletedTask,
                token: job.Cancellation.Token,
                progress: progress => Status(
                    $"正在手动压缩 {progress.Covered}/{progress.Total} 条" +
                    (progress.Offset > 0 ? $"（{progress.Offset}/{progress.TotalCharacters} 字符）" : "") + "…"),
                force: true,
                manual: true,
                chunkBudget: provider.Id == "deepseek" ? 24_000 : Math.Max(512, budget / 8))
                .ConfigureAwait(false);
            // Checks for cancellation again after summarising, because that step can run for a
            // long time.
            token = job.Cancellation.Token;
            token.ThrowIfCancellationRequested();
            // If the chat changed locally during summarising, the phone is left untouched and the
            // user must start again.
            if (RecordStore.ScopeHash(Store.Snapshot().Records.Where(record => RecordStore.InChat(record, chatId))) != phoneScope)
                throw new InvalidOperationException("压缩期间电脑当前对话已更新，请重新执行；手机未覆盖");
            var cache = prepared.Cache ?? throw new InvalidDataException("手动压缩没有生成摘要");
            // The old chat record is swapped for one holding the summary, marked manual so later
            // reply runs prefer it.
            replacement.RemoveAll(r => r.Id == chatId);
            replacement.Add(chat with { Rev = Store.NextRevision(), ContextSummary = cache with { Manual = true } });
            // When the phone cannot be reached now, the replacement is stored locally together
            // with a pending-replacement entry keyed to this pairing. The return value reports the
            // deferred state.
            if (synchronization.Deferred)
            {
                var pending = new PendingChatReplacement(chatId, SyncCoordinator.PairingHash(settings.SyncKey), Guid.NewGuid().ToString());
                await Store.MergeAsync(replacement, pending, null).ConfigureAwait(false);
                summaries[chatId] = cache with { Manual = true };
                metrics.TryRemove(chatId, out _);
                fullContexts.TryRemove(chatId, out _);
                job.ContextInfo = $"已手动压缩 {prepared.Compressed} 条 · 待覆盖手机当前对话 · 原文备份已保存";
                return new(backupPath, prepared.Compressed, true);
            }
            Status("压缩完成，正在备份并替换手机当前对话…");
            // From here on the phone holds the new chat, so a later failure is reported
            // differently. The local merge stores the returned records and passes the token of any
            // pending replacement for this chat.
            var confirmed = await synchronization.ReplaceAsync(replacement.ToArray(), job.Cancellation.Token).ConfigureAwait(false);
            phoneMutated = true;
            await Store.MergeAsync(
                confirmed, null,
                snapshot.PendingReplacements?.FirstOrDefault(p => p.ChatId == chatId)?.Token).ConfigureAwait(false);
            // The in-memory summary is replaced, and the chat's size cache and full-context flag
            // are cleared, so the next reply starts from the new summary.
            summaries[chatId] = cache with { Manual = true };
            metrics.TryRemove(chatId, out _);
            fullContexts.TryRemove(chatId, out _);
            job.ContextInfo = $"已手动压缩 {prepared.Compressed} 条 · 手机当前对话已替换 · 原文备份已保存";
            return new(backupPath, prepared.Compressed, false);
        }
        catch (Exception error)
        {
            // Every failure is rethrown as an IOException whose message says whether the phone was
            // already changed, with the backup path added once one exists.
            job.Error = (phoneMutated ? "手机已确认替换，但电脑保存失败，请检查本地存储后同步。" : "手动压缩未完成：") +
                error.Message + (backupPath is null ? "" : $"\n原文备份：{backupPath}");
            throw new IOException(job.Error, error);
        }
        finally
        {
            // Runs on every exit, so the chat is never left marked busy.
            job.Busy = false;
            job.Phase = "";
            Notify();
        }
    }
}

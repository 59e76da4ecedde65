/*
 * Holds chat and message records in memory keyed by id, validating each one on load and writing
 * merges and replacements through the optional persist callback before swapping the in-memory set.
 * A revision is a 16-digit millisecond counter, a colon and a 36-character device id, so ordinal
 * string comparison orders revisions. MergeAsync keeps the higher revision for each id.
 * ControlAsync answers two control requests for one chat: inspect-chat returns a hash plus
 * id/revision pairs, and replace-chat checks that hash again, backs up the chat's current rows and
 * swaps in the incoming set. The semaphore serializes whole write operations across awaits, while
 * the lock on the dictionary guards short reads, swaps and the revision clock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChatAIBox.Core;

public sealed partial class RecordStore
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, ChatRecord> records = new(StringComparer.Ordinal);
    private readonly Func<AppState, Task>? persist;
    private readonly Func<AppState, Task>? replacementBackup;
    private readonly Func<string, bool>? chatBusy;
    /// <summary>
    /// Highest millisecond value seen in any observed revision or issued by NextRevision, so new
    /// revisions sort after every known one.
    /// </summary>
    private long clock;
    /// <summary>
    /// Pending replacements are kept to at most one per chat id: the constructor rejects duplicates
    /// and MergeAsync removes a chat's old entry before adding the new one.
    /// </summary>
    private PendingChatReplacement[] pendingReplacements = [];
    public RecordStore(AppState? initial = null, Func<AppState, Task>? persist = null, Func<AppState, Task>? replacementBackup = null, Func<string, bool>? chatBusy = null)
    {
        DeviceId = initial?.DeviceId ?? Guid.NewGuid().ToString();
        this.persist = persist;
        this.replacementBackup = replacementBackup;
        this.chatBusy = chatBusy;
        pendingReplacements = initial?.PendingReplacements ?? [];
        // Any bad entry rejects the whole state. The checks are a cap of 30000, a chat id of 1 to
        // 160 characters, a pairing hash of exactly 64 characters, a token that parses as a Guid,
        // and unique chat ids.
        if (pendingReplacements.Length > Limits.MaxRecords || pendingReplacements.Any(p => p.ChatId.Length == 0 || p.ChatId.Length > 160 || p.PairingHash.Length != 64 || !Guid.TryParse(p.Token, out _)) || pendingReplacements.Select(p => p.ChatId).Distinct().Count() != pendingReplacements.Length)
            throw new InvalidDataException("待覆盖任务无效");
        if (initial is not null && initial.Schema != 1) throw new InvalidDataException("备份版本不支持");
        // Validate returns a normalized copy. A later row with the same id overwrites an earlier
        // one.
        foreach (var incoming in initial?.Records ?? [])
        {
            var row = Validate(incoming);
            records[row.Id] = row;
            Observe(row.Rev);
        }
        if (records.Count > Limits.MaxRecords) throw new InvalidDataException("记录超过同步容量");
    }
    public string DeviceId { get; }
    public long Version { get; private set; }
    public event Action? Changed;
    public static bool InChat(ChatRecord row, string chatId) => row.Type == "chat" ? row.Id == chatId : row.ChatId == chatId;
    /// <summary>
    /// Rows are sorted by id and each contributes "length:id" followed by its revision and a
    /// newline. The length prefix keeps the id/revision boundary unambiguous, and the sort makes
    /// the lowercase SHA-256 hex independent of input order.
    /// </summary>
    public static string ScopeHash(IEnumerable<ChatRecord> rows) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(rows.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => $"{r.Id.Length}:{r.Id}{r.Rev}\n")))));
    public void ObserveRevisions(IEnumerable<string> revisions) { lock (records) foreach (var revision in revisions) Observe(revision); }
    public async Task<SyncMessage?> ControlAsync(SyncMessage request)
    {
        if (request.Control is null) return null;
        // The response echoes the request's id, control and chat id. Failures are returned in
        // Error instead of thrown.
        var response = new SyncMessage("response", request.Id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), [], null, request.Control, request.ChatId);
        if (request.Control is not ("inspect-chat" or "replace-chat")) return response with { Error = "不支持的同步控制请求" };
        if (request.ChatId is not { Length: > 0 and <= 160 }) return response with { Error = "对话标识无效" };
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (replacementBackup is null) return response with { Error = "手机版本不支持备份后安全替换，请更新手机端" };
            if (chatBusy?.Invoke(request.ChatId) == true) return response with { Error = "手机当前对话正在生成，请先停止" };
            var current = Snapshot();
            var present = current.Records.Where(r => InChat(r, request.ChatId)).ToArray();
            var hash = ScopeHash(present);
            // The caller is expected to send this hash back as ExpectedHash with replace-chat. Any
            // change to the chat in between makes the next check fail.
            if (request.Control == "inspect-chat") return response with { ExpectedHash = hash, Known = present.Select(r => new[] { r.Id, r.Rev }).ToArray() };
            if (request.ExpectedHash != hash) return response with { Error = "压缩期间手机当前对话已更新，请先同步后重试" };
            var incoming = request.Records.Select(Validate).ToArray();
            var ids = incoming.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            // The incoming set needs unique ids, only rows of this chat, and a non-deleted chat
            // row whose id is the chat id.
            if (ids.Count != incoming.Length
                || incoming.Any(r => !InChat(r, request.ChatId))
                || !incoming.Any(r => r.Type == "chat" && r.Id == request.ChatId && !r.Deleted))
                throw new InvalidDataException("替换快照范围或对话标题无效");
            // Every current row must appear in the incoming set, so rows being removed have to
            // arrive as deleted tombstones rather than be left out.
            if (present.Any(r => !ids.Contains(r.Id))) throw new InvalidDataException("替换快照缺少删除标记");
            // Rejects, for example, an incoming message whose id already belongs to a row of
            // another chat.
            if (incoming.Any(r => current.Records.Any(old => old.Id == r.Id && !InChat(old, request.ChatId)))) throw new InvalidDataException("替换快照与其他对话发生标识冲突");
            if (present.Length > 0)
            {
                // Every incoming revision must be strictly greater than the newest current one, so
                // MergeAsync's higher-revision rule prefers the replacement rows over the old
                // ones.
                var newest = present.OrderByDescending(r => r.Rev, StringComparer.Ordinal).First().Rev;
                if (incoming.Any(r => string.CompareOrdinal(r.Rev, newest) <= 0)) throw new InvalidDataException("替换版本必须晚于手机当前对话");
            }
            var next = new AppState(1, DeviceId, current.Records.Where(r => !InChat(r, request.ChatId)).Concat(incoming).OrderBy(r => r.Id, StringComparer.Ordinal).ToArray(), current.PendingReplacements);
            if (next.Records.Length > Limits.MaxRecords) throw new InvalidDataException("记录超过同步容量");
            // Only the chat's current rows are backed up, and this happens before persist. If
            // either call throws, the catch returns the error with the in-memory records
            // untouched.
            await replacementBackup(new AppState(1, DeviceId, present)).ConfigureAwait(false);
            if (persist is not null) await persist(next).ConfigureAwait(false);
            lock (records)
            {
                records.Clear();
                foreach (var row in next.Records) { records[row.Id] = row; Observe(row.Rev); }
                Version++;
            }
            Changed?.Invoke();
            // The returned hash equals what a following inspect-chat would report, since the chat
            // now holds exactly these rows.
            return response with { Records = incoming, ExpectedHash = ScopeHash(incoming) };
        }
        catch (Exception exception) { return response with { Error = exception.Message }; }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Taking the larger of now and clock+1 keeps revisions strictly increasing within one
    /// millisecond or when the wall clock steps back. With clock 1700000000005 and now
    /// 1700000000003, the result is "0001700000000006:" plus DeviceId.
    /// </summary>
    public string NextRevision() { lock (records) { clock = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), clock + 1); return $"{clock:D16}:{DeviceId}"; } }
    /// <summary>
    /// Only the first 16 characters are parsed. Text that is not a number leaves the clock
    /// unchanged.
    /// </summary>
    private void Observe(string rev) { if (long.TryParse(rev.AsSpan(0, 16), out var value)) clock = Math.Max(clock, value); }
    /// <summary>
    /// The copy is taken under the lock and ordered by id. Pending replacements come back as null
    /// when there are none.
    /// </summary>
    public AppState Snapshot() { lock (records) return new(1, DeviceId, records.Values.OrderBy(r => r.Id, StringComparer.Ordinal).ToArray(), pendingReplacements.Length == 0 ? null : pendingReplacements.ToArray()); }
    /// <summary>
    /// An empty search matches every title. Newest revision first.
    /// </summary>
    public ChatRecord[] Chats(string search = "") => Snapshot().Records.Where(r => r.Type == "chat" && !r.Deleted && (r.Title ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Rev, StringComparer.Ordinal).ToArray();
    public ChatRecord[] Messages(string id) => Snapshot().Records.Where(r => r.Type == "message" && !r.Deleted && r.ChatId == id).OrderBy(r => r.Created).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray();
    public async Task MergeAsync(IEnumerable<ChatRecord> incoming, PendingChatReplacement? pending = null, string? completedPending = null)
    {
        // Validation runs before the gate is taken. One invalid record throws and nothing is
        // merged.
        var validated = incoming.Select(Validate).ToArray();
        if (validated.Length > Limits.MaxRecords) throw new InvalidDataException("同步记录过多");
        await gate.WaitAsync().ConfigureAwait(false);
        var changed = false;
        try
        {
            AppState? next = null;
            lock (records)
            {
                // Merging into a copy means the cap check below leaves the stored records
                // unchanged when it throws.
                var merged = new Dictionary<string, ChatRecord>(records, StringComparer.Ordinal);
                foreach (var row in validated)
                {
                    // A row wins if its id is new or its revision is higher. On equal revisions,
                    // the larger canonical JSON wins, so two stores end up with the same row
                    // whatever order the copies arrive in.
                    if (!merged.TryGetValue(row.Id, out var old) || string.CompareOrdinal(row.Rev, old.Rev) > 0 || (row.Rev == old.Rev && string.CompareOrdinal(Canonical(row), Canonical(old)) > 0))
                    { merged[row.Id] = row; changed = true; }
                }
                if (merged.Count > Limits.MaxRecords) throw new InvalidDataException("记录超过同步容量，请先导出备份");
                // Drops the entry whose token was completed and any older entry for the new
                // pending chat, then appends the new one.
                var pendingRows = pendingReplacements.Where(p => p.Token != completedPending && (pending is null || p.ChatId != pending.ChatId)).ToList();
                if (pending is not null) pendingRows.Add(pending);
                changed |= !pendingRows.SequenceEqual(pendingReplacements);
                // With no record or pending change, nothing is persisted and Version stays the
                // same.
                if (changed) next = new(1, DeviceId, merged.Values.OrderBy(r => r.Id, StringComparer.Ordinal).ToArray(), pendingRows.Count == 0 ? null : pendingRows.ToArray());
            }
            if (next is not null)
            {
                // Persisting comes before the swap. If it throws, memory is unchanged and the
                // exception propagates after the gate is released.
                if (persist is not null) await persist(next).ConfigureAwait(false);
                lock (records) { records.Clear(); foreach (var row in next.Records) { records[row.Id] = row; Observe(row.Rev); } pendingReplacements = next.PendingReplacements ?? []; Version++; }
            }
        }
        finally { gate.Release(); }
        // Raised after the gate is released, so handlers can call back into the store.
        if (changed) Changed?.Invoke();
    }
    public async Task ClearMirrorAsync()
    {
        // Only a store without persist can be cleared. Pending replacements are not cleared.
        if (persist is not null) throw new InvalidOperationException("不能清空手机持久库");
        await gate.WaitAsync().ConfigureAwait(false);
        try { lock (records) { records.Clear(); Version++; } }
        finally { gate.Release(); }
        Changed?.Invoke();
    }
    /// <summary>
    /// Turns the chat row and each of its messages into a tombstone with a fresh revision, and
    /// passes the chat's pending token as completed so its entry is removed.
    /// </summary>
    public Task DeleteChatAsync(string id) => MergeAsync(Snapshot().Records.Where(r => r.Id == id || r.ChatId == id).Select(r => r with { Deleted = true, Rev = NextRevision() }), completedPending: Snapshot().PendingReplacements?.FirstOrDefault(p => p.ChatId == id)?.Token);
    public static ChatRecord Validate(ChatRecord row)
    {
        // The result is rebuilt from known fields only. Provider and model ids over 160 characters
        // become null rather than failing.
        if (row.Id is null || row.Id.Length > 160 || row.Rev is null || !RevisionPattern().IsMatch(row.Rev) || row.Type is not ("chat" or "message")) throw new InvalidDataException("无效的同步记录");
        var summary = row.ContextSummary;
        var partial = summary?.Partial;
        var partialValid = partial is { Id.Length: <= 160 } && RevisionPattern().IsMatch(partial.Rev) && partial.Offset is > 0 and <= 2000000;
        // A summary needs text up to 1,000,000 characters, a coverage of 0 to 30000, and a prefix
        // hash of 1 to 8 lowercase hex digits. It also needs a positive coverage or a valid
        // partial, and any partial present must be valid. A summary that fails these checks is
        // dropped, not treated as an error.
        var validSummary = summary is { Text.Length: <= Limits.SummaryCharacters, Covered: >= 0 and <= Limits.MaxRecords } && (summary.Covered > 0 || partialValid) && (partialValid || partial is null) && HashPattern().IsMatch(summary.PrefixHash);
        var result = new ChatRecord { Id = row.Id, Rev = row.Rev, Type = row.Type, Deleted = row.Deleted, ProviderId = row.ProviderId?.Length <= 160 ? row.ProviderId : null, Model = row.Model?.Length <= 160 ? row.Model : null, Created = row.Created };
        if (row.Type == "chat") return result with { Title = Cut(row.Title ?? "新对话", 300), ContextSummary = validSummary ? summary : null };
        // Deleted message tombstones must also carry a chat id, a role and content.
        if (row.ChatId is null || row.Role is not ("user" or "assistant") || row.Content is null || row.Content.Length > 2000000) throw new InvalidDataException("无效的消息");
        var images = row.Images; if (images?.Length > 4) throw new InvalidDataException("每条消息最多4张图片");
        // Bad images throw, whereas bad sources are only filtered out. Each data URL is limited to
        // 1,500,000 characters of base64 png, jpeg, gif or webp.
        if (images?.Any(i => i is null || i.DataUrl is null || i.DataUrl.Length > 1500000 || !ImagePattern().IsMatch(i.DataUrl)) == true) throw new InvalidDataException("图片格式或大小无效");
        images = images?.Select(i => i with { Id = Cut(i.Id ?? "", 160), Name = Cut(i.Name ?? "图片", 256), Mime = Cut(i.Mime ?? "image/jpeg", 80), Width = i.Width ?? 0, Height = i.Height ?? 0 }).ToArray();
        return result with
        {
            ChatId = row.ChatId,
            Role = row.Role,
            Content = row.Content,
            Reasoning = Cut(row.Reasoning ?? "", 2000000),
            Sources = (row.Sources ?? []).Where(s => Uri.TryCreate(s.Url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https").Take(100).Select(s => new Source(Cut(s.Title, 1000), Cut(s.Url, 4000))).ToArray(),
            Images = images is { Length: > 0 } ? images : null,
            Searches = row.Searches?.Take(100).Select(s => s with { Queries = s.Queries.Take(20).Select(q => Cut(q, 1024)).ToArray() }).ToArray(),
            Interrupted = row.Interrupted == true ? true : null
        };
    }
    /// <summary>
    /// Truncates by UTF-16 code units.
    /// </summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];
    /// <summary>
    /// Builds JSON with a fixed field order for each record type, used only for the equal-revision
    /// tie-break. Relaxed escaping keeps non-ASCII text literal, so the comparison runs over the
    /// characters themselves.
    /// </summary>
    private static string Canonical(ChatRecord r)
    {
        var o = new JsonObject { ["id"] = r.Id, ["rev"] = r.Rev, ["type"] = r.Type, ["deleted"] = r.Deleted };
        void AddModel() { if (r.ProviderId is not null) o["providerId"] = r.ProviderId; if (r.Model is not null) o["model"] = r.Model; }
        if (r.Type == "chat") { o["title"] = r.Title; o["created"] = r.Created; AddModel(); if (r.ContextSummary is { } summary) o["contextSummary"] = JsonSerializer.SerializeToNode(summary, Json.Options); }
        else
        {
            o["chatId"] = r.ChatId; o["role"] = r.Role; o["content"] = r.Content; o["reasoning"] = r.Reasoning; o["created"] = r.Created; o["sources"] = JsonSerializer.SerializeToNode(r.Sources, Json.Options); AddModel();
            if (r.Images is not null) o["images"] = JsonSerializer.SerializeToNode(r.Images, Json.Options);
            if (r.Searches is not null) o["searches"] = JsonSerializer.SerializeToNode(r.Searches, Json.Options);
            if (r.Interrupted == true) o["interrupted"] = true;
        }
        return o.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
    /// <summary>
    /// Sixteen digits, a colon, then 36 characters of lowercase hex or dashes, which matches the
    /// default Guid text form used for DeviceId.
    /// </summary>
    [GeneratedRegex("^[0-9]{16}:[a-f0-9-]{36}$", RegexOptions.CultureInvariant)] private static partial Regex RevisionPattern();
    [GeneratedRegex("^[a-f0-9]{1,8}$", RegexOptions.CultureInvariant)] private static partial Regex HashPattern();
    [GeneratedRegex("^data:image/(png|jpeg|gif|webp);base64,[a-zA-Z0-9+/=]+$", RegexOptions.CultureInvariant)] private static partial Regex ImagePattern();
}

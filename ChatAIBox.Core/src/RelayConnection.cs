/*
 * Maintains one WebSocket link to a relay room and carries encrypted sync exchanges over it, for
 * either the desktop side or the phone side. A background loop connects, sends a join for the room
 * derived from the sync key, reassembles frames into JSON messages and handles each one in turn,
 * then reconnects three seconds after any drop. Outgoing payloads are sealed, split into
 * 48,000-character data chunks and written one message at a time behind a shared send lock. On the
 * desktop, ExchangeAsync parks a completion source under the message id until the matching
 * response is reassembled. On the phone, each completed request is checked against age and replay,
 * merged into the store and answered to its sender.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ChatAIBox.Core;

public sealed class RelayConnection : IAsyncDisposable
{
    public event Action<ConnectionStatus>? StatusChanged;
    public event Action? PhoneSaved;
    public bool Connected => joined;
    public bool PhoneOnline => phoneOnline;

    readonly Settings settings;
    readonly RecordStore store;
    readonly bool phone;
    readonly bool localTest;
    readonly string proxy;
    readonly CancellationTokenSource stop = new();
    readonly SemaphoreSlim sendGate = new(1, 1), phoneGate = new(1, 1);
    /// <summary>
    /// Desktop waiters keyed by request id. Data for an id not held here is ignored, and every
    /// waiter is failed when the connection drops.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<SyncMessage>> pending = new();
    /// <summary>
    /// Chunk buffers keyed by sender plus request id, guarded by locking this dictionary itself.
    /// </summary>
    readonly Dictionary<string, Partial> parts = [];
    /// <summary>
    /// Phone-side record mapping each accepted request id to the time it was accepted, used to
    /// refuse replays.
    /// </summary>
    readonly Dictionary<string, long> seen = [];
    ClientWebSocket? socket;
    Task? runner;
    volatile bool joined, phoneOnline;

    public RelayConnection(Settings settings, RecordStore store, bool phone, string proxy = "", bool localTest = false)
    {
        this.settings = settings;
        this.store = store;
        this.phone = phone;
        this.proxy = proxy;
        this.localTest = localTest;
        // Both results are discarded, so an exception from either surfaces from the constructor
        // before the loop ever starts.
        SyncCrypto.Key(settings.SyncKey);
        NetworkPolicy.RelayUri(settings.RelayUrl, localTest);
    }

    sealed class Partial
    {
        public StringBuilder Text { get; } = new();
        public long At { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
    public void Start()
    {
        // Only the first call starts the loop; later calls leave the existing task in place.
        if (runner == null) runner = RunAsync();
    }
    async Task RunAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            // The field is reassigned on each pass, so SendAsync always writes to the current
            // connection.
            using var ws = socket = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
            ws.Options.Proxy = NetworkPolicy.WebProxy(proxy);
            if (settings.RelayAccessKey.Length > 0) ws.Options.SetRequestHeader("Authorization", "Bearer " + settings.RelayAccessKey);
            // Default disconnect text; only a failure whose message contains 401 swaps it for the
            // access-key message.
            var error = "转发连接断开，正在自动重连";
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // The 15-second limit bounds connecting only; joining and receiving honour just
                // the stop token.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                await ws.ConnectAsync(NetworkPolicy.RelayUri(settings.RelayUrl, localTest), timeout.Token).ConfigureAwait(false);
                await SendAsync(new { type = "join", role = phone ? "phone" : "desktop", room = SyncCrypto.Room(settings.SyncKey) }, stop.Token).ConfigureAwait(false);
                var buf = new byte[32 * 1024];
                while (ws.State == WebSocketState.Open && !stop.IsCancellationRequested)
                {
                    using var frame = new MemoryStream();
                    ValueWebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(buf.AsMemory(), stop.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close) throw new IOException("转发连接已关闭");
                        // Each fragment must be text, and the whole message is capped at 96 KiB. A
                        // binary or oversized frame ends this connection and forces a reconnect.
                        if (result.MessageType != WebSocketMessageType.Text || frame.Length + result.Count > 96 * 1024) throw new InvalidDataException("转发数据帧无效");
                        frame.Write(buf, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // Handling is awaited inline, so answering a phone request holds up further
                    // reads. Any exception it throws also drops the connection.
                    await ReceiveAsync(JsonNode.Parse(frame.ToArray())!.AsObject()).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { if (ex.Message.Contains("401", StringComparison.Ordinal)) error = "服务器访问密钥无效或未填写"; }
            finally
            {
                // Runs on every exit: it clears join state, discards half-built chunk sets and
                // fails all waiters, so callers don't wait out their timeout.
                joined = false; phoneOnline = false;
                lock (parts) parts.Clear();
                foreach (var p in pending.Values) p.TrySetException(new IOException("转发连接断开，未确认消息仍在电脑内存"));
                pending.Clear();
                StatusChanged?.Invoke(new(false, false, stop.IsCancellationRequested ? "" : error));
            }
            // Three-second pause before reconnecting; a stop during the pause ends the loop.
            if (!stop.IsCancellationRequested) try { await Task.Delay(3000, stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }
    async Task ReceiveAsync(JsonObject msg)
    {
        string type = msg["type"]?.GetValue<string>() ?? "";
        if (type is "joined" or "presence")
        {
            // On the phone, phoneOnline is always true. On the desktop it follows the relay's
            // flag, which presence messages refresh.
            joined = true; phoneOnline = phone || (msg["phoneOnline"]?.GetValue<bool>() ?? false);
            StatusChanged?.Invoke(new(true, phoneOnline, ""));
            return;
        }
        string id = msg["id"]?.GetValue<string>() ?? "";
        if (type == "unavailable")
        {
            // The relay could not deliver to the phone, so the waiting exchange fails at once
            // instead of timing out.
            if (pending.TryRemove(id, out var wait)) wait.TrySetException(new IOException("手机未在线，消息仍在电脑内存"));
            return;
        }
        if (type != "data") return;
        // A malformed id throws, which drops the connection rather than skipping the message.
        if (!Guid.TryParseExact(id, "D", out _)) throw new InvalidDataException("同步请求 ID 无效");
        // Only the phone reads a sender; it keys the chunk buffer and addresses the reply. On the
        // desktop it stays empty.
        string from = phone ? msg["from"]?.GetValue<string>() ?? "" : "";
        if (phone && !Guid.TryParseExact(from, "D", out _)) throw new InvalidDataException("同步来源无效");
        // Data for a request that already timed out or failed is ignored.
        if (!phone && !pending.ContainsKey(id)) return;
        string data = msg["data"]?.GetValue<string>() ?? throw new InvalidDataException("同步分片无效");
        if (data.Length > 48_000) throw new InvalidDataException("同步分片过大");
        string? complete = null;
        string key = from + id;
        lock (parts)
        {
            // Buffers started more than three minutes ago are dropped before the new chunk is
            // stored.
            foreach (var old in parts.Where(p => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - p.Value.At > 180_000).Select(p => p.Key).ToArray()) parts.Remove(old);
            if (!parts.TryGetValue(key, out var current))
            {
                // A fifth unfinished message throws and drops the connection.
                if (parts.Count >= 4) throw new InvalidDataException("同步请求过多");
                parts[key] = current = new();
            }
            current.Text.Append(data);
            if (current.Text.Length > Limits.MaxEnvelopeBytes) { parts.Remove(key); throw new InvalidDataException("同步响应过大"); }
            // Only the chunk flagged end completes the text and frees the buffer slot.
            if (msg["end"]?.GetValue<bool>() == true) { complete = current.Text.ToString(); parts.Remove(key); }
        }
        if (complete == null) return;
        if (phone) await HandlePhoneAsync(from, id, complete).ConfigureAwait(false);
        else
        {
            try
            {
                // Any failure opening or validating the response goes to the waiter instead of the
                // receive loop.
                var response = SyncCrypto.Open<SyncMessage>(Json.Read<Envelope>(complete), settings.SyncKey);
                SyncCrypto.ValidateResponse(response, id);
                if (pending.TryRemove(id, out var wait)) wait.TrySetResult(response);
            }
            catch (Exception ex)
            {
                if (pending.TryRemove(id, out var wait)) wait.TrySetException(ex);
            }
        }
    }
    async Task HandlePhoneAsync(string from, string id, string text)
    {
        // Serializes phone requests so the replay record and store merges never interleave.
        await phoneGate.WaitAsync(stop.Token).ConfigureAwait(false);
        try
        {
        try
        {
            var message = SyncCrypto.Open<SyncMessage>(Json.Read<Envelope>(text), settings.SyncKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var old in seen.Where(p => now - p.Value > 300_000).Select(p => p.Key).ToArray()) seen.Remove(old);
            // A request fails if its inner id differs from the relay id, if its time is more than
            // five minutes off in either direction, or if its id was already accepted. It also
            // fails while 10,000 ids are held. For example, a request stamped six minutes ago is
            // refused.
            if (message.Kind != "request" || message.Id != id || Math.Abs(now - message.At) > 300_000 || seen.ContainsKey(id) || seen.Count >= 10_000) throw new InvalidDataException("过期或重复的同步请求");
            // Recorded before the store work, so a request that fails later is still refused if
            // sent again.
            seen[id] = now;
            var response = await store.ControlAsync(message).ConfigureAwait(false);
            // A non-null reply from ControlAsync answers the request directly; null means an
            // ordinary merge-and-return sync.
            if (response == null)
            {
                await store.MergeAsync(message.Records, null, null).ConfigureAwait(false);
                var known = SyncCrypto.Inventory(message.Known);
                // Sends each phone record the desktop lacks at the same revision, or all records
                // when the inventory is null. Example: if known lists r1 at rev 3, r1 at rev 4 is
                // sent and r1 at rev 3 is not.
                var records = store.Snapshot().Records.Where(r => known == null || !known.TryGetValue(r.Id, out var rev) || rev != r.Rev).ToArray();
                response = new("response", id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), records);
            }
            await SendBoxAsync(id, Json.Write(SyncCrypto.Seal(response, settings.SyncKey)), from, stop.Token).ConfigureAwait(false);
            PhoneSaved?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The connection stays up, but the desktop gets no reply for this id and waits until
            // its timeout.
            StatusChanged?.Invoke(new(true, true, "同步请求校验或保存失败，请检查配对密钥与手机存储"));
        }
        }
        finally
        {
            phoneGate.Release();
        }
    }
    public async Task<ChatRecord[]> RequestAsync(ChatRecord[] records, string[][] known, CancellationToken token) => (await ExchangeAsync(new SyncMessage("request", Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), records, known), token).ConfigureAwait(false)).Records;
    public async Task<SyncMessage> ExchangeAsync(SyncMessage payload, CancellationToken token)
    {
        if (!joined || !phoneOnline) throw new IOException("手机未在线，请保持手机服务运行");
        string id = payload.Id;
        // Asynchronous continuations keep the caller's code from running inline on the receive
        // loop when the result is set.
        TaskCompletionSource<SyncMessage> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so a fast reply is not discarded by the
        // receive-side pending check.
        pending[id] = result;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        try
        {
            await SendBoxAsync(id, Json.Write(SyncCrypto.Seal(payload, settings.SyncKey)), null, timeout.Token).ConfigureAwait(false);
            return await result.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        finally { pending.TryRemove(id, out _); }
    }
    async Task SendBoxAsync(string id, string text, string? to, CancellationToken token)
    {
        int offset = 0;
        // Example: 100,000 characters go out as 48,000, 48,000 and 4,000, with end true only on
        // the last (96,000 + 48,000 ≥ 100,000). Empty text sends nothing.
        while (offset < text.Length)
        {
            var message = new JsonObject
            {
                ["type"] = "data",
                ["id"] = id,
                ["data"] = text.Substring(offset, Math.Min(48_000, text.Length - offset)),
                ["end"] = offset + 48_000 >= text.Length
            };
            // The desktop sends without a target, while phone replies are addressed to the
            // requesting sender.
            if (to != null) message["to"] = to;
            await SendAsync(message, token).ConfigureAwait(false);
            offset += 48_000;
        }
    }
    async Task SendAsync<T>(T value, CancellationToken token)
    {
        // Keeps one send in flight on the socket at a time. Chunks from parallel exchanges can
        // still alternate, but each message goes out whole.
        await sendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var ws = socket;
            if (ws?.State != WebSocketState.Open) throw new IOException("转发连接已断开");
            await ws.SendAsync(Encoding.UTF8.GetBytes(Json.Write(value)).AsMemory(), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        }
        finally { sendGate.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop break instead of reconnecting. Abort then unblocks any
        // pending receive before the loop task is awaited.
        await stop.CancelAsync().ConfigureAwait(false);
        socket?.Abort();
        if (runner != null) try { await runner.ConfigureAwait(false); } catch (OperationCanceledException) { }
        stop.Dispose();
    }
}
public sealed record Envelope(int V, string Nonce, string Ciphertext);
public sealed record SyncMessage(string Kind, string Id, long At, ChatRecord[] Records, string[][]? Known = null, string? Control = null, string? ChatId = null, string? ExpectedHash = null, string? Error = null);

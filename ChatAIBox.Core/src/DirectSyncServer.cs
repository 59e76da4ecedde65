/*
 * Runs an accept loop on an IPv6-only TCP listener and passes each connection to ServeAsync after
 * taking one of four semaphore permits; a connection that finds no free permit is closed at once.
 * Start launches the loop, and DisposeAsync cancels the shared token, stops the listener and waits
 * for the loop to end. ReplyAsync writes a minimal HTTP/1.1 JSON response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChatAIBox.Core;

public sealed partial class DirectSyncServer : IAsyncDisposable {
    public event Action? Saved;
    readonly CancellationTokenSource stop = new();
    readonly TcpListener listener;
    readonly SemaphoreSlim limit = new(4, 4);
    readonly Dictionary<string, long> seen = [];
    string key;
    RecordStore store;
    Task? loop;
    public DirectSyncServer(int port, string key, RecordStore store) {
        this.key = key;
        this.store = store;
        listener = new TcpListener(IPAddress.IPv6Any, port);
    }
    public void Start() {
        SyncCrypto.Key(key);
        // With DualMode off, the IPv6Any socket accepts no IPv4 connections.
        listener.Server.DualMode = false;
        listener.Start(12);
        loop = AcceptAsync();
    }
    async Task AcceptAsync() {
        while (!stop.IsCancellationRequested) {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) when (stop.IsCancellationRequested) { break; }
            // A zero timeout means this never waits, so a busy server drops the client instead of
            // queuing it.
            if (!await limit.WaitAsync(0, stop.Token).ConfigureAwait(false)) {
                client.Dispose();
                continue;
            }
            _ = ServeAsync(client);
        }
    }
    /// <summary>
    /// Reads one POST /sync request, opens the sealed SyncMessage and refuses it when it is no
    /// request, is more than five minutes off or repeats an accepted id. A control request gets
    /// RecordStore's answer; any other one is merged, and the records the sender's inventory lacks
    /// go back sealed. Every refusal gets a 404 with no body worth reading.
    /// </summary>
    async Task ServeAsync(TcpClient client) {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        try {
            using (client) {
                var stream = client.GetStream();
                var data = new MemoryStream();
                var buffer = new byte[65536];
                int end, length = -1;
                while ((end = data.ToArray().AsSpan().IndexOf("\r\n\r\n"u8)) < 0) {
                    if (data.Length > 16384) throw new InvalidDataException("请求头过大");
                    var count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                    if (count == 0) return;
                    data.Write(buffer, 0, count);
                }
                var head = Encoding.ASCII.GetString(data.ToArray(), 0, end).Split("\r\n");
                foreach (var line in head.Skip(1))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
                if (!head[0].StartsWith("POST /sync ", StringComparison.Ordinal) || length is < 0 or > Limits.MaxEnvelopeBytes) {
                    await ReplyAsync(stream, 404, "{}", timeout.Token).ConfigureAwait(false);
                    return;
                }
                while (data.Length - end - 4 < length) {
                    var count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                    if (count == 0) return;
                    data.Write(buffer, 0, count);
                }
                SyncMessage message, response;
                try {
                    message = SyncCrypto.Open<SyncMessage>(Json.Read<Envelope>(Encoding.UTF8.GetString(data.ToArray(), end + 4, length)), key);
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    lock (seen) {
                        foreach (var old in seen.Where(p => now - p.Value > 300_000).Select(p => p.Key).ToArray()) seen.Remove(old);
                        if (message.Kind != "request" || Math.Abs(now - message.At) > 300_000 || seen.ContainsKey(message.Id) || seen.Count >= 10_000) throw new InvalidDataException("过期或重复的同步请求");
                        seen[message.Id] = now;
                    }
                    response = await store.ControlAsync(message).ConfigureAwait(false) ?? await MergeAsync(message).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) {
                    await ReplyAsync(stream, 404, "{}", timeout.Token).ConfigureAwait(false);
                    return;
                }
                await ReplyAsync(stream, 200, Json.Write(SyncCrypto.Seal(response, key)), timeout.Token).ConfigureAwait(false);
                Saved?.Invoke();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or InvalidDataException or FormatException) { }
        finally { limit.Release(); }
    }
    async Task<SyncMessage> MergeAsync(SyncMessage message) {
        await store.MergeAsync(message.Records, null, null).ConfigureAwait(false);
        var known = SyncCrypto.Inventory(message.Known);
        var records = store.Snapshot().Records.Where(r => known == null || !known.TryGetValue(r.Id, out var rev) || rev != r.Rev).ToArray();
        return new("response", message.Id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), records);
    }
    static async Task ReplyAsync(NetworkStream stream, int code, string text, CancellationToken token) {
        byte[] body = Encoding.UTF8.GetBytes(text);
        // Every code other than 200 gets the reason Not Found, and Content-Length is the UTF-8
        // byte count rather than the character count.
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {(code == 200 ? "OK" : "Not Found")}\r\nContent-Type: application/json\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
        await stream.WriteAsync(head, token).ConfigureAwait(false);
        await stream.WriteAsync(body, token).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync() {
        // Cancelling before Stop lets AcceptAsync's exception filter treat the aborted accept as a
        // shutdown and leave the loop.
        await stop.CancelAsync().ConfigureAwait(false);
        listener.Stop();
        if (loop != null) {
            try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        stop.Dispose();
    }
}

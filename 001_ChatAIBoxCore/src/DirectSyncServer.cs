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

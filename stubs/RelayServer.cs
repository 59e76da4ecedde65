/*
 * Stand-in for the sync relay server (which cannot be reached here), for the tests and by hand.
 * Serves WebSocket rooms at wss://127.0.0.1:PORT/relay: a member joins with
 * {type:"join", role, room}, is answered {type:"joined", phoneOnline}, and the others hear a
 * presence message. A desktop's data goes to the room's phones with "from" set to the sender;
 * a phone's data goes to the member named in "to". Data with no phone in the room is answered
 * {type:"unavailable", id}. TLS uses the certificate given to Start.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace ChatAIBox.Stubs;

public static class RelayServer
{
    sealed record Member(string Id, string Role, string Room, WebSocket Socket, SemaphoreSlim Gate);

    public static WebApplication Start(int port, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, o => o.UseHttps(certificate)));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var members = new ConcurrentDictionary<string, Member>();
        app.UseWebSockets();
        app.Map("/relay", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            Member? self = null;
            async Task Send(Member to, JsonObject message)
            {
                await to.Gate.WaitAsync();
                try { await to.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default); }
                catch (WebSocketException) { }
                finally { to.Gate.Release(); }
            }
            async Task Presence()
            {
                var online = members.Values.Any(m => m.Room == self!.Room && m.Role == "phone");
                foreach (var m in members.Values.Where(m => m.Room == self!.Room))
                    await Send(m, new JsonObject { ["type"] = m == self ? "joined" : "presence", ["phoneOnline"] = online });
            }
            try
            {
                var buffer = new byte[128 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    using var frame = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        frame.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    var message = JsonNode.Parse(frame.ToArray())!.AsObject();
                    if (message["type"]?.ToString() == "join" && self == null)
                    {
                        self = new(Guid.NewGuid().ToString(), message["role"]!.ToString(), message["room"]!.ToString(), socket, new(1, 1));
                        members[self.Id] = self;
                        await Presence();
                    }
                    else if (message["type"]?.ToString() == "data" && self != null)
                    {
                        var to = message["to"]?.ToString();
                        message.Remove("to");
                        message["from"] = self.Id;
                        var targets = members.Values.Where(m => m.Room == self.Room && m != self && (to == null ? m.Role == "phone" : m.Id == to)).ToArray();
                        if (targets.Length == 0) await Send(self, new JsonObject { ["type"] = "unavailable", ["id"] = message["id"]?.ToString() });
                        foreach (var target in targets) await Send(target, message);
                    }
                }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
            finally
            {
                if (self != null && members.TryRemove(self.Id, out _)) await Presence();
            }
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}

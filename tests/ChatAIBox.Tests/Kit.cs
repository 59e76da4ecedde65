using System.Net;
using System.Net.Sockets;
using ChatAIBox.Core;
using ChatAIBox.Example;
using ChatAIBox.Stubs;

namespace ChatAIBox.Tests;

/// <summary>Starts the stub model server once and builds engines on fresh data folders pointed at it.</summary>
public static class Kit
{
    public static readonly int ModelPort = FreePort();
    static readonly object started = ModelServer.Start(ModelPort);

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string Folder() => Directory.CreateTempSubdirectory("chataibox-").FullName;

    public static Settings Stub(this Settings settings, int window = 65536, int output = 1024) => settings with
    {
        Providers = [new Provider { Id = "stub", Name = "Stub", BaseUrl = $"http://127.0.0.1:{ModelPort}/v1", ApiKey = "k", Models = ["stub-model"], ContextWindow = window, MaxOutputTokens = output }],
        ActiveProviderId = "stub", Model = "stub-model"
    };

    public static async Task<ChatEngine> Engine(string? folder = null, bool phone = false, Func<Settings, Settings>? change = null)
    {
        GC.KeepAlive(started);
        var engine = await ChatEngine.CreateAsync(new FileStorage(folder ?? Folder(), phone));
        await engine.SaveSettingsAsync((change ?? (s => s))(engine.Settings.Stub()));
        return engine;
    }

    public static async Task<GenerationJob> Done(this ChatEngine engine, string chatId)
    {
        for (var i = 0; i < 400 && engine.Jobs[chatId].Busy; i++) await Task.Delay(25);
        // Busy clears before the run stores its reply or sets its error; this waits for the rest.
        await engine.StopGenerationAsync();
        return engine.Jobs[chatId];
    }
}

/*
 * Tests chat syncing between a desktop engine and a phone engine, both over a direct connection on
 * a local port and through a TLS relay, and also tests record merging and the phone's checks on
 * incoming requests. Each sync test builds engines through Kit, changing their settings with a
 * `with` expression. The desktop sends a chat, and the test polls the phone's store until the
 * messages arrive. All engines share one random key, and a second random key stands for a
 * mismatch.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ChatAIBox.Core;
using ChatAIBox.Stubs;

namespace ChatAIBox.Tests;

public class SyncTests
{
    /// <summary>
    /// Shared by every test in the class: 32 random bytes written as 64 lowercase hex characters.
    /// </summary>
    static readonly string key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The phone leaves PeerAddress empty, and the desktop dials the IPv6 loopback "::1" on the
    /// same port.
    /// </summary>
    static Task<ChatEngine> Direct(bool phone, int port, string syncKey)
        => Kit.Engine(phone: phone, change: s => s with { SyncMode = "direct", SyncEnabled = true, Port = port, PeerAddress = phone ? "" : "::1", SyncKey = syncKey });

    static async Task Until(Func<bool> done, ChatEngine? desktop = null)
    {
        // Polls every 25 ms for up to 1200 tries, about 30 seconds. If the desktop is given, its
        // sync error becomes the failure message.
        for (var i = 0; i < 1200 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), desktop?.Sync.Error);
    }

    static async Task<string> Chat(ChatEngine desktop)
    {
        // The returned id is later used to read the chat's messages from either store. An empty
        // Error from Done means the send finished cleanly.
        var id = await desktop.SendAsync(null, "carried over", []);
        Assert.Equal("", (await desktop.Done(id)).Error);
        return id;
    }

    [Fact]
    public async Task DirectSyncCarriesAChatToThePhoneAndManualCompressionReplacesIt()
    {
        var port = Kit.FreePort();
        await using var phone = await Direct(true, port, key);
        await using var desktop = await Direct(false, port, key);
        var id = await Chat(desktop);
        await Until(() => phone.Store.Messages(id).Length == 2);
        Assert.Equal(desktop.Store.Messages(id).Select(m => m.Content), phone.Store.Messages(id).Select(m => m.Content));
        // Waits for a completed desktop sync, so that the compression below reaches the phone
        // directly and is not queued.
        await Until(() => desktop.Sync.LastSync > 0, desktop);

        // The callback supplies a backup path. Queued being false means the replacement was
        // applied now, so the phone's record should already carry the manual summary.
        var result = await desktop.ManualCompressAsync(id, _ => Task.FromResult("/backup.json"));
        Assert.False(result.Queued);
        Assert.True(phone.Store.Snapshot().Records.Single(r => r.Id == id).ContextSummary!.Manual);
    }

    [Fact]
    public async Task AQueuedReplacementRunsOnceThePhoneIsReachedThoughItsPartlySummarizedMessageWasDeleted()
    {
        var port = Kit.FreePort();
        await using var desktop = await Kit.Engine(change: s => s with { SyncKey = key });
        var id = await Chat(desktop);
        // forceOffline makes the replacement queue even though the desktop has no sync configured
        // yet.
        Assert.True((await desktop.ManualCompressAsync(id, _ => Task.FromResult("/backup.json"), forceOffline: true)).Queued);
        var messages = desktop.Store.Messages(id);
        var chat = desktop.Store.Snapshot().Records.Single(r => r.Id == id);
        // Builds a partial summary whose prefix hash covers the first message and that points at
        // messages[1]. The merge then deletes messages[1], using fresh revisions so both changes
        // win.
        var summary = new ContextSummary("summary", 1, ContextBuilder.PrefixHash(messages, 1), new SummaryPartial(messages[1].Id, messages[1].Rev, 1));
        await desktop.Store.MergeAsync([chat with { ContextSummary = summary, Rev = desktop.Store.NextRevision() }, messages[1] with { Deleted = true, Rev = desktop.Store.NextRevision() }]);
        await using var phone = await Direct(true, port, key);
        // Sync is switched on only after the phone is listening. The queue must drain, and the
        // phone should end up with just one message.
        await desktop.SaveSettingsAsync(desktop.Settings with { SyncMode = "direct", SyncEnabled = true, Port = port, PeerAddress = "::1" });
        await Until(() => desktop.Store.Snapshot().PendingReplacements is null && phone.Store.Messages(id).Length == 1, desktop);
    }

    [Fact]
    public async Task DirectSyncRefusesAWrongKey()
    {
        var port = Kit.FreePort();
        await using var phone = await Direct(true, port, key);
        await using var desktop = await Direct(false, port, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        await Chat(desktop);
        // With mismatched keys the desktop records an error, and nothing reaches the phone's
        // store.
        await Until(() => desktop.Sync.Error.Length > 0);
        Assert.Empty(phone.Store.Snapshot().Records);
    }

    [Fact]
    public async Task RelaySyncCarriesAChatToThePhone()
    {
        var request = new CertificateRequest($"CN=ChatAIBox test relay {Guid.NewGuid()}", ECDsa.Create(), HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert))); }
        var port = Kit.FreePort();
        await using var relay = RelayServer.Start(port, X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null));
        Func<Settings, Settings> relayed = s => s with { SyncMode = "relay", SyncEnabled = true, RelayUrl = $"https://localhost:{port}", SyncKey = key };
        await using var phone = await Kit.Engine(phone: true, change: relayed);
        await using var desktop = await Kit.Engine(change: relayed);
        var id = await Chat(desktop);
        await Until(() => phone.Store.Messages(id).Length == 2, desktop);
    }

    [Fact]
    public async Task MergesKeepTheNewestRevisionAndThePhoneRefusesReplayedOrStaleRequests()
    {
        var store = new RecordStore();
        var newer = new ChatRecord { Id = "c", Type = "chat", Rev = store.NextRevision(), Title = "newer", Created = 1 };
        await store.MergeAsync([newer]);
        // A revision with a tiny counter prefix loses to one from NextRevision, so the "newer"
        // title survives.
        await store.MergeAsync([newer with { Rev = $"0000000000000001:{Guid.NewGuid()}", Title = "older" }]);
        Assert.Equal("newer", store.Snapshot().Records.Single().Title);

        var port = Kit.FreePort();
        await using var phone = await Direct(true, port, key);
        var settings = phone.Settings with { PeerAddress = "::1" };
        var request = new SyncMessage("request", "once", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), []);
        Assert.Equal("response", (await DirectSync.ExchangeAsync(settings, request, default)).Kind);
        // Replaying the same request id is refused, as is a request dated 600,000 ms (ten minutes)
        // in the past.
        await Assert.ThrowsAsync<IOException>(() => DirectSync.ExchangeAsync(settings, request, default));
        await Assert.ThrowsAsync<IOException>(() => DirectSync.ExchangeAsync(settings, request with { Id = "stale", At = request.At - 600_000 }, default));
        Assert.Throws<InvalidDataException>(() => SyncCrypto.ValidateResponse(request with { Kind = "response" }, "another"));

        AppState? persisted = null;
        var queued = new PendingChatReplacement("other", new string('a', 64), Guid.NewGuid().ToString());
        // The store starts with a replacement queued for another chat. Persisted state is captured
        // so the test can check that replacing "c" leaves that entry in place.
        var phoneStore = new RecordStore(new AppState(1, "phone", [], [queued]), state => { persisted = state; return Task.CompletedTask; }, _ => Task.CompletedTask);
        var inspection = await phoneStore.ControlAsync(new SyncMessage("request", "i", 0, [], null, "inspect-chat", "c"));
        // The replace-chat request carries the hash returned by inspect-chat and succeeds with no
        // error.
        Assert.Null((await phoneStore.ControlAsync(new SyncMessage("request", "r", 0, [newer], null, "replace-chat", "c", inspection!.ExpectedHash)))!.Error);
        Assert.Equal([queued], persisted!.PendingReplacements);
    }
}

using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using SyriVan.Backend.Stub;
using SyriVan.Shared.Models;
using SyriVan.Tests.Backend;
using SyriVan.Tests.Daemons.Harness;

namespace SyriVan.Tests.Daemons;

/// <summary>The client daemon as its program starts it, driven over its endpoint file's WebSocket.</summary>
public class ClientDaemonTests(ClientDaemonFixture f) : IClassFixture<ClientDaemonFixture>
{
    /// <summary>
    /// Every test opens its own RPC connection to the one daemon that the class fixture starts.
    /// </summary>
    private async Task<RpcCaller> SignedInAsync()
    {
        var rpc = await f.Daemon.ConnectAsync();
        Assert.True((await rpc.CallAsync("auth.login", new { email = "ada@test", password = "pw-ada" })).GetProperty("success").GetBoolean());
        return rpc;
    }

    /// <summary>
    /// This is the stub's in-memory state. It is read here only inside lock (State.Gate).
    /// </summary>
    private StubState State => f.Stub.App.Services.GetRequiredService<StubState>();

    [Fact]
    public async Task SignInGivesTheProfileUntilLogout()
    {
        await using var rpc = await SignedInAsync();
        var profile = await rpc.CallAsync("auth.profile");
        Assert.True(profile.GetProperty("success").GetBoolean());
        Assert.Equal("ada@test", profile.GetProperty("user").GetProperty("email").GetString());

        Assert.True((await rpc.CallAsync("auth.logout")).GetProperty("success").GetBoolean());
        Assert.False((await rpc.CallAsync("auth.profile")).GetProperty("success").GetBoolean());
        // Logout also clears the stored credentials, not just the live session.
        Assert.False((await rpc.CallAsync("auth.getStored")).GetProperty("stored").GetBoolean());
    }

    [Fact]
    public async Task WrongPasswordIsAnsweredWithSuccessFalse()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        var login = await rpc.CallAsync("auth.login", new { email = "ada@test", password = "wrong" });
        Assert.False(login.GetProperty("success").GetBoolean());
        Assert.Equal("Invalid email or password.", login.GetProperty("message").GetString());
    }

    [Fact]
    public async Task TwoFactorSignInNeedsTheTotpCode()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        Assert.True((await rpc.CallAsync("auth.login", new { email = "bob@test", password = "pw-bob" })).GetProperty("requires2fa").GetBoolean());
        // The code comes from the same secret the stub's account holds, for the current time step.
        var code = new Totp(Base32Encoding.ToBytes(BackendStubServer.TotpSecret)).ComputeTotp();
        Assert.True((await rpc.CallAsync("auth.verify2fa", new { code })).GetProperty("success").GetBoolean());
        Assert.Equal("bob@test", (await rpc.CallAsync("auth.profile")).GetProperty("user").GetProperty("email").GetString());
    }

    [Fact]
    public async Task QrLoginApprovedInTheBrowserSignsIn()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        var begin = await rpc.CallAsync("auth.beginQrLogin", new { deviceName = "test-pc" });
        // Until the browser approves, polling reports pending.
        Assert.Equal("pending", (await rpc.CallAsync("auth.pollQrLogin")).GetProperty("status").GetString());

        // Posting Ada's credentials to the login URL plays the browser that opened the QR link.
        using var browser = new HttpClient();
        (await browser.PostAsJsonAsync(begin.GetProperty("loginUrl").GetString(), new { email = "ada@test", password = "pw-ada" })).EnsureSuccessStatusCode();

        var poll = await rpc.CallAsync("auth.pollQrLogin");
        Assert.Equal("approved", poll.GetProperty("status").GetString());
        Assert.Equal("ada@test", (await rpc.CallAsync("auth.profile")).GetProperty("user").GetProperty("email").GetString());
    }

    [Fact]
    public async Task HostsListMergesHostsAndActivePairings()
    {
        // Ada's machine registers a host session and pairs another one, as the host daemon does.
        var host = f.Stub.NewClient("fp-host-0123456789abcdef0123456789ab");
        // This is a second client with its own fingerprint, and that fingerprint is the deviceId
        // expected in the list.
        var token = (await host.LoginAsync("ada@test", "pw-ada")).Token!;
        Assert.True((await host.GetSessionTokenAsync("123456789", "4321", "host", token)).Success);
        host.SetAuthToken(token);
        var stepUp = await host.InitPairingStepUpAsync();
        // Posting to the confirm URL approves the passkey step-up that enrolment requires.
        using (var browser = new HttpClient()) (await browser.PostAsync(stepUp.ConfirmUrl, null)).EnsureSuccessStatusCode();
        Assert.True((await host.EnrolUnattendedAsync(new UnattendedEnrolRequest
        {
            HardwareFingerprint = "fp-paired", DeviceName = "Paired PC", PublicKeyPem = "pem", KeyStorage = "software",
            PasskeyStepupToken = stepUp.ConfirmToken,
        })).Success);

        await using var rpc = await SignedInAsync();
        var list = await rpc.CallAsync("hosts.list");
        Assert.True(list.GetProperty("ok").GetBoolean());
        var rows = list.GetProperty("hosts").EnumerateArray().ToList();
        Assert.Contains(rows, r => !r.GetProperty("isUnattended").GetBoolean() && r.GetProperty("deviceId").GetString() == "fp-host-0123456789abcdef0123456789ab");
        // The paired machine shows as unattended with a negative id, so it is found by deviceName.
        Assert.Contains(rows, r => r.GetProperty("isUnattended").GetBoolean() && r.GetProperty("deviceName").GetString() == "Paired PC" && r.GetProperty("id").GetInt32() < 0);
    }

    [Fact]
    public async Task FailedConnectEndsTheBackendSession()
    {
        // The host's session is registered at the backend, but the host never joins on the relay.
        var host = f.Stub.NewClient("fp-host-absent-0123456789abcdef01234");
        var token = (await host.LoginAsync("ada@test", "pw-ada")).Token!;
        Assert.True((await host.GetSessionTokenAsync("987654321", "5678", "host", token)).Success);

        await using var rpc = await f.Daemon.ConnectAsync();
        // A wrong PIN fails at the backend. The right PIN passes there but times out waiting for
        // the absent host. Either way the backend session must end.
        foreach (var (pin, error) in new[] { ("0000", "invalid_session_or_pin"), ("5678", "Timeout") })
        {
            var connect = await rpc.CallAsync("session.connect", new { sessionId = "987654321", pin });
            Assert.Contains(error, connect.GetProperty("error").GetString());
            // The session may end a little after the reply, so this polls for up to 50 x 100 ms =
            // 5 s.
            for (var i = 0; i < 50 && IsAuthorized("987654321"); i++) await Task.Delay(100);
            Assert.False(IsAuthorized("987654321"));
        }
    }

    private bool IsAuthorized(string sessionId)
    {
        // ClientSessions is read under State.Gate, as every other access to the stub's state here.
        lock (State.Gate) return State.ClientSessions.ContainsKey(sessionId);
    }

    [Fact]
    public async Task FolderIsCreatedRenamedAndDeleted()
    {
        await using var rpc = await SignedInAsync();
        // Folder objects use PascalCase keys (Id, Name), unlike the camelCase RPC results around
        // them.
        var id = (await rpc.CallAsync("hostFolders.create", new { name = "Work" })).GetProperty("folder").GetProperty("Id").GetInt32();
        Assert.True((await rpc.CallAsync("hostFolders.rename", new { folderId = id, name = "Office" })).GetProperty("success").GetBoolean());
        Assert.Contains(await FolderNamesAsync(rpc), n => n == "Office");

        Assert.True((await rpc.CallAsync("hostFolders.delete", new { folderId = id })).GetProperty("success").GetBoolean());
        Assert.DoesNotContain(await FolderNamesAsync(rpc), n => n == "Office");
    }

    private static async Task<List<string?>> FolderNamesAsync(RpcCaller rpc) =>
        (await rpc.CallAsync("hostFolders.list")).GetProperty("folders").EnumerateArray().Select(x => x.GetProperty("Name").GetString()).ToList();

    [Fact]
    public async Task FeedbackReachesTheBackendAndAnEmptyMessageIsRefused()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        // The stored entry has the message trimmed and a non-empty platform filled in.
        Assert.True((await rpc.CallAsync("feedback.submit", new { category = "bug", message = "  The cursor lags.  " })).GetProperty("success").GetBoolean());
        lock (State.Gate) Assert.Contains(State.Feedback, e => e.Category == "bug" && e.Message == "The cursor lags." && e.Platform != "");

        // A message of only spaces counts as empty. The refusal is reported with ok and reason,
        // not with success.
        var empty = await rpc.CallAsync("feedback.submit", new { category = "bug", message = " " });
        Assert.False(empty.GetProperty("ok").GetBoolean());
        Assert.Equal("empty-message", empty.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task InboxListsTheSignedInUsersMessages()
    {
        // The message is seeded straight into the stub, under its lock, before signing in.
        lock (State.Gate) State.Settings.Messages.Add(new StubMessage { Id = 501, Email = "ada@test", Title = "Welcome", Body = "Hi Ada" });
        await using var rpc = await SignedInAsync();
        var inbox = await rpc.CallAsync("messages.inbox");
        Assert.Equal("Welcome", Assert.Single(inbox.GetProperty("messages").EnumerateArray(), m => m.GetProperty("id").GetInt32() == 501).GetProperty("title").GetString());
    }

    [Fact]
    public async Task InjectTestPushesHeaderTilesAndComplete()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        // Three by two tiles of 8 pixels give a width of 24 and six tiles of 8 * 8 * 4 = 256 bytes
        // each.
        var sequence = (await rpc.CallAsync("frame.injectTest", new { tileSide = 8, gridW = 3, gridH = 2 })).GetProperty("sequence").GetInt32();
        // Pushes are matched on this call's sequence, so those from earlier calls are ignored.
        Func<JsonElement, bool> ofSequence = n => n.GetProperty("sequence").GetInt32() == sequence;

        Assert.Equal(24, (await rpc.WaitForAsync("frame.header", ofSequence))[0].GetProperty("width").GetInt32());
        var tiles = await rpc.WaitForAsync("frame.tile", ofSequence, count: 6);
        Assert.All(tiles, t => Assert.Equal(8 * 8 * 4, Convert.FromBase64String(t.GetProperty("base64").GetString()!).Length));
        await rpc.WaitForAsync("frame.complete", ofSequence);
    }

    [Fact]
    public async Task TestRoundtripDecodesWhatItEncoded()
    {
        await using var rpc = await f.Daemon.ConnectAsync();
        Assert.Equal(2, (await rpc.CallAsync("frame.testRoundtrip", new { tileSide = 16, tileCount = 2 })).GetProperty("tilesDecoded").GetInt32());

        // gridX 1 picks the second of the two tiles pushed for the diag-roundtrip session.
        var tile = (await rpc.WaitForAsync("frame.tile", n => n.GetProperty("sessionId").GetString() == "diag-roundtrip" && n.GetProperty("gridX").GetInt32() == 1))[0];
        // Pushed tiles are BGRA, so RGB (80, 100, 75) arrives as the bytes 75, 100, 80, 255.
        var bgra = Convert.FromBase64String(tile.GetProperty("base64").GetString()!);
        // Tile 1 is RGB (80, 100, 75) throughout.
        Assert.Equal(Enumerable.Repeat(new byte[] { 75, 100, 80, 255 }, 16 * 16).SelectMany(p => p), bgra);
    }
}

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyriVan.Core.Ipc;
using SyriVan.Host.AgentTransport;
using SyriVan.HostSupervision;
using SyriVan.Tests.Daemons.Harness;
using SyriVan.Tests.Shared;
using Xlib = SyriVan.Tests.PlatformLinux.X11Tests.Xlib;

namespace SyriVan.Tests.HostDaemon;

/// <summary>
/// The host daemon on the test X display, signed in through the client daemon it shares its stored
/// sign-in with (the same user); the client daemon on an X display of its own, so each side has its
/// own clipboard. Both as their programs start them, with the backend stand-in and coturn.
/// </summary>
public class HostDaemonFixture : ClientDaemonFixture
{
    private Process? _clientX;
    private Task<JsonElement>? _connected;

    /// <summary>The client daemon's X display.</summary>
    public string ClientDisplay { get; private set; } = "";

    public DaemonProcess Host { get; private set; } = null!;
    public string SessionId { get; private set; } = "";
    public string Pin { get; private set; } = "";
    /// <summary>A caller on the client daemon that keeps every notification since the fixture started.</summary>
    public RpcCaller Client { get; private set; } = null!;

    public static string HostDll => DaemonProcess.ProgramDll("SyriVan.Host.Daemon");

    /// <summary>
    /// The client daemon gets its own display, so its clipboard is separate from the host's.
    /// </summary>
    protected override Dictionary<string, string?> ClientEnv()
    {
        var env = BackendEnv();
        env["DISPLAY"] = ClientDisplay;
        return env;
    }

    public override async Task InitializeAsync()
    {
        // Xvfb picks a free display and names it on stdout once it accepts clients.
        _clientX = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 640x480x24 -nolisten tcp") { RedirectStandardOutput = true })!;
        // -displayfd 1 writes the display number once the server accepts clients, so this read
        // also waits until it is ready.
        ClientDisplay = ":" + await _clientX.StandardOutput.ReadLineAsync();

        // The base class starts the client daemon with ClientEnv, so ClientDisplay must already be
        // set at this point.
        await base.InitializeAsync();
        // rememberMe stores the sign-in in the client daemon's data dir. The host reads it there
        // because XDG_DATA_HOME points to the same place.
        await using (var rpc = await Daemon.ConnectAsync())
            await rpc.CallAsync("auth.login", new { email = "ada@test", password = "pw-ada", rememberMe = true });
        var env = BackendEnv();
        env["XDG_DATA_HOME"] = Daemon.DataDir;
        env["SYRIVAN_HOST_PORT"] = LiteNetLinkFixture.FreeUdpPort(out _).ToString();
        Host = await DaemonProcess.StartAsync(HostDll, DaemonRole.Host, env);
        var printed = new Regex(@"Session ID: (\d+)  PIN: (\d+)");
        // Polls for up to 100 × 100 ms = 10 s until the host prints its session line.
        for (var i = 0; i < 100 && !printed.IsMatch(Host.Output); i++) await Task.Delay(100);
        var m = printed.Match(Host.Output);
        Assert.True(m.Success, Host.Output);
        (SessionId, Pin) = (m.Groups[1].Value, m.Groups[2].Value);
        Client = await Daemon.ConnectAsync();
    }

    /// <summary>session.connect to the host; when it answers ok, done once session.connected is pushed after it.</summary>
    public async Task<JsonElement> ConnectAsync(string? pin = null)
    {
        // Taken before the call, so a session.connected pushed before the reply arrives still
        // counts.
        var since = Client.Received;
        var connect = await Client.CallAsync("session.connect", new { sessionId = SessionId, pin = pin ?? Pin });
        // A refused connect pushes no session.connected, so the wait happens only on ok.
        if (connect.GetProperty("ok").GetBoolean()) await Client.WaitForAsync("session.connected", since: since);
        return connect;
    }

    /// <summary>The viewer's session, connected once for the class; a test that ends it connects it again.</summary>
    public Task<JsonElement> ConnectedAsync() => _connected ??= ConnectAsync();

    public override async Task DisposeAsync()
    {
        // These may be null if InitializeAsync failed partway.
        if (Client is not null) await Client.DisposeAsync();
        if (Host is not null) await Host.DisposeAsync();
        await base.DisposeAsync();
        // SIGTERM, so Xvfb removes its lock and socket.
        if (_clientX is null) return;
        DaemonProcess.SendSignal(_clientX.Id, 15);
        await _clientX.WaitForExitAsync();
    }
}

/// <summary>
/// Tests in this collection share the test X display and do not run in parallel with each other.
/// </summary>
[Collection("X11 display"), SupportedOSPlatform("linux")]
public class HostDaemonTests(HostDaemonFixture f) : IClassFixture<HostDaemonFixture>
{
    [Fact]
    public async Task ViewerSeesTheHostsScreen()
    {
        Assert.True((await f.ConnectedAsync()).GetProperty("ok").GetBoolean());
        // A red square the viewer must see: tile (3,2) holds pixel (200,130).
        Xlib.Fill(192, 128, 64, 64, 0xFF0000);
        // The fill covers exactly one 64×64 tile, so the tile's data is 4096 copies of one pixel's
        // four bytes.
        var red = Convert.ToBase64String(Enumerable.Repeat(new byte[] { 0, 0, 255, 255 }, 64 * 64).SelectMany(p => p).ToArray());
        await f.Client.WaitForAsync("frame.tile", t => t.GetProperty("gridX").GetInt32() == 3 && t.GetProperty("gridY").GetInt32() == 2
            && t.GetProperty("base64").GetString() == red);
    }

    [Fact]
    public async Task ViewerPointerMovesAndClicksInScreenPixels()
    {
        await f.ConnectedAsync();
        await f.Client.CallAsync("input.send", new { sessionId = f.SessionId, kind = "mouse.move", x = 300, y = 200 });
        await Until(() => Xlib.QueryPointer() is (300, 200, _));
        await f.Client.CallAsync("input.send", new { sessionId = f.SessionId, kind = "mouse.down", x = 40, y = 50, button = "left" });
        // 1 << 8 is X11's Button1Mask: the left button is held.
        await Until(() => Xlib.QueryPointer() is (40, 50, var mask) && (mask & 1 << 8) != 0);
        await f.Client.CallAsync("input.send", new { sessionId = f.SessionId, kind = "mouse.up", x = 40, y = 50, button = "left" });
        await Until(() => (Xlib.QueryPointer().mask & 1 << 8) == 0);
    }

    [Fact]
    public async Task ViewerListsTheHostsMonitors()
    {
        await f.ConnectedAsync();
        var monitors = await f.Client.CallAsync("session.listMonitors", new { sessionId = f.SessionId });
        var screen = Assert.Single(monitors.GetProperty("monitors").EnumerateArray());
        Assert.Equal((Xlib.Width, Xlib.Height), (screen.GetProperty("width").GetInt32(), screen.GetProperty("height").GetInt32()));
    }

    [Fact]
    public async Task HostAudioReachesTheViewer()
    {
        await f.ConnectedAsync();
        await using var host = await f.Host.ConnectAsync();
        // Taken before enabling audio, so only frames sent after it count.
        var since = f.Client.Received;
        await host.CallAsync("audio.setEnabled", new { enabled = true });
        // Five frames show a running stream, not a single stray frame.
        await f.Client.WaitForAsync("audio.frame", a => a.GetProperty("sessionId").GetString() == f.SessionId, count: 5, since: since);
    }

    [Fact]
    public async Task ClipboardSyncsBothWays()
    {
        await f.ConnectedAsync();
        var toClient = $"from host {Guid.NewGuid()}";
        // A null display means xclip inherits the test process's DISPLAY, which is the host's.
        await Xclip(null, toClient);
        await Until(async () => await Xclip(f.ClientDisplay) == toClient);
        var toHost = $"from client {Guid.NewGuid()}";
        await Xclip(f.ClientDisplay, toHost);
        await Until(async () => await Xclip(null) == toHost);
    }

    [Fact]
    public async Task RightPinRightAfterAWrongOneConnects()
    {
        await f.ConnectedAsync();
        // A new connect ends the session first; the wrong PIN's ending must not undo the next one.
        for (var i = 0; i < 3; i++)
        {
            // Three rounds of a wrong PIN, each followed straight away by the right one.
            var wrong = await f.ConnectAsync("00000000");
            Assert.False(wrong.GetProperty("ok").GetBoolean());
            Assert.Contains("invalid_session_or_pin", wrong.GetProperty("error").GetString());
            var right = await f.ConnectAsync();
            Assert.True(right.GetProperty("ok").GetBoolean(), right.ToString());
        }
    }

    [Fact]
    public async Task ExtendedReconnectWindowReconnectsOnceAndStaysConnected()
    {
        await f.ConnectedAsync();
        var since = f.Client.Received;
        Assert.True((await f.Client.CallAsync("session.extendReconnect", new { sessionId = f.SessionId })).GetProperty("ok").GetBoolean());
        await f.Client.WaitForAsync("session.connected", since: since);
        // A reconnect that repeated within these 6 s would show up as a second session.connected.
        await Task.Delay(6000);
        Assert.Equal(1, f.Client.Count("session.connected", since));
        Assert.Equal("connected", (await f.Client.CallAsync("session.status", new { sessionId = f.SessionId })).GetProperty("State").GetString());
    }

    [Fact]
    public async Task HostRpcListsTheScreenProbesNatAndInjects()
    {
        await using var host = await f.Host.ConnectAsync();
        var screen = Assert.Single((await host.CallAsync("monitor.list")).GetProperty("monitors").EnumerateArray());
        Assert.Equal((Xlib.Width, Xlib.Height, true), (screen.GetProperty("width").GetInt32(), screen.GetProperty("height").GetInt32(), screen.GetProperty("isPrimary").GetBoolean()));

        // coturn answers from 127.0.0.1, so the host looks directly reachable.
        var nat = await host.CallAsync("network.probeNat");
        Assert.Equal("OpenInternet", nat.GetProperty("StunNatType").GetString());
        Assert.StartsWith("127.0.0.1:", nat.GetProperty("PublicEndpoint").GetString());

        Assert.True((await host.CallAsync("input.testInject", new { kind = "mouse.move", x = 0.5, y = 0.25 })).GetProperty("ok").GetBoolean());
        // Coordinates are fractions of width − 1 and height − 1. For example, on a 640-wide screen
        // 0.5 × 639 = 319.5, which Math.Round takes to 320 (round-half-to-even).
        Assert.Equal(((int)Math.Round(0.5 * (Xlib.Width - 1)), (int)Math.Round(0.25 * (Xlib.Height - 1))), (Xlib.QueryPointer().x, Xlib.QueryPointer().y));
        // An unknown kind is refused with ok false instead of throwing.
        Assert.False((await host.CallAsync("input.testInject", new { kind = "mouse.fly" })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task HostOnADisplayWithoutXineramaListsItsScreen()
    {
        // Without XINERAMA and RANDR, the host still has to report the single screen of its own
        // display.
        using var x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 640x480x24 -nolisten tcp -extension XINERAMA -extension RANDR") { RedirectStandardOutput = true })!;
        var env = f.BackendEnv();
        env["DISPLAY"] = ":" + await x.StandardOutput.ReadLineAsync();
        env["SYRIVAN_HOST_PORT"] = LiteNetLinkFixture.FreeUdpPort(out _).ToString();
        try
        {
            await using var daemon = await DaemonProcess.StartAsync(HostDaemonFixture.HostDll, DaemonRole.Host, env);
            await using var host = await daemon.ConnectAsync();
            var screen = Assert.Single((await host.CallAsync("monitor.list")).GetProperty("monitors").EnumerateArray());
            // 640×480 is the size passed to Xvfb above.
            Assert.Equal((640, 480), (screen.GetProperty("width").GetInt32(), screen.GetProperty("height").GetInt32()));
        }
        finally { DaemonProcess.SendSignal(x.Id, 15); }
    }

    [Fact]
    public async Task MachineEnrolNeedsAPairingThenAnAttestor()
    {
        // A null value removes the variable, so this run has no device token. Exit code 2 means no
        // pairing; 3 means paired but no attestor.
        Assert.Equal(2, await RunHostAsync(new() { ["SYRIVAN_USER_DEVICE_TOKEN"] = null }, "--machine-enrol"));
        Assert.Equal(3, await RunHostAsync(new() { ["SYRIVAN_USER_DEVICE_TOKEN"] = "device-token" }, "--machine-enrol"));
    }

    [Fact]
    public async Task AgentStreamsTheScreenToTheServiceUntilTheLinkEnds()
    {
        var nonce = AgentControlChannel.NewNonce();
        var batch = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Stands in for the service side of the agent link.
        var service = AgentControlHost.AcceptAndMonitorAsync(nonce, new SupervisionOptions { AcceptTimeout = TimeSpan.FromSeconds(30) }, ch =>
        {
            ch.HostMessageReceived += (kind, payload) => { if (kind == HostMessageKind.WscTileBatch) batch.TrySetResult(payload.ToArray()); };
            // The service tells its agent a viewer is there.
            _ = ch.SendFeedbackAsync(FeedbackMessageKind.ClientConnected);
        }, ct: stop.Token);
        var agent = RunHostAsync(new(), "--syrivan-mode", "agent", "--syrivan-nonce", nonce);

        var tiles = HostMessageCodec.DecodeTileBatch(await batch.Task.WaitAsync(stop.Token)).Tiles;
        // One batch covers the screen in 64-pixel tiles, rounded up; for example, 640×480 gives 10
        // × 8 = 80 tiles.
        Assert.Equal(((Xlib.Width + 63) / 64) * ((Xlib.Height + 63) / 64), tiles.Count);
        stop.Cancel();
        await service;
        // The agent exits once its link ends; it gets 30 s.
        await agent.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>Runs the host program to its end (no endpoint file: a command or the agent) and gives its exit code.</summary>
    private Task<int> RunHostAsync(Dictionary<string, string?> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // A fresh HOME and data dir, so no stored sign-in or endpoint file leaks in from other
        // runs.
        var home = Directory.CreateTempSubdirectory("syrivan-host-").FullName;
        psi.Environment["HOME"] = psi.Environment["XDG_DATA_HOME"] = home;
        psi.ArgumentList.Add(HostDaemonFixture.HostDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Overrides are applied after BackendEnv; a null value removes a variable inherited from
        // the test process.
        foreach (var (k, v) in f.BackendEnv().Concat(env))
        {
            if (v is null) psi.Environment.Remove(k);
            else psi.Environment[k] = v;
        }
        var process = Process.Start(psi)!;
        // Output is drained so the child never blocks on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync();
        return process.WaitForExitAsync().ContinueWith(_ => process.ExitCode);
    }

    /// <summary>Reads the clipboard of an X display (null = the host's), or sets it to <paramref name="text"/>.</summary>
    private static async Task<string> Xclip(string? display, string? text = null)
    {
        var psi = new ProcessStartInfo("xclip", text is null ? "-selection clipboard -o" : "-selection clipboard -i")
        { RedirectStandardOutput = text is null, RedirectStandardInput = true };
        if (display is not null) psi.Environment["DISPLAY"] = display;
        using var p = Process.Start(psi)!;
        if (text is not null) await p.StandardInput.WriteAsync(text);
        // Closing stdin gives xclip -i its end of input; with -o, it just closes the unused input.
        p.StandardInput.Close();
        var output = text is null ? await p.StandardOutput.ReadToEndAsync() : "";
        await p.WaitForExitAsync();
        return output;
    }

    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        // 100 tries at 100 ms intervals.
        Assert.Fail("condition not met within 10 s");
    }
}

/// <summary>The same daemons, with a free quota that one session spends.</summary>
public sealed class SmallQuotaFixture : HostDaemonFixture
{
    /// <summary>
    /// Five free seconds, so the first session spends the whole quota.
    /// </summary>
    public SmallQuotaFixture() => Stub.FreeSessionSeconds = 5;
}

[Collection("X11 display")]
public class FreeQuotaTests(SmallQuotaFixture f) : IClassFixture<SmallQuotaFixture>
{
    [Fact]
    public async Task SpentFreeQuotaRefusesTheNextSession()
    {
        Assert.True((await f.ConnectAsync()).GetProperty("ok").GetBoolean());
        await f.Client.WaitForAsync("session.limit_reached");
        var refused = await f.ConnectAsync();
        Assert.False(refused.GetProperty("ok").GetBoolean());
        // The refusal text is compared exactly as the daemon returns it.
        Assert.Equal("Monatliches Kontingent aufgebraucht. Upgrade auf Pro.", refused.GetProperty("error").GetString());
    }
}

using System.Text.Json;
using SyriVan.Codec;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;
using SyriVan.Tests.Daemons.Harness;
using SyriVan.Tests.Shared;

namespace SyriVan.Tests.Daemons;

/// <summary>The client daemon plus a real LiteNetHost in this process (encryption on, NAT traversal off).</summary>
public sealed class ClientSessionFixture : ClientDaemonFixture
{
    public const string SessionId = "direct-test";
    public LiteNetHost Host { get; } = new();
    public RpcCaller Rpc { get; private set; } = null!;
    public JsonElement ConnectResult { get; private set; }
    /// <summary>
    /// This is set by the first ConnectAsync call, and later calls await the same connection.
    /// </summary>
    private Task? _connected;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Rpc = await Daemon.ConnectAsync();
    }

    /// <summary>session.connectDirect to the host, once per class, done when session.connected is pushed.</summary>
    public Task ConnectAsync() => _connected ??= Task.Run(async () =>
    {
        // FreeUdpPort gives the port the host binds, and the daemon is pointed at that port below.
        Assert.True(await Host.StartAsync(LiteNetLinkFixture.FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        ConnectResult = await Rpc.CallAsync("session.connectDirect", new { address = "127.0.0.1", port, sessionId = SessionId });
        // This returns only once session.connected is pushed, so tests start on a live session.
        await Rpc.WaitForAsync("session.connected", n => n.GetProperty("sessionId").GetString() == SessionId);
    });

    public override async Task DisposeAsync()
    {
        // The RPC connection closes before the base fixture stops the daemon it talks to.
        await Rpc.DisposeAsync();
        await base.DisposeAsync();
        Host.Dispose();
    }
}

/// <summary>In the X11 collection: the daemon's clipboard sync uses the X server on DISPLAY.</summary>
[Collection("X11 display")]
public class ClientSessionTests(ClientSessionFixture f) : IClassFixture<ClientSessionFixture>
{
    /// <summary>A 64x64 tile of RGB stripes; <paramref name="shade"/> varies the colour.</summary>
    private static byte[] Stripes(int shade)
    {
        var rgb = new byte[64 * 64 * 3];
        // Red steps through 0 to 189 with the byte index (i % 192), green is the shade, and blue
        // is 200.
        for (var i = 0; i < rgb.Length; i += 3) (rgb[i], rgb[i + 1], rgb[i + 2]) = ((byte)(i % 192), (byte)shade, 200);
        return rgb;
    }

    private static WscTileUpdateMessage Tile(int gridX, int gridY, byte[] rgb, byte[]? previous = null)
    {
        // With previous given, the codec may choose a delta over it instead of a lossless tile.
        var e = new WscCodec().EncodeTilePixels(rgb, gridX, gridY, 64, 64, 64, 64, previous);
        return new WscTileUpdateMessage
        {
            GridX = gridX, GridY = gridY, X = e.X, Y = e.Y, Width = 64, Height = 64, Mode = (byte)e.Mode,
            Data = e.Data, CompressedSize = e.Data.Length, OriginalSize = rgb.Length,
        };
    }

    /// <summary>
    /// Sends the tile until the daemon pushes a frame.tile of its cell with exactly these pixels;
    /// sending again changes no picture, as every mode gives the same result twice.
    /// </summary>
    private async Task ShowsAsync(WscTileUpdateMessage tile, byte[] rgb, int frameNumber = 1)
    {
        // These are the expected pixels as the daemon pushes them: BGRA with alpha 255, in base64.
        var bgra = Convert.ToBase64String(rgb.Chunk(3).SelectMany(p => new[] { p[2], p[1], p[0], (byte)255 }).ToArray());
        // The waiter is made before the first send and counts only pushes after Received, so an
        // older push of the same cell cannot match.
        var shown = f.Rpc.WaitForAsync("frame.tile", n => n.GetProperty("sessionId").GetString() == ClientSessionFixture.SessionId
            && n.GetProperty("gridX").GetInt32() == tile.GridX && n.GetProperty("gridY").GetInt32() == tile.GridY
            && n.GetProperty("base64").GetString() == bgra, since: f.Rpc.Received);
        // The grid info and the batch are sent again every 300 ms until the exact pixels are
        // shown.
        while (!shown.IsCompleted)
        {
            // 256 x 128 with 64-pixel tiles is a 4 x 2 grid, covering cells up to (3, 1).
            f.Host.SendTileGridInfo(TileGridInfoMessage.Create(256, 128, 64, 0, "test"));
            f.Host.SendWscTileBatch(new WscTileBatchMessage { FrameNumber = frameNumber, BatchSize = 1, Tiles = { tile } });
            await Task.WhenAny(shown, Task.Delay(300));
        }
        await shown;
    }

    [Fact]
    public async Task DirectConnectShowsTheHostsTile()
    {
        await f.ConnectAsync();
        Assert.True(f.ConnectResult.GetProperty("ok").GetBoolean());
        var rgb = Stripes(40);
        await ShowsAsync(Tile(1, 0, rgb), rgb);
    }

    [Fact]
    public async Task DeltaAndReferenceTilesBuildOnTheLastTileOfTheirCell()
    {
        await f.ConnectAsync();
        var first = Stripes(10);
        await ShowsAsync(Tile(2, 1, first), first);

        var second = (byte[])first.Clone();
        // With one byte changed, the encoder picks a delta over the first tile.
        second[300] = 255;
        var delta = Tile(2, 1, second, previous: first);
        Assert.Equal(WscMode.Delta, delta.Mode);
        await ShowsAsync(delta, second);
        // A Reference tile carries no data and reuses the cell's last tile, so the picture stays
        // "second".
        await ShowsAsync(new WscTileUpdateMessage { GridX = 2, GridY = 1, X = 128, Y = 64, Width = 64, Height = 64, Mode = WscMode.Reference }, second);
    }

    [Fact]
    public async Task TileTheManifestPromisedButNoBatchBroughtIsAskedForAgain()
    {
        await f.ConnectAsync();
        var requested = new TaskCompletionSource<TileRequestMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only requests for frame 50 count, so a request for any other frame is ignored.
        f.Host.OnTileRequest += r => { if (r.FrameNumber == 50) requested.TrySetResult(r); };

        // The batch is seen to arrive first, as unreliable fragments may overtake or trail the reliable manifest.
        var rgb = Stripes(3);
        await ShowsAsync(Tile(1, 1, rgb), rgb, frameNumber: 50);
        // The manifest promises cells (0, 1) and (1, 1), but only (1, 1) was sent, so the daemon
        // must ask for (0, 1) alone.
        f.Host.SendTileManifest(new TileManifestMessage { FrameNumber = 50, TileCount = 2, ChangedTiles = { (0, 1), (1, 1) } });
        f.Host.SendFrameComplete(new FrameCompleteMessage { FrameNumber = 50, TileCount = 2 });
        Assert.Equal(new[] { (0, 1) }, (await requested.Task.WaitAsync(RpcCaller.Wait)).Tiles);
    }

    [Fact]
    public async Task DirectSessionReportsConnectingConnectedAndTheHostsLeaving()
    {
        // Nothing listens on the dead port.
        LiteNetLinkFixture.FreeUdpPort(out var dead);
        // With nothing answering, the session stays in the connecting state.
        await f.Rpc.CallAsync("session.connectDirect", new { address = "127.0.0.1", port = dead, sessionId = "direct-dead" });
        Assert.Equal("connecting", (await StatusAsync("direct-dead")).GetProperty("State").GetString());

        using var host = new LiteNetHost();
        Assert.True(await host.StartAsync(LiteNetLinkFixture.FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        // Notifications from before this point are ignored, so pushes for the dead session cannot
        // match.
        var since = f.Rpc.Received;
        await f.Rpc.CallAsync("session.connectDirect", new { address = "127.0.0.1", port, sessionId = "direct-live" });
        await f.Rpc.WaitForAsync("session.connected", n => n.GetProperty("sessionId").GetString() == "direct-live", since: since);
        var live = await StatusAsync("direct-live");
        Assert.Equal(("connected", $"127.0.0.1:{port}"), (live.GetProperty("State").GetString(), live.GetProperty("HostEndpoint").GetString()));

        // Once the host is gone, the daemon must push session.disconnected and leave the connected
        // state.
        host.Dispose();
        await f.Rpc.WaitForAsync("session.disconnected", n => n.GetProperty("sessionId").GetString() == "direct-live", since: since);
        Assert.NotEqual("connected", (await StatusAsync("direct-live")).GetProperty("State").GetString());
    }

    [Fact]
    public async Task ShortAudioFrameCarriesOnlyItsOwnSamples()
    {
        await f.ConnectAsync();
        // A 10 ms stereo frame: 480 samples a channel.
        var opus = new byte[1275];
        // 480 samples a channel from a zeroed buffer of 960 make one 10 ms stereo frame of
        // silence.
        var length = Concentus.OpusCodecFactory.CreateEncoder(48000, 2, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO)
            .Encode(new short[960], 480, opus, opus.Length);
        var since = f.Rpc.Received;
        // plc false picks a frame decoded from a packet, not concealment output.
        var heard = f.Rpc.WaitForAsync("audio.frame", a => a.GetProperty("sessionId").GetString() == ClientSessionFixture.SessionId
            && !a.GetProperty("plc").GetBoolean(), since: since);
        // Each send gets a new sequence number and sending goes on until a decoded frame is
        // pushed.
        for (var seq = 1_000; !heard.IsCompleted; seq++)
        {
            f.Host.SendAudioFrame(new AudioFrameMessage { SequenceNumber = seq, SampleRate = 48000, Channels = 2, SamplesPerChannel = 480, OpusPayload = opus[..length] });
            await Task.WhenAny(heard, Task.Delay(300));
        }
        // 480 samples x 2 channels x 2 bytes = 1920 bytes, the PCM of this frame alone.
        Assert.Equal(480 * 2 * 2, Convert.FromBase64String((await heard)[0].GetProperty("base64").GetString()!).Length);
    }

    [Fact]
    public async Task ShownWindowStartsAFreshStallWindow()
    {
        await f.ConnectAsync();
        var session = new { sessionId = ClientSessionFixture.SessionId };
        // The window stays hidden for 3.5 s, so a stall window kept from before the hide would
        // already count as overdue.
        await f.Rpc.CallAsync("session.setVisibility", new { session.sessionId, visible = false });
        await Task.Delay(3500);
        await f.Rpc.CallAsync("session.setVisibility", new { session.sessionId, visible = true });
        var since = f.Rpc.Received;
        // Quick typing right after the window shows, before any frame: no frame is overdue yet.
        for (var i = 0; i < 6; i++) await f.Rpc.CallAsync("input.send", new { session.sessionId, kind = "mouse.down", x = 1, y = 1, button = "left" });
        // A hint gets 1.5 s to appear before asserting that none came.
        await Task.Delay(1500);
        Assert.Equal(0, f.Rpc.Count("host.unresponsive_hint", since));
    }

    [Fact]
    public async Task PairingAfterConnectingToAnotherHostAttestsThatHost()
    {
        Assert.True((await f.Rpc.CallAsync("auth.login", new { email = "ada@test", password = "pw-ada" })).GetProperty("success").GetBoolean());
        using var hostA = await AttestingHostAsync("pair-a", "Host A");
        // Host A is attested first, so the pairing below must pick host B, the one connected last.
        Assert.True((await f.Rpc.CallAsync("unattended.attestCurrentHost")).GetProperty("success").GetBoolean());

        using var hostB = await AttestingHostAsync("pair-b", "Host B");
        var stepUp = await f.Rpc.CallAsync("unattended.startPasskeyStepup");
        // Posting to the confirm URL approves the passkey step-up, as a browser would.
        using (var browser = new HttpClient()) (await browser.PostAsync(stepUp.GetProperty("confirmUrl").GetString(), null)).EnsureSuccessStatusCode();
        var pair = await f.Rpc.CallAsync("unattended.pairCurrentHost", new { passkeyStepupToken = stepUp.GetProperty("confirmToken").GetString() });
        Assert.Equal("Host B", pair.GetProperty("deviceName").GetString());
        // Both sessions opened here are ended; the fixture's own direct-test session stays.
        foreach (var sessionId in new[] { "pair-a", "pair-b" }) await f.Rpc.CallAsync("session.disconnect", new { sessionId });
    }

    /// <summary>A host that answers attest requests as <paramref name="name"/>, connected to as <paramref name="sessionId"/>.</summary>
    private async Task<LiteNetHost> AttestingHostAsync(string sessionId, string name)
    {
        var host = new LiteNetHost();
        // The reply echoes the request's id so the daemon can match it, and names the host so the
        // pairing shows which host was attested.
        host.OnUnattendedAttestRequest += r => host.SendUnattendedAttestResponse(new UnattendedAttestResponseMessage
        {
            RequestId = r.RequestId, Success = true, HardwareFingerprint = "fp-" + name, PublicKeyPem = "pem-" + name,
            KeyStorage = "software", AttestationMethod = "test", DeviceName = name,
        });
        Assert.True(await host.StartAsync(LiteNetLinkFixture.FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        var since = f.Rpc.Received;
        await f.Rpc.CallAsync("session.connectDirect", new { address = "127.0.0.1", port, sessionId });
        await f.Rpc.WaitForAsync("session.connected", n => n.GetProperty("sessionId").GetString() == sessionId, since: since);
        return host;
    }

    private Task<JsonElement> StatusAsync(string sessionId) => f.Rpc.CallAsync("session.status", new { sessionId });
}

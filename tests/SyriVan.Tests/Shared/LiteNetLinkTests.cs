using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LiteNetLib;
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Tests.Shared;

/// <summary>A real host and client on 127.0.0.1 with encryption on, shared by the tests of one class.</summary>
public sealed class LiteNetLinkFixture : IAsyncLifetime
{
    public LiteNetHost Host { get; } = new();
    public LiteNetClient Client { get; } = new();
    public ConnectionEstablishedMessage? Marker { get; private set; }
    public List<string> HostLog { get; } = new();
    public int Port { get; private set; }

    public async Task InitializeAsync()
    {
        // Log lines arrive on network threads, so both the writer and the readers take this lock.
        Host.OnLog += m => { lock (HostLog) HostLog.Add(m); };
        Assert.True(await Host.StartAsync(FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        await Client.InitializeAsync(enableEncryption: true, enableNatTraversal: false);
        // Continuations run off the network thread that completes these sources.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var marked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Client.OnConnected += () => connected.TrySetResult();
        Client.OnConnectionEstablished += m => { Marker = m; marked.TrySetResult(); };
        // Port is kept so later tests can connect further clients to this same host.
        Client.Connect("127.0.0.1", Port = port);
        // The marker follows the handshake answer in its own message.
        await Task.WhenAll(connected.Task, marked.Task).WaitAsync(TimeSpan.FromSeconds(10));
    }

    public Task DisposeAsync()
    {
        Client.Dispose();
        Host.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The probe socket is closed on return, so the port is free for the caller to bind.
    /// </summary>
    public static int FreeUdpPort(out int port)
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}

public class LiteNetLinkTests : IClassFixture<LiteNetLinkFixture>
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    readonly LiteNetLinkFixture _f;

    public LiteNetLinkTests(LiteNetLinkFixture f) => _f = f;

    [Fact]
    public void HandshakeAgreesOnAKeyAndMarksThePrimary()
    {
        // HostLog is appended from network events, so it is read under the same lock.
        lock (_f.HostLog) Assert.Contains(_f.HostLog, l => l.Contains("encryption active"));
        Assert.True(_f.Marker?.IsPrimary);
        Assert.True(_f.Client.ServerCaps.HasFlag(ServerCapabilities.MouseDoublePress));
    }

    [Fact]
    public async Task TileBatchArrivesWithIdenticalBytes()
    {
        // 3000 bytes force several encrypted fragments per tile.
        var tiles = Enumerable.Range(0, 2).Select(i => new WscTileUpdateMessage
        {
            GridX = i, GridY = 1, X = i * 64, Y = 64, Width = 64, Height = 64, Mode = WscMode.Lossless,
            Data = RandomNumberGenerator.GetBytes(3000), CompressedSize = 3000, OriginalSize = 64 * 64 * 4, Hash = 42,
        }).ToList();
        var got = new List<WscTileUpdateMessage>();
        var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Tiles may arrive spread over several batch callbacks. Completion waits until both have
        // been collected.
        Action<WscTileBatchMessage> onBatch = b => { lock (got) { got.AddRange(b.Tiles); if (got.Count == 2) all.TrySetResult(); } };
        _f.Client.OnWscTileBatch += onBatch;
        try
        {
            Assert.True(_f.Host.SendWscTileBatch(new WscTileBatchMessage { Tiles = tiles, BatchSize = 2, FrameNumber = 7 }));
            await all.Task.WaitAsync(Wait);
        }
        finally { _f.Client.OnWscTileBatch -= onBatch; }

        foreach (var sent in tiles)
        {
            // Tiles are matched by GridX, because arrival order is not asserted.
            var rx = Assert.Single(got, t => t.GridX == sent.GridX);
            Assert.Equal(sent.Data, rx.Data);
            Assert.Equal((sent.X, sent.Y, sent.Width, sent.Height, sent.Mode, sent.Hash), (rx.X, rx.Y, rx.Width, rx.Height, rx.Mode, rx.Hash));
        }
    }

    [Fact]
    public async Task InputAndSasReachTheHost()
    {
        var mouse = new TaskCompletionSource<(SyriVanMessageType, int, int, MouseButton, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var keys = new List<(SyriVanMessageType Kind, int Key, bool Shift)>();
        var bothKeys = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var sas = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _f.Host.OnMouseEvent += (k, x, y, b, d) => mouse.TrySetResult((k, x, y, b, d));
        // The two key events are checked with Contains, so the order they arrive in does not
        // matter.
        _f.Host.OnKeyboardEventEx += (k, key, shift, _, _) => { lock (keys) { keys.Add((k, key, shift)); if (keys.Count == 2) bothKeys.TrySetResult(); } };
        _f.Host.OnRequestSas += () => sas.TrySetResult();

        _f.Client.SendMouseEvent(SyriVanMessageType.MouseDown, 100, 200, MouseButton.Right, 0);
        _f.Client.SendKeyboardEvent(SyriVanMessageType.KeyDown, 65, true, false, false);
        _f.Client.SendKeyboardEvent(SyriVanMessageType.KeyUp, 65, true, false, false);
        _f.Client.RequestSas();

        Assert.Equal((SyriVanMessageType.MouseDown, 100, 200, MouseButton.Right, 0), await mouse.Task.WaitAsync(Wait));
        await bothKeys.Task.WaitAsync(Wait);
        Assert.Contains((SyriVanMessageType.KeyDown, 65, true), keys);
        Assert.Contains((SyriVanMessageType.KeyUp, 65, true), keys);
        await sas.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task RequestsAreAnsweredAcrossTheLink()
    {
        // The reply echoes the request's RequestId, so the client can match it to request 9.
        _f.Host.OnMonitorListRequest += r => _f.Host.SendMonitorListResponse(new MonitorListResponseMessage
        {
            RequestId = r.RequestId, CurrentIndex = 1,
            Monitors = { new MonitorInfo { Index = 0, Name = "A", Width = 800, Height = 600 }, new MonitorInfo { Index = 1, Name = "B", Width = 1366, Height = 768, IsPrimary = true } },
        });
        _f.Host.OnUnattendedAttestRequest += r => _f.Host.SendUnattendedAttestResponse(new UnattendedAttestResponseMessage
        {
            RequestId = r.RequestId, Success = true, DeviceName = r.DeviceName, PublicKeyPem = "pem", KeyStorage = null,
        });
        var monitors = new TaskCompletionSource<MonitorListResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _f.Client.OnMonitorListResponse += m => monitors.TrySetResult(m);

        _f.Client.SendMonitorListRequest(new MonitorListRequestMessage { RequestId = 9 });
        // This call awaits its own response, with the same 10 s limit.
        var attest = await _f.Client.RequestUnattendedAttestAsync(
            new UnattendedAttestRequestMessage { RequestId = 5, DeviceName = "pc", RequestedByEmail = "a@b" }, Wait);

        var list = await monitors.Task.WaitAsync(Wait);
        Assert.Equal((9, 1, 2), (list.RequestId, list.CurrentIndex, list.Monitors.Count));
        Assert.Equal(("B", 1366, 768, true), (list.Monitors[1].Name, list.Monitors[1].Width, list.Monitors[1].Height, list.Monitors[1].IsPrimary));
        Assert.NotNull(attest);
        // A null KeyStorage must come back as null, not as an empty string.
        Assert.Equal((5, true, "pc", "pem", (string?)null), (attest!.RequestId, attest.Success, attest.DeviceName, attest.PublicKeyPem, attest.KeyStorage));
    }

    [Fact]
    public async Task ClipboardManifestAndTileRequestCrossBothWays()
    {
        var atHost = new TaskCompletionSource<ClipboardEventMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var atClient = new TaskCompletionSource<ClipboardEventMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var manifest = new TaskCompletionSource<TileManifestMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new TaskCompletionSource<TileRequestMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _f.Host.OnClipboardEvent += m => atHost.TrySetResult(m);
        _f.Client.OnClipboardEvent += m => atClient.TrySetResult(m);
        _f.Client.OnTileManifest += m => manifest.TrySetResult(m);
        _f.Host.OnTileRequest += m => request.TrySetResult(m);

        _f.Client.SendClipboardEvent(new ClipboardEventMessage { OriginId = "client", Text = "from viewer", Timestamp = 1 });
        _f.Host.SendClipboardEvent(new ClipboardEventMessage { OriginId = "host", Text = "from host", Timestamp = 2 });
        _f.Host.SendTileManifest(new TileManifestMessage { FrameNumber = 3, TileCount = 2, ChangedTiles = { (0, 0), (21, 11) } });
        _f.Client.SendTileRequest(new TileRequestMessage { FrameNumber = 3, Tiles = { (21, 11) } });

        // Result is read only after the await has completed the task.
        Assert.Equal(("client", "from viewer"), ((await atHost.Task.WaitAsync(Wait)).OriginId, atHost.Task.Result.Text));
        Assert.Equal(("host", "from host"), ((await atClient.Task.WaitAsync(Wait)).OriginId, atClient.Task.Result.Text));
        var m = await manifest.Task.WaitAsync(Wait);
        Assert.Equal(new List<(int, int)> { (0, 0), (21, 11) }, m.ChangedTiles);
        var r = await request.Task.WaitAsync(Wait);
        Assert.Equal((3, (21, 11)), (r.FrameNumber, Assert.Single(r.Tiles)));
    }

    [Fact]
    public async Task InputSentBeforeAnyHandshakeIsNotInjected()
    {
        // A host of its own, so the raw peer below never touches the shared fixture.
        using var host = new LiteNetHost();
        Assert.True(await host.StartAsync(LiteNetLinkFixture.FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        var keys = 0;
        host.OnKeyboardEvent += (_, _, _, _) => Interlocked.Increment(ref keys);
        var listener = new EventBasedNetListener();
        var connected = new TaskCompletionSource<NetPeer>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pong = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.PeerConnectedEvent += p => connected.TrySetResult(p);
        listener.NetworkReceiveEvent += (_, r, _, _) => { if (r.GetByte() == (byte)SyriVanMessageType.Pong) pong.TrySetResult(); };
        // A bare LiteNetLib peer that never performs the handshake. ChannelsCount must match the
        // host's for LiteNetLib to carry data on every channel.
        var peer = new NetManager(listener) { UnsyncedEvents = true, ChannelsCount = 6 };
        peer.Start();
        try
        {
            peer.Connect("127.0.0.1", port, string.Empty);
            var toHost = await connected.Task.WaitAsync(Wait);
            var key = new NetDataWriter();
            KeyboardEventSerializer.Serialize(key, SyriVanMessageType.KeyDown, 65, false, false, false);
            // The key press goes out on channel 0 with no handshake sent before it.
            toHost.Send(key, 0, DeliveryMethod.ReliableOrdered);
            var ping = new NetDataWriter();
            // The ping follows the key on the same reliable ordered channel.
            PingPongSerializer.Serialize(ping, SyriVanMessageType.Ping, 1, 0);
            toHost.Send(ping, 0, DeliveryMethod.ReliableOrdered);

            // The pong comes after the host took the key press on the same ordered channel.
            await pong.Task.WaitAsync(Wait);
            // The key press must have been dropped, not only delayed.
            Assert.Equal(0, keys);
        }
        finally { peer.Stop(); }
    }

    [Fact]
    public async Task AHandshakeWithoutAKeyIsRefusedWhileEncryptionIsOn()
    {
        using var host = new LiteNetHost();
        Assert.True(await host.StartAsync(LiteNetLinkFixture.FreeUdpPort(out var port), enableEncryption: true, enableNatTraversal: false));
        using var plain = new LiteNetClient();
        var outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        plain.OnConnected += () => outcome.TrySetResult("connected");
        // Whichever comes first, connecting or the rejection log line, decides the outcome.
        plain.OnLog += m => { if (m.Contains("Handshake rejected")) outcome.TrySetResult("rejected"); };
        // Encryption is off here, so this client's handshake carries no key.
        await plain.InitializeAsync(enableEncryption: false, enableNatTraversal: false);

        plain.Connect("127.0.0.1", port);

        Assert.Equal("rejected", await outcome.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task AnObserversClipboardIsNotAppliedWhileThePrimaryControls()
    {
        // The fixture's client connected first and is the primary, so this second client is an
        // observer.
        using var observer = new LiteNetClient();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        observer.OnConnected += () => connected.TrySetResult();
        await observer.InitializeAsync(enableEncryption: true, enableNatTraversal: false);
        observer.Connect("127.0.0.1", _f.Port);
        await connected.Task.WaitAsync(Wait);
        var moved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var after = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var clips = new List<string?>();
        Action<SyriVanMessageType, int, int, MouseButton, int> onMouse = (_, _, _, _, _) => moved.TrySetResult();
        Action<ClipboardEventMessage> onClip = m => { lock (clips) clips.Add(m.OriginId); };
        // Frame 44 is only ever sent by the observer after its clipboard event, so seeing it means
        // the clipboard was already handled.
        Action<TileRequestMessage> onTiles = r => { if (r.FrameNumber == 44) after.TrySetResult(); };
        _f.Host.OnMouseEvent += onMouse;
        _f.Host.OnClipboardEvent += onClip;
        _f.Host.OnTileRequest += onTiles;
        try
        {
            // The primary's move is awaited at the host first, so it is in control when the
            // observer's clipboard arrives.
            _f.Client.SendMouseEvent(SyriVanMessageType.MouseMove, 10, 10);
            await moved.Task.WaitAsync(Wait);
            observer.SendClipboardEvent(new ClipboardEventMessage { OriginId = "observer", Text = "from observer", Timestamp = 4 });
            // Sent after the clipboard on the same ordered channel, so it arrives after it.
            observer.SendTileRequest(new TileRequestMessage { FrameNumber = 44, Tiles = { (1, 1) } });

            await after.Task.WaitAsync(Wait);
            // Only the observer's origin is checked, because other tests on the shared host send
            // clipboard events of their own.
            lock (clips) Assert.DoesNotContain("observer", clips);
        }
        finally
        {
            // The shared host keeps its handlers, so each one added here is removed.
            _f.Host.OnMouseEvent -= onMouse;
            _f.Host.OnClipboardEvent -= onClip;
            _f.Host.OnTileRequest -= onTiles;
        }
    }
}

using System.Collections.Concurrent;
using SyriVan.Codec.Optimization;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Services;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;
using SyriVan.Shared.Protocol;
using SyriVan.Shared.Telemetry;

namespace SyriVan.Host.Daemon;

/// <summary>
/// The host's streaming side over any <see cref="IHostTransport"/>: <see cref="LiteNetHost"/> in
/// Portable mode, the agent channel in Agent mode. Once a viewer connects it sends the tile grid and a
/// full frame, then at the viewer's frame rate captures the changed 64-pixel tiles, encodes and sends
/// them with their manifest and frame-complete marker. It answers keyframe, tile-resend and monitor
/// requests and receives files. Over LiteNetHost it also syncs the clipboard and turns a SAS request
/// into Ctrl+Alt+Delete.
/// </summary>
public sealed class CoreHost : IDisposable
{
    /// <summary>
    /// Side in pixels of a grid tile; the same value goes into the grid info, the capture call and
    /// the encoder, so all three must agree.
    /// </summary>
    private const int TileSide = 64;
    /// <summary>Until the viewer's QualitySettings say otherwise.</summary>
    private const int DefaultFps = 30;
    /// <summary>
    /// Windows virtual-key codes for Ctrl, Alt and Delete, the keys InjectSas presses.
    /// </summary>
    private const int VkControl = 0x11, VkMenu = 0x12, VkDelete = 0x2E;

    private readonly IHostTransport _transport;
    private readonly ITileFrameSource? _capture;
    private readonly bool _capturing;
    private readonly Action<string> _log;
    private readonly AdaptiveTileEncoder _encoder = new();
    private readonly FileTransferService _files;
    private readonly ClipboardSyncService? _clipboard;
    /// <summary>
    /// Filled from transport callbacks on other threads and drained only by the capture loop in
    /// Tick.
    /// </summary>
    private readonly ConcurrentQueue<(int X, int Y)> _resend = new();
    /// <summary>The newest pixels of every tile, for resends; only the capture loop touches it.</summary>
    private readonly Dictionary<(int col, int row), byte[]> _lastTiles = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    private volatile bool _active;
    private volatile int _fps = DefaultFps;
    private int _monitorIndex;
    /// <summary>
    /// -1 means no switch is pending. If several selects arrive between ticks, only the last one
    /// takes effect.
    /// </summary>
    private int _switchTo = -1;
    /// <summary>
    /// 1 means a full frame is owed. Tick clears it with an exchange, so a request that arrives
    /// during a frame is kept for the next tick.
    /// </summary>
    private int _keyframe;
    private int _frameNumber;

    public CoreHost(IHostTransport transport, ITileFrameSource? capture, IClipboardProvider? clipboard,
        IInputInjector? injector, Action<string> log)
    {
        _transport = transport;
        _capture = capture;
        _log = log;
        if (capture != null)
        {
            capture.OnLog += m => log($"[capture] {m}");
            // If Initialize fails, the host still runs: each keyframe reports
            // "capture-unavailable" and no tiles are sent.
            _capturing = capture.Initialize();
            if (_capturing) InputMapper.SetScreenSize(capture.ScreenWidth, capture.ScreenHeight);
        }

        // The next tick sends the status, the grid and a full frame.
        transport.OnClientConnected += () => { _active = true; RequestKeyframe(); };
        transport.OnKeyframeRequest += RequestKeyframe;
        // The clamp keeps 1000 / _fps from dividing by zero and bounds the loop period between
        // 1000 ms (1 fps) and 16 ms (60 fps).
        transport.OnQualitySettings += (fps, _, _) => _fps = Math.Clamp(fps, 1, 60);
        // Only tiles already seen by the capture loop can be resent; unknown ones are dropped in
        // Tick.
        transport.OnTileRequest += r => { foreach (var t in r.Tiles) _resend.Enqueue(t); };
        transport.OnMonitorListRequest += AnswerMonitorList;
        // Applied on the next tick, and only if the capture source accepts the switch.
        transport.OnMonitorSelect += s => Volatile.Write(ref _switchTo, s.MonitorIndex);

        // The host receives files; it sends none of its own, so the sender callbacks only answer.
        _files = new FileTransferService(
            (_, m) => transport.SendFileTransferStart(m),
            (_, m) => transport.SendFileTransferChunk(m),
            (_, m) => transport.SendFileTransferComplete(m),
            (_, m) => transport.SendFileTransferCancel(m),
            log);
        transport.OnFileTransferStart += m => _files.HandleStart(m);
        transport.OnFileTransferChunk += m => _files.HandleChunk(m);
        transport.OnFileTransferAck += m => _files.HandleAck(m);
        transport.OnFileTransferComplete += m => _files.HandleComplete(m);
        transport.OnFileTransferCancel += m => _files.HandleCancel(m);

        if (transport is LiteNetHost net)
        {
            // Only this transport reports a disconnect. Over any other transport, _active stays
            // true after the first connection.
            net.OnClientDisconnected += () => _active = false;
            if (clipboard != null)
            {
                _clipboard = new ClipboardSyncService(clipboard, net.SendClipboardEvent, log);
                net.OnClipboardEvent += _clipboard.HandleRemoteEvent;
                _clipboard.Start();
            }
            if (injector != null) net.OnRequestSas += () => InjectSas(injector);
        }

        // Started last, so every handler is wired before the first tick.
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private void RequestKeyframe() => Interlocked.Exchange(ref _keyframe, 1);

    /// <summary>
    /// A failing tick is logged and the loop goes on; only cancellation ends it.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var started = Environment.TickCount64;
            if (_active)
            {
                try { Tick(); }
                catch (Exception ex) { _log($"[capture] frame failed: {ex.Message}"); }
            }
            // Example: at 30 fps the budget is 33 ms; a 20 ms tick leaves 13 ms. An overrunning
            // tick still waits 1 ms.
            var wait = 1000 / _fps - (int)(Environment.TickCount64 - started);
            try { await Task.Delay(Math.Max(1, wait), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Tick()
    {
        var switchTo = Interlocked.Exchange(ref _switchTo, -1);
        // _capture is non-null here because _capturing can only be true when a capture source was
        // given.
        if (switchTo >= 0 && _capturing && _capture!.SwitchMonitor(switchTo))
        {
            _monitorIndex = switchTo;
            InputMapper.SetScreenSize(_capture.ScreenWidth, _capture.ScreenHeight);
            // The new monitor needs a fresh grid and full frame, and the keyframe flag is read
            // just below, so they go out in this same tick.
            RequestKeyframe();
        }

        var keyframe = Interlocked.Exchange(ref _keyframe, 0) == 1;
        if (keyframe)
        {
            // The grid goes with every full frame, so a viewer that missed it can still draw.
            _transport.SendCaptureStatus(new CaptureStatusMessage
            {
                Os = ConnectionTelemetryReporter.CurrentPlatform(),
                Capturing = _capturing,
                Reason = _capturing ? "ok" : "capture-unavailable",
            });
            if (_capturing) _transport.SendTileGridInfo(GridInfo());
        }
        // Without capture, only the status message above is ever sent.
        if (!_capturing) return;

        var tiles = _capture!.CaptureFrame(TileSide, keyframe, 100);
        // The cache is updated before resends are merged, so a resend carries this tick's pixels
        // when the tile also changed now.
        foreach (var (key, pixels) in tiles) _lastTiles[key] = pixels;
        while (_resend.TryDequeue(out var t))
        {
            // TryAdd keeps a tile from appearing twice when it changed in this frame and was also
            // requested.
            if (_lastTiles.TryGetValue(t, out var pixels)) tiles.TryAdd(t, pixels);
        }
        // An empty frame sends nothing and does not advance the frame number.
        if (tiles.Count > 0) SendFrame(tiles);
    }

    private TileGridInfoMessage GridInfo()
    {
        // The name is an empty string when the current index is not among the enumerated monitors.
        var name = _capture!.EnumerateMonitors().FirstOrDefault(m => m.Index == _monitorIndex)?.Name ?? "";
        return TileGridInfoMessage.Create(_capture.ScreenWidth, _capture.ScreenHeight, TileSide, _monitorIndex, name);
    }

    private void SendFrame(Dictionary<(int col, int row), byte[]> tiles)
    {
        // Frame numbers start at 1 and count only frames that were sent.
        var frameNumber = ++_frameNumber;
        var captured = DateTime.UtcNow.Ticks;
        // Every key counts as changed, including tiles added only as resends.
        var changed = tiles.Keys.ToList();
        var result = _encoder.EncodeChangedTilesFromDictionary(tiles, changed,
            _capture!.ScreenWidth, _capture.ScreenHeight, TileSide, TileSide);

        var batch = new WscTileBatchMessage
        {
            FrameNumber = frameNumber,
            HostCaptureTimestamp = captured,
            HostEncodeTimestamp = DateTime.UtcNow.Ticks,
        };
        foreach (var t in result.EncodedTiles)
        {
            batch.Tiles.Add(new WscTileUpdateMessage
            {
                X = t.X, Y = t.Y, Width = t.Width, Height = t.Height, GridX = t.GridX, GridY = t.GridY,
                Mode = (byte)t.Mode, CompressedSize = t.CompressedSize, OriginalSize = t.OriginalSize,
                Hash = t.Hash, Data = t.Data, ContentType = (byte)t.ContentType, EncodeTimeMs = t.EncodeTimeMs,
            });
            batch.TotalCompressedSize += t.CompressedSize;
            batch.TotalOriginalSize += t.OriginalSize;
        }
        // BatchSize counts encoded tiles. The manifest's TileCount counts the tiles handed to the
        // encoder.
        batch.BatchSize = batch.Tiles.Count;

        // Batch, then manifest, then the frame-complete marker last.
        _transport.SendWscTileBatch(batch);
        _transport.SendTileManifest(new TileManifestMessage
        {
            FrameNumber = frameNumber,
            TileCount = changed.Count,
            ChangedTiles = changed.Select(k => (k.col, k.row)).ToList(),
        });
        _transport.SendFrameComplete(new FrameCompleteMessage
        {
            FrameNumber = frameNumber,
            TileCount = batch.BatchSize,
            CaptureTimestamp = captured,
            CompleteTimestamp = DateTime.UtcNow.Ticks,
        });
    }

    private void AnswerMonitorList(MonitorListRequestMessage request)
    {
        // CurrentIndex is reported even without capture; the monitor list is then empty.
        var response = new MonitorListResponseMessage { RequestId = request.RequestId, CurrentIndex = _monitorIndex };
        if (_capturing)
        {
            foreach (var m in _capture!.EnumerateMonitors())
                response.Monitors.Add(new MonitorInfo { Index = m.Index, Name = m.Name, Width = m.Width, Height = m.Height, IsPrimary = m.IsPrimary });
        }
        _transport.SendMonitorListResponse(response);
    }

    private void InjectSas(IInputInjector injector)
    {
        // All three keys go down first, then are released in reverse order.
        foreach (var key in new[] { VkControl, VkMenu, VkDelete })
            injector.InjectKeyboardEvent(new KeyboardEventMessage { EventType = KeyboardEventType.KeyDown, Key = key });
        foreach (var key in new[] { VkDelete, VkMenu, VkControl })
            injector.InjectKeyboardEvent(new KeyboardEventMessage { EventType = KeyboardEventType.KeyUp, Key = key });
    }

    public void Dispose()
    {
        // Cancel first so the loop leaves its delay. Wait at most 2 seconds, ignoring the wait's
        // exceptions, then release the services.
        _cts.Cancel();
        try { _loop.Wait(2000); } catch { }
        _clipboard?.Dispose();
        _files.Dispose();
        _capture?.Dispose();
        _cts.Dispose();
    }
}

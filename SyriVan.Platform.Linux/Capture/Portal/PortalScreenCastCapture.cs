using System.Runtime.Versioning;
using System.Threading;
using Tmds.DBus;
using SyriVan.Core.Abstractions;

namespace SyriVan.Platform.Linux.Capture.Portal;

/// <summary>
/// Linux/Wayland-portal capture engine that implements <see cref="ITileFrameSource"/>.
///
/// Flow:
///   1. <see cref="XdgPortalScreenCastClient"/> drives the GNOME/KDE permission
///      dialog and yields a PipeWire NodeId + portal-managed FD.
///   2. PipeWire stream connects to that NodeId.
///   3. <see cref="PipeWireVideoStream"/> pulls frames into a per-stream cache.
///   4. CaptureFrame pulls latest frame, chops into tile-size rectangles,
///      drops tiles whose bytes match the previously-sent ones, and returns
///      a dictionary keyed by (tileX, tileY).
///
/// The user sees exactly one OS permission dialog per Host process lifetime.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PortalScreenCastCapture : ITileFrameSource
{
    private readonly object _lock = new();
    private bool _initialized;
    private bool _disposed;

    private XdgPortalScreenCastClient? _portal;
    private PipeWireVideoStream? _stream;
    private int _pipewireFd = -1;
    private uint _pipewireNodeId;
    private int _width;
    private int _height;
    /// <summary>
    /// Lets a timed-out Initialize cancel the async bring-up before cleanup tears down the fields
    /// that work writes.
    /// </summary>
    private CancellationTokenSource? _initCts;

    /// <summary>
    /// Per-tile cache of the previously-sent BGRX bytes, used for
    /// within-stream dedup.
    /// </summary>
    private readonly Dictionary<(int Tx, int Ty), byte[]> _prevTiles = new();

    private int _prevWidth;
    private int _prevHeight;
    /// <summary>
    /// Tracks which PipeWire frame sequence we've already converted into
    /// tile dictionaries, so CaptureFrame doesn't re-decode the same
    /// cached frame on every capture interval.
    /// </summary>
    private int _consumedFrameSeq;

    public int ScreenWidth => _width;
    public int ScreenHeight => _height;

    public event Action<string>? OnLog;

    /// <summary>
    /// Probes whether org.freedesktop.portal.Desktop is reachable on the
    /// session bus. Must complete within 3 s; a stuck D-Bus connection
    /// that blocks forever would also hang the caller.
    ///
    /// The result is deliberately not cached across calls; the per-call
    /// probe is cheap.
    /// </summary>
    public static bool IsAvailable()
    {
        if (!OperatingSystem.IsLinux()) return false;
        // Without WAYLAND_DISPLAY there is no Wayland session, so the D-Bus probe is skipped
        // entirely.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))) return false;

        try
        {
            Task<bool> probe = Task.Run(async () =>
            {
                using var conn = new Connection(Address.Session);
                await conn.ConnectAsync();
                var freedesktop = conn.CreateProxy<IFreedesktopDBus>(
                    "org.freedesktop.DBus",
                    new ObjectPath("/org/freedesktop/DBus"));
                return await freedesktop.NameHasOwnerAsync("org.freedesktop.portal.Desktop");
            });

            // Hard 3-second timeout. Without this, a D-Bus broker that
            // accepted the connection but never replies would hang the
            // caller indefinitely.
            if (probe.Wait(TimeSpan.FromSeconds(3))) return probe.Result;
            // Watch for the eventual completion so the abandoned task doesn't
            // surface as an UnobservedTaskException. We don't await it
            // because IsAvailable's caller is sync.
            _ = probe.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Synchronously inits the portal + PipeWire pipeline. The D-Bus
    /// bring-up is intrinsically async (xdg-desktop-portal round-trip),
    /// so we block on it with a 180-second cap. The PipeWire init itself
    /// is sync; we kick the threadloop there.
    ///
    /// Idempotent across calls — second call hits the _initialized
    /// fast-path and just nudges the stream.
    /// </summary>
    public bool Initialize(int monitorIndex = 0)
    {
        lock (_lock)
        {
            // The _initialized check comes before _disposed, so an instance that was initialized
            // keeps answering true here.
            if (_initialized)
            {
                // Toggle the stream's active state on repeated Initialize
                // calls so PipeWire resumes delivering buffers if the
                // screen-cast was paused on an idle desktop.
                _stream?.ToggleActive();
                return true;
            }
            if (_disposed) return false;

            if (!OperatingSystem.IsLinux())
            {
                OnLog?.Invoke("not on Linux — Portal capture unavailable");
                return false;
            }

            // Clean up any half-initialized state from a previous attempt.
            CleanupPartialInit();

            // Give async operations (Portal D-Bus, PipeWire stream connect) a
            // chance to observe cancellation so we can cleanly abort a timed-out
            // Initialize() instead of leaking background tasks / native handles.
            _initCts?.Dispose();
            _initCts = new CancellationTokenSource();
            CancellationToken ct = _initCts.Token;

            Task<bool>? task = null;
            try
            {
                task = InitializeAsync(monitorIndex, ct);
                // 180 s allows for the user answering the portal permission dialog; blocking here
                // holds _lock the whole time.
                if (!task.Wait(TimeSpan.FromSeconds(180)))
                {
                    OnLog?.Invoke("Portal Initialize timed out (180s) — cancelling background work");
                    _initCts.Cancel();
                    // Best-effort: give the task a moment to acknowledge the
                    // cancellation, then tear everything down.
                    try { task.Wait(TimeSpan.FromSeconds(2)); } catch { /* task may still be running */ }
                    CleanupPartialInit();
                    return false;
                }

                if (!task.Result)
                {
                    // Portal/PipeWire bring-up returned without success — we may
                    // still hold a connected _portal or partially-initialised
                    // _stream. Release both so a retry starts from a clean slate.
                    CleanupPartialInit();
                }
                // task.Result already holds a value, so reading it again after cleanup does not
                // block.
                return task.Result;
            }
            catch (AggregateException ae) when (ae.InnerException is OperationCanceledException)
            {
                OnLog?.Invoke("Portal Initialize cancelled");
                CleanupPartialInit();
                return false;
            }
            catch (AggregateException ae) when (ae.InnerException is not null)
            {
                OnLog?.Invoke("Portal Initialize threw: " + ae.InnerException.Message);
                CleanupPartialInit();
                return false;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("Portal Initialize threw: " + ex.Message);
                CleanupPartialInit();
                return false;
            }
        }
    }

    private async Task<bool> InitializeAsync(int monitorIndex, CancellationToken ct)
    {
        _portal = new XdgPortalScreenCastClient();
        _portal.OnLog += msg => OnLog?.Invoke(msg);

        if (!await _portal.ConnectAsync()) return false;
        ct.ThrowIfCancellationRequested();

        string? sessionPath = await _portal.CreateSessionAsync(ct);
        if (sessionPath is null) return false;

        bool sourcesOk = await _portal.SelectSourcesAsync(
            availableTypes: 1u,   // Monitor
            multiple: false,
            persistMode: 2u,      // persist until explicitly revoked
            cursorMode: 2u,       // cursor embedded in the stream
            ct);
        if (!sourcesOk) return false;

        var streams = await _portal.StartAsync(parentWindow: "", ct);
        if (streams is null || streams.Count == 0)
        {
            OnLog?.Invoke("Portal Start returned no streams — user cancelled?");
            return false;
        }
        ct.ThrowIfCancellationRequested();

        // Always use the first stream the portal returned.
        PortalStreamInfo selected = streams[0];
        _pipewireNodeId = selected.NodeId;

        // PipeWire's actual frame size is unknown until the format is
        // negotiated. We initialize from the portal's hint (if present)
        // and refresh after the format callback fires.
        if (selected.Properties.TryGetValue("size", out object? sizeObj)
            && sizeObj is ValueTuple<int, int> sizeVal)
        {
            _width = sizeVal.Item1;
            _height = sizeVal.Item2;
        }
        else
        {
            _width = 1920; _height = 1080; // typical fallback
        }

        _pipewireFd = await _portal.OpenPipeWireRemoteAsync(ct);
        if (_pipewireFd < 0)
        {
            OnLog?.Invoke("Portal OpenPipeWireRemote returned invalid FD");
            return false;
        }
        ct.ThrowIfCancellationRequested();

        _stream = new PipeWireVideoStream(_pipewireFd, _pipewireNodeId);
        _stream.OnLog += msg => OnLog?.Invoke("[pipewire] " + msg);
        // On failure the stream is disposed here, and CleanupPartialInit then only sees null.
        if (!_stream.Initialize())
        {
            OnLog?.Invoke("PipeWireVideoStream.Initialize failed — Portal-Pfad nicht funktional");
            _stream.Dispose();
            _stream = null;
            return false;
        }

        // Wait briefly for the negotiated format callback to fire so
        // we can sync the real width/height before the Host gets its
        // first CaptureFrame.
        DateTime deadline = DateTime.UtcNow.AddSeconds(2);
        // Width stays 0 until the param callback parses a size, so the poll ends early once it is
        // known, or after 2 s.
        while (DateTime.UtcNow < deadline && _stream.Width == 0)
        {
            // Passing ct means a timed-out Initialize cancels this delay instead of waiting it
            // out.
            await Task.Delay(50, ct);
        }
        if (_stream.Width > 0)
        {
            _width = _stream.Width;
            _height = _stream.Height;
        }
        ct.ThrowIfCancellationRequested();

        OnLog?.Invoke($"Portal init complete — node_id={_pipewireNodeId}, fd={_pipewireFd}, {_width}×{_height}");
        // Set last, so the fast path never sees a pipeline that is still half built.
        _initialized = true;
        return true;
    }

    /// <summary>
    /// Tears down portal + PipeWire stream after a partial/failed
    /// initialisation so a subsequent retry can start clean. Must NOT be
    /// called from within an async continuation that may still write to
    /// these fields (use only from Initialize after awaiting/cancelling).
    /// </summary>
    private void CleanupPartialInit()
    {
        try { _stream?.Dispose(); } catch { }
        _stream = null;
        _pipewireFd = -1;
        _pipewireNodeId = 0;
        // Disposal is capped at 2 s so a hung D-Bus call cannot block Initialize or Dispose
        // forever.
        try { _portal?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { }
        _portal = null;
    }

    /// <summary>
    /// Clear the in-memory per-tile cache so the next CaptureFrame call
    /// returns every tile. Called by the Host when a new viewer joins —
    /// without this reset, tiles whose contents are unchanged would be
    /// dropped from the dictionary and the new viewer would receive only
    /// a partial frame.
    /// </summary>
    public void ResetForNewSession()
    {
        _prevTiles.Clear();
    }

    public Dictionary<(int TileX, int TileY), byte[]> CaptureFrame(
        int tileSide, bool forceFullFrame, int timeoutMs)
    {
        if (!_initialized || _stream is null)
            return new Dictionary<(int, int), byte[]>();

        // Wait briefly for any PipeWire frame with seq > consumedSeq.
        int deadline = Environment.TickCount + Math.Max(0, timeoutMs);
        byte[]? frame = null;
        int stride = 0;
        while (true)
        {
            (frame, stride) = _stream.PullLatestFrame(ref _consumedFrameSeq);
            if (frame is not null || Environment.TickCount > deadline) break;
            Thread.Sleep(5);
        }

        // Fallback path: PipeWire is producing no new frames because the
        // desktop is static. If the caller forces a full frame, hand them the
        // most recent cache, even if its seq is <= consumedSeq. The viewer
        // needs a keyframe, and the cached data IS the current desktop state.
        // Sync consumedSeq to the cache's seq so subsequent calls don't
        // immediately re-emit the same frame.
        if (frame is null && forceFullFrame)
        {
            (byte[]? cachedFrame, int cachedStride, int cachedSeq) = _stream.PullCachedFrame();
            if (cachedFrame is not null)
            {
                frame = cachedFrame;
                stride = cachedStride;
                // Moving the consumer seq to the cached frame's seq keeps the next normal pull
                // from returning this same frame again.
                _consumedFrameSeq = cachedSeq;
                // Also toggle PipeWire so it produces a fresh frame for
                // the next call.
                _stream.ToggleActive();
                OnLog?.Invoke("CaptureFrame: keyframe-fallback aus cached frame (PipeWire idle)");
            }
        }

        if (frame is null)
            return new Dictionary<(int, int), byte[]>();

        // Refresh dimensions in case PipeWire negotiated a different size
        // since Initialize.
        if (_stream.Width > 0 && (_stream.Width != _width || _stream.Height != _height))
        {
            _width = _stream.Width;
            _height = _stream.Height;
        }

        return ChopFrameIntoTiles(frame, stride, tileSide, forceFullFrame);
    }

    private Dictionary<(int TileX, int TileY), byte[]> ChopFrameIntoTiles(
        byte[] frame, int stride, int tileSide, bool forceFullFrame)
    {
        var result = new Dictionary<(int, int), byte[]>();
        if (_width <= 0 || _height <= 0) return result;
        // A stride of 0 is taken as tightly packed BGRx, e.g. 1920 wide gives 7680 bytes per row.
        if (stride <= 0) stride = _width * 4;

        // When screen dimensions change, cached tiles from the prior size are
        // invalid.
        if (_width != _prevWidth || _height != _prevHeight)
        {
            _prevTiles.Clear();
            _prevWidth = _width;
            _prevHeight = _height;
            // A size change forces a full frame, since every tile key may now cover a different
            // area.
            forceFullFrame = true;
        }

        // Rounds up so edge tiles cover the remainder; e.g. 1920/64 gives 30 and 1080/64 gives 17,
        // the last row 56 px tall.
        int tilesX = (_width + tileSide - 1) / tileSide;
        int tilesY = (_height + tileSide - 1) / tileSide;

        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                int tileW = Math.Min(tileSide, _width - tx * tileSide);
                int tileH = Math.Min(tileSide, _height - ty * tileSide);
                if (tileW <= 0 || tileH <= 0) continue;

                // BGRX always w/ stride >= width * 4
                var tileBytes = new byte[tileW * tileH * 4];
                for (int rowInTile = 0; rowInTile < tileH; rowInTile++)
                {
                    int srcRow = (ty * tileSide + rowInTile) * stride + tx * tileSide * 4;
                    // If the frame is shorter than the size implies, copying stops and the rest of
                    // the tile stays zero rather than reading out of range.
                    if (srcRow + tileW * 4 > frame.Length) break;
                    int dstRow = rowInTile * tileW * 4;
                    System.Buffer.BlockCopy(frame, srcRow, tileBytes, dstRow, tileW * 4);
                }

                var key = (tx, ty);
                if (!forceFullFrame
                    && _prevTiles.TryGetValue(key, out byte[]? prev)
                    && prev.Length == tileBytes.Length
                    && tileBytes.AsSpan().SequenceEqual(prev))
                {
                    continue;
                }

                // Forced tiles also refresh the cache, so deduplication after a full frame
                // compares against what was just sent.
                _prevTiles[key] = tileBytes;
                result[key] = tileBytes;
            }
        }

        return result;
    }

    public IReadOnlyList<MonitorDescriptor> EnumerateMonitors()
    {
        if (!_initialized) return Array.Empty<MonitorDescriptor>();
        return new[] { new MonitorDescriptor(0, $"Wayland Portal Stream (node {_pipewireNodeId})", _width, _height, true) };
    }

    public bool SwitchMonitor(int monitorIndex)
    {
        // PipeWire: user must reopen the portal dialog to switch monitors;
        // only the single portal stream (index 0) is available.
        return monitorIndex == 0;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling first lets any running bring-up stop before cleanup releases the portal
            // and stream.
            try { _initCts?.Cancel(); } catch { }
            _initCts?.Dispose();
            _initCts = null;
            CleanupPartialInit();
        }
    }

    [DBusInterface("org.freedesktop.DBus")]
    public interface IFreedesktopDBus : IDBusObject
    {
        Task<bool> NameHasOwnerAsync(string name);
    }
}

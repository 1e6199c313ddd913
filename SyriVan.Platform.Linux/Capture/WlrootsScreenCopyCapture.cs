using System.Diagnostics;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;

namespace SyriVan.Platform.Linux.Capture;

/// <summary>
/// Wayland screen capture via wlroots-screencopy, exposed through the
/// <c>wf-recorder</c> CLI tool.
///
/// Why subprocess-via-wf-recorder instead of direct C# DllImport:
/// - wayland-client is event-based with tricky registry-object lifecycle;
///   wf-recorder already handles it.
/// - We just pipe raw BGRX frames out and chop them into tiles.
///
/// Runtime dependency: wf-recorder must be in $PATH, and wlr-randr is used to
/// determine the screen dimensions. If either is missing, Initialize()
/// returns false with a log entry.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class WlrootsScreenCopyCapture : ITileFrameSource, IDisposable
{
    private readonly object _lock = new();
    private readonly object _frameLock = new();

    private bool _initialized;
    private bool _running;
    private bool _disposed;

    /// <summary>wf-recorder subprocess handle. Owns stdout pipe.</summary>
    private Process? _wfRecorder;

    /// <summary>Reader loop on a background thread.</summary>
    private Thread? _readerThread;
    private CancellationTokenSource? _cts;

    private int _width;
    private int _height;

    /// <summary>Latest full BGRX frame from wf-recorder. Null until first frame arrives.</summary>
    private byte[]? _latestFrame;

    /// <summary>Monotonic sequence number for the most recent delivered frame.
    /// The reader thread increments this on every successful full-frame read.</summary>
    private int _latestFrameSeq;

    /// <summary>Last sequence number consumed by CaptureFrame. Used to detect "no new frame"
    /// without holding the lock indefinitely.</summary>
    private int _consumedFrameSeq;

    private readonly Dictionary<(int col, int row), byte[]> _prevTiles = new();
    private int _prevWidth;
    private int _prevHeight;

    public int ScreenWidth => _width;
    public int ScreenHeight => _height;

    public event Action<string>? OnLog;

    public bool Initialize(int monitorIndex = 0)
    {
        lock (_lock)
        {
            if (_initialized) return true;
            if (!OperatingSystem.IsLinux())
            {
                OnLog?.Invoke("not on Linux — wlroots capture unavailable");
                return false;
            }

            // Probe wf-recorder availability up front so the user sees a clear
            // "install me" message rather than a deferred pipe-read failure.
            if (!ProbeBinary("wf-recorder"))
            {
                OnLog?.Invoke("wf-recorder not in PATH — install via package manager (wf-recorder)");
                return false;
            }

            // Resolve dimensions by listing Wayland outputs via wlr-randr.
            var dims = ResolveScreenDimensions(monitorIndex);
            if (dims is null)
            {
                // This message names wayland-info, but only wlr-randr is tried.
                OnLog?.Invoke("Could not determine screen dimensions via wlr-randr or wayland-info. Install wlr-randr (`dnf/apt install wlr-randr`).");
                return false;
            }
            _width = dims.Value.width;
            _height = dims.Value.height;
            _initialized = true;
            OnLog?.Invoke($"WlrootsScreenCopyCapture init ok ({_width}×{_height})");
            return true;
        }
    }

    private void EnsureRecorderRunning()
    {
        lock (_lock)
        {
            // Starts lazily on the first CaptureFrame; after Dispose it never starts again.
            if (_running || _disposed) return;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "wf-recorder",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("-c");
                psi.ArgumentList.Add("rawvideo");
                psi.ArgumentList.Add("-m");
                psi.ArgumentList.Add("raw");
                psi.ArgumentList.Add("-x");
                // bgr0 gives 4 bytes per pixel, which ReadLoop's frame size relies on.
                psi.ArgumentList.Add("bgr0");
                // Output to stdout via "-" sentinel.
                psi.ArgumentList.Add("-f");
                psi.ArgumentList.Add("-");

                _wfRecorder = Process.Start(psi);
                if (_wfRecorder is null)
                {
                    OnLog?.Invoke("wf-recorder failed to start (Process.Start returned null)");
                    return;
                }

                // Drain stderr in the background so the subprocess doesn't
                // block on a full pipe buffer.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var stderr = await _wfRecorder!.StandardError.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(stderr))
                            OnLog?.Invoke($"wf-recorder stderr: {stderr.Trim()}");
                    }
                    catch { }
                });

                _cts = new CancellationTokenSource();
                _running = true;
                // The token is captured here; Dispose cancels it to end the loop.
                _readerThread = new Thread(() => ReadLoop(_cts.Token))
                {
                    IsBackground = true,
                    Name = "SyriVan-WlrootsScreenCopy-Reader",
                };
                _readerThread.Start();
                OnLog?.Invoke("wf-recorder started");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"EnsureRecorderRunning failed: {ex.Message}");
            }
        }
    }

    private void ReadLoop(CancellationToken ct)
    {
        if (_wfRecorder is null) return;
        var stdout = _wfRecorder.StandardOutput.BaseStream;
        // The frame size comes from the dimensions fixed in Initialize; if the real output
        // differs, frame boundaries drift. For example, 1920×1080 gives 8,294,400 bytes.
        var frameSize = _width * _height * 4;
        var frameBuf = new byte[frameSize];
        var bytesRead = 0;

        while (!ct.IsCancellationRequested && _running)
        {
            try
            {
                // Reads can return part of a frame, so bytesRead collects pieces until the buffer
                // is full.
                var n = stdout.Read(frameBuf, bytesRead, frameSize - bytesRead);
                if (n == 0)
                {
                    OnLog?.Invoke("wf-recorder stdout EOF — capture ended");
                    // The next CaptureFrame starts the recorder again.
                    lock (_lock) _running = false;
                    break;
                }
                bytesRead += n;
                if (bytesRead < frameSize) continue;

                // Full frame received — copy under lock, deliver to CaptureFrame consumer.
                var copy = new byte[frameSize];
                Buffer.BlockCopy(frameBuf, 0, copy, 0, frameSize);
                lock (_frameLock)
                {
                    _latestFrame = copy;
                    _latestFrameSeq++;
                }
                bytesRead = 0;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                OnLog?.Invoke($"reader loop ex: {ex.Message}");
                // A short sleep keeps a repeating read error from spinning the thread.
                Thread.Sleep(20);
            }
        }
    }

    public Dictionary<(int col, int row), byte[]> CaptureFrame(int tileSide, bool forceFullFrame, int timeoutMs)
    {
        EnsureRecorderRunning();

        // Poll _latestFrameSeq until a frame newer than what we consumed last time
        // is available, or the deadline expires.
        var deadline = Environment.TickCount + Math.Max(0, timeoutMs);
        byte[]? raw = null;
        int seqAtGrab = 0;
        while (true)
        {
            lock (_frameLock)
            {
                // Only a frame newer than the last one consumed counts. An old frame waits until
                // the deadline, then returns an empty result.
                if (_latestFrame is not null && _latestFrameSeq > _consumedFrameSeq)
                {
                    raw = _latestFrame;
                    seqAtGrab = _latestFrameSeq;
                }
            }
            if (raw is not null) break;
            if (Environment.TickCount > deadline) break;
            Thread.Sleep(5);
        }

        if (raw is null)
        {
            return new Dictionary<(int col, int row), byte[]>();
        }
        // Sequence numbers are only compared, so several frames arriving between calls are skipped
        // and only the newest is used.
        _consumedFrameSeq = seqAtGrab;
        return ChopFrameIntoTiles(raw, tileSide, forceFullFrame);
    }

    /// <summary>Same idea as X11ShmCapture.ChopFrameIntoTilesDirty — chop
    /// the full BGRX frame into fixed-size tiles, skip tiles identical to
    /// the previous frame unless forceFullFrame is set.</summary>
    private Dictionary<(int col, int row), byte[]> ChopFrameIntoTiles(byte[] frame, int tileSide, bool forceFullFrame)
    {
        var result = new Dictionary<(int, int), byte[]>();
        if (_width != _prevWidth || _height != _prevHeight)
        {
            _prevTiles.Clear();
            _prevWidth = _width;
            _prevHeight = _height;
            // After a size change, every tile is sent because the cached tiles no longer line up.
            forceFullFrame = true;
        }

        var rowBytes = _width * 4;
        // Ceiling division, so a partial edge tile is included. For example, width 1920 with
        // tileSide 256 gives 8 columns, the last one 128 pixels wide.
        var tilesPerRow = (_width + tileSide - 1) / tileSide;
        var tilesPerCol = (_height + tileSide - 1) / tileSide;
        for (int row = 0; row < tilesPerCol; row++)
        {
            for (int col = 0; col < tilesPerRow; col++)
            {
                var tw = Math.Min(tileSide, _width - col * tileSide);
                var th = Math.Min(tileSide, _height - row * tileSide);
                if (tw <= 0 || th <= 0) continue;
                var tile = new byte[tw * th * 4];
                for (int dy = 0; dy < th; dy++)
                {
                    // The source offset uses the full frame row width. The tile is packed tightly
                    // with tw*4 bytes per row.
                    var srcOffset = (row * tileSide + dy) * rowBytes + col * tileSide * 4;
                    var dstOffset = dy * tw * 4;
                    Buffer.BlockCopy(frame, srcOffset, tile, dstOffset, tw * 4);
                }
                var key = (col, row);
                // A changed tile is stored as the new baseline before it is returned, so the next
                // call compares against it.
                if (forceFullFrame || !_prevTiles.TryGetValue(key, out var prev)
                    || prev.Length != tile.Length
                    || !tile.AsSpan().SequenceEqual(prev))
                {
                    _prevTiles[key] = tile;
                    result[key] = tile;
                }
            }
        }
        return result;
    }

    public IReadOnlyList<MonitorDescriptor> EnumerateMonitors()
    {
        // Before Initialize the size is unknown, so no monitor is reported.
        if (!_initialized) return Array.Empty<MonitorDescriptor>();
        return new[]
        {
            new MonitorDescriptor(0, "Wayland Output", _width, _height, IsPrimary: true),
        };
    }

    public bool SwitchMonitor(int monitorIndex)
    {
        // Single output via wf-recorder per process. Switch only works for
        // index 0; for 1+ the caller should respawn the capture or use a
        // different backend.
        return monitorIndex == 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts?.Cancel(); } catch { }
        try
        {
            // The recorder is killed before joining, so the blocking stdout read gets EOF and the
            // reader thread can exit.
            if (_wfRecorder is { HasExited: false }) _wfRecorder.Kill(entireProcessTree: true);
        }
        catch { }
        try { _readerThread?.Join(500); } catch { }
        try { _wfRecorder?.Dispose(); } catch { }
        _wfRecorder = null;
    }

    // -------- helpers --------

    /// <summary>
    /// Quick check whether a binary is in $PATH by spawning it with harmless
    /// probe arguments (<paramref name="args"/>, `--version` unless the caller
    /// passes others, e.g. `pactl info`, which also needs a reachable server)
    /// and checking exit code. Not using `which` to avoid shell spawn.
    /// </summary>
    internal static bool ProbeBinary(string name, string args = "--version")
    {
        try
        {
            // Only a zero exit code from the probe arguments counts, so a tool that rejects them is
            // treated as missing.
            var psi = new ProcessStartInfo(name, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // A probe that hangs is killed and treated as unavailable.
            if (!p.WaitForExit(2000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            // Only a zero exit code on the probe arguments counts as available.
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the current mode from wlr-randr. Returns null if wlr-randr is
    /// not installed or no current mode is found.
    /// </summary>
    private static (int width, int height)? ResolveScreenDimensions(int monitorIndex)
    {
        try
        {
            var psi = new ProcessStartInfo("wlr-randr")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            var output = p.StandardOutput.ReadToEnd();
            // Stdout is read fully before waiting, to avoid a pipe deadlock.
            p.WaitForExit(2000);

            var lines = output.Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // The first current mode wins, marked "(current)" or "(preferred, current)". With
                // several outputs that is the first listed, and monitorIndex does not affect the choice.
                if (!line.Contains("current)")) continue;
                // The first token of the current mode line is <width>x<height>.
                var tok = line.Split(' ', 2);
                if (tok.Length < 1) continue;
                var res = tok[0].Split('x', 2);
                if (res.Length == 2 && int.TryParse(res[0], out var width)
                    && int.TryParse(res[1], out var height))
                {
                    return (width, height);
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}

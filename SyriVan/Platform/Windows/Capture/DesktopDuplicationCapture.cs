/*
 * Captures one display output through DXGI Desktop Duplication and turns each frame into changed
 * BGRA tiles keyed by tile column and row. CaptureFrameWithDirtyRects acquires a frame and gathers
 * its move and dirty rectangles. It then hands the texture to the GPU pipeline, or, when that is
 * absent or has failed, copies dirty regions through a staging texture into a cached BGRA bitmap,
 * compares candidate tiles against a Gray8 reference and cuts out the changed ones. Initialize
 * must run first and runs again after access loss, repeated errors, a monitor switch or an
 * input-desktop change. Capture, retransmit, reset, switch and dispose work under one recursive
 * lock over the shared device, duplication, bitmaps and flags. Full frames without a new DXGI
 * image come from the GPU pipeline's tiles, the cached bitmap or a GDI BitBlt snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using SkiaSharp;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Logging;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Utilities;

using Logger = SyriVan.Shared.Logging.Logger;
using DXDevice = SharpDX.Direct3D11.Device;
using DXTexture2D = SharpDX.Direct3D11.Texture2D;
using DXRectangle = SharpDX.Mathematics.Interop.RawRectangle;
using DXDriverType = SharpDX.Direct3D.DriverType;
using DXResult = SharpDX.Result;

namespace SyriVan.Platform.Windows.Capture
{
    /// <summary>
    /// High-Resolution Desktop Duplication Capture with Grayscale Edge Detection
    /// - Uses DXGI 1.2 Desktop Duplication API
    /// - Generates 16MB grayscale images for robust edge detection
    /// - Processes dirty rectangles (only changed areas)
    /// - Extracts tiles from 66MB BGRA8888 full-resolution frames
    /// </summary>
    public class DesktopDuplicationCapture : IDisposable, ITileFrameSource
    {
        private readonly Logger _logger = LoggerFactory.Create("DesktopDuplicationCapture");

        // Throttled capture error logging: emits the latest failure reason at most once every ~2s.
        private DateTime _captureErrorNextLogTime = DateTime.MinValue;
        
        // Direct3D 11 Core
        private DXDevice? _device;
        /// <summary>
        /// Recreated by Initialize; the capture path disposes it and sets it to null on access loss
        /// or repeated failures before calling Initialize again.
        /// </summary>
        private SharpDX.DXGI.OutputDuplication? _outputDuplication;
        /// <summary>
        /// CPU-readable staging copy of the desktop, the same size and BGRA format as the output.
        /// The CPU path copies only dirty regions into it, so pixels outside those regions keep
        /// earlier frames' values; _reusableFrame mirrors it and the two must stay in step.
        /// </summary>
        private DXTexture2D? _screenTexture;
        /// <summary>
        /// Derived from the output's desktop bounds, e.g. Left -1920 and Right 0 give 1920; the
        /// pair sizes the staging texture, both bitmaps and the tile grid.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;
        // The captured output's top-left corner on the virtual desktop.
        private int _screenLeft;
        private int _screenTop;
        /// <summary>
        /// Set only after the duplication and staging texture exist; while it is false a capture
        /// returns empty, except for the GDI secure-desktop keyframe, which needs only the screen
        /// size.
        /// </summary>
        private bool _isInitialized;

        // GPU Compute Pipeline
        // Wenn aktiviert: GPU macht Grayscale + Delta-Detection + Tile-Extraction
        // CPU muss nur noch Tile-Bytes aus GPU holen und senden
        private GpuComputeManager? _gpuComputeManager;
        /// <summary>
        /// Built in Initialize on the same device; its own sizing with screen and tile dimensions
        /// happens lazily on the first acquired frame.
        /// </summary>
        private GpuCapturePipeline? _gpuPipeline;
        /// <summary>
        /// Once a GPU processing error clears it, the CPU path is used for every later frame until
        /// Initialize sets it again.
        /// </summary>
        private bool _useGpuPipeline; // true wenn GPU-Pipeline aktiv

        /// <summary>
        /// Zugriff auf das D3D11-Device.
        /// </summary>
        public DXDevice? GpuDevice => _device;

        /// <summary>
        /// Zugriff auf die Bildschirmbreite (für Tile-Berechnungen beim Host).
        /// </summary>
        public int ScreenWidth => _screenWidth;

        /// <summary>
        /// Zugriff auf die Bildschirmhöhe (für Tile-Berechnungen beim Host).
        /// </summary>
        public int ScreenHeight => _screenHeight;

        /// <summary>
        /// Öffentlicher Zugriff auf GPU-Resources (für advanced Szenarios).
        /// </summary>
        public GpuComputeManager? GpuComputeManager => _gpuComputeManager;

        /// <summary>
        /// Status and error lines for the host; raised both inside and outside the capture lock.
        /// </summary>
        public event Action<string>? OnLog;

        /// <summary>
        /// When true, the capture thread follows the current input desktop (lock screen, UAC, screensaver).
        /// </summary>
        public bool FollowInputDesktop { get; set; }

        /// <summary>
        /// Tiles the GPU pipeline must resend with the next processed frame; consumed once.
        /// </summary>
        public IReadOnlyList<(int x, int y)>? NextFrameHealTiles { get; set; }
        
        // High-Resolution Grayscale Edge Detection
        private SyriVan.Shared.Utilities.LockFreeTileHashStorage? _tileHashes; // Lock-free tile hashes for parallel validation
        /// <summary>
        /// Holds, per tile, the gray image of what was last sent: only tiles judged changed are
        /// written back, so a tile drifting in small steps is measured against its last sent
        /// content until the total change crosses the threshold.
        /// </summary>
        private SKBitmap? _referenceGrayFrame; // Gray8 reference frame for edge detection (16MB)
        /// <summary>
        /// Cached BGRA copy of the whole screen as last captured; tiles for sends, retransmits and
        /// self-healing keyframes are cut from it. Setting it to null makes the next CPU capture
        /// copy and send everything.
        /// </summary>
        private SKBitmap? _reusableFrame; // BGRA8888 frame (66MB)
        /// <summary>
        /// A pixel counts as changed only when its gray value differs by more than 3: 120 against
        /// 124 counts, 120 against 123 does not. The same value is passed to the GPU pipeline.
        /// </summary>
        private const int GRAY_CHANGE_THRESHOLD = 3; // Tighter threshold for text/edge detection
        /// <summary>
        /// Tile comparisons stop and report a change at the 24th changed pixel; fewer changed
        /// pixels leave the tile out, however large each difference is.
        /// </summary>
        private const int MIN_CHANGED_PIXELS_PER_TILE = 24; // Needs at least 24 changed pixels to transmit a tile
        /// <summary>
        /// Bounds the queue below: once a third list is added, ProcessDirtyRectanglesWithTracking
        /// drops the oldest.
        /// </summary>
        private const int RECT_HISTORY_SIZE = 2; // Track last 2 frames' rects to detect movement
        /// <summary>
        /// Each entry is one frame's raw, unexpanded dirty rectangles, oldest first.
        /// </summary>
        private readonly Queue<List<Rectangle>> _dirtyRectHistory = new Queue<List<Rectangle>>();

        // DIRTY RECT EXPANSION: Capture pixels BEFORE movement too (format bar, etc.)
        private const int DIRTY_RECT_EXPANSION_MARGIN = 64; // Expand dirty rects by 64px in all directions
        /// <summary>
        /// Zero tolerance still treats rectangles whose edges just touch as overlapping, because
        /// RectsOverlap compares with &gt;= and &lt;=.
        /// </summary>
        private const int OVERLAP_TOLERANCE = 0;

        // SMALL RECT SAFETY: Keep small movements visible longer
        private const int SMALL_RECT_THRESHOLD = 100; // Rects smaller than 100x100 are considered "small"
        /// <summary>
        /// Added when either the width or the height is below SMALL_RECT_THRESHOLD, not only when
        /// both are.
        /// </summary>
        private const int SMALL_RECT_EXTRA_MARGIN = 96; // Extra 96px expansion for small rects (total = 64 + 96 = 160px)

        // DEBUG: Frame tracking for startup debugging
        private int _frameCounter = 0;
        private const int STARTUP_FRAME_COUNT = 5; // First 5 frames are tagged as startup frames in tracking logs

        private int _consecutiveCaptureErrors = 0; // reset to 0 on every successful capture
        /// <summary>
        /// With 3, the third failure in a row tears down the duplication and calls Initialize
        /// again; the first two only log.
        /// </summary>
        private const int REINIT_AFTER_CONSECUTIVE_ERRORS = 3; // Re-duplicate output after N failures in a row
        /// <summary>
        /// The monitor index last passed to Initialize, reused by every re-initialization, by
        /// SwitchMonitor's no-change check and by the fallback monitor entry.
        /// </summary>
        private int _monitorIndexForReinit;

        // Name of the input desktop this capture thread was last bound to.
        [ThreadStatic] private static string? _lastCaptureDesktopName;

        // Neighbor-expansion: after computing the dirty-rect tile set, expand it by a fixed
        // 1-tile Moore neighbor radius (3x3); the delta test then decides which tiles are sent.
        private const int NEIGHBOR_TILE_RADIUS = 1; // 3x3 Moore neighborhood

        // Per-thread binding of the capture loop to the input desktop.
        [ThreadStatic] private static bool _loopThreadBound;
        /// <summary>
        /// These thread-static fields belong to the calling thread, not to this instance: every
        /// capture object used on one thread shares them, and another thread starts unbound and
        /// re-initializes on its first follow-mode capture.
        /// </summary>
        [ThreadStatic] private static int _loopThreadEpoch;
        /// <summary>
        /// Tick of this thread's last desktop-name poll; with the 100 ms throttle, a poll at tick
        /// 5000 suppresses further polls until tick 5100.
        /// </summary>
        [ThreadStatic] private static long _lastDesktopPollTick;
        private const int DesktopPollThrottleMs = 100;
        /// <summary>
        /// Set to 1 when the capture is re-bound to a desktop and swapped back to 0 by the next
        /// capture, which then forces a full frame; Interlocked makes each set and consume a single
        /// step.
        /// </summary>
        private int _forceFullFrameAfterFollow;

        /// <summary>
        /// Raster operation passed to BitBlt for a plain source copy.
        /// </summary>
        private const int SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Called with a null window handle for the whole-screen DC; each DC obtained this way is
        /// returned with ReleaseDC in TryGdiFullFrameIntoReusable.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern nint GetDC(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(nint hWnd, nint hDC);

        /// <summary>
        /// The memory DC, compatible bitmap and DIB read give a screen snapshot without Desktop
        /// Duplication; each handle is freed in the finally block of TryGdiFullFrameIntoReusable.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern nint CreateCompatibleDC(nint hdc);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        private static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern nint SelectObject(nint hdc, nint h);

        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        private static extern bool BitBlt(nint hdc, int x, int y, int w, int h, nint hdcSrc, int xs, int ys, int rop);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(nint h);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(nint hdc);

        /// <summary>
        /// Copies the bitmap's rows into caller memory in the format the header describes and
        /// returns the number of lines copied, which the caller compares with the screen height.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
        private static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines, nint bits, ref BITMAPINFOHEADER bmi, uint usage);

        /// <summary>
        /// Does no work; Initialize must be called before any capture.
        /// </summary>
        public DesktopDuplicationCapture()
        {
        }

        /// <summary>
        /// Initializes Direct3D 11, duplicates the given output and prepares the GPU pipeline
        /// (CPU fallback if the GPU pipeline is not available).
        /// </summary>
        public bool Initialize(int monitorIndex = 0)
        {
            // Same recursive lock as the capture path, so no capture uses resources while they are
            // rebuilt; re-entry from a capture on the same thread is allowed.
            lock (_captureLock)
            {
                try
                {
                    // Stored first, so later re-initializations and SwitchMonitor use this index
                    // even when this attempt fails.
                    _monitorIndexForReinit = monitorIndex;
                    _consecutiveCaptureErrors = 0;
                    // Old pipeline, duplication, staging texture and bitmaps go before the device
                    // they were created on; a new device is then made on whichever adapter owns
                    // the requested output.
                    DisposeCaptureResourcesLocked();
                    _device?.Dispose();
                    _device = null;

                    if (FollowInputDesktop)
                    {
                        // The thread running Initialize is attached before the duplication is
                        // created, so the duplication belongs to that thread's desktop binding.
                        InputDesktop.AttachCurrentThread(m => OnLog?.Invoke("[input-desktop] " + m));
                        OnLog?.Invoke("[input-desktop] capture init on desktop='" + (InputDesktop.CurrentInputDesktopName() ?? "?") + "'");
                    }

                    // The index runs across all adapters, as EnumerateMonitors numbers them; the
                    // device is made on the adapter that holds the output.
                    using var factory = new Factory1();
                    // Walks adapters in order, subtracting each adapter's output count until the
                    // index falls inside one. Example: adapters with 2 and 1 outputs and index 2:
                    // the first leaves 0 and is disposed, the second holds output 0. The chosen
                    // adapter is disposed by the using below.
                    Adapter1? adapter = null;
                    int outputIndex = monitorIndex;
                    for (int a = 0; a < factory.GetAdapterCount1() && adapter == null; a++)
                    {
                        var candidate = factory.GetAdapter1(a);
                        int outputCount = candidate.GetOutputCount();
                        if (outputIndex < outputCount) adapter = candidate;
                        else { outputIndex -= outputCount; candidate.Dispose(); }
                    }
                    // An index beyond the total output count leaves no adapter, and the method
                    // fails before creating any device.
                    if (adapter == null)
                    {
                        _logger.Error($"Monitor index {monitorIndex} not found");
                        OnLog?.Invoke($"❌ Monitor index {monitorIndex} not found");
                        return false;
                    }

                    using var adapterOfOutput = adapter;
                    // The device is created on the output's own adapter because DuplicateOutput
                    // below is given this device.
                    _device = new DXDevice(adapter);
                    using var output = adapter.GetOutput(outputIndex);
                    using var output1 = output.QueryInterface<Output1>();

                    var outputDesc = output.Description;
                    // Desktop bounds give both size and virtual-desktop origin; a monitor left of
                    // the primary can have a negative Left, which the GDI path uses as BitBlt's
                    // source offset.
                    _screenWidth = outputDesc.DesktopBounds.Right - outputDesc.DesktopBounds.Left;
                    _screenHeight = outputDesc.DesktopBounds.Bottom - outputDesc.DesktopBounds.Top;
                    int left = _screenLeft = outputDesc.DesktopBounds.Left;
                    int top = _screenTop = outputDesc.DesktopBounds.Top;

                    _logger.Info($"Desktop Duplication initialized: {_screenWidth}x{_screenHeight} at ({left},{top})");
                    OnLog?.Invoke($"🚀 Desktop Duplication initialized: {_screenWidth}x{_screenHeight}");

                    try
                    {
                        _outputDuplication = output1.DuplicateOutput(_device);
                    }
                    catch (SharpDX.SharpDXException ex)
                    {
                        // Shares the two-second throttle with the capture error log, so repeated
                        // failures print at most one line per interval; the exception is rethrown
                        // to the outer catch, which disposes everything and returns false.
                        var now = DateTime.UtcNow;
                        if (now >= _captureErrorNextLogTime)
                        {
                            _captureErrorNextLogTime = now.AddSeconds(2);
                            OnLog?.Invoke($"❌ DuplicateOutput failed (HRESULT 0x{ex.HResult:X8}) on desktop='{(FollowInputDesktop ? InputDesktop.CurrentInputDesktopName() ?? "?" : "n/a")}' — {ex.Message}");
                        }
                        throw;
                    }

                    // Staging usage with CPU read access is what lets MapSubresource read the
                    // pixels; staging textures take no bind flags, and the format matches the
                    // duplicated BGRA surface.
                    var textureDesc = new Texture2DDescription
                    {
                        CpuAccessFlags = CpuAccessFlags.Read,
                        BindFlags = BindFlags.None,
                        Format = Format.B8G8R8A8_UNorm,
                        Width = _screenWidth,
                        Height = _screenHeight,
                        OptionFlags = ResourceOptionFlags.None,
                        MipLevels = 1,
                        ArraySize = 1,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging
                    };
                    // Created once per Initialize and reused by every CPU-path frame.
                    _screenTexture = new DXTexture2D(_device, textureDesc);

                    // Set before the GPU pipeline is tried, so a GPU failure still leaves a
                    // working capture on the CPU path.
                    _isInitialized = true;
                    _logger.Info("Desktop Duplication ready!");
                    OnLog?.Invoke("✅ Desktop Duplication ready!");

                    try
                    {
                        // The pipeline is not sized yet; _gpuFirstFrame makes its first processed
                        // frame a full one.
                        _gpuComputeManager = new GpuComputeManager(_device);
                        _gpuPipeline = new GpuCapturePipeline(_gpuComputeManager, _device);
                        _useGpuPipeline = true;
                        _gpuFirstFrame = true;
                        _logger.Info("GPU Compute Pipeline bereit (Initialisierung bei erstem Frame)");
                        OnLog?.Invoke("🖥\uFE0F GPU Compute Pipeline bereit");
                    }
                    catch (Exception ex)
                    {
                        // Any construction failure leaves _useGpuPipeline false and both objects
                        // null; Initialize still returns true.
                        _logger.Warn("GPU Pipeline nicht verfügbar — CPU-Fallback aktiv: " + ex.Message);
                        OnLog?.Invoke("⚠\uFE0F GPU Pipeline nicht verfügbar — CPU-Fallback");
                        _useGpuPipeline = false;
                        _gpuComputeManager?.Dispose();
                        _gpuComputeManager = null;
                        _gpuPipeline = null;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Dispose takes the same lock again, which the recursive lock permits, and
                    // releases the device and every partly created resource, so a failed
                    // Initialize leaves nothing half built.
                    _logger.Error("Desktop Duplication initialization failed", ex);
                    OnLog?.Invoke("❌ Desktop Duplication initialization failed: " + ex.Message);
                    Dispose();
                    return false;
                }
            }
        }

        /// <summary>
        /// Captures one frame and returns only the changed tiles.
        /// </summary>
        /// <param name="tileSide">Tile width and height in pixels.</param>
        /// <param name="forceFullFrame">Force full frame transmission (keyframe).</param>
        /// <param name="timeoutMs">Capture timeout in milliseconds (0 = immediate).</param>
        /// <returns>Changed tiles dictionary.</returns>
        public Dictionary<(int col, int row), byte[]> CaptureFrame(int tileSide, bool forceFullFrame, int timeoutMs)
        {
            // Uses square tiles and discards positions, dirty rects and moves; note the callee
            // takes the timeout before the force flag.
            var (tiles, _, _, _) = CaptureFrameWithDirtyRects(tileSide, tileSide, timeoutMs, forceFullFrame);
            return tiles;
        }

        /// <summary>
        /// Ensure this capture thread's Desktop Duplication access is bound to the CURRENT
        /// input desktop. On a desktop change (or first use) the capture is re-initialized
        /// on this thread and a full keyframe is forced. Cheap no-op while already bound.
        /// </summary>
        private void EnsureCaptureThreadOnInputDesktop()
        {
            // Returns early only when this thread has bound before, the stored epoch equals
            // InputDesktop.Epoch and the throttled name poll reports no change; if any of the
            // three fails, the capture is re-initialized.
            int epoch = InputDesktop.Epoch;
            if (_loopThreadBound && _loopThreadEpoch == epoch && !InputDesktopChangedByActivePoll())
            {
                return;
            }

            // The keyframe request is raised before re-initializing, so it is honoured whether or
            // not Initialize succeeds.
            Interlocked.Exchange(ref _forceFullFrameAfterFollow, 1);

            bool reinitialized = false;
            try
            {
                // Runs on the capture thread itself, so follow-mode attachment inside Initialize
                // applies to the thread that acquires frames.
                reinitialized = Initialize(_monitorIndexForReinit);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("[input-desktop] capture-loop reinit failed: " + ex.Message);
            }

            // On failure the thread stays unbound and the next capture tries again.
            if (reinitialized)
            {
                _loopThreadBound = true;
                _loopThreadEpoch = InputDesktop.Epoch;
                try
                {
                    // The desktop name is remembered per thread and logged only when it differs,
                    // ignoring case; errors here are swallowed because re-initialization already
                    // succeeded.
                    string current = InputDesktop.CurrentInputDesktopName() ?? "?";
                    string? previous = _lastCaptureDesktopName;
                    if (!string.Equals(current, previous, StringComparison.OrdinalIgnoreCase))
                    {
                        _lastCaptureDesktopName = current;
                        string message = $"[capture-desktop] input desktop changed -> '{current}' (was '{previous ?? "none"}')";
                        Console.WriteLine(message);
                        OnLog?.Invoke(message);
                    }
                }
                catch
                {
                }
            }
        }

        // Throttled poll of the input desktop name (at most every DesktopPollThrottleMs).
        private bool InputDesktopChangedByActivePoll()
        {
            // Between polls the method reports no change, so a desktop switch found by polling is
            // seen at most about 100 ms late.
            long now = Environment.TickCount64;
            if (now - _lastDesktopPollTick < DesktopPollThrottleMs)
            {
                return false;
            }
            _lastDesktopPollTick = now;

            string? name = InputDesktop.CurrentInputDesktopName();
            // An unreadable name counts as no change rather than forcing a re-initialization.
            if (name == null)
            {
                return false;
            }
            // Compared with the name stored after the last successful binding, ignoring case;
            // before any binding the stored name is null, so any readable name reports a change.
            return !string.Equals(name, _lastCaptureDesktopName, StringComparison.OrdinalIgnoreCase);
        }

        // Serialise capture entry: Initialize/disposal resets _referenceGrayFrame, _reusableFrame and recreates
        // _outputDuplication, so concurrent callers must not see those mid-change. Recursive lock; the other
        // entry (TryExtractTilesForRetransmit) takes the same lock, so _reusableFrame stays stable
        // while its pixels are read.
        private readonly object _captureLock = new();

        // Set for the GPU pipeline's first frame (always processed as full frame).
        private bool _gpuFirstFrame = true;

        // First-frame flag, cleared once a full frame has been produced.
        private bool _isFirstFrame = true;

        /// <summary>
        /// CaptureFrame with dirty rectangles and move instructions.
        /// </summary>
        /// <param name="tileWidth">Tile width in pixels.</param>
        /// <param name="tileHeight">Tile height in pixels.</param>
        /// <param name="timeoutMs">DuplicateOutput acquire timeout.</param>
        /// <param name="forceFullFrame">Transmit all tiles.</param>
        /// <returns>(changed tiles, changed positions, dirty rects, move instructions).</returns>
        public unsafe (Dictionary<(int x, int y), byte[]> changedTiles, List<(int x, int y)> changedTilePositions, Rectangle[] dirtyRects, List<MoveInstruction> moveInstructions) CaptureFrameWithDirtyRects(int tileWidth, int tileHeight, int timeoutMs = 0, bool forceFullFrame = false)
        {
            // Follow-mode work runs before the initialization check, since re-binding may be what
            // makes capture usable again.
            if (FollowInputDesktop)
            {
                EnsureCaptureThreadOnInputDesktop();
                // Consumes the flag raised by a desktop change; swapping it to 0 forces one frame
                // per change.
                if (Interlocked.Exchange(ref _forceFullFrameAfterFollow, 0) == 1)
                {
                    forceFullFrame = true;
                }

                // Secure desktop (UAC, lock screen): keyframe via plain GDI BitBlt.
                if (forceFullFrame && IsOnSecureDesktop() && _screenWidth > 0 && _screenHeight > 0)
                {
                    // Screen size must be known from an earlier Initialize; this runs even while
                    // DXGI is not initialized, filling _reusableFrame from GDI and sending every
                    // tile.
                    lock (_captureLock)
                    {
                        if (TryGdiFullFrameIntoReusable())
                        {
                            Console.WriteLine("[capture] secure-desktop keyframe via GDI BitBlt");
                            OnLog?.Invoke("[capture] secure-desktop keyframe via GDI BitBlt");
                            return ExtractAllTilesFromCachedFrame(tileWidth, tileHeight);
                        }
                        Console.WriteLine("[capture] secure-desktop GDI keyframe failed -> falling through");
                    }
                }
            }

            // Returns four empty collections, the same shape as a frame with no changes.
            if (!_isInitialized || _outputDuplication == null || _screenTexture == null || _device == null)
            {
                return (new(), new(), Array.Empty<Rectangle>(), new());
            }

            lock (_captureLock)
            {
                // A second GDI attempt inside the main lock; if it fails too, the DXGI acquire
                // below still runs.
                if (forceFullFrame && FollowInputDesktop && IsOnSecureDesktop())
                {
                    if (TryGdiFullFrameIntoReusable())
                    {
                        Console.WriteLine("[capture] secure-desktop keyframe via GDI BitBlt");
                        OnLog?.Invoke("[capture] secure-desktop keyframe via GDI BitBlt");
                        return ExtractAllTilesFromCachedFrame(tileWidth, tileHeight);
                    }
                    Console.WriteLine("[capture] secure-desktop GDI keyframe failed -> falling back to DXGI");
                }

                // Both are released in the finally block on every exit, including the early
                // returns.
                SharpDX.DXGI.Resource? desktopResource = null;
                DXTexture2D? frameTexture = null;
                try
                {
                    try
                    {
                        // Non-throwing acquire: timeouts and access loss arrive as a failed result
                        // rather than an exception.
                        DXResult result = _outputDuplication.TryAcquireNextFrame(timeoutMs, out OutputDuplicateFrameInformation frameInfo, out desktopResource);

                        // First keyframe on a static screen: retry a few times to get an initial frame.
                        if (result.Failure && forceFullFrame && _useGpuPipeline && _gpuPipeline != null && _gpuPipeline.IsInitialized && !_gpuPipeline.HasProcessedFrame)
                        {
                            // Only for the first forced keyframe of an initialized GPU pipeline
                            // that has processed nothing yet: up to 5 more waits of 200 ms, about
                            // one second in all, disposing any returned resource between attempts.
                            for (int retry = 0; retry < 5 && result.Failure; retry++)
                            {
                                try
                                {
                                    desktopResource?.Dispose();
                                }
                                catch
                                {
                                }
                                desktopResource = null;
                                result = _outputDuplication.TryAcquireNextFrame(200, out frameInfo, out desktopResource);
                            }
                            if (result.Success)
                            {
                                _logger.Info("First-keyframe warm-up: acquired initial DXGI frame after retry (no host change needed)");
                            }
                        }

                        if (result.Failure)
                        {
                            // The non-throwing acquire reports a lost duplication as a result;
                            // raised, it reaches the access-lost reinitialization below.
                            if (result.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                            {
                                // CheckError raises access loss as a SharpDXException, which the
                                // access-lost catch below handles by re-initializing.
                                result.CheckError();
                            }
                            // Any other failure, timeout included, yields a self-healed keyframe
                            // when one was forced and an empty result otherwise.
                            if (forceFullFrame)
                            {
                                return ForcedKeyframeSelfHeal(tileWidth, tileHeight);
                            }
                            return (new(), new(), Array.Empty<Rectangle>(), new());
                        }

                        _logger.Debug($"Frame acquired: AccumulatedFrames={frameInfo.AccumulatedFrames}, MetadataSize={frameInfo.TotalMetadataBufferSize}");

                        // Zero accumulated frames means the desktop image was not updated since
                        // the last acquire.
                        if (frameInfo.AccumulatedFrames == 0)
                        {
                            // Skipped when the frame is not forced and a cached frame exists, or
                            // when no resource came back. Forced with a resource proceeds; not
                            // forced with _reusableFrame null proceeds; not forced with a cached
                            // frame releases and returns empty.
                            if (!(forceFullFrame || _reusableFrame == null) || desktopResource == null)
                            {
                                _logger.Debug("No accumulated frames - skipping (delta frame)");
                                // The frame is released before any self-heal work so the
                                // duplication is not held during it.
                                _outputDuplication.ReleaseFrame();
                                if (forceFullFrame)
                                {
                                    return ForcedKeyframeSelfHeal(tileWidth, tileHeight);
                                }
                                return (new(), new(), Array.Empty<Rectangle>(), new());
                            }
                            _logger.Debug("Forced keyframe on static screen: processing live DXGI resource (AccumulatedFrames=0)");
                        }

                        Rectangle[] dirtyRects = Array.Empty<Rectangle>();
                        var allRects = new List<Rectangle>();
                        var moveInstructions = new List<MoveInstruction>();

                        // Moves are read before dirty rectangles, both calls given the total
                        // metadata size as buffer length; arrays are sized from it as an upper
                        // bound, and the returned byte counts give the real counts.
                        if (frameInfo.TotalMetadataBufferSize > 0)
                        {
                            int moveRectSize = Marshal.SizeOf<OutputDuplicateMoveRectangle>();
                            int moveCount = 0;
                            var moveRects = Array.Empty<OutputDuplicateMoveRectangle>();
                            if (frameInfo.TotalMetadataBufferSize >= moveRectSize)
                            {
                                // Example: if a move record took 24 bytes, 480 metadata bytes
                                // would allocate 20 slots, and 48 returned bytes would mean 2
                                // moves.
                                moveRects = new OutputDuplicateMoveRectangle[frameInfo.TotalMetadataBufferSize / moveRectSize];
                                _outputDuplication.GetFrameMoveRects(frameInfo.TotalMetadataBufferSize, moveRects, out int moveBytes);
                                moveCount = moveBytes / moveRectSize;
                            }

                            if (moveCount > 0)
                            {
                                _logger.Debug($"MOVE-RECTS: Found {moveCount} move rectangles (window movement detected!)");
                                for (int i = 0; i < moveCount; i++)
                                {
                                    var move = moveRects[i];
                                    // Width and height come from the destination and are reused
                                    // for the source, since a move keeps the size.
                                    int moveWidth = move.DestinationRect.Right - move.DestinationRect.Left;
                                    int moveHeight = move.DestinationRect.Bottom - move.DestinationRect.Top;
                                    // The move source and destination areas are added as dirty, so
                                    // the region the content left is rechecked and the one it moved
                                    // to reaches the staging texture and cached frame, while the
                                    // client also receives the move itself.
                                    var sourceRect = new Rectangle(move.SourcePoint.X, move.SourcePoint.Y, moveWidth, moveHeight);
                                    allRects.Add(sourceRect);
                                    allRects.Add(new Rectangle(move.DestinationRect.Left, move.DestinationRect.Top, moveWidth, moveHeight));
                                    moveInstructions.Add(new MoveInstruction
                                    {
                                        SourceX = move.SourcePoint.X,
                                        SourceY = move.SourcePoint.Y,
                                        DestX = move.DestinationRect.Left,
                                        DestY = move.DestinationRect.Top,
                                        Width = moveWidth,
                                        Height = moveHeight
                                    });
                                    _logger.Debug($"MOVE-RECTS:   #{i}: Source=({sourceRect.X},{sourceRect.Y},{moveWidth}x{moveHeight}) → Dest=({move.DestinationRect.Left},{move.DestinationRect.Top}) [MoveInstruction forwarded to Client]");
                                }
                            }

                            // Same sizing rule with 16-byte rectangles: 480 metadata bytes
                            // allocate 30 slots.
                            var rawDirtyRects = new DXRectangle[frameInfo.TotalMetadataBufferSize / Marshal.SizeOf<DXRectangle>()];
                            _outputDuplication.GetFrameDirtyRects(frameInfo.TotalMetadataBufferSize, rawDirtyRects, out int dirtyBytes);
                            int dirtyCount = dirtyBytes / Marshal.SizeOf<DXRectangle>();
                            _logger.Debug($"DXGI Dirty Rects: {dirtyCount} rectangles from {dirtyBytes} bytes (total metadata: {frameInfo.TotalMetadataBufferSize} bytes)");

                            for (int i = 0; i < dirtyCount; i++)
                            {
                                // DXGI rectangles are edge-based, so width is Right minus Left:
                                // Left 100 and Right 300 give width 200.
                                var rect = new Rectangle(rawDirtyRects[i].Left, rawDirtyRects[i].Top, rawDirtyRects[i].Right - rawDirtyRects[i].Left, rawDirtyRects[i].Bottom - rawDirtyRects[i].Top);
                                allRects.Add(rect);
                                int area = rect.Width * rect.Height;
                                _logger.Debug($"DIRTY-RECT-ANALYSIS:   Rect #{i}: X={rect.X}, Y={rect.Y}, W={rect.Width}, H={rect.Height} (Area={area:N0} pixels)");
                            }

                            // Move sources and destinations come first, then dirty rectangles, in
                            // one array returned to the caller.
                            dirtyRects = allRects.ToArray();
                            _logger.Debug($"COMBINED-RECTS: Total {dirtyRects.Length} dirty rectangles (including move rect sources/destinations)");
                        }
                        else
                        {
                            // With no metadata the whole output counts as dirty, so the CPU path
                            // copies and checks every tile.
                            dirtyRects = new[] { new Rectangle(0, 0, _screenWidth, _screenHeight) };
                            _logger.Debug($"First frame or full-screen update - marking entire screen as dirty ({_screenWidth}x{_screenHeight})");
                        }

                        // The acquired resource is viewed as a 2D texture; both references are
                        // disposed in finally.
                        frameTexture = desktopResource!.QueryInterface<DXTexture2D>();

                        // GPU pipeline does grayscale, delta detection and tile extraction.
                        if (_useGpuPipeline && _gpuPipeline != null)
                        {
                            try
                            {
                                // Sized from the first frame's screen and tile sizes; later frames
                                // skip this and keep that sizing.
                                if (!_gpuPipeline.IsInitialized)
                                {
                                    _gpuPipeline.Initialize(_screenWidth, _screenHeight, tileWidth, tileHeight, GRAY_CHANGE_THRESHOLD, MIN_CHANGED_PIXELS_PER_TILE);
                                    _logger.Info($"GPU: Pipeline initialisiert ({_screenWidth}x{_screenHeight}, Tiles={tileWidth}x{tileHeight})");
                                }

                                // The first GPU frame after Initialize or ResetForNewSession is
                                // always full, and it also clears the CPU first-frame flag.
                                bool gpuForceFull = forceFullFrame || _gpuFirstFrame;
                                if (_gpuFirstFrame)
                                {
                                    _gpuFirstFrame = false;
                                    _isFirstFrame = false;
                                }

                                // Taken and cleared before ProcessFrame runs, so each list is
                                // handed over once, even when processing throws.
                                var healTiles = NextFrameHealTiles;
                                NextFrameHealTiles = null;

                                var gpuStopwatch = Stopwatch.StartNew();
                                var (gpuTiles, gpuPositions) = _gpuPipeline.ProcessFrame(frameTexture, gpuForceFull, healTiles);
                                gpuStopwatch.Stop();

                                _logger.Info($"GPU: {gpuPositions.Count} tiles in {gpuStopwatch.Elapsed.TotalMilliseconds:F2}ms (forceFullFrame={gpuForceFull})");
                                // A successful GPU frame resets the error count; none of the CPU
                                // work below runs.
                                _consecutiveCaptureErrors = 0;
                                return (gpuTiles, gpuPositions, dirtyRects, moveInstructions);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("GPU: Fehler in GPU Pipeline — CPU-Fallback aktiviert: " + ex.Message, ex);
                                OnLog?.Invoke("⚠\uFE0F GPU Pipeline Fehler — CPU-Fallback");
                                // The same frame then continues on the CPU path; with no cached
                                // bitmap it counts as a first capture and sends all tiles.
                                _useGpuPipeline = false;
                            }
                        }

                        // CPU fallback path
                        var imageInfo = new SKImageInfo(_screenWidth, _screenHeight, SKColorType.Bgra8888, SKAlphaType.Opaque, null);
                        // True after construction, reset, access loss, repeated errors or a
                        // GPU-to-CPU switch, since each leaves a bitmap null; a GDI keyframe fills
                        // only the BGRA bitmap, so the gray reference is still missing.
                        bool isFirstCapture = _reusableFrame == null || _referenceGrayFrame == null;
                        if (isFirstCapture)
                        {
                            _reusableFrame?.Dispose();
                            // Both are screen-sized and live until reset or disposal; the gray one
                            // starts empty and is filled from the full conversion below.
                            _reusableFrame = new SKBitmap(imageInfo);
                            _referenceGrayFrame?.Dispose();
                            _referenceGrayFrame = new SKBitmap(new SKImageInfo(_screenWidth, _screenHeight, SKColorType.Gray8));
                            _logger.Info("GRAY8-DELTA: FIRST CAPTURE - Creating reusable frames (BGRA8888=66MB + Gray8=16MB)");
                        }
                        else
                        {
                            _logger.Debug($"GRAY8-DELTA: SUBSEQUENT CAPTURE - Dirty Rects={dirtyRects.Length}");
                        }

                        SKBitmap frame = _reusableFrame!;
                        // Raw pointer into the cached bitmap; the held lock keeps other entries
                        // from disposing it during this call.
                        nint framePixels = frame.GetPixels();

                        // Copy only dirty regions from GPU to the staging texture
                        var copyStopwatch = Stopwatch.StartNew();
                        int copiedPixels = 0;
                        // A first or forced capture copies the whole texture; otherwise only dirty
                        // regions are copied, relying on the staging texture still holding the
                        // previous frame everywhere else.
                        if (isFirstCapture || forceFullFrame)
                        {
                            _device.ImmediateContext.CopySubresourceRegion(frameTexture, 0, null, _screenTexture, 0, 0, 0, 0);
                            copiedPixels = _screenWidth * _screenHeight;
                        }
                        else
                        {
                            foreach (var rect in dirtyRects)
                            {
                                // Clamps each region to the output: a rect at X 1900 with width
                                // 100 on a 1920-wide screen copies width 20.
                                int x = Math.Max(0, rect.X);
                                int y = Math.Max(0, rect.Y);
                                int width = Math.Min(rect.Width, _screenWidth - x);
                                int height = Math.Min(rect.Height, _screenHeight - y);
                                if (width > 0 && height > 0)
                                {
                                    var region = new ResourceRegion(x, y, 0, x + width, y + height, 1);
                                    _device.ImmediateContext.CopySubresourceRegion(frameTexture, 0, region, _screenTexture, 0, x, y, 0);
                                    copiedPixels += width * height;
                                }
                            }
                        }
                        copyStopwatch.Stop();

                        _logger.Debug($"GPU-COPY: Copied {(isFirstCapture ? "ENTIRE screen" : $"{dirtyRects.Length} dirty rects")} ({copiedPixels:N0} pixels) from GPU to staging texture in {copyStopwatch.Elapsed.TotalMilliseconds:F1}ms");

                        // Mapping the staging texture waits for the copies above and gives CPU
                        // access; the unmap in finally runs even if copying throws.
                        SharpDX.DataBox dataBox = _device.ImmediateContext.MapSubresource(_screenTexture, 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                        try
                        {
                            var cpuCopyStopwatch = Stopwatch.StartNew();
                            byte* src = (byte*)dataBox.DataPointer;
                            byte* dst = (byte*)framePixels;
                            // The mapped row pitch can exceed width times 4, so source rows are
                            // addressed by pitch, not by packed width.
                            int srcRowPitch = dataBox.RowPitch;
                            int dstRowBytes = frame.RowBytes;

                            if (isFirstCapture || forceFullFrame)
                            {
                                for (int row = 0; row < _screenHeight; row++)
                                {
                                    byte* srcRow = src + row * srcRowPitch;
                                    byte* dstRow = dst + row * dstRowBytes;
                                    // Copies exactly width times 4 bytes per row; the destination
                                    // row size is the capacity limit.
                                    Buffer.MemoryCopy(srcRow, dstRow, dstRowBytes, _screenWidth * 4);
                                }
                            }
                            else
                            {
                                foreach (var rect in dirtyRects)
                                {
                                    // Same clamping as the texture copy, so the bitmap receives
                                    // exactly the regions just refreshed in staging.
                                    CopyDirtyRectOptimized(src, dst, rect, srcRowPitch, dstRowBytes);
                                }
                            }
                            cpuCopyStopwatch.Stop();

                            int totalPixels = _screenWidth * _screenHeight;
                            // Example: 200,000 copied pixels on a 1920x1080 screen (2,073,600) log
                            // as 9.65%.
                            double copiedPercent = (double)copiedPixels / totalPixels * 100.0;
                            _logger.Info($"SMART-COPY: {(isFirstCapture ? "ENTIRE screen" : $"{dirtyRects.Length} dirty rects")} ({copiedPixels:N0}/{totalPixels:N0} pixels = {copiedPercent:F2}%) | GPU→CPU={copyStopwatch.Elapsed.TotalMilliseconds:F1}ms, CPU→SKBitmap={cpuCopyStopwatch.Elapsed.TotalMilliseconds:F1}ms");
                        }
                        finally
                        {
                            _device.ImmediateContext.UnmapSubresource(_screenTexture, 0);
                        }

                        // Grayscale conversion
                        var grayStopwatch = Stopwatch.StartNew();
                        SKBitmap? grayFrame = null;
                        // A full gray image is needed here only for first or forced frames; the
                        // incremental path below converts either the whole frame or single tiles.
                        if (isFirstCapture || forceFullFrame)
                        {
                            grayFrame = new SKBitmap(new SKImageInfo(_screenWidth, _screenHeight, SKColorType.Gray8));
                            ConvertToGrayscale(frame, grayFrame);
                            grayStopwatch.Stop();
                            _logger.Debug($"GRAY8-DELTA: Grayscale conversion ({(isFirstCapture ? "FIRST" : "FULL-FRAME")}) took {grayStopwatch.Elapsed.TotalMilliseconds:F2}ms");
                        }
                        else
                        {
                            grayStopwatch.Stop();
                        }

                        // Delta detection
                        var deltaStopwatch = Stopwatch.StartNew();
                        List<(int x, int y)> changedTiles;
                        if (isFirstCapture || forceFullFrame)
                        {
                            // Ceiling division keeps partial edge tiles: 1080 rows with 64-pixel
                            // tiles give 17 tile rows.
                            int tilesX = (int)Math.Ceiling((double)_screenWidth / tileWidth);
                            int tilesY = (int)Math.Ceiling((double)_screenHeight / tileHeight);
                            changedTiles = new List<(int x, int y)>(tilesX * tilesY);
                            for (int ty = 0; ty < tilesY; ty++)
                            {
                                for (int tx = 0; tx < tilesX; tx++)
                                {
                                    changedTiles.Add((tx, ty));
                                }
                            }
                            _logger.Info($"GRAY8-DELTA: {(isFirstCapture ? "FIRST FRAME" : "FORCE FULL FRAME")} - Sending ALL {changedTiles.Count} tiles!");

                            // The whole reference is replaced by the new gray frame, so later
                            // deltas are measured against what this keyframe sent.
                            using (var canvas = new SKCanvas(_referenceGrayFrame))
                            {
                                canvas.DrawBitmap(grayFrame!, 0f, 0f);
                                _isFirstFrame = false;
                            }
                        }
                        else
                        {
                            // Candidates are tiles under dirty and move rectangles, widened by one
                            // tile in every direction and clipped to the grid; tile (5,5) brings
                            // in all tiles from (4,4) to (6,6).
                            var candidateTiles = ConvertDirtyRectsToTiles(dirtyRects, tileWidth, tileHeight);
                            var neighborTiles = ExpandTilesWithNeighbors(candidateTiles, tileWidth, tileHeight, NEIGHBOR_TILE_RADIUS);
                            // Union of raw candidates and their neighbours without duplicates.
                            var candidateSet = new HashSet<(int x, int y)>(candidateTiles);
                            foreach (var tile in neighborTiles)
                            {
                                candidateSet.Add(tile);
                            }
                            candidateTiles = candidateSet.ToList();
                            _logger.Debug($"GRAY8-DELTA: SUBSEQUENT FRAME - Dirty Rects={dirtyRects.Length}, Candidate Tiles={candidateTiles.Count}");

                            int tilesX = (int)Math.Ceiling((double)_screenWidth / tileWidth);
                            int tilesY = (int)Math.Ceiling((double)_screenHeight / tileHeight);
                            // Converts the whole frame once when candidates reach a quarter of the
                            // grid, capped at 1024. Example: 3840x2160 with 64-pixel tiles gives
                            // 60x34 = 2040 tiles and a threshold of 510; 7680x4320 gives 8160
                            // tiles, so the cap of 1024 applies.
                            int fullGrayThreshold = Math.Min(tilesX * tilesY / 4, 1024);

                            if (candidateTiles.Count >= fullGrayThreshold)
                            {
                                // Many candidates: convert the whole frame to gray once.
                                grayStopwatch.Restart();
                                grayFrame = new SKBitmap(new SKImageInfo(_screenWidth, _screenHeight, SKColorType.Gray8));
                                ConvertToGrayscale(frame, grayFrame);
                                grayStopwatch.Stop();

                                changedTiles = new List<(int x, int y)>(candidateTiles.Count);
                                foreach (var (tx, ty) in candidateTiles)
                                {
                                    // Gray-to-gray comparison; only tiles found changed are copied
                                    // into the reference afterwards.
                                    if (HasTileChangedGrayscale(grayFrame, _referenceGrayFrame!, tx, ty, tileWidth, tileHeight))
                                    {
                                        changedTiles.Add((tx, ty));
                                    }
                                }
                                _logger.Debug($"GRAY8-DELTA: FULL-GRAY PATH (threshold={fullGrayThreshold}) candidates={candidateTiles.Count} -> changed={changedTiles.Count}");

                                foreach (var (tx, ty) in changedTiles)
                                {
                                    UpdateReferenceGrayTile(grayFrame, _referenceGrayFrame!, tx, ty, tileWidth, tileHeight);
                                }
                            }
                            else
                            {
                                // Few candidates: compare BGRA tiles directly against the gray reference.
                                changedTiles = new List<(int x, int y)>(candidateTiles.Count);
                                foreach (var (tx, ty) in candidateTiles)
                                {
                                    // Converts each candidate's BGRA pixels to gray on the fly,
                                    // avoiding a screen-sized conversion for a handful of tiles.
                                    if (HasTileChangedFromBgra(frame, _referenceGrayFrame!, tx, ty, tileWidth, tileHeight))
                                    {
                                        changedTiles.Add((tx, ty));
                                    }
                                }
                                _logger.Debug($"GRAY8-DELTA: TILE-BGRA PATH candidates={candidateTiles.Count} -> changed={changedTiles.Count} (filtered {candidateTiles.Count - changedTiles.Count})");

                                foreach (var (tx, ty) in changedTiles)
                                {
                                    // Writes the same rounded gray values the comparison computed,
                                    // so the reference matches what was sent.
                                    UpdateReferenceGrayTileFromBgra(frame, _referenceGrayFrame!, tx, ty, tileWidth, tileHeight);
                                }
                            }
                        }
                        deltaStopwatch.Stop();
                        // The screen-sized gray frame is made anew for each frame that needs one.
                        grayFrame?.Dispose();
                        _logger.Debug($"GRAY8-DELTA: Delta detection took {deltaStopwatch.Elapsed.TotalMilliseconds:F2}ms");

                        // Tile extraction
                        var extractStopwatch = Stopwatch.StartNew();
                        // Keys are tile column and row, matching the returned position list one to
                        // one.
                        var tiles = new Dictionary<(int x, int y), byte[]>(changedTiles.Count);
                        foreach (var (tx, ty) in changedTiles)
                        {
                            // Cut from the full BGRA bitmap, not from gray data, so clients
                            // receive full-colour pixels.
                            tiles[(tx, ty)] = ExtractFullResTile(frame, tx, ty, tileWidth, tileHeight);
                        }
                        extractStopwatch.Stop();
                        _logger.Debug($"GRAY8-DELTA: Extracted {changedTiles.Count} tiles in {extractStopwatch.Elapsed.TotalMilliseconds:F2}ms");

                        for (int i = 0; i < Math.Min(5, changedTiles.Count); i++)
                        {
                            _logger.Debug($"Tile {i}: X={changedTiles[i].x}, Y={changedTiles[i].y}");
                        }

                        double totalMs = grayStopwatch.Elapsed.TotalMilliseconds + deltaStopwatch.Elapsed.TotalMilliseconds + extractStopwatch.Elapsed.TotalMilliseconds;
                        _logger.Info($"GRAY8-DELTA TOTAL: {totalMs:F2}ms (Gray={grayStopwatch.Elapsed.TotalMilliseconds:F2}ms, Delta={deltaStopwatch.Elapsed.TotalMilliseconds:F2}ms, Extract={extractStopwatch.Elapsed.TotalMilliseconds:F2}ms) → {changedTiles.Count} tiles");

                        _consecutiveCaptureErrors = 0;
                        return (tiles, changedTiles, dirtyRects, moveInstructions);
                    }
                    catch (SharpDX.SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                    {
                        // A timeout raised as an exception means no new frame; it is not an error
                        // and does not count toward re-initialization.
                        return (new(), new(), Array.Empty<Rectangle>(), new());
                    }
                    catch (SharpDX.SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                    {
                        // Drops the duplication and cached frame and re-runs Initialize on the
                        // stored monitor; this frame returns empty and the next capture starts
                        // again as a first capture.
                        _logger.Warn("Desktop Duplication access lost - reinitializing...");
                        OnLog?.Invoke("⚠\uFE0F Desktop Duplication access lost - reinitializing...");
                        _outputDuplication?.Dispose();
                        _outputDuplication = null;
                        _reusableFrame?.Dispose();
                        _reusableFrame = null;
                        Initialize(_monitorIndexForReinit);
                        return (new(), new(), Array.Empty<Rectangle>(), new());
                    }
                    catch (Exception ex)
                    {
                        // The count is reset only by a successful frame or by Initialize and
                        // ResetForNewSession.
                        _consecutiveCaptureErrors++;
                        _logger.Error($"Capture error (consecutive={_consecutiveCaptureErrors})", ex);
                        try
                        {
                            // One host message per two seconds at most; if building or raising the
                            // detailed message throws, a shorter one is raised instead.
                            var now = DateTime.UtcNow;
                            if (now >= _captureErrorNextLogTime)
                            {
                                _captureErrorNextLogTime = now.AddSeconds(2);
                                OnLog?.Invoke($"[capture] error (consecutive={_consecutiveCaptureErrors}) desktop='{_lastCaptureDesktopName ?? "?"}': {ex.Message}");
                            }
                        }
                        catch
                        {
                            OnLog?.Invoke("❌ Capture error: " + ex.Message);
                        }

                        // At the third consecutive failure the duplication and cached frame are
                        // dropped and Initialize re-runs, which also resets the counter; the two
                        // earlier failures only log.
                        if (_consecutiveCaptureErrors >= REINIT_AFTER_CONSECUTIVE_ERRORS)
                        {
                            _logger.Warn($"Capture failed {_consecutiveCaptureErrors}x in a row - reinitializing DuplicateOutput");
                            OnLog?.Invoke($"Capture repeatedly failing ({_consecutiveCaptureErrors}x) - reinitializing...");
                            try
                            {
                                _outputDuplication?.Dispose();
                            }
                            catch
                            {
                            }
                            _outputDuplication = null;
                            _isInitialized = false;
                            _reusableFrame?.Dispose();
                            _reusableFrame = null;
                            Initialize(_monitorIndexForReinit);
                        }
                        return (new(), new(), Array.Empty<Rectangle>(), new());
                    }
                }
                finally
                {
                    try
                    {
                        // Runs on every exit, including early returns, the GPU return and failed
                        // acquires; errors from releasing are swallowed so they never replace the
                        // result or the exception.
                        _outputDuplication?.ReleaseFrame();
                    }
                    catch
                    {
                    }
                    frameTexture?.Dispose();
                    desktopResource?.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps pixel rectangles to the tiles they touch, end-exclusive by rounding the right and
        /// bottom edges up. With 64-pixel tiles, X 100 and width 30 give columns 1 and 2; X 64 and
        /// width 64 give column 1 only. Duplicates across rectangles collapse in the set.
        /// </summary>
        private List<(int x, int y)> ConvertDirtyRectsToTiles(Rectangle[] dirtyRects, int tileWidth, int tileHeight)
        {
            var tiles = new HashSet<(int x, int y)>();
            _logger.Debug($"Converting {dirtyRects.Length} dirty rects to tiles (TileSize={tileWidth}x{tileHeight})");

            foreach (var rect in dirtyRects)
            {
                int startX = rect.X / tileWidth;
                int startY = rect.Y / tileHeight;
                int endX = (rect.X + rect.Width + tileWidth - 1) / tileWidth;
                int endY = (rect.Y + rect.Height + tileHeight - 1) / tileHeight;
                _logger.Debug($"Rect({rect.X},{rect.Y},{rect.Width},{rect.Height}) → Tiles({startX},{startY}) to ({endX},{endY})");

                for (int ty = startY; ty < endY; ty++)
                {
                    for (int tx = startX; tx < endX; tx++)
                    {
                        tiles.Add((tx, ty));
                    }
                }
            }

            _logger.Debug($"Converted to {tiles.Count} unique tiles");
            return tiles.ToList();
        }

        /// <summary>
        /// Keeps candidates whose 64-bit content hash differs from the stored one and stores the
        /// new value, so a tile is reported once per content change. The hash grid is created on
        /// first use from the screen size and cleared by reset and disposal.
        /// </summary>
        private List<(int x, int y)> ValidateTilesWithHash(SKBitmap currentFrame, List<(int x, int y)> candidateTiles, int tileWidth, int tileHeight)
        {
            if (currentFrame == null)
            {
                _logger.Error("currentFrame is NULL in ValidateTilesWithHash!");
                return new List<(int x, int y)>();
            }

            int tilesX = (int)Math.Ceiling((double)_screenWidth / tileWidth);
            int tilesY = (int)Math.Ceiling((double)_screenHeight / tileHeight);
            _tileHashes ??= new SyriVan.Shared.Utilities.LockFreeTileHashStorage(tilesX, tilesY);

            var changed = new List<(int x, int y)>(candidateTiles.Count);
            _logger.Debug($"Starting hash validation for {candidateTiles.Count} candidate tiles...");

            int processed = 0;
            foreach (var tile in candidateTiles)
            {
                int hashX = tile.x / tileWidth;
                int hashY = tile.y / tileHeight;
                ulong newHash = CalculateTileHash(currentFrame, tile.x, tile.y, tileWidth, tileHeight);
                ulong oldHash = _tileHashes.GetHash(hashX, hashY);
                if (newHash != oldHash)
                {
                    changed.Add(tile);
                    _tileHashes.SetHash(hashX, hashY, newHash);
                }

                processed++;
                if (processed % 1000 == 0)
                {
                    _logger.Debug($"Processed {processed}/{candidateTiles.Count} tiles...");
                }
            }

            _logger.Debug($"Hash validation complete: {changed.Count}/{candidateTiles.Count} tiles changed");
            return changed;
        }

        /// <summary>
        /// Mixes each whole 8-byte word of the tile's BGRA rows into a running 64-bit value with
        /// multiply and rotate steps, then applies a final shift-and-multiply mix. A null frame or
        /// pointer, a stride outside 1 to 100000, or a tile outside the frame yields 0 instead of
        /// throwing.
        /// </summary>
        private unsafe ulong CalculateTileHash(SKBitmap frame, int x, int y, int width, int height)
        {
            if (frame == null)
            {
                _logger.Error("frame is NULL in CalculateTileHash!");
                return 0;
            }

            byte* pixels = (byte*)frame.GetPixels();
            if (pixels == null)
            {
                _logger.Error("GetPixels() returned NULL pointer!");
                return 0;
            }

            int stride = frame.RowBytes;
            if (stride <= 0 || stride > 100000)
            {
                _logger.Error($"Invalid stride: {stride}");
                return 0;
            }

            int frameWidth = frame.Width;
            int frameHeight = frame.Height;
            int actualWidth = Math.Min(width, frameWidth - x);
            int actualHeight = Math.Min(height, frameHeight - y);

            // The tile origin must lie inside the frame; edge tiles are clipped to the remaining
            // width and height before hashing.
            if (x < 0 || y < 0 || x >= frameWidth || y >= frameHeight || actualWidth <= 0 || actualHeight <= 0)
            {
                _logger.Warn($"Tile ({x},{y}) size ({width}x{height}) is outside frame ({frameWidth}x{frameHeight}) - returning zero hash");
                return 0;
            }

            ulong hash = 2870177450012600261UL;
            try
            {
                for (int row = 0; row < actualHeight; row++)
                {
                    byte* rowPtr = pixels + (y + row) * stride + x * 4;
                    int rowBytes = actualWidth * 4;
                    for (int i = 0; i + 8 <= rowBytes; i += 8)
                    {
                        ulong value = *(ulong*)(rowPtr + i);
                        hash ^= value * 14029467366897019727UL;
                        hash = RotateLeft(hash, 31);
                        hash *= 11400714785074694791UL;
                    }
                }

                hash ^= hash >> 33;
                hash *= 14029467366897019727UL;
                hash ^= hash >> 29;
            }
            catch (Exception ex)
            {
                _logger.Error($"EXCEPTION in CalculateTileHash at ({x},{y}) size ({width}x{height})", ex);
                return 0;
            }

            return hash;
        }

        /// <summary>
        /// Circular left shift: bits leaving the top re-enter at the bottom; the hash calls it with
        /// 31.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong RotateLeft(ulong value, int count)
        {
            return (value << count) | (value >> (64 - count));
        }

        /// <summary>
        /// Copies one dirty rectangle row by row from the mapped texture into the bitmap, clamped
        /// to the screen like the texture copy. With AVX2 and at least 8 pixels it moves 32-byte
        /// blocks of 8 pixels and finishes singly: width 21 copies 16 pixels in two blocks, then 5
        /// one by one. Otherwise each row is one MemoryCopy.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void CopyDirtyRectOptimized(byte* src, byte* dst, Rectangle dirtyRect, int srcRowPitch, int dstRowBytes)
        {
            int x = Math.Max(0, dirtyRect.X);
            int y = Math.Max(0, dirtyRect.Y);
            int width = Math.Min(dirtyRect.Width, _screenWidth - x);
            int height = Math.Min(dirtyRect.Height, _screenHeight - y);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            bool useAvx = Avx2.IsSupported && width >= 8;
            for (int row = 0; row < height; row++)
            {
                byte* srcRow = src + (y + row) * srcRowPitch + x * 4;
                byte* dstRow = dst + (y + row) * dstRowBytes + x * 4;

                if (useAvx)
                {
                    int vectorPixels = width & ~7;
                    int px = 0;
                    for (; px < vectorPixels; px += 8)
                    {
                        Vector256<byte> vector = Avx.LoadVector256(srcRow + px * 4);
                        Avx.Store(dstRow + px * 4, vector);
                    }
                    for (; px < width; px++)
                    {
                        dstRow[px * 4] = srcRow[px * 4];
                        dstRow[px * 4 + 1] = srcRow[px * 4 + 1];
                        dstRow[px * 4 + 2] = srcRow[px * 4 + 2];
                        dstRow[px * 4 + 3] = srcRow[px * 4 + 3];
                    }
                }
                else
                {
                    int bytes = width * 4;
                    Buffer.MemoryCopy(srcRow, dstRow, bytes, bytes);
                }
            }
        }

        /// <summary>
        /// Same mapping as ConvertDirtyRectsToTiles, but with inclusive ends taken from the last
        /// covered pixel: X 100, width 30 and 64-pixel tiles give 129 / 64 = 2, so columns 1 to 2.
        /// </summary>
        private List<(int x, int y)> CalculateChangedTilesFromDirtyRects(Rectangle[] dirtyRects, int tileWidth, int tileHeight)
        {
            var tiles = new HashSet<(int x, int y)>();
            foreach (var rect in dirtyRects)
            {
                int startX = rect.X / tileWidth;
                int startY = rect.Y / tileHeight;
                int endX = (rect.X + rect.Width - 1) / tileWidth;
                int endY = (rect.Y + rect.Height - 1) / tileHeight;
                for (int ty = startY; ty <= endY; ty++)
                {
                    for (int tx = startX; tx <= endX; tx++)
                    {
                        tiles.Add((tx, ty));
                    }
                }
            }
            return tiles.ToList();
        }

        /// <summary>
        /// Grows a rectangle by the margin on every side, plus 96 when either side is under 100,
        /// then clips to the screen. Example: (200,300,50,40) with margin 64 grows by 160 to left
        /// 40, top 140, right 410, bottom 500, that is (40,140,370,360).
        /// </summary>
        private Rectangle ExpandDirtyRectangle(Rectangle rect, int margin)
        {
            int totalMargin = margin;
            if (rect.Width < SMALL_RECT_THRESHOLD || rect.Height < SMALL_RECT_THRESHOLD)
            {
                totalMargin += SMALL_RECT_EXTRA_MARGIN;
            }

            int left = Math.Max(0, rect.X - totalMargin);
            int top = Math.Max(0, rect.Y - totalMargin);
            int right = Math.Min(_screenWidth, rect.X + rect.Width + totalMargin);
            int bottom = Math.Min(_screenHeight, rect.Y + rect.Height + totalMargin);
            return new Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Edge-inclusive test on Rectangle's exclusive Right and Bottom: (0,0,10,10) and
        /// (10,0,10,10) overlap at tolerance 0; a positive tolerance widens b by that many pixels
        /// on each side.
        /// </summary>
        private bool RectsOverlap(Rectangle a, Rectangle b, int tolerance = 0)
        {
            return a.Right >= b.Left - tolerance
                && a.Left <= b.Right + tolerance
                && a.Bottom >= b.Top - tolerance
                && a.Top <= b.Bottom + tolerance;
        }

        /// <summary>
        /// One greedy pass: each input is merged into the first collected rectangle it overlaps,
        /// which becomes their bounding box, or else appended; merged boxes are not compared with
        /// each other again.
        /// </summary>
        private List<Rectangle> ConsolidateRectangles(List<Rectangle> rects)
        {
            var consolidated = new List<Rectangle>();
            foreach (var rect in rects)
            {
                bool merged = false;
                for (int i = 0; i < consolidated.Count; i++)
                {
                    if (RectsOverlap(rect, consolidated[i], OVERLAP_TOLERANCE))
                    {
                        var existing = consolidated[i];
                        int left = Math.Min(existing.Left, rect.Left);
                        int top = Math.Min(existing.Top, rect.Top);
                        consolidated[i] = new Rectangle(left, top, Math.Max(existing.Right, rect.Right) - left, Math.Max(existing.Bottom, rect.Bottom) - top);
                        merged = true;
                        break;
                    }
                }
                if (!merged)
                {
                    consolidated.Add(rect);
                }
            }
            return consolidated;
        }

        // Expands the current dirty rects and re-adds last frame's rects that no longer overlap
        // anything (old positions of moved content).
        private List<Rectangle> ProcessDirtyRectanglesWithTracking(Rectangle[] currentDirtyRects)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new List<Rectangle>();
            _frameCounter++;

            int smallRects = 0;
            foreach (var rect in currentDirtyRects)
            {
                if (rect.Width < SMALL_RECT_THRESHOLD || rect.Height < SMALL_RECT_THRESHOLD)
                {
                    smallRects++;
                }
                result.Add(ExpandDirtyRectangle(rect, DIRTY_RECT_EXPANSION_MARGIN));
            }

            int oldPositions = 0;
            int matched = 0;
            int minimalMovements = 0;

            // Only the most recent history entry, last frame's raw rectangles, is checked; a
            // previous rectangle overlapping no current one is added back, expanded, as an old
            // position.
            if (_dirtyRectHistory.Count > 0)
            {
                foreach (var previous in _dirtyRectHistory.Last())
                {
                    bool overlaps = false;
                    int nearestDistance = int.MaxValue;
                    Rectangle? nearest = null;

                    foreach (var current in currentDirtyRects)
                    {
                        int prevCenterX = previous.X + previous.Width / 2;
                        int prevCenterY = previous.Y + previous.Height / 2;
                        int currCenterX = current.X + current.Width / 2;
                        int currCenterY = current.Y + current.Height / 2;
                        // Centre distance feeds only the diagnostic log below; because the loop
                        // breaks on overlap, it covers the current rectangles seen up to that
                        // point.
                        int distance = (int)Math.Sqrt(Math.Pow(currCenterX - prevCenterX, 2) + Math.Pow(currCenterY - prevCenterY, 2));
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = current;
                        }

                        if (RectsOverlap(previous, current, OVERLAP_TOLERANCE))
                        {
                            overlaps = true;
                            matched++;
                            break;
                        }
                    }

                    // Logged when a non-overlapping previous rectangle has a nearest current one 1
                    // to 50 pixels away; the warnings compare the expanded forms to show whether
                    // the margins still bridge the gap.
                    if (!overlaps && nearest.HasValue && nearestDistance > 0 && nearestDistance <= 50)
                    {
                        minimalMovements++;
                        var curr = nearest.Value;
                        var prevExpanded = ExpandDirtyRectangle(previous, DIRTY_RECT_EXPANSION_MARGIN);
                        var currExpanded = ExpandDirtyRectangle(curr, DIRTY_RECT_EXPANSION_MARGIN);
                        bool expandedOverlap = RectsOverlap(prevExpanded, currExpanded, OVERLAP_TOLERANCE);
                        _logger.Warn($"🔍 AUTO-TEST MINIMAL-MOVEMENT: Distance={nearestDistance}px | Prev[{previous.X},{previous.Y},{previous.Width}x{previous.Height}] → Curr[{curr.X},{curr.Y},{curr.Width}x{curr.Height}] | OVERLAP_TOLERANCE={OVERLAP_TOLERANCE} | Result=OLD-POSITION-DETECTED ✅");
                        _logger.Warn($"   ↳ PrevExpanded[{prevExpanded.X},{prevExpanded.Y},{prevExpanded.Width}x{prevExpanded.Height}] vs CurrExpanded[{currExpanded.X},{currExpanded.Y},{currExpanded.Width}x{currExpanded.Height}] → {(expandedOverlap ? "OVERLAP ✅ (gap covered!)" : "NO-OVERLAP ❌ (GAP EXISTS!)")}");
                    }

                    if (!overlaps)
                    {
                        result.Add(ExpandDirtyRectangle(previous, DIRTY_RECT_EXPANSION_MARGIN));
                        oldPositions++;
                    }
                }
            }

            int preConsolidation = result.Count;

            // History keeps unexpanded rectangles, so next frame's overlap tests use raw
            // positions; beyond two lists the oldest is dropped.
            _dirtyRectHistory.Enqueue(currentDirtyRects.ToList());
            if (_dirtyRectHistory.Count > RECT_HISTORY_SIZE)
            {
                _dirtyRectHistory.Dequeue();
            }

            stopwatch.Stop();
            string message = $"ADAPTIVE-TRACKING: {currentDirtyRects.Length} current rects ({smallRects} small) → {oldPositions} old positions detected ({matched} matched, {minimalMovements} minimal movements) → {preConsolidation} pre-consolidation → {result.Count} final rects | Time: {stopwatch.ElapsedMilliseconds}ms";
            // Frames up to STARTUP_FRAME_COUNT are only tagged in the log. Processing is
            // the same.
            if (_frameCounter <= STARTUP_FRAME_COUNT)
            {
                // Frames up to the fifth after a reset get only a startup tag in the log.
                message += $" [STARTUP FRAME {_frameCounter}/{STARTUP_FRAME_COUNT}]";
            }
            _logger.Debug(message);
            return result;
        }

        /// <summary>
        /// Adds every tile within radius on both axes, clipped to the grid, and removes duplicates;
        /// radius 1 at corner tile (0,0) yields only (0,0), (1,0), (0,1) and (1,1). Input tiles
        /// inside the grid are included themselves.
        /// </summary>
        private List<(int x, int y)> ExpandTilesWithNeighbors(List<(int x, int y)> candidateTiles, int tileWidth, int tileHeight, int radius)
        {
            int tilesX = (int)Math.Ceiling((double)_screenWidth / tileWidth);
            int tilesY = (int)Math.Ceiling((double)_screenHeight / tileHeight);
            var expanded = new HashSet<(int x, int y)>();

            foreach (var (tx, ty) in candidateTiles)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int nx = tx + dx;
                        int ny = ty + dy;
                        if (nx >= 0 && ny >= 0 && nx < tilesX && ny < tilesY)
                        {
                            expanded.Add((nx, ny));
                        }
                    }
                }
            }
            return expanded.ToList();
        }

        /// <summary>
        /// Set union of two tile lists; the result follows HashSet enumeration order, not input
        /// order.
        /// </summary>
        private List<(int x, int y)> UnionUnique(List<(int x, int y)> a, List<(int x, int y)> b)
        {
            var set = new HashSet<(int x, int y)>(a);
            foreach (var tile in b)
            {
                set.Add(tile);
            }
            return set.ToList();
        }

        /// <summary>
        /// Draws the BGRA frame through a colour matrix that sets R, G and B to the same sum 0.299
        /// R + 0.587 G + 0.114 B and keeps alpha; since all three channels are equal, the Gray8
        /// target receives that value. Mismatched sizes or a non-Gray8 target throw.
        /// </summary>
        private void ConvertToGrayscale(SKBitmap source, SKBitmap target)
        {
            if (source.Width != target.Width || source.Height != target.Height)
            {
                throw new ArgumentException("Source and target must have same dimensions");
            }
            if (target.ColorType != SKColorType.Gray8)
            {
                throw new ArgumentException("Target must be Gray8 format");
            }

            using var canvas = new SKCanvas(target);
            using var paint = new SKPaint
            {
                ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    0.299f, 0.587f, 0.114f, 0f, 0f,
                    0.299f, 0.587f, 0.114f, 0f, 0f,
                    0.299f, 0.587f, 0.114f, 0f, 0f,
                    0f, 0f, 0f, 1f, 0f
                })
            };
            canvas.DrawBitmap(source, 0f, 0f, paint);
        }

        /// <summary>
        /// Counts tile pixels whose gray difference exceeds GRAY_CHANGE_THRESHOLD and returns true
        /// once MIN_CHANGED_PIXELS_PER_TILE is reached. Edge tiles are clipped to the bitmap; one
        /// stride serves both bitmaps, which holds because both are screen-sized Gray8.
        /// </summary>
        private unsafe bool HasTileChangedGrayscale(SKBitmap current, SKBitmap previous, int tileX, int tileY, int tileWidth, int tileHeight)
        {
            if (current.ColorType != SKColorType.Gray8 || previous.ColorType != SKColorType.Gray8)
            {
                throw new ArgumentException("Both bitmaps must be Gray8 format");
            }

            int startX = tileX * tileWidth;
            int startY = tileY * tileHeight;
            int endX = Math.Min(startX + tileWidth, current.Width);
            int endY = Math.Min(startY + tileHeight, current.Height);
            byte* currentPixels = (byte*)current.GetPixels();
            byte* previousPixels = (byte*)previous.GetPixels();
            int stride = current.RowBytes;

            int changedPixels = 0;
            for (int y = startY; y < endY; y++)
            {
                byte* currentRow = currentPixels + y * stride;
                byte* previousRow = previousPixels + y * stride;
                for (int x = startX; x < endX; x++)
                {
                    if (Math.Abs(currentRow[x] - previousRow[x]) > GRAY_CHANGE_THRESHOLD)
                    {
                        changedPixels++;
                        if (changedPixels >= MIN_CHANGED_PIXELS_PER_TILE)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same rule as the gray-to-gray test, with the current pixel converted inline. The integer
        /// weights sum to 65536, the factors 0.299, 0.587 and 0.114 scaled by 65536; adding 32768
        /// before the shift rounds to nearest, so white 255,255,255 gives 255 and black gives 0.
        /// </summary>
        private unsafe bool HasTileChangedFromBgra(SKBitmap currentBgra, SKBitmap previousGray, int tileX, int tileY, int tileWidth, int tileHeight)
        {
            if (currentBgra.ColorType != SKColorType.Bgra8888 || previousGray.ColorType != SKColorType.Gray8)
            {
                throw new ArgumentException("Expected BGRA8888 current frame and Gray8 previous frame");
            }

            int startX = tileX * tileWidth;
            int startY = tileY * tileHeight;
            int endX = Math.Min(startX + tileWidth, currentBgra.Width);
            int endY = Math.Min(startY + tileHeight, currentBgra.Height);
            byte* bgraPixels = (byte*)currentBgra.GetPixels();
            byte* grayPixels = (byte*)previousGray.GetPixels();
            int bgraStride = currentBgra.RowBytes;
            int grayStride = previousGray.RowBytes;

            int changedPixels = 0;
            for (int y = startY; y < endY; y++)
            {
                byte* bgraRow = bgraPixels + y * bgraStride + startX * 4;
                byte* grayRow = grayPixels + y * grayStride + startX;
                for (int x = 0; x < endX - startX; x++)
                {
                    byte b = bgraRow[x * 4];
                    byte g = bgraRow[x * 4 + 1];
                    byte r = bgraRow[x * 4 + 2];
                    int gray = (r * 19595 + g * 38470 + b * 7471 + 32768) >> 16;
                    if (Math.Abs(gray - grayRow[x]) > GRAY_CHANGE_THRESHOLD)
                    {
                        changedPixels++;
                        if (changedPixels >= MIN_CHANGED_PIXELS_PER_TILE)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies one tile's rows from the new gray frame into the reference; each row is copied
        /// separately because the tile covers only part of every row.
        /// </summary>
        private unsafe void UpdateReferenceGrayTile(SKBitmap currentGray, SKBitmap referenceGray, int tileX, int tileY, int tileWidth, int tileHeight)
        {
            if (currentGray.ColorType != SKColorType.Gray8 || referenceGray.ColorType != SKColorType.Gray8)
            {
                throw new ArgumentException("Both bitmaps must be Gray8 format");
            }

            int startX = tileX * tileWidth;
            int startY = tileY * tileHeight;
            int endX = Math.Min(startX + tileWidth, currentGray.Width);
            int endY = Math.Min(startY + tileHeight, currentGray.Height);
            byte* currentPixels = (byte*)currentGray.GetPixels();
            byte* referencePixels = (byte*)referenceGray.GetPixels();
            int stride = currentGray.RowBytes;
            int rowLength = endX - startX;

            for (int y = startY; y < endY; y++)
            {
                byte* srcRow = currentPixels + y * stride + startX;
                byte* dstRow = referencePixels + y * stride + startX;
                Buffer.MemoryCopy(srcRow, dstRow, rowLength, rowLength);
            }
        }

        /// <summary>
        /// Writes the inline gray conversion of one tile straight into the reference, with the same
        /// rounding as HasTileChangedFromBgra, so a tile just sent compares as unchanged on the
        /// next frame.
        /// </summary>
        private unsafe void UpdateReferenceGrayTileFromBgra(SKBitmap currentBgra, SKBitmap referenceGray, int tileX, int tileY, int tileWidth, int tileHeight)
        {
            if (currentBgra.ColorType != SKColorType.Bgra8888 || referenceGray.ColorType != SKColorType.Gray8)
            {
                throw new ArgumentException("Expected BGRA8888 current frame and Gray8 reference frame");
            }

            int startX = tileX * tileWidth;
            int startY = tileY * tileHeight;
            int endX = Math.Min(startX + tileWidth, currentBgra.Width);
            int endY = Math.Min(startY + tileHeight, currentBgra.Height);
            byte* bgraPixels = (byte*)currentBgra.GetPixels();
            byte* grayPixels = (byte*)referenceGray.GetPixels();
            int bgraStride = currentBgra.RowBytes;
            int grayStride = referenceGray.RowBytes;

            for (int y = startY; y < endY; y++)
            {
                byte* bgraRow = bgraPixels + y * bgraStride + startX * 4;
                byte* grayRow = grayPixels + y * grayStride + startX;
                for (int x = 0; x < endX - startX; x++)
                {
                    byte b = bgraRow[x * 4];
                    byte g = bgraRow[x * 4 + 1];
                    byte r = bgraRow[x * 4 + 2];
                    grayRow[x] = (byte)((r * 19595 + g * 38470 + b * 7471 + 32768) >> 16);
                }
            }
        }

        /// <summary>
        /// Extracts the requested tiles from the last captured frame (GPU or CPU) for retransmission.
        /// Returns null if nothing could be extracted.
        /// </summary>
        public Dictionary<(int x, int y), byte[]>? TryExtractTilesForRetransmit(List<(int x, int y)> requestedTiles, int tileWidth, int tileHeight)
        {
            // A null or empty request returns null without taking the lock.
            if (requestedTiles == null || requestedTiles.Count == 0)
            {
                return null;
            }

            lock (_captureLock)
            {
                // While the GPU pipeline is active its own last frame serves the request and the
                // tile size arguments are not used; the CPU bitmap is used only otherwise.
                if (_useGpuPipeline && _gpuPipeline != null && _gpuPipeline.IsInitialized)
                {
                    return _gpuPipeline.ExtractSpecificTilesFromGpu(requestedTiles);
                }

                if (_reusableFrame != null && tileWidth > 0 && tileHeight > 0)
                {
                    var tiles = new Dictionary<(int x, int y), byte[]>(requestedTiles.Count);
                    foreach (var (tx, ty) in requestedTiles)
                    {
                        // Only tiles whose origin lies inside the cached frame are extracted; the
                        // long multiply keeps large indices from overflowing int. Unknown tiles
                        // are skipped, and a request with none extracted returns null.
                        if (tx >= 0 && ty >= 0 && (long)tx * tileWidth < _reusableFrame.Width && (long)ty * tileHeight < _reusableFrame.Height)
                        {
                            tiles[(tx, ty)] = ExtractFullResTile(_reusableFrame, tx, ty, tileWidth, tileHeight);
                        }
                    }
                    return tiles.Count > 0 ? tiles : null;
                }

                return null;
            }
        }

        /// <summary>
        /// Cuts every grid tile from _reusableFrame, which callers must have filled, and reports
        /// the whole screen as one dirty rect with no moves. Example: 1920x1080 with 64-pixel tiles
        /// gives 30x17 = 510 tiles, the bottom row 56 pixels high.
        /// </summary>
        private (Dictionary<(int x, int y), byte[]> changedTiles, List<(int x, int y)> changedTilePositions, Rectangle[] dirtyRects, List<MoveInstruction> moveInstructions) ExtractAllTilesFromCachedFrame(int tileWidth, int tileHeight)
        {
            int tilesX = (int)Math.Ceiling((double)_screenWidth / tileWidth);
            int tilesY = (int)Math.Ceiling((double)_screenHeight / tileHeight);
            var positions = new List<(int x, int y)>(tilesX * tilesY);
            var tiles = new Dictionary<(int x, int y), byte[]>(tilesX * tilesY);

            for (int ty = 0; ty < tilesY; ty++)
            {
                for (int tx = 0; tx < tilesX; tx++)
                {
                    positions.Add((tx, ty));
                    tiles[(tx, ty)] = ExtractFullResTile(_reusableFrame!, tx, ty, tileWidth, tileHeight);
                }
            }

            _logger.Info($"SELF-HEALING: Extracted ALL {positions.Count} tiles from cached frame ({tilesX}x{tilesY} grid)");
            return (tiles, positions, new[] { new Rectangle(0, 0, _screenWidth, _screenHeight) }, new List<MoveInstruction>());
        }

        // Forced keyframe without a new DXGI frame: GPU tiles, then the cached CPU frame, then a GDI snapshot.
        private (Dictionary<(int x, int y), byte[]> changedTiles, List<(int x, int y)> changedTilePositions, Rectangle[] dirtyRects, List<MoveInstruction> moveInstructions) ForcedKeyframeSelfHeal(int tileWidth, int tileHeight)
        {
            if (_useGpuPipeline && _gpuPipeline != null && _gpuPipeline.IsInitialized)
            {
                var (gpuTiles, gpuPositions) = _gpuPipeline.ExtractAllTilesFromGpu();
                // An empty GPU result falls through to the CPU sources instead of returning
                // nothing.
                if (gpuTiles.Count > 0)
                {
                    _logger.Info("SELF-HEALING: GPU ExtractAllTilesFromGpu()");
                    return (gpuTiles, gpuPositions, Array.Empty<Rectangle>(), new List<MoveInstruction>());
                }
            }

            // Uses the cached bitmap as it stands; no new pixels are read.
            if (_reusableFrame != null)
            {
                _logger.Info("SELF-HEALING: CPU ExtractAllTilesFromCachedFrame()");
                return ExtractAllTilesFromCachedFrame(tileWidth, tileHeight);
            }

            if (TryGdiFullFrameIntoReusable())
            {
                Console.WriteLine("[capture] GDI keyframe fallback: captured current desktop via BitBlt (static/secure desktop)");
                OnLog?.Invoke("GDI keyframe fallback: captured current desktop via BitBlt (static/secure desktop)");
                return ExtractAllTilesFromCachedFrame(tileWidth, tileHeight);
            }

            // With all three sources failing the result is empty, and no keyframe is sent for this
            // call.
            return (new(), new(), Array.Empty<Rectangle>(), new());
        }

        /// <summary>
        /// Any readable name other than Default, compared ignoring case, counts as secure; a null
        /// or empty name, or an exception, counts as not secure.
        /// </summary>
        private static bool IsOnSecureDesktop()
        {
            try
            {
                string? name = InputDesktop.CurrentInputDesktopName();
                return !string.IsNullOrEmpty(name) && !name.Equals("Default", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Full-frame capture via plain GDI BitBlt into _reusableFrame (used on secure desktops).
        /// </summary>
        private bool TryGdiFullFrameIntoReusable()
        {
            // The screen size must already be known from an earlier Initialize.
            if (_screenWidth <= 0 || _screenHeight <= 0)
            {
                return false;
            }

            // Handles are kept in locals so finally releases exactly those that were created, in
            // reverse order, on every exit.
            nint screenDc = IntPtr.Zero;
            nint memoryDc = IntPtr.Zero;
            nint bitmap = IntPtr.Zero;
            nint oldObject = IntPtr.Zero;
            try
            {
                screenDc = GetDC(IntPtr.Zero);
                if (screenDc == IntPtr.Zero)
                {
                    return false;
                }

                memoryDc = CreateCompatibleDC(screenDc);
                bitmap = CreateCompatibleBitmap(screenDc, _screenWidth, _screenHeight);
                if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero)
                {
                    return false;
                }

                // The previous object is saved so the bitmap can be deselected before GetDIBits
                // reads it, and restored in finally if an early return leaves it selected.
                oldObject = SelectObject(memoryDc, bitmap);
                // The screen DC is copied into a memory bitmap the size of the captured output,
                // starting at that output's place on the desktop.
                if (!BitBlt(memoryDc, 0, 0, _screenWidth, _screenHeight, screenDc, _screenLeft, _screenTop, SRCCOPY))
                {
                    return false;
                }
                // Deselected because GetDIBits expects the bitmap not to be selected into a DC;
                // clearing oldObject stops finally from selecting it again.
                SelectObject(memoryDc, oldObject);
                oldObject = IntPtr.Zero;

                // Recreated only when missing or of another size; otherwise the existing cached
                // frame is overwritten in place with the GDI image.
                if (_reusableFrame == null || _reusableFrame.Width != _screenWidth || _reusableFrame.Height != _screenHeight)
                {
                    _reusableFrame?.Dispose();
                    _reusableFrame = new SKBitmap(new SKImageInfo(_screenWidth, _screenHeight, SKColorType.Bgra8888, SKAlphaType.Opaque));
                }

                nint pixels = _reusableFrame.GetPixels();
                if (pixels == IntPtr.Zero)
                {
                    return false;
                }

                // A negative height asks for top-down rows; 32 bits per pixel without compression
                // gives blue, green, red, pad byte order, matching Bgra8888, and 32-bit rows need
                // no padding, so each is width times 4 bytes.
                var header = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = _screenWidth,
                    biHeight = -_screenHeight, // top-down
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0 // BI_RGB
                };
                // Succeeds only when every row was copied; a partial copy returns false although
                // the bitmap may hold part of the image.
                return GetDIBits(screenDc, bitmap, 0, (uint)_screenHeight, pixels, ref header, 0) == _screenHeight;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[capture] GDI keyframe fallback failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (oldObject != IntPtr.Zero)
                {
                    SelectObject(memoryDc, oldObject);
                }
                if (bitmap != IntPtr.Zero)
                {
                    DeleteObject(bitmap);
                }
                if (memoryDc != IntPtr.Zero)
                {
                    DeleteDC(memoryDc);
                }
                if (screenDc != IntPtr.Zero)
                {
                    ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }

        /// <summary>
        /// Copies one tile into a new packed array, row after row without padding. Edge tiles are
        /// clipped: with 1080 rows and 64-pixel tiles, tile row 16 starts at y 1024 and is 56 rows
        /// tall, so a full-width tile holds 64 x 56 x 4 = 14,336 bytes.
        /// </summary>
        private unsafe byte[] ExtractFullResTile(SKBitmap bitmap, int tileX, int tileY, int tileWidth, int tileHeight)
        {
            if (bitmap.ColorType != SKColorType.Bgra8888)
            {
                throw new ArgumentException("Bitmap must be BGRA8888 format");
            }

            int startX = tileX * tileWidth;
            int startY = tileY * tileHeight;
            int width = Math.Min(tileWidth, bitmap.Width - startX);
            int height = Math.Min(tileHeight, bitmap.Height - startY);
            byte[] tile = new byte[width * height * 4];
            byte* pixels = (byte*)bitmap.GetPixels();
            int stride = bitmap.RowBytes;

            fixed (byte* tilePtr = tile)
            {
                for (int row = 0; row < height; row++)
                {
                    byte* srcRow = pixels + (startY + row) * stride + startX * 4;
                    byte* dstRow = tilePtr + row * width * 4;
                    Buffer.MemoryCopy(srcRow, dstRow, width * 4, width * 4);
                }
            }
            return tile;
        }

        /// <summary>
        /// Clears first-frame and delta state so the next keyframe contains all tiles.
        /// </summary>
        public void ResetForNewSession()
        {
            // Dropping both bitmaps makes the next CPU capture a first capture that sends every
            // tile, and _gpuFirstFrame does the same for the GPU path; the duplication and device
            // stay in place.
            lock (_captureLock)
            {
                _isFirstFrame = true;
                _gpuFirstFrame = true;
                _frameCounter = 0;
                _consecutiveCaptureErrors = 0;
                _dirtyRectHistory.Clear();
                try
                {
                    _referenceGrayFrame?.Dispose();
                }
                catch
                {
                }
                _referenceGrayFrame = null;
                try
                {
                    _reusableFrame?.Dispose();
                }
                catch
                {
                }
                _reusableFrame = null;
                _tileHashes?.Clear();
                _logger.Info("ResetForNewSession: first-frame + delta state cleared (next keyframe = all tiles)");
            }
        }

        public void Dispose()
        {
            lock (_captureLock)
            {
                // Capture resources go first because they were created on the device, which is
                // released last; with _isInitialized false, captures return empty until Initialize
                // runs again.
                DisposeCaptureResourcesLocked();
                _device?.Dispose();
                _device = null;
                _isInitialized = false;
            }
        }

        private void DisposeCaptureResourcesLocked()
        {
            // Caller must hold _captureLock. The pipeline is disposed before the compute manager
            // it was built on, and the device is left for the caller to release.
            _gpuPipeline?.Dispose();
            _gpuPipeline = null;
            _gpuComputeManager?.Dispose();
            _gpuComputeManager = null;
            _useGpuPipeline = false;
            _outputDuplication?.Dispose();
            _outputDuplication = null;
            _screenTexture?.Dispose();
            _screenTexture = null;
            _tileHashes?.Clear();
            _dirtyRectHistory.Clear();
            _referenceGrayFrame?.Dispose();
            _referenceGrayFrame = null;
            _reusableFrame?.Dispose();
            _reusableFrame = null;
        }

        public IReadOnlyList<MonitorDescriptor> EnumerateMonitors()
        {
            // Numbers outputs across adapters in the same order Initialize walks them, so a
            // descriptor's index can be passed straight back to Initialize or SwitchMonitor;
            // adapters and outputs are disposed each iteration.
            var monitors = new List<MonitorDescriptor>();
            try
            {
                using var factory = new Factory1();
                int adapterCount = factory.GetAdapterCount1();
                int index = 0;
                for (int a = 0; a < adapterCount; a++)
                {
                    using var adapter = factory.GetAdapter1(a);
                    int outputCount = adapter.GetOutputCount();
                    for (int o = 0; o < outputCount; o++)
                    {
                        using var output = adapter.GetOutput(o);
                        var desc = output.Description;
                        int width = desc.DesktopBounds.Right - desc.DesktopBounds.Left;
                        int height = desc.DesktopBounds.Bottom - desc.DesktopBounds.Top;
                        // Treated as primary when the output's desktop bounds start at the origin.
                        bool isPrimary = desc.DesktopBounds.Left == 0 && desc.DesktopBounds.Top == 0;
                        string deviceName = desc.DeviceName ?? string.Empty;
                        string name = string.IsNullOrWhiteSpace(deviceName)
                            ? $"Display {index + 1} ({width}×{height})"
                            : $"{deviceName} ({width}×{height})";
                        monitors.Add(new MonitorDescriptor(index, name, width, height, isPrimary));
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("EnumerateMonitors failed: " + ex.Message);
                OnLog?.Invoke("⚠\uFE0F EnumerateMonitors failed: " + ex.Message);
            }

            // When enumeration fails or finds nothing while a capture is running, one entry for
            // the current output is returned instead of an empty list.
            if (monitors.Count == 0 && _isInitialized)
            {
                monitors.Add(new MonitorDescriptor(_monitorIndexForReinit, $"Display ({_screenWidth}×{_screenHeight})", _screenWidth, _screenHeight, true));
            }
            return monitors;
        }

        public bool SwitchMonitor(int monitorIndex)
        {
            lock (_captureLock)
            {
                // Asking for the monitor already being captured reports success without rebuilding
                // anything.
                if (monitorIndex == _monitorIndexForReinit && _isInitialized)
                {
                    return true;
                }

                try
                {
                    // Cleanup failures are logged and do not stop the switch; Initialize then
                    // disposes again and builds a new device on the requested output.
                    DisposeCaptureResourcesLocked();
                    _isInitialized = false;
                }
                catch (Exception ex)
                {
                    _logger.Warn("SwitchMonitor: cleanup failed: " + ex.Message);
                }

                try
                {
                    _device?.Dispose();
                }
                catch
                {
                }
                _device = null;

                return Initialize(monitorIndex);
            }
        }

        /// <summary>
        /// Sequential layout mirrors the Win32 header field by field; Marshal.SizeOf gives 40
        /// bytes, which is written into biSize. Fields left at 0 are not needed for an uncompressed
        /// 32-bit read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }
    }
}

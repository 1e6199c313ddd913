using System.Runtime.InteropServices;
using SyriVan.Core.Abstractions;

namespace SyriVan.Platform.Linux.Capture;

/// <summary>
/// X11 SHM-backed screen capture via MIT-SHM extension.
///
/// libX11.so.6 + libXext.so.6 + libc.so.6 must be present (standard on
/// glibc-based X11 distros).
/// </summary>
public sealed class X11ShmCapture : ITileFrameSource, IDisposable
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXext = "libXext.so.6";
    private const string Libc = "libc.so.6";

    private nint _display;
    private ulong _rootWindow;
    private nint _image;
    private nint _shminfoPtr;
    private nint _shmAddr;
    private int _width;
    private int _height;
    private int _stride;
    private bool _initialized;

    /// <summary>Previous-frame tile cache so CaptureFrame can emit only
    /// the tiles that differ from the last time.</summary>
    private readonly Dictionary<(int col, int row), byte[]> _prevTiles = new();
    private int _prevWidth;
    private int _prevHeight;

    public int ScreenWidth => _width;
    public int ScreenHeight => _height;
    public event Action<string>? OnLog;

    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int width;
        public int height;
        public int xoffset;
        public int format;
        public nint data;
        public int byte_order;
        public int bitmap_unit;
        public int bitmap_bit_order;
        public int bitmap_pad;
        public int depth;
        public int bytes_per_line;
        public int bits_per_pixel;
        /// <summary>
        /// The C masks are unsigned long, 8 bytes on 64-bit Linux, so ulong keeps the offsets
        /// right.
        /// </summary>
        public ulong red_mask;
        public ulong green_mask;
        public ulong blue_mask;
        public nint obdata;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XShmSegmentInfo
    {
        public ulong shmseg;
        public int shmid;
        public nint shmaddr;
        public int readOnly;
    }

    /// <summary>Mirrors the Xlib XWindowAttributes struct layout. Field order
    /// and types must exactly match the C definition or XGetWindowAttributes
    /// stomps adjacent stack memory. C layout from X11/Xlib.h.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y;            // Position in parent, if applicable
        public int width, height;   // width/height of window
        public int border_width;    // border width
        public int depth;
        public nint visual;         // Visual
        public ulong root;          // Root of screen on which window was created
        public int @class;          // InputOutput, InputOnly or CopyFromParent
        public int bit_gravity;     // One of the bit gravity values
        public int win_gravity;     // One of the window gravity values
        public int backing_store;   // NotUseful, WhenMapped, Always
        public ulong backing_planes; // Planes to be preserved if possible
        public ulong backing_pixel;  // Pixel for backing store
        public int save_under;      // Whether or not to save contents for next remapping
        public ulong colormap;      // Colormap to be associated with window
        public int map_installed;   // Whether the colormap is currently installed
        public int map_state;       // IsUnmapped, IsUnviewable, IsViewable
        public long all_event_masks;        // Set of events all clients have selected on this window
        public long your_event_mask;            // Set of events the calling client has selected
        public long do_not_propagate_mask;  // Events not propagated from own setting
        public int override_redirect;    // Should WM respect this window's geometry?
        public nint screen;              // Screen this window was created on
    }

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint displayName);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] private static extern ulong XDefaultRootWindow(nint display);
    [DllImport(LibX11)] private static extern int XGetWindowAttributes(nint display, ulong w, ref XWindowAttributes attrs);
    [DllImport(LibX11)] private static extern int XSync(nint display, int discard);
    [DllImport(LibX11)] private static extern int XDestroyImage(nint image);

    [DllImport(LibXext)] private static extern int XShmQueryExtension(nint display);
    [DllImport(LibXext)] private static extern nint XShmCreateImage(nint display, nint visual, int depth, int format, nint data, nint shminfo, uint width, uint height);
    [DllImport(LibXext)] private static extern int XShmAttach(nint display, nint shminfo);
    [DllImport(LibXext)] private static extern int XShmDetach(nint display, nint shminfo);
    [DllImport(LibXext)] private static extern int XShmGetImage(nint display, ulong drawable, nint image, int x, int y, ulong plane_mask);

    // IPC_PRIVATE key, CREAT|RW flag set for shmget.
    [DllImport(Libc)] private static extern int shmget(int key, nuint size, int shmflg);
    [DllImport(Libc)] private static extern nint shmat(int shmid, nint shmaddr, int shmflg);
    [DllImport(Libc)] private static extern int shmdt(nint shmaddr);
    [DllImport(Libc)] private static extern int shmctl(int shmid, int cmd, nint buf);

    public bool Initialize(int monitorIndex = 0)
    {
        try
        {
            _display = XOpenDisplay(nint.Zero);
            if (_display == nint.Zero)
            {
                // Pure-Wayland sessions without XWayland have
                // WAYLAND_DISPLAY set + DISPLAY empty. XOpenDisplay
                // can't reach an X server there. Log distinctly so
                // users know which fix matches their setup.
                var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
                var x11 = Environment.GetEnvironmentVariable("DISPLAY");
                if (!string.IsNullOrEmpty(wayland) && string.IsNullOrEmpty(x11))
                {
                    // The X open failure is reported differently for a pure Wayland session, where
                    // no X server is reachable.
                    OnLog?.Invoke("Pure-Wayland-Session erkannt (WAYLAND_DISPLAY gesetzt, kein DISPLAY) — Screen-Capture nicht moeglich. Bitte XWayland installieren (default auf Ubuntu/Fedora/Mint) oder auf eine Distro mit X11-Session wechseln. xdg-desktop-portal-Support fuer Pure-Wayland-Capture folgt spaeter.");
                }
                else
                {
                    OnLog?.Invoke($"XOpenDisplay returned null (DISPLAY='{x11}'). Ist DISPLAY gesetzt + X-Server erreichbar?");
                }
                return false;
            }

            _rootWindow = XDefaultRootWindow(_display);
            if (_rootWindow == 0)
            {
                OnLog?.Invoke("XDefaultRootWindow returned 0.");
                return false;
            }

            if (XShmQueryExtension(_display) == 0)
            {
                OnLog?.Invoke("MIT-SHM extension not available on this X server.");
                return false;
            }

            var attrs = new XWindowAttributes();
            if (XGetWindowAttributes(_display, _rootWindow, ref attrs) == 0)
            {
                OnLog?.Invoke("XGetWindowAttributes failed.");
                return false;
            }
            _width = attrs.width;
            _height = attrs.height;
            var visual = attrs.visual;
            var depth = attrs.depth;
            OnLog?.Invoke($"X11 root window: {_width}x{_height} depth={depth}");

            // XShmSegmentInfo lives on the heap so X can fill it in place.
            _shminfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<XShmSegmentInfo>());
            Marshal.StructureToPtr(default(XShmSegmentInfo), _shminfoPtr, false);

            // XShmCreateImage returns the X-client XImage (.data is patched below).
            _image = XShmCreateImage(_display, visual, depth, 2 /* ZPixmap */, nint.Zero, _shminfoPtr, (uint)_width, (uint)_height);
            if (_image == nint.Zero)
            {
                OnLog?.Invoke("XShmCreateImage returned null.");
                return false;
            }

            var ximg = Marshal.PtrToStructure<XImage>(_image);
            _stride = ximg.bytes_per_line;
            // Sized from the server stride, not width*4, because rows may be padded.
            long size = (long)_stride * _height;

            // IPC_PRIVATE (0) + IPC_CREAT|0600 = 0x380
            int shmid = shmget(0, (nuint)size, 0x00000200 | 0x00000180);
            if (shmid < 0)
            {
                OnLog?.Invoke($"shmget failed for {size} bytes.");
                return false;
            }

            _shmAddr = shmat(shmid, nint.Zero, 0);
            // shmat signals failure with (void*)-1, not null.
            if (_shmAddr == new nint(-1))
            {
                OnLog?.Invoke("shmat failed.");
                // On failure the new segment is removed so it does not outlive the process.
                shmctl(shmid, 0 /* IPC_RMID */, nint.Zero);
                return false;
            }

            // Fill the XShmSegmentInfo that X will later read.
            Marshal.WriteInt32(_shminfoPtr, 8 /* shmid field */, shmid);
            Marshal.WriteIntPtr(_shminfoPtr, 16 /* shmaddr */, _shmAddr);
            Marshal.WriteInt32(_shminfoPtr, 24 /* readOnly */, 0);

            // Also patch the XImage's data pointer to point at our shm buffer.
            Marshal.WriteIntPtr(_image + 16 /* data field */, _shmAddr);

            if (XShmAttach(_display, _shminfoPtr) == 0)
            {
                OnLog?.Invoke("XShmAttach failed.");
                shmctl(shmid, 0 /* IPC_RMID */, nint.Zero);
                return false;
            }
            // XSync makes sure the server has attached the segment before it is marked for
            // removal; otherwise the server might never find it.
            XSync(_display, 0);

            // Mark shm segment for auto-delete once all attachments go away
            shmctl(shmid, 0 /* IPC_RMID */, nint.Zero);

            _initialized = true;
            return true;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"X11ShmCapture init threw: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// One call returns only the tiles that changed since the last call
    /// (unless forceFullFrame is set, which is how clients with nothing
    /// cached signal a fresh start).
    /// </summary>
    public Dictionary<(int col, int row), byte[]> CaptureFrame(int tileSide, bool forceFullFrame, int timeoutMs)
    {
        if (!_initialized || _image == nint.Zero || _shmAddr == nint.Zero)
            return new Dictionary<(int col, int row), byte[]>();

        // XShmGetImage is synchronous and has no timeout; timeoutMs is unused
        // here and only kept for the ITileFrameSource contract.
        var ok = XShmGetImage(_display, _rootWindow, _image, 0, 0, ulong.MaxValue);
        if (ok == 0)
        {
            OnLog?.Invoke("XShmGetImage returned 0 (server refused).");
            return new Dictionary<(int col, int row), byte[]>();
        }

        if (_width != _prevWidth || _height != _prevHeight)
        {
            _prevTiles.Clear();
            _prevWidth = _width;
            _prevHeight = _height;
        }

        // Clearing the cache makes every tile count as changed on this call.
        if (forceFullFrame) _prevTiles.Clear();

        return ChopFrameIntoTilesDirty(tileSide);
    }

    private unsafe Dictionary<(int col, int row), byte[]> ChopFrameIntoTilesDirty(int tileSide)
    {
        var result = new Dictionary<(int col, int row), byte[]>();
        var tilesPerRow = (_width + tileSide - 1) / tileSide;
        var tilesPerCol = (_height + tileSide - 1) / tileSide;
        // Pixels are read straight from shared memory, assuming 4 bytes per pixel, using _stride
        // for row steps.
        var shm = (byte*)_shmAddr;
        for (int row = 0; row < tilesPerCol; row++)
        {
            for (int col = 0; col < tilesPerRow; col++)
            {
                var tw = Math.Min(tileSide, _width - col * tileSide);
                var th = Math.Min(tileSide, _height - row * tileSide);
                if (tw <= 0 || th <= 0) continue;
                var tile = new byte[tw * th * 4];
                fixed (byte* dst = tile)
                {
                    for (int dy = 0; dy < th; dy++)
                    {
                        // The row offset is computed in long because stride times row can grow
                        // large on big screens.
                        Buffer.MemoryCopy(shm + (long)(row * tileSide + dy) * _stride + col * tileSide * 4,
                            dst + dy * tw * 4,
                            tw * 4,
                            tw * 4);
                    }
                }
                if (!_prevTiles.TryGetValue((col, row), out var prev)
                    || !prev.AsSpan().SequenceEqual(tile))
                {
                    result[(col, row)] = tile;
                    _prevTiles[(col, row)] = tile;
                }
            }
        }
        return result;
    }

    public IReadOnlyList<MonitorDescriptor> EnumerateMonitors()
    {
        // Only the X11 root window is captured, exposed as a single output.
        if (!_initialized || _width == 0 || _height == 0)
            return Array.Empty<MonitorDescriptor>();
        return new[]
        {
            new MonitorDescriptor(0, $"Display ({_width}×{_height})", _width, _height, IsPrimary: true),
        };
    }

    public bool SwitchMonitor(int monitorIndex)
    {
        // Single-output X11 cannot switch monitors; only index 0 is accepted.
        return monitorIndex == 0 && _initialized;
    }

    public void Dispose()
    {
        try
        {
            if (_image != nint.Zero && _display != nint.Zero && _shminfoPtr != nint.Zero)
            {
                // The segment is detached from the server before the image is destroyed and before
                // the local shmdt.
                XShmDetach(_display, _shminfoPtr);
                XDestroyImage(_image);
                _image = nint.Zero;
            }
            if (_shmAddr != nint.Zero)
            {
                shmdt(_shmAddr);
                _shmAddr = nint.Zero;
            }
            if (_shminfoPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_shminfoPtr);
                _shminfoPtr = nint.Zero;
            }
            if (_display != nint.Zero)
            {
                // The display is closed last because the detach above still needs the connection.
                XCloseDisplay(_display);
                _display = nint.Zero;
            }
        }
        catch { /* shutdown */ }

        _initialized = false;
    }
}

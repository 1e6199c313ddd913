using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Platform.Linux.Capture;
using SyriVan.Platform.Linux.Clipboard;
using SyriVan.Platform.Linux.Input;
using SyriVan.Shared.Protocol;

namespace SyriVan.Tests.PlatformLinux;

/// <summary>Needs the X server on DISPLAY (.ci/run starts Xvfb); one screen and pointer for all, so one at a time.</summary>
[Collection("X11 display"), SupportedOSPlatform("linux")]
public class X11Tests
{
    [Fact]
    public void CaptureGivesEveryTileFirstThenNoneThenTheRedrawnOnes()
    {
        using var capture = new X11ShmCapture();
        Assert.True(capture.Initialize(), $"no X server on DISPLAY='{Environment.GetEnvironmentVariable("DISPLAY")}'");
        var (w, h) = (capture.ScreenWidth, capture.ScreenHeight);
        var first = capture.CaptureFrame(64, false, 100);
        // Partial tiles at the right and bottom edges count, so this rounds up. For example, a
        // 1000x700 screen gives 16 × 11 = 176 tiles.
        Assert.Equal(((w + 63) / 64) * ((h + 63) / 64), first.Count);
        // Column w / 64 is the partial right-edge tile: w mod 64 pixels wide, 64 rows, 4 bytes per
        // pixel. For w = 1000 that is 40 × 64 × 4 = 10240 bytes.
        Assert.Equal((w - w / 64 * 64) * 64 * 4, first[(w / 64, 0)].Length);
        // Nothing on the screen changed, so a second capture reports no tile.
        Assert.Empty(capture.CaptureFrame(64, false, 100));

        // 100x40 at (200,130) covers tiles (3,2) and (4,2); filled twice, so every pixel of it changes.
        Xlib.Fill(200, 130, 100, 40, 0x3366CC);
        // Takes the first colour into the capture's baseline, so only the second fill counts as a
        // change.
        capture.CaptureFrame(64, false, 100);
        Xlib.Fill(200, 130, 100, 40, 0xCC9933);
        var changed = capture.CaptureFrame(64, false, 100);
        Assert.Equal(new[] { (3, 2), (4, 2) }, changed.Keys.Select(k => (k.col, k.row)).Order());
        // Tile (3,2) starts at (192,128), so pixel (200,130) is row 2, column 8 of the tile: (2 ×
        // 64 + 8) × 4 = 544.
        var at = ((130 - 128) * 64 + (200 - 192)) * 4;
        // 0xCC9933 reads back as 33 99 CC, so tile pixels are stored blue, green, red.
        Assert.Equal(new byte[] { 0x33, 0x99, 0xCC }, changed[(3, 2)][at..(at + 3)]);
    }

    [Fact]
    public void ClipboardReadsBackWhatItWrote()
    {
        var clipboard = new XdgClipboardProvider();
        var text = $"SyriVan ✓ {Guid.NewGuid()}";
        Assert.True(clipboard.Write(text));
        Assert.Equal(text, clipboard.Read());
    }

    [Fact]
    public void InjectorMovesThePointerAndPressesUntilReleased()
    {
        // These are X11's ShiftMask and Button1Mask bits in the pointer state mask.
        const uint shift = 1, button1 = 1 << 8;
        var injector = new X11InputInjector();
        // Coordinates are fractions of the screen. Y = 1 must land on the last row, not one past
        // it.
        injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.LeftDown, X = 0.25, Y = 1, Button = MouseButton.Left });
        injector.InjectKeyboardEvent(new KeyboardEventMessage { EventType = KeyboardEventType.KeyDown, Key = 0x10 }); // VK_SHIFT
        var (x, y, mask) = Xlib.QueryPointer();
        Assert.Equal(((int)Math.Round(0.25 * (Xlib.Width - 1)), Xlib.Height - 1), (x, y));
        // Only the shift and button-1 bits are compared, so other modifier bits that happen to be
        // set do not matter.
        Assert.Equal(shift | button1, mask & (shift | button1));

        injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.LeftUp, X = 0.25, Y = 1, Button = MouseButton.Left });
        // Releasing the button must leave the key press in place.
        Assert.Equal(shift, Xlib.QueryPointer().mask & (shift | button1));
        injector.ReleaseAll();
        // ReleaseAll must release both the button and the key that are still held.
        Assert.Equal(0u, Xlib.QueryPointer().mask & (shift | button1));
    }

    [Fact]
    public void InjectorWheelStepsOncePerNotchItsWayAndDoubleClickPressesTwice()
    {
        var injector = new X11InputInjector();
        var presses = Xlib.ButtonPresses(() =>
        {
            injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.MouseWheel, X = 0.5, Y = 0.5, Delta = 240 });
            injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.MouseWheel, X = 0.5, Y = 0.5, Delta = -120 });
            injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.DoubleClick, X = 0.5, Y = 0.5, Button = MouseButton.Right });
        });
        // In X11, button 4 scrolls up, 5 scrolls down and 3 is the right button. Delta 240 is two
        // notches of 120, -120 is one notch down, and a double click is two presses.
        Assert.Equal(new uint[] { 4, 4, 5, 3, 3 }, presses);
    }

    /// <summary>A second X client: draws on the root window and reads the pointer back.</summary>
    internal static class Xlib
    {
        const string LibX11 = "libX11.so.6";
        [DllImport(LibX11)] static extern nint XOpenDisplay(nint name);
        [DllImport(LibX11)] static extern ulong XDefaultRootWindow(nint display);
        [DllImport(LibX11)] static extern int XDisplayWidth(nint display, int screen);
        [DllImport(LibX11)] static extern int XDisplayHeight(nint display, int screen);
        [DllImport(LibX11)] static extern nint XDefaultGC(nint display, int screen);
        [DllImport(LibX11)] static extern int XSetForeground(nint display, nint gc, ulong pixel);
        [DllImport(LibX11)] static extern int XFillRectangle(nint display, ulong drawable, nint gc, int x, int y, uint w, uint h);
        [DllImport(LibX11)] static extern int XSync(nint display, int discard);
        [DllImport(LibX11)] static extern int XSelectInput(nint display, ulong w, long mask);
        [DllImport(LibX11)] static extern int XPending(nint display);
        /// <summary>
        /// The buffer holds a whole XEvent, which is 24 longs (192 bytes) on 64-bit.
        /// </summary>
        [DllImport(LibX11)] static extern int XNextEvent(nint display, byte[] xevent);
        [DllImport(LibX11)] static extern int XQueryPointer(nint display, ulong w, out ulong root, out ulong child,
            out int rootX, out int rootY, out int winX, out int winY, out uint mask);

        static nint _display;
        static nint Display
        {
            get
            {
                // One connection is opened on first use and kept for every later call. It is
                // separate from the injector's and the capture's.
                if (_display == 0) _display = XOpenDisplay(0);
                Assert.True(_display != 0, $"no X server on DISPLAY='{Environment.GetEnvironmentVariable("DISPLAY")}'");
                return _display;
            }
        }

        public static int Width => XDisplayWidth(Display, 0);
        public static int Height => XDisplayHeight(Display, 0);

        public static void Fill(int x, int y, uint w, uint h, uint rgb)
        {
            var gc = XDefaultGC(Display, 0);
            XSetForeground(Display, gc, rgb);
            XFillRectangle(Display, XDefaultRootWindow(Display), gc, x, y, w, h);
            // Waits until the server has drawn the rectangle, so the next capture sees it.
            XSync(Display, 0);
        }

        public static (int x, int y, uint mask) QueryPointer()
        {
            XQueryPointer(Display, XDefaultRootWindow(Display), out _, out _, out var x, out var y, out _, out _, out var mask);
            return (x, y, mask);
        }

        /// <summary>The buttons of the ButtonPress events (type 4; XButtonEvent.button at byte 84) that reach the
        /// root window while act runs.</summary>
        public static List<uint> ButtonPresses(Action act)
        {
            XSelectInput(Display, XDefaultRootWindow(Display), 1 << 2 /* ButtonPressMask */);
            // The selection must be in effect at the server before act sends any press.
            XSync(Display, 0);
            act();
            // Round-trips to the server so the presses act caused are queued here before the queue
            // is drained.
            XSync(Display, 0);
            var presses = new List<uint>();
            var ev = new byte[192];
            while (XPending(Display) > 0)
            {
                XNextEvent(Display, ev);
                // Only ButtonPress events (type 4) are kept. The button number sits at byte 84 of
                // the 64-bit XButtonEvent layout.
                if (BitConverter.ToInt32(ev, 0) == 4) presses.Add(BitConverter.ToUInt32(ev, 84));
            }
            // Deselects so presses from later tests do not pile up on this connection.
            XSelectInput(Display, XDefaultRootWindow(Display), 0);
            return presses;
        }
    }
}

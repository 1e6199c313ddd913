using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Protocol;

namespace SyriVan.Platform.Linux.Input;

/// <summary>
/// X11 input injection via the XTEST extension.
///
/// Mouse positions arrive normalised 0–1 of the captured screen and are scaled
/// to the root window. Keys arrive as Windows virtual-key codes (what the
/// viewer's UI hands the client) and are mapped to X keysyms, then to the
/// keycodes of the server's current keymap.
///
/// libX11.so.6 + libXtst.so.6 must be present (libxtst6 on Debian/Ubuntu).
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class X11InputInjector : IInputInjector
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";

    // Core X button numbers; 4 and 5 are one vertical wheel step up and down.
    private const uint ButtonLeft = 1;
    private const uint ButtonMiddle = 2;
    private const uint ButtonRight = 3;
    private const uint WheelUp = 4;
    private const uint WheelDown = 5;

    /// <summary>Xlib is not thread-safe; the host's event thread and the RPC threads
    /// both inject, so every call on the display runs under this lock.</summary>
    private readonly object _lock = new();
    private nint _display;
    private bool _openFailed;

    /// <summary>Buttons and keycodes pressed and not yet released, for ReleaseAll.</summary>
    private readonly HashSet<uint> _heldButtons = new();
    private readonly HashSet<uint> _heldKeys = new();

    public event Action<string>? OnLog;

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint displayName);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] private static extern int XDefaultScreen(nint display);
    [DllImport(LibX11)] private static extern int XDisplayWidth(nint display, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(nint display, int screen);
    /// <summary>KeyCode is a C unsigned char, KeySym an unsigned long.</summary>
    [DllImport(LibX11)] private static extern byte XKeysymToKeycode(nint display, ulong keysym);
    [DllImport(LibX11)] private static extern int XSync(nint display, int discard);

    [DllImport(LibXtst)] private static extern int XTestQueryExtension(nint display, out int eventBase, out int errorBase, out int major, out int minor);
    [DllImport(LibXtst)] private static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, ulong delay);
    [DllImport(LibXtst)] private static extern int XTestFakeButtonEvent(nint display, uint button, int isPress, ulong delay);
    [DllImport(LibXtst)] private static extern int XTestFakeKeyEvent(nint display, uint keycode, int isPress, ulong delay);

    public void InjectMouseEvent(MouseEventMessage message)
    {
        lock (_lock)
        {
            if (!EnsureDisplay()) return;

            // Every event carries the position, so the pointer is moved first and a press lands
            // where the viewer clicked.
            var screen = XDefaultScreen(_display);
            var x = (int)Math.Round(Math.Clamp(message.X, 0, 1) * (XDisplayWidth(_display, screen) - 1));
            var y = (int)Math.Round(Math.Clamp(message.Y, 0, 1) * (XDisplayHeight(_display, screen) - 1));
            XTestFakeMotionEvent(_display, screen, x, y, 0);

            switch (message.EventType)
            {
                case MouseEventType.LeftDown: Button(ButtonLeft, true); break;
                case MouseEventType.LeftUp: Button(ButtonLeft, false); break;
                case MouseEventType.RightDown: Button(ButtonRight, true); break;
                case MouseEventType.RightUp: Button(ButtonRight, false); break;
                case MouseEventType.MiddleDown: Button(ButtonMiddle, true); break;
                case MouseEventType.MiddleUp: Button(ButtonMiddle, false); break;
                case MouseEventType.DoubleClick:
                    var button = message.Button switch
                    {
                        MouseButton.Right => ButtonRight,
                        MouseButton.Middle => ButtonMiddle,
                        _ => ButtonLeft,
                    };
                    for (int i = 0; i < 2; i++) { Button(button, true); Button(button, false); }
                    break;
                case MouseEventType.MouseWheel:
                    // X has no wheel amount, only steps: one per started notch of 120.
                    var wheel = message.Delta > 0 ? WheelUp : WheelDown;
                    for (int i = 0; i < (Math.Abs(message.Delta) + 119) / 120; i++) { Button(wheel, true); Button(wheel, false); }
                    break;
            }
            // A round trip, so the server has acted on the events when the call returns.
            XSync(_display, 0);
        }
    }

    public void InjectKeyboardEvent(KeyboardEventMessage message)
    {
        var keysym = VirtualKeyToKeysym(message.Key);
        if (keysym == 0)
        {
            OnLog?.Invoke($"[input] no X keysym for virtual key 0x{message.Key:X2}");
            return;
        }
        lock (_lock)
        {
            if (!EnsureDisplay()) return;
            uint keycode = XKeysymToKeycode(_display, keysym);
            if (keycode == 0)
            {
                OnLog?.Invoke($"[input] keysym 0x{keysym:X} is not in the X keymap");
                return;
            }
            var down = message.EventType == KeyboardEventType.KeyDown;
            XTestFakeKeyEvent(_display, keycode, down ? 1 : 0, 0);
            if (down) _heldKeys.Add(keycode);
            else _heldKeys.Remove(keycode);
            XSync(_display, 0);
        }
    }

    public void ReleaseAll()
    {
        lock (_lock)
        {
            if (_display == nint.Zero) return;
            foreach (var keycode in _heldKeys) XTestFakeKeyEvent(_display, keycode, 0, 0);
            foreach (var button in _heldButtons) XTestFakeButtonEvent(_display, button, 0, 0);
            _heldKeys.Clear();
            _heldButtons.Clear();
            XSync(_display, 0);
        }
    }

    private void Button(uint button, bool press)
    {
        XTestFakeButtonEvent(_display, button, press ? 1 : 0, 0);
        if (press) _heldButtons.Add(button);
        else _heldButtons.Remove(button);
    }

    /// <summary>Opens the display on first use. A failure is logged once and not retried, so a
    /// stream of mouse moves does not flood the log.</summary>
    private bool EnsureDisplay()
    {
        if (_display != nint.Zero) return true;
        if (_openFailed) return false;
        _openFailed = true;
        try
        {
            var display = XOpenDisplay(nint.Zero);
            if (display == nint.Zero)
            {
                OnLog?.Invoke($"[input] XOpenDisplay returned null (DISPLAY='{Environment.GetEnvironmentVariable("DISPLAY")}') — input injection disabled");
                return false;
            }
            if (XTestQueryExtension(display, out _, out _, out _, out _) == 0)
            {
                OnLog?.Invoke("[input] XTEST extension not available on this X server — input injection disabled");
                XCloseDisplay(display);
                return false;
            }
            _display = display;
            _openFailed = false;
            return true;
        }
        catch (DllNotFoundException ex)
        {
            OnLog?.Invoke($"[input] {ex.Message} — install libxtst6");
            return false;
        }
    }

    /// <summary>
    /// Windows virtual-key code → X keysym (X11/keysymdef.h). Letters map to the lower-case
    /// keysym and punctuation to the US layout's unshifted character, as the keymap lists them;
    /// Shift arrives as its own key. 0 = no such key.
    /// </summary>
    private static ulong VirtualKeyToKeysym(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => (ulong)vk,                      // '0'..'9' share their ASCII keysyms
        >= 0x41 and <= 0x5A => (ulong)(vk + 0x20),             // 'A'..'Z' → XK_a..XK_z
        >= 0x60 and <= 0x69 => 0xFFB0 + (ulong)(vk - 0x60),    // VK_NUMPAD0..9 → XK_KP_0..9
        >= 0x70 and <= 0x87 => 0xFFBE + (ulong)(vk - 0x70),    // VK_F1..F24 → XK_F1..F24
        0x08 => 0xFF08, // BackSpace
        0x09 => 0xFF09, // Tab
        0x0C => 0xFF0B, // Clear
        0x0D => 0xFF0D, // Return
        0x10 or 0xA0 => 0xFFE1, // Shift_L
        0xA1 => 0xFFE2, // Shift_R
        0x11 or 0xA2 => 0xFFE3, // Control_L
        0xA3 => 0xFFE4, // Control_R
        0x12 or 0xA4 => 0xFFE9, // Alt_L
        0xA5 => 0xFFEA, // Alt_R
        0x13 => 0xFF13, // Pause
        0x14 => 0xFFE5, // Caps_Lock
        0x1B => 0xFF1B, // Escape
        0x20 => 0x0020, // space
        0x21 => 0xFF55, // Prior (Page Up)
        0x22 => 0xFF56, // Next (Page Down)
        0x23 => 0xFF57, // End
        0x24 => 0xFF50, // Home
        0x25 => 0xFF51, // Left
        0x26 => 0xFF52, // Up
        0x27 => 0xFF53, // Right
        0x28 => 0xFF54, // Down
        0x2C => 0xFF61, // Print
        0x2D => 0xFF63, // Insert
        0x2E => 0xFFFF, // Delete
        0x5B => 0xFFEB, // Super_L
        0x5C => 0xFFEC, // Super_R
        0x5D => 0xFF67, // Menu
        0x6A => 0xFFAA, // KP_Multiply
        0x6B => 0xFFAB, // KP_Add
        0x6C => 0xFFAC, // KP_Separator
        0x6D => 0xFFAD, // KP_Subtract
        0x6E => 0xFFAE, // KP_Decimal
        0x6F => 0xFFAF, // KP_Divide
        0x90 => 0xFF7F, // Num_Lock
        0x91 => 0xFF14, // Scroll_Lock
        0xBA => ';',
        0xBB => '=',
        0xBC => ',',
        0xBD => '-',
        0xBE => '.',
        0xBF => '/',
        0xC0 => '`',
        0xDB => '[',
        0xDC => '\\',
        0xDD => ']',
        0xDE => '\'',
        0xE2 => '<',    // VK_OEM_102, the extra key beside left Shift on ISO keyboards
        _ => 0,
    };
}

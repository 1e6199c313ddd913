using SyriVan.Shared.Network;
using SyriVan.Shared.Protocol;
using WireButton = SyriVan.Shared.Network.MouseButton;
using InjectorButton = SyriVan.Shared.Protocol.MouseButton;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Turns the input a viewer sends into the injector's events. The viewer sends mouse positions in
/// pixels of the screen it is shown (the size the last TileGridInfo announced); the injector takes
/// them normalised 0–1 of that screen. Keys pass through as the viewer's virtual-key codes.
/// </summary>
public static class InputMapper
{
    private static int _width, _height;

    /// <summary>Set by the capture side whenever the captured screen's size is known or changes.</summary>
    public static void SetScreenSize(int width, int height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>Null for a kind that is no mouse event.</summary>
    public static MouseEventMessage? ToMouseEvent(SyriVanMessageType kind, int x, int y, WireButton button, int delta)
    {
        MouseEventType? type = kind switch
        {
            SyriVanMessageType.MouseMove => MouseEventType.MouseMove,
            SyriVanMessageType.MouseWheel => MouseEventType.MouseWheel,
            SyriVanMessageType.MouseDoubleClick => MouseEventType.DoubleClick,
            SyriVanMessageType.MouseDown => button switch
            {
                WireButton.Right => MouseEventType.RightDown,
                WireButton.Middle => MouseEventType.MiddleDown,
                _ => MouseEventType.LeftDown,
            },
            SyriVanMessageType.MouseUp => button switch
            {
                WireButton.Right => MouseEventType.RightUp,
                WireButton.Middle => MouseEventType.MiddleUp,
                _ => MouseEventType.LeftUp,
            },
            _ => null,
        };
        if (type is null) return null;

        return new MouseEventMessage
        {
            EventType = type.Value,
            // The last pixel column/row is 1, as the injector scales by size − 1.
            X = _width > 1 ? (double)x / (_width - 1) : 0,
            Y = _height > 1 ? (double)y / (_height - 1) : 0,
            Button = button switch
            {
                WireButton.Right => InjectorButton.Right,
                WireButton.Middle => InjectorButton.Middle,
                _ => InjectorButton.Left,
            },
            Delta = delta,
        };
    }

    public static KeyboardEventMessage ToKeyboardEvent(SyriVanMessageType kind, int keyCode) => new()
    {
        EventType = kind == SyriVanMessageType.KeyUp ? KeyboardEventType.KeyUp : KeyboardEventType.KeyDown,
        Key = keyCode,
    };
}

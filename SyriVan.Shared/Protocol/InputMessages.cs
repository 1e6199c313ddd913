using System.Text.Json.Serialization;

namespace SyriVan.Shared.Protocol;

public enum KeyboardEventType
{
    KeyDown,
    KeyUp
}

/// <summary>Injector-side button; the wire's own button enum lives in SyriVan.Shared.Network.</summary>
public enum MouseButton
{
    None,
    Left,
    Right,
    Middle
}

public enum MouseEventType
{
    MouseMove,
    LeftDown,
    LeftUp,
    RightDown,
    RightUp,
    MiddleDown,
    MiddleUp,
    DoubleClick,
    MouseWheel
}

/// <summary>
/// Mouse event for the injector. X and Y are normalised to the captured screen: 0 is the left/top edge, 1 the
/// right/bottom edge. Delta is the wheel movement in notches of 120, positive upwards.
/// </summary>
public class MouseEventMessage
{
    [JsonPropertyName("eventType")]
    public MouseEventType EventType { get; set; }

    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("button")]
    public MouseButton Button { get; set; }

    [JsonPropertyName("delta")]
    public int Delta { get; set; }
}

/*
 * Encodes mouse and keyboard input events into a NetDataWriter and decodes them again. Each
 * Serialize writes a leading message type byte that its Deserialize does not read. The caller must
 * therefore consume that byte first and use it to choose the decoder.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for mouse and keyboard input events.
/// </summary>
public static class MouseEventSerializer
{
    public static void Serialize(NetDataWriter writer, SyriVanMessageType eventType, int x, int y, MouseButton button = MouseButton.Left, int delta = 0)
    {
        writer.Put((byte)eventType);
        writer.Put(x);
        writer.Put(y);
        // The button goes out as a single byte, and the reader casts that byte back to
        // MouseButton.
        writer.Put((byte)button);
        writer.Put(delta);
    }

    public static (int X, int Y, MouseButton Button, int Delta) Deserialize(NetDataReader reader)
    {
        int x = reader.GetInt();
        int y = reader.GetInt();
        MouseButton button = (MouseButton)reader.GetByte();
        int delta = reader.GetInt();
        return (x, y, button, delta);
    }
}

public static class KeyboardEventSerializer
{
    public static void Serialize(NetDataWriter writer, SyriVanMessageType eventType, int keyCode, bool shift, bool ctrl, bool alt)
    {
        writer.Put((byte)eventType);
        writer.Put(keyCode);
        // Each modifier is written as its own bool in shift, ctrl, alt order, which is the order
        // the reads below expect.
        writer.Put(shift);
        writer.Put(ctrl);
        writer.Put(alt);
    }

    public static (int KeyCode, bool Shift, bool Ctrl, bool Alt) Deserialize(NetDataReader reader)
    {
        int keyCode = reader.GetInt();
        bool shift = reader.GetBool();
        bool ctrl = reader.GetBool();
        bool alt = reader.GetBool();
        return (keyCode, shift, ctrl, alt);
    }
}

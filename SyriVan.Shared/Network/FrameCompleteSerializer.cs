/*
 * Writes a frame-complete message as two int32 values followed by two int64 values, with no
 * message type byte, and reads it back. Deserialize must read the fields in the same order that
 * Serialize writes them.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for frame complete messages.
/// Marks end of tile stream for a frame.
/// </summary>
public static class FrameCompleteSerializer
{
    public static void Serialize(NetDataWriter writer, FrameCompleteMessage frameComplete)
    {
        // The order of these four writes is the wire layout.
        writer.Put(frameComplete.FrameNumber);
        writer.Put(frameComplete.TileCount);
        writer.Put(frameComplete.CaptureTimestamp);
        writer.Put(frameComplete.CompleteTimestamp);
    }

    public static FrameCompleteMessage Deserialize(NetDataReader reader)
    {
        return new FrameCompleteMessage
        {
            FrameNumber = reader.GetInt(),
            TileCount = reader.GetInt(),
            CaptureTimestamp = reader.GetLong(),
            CompleteTimestamp = reader.GetLong()
        };
    }
}

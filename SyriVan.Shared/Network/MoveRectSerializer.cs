/*
 * Packs a frame's batch of rectangle move instructions into binary and reads it back. The layout
 * is frame number, capture timestamp and instruction count, followed by six int32 values per
 * instruction. No type byte is written. The reader returns null on malformed input rather than
 * throwing.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for WSC MoveRect messages (batched move instructions).
/// </summary>
public static class MoveRectSerializer
{
    /// <summary>Serialize MoveRect message to binary format</summary>
    public static void Serialize(NetDataWriter writer, WscMoveRectMessage message)
    {
        writer.Put(message.FrameNumber);
        writer.Put(message.HostCaptureTimestamp);
        // The count precedes the records so the reader knows how many 24-byte instructions follow.
        writer.Put(message.MoveInstructions.Count);
        
        foreach (var move in message.MoveInstructions)
        {
            writer.Put(move.SourceX);
            writer.Put(move.SourceY);
            writer.Put(move.DestX);
            writer.Put(move.DestY);
            writer.Put(move.Width);
            writer.Put(move.Height);
        }
    }

    /// <summary>Deserialize MoveRect message from binary format</summary>
    public static WscMoveRectMessage? Deserialize(NetDataReader reader)
    {
        try
        {
            int frameNumber = reader.GetInt();
            long captureTimestamp = reader.GetLong();
            int count = reader.GetInt();
            
            // Each move instruction is 6x int32 = 24 bytes
            const int MOVE_INSTRUCTION_SIZE = 6 * 4;
            // A negative count is rejected, as is a count larger than the remaining bytes can
            // hold. For example, 100 bytes left allows at most 4 instructions, so a count of 5
            // returns null before the list is allocated.
            if (count < 0 || count > reader.AvailableBytes / MOVE_INSTRUCTION_SIZE)
            {
                return null;
            }
            
            var moves = new List<MoveInstruction>(count);
            for (int i = 0; i < count; i++)
            {
                moves.Add(new MoveInstruction
                {
                    SourceX = reader.GetInt(),
                    SourceY = reader.GetInt(),
                    DestX = reader.GetInt(),
                    DestY = reader.GetInt(),
                    Width = reader.GetInt(),
                    Height = reader.GetInt()
                });
            }
            
            return new WscMoveRectMessage
            {
                FrameNumber = frameNumber,
                HostCaptureTimestamp = captureTimestamp,
                MoveInstructions = moves
            };
        }
        catch (Exception)
        {
            // Any exception raised while reading yields null instead of propagating.
            return null;
        }
    }
}

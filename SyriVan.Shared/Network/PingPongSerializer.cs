using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for ping/pong latency measurement messages.
/// Used by client to measure network round-trip time.
/// </summary>
public static class PingPongSerializer
{
    /// <summary>
    /// Serialize a ping or pong message.
    /// </summary>
    public static void Serialize(NetDataWriter writer, SyriVanMessageType messageType, int sequence, long timestamp)
    {
        // Deserialize does not read this type byte, so the caller must consume it first.
        writer.Put((byte)messageType);
        writer.Put(sequence);
        writer.Put(timestamp);
    }

    /// <summary>
    /// Deserialize a ping or pong message.
    /// </summary>
    public static (int Sequence, long Timestamp) Deserialize(NetDataReader reader)
    {
        int sequence = reader.GetInt();
        long timestamp = reader.GetLong();
        return (sequence, timestamp);
    }
}

using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Serialization;

/// <summary>
/// Serializer for the connection marker. The type byte is written by the caller.
/// </summary>
public static class ConnectionEstablishedSerializer
{
    public static void Serialize(NetDataWriter writer, ConnectionEstablishedMessage message)
    {
        // The write order must match Deserialize field for field; there is no length or version
        // prefix to catch a mismatch.
        writer.Put(message.CurrentFrameNumber);
        writer.Put(message.Timestamp);
        writer.Put(message.IsPrimary);
        writer.Put(message.PeerCount);
        writer.Put(message.IsServiceMode);
    }

    /// <summary>
    /// Reads in exactly the order Serialize writes.
    /// </summary>
    public static ConnectionEstablishedMessage Deserialize(NetDataReader reader) => new()
    {
        CurrentFrameNumber = reader.GetInt(),
        Timestamp = reader.GetLong(),
        IsPrimary = reader.GetBool(),
        PeerCount = reader.GetInt(),
        IsServiceMode = reader.GetBool(),
    };
}

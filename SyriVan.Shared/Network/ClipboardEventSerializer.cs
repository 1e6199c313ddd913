using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network
{
    public static class ClipboardEventSerializer
    {
        public static void Serialize(NetDataWriter writer, ClipboardEventMessage message)
        {
            // Nulls are written as empty strings, so after a round trip these fields are empty
            // rather than null.
            writer.Put(message.OriginId ?? string.Empty);
            // Read back with GetLong, so Timestamp must stay a long on both sides.
            writer.Put(message.Timestamp);
            writer.Put(message.ContentHash ?? string.Empty);
            writer.Put(message.Text ?? string.Empty);
        }

        public static ClipboardEventMessage Deserialize(NetDataReader reader)
        {
            return new ClipboardEventMessage
            {
                OriginId = reader.GetString(),
                Timestamp = reader.GetLong(),
                ContentHash = reader.GetString(),
                Text = reader.GetString()
            };
        }
    }
}

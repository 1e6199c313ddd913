using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network
{
    public static class CaptureStatusSerializer
    {
        public static void Serialize(NetDataWriter writer, CaptureStatusMessage message)
        {
            // Field order is the wire format; Deserialize must read the same three fields in the
            // same order.
            writer.Put(message.Os ?? string.Empty);
            writer.Put(message.Capturing);
            // A null reason is sent as "ok", so the receiver never sees a null Reason.
            writer.Put(message.Reason ?? "ok");
        }

        public static CaptureStatusMessage Deserialize(NetDataReader reader)
        {
            return new CaptureStatusMessage
            {
                Os = reader.GetString(),
                Capturing = reader.GetBool(),
                Reason = reader.GetString()
            };
        }
    }
}

using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network
{
    /// <summary>
    /// Serializer for E2ELatencyFeedbackMessage
    /// </summary>
    public static class E2ELatencyFeedbackSerializer
    {
        public static void Serialize(NetDataWriter writer, E2ELatencyFeedbackMessage message)
        {
            // Read order must match exactly: three doubles, an int, a double, then a long.
            writer.Put(message.AverageE2ELatencyMs);
            writer.Put(message.MaxE2ELatencyMs);
            writer.Put(message.MinE2ELatencyMs);
            writer.Put(message.FramesReceived);
            writer.Put(message.RenderedFps);
            writer.Put(message.ClientSendTimestamp);
            // Tile-loss stats (appended for backward compatibility)
            writer.Put(message.TileLossPercentRecent);
            writer.Put(message.AvgMissingTilesPerFrame);
        }

        public static E2ELatencyFeedbackMessage Deserialize(NetDataReader reader)
        {
            var message = new E2ELatencyFeedbackMessage
            {
                AverageE2ELatencyMs = reader.GetDouble(),
                MaxE2ELatencyMs = reader.GetDouble(),
                MinE2ELatencyMs = reader.GetDouble(),
                FramesReceived = reader.GetInt(),
                RenderedFps = reader.GetDouble(),
                ClientSendTimestamp = reader.GetLong()
            };

            // Backward compatible: if tile-loss fields are not present, leave defaults
            if (reader.AvailableBytes >= sizeof(double) + sizeof(int))
            {
                try
                {
                    message.TileLossPercentRecent = reader.GetDouble();
                    message.AvgMissingTilesPerFrame = reader.GetInt();
                }
                catch
                {
                    // Ignore if malformed
                    message.TileLossPercentRecent = 0.0;
                    // Both fields are reset together so a partial read never leaves only one of
                    // them set.
                    message.AvgMissingTilesPerFrame = 0;
                }
            }

            return message;
        }
    }
}

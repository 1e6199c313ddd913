/*
 * Writes the quality settings message, including its own type byte, and reads it back without that
 * byte. On read, the NAT type, initial RTT and local IPv4 are optional and keep their defaults
 * when the buffer ends early, so a shorter message still decodes.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for quality settings message.
/// </summary>
public static class QualitySettingsSerializer
{
    public static void Serialize(
        NetDataWriter writer,
        int targetFps,
        int tileSize,
        bool useAdaptiveTiles,
        string natType = "",
        int initialRttMs = 0,
        string localIpv4 = "")
    {
        writer.Put((byte)SyriVanMessageType.QualitySettings);
        writer.Put(targetFps);
        writer.Put(tileSize);
        writer.Put(useAdaptiveTiles);
        // Null strings are written as empty so that each field is still present in the stream.
        writer.Put(natType ?? string.Empty);
        writer.Put(initialRttMs);
        writer.Put(localIpv4 ?? string.Empty);
    }

    public static (int TargetFps, int TileSize, bool UseAdaptiveTiles, string NatType, int InitialRttMs, string LocalIpv4) Deserialize(NetDataReader reader)
    {
        int targetFps = reader.GetInt();
        int tileSize = reader.GetInt();
        bool useAdaptiveTiles = reader.GetBool();

        // Optional fields for NAT/network compatibility (backward compatible)
        string natType = string.Empty;
        int initialRttMs = 0;
        string localIpv4 = string.Empty;

        if (reader.AvailableBytes > 0)
        {
            try
            {
                natType = reader.GetString();
                // The RTT is read only when four bytes remain, so a message that ends after the
                // NAT string still decodes.
                if (reader.AvailableBytes >= 4)
                {
                    initialRttMs = reader.GetInt();
                }
                if (reader.AvailableBytes > 0)
                {
                    localIpv4 = reader.GetString();
                }
            }
            catch
            {
                // A failed read resets all three optional fields, so a partly decoded tail is
                // never returned.
                natType = string.Empty;
                initialRttMs = 0;
                localIpv4 = string.Empty;
            }
        }

        return (targetFps, tileSize, useAdaptiveTiles, natType, initialRttMs, localIpv4);
    }
}

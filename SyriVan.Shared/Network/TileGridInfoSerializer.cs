/*
 * Writes and reads the tile grid layout (screen size, tile size, tile counts, a timestamp, and the
 * monitor index and name) with no type byte, in matching field order.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for tile grid updates.
/// Sends grid layout info when resolution or tile size changes.
/// </summary>
public static class TileGridInfoSerializer
{
    public static void Serialize(NetDataWriter writer, TileGridInfoMessage gridInfo)
    {
        writer.Put(gridInfo.ScreenWidth);
        writer.Put(gridInfo.ScreenHeight);
        writer.Put(gridInfo.TileSize);
        writer.Put(gridInfo.TilesX);
        writer.Put(gridInfo.TilesY);
        writer.Put(gridInfo.TotalTiles);
        // The timestamp travels as DateTime ticks and is rebuilt with new DateTime(ticks), which
        // gives it an Unspecified Kind whatever Kind it was sent with.
        writer.Put(gridInfo.Timestamp.Ticks);
        writer.Put(gridInfo.MonitorIndex);
        writer.Put(gridInfo.MonitorName);
    }

    public static TileGridInfoMessage Deserialize(NetDataReader reader)
    {
        return new TileGridInfoMessage
        {
            ScreenWidth = reader.GetInt(),
            ScreenHeight = reader.GetInt(),
            TileSize = reader.GetInt(),
            TilesX = reader.GetInt(),
            TilesY = reader.GetInt(),
            TotalTiles = reader.GetInt(),
            Timestamp = new DateTime(reader.GetLong()),
            MonitorIndex = reader.GetInt(),
            MonitorName = reader.GetString()
        };
    }
}

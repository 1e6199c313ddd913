using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Serialization;

/// <summary>
/// Serializer for a frame's tile manifest. The type byte is written by the caller. Tiles are grid
/// coordinates, two 16-bit values each.
/// </summary>
public static class TileManifestSerializer
{
    public static void Serialize(NetDataWriter writer, TileManifestMessage manifest)
    {
        writer.Put(manifest.FrameNumber);
        writer.Put(manifest.TileCount);
        writer.Put(manifest.PartNumber);
        writer.Put(manifest.TotalParts);
        TileListSerializer.Write(writer, manifest.ChangedTiles);
    }

    public static TileManifestMessage Deserialize(NetDataReader reader) => new()
    {
        FrameNumber = reader.GetInt(),
        TileCount = reader.GetInt(),
        PartNumber = reader.GetInt(),
        TotalParts = reader.GetInt(),
        ChangedTiles = TileListSerializer.Read(reader),
    };
}

/// <summary>
/// Serializer for a request to resend tiles. The type byte is written by the caller.
/// </summary>
public static class TileRequestSerializer
{
    public static void Serialize(NetDataWriter writer, TileRequestMessage request)
    {
        writer.Put(request.FrameNumber);
        TileListSerializer.Write(writer, request.Tiles);
    }

    public static TileRequestMessage Deserialize(NetDataReader reader) => new()
    {
        FrameNumber = reader.GetInt(),
        Tiles = TileListSerializer.Read(reader),
    };
}

/// <summary>A count, then (x, y) grid coordinates as unsigned 16-bit values.</summary>
internal static class TileListSerializer
{
    internal static void Write(NetDataWriter writer, List<(int X, int Y)> tiles)
    {
        writer.Put(tiles.Count);
        foreach (var (x, y) in tiles)
        {
            writer.Put((ushort)x);
            writer.Put((ushort)y);
        }
    }

    internal static List<(int X, int Y)> Read(NetDataReader reader)
    {
        int count = reader.GetInt();
        // A count the remaining bytes cannot hold is malformed; it is refused before it sizes the list.
        if (count < 0 || count > reader.AvailableBytes / 4)
            throw new InvalidDataException($"bad tile count {count}");
        var tiles = new List<(int X, int Y)>(count);
        for (int i = 0; i < count; i++)
            tiles.Add((reader.GetUShort(), reader.GetUShort()));
        return tiles;
    }
}

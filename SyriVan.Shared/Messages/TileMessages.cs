namespace SyriVan.Shared.Messages;

/// <summary>
/// Values of <see cref="WscTileUpdateMessage.Mode"/>. The first four are the codec's encoding modes, by the
/// same numbers.
/// </summary>
public static class WscMode
{
    /// <summary>The tile is unchanged: the receiver keeps what it has.</summary>
    public const byte Reference = 0;
    public const byte Lossless = 1;
    public const byte Delta = 2;
    public const byte MotionCompensation = 3;
    /// <summary>A reset message's mode; it carries no pixels.</summary>
    public const byte SolidFill = 4;
}

/// <summary>One encoded tile. The fields up to Data travel on the wire; the rest are the sender's own.</summary>
public class WscTileUpdateMessage
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int GridX { get; set; }
    public int GridY { get; set; }
    public byte Mode { get; set; }
    public int CompressedSize { get; set; }
    public int OriginalSize { get; set; }
    public byte ColorSpace { get; set; }
    public byte ColorRange { get; set; }
    public ulong Hash { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public int SequenceNumber { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public byte ContentType { get; set; }
    public double EncodeTimeMs { get; set; }
}

public class WscTileBatchMessage
{
    public List<WscTileUpdateMessage> Tiles { get; set; } = new();
    public int BatchSize { get; set; }
    public long HostCaptureTimestamp { get; set; }
    public long HostEncodeTimestamp { get; set; }
    public long HostSendTimestamp { get; set; }
    public int FrameNumber { get; set; }
    public int TotalCompressedSize { get; set; }
    public int TotalOriginalSize { get; set; }
    /// <summary>Stamped by the receiver; never sent.</summary>
    public long ClientReceiveTimestamp { get; set; }
}

/// <summary>The grid the host cuts its screen into; every tile batch after it refers to this grid.</summary>
public class TileGridInfoMessage
{
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public int TileSize { get; set; }
    public int TilesX { get; set; }
    public int TilesY { get; set; }
    public int TotalTiles { get; set; }
    public DateTime Timestamp { get; set; }
    public int MonitorIndex { get; set; }
    public string MonitorName { get; set; } = string.Empty;

    /// <summary>A grid of square tiles covering the screen; edge tiles are clipped, so the counts round up.</summary>
    public static TileGridInfoMessage Create(int screenWidth, int screenHeight, int tileSize, int monitorIndex, string monitorName)
    {
        int tilesX = (screenWidth + tileSize - 1) / tileSize;
        int tilesY = (screenHeight + tileSize - 1) / tileSize;
        return new TileGridInfoMessage
        {
            ScreenWidth = screenWidth,
            ScreenHeight = screenHeight,
            TileSize = tileSize,
            TilesX = tilesX,
            TilesY = tilesY,
            TotalTiles = tilesX * tilesY,
            Timestamp = DateTime.UtcNow,
            MonitorIndex = monitorIndex,
            MonitorName = monitorName,
        };
    }
}

/// <summary>Marks the end of one frame's tiles.</summary>
public class FrameCompleteMessage
{
    public int FrameNumber { get; set; }
    public int TileCount { get; set; }
    public long CaptureTimestamp { get; set; }
    public long CompleteTimestamp { get; set; }
}

/// <summary>
/// The tiles one frame changed, sent reliably after the frame's unreliable fragments so the receiver can tell
/// which tiles never arrived. A long list is split into parts; TileCount counts all parts.
/// </summary>
public class TileManifestMessage
{
    public int FrameNumber { get; set; }
    public int TileCount { get; set; }
    public int PartNumber { get; set; } = 1;
    public int TotalParts { get; set; } = 1;
    public List<(int X, int Y)> ChangedTiles { get; set; } = new();
}

/// <summary>The receiver asks the host to send these grid tiles of a frame again.</summary>
public class TileRequestMessage
{
    public int FrameNumber { get; set; }
    public List<(int X, int Y)> Tiles { get; set; } = new();

    public override string ToString() => $"frame #{FrameNumber}, {Tiles.Count} tile(s)";
}

public class WscMoveRectMessage
{
    public int FrameNumber { get; set; }
    public long HostCaptureTimestamp { get; set; }
    public List<MoveInstruction> MoveInstructions { get; set; } = new();
}

/// <summary>Copy a rectangle the receiver already shows from Source to Dest.</summary>
public class MoveInstruction
{
    public int SourceX { get; set; }
    public int SourceY { get; set; }
    public int DestX { get; set; }
    public int DestY { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>Host → viewer: whether the screen is being captured, and why not.</summary>
public class CaptureStatusMessage
{
    public string Os { get; set; } = string.Empty;
    public bool Capturing { get; set; }
    public string Reason { get; set; } = "ok";
}

/// <summary>One Opus packet of host audio.</summary>
public class AudioFrameMessage
{
    public int SequenceNumber { get; set; }
    public long CaptureTimestampTicks { get; set; }
    public int SampleRate { get; set; }
    public byte Channels { get; set; }
    public ushort SamplesPerChannel { get; set; }
    public byte[] OpusPayload { get; set; } = Array.Empty<byte>();
}

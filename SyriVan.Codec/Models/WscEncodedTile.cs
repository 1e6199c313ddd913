/*
 * Holds one encoded tile's payload with its grid position, pixel placement, encoding mode, content
 * type, sizes, timing and hash, plus a one-line summary for logs.
 */
using System;

namespace SyriVan.Codec.Models;

/// <summary>
/// Encoded WSC tile data (GPU-compressed or CPU fallback)
/// </summary>
public class WscEncodedTile
{
    /// <summary>
    /// Starts as an empty array, so it is never null unless set to null.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int GridX { get; set; }        // Tile column
    public int GridY { get; set; }        // Tile row
    public int X { get; set; }            // Pixel X offset
    public int Y { get; set; }            // Pixel Y offset
    public int Width { get; set; }
    public int Height { get; set; }
    public WscEncodingMode Mode { get; set; }
    public int OriginalSize { get; set; }
    public int CompressedSize { get; set; }
    public TileContentType ContentType { get; set; }
    /// <summary>
    /// Original size over compressed size, for example 12000 / 3000 = 4.0; a compressed size of
    /// zero yields infinity instead of dividing by zero.
    /// </summary>
    public float CompressionRatio => CompressedSize > 0 ? (float)OriginalSize / CompressedSize : float.PositiveInfinity;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public double EncodeTimeMs { get; set; }
    public ulong Hash { get; set; }
    
    public override string ToString() =>
        $"WscTile[{GridX},{GridY}] {Mode} {ContentType} {CompressedSize}B ({CompressionRatio:F1}:1) {EncodeTimeMs:F2}ms";
}

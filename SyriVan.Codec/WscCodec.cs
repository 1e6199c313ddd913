using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Versioning;
using SkiaSharp;
using SyriVan.Codec.Encoders;
using SyriVan.Codec.Models;
using SyriVan.Codec.Optimization;

namespace SyriVan.Codec;

/// <summary>
/// WSC tile codec: every tile is encoded lossless (RLE + LZ4); when the previous tile at the same
/// position is given, a delta against it is sent instead where that is smaller.
///
/// Pixels go in as packed RGB24 (R, G, B). Decoders by <see cref="WscEncodedTile.Mode"/>:
/// LOSSLESS → <see cref="LosslessEncoder.DecodeSKBitmap"/>; DELTA →
/// <see cref="DeltaEncoder.DecodeSKBitmap"/> over the previous decoded tile. Both return
/// Bgra8888 bitmaps. Safe to share between threads.
/// </summary>
public class WscCodec
{
    private readonly LosslessEncoder _lossless;
    private readonly DeltaEncoder _delta = new();
    private readonly bool _forceAdaptiveUpperBypass;

    /// <summary>
    /// Last lossless stream per grid position with the hash of its pixels, so a tile that comes
    /// again unchanged (a full refresh, a resend) is not compressed twice.
    /// </summary>
    private readonly ConcurrentDictionary<(int gridX, int gridY), (ulong hash, byte[] data)> _losslessCache = new();

    private long _totalTiles;
    private long _losslessTiles;
    private long _deltaTiles;
    private long _totalOriginalBytes;
    private long _totalCompressedBytes;
    private long _cacheHits;

    /// <param name="useSimd">Use AVX2 in the RLE stage where the CPU has it.</param>
    /// <param name="forceAdaptiveUpperBypass">Bypass the adaptive mode choice: every tile goes out
    /// lossless, even when a previous tile is given.</param>
    public WscCodec(bool useSimd = true, bool forceAdaptiveUpperBypass = false)
    {
        _lossless = new LosslessEncoder(useSimd);
        // Same rule as LosslessEncoder: SIMD is on only where it is asked for and supported.
        IsSimdEnabled = useSimd && Avx2.IsSupported;
        _forceAdaptiveUpperBypass = forceAdaptiveUpperBypass;
    }

    public bool IsSimdEnabled { get; }

    /// <summary>
    /// Encode a GDI+ tile at grid (gridX, gridY); GDI+ bitmaps decode with the Bitmap decoders.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WscEncodedTile Encode(Bitmap tile, int gridX, int gridY, Bitmap? previousTile)
    {
        var timer = Stopwatch.StartNew();
        var data = _lossless.Encode(tile);
        var encoded = new WscEncodedTile
        {
            Mode = WscEncodingMode.LOSSLESS,
            Data = data,
            // The codec does not see a Bitmap's pixels, so the hash is taken over its lossless
            // stream, which depends on the pixels alone.
            Hash = Fnv1a(data),
        };
        if (previousTile != null && !_forceAdaptiveUpperBypass
            && previousTile.Width == tile.Width && previousTile.Height == tile.Height)
        {
            TakeIfSmaller(encoded, _delta.Encode(tile, previousTile));
        }
        return Finish(encoded, gridX, gridY, gridX * tile.Width, gridY * tile.Height, tile.Width, tile.Height, timer);
    }

    /// <summary>
    /// Encode a tile already cut out of the frame (pixel position x, y).
    /// </summary>
    public WscEncodedTile EncodeDirect(SKBitmap currentTile, int gridX, int gridY, int x, int y, SKBitmap? previousTile)
    {
        var rgb = SkiaSharpHelper.SKBitmapToRGB24(currentTile);
        var previousRgb = previousTile != null ? SkiaSharpHelper.SKBitmapToRGB24(previousTile) : null;
        return EncodeRgb(rgb, previousRgb, gridX, gridY, x, y, currentTile.Width, currentTile.Height);
    }

    /// <summary>
    /// Encode the region (x, y, width, height) of a whole frame, reading the frame's pixels in
    /// place through a subset that shares them.
    /// </summary>
    public WscEncodedTile EncodeZeroCopy(SKBitmap frame, int x, int y, int width, int height, int gridX, int gridY, SKBitmap? previousFrame)
    {
        var region = SKRectI.Create(x, y, width, height);
        using var tile = new SKBitmap();
        frame.ExtractSubset(tile, region);
        byte[]? previousRgb = null;
        if (previousFrame != null)
        {
            using var previousTile = new SKBitmap();
            previousFrame.ExtractSubset(previousTile, region);
            previousRgb = SkiaSharpHelper.SKBitmapToRGB24(previousTile);
        }
        return EncodeRgb(SkiaSharpHelper.SKBitmapToRGB24(tile), previousRgb, gridX, gridY, x, y, tile.Width, tile.Height);
    }

    /// <summary>
    /// Encode packed RGB24 pixels of a width x height tile at grid (gridX, gridY) of a grid of
    /// tileWidth x tileHeight cells; previousPixels is the same tile of the previous frame.
    /// </summary>
    public WscEncodedTile EncodeTilePixels(byte[] rgb, int gridX, int gridY, int width, int height, int tileWidth, int tileHeight, byte[]? previousPixels = null)
    {
        return EncodeRgb(rgb, previousPixels, gridX, gridY, gridX * tileWidth, gridY * tileHeight, width, height);
    }

    private WscEncodedTile EncodeRgb(byte[] rgb, byte[]? previousRgb, int gridX, int gridY, int x, int y, int width, int height)
    {
        var timer = Stopwatch.StartNew();
        var hash = Fnv1a(rgb);
        byte[] data;
        if (_losslessCache.TryGetValue((gridX, gridY), out var cached) && cached.hash == hash)
        {
            data = cached.data;
            Interlocked.Increment(ref _cacheHits);
        }
        else
        {
            data = _lossless.Encode(rgb, width, height);
            _losslessCache[(gridX, gridY)] = (hash, data);
        }

        var encoded = new WscEncodedTile { Mode = WscEncodingMode.LOSSLESS, Data = data, Hash = hash };
        if (previousRgb != null && !_forceAdaptiveUpperBypass && previousRgb.Length == rgb.Length)
        {
            TakeIfSmaller(encoded, _delta.EncodeDirect(rgb, previousRgb, width, height));
        }
        return Finish(encoded, gridX, gridY, x, y, width, height, timer);
    }

    private static void TakeIfSmaller(WscEncodedTile encoded, byte[] delta)
    {
        if (delta.Length < encoded.Data.Length)
        {
            encoded.Mode = WscEncodingMode.DELTA;
            encoded.Data = delta;
        }
    }

    private WscEncodedTile Finish(WscEncodedTile encoded, int gridX, int gridY, int x, int y, int width, int height, Stopwatch timer)
    {
        encoded.GridX = gridX;
        encoded.GridY = gridY;
        encoded.X = x;
        encoded.Y = y;
        encoded.Width = width;
        encoded.Height = height;
        encoded.OriginalSize = width * height * 3;
        encoded.CompressedSize = encoded.Data.Length;
        encoded.EncodeTimeMs = timer.Elapsed.TotalMilliseconds;

        Interlocked.Increment(ref _totalTiles);
        Interlocked.Increment(ref encoded.Mode == WscEncodingMode.DELTA ? ref _deltaTiles : ref _losslessTiles);
        Interlocked.Add(ref _totalOriginalBytes, encoded.OriginalSize);
        Interlocked.Add(ref _totalCompressedBytes, encoded.CompressedSize);
        return encoded;
    }

    /// <summary>
    /// FNV-1a 64-bit over every byte.
    /// </summary>
    private static ulong Fnv1a(byte[] bytes)
    {
        ulong hash = 14695981039346656037ul;
        foreach (var b in bytes)
        {
            hash ^= b;
            hash *= 1099511628211ul;
        }
        return hash;
    }

    /// <summary>
    /// Forget the cached lossless streams.
    /// </summary>
    public void ClearCache()
    {
        _losslessCache.Clear();
    }

    /// <summary>
    /// Totals over every tile this codec has encoded.
    /// </summary>
    public WscStatistics GetStatistics()
    {
        return new WscStatistics
        {
            TotalTiles = Interlocked.Read(ref _totalTiles),
            LosslessTiles = Interlocked.Read(ref _losslessTiles),
            DeltaTiles = Interlocked.Read(ref _deltaTiles),
            TotalOriginalBytes = Interlocked.Read(ref _totalOriginalBytes),
            TotalCompressedBytes = Interlocked.Read(ref _totalCompressedBytes),
            CacheHits = Interlocked.Read(ref _cacheHits),
        };
    }
}

/// <summary>
/// Encoding totals of one <see cref="WscCodec"/>.
/// </summary>
public class WscStatistics
{
    public long TotalTiles { get; set; }
    public long LosslessTiles { get; set; }
    public long DeltaTiles { get; set; }
    public long TotalOriginalBytes { get; set; }
    public long TotalCompressedBytes { get; set; }
    /// <summary>
    /// Tiles whose lossless stream came from the cache.
    /// </summary>
    public long CacheHits { get; set; }
}

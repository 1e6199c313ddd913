using SkiaSharp;
using SyriVan.Codec;
using SyriVan.Codec.Encoders;
using SyriVan.Codec.Models;
using SyriVan.Codec.Optimization;

namespace SyriVan.Tests.Codec;

public class WscCodecTests
{
    const int Side = 64;

    // RGB24 noise with flat runs and 0xFF bytes, so RLE runs and escapes both occur.
    static byte[] Pixels(int seed)
    {
        var rgb = new byte[Side * Side * 3];
        new Random(seed).NextBytes(rgb);
        // The 600 bytes from index 300 (pixels 100 to 299) are all 255.
        Array.Fill(rgb, (byte)255, 300, 600);
        return rgb;
    }

    static void AssertPixels(byte[] rgb, SKBitmap bmp, int tolerance)
    {
        Assert.Equal((Side, Side), (bmp.Width, bmp.Height));
        for (var i = 0; i < Side * Side; i++)
        {
            var c = bmp.GetPixel(i % Side, i / Side);
            Assert.InRange(c.Red - rgb[i * 3], -tolerance, tolerance);
            Assert.InRange(c.Green - rgb[i * 3 + 1], -tolerance, tolerance);
            Assert.InRange(c.Blue - rgb[i * 3 + 2], -tolerance, tolerance);
        }
    }

    [Fact]
    public void LosslessTileDecodesToIdenticalPixels()
    {
        var codec = new WscCodec();
        // One position: a tile, the same tile again (from the cache), then new content.
        foreach (var seed in new[] { 1, 1, 4 })
        {
            var rgb = Pixels(seed);
            // Grid cell (2, 3) with 64-pixel tiles has its pixel origin at (128, 192).
            var tile = codec.EncodeTilePixels(rgb, 2, 3, Side, Side, Side, Side);

            Assert.Equal(WscEncodingMode.LOSSLESS, tile.Mode);
            Assert.Equal((128, 192, rgb.Length, tile.Data.Length), (tile.X, tile.Y, tile.OriginalSize, tile.CompressedSize));
            AssertPixels(rgb, new LosslessEncoder().DecodeSKBitmap(tile.Data, Side, Side), 0);
        }
        // Only the repeated seed-1 tile hits the cache; seed 4 is new content.
        Assert.Equal(1, codec.GetStatistics().CacheHits);
    }

    [Fact]
    public void DeltaOverPreviousDecodedTileGivesNewTileWithinThreshold()
    {
        var codec = new WscCodec();
        var previous = Pixels(2);
        var current = (byte[])previous.Clone();
        // Every third byte from 0 is the red byte, so the first 300 pixels have the top bit of
        // their red flipped.
        for (var i = 0; i < 900; i += 3) current[i] ^= 0x80;   // 300 pixels change a lot
        // Bytes 3000 to 5999 (pixels 1000 to 1999) drop by at most 10, clamped at 0.
        for (var i = 3000; i < 6000; i++) current[i] = (byte)Math.Max(0, current[i] - 10); // drift within threshold

        // The decoded previous tile, not the raw one, is the reference the delta decoder builds
        // on.
        var previousShown = new LosslessEncoder().DecodeSKBitmap(codec.EncodeTilePixels(previous, 0, 0, Side, Side, Side, Side).Data, Side, Side);
        var tile = codec.EncodeTilePixels(current, 0, 0, Side, Side, Side, Side, previous);

        Assert.Equal(WscEncodingMode.DELTA, tile.Mode);
        // Pixels may differ by up to 10, the size of the drift applied above.
        AssertPixels(current, new DeltaEncoder().DecodeSKBitmap(tile.Data, Side, Side, previousShown), 10);
        // Against an unrelated previous tile the delta is larger, so the tile stays lossless.
        Assert.Equal(WscEncodingMode.LOSSLESS, codec.EncodeTilePixels(current, 0, 0, Side, Side, Side, Side, Pixels(3)).Mode);
        // The same current and previous pair that gave DELTA above must come out LOSSLESS with
        // forceAdaptiveUpperBypass.
        Assert.Equal(WscEncodingMode.LOSSLESS, new WscCodec(forceAdaptiveUpperBypass: true).EncodeTilePixels(current, 0, 0, Side, Side, Side, Side, previous).Mode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EdgeTilesOfCaptureTakeTheirShapeFromTheirPosition(bool parallel)
    {
        // 1366 = 21 * 64 + 22, so column 21 is 22 wide; 768 = 12 * 64, so row 11 is full height.
        var cells = new[] { (21, 0), (0, 11), (21, 11), (10, 5), (20, 0) };
        // Capture buffers are 4 bytes a pixel. An edge column's buffer holds only its own columns:
        // Min(64, 1366 - 21 * 64) = 22 wide, while column 20 is a full 64.
        var capture = cells.ToDictionary(c => c, c => new byte[Math.Min(Side, 1366 - c.Item1 * Side) * Side * 4]);

        // Each tile's width and height must come from its cell and the capture size, with 1366 x
        // 768 and 64-pixel tiles here.
        var result = new AdaptiveTileEncoder(useParallel: parallel)
            .EncodeChangedTilesFromDictionary(capture, cells.ToList(), 1366, 768, Side, Side);

        var shapes = result.EncodedTiles.ToDictionary(t => (t.GridX, t.GridY), t =>
        {
            using var bmp = new LosslessEncoder().DecodeSKBitmap(t.Data, t.Width, t.Height);
            return (bmp.Width, bmp.Height);
        });
        Assert.Equal((22, 64), shapes[(21, 0)]);
        Assert.Equal((64, 64), shapes[(0, 11)]);
        Assert.Equal((22, 64), shapes[(21, 11)]);
    }

    [Fact]
    public void CapturedBgrxColourKeepsRedAndBlueThroughEncodeAndDecode()
    {
        var bgrx = new byte[Side * Side * 4];
        // Capture bytes run B, G, R, X, so (30, 100, 200) means blue 30 and red 200; the fourth
        // byte stays 0.
        for (var i = 0; i < bgrx.Length; i += 4) (bgrx[i], bgrx[i + 1], bgrx[i + 2]) = (30, 100, 200);

        var tile = new AdaptiveTileEncoder(useParallel: false)
            .EncodeChangedTilesFromDictionary(new() { [(0, 0)] = bgrx }, new() { (0, 0) }, Side, Side, Side, Side)
            .EncodedTiles.Single();

        using var bmp = new LosslessEncoder().DecodeSKBitmap(tile.Data, tile.Width, tile.Height);
        // A red/blue swap anywhere between capture and decode would read (30, 100, 200) here.
        Assert.Equal(new SKColor(200, 100, 30), bmp.GetPixel(5, 5));
    }

    [Fact]
    public void ZeroCopyFrameEncodeGivesEveryTileWithTheFramesPixels()
    {
        // 200x130 in 64-pixel tiles is 4x3 = 12 tiles (the parallel path), edges 8 wide and 2 tall.
        using var frame = new SKBitmap(200, 130, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // The colour depends on x and y, and the (byte) casts wrap (y = 129 gives 2), so a pixel
        // read from the wrong place shows up.
        for (var y = 0; y < 130; y++)
            for (var x = 0; x < 200; x++) frame.SetPixel(x, y, new SKColor((byte)x, (byte)(y * 2), (byte)(255 - x)));

        var tiles = new AdaptiveTileEncoder().EncodeFrameZeroCopy(frame).EncodedTiles;

        Assert.Equal(12, tiles.Count);
        foreach (var t in tiles)
        {
            using var bmp = new LosslessEncoder().DecodeSKBitmap(t.Data, t.Width, t.Height);
            Assert.Equal((t.GridX * 64, t.GridY * 64), (t.X, t.Y));
            // Checking each tile's last pixel catches a wrong stride or offset, including the
            // 8-wide and 2-tall edge tiles.
            Assert.Equal(frame.GetPixel(t.X + t.Width - 1, t.Y + t.Height - 1), bmp.GetPixel(t.Width - 1, t.Height - 1));
        }
    }
}

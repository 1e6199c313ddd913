using SkiaSharp;
using SyriVan.Codec.Optimization;

namespace SyriVan.Tests.Codec;

public class TileOptimizationTests
{
    [Fact]
    public void PixelDifferenceCountsEachChangedPixelOnce()
    {
        // This is 64 pixels of 3 bytes each. The result is the fraction of pixels that differ, not
        // of bytes.
        var previous = new byte[64 * 3];
        var allChanged = Enumerable.Repeat((byte)200, previous.Length).ToArray();
        var firstChanged = (byte[])previous.Clone();
        // Only one byte of the first pixel changes, yet the whole pixel counts, giving 1/64.
        firstChanged[0] = 200;

        Assert.Equal(1f, SimdPixelOperations.CalculatePixelDifferenceAvx2(allChanged, previous));
        Assert.Equal(1f / 64, SimdPixelOperations.CalculatePixelDifferenceAvx2(firstChanged, previous));
    }

    [Fact]
    public void OptimizedGridCoversEveryPixelOnce()
    {
        // Change on the top row's right half only: that row mixes 64-high and 32-high tiles.
        using var previous = new SKBitmap(256, 128, SKColorType.Bgra8888, SKAlphaType.Opaque);
        previous.Erase(SKColors.Black);
        using var current = previous.Copy();
        for (var x = 128; x < 256; x++) current.SetPixel(x, 0, SKColors.White);

        // Every pixel must end with a count of exactly 1: a gap leaves 0, and overlapping tiles
        // give 2 or more.
        var cover = new int[256, 128];
        foreach (var (x, y, w, h, _) in new TileGridOptimizer().GenerateOptimizedGrid(256, 128, current, previous))
            for (var i = x; i < x + w; i++)
                for (var j = y; j < y + h; j++) cover[i, j]++;

        Assert.All(cover.Cast<int>(), n => Assert.Equal(1, n));
    }

    [Fact]
    public void TileReductionComparesWithTheFixed64PixelGrid()
    {
        using var frame = new SKBitmap(640, 640, SKColorType.Bgra8888, SKAlphaType.Opaque);
        frame.Erase(SKColors.Gray);
        var encoder = new AdaptiveTileEncoder(useParallel: false);

        // First frame: 100 tiles of 64, as many as the fixed grid; once static, 25 tiles of 128.
        Assert.Equal((100, 0f), Reduction(encoder.EncodeFrameDirect(frame, frame).Statistics));
        // 640 / 128 = 5, so the static frame takes 5 x 5 = 25 tiles, and 1 - 25/100 = 0.75 against
        // the fixed grid's 100.
        Assert.Equal((25, 0.75f), Reduction(encoder.EncodeFrameDirect(frame, frame).Statistics));

        static (int, float) Reduction(AdaptiveEncodingStatistics s) => (s.TotalTiles, s.TileReduction);
    }
}

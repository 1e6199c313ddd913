/*
 * Measures how much a tile changed from its previous version and classifies its content. Analyze
 * turns each bitmap into a packed RGB24 byte array, compares the two through SimdPixelOperations,
 * and returns early with zeroed metrics and the UI type when the difference does not exceed
 * ChangeThreshold. Otherwise it looks for a motion vector, then computes edge density, colour
 * variance and gradient strength on the current tile. DetectContentType turns those three values
 * into a content type, and CalculateComplexity weights them into one score.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Codec.Models;

namespace SyriVan.Codec.Optimization;

/// <summary>
/// Оптимизированный анализатор контента с поддержкой SIMD
/// </summary>
[SupportedOSPlatform("windows")]
public class SimdOptimizedAnalyzer
{
    /// <summary>
    /// PixelDifference must be strictly greater than this for the tile to count as changed; an
    /// equal value is treated as unchanged.
    /// </summary>
    private const float ChangeThreshold = 0.01f;        // 1% change
    /// <summary>
    /// The thresholds below are read only by DetectContentType.
    /// </summary>
    private const float TextEdgeThreshold = 0.3f;        // High edge density
    private const float TextVarianceThreshold = 0.2f;    // Low color variance
    private const float PhotoGradientThreshold = 0.5f;   // High gradient
    private const float VideoVarianceThreshold = 0.5f;   // High variance
    private const float VideoEdgeThreshold = 0.2f;       // Low edge density

    /// <summary>
    /// Проверяет, доступны ли SIMD инструкции
    /// </summary>
    public bool IsSimdAvailable => SimdPixelOperations.IsAvx2Supported;

    /// <summary>
    /// Анализирует тайл с использованием SIMD оптимизаций
    /// </summary>
    public TileContentAnalysis Analyze(Bitmap tile, Bitmap? previousTile)
    {
        var result = new TileContentAnalysis();
        // The array has exactly width * 3 bytes per row with no padding, which the row pointer
        // arithmetic in CalculateGradientStrengthFast relies on.
        var currentRgb = BitmapToRGB24(tile);

        // Fast path: compare with previous tile (SIMD optimized)
        if (previousTile != null)
        {
            var previousRgb = BitmapToRGB24(previousTile);

            result.PixelDifference = SimdPixelOperations.CalculatePixelDifferenceAvx2(currentRgb, previousRgb, 0);
            result.HasChanged = result.PixelDifference > ChangeThreshold;

            // An unchanged tile skips motion search and all content metrics, so its stored edge,
            // variance and gradient values are zero rather than measured.
            if (!result.HasChanged)
            {
                // UI tile - no changes needed
                result.EdgeDensity = 0;
                result.ColorVariance = 0;
                result.GradientStrength = 0;
                result.ContentType = TileContentType.UI;
                result.Complexity = 0.0f;
                return result;
            }

            // Detect motion (SIMD-optimized block matching)
            result.MotionVector = DetectMotionSimd(currentRgb, previousRgb, tile.Width, tile.Height);
        }
        else
        {
            // With no previous tile, the tile counts as fully changed and MotionVector is left
            // unset.
            result.HasChanged = true;
            result.PixelDifference = 1.0f;
        }

        // Analyze edges (SIMD-optimized)
        result.EdgeDensity = SimdPixelOperations.CalculateEdgeDensityAvx2(currentRgb, tile.Width, tile.Height);

        // Analyze color variance
        result.ColorVariance = CalculateColorVariance(currentRgb);

        // Analyze gradient strength
        result.GradientStrength = CalculateGradientStrengthFast(currentRgb, tile.Width, tile.Height);

        // Determine content type
        result.ContentType = DetectContentType(result);

        // Calculate complexity
        result.Complexity = CalculateComplexity(result);

        return result;
    }

    private MotionVector? DetectMotionSimd(byte[] currentRgb, byte[] previousRgb, int width, int height)
    {
        var blockSize = 16;
        var searchRange = 8;

        var (dx, dy, matchError) = SimdPixelOperations.FindBestMatchAvx2(
            currentRgb, previousRgb, width, height, blockSize, searchRange);

        // The allowed match error grows with tile area: a 64x64 tile gives 64 * 64 * 10 = 40960.
        var motionThreshold = width * height * 10;

        if (matchError < motionThreshold)
        {
            // A best match at offset (0, 0) means no displacement, so null is returned even when
            // the error is small.
            if (dx != 0 || dy != 0)
            {
                return new MotionVector { X = dx, Y = dy };
            }
        }

        return null;
    }

    private float CalculateColorVariance(byte[] rgb)
    {
        unsafe
        {
            fixed (byte* ptr = rgb)
            {
                // An empty array makes pixelCount zero, and the means and result become NaN.
                int pixelCount = rgb.Length / 3;
                double sumR = 0, sumG = 0, sumB = 0;

                // Calculate means
                for (int i = 0; i < rgb.Length; i += 3)
                {
                    sumR += ptr[i];
                    sumG += ptr[i + 1];
                    sumB += ptr[i + 2];
                }

                double meanR = sumR / pixelCount;
                double meanG = sumG / pixelCount;
                double meanB = sumB / pixelCount;

                // Calculate variances
                double varR = 0, varG = 0, varB = 0;

                for (int i = 0; i < rgb.Length; i += 3)
                {
                    varR += Math.Pow(ptr[i] - meanR, 2);
                    varG += Math.Pow(ptr[i + 1] - meanG, 2);
                    varB += Math.Pow(ptr[i + 2] - meanB, 2);
                }

                // Example for one channel: half the pixels 0 and half 255 give mean 127.5 and
                // variance 16256.25, whose square root 127.5 normalises to 1.0.
                varR /= pixelCount;
                varG /= pixelCount;
                varB /= pixelCount;

                // Normalize to 0-1: the standard deviation of values in 0..255 is at most 127.5
                return (float)(Math.Sqrt((varR + varG + varB) / 3) / 127.5);
            }
        }
    }

    private float CalculateGradientStrengthFast(byte[] rgb, int width, int height)
    {
        // Use fast gradient calculation
        int gradientCount = 0;
        // Counts pixels that have both a right and a lower neighbour; a 64x64 tile gives 63 * 63 =
        // 3969.
        int totalPixels = (width - 1) * (height - 1);

        unsafe
        {
            fixed (byte* ptr = rgb)
            {
                for (int y = 0; y < height - 1; y++)
                {
                    byte* row = ptr + (y * width * 3);
                    byte* nextRow = row + (width * 3);

                    for (int x = 0; x < width - 1; x++)
                    {
                        int xOffset = x * 3;

                        // Intensity is the integer average of the three bytes, truncated; for 10,
                        // 20 and 31 it is 20.
                        int current = (row[xOffset] + row[xOffset + 1] + row[xOffset + 2]) / 3;
                        int right = (row[xOffset + 3] + row[xOffset + 4] + row[xOffset + 5]) / 3;
                        int down = (nextRow[xOffset] + nextRow[xOffset + 1] + nextRow[xOffset + 2]) / 3;

                        var gradX = Math.Abs(current - right);
                        var gradY = Math.Abs(current - down);

                        // Only moderate steps from 6 to 29 count, so flat areas and sharp edges
                        // are both excluded. Current 100 with right 110 counts; with right 150 it
                        // counts only if the vertical step is in range.
                        if ((gradX > 5 && gradX < 30) || (gradY > 5 && gradY < 30))
                        {
                            gradientCount++;
                        }
                    }
                }
            }
        }

        return (float)gradientCount / totalPixels;
    }

    private float CalculateGradientStrength(Bitmap tile)
    {
        // Original scalar implementation
        int gradientCount = 0;
        int totalPixels = (tile.Width - 1) * (tile.Height - 1);

        for (int y = 0; y < tile.Height - 1; y++)
        {
            for (int x = 0; x < tile.Width - 1; x++)
            {
                // Same measure as CalculateGradientStrengthFast, but it reads each pixel through
                // GetPixel instead of a locked byte array.
                var current = GetPixelIntensity(tile, x, y);
                var right = GetPixelIntensity(tile, x + 1, y);
                var down = GetPixelIntensity(tile, x, y + 1);

                var gradX = Math.Abs(current - right);
                var gradY = Math.Abs(current - down);

                if ((gradX > 5 && gradX < 30) || (gradY > 5 && gradY < 30))
                {
                    gradientCount++;
                }
            }
        }

        return (float)gradientCount / totalPixels;
    }

    /// <summary>
    /// The checks run in order, so a tile that meets both the text and the photo rules is reported
    /// as Text, and photo wins over video.
    /// </summary>
    private TileContentType DetectContentType(TileContentAnalysis analysis)
    {
        // Text: high edge density, low color variance
        if (analysis.EdgeDensity > TextEdgeThreshold && analysis.ColorVariance < TextVarianceThreshold)
        {
            return TileContentType.Text;
        }

        // Photo: high gradient strength
        if (analysis.GradientStrength > PhotoGradientThreshold)
        {
            return TileContentType.Photo;
        }

        // Video: high color variance, low edge density
        if (analysis.ColorVariance > VideoVarianceThreshold && analysis.EdgeDensity < VideoEdgeThreshold)
        {
            return TileContentType.Video;
        }

        return TileContentType.UI;
    }

    private float CalculateComplexity(TileContentAnalysis analysis)
    {
        // The weights add up to 1.0, so inputs each in 0..1 keep the result in 0..1.
        return analysis.EdgeDensity * 0.3f +
               analysis.ColorVariance * 0.4f +
               analysis.GradientStrength * 0.3f;
    }

    private int GetPixelIntensity(Bitmap bitmap, int x, int y)
    {
        var pixel = bitmap.GetPixel(x, y);
        return (pixel.R + pixel.G + pixel.B) / 3;
    }

    private byte[] BitmapToRGB24(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Format24bppRgb stores bytes per pixel as blue, green, red; the variance and intensity
        // code treats all three channels alike, so the order does not change its results.
        var bitmapData = bitmap.LockBits(rect,
            ImageLockMode.ReadOnly,
            PixelFormat.Format24bppRgb);

        // Stride is rounded up to a multiple of 4 bytes and is negative for bottom-up bitmaps,
        // hence the absolute value; rows are copied one by one from Scan0, the top row.
        int stride = Math.Abs(bitmapData.Stride);
        // The buffer first holds whole strided rows, padding included.
        int imageSize = stride * bitmap.Height;
        byte[] rgb = new byte[imageSize];

        for (int i = 0; i < bitmap.Height; i++)
            Marshal.Copy(bitmapData.Scan0 + i * bitmapData.Stride, rgb, i * stride, stride);
        // Scan0 is valid only while the bits are locked, so every row is copied before unlocking.
        bitmap.UnlockBits(bitmapData);

        // Remove padding
        if (stride != bitmap.Width * 3)
        {
            // Example: width 65 gives 195 data bytes per row but a stride of 196, so one byte per
            // row is dropped. Width 64 gives 192, already a multiple of 4, and the first buffer is
            // returned as is.
            byte[] nopadding = new byte[bitmap.Width * bitmap.Height * 3];
            for (int i = 0; i < bitmap.Height; i++)
            {
                Array.Copy(rgb, i * stride, nopadding, i * bitmap.Width * 3, bitmap.Width * 3);
            }
            return nopadding;
        }

        return rgb;
    }
}

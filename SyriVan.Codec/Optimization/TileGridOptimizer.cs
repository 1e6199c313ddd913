using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using SyriVan.Codec.Models;

namespace SyriVan.Codec.Optimization;

/// <summary>
/// Optimized tile grid system with adaptive sizing based on motion analysis.
/// </summary>
public class TileGridOptimizer
{
    /// <summary>
    /// Keyed by "x,y" of the tile origin. Entries persist across frames until ClearHistory.
    /// </summary>
    private readonly Dictionary<string, TileChangeHistory> _changeHistory;
    private readonly int _historyFrames;

    /// <summary>
    /// Threshold for determining if a region is static (low motion).
    /// </summary>
    public float StaticThreshold { get; set; } = 0.05f;

    /// <summary>
    /// Threshold for determining if a region has moderate motion.
    /// </summary>
    public float ModerateThreshold { get; set; } = 0.20f;

    public TileGridOptimizer(int historyFrames = 10)
    {
        _changeHistory = new Dictionary<string, TileChangeHistory>();
        _historyFrames = historyFrames;
    }

    /// <summary>
    /// Recommend optimal tile size based on content analysis.
    /// </summary>
    public TileSizeRecommendation RecommendTileSize(
        SKBitmap skCurrentFrame,
        SKBitmap skPreviousFrame,
        int x, int y,
        int maxSize = 128)
    {
        // Analyze region motion
        if (skPreviousFrame == null)
        {
            // Returns before UpdateHistory, so nothing is recorded for this region.
            return new TileSizeRecommendation
            {
                Size = TileSize.Medium,
                Confidence = 0.5f,
                Reason = "No previous frame - using default",
                ChangeRate = 0.5f
            };
        }

        // Calculate change rate for different tile sizes
        var changeRates = new Dictionary<TileSize, float>();

        // A size is measured only when the whole tile lies inside the frame. Large and Medium must
        // also fit within maxSize.
        if (x + 128 <= skCurrentFrame.Width && y + 128 <= skCurrentFrame.Height && maxSize >= 128)
        {
            changeRates[TileSize.Large] = CalculateChangeRateFast(
                skCurrentFrame, skPreviousFrame, x, y, 128, 128);
        }

        if (x + 64 <= skCurrentFrame.Width && y + 64 <= skCurrentFrame.Height && maxSize >= 64)
        {
            changeRates[TileSize.Medium] = CalculateChangeRateFast(
                skCurrentFrame, skPreviousFrame, x, y, 64, 64);
        }

        if (x + 32 <= skCurrentFrame.Width && y + 32 <= skCurrentFrame.Height)
        {
            changeRates[TileSize.Small] = CalculateChangeRateFast(
                skCurrentFrame, skPreviousFrame, x, y, 32, 32);
        }

        // Check historical change rate
        var regionKey = $"{x},{y}";
        // A region seen for the first time reads 0.5, which is above StaticThreshold, so it cannot
        // be judged Large on its first frame.
        var historicalChange = GetHistoricalChangeRate(regionKey);

        // Analyze content characteristics within the largest fitting region
        TileSize recommendedSize = TileSize.Medium;
        // These defaults are returned, and 0.5 is recorded in history, when not even a 32x32 tile
        // fits at (x, y).
        float changeRate = 0.5f;
        string reason = "Default";
        float confidence = 0.5f;

        // Check if we have a large enough area to use Large tiles
        if (changeRates.ContainsKey(TileSize.Large))
        {
            changeRate = changeRates[TileSize.Large];

            // Large needs both the current sample and the history average below StaticThreshold. A
            // static sample with a history of 0.5 falls through to Medium.
            if (changeRate < StaticThreshold && historicalChange < StaticThreshold)
            {
                recommendedSize = TileSize.Large;
                reason = $"Static content ({changeRate:P0} change)";
                confidence = 1.0f - changeRate;
            }
            else if (changeRate < ModerateThreshold)
            {
                recommendedSize = TileSize.Medium;
                reason = $"Moderate changes ({changeRate:P0} change)";
                confidence = 0.7f;
            }
            else
            {
                recommendedSize = TileSize.Small;
                reason = $"High dynamics ({changeRate:P0} change)";
                confidence = 0.8f;
            }
        }
        else if (changeRates.ContainsKey(TileSize.Medium))
        {
            changeRate = changeRates[TileSize.Medium];

            if (changeRate < ModerateThreshold)
            {
                recommendedSize = TileSize.Medium;
                reason = $"Moderate changes ({changeRate:P0} change)";
                confidence = 0.7f;
            }
            else
            {
                recommendedSize = TileSize.Small;
                reason = $"High dynamics ({changeRate:P0} change)";
                confidence = 0.8f;
            }
        }
        else if (changeRates.ContainsKey(TileSize.Small))
        {
            changeRate = changeRates[TileSize.Small];
            recommendedSize = TileSize.Small;
            reason = $"Edge region - using small tiles";
            confidence = 0.6f;
        }

        // Update history
        UpdateHistory(regionKey, changeRate);

        return new TileSizeRecommendation
        {
            Size = recommendedSize,
            Confidence = confidence,
            Reason = reason,
            ChangeRate = changeRate
        };
    }

    /// <summary>
    /// Generate an optimized tile grid based on content analysis.
    /// </summary>
    public List<(int x, int y, int width, int height, TileSize size)> GenerateOptimizedGrid(
        int frameWidth, int frameHeight,
        SKBitmap skCurrentFrame = null,
        SKBitmap skPreviousFrame = null)
    {
        var tiles = new List<(int, int, int, int, TileSize)>();

        // Without both frames, a uniform 64-pixel grid is returned and no history is touched.
        if (skCurrentFrame == null || skPreviousFrame == null)
        {
            // Fallback to default uniform grid
            return GenerateDefaultGrid(frameWidth, frameHeight);
        }

        // Start with large tiles and refine
        int y = 0;
        while (y < frameHeight)
        {
            int x = 0;
            int actualHeight = 0;

            while (x < frameWidth)
            {
                // Determine tile size for this region
                int remainingWidth = Math.Min(128, frameWidth - x);
                int remainingHeight = Math.Min(128, frameHeight - y);
                // Large is offered only when 128 pixels remain on both axes. Example: on a
                // 1080-high frame whose earlier rows were all 128 tall, the row at y 1024 has 56
                // pixels left. Medium does not fit there either, so its tiles are Small.
                int maxSize = Math.Min(remainingWidth, remainingHeight);

                var recommendation = RecommendTileSize(skCurrentFrame, skPreviousFrame, x, y, maxSize);
                var tileSize = recommendation.Size;

                // The enum's numeric value is taken as the edge length in pixels, clipped to the
                // frame.
                int width = Math.Min((int)tileSize, frameWidth - x);
                int height = Math.Min((int)tileSize, frameHeight - y);

                tiles.Add((x, y, width, height, recommendation.Size));

                x += width;
            }

            // The row advances by its shortest tile, and its taller tiles are cut to that height,
            // so the next row starts below every tile in it. If frameWidth is 0 the row is empty
            // and Min throws.
            actualHeight = tiles
                .Where(t => t.Item2 == y)
                .Min(t => t.Item4);
            for (int i = 0; i < tiles.Count; i++)
                if (tiles[i].Item2 == y && tiles[i].Item4 > actualHeight)
                    tiles[i] = (tiles[i].Item1, y, tiles[i].Item3, actualHeight, tiles[i].Item5);

            y += actualHeight;
        }

        return tiles;
    }

    private List<(int x, int y, int width, int height, TileSize size)> GenerateDefaultGrid(
        int frameWidth, int frameHeight)
    {
        var tiles = new List<(int, int, int, int, TileSize)>();
        int tileSize = 64;

        for (int y = 0; y < frameHeight; y += tileSize)
        {
            for (int x = 0; x < frameWidth; x += tileSize)
            {
                int width = Math.Min(tileSize, frameWidth - x);
                int height = Math.Min(tileSize, frameHeight - y);
                tiles.Add((x, y, width, height, TileSize.Medium));
            }
        }

        return tiles;
    }

    private float CalculateChangeRateFast(
        SKBitmap current, SKBitmap previous,
        int x, int y, int width, int height)
    {
        unsafe
        {
            var ptrCurrent = (byte*)current.GetPixels();
            var ptrPrevious = (byte*)previous.GetPixels();
            int strideCurrent = current.RowBytes;
            int stridePrevious = previous.RowBytes;

            // For 32, 64 and 128 tiles, samples is 64. Only pixels on the top row of the region
            // are read, at most width of them, and the rate is over the pixels read.
            int samples = Math.Min(256, width * height * 4) / 4; // Aggressive sampling for speed
            int changed = 0;

            // Sample consecutive pixels along the first row of the region
            int endX = Math.Min(x + samples, x + width);
            for (int sx = x; sx < endX; sx++)
            {
                // Offsets assume 4 bytes per pixel, as in Rgb888x. Both bitmaps must cover the
                // region.
                int offsetCurrent = y * strideCurrent + sx * 4;
                int offsetPrevious = y * stridePrevious + sx * 4;

                byte c1 = ptrCurrent[offsetCurrent];
                byte c2 = ptrCurrent[offsetCurrent + 1];
                byte c3 = ptrCurrent[offsetCurrent + 2];

                byte p1 = ptrPrevious[offsetPrevious];
                byte p2 = ptrPrevious[offsetPrevious + 1];
                byte p3 = ptrPrevious[offsetPrevious + 2];

                // Simple color distance
                int diff = Math.Abs(c1 - p1) + Math.Abs(c2 - p2) + Math.Abs(c3 - p3);
                // The summed difference of the three channels must exceed 30, for example 11 per
                // channel.
                if (diff > 30) // Threshold
                {
                    changed++;
                }
            }

            // A zero-sized region reports no change.
            return endX > x ? (float)changed / (endX - x) : 0;
        }
    }

    private float GetHistoricalChangeRate(string key)
    {
        if (_changeHistory.TryGetValue(key, out var history))
        {
            return history.AverageChangeRate;
        }
        return 0.5f; // Default
    }

    private void UpdateHistory(string key, float changeRate)
    {
        if (!_changeHistory.ContainsKey(key))
        {
            _changeHistory[key] = new TileChangeHistory(_historyFrames);
        }

        _changeHistory[key].AddSample(changeRate);
    }

    public void ClearHistory()
    {
        _changeHistory.Clear();
    }
}

/// <summary>
/// Helper class to track tile change history.
/// </summary>
internal class TileChangeHistory
{
    private readonly Queue<float> _samples;
    private readonly int _maxSamples;

    public TileChangeHistory(int maxSamples)
    {
        _samples = new Queue<float>(maxSamples);
        _maxSamples = maxSamples;
    }

    public void AddSample(float changeRate)
    {
        _samples.Enqueue(changeRate);
        // Keeps only the newest maxSamples values. With maxSamples 0 every sample is dropped at
        // once and the average stays 0.5.
        if (_samples.Count > _maxSamples)
        {
            _samples.Dequeue();
        }
    }

    /// <summary>
    /// An empty history reports 0.5, the same default as GetHistoricalChangeRate.
    /// </summary>
    public float AverageChangeRate => _samples.Count > 0 ? _samples.Average() : 0.5f;
}

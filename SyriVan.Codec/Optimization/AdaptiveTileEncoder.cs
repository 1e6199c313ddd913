/*
 * Splits a frame into rectangular tiles, encodes each tile with one shared WscCodec, and returns
 * the encoded tiles along with the grid, timings for each phase and counts by mode. The full-frame
 * entry points get a grid from a TileGridOptimizer. EncodeFrame first converts System.Drawing
 * bitmaps to SKBitmap, EncodeFrameDirect works on SKBitmaps, and EncodeFrameZeroCopy reuses its
 * grid while the frame size stays the same. Each then hands the grid to a sequential or a
 * Parallel.ForEach encoder. EncodeChangedTilesOnly encodes only the listed 64-pixel tiles and pads
 * the result with empty REFERENCE entries for the other grid cells.
 * EncodeChangedTilesFromDictionary converts caller-supplied BGRA pixel buffers to RGB24 before
 * encoding them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using SkiaSharp;
using SyriVan.Codec.Models;
using SyriVan.Codec.Diagnostics;

namespace SyriVan.Codec.Optimization
{
    /// <summary>
    /// Adaptive Tile Encoder with intelligent grid optimization
    /// 
    /// Key features:
    /// - Motion-based adaptive tile sizing
    /// - Parallel tile encoding
    /// - Optimized tile grid generation
    /// - Integration with WSC codec
    /// </summary>
    public class AdaptiveTileEncoder
    {
        /// <summary>
        /// The single codec that every encode path calls, including from parallel workers, so tiles
        /// encoded at the same time all go through this one instance.
        /// </summary>
        private readonly WscCodec _codec;
        /// <summary>
        /// Built with a 10-frame history. GenerateOptimizedGrid is called from EncodeFrame,
        /// EncodeFrameDirect and EncodeFrameZeroCopy, and Reset clears its history.
        /// </summary>
        private readonly TileGridOptimizer _gridOptimizer;
        /// <summary>
        /// Created only on Windows 6.1 or later and null on other platforms, which is why Reset
        /// clears it with a null-conditional call.
        /// </summary>
        private readonly ConcurrentDictionary<string, Bitmap>? _previousTileCache;
        /// <summary>
        /// When false, every path encodes sequentially. When true, EncodeFrame and
        /// EncodeFrameDirect always go parallel, while the other paths go parallel only when the
        /// tile count reaches their threshold.
        /// </summary>
        private readonly bool _useParallel;

        // Cached tile grid for reuse across frames (avoids recalculating when screen size is same)
        private List<(int x, int y, int w, int h, TileSize size)>? _cachedGrid;
        /// <summary>
        /// The frame size the cached grid was built for. EncodeFrameZeroCopy compares these with
        /// each incoming frame and rebuilds the grid if either differs.
        /// </summary>
        private int _cachedGridWidth;
        private int _cachedGridHeight;

        /// <summary>
        /// useSimd is passed straight to the codec; useParallel only chooses between the sequential
        /// and parallel tile loops.
        /// </summary>
        public AdaptiveTileEncoder(bool useSimd = true, bool useParallel = true)
        {
            _codec = new WscCodec(useSimd);
            _gridOptimizer = new TileGridOptimizer(historyFrames: 10);
            
            // Initialize previous tile cache only on Windows
            if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                _previousTileCache = new ConcurrentDictionary<string, Bitmap>();
            }
            _useParallel = useParallel;
        }

        /// <summary>
        /// Gets the inner WSC codec instance (used by SIMD mode cache)
        /// </summary>
        public WscCodec InnerCodec => _codec;

        /// <summary>
        /// Encode frame with adaptive tile sizing
        /// </summary>
        [SupportedOSPlatform("windows")]
        public AdaptiveEncodingResult EncodeFrame(
            Bitmap currentFrame, 
            Bitmap? previousFrame = null)
        {
            // The total timer covers conversion, grid generation and encoding, but it stops before
            // CalculateStatistics, so computing the statistics is not part of TotalTimeMs.
            var totalTimer = Stopwatch.StartNew();
            
            var conversionTimer = Stopwatch.StartNew();
            // The using declarations dispose both SKBitmap copies when the method returns. A null
            // previousFrame leaves skPreviousFrame null, and the grid optimizer and encoders then
            // run without a reference frame.
            using var skCurrentFrame = SkiaSharpHelper.ToSkBitmap(currentFrame);
            using SKBitmap? skPreviousFrame = previousFrame != null ? SkiaSharpHelper.ToSkBitmap(previousFrame) : null;
            conversionTimer.Stop();
            
            var gridTimer = Stopwatch.StartNew();
            var tileGrid = _gridOptimizer.GenerateOptimizedGrid(
                currentFrame.Width, 
                currentFrame.Height, 
                skCurrentFrame,
                skPreviousFrame);
            gridTimer.Stop();
            
            var encodingTimer = Stopwatch.StartNew();
            // Unlike the SKBitmap entry points, there is no minimum tile count here: with
            // parallelism enabled, even a one-tile grid goes through Parallel.ForEach.
            var encodedTiles = _useParallel 
                ? EncodeTilesParallel(skCurrentFrame, skPreviousFrame, tileGrid)
                : EncodeTilesSequential(skCurrentFrame, skPreviousFrame, tileGrid);
            encodingTimer.Stop();
            
            totalTimer.Stop();
            
            var stats = CalculateStatistics(encodedTiles, tileGrid);
            
            return new AdaptiveEncodingResult
            {
                EncodedTiles = encodedTiles,
                TileGrid = tileGrid,
                TotalTimeMs = totalTimer.Elapsed.TotalMilliseconds,
                ConversionTimeMs = conversionTimer.Elapsed.TotalMilliseconds,
                GridGenerationTimeMs = gridTimer.Elapsed.TotalMilliseconds,
                EncodingTimeMs = encodingTimer.Elapsed.TotalMilliseconds,
                Statistics = stats
            };
        }

        /// <summary>
        /// Encodes only the changed tiles and omits identical tiles.
        /// This reduces payload size for low-change frames.
        /// </summary>
        public AdaptiveEncodingResult EncodeChangedTilesOnly(
            SKBitmap currentFrame,
            SKBitmap previousFrame,
            List<(int gridX, int gridY)> changedTileCoordinates)
        {
            // The caller owns both SKBitmaps; nothing here disposes them. previousFrame is passed
            // to the codec as the reference for every changed tile.
            var totalTimer = Stopwatch.StartNew();

            // No conversion needed for SKBitmap inputs
            var conversionTimer = Stopwatch.StartNew();
            // The conversion timer is stopped as soon as it starts, so ConversionTimeMs stays near
            // zero while the result keeps the same shape as EncodeFrame.
            conversionTimer.Stop();

            // Build tileGrid only for changed tiles (preserve original tile size semantics as much as possible)
            var gridTimer = Stopwatch.StartNew();
            var tileGrid = new List<(int x, int y, int w, int h, TileSize size)>();
            // The pairs are used as pixel origins of tiles, because below they are matched against
            // gx * 64 and gy * 64. The set gives constant-time lookups for the fill loop.
            var changedSet = new HashSet<(int gridX, int gridY)>(changedTileCoordinates);

            // Tile geometry in this method is fixed at 64 pixels. The changed list, the reference
            // fill and the statistics grid all rely on this same value.
            int tileSz = 64; // constant tile size used by capture
            foreach (var (x, y) in changedTileCoordinates)
            {
                // Clips tiles at the right and bottom edges: on a 1366-wide frame, a tile at x =
                // 1344 gets w = min(64, 22) = 22.
                int w = Math.Min(tileSz, currentFrame.Width - x);
                int h = Math.Min(tileSz, currentFrame.Height - y);
                tileGrid.Add((x, y, w, h, TileSize.Medium));
            }

            gridTimer.Stop();

            // Encode only those tiles
            var encodingTimer = Stopwatch.StartNew();
            // Fewer than five changed tiles are encoded sequentially even when parallelism is on.
            // Both branches return a List, so reference entries can be appended to it afterwards.
            var encodedChanged = (_useParallel && tileGrid.Count >= 5)
                ? EncodeTilesZeroCopyParallel(currentFrame, previousFrame, tileGrid)
                : EncodeTilesZeroCopySequential(currentFrame, previousFrame, tileGrid);
            encodingTimer.Stop();

            // Now produce full grid meta but only include REFERENCE entries for unchanged tiles
            var unchangedStatsTimer = Stopwatch.StartNew();
            // Ceiling division so that partial edge tiles count: for 1920x1080, tilesPerRow =
            // (1920 + 63) / 64 = 30 and tilesPerCol = 1143 / 64 = 17.
            int tilesPerRow = (currentFrame.Width + tileSz - 1) / tileSz;
            int tilesPerCol = (currentFrame.Height + tileSz - 1) / tileSz;
            for (int gy = 0; gy < tilesPerCol; gy++)
            {
                for (int gx = 0; gx < tilesPerRow; gx++)
                {
                    var x = gx * tileSz;
                    var y = gy * tileSz;
                    // Each cell whose pixel origin is not in changedSet gets a REFERENCE entry
                    // with empty data, zero compressed size and an OriginalSize of 64 * 64 * 3 =
                    // 12288. As a result, the encoded changed tiles come first in the list,
                    // followed by the references in row-major order.
                    if (!changedSet.Contains((x, y)))
                    {
                        // Reference mode tile - zero data
                        encodedChanged.Add(new WscEncodedTile
                        {
                            GridX = gx,
                            GridY = gy,
                            Mode = WscEncodingMode.REFERENCE,
                            Data = Array.Empty<byte>(),
                            OriginalSize = tileSz * tileSz * 3,
                            CompressedSize = 0
                        });
                    }
                }
            }
            unchangedStatsTimer.Stop();

            totalTimer.Stop();

            // Stats for the subset (include reference tiles in figures like original api expects)
            var statsGrid = new List<(int, int, int, int, TileSize)>();
            // The statistics grid lists every cell of the frame, clipped the same way as the
            // changed tiles; on 1080 lines, the last row is 1080 - 16 * 64 = 56 tall. It is
            // returned as TileGrid, so the grid covers the whole frame even though only some tiles
            // carry data.
            for (int gy = 0; gy < tilesPerCol; gy++)
            {
                for (int gx = 0; gx < tilesPerRow; gx++)
                {
                    int x = gx * tileSz;
                    int y = gy * tileSz;
                    int w = Math.Min(tileSz, currentFrame.Width - x);
                    int h = Math.Min(tileSz, currentFrame.Height - y);
                    statsGrid.Add((x, y, w, h, TileSize.Medium));
                }
            }

            // Size counts come from statsGrid, where every cell is Medium. Mode counts and byte
            // totals come from the encoded list, which includes the reference entries.
            var stats = CalculateStatistics(encodedChanged, statsGrid);

            // GridGenerationTimeMs here adds the time spent building the changed-tile grid to the
            // time spent filling in reference entries.
            return new AdaptiveEncodingResult
            {
                EncodedTiles = encodedChanged,
                TileGrid = statsGrid,
                TotalTimeMs = totalTimer.Elapsed.TotalMilliseconds,
                ConversionTimeMs = conversionTimer.Elapsed.TotalMilliseconds,
                GridGenerationTimeMs = gridTimer.Elapsed.TotalMilliseconds + unchangedStatsTimer.Elapsed.TotalMilliseconds,
                EncodingTimeMs = encodingTimer.Elapsed.TotalMilliseconds,
                Statistics = stats
            };
        }

        /// <summary>
        /// Encodes only the changed tiles based on a dictionary of tile coordinates to pixel data.
        /// </summary>
        public AdaptiveEncodingResult EncodeChangedTilesFromDictionary(
            Dictionary<(int tileX, int tileY), byte[]> tilePixels,
            List<(int tileX, int tileY)> changedTileCoordinates,
            int screenWidth,
            int screenHeight,
            int tileWidth,
            int tileHeight)
        {
            // tilePixels decides which tiles are encoded. changedTileCoordinates only shapes the
            // returned TileGrid, and both are keyed by grid indices rather than pixels.
            var totalTimer = Stopwatch.StartNew();

            var encodingTimer = Stopwatch.StartNew();
            // The parallel threshold counts dictionary entries: fewer than five buffers are
            // encoded sequentially.
            var encodedTiles = (_useParallel && tilePixels.Count >= 5)
                ? EncodeTilesFromDictionaryParallel(tilePixels, screenWidth, screenHeight, tileWidth, tileHeight)
                : EncodeTilesFromDictionarySequential(tilePixels, screenWidth, screenHeight, tileWidth, tileHeight);
            encodingTimer.Stop();

            totalTimer.Stop();

            // Build statistics
            var tileGrid = new List<(int, int, int, int, TileSize)>(changedTileCoordinates.Count);
            // Grid indices are turned into pixel rectangles: with 64-pixel tiles on a 1366-wide
            // screen, (21, 0) becomes x = 1344 and w = 22.
            foreach (var (tileX, tileY) in changedTileCoordinates)
            {
                // Each tile is at tileX, tileY position in the grid
                int x = tileX * tileWidth;
                int y = tileY * tileHeight;
                int w = Math.Min(tileWidth, screenWidth - x);
                int h = Math.Min(tileHeight, screenHeight - y);
                tileGrid.Add((x, y, w, h, TileSize.Medium));
            }

            // Statistics are built inline rather than through CalculateStatistics. ReferenceTiles
            // is fixed at 0 because every dictionary entry is encoded.
            var stats = new AdaptiveEncodingStatistics
            {
                TotalTiles = encodedTiles.Count,
                TotalOriginalBytes = encodedTiles.Sum(t => t.OriginalSize),
                TotalCompressedBytes = encodedTiles.Sum(t => t.CompressedSize),
                ReferenceTiles = 0, // No unchanged tiles in this method
                LosslessTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.LOSSLESS),
                DeltaTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.DELTA),
                MotionTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.MOTION_COMPENSATION)
            };

            // Conversion and grid times are reported as zero; the BGRA-to-RGB24 conversion runs
            // inside the encoders, so its cost is part of EncodingTimeMs.
            return new AdaptiveEncodingResult
            {
                EncodedTiles = encodedTiles,
                TileGrid = tileGrid,
                TotalTimeMs = totalTimer.Elapsed.TotalMilliseconds,
                ConversionTimeMs = 0,
                GridGenerationTimeMs = 0,
                EncodingTimeMs = encodingTimer.Elapsed.TotalMilliseconds,
                Statistics = stats
            };
        }

        /// <summary>
        /// Encoding from SKBitmap directly
        /// No System.Drawing.Bitmap conversion needed
        /// </summary>
        public AdaptiveEncodingResult EncodeFrameDirect(
            SKBitmap currentFrame,
            SKBitmap? previousFrame = null)
        {
            // Follows the same steps as EncodeFrame but without conversion. The caller keeps
            // ownership of both SKBitmaps, and parallel encoding again has no minimum tile count.
            var totalTimer = Stopwatch.StartNew();
            
            // No conversion needed - use SKBitmap directly
            var conversionTimer = Stopwatch.StartNew();
            conversionTimer.Stop();
            
            var gridTimer = Stopwatch.StartNew();
            var tileGrid = _gridOptimizer.GenerateOptimizedGrid(
                currentFrame.Width, 
                currentFrame.Height, 
                currentFrame,
                previousFrame);
            gridTimer.Stop();
            
            var encodingTimer = Stopwatch.StartNew();
            var encodedTiles = _useParallel 
                ? EncodeTilesParallel(currentFrame, previousFrame, tileGrid)
                : EncodeTilesSequential(currentFrame, previousFrame, tileGrid);
            encodingTimer.Stop();
            
            totalTimer.Stop();
            
            var stats = CalculateStatistics(encodedTiles, tileGrid);
            
            return new AdaptiveEncodingResult
            {
                EncodedTiles = encodedTiles,
                TileGrid = tileGrid,
                TotalTimeMs = totalTimer.Elapsed.TotalMilliseconds,
                ConversionTimeMs = 0,
                GridGenerationTimeMs = gridTimer.Elapsed.TotalMilliseconds,
                EncodingTimeMs = encodingTimer.Elapsed.TotalMilliseconds,
                Statistics = stats
            };
        }

        /// <summary>
        /// Zero-copy frame encoding - no intermediate bitmap allocations
        /// EncodeZeroCopy reads directly from frame source per tile
        /// Grid caching: reuses grid if screen size hasn't changed
        /// </summary>
        public AdaptiveEncodingResult EncodeFrameZeroCopy(
            SKBitmap currentFrame,
            SKBitmap? previousFrame = null)
        {
            var totalTimer = Stopwatch.StartNew();
            var gridTimer = Stopwatch.StartNew();

            // Cache grid if screen size hasn't changed (saves GenerateOptimizedGrid cost)
            List<(int x, int y, int width, int height, TileSize size)> tileGrid;
            // A cached grid is reused whenever width and height match. The optimizer, and
            // therefore previousFrame's influence on the grid, is consulted again only when the
            // frame size changes.
            if (_cachedGrid != null && _cachedGridWidth == currentFrame.Width && _cachedGridHeight == currentFrame.Height)
            {
                tileGrid = _cachedGrid;
            }
            else
            {
                tileGrid = _gridOptimizer.GenerateOptimizedGrid(
                    currentFrame.Width,
                    currentFrame.Height,
                    currentFrame,
                    previousFrame);
                _cachedGrid = tileGrid;
                _cachedGridWidth = currentFrame.Width;
                _cachedGridHeight = currentFrame.Height;
            }
            gridTimer.Stop();
            
            var encodingTimer = Stopwatch.StartNew();
            // Grids with fewer than ten tiles are encoded sequentially, because parallelism also
            // requires at least ten tiles here.
            var encodedTiles = _useParallel && tileGrid.Count >= 10
                ? EncodeTilesZeroCopyParallel(currentFrame, previousFrame, tileGrid)
                : EncodeTilesZeroCopySequential(currentFrame, previousFrame, tileGrid);
            encodingTimer.Stop();
            
            totalTimer.Stop();
            
            var stats = CalculateStatistics(encodedTiles, tileGrid);
            
            return new AdaptiveEncodingResult
            {
                EncodedTiles = encodedTiles,
                TileGrid = tileGrid,
                TotalTimeMs = totalTimer.Elapsed.TotalMilliseconds,
                ConversionTimeMs = 0,
                GridGenerationTimeMs = gridTimer.Elapsed.TotalMilliseconds,
                EncodingTimeMs = encodingTimer.Elapsed.TotalMilliseconds,
                Statistics = stats
            };
        }

        /// <summary>
        /// For each grid cell, this copies the current tile and, when present, the previous tile
        /// into separate SKBitmaps, encodes them, and then disposes the copies before moving to the
        /// next cell.
        /// </summary>
        private List<WscEncodedTile> EncodeTilesSequential(
            SKBitmap skCurrentFrame, 
            SKBitmap? skPreviousFrame, 
            List<(int x, int y, int width, int height, TileSize size)> tileGrid)
        {
            // The profiling scope spans the whole loop and closes when the method returns; the
            // nested scopes time each extraction and encode separately.
            using var profLoop = CodecProfiler.Instance.Start("AdaptiveTileEncoder.EncodeTilesSequential");
            var encodedTiles = new List<WscEncodedTile>();
            
            foreach (var (x, y, width, height, size) in tileGrid)
            {
                SKBitmap? currentTile;
                using (CodecProfiler.Instance.Start("SkiaSharpHelper.ExtractTile(current)")) currentTile = SkiaSharpHelper.ExtractTile(skCurrentFrame, x, y, width, height);
                SKBitmap? previousTile = null;
                if (skPreviousFrame != null)
                {
                    using (CodecProfiler.Instance.Start("SkiaSharpHelper.ExtractTile(previous)")) previousTile = SkiaSharpHelper.ExtractTile(skPreviousFrame, x, y, width, height);
                }
                using (CodecProfiler.Instance.Start("WscCodec.EncodeDirect(tile)"))
                {
                    // The grid position is derived as x / width and y / height. The pixel origin
                    // is passed separately, and previousTile stays null when there is no previous
                    // frame.
                    var encodedTile = _codec.EncodeDirect(
                        currentTile, 
                        x / width, 
                        y / height,
                        x, 
                        y,
                        previousTile);
                    encodedTiles.Add(encodedTile);
                }
                
                // Disposal happens at the end of each iteration, so at most one pair of tile
                // copies is alive at a time.
                currentTile.Dispose();
                previousTile?.Dispose();
            }
            
            return encodedTiles;
        }

        /// <summary>
        /// Parallel tile encoding - LockFreeEncodedTilesBag + pre-sized Parallel.ForEach
        /// </summary>
        private List<WscEncodedTile> EncodeTilesParallel(
            SKBitmap skCurrentFrame,
            SKBitmap? skPreviousFrame,
            List<(int x, int y, int width, int height, TileSize size)> tileGrid)
        {
            // The bag is pre-sized to the grid count, which is the number of Add calls the loop
            // will make.
            var encodedTiles = new LockFreeEncodedTilesBag<WscEncodedTile>(tileGrid.Count);
            
            // Caps concurrency at the number of logical processors.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
            
            // Each worker extracts and disposes its own tile copies, so the threads share only the
            // two source frames, the encoder bag and _codec.
            Parallel.ForEach(tileGrid, options, tileInfo =>
            {
                var (x, y, width, height, size) = tileInfo;
                
                var currentTile = SkiaSharpHelper.ExtractTile(skCurrentFrame, x, y, width, height);
                var previousTile = skPreviousFrame != null 
                    ? SkiaSharpHelper.ExtractTile(skPreviousFrame, x, y, width, height) 
                    : null;
                
                var encodedTile = _codec.EncodeDirect(currentTile, x / width, y / height, x, y, previousTile);
                encodedTiles.Add(encodedTile);
                
                currentTile.Dispose();
                previousTile?.Dispose();
            });
            
            return encodedTiles.ToList();
        }

        [SupportedOSPlatform("windows")]
        private Bitmap ExtractTile(Bitmap source, int x, int y, int width, int height)
        {
            return SkiaSharpHelper.ExtractTileBitmap(source, x, y, width, height);
        }

        /// <summary>
        /// Passes the whole frame and the tile rectangle to EncodeZeroCopy instead of extracting a
        /// tile bitmap, so no tile copies are made or disposed here.
        /// </summary>
        private List<WscEncodedTile> EncodeTilesZeroCopySequential(
            SKBitmap skCurrentFrame, 
            SKBitmap? skPreviousFrame, 
            List<(int x, int y, int width, int height, TileSize size)> tileGrid)
        {
            using var profLoop = CodecProfiler.Instance.Start("AdaptiveTileEncoder.EncodeTilesZeroCopySequential");
            var encodedTiles = new List<WscEncodedTile>();
            
            foreach (var (x, y, width, height, size) in tileGrid)
            {
                WscEncodedTile encodedTile;
                using (CodecProfiler.Instance.Start("WscCodec.EncodeZeroCopy(tile)"))
                {
                    // The grid position always uses a divisor of 64, whatever the cell size: x =
                    // 192 gives column 3.
                    encodedTile = _codec.EncodeZeroCopy(
                        skCurrentFrame,
                        x, y, width, height,
                        x / 64,
                        y / 64,
                        skPreviousFrame);
                }
                encodedTiles.Add(encodedTile);
            }
            
            return encodedTiles;
        }

        /// <summary>
        /// Parallel tile encoding - LockFreeEncodedTilesBag + pre-sized Parallel.ForEach
        /// </summary>
        private List<WscEncodedTile> EncodeTilesZeroCopyParallel(
            SKBitmap skCurrentFrame,
            SKBitmap? skPreviousFrame,
            List<(int x, int y, int width, int height, TileSize size)> tileGrid)
        {
            // Same work as the sequential zero-copy loop, spread across up to one worker per
            // logical processor, with results collected in a bag pre-sized to the grid count.
            var encodedTiles = new LockFreeEncodedTilesBag<WscEncodedTile>(tileGrid.Count);
            
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
            
            Parallel.ForEach(tileGrid, options, tile =>
            {
                var (x, y, width, height, _) = tile;
                var encodedTile = _codec.EncodeZeroCopy(
                    skCurrentFrame,
                    x, y, width, height,
                    x / 64,
                    y / 64,
                    skPreviousFrame);
                encodedTiles.Add(encodedTile);
            });
            
            return encodedTiles.ToList();
        }

        /// <summary>
        /// Sequential tile encoding from dictionary
        /// Converts BGRA8888 tile pixel buffers to RGB24 before encoding
        /// </summary>
        private List<WscEncodedTile> EncodeTilesFromDictionarySequential(
            Dictionary<(int tileX, int tileY), byte[]> tilePixels,
            int screenWidth,
            int screenHeight,
            int tileWidth,
            int tileHeight)
        {
            var encodedTiles = new List<WscEncodedTile>();
            
            // Tiles are encoded in the dictionary's enumeration order. Each key holds grid
            // indices, not pixel offsets.
            foreach (var kvp in tilePixels)
            {
                var (tileX, tileY) = kvp.Key;
                // Expected to hold BGRA rows packed at the clipped tile width: a 22x64 edge tile
                // needs 22 * 64 * 4 = 5632 bytes.
                var tileBytes = kvp.Value;
                
                // The buffer is BGRA8888 (4 bytes/pixel). A clipped edge tile takes its shape
                // from its grid position and the screen size: on 1366x768 with 64-pixel tiles,
                // column 21 is 22 wide and 64 tall.
                int actualTileWidth = Math.Min(tileWidth, screenWidth - tileX * tileWidth);
                int actualTileHeight = Math.Min(tileHeight, screenHeight - tileY * tileHeight);
                
                // Convert BGRA8888 tile buffer to RGB24
                byte[] rgb24 = ConvertBGRA8888ToRGB24(tileBytes, actualTileWidth, actualTileHeight);
                
                // Encode as RGB24
                var encodedTile = _codec.EncodeTilePixels(
                    rgb24, tileX, tileY, 
                    actualTileWidth, actualTileHeight, 
                    tileWidth, tileHeight,
                    previousPixels: null); // No delta compression for simplicity
                    
                encodedTiles.Add(encodedTile);
            }
            
            return encodedTiles;
        }

        /// <summary>
        /// Parallel tile encoding from dictionary
        /// </summary>
        private List<WscEncodedTile> EncodeTilesFromDictionaryParallel(
            Dictionary<(int tileX, int tileY), byte[]> tilePixels,
            int screenWidth,
            int screenHeight,
            int tileWidth,
            int tileHeight)
        {
            // ConcurrentBag gives no ordering guarantee, so the returned list is not in dictionary
            // or grid order.
            var encodedTiles = new ConcurrentBag<WscEncodedTile>();
            
            // Parallel.ForEach is called without ParallelOptions, so it uses default scheduling
            // rather than the processor-count cap used by the other parallel loops.
            Parallel.ForEach(tilePixels, kvp =>
            {
                var (tileX, tileY) = kvp.Key;
                var tileBytes = kvp.Value;
                
                // Determine actual tile dimensions (same logic as sequential version)
                int actualTileWidth = Math.Min(tileWidth, screenWidth - tileX * tileWidth);
                int actualTileHeight = Math.Min(tileHeight, screenHeight - tileY * tileHeight);
                
                // Convert BGRA8888 to RGB24
                byte[] rgb24 = ConvertBGRA8888ToRGB24(tileBytes, actualTileWidth, actualTileHeight);
                
                var encodedTile = _codec.EncodeTilePixels(
                    rgb24, tileX, tileY,
                    actualTileWidth, actualTileHeight,
                    tileWidth, tileHeight,
                    previousPixels: null);
                    
                encodedTiles.Add(encodedTile);
            });
            
            // Snapshot of the bag as a new List, which the caller wraps into the result.
            return encodedTiles.ToList();
        }

        /// <summary>
        /// Convert BGRA8888 -> RGB24 (fast path)
        /// </summary>
        private static unsafe byte[] ConvertBGRA8888ToRGB24(byte[] bgra8888, int width, int height)
        {
            // The destination is zero-filled on allocation: a 22x64 tile gives a 4224-byte RGB24
            // buffer.
            byte[] rgb = new byte[width * height * 3];
            // Number of whole source pixels; any destination pixel past this count is left at
            // zero.
            int availablePixels = bgra8888.Length / 4;
            fixed (byte* pSrc = bgra8888)
            fixed (byte* pDst = rgb)
            {
                for (int y = 0; y < height; y++)
                {
                    // Row strides are width * 4 and width * 3, so the source must be tightly
                    // packed at exactly this width with no row padding.
                    byte* src = pSrc + y * width * 4;
                    byte* dst = pDst + y * width * 3;
                    for (int x = 0; x < width; x++)
                    {
                        // The break leaves only the inner loop, but every later row fails this
                        // check at x = 0, so copying stops there. With a 4000-byte source (1000
                        // pixels) at width 22, row 45 copies x = 0..9 and the rest stays zero.
                        if (y * width + x >= availablePixels) break;
                        // BGRA -> RGB (R=B, G=G, B=R)
                        dst[x * 3] = src[x * 4 + 2];     // R
                        dst[x * 3 + 1] = src[x * 4 + 1]; // G
                        dst[x * 3 + 2] = src[x * 4];     // B
                    }
                }
            }
            return rgb;
        }

        /// <summary>
        /// Small, Medium and Large counts are taken from the grid, while byte sums and mode counts
        /// are taken from the encoded tiles, so the two groups can cover different tile sets.
        /// </summary>
        private AdaptiveEncodingStatistics CalculateStatistics(
            List<WscEncodedTile> encodedTiles,
            List<(int x, int y, int width, int height, TileSize size)> tileGrid)
        {
            return new AdaptiveEncodingStatistics
            {
                TotalTiles = encodedTiles.Count,
                SmallTiles = tileGrid.Count(t => t.size == TileSize.Small),
                MediumTiles = tileGrid.Count(t => t.size == TileSize.Medium),
                LargeTiles = tileGrid.Count(t => t.size == TileSize.Large),
                TotalOriginalBytes = encodedTiles.Sum(t => t.OriginalSize),
                TotalCompressedBytes = encodedTiles.Sum(t => t.CompressedSize),
                ReferenceTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.REFERENCE),
                LosslessTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.LOSSLESS),
                DeltaTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.DELTA),
                MotionTiles = encodedTiles.Count(t => t.Mode == WscEncodingMode.MOTION_COMPENSATION)
            };
        }

        /// <summary>
        /// Clears the tile cache if it exists and the optimizer's history. _cachedGrid and its
        /// dimensions are left unchanged, so EncodeFrameZeroCopy keeps reusing that grid while the
        /// frame size stays the same.
        /// </summary>
        public void Reset()
        {
            _previousTileCache?.Clear();
            _gridOptimizer.ClearHistory();
        }

    }
}

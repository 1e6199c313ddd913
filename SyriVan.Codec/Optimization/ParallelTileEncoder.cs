using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SyriVan.Codec.Models;
using System.Runtime.Versioning;

namespace SyriVan.Codec.Optimization;

/// <summary>
/// Параллельный кодировщик тайлов с использованием многопоточности
/// </summary>
[SupportedOSPlatform("windows")]
public class ParallelTileEncoder
{
    /// <summary>
    /// One codec instance is shared by all parallel workers, so its Encode must tolerate concurrent
    /// calls.
    /// </summary>
    private readonly WscCodec _codec;
    /// <summary>
    /// Keyed by "x,y" tile coordinates; nothing in this class adds entries, so lookups only find
    /// frames stored by other code.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bitmap> _previousFrameCache;
    private readonly int _maxDegreeOfParallelism;

    /// <summary>
    /// Создает параллельный кодировщик
    /// </summary>
    public ParallelTileEncoder(bool useSimd = true, int? maxDegreeOfParallelism = null)
    {
        _codec = new WscCodec(useSimd);
        _previousFrameCache = new ConcurrentDictionary<string, Bitmap>();
        // Defaults to one worker per logical processor.
        _maxDegreeOfParallelism = maxDegreeOfParallelism ?? Environment.ProcessorCount;
    }

    /// <summary>
    /// Возвращает true если используется SIMD
    /// </summary>
    public bool IsSimdEnabled => _codec.IsSimdEnabled;

    /// <summary>
    /// Возвращает максимальное количество параллельных потоков
    /// </summary>
    public int MaxDegreeOfParallelism => _maxDegreeOfParallelism;

    /// <summary>
    /// Параллельно кодирует несколько тайлов
    /// </summary>
    public List<WscEncodedTile> EncodeParallel(
        List<(Bitmap tile, int x, int y)> tiles)
    {
        // ConcurrentBag does not keep insertion order, so the result order need not match the
        // input order; use each tile's X/Y.
        var results = new ConcurrentBag<WscEncodedTile>();
        
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = _maxDegreeOfParallelism
        };

        // Tiles are encoded concurrently; each tile's Bitmap must not be touched by another worker
        // at the same time.
        Parallel.ForEach(tiles, options, tileData =>
        {
            var (tile, x, y) = tileData;
            
            // Get previous tile for delta/motion encoding
            var key = $"{x},{y}";
            // A missing key leaves previousTile null, and the codec then gets no reference for
            // this position.
            _previousFrameCache.TryGetValue(key, out var previousTile);

            // Encode tile
            var encodedTile = _codec.Encode(tile, x, y, previousTile);

            // Add to results
            results.Add(encodedTile);
        });

        // Snapshot of the bag; its order is unrelated to the input order.
        return results.ToList();
    }

    /// <summary>
    /// Параллельно кодирует тайлы с метриками производительности
    /// </summary>
    public (List<WscEncodedTile> tiles, ParallelEncodingMetrics metrics) EncodeParallelWithMetrics(
        List<(Bitmap tile, int x, int y)> tiles)
    {
        // Timing covers only the parallel loop, not building the metrics.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var results = new ConcurrentBag<WscEncodedTile>();
        // One entry per tile; duplicates are removed later to count distinct threads.
        var threadIds = new ConcurrentBag<int>();

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = _maxDegreeOfParallelism
        };

        Parallel.ForEach(tiles, options, tileData =>
        {
            // Records which pool thread handled this tile, so ThreadsUsed reflects the threads
            // actually used.
            threadIds.Add(Environment.CurrentManagedThreadId);
            
            var (tile, x, y) = tileData;
            var key = $"{x},{y}";
            _previousFrameCache.TryGetValue(key, out var previousTile);

            var encodedTile = _codec.Encode(tile, x, y, previousTile);
            results.Add(encodedTile);
        });

        // ElapsedMilliseconds is whole milliseconds, so very short runs round down, even to 0;
        // the rates use the fractional time instead.
        stopwatch.Stop();

        // Example: 200 tiles in 50 ms gives 0.25 ms per tile and 4000 tiles per second.
        var metrics = new ParallelEncodingMetrics
        {
            TotalTiles = tiles.Count,
            TotalTimeMs = stopwatch.ElapsedMilliseconds,
            AverageTimePerTileMs = tiles.Count > 0 ? stopwatch.Elapsed.TotalMilliseconds / tiles.Count : 0,
            TilesPerSecond = (tiles.Count * 1000.0) / stopwatch.Elapsed.TotalMilliseconds,
            ThreadsUsed = threadIds.Distinct().Count(),
            MaxDegreeOfParallelism = _maxDegreeOfParallelism
        };

        return (results.ToList(), metrics);
    }

    /// <summary>
    /// Кодирует тайлы пакетами для оптимизации памяти
    /// </summary>
    public List<WscEncodedTile> EncodeBatch(
        List<(Bitmap tile, int x, int y)> tiles,
        int batchSize = 100)
    {
        // Batches are appended in sequence, but order inside each batch follows EncodeParallel.
        var results = new List<WscEncodedTile>();

        // Process in batches
        for (int i = 0; i < tiles.Count; i += batchSize)
        {
            // Example: 250 tiles with batchSize 100 gives batches of 100, 100 and 50.
            var batch = tiles.Skip(i).Take(batchSize).ToList();
            // Each batch finishes completely before the next starts, so at most one batch is in
            // flight.
            var encodedBatch = EncodeParallel(batch);
            results.AddRange(encodedBatch);
        }

        return results;
    }

    /// <summary>
    /// Очищает кэш предыдущих кадров
    /// </summary>
    public void ClearCache()
    {
        // Cached bitmaps are owned by this cache and are disposed here before the entries are
        // removed.
        foreach (var frame in _previousFrameCache.Values)
        {
            frame?.Dispose();
        }
        _previousFrameCache.Clear();
        // Also resets the codec's own cache, so the next frame is encoded without references.
        _codec.ClearCache();
    }

    /// <summary>
    /// Получает статистику кодирования
    /// </summary>
    public WscStatistics GetStatistics()
    {
        // Statistics come from the shared codec and include every encode it has done, benchmark
        // runs included.
        return _codec.GetStatistics();
    }

    /// <summary>
    /// Бенчмарк производительности параллельного кодирования
    /// </summary>
    public ParallelBenchmarkResult Benchmark(int tileCount = 100)
    {
        // Test tiles are created here and disposed at the end of this method.
        var tiles = new List<(Bitmap tile, int x, int y)>();
        
        // Generate test tiles
        for (int i = 0; i < tileCount; i++)
        {
            var tile = CreateTestTile(64, 64, $"Tile {i}");
            // Lays tiles on a 10-wide grid: tile 23 goes to (3, 2).
            tiles.Add((tile, i % 10, i / 10));
        }

        // Benchmark sequential encoding
        var sequentialTimer = System.Diagnostics.Stopwatch.StartNew();
        var sequentialTiles = new List<WscEncodedTile>();
        
        foreach (var (tile, x, y) in tiles)
        {
            // The sequential pass uses no previous tile, so it is comparable to the parallel pass.
            var encodedTile = _codec.Encode(tile, x, y, null);
            sequentialTiles.Add(encodedTile);
        }
        
        sequentialTimer.Stop();

        // Benchmark parallel encoding
        var parallelTimer = System.Diagnostics.Stopwatch.StartNew();
        // The parallel pass encodes the same bitmaps after the sequential pass, through the same
        // codec.
        var parallelTiles = EncodeParallel(tiles);
        parallelTimer.Stop();

        // Calculate speedup
        var speedup = sequentialTimer.Elapsed.TotalMilliseconds / parallelTimer.Elapsed.TotalMilliseconds;

        // Clean up
        foreach (var (tile, _, _) in tiles)
        {
            // Bitmaps are disposed only after both passes have finished.
            tile.Dispose();
        }

        return new ParallelBenchmarkResult
        {
            TileCount = tileCount,
            SequentialTimeMs = sequentialTimer.ElapsedMilliseconds,
            ParallelTimeMs = parallelTimer.ElapsedMilliseconds,
            Speedup = speedup,
            SequentialTilesPerSecond = (tileCount * 1000.0) / sequentialTimer.Elapsed.TotalMilliseconds,
            ParallelTilesPerSecond = (tileCount * 1000.0) / parallelTimer.Elapsed.TotalMilliseconds,
            MaxDegreeOfParallelism = _maxDegreeOfParallelism,
            IsSimdEnabled = IsSimdEnabled
        };
    }

    /// <summary>
    /// Produces a white tile with black text, giving the encoder edge-rich content.
    /// </summary>
    private Bitmap CreateTestTile(int width, int height, string text)
    {
        var tile = new Bitmap(width, height);
        using (var g = Graphics.FromImage(tile))
        using (var font = new Font("Arial", 8))
        {
            g.Clear(System.Drawing.Color.White);
            g.DrawString(text, font, Brushes.Black, new PointF(5, 5));
        }
        return tile;
    }
}

/// <summary>
/// Метрики производительности параллельного кодирования
/// </summary>
public class ParallelEncodingMetrics
{
    /// <summary>
    /// Общее количество тайлов
    /// </summary>
    public int TotalTiles { get; set; }

    /// <summary>
    /// Общее время кодирования (мс)
    /// </summary>
    public long TotalTimeMs { get; set; }

    /// <summary>
    /// Среднее время на тайл (мс)
    /// </summary>
    public double AverageTimePerTileMs { get; set; }

    /// <summary>
    /// Тайлов в секунду
    /// </summary>
    public double TilesPerSecond { get; set; }

    /// <summary>
    /// Количество использованных потоков
    /// </summary>
    public int ThreadsUsed { get; set; }

    /// <summary>
    /// Максимальное количество параллельных потоков
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; }
}

/// <summary>
/// Результат бенчмарка производительности
/// </summary>
public class ParallelBenchmarkResult
{
    /// <summary>
    /// Количество тайлов в тесте
    /// </summary>
    public int TileCount { get; set; }

    /// <summary>
    /// Время последовательного кодирования (мс)
    /// </summary>
    public long SequentialTimeMs { get; set; }

    /// <summary>
    /// Время параллельного кодирования (мс)
    /// </summary>
    public long ParallelTimeMs { get; set; }

    /// <summary>
    /// Ускорение параллельного кодирования
    /// </summary>
    public double Speedup { get; set; }

    /// <summary>
    /// Тайлов в секунду (последовательно)
    /// </summary>
    public double SequentialTilesPerSecond { get; set; }

    /// <summary>
    /// Тайлов в секунду (параллельно)
    /// </summary>
    public double ParallelTilesPerSecond { get; set; }

    /// <summary>
    /// Максимальное количество параллельных потоков
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; }

    /// <summary>
    /// Включен ли SIMD
    /// </summary>
    public bool IsSimdEnabled { get; set; }
}

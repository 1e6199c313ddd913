using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;

namespace SyriVan.Shared.Pooling
{
    /// <summary>
    /// Object pool for Bitmap instances to reduce GC pressure
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class BitmapPool : IDisposable
    {
        private readonly ConcurrentBag<Bitmap> _pool = new ConcurrentBag<Bitmap>();
        private readonly int _width;
        private readonly int _height;
        private readonly int _maxPoolSize;
        private int _currentPoolSize;
        private volatile bool _disposed;

        /// <summary>
        /// Gets the total number of bitmaps in the pool
        /// </summary>
        public int PoolSize => _currentPoolSize;

        /// <summary>
        /// Gets the number of available bitmaps in the pool
        /// </summary>
        public int AvailableCount => _pool.Count;

        /// <summary>
        /// Gets the number of times a bitmap was rented from the pool
        /// </summary>
        public long TotalRented { get; private set; }

        /// <summary>
        /// Gets the number of times a bitmap was returned to the pool
        /// </summary>
        public long TotalReturned { get; private set; }

        /// <summary>
        /// Gets the number of new bitmaps created (cache misses)
        /// </summary>
        public long TotalCreated { get; private set; }

        public BitmapPool(int width, int height, int maxPoolSize = 100)
        {
            _width = width;
            _height = height;
            _maxPoolSize = maxPoolSize;
        }

        /// <summary>
        /// Rent a bitmap from the pool
        /// </summary>
        public Bitmap Rent()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(BitmapPool));

            // The statistics counters are plain increments, not interlocked, so under concurrent
            // use they are approximate.
            TotalRented++;

            // Try to get from pool
            if (_pool.TryTake(out var bitmap))
            {
                // Clear the bitmap before reuse
                using (var g = Graphics.FromImage(bitmap))
                {
                    // A reused bitmap still holds the previous frame, so it is cleared to black to
                    // match what a freshly created one would look like.
                    g.Clear(Color.Black);
                }
                return bitmap;
            }

            // Create new bitmap
            TotalCreated++;
            // _currentPoolSize counts every bitmap created and not yet disposed, including rented
            // ones, so it tracks total live bitmaps rather than idle ones.
            System.Threading.Interlocked.Increment(ref _currentPoolSize);
            return new Bitmap(_width, _height, PixelFormat.Format24bppRgb);
        }

        /// <summary>
        /// Return a bitmap to the pool
        /// </summary>
        public void Return(Bitmap bitmap)
        {
            // After disposal nothing is pooled; returned bitmaps are disposed at once so they do
            // not leak.
            if (_disposed)
            {
                bitmap?.Dispose();
                return;
            }

            if (bitmap == null)
                return;

            // Don't pool if size doesn't match
            if (bitmap.Width != _width || bitmap.Height != _height)
            {
                bitmap.Dispose();
                return;
            }

            TotalReturned++;

            // Add to pool if not at capacity
            if (_pool.Count < _maxPoolSize)
            {
                _pool.Add(bitmap);
                // A Dispose that ran after the check above has already emptied the bag.
                if (_disposed)
                    Clear();
            }
            else
            {
                bitmap.Dispose();
                System.Threading.Interlocked.Decrement(ref _currentPoolSize);
            }
        }

        /// <summary>
        /// Clear all pooled bitmaps
        /// </summary>
        public void Clear()
        {
            while (_pool.TryTake(out var bitmap))
            {
                bitmap?.Dispose();
                System.Threading.Interlocked.Decrement(ref _currentPoolSize);
            }
        }

        /// <summary>
        /// Get statistics about pool usage
        /// </summary>
        public string GetStatistics()
        {
            return $"BitmapPool: Size={_currentPoolSize}, Available={_pool.Count}, " +
                   $"Rented={TotalRented}, Returned={TotalReturned}, Created={TotalCreated}, " +
                   $"Hit Rate={GetHitRate():P1}";
        }

        /// <summary>
        /// Get the pool hit rate (percentage of requests served from pool)
        /// </summary>
        public double GetHitRate()
        {
            if (TotalRented == 0)
                return 0;

            // Every rent that did not create a bitmap was a hit. For example, 100 rents with 20
            // creations give 0.8.
            return (double)(TotalRented - TotalCreated) / TotalRented;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set before Clear so that concurrent Return calls dispose their bitmaps
            // instead of adding them to a bag being emptied.
            _disposed = true;
            Clear();
        }
    }
}

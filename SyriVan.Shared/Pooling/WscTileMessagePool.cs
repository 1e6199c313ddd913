using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Pooling
{
    /// <summary>
    /// Object pool for WscTileUpdateMessage instances to reduce GC pressure
    /// </summary>
    public class WscTileMessagePool
    {
        private readonly ConcurrentBag<WscTileUpdateMessage> _pool;
        private readonly int _maxPoolSize;
        /// <summary>
        /// Counts only idle messages in the bag; unlike BitmapPool, rented messages are not
        /// counted.
        /// </summary>
        private int _currentPoolSize;

        public int CurrentPoolSize => _currentPoolSize;
        public int MaxPoolSize => _maxPoolSize;

        public WscTileMessagePool(int maxPoolSize = 1000)
        {
            _pool = new ConcurrentBag<WscTileUpdateMessage>();
            _maxPoolSize = maxPoolSize;
        }

        /// <summary>
        /// Rent a WscTileUpdateMessage from the pool
        /// </summary>
        public WscTileUpdateMessage Rent()
        {
            if (_pool.TryTake(out var message))
            {
                // Decremented on take and incremented on add, so the count mirrors the bag
                // contents.
                System.Threading.Interlocked.Decrement(ref _currentPoolSize);
                return message;
            }
            
            return new WscTileUpdateMessage();
        }

        /// <summary>
        /// Return a WscTileUpdateMessage to the pool
        /// </summary>
        public void Return(WscTileUpdateMessage message)
        {
            if (message == null)
                return;

            // Reset the message to default values
            message.GridX = 0;
            message.GridY = 0;
            message.X = 0;
            message.Y = 0;
            message.Width = 0;
            message.Height = 0;
            message.Mode = WscMode.SolidFill;
            // Data is replaced with an empty array rather than null, so readers of a rented
            // message never see null.
            message.Data = Array.Empty<byte>();
            message.SequenceNumber = 0;
            message.Timestamp = DateTime.UtcNow;
            message.OriginalSize = 0;
            message.CompressedSize = 0;
            message.ContentType = 0;
            message.EncodeTimeMs = 0.0;

            // Add to pool if not full
            if (_currentPoolSize < _maxPoolSize)
            {
                _pool.Add(message);
                System.Threading.Interlocked.Increment(ref _currentPoolSize);
            }
        }

        /// <summary>
        /// Return multiple messages to the pool
        /// </summary>
        public void ReturnRange(IEnumerable<WscTileUpdateMessage> messages)
        {
            foreach (var message in messages)
            {
                Return(message);
            }
        }

        /// <summary>
        /// Clear the pool
        /// </summary>
        public void Clear()
        {
            while (_pool.TryTake(out _))
            {
                System.Threading.Interlocked.Decrement(ref _currentPoolSize);
            }
        }
    }
}

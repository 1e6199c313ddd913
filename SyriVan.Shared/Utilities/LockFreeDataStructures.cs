using System.Runtime.CompilerServices;
using System.Threading;

namespace SyriVan.Shared.Utilities;

/// <summary>
/// Lock-free tile hash storage using Interlocked operations
/// Optimized for high-frequency updates from multiple threads
/// </summary>
public sealed class LockFreeTileHashStorage
{
    private readonly int _tilesX;
    private readonly int _tilesY;
    private readonly ulong[] _hashes;
    
    /// <summary>
    /// Tiles are stored row by row in one array. The array length is tilesX * tilesY, and all
    /// hashes start at zero.
    /// </summary>
    public LockFreeTileHashStorage(int tilesX, int tilesY)
    {
        _tilesX = tilesX;
        _tilesY = tilesY;
        _hashes = new ulong[tilesX * tilesY];
    }
    
    /// <summary>
    /// Get hash for tile (lock-free read)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ulong GetHash(int tileX, int tileY)
    {
        // Row-major index. Coordinates are not checked here, so an out-of-range tileX can address
        // a tile in the next row.
        int index = tileY * _tilesX + tileX;
        // Volatile.Read is used because the storage is read and written from several threads.
        return Volatile.Read(ref _hashes[index]);
    }
    
    /// <summary>
    /// Set hash for tile (lock-free write)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetHash(int tileX, int tileY, ulong hash)
    {
        int index = tileY * _tilesX + tileX;
        // Volatile.Write makes the new hash visible to readers on other threads.
        Volatile.Write(ref _hashes[index], hash);
    }
    
    /// <summary>
    /// Compare and swap hash (lock-free atomic operation)
    /// Returns true if the stored hash equalled the expected hash and was replaced
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool CompareAndSwap(int tileX, int tileY, ulong expectedHash, ulong newHash)
    {
        int index = tileY * _tilesX + tileX;
        // Interlocked.CompareExchange stores newHash only if the slot still holds expectedHash,
        // and it returns the value that was there before.
        ulong originalHash = Interlocked.CompareExchange(ref _hashes[index], newHash, expectedHash);
        return originalHash == expectedHash; // Returns true if swap succeeded (was the expected hash)
    }
    
    /// <summary>
    /// Clear all hashes (lock-free)
    /// </summary>
    public void Clear()
    {
        // Resets every hash to zero. This is not one atomic step: a concurrent SetHash can land
        // before or after each slot is cleared.
        Array.Clear(_hashes, 0, _hashes.Length);
    }
}

/// <summary>
/// Lock-free list for changed tile indices
/// Uses Interlocked.Increment to reserve slots atomically
/// </summary>
public sealed class LockFreeChangedTilesList
{
    private readonly (int X, int Y)[] _tiles;
    private int _count;
    
    /// <summary>
    /// Capacity is fixed at construction. Adds beyond it still raise the count but store nothing.
    /// </summary>
    public LockFreeChangedTilesList(int maxCapacity)
    {
        _tiles = new (int X, int Y)[maxCapacity];
        _count = 0;
    }
    
    /// <summary>
    /// Add tile index (lock-free)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(int x, int y)
    {
        // Interlocked.Increment works on int, so this is safe
        int index = Interlocked.Increment(ref _count) - 1;
        
        // The counter keeps growing past capacity, so Count can exceed the number of stored tiles.
        if (index < _tiles.Length)
        {
            _tiles[index] = (x, y);
        }
        // If capacity exceeded, tile is lost (acceptable trade-off for lock-free)
    }
    
    /// <summary>
    /// Get all tile indices as List (thread-safe snapshot)
    /// </summary>
    public List<(int X, int Y)> ToList()
    {
        int count = Volatile.Read(ref _count);
        var list = new List<(int X, int Y)>(count);
        
        // The bound on _tiles.Length stops the loop at capacity when the count has overflowed. A
        // slot whose index is reserved but not yet written may still hold an older entry.
        for (int i = 0; i < count && i < _tiles.Length; i++)
        {
            list.Add(_tiles[i]);
        }
        
        return list;
    }
    
    /// <summary>
    /// Get current count (thread-safe)
    /// </summary>
    public int Count => Volatile.Read(ref _count);
    
    /// <summary>
    /// Clear list (lock-free)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        // Only the counter is reset. Old entries stay in the array until they are overwritten.
        Volatile.Write(ref _count, 0);
    }
}

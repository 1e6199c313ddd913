using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Handles tile fragmentation for oversized packets.
/// Fragments are sent only on InputChannel with ReliableUnordered delivery.
/// </summary>
public static class TileFragmenter
{
    // Fragment header size in bytes: FrameNumber(4) + TileIndex(2) + FragmentIndex(2) + TotalFragments(2) + PayloadLength(2) = 12 bytes
    public const int FRAGMENT_HEADER_SIZE = 12;

    /// <summary>
    /// Serializes a tile message into a byte array for fragmentation.
    /// </summary>
    public static byte[] SerializeTile(WscTileUpdateMessage tile)
    {
        // The field order here must match DeserializeTile exactly, since the receiver reads the
        // reassembled bytes back in the same sequence with no tags.
        NetDataWriter writer = new();
        writer.Put(tile.X);
        writer.Put(tile.Y);
        writer.Put(tile.Width);
        writer.Put(tile.Height);
        writer.Put(tile.GridX);
        writer.Put(tile.GridY);
        writer.Put(tile.Mode);
        writer.Put(tile.CompressedSize);
        writer.Put(tile.OriginalSize);
        writer.Put(tile.ColorSpace);
        writer.Put(tile.ColorRange);
        writer.Put(tile.Hash);
        // A null Data is sent as an empty length-prefixed array, so the receiver always finds a
        // length prefix after Hash.
        writer.PutBytesWithLength(tile.Data ?? Array.Empty<byte>());
        return writer.CopyData();
    }

    /// <summary>
    /// Fragments a tile payload into multiple fragment packets.
    /// </summary>
    public static List<byte[]> FragmentTile(
        int frameNumber,
        ushort tileIndex,
        byte[] serializedTile,
        int maxFragmentPayload)
    {
        // Ceiling division, so a 2500-byte tile with a 1000-byte payload limit gives 3 fragments
        // of 1000, 1000 and 500 bytes.
        int totalFragments = ComputeFragmentCount(frameNumber, tileIndex, serializedTile.Length, maxFragmentPayload);

        List<byte[]> fragments = new(totalFragments);
        NetDataWriter writer = new();
        for (int fragmentIndex = 0; fragmentIndex < totalFragments; fragmentIndex++)
        {
            // Every fragment except the last is exactly maxFragmentPayload long, so a fragment's
            // offset is fragmentIndex times that size.
            int offset = fragmentIndex * maxFragmentPayload;
            int payloadLength = Math.Min(maxFragmentPayload, serializedTile.Length - offset);

            writer.Reset();
            // The fragment index, fragment count and payload length are narrowed to ushort, which
            // ComputeFragmentCount guards for the count; payloadLength fits only while
            // maxFragmentPayload stays at or below 65535.
            WriteFragmentHeader(writer, frameNumber, tileIndex, (ushort)fragmentIndex, (ushort)totalFragments, (ushort)payloadLength);
            writer.Put(serializedTile, offset, payloadLength);
            // The data is copied because the writer is reset and reused for the next fragment.
            fragments.Add(writer.CopyData());
        }

        return fragments;
    }

    /// <summary>
    /// Builds fragments in a reusable writer (no allocations).
    /// The callback is invoked for each fragment with the writer ready to send.
    /// Message type byte is prepended automatically.
    /// </summary>
    public static void WriteFragments(
        NetDataWriter writer,
        byte messageTypeByte,
        int frameNumber,
        ushort tileIndex,
        byte[] serializedTile,
        int maxFragmentPayload,
        Action<NetDataWriter> sendFragment)
    {
        // Unlike FragmentTile, the one writer is overwritten on every iteration, so sendFragment
        // must send or copy its contents before it returns.
        int totalFragments = ComputeFragmentCount(frameNumber, tileIndex, serializedTile.Length, maxFragmentPayload);

        for (int fragmentIndex = 0; fragmentIndex < totalFragments; fragmentIndex++)
        {
            int offset = fragmentIndex * maxFragmentPayload;
            int payloadLength = Math.Min(maxFragmentPayload, serializedTile.Length - offset);

            writer.Reset();
            // The message type byte goes ahead of the 12-byte header, which is why
            // CalculateMaxPayload subtracts one extra byte.
            writer.Put(messageTypeByte);
            WriteFragmentHeader(writer, frameNumber, tileIndex, (ushort)fragmentIndex, (ushort)totalFragments, (ushort)payloadLength);
            writer.Put(serializedTile, offset, payloadLength);

            // The callback sees the writer between Reset calls; keeping a reference to it past
            // this call will observe later fragments.
            sendFragment(writer);
        }
    }

    /// <summary>
    /// A zero maxFragmentPayload throws DivideByZeroException here. An empty tile yields zero
    /// fragments, so nothing is sent.
    /// </summary>
    private static int ComputeFragmentCount(int frameNumber, ushort tileIndex, int tileSize, int maxFragmentPayload)
    {
        // The sum tileSize + maxFragmentPayload - 1 is computed in int and can overflow when both
        // values are near int.MaxValue.
        int totalFragments = (tileSize + maxFragmentPayload - 1) / maxFragmentPayload;
        if (totalFragments > ushort.MaxValue)
        {
            throw new InvalidOperationException(
                $"[FRAGMENTER] Tile {tileIndex} in Frame {frameNumber} requires {totalFragments} fragments (>{ushort.MaxValue}). " +
                $"TileSize={tileSize}, MaxPayload={maxFragmentPayload}. Reduce tile size or increase payload.");
        }

        return totalFragments;
    }

    private static void WriteFragmentHeader(
        NetDataWriter writer,
        int frameNumber,
        ushort tileIndex,
        ushort fragmentIndex,
        ushort totalFragments,
        ushort payloadLength)
    {
        // This layout adds up to FRAGMENT_HEADER_SIZE (4+2+2+2+2 = 12), and ProcessFragment reads
        // it back in the same order.
        writer.Put(frameNumber);
        writer.Put(tileIndex);
        writer.Put(fragmentIndex);
        writer.Put(totalFragments);
        writer.Put(payloadLength);
    }

    /// <summary>
    /// Calculates max fragment payload from the maximum single packet size.
    /// </summary>
    public static int CalculateMaxPayload(int maxSinglePacketSize)
    {
        // Single fragment path uses: MessageType(1) + Fragment header(12) + payload.
        return maxSinglePacketSize - 1 - FRAGMENT_HEADER_SIZE;
    }
}

/// <summary>
/// Reassembles fragmented tile packets on the receiver side.
/// Uses ArrayPool for fragment buffers to avoid GC pressure.
/// </summary>
public class TileReassembler
{
    // Shared fragment buffer pool
    private static readonly System.Buffers.ArrayPool<byte> _fragmentPool = System.Buffers.ArrayPool<byte>.Shared;

    /// <summary>
    /// Assemblies are keyed by frame and tile, so the same tile index in different frames is
    /// assembled separately.
    /// </summary>
    private readonly Dictionary<(int FrameNumber, ushort TileIndex), TileAssembly> _pendingTiles = new();
    private readonly object _lock = new();

    // Observability: diagnostic counters (thread-safe via Interlocked)
    private int _invalidFragments;
    private int _totalFragmentsReceived;
    private int _totalTilesCompleted;
    private int _totalTilesDropped;
    private int _duplicateFragments;

    public int InvalidFragments => _invalidFragments;
    public event Action<int, WscTileUpdateMessage>? OnTileComplete;

    public int TotalFragmentsReceived => _totalFragmentsReceived;
    public int TotalTilesCompleted => _totalTilesCompleted;
    public int TotalTilesDropped => _totalTilesDropped;
    public int DuplicateFragments => _duplicateFragments;
    /// <summary>
    /// The count is read under the lock because the dictionary is not thread-safe.
    /// </summary>
    public int PendingTileCount { get { lock (_lock) return _pendingTiles.Count; } }

    /// <summary>
    /// Every non-null entry in Fragments is a rented pool buffer, and the assembly owns it until
    /// ReturnBuffers runs.
    /// </summary>
    private class TileAssembly
    {
        // Use rented byte[] from ArrayPool instead of List<byte>
        public byte[][] Fragments;
        /// <summary>
        /// Rented arrays can be longer than requested, so only the recorded length of each fragment
        /// is valid data.
        /// </summary>
        public int[] FragmentLengths; // actual payload length per fragment (for slicing rented arrays)
        public int ReceivedCount;
        public int TotalFragments;
        public DateTime CreatedTime;

        public TileAssembly(int totalFragments)
        {
            Fragments = new byte[totalFragments][];
            FragmentLengths = new int[totalFragments];
            ReceivedCount = 0;
            TotalFragments = totalFragments;
            CreatedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Return all rented fragment buffers to the pool.
        /// </summary>
        public void ReturnBuffers(System.Buffers.ArrayPool<byte> pool)
        {
            for (int i = 0; i < Fragments.Length; i++)
            {
                if (Fragments[i] != null)
                {
                    // Buffers are not cleared on return, so a later renter may see old tile bytes
                    // beyond what it writes.
                    pool.Return(Fragments[i], clearArray: false);
                    // Nulling each slot prevents a second ReturnBuffers call from returning the
                    // same array to the pool twice.
                    Fragments[i] = null!;
                }
            }
            ReceivedCount = 0;
        }
    }

    /// <summary>
    /// Processes an incoming fragment packet.
    /// Raises OnTileComplete when all fragments of a tile have arrived.
    /// </summary>
    public void ProcessFragment(NetDataReader reader)
    {
        // The read order matches WriteFragmentHeader; any message type byte must already be
        // consumed by the caller.
        int frameNumber = reader.GetInt();
        ushort tileIndex = reader.GetUShort();
        ushort fragmentIndex = reader.GetUShort();
        ushort totalFragments = reader.GetUShort();
        ushort payloadLength = reader.GetUShort();

        // Validate fragment header to prevent crash from corrupted data
        if (totalFragments == 0 || fragmentIndex >= totalFragments)
        {
            Interlocked.Increment(ref _invalidFragments);
            return; // Invalid fragment — drop
        }

        // Verify remaining bytes match declared payload length
        if (reader.AvailableBytes < payloadLength)
        {
            Interlocked.Increment(ref _invalidFragments);
            return; // Corrupted or truncated fragment — drop
        }

        // Rent a buffer from pool for this fragment's data
        byte[] rentedBuffer = _fragmentPool.Rent(payloadLength);
        try
        {
            reader.GetBytes(rentedBuffer, payloadLength);
        }
        catch
        {
            // The buffer is returned to the pool on a read failure and the exception is rethrown
            // to the caller.
            _fragmentPool.Return(rentedBuffer, clearArray: false);
            throw;
        }

        // This counter counts fragments that were read, including ones rejected below as
        // mismatched or duplicate.
        Interlocked.Increment(ref _totalFragmentsReceived);

        lock (_lock)
        {
            var key = (frameNumber, tileIndex);

            if (!_pendingTiles.TryGetValue(key, out var assembly))
            {
                assembly = new TileAssembly(totalFragments);
                _pendingTiles[key] = assembly;
            }
            else if (assembly.TotalFragments != totalFragments)
            {
                Interlocked.Increment(ref _invalidFragments);
                _fragmentPool.Return(rentedBuffer, clearArray: false);
                return;
            }

            // This cannot happen after the header check and the matching TotalFragments check, but
            // it guards the array index.
            if (fragmentIndex >= assembly.Fragments.Length)
            {
                Interlocked.Increment(ref _invalidFragments);
                _fragmentPool.Return(rentedBuffer, clearArray: false);
                return;
            }

            // A repeated fragment index is ignored so that ReceivedCount reaches the total only
            // when every slot is filled.
            if (assembly.Fragments[fragmentIndex] != null)
            {
                Interlocked.Increment(ref _duplicateFragments);
                _fragmentPool.Return(rentedBuffer, clearArray: false);
                return;
            }

            assembly.Fragments[fragmentIndex] = rentedBuffer;
            assembly.FragmentLengths[fragmentIndex] = payloadLength;
            assembly.ReceivedCount++;

            if (assembly.ReceivedCount == assembly.TotalFragments)
            {
                // The entry is removed before assembly so that a late duplicate opens a fresh
                // assembly rather than touching returned buffers.
                _pendingTiles.Remove(key);

                try
                {
                    // Compute total size and assemble into a single contiguous buffer
                    int totalSize = 0;
                    for (int i = 0; i < assembly.TotalFragments; i++)
                        totalSize += assembly.FragmentLengths[i];

                    byte[] fullPayload = new byte[totalSize];
                    int offset = 0;
                    for (int i = 0; i < assembly.TotalFragments; i++)
                    {
                        byte[] frag = assembly.Fragments[i];
                        int len = assembly.FragmentLengths[i];
                        Buffer.BlockCopy(frag, 0, fullPayload, offset, len);
                        offset += len;
                    }

                    // Deserialize the message
                    var tileMessage = DeserializeTile(new NetDataReader(fullPayload));

                    // A tile that fails validation is dropped silently and counts neither as
                    // completed nor as dropped.
                    if (tileMessage != null)
                    {
                        // Feed assembled payload back through normal tile processing
                        Interlocked.Increment(ref _totalTilesCompleted);
                        // This event runs while _lock is held, so a handler that calls back into
                        // this reassembler from another thread can deadlock, and a slow handler
                        // blocks all fragment processing.
                        OnTileComplete?.Invoke(frameNumber, tileMessage);
                    }
                }
                finally
                {
                    // Always return rented fragment buffers to pool
                    assembly.ReturnBuffers(_fragmentPool);
                }
            }
        }
    }

    /// <summary>
    /// Removes stale fragment assemblies (timeout cleanup).
    /// Returns all rented fragment buffers to the pool before removing.
    /// </summary>
    /// <param name="currentFrameNumber">Current frame being processed</param>
    /// <param name="maxFrameAge">Maximum age in frames before a fragment assembly is considered stale (default: 10 frames)</param>
    /// <param name="maxAge">Maximum wall-clock age before a fragment assembly is considered stale (default: 500ms)</param>
    public void CleanupStaleFrames(int currentFrameNumber, int maxFrameAge = 10, TimeSpan? maxAge = null)
    {
        var timeout = maxAge ?? TimeSpan.FromMilliseconds(500);
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // Keys are collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            var staleKeys = new List<(int, ushort)>();
            foreach (var kvp in _pendingTiles)
            {
                var (frameNumber, _) = kvp.Key;
                var assembly = kvp.Value;

                // Stale if: frame too old AND wall-clock age exceeded
                bool frameTooOld = frameNumber < currentFrameNumber - maxFrameAge;
                // DateTime.UtcNow is used for the age, so a system clock change can make
                // assemblies expire early or late.
                bool wallClockExpired = (now - assembly.CreatedTime) > timeout;

                if (frameTooOld && wallClockExpired)
                {
                    staleKeys.Add(kvp.Key);
                }
            }

            foreach (var key in staleKeys)
            {
                if (_pendingTiles.TryGetValue(key, out var assembly))
                {
                    assembly.ReturnBuffers(_fragmentPool);
                }
                _pendingTiles.Remove(key);
                Interlocked.Increment(ref _totalTilesDropped);
            }
        }
    }

    /// <summary>
    /// Clears all pending assemblies. Returns rented buffers to pool.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            foreach (var assembly in _pendingTiles.Values)
            {
                assembly.ReturnBuffers(_fragmentPool);
            }
            _pendingTiles.Clear();
            // The counters are zeroed with plain writes under the lock, while other increments use
            // Interlocked outside it, so a concurrent increment can survive the reset.
            _totalFragmentsReceived = 0;
            _totalTilesCompleted = 0;
            _totalTilesDropped = 0;
            _duplicateFragments = 0;
            _invalidFragments = 0;
        }
    }

    /// <summary>Deserialize assembled payload into WscTileUpdateMessage with basic validation</summary>
    private static WscTileUpdateMessage? DeserializeTile(NetDataReader reader)
    {
        try
        {
            // 43 is the size of the fixed fields: 6 ints (24) + Mode (1) + 2 ints (8) + 2 bytes
            // (2) + ulong (8).
            const int MIN_MESSAGE_SIZE = 43;
            if (reader.AvailableBytes < MIN_MESSAGE_SIZE)
                return null;

            var message = new WscTileUpdateMessage
            {
                X = reader.GetInt(),
                Y = reader.GetInt(),
                Width = reader.GetInt(),
                Height = reader.GetInt(),
                GridX = reader.GetInt(),
                GridY = reader.GetInt(),
                Mode = reader.GetByte(),
                CompressedSize = reader.GetInt(),
                OriginalSize = reader.GetInt(),
                ColorSpace = reader.GetByte(),
                ColorRange = reader.GetByte(),
                Hash = reader.GetULong()
            };

            if (message.Width <= 0 || message.Width > 4096 ||
                message.Height <= 0 || message.Height > 4096)
            {
                return null;
            }

            // PutBytesWithLength writes a 2-byte length prefix, so at least that much must remain.
            if (reader.AvailableBytes < 2)
                return null;

            byte[] data = reader.GetBytesWithLength();
            // The declared CompressedSize must equal the actual data length, which rejects framing
            // that has shifted.
            if (data.Length != message.CompressedSize)
            {
                return null; // truncated/corrupted data
            }

            message.Data = data;
            return message;
        }
        catch (Exception)
        {
            // Any read past the end or any other failure is reported as null rather than thrown.
            return null;
        }
    }
}

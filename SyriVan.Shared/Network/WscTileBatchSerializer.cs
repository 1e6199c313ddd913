using LiteNetLib.Utils;
using K4os.Compression.LZ4;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Serializer for WSC tile batches.
/// 
/// Deserialization supports optional batch-level LZ4 compression.
/// Header layout: compression flag byte, then 4x int32 + 3x int64 = 40 bytes.
/// </summary>
public static class WscTileBatchSerializer
{
    // Batch-level LZ4 compression is disabled; batches are always sent uncompressed.
    private const bool USE_BATCH_COMPRESSION = false;
    /// <summary>
    /// With compression off, this threshold is never consulted.
    /// </summary>
    private const int MIN_BATCH_SIZE_FOR_COMPRESSION = 1024;  // Only compress batches > 1KB

    /// <summary>
    /// Serialize a tile batch into a NetDataWriter.
    /// </summary>
    public static void Serialize(NetDataWriter writer, WscTileBatchMessage batch)
    {
        // A separate writer builds the payload so a compressed form could later be placed after
        // the flag byte.
        NetDataWriter payloadWriter = new();
        
        // The tile count written here is the list count, not BatchSize, and the receiver trusts it
        // to bound the loop.
        payloadWriter.Put(batch.Tiles.Count);
        payloadWriter.Put(batch.HostCaptureTimestamp);
        payloadWriter.Put(batch.HostEncodeTimestamp);
        payloadWriter.Put(batch.HostSendTimestamp);
        payloadWriter.Put(batch.FrameNumber);
        payloadWriter.Put(batch.TotalCompressedSize);
        payloadWriter.Put(batch.TotalOriginalSize);
        
        foreach (WscTileUpdateMessage tile in batch.Tiles)
        {
            payloadWriter.Put(tile.X);
            payloadWriter.Put(tile.Y);
            payloadWriter.Put(tile.Width);
            payloadWriter.Put(tile.Height);
            payloadWriter.Put(tile.GridX);
            payloadWriter.Put(tile.GridY);
            payloadWriter.Put(tile.Mode);
            payloadWriter.Put(tile.CompressedSize);
            payloadWriter.Put(tile.OriginalSize);
            payloadWriter.Put(tile.ColorSpace);
            payloadWriter.Put(tile.ColorRange);
            payloadWriter.Put(tile.Hash);
            payloadWriter.PutBytesWithLength(tile.Data ?? Array.Empty<byte>());
        }

        // Write uncompressed batch payload
        var rawData = payloadWriter.Data;
        // Data can be larger than the written length, so only Length bytes are copied.
        var rawLength = payloadWriter.Length;
        writer.Put((byte)0);  // Compression flag: 0 = uncompressed
        writer.Put(rawData, 0, rawLength);
    }

    /// <summary>
    /// Deserialize a tile batch from a NetDataReader.
    /// Handles optional LZ4 compression for the entire batch payload.
    /// </summary>
    public static WscTileBatchMessage? Deserialize(NetDataReader reader)
    {
        try
        {
            if (reader.AvailableBytes < 1)  // Need at least compression flag
                return null;
            
            // Read compression flag
            bool isCompressed = reader.GetByte() == 1;  // 1 = LZ4 compressed
            
            NetDataReader payloadReader;
            
            if (isCompressed)
            {
                if (reader.AvailableBytes < 4)  // Need 4 bytes for decompressed size
                    return null;
                
                int decompressedSize = reader.GetInt();
                // The decompressed size is capped at 50 MB so that a corrupted header cannot force
                // a huge allocation.
                if (decompressedSize <= 0 || decompressedSize > 50*1024*1024)  // Max 50MB
                    return null;
                
                byte[] compressedPayload = reader.GetRemainingBytes();
                // Compressed input more than twice the declared output size is rejected as
                // implausible.
                if (compressedPayload.Length == 0 || compressedPayload.Length > decompressedSize * 2)
                    return null;
                
                byte[] decompressedPayload = new byte[decompressedSize];
                int decodedLength = LZ4Codec.Decode(
                    compressedPayload, 0, compressedPayload.Length,
                    decompressedPayload, 0, decompressedSize);
                
                // The decoded length must match exactly; LZ4Codec.Decode returns a negative value
                // on failure.
                if (decodedLength != decompressedSize)
                    return null;
                
                double ratio = (100.0 * compressedPayload.Length / decompressedSize);
                Console.WriteLine($"[PERF-DECOMPRESS] Batch decompressed: {compressedPayload.Length} → {decompressedSize} bytes ({ratio:F1}%)");
                
                payloadReader = new NetDataReader(decompressedPayload);
            }
            else
            {
                // Uncompressed batch
                payloadReader = reader;
            }

            // Now deserialize from payloadReader (either raw or decompressed)
            if (payloadReader.AvailableBytes < 4)  // Need at least tile count
            {
                return null;
            }

            int tileCount = payloadReader.GetInt();
            // The count is capped at 10000 before it is used as the capacity of the tile list.
            if (tileCount < 0 || tileCount > 10000)
            {
                return null; // invalid tile count
            }

            // Read timestamps (each is 8 bytes for long)
            if (payloadReader.AvailableBytes < 3 * 8 + 4 + 4 + 4)  // 24 bytes (timestamps) + 12 bytes (frame number and sizes)
            {
                return null;
            }

            long hostCaptureTimestamp = payloadReader.GetLong();
            long hostEncodeTimestamp = payloadReader.GetLong();
            long hostSendTimestamp = payloadReader.GetLong();
            int frameNumber = payloadReader.GetInt();

            // Read compressed/original size for batch (for metrics)
            int totalCompressedSize = payloadReader.GetInt();
            int totalOriginalSize = payloadReader.GetInt();

            var tiles = new List<WscTileUpdateMessage>(tileCount);
            for (int i = 0; i < tileCount; i++)
            {
                // 45 bytes are needed: the 43-byte fixed tile fields plus the 2-byte data length
                // prefix.
                if (payloadReader.AvailableBytes < (4 * 6) + 1 + 4 + 4 + 1 + 1 + 8 + 2) // 45: fields + length prefix
                {
                    return null; // truncated tile field block
                }

                var tile = new WscTileUpdateMessage
                {
                    X = payloadReader.GetInt(),
                    Y = payloadReader.GetInt(),
                    Width = payloadReader.GetInt(),
                    Height = payloadReader.GetInt(),
                    GridX = payloadReader.GetInt(),
                    GridY = payloadReader.GetInt(),
                    Mode = payloadReader.GetByte(),
                    CompressedSize = payloadReader.GetInt(),
                    OriginalSize = payloadReader.GetInt(),
                    ColorSpace = payloadReader.GetByte(),
                    ColorRange = payloadReader.GetByte(),
                    Hash = payloadReader.GetULong()
                };

                if (tile.Width <= 0 || tile.Width > 4096 || tile.Height <= 0 || tile.Height > 4096)
                {
                    return null;
                }

                // The 1 MB cap is stricter than the 65535-byte limit on the ushort length prefix,
                // so it only rejects negative or absurd values.
                if (tile.CompressedSize < 0 || tile.CompressedSize > 1024 * 1024)
                {
                    return null; // suspicious size
                }

                if (payloadReader.AvailableBytes < 2)
                {
                    return null;
                }

                // Read prefixed payload explicitly from stream.
                // Can't rely on GetRemainingBytes() (may contain later tile bytes).
                ushort payloadLen = payloadReader.PeekUShort();
                if (payloadReader.AvailableBytes < 2 + payloadLen)
                {
                    return null;
                }

                tile.Data = payloadReader.GetBytesWithLength();
                if (tile.Data.Length != tile.CompressedSize) // corrupted if payload framing is off
                {
                    return null;
                }

                tiles.Add(tile);
            }

            // BatchSize is set to the count read from the wire, which equals Tiles.Count after a
            // successful parse.
            return new WscTileBatchMessage
            {
                Tiles = tiles,
                BatchSize = tileCount,
                HostCaptureTimestamp = hostCaptureTimestamp,
                HostEncodeTimestamp = hostEncodeTimestamp,
                HostSendTimestamp = hostSendTimestamp,
                FrameNumber = frameNumber,
                TotalCompressedSize = totalCompressedSize,
                TotalOriginalSize = totalOriginalSize
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}

namespace SyriVan.Codec.Encoders;

/// <summary>
/// Direct3D 11 compute shader that RLE-compresses WSC tiles on the GPU.
/// One GPU thread owns one tile; it walks the tile's RGB byte stream and
/// emits the WSC RLE token format:
/// <code>
///   [RUN]     0xFF 0x00 runLen(1) R G B   (runLen 4..255)
///   [LITERAL] byte with 0xFF escaped as 0xFF 0xFF
/// </code>
/// Input layout: tileCount consecutive tiles, each InputUintStride uints.
/// Input is packed as little-endian uints so the shader can use
/// StructuredBuffer&lt;uint&gt;.
///
/// Output: tileCount slots of OutputUintStride uints each.
/// Unused bytes within a slot are never written by the shader; the host is
/// expected to read only OutputLengths[i] bytes from each slot.
/// Unused high bytes in the final output uint of each slot are 0.
///
/// Only complete RGB triplets are encoded; trailing bytes past the last
/// multiple of 3 are ignored.
/// </summary>
public static class GpuRleHlsl
{
    /// <summary>Compute shader entry point name.</summary>
    public const string ENTRY_POINT = "CSMain";

    /// <summary>Threads per group (matches [numthreads(X, 1, 1)]).</summary>
    public const int THREAD_GROUP_SIZE_X = 64;

    /// <summary>Full HLSL source. Compile with target "cs_5_0".</summary>
    public const string SOURCE = @"
cbuffer RleParams : register(b0)
{
    uint TileCount;
    uint RgbLength;         // bytes per input tile (e.g. 64*64*3 = 12288)
    uint InputUintStride;   // uints per tile in InputPixels
    uint OutputUintStride;  // uints per tile in OutputBytes
};

StructuredBuffer<uint>   InputPixels   : register(t0);
RWStructuredBuffer<uint> OutputBytes   : register(u0);
RWStructuredBuffer<uint> OutputLengths : register(u1);

uint ReadInputByte(uint tileIndex, uint byteOffset)
{
    uint w = InputPixels[tileIndex * InputUintStride + (byteOffset >> 2)];
    uint s = (byteOffset & 3u) * 8u;
    return (w >> s) & 0xFFu;
}

// Append one byte to the per-thread write stream. Accumulates up to 4 bytes in
// `pending` before committing a full uint to OutputBytes. High bytes of a
// partially-flushed final uint are zero (pending starts at 0 each flush), so
// readers never see stale GPU data past OutputLengths[tileIndex].
void Emit(
    uint tileIndex, uint value,
    inout uint writePos, inout uint pending, inout uint pendingCount)
{
    pending |= (value & 0xFFu) << (pendingCount * 8u);
    pendingCount++;
    if (pendingCount == 4u)
    {
        OutputBytes[tileIndex * OutputUintStride + (writePos >> 2)] = pending;
        writePos += 4u;
        pending = 0u;
        pendingCount = 0u;
    }
}

void EmitLiteralByte(
    uint tileIndex, uint value,
    inout uint writePos, inout uint pending, inout uint pendingCount)
{
    if (value == 0xFFu)
    {
        Emit(tileIndex, 0xFFu, writePos, pending, pendingCount);
        Emit(tileIndex, 0xFFu, writePos, pending, pendingCount);
    }
    else
    {
        Emit(tileIndex, value, writePos, pending, pendingCount);
    }
}

[numthreads(64, 1, 1)]
void CSMain(uint3 dispatchThreadId : SV_DispatchThreadID)
{
    uint tileIndex = dispatchThreadId.x;
    if (tileIndex >= TileCount)
        return;

    uint writePos = 0u;
    uint pending = 0u;
    uint pendingCount = 0u;

    uint readPos = 0u;
    while (readPos + 3u <= RgbLength)
    {
        uint r = ReadInputByte(tileIndex, readPos);
        uint g = ReadInputByte(tileIndex, readPos + 1u);
        uint b = ReadInputByte(tileIndex, readPos + 2u);

        // Run detection — up to 255 matching pixels.
        uint runLength = 1u;
        uint checkPos = readPos + 3u;
        while (checkPos + 3u <= RgbLength && runLength < 255u)
        {
            uint cr = ReadInputByte(tileIndex, checkPos);
            uint cg = ReadInputByte(tileIndex, checkPos + 1u);
            uint cb = ReadInputByte(tileIndex, checkPos + 2u);
            if (cr == r && cg == g && cb == b)
            {
                runLength++;
                checkPos += 3u;
            }
            else
            {
                break;
            }
        }

        if (runLength > 3u)
        {
            // RLE block: 0xFF 0x00 runLen R G B
            Emit(tileIndex, 0xFFu,      writePos, pending, pendingCount);
            Emit(tileIndex, 0x00u,      writePos, pending, pendingCount);
            Emit(tileIndex, runLength,  writePos, pending, pendingCount);
            Emit(tileIndex, r,          writePos, pending, pendingCount);
            Emit(tileIndex, g,          writePos, pending, pendingCount);
            Emit(tileIndex, b,          writePos, pending, pendingCount);
        }
        else
        {
            // Literal pixels, per-byte 0xFF escape.
            for (uint j = 0u; j < runLength; j++)
            {
                uint baseIdx = readPos + j * 3u;
                uint b0 = ReadInputByte(tileIndex, baseIdx);
                uint b1 = ReadInputByte(tileIndex, baseIdx + 1u);
                uint b2 = ReadInputByte(tileIndex, baseIdx + 2u);
                EmitLiteralByte(tileIndex, b0, writePos, pending, pendingCount);
                EmitLiteralByte(tileIndex, b1, writePos, pending, pendingCount);
                EmitLiteralByte(tileIndex, b2, writePos, pending, pendingCount);
            }
        }

        readPos += runLength * 3u;
    }

    // Flush the last partial uint (if any). Unused high bytes are already 0
    // because every Emit() that completed a full uint reset pending to 0.
    if (pendingCount > 0u)
    {
        OutputBytes[tileIndex * OutputUintStride + (writePos >> 2)] = pending;
        writePos += pendingCount;
    }

    OutputLengths[tileIndex] = writePos;
}
";
}

using System;
using System.Runtime.CompilerServices;

namespace SyriVan.Codec.Encoders;

/// <summary>
/// Reference CPU implementation of GPU-style RLE (Run-Length Encoding).
/// Used for validating GPU compute shader output and as CPU fallback.
/// Format: [0xFF][0x00][count][r][g][b] for runs, [0xFF][0xFF] for literal 0xFF bytes.
/// </summary>
public static class GpuRleReference
{
    /// <summary>
    /// Calculate maximum output size for RLE encoding (worst case: every byte is 0xFF).
    /// </summary>
    public static int MaxOutputSize(int rgbLength) => rgbLength * 2;
    
    /// <summary>
    /// Encode RGB tile using RLE (GPU-compatible format).
    /// Produces identical output to LosslessEncoder.EncodeDirect() RLE stage.
    /// </summary>
    public static byte[] EncodeTile(byte[] rgb24)
    {
        if (rgb24 == null)
        {
            throw new ArgumentNullException(nameof(rgb24));
        }
        
        if (rgb24.Length % 3 != 0)
        {
            throw new ArgumentException($"RGB data length ({rgb24.Length}) must be divisible by 3", nameof(rgb24));
        }
        
        // Worst case is every byte equal to 0xFF, each escaped to two bytes, so 300 input bytes
        // need at most 600.
        byte[] output = new byte[MaxOutputSize(rgb24.Length)];
        
        int actualSize = EncodeTileInto(rgb24, output);
        
        // Trim to actual size
        byte[] result = new byte[actualSize];
        Buffer.BlockCopy(output, 0, result, 0, actualSize);
        return result;
    }
    
    /// <summary>
    /// Encode into pre-allocated buffer. Returns actual bytes written.
    /// </summary>
    public static int EncodeTileInto(ReadOnlySpan<byte> rgb24, Span<byte> output)
    {
        if (rgb24.Length % 3 != 0)
        {
            throw new ArgumentException($"RGB data length ({rgb24.Length}) must be divisible by 3", nameof(rgb24));
        }
        
        // The caller's span must cover that worst case even when the actual output is much
        // shorter.
        if (output.Length < MaxOutputSize(rgb24.Length))
        {
            throw new ArgumentException($"Output span must be at least {MaxOutputSize(rgb24.Length)} bytes", nameof(output));
        }
        
        int writePos = 0;
        int readPos = 0;
        int length = rgb24.Length;
        
        while (readPos + 3 <= length)
        {
            byte r = rgb24[readPos];
            byte g = rgb24[readPos + 1];
            byte b = rgb24[readPos + 2];
            
            // Count consecutive identical pixels (max 255)
            int count = 1;
            int checkPos = readPos + 3;
            // Runs are capped at 255 so the count fits the single count byte; a run of 600 equal
            // pixels becomes 255, 255 and 90.
            while (checkPos + 3 <= length && count < 255)
            {
                if (rgb24[checkPos] != r || rgb24[checkPos + 1] != g || rgb24[checkPos + 2] != b)
                {
                    break;
                }
                count++;
                checkPos += 3;
            }
            
            // Runs of up to 3 pixels stay literal, because a 6-byte run marker would not be
            // shorter than 9 raw bytes.
            if (count > 3)
            {
                // RLE run: [0xFF][0x00][count][r][g][b]
                output[writePos++] = 255;
                output[writePos++] = 0;
                output[writePos++] = (byte)count;
                output[writePos++] = r;
                output[writePos++] = g;
                output[writePos++] = b;
            }
            else
            {
                // Emit raw bytes with escape encoding for 0xFF values
                for (int i = 0; i < count; i++)
                {
                    int pixelOffset = readPos + (i * 3);
                    // Each channel is escaped on its own, so a lone 0xFF can never be mistaken for
                    // the start of a run marker (0xFF 0x00).
                    writePos = EmitLiteralByte(rgb24[pixelOffset], output, writePos);
                    writePos = EmitLiteralByte(rgb24[pixelOffset + 1], output, writePos);
                    writePos = EmitLiteralByte(rgb24[pixelOffset + 2], output, writePos);
                }
            }
            
            // This advances past the whole run or literal group; count is always at least 1, so
            // the loop always progresses.
            readPos += count * 3;
        }
        
        return writePos;
    }
    
    /// <summary>
    /// Emit a single byte with 0xFF escape encoding if needed.
    /// Returns new write position.
    /// </summary>
    private static int EmitLiteralByte(byte value, Span<byte> output, int writePos)
    {
        // Only 0xFF is escaped; 0x00 needs no escape because it is special only right after 0xFF.
        if (value == 255)
        {
            output[writePos++] = 255;
            output[writePos++] = 255;
        }
        else
        {
            output[writePos++] = value;
        }
        return writePos;
    }
}

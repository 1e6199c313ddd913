/*
 * Measures how two RGB24 frames differ in three ways: the share of pixels whose channels changed
 * beyond a threshold, the share of interior pixels on strong Sobel edges, and a single whole-frame
 * motion offset found by comparing sampled pixel intensities. Each public method checks
 * Avx2.IsSupported and, when it is false, passes its arguments to a private scalar counterpart
 * that returns the same kind of result. Buffers hold packed R, G, B bytes, three per pixel, row
 * after row, so pixel (x, y) starts at byte (y * width + x) * 3. GetIntensity, the channel
 * average, is shared by the edge and scalar motion code, and CountChangedPixels turns a vector
 * comparison mask into a pixel count.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace SyriVan.Codec.Optimization;

/// <summary>
/// SIMD optimized pixel operations using AVX2.
/// </summary>
public static class SimdPixelOperations
{
    /// <summary>
    /// Each public method below checks this same flag itself, so callers need not consult it before
    /// calling.
    /// </summary>
    public static bool IsAvx2Supported => Avx2.IsSupported;

    /// <summary>
    /// High-performance pixel difference calculation using AVX2.
    /// Loads 32 bytes per instruction and counts the 10 whole RGB pixels (30 bytes) at their start.
    /// </summary>
    public static unsafe float CalculatePixelDifferenceAvx2(
        byte[] current,
        byte[] previous,
        int threshold = 10)
    {
        if (!Avx2.IsSupported)
        {
            return CalculatePixelDifferenceScalar(current, previous, threshold);
        }

        // Frames of different length count as fully changed.
        if (current.Length != previous.Length)
            return 1.0f;

        int changedPixels = 0;
        // Fewer than 3 bytes make totalPixels 0, and the final float division then returns NaN.
        int totalPixels = current.Length / 3;

        // AVX2 can process 32 bytes at once
        int vectorSize = Vector256<byte>.Count; // 32
        // Chunks start every 30 bytes, on a pixel boundary, and each counts its 10 pixels; a
        // chunk is taken only while its 32-byte load fits. For example, 100 bytes give 3 chunks
        // covering 90 bytes and leave 10 bytes for the tail loop.
        int pixelBytes = vectorSize - vectorSize % 3; // 30
        int vectorCount = current.Length < vectorSize ? 0 : (current.Length - vectorSize) / pixelBytes + 1;

        // Pinning lets the loads read raw addresses, and each 32-byte load stays inside both
        // arrays because a chunk is taken only while i + 32 <= Length.
        fixed (byte* pCurrent = current)
        fixed (byte* pPrevious = previous)
        {
            // Process 32-byte chunks
            for (int i = 0; i < vectorCount * pixelBytes; i += pixelBytes)
            {
                // Load 32 bytes from each frame
                var vCurrent = Avx.LoadVector256(pCurrent + i);
                var vPrevious = Avx.LoadVector256(pPrevious + i);

                // Calculate absolute difference: |current - previous|
                var vMax = Avx2.Max(vCurrent, vPrevious);
                var vMin = Avx2.Min(vCurrent, vPrevious);
                // Subtracting the smaller byte from the larger never wraps, so this gives |current
                // - previous| per byte: 10 and 250 give 240.
                var vDiff = Avx2.Subtract(vMax, vMin);

                // Compare with threshold
                var vThreshold = Vector256.Create((byte)threshold);
                // Unsigned greater-than: bytes whose difference exceeds the threshold stay non-zero
                var vExcess = Avx2.SubtractSaturate(vDiff, vThreshold);
                // CompareEqual marks bytes whose excess is zero, meaning the difference is within
                // the threshold. The inversion then leaves bit k set only when byte k changed by
                // more than the threshold: with threshold 10, a difference of 12 sets the bit and
                // a difference of 10 does not. The cast to byte keeps only the low 8 bits, so the
                // vector and tail paths agree only for thresholds from 0 to 255.
                var mask = ~(uint)Avx2.MoveMask(Avx2.CompareEqual(vExcess, Vector256<byte>.Zero));

                // Count set bits
                changedPixels += CountChangedPixels(mask, pixelBytes);
            }

            // Handle remaining bytes
            for (int i = vectorCount * pixelBytes; i < current.Length; i += 3)
            {
                // One or two trailing bytes that do not form a whole pixel are skipped; the tail
                // starts at a multiple of 30, so it stays on pixel boundaries.
                if (i + 2 >= current.Length) break;

                int diffR = Math.Abs(current[i] - previous[i]);
                int diffG = Math.Abs(current[i + 1] - previous[i + 1]);
                int diffB = Math.Abs(current[i + 2] - previous[i + 2]);

                if (diffR > threshold || diffG > threshold || diffB > threshold)
                {
                    changedPixels++;
                }
            }
        }

        return (float)changedPixels / totalPixels;
    }

    /// <summary>
    /// Edge detection (Sobel operator).
    /// </summary>
    public static float CalculateEdgeDensityAvx2(byte[] rgb, int width, int height)
    {
        if (!Avx2.IsSupported)
        {
            return CalculateEdgeDensityScalar(rgb, width, height);
        }

        int edgePixels = 0;
        // Only interior pixels have a full 3x3 neighbourhood, so the border ring is left out of
        // both the count and the total; a width or height of 2 makes the total 0 and the result
        // NaN.
        int totalPixels = (width - 2) * (height - 2);

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                // Calculate Sobel gradients
                int gx = GetIntensity(rgb, (y - 1) * width + (x - 1), width) +
                         2 * GetIntensity(rgb, (y - 1) * width + x, width) +
                         GetIntensity(rgb, (y - 1) * width + (x + 1), width) -
                         GetIntensity(rgb, (y + 1) * width + (x - 1), width) -
                         2 * GetIntensity(rgb, (y + 1) * width + x, width) -
                         GetIntensity(rgb, (y + 1) * width + (x + 1), width);

                int gy = GetIntensity(rgb, (y - 1) * width + (x - 1), width) +
                         2 * GetIntensity(rgb, y * width + (x - 1), width) +
                         GetIntensity(rgb, (y + 1) * width + (x - 1), width) -
                         GetIntensity(rgb, (y - 1) * width + (x + 1), width) -
                         2 * GetIntensity(rgb, y * width + (x + 1), width) -
                         GetIntensity(rgb, (y + 1) * width + (x + 1), width);

                // The sum of squares stays near 2 million at most, so it cannot overflow. For
                // example, an edge from intensity 0 above to 255 below gives gx = -1020 and gy =
                // 0, so the magnitude is 1020 and the pixel counts.
                int magnitude = (int)Math.Sqrt(gx * gx + gy * gy);

                if (magnitude > 128)
                {
                    edgePixels++;
                }
            }
        }

        return (float)edgePixels / totalPixels;
    }

    /// <summary>
    /// Motion estimation using sum of absolute differences.
    /// </summary>
    public static unsafe (int x, int y, int error) FindBestMatchAvx2(
        byte[] current,
        byte[] previous,
        int width,
        int height,
        int searchRange = 16,
        int blockSize = 8)
    {
        if (!Avx2.IsSupported)
        {
            return FindBestMatchScalar(current, previous, width, height, searchRange, blockSize);
        }

        int bestX = 0, bestY = 0;
        int minError = int.MaxValue;
        int zeroError = int.MaxValue;

        fixed (byte* pCurrent = current)
        fixed (byte* pPrevious = previous)
        {
            // Offsets run from -searchRange to searchRange in steps of 2, so the default range of
            // 16 tests 17 by 17 = 289 offsets. (0, 0) is among them only when searchRange is even;
            // otherwise zeroError keeps int.MaxValue. Because the test below is strictly
            // less-than, a tie keeps the offset found first, with the smallest dy and then dx.
            for (int dy = -searchRange; dy <= searchRange; dy += 2)
            {
                for (int dx = -searchRange; dx <= searchRange; dx += 2)
                {
                    int error = CalculateBlockErrorAvx2(
                        pCurrent, pPrevious, width, height,
                        dx, dy, blockSize);

                    if (dx == 0 && dy == 0)
                        zeroError = error;

                    if (error < minError)
                    {
                        minError = error;
                        bestX = dx;
                        bestY = dy;
                    }
                }
            }
        }

        // Cost-based selection: only use motion if significantly better
        if (zeroError <= minError * 1.1) // 10% threshold
        {
            // Zero motion is kept when its error is within 10% of the best one: with minError 20,
            // a zeroError of 22 returns (0, 0, 22), but 23 returns the best offset. When no block
            // fits, every error is int.MaxValue, and this branch returns (0, 0, int.MaxValue).
            return (0, 0, zeroError);
        }

        return (bestX, bestY, minError);
    }

    /// <summary>
    /// Scores one offset by sampling only the top-left pixel of each block, skipping a border one
    /// block wide: width 64 with blockSize 8 gives bx = 8, 16 … 48, seven columns. That pixel's
    /// intensity is compared with the previous-frame pixel shifted by (dx, dy), and a shifted
    /// position outside the frame costs 255, the largest possible difference. Returns the integer
    /// mean, or int.MaxValue when a dimension is at most 2 * blockSize and so no block is visited.
    /// </summary>
    private static unsafe int CalculateBlockErrorAvx2(
        byte* current, byte* previous,
        int width, int height,
        int dx, int dy, int blockSize)
    {
        int totalError = 0;
        int blockCount = 0;

        for (int by = blockSize; by < height - blockSize; by += blockSize)
        {
            for (int bx = blockSize; bx < width - blockSize; bx += blockSize)
            {
                int prevX = bx + dx;
                int prevY = by + dy;

                // Bounds check
                if (prevX < 0 || prevX >= width || prevY < 0 || prevY >= height)
                {
                    totalError += 255; // Penalty for out of bounds
                    blockCount++;
                    continue;
                }

                int currOffset = (by * width + bx) * 3;
                int prevOffset = (prevY * width + prevX) * 3;

                // Calculate block difference
                int pixelError = Math.Abs(
                    (current[currOffset] + current[currOffset + 1] + current[currOffset + 2]) / 3 -
                    (previous[prevOffset] + previous[prevOffset + 1] + previous[prevOffset + 2]) / 3
                );

                totalError += pixelError;
                blockCount++;
            }
        }

        return blockCount > 0 ? totalError / blockCount : int.MaxValue;
    }

    // Helper methods
    private static int CountChangedPixels(uint mask, int byteCount)
    {
        // Reads the mask three bits per pixel, with bit k standing for byte k of the chunk, and
        // counts a pixel when any of its channels is set. With byteCount 30 it checks bits 0 to 29
        // for 10 pixels and ignores bits 30 and 31; the break matters only for a byteCount above
        // 30.
        int count = 0;
        for (int i = 0; i < byteCount; i += 3) // RGB triplets
        {
            if (i + 2 >= 32) break; // A group must lie within the 32 mask bits
            bool changedR = (mask & (1 << i)) != 0;
            bool changedG = (mask & (1 << (i + 1))) != 0;
            bool changedB = (mask & (1 << (i + 2))) != 0;

            if (changedR || changedG || changedB)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Averages R, G and B with integer division, so 10, 20, 31 gives 20. An index whose three
    /// bytes would reach past the buffer end yields 0 instead of throwing.
    /// </summary>
    private static int GetIntensity(byte[] rgb, int pixelIndex, int width)
    {
        int offset = pixelIndex * 3;
        // Bounds check - return 0 if out of bounds
        if (offset + 2 >= rgb.Length)
            return 0;
        return (rgb[offset] + rgb[offset + 1] + rgb[offset + 2]) / 3;
    }

    // Scalar fallback implementations
    private static float CalculatePixelDifferenceScalar(byte[] current, byte[] previous, int threshold)
    {
        // Applies the tail loop's per-pixel rule to every whole pixel; previous must be at least
        // as long as current, since it is read at every index of current.
        int changedPixels = 0;
        int totalPixels = current.Length / 3;

        for (int i = 0; i < current.Length; i += 3)
        {
            if (i + 2 >= current.Length) break; // Prevent index out of bounds

            int diffR = Math.Abs(current[i] - previous[i]);
            int diffG = Math.Abs(current[i + 1] - previous[i + 1]);
            int diffB = Math.Abs(current[i + 2] - previous[i + 2]);

            if (diffR > threshold || diffG > threshold || diffB > threshold)
            {
                changedPixels++;
            }
        }

        return (float)changedPixels / totalPixels;
    }

    /// <summary>
    /// Its loop matches CalculateEdgeDensityAvx2 exactly, so both paths give the same result.
    /// </summary>
    private static float CalculateEdgeDensityScalar(byte[] rgb, int width, int height)
    {
        int edgePixels = 0;
        int totalPixels = (width - 2) * (height - 2);

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int gx = GetIntensity(rgb, (y - 1) * width + (x - 1), width) +
                         2 * GetIntensity(rgb, (y - 1) * width + x, width) +
                         GetIntensity(rgb, (y - 1) * width + (x + 1), width) -
                         GetIntensity(rgb, (y + 1) * width + (x - 1), width) -
                         2 * GetIntensity(rgb, (y + 1) * width + x, width) -
                         GetIntensity(rgb, (y + 1) * width + (x + 1), width);

                int gy = GetIntensity(rgb, (y - 1) * width + (x - 1), width) +
                         2 * GetIntensity(rgb, y * width + (x - 1), width) +
                         GetIntensity(rgb, (y + 1) * width + (x - 1), width) -
                         GetIntensity(rgb, (y - 1) * width + (x + 1), width) -
                         2 * GetIntensity(rgb, y * width + (x + 1), width) -
                         GetIntensity(rgb, (y + 1) * width + (x + 1), width);

                int magnitude = (int)Math.Sqrt(gx * gx + gy * gy);

                if (magnitude > 128)
                {
                    edgePixels++;
                }
            }
        }

        return (float)edgePixels / totalPixels;
    }

    /// <summary>
    /// Repeats the block scoring of CalculateBlockErrorAvx2 inline but reads intensities through
    /// GetIntensity, so a sampled pixel past either buffer's end counts as 0. The search grid, the
    /// tie rule and the 10% zero-motion preference are the same as on the AVX2 path.
    /// </summary>
    private static (int x, int y, int error) FindBestMatchScalar(
        byte[] current, byte[] previous,
        int width, int height,
        int searchRange, int blockSize)
    {
        int bestX = 0, bestY = 0;
        int minError = int.MaxValue;
        int zeroError = int.MaxValue;

        for (int dy = -searchRange; dy <= searchRange; dy += 2)
        {
            for (int dx = -searchRange; dx <= searchRange; dx += 2)
            {
                int error = 0;
                int blockCount = 0;

                for (int by = blockSize; by < height - blockSize; by += blockSize)
                {
                    for (int bx = blockSize; bx < width - blockSize; bx += blockSize)
                    {
                        int prevX = bx + dx;
                        int prevY = by + dy;

                        if (prevX < 0 || prevX >= width || prevY < 0 || prevY >= height)
                        {
                            error += 255;
                            blockCount++;
                            continue;
                        }

                        int pixel1 = GetIntensity(current, by * width + bx, width);
                        int pixel2 = GetIntensity(previous, prevY * width + prevX, width);

                        error += Math.Abs(pixel1 - pixel2);
                        blockCount++;
                    }
                }

                int avgError = blockCount > 0 ? error / blockCount : int.MaxValue;

                if (dx == 0 && dy == 0)
                    zeroError = avgError;

                if (avgError < minError)
                {
                    minError = avgError;
                    bestX = dx;
                    bestY = dy;
                }
            }
        }

        // Cost-based selection: only use motion if significantly better
        if (zeroError <= minError * 1.1) // 10% threshold
        {
            return (0, 0, zeroError);
        }

        return (bestX, bestY, minError);
    }
}

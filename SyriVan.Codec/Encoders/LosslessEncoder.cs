using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Drawing;
using System.Drawing.Imaging;
using K4os.Compression.LZ4;
using System.Runtime.Versioning;
using SkiaSharp;
using SyriVan.Codec.Optimization;

namespace SyriVan.Codec.Encoders
{
    /// <summary>
    /// SIMD-accelerated RLE + LZ4 lossless encoder
    /// </summary>
    public class LosslessEncoder
    {
        private readonly bool _useSimd;
        private static readonly bool ENABLE_RLE_DEBUG;
        
        /// <summary>
        /// Callback for capturing RLE encoded bytes before LZ4 (for GPU parity testing)
        /// </summary>
        public Action<byte[], byte[]> OnRleComputed { get; set; }

        public LosslessEncoder(bool useSimd = true)
        {
            // SIMD is used only when requested and Avx2.IsSupported is true, so constructing with
            // true on other hardware silently takes the scalar path.
            _useSimd = useSimd && Avx2.IsSupported;
        }
        
        /// <summary>
        /// Encode bitmap tile to compressed bytes
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public byte[] Encode(Bitmap tile)
        {
            // Step 1: Convert bitmap to raw RGB24 bytes
            byte[] rgb = BitmapToRGB24(tile);
            
            // Step 2: RLE encode
            byte[] encoded = ApplyRLE(rgb);
            
            // The callback sees the RLE bytes before LZ4, so GPU output can be compared with the
            // reference byte for byte.
            OnRleComputed?.Invoke(rgb, encoded);
            
            // Step 3: LZ4 compress
            return LZ4Pickler.Pickle(encoded, LZ4Level.L00_FAST);
        }

        /// <summary>
        /// Encode raw RGB24 byte array directly (fast path for dxcam)
        /// </summary>
        public byte[] Encode(byte[] rgb24Pixels, int width, int height)
        {
            // Step 1: Already raw RGB24 bytes, skip BitmapToRGB24
            
            // Step 2: RLE encode with SIMD
            byte[] encoded = ApplyRLE(rgb24Pixels);
            
            OnRleComputed?.Invoke(rgb24Pixels, encoded);
            
            // Step 3: LZ4 compress
            return LZ4Pickler.Pickle(encoded, LZ4Level.L00_FAST);
        }
        
        /// <summary>
        /// Encode bytes directly
        /// </summary>
        public byte[] EncodeDirect(byte[] rgb)
        {
            // Unlike the other entry points, an empty array is rejected here; ApplyRLE alone would
            // return an empty stream.
            if (rgb == null || rgb.Length == 0)
            {
                throw new ArgumentException("RGB array cannot be null or empty", nameof(rgb));
            }

            // Step 1: RLE Encode with SIMD optimization
            byte[] encoded = ApplyRLE(rgb);
            
            OnRleComputed?.Invoke(rgb, encoded);

            // Step 2: LZ4 compress
            return LZ4Pickler.Pickle(encoded, LZ4Level.L00_FAST);
        }

        /// <summary>
        /// Encode bytes using RLE only (for GPU-LZ4 pipeline), no host-side LZ4
        /// </summary>
        public byte[] EncodeRleOnly(byte[] rgb24)
        {
            if (rgb24 == null)
            {
                throw new ArgumentNullException(nameof(rgb24));
            }

            return ApplyRLE(rgb24);
        }

        /// <summary>
        /// Decode LZ4 compressed tile back to bitmap
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public Bitmap Decode(byte[] compressed, int width, int height)
        {
            // Step 1: LZ4 decompress
            byte[] decompressed = LZ4Pickler.Unpickle(compressed);
            
            // Step 2: RLE decode
            byte[] rgb = DecodeRLE(decompressed, width * height * 3);
            
            // Step 3: RGB24 to Bitmap
            return RGB24ToBitmap(rgb, width, height);
        }

        /// <summary>
        /// Decode LZ4 compressed tile back to SKBitmap (cross-platform, no Bitmap needed).
        /// </summary>
        public SKBitmap DecodeSKBitmap(byte[] compressed, int width, int height)
        {
            byte[] decompressed = LZ4Pickler.Unpickle(compressed);
            // The diagnostics fire only for 18-byte compressed payloads and only when the flag is
            // set.
            if (ENABLE_RLE_DEBUG && compressed.Length == 18)
            {
                string payloadHex = string.Join(" ", decompressed.Take(Math.Min(30, decompressed.Length)).Select(b => b.ToString("X2")));
                System.Console.WriteLine($"[RLE-DEBUG] Compressed Size={compressed.Length}, RLE Size={decompressed.Length}, RLE Payload: {payloadHex}");
            }
            
            // The expected size guards the decoder; for example, a 64x64 tile allows 12288 bytes.
            byte[] rgb = DecodeRLE(decompressed, width * height * 3);
            
            if (ENABLE_RLE_DEBUG && compressed.Length == 18 && rgb.Length >= 3)
            {
                System.Console.WriteLine($"[RLE-DEBUG] First pixel RGB: ({rgb[0]},{rgb[1]},{rgb[2]})");
            }
            
            return RGB24ToSKBitmap(rgb, width, height);
        }
        
        /// <summary>
        /// Apply Run-Length Encoding to raw RGB data
        /// Format: [0xFF][0x00][count][r][g][b] for runs, [0xFF][0xFF] for literal 0xFF bytes
        /// </summary>
        private unsafe byte[] ApplyRLE(byte[] rgb)
        {
            if (rgb.Length % 3 != 0)
            {
                throw new ArgumentException($"RGB data length ({rgb.Length}) must be divisible by 3", nameof(rgb));
            }
            
            // The buffer is rented at the worst case of every byte escaped; the pool may hand back
            // a larger array.
            int maxOutputSize = rgb.Length * 2;
            byte[] encoded = System.Buffers.ArrayPool<byte>.Shared.Rent(maxOutputSize);
            int writePos = 0;
            
            try
            {
                fixed (byte* pInput = rgb)
                {
                    byte* ptr = pInput;
                    byte* end = pInput + rgb.Length;
                    
                    // The byte format must stay identical to GpuRleReference.EncodeTileInto, since
                    // that reference checks GPU output against it.
                    while (ptr + 3 <= end)
                    {
                        byte r = *ptr;
                        byte g = ptr[1];
                        byte b = ptr[2];

                        int count = 1;
                        byte* checkPtr = ptr + 3;

                        // SIMD path: only scan when there are enough pixels remaining
                        if (_useSimd && (end - checkPtr) >= 24) // At least 8 pixels
                        {
                            // The SIMD count plus the leading pixel never exceeds 256, and the
                            // scalar loop below stops at 255 only when count is below it. The 255
                            // cap must hold because the count is written as one byte.
                            count += CountIdenticalPixelsSimd(r, g, b, checkPtr, (int)(end - checkPtr) / 3);
                            // The scan restarts after the SIMD-matched pixels, so the scalar loop
                            // continues from the first unchecked pixel.
                            checkPtr = ptr + count * 3; // Update pointer after SIMD
                        }

                        // Scalar fallback: check remaining pixels (up to 255 limit)
                        while (checkPtr + 3 <= end && count < 255)
                        {
                            if (checkPtr[0] != r || checkPtr[1] != g || checkPtr[2] != b)
                            {
                                break;
                            }
                            count++;
                            checkPtr += 3;
                        }

                        // Handle RLE encoding
                        if (count > 3)
                        {
                            // Use dedicated RLE marker: [0xFF][0x00][count][r][g][b]
                            encoded[writePos++] = 255; // RLE marker
                            encoded[writePos++] = 0;   // RLE type
                            // The cast is safe only because count is kept at 255 or less.
                            encoded[writePos++] = (byte)count;
                            encoded[writePos++] = r;
                            encoded[writePos++] = g;
                            encoded[writePos++] = b;
                        }
                        else
                        {
                            // Emit raw bytes, escaping 0xFF values
                            for (int i = 0; i < count; i++)
                            {
                                byte rr = ptr[i * 3];
                                byte gg = ptr[i * 3 + 1];
                                byte bb = ptr[i * 3 + 2];
                                
                                if (rr == 255)
                                {
                                    encoded[writePos++] = 255;
                                    encoded[writePos++] = 255; // Escape 0xFF
                                }
                                else
                                {
                                    encoded[writePos++] = rr;
                                }
                                
                                if (gg == 255)
                                {
                                    encoded[writePos++] = 255;
                                    encoded[writePos++] = 255; // Escape 0xFF
                                }
                                else
                                {
                                    encoded[writePos++] = gg;
                                }
                                
                                if (bb == 255)
                                {
                                    encoded[writePos++] = 255;
                                    encoded[writePos++] = 255; // Escape 0xFF
                                }
                                else
                                {
                                    encoded[writePos++] = bb;
                                }
                            }
                        }

                        // This advances by whole pixels, matching both the run and literal
                        // branches.
                        ptr += count * 3;
                    }
                }
                
                // The result is copied out because the rented array goes back to the pool and may
                // be longer than writePos.
                byte[] result = new byte[writePos];
                Buffer.BlockCopy(encoded, 0, result, 0, writePos);
                return result;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(encoded);
            }
        }
        
        /// <summary>
        /// Count consecutive identical pixels using SIMD (AVX2)
        /// Returns count of consecutive matching pixels
        /// </summary>
        private unsafe int CountIdenticalPixelsSimd(byte r, byte g, byte b, byte* ptr, int maxPixels)
        {
            // This returns 0 when SIMD is off or fewer than 8 pixels remain, leaving the caller to
            // count from the first pixel.
            if (!_useSimd || maxPixels < 8)
                return 0;

            int count = 0;
            var rVec = Vector256.Create(r);
            var gVec = Vector256.Create(g);
            var bVec = Vector256.Create(b);

            // Process 8 pixels at a time (24 bytes)
            int simdLimit = Math.Min(maxPixels, 255); // Limit to avoid byte overflow

            // Pixels are compared one at a time in groups of 8; the vectors built above are not
            // used for the comparison.
            for (; count + 8 <= simdLimit; count += 8)
            {
                byte* pixelPtr = ptr + (count * 3);

                // Check if first pixel matches target
                if (pixelPtr[0] != r || pixelPtr[1] != g || pixelPtr[2] != b)
                    break;

                // Check remaining 7 pixels
                bool allMatch = true;
                for (int i = 1; i < 8 && count + i < simdLimit; i++)
                {
                    if (pixelPtr[i * 3 + 0] != r ||
                        pixelPtr[i * 3 + 1] != g ||
                        pixelPtr[i * 3 + 2] != b)
                    {
                        allMatch = false;
                        // When a group breaks partway, the matched prefix is counted and the
                        // method returns at once.
                        count += i;
                        return count;
                    }
                }

                if (!allMatch)
                    break;
            }

            return count;
        }
        
        /// <summary>
        /// Decode RLE data back to RGB
        /// RLE format: 
        /// - [0xFF][0x00][count][r][g][b] for RLE runs
        /// - [0xFF][0xFF] for escaped 0xFF data bytes
        /// </summary>
        private byte[] DecodeRLE(byte[] rle, int expectedSize)
        {
            // The rented array may be longer than expectedSize, so all bounds checks use
            // expectedSize, not decoded.Length.
            byte[] decoded = System.Buffers.ArrayPool<byte>.Shared.Rent(expectedSize);
            int writePos = 0;
            int readPos = 0;

            try
            {
                while (readPos < rle.Length)
                {
                    if (rle[readPos] == 255)
                    {
                        // Check for RLE marker (0xFF 0x00) or escape sequence (0xFF 0xFF)
                        if (readPos + 1 < rle.Length)
                        {
                            if (rle[readPos + 1] == 0)
                            {
                                // This is an RLE marker: [0xFF][0x00][count][r][g][b]
                                if (readPos + 5 < rle.Length)
                                {
                                    byte count = rle[readPos + 2];
                                    byte r = rle[readPos + 3];
                                    byte g = rle[readPos + 4];
                                    byte b = rle[readPos + 5];

                                    // A run larger than the remaining output space throws instead
                                    // of writing past expectedSize.
                                    if (count * 3 > expectedSize - writePos)
                                    {
                                        throw new System.IO.InvalidDataException($"RLE data is corrupted: run at position {readPos} exceeds expected size {expectedSize}");
                                    }

                                    for (int i = 0; i < count; i++)
                                    {
                                        decoded[writePos++] = r;
                                        decoded[writePos++] = g;
                                        decoded[writePos++] = b;
                                    }

                                    readPos += 6;
                                }
                                else
                                {
                                    // Incomplete RLE marker at end of data - this shouldn't happen with valid RLE input
                                    throw new System.IO.InvalidDataException($"RLE data is corrupted: expected RLE block at position {readPos}, but only {rle.Length - readPos} bytes remaining");
                                }
                            }
                            else if (rle[readPos + 1] == 255)
                            {
                                // Escaped 0xFF data byte
                                if (writePos >= expectedSize)
                                {
                                    throw new System.IO.InvalidDataException($"RLE data is corrupted: data at position {readPos} exceeds expected size {expectedSize}");
                                }
                                decoded[writePos++] = 255;
                                readPos += 2;
                            }
                            else
                            {
                                // This shouldn't happen with valid RLE input
                                throw new System.IO.InvalidDataException($"RLE data is corrupted: unexpected byte 0x{rle[readPos + 1]:X2} after 0xFF at position {readPos}");
                            }
                        }
                        else
                        {
                            // Truncated 0xFF marker at end of data
                            throw new System.IO.InvalidDataException($"RLE data is corrupted: unexpected 0xFF at end of data (position {readPos})");
                        }
                    }
                    else
                    {
                        // Regular byte
                        if (writePos >= expectedSize)
                        {
                            throw new System.IO.InvalidDataException($"RLE data is corrupted: data at position {readPos} exceeds expected size {expectedSize}");
                        }
                        decoded[writePos++] = rle[readPos];
                        readPos++;
                    }
                }

                // Copy to properly sized array
                byte[] result = new byte[writePos];
                Buffer.BlockCopy(decoded, 0, result, 0, writePos);
                return result;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(decoded);
            }
        }
        
        /// <summary>
        /// Convert RGB24 byte array to raw BGRA8888 SKBitmap (cross-platform, no Bitmap needed).
        /// Thread-safe: the input rgb array is not modified, and the output SKBitmap
        /// is freshly allocated — safe to call from multiple threads on the same rgb array.
        /// </summary>
        internal static unsafe SKBitmap RGB24ToSKBitmap(byte[] rgb, int width, int height)
        {
            // The length is computed as long, so a large width times height cannot overflow the
            // size check.
            if (rgb == null || width < 0 || height < 0 || rgb.Length < (long)width * height * 3)
            {
                throw new ArgumentException($"RGB data is too small for a {width}x{height} image", nameof(rgb));
            }

            // Alpha is forced to 255 because the source has no alpha channel.
            var skBitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));

            // Pin the source array for direct unsafe pointer access
            GCHandle srcHandle = GCHandle.Alloc(rgb, GCHandleType.Pinned);
            try
            {
                byte* srcPtr = (byte*)srcHandle.AddrOfPinnedObject();
                byte* dstPtr = (byte*)skBitmap.GetPixels();
                // The destination rows can be padded, so each row is addressed with RowBytes
                // rather than width*4.
                int dstRowBytes = skBitmap.RowBytes;
                int srcRowBytes = width * 3;

                for (int row = 0; row < height; row++)
                {
                    byte* srcRow = srcPtr + row * srcRowBytes;
                    byte* dstRow = dstPtr + row * dstRowBytes;

                    // Loop-unrolled RGB -> BGRA conversion (4 pixels at a time)
                    int col = 0;
                    for (; col <= width - 4; col += 4)
                    {
                        // Pixel 0
                        dstRow[col * 4 + 0] = srcRow[col * 3 + 2]; // B
                        dstRow[col * 4 + 1] = srcRow[col * 3 + 1]; // G
                        dstRow[col * 4 + 2] = srcRow[col * 3 + 0]; // R
                        dstRow[col * 4 + 3] = 255;                  // A
                        // Pixel 1
                        dstRow[(col + 1) * 4 + 0] = srcRow[(col + 1) * 3 + 2];
                        dstRow[(col + 1) * 4 + 1] = srcRow[(col + 1) * 3 + 1];
                        dstRow[(col + 1) * 4 + 2] = srcRow[(col + 1) * 3 + 0];
                        dstRow[(col + 1) * 4 + 3] = 255;
                        // Pixel 2
                        dstRow[(col + 2) * 4 + 0] = srcRow[(col + 2) * 3 + 2];
                        dstRow[(col + 2) * 4 + 1] = srcRow[(col + 2) * 3 + 1];
                        dstRow[(col + 2) * 4 + 2] = srcRow[(col + 2) * 3 + 0];
                        dstRow[(col + 2) * 4 + 3] = 255;
                        // Pixel 3
                        dstRow[(col + 3) * 4 + 0] = srcRow[(col + 3) * 3 + 2];
                        dstRow[(col + 3) * 4 + 1] = srcRow[(col + 3) * 3 + 1];
                        dstRow[(col + 3) * 4 + 2] = srcRow[(col + 3) * 3 + 0];
                        dstRow[(col + 3) * 4 + 3] = 255;
                    }
                    // Scalar remainder for widths not divisible by 4
                    for (; col < width; col++)
                    {
                        dstRow[col * 4 + 0] = srcRow[col * 3 + 2];
                        dstRow[col * 4 + 1] = srcRow[col * 3 + 1];
                        dstRow[col * 4 + 2] = srcRow[col * 3 + 0];
                        dstRow[col * 4 + 3] = 255;
                    }
                }
            }
            finally
            {
                srcHandle.Free();
            }

            return skBitmap;
        }

        /// <summary>
        /// Convert bitmap to RGB24 byte array
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private byte[] BitmapToRGB24(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            
            // This keeps the full padded stride; the block below strips it off.
            int stride = Math.Abs(data.Stride);
            int size = stride * bitmap.Height;
            byte[] rgb = new byte[size];
            
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, rgb, 0, size);
            bitmap.UnlockBits(data);
            
            // Remove padding if present
            if (data.Stride != bitmap.Width * 3)
            {
                byte[] packed = new byte[bitmap.Width * bitmap.Height * 3];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Array.Copy(rgb, y * data.Stride, packed, y * bitmap.Width * 3, bitmap.Width * 3);
                }
                return packed;
            }
            
            return rgb;
        }
        
        /// <summary>
        /// Convert RGB24 byte array to bitmap
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private Bitmap RGB24ToBitmap(byte[] rgb, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            
            if (data.Stride != width * 3)
            {
                // Add padding
                byte[] padded = new byte[Math.Abs(data.Stride) * height];
                for (int y = 0; y < height; y++)
                {
                    Array.Copy(rgb, y * width * 3, padded, y * data.Stride, width * 3);
                }
                System.Runtime.InteropServices.Marshal.Copy(padded, 0, data.Scan0, padded.Length);
            }
            else
            {
                System.Runtime.InteropServices.Marshal.Copy(rgb, 0, data.Scan0, rgb.Length);
            }
            
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}

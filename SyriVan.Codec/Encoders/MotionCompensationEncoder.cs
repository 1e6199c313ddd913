/*
 * Handles content that moved between frames. The previous frame is shifted by a whole-pixel motion
 * vector so it lines up with the current one, and only per-pixel corrections are carried on top.
 * Decoding reads the vector from the stream, shifts the previous frame the same way, then adds
 * signed residuals to the listed pixels with clamping. The Bitmap and SKBitmap paths share
 * ShiftRgb, so both shift identically, and the Bitmap helpers convert to packed three-byte pixels
 * and back around it. Bitmaps made by ShiftBitmap are temporary and are disposed by the method
 * that creates them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Codec.Models;

namespace SyriVan.Codec.Encoders
{
    /// <summary>
    /// Motion compensation encoder - handles scrolling and motion
    /// </summary>
    public partial class MotionCompensationEncoder
    {
        /// <summary>
        /// Encode frame using motion vector from previous
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public byte[] Encode(Bitmap current, Bitmap previous, MotionVector motion)
        {
            // Both frames must match in size because the shifted copy and the current frame are
            // compared pixel by pixel.
            if (current.Width != previous.Width || current.Height != previous.Height)
            {
                throw new ArgumentException("Bitmaps must have same dimensions");
            }
            
            // Shift previous frame by motion vector
            Bitmap shifted = ShiftBitmap(previous, motion.X, motion.Y);
            
            // Encode difference between current and shifted previous
            byte[] currentRGB = BitmapToRGB24(current);
            // Both packed arrays come out the same length because the dimensions were checked
            // above.
            byte[] shiftedRGB = BitmapToRGB24(shifted);
            
            // Reuse EncodeDirect
            byte[] result = EncodeDirect(currentRGB, shiftedRGB, current.Width, current.Height, motion);

            // ShiftBitmap returns a new GDI+ bitmap that nothing else holds, so it is released
            // once its bytes have been used.
            shifted.Dispose();
            
            return result;
        }
        
        /// <summary>
        /// Decode motion-compensated frame
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public Bitmap Decode(byte[] encoded, Bitmap previous)
        {
            using (var ms = new MemoryStream(encoded))
            using (var reader = new BinaryReader(ms))
            {
                // Stream layout read here: 16-bit dx, 16-bit dy, a 32-bit block count, then per
                // block a 32-bit pixel index and three signed bytes. A stream shorter than that
                // makes BinaryReader throw EndOfStreamException.
                short dx = reader.ReadInt16();
                short dy = reader.ReadInt16();
                
                // Shift previous bitmap
                using Bitmap shifted = ShiftBitmap(previous, dx, dy);
                // The using declaration keeps shifted alive until the block ends, so its Width and
                // Height can still be read when the result is built below.
                byte[] shiftedRGB = BitmapToRGB24(shifted);
                
                // Read residual blocks
                int blockCount = reader.ReadInt32();
                
                for (int i = 0; i < blockCount; i++)
                {
                    int offset = reader.ReadInt32();
                    sbyte dr = reader.ReadSByte();
                    sbyte dg = reader.ReadSByte();
                    sbyte db = reader.ReadSByte();
                    
                    // Residuals are signed, from -128 to 127, and are added with clamping: 250 +
                    // 10 gives 255 and 3 - 5 gives 0, so a large correction cannot wrap around.
                    int pixelIndex = offset * 3;
                    // Out-of-range indices are consumed but ignored, which keeps the reader
                    // aligned with the next block.
                    if (offset >= 0 && offset < shiftedRGB.Length / 3)
                    {
                        // Apply residual
                        shiftedRGB[pixelIndex] = (byte)Math.Clamp(shiftedRGB[pixelIndex] + dr, 0, 255);
                        shiftedRGB[pixelIndex + 1] = (byte)Math.Clamp(shiftedRGB[pixelIndex + 1] + dg, 0, 255);
                        shiftedRGB[pixelIndex + 2] = (byte)Math.Clamp(shiftedRGB[pixelIndex + 2] + db, 0, 255);
                    }
                }
                
                return RGB24ToBitmap(shiftedRGB, shifted.Width, shifted.Height);
            }
        }

        /// <summary>
        /// Decode motion-compensated frame and return SKBitmap directly (cross-platform, no Bitmap needed).
        /// </summary>
        public SkiaSharp.SKBitmap DecodeSKBitmap(byte[] encoded, int width, int height, SkiaSharp.SKBitmap previousTile)
        {
            // Takes the previous tile's pixels as packed three-byte data so ShiftRgb can work on
            // them without a Bitmap.
            byte[] prevRGB = SyriVan.Codec.Optimization.SkiaSharpHelper.SKBitmapToRGB24(previousTile);

            using (var ms = new MemoryStream(encoded))
            using (var reader = new BinaryReader(ms))
            {
                // Same header and block layout as Decode; width and height come from the caller
                // instead of from a bitmap.
                short dx = reader.ReadInt16();
                short dy = reader.ReadInt16();

                // Shift previous RGB data
                byte[] shiftedRGB = ShiftRgb(prevRGB, width, height, dx, dy);

                // Read and apply residual blocks
                int blockCount = reader.ReadInt32();

                for (int i = 0; i < blockCount; i++)
                {
                    int offset = reader.ReadInt32();
                    sbyte dr = reader.ReadSByte();
                    sbyte dg = reader.ReadSByte();
                    sbyte db = reader.ReadSByte();

                    int pixelIndex = offset * 3;
                    if (offset >= 0 && offset < shiftedRGB.Length / 3)
                    {
                        shiftedRGB[pixelIndex] = (byte)Math.Clamp(shiftedRGB[pixelIndex] + dr, 0, 255);
                        shiftedRGB[pixelIndex + 1] = (byte)Math.Clamp(shiftedRGB[pixelIndex + 1] + dg, 0, 255);
                        shiftedRGB[pixelIndex + 2] = (byte)Math.Clamp(shiftedRGB[pixelIndex + 2] + db, 0, 255);
                    }
                }

                // Converted to an opaque BGRA SKBitmap by the shared helper in LosslessEncoder.
                return LosslessEncoder.RGB24ToSKBitmap(shiftedRGB, width, height);
            }
        }

        /// <summary>
        /// Shift a raw RGB24 buffer by (dx, dy), no Bitmap allocation.
        /// </summary>
        private unsafe byte[] ShiftRgb(byte[] source, int width, int height, int dx, int dy)
        {
            // The product is computed as a long so that a large width times height cannot overflow
            // int and slip past the check. A source longer than needed is accepted.
            if (width < 0 || height < 0 || source.Length < (long)width * height * 3)
            {
                throw new ArgumentException($"RGB data is too small for a {width}x{height} image", nameof(source));
            }

            // A fresh zero-filled array: destination pixels whose source lies outside the frame
            // stay black, and any bytes past width*height*3 stay zero.
            byte[] result = new byte[source.Length];

            fixed (byte* srcBytes = source, resBytes = result)
            {
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Each destination pixel pulls from (x - dx, y - dy), so a positive dx
                        // moves content right and a positive dy moves it down. Example at width 10
                        // with dx = 2: destination x = 5 reads source x = 3, while destination x =
                        // 0 and 1 have no source and stay black.
                        int srcX = x - dx;
                        int srcY = y - dy;

                        if (srcX >= 0 && srcX < width && srcY >= 0 && srcY < height)
                        {
                            int srcOffset = (srcY * width + srcX) * 3;
                            int dstOffset = (y * width + x) * 3;

                            resBytes[dstOffset] = srcBytes[srcOffset];
                            resBytes[dstOffset + 1] = srcBytes[srcOffset + 1];
                            resBytes[dstOffset + 2] = srcBytes[srcOffset + 2];
                        }
                    }
                }
            }
            
            return result;
        }
        
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private Bitmap ShiftBitmap(Bitmap source, int dx, int dy)
        {
            // Goes through packed bytes so the Bitmap and SKBitmap paths use one shift routine;
            // the caller owns the returned bitmap and must dispose it.
            byte[] rgb = BitmapToRGB24(source);
            byte[] shifted = ShiftRgb(rgb, source.Width, source.Height, dx, dy);
            return RGB24ToBitmap(shifted, source.Width, source.Height);
        }
        
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private byte[] BitmapToRGB24(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            
            // Negative for bottom-up bitmaps: rows are copied one by one from Scan0, the top row.
            int stride = Math.Abs(data.Stride);
            int size = stride * bitmap.Height;
            byte[] rgb = new byte[size];
            
            // Source rows are stepped by the signed stride, while destination offsets use its
            // absolute value.
            for (int y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, rgb, y * stride, stride);
            // Unlocked only after every row is copied, since Scan0 is valid only while the bits
            // are locked.
            bitmap.UnlockBits(data);
            
            // Drops per-row padding: at width 5 the stride is 16, so each row keeps its first 15
            // bytes.
            if (stride != bitmap.Width * 3)
            {
                byte[] packed = new byte[bitmap.Width * bitmap.Height * 3];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Array.Copy(rgb, y * stride, packed, y * bitmap.Width * 3, bitmap.Width * 3);
                }
                return packed;
            }
            
            return rgb;
        }
        
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private Bitmap RGB24ToBitmap(byte[] rgb, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            
            // Padded rows are built in a temporary array and copied in one call; when the stride
            // equals width*3 the packed array is copied directly.
            if (data.Stride != width * 3)
            {
                byte[] padded = new byte[Math.Abs(data.Stride) * height];
                for (int y = 0; y < height; y++)
                {
                    Array.Copy(rgb, y * width * 3, padded, y * data.Stride, width * 3);
                }
                Marshal.Copy(padded, 0, data.Scan0, padded.Length);
            }
            else
            {
                Marshal.Copy(rgb, 0, data.Scan0, rgb.Length);
            }
            
            // Unlocking commits the written pixels; the returned bitmap belongs to the caller.
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}

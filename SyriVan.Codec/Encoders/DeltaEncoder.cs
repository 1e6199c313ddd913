/*
 * Finds the pixels that changed between two same-sized frames by more than a small per-channel
 * threshold, and stores only those. It rebuilds a frame by writing the stored pixels over a copy
 * of the previous one. The Bitmap paths convert to packed three-byte-per-pixel arrays, run the
 * byte-level routine, and convert back, so Encode and Decode share one layout. The stream is a
 * 32-bit change count followed by seven-byte records: a 32-bit pixel index and three channel
 * bytes. Changes at or below the threshold are dropped, so a decoded frame can differ slightly
 * from its source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Codec.Optimization;

namespace SyriVan.Codec.Encoders
{
    /// <summary>
    /// Delta encoder for lossy video compression
    /// Only encodes pixels that changed between frames
    /// </summary>
    public class DeltaEncoder
    {
        /// <summary>
        /// A pixel is recorded when any one channel differs by more than this, that is by 11 or
        /// more; a pixel whose channels all moved by exactly 10 is skipped.
        /// </summary>
        private const int CHANGE_THRESHOLD = 10; // Minimum color difference to encode
        
        /// <summary>
        /// Encode only changed pixels from previous bitmap
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public byte[] Encode(Bitmap current, Bitmap previous)
        {
            // Checked before conversion so that both packed arrays have the same length and the
            // pixel indices line up.
            if (current.Width != previous.Width || current.Height != previous.Height)
            {
                throw new ArgumentException("Bitmaps must have same dimensions");
            }
            
            byte[] currentRGB = BitmapToRGB24(current);
            byte[] previousRGB = BitmapToRGB24(previous);
            
            return EncodeDirect(currentRGB, previousRGB, current.Width, current.Height);
        }
        
        /// <summary>
        /// Encode delta directly from RGB24 bytes without Bitmap allocation (fast path for dxcam)
        /// </summary>
        public unsafe byte[] EncodeDirect(byte[] currentRgb, byte[] previousRgb, int width, int height)
        {
            if (currentRgb.Length != previousRgb.Length)
            {
                throw new ArgumentException("RGB arrays must have same length");
            }
            
            // Offsets are pixel indices, not byte positions: pixel 5 covers bytes 15 to 17 of the
            // array.
            var changes = new List<(int offset, byte r, byte g, byte b)>();
            
            fixed (byte* currentBytes = currentRgb, previousBytes = previousRgb)
            {
                byte* cur = currentBytes;
                byte* prev = previousBytes;
                byte* end = currentBytes + currentRgb.Length;
                int offset = 0;
                
                // Walks both arrays three bytes at a time in lockstep, stopping when cur reaches
                // the end of the current array.
                while (cur < end)
                {
                    // Check if pixel changed significantly
                    int diffR = Math.Abs(cur[0] - prev[0]);
                    int diffG = Math.Abs(cur[1] - prev[1]);
                    int diffB = Math.Abs(cur[2] - prev[2]);
                    
                    // Example: previous (100,100,100) and current (110,100,100) differ by 10, so
                    // nothing is stored; (111,100,100) is stored with its full new value, not as a
                    // difference.
                    if (diffR > CHANGE_THRESHOLD || diffG > CHANGE_THRESHOLD || diffB > CHANGE_THRESHOLD)
                    {
                        changes.Add((offset, cur[0], cur[1], cur[2]));
                    }
                    
                    cur += 3;
                    prev += 3;
                    offset++;
                }
            }
            
            // Output size is 4 + 7 × count bytes, so two changes give 18 bytes and an unchanged
            // frame gives only the 4-byte zero count.
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // Write change count
                writer.Write(changes.Count);
                
                // Write changed pixels
                foreach (var change in changes)
                {
                    writer.Write(change.offset);
                    writer.Write(change.r);
                    writer.Write(change.g);
                    writer.Write(change.b);
                }
                
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Decode delta and apply to base bitmap
        /// Combines from 'previous' base.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public Bitmap Decode(byte[] delta, Bitmap previous)
        {
            // BitmapToRGB24 builds a new array, so writing changes into it leaves the caller's
            // previous bitmap untouched.
            byte[] previousRGB = BitmapToRGB24(previous);
            
            using (var ms = new MemoryStream(delta))
            using (var reader = new BinaryReader(ms))
            {
                // Reads the layout written by EncodeDirect: the count, then per record a 32-bit
                // offset and three bytes in the same order.
                int changeCount = reader.ReadInt32();
                
                for (int i = 0; i < changeCount; i++)
                {
                    int offset = reader.ReadInt32();
                    byte r = reader.ReadByte();
                    byte g = reader.ReadByte();
                    byte b = reader.ReadByte();
                    
                    // Apply change
                    int pixelIndex = offset * 3;
                    // Records with an offset outside the pixel count are still read but not
                    // applied, so the reader stays aligned and no write runs past the array.
                    if (offset >= 0 && offset < previousRGB.Length / 3)
                    {
                        previousRGB[pixelIndex] = r;
                        previousRGB[pixelIndex + 1] = g;
                        previousRGB[pixelIndex + 2] = b;
                    }
                }
                
                return RGB24ToBitmap(previousRGB, previous.Width, previous.Height);
            }
        }

        /// <summary>
        /// Decode delta and return SKBitmap directly (cross-platform, no Bitmap needed).
        /// </summary>
        public SkiaSharp.SKBitmap DecodeSKBitmap(byte[] delta, int width, int height, SkiaSharp.SKBitmap previousTile)
        {
            // Record handling matches Decode, but the base pixels come from an SKBitmap and the
            // output uses the width and height passed in rather than the tile's own size.
            byte[] previousRGB = SkiaSharpHelper.SKBitmapToRGB24(previousTile);

            using (var ms = new MemoryStream(delta))
            using (var reader = new BinaryReader(ms))
            {
                int changeCount = reader.ReadInt32();

                for (int i = 0; i < changeCount; i++)
                {
                    int offset = reader.ReadInt32();
                    byte r = reader.ReadByte();
                    byte g = reader.ReadByte();
                    byte b = reader.ReadByte();

                    int pixelIndex = offset * 3;
                    if (offset >= 0 && offset < previousRGB.Length / 3)
                    {
                        previousRGB[pixelIndex] = r;
                        previousRGB[pixelIndex + 1] = g;
                        previousRGB[pixelIndex + 2] = b;
                    }
                }

                // Builds an opaque BGRA SKBitmap through the shared converter in LosslessEncoder.
                return LosslessEncoder.RGB24ToSKBitmap(previousRGB, width, height);
            }
        }
        
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private byte[] BitmapToRGB24(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking with Format24bppRgb asks GDI+ for three bytes per pixel whatever format the
            // bitmap is stored in.
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            
            int stride = Math.Abs(data.Stride);
            int size = stride * bitmap.Height;
            byte[] rgb = new byte[size];
            
            Marshal.Copy(data.Scan0, rgb, 0, size);
            bitmap.UnlockBits(data);
            
            // GDI+ pads each row to a multiple of four bytes; for width 5 a row holds 15 pixel
            // bytes but the stride is 16, so rows are repacked to drop the padding.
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
        
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private Bitmap RGB24ToBitmap(byte[] rgb, int width, int height)
        {
            // Reverses BitmapToRGB24 by spreading packed rows back out to the stride, for example
            // 15 bytes into each 16-byte row at width 5, before one bulk copy. The new bitmap
            // belongs to the caller.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            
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
            
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}

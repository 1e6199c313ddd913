using SkiaSharp;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using SyriVan.Codec.Diagnostics;

namespace SyriVan.Codec.Optimization;

/// <summary>
/// SkiaSharp helper methods for efficient bitmap operations.
/// </summary>
public static class SkiaSharpHelper
{
    /// <summary>
    /// Convert System.Drawing.Bitmap to SKBitmap efficiently.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static unsafe SKBitmap ToSkBitmap(Bitmap bitmap)
    {
        // Requesting Format24bppRgb makes GDI+ present the pixels in that layout whatever the
        // source format is.
        var bitmapData = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly,
            PixelFormat.Format24bppRgb);

        try
        {
            var skBitmap = new SKBitmap(bitmap.Width, bitmap.Height,
                SKColorType.Rgb888x, SKAlphaType.Opaque);

            // Copy pixel data
            var srcPtr = (byte*)bitmapData.Scan0;
            var dstPtr = (byte*)skBitmap.GetPixels();
            // Source rows are B, G, R pixels padded to a multiple of 4 bytes (a width of 10 gives
            // a stride of 32, not 30), negative for bottom-up bitmaps; each pixel becomes R, G, B, X.
            for (int y = 0; y < bitmap.Height; y++)
            {
                var srcRow = srcPtr + y * bitmapData.Stride;
                var dstRow = dstPtr + y * skBitmap.RowBytes;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    dstRow[x * 4] = srcRow[x * 3 + 2];
                    dstRow[x * 4 + 1] = srcRow[x * 3 + 1];
                    dstRow[x * 4 + 2] = srcRow[x * 3];
                    dstRow[x * 4 + 3] = 255;
                }
            }

            return skBitmap;
        }
        finally
        {
            // Unlocking in finally releases the lock even when the allocation or the copy throws.
            // The caller owns and disposes the returned SKBitmap.
            bitmap.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Convert SKBitmap to System.Drawing.Bitmap.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static unsafe Bitmap ToBitmap(SKBitmap skBitmap)
    {
        var bitmap = new Bitmap(skBitmap.Width, skBitmap.Height, PixelFormat.Format24bppRgb);

        var bitmapData = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.WriteOnly,
            PixelFormat.Format24bppRgb);

        try
        {
            // Copy pixel data: each 4-byte source pixel (red in byte 2 for Bgra8888, byte 0 for
            // Rgb888x) becomes B, G, R in the padded destination row.
            var srcPtr = (byte*)skBitmap.GetPixels();
            var dstPtr = (byte*)bitmapData.Scan0;
            int red = skBitmap.ColorType == SKColorType.Bgra8888 ? 2 : 0;
            for (int y = 0; y < bitmap.Height; y++)
            {
                var srcRow = srcPtr + y * skBitmap.RowBytes;
                var dstRow = dstPtr + y * bitmapData.Stride;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    dstRow[x * 3] = srcRow[x * 4 + 2 - red];
                    dstRow[x * 3 + 1] = srcRow[x * 4 + 1];
                    dstRow[x * 3 + 2] = srcRow[x * 4 + red];
                }
            }

            return bitmap;
        }
        catch
        {
            // On failure the new bitmap never reaches the caller, so it is disposed here before
            // rethrowing.
            bitmap.Dispose();
            throw;
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Convert SKBitmap to RGB24 byte array.
    /// </summary>
    public static unsafe byte[] SKBitmapToRGB24(SKBitmap skBitmap)
    {
        // The profiler scope closes when the using block exits, after the array is built.
        using (CodecProfiler.Instance.Start("SkiaSharpHelper.SKBitmapToRGB24"))
        {
            int width = skBitmap.Width;
            int height = skBitmap.Height;
            var rgb = new byte[width * height * 3];
            // Bgra8888 (what the decoders return) holds red in byte 2; Rgb888x holds it in byte 0.
            int red = skBitmap.ColorType == SKColorType.Bgra8888 ? 2 : 0;

            fixed (byte* pRgb = rgb)
            {
                byte* pBmp = (byte*)skBitmap.GetPixels();
                // RowBytes may exceed width * 4, so each source row is addressed by stride. The
                // output rows are packed back to back.
                int stride = skBitmap.RowBytes;

                for (int y = 0; y < height; y++)
                {
                    byte* pBmpRow = pBmp + (y * stride);
                    byte* pRgbRow = pRgb + (y * width * 3);

                    for (int x = 0; x < width; x++)
                    {
                        // Each source pixel takes 4 bytes and the fourth is dropped. A 1920x1080
                        // bitmap yields 6,220,800 output bytes.
                        pRgbRow[x * 3] = pBmpRow[x * 4 + red];       // R
                        pRgbRow[x * 3 + 1] = pBmpRow[x * 4 + 1];     // G
                        pRgbRow[x * 3 + 2] = pBmpRow[x * 4 + 2 - red]; // B
                    }
                }
            }

            return rgb;
        }
    }

    /// <summary>
    /// Extract a tile from SKBitmap by drawing the region onto a new bitmap.
    /// </summary>
    public static SKBitmap ExtractTile(SKBitmap source, int x, int y, int width, int height)
    {
        using (CodecProfiler.Instance.Start("SkiaSharpHelper.ExtractTile"))
        {
            // Parts of the requested rectangle outside the source stay black from the Clear below.
            // The caller disposes the returned tile.
            var tile = new SKBitmap(width, height, SKColorType.Rgb888x, SKAlphaType.Opaque);

            using (var canvas = new SKCanvas(tile))
            {
                canvas.Clear(SKColors.Black); // Clear with black for padding
                // SKRect takes left, top, right and bottom, so the far edges are x + width and y +
                // height.
                var srcRect = new SKRect(x, y, x + width, y + height);
                var dstRect = new SKRect(0, 0, width, height);
                canvas.DrawBitmap(source, srcRect, dstRect);
            }

            return tile;
        }
    }

    /// <summary>
    /// Extract a tile from System.Drawing.Bitmap and convert to System.Drawing.Bitmap.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Bitmap ExtractTileBitmap(Bitmap source, int x, int y, int width, int height)
    {
        // The whole source is converted on every call. Both Skia bitmaps are disposed before the
        // result is returned.
        using (var skSource = ToSkBitmap(source))
        {
            using (var skTile = ExtractTile(skSource, x, y, width, height))
            {
                return ToBitmap(skTile);
            }
        }
    }

    /// <summary>
    /// Extract a tile from SKBitmap and convert to System.Drawing.Bitmap.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Bitmap ExtractTileBitmap(SKBitmap source, int x, int y, int width, int height)
    {
        using (var skTile = ExtractTile(source, x, y, width, height))
        {
            return ToBitmap(skTile);
        }
    }

    /// <summary>
    /// Capture screen region to SKBitmap.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static SKBitmap CaptureScreen(int x, int y, int width, int height)
    {
        using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Copies the screen area starting at (x, y) to the origin of the bitmap.
                graphics.CopyFromScreen(x, y, 0, 0, new Size(width, height));
            }

            return ToSkBitmap(bitmap);
        }
    }

    /// <summary>
    /// Clone SKBitmap efficiently.
    /// </summary>
    public static SKBitmap Clone(SKBitmap source)
    {
        // The caller owns and disposes the returned copy.
        return source.Copy();
    }

    /// <summary>
    /// Resize SKBitmap efficiently.
    /// </summary>
    public static SKBitmap Resize(SKBitmap source, int newWidth, int newHeight,
        SKFilterQuality quality = SKFilterQuality.Medium)
    {
        var resized = new SKBitmap(newWidth, newHeight, SKColorType.Rgb888x, SKAlphaType.Opaque);

        using (var canvas = new SKCanvas(resized))
        using (var paint = new SKPaint { FilterQuality = quality })
        {
            canvas.Clear(SKColors.Black);
            // The source is stretched to the full target size, so its aspect ratio is not kept.
            canvas.DrawBitmap(source, new SKRect(0, 0, newWidth, newHeight), paint);
        }

        return resized;
    }

    /// <summary>
    /// Compare two SKBitmaps for equality.
    /// </summary>
    public static unsafe bool AreEqual(SKBitmap bitmap1, SKBitmap bitmap2)
    {
        if (bitmap1.Width != bitmap2.Width || bitmap1.Height != bitmap2.Height)
            return false;

        var ptr1 = (byte*)bitmap1.GetPixels();
        var ptr2 = (byte*)bitmap2.GetPixels();
        var byteCount = bitmap1.ByteCount;

        var span1 = new ReadOnlySpan<byte>(ptr1, byteCount);
        var span2 = new ReadOnlySpan<byte>(ptr2, byteCount);

        return span1.SequenceEqual(span2);
    }

    /// <summary>
    /// Compute hash of SKBitmap pixel data.
    /// </summary>
    public static unsafe ulong ComputeHash(SKBitmap bitmap)
    {
        var ptr = (byte*)bitmap.GetPixels();
        var byteCount = bitmap.ByteCount;

        ulong hash = 14695981039346656037ul; // FNV-1a 64-bit offset basis

        for (int i = 0; i < byteCount; i += 64) // Sample every 64 bytes for speed
        {
            // Only every 64th byte is hashed: a 1920x1080 Rgb888x bitmap has 8,294,400 bytes and
            // gives 129,600 samples. Bitmaps that differ only in unsampled bytes get the same
            // hash, while AreEqual compares every byte.
            hash ^= ptr[i];
            hash *= 1099511628211ul; // FNV-1a 64-bit prime
        }

        return hash;
    }

    /// <summary>
    /// Get pixel data from SKBitmap as byte array.
    /// </summary>
    public static unsafe byte[] GetPixelData(SKBitmap bitmap)
    {
        var byteCount = bitmap.ByteCount;
        var data = new byte[byteCount];

        var ptr = (byte*)bitmap.GetPixels();
        fixed (byte* pData = data)
        {
            // Copies ByteCount bytes, including any row padding.
            Buffer.MemoryCopy(ptr, pData, data.Length, byteCount);
        }

        return data;
    }

    /// <summary>
    /// Set pixel data to SKBitmap from byte array.
    /// </summary>
    public static unsafe void SetPixelData(SKBitmap bitmap, byte[] data)
    {
        // The array must match ByteCount exactly, row padding included.
        if (data.Length != bitmap.ByteCount)
            throw new ArgumentException("Data length does not match bitmap size");

        var ptr = (byte*)bitmap.GetPixels();
        fixed (byte* pData = data)
        {
            Buffer.MemoryCopy(pData, ptr, bitmap.ByteCount, data.Length);
        }
    }

    /// <summary>
    /// Create a blank SKBitmap.
    /// </summary>
    public static SKBitmap CreateBlank(int width, int height, SKColor color = default)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Rgb888x, SKAlphaType.Opaque);

        using (var canvas = new SKCanvas(bitmap))
        {
            // An unset color falls back to black.
            canvas.Clear(color == default ? SKColors.Black : color);
        }

        return bitmap;
    }

    /// <summary>
    /// Draw a rectangle outline on SKBitmap.
    /// </summary>
    public static void DrawRectangle(SKBitmap bitmap, int x, int y, int width, int height,
        SKColor color, float strokeWidth = 1.0f)
    {
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth,
            IsAntialias = false
        })
        {
            // DrawRect takes a width and height here, not right and bottom.
            canvas.DrawRect(x, y, width, height, paint);
        }
    }

    /// <summary>
    /// Fill a rectangle on SKBitmap.
    /// </summary>
    public static void FillRectangle(SKBitmap bitmap, int x, int y, int width, int height, SKColor color)
    {
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        })
        {
            canvas.DrawRect(x, y, width, height, paint);
        }
    }
}

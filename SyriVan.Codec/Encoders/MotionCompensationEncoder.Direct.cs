using System;
using System.IO;
using SyriVan.Codec.Models;

namespace SyriVan.Codec.Encoders
{
    public partial class MotionCompensationEncoder
    {
        /// <summary>
        /// Encode residual between current RGB24 and previous RGB24 already shifted by the motion vector
        /// </summary>
        public byte[] EncodeDirect(byte[] currentRgb, byte[] shiftedRgb, int width, int height, MotionVector motion)
        {
            if (currentRgb.Length != shiftedRgb.Length || currentRgb.Length < (long)width * height * 3)
            {
                throw new ArgumentException($"RGB arrays must have same length and hold a {width}x{height} image");
            }

            // Layout read by Decode: Int16 dx, Int16 dy, Int32 block count, then one 7-byte record
            // (Int32 pixel index, signed R, G, B residuals) per pixel that differs. Residuals are
            // clamped to the sbyte range, so a change larger than 127 is only approached.
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write((short)motion.X);
                writer.Write((short)motion.Y);
                writer.Write(0); // block count, patched below

                int blockCount = 0;
                for (int offset = 0; offset < width * height; offset++)
                {
                    int i = offset * 3;
                    int dr = currentRgb[i] - shiftedRgb[i];
                    int dg = currentRgb[i + 1] - shiftedRgb[i + 1];
                    int db = currentRgb[i + 2] - shiftedRgb[i + 2];

                    if (dr != 0 || dg != 0 || db != 0)
                    {
                        writer.Write(offset);
                        writer.Write((sbyte)Math.Clamp(dr, sbyte.MinValue, sbyte.MaxValue));
                        writer.Write((sbyte)Math.Clamp(dg, sbyte.MinValue, sbyte.MaxValue));
                        writer.Write((sbyte)Math.Clamp(db, sbyte.MinValue, sbyte.MaxValue));
                        blockCount++;
                    }
                }

                writer.Seek(4, SeekOrigin.Begin);
                writer.Write(blockCount);
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}

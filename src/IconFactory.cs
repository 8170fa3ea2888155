using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowsPhotoGalery {
    /// <summary>
    /// Writes bitmaps as one .ico file, one image per bitmap in the given order. Each image is
    /// stored as a 32-bit DIB (with its AND mask) or as PNG; a directory width or height of 0
    /// stands for 256.
    /// </summary>
    public static class IconFactory {
        public static void SaveDibsAsIcon(IEnumerable<Bitmap> images, Stream stream) {
            Save(images, stream, image => false);
        }

        public static void SavePngsAsIcon(IEnumerable<Bitmap> images, Stream stream) {
            Save(images, stream, image => true);
        }

        /// <summary>
        /// 256-px images go in as PNG, smaller ones as DIB.
        /// </summary>
        public static void SaveAutoAsIcon(IEnumerable<Bitmap> images, Stream stream) {
            Save(images, stream, image => image.Width >= 256 || image.Height >= 256);
        }

        private static void Save(IEnumerable<Bitmap> images, Stream stream, Func<Bitmap, bool> asPng) {
            List<Bitmap> bitmaps = new List<Bitmap>(images);
            List<byte[]> data = new List<byte[]>();
            foreach (Bitmap image in bitmaps) {
                data.Add(asPng(image) ? EncodePng(image) : EncodeDib(image));
            }

            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                // ICONDIR: reserved, type 1 (icon), image count.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)bitmaps.Count);
                // ICONDIRENTRY per image; the data follows the directory in the same order.
                int offset = 6 + 16 * bitmaps.Count;
                for (int i = 0; i < bitmaps.Count; i++) {
                    writer.Write((byte)(bitmaps[i].Width >= 256 ? 0 : bitmaps[i].Width));
                    writer.Write((byte)(bitmaps[i].Height >= 256 ? 0 : bitmaps[i].Height));
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(data[i].Length);
                    writer.Write(offset);
                    offset += data[i].Length;
                }
                foreach (byte[] bytes in data) {
                    writer.Write(bytes);
                }
            }
        }

        private static byte[] EncodePng(Bitmap image) {
            using (MemoryStream memory = new MemoryStream()) {
                image.Save(memory, ImageFormat.Png);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// BITMAPINFOHEADER with doubled height, BGRA rows bottom-up, then the 1-bit AND mask
        /// (rows padded to 32 bits) where fully transparent pixels are set.
        /// </summary>
        private static byte[] EncodeDib(Bitmap image) {
            int width = image.Width;
            int height = image.Height;
            int[] argb = new int[width * height];
            BitmapData bits = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, argb, y * width, width);
            } finally {
                image.UnlockBits(bits);
            }

            int maskStride = (width + 31) / 32 * 4;
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory)) {
                writer.Write(40);
                writer.Write(width);
                writer.Write(height * 2);
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write(0);
                writer.Write(width * height * 4 + maskStride * height);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                for (int y = height - 1; y >= 0; y--) {
                    for (int x = 0; x < width; x++)
                        writer.Write(argb[y * width + x]);
                }
                for (int y = height - 1; y >= 0; y--) {
                    byte[] mask = new byte[maskStride];
                    for (int x = 0; x < width; x++) {
                        if ((uint)argb[y * width + x] >> 24 == 0)
                            mask[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                    writer.Write(mask);
                }
                writer.Flush();
                return memory.ToArray();
            }
        }
    }
}

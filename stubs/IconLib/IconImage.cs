// Stand-in for the IconLib library's System.Drawing.IconLib.IconImage: one image of an icon,
// decoded from its PNG or DIB (1, 4, 8, 24 or 32 bpp) data. Own code written from the icon
// editor's calls.
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Drawing.IconLib {
    public class IconImage {
        public Size Size { get; private set; }
        public Icon Icon { get; private set; }

        internal IconImage(byte[] data) {
            using (Bitmap bitmap = IsPng(data) ? DecodePng(data) : DecodeDib(data)) {
                Size = bitmap.Size;
                Icon = Icon.FromHandle(bitmap.GetHicon());
            }
        }

        private static bool IsPng(byte[] data) {
            return data.Length >= 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
        }

        private static Bitmap DecodePng(byte[] data) {
            using (MemoryStream stream = new MemoryStream(data))
            using (Bitmap png = new Bitmap(stream)) {
                return new Bitmap(png);
            }
        }

        // BITMAPINFOHEADER, palette, XOR rows and AND mask rows, both bottom-up and padded to 32
        // bits; the header's height counts both.
        private static Bitmap DecodeDib(byte[] d) {
            if (d.Length < 40)
                throw new InvalidDataException("Truncated icon image.");
            int header = BitConverter.ToInt32(d, 0);
            int width = BitConverter.ToInt32(d, 4);
            int height = Math.Abs(BitConverter.ToInt32(d, 8)) / 2;
            int bpp = BitConverter.ToUInt16(d, 14);
            if (bpp != 1 && bpp != 4 && bpp != 8 && bpp != 24 && bpp != 32)
                throw new NotSupportedException("Icon images of " + bpp + " bits per pixel are not supported.");
            int colors = bpp > 8 ? 0 : BitConverter.ToInt32(d, 32) != 0 ? BitConverter.ToInt32(d, 32) : 1 << bpp;
            int xorStart = header + colors * 4;
            int xorStride = (width * bpp + 31) / 32 * 4;
            int andStart = xorStart + xorStride * height;
            int andStride = (width + 31) / 32 * 4;
            if (width <= 0 || height <= 0 || (long)andStart > d.Length)
                throw new InvalidDataException("Truncated icon image.");
            bool hasMask = (long)andStart + andStride * height <= d.Length;

            int[] argb = new int[width * height];
            bool hasAlpha = false;
            for (int y = 0; y < height; y++) {
                int row = xorStart + (height - 1 - y) * xorStride;
                for (int x = 0; x < width; x++) {
                    int c;
                    if (bpp == 32) {
                        c = BitConverter.ToInt32(d, row + x * 4);
                        hasAlpha |= (c & unchecked((int)0xFF000000)) != 0;
                    } else if (bpp == 24) {
                        int p = row + x * 3;
                        c = d[p] | d[p + 1] << 8 | d[p + 2] << 16;
                    } else {
                        int bit = x * bpp;
                        int index = (d[row + bit / 8] >> (8 - bpp - bit % 8)) & ((1 << bpp) - 1);
                        c = index < colors ? BitConverter.ToInt32(d, header + index * 4) & 0xFFFFFF : 0;
                    }
                    argb[y * width + x] = c;
                }
            }
            // Without an alpha channel the AND mask tells which pixels are transparent.
            if (!hasAlpha) {
                for (int y = 0; y < height; y++) {
                    int row = andStart + (height - 1 - y) * andStride;
                    for (int x = 0; x < width; x++) {
                        bool transparent = hasMask && (d[row + x / 8] & (0x80 >> (x % 8))) != 0;
                        argb[y * width + x] = transparent ? 0 : argb[y * width + x] | unchecked((int)0xFF000000);
                    }
                }
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(argb, y * width, bits.Scan0 + y * bits.Stride, width);
            } finally {
                bitmap.UnlockBits(bits);
            }
            return bitmap;
        }
    }
}

/*
 * Round-trips three bitmaps of 16, 32 and 256 pixels through each of IconFactory's three save
 * methods and reads the file back with MultiIcon. It checks that the sizes come back in the saved
 * order and that each image keeps its transparent corner and fill colour. It also reads the raw
 * icon directory to see which entries were stored as PNG and which as a DIB; in AUTO mode only the
 * 256 px entry is expected as PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.IconLib;
using System.IO;
using System.Linq;
using ImageResizeTest;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class IconFactoryTests
    {
        // Filled with the colour but for a transparent top-left corner, so a flip or shift shows.
        static Bitmap Filled(int size, Color color)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
                // For 16 px the clip is 8 by 4 pixels at the top-left, so pixel (1,1) is
                // transparent while the sampled pixel at (size - 2, size * 3 / 8), here (14, 6),
                // lies outside it and keeps the fill colour.
                graphics.SetClip(new Rectangle(0, 0, size / 2, size / 4));
                graphics.Clear(Color.Transparent);
            }
            return bitmap;
        }

        // Saves 16, 32 (resized) and 256 px bitmaps as IconEditor.SaveIcon does for each
        // IconSaveFormat, then reads the file back the way IconEditor.OpenFile does.
        [Theory]
        [InlineData("DIB")]
        [InlineData("PNG")]
        [InlineData("AUTO")]
        public void SavedIconReadsBackInOrderWithItsPixels(string format)
        {
            Color[] colors = { Color.Red, Color.FromArgb(0, 160, 80), Color.Blue };
            List<Bitmap> images = new List<Bitmap> { Filled(16, colors[0]) };
            using (Bitmap large = Filled(64, colors[1]))
                images.Add(IMGResize.Resize(large, 32, 32));
            images.Add(Filled(256, colors[2]));
            string path = Path.GetTempFileName();
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    if (format == "DIB")
                        IconFactory.SaveDibsAsIcon(images, stream);
                    else if (format == "PNG")
                        IconFactory.SavePngsAsIcon(images, stream);
                    else
                        IconFactory.SaveAutoAsIcon(images, stream);
                }

                MultiIcon multiIcon = new MultiIcon();
                multiIcon.Load(path);
                List<IconImage> read = multiIcon[0].ToList();
                Assert.Equal(new[] { 16, 32, 256 }, read.Select(i => i.Size.Width));
                Assert.Equal(new[] { 16, 32, 256 }, read.Select(i => i.Size.Height));
                for (int i = 0; i < read.Count; i++)
                {
                    int size = images[i].Width;
                    using (Bitmap bitmap = read[i].Icon.ToBitmap())
                    {
                        Assert.Equal(0, bitmap.GetPixel(1, 1).A);
                        Assert.Equal(colors[i].ToArgb(), bitmap.GetPixel(size - 2, size * 3 / 8).ToArgb());
                    }
                }

                byte[] bytes = File.ReadAllBytes(path);
                for (int i = 0; i < images.Count; i++)
                {
                    // Each directory entry is 16 bytes long, follows the 6-byte header and holds
                    // the image offset at its byte 12; for the third entry that is 6 + 32 + 12 =
                    // 50.
                    int offset = BitConverter.ToInt32(bytes, 6 + 16 * i + 12);
                    bool png = format == "PNG" || (format == "AUTO" && i == 2);
                    if (png)
                        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Skip(offset).Take(4));
                    else
                        Assert.Equal(40, BitConverter.ToInt32(bytes, offset));
                }
            }
            finally
            {
                File.Delete(path);
                // The resized bitmap is in the list, so it is disposed here; its 64 px source was
                // already disposed right after resizing.
                images.ForEach(i => i.Dispose());
            }
        }
    }
}

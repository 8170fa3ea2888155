/*
 * Tests ImageMetadata's rating and favourite writes on JPEG files made in memory by GDI+,
 * sometimes with an APP1 segment spliced in after SOI. Each test uses its own temporary path,
 * which is deleted in Dispose. The checks cover the rating GetRating returns, XMP elements in an
 * existing packet, scan data kept byte for byte, and GPS and thumbnail entries of a big-endian
 * Exif surviving a write. They also check that a file that is not a JPEG is left as it was.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class JpegMetadataTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void Rating_IsWrittenToExifAndExistingXmpElements_AndZeroClearsBoth()
        {
            const string ns = "http://ns.adobe.com/xap/1.0/";
            string xmp = ns + "\0<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                "<rdf:Description xmlns:xmp=\"" + ns + "\" xmlns:MicrosoftPhoto=\"http://ns.microsoft.com/photo/1.0/\">" +
                "<xmp:Rating>1</xmp:Rating><MicrosoftPhoto:Rating>1</MicrosoftPhoto:Rating></rdf:Description></rdf:RDF></x:xmpmeta>";
            // XMP in a JPEG lives in an APP1 segment whose payload begins with the namespace URI
            // and a NUL, so this payload is found as XMP rather than Exif.
            byte[] original = WithApp1(MakeJpeg(), Encoding.UTF8.GetBytes(xmp));
            File.WriteAllBytes(path, original);

            Assert.True(ImageMetadata.SetRating(path, 3));
            Assert.Equal(3, ImageMetadata.GetRating(path));
            byte[] data = File.ReadAllBytes(path);
            Assert.Contains("<xmp:Rating>3</xmp:Rating>", Encoding.UTF8.GetString(data));
            // Three stars are expected as 50 in the MicrosoftPhoto element, while xmp:Rating holds
            // the plain star count.
            Assert.Contains("<MicrosoftPhoto:Rating>50</MicrosoftPhoto:Rating>", Encoding.UTF8.GetString(data));
            // Everything from the SOS marker on, the compressed image data, must match the
            // original, so writing metadata must not re-encode the picture.
            Assert.Equal(original.Skip(ScanStart(original)), data.Skip(ScanStart(data)));

            Assert.True(ImageMetadata.SetRating(path, 0));
            Assert.Equal(0, ImageMetadata.GetRating(path));
            string text = Encoding.UTF8.GetString(File.ReadAllBytes(path));
            // Matching "xmp:Rating>" catches both the opening and the closing tag, so a rating of
            // 0 must remove the elements rather than write 0 into them; the namespace check then
            // shows the XMP segment itself was kept.
            Assert.DoesNotContain("xmp:Rating>", text);
            Assert.DoesNotContain("MicrosoftPhoto:Rating>", text);
            Assert.Contains(ns, text);
        }

        [Fact]
        public void Favorite_WritesFourOrOneStars_IntoAJpegWithoutExif()
        {
            File.WriteAllBytes(path, MakeJpeg());

            // Nothing is spliced into this file, so the favourite must be writable into plain GDI+
            // output; setting it reads back as 4 stars and clearing it as 1.
            Assert.True(ImageMetadata.SetFavoriteMetadata(path, true));
            Assert.Equal(4, ImageMetadata.GetRating(path));
            Assert.True(ImageMetadata.SetFavoriteMetadata(path, false));
            Assert.Equal(1, ImageMetadata.GetRating(path));
            // Decoding with GDI+ afterwards shows the rewritten segments still form a readable
            // JPEG.
            using (var bitmap = new Bitmap(path))
                Assert.Equal(16, bitmap.Width);
        }

        [Fact]
        public void RatingWrite_KeepsGpsAndThumbnailOfABigEndianExif()
        {
            // IFD0: GPS pointer -> 26, next IFD -> 52. GPS IFD: GPSMapDatum "WGS-84" at 44.
            // IFD1: thumbnail offset 82, length 6.
            byte[] tiff =
            {
                0x4D, 0x4D, 0, 42, 0, 0, 0, 8,
                0, 1, 0x88, 0x25, 0, 4, 0, 0, 0, 1, 0, 0, 0, 26, 0, 0, 0, 52,
                0, 1, 0, 18, 0, 2, 0, 0, 0, 7, 0, 0, 0, 44, 0, 0, 0, 0,
                0x57, 0x47, 0x53, 0x2D, 0x38, 0x34, 0, 0,
                0, 2, 0x02, 0x01, 0, 4, 0, 0, 0, 1, 0, 0, 0, 82, 0x02, 0x02, 0, 4, 0, 0, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0,
                0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9
            };
            // The Exif payload is the six-byte prefix followed directly by the TIFF block, so the
            // TIFF offsets count from the block's first byte.
            File.WriteAllBytes(path, WithApp1(MakeJpeg(), Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray()));

            Assert.True(ImageMetadata.SetRating(path, 5));
            Assert.Equal(5, ImageMetadata.GetRating(path));
            using (var bitmap = new Bitmap(path))
            {
                // GDI+ property 0x0012 must still hold the 7 bytes at offset 44, and 0x501B, its
                // thumbnail data, must hold the bytes from offset 82 to the end.
                Assert.Equal(tiff.Skip(44).Take(7), bitmap.GetPropertyItem(0x0012).Value);
                Assert.Equal(tiff.Skip(82), bitmap.GetPropertyItem(0x501B).Value);
            }
        }

        [Fact]
        public void NonJpegContent_IsLeftUntouched()
        {
            // Plain text fails the JPEG check, so both writes must report false, the rating must
            // read as 0 and the text must stay as written.
            File.WriteAllText(path, "not a picture");

            Assert.False(ImageMetadata.SetRating(path, 3));
            Assert.False(ImageMetadata.SetFavoriteMetadata(path, true));
            Assert.Equal(0, ImageMetadata.GetRating(path));
            Assert.Equal("not a picture", File.ReadAllText(path));
        }

        private static byte[] MakeJpeg()
        {
            using (var bitmap = new Bitmap(16, 12))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.SteelBlue);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        // Inserts an APP1 segment right after SOI.
        private static byte[] WithApp1(byte[] jpeg, byte[] payload)
        {
            // The length field is big-endian and counts its own two bytes, so a 100-byte payload
            // gives 0x00 0x66.
            byte[] head = { 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2) };
            return jpeg.Take(2).Concat(head).Concat(payload).Concat(jpeg.Skip(2)).ToArray();
        }

        private static int ScanStart(byte[] jpeg)
        {
            int pos = 2;
            // Walks the segment headers from just after SOI, skipping the 2 marker bytes plus each
            // length, until the marker is SOS, and returns the offset of its 0xFF; it expects no
            // fill bytes or standalone markers on the way.
            while (jpeg[pos + 1] != 0xDA)
                pos += 2 + (jpeg[pos + 2] << 8 | jpeg[pos + 3]);
            return pos;
        }
    }
}

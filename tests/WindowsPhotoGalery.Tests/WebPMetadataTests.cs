/*
 * Tests WebP rating and favourite writes through ImageMetadata, and the container rewrite in
 * WebPMux, on two small embedded WebP files and temporary paths deleted in Dispose. The Chunks
 * helper walks the RIFF chunk list and checks the RIFF size and pad bytes, so each test can assert
 * the chunk order, the VP8X header fields and that the image chunk's payload is copied unchanged.
 * Further checks cover clamping and clearing of the rating, well-formed XMP after several edits,
 * keeping unknown chunks, and leaving non-WebP data untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class WebPMetadataTests : IDisposable
    {
        // Lossless 400x300 picture of one colour, alpha_is_used set.
        private static readonly byte[] LosslessWebP = Hex(
            "5249464618000000574542505650384c0c0000002f8fc14a102848ff0b51c000");

        // Lossy 300x2 picture of one colour.
        private static readonly byte[] LossyWebP = Hex(
            "5249464644000000574542505650382038000000b003009d012a2c0102003f71b8d764b4af2ba721a802902e0969" +
            "00000f473870e1c3870e1ae000f18fdef4b5c35ffeb5cad5a38000000000");

        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".webp");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void Rating_IsStoredInXmpOfAWellFormedContainer()
        {
            File.WriteAllBytes(path, LosslessWebP);

            Assert.True(ImageMetadata.SetRating(path, 3));
            Assert.Equal(3, ImageMetadata.GetRating(path));

            byte[] data = File.ReadAllBytes(path);
            var chunks = Chunks(data);
            // A simple lossless file has no VP8X chunk, so adding XMP must put VP8X first, keep
            // VP8L and append the XMP chunk.
            Assert.Equal(new[] { "VP8X", "VP8L", "XMP " }, chunks.Select(c => c.Key));
            byte[] vp8x = Payload(data, chunks[0]);
            // Among the VP8X flags 0x04 marks XMP and 0x10 alpha, so the alpha use of the source
            // must carry over.
            Assert.Equal(0x04 | 0x10, vp8x[0]);
            // Canvas width and height are stored as 24-bit little-endian values minus one, so 400
            // by 300 gives 399 and 299.
            Assert.Equal(399, vp8x[4] | vp8x[5] << 8 | vp8x[6] << 16);
            Assert.Equal(299, vp8x[7] | vp8x[8] << 8 | vp8x[9] << 16);
            // The 12-byte RIFF header plus the 8-byte chunk header put the source's VP8L payload
            // at offset 20, and that payload must come through byte for byte.
            Assert.Equal(LosslessWebP.Skip(20), Payload(data, chunks[1]));

            Assert.True(ImageMetadata.SetRating(path, 7));
            // A rating of 7 is expected to read back as 5.
            Assert.Equal(5, ImageMetadata.GetRating(path));

            Assert.True(ImageMetadata.SetRating(path, 0));
            Assert.Equal(0, ImageMetadata.GetRating(path));
            // The XMP chunk remains after clearing but must hold no rating.
            Assert.DoesNotContain("xmp:Rating", Encoding.UTF8.GetString(WebPMux.GetXmp(File.ReadAllBytes(path))));
        }

        [Fact]
        public void Favorite_IsAddedToAndRemovedFromXmp()
        {
            const string mark = "<TalneTor:Favorite>1</TalneTor:Favorite>";
            File.WriteAllBytes(path, LosslessWebP);

            Assert.True(ImageMetadata.SetFavoriteMetadata(path, true));
            Assert.Contains(mark, Encoding.UTF8.GetString(WebPMux.GetXmp(File.ReadAllBytes(path))));

            // A rating added to the favourite's packet, which declares no xmp prefix, stays well-formed XMP.
            Assert.True(ImageMetadata.SetRating(path, 3));
            var doc = new XmlDocument();
            // XmlDocument rejects an undeclared prefix, and looking Rating up by namespace URI
            // shows the added element's prefix was bound to that URI.
            doc.LoadXml(Encoding.UTF8.GetString(WebPMux.GetXmp(File.ReadAllBytes(path))));
            Assert.Equal("3", doc.GetElementsByTagName("Rating", "http://ns.adobe.com/xap/1.0/")[0].InnerText);

            Assert.True(ImageMetadata.SetFavoriteMetadata(path, false));
            Assert.DoesNotContain(mark, Encoding.UTF8.GetString(WebPMux.GetXmp(File.ReadAllBytes(path))));
        }

        [Fact]
        public void SetXmp_ExtendsLossyFile_PadsOddChunk_ReplacesInPlace_KeepsUnknownChunks()
        {
            // The lossy file followed by an unknown chunk.
            byte[] simple = LossyWebP.Concat(Encoding.ASCII.GetBytes("ABCD")).Concat(new byte[] { 2, 0, 0, 0, 7, 8 }).ToArray();
            // Sets the RIFF size field to the total length minus 8 after the 10-byte chunk ABCD,
            // with its 2-byte payload, has been appended.
            BitConverter.GetBytes(simple.Length - 8).CopyTo(simple, 4);

            // The 3-byte XMP payload has an odd size, so its chunk needs one pad byte, which
            // Chunks checks.
            byte[] data = WebPMux.SetXmp(simple, Encoding.ASCII.GetBytes("abc"));
            var chunks = Chunks(data);
            Assert.Equal(new[] { "VP8X", "VP8 ", "XMP ", "ABCD" }, chunks.Select(c => c.Key));
            byte[] vp8x = Payload(data, chunks[0]);
            // Only the XMP flag is expected here, and 300 by 2 is stored as 299 and 1.
            Assert.Equal(0x04, vp8x[0]);
            Assert.Equal(299, vp8x[4] | vp8x[5] << 8 | vp8x[6] << 16);
            Assert.Equal(1, vp8x[7] | vp8x[8] << 8 | vp8x[9] << 16);
            Assert.Equal(LossyWebP.Skip(20), Payload(data, chunks[1]));
            Assert.Equal(new byte[] { 7, 8 }, Payload(data, chunks[3]));

            // A second SetXmp must replace the XMP chunk where it stands instead of adding
            // another; the 2-byte payload needs no pad.
            data = WebPMux.SetXmp(data, Encoding.ASCII.GetBytes("de"));
            chunks = Chunks(data);
            Assert.Equal(new[] { "VP8X", "VP8 ", "XMP ", "ABCD" }, chunks.Select(c => c.Key));
            Assert.Equal(Encoding.ASCII.GetBytes("de"), WebPMux.GetXmp(data));
        }

        [Fact]
        public void NonWebPData_IsRejectedAndLeftUnchanged()
        {
            // A RIFF header with a form type other than WEBP: GetXmp must throw
            // InvalidDataException, and ImageMetadata must fail without writing.
            byte[] junk = Encoding.ASCII.GetBytes("RIFF\u0004\0\0\0AVI not a picture");
            File.WriteAllBytes(path, junk);

            Assert.Throws<InvalidDataException>(() => WebPMux.GetXmp(junk));
            Assert.False(ImageMetadata.SetRating(path, 3));
            Assert.Equal(0, ImageMetadata.GetRating(path));
            Assert.Equal(junk, File.ReadAllBytes(path));
        }

        // Lists the chunks (FourCC, payload offset, size), checking the RIFF size and each chunk's pad byte.
        private static List<KeyValuePair<string, int[]>> Chunks(byte[] data)
        {
            Assert.Equal("RIFFWEBP", Encoding.ASCII.GetString(data, 0, 4) + Encoding.ASCII.GetString(data, 8, 4));
            Assert.Equal(data.Length - 8, BitConverter.ToInt32(data, 4));
            var chunks = new List<KeyValuePair<string, int[]>>();
            int pos = 12;
            while (pos < data.Length)
            {
                int size = BitConverter.ToInt32(data, pos + 4);
                chunks.Add(new KeyValuePair<string, int[]>(Encoding.ASCII.GetString(data, pos, 4), new[] { pos + 8, size }));
                // A payload of odd size is followed by one pad byte, so a 3-byte chunk advances 8
                // + 3 + 1 = 12 bytes.
                pos += 8 + size + (size & 1);
            }
            // Ending exactly at the end of the data shows every size and pad byte added up.
            Assert.Equal(data.Length, pos);
            return chunks;
        }

        private static byte[] Payload(byte[] data, KeyValuePair<string, int[]> chunk)
        {
            return data.Skip(chunk.Value[0]).Take(chunk.Value[1]).ToArray();
        }

        private static byte[] Hex(string hex)
        {
            // Reads two hex digits per byte; the test strings have even length.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}

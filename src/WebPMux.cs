using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Reads and replaces the XMP chunk of a WebP (RIFF) file.
    /// </summary>
    internal static class WebPMux
    {
        // Chunks that come before XMP in an extended file.
        private static readonly string[] KnownChunks = { "VP8X", "ICCP", "ANIM", "ANMF", "ALPH", "VP8 ", "VP8L", "EXIF" };

        /// <summary>The payload of the "XMP " chunk, or null when the file has none.</summary>
        public static byte[] GetXmp(byte[] webp)
        {
            foreach (var chunk in ReadChunks(webp))
            {
                if (chunk.Key == "XMP ") return chunk.Value;
            }
            return null;
        }

        /// <summary>A new file with the XMP chunk replaced or added; a simple file becomes extended.</summary>
        public static byte[] SetXmp(byte[] webp, byte[] xmp)
        {
            var chunks = ReadChunks(webp);
            if (chunks.Count == 0) throw new InvalidDataException("WebP file has no chunks.");

            if (chunks[0].Key != "VP8X")
            {
                chunks.Insert(0, new KeyValuePair<string, byte[]>("VP8X", CreateVp8x(chunks[0])));
            }
            chunks[0].Value[0] |= 0x04;

            int xmpIndex = chunks.FindIndex(c => c.Key == "XMP ");
            if (xmpIndex >= 0)
            {
                chunks[xmpIndex] = new KeyValuePair<string, byte[]>("XMP ", xmp);
            }
            else
            {
                // The XMP chunk follows the image data and EXIF, ahead of unknown chunks.
                int insertAt = chunks.FindLastIndex(c => Array.IndexOf(KnownChunks, c.Key) >= 0) + 1;
                chunks.Insert(insertAt, new KeyValuePair<string, byte[]>("XMP ", xmp));
            }

            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(0u);
                writer.Write(Encoding.ASCII.GetBytes("WEBP"));
                foreach (var chunk in chunks)
                {
                    writer.Write(Encoding.ASCII.GetBytes(chunk.Key));
                    writer.Write((uint)chunk.Value.Length);
                    writer.Write(chunk.Value);
                    if ((chunk.Value.Length & 1) != 0) writer.Write((byte)0);
                }
                ms.Position = 4;
                writer.Write((uint)(ms.Length - 8));
            }
            return ms.ToArray();
        }

        private static List<KeyValuePair<string, byte[]>> ReadChunks(byte[] webp)
        {
            if (webp == null || webp.Length < 12 ||
                Encoding.ASCII.GetString(webp, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(webp, 8, 4) != "WEBP")
            {
                throw new InvalidDataException("Not a RIFF/WEBP file.");
            }

            // Bytes past the RIFF size are not part of the file.
            long end = Math.Min(webp.Length, 8L + BitConverter.ToUInt32(webp, 4));
            var chunks = new List<KeyValuePair<string, byte[]>>();
            long pos = 12;
            while (pos + 8 <= end)
            {
                string fourCC = Encoding.ASCII.GetString(webp, (int)pos, 4);
                uint size = BitConverter.ToUInt32(webp, (int)pos + 4);
                if (pos + 8 + size > end) throw new InvalidDataException("WebP chunk '" + fourCC + "' is truncated.");

                byte[] payload = new byte[size];
                Buffer.BlockCopy(webp, (int)pos + 8, payload, 0, (int)size);
                chunks.Add(new KeyValuePair<string, byte[]>(fourCC, payload));
                pos += 8 + size + (size & 1);
            }
            return chunks;
        }

        /// <summary>VP8X payload for a simple file, with the canvas size (and alpha) of its bitstream.</summary>
        private static byte[] CreateVp8x(KeyValuePair<string, byte[]> image)
        {
            byte[] data = image.Value;
            int width, height;
            bool alpha = false;

            if (image.Key == "VP8 " && data.Length >= 10 && data[3] == 0x9D && data[4] == 0x01 && data[5] == 0x2A)
            {
                width = BitConverter.ToUInt16(data, 6) & 0x3FFF;
                height = BitConverter.ToUInt16(data, 8) & 0x3FFF;
            }
            else if (image.Key == "VP8L" && data.Length >= 5 && data[0] == 0x2F)
            {
                uint bits = BitConverter.ToUInt32(data, 1);
                width = (int)(bits & 0x3FFF) + 1;
                height = (int)((bits >> 14) & 0x3FFF) + 1;
                alpha = ((bits >> 28) & 1) != 0;
            }
            else
            {
                throw new InvalidDataException("WebP file starts with neither VP8X nor a VP8/VP8L bitstream.");
            }

            byte[] vp8x = new byte[10];
            if (alpha) vp8x[0] = 0x10;
            WriteUInt24(vp8x, 4, width - 1);
            WriteUInt24(vp8x, 7, height - 1);
            return vp8x;
        }

        private static void WriteUInt24(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
        }
    }
}

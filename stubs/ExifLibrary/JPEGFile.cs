// Stand-in for the ExifLibNet package (namespace ExifLibrary): opens a JPEG, lists its segments and
// Exif properties and saves them back. Own code written from the calls in ImageMetadata.cs.
using System;
using System.Collections.Generic;
using System.IO;

namespace ExifLibrary
{
    public enum JPEGMarker : byte
    {
        SOI = 0xD8,
        EOI = 0xD9,
        SOS = 0xDA,
        APP0 = 0xE0,
        APP1 = 0xE1
    }

    public class JPEGSection
    {
        internal JPEGSection(JPEGMarker marker, byte[] header)
        {
            Marker = marker;
            Header = header;
            EntropyData = new byte[0];
        }

        public JPEGMarker Marker { get; private set; }

        /// <summary>The segment's payload, without marker and length.</summary>
        public byte[] Header { get; set; }

        // After SOS (or a lone EOI): the rest of the file, kept byte for byte.
        internal byte[] EntropyData { get; set; }
    }

    public class ImageFile
    {
        internal ImageFile()
        {
        }

        public static ImageFile FromFile(string fileName)
        {
            // Every file is parsed as a JPEG here, so any other format throws
            // InvalidDataException; ExifLibNet's FromFile also opens other image formats such as
            // TIFF and PNG.
            return new JPEGFile(File.ReadAllBytes(fileName));
        }
    }

    public class JPEGFile : ImageFile
    {
        private static readonly byte[] ExifPrefix = { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };

        private readonly bool bigEndian;
        private readonly byte[] thumbnail;
        private JPEGSection exifSection;

        internal JPEGFile(byte[] data)
        {
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                throw new InvalidDataException("Not a JPEG file.");

            Sections = new List<JPEGSection>();
            Properties = new ExifPropertyCollection();
            Sections.Add(new JPEGSection(JPEGMarker.SOI, new byte[0]));

            int pos = 2;
            while (true)
            {
                if (pos >= data.Length || data[pos] != 0xFF)
                    throw new InvalidDataException("JPEG marker expected at " + pos + ".");
                while (pos < data.Length && data[pos] == 0xFF) pos++;
                if (pos >= data.Length)
                    throw new InvalidDataException("JPEG ends inside a marker.");
                var marker = (JPEGMarker)data[pos++];

                if (marker == JPEGMarker.EOI)
                {
                    var end = new JPEGSection(marker, new byte[0]);
                    end.EntropyData = Slice(data, pos, data.Length - pos);
                    Sections.Add(end);
                    break;
                }

                if (pos + 2 > data.Length)
                    throw new InvalidDataException("JPEG ends inside a segment length.");
                int length = (data[pos] << 8) | data[pos + 1];
                if (length < 2 || pos + length > data.Length)
                    throw new InvalidDataException("JPEG segment overruns the file.");
                var section = new JPEGSection(marker, Slice(data, pos + 2, length - 2));
                pos += length;
                Sections.Add(section);

                if (marker == JPEGMarker.SOS)
                {
                    section.EntropyData = Slice(data, pos, data.Length - pos);
                    break;
                }
                if (marker == JPEGMarker.APP1 && exifSection == null && StartsWith(section.Header, ExifPrefix))
                {
                    exifSection = section;
                    byte[] tiff = Slice(section.Header, ExifPrefix.Length, section.Header.Length - ExifPrefix.Length);
                    ExifBlock.Read(tiff, Properties, out bigEndian, out thumbnail);
                }
            }
        }

        public ExifPropertyCollection Properties { get; private set; }

        public List<JPEGSection> Sections { get; private set; }

        public void Save(string fileName)
        {
            if (exifSection == null && Properties.Count > 0)
            {
                int index = 1;
                while (index < Sections.Count && Sections[index].Marker == JPEGMarker.APP0) index++;
                exifSection = new JPEGSection(JPEGMarker.APP1, null);
                Sections.Insert(index, exifSection);
            }
            if (exifSection != null)
            {
                byte[] tiff = ExifBlock.Write(Properties, thumbnail, bigEndian);
                var header = new byte[ExifPrefix.Length + tiff.Length];
                Buffer.BlockCopy(ExifPrefix, 0, header, 0, ExifPrefix.Length);
                Buffer.BlockCopy(tiff, 0, header, ExifPrefix.Length, tiff.Length);
                exifSection.Header = header;
            }

            using (var output = new MemoryStream())
            {
                foreach (var section in Sections)
                {
                    output.WriteByte(0xFF);
                    output.WriteByte((byte)section.Marker);
                    if (section.Marker != JPEGMarker.SOI && section.Marker != JPEGMarker.EOI)
                    {
                        int length = section.Header.Length + 2;
                        if (length > 0xFFFF)
                            throw new InvalidOperationException("JPEG segment " + section.Marker + " is longer than 65535 bytes.");
                        output.WriteByte((byte)(length >> 8));
                        output.WriteByte((byte)length);
                    }
                    output.Write(section.Header, 0, section.Header.Length);
                    output.Write(section.EntropyData, 0, section.EntropyData.Length);
                }
                File.WriteAllBytes(fileName, output.ToArray());
            }
        }

        internal static byte[] Slice(byte[] data, long offset, long length)
        {
            if (offset < 0 || length < 0 || offset + length > data.Length)
                throw new InvalidDataException("Data offset out of range.");
            var result = new byte[length];
            Buffer.BlockCopy(data, (int)offset, result, 0, (int)length);
            return result;
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i]) return false;
            }
            return true;
        }
    }
}

// Stand-in for the ExifLibNet package (namespace ExifLibrary): reads and writes the TIFF block of a
// JPEG's Exif APP1 segment. Own code written from the calls in ImageMetadata.cs.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExifLibrary
{
    internal static class ExifBlock
    {
        private const int Ifd0 = 0, Ifd1 = 4;
        private const ushort ThumbnailOffset = 513, ThumbnailLength = 514;

        // Parent IFD, pointer tag, child IFD: Exif and GPS from IFD0, Interoperability from Exif.
        private static readonly int[,] Pointers = { { 0, 34665, 1 }, { 0, 34853, 2 }, { 1, 40965, 3 } };

        // Bytes per value of TIFF types 1..12.
        private static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };

        private class Entry
        {
            public ushort Tag, Type;
            public uint Count;
            public byte[] Data;
            public int Child = -1;
        }

        internal static void Read(byte[] tiff, ExifPropertyCollection properties, out bool bigEndian, out byte[] thumbnail)
        {
            if (tiff.Length < 8 || tiff[0] != tiff[1] || (tiff[0] != 'I' && tiff[0] != 'M'))
                throw new InvalidDataException("Exif data without a TIFF header.");
            bigEndian = tiff[0] == 'M';
            thumbnail = null;

            uint next = ReadIfd(tiff, bigEndian, Ifd0, Get(tiff, 4, 4, bigEndian), properties, ref thumbnail);
            if (next != 0)
                ReadIfd(tiff, bigEndian, Ifd1, next, properties, ref thumbnail);
        }

        private static uint ReadIfd(byte[] tiff, bool big, int ifd, uint offset, ExifPropertyCollection properties, ref byte[] thumbnail)
        {
            long thumbOffset = -1, thumbLength = -1;
            uint count = Get(tiff, offset, 2, big);
            for (uint i = 0; i < count; i++)
            {
                long e = offset + 2 + 12L * i;
                ushort tag = (ushort)Get(tiff, e, 2, big);
                ushort type = (ushort)Get(tiff, e + 2, 2, big);
                uint n = Get(tiff, e + 4, 4, big);
                if (type == 0 || type >= TypeSizes.Length) continue;

                int child = ChildOf(ifd, tag);
                if (child >= 0)
                {
                    ReadIfd(tiff, big, child, Get(tiff, e + 8, 4, big), properties, ref thumbnail);
                    continue;
                }
                if (ifd == Ifd1 && tag == ThumbnailOffset)
                {
                    thumbOffset = Get(tiff, e + 8, 4, big);
                    continue;
                }
                if (ifd == Ifd1 && tag == ThumbnailLength)
                {
                    thumbLength = Get(tiff, e + 8, 4, big);
                    continue;
                }

                long size = (long)n * TypeSizes[type];
                long at = size <= 4 ? e + 8 : Get(tiff, e + 8, 4, big);
                byte[] data = JPEGFile.Slice(tiff, at, size);
                properties.Add(new ExifProperty((ExifTag)(ifd * 100000 + tag), type, n, data, big));
            }
            if (thumbOffset >= 0 && thumbLength >= 0)
                thumbnail = JPEGFile.Slice(tiff, thumbOffset, thumbLength);
            return Get(tiff, offset + 2 + 12L * count, 4, big);
        }

        internal static byte[] Write(ExifPropertyCollection properties, byte[] thumbnail, bool big)
        {
            var buffer = new List<byte> { big ? (byte)'M' : (byte)'I', big ? (byte)'M' : (byte)'I' };
            Put(buffer, 42, 2, big);
            Put(buffer, 8, 4, big);
            int next = WriteIfd(buffer, properties, Ifd0, thumbnail, big);
            if (HasContent(properties, Ifd1, thumbnail))
            {
                Patch(buffer, next, (uint)buffer.Count, big);
                WriteIfd(buffer, properties, Ifd1, thumbnail, big);
            }
            return buffer.ToArray();
        }

        // Writes the IFD, its out-of-line values and its sub-IFDs; returns where its next-IFD link is.
        private static int WriteIfd(List<byte> buffer, ExifPropertyCollection properties, int ifd, byte[] thumbnail, bool big)
        {
            var entries = new List<Entry>();
            foreach (var p in properties.Where(p => p.Ifd == ifd))
            {
                var entry = new Entry { Tag = p.Number };
                entry.Data = p.Encode(big, out entry.Type, out entry.Count);
                entries.Add(entry);
            }
            for (int i = 0; i < Pointers.GetLength(0); i++)
            {
                if (Pointers[i, 0] == ifd && HasContent(properties, Pointers[i, 2], thumbnail))
                    entries.Add(new Entry { Tag = (ushort)Pointers[i, 1], Type = 4, Count = 1, Data = new byte[4], Child = Pointers[i, 2] });
            }
            Entry thumbEntry = null;
            if (ifd == Ifd1 && thumbnail != null)
            {
                thumbEntry = new Entry { Tag = ThumbnailOffset, Type = 4, Count = 1, Data = new byte[4] };
                entries.Add(thumbEntry);
                var length = new List<byte>();
                Put(length, (uint)thumbnail.Length, 4, big);
                entries.Add(new Entry { Tag = ThumbnailLength, Type = 4, Count = 1, Data = length.ToArray() });
            }
            entries = entries.OrderBy(x => x.Tag).ToList();

            int start = buffer.Count;
            int dataAt = start + 2 + 12 * entries.Count + 4;
            var positions = new Dictionary<Entry, int>();
            Put(buffer, (uint)entries.Count, 2, big);
            foreach (var entry in entries)
            {
                Put(buffer, entry.Tag, 2, big);
                Put(buffer, entry.Type, 2, big);
                Put(buffer, entry.Count, 4, big);
                positions[entry] = buffer.Count;
                if (entry.Data.Length <= 4)
                {
                    buffer.AddRange(entry.Data);
                    buffer.AddRange(new byte[4 - entry.Data.Length]);
                }
                else
                {
                    Put(buffer, (uint)dataAt, 4, big);
                    dataAt += (entry.Data.Length + 1) & ~1;
                }
            }
            int nextLink = buffer.Count;
            Put(buffer, 0, 4, big);
            foreach (var entry in entries.Where(x => x.Data.Length > 4))
            {
                buffer.AddRange(entry.Data);
                if (entry.Data.Length % 2 == 1) buffer.Add(0);
            }
            foreach (var entry in entries.Where(x => x.Child >= 0))
            {
                Patch(buffer, positions[entry], (uint)buffer.Count, big);
                WriteIfd(buffer, properties, entry.Child, thumbnail, big);
            }
            if (thumbEntry != null)
            {
                Patch(buffer, positions[thumbEntry], (uint)buffer.Count, big);
                buffer.AddRange(thumbnail);
            }
            return nextLink;
        }

        private static bool HasContent(ExifPropertyCollection properties, int ifd, byte[] thumbnail)
        {
            if (properties.Any(p => p.Ifd == ifd)) return true;
            if (ifd == Ifd1) return thumbnail != null;
            for (int i = 0; i < Pointers.GetLength(0); i++)
            {
                if (Pointers[i, 0] == ifd && HasContent(properties, Pointers[i, 2], thumbnail)) return true;
            }
            return false;
        }

        private static int ChildOf(int ifd, ushort tag)
        {
            for (int i = 0; i < Pointers.GetLength(0); i++)
            {
                if (Pointers[i, 0] == ifd && Pointers[i, 1] == tag) return Pointers[i, 2];
            }
            return -1;
        }

        private static uint Get(byte[] data, long offset, int size, bool big)
        {
            if (offset < 0 || offset + size > data.Length)
                throw new InvalidDataException("Exif offset out of range.");
            uint value = 0;
            for (int i = 0; i < size; i++)
                value |= (uint)data[offset + i] << (8 * (big ? size - 1 - i : i));
            return value;
        }

        private static void Put(List<byte> buffer, uint value, int size, bool big)
        {
            for (int i = 0; i < size; i++)
                buffer.Add((byte)(value >> (8 * (big ? size - 1 - i : i))));
        }

        private static void Patch(List<byte> buffer, int position, uint value, bool big)
        {
            for (int i = 0; i < 4; i++)
                buffer[position + i] = (byte)(value >> (8 * (big ? 3 - i : i)));
        }
    }
}

// Stand-in for the ExifLibNet package (namespace ExifLibrary): Exif tags and properties of a JPEGFile.
// Own code written from the calls in ImageMetadata.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ExifLibrary
{
    /// <summary>
    /// IFD index * 100000 + tag number (IFD0 0, Exif 1, GPS 2, Interoperability 3, IFD1 4);
    /// a tag not named here is that number cast to ExifTag.
    /// </summary>
    public enum ExifTag
    {
        DateTime = 306,
        Rating = 18246,
        RatingPercent = 18249,
        DateTimeOriginal = 136867,
        DateTimeDigitized = 136868
    }

    public class ExifProperty
    {
        private const string DateFormat = "yyyy:MM:dd HH:mm:ss";

        private readonly ushort rawType;
        private readonly uint rawCount;
        private readonly byte[] raw;
        private readonly object original;

        internal ExifProperty(ExifTag tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        // An entry as read: raw holds the value bytes in the file's byte order.
        internal ExifProperty(ExifTag tag, ushort type, uint count, byte[] raw, bool bigEndian)
        {
            Tag = tag;
            rawType = type;
            rawCount = count;
            this.raw = raw;
            original = raw;
            // This stub decodes Value only for a single SHORT Rating or RatingPercent and for
            // ASCII date tags that parse; any other entry keeps its raw bytes as Value, whereas
            // ExifLibNet gives each known Exif type its own typed property class, such as strings
            // for ASCII.
            if ((tag == ExifTag.Rating || tag == ExifTag.RatingPercent) && type == 3 && count == 1)
            {
                original = (ushort)(bigEndian ? raw[0] << 8 | raw[1] : raw[1] << 8 | raw[0]);
            }
            else if ((tag == ExifTag.DateTime || tag == ExifTag.DateTimeOriginal || tag == ExifTag.DateTimeDigitized) && type == 2)
            {
                DateTime date;
                string text = Encoding.ASCII.GetString(raw).TrimEnd('\0', ' ');
                if (System.DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    original = date;
            }
            Value = original;
        }

        public ExifTag Tag { get; private set; }

        /// <summary>ushort for Rating and RatingPercent, DateTime for the dates, else the raw bytes.</summary>
        public object Value { get; set; }

        internal int Ifd
        {
            get { return (int)Tag / 100000; }
        }

        internal ushort Number
        {
            get { return (ushort)((int)Tag % 100000); }
        }

        // An unchanged entry is written back exactly as it was read.
        internal byte[] Encode(bool bigEndian, out ushort type, out uint count)
        {
            if (raw != null && Equals(Value, original))
            {
                type = rawType;
                count = rawCount;
                return raw;
            }
            if (Value is ushort)
            {
                ushort v = (ushort)Value;
                type = 3;
                count = 1;
                return bigEndian ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) };
            }
            if (Value is DateTime)
            {
                type = 2;
                count = 20;
                return Encoding.ASCII.GetBytes(((DateTime)Value).ToString(DateFormat, CultureInfo.InvariantCulture) + "\0");
            }
            throw new InvalidOperationException("Cannot write a " + (Value == null ? "null" : Value.GetType().Name) + " value for Exif tag " + Tag + ".");
        }
    }

    public class ExifPropertyCollection : IEnumerable<ExifProperty>
    {
        private readonly List<ExifProperty> items = new List<ExifProperty>();

        internal ExifPropertyCollection()
        {
        }

        public int Count
        {
            get { return items.Count; }
        }

        public ExifProperty this[int index]
        {
            get { return items[index]; }
        }

        public void Add(ExifTag tag, ushort value)
        {
            items.Add(new ExifProperty(tag, value));
        }

        public void Add(ExifTag tag, DateTime value)
        {
            items.Add(new ExifProperty(tag, value));
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        internal void Add(ExifProperty property)
        {
            items.Add(property);
        }

        public IEnumerator<ExifProperty> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

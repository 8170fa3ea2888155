// Stand-in for the IconLib library's System.Drawing.IconLib.MultiIcon: loads an .ico file
// (BMP/DIB and PNG entries) for the icon editor. Own code written from the editor's calls.
using System.Collections.Generic;
using System.IO;

namespace System.Drawing.IconLib {
    public class MultiIcon {
        private readonly List<SingleIcon> icons = new List<SingleIcon>();

        public SingleIcon this[int index] {
            get { return icons[index]; }
        }

        // Replaces any earlier content with the file's one icon.
        public void Load(string fileName) {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length < 6 || BitConverter.ToUInt16(data, 0) != 0 || BitConverter.ToUInt16(data, 2) != 1)
                throw new InvalidDataException("Not an .ico file: " + fileName);
            int count = BitConverter.ToUInt16(data, 4);
            List<IconImage> images = new List<IconImage>();
            for (int i = 0; i < count; i++) {
                int entry = 6 + 16 * i;
                if (entry + 16 > data.Length)
                    throw new InvalidDataException("Truncated icon directory.");
                int size = BitConverter.ToInt32(data, entry + 8);
                int offset = BitConverter.ToInt32(data, entry + 12);
                if (size <= 0 || offset < 0 || (long)offset + size > data.Length)
                    throw new InvalidDataException("Icon image " + i + " lies outside the file.");
                byte[] image = new byte[size];
                Buffer.BlockCopy(data, offset, image, 0, size);
                images.Add(new IconImage(image));
            }
            icons.Clear();
            icons.Add(new SingleIcon(images));
        }
    }
}

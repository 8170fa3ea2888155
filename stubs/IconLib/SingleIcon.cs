// Stand-in for the IconLib library's System.Drawing.IconLib.SingleIcon: the images of one icon
// in file order. Own code written from the icon editor's calls.
using System.Collections;
using System.Collections.Generic;

namespace System.Drawing.IconLib {
    public class SingleIcon : IEnumerable<IconImage> {
        private readonly List<IconImage> images;

        internal SingleIcon(List<IconImage> images) {
            this.images = images;
        }

        public IEnumerator<IconImage> GetEnumerator() {
            return images.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}

/*
 * Icon editor panel whose list box holds one entry per image size. Each entry keeps a
 * System.Drawing bitmap as its working copy and a frozen WPF image for the thumbnail. OpenFile
 * fills the list from an .ico or a single PNG, and selecting an entry rebuilds the preview from
 * its bitmap. Menu and button handlers append resized copies and reorder, sort or delete entries.
 * Saving gathers the bitmaps in list order and writes them through IconFactory in the format set
 * by AppSettings.IconSaveFormat.
 */
using ImageResizeTest;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing.IconLib;
using System.Drawing;
using WindowsPhotoGalery.Control;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Media.Effects;
using MessageBox = WindowsPhotoGalery.Control.VistaMessageBox;

namespace WindowsPhotoGalery {
    /// <summary>
    /// Logica di interazione per IconEditor.xaml
    /// </summary>
    public partial class IconEditor : UserControl {
        
        /// <summary>
        /// Receives the .ico contents in OpenFile; only its first icon's images become list
        /// entries, and every later edit works on the list rather than on this object.
        /// </summary>
        private MultiIcon mMultiIcon = new MultiIcon();
        /// <summary>
        /// Path last opened or saved as. Save writes back here only when it ends in .ico, and while
        /// it is empty Save does nothing.
        /// </summary>
        private string selectedFileName = "";
        /// <summary>
        /// Scratch reference that each handler reassigns before reading, so it carries no state
        /// from one call to the next.
        /// </summary>
        ListBoxItemsData ListboxObject;

        public IconEditor() {
            InitializeComponent();
        }
        [Serializable]
        public class ListBoxItemsData {
            private ImageSource _ImageData;
            public string Title { get; set; }
            public System.Drawing.Bitmap bmps;
            public string _ImageName;
            public ImageSource ImageData {
                get { return _ImageData; }
                set { _ImageData = value; }
            }
            private int _itemH;
            public int itemH {
                get { return _itemH; }
                set { _itemH = value; }
            }
        }

        /// <summary>
        /// Raised by the close button; the host decides what closing means, and nothing happens
        /// when no handler is attached.
        /// </summary>
        public event EventHandler CloseRequested;

        private void closeBt_Click(object sender, RoutedEventArgs e) {
            if (CloseRequested != null) {
                CloseRequested(this, EventArgs.Empty);
            }
        }

        public void OpenFile(string selectedFile) {
            if (selectedFile == null) return;
            selectedFileName = selectedFile;
            // Cleared before the extension check, so any extension other than .ico or .png leaves
            // an empty list with no selection. The old entries' bitmaps are disposed first.
            foreach (ListBoxItemsData item in lbxIcons.Items) {
                if (item.bmps != null)
                    item.bmps.Dispose();
            }
            lbxIcons.Items.Clear();
            string ext = Path.GetExtension(selectedFile).ToLowerInvariant();
            // ico
            if (ext == ".ico") {
                mMultiIcon.Load(selectedFile);
                // Only mMultiIcon[0], the file's first icon, is listed; each of its images becomes
                // one entry, e.g. a 32x32 image gives Title "32x32" and itemH 32.
                foreach (IconImage iconImage in mMultiIcon[0]) {
                    Bitmap bitmap = iconImage.Icon.ToBitmap();
                    BitmapImage bmp = BitmapToImageSource(bitmap);
                    lbxIcons.Items.Add(new ListBoxItemsData {
                        Title = iconImage.Size.Width + "x" + iconImage.Size.Height,
                        ImageData = bmp,
                        bmps = bitmap, 
                        itemH = iconImage.Size.Height
                    });
                }                
            // png
            } else if (ext == ".png") {
                using (Bitmap bmpOrg = new Bitmap(selectedFile)) {
                    // The kept copy is separate from bmpOrg, which is disposed at the end of the
                    // using block, so the file on disk is not held open by the list entry.
                    Bitmap bmp = new Bitmap(bmpOrg);

                    BitmapImage img = BitmapToImageSource(bmp);
                    lbxIcons.Items.Add(new ListBoxItemsData {
                        Title = bmp.Width + "x" + bmp.Height,
                        ImageData = img,
                        bmps = bmp,
                        itemH = bmp.Height
                    });
                }
            }

            // Setting the index raises SelectionChanged, which fills the preview.
            if (lbxIcons.Items.Count > 0)
                lbxIcons.SelectedIndex = 0;
        }

        /// <summary>
        /// Encodes the bitmap to PNG in memory and decodes it into a WPF image. OnLoad reads every
        /// pixel during EndInit, before the using block disposes the stream. Position is reset
        /// because Save leaves it at the end. Freezing makes the image immutable.
        /// </summary>
        private BitmapImage BitmapToImageSource(Bitmap bitmap) {
            using (MemoryStream memory = new MemoryStream()) {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();
                if (bitmapImage.CanFreeze)
                    bitmapImage.Freeze();
                return bitmapImage;
            }
        }

        private System.Windows.Media.ImageSource CreateResizedImage(System.Windows.Media.ImageSource source, int maxWidth, int maxHeight) {
            if (source == null)
                return null;
            double width = source.Width;
            double height = source.Height;
            if (width <= 0d || height <= 0d)
                return source;
            // Fits the source inside the max box while keeping its aspect ratio, and never
            // enlarges it. For example, 256x128 into 48x48 gives min(0.1875, 0.375) = 0.1875, so
            // the result is 48x24. A 10x10 source gets scale 4.8, which is clamped to 1.
            double scale = Math.Min(maxWidth / width, maxHeight / height);
            if (scale > 1d)
                scale = 1d;
            // Max(1, …) keeps each side at least one pixel: 1000x1 into 16x16 would round the
            // height to 0, and it becomes 1.
            int newWidth = Math.Max(1, (int)Math.Round(width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(height * scale));
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen()) {
                drawingContext.DrawImage(source, new Rect(0d, 0d, newWidth, newHeight));
            }
            // Rendered at 96 DPI, so pixel size equals the DIP size computed above.
            RenderTargetBitmap resizedImage = new RenderTargetBitmap(newWidth, newHeight, 96d, 96d, PixelFormats.Pbgra32);
            resizedImage.Render(drawingVisual);
            if (resizedImage.CanFreeze)
                resizedImage.Freeze();
            return resizedImage;
        }

        /// <summary>
        /// Writes the selected entry's bitmap as a PNG; cancelling the dialog writes nothing.
        /// </summary>
        private void exportPNG_Click(object sender, RoutedEventArgs e) {
            if (lbxIcons.SelectedIndex < 0) return;
            ListboxObject = (ListBoxItemsData)lbxIcons.Items[lbxIcons.SelectedIndex];
            if (ListboxObject.bmps == null) return;
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.FileName = LanguageManager.Get("dialogIconFN") + "_PNG";
            saveFileDialog.DefaultExt = ".png";
            saveFileDialog.Filter = LanguageManager.Get("dialogPNGFilter") + " (.png)|*.png";
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                ListboxObject.bmps.Save(saveFileDialog.FileName, ImageFormat.Png);
            }
        }

        private void lbxIcons_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectedItem is null after the list is cleared or the selected entry is removed.
            if (lbxIcons.SelectedItem == null) return;
            ListboxObject = (ListBoxItemsData)lbxIcons.SelectedItem;
            if (ListboxObject.bmps == null) return;
            // The preview is rebuilt from bmps instead of reusing the thumbnail's ImageData.
            BitmapImage imgData = BitmapToImageSource(ListboxObject.bmps);
            prewIconImage.Source = imgData;
        }
        
        private void ResizeItem_Click(object sender, RoutedEventArgs e) {
            MenuItem btn = sender as MenuItem;
            if (btn == null) return;
            if (lbxIcons.SelectedItem == null) return;
            // Tag must be an integer string giving the edge length; Tag "48" appends a new "48x48"
            // entry and leaves the source entry unchanged.
            int size = int.Parse(btn.Tag.ToString());
            ListboxObject = (ListBoxItemsData)lbxIcons.SelectedItem;
            if (ListboxObject.bmps == null) return;
            System.Drawing.Bitmap resized = ImageResizeTest.IMGResize.Resize(ListboxObject.bmps, size, size);
            BitmapImage imgData = BitmapToImageSource(resized);
            lbxIcons.Items.Add(new ListBoxItemsData {
                Title = size + "x" + size,
                ImageData = imgData,
                bmps = resized,
                itemH = size
            });
            // Selecting the appended entry shows it in the preview.
            lbxIcons.SelectedIndex = lbxIcons.Items.Count - 1;
            lbxIcons.ScrollIntoView(lbxIcons.SelectedItem);
        }

        /// <summary>
        /// Returns false without touching the file when there are no entries or every bmps is null.
        /// Otherwise FileMode.Create replaces any existing file, and the list order becomes the
        /// image order. "DIB" selects SaveDibsAsIcon, "PNG" selects SavePngsAsIcon, and any other
        /// value selects SaveAutoAsIcon. Exceptions propagate after the using block closes the
        /// stream.
        /// </summary>
        private bool SaveIcon(string fileName) {
            if (lbxIcons.Items.Count == 0) return false;
            List<System.Drawing.Bitmap> iconImages = new List<System.Drawing.Bitmap>();
            foreach (ListBoxItemsData item in lbxIcons.Items) {
                if (item.bmps != null)
                    iconImages.Add(item.bmps);
            }
            if (iconImages.Count == 0) return false;

            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write)) {
                if (AppSettings.IconSaveFormat == "DIB") {
                    IconFactory.SaveDibsAsIcon(iconImages, stream);
                } else if (AppSettings.IconSaveFormat == "PNG") {
                    IconFactory.SavePngsAsIcon(iconImages, stream);
                } else {
                    IconFactory.SaveAutoAsIcon(iconImages, stream);
                }
            }
            return true;
        }

        private void saveIconBt_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrEmpty(selectedFileName)) return;
            // Case-insensitive check; a file opened as PNG goes through Save As so the PNG itself
            // is not overwritten with icon data.
            if (!Path.GetExtension(selectedFileName).Equals(".ico", StringComparison.OrdinalIgnoreCase)) {
                saveAsIconBt_Click(sender, e);
                return;
            }
            if (SaveIcon(selectedFileName)) {
                WindowsPhotoGalery.Control.VistaMessageBox.Show(LanguageManager.Get("dialogIconSave"), "Windows Photo Gallery", MessageBoxButton.OK, MessageBoxImage.Asterisk, WindowsPhotoGalery.Control.WPFTaskDialog.TitleIcons.Info);
            }
        }

        private void saveAsIconBt_Click(object sender, RoutedEventArgs e) {
            if (lbxIcons.Items.Count == 0) return;
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.FileName = LanguageManager.Get("dialogIconFN");
            saveFileDialog.DefaultExt = ".ico";
            saveFileDialog.Filter = LanguageManager.Get("dialogIconFilter") + " (.ico)|*.ico";
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            if (SaveIcon(saveFileDialog.FileName)) {
                // Updated only after a successful write, so a later Save targets the new file.
                selectedFileName = saveFileDialog.FileName;
                WindowsPhotoGalery.Control.VistaMessageBox.Show(LanguageManager.Get("dialogIconSave"), "Windows Photo Gallery", MessageBoxButton.OK, MessageBoxImage.Asterisk, WindowsPhotoGalery.Control.WPFTaskDialog.TitleIcons.Info);
            }
        }

        private void moveUpBt_Click(object sender, RoutedEventArgs e) {
            int index = lbxIcons.SelectedIndex;
            // Returns when nothing is selected (-1) or the first entry is selected. Otherwise the
            // entry is removed and reinserted one slot higher: index 2 moves to 1 and stays
            // selected.
            if (index <= 0) return;
            object item = lbxIcons.Items[index];
            lbxIcons.Items.RemoveAt(index);
            lbxIcons.Items.Insert(index - 1, item);
            lbxIcons.SelectedIndex = index - 1;
            lbxIcons.ScrollIntoView(item);
        }

        private void moveDownBt_Click(object sender, RoutedEventArgs e) {
            int index = lbxIcons.SelectedIndex;
            // Returns when nothing is selected or the last entry is selected.
            if (index < 0 || index >= lbxIcons.Items.Count - 1) return;
            object item = lbxIcons.Items[index];
            lbxIcons.Items.RemoveAt(index);
            lbxIcons.Items.Insert(index + 1, item);
            lbxIcons.SelectedIndex = index + 1;
            lbxIcons.ScrollIntoView(item);
        }
        
        private void autoSortBt_Click(object sender, RoutedEventArgs e) {
            if (lbxIcons.Items.Count < 2) return;
            // Orders by itemH, largest first: heights 16, 256, 32 become 256, 32, 16.
            // OrderByDescending is stable, so entries of equal height keep their relative order.
            var sortedItems = lbxIcons.Items.Cast<ListBoxItemsData>().OrderByDescending(x => x.itemH).ToList();
            lbxIcons.Items.Clear();
            foreach (ListBoxItemsData item in sortedItems) {
                lbxIcons.Items.Add(item);
            }
            if (lbxIcons.Items.Count > 0)
                lbxIcons.SelectedIndex = 0;
        }

        /// <summary>
        /// Disposes the bitmap before removing the entry. The selection stays at the same index,
        /// clamped to the new last entry: deleting index 3 of 4 entries selects index 2. An emptied
        /// list clears the preview.
        /// </summary>
        private void delIconBt_Click(object sender, RoutedEventArgs e) {
            if (lbxIcons.SelectedItem == null) return;
            int index = lbxIcons.SelectedIndex;
            ListBoxItemsData item = (ListBoxItemsData)lbxIcons.SelectedItem;
            if (item.bmps != null) {
                item.bmps.Dispose();
                item.bmps = null;
            }
            lbxIcons.Items.Remove(item);
            if (lbxIcons.Items.Count > 0) {
                if (index >= lbxIcons.Items.Count)
                    index = lbxIcons.Items.Count - 1;
                lbxIcons.SelectedIndex = index;
                lbxIcons.ScrollIntoView(lbxIcons.SelectedItem);
            } else {
                prewIconImage.Source = null;
            }
        }

    }
}

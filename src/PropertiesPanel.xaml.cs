/*
 * Shows a side panel for one image: a scaled preview with reflection, shadow and 3D plane, plus
 * the file's name, date, time, size, star rating and GPS coordinates, with inline editors for the
 * name, date, time and rating. The panel never changes the file itself. Each edit is raised as an
 * event, and for rename, date and time the handler reports back through a Success flag that
 * decides whether the editor closes or stays open for another try. The host must fill the public
 * fileName, filePath, fileDate, fileTime and fileInfo fields before assigning PreviewImage, whose
 * setter copies them into labels and reads GPS data from filePath. Opening the date editor closes
 * the time editor, and opening the time editor closes the date editor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WindowsPhotoGalery.Control;

namespace WindowsPhotoGalery
{
    public partial class PropertiesPanel : UserControl
    {
        #region CloseRequested
        /// <summary>
        /// closeBt_Click only raises this event; hiding the panel is left to the subscriber.
        /// </summary>
        public event EventHandler CloseRequested; // ВЫНОСИМ СОБЫТИЕ ИЗ связанного файл обработки
        #endregion

        #region RatingChanged
        // Событие изменения рейтинга
        public class RatingChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Comes from the clicked star button's Tag, so unlike SetRating it is not clamped to
            /// 0..5.
            /// </summary>
            public int Rating { get; private set; }
            public RatingChangedEventArgs(int rating)
            {
                Rating = rating;
            }
        }

        /// <summary>
        /// Raised only by a star click; SetRating updates the stars without raising it.
        /// </summary>
        public event EventHandler<RatingChangedEventArgs> RatingChanged;
        #endregion

        #region RenameRequested
        // Событие переименования файла
        public class FileRenameEventArgs : EventArgs
        {
            /// <summary>
            /// The trimmed editor text, already checked for forbidden characters and a trailing dot
            /// or space; it has no extension unless the user typed one.
            /// </summary>
            public string NewName { get; private set; }
            /// <summary>
            /// Starts false; the handler must set it to true or the name editor stays open.
            /// </summary>
            public bool Success { get; set; }
            public FileRenameEventArgs(string newName)
            {
                NewName = newName;
            }
        }
        public event EventHandler<FileRenameEventArgs> RenameRequested;
        #endregion

        #region RatingDeleteRequested
        // Событие удаления рейтинга
        public event EventHandler RatingDeleteRequested;
        #endregion

        #region .ctor

        // Различная информация о файле
        public string fileName, filePath, fileDate, fileTime, fileInfo;

        // Проерка, нужно ли просто закрыть редактор или нажата кнопка Закрыть
        private bool isEditingFileName;
        
        // Координаты объекта
        private double gpsLatitude = 0;
        /// <summary>
        /// Kept separately from the text boxes so OpenGpsMap and the copy button can format them
        /// again; zero is also what ClearGpsCoordinates leaves, which is why copying checks the
        /// pane's visibility rather than these values.
        /// </summary>
        private double gpsLongitude = 0;

        // Переменные рейтинга изображения
        int currentRating = 0;

        public PropertiesPanel()
        {           
            InitializeComponent();
        }
        /// <summary>
        /// Clamps the value, so 7 becomes 5 and -1 becomes 0, then redraws the stars without
        /// raising RatingChanged. UpdateLayout comes first so the star buttons have built their
        /// templates; until then FindVisualChild finds no Image and those stars are skipped.
        /// </summary>
        public void SetRating(int rating)
        {
            if (rating < 0) { rating = 0; }
            if (rating > 5) { rating = 5; }
            currentRating = rating;
            this.UpdateLayout();
            UpdateStars(currentRating, false);
        }

        #endregion

        #region CloseRequested_2
        /// <summary>
        /// The null check skips raising the event when nothing is subscribed.
        /// </summary>
        private void closeBt_Click(object sender, RoutedEventArgs e)
        {
            if (CloseRequested != null)
                CloseRequested(this, EventArgs.Empty);
        }
        #endregion

        #region Preview
        public ImageSource PreviewImage
        {
            get { return previewImage.Source; }
            set
            {
                previewImage.Source = value;
                // For a source that is not a bitmap, the image is still shown, but sizing, labels
                // and GPS are not updated.
                BitmapSource source = value as BitmapSource;
                if (source == null)
                    return;

                double targetWidth = 110,
                       targetHeight = 80;

                // Fits the image into a 110x80 box, keeping its proportions. For example,
                // 4000x3000 gives ratios 0.0275 and 0.0267, so the smaller one is used and the
                // preview is 106.7x80; 3000x4000 gives 60x80.
                double widthRatio  = targetWidth / source.PixelWidth;
                double heightRatio = targetHeight / source.PixelHeight;
                double ratio       = Math.Min(widthRatio, heightRatio);

                double imageWidth  = source.PixelWidth * ratio;
                double imageHeight = source.PixelHeight * ratio;

                previewImage.Width     = imageWidth;
                previewImage.Height    = imageHeight;
                // The reflection is 80% of the preview width and sits 6 pixels below the image.
                previewReflection.Width = imageWidth * 0.8;
                previewReflection.Height = 26;
                previewReflection.Margin = new Thickness(0, imageHeight + 6, 0, 0);


                //--------------------------------------------- Тень превью
                double aspect = imageWidth / imageHeight;

                double shadowWidth, shadowTop, shadowLeft;

                // Portrait previews get a narrow shadow placed relative to the image width, and
                // square or landscape previews get a wider one at a fixed left. For example, 60x80
                // gives width 25, top 78 and left 72, while 106.7x80 gives width 80, top 86 and
                // left 96.
                if (imageHeight > imageWidth)
                {                  
                    shadowWidth = 25;
                    shadowTop = 30 + imageHeight * 0.6;
                    shadowLeft = imageWidth * 1.2;
                }
                else
                {
                    shadowWidth = 80;
                    shadowTop = 30 + imageHeight * 0.7;
                    shadowLeft = shadowWidth * 1.2;
                }
               
                previewShadow.Width = shadowWidth;
                previewShadow.Margin = new Thickness(shadowLeft, shadowTop, 0, 0);
                

                // The quad spans 2*aspect by 2 units, so the 3D plane has the preview's
                // proportions; an aspect of 1.333 gives x from -1.333 to 1.333.
                previewMesh.Positions = new Point3DCollection(new[]
                {
                    new Point3D(-aspect, 1,  0),
                    new Point3D( aspect, 1,  0),
                    new Point3D(-aspect,-1,  0),
                    new Point3D( aspect,-1,  0)
                });
                

                // The labels are filled from the public fields here, so those fields must already
                // hold the new file's values when PreviewImage is assigned.
                fileNameLabel.Content = fileName;
                fileDateLabel.Content = fileDate;
                fileTimeLabel.Content = fileTime;
                filesizeLabel.Content = fileInfo;

                // GPS is read from the file at filePath, not from the assigned image source.
                UpdateImageProperties(filePath);
            }
        }
        #endregion

        #region RatingStars
        private void RatingStar_MouseEnter(object sender, MouseEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
                return;
            // Convert.ToInt32 accepts the Tag as a number or as numeric text from XAML; a missing
            // Tag counts as 0.
            int rating = Convert.ToInt32(btn.Tag);
            UpdateStars(rating, true);
        }
        private void RatingStar_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving a star restores the drawing of the committed rating, undoing the hover
            // preview.
            UpdateStars(currentRating, false);
        }
        private void RatingStar_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
                return;

            // Clicking commits the rating locally before announcing it.
            currentRating = Convert.ToInt32(btn.Tag);
            UpdateStars(currentRating, false);

            if(RatingChanged != null)
                RatingChanged(this, new RatingChangedEventArgs(currentRating));
        }
        /// <summary>
        /// Each star's Image is shifted by its margin, choosing filled at 0, hover at -16 or empty
        /// at -32. For example, with rating 3 and hover false, stars tagged 1 to 3 get margin 0 and
        /// stars 4 and 5 get -32; with rating 0 every star is empty.
        /// </summary>
        private void UpdateStars(int rating, bool hover)
        {
            foreach (object obj in ratingPanel.Children)
            {
                Button btn = obj as Button;
                if (btn == null)
                    continue;

                int btnRating = Convert.ToInt32(btn.Tag);

                // The star's Image lives inside the button's template, so it is found through the
                // visual tree rather than by name.
                Image img = FindVisualChild<Image>(btn);
                if (img != null)
                {
                    if (btnRating <= rating)
                    {
                        if (hover)
                            img.Margin = new Thickness(-16, 0, 0, 0); // наведение
                        else
                            img.Margin = new Thickness(0, 0, 0, 0); // залит
                    }
                    else
                    {
                        img.Margin = new Thickness(-32, 0, 0, 0); // пустая
                    }
                }
            }
        }
        /// <summary>
        /// Searches depth first, checking each child before descending into it, and returns the
        /// first match in child order, or null when none exists or the tree has not been built yet.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                T ret = child as T;
                if (ret != null)
                    return ret;

                ret = FindVisualChild<T>(child);
                if (ret != null) return ret;
            }
            return null;
        }


        /// <summary>
        /// Only raises the event; currentRating and the stars change only when the host calls
        /// SetRating.
        /// </summary>
        private void rateDel_bt_Click(object sender, RoutedEventArgs e)
        {
            if (RatingDeleteRequested != null)
                RatingDeleteRequested(this, EventArgs.Empty);
        }
        #endregion

        #region Rename
        private void fileNameBt_Click(object sender, RoutedEventArgs e)
        {
            // A second click while editing, or a click with no file loaded, does nothing.
            if (isEditingFileName)
                return;

            if (string.IsNullOrEmpty(fileName))
                return;

            isEditingFileName = true;
                      
            // The editor shows the name without its extension, so "photo.jpg" appears as "photo"
            // and the whole text is selected for replacing.
            fileNameEditor.Text = Path.GetFileNameWithoutExtension(fileName);            
            fileNameBt.Visibility = Visibility.Hidden;
            fileNameEditor.Visibility = Visibility.Visible;
            fileNameEditor.Focus();
            fileNameEditor.SelectAll();
        }
        private void fileNameEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveFileName();
                // Marking the key handled stops it from being processed further once the editor
                // has acted on it.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelFileName();
                e.Handled = true;
            }
        }
        private void fileNameEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits rather than discards, so clicking elsewhere saves the typed
            // name.
            if (isEditingFileName)
                SaveFileName();
        }
        private void SaveFileName()
        {
            if (!isEditingFileName)
                return;

            string newName = fileNameEditor.Text.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                // Clearing the text counts as cancelling, so the old name is kept.
                CancelFileName();
                return;
            }

            // ---------------------------- ИЗМЕНИТЬ ИМЯ ФАЙЛА
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || newName.EndsWith(".") || newName.EndsWith(" "))
            {
                // The message is shown and the editor stays open with the text, so the name can be
                // corrected.
                MessageBox.Show(LanguageManager.Get("propInvalidFile"), "WindowsPhotoGalery", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (RenameRequested == null)
                return;

            // Success defaults to false, so a handler that does nothing leaves the editor open.
            FileRenameEventArgs args = new FileRenameEventArgs(newName);
            RenameRequested(this, args);

            if (!args.Success)
                return;

            CancelFileName();
        }
        /// <summary>
        /// Also serves as the close step after a successful rename; the text is not restored
        /// because fileNameBt_Click refills it on the next open.
        /// </summary>
        private void CancelFileName()
        {
            isEditingFileName = false;
            fileNameEditor.Visibility = Visibility.Hidden;
            fileNameBt.Visibility = Visibility.Visible;
        }
        #endregion

        #region FileDate
        // Обрабатывающий обязан выставить FileDateChangedEventArgs.Success = true,
        // иначе редактор даты не закроется.
        public class FileDateChangedEventArgs : EventArgs
        {
            public DateTime NewDate { get; private set; }
            public bool Success { get; set; }
            public FileDateChangedEventArgs(DateTime newDate)
            {
                NewDate = newDate;
                Success = false;
            }
        }

        /// <summary>
        /// NewDate always has its time part cut off by SaveFileDate.
        /// </summary>
        public event EventHandler<FileDateChangedEventArgs> FileDateChanged;

        // Проверка, идет ли сейчас редактирование даты
        private bool isEditingFileDate = false;
        private DateTime originalFileDate;

        private void fileDateBt_Click(object sender, RoutedEventArgs e)
        {
            // Показать календарь
            if (fileTimeEditor.Visibility == Visibility.Visible)
                CloseTimeEditor();
            // The popup is shut before the editing check, so a repeated click also closes an open
            // calendar.
            fileDateEditor.IsDropDownOpen = false;
            if (isEditingFileDate)
                return;

            DateTime currentDate;
            // The culture name comes from the language resources, so fileDate must be written in
            // that culture's format; if it does not parse, for example when it is empty, the
            // editor does not open.
            if (!DateTime.TryParse(fileDate, CultureInfo.GetCultureInfo(LanguageManager.Get("propCultureInfo")), DateTimeStyles.None, out currentDate))
                return;

            originalFileDate = currentDate;

            isEditingFileDate = true;
            fileDateEditor.SelectedDate = currentDate;
            fileDateBt.Visibility = Visibility.Hidden;
            fileDateEditor.Visibility = Visibility.Visible;
            fileDateEditor.Focus();
        }
        private void fileDateEditor_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// ApplyTemplate forces the template to be built so that PART_Button can be found by name.
        /// If the template resource is missing, the default button stays.
        /// </summary>
        private void fileDateEditor_Loaded(object sender, RoutedEventArgs e)
        {
            var dp = sender as DatePicker;
            if (dp == null) return;

            // Template распарсился? — гарантируем что PART_Button уже создан
            dp.ApplyTemplate();

            // Пробуем найти кнопку в визуальном дереве DatePicker
            var realBtn = dp.Template.FindName("PART_Button", dp) as Button;
            if (realBtn == null) return;

            // Применяем шаблон к реальной кнопке
            var tmpl = TryFindResource("Win7CalendarButtonTemplate") as ControlTemplate;
            if (tmpl != null) realBtn.Template = tmpl;
        }
        private void fileDateEditor_CalendarClosed(object sender, RoutedEventArgs e)
        {
            // Closing the popup saves at once, even without picking a new day, and the handler
            // then gets whatever SelectedDate holds.
            SaveFileDate();
        }
        private void fileDateEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveFileDate();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelFileDate();
                e.Handled = true;
            }
        }
        private void fileDateEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!isEditingFileDate)
                return;

            // Если попап ещё открыт — не закрываем редактор
            if (fileDateEditor.IsDropDownOpen)
                return;

            // Focus passed on to the picker's own text box, as when the editor opens, has not
            // left the editor.
            if (fileDateEditor.IsKeyboardFocusWithin)
                return;

            // Попап закрыт → пробуем сохранить
            SaveFileDate();
        }
        private void SaveFileDate()
        {
            // Nothing is saved when the user has cleared the date text and no day is selected.
            if (!isEditingFileDate || fileDateEditor.SelectedDate == null)
                return;

            // Only the day is passed on; the time part is set to midnight.
            var newDate = fileDateEditor.SelectedDate.Value.Date;
            var args = new FileDateChangedEventArgs(newDate);
            // Without a subscriber the editor stays open, just as when a handler refuses the
            // change.
            if (FileDateChanged == null)
                return;
            FileDateChanged(this, args);

            if (!args.Success)
                return; // handler отказался / ошибка FS → редактор остаётся открытым для повтора

            // The next fileDateBt_Click parses this text with the culture from propCultureInfo, so
            // the mainDateFormat pattern must produce text that culture can read back.
            fileDate = newDate.ToString(LanguageManager.Get("mainDateFormat"));
            fileDateLabel.Content = fileDate;
            CancelFileDate();
        }
        private void CancelFileDate()
        {
            // Clears the editing flag first, so LostKeyboardFocus raised by hiding the picker does
            // not try to save again.
            isEditingFileDate = false;
            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Hidden;
            fileDateBt.Visibility     = Visibility.Visible;
        }
        // Закрыть редактор даты и попап
        private void CloseDateEditor()
        {
            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Hidden;
            fileDateBt.Visibility = Visibility.Visible;
            isEditingFileDate = false;
        }
        #endregion
        #region FileTime
        public class FileTimeChangedEventArgs : EventArgs
        {
            public TimeSpan NewTime { get; private set; }
            public bool Success { get; set; }
            public FileTimeChangedEventArgs(TimeSpan newTime)
            {
                NewTime = newTime;
                Success = false;
            }
        }
        public event EventHandler<FileTimeChangedEventArgs> FileTimeChanged;

        private void fileTimeBt_Click(object sender, RoutedEventArgs e)
        {
            // Closes the date editor, then hides the picker again without condition, so a popup
            // left open outside an edit is also shut.
            if (isEditingFileDate || fileDateEditor.Visibility == Visibility.Visible)
                CloseDateEditor();

            fileDateEditor.IsDropDownOpen = false;
            fileDateEditor.Visibility = Visibility.Hidden; // закрыть календарь
            fileDateBt.Visibility = Visibility.Visible;

            TimeSpan timeSpan;
            // Reads the label rather than the fileTime field, because only the label is updated
            // after a time edit. For example, "14:30" parses as 14 hours 30 minutes; text that
            // does not parse falls back to the current time of day.
            if (!TimeSpan.TryParse(Convert.ToString(fileTimeLabel.Content), out timeSpan))
                timeSpan = DateTime.Now.TimeOfDay;

            fileTimeEditor.SelectedTime = timeSpan;

            fileTimeBt.Visibility = Visibility.Hidden;
            fileTimeEditor.Visibility = Visibility.Visible;
            fileTimeEditor.BeginEdit();
        }

        private void fileTimeEditor_TimeAccepted(object sender, EventArgs e)
        {
            var newTime = fileTimeEditor.SelectedTime;

            // Without a subscriber the editor stays open.
            if (FileTimeChanged == null)
                return;

            var args = new FileTimeChangedEventArgs(newTime);
            FileTimeChanged(this, args);

            if (!args.Success)
                return; // handler отказался / ошибка FS → редактор остаётся открытым для повтора

            // Only the label changes, written as two-digit hours and minutes, so 9 hours 5 minutes
            // shows as "09:05"; the public fileTime field keeps its old text.
            fileTimeLabel.Content = newTime.ToString(@"hh\:mm");
            CloseTimeEditor();
        }
        private void fileTimeEditor_TimeCanceled(object sender, EventArgs e)
        {
            CloseTimeEditor();
        }
        /// <summary>
        /// The time editor has no editing flag; its open state is only its visibility.
        /// </summary>
        private void CloseTimeEditor()
        {
            fileTimeEditor.Visibility = Visibility.Hidden;
            fileTimeBt.Visibility     = Visibility.Visible;
        }
        #endregion

        #region GPS
        // Открывает карту по ссылкам из настроек
        private void OpenStreetMap_Click(object sender, RoutedEventArgs e)
        {
            OpenGpsMap(AppSettings.OpenStreetMapUrl);
        }
        private void GoogleMaps_Click(object sender, RoutedEventArgs e)
        {
            OpenGpsMap(AppSettings.GoogleMapsUrl);
        }
        // Подставляет текущие latitude/longitude в URL-шаблон из настроек
        // и открывает его в браузере/приложении по умолчанию.
        private void OpenGpsMap(string urlTemplate)
        {
            try
            {
                // Invariant culture keeps a dot as the decimal separator, so a latitude of 48.5
                // goes into the template as "48.5" and not "48,5".
                string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, urlTemplate, gpsLatitude, gpsLongitude);
                Uri validatedUrl;
                // Only an absolute http or https address is opened; anything else raises a
                // FormatException, which the catch below shows like any other error.
                if (!Uri.TryCreate(url, UriKind.Absolute, out validatedUrl) ||
                    (validatedUrl.Scheme != Uri.UriSchemeHttps && validatedUrl.Scheme != Uri.UriSchemeHttp))
                    throw new System.FormatException("Invalid map URL.");

                // Process.Start hands the address to the shell, which opens it in the default
                // browser or app.
                System.Diagnostics.Process.Start(url);
            }
            catch (System.Exception ex)
            {
                // Every failure, including a bad template in string.Format or a failed launch,
                // ends as a warning box instead of reaching the caller.
                VistaMessageBox.Show(ex.Message, "WindowsPhotoGalery", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // Показывает GPS-блок с заданными координатами
        private void SetGpsCoordinates(double latitude, double longitude)
        {
            gpsLatitude = latitude;
            gpsLongitude = longitude;
            // The text shows six decimal places, the same precision the copy button uses.
            fileGpsN.Text = latitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "°";
            fileGpsE.Text = longitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "°";
            gpsPane.Visibility = Visibility.Visible;
        }
        // Сбрасывает GPS-блок (нет GPS-данных или файл не загружен)
        private void ClearGpsCoordinates()
        {
            gpsLatitude = 0;
            gpsLongitude = 0;
            fileGpsN.Text = "";
            fileGpsE.Text = "";
            // The pane is hidden, and that hidden state is what CopyGpsCoordinates_Click checks to
            // know there are no coordinates.
            gpsPane.Visibility = Visibility.Hidden;
        }
        // Читает GPS из EXIF файла и показывает/скрывает GPS-блок
        private void UpdateImageProperties(string fileName)
        {
            // Clearing first ensures the previous image's coordinates never remain when this
            // file's lookup finds none.
            ClearGpsCoordinates();
            double lat, lon;
            if (ImageMetadata.TryGetJpegGps(fileName, out lat, out lon))
                SetGpsCoordinates(lat, lon);
        }
        // Копирует GPS-координаты в буфер обмена как текст вида "55.751244, 37.618423"
        private void CopyGpsCoordinates_Click(object sender, RoutedEventArgs e)
        {
            // With the pane hidden, the stored values are the zeros left by ClearGpsCoordinates,
            // so nothing is copied.
            if (gpsPane.Visibility != Visibility.Visible)
                return;
            string text = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:F6}, {1:F6}", gpsLatitude, gpsLongitude);
            System.Windows.Clipboard.SetText(text);
        }
        #endregion
    }
}

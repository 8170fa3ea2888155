using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Time editor of the properties panel: a text box holding hh:mm. Enter takes a valid time
    /// into SelectedTime and raises TimeAccepted, Escape raises TimeCanceled, and Up and Down step
    /// the minutes.
    /// </summary>
    public class TimeSpinnerBox : TextBox
    {
        public TimeSpan SelectedTime { get; set; }

        public event EventHandler TimeAccepted;
        public event EventHandler TimeCanceled;

        public void BeginEdit()
        {
            Text = SelectedTime.ToString(@"hh\:mm");
            Focus();
            SelectAll();
        }

        bool TryReadTime(out TimeSpan time)
        {
            return TimeSpan.TryParseExact(Text.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out time);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            TimeSpan time;
            if (e.Key == Key.Return)
            {
                // Text that is not a time leaves the editor open for another try.
                if (TryReadTime(out time))
                {
                    SelectedTime = time;
                    if (TimeAccepted != null)
                        TimeAccepted(this, EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (TimeCanceled != null)
                    TimeCanceled(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                if (TryReadTime(out time))
                    SelectedTime = time;
                // Steps wrap around midnight: 23:59 up gives 00:00.
                int minutes = (int)SelectedTime.TotalMinutes + (e.Key == Key.Up ? 1 : -1);
                SelectedTime = TimeSpan.FromMinutes((minutes + 1440) % 1440);
                BeginEdit();
                e.Handled = true;
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }
    }
}

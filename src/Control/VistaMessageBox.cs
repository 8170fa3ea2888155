using System.Windows;

namespace WindowsPhotoGalery.Control
{
    /// <summary>
    /// The panels' message boxes, shown with WPF's MessageBox.
    /// </summary>
    public static class VistaMessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(text, caption, button, icon);
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, WPFTaskDialog.TitleIcons titleIcon)
        {
            return Show(text, caption, button, icon);
        }
    }
}

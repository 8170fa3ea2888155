namespace WindowsPhotoGalery.Control
{
    public static class WPFTaskDialog
    {
        public enum TitleIcons
        {
            Info
        }
    }
}

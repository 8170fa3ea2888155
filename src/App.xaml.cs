using System.Windows;

namespace WindowsPhotoGalery
{
    public partial class App : Application
    {
    }
}

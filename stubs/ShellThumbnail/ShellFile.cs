// Stand-in for the Windows API Code Pack's shell files (WindowsAPICodePack-Shell), which is not
// served here: only what MediaGalleryDll calls. Windows' shell and its video codecs are a host this
// machine lacks, so every thumbnail is a blank, frozen 256x256 placeholder.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile : System.IDisposable
    {
        public ShellThumbnail Thumbnail { get; } = new ShellThumbnail();

        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile();
        }

        public void Dispose() { }
    }

    public class ShellThumbnail
    {
        public BitmapSource ExtraLargeBitmapSource
        {
            get
            {
                BitmapSource placeholder = BitmapSource.Create(256, 256, 96, 96, PixelFormats.Bgra32, null, new byte[256 * 256 * 4], 256 * 4);
                placeholder.Freeze();
                return placeholder;
            }
        }
    }
}

/*
 * Turns a file path into a WPF image for gallery cells. Pictures are decoded straight from disk,
 * videos get their Windows Shell thumbnail, and the two extension lists decide which applies.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MediaGalleryDll
{
    public class MainClass
    {
        /// <summary>
        /// Extensions are lowercase and carry the leading dot, so they match Path.GetExtension
        /// output after ToLower.
        /// </summary>
        public static string[] imgDimList = { ".jpg", ".png", ".bmp", ".jpeg" };

        public static string[] mediaDimList = { ".avi", ".mp4", ".mpeg", ".mpg", ".wmv" };

        public static BitmapSource GetMediaSource(string mediapath)
        {
            ShellFile so = ShellFile.FromFilePath(mediapath);

            BitmapSource shellThumb = so.Thumbnail.ExtraLargeBitmapSource;
            so.Dispose();

            return shellThumb;
        }

        public static ImageSource GetBitmapSource(string imgpath)
        {
            BitmapImage bitmap = new BitmapImage();
            // A missing file returns an empty, never-initialized BitmapImage. OnLoad reads the
            // whole file during EndInit, and Freeze makes the result immutable.
            if (System.IO.File.Exists(imgpath))
            {
                bitmap.BeginInit();
                bitmap.UriSource = new System.Uri(imgpath, System.UriKind.RelativeOrAbsolute);
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            return bitmap;
        }
    }
}

/*
 * Loads an image embedded in this assembly by its manifest resource name, returning null when no
 * such resource exists.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PitModeler.Helpers
{
    public static class ImageLoader
    {
        public static ImageSource LoadEmbeddedImage(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;

                if (stream.CanSeek) stream.Position = 0;

                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the bitmap stays valid after
                // the stream is disposed; freezing makes it usable across threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }
    }
}

/*
 * Loads an image embedded as a manifest resource of the running assembly into a frozen WPF bitmap,
 * returning null when no resource has the given name.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace FenlaTix.Helpers
{
    public static class ImageLoader
    {
        public static ImageSource LoadEmbeddedImage(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;

                if (stream.CanSeek)
                    stream.Position = 0;

                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the bitmap stays valid after
                // the using block disposes the stream; Freeze then allows sharing across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }

}

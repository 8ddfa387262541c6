/*
 * Loads an image stored as a manifest resource of this assembly into a frozen WPF BitmapImage,
 * returning null when the name matches no resource.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.IO;

namespace RenreBex.UI
{
    public static class ImageLoader
    {
        public static ImageSource LoadEmbeddedImage(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;

                if (stream.CanSeek)
                    stream.Position = 0;

                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // CRÍTICO: BitmapCacheOption.OnLoad carrega a imagem inteira antes de o stream embutido ser descartado.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = stream;
                img.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, so ribbon
                // buttons can hold it safely outside the loading thread.
                img.Freeze();
                return img;
            }
        }
    }
}

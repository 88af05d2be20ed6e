// Stand-in for SimHub's icon helper: converts a bitmap with WPF imaging. WPF does not run here, so
// this never runs; it lies apart from PluginExtensions so that nothing else touches WPF types.
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimHub.Plugins
{
    public static class ImageExtensions
    {
        public static ImageSource ToIcon(this IPlugin plugin, System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null) return null;
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                png.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = png;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

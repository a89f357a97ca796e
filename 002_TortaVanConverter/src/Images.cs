using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using TortaVanConverter.Properties;

namespace TortaVanConverter
{
    /// <summary>
    /// Each get builds a new BitmapSource from the resource and caches nothing, so keep the result
    /// when an icon is reused.
    /// </summary>
    public static class Images
    {
        public static BitmapSource FileIcon => GetBitmapSource(Resources.file, TransparentColor);
        public static BitmapSource DirIcon => GetBitmapSource(Resources.folder, TransparentColor);
        public static BitmapSource Refresh => GetBitmapSource(Resources.sync_alt_large, TransparentColor);

        private static readonly Color TransparentColor = Color.Transparent;

        /// <summary>
        /// MakeTransparent changes the passed bitmap itself before it is copied into a WPF image.
        /// </summary>
        private static BitmapSource GetBitmapSource(Bitmap bitmap, Color color)
        {
            bitmap.MakeTransparent(color);

            return Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), System.IntPtr.Zero,
                                                         Int32Rect.Empty,
                                                         BitmapSizeOptions.FromEmptyOptions());
        }
    }
}

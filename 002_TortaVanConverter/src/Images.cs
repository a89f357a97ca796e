/*
 * Provides three WPF icons built from bitmaps in the project's resources. Each property read runs
 * GetBitmapSource again, which makes the bitmap's transparent color see-through, copies it through
 * a GDI handle into a new BitmapSource and then frees the handle.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using TortaVanConverter.Properties;

namespace TortaVanConverter
{
    public static class Images
    {
        /// <summary>
        /// Expression-bodied, so every read creates a new BitmapSource.
        /// </summary>
        public static BitmapSource FileIcon => GetBitmapSource(Resources.file, TransparentColor);
        public static BitmapSource DirIcon => GetBitmapSource(Resources.folder, TransparentColor);
        public static BitmapSource Refresh => GetBitmapSource(Resources.sync_alt_large, TransparentColor);

        private static readonly Color TransparentColor = Color.Transparent;

        /// <summary>
        /// Frees the GDI bitmap handle that GetHbitmap allocates.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(System.IntPtr hObject);

        /// <summary>
        /// MakeTransparent changes the passed bitmap itself before it is copied into a WPF image;
        /// the GDI bitmap made for the copy is deleted after it.
        /// </summary>
        private static BitmapSource GetBitmapSource(Bitmap bitmap, Color color)
        {
            bitmap.MakeTransparent(color);

            var hBitmap = bitmap.GetHbitmap();
            try
            {
                // Int32Rect.Empty copies the whole bitmap, and no palette is passed.
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, System.IntPtr.Zero,
                                                             Int32Rect.Empty,
                                                             BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
    }
}

/*
 * WPF converter that turns a GDI+ Bitmap into a BitmapSource for binding, substituting a
 * placeholder cover image when the value is null. It goes through an HBITMAP handle, which it
 * frees with DeleteObject afterwards. Values that are not Bitmaps, and any conversion error, yield
 * null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using taltarex.CustomControls.Converters.BaseConverters;
using taltarex.Downloader.UI.Properties;

namespace taltarex.Downloader.UI.Converters
{
    [ValueConversion(typeof (Bitmap), typeof (ImageSource))]
    internal class AlbumCoverImageConverter : ConverterBase<AlbumCoverImageConverter>
    {
        public AlbumCoverImageConverter()
        {
        }

        /// <summary>
        /// GetHbitmap creates a GDI object that the caller must free; DeleteObject releases it,
        /// because the garbage collector does not.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                value = Resources.ImgUnknownAlbumCover;
            }

            var bmp = value as Bitmap;
            if (bmp != null)
            {
                IntPtr hBitmap = IntPtr.Zero;
                try
                {
                    hBitmap = bmp.GetHbitmap();
                    var emptyOptions = BitmapSizeOptions.FromEmptyOptions();

                    BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                        IntPtr.Zero, Int32Rect.Empty, emptyOptions);

                    return bitmapSource;
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // CreateBitmapSourceFromHBitmap copies the pixels into the BitmapSource, so
                    // the handle can be freed both on success and after an error.
                    if (hBitmap != IntPtr.Zero)
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }

            return null;
        }
    }
}

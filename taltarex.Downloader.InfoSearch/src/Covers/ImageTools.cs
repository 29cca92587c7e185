using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace taltarex.Models
{
    public static class ImageTools
    {
        /// <summary>
        /// Scales the image, up or down, to the largest size that fits in the box with its
        /// proportions kept.
        /// </summary>
        public static Bitmap FitImage(Bitmap image, Size size)
        {
            double scale = Math.Min((double)size.Width / image.Width, (double)size.Height / image.Height);
            var result = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * scale)),
                Math.Max(1, (int)Math.Round(image.Height * scale)));
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, result.Width, result.Height);
            }
            return result;
        }
    }
}

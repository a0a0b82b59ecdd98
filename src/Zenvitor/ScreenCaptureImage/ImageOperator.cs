using System.Drawing;
using System.Drawing.Imaging;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// Cuts, converts and creates bitmaps.
    /// </summary>
    public static class ImageOperator
    {
        /// <summary>
        /// A copy of the part of source inside area (clipped to the source), in the given format
        /// (PixelFormat.Undefined: the source's). Null when nothing of area lies on the source.
        /// </summary>
        public static Bitmap CloneArea(Bitmap source, Rectangle area, PixelFormat format)
        {
            area.Intersect(new Rectangle(Point.Empty, source.Size));
            if (area.Width <= 0 || area.Height <= 0)
            {
                return null;
            }
            return source.Clone(area, format == PixelFormat.Undefined ? source.PixelFormat : format);
        }

        /// <summary>
        /// A 32-bpp copy of the region's bounding box; pixels outside the region are transparent.
        /// Null when the region is empty.
        /// </summary>
        public static Bitmap CloneArea(Bitmap source, Region region)
        {
            Rectangle bounds;
            using (Graphics g = Graphics.FromImage(source))
            {
                bounds = Rectangle.Round(region.GetBounds(g));
            }
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return null;
            }
            Bitmap result = CreateEmptyBitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb, Color.Transparent,
                source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.TranslateTransform(-bounds.X, -bounds.Y);
                g.SetClip(region, System.Drawing.Drawing2D.CombineMode.Replace);
                g.DrawImage(source, new Rectangle(Point.Empty, source.Size));
            }
            return result;
        }

        /// <summary>
        /// A new image: the effect applied to image (which is left as it is).
        /// </summary>
        public static Image ApplyEffect(Image image, GrayscaleEffect effect)
        {
            return effect.Apply(image);
        }

        /// <summary>
        /// A new bitmap filled with background, at the given resolution.
        /// </summary>
        public static Bitmap CreateEmptyBitmap(int width, int height, PixelFormat format, Color background, float dpiX, float dpiY)
        {
            Bitmap bitmap = new Bitmap(width, height, format);
            // Mono reads a PNG without a resolution as 0 dpi, which SetResolution refuses.
            if (dpiX > 0 && dpiY > 0)
            {
                bitmap.SetResolution(dpiX, dpiY);
            }
            if ((format & PixelFormat.Indexed) == 0)
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(background);
                }
            }
            return bitmap;
        }
    }
}

/*
 * Makes a grey copy of an image by drawing it through a GDI+ colour matrix that sets red, green
 * and blue to the same weighted sum.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// Turns an image grey (luminance weights 0.299, 0.587, 0.114), keeping its alpha.
    /// </summary>
    public class GrayscaleEffect
    {
        /// <summary>
        /// For each of the three colour columns, the value is 0.299R + 0.587G + 0.114B; pure red
        /// 255 gives about 76 in each channel, and alpha passes through unchanged.
        /// </summary>
        private static readonly ColorMatrix Matrix = new ColorMatrix(new float[][]
        {
            new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
            new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
            new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 },
            new float[] { 0, 0, 0, 0, 1 }
        });

        /// <summary>
        /// A grey 32-bpp copy of image.
        /// </summary>
        public Image Apply(Image image)
        {
            Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(Matrix);
                // Source and destination are both the full image in pixels, so it is drawn at the
                // same size whatever its DPI.
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height,
                    GraphicsUnit.Pixel, attributes);
            }
            return result;
        }
    }
}

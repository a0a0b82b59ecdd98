using System.Drawing;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// Rectangles from a corner and signed sizes, as a mouse drag gives them.
    /// </summary>
    public static class GuiRectangle
    {
        /// <summary>
        /// The rectangle spanned from (x, y) by width and height, either of which may be negative
        /// (a drag up or left): the result always has a non-negative size.
        /// </summary>
        public static Rectangle GetGuiRectangle(int x, int y, int w, int h)
        {
            if (w < 0)
            {
                x += w;
                w = -w;
            }
            if (h < 0)
            {
                y += h;
                h = -h;
            }
            return new Rectangle(x, y, w, h);
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Text shortening for display.
    /// </summary>
    public static class StringExtension
    {
        private const string Ellipsis = "...";

        /// <summary>
        /// The text itself when it fits the width in the font; else its longest start that fits
        /// with "..." added; "..." alone when no start fits.
        /// </summary>
        public static string GetEllipsisText(this string text, Font font, float width)
        {
            if (TextRenderer.MeasureText(text, font).Width <= width)
            {
                return text;
            }
            for (int length = text.Length - 1; length > 0; length--)
            {
                string shortened = text.Substring(0, length) + Ellipsis;
                if (TextRenderer.MeasureText(shortened, font).Width <= width)
                {
                    return shortened;
                }
            }
            return Ellipsis;
        }
    }
}

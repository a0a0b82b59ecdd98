using System.Drawing;

namespace Zenvitor.Infrastructure
{
    /// <summary>
    /// Fonts shared by the themed controls. They are created once and never disposed: callers must
    /// not dispose them.
    /// </summary>
    public static class GlobalFonts
    {
        /// <summary>
        /// The caption font family at 9 pt, which is 12 px at 96 DPI.
        /// </summary>
        public static readonly Font Font12 = new Font(SystemFonts.CaptionFont.FontFamily, 9, FontStyle.Regular, GraphicsUnit.Point);
    }
}

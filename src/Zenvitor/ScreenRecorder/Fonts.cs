using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// Shared font instances created once when the class is first used, taking the system caption
    /// font family as it is at that moment. They are never disposed here. Callers must not dispose
    /// them, or every later user gets a disposed font.
    /// </summary>
    public static class Fonts
    {
        /// <summary>
        /// Sizes here are in points, so rendered pixel height grows with DPI. At 96 DPI, 8 pt is 8
        /// × 96 / 72 ≈ 10.7 px.
        /// </summary>
        public static Font Font11 = new Font(SystemFonts.CaptionFont.FontFamily,8,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        public static Font Font12 = new Font(SystemFonts.CaptionFont.FontFamily, 9,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        public static Font Font12Bold = new Font(SystemFonts.CaptionFont.FontFamily, 9,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Point);

        public static Font Font12Underline = new Font(SystemFonts.CaptionFont.FontFamily, 9,
            System.Drawing.FontStyle.Underline,
            GraphicsUnit.Point);

        public static Font Font13 = new Font(SystemFonts.CaptionFont.FontFamily, 10,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        /// <summary>
        /// At 96 DPI, 10.5 pt is 10.5 × 96 / 72 = 14 px.
        /// </summary>
        public static Font Font14 = new Font(SystemFonts.CaptionFont.FontFamily, 10.5f,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        public static Font Font14Italic = new Font(SystemFonts.CaptionFont.FontFamily, 10.5f,
        System.Drawing.FontStyle.Italic,
        GraphicsUnit.Point);

        public static Font Font14Bold = new Font(SystemFonts.CaptionFont.FontFamily, 10.5f,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Point);

        public static Font Font16 = new Font(SystemFonts.CaptionFont.FontFamily,12,
         System.Drawing.FontStyle.Regular,
         GraphicsUnit.Point);

        public static Font Font16Bold = new Font(SystemFonts.CaptionFont.FontFamily,12,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Point);

        public static Font Font18 = new Font(SystemFonts.CaptionFont.FontFamily,13.5f,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        public static Font Font22Bold = new Font(SystemFonts.CaptionFont.FontFamily,16,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Point);

        public static Font Font24 = new Font(SystemFonts.CaptionFont.FontFamily,18,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);

        public static Font Font24Bold = new Font(SystemFonts.CaptionFont.FontFamily,18,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Point);

        public static Font Font32 = new Font(SystemFonts.CaptionFont.FontFamily,24,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Point);
        //固定像素大小字体

        public static Font FixedFont11 = new Font(SystemFonts.CaptionFont.FontFamily, 11,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Pixel);

        /// <summary>
        /// These fonts use GraphicsUnit.Pixel, so their size stays the same at any DPI.
        /// </summary>
        public static Font FixedFont12 = new Font(SystemFonts.CaptionFont.FontFamily,12,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Pixel);

        public static Font FixedFont12Bold = new Font(SystemFonts.CaptionFont.FontFamily,12,
            System.Drawing.FontStyle.Bold,
            GraphicsUnit.Pixel);

        public static Font FixedFont13 = new Font(SystemFonts.CaptionFont.FontFamily,13,
            System.Drawing.FontStyle.Regular,
            GraphicsUnit.Pixel);
    }
}

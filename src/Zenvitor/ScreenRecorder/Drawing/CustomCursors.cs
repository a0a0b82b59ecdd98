/*
 * Builds a fixed set of drawing-tool mouse cursors from embedded images once, the first time the
 * class is used. The static constructor calls LoadCustomCursors, which passes each image with a
 * 32-pixel square size and a hotspot to CreateCursor. CreateCursor uses the image as the colour
 * bitmap of a Win32 icon structure and wraps the resulting handle in a WinForms Cursor. A property
 * stays null if its cursor could not be built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Zenvitor.WinAPI;
using Zenvitor.ScreenCaptureImage;

namespace Zenvitor.ScreenRecorder.Drawing
{
	internal class CustomCursors
	{
        private const int CURSOR_WIDTH = 32;
        private const int CURSOR_X_HOTSPOT = 16;
        private const int CURSOR_Y_HOTSPOT = 16;
        private const string LogHeader = "CustomCursors";

        /// <summary>
        /// Runs once before any property is first read, so all seven cursors are assigned by then.
        /// </summary>
        static CustomCursors()
        {
            LoadCustomCursors();
        }

        private CustomCursors()
        {
        }

        public static Cursor Cross { get; private set; }
        public static Cursor Text { get; private set; }
        public static Cursor Pen { get; private set; }
        public static Cursor HighlighterPen { get; private set; }
        public static Cursor SmallDot { get; private set; }
        public static Cursor MidDot { get; private set; }
        public static Cursor LargeDot { get; private set; }

        private static void LoadCustomCursors()
        {
            Cross = CreateCursor(Resouce.Resource.cursor_szj, CURSOR_WIDTH, CURSOR_X_HOTSPOT, CURSOR_Y_HOTSPOT);
            Text = CreateCursor(Resouce.Resource.cursor_text, CURSOR_WIDTH, CURSOR_X_HOTSPOT, CURSOR_Y_HOTSPOT);
            // Hotspot (4, 28) is 4 pixels in from the left and bottom edges of the 32-pixel image,
            // instead of the centre (16, 16) used by the other cursors.
            Pen = CreateCursor(Resouce.Resource.cursor_pen, CURSOR_WIDTH, 4, 28);
            HighlighterPen = CreateCursor(Resouce.Resource.cursor_highlighterpen, CURSOR_WIDTH, 4, 28);
            SmallDot = CreateCursor(Resouce.Resource.cursor_small, CURSOR_WIDTH, CURSOR_X_HOTSPOT, CURSOR_Y_HOTSPOT);
            MidDot = CreateCursor(Resouce.Resource.cursor_mid, CURSOR_WIDTH, CURSOR_X_HOTSPOT, CURSOR_Y_HOTSPOT);
            LargeDot = CreateCursor(Resouce.Resource.cursor_large, CURSOR_WIDTH, CURSOR_X_HOTSPOT, CURSOR_Y_HOTSPOT);
        }

        private static Cursor CreateCursor(Image cursorImg, int width, int xHotspot, int yHotspot)
        {
            // If the image is not a Bitmap, this yields null and the use below throws inside the
            // try, so the method returns null.
            Bitmap cursorImage = cursorImg as Bitmap;

            try
            {
                using (Bitmap background = ImageOperator.CreateEmptyBitmap(width, width, PixelFormat.Format32bppArgb, Color.Transparent,
                                                         cursorImage.HorizontalResolution, cursorImage.VerticalResolution))
                {
                    IconInfo info = new IconInfo();
                    info.xHotspot = xHotspot;
                    info.yHotspot = yHotspot;
                    // false marks the structure as a cursor, so Windows uses the hotspot fields
                    // instead of centring the hotspot as it does for icons.
                    info.fIcon = false;
                    info.hbmMask = background.GetHbitmap();
                    info.hbmColor = cursorImage.GetHbitmap();

                    // CreateIconIndirect copies the bitmaps, so both handles are deleted afterwards.
                    IntPtr hCursor = User32.CreateIconIndirect(ref info);
                    GDI32.DeleteObject(info.hbmMask);
                    GDI32.DeleteObject(info.hbmColor);
                    return new Cursor(hCursor);
                }   
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller's property is left null.
                Logger.Warn(LogHeader, "CreateCursor", "Failed to load custom cursor, " + ex.Message);
                return null;
            }
        }
	}

}

/*
 * Shows a 32-bpp ARGB bitmap as the form's whole content. On Windows, CreateParams makes the
 * window layered and UpdateLayeredWindow(Bitmap) hands the bitmap to the system through a memory
 * DC, with per-pixel alpha. Elsewhere the same method keeps a copy of the bitmap, which OnPaint
 * draws and Dispose frees, and asks X11Shape to cut the window to the bitmap's non-transparent
 * pixels.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder.BaseForms
{
    /// <summary>
    /// A borderless form whose content is a 32-bpp ARGB bitmap. On Windows it is a layered window
    /// with per-pixel alpha; elsewhere (Mono has no per-pixel alpha windows) the form paints the bitmap.
    /// </summary>
    public class LayeredForm : BaseForm
    {
        private const int WS_EX_LAYERED = 0x80000;
        private const int ULW_ALPHA = 2;
        private const byte AC_SRC_OVER = 0;
        private const byte AC_SRC_ALPHA = 1;

        /// <summary>
        /// Pack = 1 keeps the four bytes in the layout of the native blend structure passed by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
            IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The form's own copy, set only off Windows; each new copy replaces and disposes the
        /// previous one.
        /// </summary>
        private Bitmap shownBitmap;

        /// <summary>
        /// A borderless, double-buffered form.
        /// </summary>
        public LayeredForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Makes the window layered on Windows.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (Win32.IsWindows)
                {
                    // The layered style has to be present when the window is created for
                    // UpdateLayeredWindow to act on it.
                    cp.ExStyle |= WS_EX_LAYERED;
                }
                return cp;
            }
        }

        /// <summary>
        /// Shows the bitmap as the whole content of the window.
        /// </summary>
        public void UpdateLayeredWindow(Bitmap bitmap)
        {
            if (!Win32.IsWindows)
            {
                Bitmap old = shownBitmap;
                // Copying lets the caller dispose or reuse its bitmap; the old copy is freed only
                // after the field points to the new one, so OnPaint never sees a disposed image.
                shownBitmap = new Bitmap(bitmap);
                if (old != null)
                {
                    old.Dispose();
                }
                Invalidate();
                // Off Windows this does nothing until the handle exists, so the window is not
                // shaped before then.
                X11Shape.ShapeToAlpha(this, shownBitmap);
                return;
            }

            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            // The bitmap becomes the source surface of memDc; the old selection is kept so it can
            // be restored in the finally block.
            IntPtr oldBitmap = SelectObject(memDc, hBitmap);
            try
            {
                Size size = bitmap.Size;
                Point source = Point.Empty;
                Point topLeft = Location;
                // SourceConstantAlpha 255 leaves each pixel's own alpha unscaled.
                BLENDFUNCTION blend = new BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER,
                    SourceConstantAlpha = 255,
                    AlphaFormat = AC_SRC_ALPHA,
                };
                // This also moves and sizes the window: a 300×200 bitmap gives a 300×200 window at
                // Location.
                UpdateLayeredWindow(Handle, screenDc, ref topLeft, ref size, memDc, ref source, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                // The bitmap is deselected first because a GDI bitmap still selected into a DC
                // cannot be deleted.
                SelectObject(memDc, oldBitmap);
                DeleteObject(hBitmap);
                DeleteDC(memDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        /// <summary>
        /// Paints the last bitmap given (where the window is not layered).
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (shownBitmap != null)
            {
                e.Graphics.DrawImage(shownBitmap, 0, 0, shownBitmap.Width, shownBitmap.Height);
            }
        }

        /// <summary>
        /// Frees the bitmap shown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the form's own copy is freed; the caller's bitmaps stay with the caller.
            if (disposing && shownBitmap != null)
            {
                shownBitmap.Dispose();
                shownBitmap = null;
            }
            base.Dispose(disposing);
        }
    }
}

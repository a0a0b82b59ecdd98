using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder.BaseForms
{
    /// <summary>
    /// Off Windows, under X11: per-pixel alpha windows are not available, so a layered form is
    /// given the X SHAPE of its bitmap's pixels that are not fully transparent. What lies outside
    /// them (the rest of the screen) stays visible and takes the mouse.
    /// </summary>
    internal static class X11Shape
    {
        private const int ShapeBounding = 0;
        private const int ShapeSet = 0;
        private const int YXBanded = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct XRectangle
        {
            public short X;
            public short Y;
            public ushort Width;
            public ushort Height;
        }

        [DllImport("libXext.so.6")]
        private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int destKind, int xOff, int yOff,
            XRectangle[] rectangles, int count, int op, int ordering);

        /// <summary>
        /// Shapes the form (its X window and the toplevel window that holds it) to the pixels of the
        /// bitmap whose alpha is not 0; the bitmap lies at the form's client origin. Does nothing
        /// before the form has a window or where X11 is not there.
        /// </summary>
        public static void ShapeToAlpha(Form form, Bitmap bitmap)
        {
            IntPtr display = X11.Display;
            if (display == IntPtr.Zero || !form.IsHandleCreated)
            {
                return;
            }
            XRectangle[] rects = OpaqueRuns(bitmap);
            IntPtr window = form.Handle;
            IntPtr root, parent, children;
            int count;
            X11.XQueryTree(display, window, out root, out parent, out children, out count);
            if (children != IntPtr.Zero)
            {
                X11.XFree(children);
            }
            XShapeCombineRectangles(display, window, ShapeBounding, 0, 0, rects, rects.Length, ShapeSet, YXBanded);
            if (parent != IntPtr.Zero && parent != root)
            {
                XShapeCombineRectangles(display, parent, ShapeBounding, 0, 0, rects, rects.Length, ShapeSet, YXBanded);
            }
            X11.XFlush(display);
        }

        /// <summary>
        /// One rectangle per run of pixels with alpha in each row.
        /// </summary>
        private static XRectangle[] OpaqueRuns(Bitmap bitmap)
        {
            List<XRectangle> rects = new List<XRectangle>();
            Rectangle all = new Rectangle(0, 0, Math.Min(bitmap.Width, short.MaxValue), Math.Min(bitmap.Height, short.MaxValue));
            BitmapData data = bitmap.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[all.Width];
                for (int y = 0; y < all.Height; ++y)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, all.Width);
                    int start = -1;
                    for (int x = 0; x <= all.Width; ++x)
                    {
                        bool opaque = x < all.Width && (row[x] & unchecked((int)0xFF000000)) != 0;
                        if (opaque && start < 0)
                        {
                            start = x;
                        }
                        else if (!opaque && start >= 0)
                        {
                            rects.Add(new XRectangle { X = (short)start, Y = (short)y, Width = (ushort)(x - start), Height = 1 });
                            start = -1;
                        }
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return rects.ToArray();
        }
    }
}

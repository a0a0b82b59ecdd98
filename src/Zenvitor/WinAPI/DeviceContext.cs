using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// Off Windows: what a device context handle stands for. The handle is a GCHandle to this
    /// object: a window's DC holds a Graphics of the window (of the screen for IntPtr.Zero), a
    /// memory DC the object selected into it.
    /// </summary>
    internal sealed class DeviceContext
    {
        /// <summary>The window the DC belongs to; IntPtr.Zero for the screen.</summary>
        public IntPtr Window;

        /// <summary>Graphics of the window; null for a memory DC.</summary>
        public Graphics Graphics;

        /// <summary>The object selected into a memory DC.</summary>
        public SafeHandle Selected;

        /// <summary>
        /// The screen position of the DC's origin.
        /// </summary>
        public Point Origin
        {
            get
            {
                Control c = Window == IntPtr.Zero ? null : Control.FromHandle(Window);
                return c == null ? Point.Empty : c.PointToScreen(Point.Empty);
            }
        }

        /// <summary>
        /// A DC for a window (IntPtr.Zero: the screen).
        /// </summary>
        public static IntPtr CreateForWindow(IntPtr hWnd)
        {
            return Alloc(new DeviceContext { Window = hWnd, Graphics = Graphics.FromHwnd(hWnd) });
        }

        /// <summary>
        /// A memory DC with nothing selected.
        /// </summary>
        public static IntPtr CreateMemory()
        {
            return Alloc(new DeviceContext());
        }

        /// <summary>
        /// The DC a handle stands for, or null.
        /// </summary>
        public static DeviceContext FromHandle(IntPtr hdc)
        {
            return hdc == IntPtr.Zero ? null : GCHandle.FromIntPtr(hdc).Target as DeviceContext;
        }

        /// <summary>
        /// Frees the DC; false for a handle that is no DC.
        /// </summary>
        public static bool Delete(IntPtr hdc)
        {
            DeviceContext dc = FromHandle(hdc);
            if (dc == null)
            {
                return false;
            }
            if (dc.Graphics != null)
            {
                dc.Graphics.Dispose();
            }
            GCHandle.FromIntPtr(hdc).Free();
            return true;
        }

        private static IntPtr Alloc(DeviceContext dc)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(dc));
        }
    }
}

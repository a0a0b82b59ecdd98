using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// user32.dll painting: BeginPaint, ValidateRect, EndPaint. Off Windows a paint is begun and
    /// ended through Mono's own paint start and end (System.Windows.Forms.XplatUI), which is what
    /// validates the window there, so that a window painting itself gets no further WM_PAINT.
    /// </summary>
    public static partial class User32
    {
        private static readonly Type xplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
        private static readonly Dictionary<IntPtr, PaintEventArgs> monoPaints = new Dictionary<IntPtr, PaintEventArgs>();

        [DllImport("user32.dll", EntryPoint = "BeginPaint")]
        private static extern IntPtr NativeBeginPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        [DllImport("user32.dll", EntryPoint = "EndPaint")]
        private static extern bool NativeEndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        [DllImport("user32.dll", EntryPoint = "ValidateRect")]
        private static extern bool NativeValidateRect(IntPtr hWnd, ref RECT lpRect);

        /// <summary>
        /// Starts painting a window: validates its update area, fills ps (hdc, rcPaint) and
        /// returns the DC.
        /// </summary>
        public static IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT ps)
        {
            if (Win32.IsWindows)
            {
                return NativeBeginPaint(hWnd, ref ps);
            }
            Message m = Message.Create(hWnd, WindowMessage.WM_PAINT, IntPtr.Zero, IntPtr.Zero);
            object[] args = { m, hWnd, true };
            PaintEventArgs pea = (PaintEventArgs)xplatUI.GetMethod("PaintEventStart", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, args);
            monoPaints[hWnd] = pea;
            Rectangle r = pea.ClipRectangle;
            ps.rcPaint = new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
            ps.fErase = true;
            ps.hdc = DeviceContext.CreateForWindow(hWnd);
            return ps.hdc;
        }

        /// <summary>
        /// Removes the rectangle from the window's update area. Off Windows the whole window is
        /// validated (Mono keeps no partial update areas apart) unless a paint begun has done so.
        /// </summary>
        public static bool ValidateRect(IntPtr hWnd, ref RECT rect)
        {
            if (Win32.IsWindows)
            {
                return NativeValidateRect(hWnd, ref rect);
            }
            if (!monoPaints.ContainsKey(hWnd))
            {
                PAINTSTRUCT ps = new PAINTSTRUCT();
                BeginPaint(hWnd, ref ps);
                EndPaint(hWnd, ref ps);
            }
            return true;
        }

        /// <summary>
        /// Ends the paint begun by BeginPaint and frees its DC.
        /// </summary>
        public static bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT ps)
        {
            if (Win32.IsWindows)
            {
                return NativeEndPaint(hWnd, ref ps);
            }
            PaintEventArgs pea;
            if (!monoPaints.TryGetValue(hWnd, out pea))
            {
                return false;
            }
            monoPaints.Remove(hWnd);
            Message m = Message.Create(hWnd, WindowMessage.WM_PAINT, IntPtr.Zero, IntPtr.Zero);
            xplatUI.GetMethod("PaintEventEnd", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { m, hWnd, true, pea });
            DeviceContext.Delete(ps.hdc);
            ps.hdc = IntPtr.Zero;
            return true;
        }
    }
}

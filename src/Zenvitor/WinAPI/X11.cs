using System;
using System.Runtime.InteropServices;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// Off Windows: the libX11 calls the recorder's own X11 work uses (global pointer events, window
    /// shapes), on one connection to the display of this process.
    /// </summary>
    internal static class X11
    {
        private static IntPtr display;
        private static bool opened;

        /// <summary>
        /// The connection to $DISPLAY, opened on first use; IntPtr.Zero where X11 is not there.
        /// </summary>
        public static IntPtr Display
        {
            get
            {
                if (!opened)
                {
                    opened = true;
                    try
                    {
                        display = XOpenDisplay(IntPtr.Zero);
                    }
                    catch (DllNotFoundException)
                    {
                        display = IntPtr.Zero;
                    }
                }
                return display;
            }
        }

        /// <summary>Opens a connection to the display (IntPtr.Zero: $DISPLAY).</summary>
        [DllImport("libX11.so.6")]
        public static extern IntPtr XOpenDisplay(IntPtr name);

        /// <summary>Closes a connection.</summary>
        [DllImport("libX11.so.6")]
        public static extern int XCloseDisplay(IntPtr display);

        /// <summary>Sends the requests waiting on the connection.</summary>
        [DllImport("libX11.so.6")]
        public static extern int XFlush(IntPtr display);

        /// <summary>Sends the requests waiting on the connection and waits until the server has done them.</summary>
        [DllImport("libX11.so.6")]
        public static extern int XSync(IntPtr display, bool discard);

        [DllImport("libX11.so.6")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        /// <summary>
        /// Gives the keyboard to the window. Mono's Form.Activate leaves that to a window manager,
        /// so without one the keys would go on to the window that had them.
        /// </summary>
        public static void TakeKeyboardFocus(IntPtr window)
        {
            const int RevertToParent = 2;
            if (Display != IntPtr.Zero)
            {
                XSetInputFocus(Display, window, RevertToParent, IntPtr.Zero);
                XFlush(Display);
            }
        }

        /// <summary>Frees data that Xlib returned.</summary>
        [DllImport("libX11.so.6")]
        public static extern int XFree(IntPtr data);

        /// <summary>The root, the parent and the children (free them with XFree) of a window.</summary>
        [DllImport("libX11.so.6")]
        public static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

    }
}

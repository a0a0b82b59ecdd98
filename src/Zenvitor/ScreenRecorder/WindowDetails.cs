using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// A window on the screen, by its handle, with a process-wide list of handles to leave out of
    /// window lists (the program's own capture forms). Off Windows only this program's windows
    /// can be seen.
    /// </summary>
    public class WindowDetails
    {
        private static readonly List<IntPtr> ignoreHandles = new List<IntPtr>();
        private string text;

        /// <summary>
        /// The window with the given handle.
        /// </summary>
        public WindowDetails(IntPtr hWnd)
        {
            Handle = hWnd;
        }

        /// <summary>The window handle.</summary>
        public IntPtr Handle { get; private set; }

        /// <summary>The parent window, when the window was listed as a child.</summary>
        public IntPtr ParentHandle { get; set; }

        /// <summary>The title, read on first use unless set.</summary>
        public string Text
        {
            get
            {
                if (text == null)
                {
                    StringBuilder title = new StringBuilder(260);
                    User32.GetWindowText(Handle, title, title.Capacity);
                    text = title.ToString();
                }
                return text;
            }
            set { text = value; }
        }

        /// <summary>The window class name.</summary>
        public string ClassName
        {
            get
            {
                StringBuilder name = new StringBuilder(260);
                User32.GetClassName(Handle, name, name.Capacity);
                return name.ToString();
            }
        }

        /// <summary>The window's bounds in screen coordinates (Empty when it is gone).</summary>
        public Rectangle WindowRectangle
        {
            get
            {
                RECT r;
                return User32.GetWindowRect(Handle, out r) ? new Rectangle(r.Left, r.Top, r.Width, r.Height) : Rectangle.Empty;
            }
        }

        /// <summary>Whether the window shows.</summary>
        public bool Visible
        {
            get { return User32.IsWindowVisible(Handle); }
        }

        /// <summary>
        /// Whether the screen point lies on the window.
        /// </summary>
        public bool Contains(Point point)
        {
            return WindowRectangle.Contains(point);
        }

        /// <summary>
        /// The innermost child window under the screen point (the smallest one containing it), or
        /// this window when no child is there. onlyVisible leaves hidden children out.
        /// </summary>
        public WindowDetails FindChildUnderPoint(Point point, bool onlyVisible)
        {
            WindowDetails found = this;
            long foundArea = Area(WindowRectangle);
            foreach (WindowDetails child in new WindowsEnumerator().GetWindows(this).Items)
            {
                Rectangle r = child.WindowRectangle;
                if ((!onlyVisible || child.Visible) && r.Contains(point) && Area(r) < foundArea)
                {
                    found = child;
                    foundArea = Area(r);
                }
            }
            return found;
        }

        private static long Area(Rectangle r)
        {
            return (long)r.Width * r.Height;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            WindowDetails other = obj as WindowDetails;
            return other != null && other.Handle == Handle;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return Handle.GetHashCode();
        }

        /// <summary>
        /// The visible top-level windows, topmost first, whose width and height are above minSize,
        /// leaving out ignored ones. Never null.
        /// </summary>
        public static List<WindowDetails> GetCurrentWindowDetails(int minSize)
        {
            List<WindowDetails> windows = new List<WindowDetails>();
            foreach (WindowDetails window in new WindowsEnumerator().GetWindows().Items)
            {
                Rectangle r = window.WindowRectangle;
                if (window.Visible && r.Width > minSize && r.Height > minSize)
                {
                    windows.Add(window);
                }
            }
            return windows;
        }

        /// <summary>
        /// Leaves the window out of window lists until UnregisterIgnoreHandle.
        /// </summary>
        public static void RegisterIgnoreHandle(IntPtr hWnd)
        {
            lock (ignoreHandles)
            {
                ignoreHandles.Add(hWnd);
            }
        }

        /// <summary>
        /// Lists the window again.
        /// </summary>
        public static void UnregisterIgnoreHandle(IntPtr hWnd)
        {
            lock (ignoreHandles)
            {
                ignoreHandles.Remove(hWnd);
            }
        }

        /// <summary>
        /// Whether the handle is left out of window lists.
        /// </summary>
        public static bool IsIgnoredHandle(IntPtr hWnd)
        {
            lock (ignoreHandles)
            {
                return ignoreHandles.Contains(hWnd);
            }
        }

        /// <summary>
        /// Whether the window, or the parent it was listed under, is left out of window lists.
        /// </summary>
        public static bool IsIgnoredWindow(WindowDetails window)
        {
            return IsIgnoredHandle(window.Handle) || (window.ParentHandle != IntPtr.Zero && IsIgnoredHandle(window.ParentHandle));
        }

        /// <summary>
        /// Brings the window to the front and activates it.
        /// </summary>
        public static void ToForeground(IntPtr hWnd)
        {
            User32.SetForegroundWindow(hWnd);
        }
    }
}

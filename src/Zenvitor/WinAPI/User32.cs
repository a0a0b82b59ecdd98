using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Zenvitor.WinAPI.Enums;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// user32.dll functions. On Windows each calls Win32; elsewhere each does the same work through
    /// the managed Windows Forms API, on the windows of this program.
    /// </summary>
    public static partial class User32
    {
        /// <summary>
        /// Off Windows: the cursor display counter ShowCursor keeps (shown while 0 or more).
        /// </summary>
        private static int cursorCounter;

        [DllImport("user32.dll", EntryPoint = "ShowCursor")]
        private static extern int NativeShowCursor(bool bShow);

        [DllImport("user32.dll", EntryPoint = "GetPhysicalCursorPos", SetLastError = true)]
        private static extern bool NativeGetPhysicalCursorPos(out POINT lpPoint);

        [DllImport("user32.dll", EntryPoint = "GetCursorInfo", SetLastError = true)]
        private static extern bool NativeGetCursorInfo(ref CursorInfo pci);

        [DllImport("user32.dll", EntryPoint = "CopyIcon", SetLastError = true)]
        private static extern SafeIconHandle NativeCopyIcon(IntPtr hIcon);

        [DllImport("user32.dll", EntryPoint = "GetIconInfo", SetLastError = true)]
        private static extern bool NativeGetIconInfo(SafeIconHandle hIcon, out IconInfo piconinfo);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool NativeEnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, int lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NativeGetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NativeGetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
        private static extern bool NativeGetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool NativeIsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool NativeSetProcessDPIAware();

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr NativeGetDC(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int NativeReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int NativeGetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Raises (show != 0) or lowers the cursor display counter; the cursor shows while the
        /// counter is 0 or more. Returns the new counter.
        /// </summary>
        public static int ShowCursor(int show)
        {
            if (Win32.IsWindows)
            {
                return NativeShowCursor(show != 0);
            }
            int before = cursorCounter;
            cursorCounter += show != 0 ? 1 : -1;
            if (before >= 0 && cursorCounter < 0)
            {
                Cursor.Hide();
            }
            else if (before < 0 && cursorCounter >= 0)
            {
                Cursor.Show();
            }
            return cursorCounter;
        }

        /// <summary>
        /// The cursor position in physical screen pixels.
        /// </summary>
        public static bool GetPhysicalCursorPos(out POINT lpPoint)
        {
            if (Win32.IsWindows)
            {
                return NativeGetPhysicalCursorPos(out lpPoint);
            }
            Point p = Cursor.Position;
            lpPoint = new POINT { X = p.X, Y = p.Y };
            return true;
        }

        /// <summary>
        /// The global cursor: its handle, whether it shows and where.
        /// </summary>
        public static bool GetCursorInfo(out CursorInfo pci)
        {
            pci = new CursorInfo();
            pci.cbSize = Marshal.SizeOf(typeof(CursorInfo));
            if (Win32.IsWindows)
            {
                return NativeGetCursorInfo(ref pci);
            }
            Point p = Cursor.Position;
            pci.flags = cursorCounter >= 0 ? 1 : 0;
            pci.hCursor = (Cursor.Current ?? Cursors.Default).Handle;
            pci.ptScreenPos = new POINT { X = p.X, Y = p.Y };
            return true;
        }

        /// <summary>
        /// A copy of an icon or cursor that the caller owns. Off Windows the cursor (the current
        /// one or a standard one with that handle) is drawn into a 32-bpp icon.
        /// </summary>
        public static SafeIconHandle CopyIcon(IntPtr hIcon)
        {
            if (Win32.IsWindows)
            {
                return NativeCopyIcon(hIcon);
            }
            Cursor cursor = Cursor.Current != null && Cursor.Current.Handle == hIcon ? Cursor.Current : null;
            foreach (PropertyInfo p in typeof(Cursors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Cursor standard = (Cursor)p.GetValue(null, null);
                if (cursor == null && standard.Handle == hIcon)
                {
                    cursor = standard;
                }
            }
            if (cursor == null)
            {
                Win32.SetLastError(1402); // ERROR_INVALID_CURSOR_HANDLE
                return new SafeIconHandle(IntPtr.Zero, Point.Empty);
            }
            Size size = cursor.Size.IsEmpty ? SystemInformation.CursorSize : cursor.Size;
            using (Bitmap image = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    cursor.Draw(g, new Rectangle(Point.Empty, size));
                }
                return new SafeIconHandle(image.GetHicon(), cursor.HotSpot);
            }
        }

        /// <summary>
        /// The hotspot and bitmaps of an icon; the caller deletes the bitmaps with
        /// GDI32.DeleteObject. Off Windows a 32-bpp icon needs no mask: hbmMask is zero.
        /// </summary>
        public static bool GetIconInfo(SafeIconHandle hIcon, out IconInfo piconinfo)
        {
            if (Win32.IsWindows)
            {
                return NativeGetIconInfo(hIcon, out piconinfo);
            }
            piconinfo = new IconInfo();
            if (hIcon == null || hIcon.IsInvalid)
            {
                Win32.SetLastError(1402);
                return false;
            }
            using (Bitmap image = Bitmap.FromHicon(hIcon.DangerousGetHandle()))
            {
                piconinfo.hbmColor = image.GetHbitmap();
            }
            piconinfo.xHotspot = hIcon.HotSpot.X;
            piconinfo.yHotspot = hIcon.HotSpot.Y;
            return true;
        }

        /// <summary>
        /// A Win32Exception for the last error, naming the failed method in Data["Method"].
        /// </summary>
        public static Exception CreateWin32Exception(string method)
        {
            Win32Exception e = new Win32Exception((int)Win32.GetLastErrorCode());
            e.Data.Add("Method", method);
            return e;
        }

        /// <summary>
        /// Calls lpEnumFunc for each window under hWndParent (IntPtr.Zero: each top-level window,
        /// topmost first) until it returns 0. Off Windows these are this program's windows.
        /// </summary>
        public static bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, int lParam)
        {
            if (Win32.IsWindows)
            {
                return NativeEnumChildWindows(hWndParent, lpEnumFunc, lParam);
            }
            System.Collections.Generic.List<Control> windows = new System.Collections.Generic.List<Control>();
            if (hWndParent == IntPtr.Zero)
            {
                foreach (Form form in Application.OpenForms)
                {
                    windows.Insert(0, form);
                }
            }
            else if (Control.FromHandle(hWndParent) != null)
            {
                AddDescendants(Control.FromHandle(hWndParent), windows);
            }
            foreach (Control window in windows)
            {
                if (window.IsHandleCreated && lpEnumFunc(window.Handle, lParam) == 0)
                {
                    break;
                }
            }
            return true;
        }

        private static void AddDescendants(Control parent, System.Collections.Generic.List<Control> list)
        {
            foreach (Control child in parent.Controls)
            {
                list.Add(child);
                AddDescendants(child, list);
            }
        }

        /// <summary>
        /// Copies a window's title (at most nMaxCount - 1 characters) into lpString; returns its
        /// length.
        /// </summary>
        public static int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount)
        {
            if (Win32.IsWindows)
            {
                return NativeGetWindowText(hWnd, lpString, nMaxCount);
            }
            Control c = Control.FromHandle(hWnd);
            return CopyText(c == null ? "" : c.Text, lpString, nMaxCount);
        }

        /// <summary>
        /// Copies a window's class name into lpClassName; returns its length. Off Windows the class
        /// is the control's type name.
        /// </summary>
        public static int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount)
        {
            if (Win32.IsWindows)
            {
                return NativeGetClassName(hWnd, lpClassName, nMaxCount);
            }
            Control c = Control.FromHandle(hWnd);
            return CopyText(c == null ? "" : c.GetType().FullName, lpClassName, nMaxCount);
        }

        private static int CopyText(string text, StringBuilder target, int nMaxCount)
        {
            if (text.Length > nMaxCount - 1)
            {
                text = text.Substring(0, Math.Max(0, nMaxCount - 1));
            }
            target.Length = 0;
            target.Append(text);
            return text.Length;
        }

        /// <summary>
        /// A window's bounds in screen coordinates.
        /// </summary>
        public static bool GetWindowRect(IntPtr hWnd, out RECT lpRect)
        {
            if (Win32.IsWindows)
            {
                return NativeGetWindowRect(hWnd, out lpRect);
            }
            lpRect = new RECT();
            Control c = Control.FromHandle(hWnd);
            if (c == null)
            {
                Win32.SetLastError(1400); // ERROR_INVALID_WINDOW_HANDLE
                return false;
            }
            Rectangle r = c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds);
            lpRect = new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
            return true;
        }

        /// <summary>
        /// Whether a window and its parents are visible.
        /// </summary>
        public static bool IsWindowVisible(IntPtr hWnd)
        {
            if (Win32.IsWindows)
            {
                return NativeIsWindowVisible(hWnd);
            }
            Control c = Control.FromHandle(hWnd);
            return c != null && c.Visible;
        }

        /// <summary>
        /// Brings a window to the front and activates it.
        /// </summary>
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            if (Win32.IsWindows)
            {
                return NativeSetForegroundWindow(hWnd);
            }
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
            {
                return false;
            }
            form.Activate();
            return true;
        }

        /// <summary>
        /// Marks the process DPI-aware, so that the system reports the real DPI. Off Windows no
        /// DPI virtualisation exists: every process already sees the real DPI.
        /// </summary>
        public static bool SetProcessDPIAware()
        {
            return Win32.IsWindows ? NativeSetProcessDPIAware() : true;
        }

        /// <summary>
        /// A device context for a window's client area (IntPtr.Zero: the screen); release it with
        /// ReleaseDC.
        /// </summary>
        public static IntPtr GetDC(IntPtr hWnd)
        {
            return Win32.IsWindows ? NativeGetDC(hWnd) : DeviceContext.CreateForWindow(hWnd);
        }

        /// <summary>
        /// A capability of a device context, by a DeviceCaps index. Off Windows only the DPI
        /// indexes are known; other indexes give 0, as Win32 does for an unsupported one.
        /// </summary>
        public static int GetDeviceCaps(IntPtr hdc, int nIndex)
        {
            if (Win32.IsWindows)
            {
                return NativeGetDeviceCaps(hdc, nIndex);
            }
            DeviceContext dc = DeviceContext.FromHandle(hdc);
            if (dc == null || dc.Graphics == null)
            {
                return 0;
            }
            switch ((DeviceCaps)nIndex)
            {
                case DeviceCaps.LOGPIXELSX:
                    return (int)Math.Round(dc.Graphics.DpiX);
                case DeviceCaps.LOGPIXELSY:
                    return (int)Math.Round(dc.Graphics.DpiY);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Releases a DC from GetDC; returns 1 when released.
        /// </summary>
        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            if (Win32.IsWindows)
            {
                return NativeReleaseDC(hWnd, hDC);
            }
            return DeviceContext.Delete(hDC) ? 1 : 0;
        }
    }
}

using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// A device context of a window (from User32.GetDC), released with User32.ReleaseDC.
    /// </summary>
    public class SafeWindowDCHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private readonly IntPtr hWnd;

        /// <summary>
        /// Wraps the DC hDC of the window hWnd.
        /// </summary>
        public SafeWindowDCHandle(IntPtr hWnd, IntPtr hDC)
            : base(true)
        {
            this.hWnd = hWnd;
            SetHandle(hDC);
        }

        /// <summary>
        /// The DC of the whole screen.
        /// </summary>
        public static SafeWindowDCHandle FromDesktop()
        {
            return new SafeWindowDCHandle(IntPtr.Zero, User32.GetDC(IntPtr.Zero));
        }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            return User32.ReleaseDC(hWnd, handle) == 1;
        }
    }

    /// <summary>
    /// A memory DC (from GDI32.CreateCompatibleDC), deleted on release.
    /// </summary>
    public class SafeCompatibleDCHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        private SafeCompatibleDCHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Wraps a memory DC handle.
        /// </summary>
        public SafeCompatibleDCHandle(IntPtr hDC)
            : base(true)
        {
            SetHandle(hDC);
        }

        /// <summary>
        /// Selects a bitmap into this DC; disposing the result selects the previous object back.
        /// </summary>
        public IDisposable SelectObject(SafeHandle newObject)
        {
            if (Win32.IsWindows)
            {
                IntPtr old = SelectObject(handle, newObject.DangerousGetHandle());
                return new Restorer(() => SelectObject(handle, old));
            }
            DeviceContext dc = DeviceContext.FromHandle(handle);
            SafeHandle previous = dc.Selected;
            dc.Selected = newObject;
            return new Restorer(() => dc.Selected = previous);
        }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            return Win32.IsWindows ? DeleteDC(handle) : DeviceContext.Delete(handle);
        }

        /// <summary>
        /// Runs an action once, on the first Dispose.
        /// </summary>
        private sealed class Restorer : IDisposable
        {
            private Action restore;

            /// <summary>
            /// Runs restore when disposed.
            /// </summary>
            public Restorer(Action restore)
            {
                this.restore = restore;
            }

            /// <summary>
            /// Runs the action, the first time only.
            /// </summary>
            public void Dispose()
            {
                if (restore != null)
                {
                    restore();
                    restore = null;
                }
            }
        }
    }

    /// <summary>
    /// A DIB section bitmap (from GDI32.CreateDIBSection), deleted on release. Off Windows it
    /// holds a System.Drawing bitmap, and the handle is a libgdiplus copy of it taken after each
    /// BitBlt, which Bitmap.FromHbitmap accepts.
    /// </summary>
    public class SafeDibSectionHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeDibSectionHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Off Windows: holds the bitmap, the handle a libgdiplus copy of it.
        /// </summary>
        internal SafeDibSectionHandle(Bitmap bitmap)
            : base(true)
        {
            Bitmap = bitmap;
            SetHandle(bitmap.GetHbitmap());
        }

        /// <summary>Off Windows: the pixels.</summary>
        internal Bitmap Bitmap { get; private set; }

        /// <summary>
        /// Off Windows: takes a new handle from the bitmap after it was drawn into.
        /// </summary>
        internal void Refresh()
        {
            IntPtr old = handle;
            SetHandle(Bitmap.GetHbitmap());
            GDI32.DeleteObject(old);
        }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            if (Bitmap != null)
            {
                Bitmap.Dispose();
            }
            return GDI32.DeleteObject(handle);
        }
    }

    /// <summary>
    /// An icon or cursor handle the program owns (from User32.CopyIcon), destroyed on release.
    /// Off Windows it is a libgdiplus image, as Bitmap.GetHicon returns, with the cursor's hotspot.
    /// </summary>
    public class SafeIconHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private SafeIconHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Wraps an icon handle with the hotspot of the cursor it was made from.
        /// </summary>
        internal SafeIconHandle(IntPtr hIcon, Point hotSpot)
            : base(true)
        {
            HotSpot = hotSpot;
            SetHandle(hIcon);
        }

        /// <summary>Off Windows: the hotspot of the cursor the icon was made from.</summary>
        internal Point HotSpot { get; private set; }

        /// <inheritdoc/>
        protected override bool ReleaseHandle()
        {
            return Win32.IsWindows ? DestroyIcon(handle) : GDI32.DeleteObject(handle);
        }
    }
}

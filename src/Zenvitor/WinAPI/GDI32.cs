using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// gdi32.dll functions. On Windows each calls Win32; elsewhere a memory DC holds a
    /// System.Drawing bitmap, BitBlt from the screen is Graphics.CopyFromScreen, and bitmap and
    /// icon handles are the libgdiplus images that Bitmap.GetHbitmap/GetHicon return.
    /// </summary>
    public static partial class GDI32
    {
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject", SetLastError = true)]
        private static extern bool NativeDeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC", SetLastError = true)]
        private static extern SafeCompatibleDCHandle NativeCreateCompatibleDC(SafeWindowDCHandle hDC);

        [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection", SetLastError = true)]
        private static extern SafeDibSectionHandle NativeCreateDIBSection(SafeWindowDCHandle hdc, ref BitmapInfoHeader bmi,
            uint usage, out IntPtr bits, IntPtr hSection, uint dwOffset);

        [DllImport("gdi32.dll", EntryPoint = "BitBlt", SetLastError = true)]
        private static extern bool NativeBitBlt(SafeCompatibleDCHandle hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
            SafeWindowDCHandle hdcSrc, int nXSrc, int nYSrc, CopyPixelOperation dwRop);

        [DllImport("libgdiplus.so.0", EntryPoint = "GdipDisposeImage")]
        private static extern int GdipDisposeImage(IntPtr image);

        /// <summary>
        /// Deletes a bitmap (or other GDI object) handle.
        /// </summary>
        public static bool DeleteObject(IntPtr hObject)
        {
            if (Win32.IsWindows)
            {
                return NativeDeleteObject(hObject);
            }
            return hObject != IntPtr.Zero && GdipDisposeImage(hObject) == 0;
        }

        /// <summary>
        /// A memory DC compatible with hDC.
        /// </summary>
        public static SafeCompatibleDCHandle CreateCompatibleDC(SafeWindowDCHandle hDC)
        {
            if (Win32.IsWindows)
            {
                return NativeCreateCompatibleDC(hDC);
            }
            return new SafeCompatibleDCHandle(DeviceContext.CreateMemory());
        }

        /// <summary>
        /// A bitmap of the header's size and depth that a memory DC can draw into. Off Windows bits
        /// is IntPtr.Zero: the pixels live in a System.Drawing bitmap.
        /// </summary>
        public static SafeDibSectionHandle CreateDIBSection(SafeWindowDCHandle hdc, ref BitmapInfoHeader bmi, uint usage,
            out IntPtr bits, IntPtr hSection, uint dwOffset)
        {
            if (Win32.IsWindows)
            {
                return NativeCreateDIBSection(hdc, ref bmi, usage, out bits, hSection, dwOffset);
            }
            bits = IntPtr.Zero;
            PixelFormat format = bmi.biBitCount == 32 ? PixelFormat.Format32bppRgb : PixelFormat.Format24bppRgb;
            return new SafeDibSectionHandle(new Bitmap(bmi.biWidth, Math.Abs(bmi.biHeight), format));
        }

        /// <summary>
        /// Copies a block of pixels from hdcSrc to the bitmap selected into hdcDest. Off Windows
        /// the source is the screen (or the window the DC belongs to) and the Windows-only
        /// CaptureBlt flag is dropped.
        /// </summary>
        public static bool BitBlt(SafeCompatibleDCHandle hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
            SafeWindowDCHandle hdcSrc, int nXSrc, int nYSrc, CopyPixelOperation dwRop)
        {
            if (Win32.IsWindows)
            {
                return NativeBitBlt(hdcDest, nXDest, nYDest, nWidth, nHeight, hdcSrc, nXSrc, nYSrc, dwRop);
            }
            DeviceContext dest = DeviceContext.FromHandle(hdcDest.DangerousGetHandle());
            DeviceContext src = DeviceContext.FromHandle(hdcSrc.DangerousGetHandle());
            SafeDibSectionHandle target = dest == null ? null : dest.Selected as SafeDibSectionHandle;
            if (target == null || src == null)
            {
                Win32.SetLastError(6); // ERROR_INVALID_HANDLE
                return false;
            }
            Point origin = src.Origin;
            using (Graphics g = Graphics.FromImage(target.Bitmap))
            {
                g.CopyFromScreen(origin.X + nXSrc, origin.Y + nYSrc, nXDest, nYDest, new Size(nWidth, nHeight),
                    dwRop & ~CopyPixelOperation.CaptureBlt);
            }
            target.Refresh();
            return true;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// A point in screen pixels (Win32 POINT).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        /// <summary>Horizontal position.</summary>
        public int X;

        /// <summary>Vertical position.</summary>
        public int Y;
    }

    /// <summary>
    /// The global cursor's state (Win32 CURSORINFO).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CursorInfo
    {
        /// <summary>Size of this structure in bytes; set by the caller.</summary>
        public int cbSize;

        /// <summary>1 when the cursor is showing, 0 when it is hidden.</summary>
        public int flags;

        /// <summary>Handle of the cursor.</summary>
        public IntPtr hCursor;

        /// <summary>Position of the cursor on the screen.</summary>
        public POINT ptScreenPos;
    }

    /// <summary>
    /// An icon's or cursor's hotspot and bitmaps (Win32 ICONINFO).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IconInfo
    {
        /// <summary>True for an icon, false for a cursor (the hotspot is used).</summary>
        public bool fIcon;

        /// <summary>Hotspot column.</summary>
        public int xHotspot;

        /// <summary>Hotspot row.</summary>
        public int yHotspot;

        /// <summary>Mask bitmap.</summary>
        public IntPtr hbmMask;

        /// <summary>Colour bitmap (zero for a monochrome cursor).</summary>
        public IntPtr hbmColor;
    }

    /// <summary>
    /// Header of a device-independent bitmap (Win32 BITMAPINFOHEADER), uncompressed RGB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>Size of this structure in bytes.</summary>
        public uint biSize;

        /// <summary>Width in pixels.</summary>
        public int biWidth;

        /// <summary>Height in pixels; positive for a bottom-up bitmap.</summary>
        public int biHeight;

        /// <summary>Number of planes, always 1.</summary>
        public short biPlanes;

        /// <summary>Bits per pixel.</summary>
        public short biBitCount;

        /// <summary>Compression; 0 is BI_RGB.</summary>
        public uint biCompression;

        /// <summary>Image size in bytes; may be 0 for BI_RGB.</summary>
        public uint biSizeImage;

        /// <summary>Horizontal resolution in pixels per metre.</summary>
        public int biXPelsPerMeter;

        /// <summary>Vertical resolution in pixels per metre.</summary>
        public int biYPelsPerMeter;

        /// <summary>Colours used in the colour table.</summary>
        public uint biClrUsed;

        /// <summary>Colours that are important.</summary>
        public uint biClrImportant;

        /// <summary>
        /// A header for an uncompressed bitmap of the given size and depth.
        /// </summary>
        public BitmapInfoHeader(int width, int height, short bpp)
        {
            biSize = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader));
            biWidth = width;
            biHeight = height;
            biPlanes = 1;
            biBitCount = bpp;
            biCompression = 0;
            biSizeImage = 0;
            biXPelsPerMeter = 0;
            biYPelsPerMeter = 0;
            biClrUsed = 0;
            biClrImportant = 0;
        }
    }

    /// <summary>
    /// A rectangle by its edges (Win32 RECT).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>Left edge.</summary>
        public int Left;

        /// <summary>Top edge.</summary>
        public int Top;

        /// <summary>Right edge (exclusive).</summary>
        public int Right;

        /// <summary>Bottom edge (exclusive).</summary>
        public int Bottom;

        /// <summary>Right minus Left.</summary>
        public int Width
        {
            get { return Right - Left; }
        }

        /// <summary>Bottom minus Top.</summary>
        public int Height
        {
            get { return Bottom - Top; }
        }
    }

    /// <summary>
    /// What BeginPaint hands out for painting a window (Win32 PAINTSTRUCT).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PAINTSTRUCT
    {
        /// <summary>Display device context to paint with.</summary>
        public IntPtr hdc;

        /// <summary>Whether the background must be erased.</summary>
        public bool fErase;

        /// <summary>The rectangle to paint, in client coordinates.</summary>
        public RECT rcPaint;

        /// <summary>Reserved.</summary>
        public bool fRestore;

        /// <summary>Reserved.</summary>
        public bool fIncUpdate;

        /// <summary>Reserved.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbReserved;
    }

    /// <summary>
    /// Window message numbers, as int so they serve as case labels on Message.Msg.
    /// </summary>
    public static class WindowMessage
    {
        /// <summary>The window must paint its update region.</summary>
        public const int WM_PAINT = 0x000F;

        /// <summary>The window's background must be erased.</summary>
        public const int WM_ERASEBKGND = 0x0014;
    }

    /// <summary>
    /// Callback of EnumChildWindows: return 1 to continue, 0 to stop.
    /// </summary>
    public delegate int EnumWindowsProc(IntPtr hWnd, int lParam);
}

namespace Zenvitor.WinAPI.Enums
{
    /// <summary>
    /// Capability indexes of GetDeviceCaps.
    /// </summary>
    public enum DeviceCaps
    {
        /// <summary>Logical pixels per inch across the screen.</summary>
        LOGPIXELSX = 88,

        /// <summary>Logical pixels per inch down the screen.</summary>
        LOGPIXELSY = 90
    }
}

using System;
using System.Drawing;
using System.Runtime.InteropServices;

using Zenvitor.WinAPI;
using Zenvitor.ScreenCaptureImage;

using ImageFormat = System.Drawing.Imaging.ImageFormat;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Zenvitor.ScreenRecorder;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// http://msdn.microsoft.com/zh-cn/library/windows/desktop/aa383015(v=vs.85).aspx
    /// 
    /// Avoid using GDI in combination with DirectX. Applications will cease functioning after the 
    /// first call to the IDXGISwapChain::Present method if GDI has been used to draw to a surface 
    /// that is later flipped. DirectX 9Ex does not have enhanced additional protection against 
    /// this behavior.
    /// </summary>
    class ScreenCaptor
    {
        #region Full screen capture

        /// <summary>
        /// Any exception from the capture is logged and turned into null, so callers only need a
        /// null check.
        /// </summary>
        public static Bitmap CaptureFullScreen()
        {
            try
            {
                return GetBitmapDataFullScreen();
            }
            catch (Exception exc)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureFullScreen", "CaptureFullScreen failed, " + exc.Message);
            }
            return null;
        }

        #endregion Full screen capture

        #region Rectangle capture
        /// <summary>
        /// Rejects an empty rectangle or one with zero width or height with null before any
        /// capture. Otherwise the rectangle is clipped to the primary screen and cut from a fresh
        /// full-screen capture.
        /// </summary>
        public static Bitmap CaptureRectangle(Rectangle rect)
        {
            if (rect == Rectangle.Empty)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureRectangle", "CaptureRectangle failed, empty rect.");
                return null;
            }
            if (rect.Width == 0 || rect.Height == 0)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureRectangle", String.Format("CaptureRectangle failed, wrong rect: {0}.", rect.ToString()));
                return null;
            }

            // Rectangle.Intersect leaves the rectangle empty when it lies wholly off the primary
            // screen.
            CheckAndCorrectCaptureRectangle(ref rect);
            try
            {
                // The full-screen bitmap is only the source for the cut and is disposed on return.
                using (Bitmap sourceBitmap = GetBitmapDataFullScreen())
                {
                    if (sourceBitmap != null)
                    {
                        return ImageOperator.CloneArea(sourceBitmap, rect, PixelFormat.Undefined);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureRectangle", "CaptureRectangle failed, " + exc.Message);
            }
            return null;
        }

        public static Bitmap CaptureRegion(System.Drawing.Region region)
        {
            if (region == null)
            {
                return null;
            }
            // Region.Intersect changes the passed region in place, so the caller's region is
            // clipped as well.
            CheckAndCorrectCaptureRegion(ref region);
            try
            {
                using (Bitmap sourceBitmap = GetBitmapDataFullScreen())
                {
                    if (sourceBitmap != null)
                    {
                        return ImageOperator.CloneArea(sourceBitmap, region);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureRegion", "Failed to capture region, " + exc.Message);
            }
            return null;
        }
        #endregion Rectangle capture

        #region Capture cursor
        public static Icon CaptureCursor()
        {
            CursorInfo cursorInfo = new CursorInfo();
            cursorInfo.cbSize = Marshal.SizeOf(cursorInfo);
            if (!User32.GetCursorInfo(out cursorInfo))
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureCursor", String.Format("Failed to GetCursorInfo, LastError {0}.",
                    Win32.GetMessage(Win32.GetLastErrorCode())));
                return null;
            }
            // A flags value of 1 is the Win32 cursor-showing state. Any other value, including a
            // hidden cursor, returns null.
            if (cursorInfo.flags != 1)
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureCursor", String.Format("Cursor is not showing."));
                return null;
            }

            // Copying gives a handle of our own, so the returned Icon does not depend on the live
            // system cursor.
            SafeIconHandle hicon = User32.CopyIcon(cursorInfo.hCursor);
            IconInfo iconInfo = new IconInfo();
            if (!User32.GetIconInfo(hicon, out iconInfo))
            {
                Logger.Error(typeof(ScreenCaptor).Name, "CaptureCursor", String.Format("Failed to GetIconInfo, LastError {0}.",
                    Win32.GetMessage(Win32.GetLastErrorCode())));
                return null;
            }
            // Icon.FromHandle does not own the handle, so the icon is cloned into one that owns
            // its own copy, and the copied cursor handle is released at once.
            Icon ret = (Icon)Icon.FromHandle(hicon.DangerousGetHandle()).Clone();
            hicon.Dispose();
            // GetIconInfo creates the mask and colour bitmaps for the caller, and only the icon
            // is kept, so both are deleted here. A monochrome cursor has no colour bitmap,
            // hence the zero checks.
            if (iconInfo.hbmMask != IntPtr.Zero)
            {
                GDI32.DeleteObject(iconInfo.hbmMask);
            }
            if (iconInfo.hbmColor != IntPtr.Zero)
            {
                GDI32.DeleteObject(iconInfo.hbmColor);
            }
            return ret;
        }

        /// <summary>
        /// From Windows Vista on (major version 6), physical coordinates are read so DPI
        /// virtualization does not shift the position. On failure or on older systems the Windows
        /// Forms position is used.
        /// </summary>
        public static System.Drawing.Point GetCursorLocation()
        {
            POINT p=new POINT();

            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                if (User32.GetPhysicalCursorPos(out p))
                {
                    return new System.Drawing.Point(p.X, p.Y);
                }
                else
                {
                    Logger.Error(typeof(ScreenCaptor).Name, "GetCursorLocation", String.Format("Error retrieving PhysicalCursorPos : {0}",
                        Win32.GetMessage(Win32.GetLastErrorCode())));
                }
            }
            return new System.Drawing.Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
        }
        #endregion Capture cursor


        #region Utility methods

        /// <summary>
        /// Captures the primary screen into a new bitmap. Throws when the desktop DC, the
        /// compatible DC or the DIB section cannot be created. A failure converting the DIB is only
        /// logged, and null is returned.
        /// </summary>
        private static Bitmap GetBitmapDataFullScreen()
        {
            Bitmap bitmap = null;

            IntPtr PtrData = new IntPtr();
            using (SafeWindowDCHandle desktopDCHandle = SafeWindowDCHandle.FromDesktop())
            {
                if (desktopDCHandle.IsInvalid)
                {
                    throw CreateCaptureException("desktopDCHandle", "desktopDCHandle not valid");
                }
                using (SafeCompatibleDCHandle hdcDest = GDI32.CreateCompatibleDC(desktopDCHandle))
                {
                    if (hdcDest.IsInvalid)
                    {
                        throw CreateCaptureException("CreateCompatibleDC", "CompatibleDCHandle not valid");
                    }

                    // set the last error to 0 for a correct check
                    Win32.SetLastError(0);
                    // No alpha or transparency is needed, so 24 bits per pixel are used
                    BitmapInfoHeader bitmapInfo = new BitmapInfoHeader(GetScreenBounds().Width, GetScreenBounds().Height,
                        24);

                    // The 0 selects RGB colour usage. PtrData receives the pixel buffer, which
                    // belongs to the DIB section.
                    using (SafeDibSectionHandle bmHandle = GDI32.CreateDIBSection(
                        desktopDCHandle, ref bitmapInfo, 0, out PtrData, IntPtr.Zero, 0))
                    {
                        if (bmHandle.IsInvalid)
                        {
                            Exception exc = CreateCaptureException("CreateDIBSection", "DibSectionHandle not valid");
                            exc.Data.Add("hdcDest", hdcDest.DangerousGetHandle().ToInt32());
                            exc.Data.Add("hdcSrc", desktopDCHandle.DangerousGetHandle().ToInt32());
                            throw exc;
                        }

                        using (hdcDest.SelectObject(bmHandle))
                        {
                            // A source origin of 0,0 matches the primary screen, whose top-left is
                            // the virtual-screen origin. CaptureBlt also copies layered windows.
                            GDI32.BitBlt(hdcDest, 0, 0, GetScreenBounds().Width, GetScreenBounds().Height,
                                desktopDCHandle, 0, 0, CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
                        }

                        try
                        {
                            using (Bitmap bitmapFromHbitmap = Bitmap.FromHbitmap(bmHandle.DangerousGetHandle()))
                            {
                                // The pixels are drawn into a new Bitmap so the result outlives
                                // the DIB section disposed at the end of this block. A new Bitmap
                                // of this size defaults to 32 bpp ARGB.
                                bitmap = new Bitmap(bitmapFromHbitmap.Width, bitmapFromHbitmap.Height);
                                using (Graphics graphics = Graphics.FromImage(bitmap))
                                {
                                    // create a copy of the image.
                                    graphics.DrawImageUnscaled(bitmapFromHbitmap, 0, 0);
                                }
                            }
                        }
                        catch (Exception applicationException)
                        {
                            Logger.Error(typeof(ScreenCaptor).Name, "GetBitmapDataFullScreen", "Failed in FromHbitmap, " + applicationException.Message);
                        }
                    }
                }
            }
            return bitmap;
        }

        // helper to create capture exception
        private static Exception CreateCaptureException(string method, string detailDesc)
        {
            Exception exc = User32.CreateWin32Exception(method);
            // The detail text is attached under the "desc" key of Exception.Data.
            exc.Data.Add("desc", detailDesc);
            return exc;
        }

        #endregion Utility methods

        #region Utility properties
        /// <summary>
        /// Only the primary monitor is captured; other monitors lie outside these bounds.
        /// </summary>
        private static Rectangle GetScreenBounds()
        {
            return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        }
        #endregion Utility properties

        #region Check rect
        private static void CheckAndCorrectCaptureRectangle(ref Rectangle rect)
        {
            rect.Intersect(GetScreenBounds());
        }

        /// <summary>
        /// If the region is larger than the screen, part of the captured bitmap would be transparent.
        /// </summary>
        private static void CheckAndCorrectCaptureRegion(ref System.Drawing.Region region)
        {
            region.Intersect(GetScreenBounds());
        }
        #endregion Check rect
    }
}

/*
 * Reads the screen's DPI once, when the class is first used, and scales pixel values to match it.
 * The static constructor declares the process DPI-aware before it queries the screen device
 * context, so the DPI it reads is the one a DPI-aware process sees. It stores a horizontal and a
 * vertical factor equal to DPI/96. The scaling helpers multiply by those factors only when Scaled
 * is true, and truncate the result to int. With 144 DPI, for example, both factors are 1.5 and
 * GetScaledSize(100, 20) returns 150×30.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Permissions;

using Zenvitor.WinAPI;
using Zenvitor.WinAPI.Enums;

namespace Zenvitor.ScreenRecorder
{
    public class DpiProcessor
    {
        /// <summary>
        /// Set only by GetSystemDpi, and only from horizontal DPI exceeding 96; it stays false if
        /// the screen DC cannot be obtained.
        /// </summary>
        public static bool Scaled { get; private set; }

        /// <summary>
        /// These defaults are what every helper uses if the DPI query fails, so callers get
        /// unscaled values instead of an exception.
        /// </summary>
        static DpiProcessor()
        {
            dpiX = 96f;
            dpiY = 96f;
            dpiAware = false;
            dpiScaleFactorX = 1.0f;
            dpiScaleFactorY = 1.0f;
            
            SetDpiAware();
            GetSystemDpi();
        }

        /// <summary>
        /// Raw DPI read from the screen DC; 96 is the unscaled baseline.
        /// </summary>
        private static float dpiX, dpiY;
        /// <summary>
        /// Guards SetDpiAware so the native call runs at most once per process.
        /// </summary>
        private static bool dpiAware;
        private static float dpiScaleFactorX, dpiScaleFactorY;

        private static float DpiScaleFactorX
        {
            get { return dpiScaleFactorX; }
            set 
            {
                dpiScaleFactorX = value;
            }
        }

        private static float DpiScaleFactorY
        {
            get { return dpiScaleFactorY; }
            set
            {
                dpiScaleFactorY = value;
            }
        }

        /// <summary>
        /// Compares the factors rather than Scaled. A DPI below 96 gives factors under 1.0, so this
        /// returns true while Scaled stays false and the helpers return values unchanged.
        /// </summary>
        public static bool NeedDpiAdjust
        {
            get
            {
                return DpiScaleFactorX != 1.0f || DpiScaleFactorY != 1.0f;
            }
        }
        
        /// <summary>
        /// The flag is set even on OS versions below 6, where the native call is skipped, so later
        /// calls do nothing either way.
        /// </summary>
        public static void SetDpiAware()
        {
            if (!dpiAware)
            {
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    User32.SetProcessDPIAware();
                }

                dpiAware = true;
            }
        }

        // Given val as a size, get scale value
        public static int GetScaledValue(int val, ScaleXY scaleXY)
        {
            // Values pass through unchanged at 96 DPI or on query failure, so callers can always
            // route sizes through here.
            if (!Scaled)
            {
                return val;
            }

            switch (scaleXY)
            {
                case ScaleXY.X:
                    return (int)(val * DpiScaleFactorX);
                case ScaleXY.Y:
                // Any value other than X, including an unexpected enum value, is scaled
                // vertically.
                default:
                    // Truncation, not rounding: 101 at a factor of 1.25 gives 126.
                    return (int)(val * DpiScaleFactorY);
            }
        }

        public static Point GetScaledPoint(Point pt)
        {
            if (!Scaled)
            {
                return pt;
            }

            return new Point((int)(pt.X * DpiScaleFactorX), (int)(pt.Y * DpiScaleFactorY));
        }

        public static Point GetScaledPoint(int x, int y)
        {
            if (!Scaled)
            {
                return new Point(x, y);
            }

            return new Point((int)(x * DpiScaleFactorX), (int)(y * DpiScaleFactorY));
        }

        public static Size GetScaledSize(Size val)
        {
            if (!Scaled)
            {
                return val;
            }

            return new Size((int)(val.Width * DpiScaleFactorX), (int)(val.Height * DpiScaleFactorY));
        }

        public static Size GetScaledSize(int width, int height)
        {
            if (!Scaled)
            {
                return new Size(width, height);
            }

            return new Size((int)(width * DpiScaleFactorX), (int)(height * DpiScaleFactorY));
        }

        public static Padding GetScaledPadding(Padding val)
        {
            if (!Scaled)
            {
                return val;
            }

            return new Padding(
                (int)(val.Left * DpiScaleFactorX),
                (int)(val.Top * DpiScaleFactorY),
                (int)(val.Right * DpiScaleFactorX),
                (int)(val.Bottom * DpiScaleFactorY));
        }

        public static Padding GetScaledPadding(int left, int top, int right, int bottom)
        {
            if (!Scaled)
            {
                return new Padding(left, top, right, bottom);
            }

            return new Padding(
                (int)(left * DpiScaleFactorX),
                (int)(top * DpiScaleFactorY),
                (int)(right * DpiScaleFactorX),
                (int)(bottom * DpiScaleFactorY));
        }

        private static void GetSystemDpi()
        {
            // A null window handle requests the DC for the whole screen; if none is returned, the
            // defaults set in the constructor remain.
            IntPtr ptr = User32.GetDC(IntPtr.Zero);
            if (ptr != IntPtr.Zero)
            {
                try
                {
                    dpiX = User32.GetDeviceCaps(ptr, (int)DeviceCaps.LOGPIXELSX);
                    dpiY = User32.GetDeviceCaps(ptr, (int)DeviceCaps.LOGPIXELSY);
                    DpiScaleFactorX = dpiX / 96.0f;
                    DpiScaleFactorY = dpiY / 96.0f;

                    // Only the horizontal DPI decides whether scaling is applied, although both
                    // factors are stored.
                    Scaled = dpiX > 96.0f;
                }
                finally
                {
                    // Runs in finally so the DC is released even if a device query throws.
                    User32.ReleaseDC(IntPtr.Zero, ptr);
                }
            }
        }

    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Reads the scale of the display a control is drawn on.
    /// </summary>
    public static class DpiExtension
    {
        /// <summary>
        /// Gives the horizontal and vertical scale factors of the control's display, its DPI divided
        /// by 96 (1 at 96 DPI, 1.25 at 120 DPI). Before the control has a handle the screen's DPI is
        /// read, so no handle is created here.
        /// </summary>
        public static void RefreshDpi(this Control control, out float scaleX, out float scaleY)
        {
            using (Graphics graphics = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleX = graphics.DpiX / 96f;
                scaleY = graphics.DpiY / 96f;
            }
        }
    }

    /// <summary>
    /// The ref form of <see cref="DpiExtension.RefreshDpi(Control, out float, out float)"/>; it lives
    /// in its own class because overloads may not differ by ref and out alone.
    /// </summary>
    public static class DpiRefExtension
    {
        /// <summary>
        /// Overwrites scaleX and scaleY with the scale factors of the control's display.
        /// </summary>
        public static void RefreshDpi(this Control control, ref float scaleX, ref float scaleY)
        {
            control.RefreshDpi(out scaleX, out scaleY);
        }
    }
}

using System.Windows.Forms;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder.BaseForms
{
    /// <summary>
    /// The base of the recorder's own forms: it can refuse the user's close command.
    /// </summary>
    public class BaseForm : Form
    {
        private const int WM_CLOSE = 0x0010;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;
        private bool refuseClose;

        /// <summary>
        /// When true, the user's close command (close button, Alt+F4, the window manager's close)
        /// is ignored; the code's own Close() still closes the form.
        /// </summary>
        public bool DisableUserClose { get; set; }

        /// <summary>
        /// Drops SC_CLOSE while <see cref="DisableUserClose"/> is set.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (DisableUserClose && m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_CLOSE)
            {
                // Mono turns the window manager's close into SC_CLOSE and then WM_CLOSE: that one goes too.
                refuseClose = !Win32.IsWindows;
                return;
            }
            if (m.Msg == WM_CLOSE && refuseClose)
            {
                refuseClose = false;
                return;
            }
            base.WndProc(ref m);
        }
    }
}

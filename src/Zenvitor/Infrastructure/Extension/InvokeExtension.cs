using System;
using System.Windows.Forms;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Running code on a control's own thread.
    /// </summary>
    public static class InvokeExtension
    {
        /// <summary>
        /// Calls the method with the arguments on the control's thread: directly when the caller is
        /// already on it (or the control has no handle), else through Invoke, or BeginInvoke when
        /// <paramref name="async"/> is set.
        /// </summary>
        public static void InvokeIfRequired(this Control control, bool async, Delegate method, params object[] args)
        {
            if (control != null && control.InvokeRequired)
            {
                if (async)
                    control.BeginInvoke(method, args);
                else
                    control.Invoke(method, args);
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }
    }
}

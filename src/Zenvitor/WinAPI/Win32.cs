using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// The calling thread's last error code and its text. On Windows the code is the system's;
    /// elsewhere the WinAPI classes keep it themselves.
    /// </summary>
    public static partial class Win32
    {
        /// <summary>
        /// True on Windows, where the WinAPI classes call Win32; elsewhere they do the same work
        /// through the managed Windows Forms and System.Drawing API.
        /// </summary>
        internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [ThreadStatic]
        private static uint lastError;

        [DllImport("kernel32.dll", EntryPoint = "SetLastError", SetLastError = true)]
        private static extern void NativeSetLastError(uint dwErrCode);

        /// <summary>
        /// The last error code set on this thread.
        /// </summary>
        public static uint GetLastErrorCode()
        {
            return IsWindows ? (uint)Marshal.GetLastWin32Error() : lastError;
        }

        /// <summary>
        /// Sets the last error code of this thread (0 clears it).
        /// </summary>
        public static void SetLastError(uint code)
        {
            if (IsWindows)
            {
                NativeSetLastError(code);
            }
            else
            {
                lastError = code;
            }
        }

        /// <summary>
        /// The system's text for an error code.
        /// </summary>
        public static string GetMessage(uint code)
        {
            return new Win32Exception((int)code).Message;
        }
    }
}

using System;
using System.IO;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder;

namespace Zenvitor
{
    /// <summary>
    /// The start of the program: prepares the folders and settings the parts expect, then opens
    /// the main window.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Creates the log folder and points the settings at Settings.ini in the user's data folder.
        /// </summary>
        public static void Setup()
        {
            Directory.CreateDirectory(Zenvitor.CommUtilities.Config.UserAppLogDir);
            Ini.IniFilePath = Path.Combine(Zenvitor.CommUtilities.Config.UserAppDataPath, "Settings.ini");
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Setup();
            if (FFMpegVideoConvert.FFmpegLibraries.Check() is string ffmpegError)
                MessageBox.Show(ffmpegError, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Application.Run(new MainForm());
        }
    }
}

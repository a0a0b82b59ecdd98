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
        /// Creates the log folder, points the settings at Settings.ini in the user's data folder and
        /// starts the recorder.
        /// </summary>
        public static void Setup()
        {
            Directory.CreateDirectory(Zenvitor.CommUtilities.Config.UserAppLogDir);
            Ini.IniFilePath = Path.Combine(Zenvitor.CommUtilities.Config.UserAppDataPath, "Settings.ini");
            RecordEnv.InitRecorder();
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Setup();
            string ffmpegError = FFMpegVideoConvert.FFmpegLibraries.Check();
            if (ffmpegError != null)
            {
                MessageBox.Show(ffmpegError, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Zenvitor.Net.Video.YTHelper.CheckUpdates();
            Application.Run(new MainForm());
            WebcamProcessor.Clear();
            RecordEnv.UninitRecorder();
        }
    }
}

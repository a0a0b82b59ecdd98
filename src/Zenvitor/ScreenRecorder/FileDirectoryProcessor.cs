/*
 * Decides where recordings are saved and handles path strings for the recorder. On first use, the
 * static constructor works out a default folder under the user's Documents, named from the
 * application's company and product plus "Recording". It creates that folder if needed and falls
 * back to the startup path if creation fails. The auto-save directory comes from RecorderConfig,
 * and the default is written back into the config when that value is empty. The remaining helpers
 * split paths with plain string searches rather than System.IO.Path, and open Explorer on a folder
 * or file.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
    public class FileDirectoryProcessor
    {
        static FileDirectoryProcessor()
        {
            // Set before initialization so the field is never null, even while the initializer is
            // running.
            defaultOutputDirectory = "";
            IntializeDefaultOutputDirectory();
        }

        /// <summary>
        /// Private constructor; the class is used only through its static members.
        /// </summary>
        private FileDirectoryProcessor()
        {
        }


        private static string defaultOutputDirectory;
        public static string GetDefaultOutputDirectory()
        {
            return defaultOutputDirectory;
        }

        /// <summary>
        /// Has a side effect: an empty config value is replaced with the default directory, so
        /// later reads of RecorderConfig.OutputAutoSaveDir see it too.
        /// </summary>
        public static string GetAutoSaveDirectory()
        {
            if (string.IsNullOrEmpty(RecorderConfig.OutputAutoSaveDir))
            {
                RecorderConfig.OutputAutoSaveDir = defaultOutputDirectory;
            }

            return RecorderConfig.OutputAutoSaveDir;
        }

        /// <summary>
        /// Prefers selecting an existing target file in Explorer. It opens the bare directory only
        /// otherwise, and does nothing if neither exists. Exceptions from Process.Start are logged,
        /// not thrown.
        /// </summary>
        public static void OpenDirectory(string dirPath, string targetFile = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(targetFile) && File.Exists(targetFile))
                {
                    // Explorer's /select switch opens the containing folder with the file
                    // highlighted; quotes keep paths with spaces intact.
                    Process.Start("explorer.exe", string.Format(" /select,\"{0}\"", targetFile));
                }
                else if (Directory.Exists(dirPath))
                {
                    Process.Start("explorer.exe", string.Format("\"{0}\"", dirPath));
                }
            }
            catch (Exception ex)
            {
                // log
                Logger.Error("FileDirectoryProcessor", "OpenDirectory", string.Format("Failed to open dir, {0}, {1}, {2}.", dirPath, targetFile, ex.Message));
            }
        }

        public static bool IsValidDir(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        /// <summary>
        /// Splits at the last separator, keeping it on dir: "C:\rec\a.mp4" gives dir "C:\rec\" and
        /// name "a.mp4". Null or empty input leaves both empty.
        /// </summary>
        public static void GetFileDirAndName(string fullPath, out string dir, out string name)
        {
            dir = "";
            name = "";

            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }

            int index = fullPath.LastIndexOf('\\');
            // A forward slash is searched only when there is no backslash at all, so in mixed
            // paths the last backslash wins.
            if (index == -1)
            {
                index = fullPath.LastIndexOf('/');
            }

            // No separator, or one only at position 0, treats the whole string as the name:
            // "\a.mp4" yields name "\a.mp4" and an empty dir.
            if (index == -1 || index == 0)
            {
                name = fullPath;
                return;
            }

            // A trailing separator means the input is a directory: "C:\rec\" gives dir "C:\rec\"
            // and an empty name.
            if (index == fullPath.Length - 1)
            {
                dir = fullPath;
                return;
            }

            dir = fullPath.Substring(0, index + 1);
            name = fullPath.Substring(index + 1);
        }

        /// <summary>
        /// Splits at the last dot: "clip.tar.gz" gives title "clip.tar" and ext "gz"; "clip." gives
        /// title "clip" and an empty ext; "clip" gives title "clip".
        /// </summary>
        public static void GetFileTitleAndExt(string fileName, out string title, out string ext)
        {
            title = "";
            ext = "";

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            int index = fileName.LastIndexOf('.');
            if (index == -1)
            {
                title = fileName;
                return;
            }

            if (index == fileName.Length - 1)
            {
                title = fileName.Substring(0, index);
                return;
            }

            title = fileName.Substring(0, index);
            ext = fileName.Substring(index + 1);
        }

        /// <summary>
        /// Returns the name part without its last extension, so "C:\rec\a.b.mp4" gives "a.b", and a
        /// path ending in a separator gives "".
        /// </summary>
        public static string GetFileTitle(string fullPath)
        {
            string dir, name;
            GetFileDirAndName(fullPath, out dir, out name);

            string title = "";
            if (!string.IsNullOrEmpty(name))
            {
                int index = name.LastIndexOf('.');
                if (index == -1)
                {
                    title = name;
                }
                else if (index == name.Length - 1)
                {
                    title = name.Substring(0, index);
                }
                else
                {
                    title = name.Substring(0, index);
                }
            }

            return title;
        }

        private static void IntializeDefaultOutputDirectory()
        {
            // Environment.SpecialFolder.Personal resolves to the user's Documents folder; the
            // subfolders come from the assembly's company and product attributes.
            defaultOutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Application.CompanyName, Application.ProductName, "Recording");
            if (!Directory.Exists(defaultOutputDirectory))
            {
                try
                {
                    Directory.CreateDirectory(defaultOutputDirectory);
                    //log
                    Logger.Info("FileDirectoryProcessor", "IntializeDefaultOutputDirectory", string.Format("Directory {0} created.", defaultOutputDirectory));
                }
                catch (Exception ex)
                {
                    // log
                    Logger.Info("FileDirectoryProcessor", "IntializeDefaultOutputDirectory", string.Format("Failed to create {0}, {1}.", defaultOutputDirectory, ex.Message));
                    // Cleared so the fallback below takes effect after a failed create.
                    defaultOutputDirectory = "";
                }
            }

            if (defaultOutputDirectory == "")
            {
                // Ends with a backslash so the value can be joined to a file name directly.
                defaultOutputDirectory = Application.StartupPath + "\\";
            }
        }

    }

}

using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// Operation of <see cref="SHFILEOPSTRUCT.wFunc"/>.
    /// </summary>
    public enum FILEOP_FUNK : uint
    {
        /// <summary>Delete the files in pFrom.</summary>
        FO_DELETE = 3
    }

    /// <summary>
    /// Flags of <see cref="SHFILEOPSTRUCT.fFlags"/>.
    /// </summary>
    [Flags]
    public enum FILEOP_FLAGS : ushort
    {
        /// <summary>Show no progress.</summary>
        FOF_SILENT = 0x4,

        /// <summary>Keep undo information: a deleted file goes to the recycle bin (the trash).</summary>
        FOF_ALLOWUNDO = 0x40
    }

    /// <summary>
    /// The shell's file operation (Win32 SHFILEOPSTRUCTW).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEOPSTRUCT
    {
        /// <summary>Owner window of the shell's dialogs.</summary>
        public IntPtr hwnd;

        /// <summary>Operation to perform.</summary>
        public FILEOP_FUNK wFunc;

        /// <summary>Source paths, each ended by a NUL, the list by a further NUL.</summary>
        public string pFrom;

        /// <summary>Destination paths (not used for FO_DELETE).</summary>
        public string pTo;

        /// <summary>Flags of the operation.</summary>
        public FILEOP_FLAGS fFlags;

        /// <summary>Set when the user aborted the operation.</summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;

        /// <summary>Name mappings handle.</summary>
        public IntPtr hNameMappings;

        /// <summary>Title of the progress dialog.</summary>
        public string lpszProgressTitle;
    }

    /// <summary>
    /// Shell file operations. On Windows they call shell32; elsewhere FO_DELETE with FOF_ALLOWUNDO
    /// moves each file to the freedesktop.org trash ($XDG_DATA_HOME/Trash, by default
    /// ~/.local/share/Trash) with its .trashinfo, and FO_DELETE without it deletes the file.
    /// </summary>
    public static class Shell32
    {
        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int NativeSHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Performs the file operation; returns 0 on success, else an error code.
        /// </summary>
        public static int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp)
        {
            if (Win32.IsWindows)
            {
                return NativeSHFileOperation(ref lpFileOp);
            }

            try
            {
                foreach (string path in (lpFileOp.pFrom ?? "").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if ((lpFileOp.fFlags & FILEOP_FLAGS.FOF_ALLOWUNDO) != 0)
                    {
                        MoveToTrash(Path.GetFullPath(path));
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    else
                    {
                        throw new FileNotFoundException(null, path);
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.HResult & 0xFFFF;
            }
            return 0;
        }

        /// <summary>
        /// Moves a file into the trash's files folder under a free name and writes its info file.
        /// </summary>
        private static void MoveToTrash(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(null, path);
            }

            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
            {
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            string filesDir = Path.Combine(dataHome, "Trash", "files");
            string infoDir = Path.Combine(dataHome, "Trash", "info");
            Directory.CreateDirectory(filesDir);
            Directory.CreateDirectory(infoDir);

            string info = "[Trash Info]\nPath=" + EscapePath(path) + "\nDeletionDate="
                + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n";
            string name = Path.GetFileName(path);
            for (int i = 1; ; i++)
            {
                string infoFile = Path.Combine(infoDir, name + ".trashinfo");
                if (!File.Exists(Path.Combine(filesDir, name)))
                {
                    try
                    {
                        // Creating the info file first and only when it is new reserves the name.
                        using (FileStream fs = new FileStream(infoFile, FileMode.CreateNew, FileAccess.Write))
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(info);
                            fs.Write(bytes, 0, bytes.Length);
                        }
                        break;
                    }
                    catch (IOException) when (File.Exists(infoFile))
                    {
                    }
                }
                name = Path.GetFileNameWithoutExtension(path) + "." + i + Path.GetExtension(path);
            }

            try
            {
                File.Move(path, Path.Combine(filesDir, name));
            }
            catch
            {
                File.Delete(Path.Combine(infoDir, name + ".trashinfo"));
                throw;
            }
        }

        /// <summary>
        /// Percent-encodes an absolute path for the Path key of a .trashinfo file.
        /// </summary>
        private static string EscapePath(string path)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(path))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "/-_.~".IndexOf(c) >= 0)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("%{0:X2}", b);
                }
            }
            return sb.ToString();
        }
    }
}

using System;
using System.IO;
using System.Windows.Forms;

namespace Zenvitor.CommUtilities
{
    /// <summary>
    /// The folders shared by every part of the program, under the user's application data folder.
    /// </summary>
    public class Config
    {
        private static string userAppLogDir = "";

        /// <summary>
        /// Application data folder of this product: %APPDATA%\CompanyName\ProductName.
        /// </summary>
        public static string UserAppDataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Application.CompanyName, Application.ProductName);
            }
        }

        /// <summary>
        /// Folder of the log files; the Log subfolder of UserAppDataPath unless set.
        /// </summary>
        public static string UserAppLogDir
        {
            get
            {
                if (string.IsNullOrEmpty(userAppLogDir))
                {
                    userAppLogDir = Path.Combine(UserAppDataPath, "Log");
                }
                return userAppLogDir;
            }
            set
            {
                userAppLogDir = value;
            }
        }

        /// <summary>
        /// For derived configurations; the members are static.
        /// </summary>
        protected Config() { }
    }
}

using Zenvitor.ScreenRecorder;
using System;
using System.IO;
using System.Security.Cryptography;
using Zenvitor.CommUtilities;

namespace Zenvitor.ScreenRecorder
{
    public class Config:Zenvitor.CommUtilities.Config
    {
        public const string Version = "20150816";

        private static string logFile = "";
        /// <summary>
        /// Built on first read from the base config's UserAppLogDir, then cached.
        /// </summary>
        public static string LogFile
        {
            get
            {
                if (string.IsNullOrEmpty(logFile))
                {
                    logFile = Path.Combine(UserAppLogDir, "Zenvitor.ScreenRecorder.log");
                }
                return logFile;
            }
        }

        private static string appName = "Screen Recorder";

        public static string AppName
        {
            get
            {
                return Config.appName;
            }
            set
            {
                // Null or empty values are ignored, so AppName never becomes blank.
                if (!string.IsNullOrEmpty(value))
                {
                    Config.appName = value;
                }
            }
        }

        /// <summary>
        /// Private, so the settings are reached only through static members.
        /// </summary>
        private Config() { }
    }
}

using System;
using System.IO;

namespace Zenvitor.CommUtilities
{
    /// <summary>
    /// Appends one line per message to a log file; a failure to write is ignored.
    /// </summary>
    public class Log
    {
        private readonly string logFilePath;
        private readonly string version;
        private readonly object writeLock = new object();

        /// <summary>
        /// A log that appends to the file, each line marked with the version.
        /// </summary>
        public Log(string logFilePath, string version)
        {
            this.logFilePath = logFilePath;
            this.version = version;
        }

        /// <summary>
        /// Logs an information.
        /// </summary>
        public void i(string className, string funcName, string message)
        {
            Write("INFO", className, funcName, message);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public void w(string className, string funcName, string message)
        {
            Write("WARN", className, funcName, message);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public void e(string className, string funcName, string message)
        {
            Write("ERROR", className, funcName, message);
        }

        private void Write(string level, string className, string funcName, string message)
        {
            try
            {
                lock (writeLock)
                {
                    File.AppendAllText(logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}.{4}: {5}{6}",
                        DateTime.Now, version, level, className, funcName, message, Environment.NewLine));
                }
            }
            catch
            {
                // Logging never breaks the caller.
            }
        }
    }
}

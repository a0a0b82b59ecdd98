/*
 * Static logging front end: one shared log object, built from the configured log file and version,
 * receives each info, warning or error entry tagged with class and function names.
 */
using Zenvitor;

/// <summary>
/// Log tool for .Net program.
/// </summary>
namespace Zenvitor.ScreenRecorder
{
    public class Logger
    {
        static Zenvitor.CommUtilities.Log log = new Zenvitor.CommUtilities.Log(Config.LogFile, Config.Version);
        public static void Info(string _class, string func, string content)
        {
            log.i(_class, func, content);
        }

        public static void Warn(string _class, string func, string content)
        {
            log.w(_class, func, content);
        }

        public static void Error(string _class, string func, string content)
        {
            log.e(_class, func, content);
        }
    }
}

// Stand-in for the online video helper program ZenvitorVideoHelper.dll (a youtube-dl) that
// YTHelper runs: it hands its arguments on to Debian's yt-dlp, which does the work, and returns
// yt-dlp's exit code; yt-dlp writes to this program's own standard output and error.
// It is a managed program, so Mono runs it whatever its name and without an exec bit (also the
// copy that CheckUpdates downloads to a temporary file).
using System;
using System.Diagnostics;
using System.Linq;

namespace VideoHelper
{
    /// <summary>
    /// Runs yt-dlp with this program's arguments.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("yt-dlp", string.Join(" ", args.Select(Quote)));
            info.UseShellExecute = false;
            using (Process proc = Process.Start(info))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// The argument in double quotes, its backslashes and quotes escaped, as Mono splits a command line.
        /// </summary>
        private static string Quote(string arg)
        {
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}

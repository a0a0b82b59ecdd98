using System.Diagnostics;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 文件管理器
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// 打开URL
        /// </summary>
        public static void OpenUrl(string url)
        {
            // Null or empty does nothing, and every error from the shell is swallowed, so callers
            // never see a failure.
            if (string.IsNullOrEmpty(url)) return ;

            try
            {
                // Mono's shell execute never reaches its xdg-open handler for a file that is not a program
                // (it gives "Access denied"), so elsewhere than Windows the file goes to xdg-open itself.
                if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                {
                    Process.Start("xdg-open", "\"" + url.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch { /* 忽略异常 */ }
        }
    }
}

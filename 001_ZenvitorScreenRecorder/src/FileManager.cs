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
                Process.Start(url);
            }
            catch { /* 忽略异常 */ }
        }
    }
}

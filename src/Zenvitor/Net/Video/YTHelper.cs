/*
 * Runs an external helper executable to read video metadata and keeps that helper up to date.
 * GetInfo and its overloads start the helper with --dump-json, collect its output and error lines
 * into m_jsonOutput through an event handler, then map each JSON object to a VideoInfo with its
 * list of VideoFormatItem. CheckUpdates runs startUpdate on a background worker. startUpdate first
 * installs a staged .update copy if one exists; otherwise it reads the helper's version with
 * --version and asks the update server for a newer build, which DownloadUpdateFile verifies and
 * then installs or stages. The update steps pass their state through static fields set in order:
 * startUpdate fills the version and server values before DownloadUpdateFile reads them, and the
 * timer handler reads the temp file path that DownloadUpdateFile sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using Newtonsoft.Json.Linq;

using Zenvitor.CommUtilities;

namespace Zenvitor.Net.Video
{
    /// <summary>
    /// Get Information of Video
    /// </summary>
    class YTHelper
    {
        #region fileds

        /// <summary>
        /// Gathers the helper's output lines for the current GetInfo call. It is an instance field,
        /// so separate YTHelper objects gather their output separately.
        /// </summary>
        private string m_jsonOutput;

        /// <summary>
        /// Preferred helper location, a file in the parent directory of the user application data
        /// path. The update code writes to this path, and YouTubeDLFile checks it first.
        /// </summary>
        private static string commDirFile = String.Format(@"{0}\ZenvitorVideoHelper.dll", Directory.GetParent(Zenvitor.CommUtilities.Config.UserAppDataPath));
        /// <summary>
        /// Staging path, used when the downloaded helper cannot be copied over commDirFile;
        /// startUpdate moves it into place on its next run.
        /// </summary>
        private static string commDirUpdateFile = commDirFile + ".update";

        /// <summary>
        /// Values from the update server response, filled by startUpdate before DownloadUpdateFile
        /// reads the url and md5.
        /// </summary>
        private static string m_updateID = "";
        private static string m_updateUrl = "";
        private static string m_updateMD5 = "";
        /// <summary>
        /// Download path, shared with updateTimerTicker, which moves this file into place.
        /// </summary>
        private static string m_updateTempFile = "";
        /// <summary>
        /// Version of the installed helper as packed by GetVersion; 0 means it could not be read.
        /// </summary>
        private static uint m_currentVersion = 0;
        /// <summary>
        /// Last non-empty line written by a helper started from GetVersion; each new line
        /// overwrites it.
        /// </summary>
        private static string m_versionOutput = "";

        #endregion

        // 构造
        public YTHelper()
        {
            m_jsonOutput = null;
        }

        #region YouTubeDLFile Get Private file path
        // 获取目录文件
        private static string YouTubeDLFile
        {
            get {
                string ytDlFile;
                string ytDlRootFile = Path.Combine(Application.StartupPath, "ZenvitorVideoHelper.dll");
                // An updated copy in the shared directory wins over the copy shipped beside the
                // application, so an installed update takes effect without writing to the startup
                // folder.
                if (File.Exists(commDirFile))
                {
                    ytDlFile = commDirFile;
                }
                else
                {
                    ytDlFile = ytDlRootFile;
                }

                return ytDlFile;
            }
        }
        #endregion

        #region GetVersion get exe file version id
        /// <summary>
        /// Runs the given executable with --version and packs the first three dot-separated number
        /// groups into one number by joining their digits. For output 2021.12.17 the parts 2021, 12
        /// and 17 give 20211217. Output with fewer than three groups, or a result too large for
        /// uint, throws; the catch turns that into 0, the same value returned for empty output.
        /// </summary>
        private static uint GetVersion(string exeFile)
        {
            try
            {
                string arguments = "--version";

                Process proc = new Process();
                ProcessStartInfo info = proc.StartInfo;
                info.FileName = exeFile;
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;
                info.Arguments = arguments;
                info.WorkingDirectory = Application.StartupPath;

                // 事件获取输出内容
                proc.OutputDataReceived += GetVersionOutputDataHandler;
                // Both streams feed the same handler, so a version printed to standard error is
                // also captured.
                proc.ErrorDataReceived += GetVersionOutputDataHandler;

                // 开启线程
                proc.Start();
                try
                {
                    proc.PriorityClass = ProcessPriorityClass.High;
                }
                catch (Win32Exception)
                {
                    // Raising the priority needs a privilege that a normal user lacks: the helper runs as it is.
                }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                //等待退出
                proc.WaitForExit();

                // The parameterless WaitForExit above also waits for the redirected streams to
                // close, so m_versionOutput holds the final line here; it is then cut down to the
                // part matching digits and dots.
                m_versionOutput = Utils.RegexGet(m_versionOutput, @"[\d\.]+", true);
                if (Operators.CompareString(m_versionOutput, "", false) != 0)
                {
                    string[] parts = m_versionOutput.Split('.');
                    return uint.Parse(parts[0] + parts[1] + parts[2]);
                }
            }
            catch (Exception e)
            {
                ProjectData.SetProjectError(e);
                ProjectData.ClearProjectError();
            }
            return 0;
        }
        #endregion

        #region GetVersionOutputDataHandler event handler for getting output data
        private static void GetVersionOutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Blank lines, including the null Data sent when a stream closes, are skipped so they
            // cannot wipe an earlier value.
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                m_versionOutput = outLine.Data.Trim();
            }
        }
        #endregion

        #region CheckUpdates update youtube dl
        /// <summary>
        /// Returns at once, because the whole update check runs on a worker thread. No completion
        /// handler is attached, so its outcome shows only in the files it writes.
        /// </summary>
        public static void CheckUpdates()
        {
            BackgroundWorker updateWorker = new BackgroundWorker();
            updateWorker.DoWork += new DoWorkEventHandler(startUpdate);
            updateWorker.RunWorkerAsync();
        }
        /// <summary>
        /// 更新检查
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void startUpdate(object sender, DoWorkEventArgs e)
        {
            // A staged update from an earlier run is installed first, and after a successful swap
            // the method returns without asking the server. If the delete or move throws, the
            // error is cleared and the normal check runs.
            if (File.Exists(commDirUpdateFile))
            {
                try
                {
                    if (System.IO.File.Exists(commDirFile))
                    {
                        System.IO.File.Delete(commDirFile);
                    }
                    System.IO.File.Move(commDirUpdateFile, commDirFile);
                    return;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            try
            {
                // A version of 0 means the helper is missing or its output could not be read, and
                // no server request is made.
                m_currentVersion = GetVersion(YouTubeDLFile);
                if (m_currentVersion > 0L)
                {
                    // The server receives the packed current version as the id query value.
                    string url = "https://support.example/update/video-downoloader-helper/video-downloader-update.php?id=" + Conversions.ToString(m_currentVersion);
                    WebClient client = new WebClient();
                    string result = client.DownloadString(url);
                    // Responses without the zenvitor element, such as error pages, are ignored
                    // before any XML parsing.
                    if (result.Contains("<zenvitor>") && result.Contains("</zenvitor>"))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, the parser cannot fetch external DTDs or entities
                        // named in the response.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.Load(Utils.GetStreamFromString(result));
                        XmlNode updateNode = xmlDoc.SelectSingleNode("/zenvitor");
                        // A missing id, url or md5 child makes the indexer return null and the
                        // InnerText access throw. The outer catch absorbs that, so no download
                        // starts.
                        m_updateID = updateNode["id"].InnerText;
                        m_updateUrl = updateNode["url"].InnerText;
                        m_updateMD5 = updateNode["md5"].InnerText;
                        DownloadUpdateFile();
                    }
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        // 尝试直接下载到改目录需求权限
        private static void DownloadUpdateFile()
        {
            // Downloads the file at m_updateUrl and installs it only if its MD5 matches and its
            // own --version reports a higher packed number than m_currentVersion.
            try
            {
                WebClient client = new WebClient();
                // GetTempFileName creates a unique empty file. The .exe suffix gives the download
                // a separate path that GetVersion can start as a process.
                m_updateTempFile = Path.GetTempFileName() + ".exe";

                client.DownloadFile(m_updateUrl, m_updateTempFile);
                // A wrong or empty checksum deletes the download and ends the update.
                if (!MatchesMD5(m_updateTempFile, m_updateMD5))
                {
                    System.IO.File.Delete(m_updateTempFile);
                    return;
                }
                // Running the downloaded file checks that it starts and reports a version; an
                // equal or lower version installs nothing.
                if (GetVersion(m_updateTempFile) > m_currentVersion)
                {
                    try
                    {
                        // File.Copy without overwrite throws when commDirFile already exists or
                        // cannot be written, which sends control to the fallback below.
                        System.IO.File.Copy(m_updateTempFile, commDirFile);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        // The fallback stages the download as the .update file for startUpdate. It
                        // then starts a timer that retries moving the temp file over commDirFile
                        // every 3 seconds. If this copy throws too, for example because a staged
                        // file already exists, the outer catch ends the update with no timer.
                        System.IO.File.Copy(m_updateTempFile, commDirUpdateFile);
                        m_timer = new System.Timers.Timer();
                        m_timer.Interval = 3000.0;
                        m_timer.Elapsed += updateTimerTicker;
                        m_timer.Start();
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }
        private static bool MatchesMD5(string file, string expected)
        {
            // An empty expected value fails, so a response without a checksum installs nothing.
            if (string.IsNullOrEmpty(expected))
                return false;
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                // BitConverter yields dash-separated uppercase pairs such as AB-CD, so the dashes
                // are removed. The comparison then ignores case and any whitespace around the
                // expected value.
                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hash, expected.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Created by DownloadUpdateFile only on the fallback path; updateTimerTicker stops it
        /// after the first successful move.
        /// </summary>
        private static System.Timers.Timer m_timer;
        private static void updateTimerTicker(object sender, ElapsedEventArgs e)
        {
            // Each tick deletes the current helper and moves the downloaded temp file into its
            // place. While the delete or move throws, for example because the helper is in use,
            // the error is cleared and the timer fires again.
            try
            {
                if (System.IO.File.Exists(commDirFile))
                {
                    System.IO.File.Delete(commDirFile);
                }
                System.IO.File.Move(m_updateTempFile, commDirFile);
                m_timer.Stop();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
        #endregion

        // 转义命令行参数中的引号
        private static string EscapeArgument(string value)
        {
            // Prepares a value for placement between double quotes in a Windows command line; null
            // or empty input comes back unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            // Each quote gets a backslash, and the backslashes right before it are doubled so they
            // stay literal. So x"y becomes x\"y, and a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the caller adds a closing quote that they
            // would otherwise escape, so c:\dir\ becomes c:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }
      
        /// <summary>
        /// Get Video message from youtube-dl tools
        /// </summary>
        /// <param name="url">url of video from site</param>
        /// <param name="username">username of site </param>
        /// <param name="password">password of site</param>
        /// <param name="viewpassword">view password of site</param>
        /// <returns></returns>
        VideoInfo[] GetInfo(string url, string username, string password, string viewpassword)
        {
            // Runs the helper with --dump-json --no-playlist for one URL and returns one VideoInfo
            // per JSON object in its output. Credentials are sent only when both username and
            // password are non-empty, and the view password is added on its own.
            try
            {

                string authFlag = "";

                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    authFlag = string.Format("--username \"{0}\" --password \"{1}\"", EscapeArgument(username), EscapeArgument(password));
                }

                if (!string.IsNullOrEmpty(viewpassword))
                {
                    authFlag += string.Format(" --video-password \"{0}\"", EscapeArgument(viewpassword));
                }

                // The URL is quoted and escaped like the credentials; an empty authFlag only
                // leaves a trailing space.
                string arguments = string.Format(" --dump-json --no-playlist \"{0}\" {1}", EscapeArgument(url), authFlag);

                Process proc = new Process();
                ProcessStartInfo info = proc.StartInfo;
                info.FileName = YouTubeDLFile;
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;
                info.Arguments = arguments;
                info.WorkingDirectory = Application.StartupPath;

                // Each call gathers only its own helper's output.
                m_jsonOutput = null;

                // 事件获取输出内容
                proc.OutputDataReceived += GetDumpJsonOutputDataHandler;
                // Standard error goes into the same buffer, so warnings are mixed with the JSON;
                // the regex below picks the JSON back out.
                proc.ErrorDataReceived += GetDumpJsonOutputDataHandler;

                // 开启线程
                proc.Start();
                try
                {
                    proc.PriorityClass = ProcessPriorityClass.High;
                }
                catch (Win32Exception)
                {
                    // Raising the priority needs a privilege that a normal user lacks: the helper runs as it is.
                }
                // The parameterless WaitForExit below also waits for both redirected streams to
                // reach their end, so every handler call is done before m_jsonOutput is read. If
                // the helper printed nothing, m_jsonOutput stays null, the Replace throws and the
                // catch leads to a null result.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                //等待退出
                proc.WaitForExit();

                // 替换数据
                m_jsonOutput = m_jsonOutput.Replace("youtube_dl", "ZenvitorDownloder");

                // 获取message
                string[] messages = Utils.RegexGetAll(m_jsonOutput, @"\{.*\}", true);

                // 存在数据
                if (messages.Count() > 0)
                {
                    // Plain text lines such as warnings give no match. With no match at all,
                    // control falls through to return null rather than an empty array.
                    List<VideoInfo> infos = new List<VideoInfo>();

                    // 遍历对象
                    foreach (string info_json in messages)
                    {
                        if (!string.IsNullOrEmpty(info_json))
                        {
                            // Json Obj
                            var jObj = JObject.Parse(info_json);
                            // JObject.Parse throws on text that is not a single JSON object, which
                            // aborts the whole call with null, not just this entry.
                            if (jObj != null)
                            {
                                // Missing keys give null through the string casts, so absent
                                // fields stay null, and numeric values such as duration are turned
                                // into text.
                                VideoInfo vInfo = new VideoInfo();
                                         vInfo.Title          = (string)jObj["title"];
                                         vInfo.SuggestedName  = (string)jObj["_filename"];
                                         vInfo.Thumbnail      = (string)jObj["thumbnail"];
                                         vInfo.VideoUrl       = (string)jObj["url"];
                                         vInfo.WebpageUrl     = (string)jObj["webpage_url"];
                                         vInfo.VideoID        = (string)jObj["id"];
                                         vInfo.FormatName     = (string)jObj["format"];
                                         vInfo.ExtensionName  = (string)jObj["ext"];
                                         vInfo.Description    = (string)jObj["description"];
                                         vInfo.Duration       = (string)jObj["duration"];

                                // http_headers is optional; without it UserAgent and Cookie keep
                                // their defaults.
                                JObject jsonHeader = (JObject)jObj["http_headers"];
                                if (jsonHeader != null)
                                {
                                    vInfo.UserAgent = (string)jsonHeader["User-Agent"];
                                    vInfo.Cookie = (string)jsonHeader["Cookie"];
                                }

                                // 文件大小
                                var filesize = (string)jObj["filesize"];
                                // IsNumeric is false for null or non-numeric text, so a missing
                                // filesize leaves SegmentFileSize at its default.
                                if (Versioned.IsNumeric(filesize))
                                    vInfo.SegmentFileSize = Conversions.ToLong(filesize);

                                // 获取格式
                                JArray jsonFormats = (JArray)jObj["formats"];
                                // Each entry of formats becomes one VideoFormatItem in the same
                                // order; a missing formats key leaves Formats unset.
                                if (jsonFormats != null)
                                {

                                    var formats_array = new List<VideoFormatItem>();

                                    // The foreach cast requires every element to be an object. Any
                                    // other element throws, and the call returns null.
                                    foreach (JObject jsonFormat in jsonFormats)
                                    {
                                        VideoFormatItem format = new VideoFormatItem();
                                        format.Format        = (string)jsonFormat["format"];
                                        format.FormatID      = (string)jsonFormat["format_id"];
                                        format.FormatNote    = (string)jsonFormat["format_note"];
                                        format.Url           = (string)jsonFormat["url"];
                                        format.ExtensionName = (string)jsonFormat["ext"];

                                        var fileformat_size = (string)jsonFormat["filesize"];
                                        if (Versioned.IsNumeric(fileformat_size))
                                            format.FileSize = Conversions.ToLong(fileformat_size);

                                        // Height and width are kept as text and stay null when the
                                        // helper reports none.
                                        format.Height        = (string)jsonFormat["height"];
                                        format.Width         = (string)jsonFormat["width"];
                                        format.PlayerUrl     = (string)jsonFormat["player_url"];
                                        formats_array.Add(format);
                                    }
 
                                    vInfo.Formats = formats_array.ToArray();
                                }

                                // 加入信息数据池内
                                infos.Add(vInfo);

                            }
                        }

                    }

                    return infos.ToArray();
                }

            }
            catch (Exception e)
            {
                ProjectData.SetProjectError(e);
                ProjectData.ClearProjectError();
            }

            // Reached after an exception or when no JSON object was found.
            return null;
        }

        /// <summary>
        /// Site login without a video password.
        /// </summary>
        public VideoInfo[] GetInfo(string url,string username, string password)
        {
            return GetInfo(url,username,password, string.Empty);
        }

        /// <summary>
        /// Video password only, with no site login.
        /// </summary>
        public VideoInfo[] GetInfo(string url,string viewpassword)
        {
            return GetInfo(url, string.Empty, string.Empty, viewpassword);
        }

        /// <summary>
        /// No credentials: all three values are empty, so no auth flags are added.
        /// </summary>
        public VideoInfo[] GetInfos(string url)
        {
            return GetInfo(url, string.Empty, string.Empty, string.Empty);
        }

        #region event handler for getting output data
        // 处理解析 Json 数据
        private void GetDumpJsonOutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Collect the Command output
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                // Output and error lines arrive on separate threads.
                lock (sendingProcess)
                {
                    // Lines keep their order within each stream and are joined with CRLF. The lock
                    // on the process object stops the output and error reader threads from losing
                    // each other's appends.
                    m_jsonOutput +=  outLine.Data.Trim() + "\r\n";
                }
            }
        }

        #endregion
    }



}

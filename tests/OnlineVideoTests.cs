using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Zenvitor.CommUtilities;
using Zenvitor.Net.Video;

namespace Tests
{
    /// <summary>
    /// YTHelper through the helper stand-in (yt-dlp), a local video site and the update server stand-in.
    /// </summary>
    public class OnlineVideoTests : IDisposable
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(OnlineVideoTests).Assembly.Location);
        private static readonly string Served = Path.Combine(Bin, "ZenvitorVideoHelper.dll");
        // Where YTHelper looks for the helper first: the folder above the user's application data folder.
        private readonly string helper = Path.Combine(Directory.GetParent(Config.UserAppDataPath).FullName, "ZenvitorVideoHelper.dll");
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly List<Process> servers = new List<Process>();
        // The current user's certificate store of Mono, and the files that Trust added to it.
        private static readonly string MonoStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        private readonly List<string> trusted = new List<string>();

        public OnlineVideoTests()
        {
            Directory.CreateDirectory(temp);
            Directory.CreateDirectory(Path.GetDirectoryName(helper));
            if (File.Exists(helper))
            {
                File.Move(helper, helper + ".saved");
            }
        }

        public void Dispose()
        {
            servers.ForEach(p => { if (!p.HasExited) p.Kill(); });
            trusted.ForEach(File.Delete);
            File.Delete(helper);
            File.Delete(helper + ".update");
            if (File.Exists(helper + ".saved"))
            {
                File.Move(helper + ".saved", helper);
            }
            Directory.Delete(temp, true);
        }

        [Fact]
        public void GetInfoGivesTitleAndFormatsAndNullForARejectedUrl()
        {
            File.Copy(Served, helper);
            Run("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=160x120:rate=10 -t 2 -c:v mpeg4 \"" + Path.Combine(temp, "Sample.mp4") + "\"");
            string site = "http://127.0.0.1:" + Next(Serve("videosite/server.py", temp));

            YTHelper yt = new YTHelper();
            VideoInfo[] infos = AsNormalUser(() => yt.GetInfos(site + "/watch?v=Sample.mp4"));
            Assert.Equal("Sample", infos.Single().Title);
            Assert.Equal(2.0, double.Parse(infos[0].Duration, CultureInfo.InvariantCulture), 1);
            Assert.Contains(infos[0].Formats, f => f.Url == site + "/Sample.mp4");

            // The same helper again: the earlier video's output is not counted.
            Assert.Null(AsNormalUser(() => yt.GetInfos(site + "/watch?v=Missing.mp4")));
        }

        [DllImport("libc")]
        private static extern int capget(int[] header, int[] data);

        [DllImport("libc")]
        private static extern int capset(int[] header, int[] data);

        /// <summary>
        /// Runs the call on a thread without CAP_SYS_NICE (capabilities are a thread's own), so that,
        /// as for a normal user, raising a process's priority is refused.
        /// </summary>
        private static T AsNormalUser<T>(Func<T> call)
        {
            T result = default(T);
            int dropped = -1;
            Thread thread = new Thread(() =>
            {
                // Version 3 header for this thread; effective, permitted, inheritable of caps 0-31, then 32-63.
                int[] header = { 0x20080522, 0 };
                int[] data = new int[6];
                capget(header, data);
                data[0] &= ~(1 << 23);
                dropped = capset(header, data);
                result = call();
            });
            thread.Start();
            thread.Join();
            Assert.Equal(0, dropped);
            return result;
        }

        [Fact]
        public void CheckUpdatesReplacesAnOlderHelperAndLeavesACurrentOneAlone()
        {
            string cert = Path.Combine(temp, "update.crt");
            BlockingCollection<string> requests = Serve("helperupdate/server.py", Served, "--cert \"" + cert + "\"");
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The program takes this from the http_proxy variable.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Next(requests));
            Trust(cert);
            try
            {
                WriteScript("echo 2021.12.17");
                YTHelper.CheckUpdates();
                string request = Next(requests);
                Assert.StartsWith("GET https://", request);
                Assert.EndsWith("?id=20211217", request);
                for (int i = 0; i < 100 && !File.ReadAllBytes(helper).SequenceEqual(File.ReadAllBytes(Served)); i++)
                {
                    Thread.Sleep(200);
                }
                Assert.Equal(File.ReadAllBytes(Served), File.ReadAllBytes(helper));

                // A helper of the served version: the download is checked, the helper stays.
                Next(requests);
                File.Delete(helper + ".update");
                WriteScript("exec yt-dlp \"$@\"");
                byte[] current = File.ReadAllBytes(helper);
                YTHelper.CheckUpdates();
                Assert.EndsWith("?id=" + Run("yt-dlp", "--version").Replace(".", ""), Next(requests));
                Assert.EndsWith("ZenvitorVideoHelper.dll", Next(requests));
                Thread.Sleep(5000);
                Assert.Equal(current, File.ReadAllBytes(helper));
                Assert.False(File.Exists(helper + ".update"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        /// <summary>
        /// Makes the current user trust the certificate, as a user does with Mono's cert-sync;
        /// Dispose removes the files that it added to the user's store.
        /// </summary>
        private void Trust(string cert)
        {
            Func<string[]> files = () => Directory.Exists(MonoStore) ? Directory.GetFiles(MonoStore, "*", SearchOption.AllDirectories) : new string[0];
            string[] before = files();
            Run("cert-sync", "--user \"" + cert + "\"");
            trusted.AddRange(files().Except(before));
        }

        /// <summary>
        /// Writes the helper as a shell script (exec bit set) that runs the given line.
        /// </summary>
        private void WriteScript(string line)
        {
            File.Delete(helper);
            File.WriteAllText(helper, "#!/bin/sh\nsleep 0.3\n" + line + "\n");
            Run("chmod", "+x \"" + helper + "\"");
        }

        /// <summary>
        /// Starts a stand-in server from stubs/ for two minutes; its output lines (the port first) come in order.
        /// </summary>
        private BlockingCollection<string> Serve(string script, string arg, string options = "")
        {
            string path = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs", script));
            Process p = new Process { StartInfo = new ProcessStartInfo("python3", "\"" + path + "\" \"" + arg + "\" --seconds 120 " + options)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            } };
            BlockingCollection<string> lines = new BlockingCollection<string>();
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            p.ErrorDataReceived += (s, e) => { };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            servers.Add(p);
            return lines;
        }

        private static string Next(BlockingCollection<string> lines)
        {
            string line;
            Assert.True(lines.TryTake(out line, 30000));
            return line;
        }

        private static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }
}

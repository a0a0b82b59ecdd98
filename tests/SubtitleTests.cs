/*
 * Tests the FFMpegVideoConvert subtitle handling: burning cues into a conversion, extracting an
 * embedded stream, converting a GBK file to UTF-8, shifting cue times, and not reusing a copy
 * prepared for another file. ffmpeg is started by name as an external process, both to make input
 * media and to sample frames of the output, so it has to be found on the PATH. Every file lives in
 * one temporary folder, and names are reused between runs. Cues reduces a .srt to its timing lines
 * and first text lines, so files that differ only in counters, blank lines or line endings compare
 * equal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FFMpegVideoConvert;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Subtitles: burned into a conversion, extracted from an .mkv, read from a GBK file, shifted.
    /// </summary>
    public class SubtitleTests
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "subtitle-tests");

        /// <summary>
        /// Two cues, 0.5 to 1.5 s and 2.5 to 3.5 s, written with LF line endings.
        /// </summary>
        private const string TwoCues = "1\n00:00:00,500 --> 00:00:01,500\nHello, world\n\n2\n00:00:02,500 --> 00:00:03,500\nSecond cue\n";

        /// <summary>Runs a program and returns its standard output as bytes; it must exit with 0.</summary>
        private static byte[] Run(string exe, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            using (MemoryStream m = new MemoryStream())
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                p.StandardOutput.BaseStream.CopyTo(m);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return m.ToArray();
            }
        }

        private static string Write(string name, string text, Encoding encoding)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, encoding.GetBytes(text));
            return path;
        }

        /// <summary>The cues of an .srt as "start --> end|text" lines, the counters and blank lines left out.</summary>
        private static string Cues(string srt)
        {
            StringBuilder b = new StringBuilder();
            // Carriage returns are dropped first; the pattern keeps the timing line and only the
            // one line after it.
            foreach (Match m in Regex.Matches(File.ReadAllText(srt, Encoding.UTF8).Replace("\r", ""), @"(\S+ --> \S+)\n(.*)"))
                b.Append(m.Groups[1].Value).Append('|').Append(m.Groups[2].Value).Append('\n');
            return b.ToString();
        }

        /// <summary>The task's prepared subtitle (sub_temp_path) after its argument list was built.</summary>
        private static string Prepared(SubtitleInfo sub)
        {
            ConvertTask task = new ConvertTask { in_file = "in.mp4", out_file = "out.mp4", sub_info = sub };
            // The tests depend on building the argument list writing the prepared subtitle to
            // sub_temp_path.
            Assert.NotNull(CommonClass.GetConvertCmdargv(task));
            Assert.True(File.Exists(sub.sub_temp_path));
            return sub.sub_temp_path;
        }

        [Fact]
        public void BurnedCuesShowTextAtTheirTimesOnly()
        {
            string srt = Write("burn.srt", TwoCues, new UTF8Encoding(false));
            string src = Path.Combine(Dir, "black.mp4");
            // Four seconds of plain black 320x240 video, so any bright pixel in the output can
            // only come from subtitle text.
            Run("ffmpeg", "-v error -y -f lavfi -i color=black:size=320x240:rate=25 -t 4 -c:v libx264 -pix_fmt yuv420p \"" + src + "\"");
            string output = Path.Combine(Dir, "burned.mp4");
            ConvertTask task = new ConvertTask { in_file = src, out_file = output, out_vcname = "libx264", sub_info = new SubtitleInfo { subtitles_path = srt } };
            VideoConvert vc = new VideoConvert();
            vc.InitOptions();
            vc.ResourceCleanupRegister(task);
            Assert.Equal(0, vc.VideoConvertInit(task));
            // Decodes one frame at time t as 8-bit gray, 320*240 bytes, and counts the pixels
            // brighter than 128.
            Func<double, int> bright = t =>
            {
                // The invariant culture keeps 0.2 from being written as 0,2 for ffmpeg.
                byte[] gray = Run("ffmpeg", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "-v error -ss {0} -i \"{1}\" -frames:v 1 -f rawvideo -pix_fmt gray -", t, output));
                Assert.Equal(320 * 240, gray.Length);
                return Array.FindAll(gray, v => v > 128).Length;
            };
            // Times 1.0 and 3.0 fall inside the two cues; 0.2 is before the first cue and 2.0 lies
            // between them.
            Assert.True(bright(1.0) > 100);
            Assert.True(bright(3.0) > 100);
            Assert.Equal(0, bright(0.2));
            Assert.Equal(0, bright(2.0));
        }

        [Fact]
        public void EmbeddedStreamIsExtractedWithItsCues()
        {
            string srt = Write("embed.srt", TwoCues, new UTF8Encoding(false));
            string mkv = Path.Combine(Dir, "embed.mkv");
            // Stream 0 is the video and stream 1 is the srt subtitle, the index passed to
            // GetEmbeddedSubtitle below.
            Run("ffmpeg", "-v error -y -f lavfi -t 4 -i color=black:size=160x120:rate=25 -i \"" + srt + "\" -map 0 -map 1 -c:v mpeg4 -c:s srt \"" + mkv + "\"");
            string output = Path.Combine(Dir, "extracted.srt");
            File.Delete(output);
            Assert.Equal(0, SubtitleInfo.GetEmbeddedSubtitle(mkv, 1, output));
            Assert.Equal(Cues(srt), Cues(output));
            Assert.Contains("Hello, world", Cues(output));
        }

        [Fact]
        public void Gbk936SubtitleBecomesUtf8WithTheSameText()
        {
            string text = TwoCues.Replace("Hello, world", "你好，世界").Replace("Second cue", "第二句字幕");
            string srt = Write("gbk.srt", text, Encoding.GetEncoding(936));
            string expected = Cues(Write("gbk-utf8.srt", text, new UTF8Encoding(false)));
            // Code page 936 is GBK; the prepared copy must carry the same cues as a UTF-8 file of
            // the same text.
            Assert.Equal(expected, Cues(Prepared(new SubtitleInfo { subtitles_path = srt, codec_page = 936 })));
            // Without a code page, the detector finds it.
            Assert.Equal(expected, Cues(Prepared(new SubtitleInfo { subtitles_path = srt })));
        }

        [Fact]
        public void OffsetShiftsEveryCue()
        {
            string srt = Write("shift.srt", TwoCues, new UTF8Encoding(false));
            // A shift of 2000 ms moves 0.5 s to 2.5 s and 2.5 s to 4.5 s.
            string shifted = Prepared(new SubtitleInfo { subtitles_path = srt, forward_backward_time = 2000 });
            Assert.Equal("00:00:02,500 --> 00:00:03,500|Hello, world\n00:00:04,500 --> 00:00:05,500|Second cue\n", Cues(shifted));
            // A blank line ends each cue.
            Assert.Contains("Hello, world\n\n1\n", File.ReadAllText(shifted).Replace("\r", ""));
        }

        [Fact]
        public void ANewFileIsNotServedWithTheTextOfThePreviousOne()
        {
            // Prepares a copy for one file and then points the same SubtitleInfo at a different
            // file.
            SubtitleInfo sub = new SubtitleInfo { subtitles_path = Write("first.srt", TwoCues, new UTF8Encoding(false)) };
            Prepared(sub);
            sub.subtitles_path = Write("second.srt", TwoCues.Replace("Second cue", "Other file"), new UTF8Encoding(false));
            // The player plays a subtitle only from a copy prepared for the file it names.
            Assert.Null(CommonClass.GetPlayCmdargv(new ConvertTask { in_file = "in.mp4", sub_info = sub }));
            // Preparing again yields the second file's text.
            Assert.Contains("Other file", Cues(Prepared(sub)));
        }
    }
}

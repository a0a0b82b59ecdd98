/*
 * Drives VideoConvert end to end on clips made with ffmpeg's lavfi sources and reads the results
 * back with ffprobe. Dir, Run, MakeClip, Probe, Frames and Convert are shared with the other test
 * classes. Convert wires the progress and error events before VideoConvertInit runs a task.
 * ConvertArgs reaches the converter's non-public ffmpeg_parse_options and transcode by reflection,
 * so plain argument lists can be tested. One test drives the Convert tab of MainForm as a user
 * would; others cover a missing input, option parsing, and cancelling a long conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FFMpegVideoConvert;
using Xunit;
using Zenvitor;
using Zenvitor.VideoConverter.Controls.WControl;

namespace Tests
{
    /// <summary>
    /// VideoConvert run on a ConvertTask: clips made with ffmpeg's lavfi sources are converted to
    /// other containers and codecs and read back with ffprobe; progress, errors and cancel.
    /// </summary>
    public class ConvertTests
    {
        /// <summary>
        /// MakeClip skips files that already exist, so clips in this directory are reused across
        /// test runs.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "convert-tests");

        internal static string Run(string exe, string args)
        {
            // Only standard output is redirected, and it is read to the end before WaitForExit so
            // a full pipe cannot block the child. A non-zero exit code fails the calling test.
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        internal static string MakeClip(string name, string args)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            // An existing file is reused as it stands, so changed args need a new name or a
            // deleted file.
            if (!File.Exists(path))
                Run("ffmpeg", "-v error -y " + args + " \"" + path + "\"");
            return path;
        }

        /// <summary>
        /// Checks that ffprobe's "key=value" lines for the file's streams and format hold the
        /// expected ones; returns the format duration.
        /// </summary>
        internal static double Probe(string path, params string[] expected)
        {
            // default=nw=1 prints bare key=value lines with no section wrappers, so each expected
            // string must equal a whole line.
            string o = Run("ffprobe", "-v error -show_entries stream=codec_type,codec_name,width,height,sample_rate,channels:format=format_name,duration -of default=nw=1 \"" + path + "\"");
            List<string> lines = new List<string>(o.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string e in expected)
                Assert.Contains(e, lines);
            // FindLast takes the format duration, which ffprobe prints after the stream entries.
            // InvariantCulture reads its decimal point under any thread culture.
            return double.Parse(lines.FindLast(l => l.StartsWith("duration=")).Substring(9), CultureInfo.InvariantCulture);
        }

        /// <summary>The number of video frames ffprobe decodes from the file.</summary>
        internal static string Frames(string path)
        {
            // -count_frames makes ffprobe decode the whole video stream, so nb_read_frames is the
            // decoded count, returned as text such as "50".
            return Run("ffprobe", "-v error -select_streams v -count_frames -show_entries stream=nb_read_frames -of csv=p=0 \"" + path + "\"").Trim();
        }

        internal static int Convert(ConvertTask task, List<EventData> events, List<string> errors, VideoConvert vc = null)
        {
            // A fresh converter is made unless one is passed in, as the cancel test does to keep a
            // reference for Cancel.
            vc = vc ?? new VideoConvert();
            // Progress events are added under a lock on the list, because the cancel test polls it
            // from another thread while the conversion runs on a worker.
            vc.VideoConvertProgressEvent += (e, s) => { lock (events) events.Add(e); };
            vc.VideoConvertErrorEvent += (e, s) => errors.Add(e.error);
            // Setup order is: options first, then the task registered for cleanup, then
            // VideoConvertInit runs the conversion. The tests expect 0 on success and a negative
            // result on failure.
            vc.InitOptions();
            vc.ResourceCleanupRegister(task);
            return vc.VideoConvertInit(task);
        }

        /// <summary>
        /// Runs the converter on an argument list (after the program name) as VideoConvertInit runs
        /// a task's list: the options are parsed and the files opened, the conversion runs, and the
        /// converter is released.
        /// </summary>
        internal static int ConvertArgs(params string[] args)
        {
            VideoConvert vc = new VideoConvert();
            vc.InitOptions();
            // Same setup order as Convert, with an empty ConvertTask in place of a real one.
            vc.ResourceCleanupRegister(new ConvertTask());
            // argv[0] is a program name, as in a C main, and the count passed to parsing includes
            // it.
            List<string> argv = new List<string> { "ffmpeg" };
            argv.AddRange(args);
            // Looks up a non-public instance method by name and unboxes its int result. An
            // exception thrown inside comes out wrapped in TargetInvocationException.
            Func<string, object[], int> call = (name, a) => (int)typeof(VideoConvert).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vc, a);
            try
            {
                int ret = call("ffmpeg_parse_options", new object[] { argv.Count, argv });
                // transcode runs only when parsing did not return a negative code; a negative code
                // is returned as is.
                return ret < 0 ? ret : call("transcode", new object[0]);
            }
            finally
            {
                // exit_program releases the converter whether parsing failed, transcode failed, or
                // both succeeded.
                VideoConvert.exit_program(0, vc);
            }
        }

        /// <summary>The codec types of the file's streams, in order, joined with ','.</summary>
        internal static string Streams(string path)
        {
            // csv=p=0 prints one codec_type per line, e.g. 'video,audio' for a clip with one
            // stream of each.
            return string.Join(",", Run("ffprobe", "-v error -show_entries stream=codec_type -of csv=p=0 \"" + path + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ArgumentListsWithFileMapsSyncPartsLabelsDashesAndFlagsConvert()
        {
            string src = MakeClip("args.mkv", "-f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine=sample_rate=44100 -t 0.4 -c:v mpeg4 -c:a pcm_s16le");
            string tone = MakeClip("args-tone.wav", "-f lavfi -i sine=sample_rate=44100 -t 0.4");
            // The options given, video and audio encoders, then the output file in Dir.
            Func<string, string[], int> convert = (name, opts) => ConvertArgs(opts.Concat(new[] { "-c:v", "mpeg4", "-c:a", "pcm_s16le", "-y", Path.Combine(Dir, name) }).ToArray());
            // A whole input file, and a whole file taken out again.
            Assert.Equal(0, convert("map-file.mkv", new[] { "-i", src, "-i", tone, "-map", "0", "-map", "1", "-map", "-1" }));
            // The tone's stream is gone, leaving only src's video and audio.
            Assert.Equal("video,audio", Streams(Path.Combine(Dir, "map-file.mkv")));
            // Maps with a sync part after the comma.
            Assert.Equal(0, convert("map-sync.mkv", new[] { "-i", src, "-map", "0:a,0", "-map", "0:v,0:v" }));
            // Output order follows the -map order, audio first. The part after each comma adds no
            // stream of its own.
            Assert.Equal("audio,video", Streams(Path.Combine(Dir, "map-sync.mkv")));
            // A filter graph input named by its file index alone.
            Assert.Equal(0, convert("label.mkv", new[] { "-i", src, "-filter_complex", "[0]scale=80:60" }));
            // The graph's output must carry scale's 80x60 into the file.
            Probe(Path.Combine(Dir, "label.mkv"), "width=80", "height=60");
            // Stream copy with codec flags for every stream.
            Assert.Equal(0, ConvertArgs("-i", src, "-c", "copy", "-flags", "+global_header", "-y", Path.Combine(Dir, "copy-flags.mkv")));
            // Both streams are still copied with the flag applied.
            Assert.Equal("video,audio", Streams(Path.Combine(Dir, "copy-flags.mkv")));
            // After "--" an output name that starts with '-'.
            string cwd = Environment.CurrentDirectory;
            // Changing the directory makes the relative name '-dash.mkv' land in Dir; it is
            // restored in finally whatever the result.
            Environment.CurrentDirectory = Dir;
            try
            {
                // '--' ends option parsing, so '-dash.mkv' is read as the output file name.
                Assert.Equal(0, ConvertArgs("-i", src, "-c:v", "mpeg4", "-c:a", "pcm_s16le", "-y", "--", "-dash.mkv"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            Assert.Equal("video,audio", Streams(Path.Combine(Dir, "-dash.mkv")));
            // An option whose value is missing at the end of the list is an error, not an exception.
            Assert.True(ConvertArgs("-i", src, Path.Combine(Dir, "never.mkv"), "-map") < 0);
        }

        [Fact]
        public void ClipConvertsToAviWithMpeg4AndMp3AndToMkvAt320x240()
        {
            // H.264 and AAC at 48 kHz, so each output below changes the codec, the sample rate, or
            // both.
            string src = MakeClip("clip.mp4", "-f lavfi -i testsrc=size=640x480:rate=25 -f lavfi -i sine=frequency=440:sample_rate=48000 -t 2 -c:v libx264 -pix_fmt yuv420p -c:a aac");
            string avi = Path.Combine(Dir, "out.avi");
            List<EventData> events = new List<EventData>();
            List<string> errors = new List<string>();
            ConvertTask task = new ConvertTask { in_file = src, out_file = avi, out_vcname = "mpeg4", out_acname = "mp3" };
            Assert.Equal(0, Convert(task, events, errors));
            Assert.Empty(errors);
            // No sample rate or channels were asked for, yet the result must be 44100 Hz stereo at
            // the input width of 640.
            double duration = Probe(avi, "codec_name=mpeg4", "codec_name=mp3", "width=640", "sample_rate=44100", "channels=2", "format_name=avi");
            Assert.InRange(duration, 2 - 0.04, 2 + 0.04);
            // The last progress event must be FINISH, and its duration holds the clip length in
            // seconds.
            Assert.Equal(Taskstate.FINISH, events[events.Count - 1].taskstate);
            Assert.InRange(events[events.Count - 1].duration, 1.9, 2.1);

            string mkv = Path.Combine(Dir, "out.mkv");
            task = new ConvertTask { in_file = src, out_file = mkv, out_vcname = "libx264", out_acname = "aac", out_reso_w = 320, out_reso_h = 240, out_samplerate = 22050, out_channel_layout = "mono" };
            Assert.Equal(0, Convert(task, events, errors));
            duration = Probe(mkv, "codec_name=h264", "codec_name=aac", "width=320", "height=240", "sample_rate=22050", "channels=1");
            Assert.Equal("50", Frames(mkv));
            // The AAC encoder's delay (1024 samples) comes on top, as with the ffmpeg program.
            Assert.InRange(duration, 2 - 0.04, 2 + 0.04 + 1024.0 / 22050);

            string copy = Path.Combine(Dir, "copy.mkv");
            // Copying both streams must keep h264, aac, the 640 width, 48000 Hz and all 50 frames.
            task = new ConvertTask { in_file = src, out_file = copy, out_vcname = "copy", out_acname = "copy" };
            Assert.Equal(0, Convert(task, events, errors));
            Probe(copy, "codec_name=h264", "codec_name=aac", "width=640", "sample_rate=48000");
            Assert.Equal("50", Frames(copy));
        }

        [Fact]
        public void EachConversionOfTheConvertTabStartsFromTheGridsSettings()
        {
            string both = MakeClip("tab-both.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 1 -c:v libx264 -pix_fmt yuv420p -c:a aac");
            string tone = MakeClip("tab-tone.wav", "-f lavfi -i sine -t 1");
            string sbs = MakeClip("tab-sbs.mkv", "-f lavfi -i testsrc=size=320x120:rate=25 -t 1 -c:v mpeg4");
            Program.Setup();
            using (MainForm form = new MainForm())
            {
                form.Show();
                TabPage page = form.Controls.OfType<TabControl>().Single().TabPages[0];
                TextBox[] files = page.Controls.OfType<TextBox>().ToArray();
                // The grid's selected object is cast to ConvertTask. Changing its info_3D below is
                // expected to reach the next conversion the button starts.
                ConvertTask settings = (ConvertTask)page.Controls.OfType<PropertyGrid>().Single().SelectedObject;
                WImageCheckBoxMainConvert button = page.Controls.OfType<WImageCheckBoxMainConvert>().Single();
                // As the user does it: input and output in their boxes, Convert, then wait till it can be clicked again.
                Func<string, string, string> convert = (input, output) =>
                {
                    files[0].Text = input;
                    files[1].Text = Path.Combine(Dir, output);
                    button.PerformClick();
                    Stopwatch watch = Stopwatch.StartNew();
                    // The button is expected to be disabled while a conversion runs. DoEvents
                    // pumps the form's messages so it can be enabled again, with a 60 s limit.
                    while (!button.Enabled && watch.ElapsedMilliseconds < 60000)
                    {
                        Application.DoEvents();
                    }
                    // Returns the output box's text, so Probe reads the file name the form ended
                    // up with.
                    return files[1].Text;
                };
                Probe(convert(both, "tab.avi"), "codec_type=video", "codec_type=audio");
                Probe(convert(tone, "tab.mp3"), "codec_name=mp3");
                settings.info_3D = new Info3D { src_type = Type3D.sbsl, dst_type = Type3D.arcc };
                // With the 3D setting on the grid's task, the 320x120 side-by-side clip comes out
                // as 160x120.
                Probe(convert(sbs, "tab-3d.mkv"), "width=160", "height=120");
                settings.info_3D = null;
                // After info_3D is cleared the clip keeps 320x120, so each click starts from the
                // grid's present settings.
                Probe(convert(sbs, "tab-2d.mkv"), "width=320", "height=120");
            }
        }

        [Fact]
        public void MissingInputEndsInErrorWithText()
        {
            List<EventData> events = new List<EventData>();
            List<string> errors = new List<string>();
            ConvertTask task = new ConvertTask { in_file = Path.Combine(Dir, "no-such-file.mp4"), out_file = Path.Combine(Dir, "never.avi") };
            Assert.True(Convert(task, events, errors) < 0);
            // Exactly one error event is raised, its text names the missing file, and the last
            // progress event reports ERROR.
            Assert.Single(errors);
            Assert.Contains("no-such-file.mp4", errors[0]);
            Assert.Equal(Taskstate.ERROR, events[events.Count - 1].taskstate);
        }

        [Fact]
        public void DashesAndEmptyArgumentsAreFileNamesAndAnUnknownOptionIsRefused()
        {
            VideoConvert vc = new VideoConvert();
            vc.InitOptions();
            // '-' and '' are file names, and after '--' even '-y' is one. Each case has one
            // non-option argument, which the callback records.
            foreach (string[] args in new[] { new[] { "-" }, new[] { "" }, new[] { "--", "-y" } })
            {
                List<string> argv = new List<string> { "ffplay" };
                argv.AddRange(args);
                string file = null;
                // ffplay is argv[0] and the first argument is null. A result of 0 means every
                // argument was accepted.
                Assert.Equal(0, VideoConvert.parse_options(null, argv.Count, argv, vc.options, (o, arg) => { file = arg; return 0; }, vc));
                Assert.Equal(args[args.Length - 1], file);
            }
            // An unknown one-letter option is refused, not a crash.
            Assert.Equal(-1, VideoConvert.parse_options(null, 2, new List<string> { "ffplay", "-n" }, vc.options, null, vc));
        }

        [Fact]
        public void ProgressArrivesAndCancelStopsALongConversion()
        {
            // 300 s at low quality (q:v 10), long enough that the cancel arrives while the
            // conversion runs.
            string src = MakeClip("long.mkv", "-f lavfi -i testsrc=size=160x120:rate=25 -t 300 -c:v mpeg4 -q:v 10");
            List<EventData> events = new List<EventData>();
            List<string> errors = new List<string>();
            VideoConvert vc = new VideoConvert();
            // Scaling to 1280x720 with libx264 adds work to every frame of the conversion.
            ConvertTask task = new ConvertTask { in_file = src, out_file = Path.Combine(Dir, "long.mp4"), out_vcname = "libx264", out_reso_w = 1280, out_reso_h = 720 };
            // Starts at 1, so a worker that never assigns ret cannot pass the ret < 0 check.
            int ret = 1;
            Thread worker = new Thread(() => ret = Convert(task, events, errors, vc));
            worker.Start();
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to 30 s for a progress event past time 0, under the same lock the event
            // handler takes.
            while (watch.ElapsedMilliseconds < 30000)
            {
                lock (events)
                    if (events.Exists(e => e.taskstate == Taskstate.TASK_PROCESS && e.currentTime > 0))
                        break;
                Thread.Sleep(50);
            }
            // Cancel is called from this thread while the worker is inside VideoConvertInit, and
            // the worker must return within 10 s.
            vc.Cancel();
            Assert.True(worker.Join(10000));
            Assert.True(ret < 0);
            // A duration of 300 shows progress reports the input length in seconds.
            Assert.True(events.Exists(e => e.taskstate == Taskstate.TASK_PROCESS && e.currentTime > 0 && e.duration == 300));
            Assert.Equal(Taskstate.ERROR, events[events.Count - 1].taskstate);
            // The event before the final ERROR has a current time below 300 s, so the conversion
            // stopped before the end.
            Assert.True(events[events.Count - 2].currentTime < 300);
            Assert.Contains("cancel", errors[0]);
        }
    }
}

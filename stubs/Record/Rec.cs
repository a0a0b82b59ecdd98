// Stand-in for the native recording engine Zenvitor.Utils.Record (Rec): its screen, sound and
// webcam devices cannot be had here, so it hands the recording of a screen region on to Debian's
// ffmpeg program (x11grab of the region on the current DISPLAY), stopped with 'q' on its stdin.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// The recording engine: loads the device lists and records a screen region to a file.
    /// </summary>
    public static class Rec
    {
        /// <summary>
        /// What to record and how.
        /// </summary>
        public class Option
        {
            /// <summary>The screen region to record, in screen pixels.</summary>
            public Rectangle Region { get; set; }

            /// <summary>The video file to write; its extension chooses the container.</summary>
            public string OutputFile { get; set; }

            /// <summary>One of <see cref="RecVideo.VideoCodecs"/>.</summary>
            public string VideoCodec { get; set; }

            /// <summary>The video bitrate in kbit/s.</summary>
            public int Bitrate { get; set; }

            /// <summary>Frames per second.</summary>
            public float FrameRate { get; set; }

            /// <summary>Which sound goes into the file.</summary>
            public enumAudioInput AudioInput { get; set; }

            /// <summary>The sound quality.</summary>
            public enumAudioQuality AudioQuality { get; set; }
        }

        private static Process recorder;
        private static float volume = 1f;
        private static readonly StringBuilder recorderLog = new StringBuilder();

        /// <summary>
        /// True while a recording runs.
        /// </summary>
        public static bool IsRecording
        {
            get { return recorder != null && !recorder.HasExited; }
        }

        /// <summary>
        /// The loudness of the recorded sound, 0 (mute) to 1 (as is); a running recording follows
        /// a change at once.
        /// </summary>
        public static float Volume
        {
            get
            {
                return volume;
            }
            set
            {
                volume = Math.Max(0f, Math.Min(1f, value));
                Process p = recorder;
                if (p != null && !p.HasExited)
                {
                    // ffmpeg's 'c' key sends a command to a filter of the running graph.
                    p.StandardInput.Write(string.Format(CultureInfo.InvariantCulture, "cvolume -1 volume {0:0.###}\n", volume));
                    p.StandardInput.Flush();
                }
            }
        }

        /// <summary>
        /// Loads the lists of the video, audio and webcam parts asked for.
        /// </summary>
        public static void Init(bool video, bool audio, bool webcam)
        {
            if (video)
            {
                RecVideo.Load();
            }
            if (audio)
            {
                RecAudio.Load();
            }
            if (webcam)
            {
                RecWebcam.Load();
            }
        }

        /// <summary>
        /// Stops a running recording and unloads the lists.
        /// </summary>
        public static void Release()
        {
            Stop();
            RecVideo.Unload();
            RecAudio.Unload();
            RecWebcam.Unload();
        }

        /// <summary>
        /// Starts recording the option's region; true once ffmpeg is writing the file, false when it
        /// ends (or hangs) instead.
        /// </summary>
        public static bool Start(Option option)
        {
            if (option == null || IsRecording || option.Region.Width <= 0 || option.Region.Height <= 0
                || string.IsNullOrEmpty(option.OutputFile))
            {
                return false;
            }

            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder args = new StringBuilder("-hide_banner -nostats");
            args.AppendFormat(ci, " -f x11grab -framerate {0} -video_size {1}x{2} -draw_mouse 1 -i {3}+{4},{5}",
                option.FrameRate, option.Region.Width, option.Region.Height,
                Environment.GetEnvironmentVariable("DISPLAY") ?? ":0", option.Region.X, option.Region.Y);
            bool withAudio = option.AudioInput != enumAudioInput.None;
            if (withAudio)
            {
                // No sound device here: the chosen input records silence.
                args.Append(" -re -f lavfi -i anullsrc=r=44100:cl=stereo");
            }
            args.Append(RecVideo.EncoderArguments(option.VideoCodec));
            args.AppendFormat(ci, " -b:v {0}k", option.Bitrate);
            if (withAudio)
            {
                args.AppendFormat(ci, " -af volume={0:0.###} -c:a libmp3lame -b:a {1}k", volume, RecAudio.QualityBitrate(option.AudioQuality));
            }
            args.AppendFormat(" -y \"{0}\"", option.OutputFile);

            lock (recorderLog)
            {
                recorderLog.Clear();
            }
            ManualResetEvent started = new ManualResetEvent(false);
            bool recording = false;
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo("ffmpeg", args.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            p.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    started.Set();
                    return;
                }
                lock (recorderLog)
                {
                    recorderLog.AppendLine(e.Data);
                }
                // ffmpeg prints its output once the encoders are open and the file's header is written
                // ("Press [q]" comes before that, also when an encoder then refuses the size).
                if (e.Data.StartsWith("Output #0", StringComparison.Ordinal))
                {
                    recording = true;
                    started.Set();
                }
            };
            p.Start();
            p.BeginErrorReadLine();
            if (!started.WaitOne(15000))
            {
                // Neither writing nor ended: ffmpeg hangs.
                p.Kill();
            }
            if (!recording || p.HasExited)
            {
                p.WaitForExit();
                lock (recorderLog)
                {
                    Console.Error.Write(recorderLog.ToString());
                }
                p.Dispose();
                return false;
            }
            recorder = p;
            return true;
        }

        /// <summary>
        /// Stops the recording with 'q' so that ffmpeg completes the file; true when it ended well.
        /// </summary>
        public static bool Stop()
        {
            Process p = recorder;
            recorder = null;
            if (p == null)
            {
                return false;
            }
            try
            {
                if (!p.HasExited)
                {
                    p.StandardInput.Write('q');
                    p.StandardInput.Flush();
                }
            }
            catch (System.IO.IOException)
            {
                // ffmpeg ended on its own meanwhile.
            }
            if (!p.WaitForExit(15000))
            {
                p.Kill();
            }
            p.WaitForExit();
            bool ok = p.ExitCode == 0;
            p.Dispose();
            return ok;
        }
    }
}

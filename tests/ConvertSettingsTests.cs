/*
 * Converts short clips made by ffmpeg's lavfi sources through ConvertTask edit settings and checks
 * the results from outside. ffprobe gives durations, sizes and frame counts, and a second ffmpeg
 * process decodes frames to RGB24 or audio to raw s16le so bytes can be compared. Source and Black
 * build cached inputs through ConvertTests.MakeClip, Task gives a task with mpeg4 video and
 * pcm_s16le audio, and Convert writes the named output into ConvertTests.Dir. Frame, Difference
 * and Silent then compare the decoded data. Several tests reuse one task object and change its
 * fields between conversions, so each conversion carries over every setting left from the one
 * before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using FFMpegVideoConvert;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A ConvertTask's edit settings carried into a conversion: each family converts a lavfi clip
    /// and is checked with ffprobe or on a decoded frame or on the decoded samples.
    /// </summary>
    public class ConvertSettingsTests
    {
        /// <summary>2 s of 320x240 test pattern at 25 fps with a 440 Hz tone.</summary>
        private static string Source()
        {
            // The file name is the cache key in MakeClip, so a changed argument string takes
            // effect only once edit.mkv is deleted from the directory.
            return ConvertTests.MakeClip("edit.mkv", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -c:v mpeg4 -q:v 3 -c:a pcm_s16le");
        }

        /// <summary>2 s of black 320x240 video.</summary>
        private static string Black()
        {
            return ConvertTests.MakeClip("black.mkv", "-f lavfi -i color=c=black:size=320x240:rate=25 -t 2 -c:v mpeg4 -q:v 2");
        }

        /// <summary>
        /// Uncompressed pcm_s16le audio lets the raw sample checks read back what the conversion
        /// wrote, with no audio codec loss in between.
        /// </summary>
        private static ConvertTask Task(string input)
        {
            return new ConvertTask { in_file = input, out_vcname = "mpeg4", out_acname = "pcm_s16le" };
        }

        /// <summary>Converts the task to the named .mkv and checks that it succeeds without error.</summary>
        private static string Convert(ConvertTask task, string name)
        {
            // out_file is set on the task itself, so the task keeps pointing at this output until
            // the next Convert call changes it.
            task.out_file = Path.Combine(ConvertTests.Dir, name);
            List<string> errors = new List<string>();
            // ConvertTests.Convert subscribes to the progress and error events. The progress list
            // is thrown away here, and errors must stay empty even when the return code is zero.
            Assert.Equal(0, ConvertTests.Convert(task, new List<EventData>(), errors));
            Assert.Empty(errors);
            return task.out_file;
        }

        /// <summary>ffmpeg's raw output (rawvideo or s16le) for the arguments, read from its standard output.</summary>
        private static byte[] Raw(string args)
        {
            // '-v error' keeps ffmpeg's log quiet, and the trailing '-' sends the muxed output to
            // standard output. That output is read to its end before WaitForExit, so a full pipe
            // cannot stall the child process.
            ProcessStartInfo si = new ProcessStartInfo("ffmpeg", "-v error " + args + " -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            using (MemoryStream ms = new MemoryStream())
            {
                p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return ms.ToArray();
            }
        }

        /// <summary>The frame at the time given (seconds) as RGB24 bytes, after the filter given (or none).</summary>
        private static byte[] Frame(string path, string vf = "null", string at = "0.5")
        {
            // -ss before -i seeks the input before decoding, and the default 'null' filter passes
            // the frame unchanged. rgb24 gives width*height*3 bytes, e.g. 320*240*3 = 230400 for
            // the test clips.
            return Raw("-ss " + at + " -i \"" + path + "\" -vf " + vf + " -frames:v 1 -f rawvideo -pix_fmt rgb24");
        }

        /// <summary>The mean absolute difference of two frames of the same size.</summary>
        private static double Difference(byte[] a, byte[] b)
        {
            Assert.Equal(a.Length, b.Length);
            // The mean is over every byte, so a result of 3 means the channels differ by 3 out of
            // 255 on average. The tests use small bounds for 'same picture' and larger ones for
            // 'changed'.
            return a.Select((x, i) => (double)Math.Abs(x - b[i])).Average();
        }

        private static bool Silent(string path)
        {
            // True only when every decoded audio byte is zero. An empty output also counts as
            // silent, since All is true on an empty sequence.
            return Raw("-i \"" + path + "\" -map 0:a -f s16le").All(x => x == 0);
        }

        [Fact]
        public void OneClipIsCutAndSeveralAreJoined()
        {
            ConvertTask task = Task(Source());
            // One piece from 0.5 to 1.5 s is 1 s at 25 fps, giving 25 frames. The duration bound
            // allows one frame (0.04 s) either way.
            task.clip_time_list = new List<ClipTime> { new ClipTime { StartTime = 0.5, EndTime = 1.5 } };
            string one = Convert(task, "clip-one.mkv");
            Assert.InRange(ConvertTests.Probe(one), 0.96, 1.04);
            Assert.Equal("25", ConvertTests.Frames(one));
            // Inserting at index 0 keeps the pieces in time order. Pieces of 0.4 s and 1 s join to
            // 1.4 s, which is 10 + 25 = 35 frames.
            task.clip_time_list.Insert(0, new ClipTime { StartTime = 0, EndTime = 0.4 });
            string two = Convert(task, "clip-two.mkv");
            Assert.InRange(ConvertTests.Probe(two), 1.36, 1.44);
            Assert.Equal("35", ConvertTests.Frames(two));
            // The second piece starts with the frame at 0.5 s of the input.
            Assert.True(Difference(Frame(two, at: "0.4"), Frame(Source())) < 3);
        }

        [Fact]
        public void CropRotationAndAspectSetTheSize()
        {
            ConvertTask task = Task(Source());
            // A 160x120 crop at offset (20,10) of the 320x240 source; only the resulting size is
            // checked.
            task.clip_rect = new Rectangle(20, 10, 160, 120);
            ConvertTests.Probe(Convert(task, "crop.mkv"), "width=160", "height=120");
            // Rectangle.Empty clears the crop, since the same task goes on to the next
            // conversions.
            task.clip_rect = Rectangle.Empty;
            // Transpose 1 swaps the axes, so 320x240 comes out as 240x320.
            task.transpose = 1;
            ConvertTests.Probe(Convert(task, "transpose.mkv"), "width=240", "height=320");
            task.transpose = -1;
            // With transpose cleared, a 1:1 aspect with istrim set trims 320x240 to a 240x240
            // square.
            task.aspect_ratio = "1:1";
            task.istrim = true;
            ConvertTests.Probe(Convert(task, "square.mkv"), "width=240", "height=240");
            // 16:9 without trimming keeps the height of 240 and widens to 240*16/9 = 426.67, which
            // comes out as the even width 426.
            task.aspect_ratio = "16:9";
            task.istrim = false;
            ConvertTests.Probe(Convert(task, "wide.mkv"), "width=426", "height=240");
        }

        [Fact]
        public void ColourAndMirrorChangeTheFrame()
        {
            string src = Source();
            ConvertTask task = Task(src);
            task.hflip = true;
            // The reference applies hflip and eq=brightness=0.3 directly to the source, so a
            // brightness of 30 is expected to act as eq's 0.3.
            task.brightness = 30;
            byte[] frame = Frame(Convert(task, "colour.mkv"));
            Assert.True(Difference(frame, Frame(src, "hflip,eq=brightness=0.3")) < 3);
            // This second check rules out a pass where the conversion left the picture unchanged.
            Assert.True(Difference(frame, Frame(src)) > 20);
        }

        [Fact]
        public void VolumeZeroIsSilentAndRateTwoHalvesTheDuration()
        {
            ConvertTask task = Task(Source());
            task.volume = 0;
            string quiet = Convert(task, "quiet.mkv");
            Assert.True(Silent(quiet));
            // The source is checked to be audible, so the silence above comes from volume 0 and
            // not from the input.
            Assert.False(Silent(Source()));
            // Half volume under a culture that writes decimals with a comma.
            Func<string, double> peak = path => { byte[] b = Raw("-i \"" + path + "\" -map 0:a -f s16le"); return Enumerable.Range(0, b.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(b, i * 2))); };
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is restored in finally, so a failed conversion does not leave this
            // thread formatting numbers the German way.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            task.volume = 50;
            string half;
            try
            {
                half = Convert(task, "half.mkv");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            task.volume = 100;
            // Half volume must give about half the peak of full volume, a ratio within 0.45..0.55.
            Assert.InRange(peak(half) / peak(Convert(task, "full.mkv")), 0.45, 0.55);
            // Volume stays at 100 from the previous step. pts_rate 2 plays the 2 s input in about
            // 1 s, and out_framerate 50 keeps all 50 input frames in that second.
            task.pts_rate = 2;
            task.out_framerate = 50;
            string fast = Convert(task, "fast.mkv");
            Assert.InRange(ConvertTests.Probe(fast), 0.96, 1.04);
            Assert.Equal("50", ConvertTests.Frames(fast));
            // The divisor 4 takes two channels of 2 bytes each, as the default stereo layout
            // gives. So bytes / 4 / 44100 is the audio length in seconds, which must also be about
            // 1 s.
            Assert.InRange(Raw("-i \"" + fast + "\" -map 0:a -f s16le").Length / 4.0 / 44100, 0.96, 1.04);
        }

        [Fact]
        public void LoopRepeatsTheInput()
        {
            ConvertTask task = Task(Source());
            // Loop 2 plays the 2 s input twice, giving 4 s and 100 frames at 25 fps.
            task.loop = 2;
            string looped = Convert(task, "loop.mkv");
            Assert.InRange(ConvertTests.Probe(looped), 3.96, 4.04);
            Assert.Equal("100", ConvertTests.Frames(looped));
        }

        [Fact]
        public void ThreeDAndWatermarksChangeTheFrame()
        {
            // Side by side: the pattern on the left, its mirror image on the right.
            string sbs = ConvertTests.MakeClip("sbs.mkv", "-f lavfi -i testsrc=size=160x120:rate=25 -filter_complex split[a][b];[b]hflip[c];[a][c]hstack -t 2 -c:v mpeg4 -q:v 2");
            ConvertTask task = Task(sbs);
            task.info_3D = new Info3D { src_type = Type3D.sbsl, dst_type = Type3D.arcc };
            // CheckInputMedia must return 0 for this input before the conversion runs.
            Assert.Equal(0, CommonClass.CheckInputMedia(task));
            string anaglyph = Convert(task, "anaglyph.mkv");
            // The 320x120 side-by-side input gives a 160x120 anaglyph, the width of one half.
            ConvertTests.Probe(anaglyph, "width=160", "height=120");
            // The left half alone is the plain picture. A large difference shows that both halves
            // were mixed, rather than one being cropped out.
            Assert.True(Difference(Frame(anaglyph), Frame(sbs, "crop=160:120:0:0")) > 10);

            string black = Black();
            task = Task(black);
            // The text covers only a small part of the black frame, so a mean difference above 1
            // over the whole frame is enough to show it was drawn.
            task.list_water_text = new List<VFDrawText> { new VFDrawText { Text = "Hello", FontSize = 40, X = 10, Y = 10 } };
            byte[] text = Frame(Convert(task, "text.mkv"));
            Assert.True(Difference(text, Frame(black)) > 1);

            // An 8x8 red image, expected to fill the watermark rectangle at (100,50) of size
            // 40x30, i.e. x 100..139 and y 50..79.
            string logo = ConvertTests.MakeClip("logo.png", "-f lavfi -i color=c=red:size=8x8 -frames:v 1");
            task = Task(black);
            task.warter_img_path = logo;
            task.Water_rect = new Rectangle(100, 50, 40, 30);
            byte[] marked = Frame(Convert(task, "logo.mkv"));
            // Gives the red channel of pixel (x,y) in the 320-wide RGB24 frame: y*320 pixels of
            // rows before it, then 3 bytes per pixel, red first.
            Func<int, int, int> red = (x, y) => marked[(y * 320 + x) * 3];
            // (120,65) is inside the rectangle and (139,79) is its bottom-right corner. (99,65) is
            // one column left of it and (120,81) two rows below, so both must stay black.
            Assert.True(red(120, 65) > 200 && red(139, 79) > 200);
            Assert.True(red(99, 65) < 30 && red(120, 81) < 30);
        }

        [Fact]
        public void ExternalAudioAndChosenStreams()
        {
            // Two audio streams: silence first, then a tone.
            string two = ConvertTests.MakeClip("two-audio.mkv", "-f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i anullsrc=r=44100:cl=stereo -f lavfi -i sine=sample_rate=44100 -map 0 -map 1 -map 2 -t 2 -c:v mpeg4 -c:a pcm_s16le");
            ConvertTask task = Task(two);
            // audio_stream 1 must give the silent stream and 2 the tone, the order in which the
            // clip maps them after the video at stream 0.
            task.audio_stream = 1;
            Assert.True(Silent(Convert(task, "first-audio.mkv")));
            task.audio_stream = 2;
            Assert.False(Silent(Convert(task, "second-audio.mkv")));

            string music = ConvertTests.MakeClip("music.wav", "-f lavfi -i sine=frequency=880:sample_rate=44100 -t 3");
            task = Task(Black());
            // The 2 s video is given as 2000000, while the 3 s music file is given as 3000.
            task.duration = 2000000;
            task.external_audioinfo = new ExternalAudioInfo { audio_path = music, duration = 3000 };
            string mixed = Convert(task, "external.mkv");
            // The expected codec_type=audio line shows the music was added. The 1.9..2.1 bound
            // shows the 3 s music is cut to the video's 2 s.
            Assert.InRange(ConvertTests.Probe(mixed, "codec_type=audio"), 1.9, 2.1);
            Assert.False(Silent(mixed));
        }
    }
}

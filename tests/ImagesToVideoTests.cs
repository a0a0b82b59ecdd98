/*
 * Builds AviSynth slideshow scripts with InfoImagesToVideo from three solid-colour 640x480 PNGs,
 * then asserts the exact script text. Frames adds up the length of the "v=" line to check that it
 * matches pictures times seconds at 25 fps. Each test instance makes its own folder and pictures
 * with ffmpeg and deletes the folder in Dispose. One test also passes a script to VideoConvert and
 * expects it to be refused with an error event and no output file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FFMpegVideoConvert;
using Xunit;
using Zenvitor;

namespace Tests
{
    /// <summary>
    /// The slideshow scripts InfoImagesToVideo writes, for pictures and audio made with ffmpeg in a
    /// temporary folder, and what the converter answers to one.
    /// </summary>
    public class ImagesToVideoTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique. xUnit builds a new instance for each test, so tests
        /// never share pictures.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "i2v" + Guid.NewGuid().ToString("N"));
        private readonly List<string> pictures = new List<string>();

        public ImagesToVideoTests()
        {
            Program.Setup();
            Directory.CreateDirectory(dir);
            foreach (string colour in new[] { "red", "green", "blue" })
            {
                // Each picture is a single frame of a solid colour.
                pictures.Add(Make(colour + ".png", "-f lavfi -i color=" + colour + ":s=640x480 -frames:v 1"));
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>Runs ffmpeg to make a file in the temporary folder and returns its path.</summary>
        private string Make(string name, string args)
        {
            string path = Path.Combine(dir, name);
            // The using block disposes the process handle; -y lets ffmpeg overwrite an existing
            // file.
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error " + args + " \"" + path + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return path;
        }

        /// <summary>The three pictures (640x480) for seconds each.</summary>
        private InfoImagesToVideo Info(int seconds)
        {
            // ListImages gets the pictures list itself, not a copy, so a change to pictures (such
            // as the insert of a missing file) is seen by the script builder.
            return new InfoImagesToVideo { ListImages = pictures, Image_Width = 640, Image_Height = 480, DurationPerImage = seconds };
        }

        /// <summary>
        /// The frames of the script's "v=" line: each " ++ " segment lasts as long as its last
        /// Trim(a,b), or else as its last clip's FFLoopVideo count. Every clip the line trims must
        /// be defined and hold the frames it trims.
        /// </summary>
        private static int Frames(string script)
        {
            // Maps each clip name to its loop count. The \1 backreference only accepts lines that
            // loop a clip into itself.
            Dictionary<string, int> loops = Regex.Matches(script, @"(right\d+) =FFLoopVideo\(\1,(\d+)\)").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            // Single fails the test unless the script has exactly one "v=" line.
            string v = script.Split('\n').Single(l => l.StartsWith("v="));
            // Each trimmed range must end before that clip's loop count runs out.
            foreach (Match m in Regex.Matches(v, @"(right\d+)\.Trim\(\d+,(\d+)\)"))
            {
                Assert.True(loops.ContainsKey(m.Groups[1].Value) && int.Parse(m.Groups[2].Value) < loops[m.Groups[1].Value], m.Value);
            }
            int frames = 0;
            // A Trim(a,b) is inclusive, so Trim(25,74) is 50 frames. In
            // "FFTransPush(left,right0.Trim(0,24),...)" the last trim gives 25 frames. A bare
            // "right0" counts its loop, 50 in the plain slideshow.
            foreach (string segment in v.Substring(2).Split(new[] { " ++ " }, StringSplitOptions.None))
            {
                Match trim = Regex.Matches(segment, @"Trim\((\d+),(\d+)\)").Cast<Match>().LastOrDefault();
                frames += trim != null
                    ? int.Parse(trim.Groups[2].Value) - int.Parse(trim.Groups[1].Value) + 1
                    : loops[Regex.Matches(segment, @"right\d+").Cast<Match>().Last().Value];
            }
            return frames;
        }

        [Fact]
        public void PanZoomSlideshowNamesEachPictureEffectAndAudioOffsetAndTheConverterRefusesIt()
        {
            // Three seconds per picture with pan-zoom gives a 100-frame loop per clip: 25 frames
            // lead in, 50 stand alone and 25 lead out.
            InfoImagesToVideo info = Info(3);
            info.ListTypes1 = new List<ImageEffect1> { ImageEffect1.TransPushLeft, ImageEffect1.TransSwirlClock, ImageEffect1.TransWeaveJigsawPuzzle };
            info.ListPanAndZoom = new List<LenPanZoom> { LenPanZoom.ZoomIn, LenPanZoom.None, LenPanZoom.PanLeftUp };
            info.Audio_Path = Make("long.wav", "-f lavfi -i sine=d=12");
            info.StartAudio = 2;

            string path = info.ImagesToVideoAVS1(true);
            string script = File.ReadAllText(path).Replace("\r", "");

            for (int i = 0; i < 3; i++)
            {
                Assert.Contains(string.Format("right{0} = FFImage_Source(\"{1}\")\nright{0} = FFBlurBack(right{0},640,360,1.77777777777778,0)\nright{0} =FFLoopVideo(right{0},100)\n", i, pictures[i]), script);
            }
            Assert.Contains("right0 =KenBurnsEffect(right0,startZoomFactor=100,endZoomFactor=120,StartAlign=5,EndAlign=5)", script);
            Assert.Contains("right2 =KenBurnsEffect(right2,startZoomFactor=110,endZoomFactor=110,StartAlign=9,EndAlign=1)", script);
            Assert.DoesNotContain("KenBurnsEffect(right1", script);
            // Segments of 25, 50, 25, 50, 25 and 50 frames sum to 225 = 3 pictures x 3 s x 25 fps.
            Assert.Contains("v=FFTransPush(left,right0.Trim(0,24),\"left\") ++ right0.Trim(25,74) ++ "
                + "FFTransSwirl(right0.Trim(75,99),right1.Trim(0,24),\"clock\") ++ right1.Trim(25,74) ++ "
                + "FFTransWeave(right1.Trim(75,99),right2.Trim(0,24),type=\"jigsaw\") ++ right2.Trim(25,74)\n", script);
            Assert.Equal(3 * 3 * 25, Frames(script));
            Assert.Equal(12, info.DurationAudio, 3);
            // Audio is trimmed from StartAudio 2 to 11, covering the 9 seconds of video.
            Assert.EndsWith("a=FFAudioSource(\"" + info.Audio_Path + "\")\na=a.AudioTrim(2,11)\nAudioDubEx(v,a)\n", script);

            // Debian's FFmpeg reads no AviSynth script: the converter ends with its error event.
            ConvertTask task = new ConvertTask { in_file = path.Replace('\\', '/'), out_file = Path.Combine(dir, "out.mp4"), info_ImagesToVideo = info };
            VideoConvert converter = new VideoConvert();
            string error = null;
            converter.VideoConvertErrorEvent += (e, o) => error = e.error;
            // A negative init result, an error text containing "Invalid data found" and no output
            // file together show that the script was refused.
            Assert.True(converter.VideoConvertInit(task) < 0);
            Assert.Contains("Invalid data found", error);
            Assert.False(File.Exists(task.out_file));
        }

        [Fact]
        public void SlideshowOverOneColourLoopsShortAudioWholeTimes()
        {
            InfoImagesToVideo info = Info(3);
            // Without pan-zoom each clip loops 50 frames. A transition adds a 25-frame overlap
            // taken from the neighbouring clips.
            info.ListTypes = new List<ImageEffect> { ImageEffect.None, ImageEffect.TransRippleNW, ImageEffect.TransCentralTurn };
            info.BackgroudType = MVBackgroudType.PureColor;
            info.Back_Color = "$FF8000";
            info.Audio_Path = Make("short.wav", "-f lavfi -i sine=d=4.5");

            string script = File.ReadAllText(info.ImagesToVideoAVS(false)).Replace("\r", "");

            Assert.Contains("SetMemoryMax(400)\n", script);
            Assert.Contains("backgroud=FFPureColorClip(frame_num=1,width=640,height=360,color=$FF8000)\n", script);
            for (int i = 0; i < 3; i++)
            {
                Assert.Contains(string.Format("right{0} = FFImage_Source(\"{1}\")\nright{0} = FFSingleBack(right{0},backgroud,640,360,1.77777777777778,0)\nright{0} =FFLoopVideo(right{0},50)\n", i, pictures[i]), script);
            }
            // Segments of 25, 50, 25, 50, 25 and 50 frames again give 225 frames.
            Assert.Contains("v=right0.Trim(0,24) ++ right0 ++ FFTransRipple(right0.Trim(0,24),right1.Trim(0,24),origin=\"nw\") ++ right1 ++ "
                + "FFTransCentral(right1.Trim(0,24),right2.Trim(0,24),nturns=-1) ++ right2\n", script);
            Assert.Equal(3 * 3 * 25, Frames(script));
            // The 4.5 s of audio is looped twice to cover the 9 s of video.
            Assert.EndsWith("\na = FFLoopAudio(a,2)\nAudioDubEx(v,a)\n", script);
        }

        [Fact]
        public void MissingPictureIsLeftOutAndOneSecondPanZoomTrimsFramesItHas()
        {
            // The inserted path is never created, so Info now lists four entries and only three of
            // them exist.
            pictures.Insert(1, Path.Combine(dir, "missing.png"));
            InfoImagesToVideo info = Info(1);
            info.ListTypes = new List<ImageEffect> { ImageEffect.TransDoor, ImageEffect.TransDoor, ImageEffect.TransDoor, ImageEffect.TransDoor };
            info.ListTypes1 = new List<ImageEffect1> { ImageEffect1.TransSwirlClock, ImageEffect1.TransSwirlClock, ImageEffect1.TransSwirlClock, ImageEffect1.TransSwirlClock };

            string script = File.ReadAllText(info.ImagesToVideoAVS(true)).Replace("\r", "");
            // The missing picture's clip name never appears, so the remaining clips keep their
            // list positions as names.
            Assert.DoesNotContain("right1", script);
            // With three pictures at one second each, the script should come to 75 frames.
            Assert.Equal(3 * 25, Frames(script));
            script = File.ReadAllText(info.ImagesToVideoAVS1(true)).Replace("\r", "");
            Assert.DoesNotContain("right1", script);
            Assert.Equal(3 * 25, Frames(script));
        }

        [Fact]
        public void TiledBackgroundPictureCoversTheFrameAndBadInputWritesNothing()
        {
            InfoImagesToVideo info = Info(1);
            info.ListTypes = new List<ImageEffect> { ImageEffect.TransDoor, ImageEffect.TransDoor, ImageEffect.TransDoor };
            info.BackgroudType = MVBackgroudType.BackgroudImage;
            info.BackImageLayout = MVBackImageLayout.Title;
            info.BackImage_Path = Make("tile.png", "-f lavfi -i color=white:s=200x150 -frames:v 1");

            string script = File.ReadAllText(info.ImagesToVideoAVS(true)).Replace("\r", "");

            // The 200x150 tile is stacked three high (450) and four wide (800), which covers
            // 640x360 before the crop.
            Assert.Contains("backgroud=FFImage_Source(\"" + info.BackImage_Path + "\")\nver=StackVertical(backgroud,backgroud,backgroud)\n"
                + "hor=StackHorizontal(ver,ver,ver,ver)\nbackgroud=Crop(hor, 0, 0, 640, 360)\n", script);
            Assert.Equal(3 * 25, Frames(script));
            Assert.EndsWith("\nreturn v\n", script);

            info.BackImage_Path = Path.Combine(dir, "none.png");
            // With a background picture that does not exist, no script path is returned.
            Assert.Null(info.ImagesToVideoAVS(true));
            info.BackgroudType = MVBackgroudType.BlurImage;
            info.ListTypes.RemoveAt(2);
            // A blur background with two effects for three pictures also returns null, with the
            // background path still missing.
            Assert.Null(info.ImagesToVideoAVS(true));
        }
    }
}

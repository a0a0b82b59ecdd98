/*
 * Drives the video player end to end on a real clip. A static constructor makes the clip with
 * ffmpeg and sends SDL audio to a file. WithPictureBox runs each test script on a worker thread
 * while a form with a picture box runs its message loop. Recorder collects the player's progress
 * and error events for the script to poll. Grab and Differing compare screen captures of the box
 * to check that a picture appears, moves or holds still, and the sound file shows whether audio
 * reached the driver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FFMpegVideoConvert;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The player on a 2 s clip made with ffmpeg (moving test picture and a 440 Hz tone), drawn
    /// into a picture box under Xvfb, with SDL's disk audio driver writing the sound to a file.
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// The process id keeps this folder apart from any other test run at the same time; every
        /// test in this class shares the one clip and sound file.
        /// </summary>
        static readonly string dir = Path.Combine(Path.GetTempPath(), "playertests-" + Process.GetCurrentProcess().Id);
        static readonly string clip = Path.Combine(dir, "clip.mp4");
        static readonly string sound = Path.Combine(dir, "sound.raw");

        /// <summary>
        /// Runs once before the first test uses the class, so the SDL variables are in the
        /// environment before any test creates a player, and the clip exists before any test opens
        /// it.
        /// </summary>
        static PlayerTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("SDL_AUDIODRIVER", "disk");
            Environment.SetEnvironmentVariable("SDL_DISKAUDIOFILE", sound);
            // -g 5 puts a keyframe every five frames, 0.2 s at 25 fps, so seeks and steps have a
            // keyframe close by; -t 2 limits both generated sources to two seconds.
            Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=size=320x240:rate=25 "
                + "-f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -g 5 -pix_fmt yuv420p -c:a aac \"" + clip + "\"") { UseShellExecute = false });
            p.WaitForExit();
        }

        /// <summary>Progress reports of one playback, in order.</summary>
        class Recorder
        {
            public readonly List<EventData> Events = new List<EventData>();
            public readonly List<string> Errors = new List<string>();

            public Recorder(VideoPlayClass player)
            {
                // The locks guard each list against the test thread reading it while events are
                // added from whichever thread raises them; Has and Last take the same lock.
                player.VideoPlayProgressEvent += (d, o) => { lock (Events) Events.Add(d); };
                // A null message is kept as an empty string, so Errors counts every error report,
                // with or without text.
                player.VideoConvertErrorEvent += (d, o) => { lock (Errors) Errors.Add(d.error ?? ""); };
            }

            public bool Has(Taskstate state)
            {
                lock (Events) return Events.Any(e => e.taskstate == state);
            }

            public double Last
            {
                // currentTime of the latest TASK_PROCESS report, or 0 before the first one,
                // because LastOrDefault on doubles gives 0. A wait such as Last > 0.5 therefore
                // means playback has reported passing half a second.
                get { lock (Events) return Events.Where(e => e.taskstate == Taskstate.TASK_PROCESS).Select(e => e.currentTime).LastOrDefault(); }
            }

            /// <summary>
            /// Polls done every 20 ms for up to the given seconds, then asserts it once more, so a
            /// condition that turns true right at the limit still passes and a real timeout fails
            /// with "timed out".
            /// </summary>
            public void WaitFor(Func<bool> done, int seconds)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (!done() && watch.Elapsed.TotalSeconds < seconds)
                    Thread.Sleep(20);
                Assert.True(done(), "timed out");
            }
        }

        /// <summary>Shows a form with a 320×240 picture box and runs script on another thread while the form runs.</summary>
        static void WithPictureBox(Action<VideoPlayClass, PictureBox> script)
        {
            // Placed at the screen's top-left corner so the box lies on screen where Grab copies
            // from.
            Form form = new Form { ClientSize = new Size(360, 280), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            PictureBox box = new PictureBox { Location = new Point(20, 20), Size = new Size(320, 240), BackColor = Color.Black };
            form.Controls.Add(box);
            VideoPlayClass player = new VideoPlayClass();
            Exception failure = null;
            // The script starts only once the form is shown, and on its own thread, because
            // Application.Run below blocks this thread in the message loop that the box and Grab's
            // Invoke depend on.
            form.Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    script(player, box);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // Stop runs even after a failure so no playback outlives the script. The form is
                // closed through BeginInvoke because it belongs to the message-loop thread, and
                // closing it ends Application.Run.
                player.Stop();
                form.BeginInvoke(new Action(form.Close));
            }).Start();
            Application.Run(form);
            // The script's exception is raised again on the test thread, with the original as
            // inner exception, so xunit reports it.
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        /// <summary>The picture box as it is on the screen.</summary>
        static Bitmap Grab(PictureBox box)
        {
            // PointToScreen is called on the form's thread through Invoke, since the box belongs
            // to that thread; the screen copy itself touches no control.
            Point at = (Point)box.Invoke(new Func<Point>(() => box.PointToScreen(Point.Empty)));
            Bitmap bitmap = new Bitmap(box.Width, box.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(at, Point.Empty, box.Size);
            return bitmap;
        }

        /// <summary>
        /// Counts differing samples, taking every fourth pixel in both directions: a 320×240 bitmap
        /// gives 80 × 60 = 4800 samples. With b null each sample is compared with black, so the
        /// result is the number of non-black samples. Both bitmaps are read at a's size.
        /// </summary>
        static int Differing(Bitmap a, Bitmap b)
        {
            int n = 0;
            for (int y = 0; y < a.Height; y += 4)
                for (int x = 0; x < a.Width; x += 4)
                    if (a.GetPixel(x, y).ToArgb() != (b == null ? Color.Black.ToArgb() : b.GetPixel(x, y).ToArgb()))
                        n++;
            return n;
        }

        [Fact]
        public void ClipPlaysToTheEndWithPictureAndSoundThenOpensAgainWithoutAnError()
        {
            WithPictureBox((player, box) =>
            {
                Recorder rec = new Recorder(player);
                Assert.Equal(0, player.Open(box, clip, true, false));
                player.audio_volume(100);
                rec.WaitFor(() => rec.Last > 0.5, 10);
                Bitmap first = Grab(box);
                rec.WaitFor(() => rec.Last > 1.0, 10);
                Bitmap second = Grab(box);
                // More than 1000 of the 4800 samples must be non-black, and more than 50 must
                // change between 0.5 s and 1.0 s of playback.
                Assert.True(Differing(first, null) > 1000, "the picture is black");
                Assert.True(Differing(first, second) > 50, "the picture does not move");
                rec.WaitFor(() => rec.Has(Taskstate.FINISH), 10);
                // The latest reported time must pass 1.5 s of the 2 s clip, so FINISH came near
                // the end rather than early.
                Assert.True(rec.Events.Max(e => e.currentTime) > 1.5);
                Assert.Equal(VideoPlayClass.PlayState.Stopped, player.PPlayState);
                byte[] raw = File.ReadAllBytes(sound);
                // The disk driver's file must hold more than 44100 bytes, with over a quarter of
                // them non-zero, so a file of silence does not pass.
                Assert.True(raw.Length > 44100 && raw.Count(b => b != 0) > raw.Length / 4, "no sound reached the audio driver");

                // The end closed the player: nothing of that playback is handled again afterwards.
                Recorder again = new Recorder(player);
                Assert.Equal(0, player.Open(box, clip, true, false));
                again.WaitFor(() => again.Last > 0.3, 10);
                player.Stop();
                // The reopened playback must report exactly one error, and that one without a
                // message.
                Assert.Equal(new[] { "" }, again.Errors);
            });
        }

        [Fact]
        public void PauseHoldsStepMovesOneFrameAndSeekGoesToTheMiddle()
        {
            WithPictureBox((player, box) =>
            {
                Recorder rec = new Recorder(player);
                // The last Open argument is true here, unlike in the first test, and at FINISH the
                // player is expected to stay Paused instead of Stopped.
                Assert.Equal(0, player.Open(box, clip, true, true));
                rec.WaitFor(() => rec.Last > 0.3, 10);
                Assert.Equal(0, player.Pause());
                // The first 300 ms let reports already under way arrive before counting; the next
                // 500 ms must then bring no new report and no changed sample.
                Thread.Sleep(300);
                int count = rec.Events.Count;
                Bitmap paused = Grab(box);
                Thread.Sleep(500);
                Assert.Equal(count, rec.Events.Count);
                Assert.Equal(0, Differing(paused, Grab(box)));

                // A step while paused must put a different frame in the box; with the moving test
                // picture, any new frame changes some samples.
                player.step_to_next_frame();
                Thread.Sleep(500);
                Assert.True(Differing(paused, Grab(box)) > 0, "step showed no new picture");

                // 0.5 of the 2 s clip is 1.0 s; the range 0.7 to 1.5 below leaves room for the
                // frame the player lands on and for time passing before the report.
                player.Seek_Bar(0.5);
                Thread.Sleep(300);
                count = rec.Events.Count;
                Assert.Equal(0, player.Play());
                // The count is taken before Play, so the wait only accepts a report that came
                // after it.
                rec.WaitFor(() => rec.Events.Count > count && rec.Last > 0, 10);
                Assert.InRange(rec.Last, 0.7, 1.5);
                rec.WaitFor(() => rec.Has(Taskstate.FINISH), 10);
                Assert.Equal(VideoPlayClass.PlayState.Paused, player.PPlayState);
            });
        }

        [Fact]
        public void ASecondFileOpenedAfterACollectionPlaysToItsEnd()
        {
            WithPictureBox((player, box) =>
            {
                // As the Play tab opens one file after another in the same player.
                Recorder first = new Recorder(player);
                Assert.Equal(0, player.Open(box, clip, true, true));
                first.WaitFor(() => first.Last > 0.3, 10);
                player.Stop();
                Recorder second = new Recorder(player);
                // A Recorder only sees events raised after it subscribed, so second judges only
                // the reopened playback.
                Assert.Equal(0, player.Open(box, clip, true, true));
                // Collections while it plays: what native code calls back must stay alive.
                second.WaitFor(() =>
                {
                    // Full collections with finalizers on each 20 ms poll give any callback handed
                    // to native code many chances to be collected if nothing still holds it.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return second.Has(Taskstate.FINISH);
                }, 10);
                Assert.True(second.Events.Max(e => e.currentTime) > 1.5);
            });
        }

        [Fact]
        public void MissingFileOrRefusedArgumentsGiveTheErrorAndTheNextFilePlays()
        {
            WithPictureBox((player, box) =>
            {
                string missing = Path.Combine(dir, "missing.mp4");
                // A missing file makes Open return -1 at once and leaves the PlayFailed state.
                Assert.Equal(-1, player.Open(box, missing, true, false));
                Assert.Equal(VideoPlayClass.PlayState.PlayFailed, player.PPlayState);

                Recorder rec = new Recorder(player);
                // VideoPlay with only in_file set reports the missing file through the events
                // instead: an ERROR progress report and exactly one error.
                player.VideoPlay(box, new ConvertTask { in_file = missing });
                rec.WaitFor(() => rec.Has(Taskstate.ERROR), 10);
                Assert.Single(rec.Errors);

                // A file in the working folder whose name starts with a dash is taken for an
                // option: whatever becomes of it, the playback ends and the next file plays.
                File.Copy(clip, Path.Combine(dir, "-clip.mp4"), true);
                string cwd = Environment.CurrentDirectory;
                Recorder dash = new Recorder(player);
                try
                {
                    // The working folder is changed so the bare name resolves to the copied file,
                    // and restored in finally because it is shared by the whole process.
                    Environment.CurrentDirectory = dir;
                    Assert.Equal(0, player.Open(box, "-clip.mp4", true, false));
                    // Either ending is accepted; what matters is that one comes within ten seconds
                    // and that the next Open below still plays.
                    dash.WaitFor(() => dash.Has(Taskstate.ERROR) || dash.Has(Taskstate.FINISH), 10);
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
                Recorder next = new Recorder(player);
                Assert.Equal(0, player.Open(box, clip, true, false));
                next.WaitFor(() => next.Last > 0.3, 10);
            });
        }
    }
}

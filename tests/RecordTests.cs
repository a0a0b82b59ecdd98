/*
 * Tests the screen recorder's settings, preset sizes and a real recording, plus three of its forms
 * and controls under X11. WithFreshSettings points the settings file at a new temporary path and
 * restarts the recorder, so each settings test starts from defaults. The recording test also moves
 * XDG_CONFIG_HOME so the recordings list is written apart. Form tests pump the message loop with
 * Application.DoEvents for a fixed time, and the close test sends a window-manager close through
 * Xlib P/Invoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenvitor;
using Zenvitor.ScreenRecorder;
using Zenvitor.ScreenRecorder.BaseForms;
using Zenvitor.ScreenRecorder.Controls;
using Zenvitor.Utils.Record;
using Zenvitor.WinAPI;

namespace Tests
{
    public class RecordTests
    {
        /// <summary>
        /// Runs the action with the settings in a new, empty file and the recorder freshly started.
        /// </summary>
        private static void WithFreshSettings(Action action)
        {
            // The old path is restored in finally, so a failing assertion does not leave later
            // tests on the temporary file.
            string old = Ini.IniFilePath;
            Ini.IniFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                // The recorder is stopped and started again after the path changes, so it starts
                // against the new file.
                RecordEnv.UninitRecorder();
                RecordEnv.InitRecorder();
                action();
            }
            finally
            {
                // File.Delete does nothing when the file was never written, so tests that only
                // read settings clean up too.
                File.Delete(Ini.IniFilePath);
                Ini.IniFilePath = old;
            }
        }

        [Fact]
        public void UnsetSettingsGetTheDefaultsWhichLieInTheLists()
        {
            WithFreshSettings(() =>
            {
                // Each value read from an empty settings file must equal its default and be one of
                // the choices the recorder offers.
                Assert.Equal(RecordEnv.DefaultVedioOptions.VideoCodec, RecorderConfig.RecVideoCodec);
                Assert.Equal(RecordEnv.DefaultVedioOptions.Bitrate, RecorderConfig.RecVideoBitrate);
                Assert.Equal(RecordEnv.DefaultVedioOptions.FrameRate, RecorderConfig.RecVideoFrameRate);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input.ToString(), RecorderConfig.RecAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality.ToString(), RecorderConfig.RecAudioQuality);
                Assert.Contains(RecorderConfig.RecVideoCodec, RecordEnv.VideoCodecs);
                Assert.Contains(RecorderConfig.RecVideoBitrate, RecordEnv.Bitrates);
                Assert.Contains(RecorderConfig.RecVideoFrameRate, RecordEnv.FrameRates);
                Assert.Contains(RecorderConfig.RecAudioInput, RecordEnv.AudioInputs);
                Assert.Contains(RecorderConfig.RecAudioQuality, RecordEnv.AudioQualities);
                Assert.Contains("MP3", RecordEnv.AudioFormats);
                Assert.Equal("MP3", RecordEnv.UsingAudioFormat);
                // The test machine must have both a playback and a recording device; the chosen
                // system-sound device must be a playback one and the microphone a recording one.
                Assert.True(RecordEnv.HasPlaybackDevice && RecordEnv.HasRecordingDevice);
                Assert.Equal(enumAudioDeviceType.Playback, RecordEnv.UsingSystemSoundDevice.Type);
                Assert.Equal(enumAudioDeviceType.Recording, RecordEnv.UsingMicrophoneDevice.Type);
            });
        }

        [Fact]
        public void SavedAudioNamesThatNoLongerExistFallBackToTheDefaultsAndAreRewritten()
        {
            WithFreshSettings(() =>
            {
                // Names absent from the audio enums: reading UsingAudioInput and UsingAudioQuality
                // must give the defaults and write the default names back to the settings.
                RecorderConfig.RecAudioInput = "LineIn";
                RecorderConfig.RecAudioQuality = "Lossless";
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input, RecordEnv.UsingAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality, RecordEnv.UsingAudioQuality);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input.ToString(), RecorderConfig.RecAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality.ToString(), RecorderConfig.RecAudioQuality);

                // Valid names are read back as their enum values, so the fallback above only
                // applies to unknown names.
                RecorderConfig.RecAudioInput = enumAudioInput.Microphone.ToString();
                RecorderConfig.RecAudioQuality = enumAudioQuality.High.ToString();
                Assert.Equal(enumAudioInput.Microphone, RecordEnv.UsingAudioInput);
                Assert.Equal(enumAudioQuality.High, RecordEnv.UsingAudioQuality);
            });
        }

        [Fact]
        public void PresetRegionSizeIsTheFirstWidthByHeightInTheText()
        {
            // Only the first width-by-height pair counts, so the bracketed 640x480 is ignored.
            // Text without a digits-x-digits pair, or with a width beyond the int range, gives
            // Size.Empty.
            Assert.Equal(new Size(1920, 1080), RecordEnv.GetPresetRegionSize("Full HD 1920x1080 (640x480)"));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize(""));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize("1920 by 1080"));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize("99999999999x1080"));
            WithFreshSettings(() =>
            {
                // Every preset offered must parse to a real size, not Size.Empty.
                Assert.NotEmpty(RecordEnv.PresetRegions);
                foreach (string preset in RecordEnv.PresetRegions)
                {
                    Assert.NotEqual(Size.Empty, RecordEnv.GetPresetRegionSize(preset));
                }
            });
        }
    
        [Fact]
        public void RecordingARegionGivesAPlayableFileOfItsSizeInTheRecordingsList()
        {
            Program.Setup();
            // The recordings list lives under XDG_CONFIG_HOME; a temporary folder keeps this
            // recording out of the usual list and is deleted in finally.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string config = Path.Combine(Path.GetTempPath(), "rec" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            RecordAVFile file = null;
            try
            {
                WithFreshSettings(() =>
                {
                    using (MainForm form = new MainForm())
                    {
                        form.Show();
                        // A preset larger than the screen from an odd point: cut to the screen, at an even size.
                        typeof(MainForm).GetProperty("RecordRegion", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, new Rectangle(15, 161, 10, 10));
                        // The first combo box in the first control of the third tab holds the
                        // preset sizes. Choosing 1920x1080 must keep the location and leave an
                        // even width and height, cut to the screen where it does not fit.
                        form.Controls.OfType<TabControl>().Single().TabPages[2].Controls[0].Controls.OfType<ComboBox>().First().SelectedItem = "Full HD 1920x1080";
                        Assert.Equal(new Point(15, 161), form.RecordRegion.Location);
                        Assert.True(form.RecordRegion.Width % 2 == 0 && form.RecordRegion.Height % 2 == 0);
                        // H264 (the default) refuses an odd size: no recording starts.
                        Assert.False(form.BeginRecording(new Rectangle(10, 20, 161, 121)));
                        Assert.True(form.BeginRecording(new Rectangle(10, 20, 160, 120)));
                        Thread.Sleep(1500);
                        file = form.EndRecording();
                    }
                });
                Assert.NotNull(file);
                // The finished recording must be in the loaded list, and ffprobe must read its
                // first video stream as exactly 160 by 120, printed as width,height.
                Assert.Contains(VidoeFileMgr.LoadFileInfo(), f => f.FullPath == file.FullPath);
                Process probe = Process.Start(new ProcessStartInfo("ffprobe",
                    "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"" + file.FullPath + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                string size = probe.StandardOutput.ReadToEnd().Trim();
                probe.WaitForExit();
                Assert.Equal("160,120", size);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Directory.Delete(config, true);
                if (file != null)
                {
                    File.Delete(file.FullPath);
                }
            }
        }

        [Fact]
        public void CountdownShowsThreeTwoOneGo()
        {
            Program.Setup();
            // The bounds are fixed at 320×240 so DrawToBitmap below captures the whole form.
            using (RecCountdownForm countdown = new RecCountdownForm { Bounds = new Rectangle(0, 0, 320, 240) })
            {
                countdown.Show();
                Bitmap[] shown = new Bitmap[4];
                for (int n = 3; n >= 0; n--)
                {
                    // Numbers go from 3 down to 0, and DoEvents lets the form handle its repaint
                    // before each capture; shown[n] holds the picture for n.
                    countdown.UpdateCountdown(n);
                    Application.DoEvents();
                    shown[n] = new Bitmap(320, 240);
                    countdown.DrawToBitmap(shown[n], new Rectangle(0, 0, 320, 240));
                }
                // Each number is drawn in white, and each differs from the others.
                Func<Bitmap, string> pixels = b => string.Concat(Enumerable.Range(0, 240).SelectMany(y => Enumerable.Range(0, 320).Select(x => b.GetPixel(x, y).ToArgb() == Color.White.ToArgb() ? '1' : '0')));
                string[] texts = shown.Select(pixels).ToArray();
                Assert.All(texts, t => Assert.Contains("1", t));
                Assert.Equal(4, texts.Distinct().Count());
            }
        }

        /// <summary>
        /// Counts WM_PAINT messages so the test can tell a few paints from a control that keeps
        /// invalidating itself.
        /// </summary>
        private class CountingTrackbar : VolumeTrackbar
        {
            public int Paints;

            protected override void WndProc(ref Message m)
            {
                // A paint repeated without end would never let the test go on: the handle goes.
                if (m.Msg == WindowMessage.WM_PAINT && ++Paints > 50)
                {
                    DestroyHandle();
                    return;
                }
                base.WndProc(ref m);
            }
        }

        [Fact]
        public void VolumeTrackbarPaintsItsSkinOnceAndLaysOutItsThumb()
        {
            Program.Setup();
            using (Form form = new Form())
            {
                CountingTrackbar bar = new CountingTrackbar { Minimum = 0, Maximum = 100, Value = 0, Width = 150 };
                form.Controls.Add(bar);
                form.Show();
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 500)
                {
                    Application.DoEvents();
                }
                // One to three paints in 500 ms of pumping: showing the form may paint more than
                // once, but a repaint loop would reach 51.
                Assert.InRange(bar.Paints, 1, 3);
                // ThumbPos is a non-public property of the TrackBar base, read through reflection;
                // its left edge must move right when Value goes from 0 to 100 and the bar
                // repaints.
                PropertyInfo thumb = typeof(TrackBar).GetProperty("ThumbPos", BindingFlags.Instance | BindingFlags.NonPublic);
                int left = ((Rectangle)thumb.GetValue(bar)).Left;
                bar.Value = 100;
                bar.Refresh();
                Assert.True(((Rectangle)thumb.GetValue(bar)).Left > left);
            }
        }
    
        /// <summary>
        /// Xlib calls for CloseFromWindowManager; XOpenDisplay with null opens the display named by
        /// the DISPLAY environment variable.
        /// </summary>
        [DllImport("libX11.so.6")]
        internal static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")]
        internal static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] ev);
        [DllImport("libX11.so.6")]
        internal static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Sends what a window manager sends on its close button: WM_PROTOCOLS / WM_DELETE_WINDOW.
        /// </summary>
        private static void CloseFromWindowManager(IntPtr window)
        {
            IntPtr display = XOpenDisplay(null);
            // 24 longs is the size of the XEvent union on 64-bit. The slots follow
            // XClientMessageEvent: type, serial, send_event, display, window, message_type,
            // format, then data, whose first long carries the protocol atom.
            long[] ev = new long[24];
            ev[0] = 33; // ClientMessage
            ev[2] = 1;
            ev[3] = (long)display;
            ev[4] = (long)window;
            ev[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
            ev[6] = 32;
            ev[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            // An empty event mask sends the event to the client that created the window, which is
            // this process, the same way a window manager's own message would reach it.
            XSendEvent(display, window, false, IntPtr.Zero, ev);
            XCloseDisplay(display);
        }

        [Fact]
        public void DisableUserCloseRefusesTheWindowManagersCloseButNotTheCodes()
        {
            using (BaseForm locked = new BaseForm { DisableUserClose = true })
            using (BaseForm free = new BaseForm())
            {
                locked.Show();
                free.Show();
                CloseFromWindowManager(locked.Handle);
                CloseFromWindowManager(free.Handle);
                // Pumping for 500 ms lets both close requests arrive and be handled; a shown form
                // that closes is disposed.
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 500)
                {
                    Application.DoEvents();
                }
                Assert.True(free.IsDisposed);
                Assert.False(locked.IsDisposed);
                // Close called from code must still work on the locked form.
                locked.Close();
                Assert.True(locked.IsDisposed);
            }
        }
    }
}

using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder;
using Zenvitor.ScreenRecorder.Controls;
using Zenvitor.Utils.Record;

namespace Zenvitor
{
    public partial class MainForm
    {
        private Label recordRegionLabel;
        private ComboBox afterRecording;
        private string recordingFile;
        private Stopwatch recordingTime;
        private Form recordToolbar;
        private Form webcamForm;
        private EventHandler<Bitmap> webcamFrameHandler;

        /// <summary>The region to record: the last one selected, Empty until one is.</summary>
        internal Rectangle RecordRegion { get; private set; }

        /// <summary>
        /// The Record tab: "Select region" (pick it on the frozen screen) or "Full screen", the
        /// region chosen, the recording settings (saved through RecorderConfig), and Record, which
        /// counts down over the region and records it until Stop.
        /// </summary>
        private void AddRecordTab()
        {
            TabPage page = AddTab("Record");
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            Button select = new Button { Text = "Select region", AutoSize = true };
            Button full = new Button { Text = "Full screen", AutoSize = true };
            recordRegionLabel = new Label { Text = "Region: none", AutoSize = true };
            select.Click += delegate { SetRecordRegion(CaptureRegionProcessor.SelectScreenRegion(new SelectRegionSettingForm(), true)); };
            full.Click += delegate { SetRecordRegion(CaptureRegionProcessor.GetFullscreenRegion()); };
            panel.Controls.AddRange(new Control[] { select, full, recordRegionLabel });
            ComboBox preset = AddRecordChoice(panel, "Preset region", RecordEnv.PresetRegions, null, null);
            preset.SelectedIndexChanged += (s, e) =>
            {
                Size size = RecordEnv.GetPresetRegionSize((string)preset.SelectedItem);
                Rectangle region = Rectangle.Intersect(new Rectangle(RecordRegion.Location, size), Screen.PrimaryScreen.Bounds);
                // An even width and height, as a dragged region has them: H264 cannot encode odd ones.
                SetRecordRegion(new Rectangle(region.X, region.Y, region.Width - region.Width % 2, region.Height - region.Height % 2));
            };
            AddRecordChoice(panel, "Video codec", RecordEnv.VideoCodecs, RecorderConfig.RecVideoCodec, v => RecorderConfig.RecVideoCodec = v);
            AddRecordChoice(panel, "Bitrate (kbit/s)", RecordEnv.Bitrates, RecorderConfig.RecVideoBitrate.ToString(), v => RecorderConfig.RecVideoBitrate = int.Parse(v));
            AddRecordChoice(panel, "Frame rate", RecordEnv.FrameRates, RecorderConfig.RecVideoFrameRate.ToString(), v => RecorderConfig.RecVideoFrameRate = float.Parse(v));
            AddRecordChoice(panel, "Output format", RecordEnv.VideoFileFormats, RecorderConfig.RecVideoFormat, v => RecorderConfig.RecVideoFormat = v);
            AddRecordChoice(panel, "Audio input", RecordEnv.AudioInputs, RecordEnv.UsingAudioInput.ToString(), v => RecorderConfig.RecAudioInput = v);
            AddRecordChoice(panel, "Audio quality", RecordEnv.AudioQualities, RecordEnv.UsingAudioQuality.ToString(), v => RecorderConfig.RecAudioQuality = v);
            afterRecording = AddRecordChoice(panel, "After recording", new[] { "Do nothing", "Log off", "Shut down", "Reboot" }, null, null);
            afterRecording.SelectedIndex = 0;
            Button record = new Button { Text = "Record", AutoSize = true };
            record.Click += (s, e) => RecordWithCountdown();
            panel.Controls.Add(record);
            page.Controls.Add(panel);
        }

        /// <summary>
        /// Adds a labelled drop-down list of the items with the saved one selected (else the first);
        /// a new choice goes to save.
        /// </summary>
        private static ComboBox AddRecordChoice(Control panel, string label, IEnumerable items, string selected, Action<string> save)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true });
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (object item in items)
            {
                box.Items.Add(item.ToString());
            }
            box.SelectedItem = selected;
            if (box.SelectedIndex < 0 && box.Items.Count > 0 && save != null)
            {
                box.SelectedIndex = 0;
                save((string)box.SelectedItem);
            }
            if (save != null)
            {
                box.SelectedIndexChanged += (s, e) => save((string)box.SelectedItem);
            }
            panel.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Takes a chosen region; an empty one (a cancelled selection) keeps the previous region.
        /// </summary>
        private void SetRecordRegion(Rectangle region)
        {
            if (region.IsEmpty)
            {
                return;
            }
            RecordRegion = region;
            recordRegionLabel.Text = string.Format("Region: {0}, {1}, {2} x {3}", region.X, region.Y, region.Width, region.Height);
        }

        /// <summary>
        /// Counts 3, 2, 1, GO over the region, then starts recording.
        /// </summary>
        private void RecordWithCountdown()
        {
            if (RecordRegion.IsEmpty || Rec.IsRecording)
            {
                return;
            }
            Rectangle region = RecordRegion;
            RecCountdownForm countdown = new RecCountdownForm { Bounds = region };
            countdown.Show();
            int number = 3;
            countdown.UpdateCountdown(number);
            Timer timer = new Timer { Interval = 1000 };
            timer.Tick += (s, e) =>
            {
                if (--number >= 0)
                {
                    countdown.UpdateCountdown(number);
                    return;
                }
                timer.Dispose();
                countdown.Close();
                Application.DoEvents();
                if (!BeginRecording(region))
                {
                    MessageBox.Show(this, "The recording could not start.", Text);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Records the region into a new file in the recordings folder with the saved settings and
        /// shows the recording toolbar; false when the engine did not start.
        /// </summary>
        internal bool BeginRecording(Rectangle region)
        {
            string format = RecorderConfig.RecVideoFormat;
            recordingFile = Path.Combine(FileDirectoryProcessor.GetAutoSaveDirectory(),
                FileNameProcessor.GenerateFileName(FileNameRule.Datetime) + "." + format.ToLowerInvariant());
            Rec.Option option = new Rec.Option
            {
                Region = region,
                OutputFile = recordingFile,
                VideoCodec = RecorderConfig.RecVideoCodec,
                Bitrate = RecorderConfig.RecVideoBitrate,
                FrameRate = RecorderConfig.RecVideoFrameRate,
                AudioInput = RecordEnv.UsingAudioInput,
                AudioQuality = RecordEnv.UsingAudioQuality,
            };
            if (!RecordEnv.DoRecord(option))
            {
                return false;
            }
            recordingTime = Stopwatch.StartNew();
            ShowRecordToolbar(region);
            return true;
        }

        /// <summary>
        /// A small window beside the region: Stop, the volume and the webcam.
        /// </summary>
        private void ShowRecordToolbar(Rectangle region)
        {
            recordToolbar = new Form
            {
                Text = "Recording",
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ControlBox = false,
                TopMost = true,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
            };
            FlowLayoutPanel bar = new FlowLayoutPanel { AutoSize = true };
            Button stop = new Button { Text = "Stop", AutoSize = true };
            stop.Click += (s, e) => EndRecording();
            VolumeTrackbar volume = new VolumeTrackbar { Minimum = 0, Maximum = 100, Value = (int)(Rec.Volume * 100), TickStyle = TickStyle.None };
            volume.ValueChanged += (s, e) => Rec.Volume = volume.Value / 100f;
            CheckBox webcam = new CheckBox { Text = "Webcam", AutoSize = true, Enabled = RecordEnv.WebCamDevices.Length > 0 };
            webcam.CheckedChanged += (s, e) => ShowWebcam(webcam.Checked ? region : Rectangle.Empty);
            bar.Controls.AddRange(new Control[] { stop, volume, webcam });
            AddEditTools(bar, region);
            recordToolbar.Controls.Add(bar);
            recordToolbar.ClientSize = bar.PreferredSize;
            recordToolbar.Show(this);
            // Beside the region, not in it: below, else above, else at the screen's top left.
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            int y = region.Bottom + recordToolbar.Height <= screen.Bottom ? region.Bottom : Math.Max(screen.Top, region.Top - recordToolbar.Height);
            recordToolbar.Location = new Point(Math.Min(region.Left, screen.Right - recordToolbar.Width), y);
        }

        /// <summary>
        /// Shows the first webcam's picture in a CameraShowBox inside the region, or hides it (empty region).
        /// </summary>
        private void ShowWebcam(Rectangle region)
        {
            WebCamDevice device = RecordEnv.WebCamDevices[0];
            if (webcamForm != null)
            {
                device.FrameReceived -= webcamFrameHandler;
                WebcamProcessor.StopWebcamDevicePreview(device);
                webcamForm.Close();
                webcamForm = null;
            }
            if (region.IsEmpty)
            {
                return;
            }
            // The form covers the region; its key colour lets the region show through around the box.
            webcamForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                TopMost = true,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Bounds = region,
                BackColor = Color.Magenta,
                TransparencyKey = Color.Magenta,
            };
            CameraShowBox box = new CameraShowBox { Size = new Size(Math.Min(160, region.Width), Math.Min(120, region.Height)) };
            webcamForm.Controls.Add(box);
            box.ParentBounds = new Rectangle(Point.Empty, region.Size);
            webcamFrameHandler = (s, frame) => box.BeginInvoke((Action)(() =>
            {
                Image old = box.Image;
                box.Image = frame;
                if (old != null)
                {
                    old.Dispose();
                }
            }));
            device.FrameReceived += webcamFrameHandler;
            webcamForm.Show(recordToolbar);
            WebcamProcessor.StartWebcamDevicePreview(device);
        }

        /// <summary>
        /// Stops the recording, adds the file (size, duration) to the recordings list and runs the
        /// chosen after-recording action; returns the new list entry, null if no file was made.
        /// </summary>
        internal RecordAVFile EndRecording()
        {
            if (webcamForm != null)
            {
                ShowWebcam(Rectangle.Empty);
            }
            CloseEditForm();
            recordToolbar.Close();
            recordToolbar = null;
            Rec.Stop();
            long ms = recordingTime.ElapsedMilliseconds;
            FileInfo info = new FileInfo(recordingFile);
            if (!info.Exists)
            {
                MessageBox.Show(this, "The recording made no file.", Text);
                return null;
            }
            RecordAVFile file = new RecordAVFile(info.FullName,
                info.Length >= 1 << 20 ? string.Format("{0:0.0} MB", info.Length / 1048576.0) : string.Format("{0:0.0} KB", info.Length / 1024.0),
                TimeProcessor.SecondToFormattedTime((int)(ms / 1000)));
            recordings.Add(file);
            VidoeFileMgr.SaveFileInfo(recordings);
            ShowRecordings();
            AfterRecording(afterRecording.SelectedIndex);
            return file;
        }

        /// <summary>
        /// Logs off (1), shuts down (2) or reboots (3) the computer; 0 does nothing.
        /// </summary>
        private void AfterRecording(int action)
        {
            if (action <= 0)
            {
                return;
            }
            try
            {
                bool done = action == 1 ? SystemOperation.LogOff() : action == 2 ? SystemOperation.ShutDown() : SystemOperation.Reboot();
                if (!done)
                {
                    MessageBox.Show(this, afterRecording.Items[action] + " failed.", Text);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, afterRecording.Items[action] + " is not available here: " + ex.Message, Text);
            }
        }
    }
}

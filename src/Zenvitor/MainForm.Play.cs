/*
 * Builds the player tab around one VideoPlayClass that draws into the picture box. The buttons
 * call the player directly. A progress handler, run through BeginInvoke, moves the seek bar and
 * writes the position label; it is subscribed at each Open and removed at Stop. A full-size flag
 * is shared by the Full size button and the picture's double-click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FFMpegVideoConvert;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>
        /// The Play tab: a picture box the player draws into, Open, Play, Pause, Stop, ±10 s,
        /// Step, Full size, a volume bar and a seek bar that follows the playback position.
        /// </summary>
        private void AddPlayTab()
        {
            TabPage page = AddTab("Play");
            VideoPlayClass player = new VideoPlayClass();
            PictureBox picture = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.Black };
            // The seek bar counts thousandths of the duration, from 0 to 1000.
            TrackBar seek = new TrackBar { Dock = DockStyle.Bottom, Maximum = 1000, TickStyle = TickStyle.None };
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            Label position = new Label { AutoSize = true, Margin = new Padding(6, 8, 6, 0) };
            TrackBar volume = new TrackBar { Maximum = 100, Value = 100, Width = 120, TickStyle = TickStyle.None };
            OpenFileDialog dialog = new OpenFileDialog { Title = "Open a video or audio file" };
            bool full = false;

            // The player drops its progress subscribers when a playback ends: added at each Open.
            VideoConvertProgressEventHandler progress = (data, o) => BeginInvoke(new Action(() =>
            {
                // The duration test guards the division; Math.Min keeps the value within the bar's
                // range, and FINISH pins the bar to the end.
                if (data.taskstate == Taskstate.TASK_PROCESS && data.duration > 0)
                    seek.Value = Math.Min(seek.Maximum, (int)(data.currentTime / data.duration * seek.Maximum));
                else if (data.taskstate == Taskstate.FINISH)
                    seek.Value = seek.Maximum;
                position.Text = string.Format("{0:mm\\:ss} / {1:mm\\:ss}  {2}", TimeSpan.FromSeconds(data.currentTime),
                    TimeSpan.FromSeconds(data.duration), data.taskstate);
            }));
            player.VideoConvertErrorEvent += (data, o) =>
            {
                if (!string.IsNullOrEmpty(data.error))
                    BeginInvoke(new Action(() => position.Text = data.error));
            };

            AddButton(bar, "Open", () =>
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Any current playback stops before the new file opens; removing the handler
                // before adding it keeps one subscription even if the player still holds it.
                player.Stop();
                seek.Value = 0;
                player.VideoPlayProgressEvent -= progress;
                player.VideoPlayProgressEvent += progress;
                // A negative return means the file could not be opened; the slider's volume is
                // then applied to the new playback.
                if (player.Open(picture, dialog.FileName, true, true) < 0)
                    position.Text = "Cannot play " + dialog.FileName;
                player.audio_volume(volume.Value);
            });
            AddButton(bar, "Play", () => player.Play());
            AddButton(bar, "Pause", () => player.Pause());
            AddButton(bar, "Stop", () =>
            {
                // The player's last report (FINISH) comes after Stop: it would move the bar to the end.
                player.VideoPlayProgressEvent -= progress;
                player.Stop();
                seek.Value = 0;
            });
            AddButton(bar, "-10 s", () => player.forward_backward_video(-10));
            AddButton(bar, "+10 s", () => player.forward_backward_video(10));
            AddButton(bar, "Step", () => player.step_to_next_frame());
            Action fullSize = () =>
            {
                // In full size the button bar and seek bar are hidden so the picture fills the
                // tab, and the window is maximized; the second call restores both.
                full = !full;
                bar.Visible = seek.Visible = !full;
                WindowState = full ? FormWindowState.Maximized : FormWindowState.Normal;
                player.play_fullcreen();
            };
            AddButton(bar, "Full size", fullSize);
            bar.Controls.Add(new Label { Text = "Volume", AutoSize = true, Margin = new Padding(6, 8, 0, 0) });
            bar.Controls.Add(volume);
            bar.Controls.Add(position);
            volume.Scroll += (s, e) => player.audio_volume(volume.Value);
            // The bar's value is passed as a fraction from 0 to 1, so a value of 500 seeks to 0.5.
            seek.Scroll += (s, e) => player.Seek_Bar(seek.Value / (double)seek.Maximum);
            picture.Resize += (s, e) => player.play_resize(picture.Width, picture.Height);
            picture.DoubleClick += (s, e) =>
            {
                // A double-click only leaves full size; it never enters it.
                if (full)
                    fullSize();
            };
            // Closing the form stops playback.
            FormClosing += (s, e) => player.Stop();

            page.Controls.Add(picture);
            page.Controls.Add(seek);
            page.Controls.Add(bar);
        }

        /// <summary>Adds a button that runs click to the panel.</summary>
        private static void AddButton(Control panel, string text, Action click)
        {
            // Each button's click runs the given action.
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            panel.Controls.Add(button);
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FFMpegVideoConvert;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>
        /// The Convert tab's subtitle controls, in its right column: "Subtitle..." picks the file
        /// to burn in as the ConvertTask's sub_info (its code page and offset are edited in the
        /// grid), and "Extract subtitle" writes stream N of the input to "input.N.srt", which then
        /// is the subtitle (as the video's own, embedded text: its size follows the output width).
        /// </summary>
        private void AddSubtitleControls(TabPage page, TextBox input, PropertyGrid grid, Label result)
        {
            Button browse = new Button { Text = "Subtitle...", Location = new Point(690, 180), Width = 180 };
            NumericUpDown stream = new NumericUpDown { Location = new Point(690, 240), Width = 90, Maximum = 99 };
            Button extract = new Button { Text = "Extract subtitle", Location = new Point(690, 268), Width = 180 };
            page.Controls.AddRange(new Control[]
            {
                browse, new Label { Text = "Subtitle stream", Location = new Point(690, 220), AutoSize = true }, stream, extract
            });
            Action<string, bool> take = (path, embedded) =>
            {
                SubtitleInfo sub = convertTask.sub_info ?? new SubtitleInfo();
                sub.subtitles_path = path;
                sub.sub_embedded_text = embedded;
                convertTask.sub_info = sub;
                grid.Refresh();
            };
            browse.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Subtitles (*.srt;*.ass;*.ssa)|*.srt;*.ass;*.ssa|All files|*.*" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        take(dialog.FileName, false);
                }
            };
            extract.Click += (s, e) =>
            {
                string video = input.Text;
                // From the text: Mono's NumericUpDown keeps a typed number out of Value.
                decimal typed;
                int index = decimal.TryParse(stream.Text, out typed) ? (int)typed : (int)stream.Value;
                string path = Path.ChangeExtension(video, null) + "." + index + ".srt";
                extract.Enabled = false;
                result.Text = "Extracting subtitle stream " + index + "...";
                new Thread(() =>
                {
                    int ret = SubtitleInfo.GetEmbeddedSubtitle(video, index, path);
                    BeginInvoke((Action)(() =>
                    {
                        extract.Enabled = true;
                        if (ret < 0)
                        {
                            result.Text = "Error: stream " + index + " of " + video + " could not be extracted as a subtitle.";
                            return;
                        }
                        take(path, true);
                        result.Text = "Subtitle extracted: " + path + " (the subtitle of the next conversion).";
                    }));
                }) { IsBackground = true }.Start();
            };
        }
    }
}

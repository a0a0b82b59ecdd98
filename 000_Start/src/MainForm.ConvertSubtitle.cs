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
        /// The Convert tab's subtitle controls, in its right column: a subtitle file to burn in
        /// (Browse), its code page (-1: detected) and offset in ms, which become the ConvertTask's
        /// sub_info; and "Extract subtitle", which writes stream N of the input to
        /// "input.N.srt" and takes that file as the subtitle (as the video's own, embedded text).
        /// </summary>
        private void AddSubtitleControls(TabPage page, TextBox input, Label result)
        {
            TextBox file = new TextBox { Location = new Point(690, 200), Width = 180 };
            Button browse = new Button { Text = "Browse...", Location = new Point(690, 226), Width = 90 };
            NumericUpDown codePage = new NumericUpDown { Location = new Point(690, 278), Width = 90, Minimum = -1, Maximum = 65535, Value = -1 };
            NumericUpDown offset = new NumericUpDown { Location = new Point(690, 330), Width = 90, Minimum = -3600000, Maximum = 3600000, Increment = 100 };
            NumericUpDown stream = new NumericUpDown { Location = new Point(690, 398), Width = 90, Maximum = 99 };
            Button extract = new Button { Text = "Extract subtitle", Location = new Point(690, 426), Width = 180 };
            page.Controls.AddRange(new Control[]
            {
                new Label { Text = "Subtitle", Location = new Point(690, 180), AutoSize = true }, file, browse,
                new Label { Text = "Code page (-1: auto)", Location = new Point(690, 258), AutoSize = true }, codePage,
                new Label { Text = "Offset (ms)", Location = new Point(690, 310), AutoSize = true }, offset,
                new Label { Text = "Subtitle stream", Location = new Point(690, 378), AutoSize = true }, stream, extract
            });
            string extracted = null;
            // Read from the text: Mono's NumericUpDown keeps a typed number out of Value.
            Func<NumericUpDown, int> number = n =>
            {
                decimal d;
                return decimal.TryParse(n.Text, out d) ? (int)d : (int)n.Value;
            };
            // Before the conversion starts (its own Click handler comes later).
            convertButton.Click += (s, e) =>
            {
                if (converter != null)
                    return;
                convertTask.sub_info = File.Exists(file.Text) ? new SubtitleInfo
                {
                    subtitles_path = file.Text,
                    codec_page = number(codePage),
                    forward_backward_time = number(offset),
                    sub_embedded_text = file.Text == extracted
                } : null;
            };
            browse.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Subtitles (*.srt;*.ass;*.ssa)|*.srt;*.ass;*.ssa|All files|*.*" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        file.Text = dialog.FileName;
                }
            };
            extract.Click += (s, e) =>
            {
                string video = input.Text;
                int index = number(stream);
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
                        result.Text = "Subtitle extracted: " + path;
                        file.Text = extracted = path;
                    }));
                }) { IsBackground = true }.Start();
            };
        }
    }
}

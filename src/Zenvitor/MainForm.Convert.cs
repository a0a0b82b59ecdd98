using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FFMpegVideoConvert;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoConverter.Controls.WControl;
using Zenvitor.VideoConverter.Resources;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>The container formats the converter writes.</summary>
        private readonly WUCComboBox<string> formatBox = new WUCComboBox<string>();

        /// <summary>Starts the conversion.</summary>
        private readonly WImageCheckBoxMainConvert convertButton = new WImageCheckBoxMainConvert();

        /// <summary>The settings of the next conversion, shown in the tab's PropertyGrid.</summary>
        private readonly ConvertTask convertTask = new ConvertTask();

        /// <summary>The running conversion, null when none runs.</summary>
        private VideoConvert converter;

        /// <summary>
        /// The Convert tab: input file (Browse), output format drop-down, output file, a
        /// PropertyGrid on the ConvertTask, the Convert button, a progress bar, Cancel and the
        /// result. The conversion runs on a worker thread. The arrow and the button icon are blank
        /// placeholder images.
        /// </summary>
        private void AddConvertTab()
        {
            TabPage page = AddTab("Convert");
            // The nested settings are edited in the grid: the setting objects through a drop-down
            // ("(none)" or a new one) that expands, the lists (empty: nothing to do) in the collection editor.
            foreach (Type part in new[] { typeof(Info3D), typeof(ExternalAudioInfo), typeof(SubtitleInfo) })
                TypeDescriptor.AddAttributes(part, new TypeConverterAttribute(typeof(TaskPartConverter)));
            convertTask.clip_time_list = new List<ClipTime>();
            convertTask.list_water_text = new List<VFDrawText>();
            TextBox input = new TextBox { Location = new Point(80, 12), Width = 600 };
            Button browse = new Button { Text = "Browse...", Location = new Point(690, 10), Width = 90 };
            TextBox output = new TextBox { Location = new Point(80, 80), Width = 600 };
            PropertyGrid grid = new PropertyGrid { Location = new Point(10, 112), Size = new Size(670, 400), SelectedObject = convertTask };
            ProgressBar progress = new ProgressBar { Location = new Point(10, 524), Size = new Size(670, 20) };
            Button cancel = new Button { Text = "Cancel", Location = new Point(690, 522), Width = 90, Enabled = false };
            Label result = new Label { Location = new Point(10, 552), Size = new Size(860, 40) };
            formatBox.SetBounds(80, 44, 160, 26);
            StyleComboBox(formatBox);
            foreach (string format in new[] { "mp4", "avi", "mkv", "mov", "flv", "wmv", "mp3" })
            {
                formatBox.Items.Add(format);
            }
            formatBox.SelectedIndex = 0;
            convertButton.NormalForeColor = Color.White;
            convertButton.NormalImage = new Bitmap(32, 32);
            convertButton.BindLanguage(b => b.Text, "Convert");
            convertButton.SetBounds(690, 112, 180, 56);
            page.Controls.AddRange(new Control[]
            {
                new Label { Text = "Input", Location = new Point(10, 15), AutoSize = true }, input, browse,
                new Label { Text = "Format", Location = new Point(10, 48), AutoSize = true }, formatBox,
                new Label { Text = "Output", Location = new Point(10, 83), AutoSize = true }, output,
                grid, convertButton, progress, cancel, result
            });
            AddSubtitleControls(page, input, grid, result);

            // The output is the input's name with the chosen format's extension ("-1" added when
            // that is the input itself).
            Action setOutput = () =>
            {
                if (input.Text == "")
                    return;
                string name = Path.ChangeExtension(input.Text, "." + formatBox.SelectedItem);
                output.Text = name == input.Text ? Path.ChangeExtension(input.Text, null) + "-1." + formatBox.SelectedItem : name;
            };
            formatBox.SelectedItemChanged += (s, e) => setOutput();
            browse.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    input.Text = dialog.FileName;
                    setOutput();
                }
            };
            convertButton.Click += (s, e) =>
            {
                convertButton.Checked = false;
                if (converter != null)
                    return;
                // The conversion works on a copy of the grid's settings: the input's probe and the
                // converter write into it, so the next conversion starts from what the user set.
                ConvertTask task = new ConvertTask();
                CommonClass.CopyValue(convertTask, task);
                task.in_file = input.Text;
                task.out_file = output.Text;
                // The input's size, frame rate, duration and streams (3D and the stream choice read them).
                CommonClass.CheckInputMedia(task);
                VideoConvert vc = converter = new VideoConvert();
                vc.VideoConvertProgressEvent += (ev, o) => BeginInvoke((Action)(() =>
                {
                    progress.Value = ev.duration > 0 ? (int)Math.Min(100, ev.currentTime * 100 / ev.duration) : 0;
                    if (ev.taskstate == Taskstate.FINISH)
                        result.Text = "Done: " + task.out_file;
                    else if (ev.taskstate == Taskstate.TASK_PROCESS)
                        result.Text = string.Format("Converting... {0:0.0} s of {1:0.0} s", ev.currentTime, ev.duration);
                }));
                vc.VideoConvertErrorEvent += (ev, o) => BeginInvoke((Action)(() => result.Text = "Error: " + ev.error));
                vc.InitOptions();
                vc.ResourceCleanupRegister(task);
                convertButton.Enabled = false;
                cancel.Enabled = true;
                progress.Value = 0;
                result.Text = "Converting...";
                new Thread(() =>
                {
                    vc.VideoConvertInit(task);
                    BeginInvoke((Action)(() =>
                    {
                        converter = null;
                        convertButton.Enabled = true;
                        cancel.Enabled = false;
                    }));
                }) { IsBackground = true }.Start();
            };
            cancel.Click += (s, e) =>
            {
                if (converter != null)
                    converter.Cancel();
            };
        }

        /// <summary>
        /// The look of the main window's drop-downs: a white rounded face with a blue border under
        /// the mouse, and a blank placeholder arrow.
        /// </summary>
        private static void StyleComboBox(WUCComboBox<string> box)
        {
            box.ArrowImage = new Bitmap(10, 6);
            box.CornerRadius = box.CornerRadiusDropDown = new ArcRadiusF(3);
            box.NormalForeColor = box.HoverForeColor = box.DownForeColor = SystemColors.ControlText;
            box.NormalForeColorDropDown = box.HoverForeColorDropDown = box.DownForeColorDropDown = SystemColors.ControlText;
            box.NormalBackColor = box.NormalBackColorDropDown = Color.White;
            box.HoverBackColor = box.HoverBackColorDropDown = Color.FromArgb(229, 243, 251);
            box.DownBackColor = box.DownBackColorDropDown = Color.FromArgb(204, 232, 248);
            box.NormalBorderColor = Color.FromArgb(171, 173, 179);
            box.HoverBorderColor = box.DownBorderColor = Color.FromArgb(28, 163, 233);
        }
    }
}

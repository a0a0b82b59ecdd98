/*
 * Builds the slideshow tab around one InfoImagesToVideo object that every handler shares. The
 * picture list view and its buttons edit three parallel lists in that object, and the PropertyGrid
 * edits the object's other public fields through FieldsView and FieldDescriptor. Create reads the
 * first picture's size into the object and asks it for a script. It then starts a VideoConvert on
 * a background thread with that script as input. Converter events and the button's re-enabling
 * come back to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FFMpegVideoConvert;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>
        /// The Images to video tab: the pictures with their transition and pan/zoom, a PropertyGrid
        /// on the slideshow's other settings (duration, background, audio), the output file and
        /// Create, which writes the slideshow script and hands it to the converter.
        /// </summary>
        private void AddImagesTab()
        {
            TabPage page = AddTab("Images to video");
            // The three lists are parallel: index i of each describes the same picture, so every
            // add, remove and set below touches all three at the same index to keep their lengths
            // equal.
            InfoImagesToVideo info = new InfoImagesToVideo
            {
                ListImages = new List<string>(),
                ListTypes1 = new List<ImageEffect1>(),
                ListPanAndZoom = new List<LenPanZoom>(),
                DurationPerImage = 3
            };
            ListView pictures = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            pictures.Columns.Add("Picture", 300);
            pictures.Columns.Add("Transition", 180);
            pictures.Columns.Add("Pan/zoom", 100);
            ComboBox effect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DataSource = Enum.GetValues(typeof(ImageEffect1)) };
            ComboBox panZoom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, DataSource = Enum.GetValues(typeof(LenPanZoom)) };
            // Rebuilds every row from the lists, so row index always equals list index, which the
            // remove and set handlers rely on when they use SelectedIndices.
            Action show = () =>
            {
                pictures.Items.Clear();
                for (int i = 0; i < info.ListImages.Count; i++)
                {
                    pictures.Items.Add(new ListViewItem(new[] { info.ListImages[i], info.ListTypes1[i].ToString(), info.ListPanAndZoom[i].ToString() }));
                }
            };
            Button add = new Button { Text = "Add...", AutoSize = true };
            add.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        foreach (string file in dialog.FileNames)
                        {
                            info.ListImages.Add(file);
                            // Each added picture takes the combo boxes' current choices; the casts
                            // hold because both DataSources are arrays from Enum.GetValues.
                            info.ListTypes1.Add((ImageEffect1)effect.SelectedItem);
                            info.ListPanAndZoom.Add((LenPanZoom)panZoom.SelectedItem);
                        }
                        show();
                    }
                }
            };
            Button remove = new Button { Text = "Remove", AutoSize = true };
            remove.Click += (s, e) =>
            {
                // Indices go highest first so a removal never shifts one still to remove; with
                // rows 1 and 3 selected, removing 1 first would turn the old 3 into 2 and
                // RemoveAt(3) would hit the wrong picture or fall past the end.
                foreach (int i in pictures.SelectedIndices.Cast<int>().OrderByDescending(i => i))
                {
                    info.ListImages.RemoveAt(i);
                    info.ListTypes1.RemoveAt(i);
                    info.ListPanAndZoom.RemoveAt(i);
                }
                show();
            };
            Button apply = new Button { Text = "Set for selected", AutoSize = true };
            apply.Click += (s, e) =>
            {
                // Only the transition and pan/zoom change; the picture paths stay as they are.
                foreach (int i in pictures.SelectedIndices)
                {
                    info.ListTypes1[i] = (ImageEffect1)effect.SelectedItem;
                    info.ListPanAndZoom[i] = (LenPanZoom)panZoom.SelectedItem;
                }
                show();
            };
            FlowLayoutPanel pictureBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            pictureBar.Controls.AddRange(new Control[] { add, remove, effect, panZoom, apply });

            // FieldsView skips generic-typed fields, so the three lists stay out of the grid and
            // are edited only through the list view.
            PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Right, Width = 320, SelectedObject = new FieldsView(info) };
            TextBox output = new TextBox { Width = 420, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "slideshow.mp4") };
            TextBox result = new TextBox { Dock = DockStyle.Bottom, Height = 90, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Button create = new Button { Text = "Create", AutoSize = true };
            create.Click += (s, e) =>
            {
                if (info.ListImages.Count == 0)
                {
                    result.Text = "Add pictures first.";
                    return;
                }
                // Only the first picture sets the size; the using block disposes the image once
                // its width and height have been read.
                using (Image first = Image.FromFile(info.ListImages[0]))
                {
                    info.Image_Width = first.Width;
                    info.Image_Height = first.Height;
                }
                // A null script ends the click; Refresh makes the grid show the width and height
                // just set, along with any field the call changed.
                string script = info.ImagesToVideoAVS1(true);
                grid.Refresh();
                if (script == null)
                {
                    result.Text = "The slideshow script could not be written (see the log).";
                    return;
                }
                result.Text = "Script: " + script + Environment.NewLine + "Converting...";
                // The converter's native side sees no MONO_IOMAP: it gets the script's real path.
                ConvertTask task = new ConvertTask { in_file = script.Replace('\\', Path.DirectorySeparatorChar), out_file = output.Text, info_ImagesToVideo = info };
                // A new converter is made for each click, and its handlers are attached before the
                // conversion starts so that no report is missed.
                VideoConvert converter = new VideoConvert();
                converter.VideoConvertErrorEvent += (ev, o) => BeginInvoke((Action)(() => result.AppendText(Environment.NewLine + "Converter error: " + ev.error)));
                // Only the FINISH state is shown; other progress reports are ignored.
                converter.VideoConvertProgressEvent += (ev, o) =>
                {
                    if (ev.taskstate == Taskstate.FINISH)
                        BeginInvoke((Action)(() => result.AppendText(Environment.NewLine + "Done: " + task.out_file)));
                };
                converter.InitOptions();
                converter.ResourceCleanupRegister(task);
                create.Enabled = false;
                // VideoConvertInit blocks this thread until it returns, and Create stays disabled
                // until then.
                new Thread(() =>
                {
                    converter.VideoConvertInit(task);
                    BeginInvoke((Action)(() => create.Enabled = true));
                }) { IsBackground = true }.Start();
            };
            FlowLayoutPanel outputBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            outputBar.Controls.AddRange(new Control[] { new Label { Text = "Output file:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, output, create });

            // Docking lays out from the last-added control back, so result takes the bottom edge
            // first, then outputBar, grid and pictureBar, and pictures fills the remaining space.
            page.Controls.Add(pictures);
            page.Controls.Add(pictureBar);
            page.Controls.Add(grid);
            page.Controls.Add(outputBar);
            page.Controls.Add(result);
        }

        /// <summary>
        /// Shows the public fields of an object, except its lists, as properties in a PropertyGrid
        /// (which lists properties only).
        /// </summary>
        private sealed class FieldsView : CustomTypeDescriptor
        {
            /// <summary>
            /// Built once from the target's fields; both GetProperties overloads return this same
            /// set and ignore any attribute filter.
            /// </summary>
            private readonly PropertyDescriptorCollection fields;

            public FieldsView(object target)
            {
                // Only public instance fields are taken; the generic test drops List<> fields and
                // any other generic type.
                fields = new PropertyDescriptorCollection(target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => !f.FieldType.IsGenericType).Select(f => (PropertyDescriptor)new FieldDescriptor(f, target)).ToArray());
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                return fields;
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                return fields;
            }
        }

        /// <summary>
        /// One public field of an object as a property.
        /// </summary>
        private sealed class FieldDescriptor : PropertyDescriptor
        {
            private readonly FieldInfo field;
            private readonly object target;

            public FieldDescriptor(FieldInfo field, object target) : base(field.Name, null)
            {
                this.field = field;
                this.target = target;
            }

            /// <summary>
            /// The grid's selected object is the FieldsView, not the target, so the view is the
            /// component type.
            /// </summary>
            public override Type ComponentType { get { return typeof(FieldsView); } }
            public override Type PropertyType { get { return field.FieldType; } }
            public override bool IsReadOnly { get { return false; } }
            public override bool CanResetValue(object component) { return false; }
            public override void ResetValue(object component) { }
            public override bool ShouldSerializeValue(object component) { return false; }
            /// <summary>
            /// The component argument is ignored; the value is read from the target captured at
            /// construction.
            /// </summary>
            public override object GetValue(object component) { return field.GetValue(target); }

            public override void SetValue(object component, object value)
            {
                field.SetValue(target, value);
                // Raising ValueChanged lets listeners such as the grid learn that the field was
                // written.
                OnValueChanged(component, EventArgs.Empty);
            }
        }
    }
}

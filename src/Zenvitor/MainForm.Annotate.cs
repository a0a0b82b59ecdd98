using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder;
using Zenvitor.ScreenRecorder.Controls;
using Zenvitor.ScreenRecorder.Edit;

namespace Zenvitor
{
    public partial class MainForm
    {
        private RecEditForm editForm;

        /// <summary>
        /// Colours the drawing tools offer.
        /// </summary>
        private static readonly Color[] editColors = { Color.Red, Color.Yellow, Color.Lime, Color.Blue, Color.Black, Color.White };

        /// <summary>
        /// Adds the drawing tools (the edit modes, pen width, font size, colour, Undo, Redo, Clear)
        /// as a new row of the recording toolbar and opens the edit overlay over the region, with
        /// the toolbar as its control region.
        /// </summary>
        private void AddEditTools(FlowLayoutPanel bar, Rectangle region)
        {
            editForm = new RecEditForm();
            editForm.EditRegion = editForm.RectangleToClient(region);
            ToolStrip strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.None, CanOverflow = false };
            foreach (EditMode mode in Enum.GetValues(typeof(EditMode)))
            {
                EditMode buttonMode = mode;
                ToolStripButton button = new ToolStripButton(mode.ToString()) { Tag = mode, Checked = mode == EditMode.None };
                button.Click += (s, e) => editForm.EditMode = buttonMode;
                strip.Items.Add(button);
            }
            editForm.EditModeChanged += (s, e) =>
            {
                foreach (ToolStripItem item in strip.Items)
                {
                    ToolStripButton button = item as ToolStripButton;
                    if (button != null && button.Tag is EditMode)
                    {
                        button.Checked = (EditMode)button.Tag == editForm.EditMode;
                    }
                }
            };
            strip.Items.Add(new ToolStripLabel("Pen"));
            strip.Items.Add(NumberChoice(new[] { 1, 2, 3, 5, 8, 12 }, EditElement.CurrentPenWidth, n => EditElement.CurrentPenWidth = n));
            strip.Items.Add(new ToolStripLabel("Font"));
            strip.Items.Add(NumberChoice(new[] { 10, 12, 16, 20, 28, 36 }, EditElement.CurrentFontSize, n => EditElement.CurrentFontSize = n));
            ToolStripComboBox color = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 70 };
            foreach (Color c in editColors)
            {
                color.Items.Add(c.Name);
            }
            color.SelectedItem = EditElement.CurrentColor.Name;
            color.SelectedIndexChanged += (s, e) => EditElement.CurrentColor = editColors[color.SelectedIndex];
            strip.Items.Add(color);
            strip.Items.Add(new ToolStripButton("Undo", null, (s, e) => editForm.Undo()));
            strip.Items.Add(new ToolStripButton("Redo", null, (s, e) => editForm.Redo()));
            strip.Items.Add(new ToolStripButton("Clear", null, (s, e) => editForm.RemoveAllElements(true)));
            bar.SetFlowBreak(bar.Controls[bar.Controls.Count - 1], true);
            bar.Controls.Add(strip);

            Form toolbar = recordToolbar;
            RecEditForm overlay = editForm;
            EventHandler followToolbar = (s, e) => overlay.ControlRegion = toolbar.Bounds;
            recordToolbar.Move += followToolbar;
            recordToolbar.Resize += followToolbar;
            editForm.Show(this);
            // An empty picture: nothing covers the region until something is drawn.
            editForm.UpdateShow();
        }

        /// <summary>
        /// A drop-down list of the numbers with the current one selected; a new choice goes to set.
        /// </summary>
        private static ToolStripNumberComboBox NumberChoice(int[] numbers, int current, Action<int> set)
        {
            ToolStripNumberComboBox box = new ToolStripNumberComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 50 };
            foreach (int n in numbers)
            {
                box.Items.Add(n.ToString());
            }
            box.SelectedNum = current;
            box.PropertyChanged += (s, e) => set(box.SelectedNum);
            return box;
        }

        /// <summary>
        /// Closes the edit overlay; what was drawn goes with it.
        /// </summary>
        private void CloseEditForm()
        {
            editForm.Close();
            editForm.Dispose();
            editForm = null;
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.ScreenCaptureImage;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// The panel shown beside a selected region: width and height fields bound to
    /// SelectedRegion, OK (take the region) and Close (pick again). Closed with its selection
    /// form, so each selection needs a new one.
    /// </summary>
    public class SelectRegionSettingForm : Form, ISelectRegionSettingForm
    {
        private Rectangle selectedRegion = Rectangle.Empty;
        private bool evenValueOnly;
        private bool updatingFields;

        /// <summary>
        /// A hidden panel for an empty region.
        /// </summary>
        public SelectRegionSettingForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Font = Fonts.Font12;

            WidthBox = NewSizeBox();
            HeightBox = NewSizeBox();
            OkButton = new Button { Text = "OK", AutoSize = true };
            CloseButton = new Button { Text = "Close", AutoSize = true };
            OkButton.Click += delegate { Raise(OkButtonClicked); };
            CloseButton.Click += delegate { Raise(CloseButtonClicked); };

            FlowLayoutPanel row = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Padding = new Padding(4), BorderStyle = BorderStyle.FixedSingle
            };
            row.Controls.AddRange(new Control[]
            {
                NewLabel("W"), WidthBox, NewLabel("H"), HeightBox, OkButton, CloseButton
            });
            Controls.Add(row);
            ClientSize = row.PreferredSize;
        }

        /// <inheritdoc/>
        public event EventHandler SelectedRegionChanged;

        /// <inheritdoc/>
        public event EventHandler CloseButtonClicked;

        /// <inheritdoc/>
        public event EventHandler OkButtonClicked;

        /// <summary>The width field.</summary>
        internal NumericUpDown WidthBox { get; private set; }

        /// <summary>The height field.</summary>
        internal NumericUpDown HeightBox { get; private set; }

        /// <summary>The OK button.</summary>
        internal Button OkButton { get; private set; }

        /// <summary>The Close button.</summary>
        internal Button CloseButton { get; private set; }

        /// <summary>
        /// The region. With EvenValueOnly an odd width or height is rounded down to even. Setting a
        /// new value updates the fields and raises SelectedRegionChanged.
        /// </summary>
        public Rectangle SelectedRegion
        {
            get { return selectedRegion; }
            set
            {
                if (evenValueOnly)
                {
                    value.Width -= value.Width % 2;
                    value.Height -= value.Height % 2;
                }
                if (value == selectedRegion)
                {
                    return;
                }
                selectedRegion = value;
                updatingFields = true;
                WidthBox.Value = Math.Min(WidthBox.Maximum, Math.Max(0, value.Width));
                HeightBox.Value = Math.Min(HeightBox.Maximum, Math.Max(0, value.Height));
                updatingFields = false;
                Raise(SelectedRegionChanged);
            }
        }

        /// <summary>
        /// Whether width and height are kept even; turning it on rounds the current region.
        /// </summary>
        public bool EvenValueOnly
        {
            get { return evenValueOnly; }
            set
            {
                evenValueOnly = value;
                WidthBox.Increment = HeightBox.Increment = value ? 2 : 1;
                SelectedRegion = selectedRegion;
            }
        }

        private NumericUpDown NewSizeBox()
        {
            NumericUpDown box = new NumericUpDown { Maximum = 100000, Width = 64 };
            box.ValueChanged += OnSizeBoxChanged;
            return box;
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft };
        }

        private void OnSizeBoxChanged(object sender, EventArgs e)
        {
            if (updatingFields)
            {
                return;
            }
            SelectedRegion = new Rectangle(selectedRegion.Location, new Size((int)WidthBox.Value, (int)HeightBox.Value));
            // A rounded value shows in the field at once.
            updatingFields = true;
            WidthBox.Value = selectedRegion.Width;
            HeightBox.Value = selectedRegion.Height;
            updatingFields = false;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

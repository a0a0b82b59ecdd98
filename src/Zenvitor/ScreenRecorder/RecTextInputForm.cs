/*
 * Floating, semi-transparent, borderless form that hosts an auto-sizing text box for typing
 * annotation text. The form's size follows the text box plus a padding on every side. The text
 * box's maximum size is recomputed whenever the form moves or ParentEditRegion changes, so the box
 * cannot grow past that region's right or bottom edge. The padding frame around the box is where
 * the form can be grabbed to move it.
 */
using Zenvitor.ScreenRecorder.BaseForms;
using Zenvitor.ScreenRecorder.Controls;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
	public class RecTextInputForm : BaseForm
	{
        private AutoSizeTextBox txtBox;
        private readonly int padding = DpiProcessor.GetScaledValue(6, ScaleXY.X);

        public string InputedText
        {
            get
            {
				return txtBox.Text;
            }
        }

        public StringFormat StrFormat
        {
            get
            {
                return txtBox.StrFormat;
            }
        }
        public Color EditTextColor
        {
            get
            {
                return txtBox.ForeColor;
            }
            set
            {
                if (txtBox.ForeColor != value)
                {
                    // Repaints so that the dashed border, drawn in the text color, follows the
                    // change.
                    txtBox.ForeColor = value;
                    this.Invalidate();
                }
            }
        }
        public Font EditTextFont
        {
            get
            {
                return txtBox.Font;
            }
            set
            {
				txtBox.Font = value;
            }
        }

        System.Drawing.Pen txtBoxBorderPen = new Pen(Color.Red);

        private Rectangle parentEditRegion = Screen.PrimaryScreen.Bounds;
        public Rectangle ParentEditRegion
        {
            get
            {
				return parentEditRegion;
            }
            set
            {
				if (parentEditRegion != value)
                {
                    parentEditRegion = value;
                    OnParentEditRegionChanged();
                }
            }
        }

        /// <summary>
        /// True only for points inside the form but outside the text box, which is tested in
        /// form-relative coordinates. With the form at (100, 100), sized 286 x 60, and the box at
        /// (6, 6), sized 274 x 48, the point (103, 103) gives true and (110, 110) gives false.
        /// </summary>
        public bool PointInMovingArea(Point ptInScreen)
        {
            Rectangle rect = new Rectangle(Location, Size);
            Rectangle txtRect = new Rectangle(txtBox.Location, txtBox.Size);

			return rect.Contains(ptInScreen) && !txtRect.Contains(ptInScreen.X - rect.X, ptInScreen.Y - rect.Y);
        }

		public RecTextInputForm()
		{
			InitializeComponent();

			TopMost = true;

			txtBoxBorderPen.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot;
			DisableUserClose = true;
            this.LocationChanged += new EventHandler(OnLocationChanged);
		}

        #region Override Functions
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // SizeChanged is hooked before the size is reset so the form follows it. The direct
            // call below covers the case where the size did not change.
            txtBox.SizeChanged += new EventHandler(OnTxtboxSizeChanged);
            txtBox.Size = txtBox.MinSize;
            UpdateSizeWithTextbox();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // DrawRectangle covers width + 1 pixels, so this frame lies one pixel outside the box
            // on every side.
            Rectangle borderRc = new Rectangle(txtBox.Left - 1, txtBox.Top - 1, txtBox.Width + 1, txtBox.Height + 1);
            txtBoxBorderPen.Color = txtBox.ForeColor;
            e.Graphics.DrawRectangle(txtBoxBorderPen, borderRc);
        }

        #endregion

        #region Private Funcstions

        private void OnTxtboxSizeChanged(object sender, EventArgs e)
        {
            UpdateSizeWithTextbox();
        }

        private void UpdateSizeWithTextbox()
        {
            this.SuspendLayout();
			this.Width = txtBox.Width + padding * 2;
            this.Height = txtBox.Height + padding * 2;

            Rectangle invalidRect = new Rectangle(txtBox.Location, txtBox.Size);
            // Inflated so the border just outside the box is repainted too.
            invalidRect.Inflate(3, 3);
            this.Invalidate(invalidRect);
            this.ResumeLayout();
        }

        /// <summary>
        /// With ParentEditRegion at (0, 0, 1920, 1080), a padding of 6 and the form at (1000, 500),
        /// the box may grow to at most 908 x 568.
        /// </summary>
        private void UpdateTextboxMaxSize()
        {
            txtBox.MaxSize = new Size(ParentEditRegion.Right - padding * 2 - this.Left,
                    ParentEditRegion.Bottom - padding * 2 - this.Top);
        }

        private void OnLocationChanged(object sender, EventArgs e)
        {
            UpdateTextboxMaxSize();
        }

        private void OnParentEditRegionChanged()
        {
            UpdateTextboxMaxSize();
        }

        #endregion

        #region Windows Designed code
        private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				txtBoxBorderPen.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
            this.txtBox = new Zenvitor.ScreenRecorder.Controls.AutoSizeTextBox();
            this.SuspendLayout();
            // 
            // txtBox
            // 
            this.txtBox.AcceptsTab = true;
            this.txtBox.BackColor = System.Drawing.Color.White;
            this.txtBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtBox.ImeMode = System.Windows.Forms.ImeMode.On;
            this.txtBox.Location = new System.Drawing.Point(6, 6);
            this.txtBox.MaxSize = new System.Drawing.Size(1920, 1080);
            this.txtBox.MinSize = new System.Drawing.Size(112, 28);
            this.txtBox.Name = "txtBox";
            this.txtBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.txtBox.Size = new System.Drawing.Size(274, 48);
            this.txtBox.TabIndex = 0;
            this.txtBox.Text = "";
            // 
            // RecTextInputForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(286, 60);
            this.Controls.Add(this.txtBox);
            this.Cursor = System.Windows.Forms.Cursors.SizeAll;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RecTextInputForm";
            this.Opacity = 0.66D;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RecTextInputForm";
            this.ResumeLayout(false);

		}
#endregion
	}
}

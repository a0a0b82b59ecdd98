/*
 * Pairs the editable capture form with a region-setting window and keeps the two in step. When the
 * surface canvas moves or resizes, its rectangle is copied into the setting form. When the setting
 * form reports a new region, the canvas is set to it and the setting window is moved next to it.
 * The setting window is hidden while capturing and while the canvas is being resized, and shown in
 * editing. Its Close button returns to capturing, its OK button ends the dialog with OK, and
 * closing this form closes it too.
 */
using Zenvitor.ScreenCaptureImage;
using Zenvitor.ScreenRecorder.Drawing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// A special CaptureFormEditable with additional module - 
    /// RegionSettingForm for setting capture region visually.
    /// </summary>
    public class CaptureFormSelRegion : CaptureFormEditable
    {
        /// <summary>
        /// Tracks whether the setting form has been shown yet: the first switch to editing calls
        /// Show(), and later switches only set Visible.
        /// </summary>
        private bool settingFormShowed = false;
        /// <summary>
        /// Get or set the region of actually searched line.
        /// </summary>
        public Rectangle SelectedRegion
        {
            get { return RegionSettingForm.SelectedRegion; }
            set { RegionSettingForm.SelectedRegion = value; }
        }

        /// <summary>
        /// Get or set whether the width and height in region setting 
        /// form is even or not.
        /// </summary>
        public bool EvenValueOnly
        {
            get { return RegionSettingForm.EvenValueOnly; }
            set { RegionSettingForm.EvenValueOnly = value; }
        }

        /// <summary>
        /// Specifies the setting form to use.
        /// </summary>
        public ISelectRegionSettingForm RegionSettingForm { get; private set; }

        /// <summary>
        /// Init a new instance of CaptureFormSelRegion.
        /// </summary>
        /// <param name="surf">The default surface to use.</param>
        public CaptureFormSelRegion(CaptureSurface surf, List<WindowDetails> winDetails, ISelectRegionSettingForm settingForm)
            : base(surf, winDetails)
        {
            // Init RegionSettingForm
            RegionSettingForm = settingForm;
            // The argument is assigned before the check, but nothing uses it until after the
            // throw, so every later member can use RegionSettingForm without a null check.
            if (RegionSettingForm == null)
            {
                throw new ArgumentNullException("RegionSettingForm", "RegionSettingForm of CaptureFormSelRegion should never be null.");
            }

            InitializeComponent();

            this.Font = Fonts.Font12;
            // The window must stay out of the taskbar.
            this.ShowInTaskbar = false; // this is important
            // The alpha is (int)(255 * 0.2) = 51, so the drawing mask is white at about 20%
            // opacity.
            this.surf.DrawingMaskBrush = new SolidBrush(Color.FromArgb((int)(255 * 0.2), 255, 255, 255));
            this.surf.UseDrawingMask = true;

            SetBoundsToWholeScreen();
            // The setting form's events are bound only at the end of the constructor, so
            // OnSelectedRegionChanged does not run for this initial value.
            SelectedRegion = surf.CanvasRectangle;
            // The setting window stays hidden here and first appears when the state changes to
            // editing.
            RegionSettingForm.Owner = this;
            RegionSettingForm.Visible = false;

            BindSettingFormEvents();
        }
        protected override void OnClosed(EventArgs e)
        {
            this.RegionSettingForm.Close();
            base.OnClosed(e);
        }

        /// <summary>
        /// The base runs first so the surface is shown or hidden before the setting window follows
        /// it.
        /// </summary>
        protected override void OnCurrentCaptureStateChanged()
        {
            base.OnCurrentCaptureStateChanged();

            if (CurrentCaptureState == CaptureState.CAPTURING)
            {
                RegionSettingForm.Visible = false;
            }
            else if (CurrentCaptureState == CaptureState.EDITING)
            {
                if (!settingFormShowed)
                {
                    RegionSettingForm.Show();
                    settingFormShowed = true;
                }
                else
                {
                    RegionSettingForm.Visible = true;
                }

            }
        }

        protected override void OnSurfaceCanvasRectChanged()
        {
            base.OnSurfaceCanvasRectChanged();
            SelectedRegion = surf.CanvasRectangle;
        }

        /// <summary>
        /// Hides the setting window while the canvas is being resized and shows it again when
        /// resizing ends.
        /// </summary>
        protected override void OnSurfaceCanvasResizing(bool reszing)
        {
            this.RegionSettingForm.Visible = !reszing;
        }

        // Install event handlers on setting form panel to interact with frame text box
        private void BindSettingFormEvents()
        {
            this.RegionSettingForm.SelectedRegionChanged += OnSelectedRegionChanged;

            // Going back to capturing also hides the setting window through
            // OnCurrentCaptureStateChanged, and the base clears the surface's elements.
            this.RegionSettingForm.CloseButtonClicked += delegate
            {
                CurrentCaptureState = CaptureState.CAPTURING;
            };

            this.RegionSettingForm.OkButtonClicked += delegate
            {
                // Setting DialogResult on a form shown modally closes it with OK.
                DialogResult = DialogResult.OK;
            };
        }

        // Updating UI on event handlers#################################
        private void UpdateSettingPanelLocation()
        {
            Rectangle cr = surf.CanvasRectangle;
            // Centres the setting window under the canvas and clamps it at the left edge. For
            // example, a canvas at Left 10 and 100 wide with a 200-wide window gives x = 10 + 50 -
            // 100 = -40, which becomes 0.
            int x = cr.Left + cr.Width / 2 - RegionSettingForm.Width / 2;
            RegionSettingForm.Left = x < 0 ? 0 : x;
            // The 4-pixel gap between canvas and window is scaled for the vertical DPI.
            int moreDelta = DpiProcessor.GetScaledValue(4, ScaleXY.Y);
            // Places the window below the canvas if it fits inside this form. Otherwise it goes
            // above the canvas, and if neither fits, just inside the canvas top.
            if (cr.Bottom + moreDelta + RegionSettingForm.Height <= this.Bottom)
            {
                RegionSettingForm.Top = cr.Bottom + moreDelta;
            }
            else if (cr.Top - moreDelta - RegionSettingForm.Height >= this.Top)
            {
                RegionSettingForm.Top = cr.Top - moreDelta - RegionSettingForm.Height;
            }
            else
            {
                RegionSettingForm.Top = cr.Top + moreDelta;
            }
        }

        /// <summary>
        /// Handles the region coming from the setting form. Changes that come from the canvas
        /// travel the other way, through OnSurfaceCanvasRectChanged.
        /// </summary>
        private void OnSelectedRegionChanged(object sender, EventArgs e)
        {
            // forbidden width or height of rect to be zero
            if (SelectedRegion.Width <= 0 || SelectedRegion.Height <= 0)
            {
                // A zero or negative width or height is ignored, and the canvas keeps its previous
                // rectangle.
                return;
            }
            surf.SetCanvasRect(SelectedRegion);
            UpdateSettingPanelLocation();
        }
        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.ComponentModel.IContainer components;
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(684, 262);
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "CaptureFormSelRegion";
            this.Text = "CaptureFormSelRegion";
            this.ResumeLayout(false);
        }
        #endregion
    }
}

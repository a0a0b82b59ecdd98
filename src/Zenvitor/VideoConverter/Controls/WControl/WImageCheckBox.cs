/*
 * A check box that draws itself in one of two ways, chosen by Appearance. With Appearance.Button
 * it stays a flat button. Its BackgroundImage, Image and ForeColor are swapped on every mouse,
 * Checked, Enabled and Disabled change, picked from per-state images and colours with fallbacks to
 * the Normal variants. It can also build solid-colour background bitmaps from the back colours. In
 * the other appearance, a Paint handler draws its own box, check mark and text, scaled by the DPI
 * factors that RefreshDpi returns and tinted by ControlState. Disabled is separate from Enabled:
 * the control keeps Enabled, but mouse input is dropped and hit-testing falls through.
 */
using Zenvitor.Infrastructure;
using Zenvitor.Infrastructure.Extension;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// The constructor wires all behaviour as event handlers. The On* overrides below decide
    /// whether those handlers run at all, because each one calls its base only while Disabled is
    /// false.
    /// </summary>
    public class WImageCheckBox : CheckBox
    {
        /// <summary>
        /// Colour of the check mark and indeterminate dot. Hover and pressed tints are derived from
        /// it in the Paint handler.
        /// </summary>
        private Color _checkedColor = Color.FromArgb(51, 161, 224);

        /// <summary>
        /// These White initialisers are replaced in the constructor by
        /// SystemColors.ControlLightLight and ControlDarkDark.
        /// </summary>
        private Color _checkBoxBackColor = Color.White;

        private Color _checkBoxColor = Color.White;

        /// <summary>
        /// The ForeColor variants apply only when NormalForeColor is not empty. Each empty variant
        /// falls back toward NormalForeColor in the handlers, for example Disabled and Checked
        /// tries DisableCheckedForeColor, then DisableForeColor, then NormalForeColor.
        /// </summary>
        public Color NormalForeColor { get; set; }

        public Color DownForeColor { get; set; }

        public Color HoverForeColor { get; set; }

        public Color DisableForeColor { get; set; }

        public Color CheckedForeColor { get; set; }

        public Color DisableCheckedForeColor { get; set; }

        /// <summary>
        /// These back colours are used only to render solid bitmaps into the Background*Image
        /// properties, in the size handler built in the constructor; they are never painted
        /// directly.
        /// </summary>
        public Color NormalBackColor { get; set; }

        public Color DownBackColor { get; set; }

        public Color HoverBackColor { get; set; }

        public Color DisableBackColor { get; set; }

        public Color HoverCheckedBackColor { get; set; }

        public Color DisableCheckedBackColor { get; set; }

        /// <summary>
        /// Image shown in Button appearance. A null state image falls back to NormalImage, and a
        /// null checked variant falls back to NormalImageChecked and then NormalImage.
        /// </summary>
        public Image NormalImage { get; set; }

        public Image DownImage { get; set; }

        public Image HoverImage { get; set; }

        public Image DisableImage { get; set; }

        public Image NormalImageChecked { get; set; }

        public Image DownImageChecked { get; set; }

        public Image HoverImageChecked { get; set; }

        public Image DisableImageChecked { get; set; }

        /// <summary>
        /// Used as BackgroundImage in Button appearance. BackgroundDownImage also serves as the
        /// checked background whenever a more specific checked image is null.
        /// </summary>
        public Image BackgroundNormalImage { get; set; }

        public Image BackgroundDownImage { get; set; }

        public Image BackgroundHoverImage { get; set; }

        public Image BackgroundDisableImage { get; set; }

        public Image BackgroundHoverCheckedImage { get; set; }

        public Image BackgroundDisableCheckedImage { get; set; }

        /// <summary>
        /// Treated as a set of sides. The Paint handler draws a one-pixel BorderColor line along
        /// each side whose flag is present, and only in Button appearance.
        /// </summary>
        public AnchorStyles BorderSides { get; set; }

        public Color BorderColor { get; set; }

        /// <summary>
        /// These three are assigned only in the constructor, as Transparent, and are copied into
        /// FlatAppearance. As a result the flat button adds no colour of its own over the
        /// BackgroundImage.
        /// </summary>
        private Color CheckedBackColor { get; set; }

        private Color MouseDownBackColor { get; set; }

        private Color MouseOverBackColor { get; set; }

        /// <summary>
        /// Hover or pressed state used to tint the self-drawn box in the non-button appearance.
        /// </summary>
        public ControlState ControlState
        {
            get
            {
                return _controlState;
            }
            private set
            {
                // Only a real change repaints, so the repeated assignments from mouse handlers
                // cost nothing when the state is already current.
                if (_controlState != value)
                {
                    _controlState = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Colour of the thin box outline, and of the thicker hover outline. Setting it repaints at
        /// once.
        /// </summary>
        public Color CheckBoxColor
        {
            get
            {
                return this._checkBoxColor;
            }
            set
            {
                this._checkBoxColor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Fill colour inside the self-drawn box.
        /// </summary>
        public Color CheckBoxBackColor
        {
            get
            {
                return this._checkBoxBackColor;
            }
            set
            {
                this._checkBoxBackColor = value;
                this.Invalidate();
            }
        }

        public Color CheckedColor
        {
            get
            {
                return this._checkedColor;
            }
            set
            {
                this._checkedColor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Turning this on leaves Enabled untouched, but the On* overrides and WndProc then ignore
        /// mouse input. Visuals are applied only once a handle exists; HandleCreated re-runs this
        /// setter to catch up. DisabledChanged is raised on every assignment, even when the value
        /// is unchanged or no handle exists yet.
        /// </summary>
        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                _disabled = value;
                if (IsHandleCreated && !Disposing && !IsDisposed)
                {
                    // These calls go through the overrides, which check the value just stored in
                    // _disabled.
                    if (value)
                    {
                        Point mousePos = Control.MousePosition;
                        this.OnMouseUp(new MouseEventArgs(MouseButtons, 1, mousePos.X, mousePos.Y, 0));
                        this.OnMouseLeave(new MouseEventArgs(MouseButtons, 1, mousePos.X, mousePos.Y, 0));
                    }

                    // Same selection as in HandleCreated and MouseLeave. For example, Disabled and
                    // Checked with only BackgroundDisableImage set shows BackgroundDisableImage,
                    // and with neither disabled image set shows BackgroundNormalImage.
                    if (this.Appearance == Appearance.Button)
                    {
                        this.BackgroundImage = (!Disabled) ? ((!Checked) ? BackgroundNormalImage : BackgroundDownImage ?? BackgroundNormalImage) : ((!Checked) ? (BackgroundDisableImage ?? BackgroundNormalImage) : (BackgroundDisableCheckedImage ?? BackgroundDisableImage ?? BackgroundNormalImage));
                        this.Image = (!Disabled) ? ((!Checked) ? NormalImage : (NormalImageChecked ?? NormalImage)) : ((!Checked) ? (DisableImage ?? NormalImage) : (DisableImageChecked ?? NormalImageChecked ?? NormalImage));
                    }
                    else
                    {
                        // The self-drawn appearance clears any hover or pressed tint, so a
                        // disabled box is drawn in its normal state.
                        this.ControlState = ControlState.Normal;
                    }
                    if (!NormalForeColor.IsEmpty)
                    {
                        this.ForeColor = ((!Disabled) ? ((!Checked || CheckedForeColor.IsEmpty) ? NormalForeColor : CheckedForeColor) : ((!Checked) ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : (DisableCheckedForeColor.IsEmpty ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : DisableCheckedForeColor)));
                    }
                    this.Invalidate();
                }
                var eventHandler = DisabledChanged;
                if (eventHandler != null)
                {
                    eventHandler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Box edge length in pixels: 13 times the horizontal factor from RefreshDpi.
        /// Convert.ToInt32 rounds, so a factor of 1.0 gives 13 and 1.25 gives 16.25, which becomes
        /// 16.
        /// </summary>
        protected int DefaultCheckButtonWidth
        {
            get
            {
                float dpiX, dpiY;
                this.RefreshDpi(out dpiX, out dpiY);
                return Convert.ToInt32(13 * dpiX);
            }
        }

        public event EventHandler DisabledChanged;

        /// <summary>
        /// When false, ProcessCmdKey swallows the key and WndProc drops the Space key-up; both
        /// default to true in the constructor.
        /// </summary>
        public bool AcceptReturn { get; set; }

        public bool AcceptSpace { get; set; }

        /// <summary>
        /// Returning false keeps WinForms from drawing a focus rectangle.
        /// </summary>
        protected override bool ShowFocusCues
        {
            get { return false; }
        }

        /// <summary>
        /// DefaultValue matches the MiddleLeft the constructor assigns, so the designer does not
        /// serialise the default.
        /// </summary>
        [DefaultValue(ContentAlignment.MiddleLeft)]
        public override ContentAlignment TextAlign
        {
            get { return base.TextAlign; }
            set { base.TextAlign = value; }
        }

        /// <summary>
        /// A hand cursor is the default. ResetCursor below restores it.
        /// </summary>
        protected override Cursor DefaultCursor
        {
            get { return Cursors.Hand; }
        }

        /// <summary>
        /// Masks for testing which column a ContentAlignment value lies in, used by CalculateRect.
        /// </summary>
        const ContentAlignment RightAlignment =
            (ContentAlignment.TopRight |
            ContentAlignment.MiddleRight |
            ContentAlignment.BottomRight);

        const ContentAlignment LeftAlignment =
            (ContentAlignment.TopLeft |
            ContentAlignment.MiddleLeft |
            ContentAlignment.BottomLeft);

        public WImageCheckBox()
        {
            // Fixed size, zero margin and padding, and a transparent background let the background
            // bitmaps and self-drawn box fill the client area exactly.
            AcceptReturn = AcceptSpace = true;
            CheckedBackColor = Color.Transparent;
            MouseDownBackColor = Color.Transparent;
            MouseOverBackColor = Color.Transparent;
            CheckBoxColor = SystemColors.ControlDarkDark;
            CheckBoxBackColor = SystemColors.ControlLightLight;
            AutoSize = false;
            Font = GlobalFonts.Font12;
            // Double buffering avoids flicker from the frequent Invalidate calls. ResizeRedraw
            // repaints the whole control on resize, so the centred box stays correct.
            DoubleBuffered = ResizeRedraw = true;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.Opaque, false);

            this.Margin = this.Padding = Padding.Empty;
            BackColor = Color.Transparent;
            ForeColor = SystemColors.ControlText;
            BackgroundImageLayout = ImageLayout.Center;
            TextAlign = ContentAlignment.MiddleLeft;
            TextImageRelation = TextImageRelation.ImageBeforeText;

            // Builds solid-colour bitmaps at the client size minus Padding, one for each non-empty
            // back colour, and stores them in the matching Background*Image properties. It runs on
            // every SizeChanged, and on HandleCreated in Button appearance. Each bitmap is cloned
            // before the using block disposes the original, so the stored image outlives it. It
            // then sets BackgroundImage when the current state matches.
            EventHandler handler = delegate(object sender, EventArgs args)
            {
                WImageCheckBox button = sender as WImageCheckBox;
                // The exact type check means subclasses of this control never generate background
                // bitmaps here.
                if (button != null && sender.GetType() == typeof(WImageCheckBox))
                {
                    Rectangle rect = button.ClientRectangle;
                    // The rectangle keeps the client offset and is drawn at that offset inside the
                    // bitmap. Padding is set to Empty in the constructor, so it normally starts at
                    // 0,0.
                    rect = Rectangle.FromLTRB(rect.Left + this.Padding.Left, rect.Top + this.Padding.Top, rect.Right - this.Padding.Right, rect.Bottom - this.Padding.Bottom);
                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        float dpiX, dpiY;
                        button.RefreshDpi(out dpiX, out dpiY);
                        if (!this.NormalBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.NormalBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                // The normal bitmap is shown at once. Later blocks override
                                // BackgroundImage only when Checked or Disabled matches their
                                // state.
                                button.BackgroundNormalImage = bmp.Clone() as Image;
                                button.BackgroundImage = button.BackgroundNormalImage;
                            }
                        }
                        if (!this.HoverBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.HoverBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                button.BackgroundHoverImage = bmp.Clone() as Image;
                            }
                        }

                        if (!this.DownBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.DownBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                button.BackgroundDownImage = bmp.Clone() as Image;
                                if (button.Checked)
                                {
                                    button.BackgroundImage = button.BackgroundDownImage;
                                }
                            }
                        }
                        if (!this.DisableBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.DisableBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                button.BackgroundDisableImage = bmp.Clone() as Image;
                                // The disabled bitmap is shown only for an unchecked control. The
                                // checked case is handled by the DisableChecked block below.
                                if (button.Disabled && !Checked)
                                {
                                    button.BackgroundImage = button.BackgroundDisableImage;
                                }
                            }
                        }
                        if (!this.HoverCheckedBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.HoverCheckedBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                button.BackgroundHoverCheckedImage = bmp.Clone() as Image;
                            }
                        }
                        if (!this.DisableCheckedBackColor.IsEmpty)
                        {
                            using (var bmp = new Bitmap(rect.Width, rect.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(bmp))
                                using (SolidBrush brush = new SolidBrush(this.DisableCheckedBackColor))
                                {
                                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                                    graphics.FillRectangle(brush, rect);
                                }
                                button.BackgroundDisableCheckedImage = bmp.Clone() as Image;
                                if (button.Disabled && Checked)
                                {
                                    button.BackgroundImage = button.BackgroundDisableCheckedImage;
                                }
                            }
                        }
                        button.Invalidate();
                    }
                }
            };

            // Switching to Button appearance with a handle makes the button flat and borderless
            // with transparent flat colours. Any other appearance goes back to Standard style.
            AppearanceChanged += delegate(Object sender, EventArgs args)
            {
                if (Appearance == Appearance.Button && IsHandleCreated)
                {
                    this.FlatStyle = FlatStyle.Flat;
                    this.FlatAppearance.BorderSize = 0;
                    this.FlatAppearance.CheckedBackColor = this.CheckedBackColor;
                    this.FlatAppearance.MouseDownBackColor = this.MouseDownBackColor;
                    this.FlatAppearance.MouseOverBackColor = this.MouseOverBackColor;
                }
                else
                {
                    this.FlatStyle = FlatStyle.Standard;
                }
            };

            // Runs once the window exists. It generates the bitmaps, applies the images for the
            // current Checked and Disabled state, configures the flat style, sets ForeColor from
            // the Checked state, then re-runs the Disabled setter.
            HandleCreated += delegate(Object sender, EventArgs args)
            {
                if (Appearance == Appearance.Button)
                {
                    // The bitmaps are built first so the image selection below can use the freshly
                    // generated ones.
                    handler(sender, args);

                    this.BackgroundImage = (!Disabled) ? ((!Checked) ? BackgroundNormalImage : (BackgroundDownImage ?? BackgroundNormalImage)) : ((!Checked) ? (BackgroundDisableImage ?? BackgroundNormalImage) : (BackgroundDisableCheckedImage ?? BackgroundDisableImage ?? BackgroundNormalImage));
                    this.Image = (!Disabled) ? ((!Checked) ? NormalImage : (NormalImageChecked ?? NormalImage)) : ((!Checked) ? (DisableImage ?? NormalImage) : (DisableImageChecked ?? NormalImageChecked ?? NormalImage));

                    this.FlatStyle = FlatStyle.Flat;
                    this.FlatAppearance.BorderSize = 0;
                    this.FlatAppearance.CheckedBackColor = this.CheckedBackColor;
                    this.FlatAppearance.MouseDownBackColor = this.Checked ? this.CheckedBackColor : this.MouseDownBackColor;
                    this.FlatAppearance.MouseOverBackColor = this.Checked ? this.CheckedBackColor : this.MouseOverBackColor;
                }
                else
                {
                    this.FlatStyle = FlatStyle.Standard;
                }
                if (!NormalForeColor.IsEmpty)
                {
                    this.ForeColor = ((!Checked || CheckedForeColor.IsEmpty) ? NormalForeColor : CheckedForeColor);
                }
                // Self-assignment re-runs the setter now that IsHandleCreated is true, which
                // applies disabled visuals and raises DisabledChanged.
                this.Disabled = this.Disabled;
            };

            // MouseEnter is raised only while Disabled is false, because OnMouseEnter is guarded.
            MouseEnter += delegate(Object sender, EventArgs args)
            {
                if (Appearance == Appearance.Button)
                {
                    // A checked control hovered falls back from BackgroundHoverCheckedImage to
                    // BackgroundDownImage, then to BackgroundNormalImage.
                    this.BackgroundImage = !Checked ? (BackgroundHoverImage ?? BackgroundNormalImage) : (BackgroundHoverCheckedImage ?? BackgroundDownImage ?? BackgroundNormalImage);
                    this.Image = !Checked ? (HoverImage ?? NormalImage) : (HoverImageChecked ?? NormalImageChecked ?? NormalImage);
                    // When checked, both flat mouse colours use CheckedBackColor. All three are
                    // Transparent, so this keeps FlatAppearance from tinting over the images.
                    this.FlatAppearance.MouseDownBackColor = this.Checked ? this.CheckedBackColor : this.MouseDownBackColor;
                    this.FlatAppearance.MouseOverBackColor = this.Checked ? this.CheckedBackColor : this.MouseOverBackColor;
                }
                else
                {
                    this.ControlState = ControlState.Hover;
                }
                if (!NormalForeColor.IsEmpty)
                {
                    this.ForeColor = (!Checked || CheckedForeColor.IsEmpty) ? (HoverForeColor.IsEmpty ? NormalForeColor : HoverForeColor) : CheckedForeColor;
                }
            };

            // A second MouseEnter handler, run after the first in subscription order.
            MouseEnter += delegate(Object sender, EventArgs args)
            {
                Control control = sender as Control;
                if (control != null && control.Parent != null)
                {
                    // Resets the parent's Cursor property to its default, so a cursor set on the
                    // container does not linger.
                    control.Parent.ResetCursor();
                }
            };

            // Restores the resting look for the current Checked and Disabled state, using the same
            // selection as the Disabled setter.
            MouseLeave += delegate(Object sender, EventArgs args)
            {
                if (Appearance == Appearance.Button)
                {
                    this.BackgroundImage = (!Disabled) ? ((!Checked) ? BackgroundNormalImage : (BackgroundDownImage ?? BackgroundNormalImage)) : ((!Checked) ? (BackgroundDisableImage ?? BackgroundNormalImage) : (BackgroundDisableCheckedImage ?? BackgroundDisableImage ?? BackgroundNormalImage));
                    this.Image = (!Disabled) ? ((!Checked) ? NormalImage : (NormalImageChecked ?? NormalImage)) : ((!Checked) ? (DisableImage ?? NormalImage) : (DisableImageChecked ?? NormalImageChecked ?? NormalImage));
                    this.FlatAppearance.MouseDownBackColor = this.Checked ? this.CheckedBackColor : this.MouseDownBackColor;
                    this.FlatAppearance.MouseOverBackColor = this.Checked ? this.CheckedBackColor : this.MouseOverBackColor;
                }
                else
                {
                    this.ControlState = ControlState.Normal;
                }
                if (!NormalForeColor.IsEmpty)
                {
                    this.ForeColor = (!Disabled) ? ((!Checked || CheckedForeColor.IsEmpty) ? NormalForeColor : CheckedForeColor) : ((!Checked) ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : (DisableCheckedForeColor.IsEmpty ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : DisableCheckedForeColor));
                }
            };

            // The pressed background is BackgroundDownImage whether or not the control is checked.
            // The image, however, has separate checked and unchecked variants.
            MouseDown += delegate(Object sender, MouseEventArgs args)
            {
                if (Appearance == Appearance.Button)
                {
                    this.BackgroundImage = BackgroundDownImage ?? BackgroundNormalImage;
                    this.Image = !Checked ? (DownImage ?? NormalImage) : (DownImageChecked ?? NormalImageChecked ?? NormalImage);
                    this.FlatAppearance.MouseDownBackColor = this.Checked ? this.CheckedBackColor : this.MouseDownBackColor;
                    this.FlatAppearance.MouseOverBackColor = this.Checked ? this.CheckedBackColor : this.MouseOverBackColor;
                }
                else
                {
                    // Only a single left click marks the self-drawn box as pressed; double clicks
                    // and other buttons leave ControlState alone.
                    if (args.Button == MouseButtons.Left && args.Clicks == 1)
                    {
                        this.ControlState = ControlState.Pressed;
                    }
                }
                if (!NormalForeColor.IsEmpty)
                {
                    this.ForeColor = (!Checked || CheckedForeColor.IsEmpty) ? (DownForeColor.IsEmpty ? NormalForeColor : DownForeColor) : CheckedForeColor;
                }
            };

            // Besides real mouse-ups, the CheckedChanged and EnabledChanged handlers and the
            // Disabled setter route through here to refresh visuals. The form check skips work
            // while the owning form is being torn down, but a control without a form still
            // proceeds.
            MouseUp += delegate(Object sender, MouseEventArgs args)
            {
                Form activeForm = this.FindForm();
                if (activeForm == null || (!activeForm.IsDisposed && !activeForm.Disposing))
                {
                    // Client coordinates of the cursor, used only for the ForeColor hover test
                    // below. The image branch tests the same position in screen coordinates.
                    Point mousePos = this.PointToClient(Control.MousePosition);
                    if (Appearance == Appearance.Button)
                    {
                        // A disabled control always takes the disabled images, whatever the cursor
                        // position.
                        if (Disabled)
                        {
                            this.BackgroundImage = BackgroundDisableImage ?? BackgroundNormalImage;
                            this.Image = !Checked ? (DisableImage ?? NormalImage) : (DisableImageChecked ?? NormalImageChecked ?? NormalImage);
                        }
                        else if (RectangleToScreen(this.ClientRectangle).Contains(Control.MousePosition))
                        {
                            // The cursor is still over the control after release, so the hover
                            // variants are shown for the new Checked state.
                            this.BackgroundImage = !Checked ? (BackgroundHoverImage ?? BackgroundNormalImage) : (BackgroundHoverCheckedImage ?? BackgroundDownImage ?? BackgroundNormalImage);
                            this.Image = !Checked ? (HoverImage ?? NormalImage) : (HoverImageChecked ?? NormalImageChecked ?? NormalImage);
                        }
                        else
                        {
                            this.BackgroundImage = !Checked ? BackgroundNormalImage : (BackgroundDownImage ?? BackgroundNormalImage);
                            this.Image = !Checked ? NormalImage : (NormalImageChecked ?? NormalImage);
                        }
                        this.FlatAppearance.MouseDownBackColor = this.Checked ? this.CheckedBackColor : this.MouseDownBackColor;
                        this.FlatAppearance.MouseOverBackColor = this.Checked ? this.CheckedBackColor : this.MouseOverBackColor;
                    }
                    else
                    {
                        if (args.Button == MouseButtons.Left && args.Clicks == 1)
                        {
                            // A disabled control returns to Normal; otherwise Hover when the
                            // cursor is inside the client area, else Normal.
                            this.ControlState = Disabled ? ControlState.Normal : (RectangleToScreen(this.ClientRectangle).Contains(Control.MousePosition) ? ControlState.Hover : ControlState.Normal);
                        }
                    }
                    if (!NormalForeColor.IsEmpty)
                    {
                        // With the cursor inside, an unchecked enabled control takes
                        // HoverForeColor, or NormalForeColor when that is empty. A checked one
                        // takes CheckedForeColor whenever that colour is set.
                        this.ForeColor = (!Disabled) ? ((!Checked || CheckedForeColor.IsEmpty) ? (!this.ClientRectangle.Contains(mousePos) ? NormalForeColor : (HoverForeColor.IsEmpty ? NormalForeColor : HoverForeColor)) : CheckedForeColor) : ((!Checked) ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : (DisableCheckedForeColor.IsEmpty ? (DisableForeColor.IsEmpty ? NormalForeColor : DisableForeColor) : DisableCheckedForeColor));
                    }
                    this.Invalidate();
                }
            };

            // A change of Checked from code or from a click is routed through the mouse-up logic,
            // so images, flat colours and ForeColor follow the new state. The base OnMouseUp is
            // called, so the Disabled guard of the override does not drop it while disabled.
            // MouseButtons holds the live button state, which usually means none.
            CheckedChanged += delegate(Object sender, EventArgs args)
            {
                var mousePos = Control.MousePosition;
                base.OnMouseUp(new MouseEventArgs(MouseButtons, 1, mousePos.X, mousePos.Y, 0));
            };

            // Refreshes visuals through the guarded OnMouseUp, then sets Image from Enabled alone:
            // DisableImage, or NormalImage, when disabled, and NormalImage otherwise.
            EnabledChanged += (o, a) =>
            {
                var mousePos = Control.MousePosition;
                OnMouseUp(new MouseEventArgs(MouseButtons, 1, mousePos.X, mousePos.Y, 0));
                this.Image = !this.Enabled ? (DisableImage ?? NormalImage) : NormalImage;
            };

            // Every resize regenerates the background bitmaps at the new client size.
            SizeChanged += handler;

            // The Paint event follows the base drawing. In Button appearance it only adds border
            // lines. Otherwise it paints the background again and draws the box, the mark and the
            // text itself.
            this.Paint += delegate(Object sender, PaintEventArgs args)
            {
                float dpiX, dpiY;
                (sender as Control).RefreshDpi(out dpiX, out dpiY);
                Rectangle rectClient = this.ClientRectangle;
                Graphics graphics = args.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                // Each line sits on the outermost pixel row or column, so for a 100×30 client the
                // right border runs at x = 99 and the bottom at y = 29.
                if (Appearance == Appearance.Button)
                {
                    if ((this.BorderSides & AnchorStyles.Left) == AnchorStyles.Left)
                    {
                        if (!BorderColor.IsEmpty)
                        {
                            using (Pen pen = new Pen(BorderColor))
                            {
                                graphics.DrawLine(pen, new Point(0, 0), new Point(0, rectClient.Bottom - 1));
                            }
                        }
                    }
                    if ((this.BorderSides & AnchorStyles.Right) == AnchorStyles.Right)
                    {
                        if (!BorderColor.IsEmpty)
                        {
                            using (Pen pen = new Pen(BorderColor))
                            {
                                graphics.DrawLine(pen, new Point(rectClient.Right - 1, 0), new Point(rectClient.Right - 1, rectClient.Bottom - 1));
                            }
                        }
                    }
                    if ((this.BorderSides & AnchorStyles.Top) == AnchorStyles.Top)
                    {
                        if (!BorderColor.IsEmpty)
                        {
                            using (Pen pen = new Pen(BorderColor))
                            {
                                graphics.DrawLine(pen, new Point(0, 0), new Point(rectClient.Right - 1, 0));
                            }
                        }
                    }
                    if ((this.BorderSides & AnchorStyles.Bottom) == AnchorStyles.Bottom)
                    {
                        if (!BorderColor.IsEmpty)
                        {
                            using (Pen pen = new Pen(BorderColor))
                            {
                                graphics.DrawLine(pen, new Point(0, rectClient.Bottom - 1), new Point(rectClient.Right - 1, rectClient.Bottom - 1));
                            }
                        }
                    }
                    return;
                }
                // Painting the background again covers what the base CheckBox drew, so only the
                // custom box and text below remain visible.
                OnPaintBackground(args);

                Rectangle rectCheckButton;
                Rectangle rectText;
                this.CalculateRect(out rectCheckButton, out rectText);
                // Shifts the box right by the DPI factor and the text by twice it. At factor 1.0,
                // a left-aligned box moves from x = 1 to x = 2, and text from x = 16 to x = 18.
                rectCheckButton.Offset(Convert.ToInt32(dpiX), 0);
                rectText.Offset(Convert.ToInt32(2 * dpiX), 0);

                Color colorBg;
                Color colorOutline;
                Color colorCheck;
                bool bline = false;
                // Hover lightens the mark and pressed darkens it. For the default CheckedColor
                // 51,161,224, hover gives 86,185,233 and pressed gives 16,137,215. Both states
                // also set bline, which adds a thicker outline.
                if (Enabled)
                {
                    switch (ControlState)
                    {
                        case ControlState.Hover:
                            colorBg = CheckBoxColor;
                            colorOutline = CheckBoxColor;
                            colorCheck = GetColor(CheckedColor, 0, 35, 24, 9);
                            bline = true;
                            break;
                        case ControlState.Pressed:
                            colorBg = CheckBoxColor;
                            colorOutline = GetColor(CheckBoxColor, 0, -13, -8, -3);
                            colorCheck = GetColor(CheckedColor, 0, -35, -24, -9);
                            bline = true;
                            break;
                        default:
                            colorBg = CheckBoxColor;
                            colorOutline = Color.Empty;
                            colorCheck = CheckedColor;
                            break;
                    }
                }
                else
                {
                    // When not Enabled, the same colours are drawn at alpha 100 of 255, so they
                    // appear faded.
                    colorBg = Color.FromArgb(100, CheckBoxColor);
                    colorOutline = Color.FromArgb(100, CheckBoxColor);
                    colorCheck = Color.FromArgb(100, CheckedColor);
                }

                using (var brush = new SolidBrush(CheckBoxBackColor))
                {
                    graphics.FillRectangle(brush, rectCheckButton);
                }
                // The hover or pressed outline is 2×dpiX wide. The thin colorBg outline drawn
                // after the mark is 1×dpiX wide.
                if (bline)
                {
                    using (Pen pen = new Pen(colorOutline, 2 * dpiX))
                    {
                        graphics.DrawRectangle(pen, rectCheckButton);
                    }
                }

                // Unchecked draws no mark. Indeterminate draws a radial-gradient dot inset by
                // 2×dpi on each side, so a 13-pixel box at factor 1.0 gets a 9-pixel dot.
                switch (this.CheckState)
                {
                    case CheckState.Checked:
                        DrawCheckedFlag(graphics, rectCheckButton, colorCheck);
                        break;
                    case CheckState.Indeterminate:
                        Rectangle rectCheck = rectCheckButton;
                        rectCheck.Inflate(Convert.ToInt32(-2 * dpiX), Convert.ToInt32(-2 * dpiY));
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            path.AddEllipse(rectCheck);
                            using (PathGradientBrush brush = new PathGradientBrush(path))
                            {
                                brush.CenterColor = colorCheck;
                                // The dot edge is colorCheck at half alpha, and the centre is full
                                // colorCheck. The blend moves linearly between the two.
                                brush.SurroundColors = new Color[] { Color.FromArgb(127, colorCheck) };
                                Blend blend = new Blend();
                                blend.Positions = new float[] { 0.0f, 0.4f, 1.0f };
                                blend.Factors = new float[] { 0.0f, 0.4f, 1.0f };
                                brush.Blend = blend;
                                graphics.FillEllipse(brush, rectCheck);
                            }
                        }
                        break;

                }
                using (Pen pen = new Pen(colorBg, dpiX))
                {
                    graphics.DrawRectangle(pen, rectCheckButton);
                }

                // Text uses ForeColor when enabled and GrayText otherwise. The StringFormat is
                // disposed here, after drawing.
                using (var brush = new SolidBrush(Enabled ? ForeColor : SystemColors.GrayText))
                {
                    using (var format = GetStringFormat(TextAlign, RightToLeft == RightToLeft.Yes))
                    {
                        graphics.DrawString(Text, Font, brush, rectText, format);
                        return;
                    }
                }

            };

        }


        /// <summary>
        /// Restores the hand cursor instead of clearing Cursor.
        /// </summary>
        public override void ResetCursor()
        {
            Cursor = DefaultCursor;
        }

        /// <summary>
        /// Adds four pixels of width to the base preferred size. The constructor sets AutoSize off,
        /// so this matters mainly to layouts that query the size.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            var size = base.GetPreferredSize(proposedSize);
            size.Width += 4;
            return size;
        }

        protected override void WndProc(ref Message m)
        {
            // Mono's ButtonBase clicks on the Space key-up alone, so with AcceptSpace off that is
            // kept from the base too.
            if (!AcceptSpace && m.Msg == 0x101 && (Keys)(int)m.WParam == Keys.Space)
                return;
            base.WndProc(ref m);
            // 0x84 is WM_NCHITTEST. Returning −1 (HTTRANSPARENT) while Disabled sends mouse input
            // to the window underneath.
            if (this.Disabled)
            {
                if (m.Msg == 0x84)
                    m.Result = (IntPtr)(-1);
            }
        }

        /// <summary>
        /// Returning true marks the key as handled, so Return or Space is not processed further
        /// when its Accept flag is off.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((!AcceptReturn && keyData == Keys.Return) || (!AcceptSpace && keyData == Keys.Space))
            {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Blocking OnClick while Disabled also blocks the CheckBox toggle, which happens in the
        /// base OnClick when AutoCheck is on.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (!Disabled)
            {
                base.OnClick(e);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            if (!Disabled)
            {
                base.OnMouseEnter(e);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (!Disabled)
            {
                base.OnMouseLeave(e);
            }
        }

        /// <summary>
        /// This guard also applies to the OnMouseUp calls made from the EnabledChanged handler and
        /// the Disabled setter.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            if (!Disabled)
            {
                base.OnMouseUp(mevent);
            }
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            if (!Disabled)
            {
                base.OnMouseDown(mevent);
            }
        }

        protected override void OnMouseMove(MouseEventArgs mevent)
        {
            if (!Disabled)
            {
                base.OnMouseMove(mevent);
            }
        }

        /// <summary>
        /// CanSelect requires the control to be visible and enabled. The click then goes through
        /// the guarded OnClick, so a Disabled control still ignores it.
        /// </summary>
        public void PerformClick()
        {
            if (this.CanSelect)
            {
                this.ResetFlagsandPaint();
                OnClick(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Produces the box and text rectangles in client coordinates. CheckAlign picks the box's
        /// column, and RightToLeft mirrors left and right. For example, in a 100×30 control with a
        /// 13-pixel box, MiddleLeft without RTL gives a box at 1,8 and text at x = 16 with width
        /// 84.
        /// </summary>
        private void CalculateRect(out Rectangle checkButtonRect, out Rectangle textRect)
        {
            checkButtonRect = new Rectangle(0, 0, DefaultCheckButtonWidth, DefaultCheckButtonWidth);
            textRect = Rectangle.Empty;
            // Both flags are false for the three centre alignments, which then take the last
            // branch.
            bool align_left = (LeftAlignment & CheckAlign) != 0;
            bool align_right = (RightAlignment & CheckAlign) != 0;
            bool rtl = (this.RightToLeft == RightToLeft.Yes);


            // Handle vertical position:
            if ((align_left && !rtl) || (align_right && rtl))
            {
                // Only the Left or Right variants reach this switch, so vertical placement depends
                // on the row alone. Middle uses integer division: (30 − 13) / 2 gives 8.
                switch (this.CheckAlign)
                {
                    case ContentAlignment.TopLeft:
                    case ContentAlignment.TopRight:
                        checkButtonRect.Y = 2;
                        break;
                    case ContentAlignment.MiddleLeft:
                    case ContentAlignment.MiddleRight:
                        checkButtonRect.Y = (this.Height - DefaultCheckButtonWidth) / 2;
                        break;
                    case ContentAlignment.BottomLeft:
                    case ContentAlignment.BottomRight:
                        checkButtonRect.Y = this.Height - DefaultCheckButtonWidth - 2;
                        break;
                }
                // move working rectangle for drawing text...
                checkButtonRect.X = 1;
                // Text starts two pixels after the box's right edge and fills the rest of the
                // width.
                textRect = new Rectangle(checkButtonRect.Right + 2, 0, this.Width - checkButtonRect.Right - 2, this.Height);
            }
            else if ((align_right && !rtl) || (align_left && rtl))
            {
                switch (this.CheckAlign)
                {
                    case ContentAlignment.TopLeft:
                    case ContentAlignment.TopRight:
                        checkButtonRect.Y = 2;
                        break;
                    case ContentAlignment.MiddleLeft:
                    case ContentAlignment.MiddleRight:
                        checkButtonRect.Y = (this.Height - DefaultCheckButtonWidth) / 2;
                        break;
                    case ContentAlignment.BottomLeft:
                    case ContentAlignment.BottomRight:
                        checkButtonRect.Y = this.Height - DefaultCheckButtonWidth - 2;
                        break;
                }
                // horizontal position goes back right.
                checkButtonRect.X = (this.Width - DefaultCheckButtonWidth) - 1;
                // With the box on the right, the box sits at Width − box − 1, and text starts at x
                // = 2 with width Width − box − 6. For Width 100 that is a box at x = 86 and text
                // width 81.
                textRect = new Rectangle(2, 0, this.Width - DefaultCheckButtonWidth - 6, this.Height);
            }
            else
            {
                // The box is centred horizontally. TopCenter puts the text below the box;
                // MiddleCenter and BottomCenter start the text at y = 0, and for MiddleCenter the
                // text overlaps the box.
                switch (this.CheckAlign)
                {
                    case ContentAlignment.TopCenter:
                        checkButtonRect.Y = 2;
                        textRect.Y = checkButtonRect.Bottom + 2;
                        // The 6 is the 2-pixel top gap and the 2-pixel gap after the box, plus 2
                        // more. For Height 30 and a 13-pixel box, the text height is 11, starting
                        // at y = 15.
                        textRect.Height = this.Height - DefaultCheckButtonWidth - 6;
                        break;
                    case ContentAlignment.MiddleCenter:
                        checkButtonRect.Y = (this.Height - DefaultCheckButtonWidth) / 2;
                        textRect.Y = 0;
                        textRect.Height = this.Height;
                        break;
                    case ContentAlignment.BottomCenter:
                        checkButtonRect.Y = this.Height - DefaultCheckButtonWidth - 2;
                        textRect.Y = 0;
                        textRect.Height = this.Height - DefaultCheckButtonWidth - 6;
                        break;
                }
                checkButtonRect.X = (this.Width - DefaultCheckButtonWidth) / 2;
                textRect.X = 2;
                textRect.Width = this.Width - 4;
            }
        }

        /// <summary>
        /// Draws a two-segment tick from proportional points of the box. The pen width is a fixed 2
        /// pixels.
        /// </summary>
        private void DrawCheckedFlag(Graphics graphics, Rectangle rect, Color color)
        {
            // For a 13×13 box at 2,8, the points are about 4.89,13.2, then 7.2,16.67, then
            // 11.75,10.89: down to the lower middle, then up to the top right.
            PointF[] points = new PointF[] 
            {
                new PointF(rect.X + rect.Width / 4.5f, rect.Y + rect.Height / 2.5f),
                new PointF(rect.X + rect.Width / 2.5f, rect.Bottom - rect.Height / 3f),
                new PointF(rect.Right - rect.Width / 4f, rect.Y + rect.Height / 4.5f)
            };
            using (Pen pen = new Pen(color, 2f))
            {
                graphics.DrawLines(pen, points);
            }
        }

        /// <summary>
        /// Adds signed offsets to each ARGB channel, clamped to 0–255. For example, a red of 240
        /// with +35 gives 255, and 20 with −35 gives 0.
        /// </summary>
        private Color GetColor(Color colorBase, int a, int r, int g, int b)
        {
            a = Math.Min(Math.Max(a + colorBase.A, 0), 255);
            r = Math.Min(Math.Max(r + colorBase.R, 0), 255);
            g = Math.Min(Math.Max(g + colorBase.G, 0), 255);
            b = Math.Min(Math.Max(b + colorBase.B, 0), 255);
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Returns a new StringFormat that the caller must dispose. It is based on
        /// GenericTypographic, with wrapping and clipping off, so text stays on one line and may
        /// run past the rectangle.
        /// </summary>
        private static StringFormat GetStringFormat(ContentAlignment alignment, bool rightToleft)
        {
            // Each of the nine ContentAlignment values maps to horizontal Alignment and vertical
            // LineAlignment: Left, Top and Near; Center and Middle; Right, Bottom and Far.
            StringFormat format = new StringFormat(StringFormat.GenericTypographic)
            {
                FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip
            };
            if (rightToleft)
            {
                format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
            }
            switch (alignment)
            {
                case ContentAlignment.BottomCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.BottomRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Far;
                    break;
                case ContentAlignment.MiddleCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.MiddleRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case ContentAlignment.TopCenter:
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopLeft:
                    format.Alignment = StringAlignment.Near;
                    format.LineAlignment = StringAlignment.Near;
                    break;
                case ContentAlignment.TopRight:
                    format.Alignment = StringAlignment.Far;
                    format.LineAlignment = StringAlignment.Near;
                    break;
            }
            return format;
        }


        ControlState _controlState;
        bool _disabled;
    }
}

/*
 * A TrackBar subclass that takes over WM_PAINT and draws the bar from bitmap images in
 * ResMgr.Table instead of the system visuals. WndProc wraps each paint in BeginPaint and EndPaint
 * and calls DrawTrackBar. DrawTrackBar asks the native control for its thumb rectangle, or reads
 * the base class's private ThumbPos after an off-screen render when that comes back empty, and
 * passes it to DrawHorizontal or DrawVertical by Orientation. Those two center the thumb image on
 * the native thumb and lay the background strip along the track relative to it, offset and inset
 * by DPI-scaled amounts, using grayscale copies when the control is disabled. The _bPainting flag
 * is the only state kept between calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Zenvitor.WinAPI;
using Zenvitor.ScreenCaptureImage;


namespace Zenvitor.ScreenRecorder.Controls
{
    /// <summary>
    /// implements a TrackBar with custom images and auto painting
    /// </summary>
    public class VolumeTrackbar: TrackBar
    {
        #region External Methods

        const int WM_USER = 0x00000400;
        /// <summary>
        /// Equals WM_USER + 25; the control fills the RECT passed as lParam with the thumb's bounds
        /// in client coordinates.
        /// </summary>
        const int TBM_GETTHUMBRECT = 1049;

        // SendMessage
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern Int32 SendMessage(IntPtr hWnd, Int32 msg, Int32 wParam, ref RECT lParam);

        #endregion

        #region Local Variables

        /// <summary>
        /// Set only while a custom WM_PAINT is being handled, so a nested WM_PAINT does not
        /// re-enter the custom drawing.
        /// </summary>
        private bool _bPainting = false;

        #endregion

        #region Constructors

        public VolumeTrackbar()
            : base()
        {
            // Sets the designer default size of 75 by 45 pixels.
            InitializeComponent();
        }

        #endregion

        #region Methods

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WindowMessage.WM_PAINT:
                    // A WM_PAINT that arrives while a custom paint is already running goes to the
                    // base class instead of recursing into DrawTrackBar.
                    if (!_bPainting)
                    {
                        _bPainting = true;

                        PAINTSTRUCT ps = new PAINTSTRUCT();

                        // BeginPaint must be matched by the EndPaint below; the drawing itself
                        // uses a Graphics made from the window handle rather than the DC in ps.
                        User32.BeginPaint(m.HWnd, ref ps);

                        DrawTrackBar(m.HWnd);

                        // Validating the paint rectangle stops Windows from sending WM_PAINT again
                        // for the same region.
                        User32.ValidateRect(m.HWnd, ref ps.rcPaint);
                        User32.EndPaint(m.HWnd, ref ps);

                        _bPainting = false;
                        m.Result = new IntPtr(1);
                    }
                    else
                    {
                        base.WndProc(ref m);
                    }
                    break;
                case WindowMessage.WM_ERASEBKGND:
                    // Reports the background as erased so the default erase is skipped;
                    // DrawTrackBar clears with BackColor itself.
                    m.Result = new IntPtr(1);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private void DrawTrackBar(IntPtr hWnd)
        {
            RECT rt = new RECT();

            // get the trackbar thumb
            SendMessage(hWnd, TBM_GETTHUMBRECT, 0, ref rt);

            // A zero-size result here takes the fallback below.
            Rectangle thumbRect = new Rectangle(
                            rt.Left, rt.Top, rt.Width, rt.Height);

            // Mono's trackbar answers no TBM_GETTHUMBRECT: it lays out its thumb (also for the mouse)
            // when it paints itself, here off-screen, and keeps it in ThumbPos.
            if (thumbRect.IsEmpty && Width > 0 && Height > 0)
            {
                // Width and Height are checked first because a Bitmap cannot be created with a
                // zero dimension; this bitmap is only a scratch target.
                using (Bitmap layout = new Bitmap(Width, Height))
                {
                    DrawToBitmap(layout, ClientRectangle);
                }
                // ThumbPos is a non-public TrackBar property read by reflection; if GetProperty
                // finds none it returns null and this line throws.
                thumbRect = (Rectangle)typeof(TrackBar).GetProperty("ThumbPos", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
            }

            // now let's draw
            using (Graphics gfx = Graphics.FromHwnd(hWnd))
            {
                // Clearing with BackColor stands in for the skipped background erase, so earlier
                // thumb images do not remain.
                gfx.Clear(BackColor);

                if (Orientation == Orientation.Horizontal)
                {
                    DrawHorizontal(gfx, thumbRect);
                }
                else
                {
                    DrawVertical(gfx, thumbRect);
                }
            }
        }

        private void DrawHorizontal(Graphics graphics, Rectangle thumbRect)
        {
            Image thumb = ResMgr.Table.HVolumeTrackbarThumb;
            // Centers the thumb image on the native thumb's center: for a thumb at Left 40, Width
            // 10 and an image 16 wide, X = 40 + 5 - 8 = 37.
            Rectangle thumbRectNew = new Rectangle(
                thumbRect.Left + thumbRect.Width / 2 - thumb.Width / 2,
                thumbRect.Top + thumbRect.Height / 2 - thumb.Height / 2,
                thumb.Width,
                thumb.Height);

            int BackgroundOffetY = DpiProcessor.GetScaledValue(8, ScaleXY.Y);
            Image Background = ResMgr.Table.HVolumeTrackbarBackground;
            // The strip starts a scaled 8 pixels above the thumb image's top, spans the client
            // width and takes the image's own height.
            Rectangle BackgroundRect = new Rectangle(
                ClientRectangle.Left,
                thumbRectNew.Top - BackgroundOffetY,
                ClientRectangle.Width,
                Background.Height
                );

            // A negative Inflate width trims both ends: at a scale of 1 and a client width of 200
            // from X 0, the strip becomes X 13, Width 174.
            BackgroundRect.Inflate(DpiProcessor.GetScaledSize(new Size(-13, 0)));

            // When disabled, grayscale copies are made on every paint and each is disposed after
            // drawing, while the ResMgr.Table images are left undisposed.
            if (this.Enabled)
            {
                graphics.DrawImage(Background, BackgroundRect);
                graphics.DrawImage(thumb, thumbRectNew);
            }
            else
            {
                using (Image grayBackground = ImageOperator.ApplyEffect(Background, new GrayscaleEffect()))
                {
                    graphics.DrawImage(grayBackground, BackgroundRect);
                }
                using (Image grayThumb = ImageOperator.ApplyEffect(thumb, new GrayscaleEffect()))
                {
                    graphics.DrawImage(grayThumb, thumbRectNew);
                }
            }
        }

        private void DrawVertical(Graphics graphics, Rectangle thumbRect)
        {
            Image thumb = ResMgr.Table.VVolumeTrackbarThumb;
            // Same centering as DrawHorizontal, applied to the vertical thumb image.
            Rectangle thumbRectNew = new Rectangle(
                thumbRect.Left + thumbRect.Width / 2 - thumb.Width / 2,
                thumbRect.Top + thumbRect.Height / 2 - thumb.Height / 2,
                thumb.Width,
                thumb.Height);

            int BackgroundOffetX = DpiProcessor.GetScaledValue(4, ScaleXY.X);
            Image Background = ResMgr.Table.VVolumeTrackbarBackground;
            // The strip sits a scaled 4 pixels right of the thumb image's left edge, runs the full
            // client height and uses the image's width.
            Rectangle BackgroundRect = new Rectangle(
                thumbRectNew.Left + BackgroundOffetX,
                ClientRectangle.Top,
                Background.Width,
                ClientRectangle.Height
                );

            // Trims a scaled 13 pixels from top and bottom, so a client height of 200 from Y 0
            // gives Y 13, Height 174 at a scale of 1.
            BackgroundRect.Inflate(DpiProcessor.GetScaledSize(new Size(0, -13)));

            if (this.Enabled)
            {
                graphics.DrawImage(Background, BackgroundRect);
                graphics.DrawImage(thumb, thumbRectNew);
            }
            else
            {
                using (Image grayBackground = ImageOperator.ApplyEffect(Background, new GrayscaleEffect()))
                {
                    graphics.DrawImage(grayBackground, BackgroundRect);
                }
                using (Image grayThumb = ImageOperator.ApplyEffect(thumb, new GrayscaleEffect()))
                {
                    graphics.DrawImage(grayThumb, thumbRectNew);
                }
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when disposing is true, that is from Dispose() rather
            // than from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // VolumeTrackbar
            // 
            this.Size = new System.Drawing.Size(75, 45);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
        #endregion
    }
}

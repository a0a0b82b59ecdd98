using System;

using System.ComponentModel;
using System.Drawing;
using Zenvitor.ScreenRecorder.Drawing;
using System.Windows.Forms;
using Zenvitor.ScreenCaptureImage;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// Description of CaptureForm
    /// </summary>
    public class CaptureForm : AnimatingForm
    {
        /// <summary>
        /// At most one CaptureForm is tracked. Constructing another one closes the previous one
        /// first.
        /// </summary>
        static CaptureForm uniqueInstance;

        protected CaptureSurface surf;

        protected Image orginalImage;
        protected Image backgroundImage;
        protected bool mouseIsDown = false;
        protected Point cursorPos = new Point(0, 0);

        protected Point mouseMovePos = new Point(0, 0);
        protected Point mouseDownPosition = new Point(0, 0);
        protected CrossLine crossLine;
        protected Zoomer zoomer;
        protected RectangleAnimator zoomAnimator;
        protected readonly int INVALIDATE_SAFETY_SIZE = 30;
        protected bool fixMouse = false;

        private System.ComponentModel.IContainer components;
        bool cursorShown = true;

        public CaptureForm()
        {
            if (uniqueInstance != null)
            {
                uniqueInstance.Close();
                uniqueInstance = null;
                // Pumps pending messages so the previous form finishes closing before this one
                // initialises.
                System.Windows.Forms.Application.DoEvents();
            }

            uniqueInstance = this;

            InitializeComponent();
            // Unregistered again in OnClosing.
            WindowDetails.RegisterIgnoreHandle(this.Handle);
        }

        public CaptureForm(CaptureSurface surf)
            : this()
        {
            this.surf = surf;
            // Kept hidden. OnClosed removes it again so that disposing the form does not dispose
            // the surface.
            this.surf.Visible = false;
            this.Controls.Add(this.surf);

            orginalImage = surf.OriginalImage;
            backgroundImage = surf.CustomBackgroundImage;
            // cursorPos is in form coordinates, relative to the primary screen bounds the form
            // covers.
            cursorPos = GetLocationRelativeToScreenBounds(GetCursorLocation());

            EnableAnimation = true;
            ShowIcon = false;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Win32 ShowCursor keeps a display counter. The cursorShown guard pairs each hide with
        /// exactly one show, so the counter stays balanced.
        /// </summary>
        protected void ShowCursor(bool show)
        {
            if (show && !cursorShown)
            {
                WinAPI.User32.ShowCursor(1);

                cursorShown = true;
            }
            else if (!show && cursorShown)
            {
                WinAPI.User32.ShowCursor(0);

                cursorShown = false;
            }
        }

        protected System.Drawing.Point GetCursorLocation()
        {
            WinAPI.POINT p=new WinAPI.POINT();

            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                if (WinAPI.User32.GetPhysicalCursorPos(out p))
                {
                    return new System.Drawing.Point(p.X, p.Y);
                }
            }
            return new System.Drawing.Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
        }

        /// <summary>
        /// Example: with bounds at (10, 20), screen point (100, 50) becomes (90, 30).
        /// </summary>
        protected System.Drawing.Point GetLocationRelativeToScreenBounds(System.Drawing.Point locationOrigin)
        {
            System.Drawing.Point locationRet = locationOrigin;
            System.Drawing.Rectangle bounds = GetScreenBounds();
            locationRet.Offset(-bounds.X, -bounds.Y);
            return locationRet;
        }

        protected System.Drawing.Rectangle GetScreenBounds()
        {
            return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        }

        /// <summary>
        /// Do the animation.
        /// </summary>
        protected override void Animate()
        {
            // Invalidates only when the animated rectangle moved, so idle frames cause no repaint.
            if (zoomer != null)
            {
                if (zoomAnimator.HasNext)
                {
                    Rectangle previous = zoomAnimator.Current;
                    Rectangle next = zoomAnimator.Next();
                    if (!previous.Equals(next))
                    {
                        Invalidate();
                    }
                }
            }
        }

        protected virtual void InitializeCrossLine()
        {
            crossLine = new CrossLine();
        }

        /// <summary>
        /// Initialize the zoomer and its animation
        /// </summary>
        protected virtual void InitializeZoomer()
        {
            zoomer = new Zoomer();
            zoomer.SourceImage = orginalImage;
            zoomer.Bounds = GetScreenBounds();
            zoomer.ShowSize = false;
            // Starts at Empty with a far-off placeholder destination, which VerifyZoomAnimation
            // replaces right away. Each move eases out over 500 ms.
            zoomAnimator = new RectangleAnimator(Rectangle.Empty, new Rectangle(int.MaxValue, int.MaxValue, 0, 0), FramesForMillis(500), EasingType.Quintic, EasingMode.EaseOut);
            VerifyZoomAnimation(cursorPos, Rectangle.Empty, false);
        }

        /// <summary>
        /// Try to find a location where the zoomer can be placed
        /// </summary>
        protected virtual void VerifyZoomAnimation(Point pos, Rectangle captureRect, bool allowZoomOverCaptureRect)
        {
            // Does nothing until InitializeZoomer has run.
            if (zoomer == null || zoomAnimator == null)
            {
                return;
            }

            // current monitor
            Rectangle currentMonitor = Screen.GetBounds(Control.MousePosition);
            // Converted to primary-screen-relative coordinates to match pos and captureRect.
            currentMonitor.Location = GetLocationRelativeToScreenBounds(currentMonitor.Location);

            Size zoomerSize = zoomer.Size;

            // First "preferred" position is bottom right
            Point zoomOffset = new Point(20, 20);
            Rectangle topLeft = new Rectangle(pos.X - (zoomOffset.X + zoomerSize.Width), pos.Y - (zoomOffset.Y + zoomerSize.Height), zoomerSize.Width, zoomerSize.Height);
            Rectangle topRight = new Rectangle(pos.X + zoomOffset.X, pos.Y - (zoomOffset.Y + zoomerSize.Height), zoomerSize.Width, zoomerSize.Height);
            Rectangle bottomLeft = new Rectangle(pos.X - (zoomOffset.X + zoomerSize.Width), pos.Y + zoomOffset.Y, zoomerSize.Width, zoomerSize.Height);
            Rectangle bottomRight = new Rectangle(pos.X + zoomOffset.X, pos.Y + zoomOffset.Y, zoomerSize.Width, zoomerSize.Height);
            Point zoomerOffset = Point.Empty;

            // Tries bottom-right, bottom-left, top-right, then top-left. The first candidate that
            // lies fully on the cursor's monitor wins; unless allowed, it must also stay clear of
            // the capture rectangle. The offset is relative to pos.
            if (currentMonitor.Contains(bottomRight) && (allowZoomOverCaptureRect || !captureRect.IntersectsWith(bottomRight)))
            {
                // Correct X,Y for offset
                zoomerOffset = new Point(zoomOffset.X, zoomOffset.Y);
            }
            else if (currentMonitor.Contains(bottomLeft) && (allowZoomOverCaptureRect || !captureRect.IntersectsWith(bottomLeft)))
            {
                zoomerOffset = new Point(-zoomOffset.X - zoomerSize.Width, zoomOffset.Y);
            }
            else if (currentMonitor.Contains(topRight) && (allowZoomOverCaptureRect || !captureRect.IntersectsWith(topRight)))
            {
                zoomerOffset = new Point(zoomOffset.X, -zoomOffset.Y - zoomerSize.Width);
            }
            else if (currentMonitor.Contains(topLeft) && (allowZoomOverCaptureRect || !captureRect.IntersectsWith(topLeft)))
            {
                zoomerOffset = new Point(-zoomOffset.X - zoomerSize.Width, -zoomOffset.Y - zoomerSize.Width);
            }

            // If no location found and we aren't allowing to zoom over the capture rect, we allow this...
            if (zoomerOffset == Point.Empty && !allowZoomOverCaptureRect)
            {
                VerifyZoomAnimation(pos, captureRect, true);
                return;
            }

            zoomAnimator.ChangeDestination(new Rectangle(zoomerOffset, zoomerSize));
        }

        protected void SetBoundsToWholeScreen()
        {
            SuspendLayout();
            // Covers the primary monitor only, matching the captured image.
            Bounds = GetScreenBounds();
            ResumeLayout();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.KeyCode)
            {

                case Keys.Escape:
                    // When the form is shown with ShowDialog, setting DialogResult closes it.
                    DialogResult = DialogResult.Cancel;
                    break;
                case Keys.ShiftKey:
                    // Replays the last mouse position so the Shift constraint applies at once
                    // instead of waiting for the next move.
                    fixMouse = true;
                    OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, mouseMovePos.X, mouseMovePos.Y, 0));
                    break;
                // Arrow keys nudge the pointer by one pixel for precise selection.
                case Keys.Up:
                    // move cursor to the above
                    System.Windows.Forms.Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y - 1);
                    break;
                case Keys.Down:
                    // move cursor to the below
                    System.Windows.Forms.Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y + 1);
                    break;
                case Keys.Left:
                    // move cursor to the left
                    System.Windows.Forms.Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X - 1, System.Windows.Forms.Cursor.Position.Y);
                    break;
                case Keys.Right:
                    // move cursor to the right
                    System.Windows.Forms.Cursor.Position = new Point(System.Windows.Forms.Cursor.Position.X + 1, System.Windows.Forms.Cursor.Position.Y);
                    break;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            switch (e.KeyCode)
            {
                case Keys.ShiftKey:// ShiftModifier
                    fixMouse = false;
                    // Replays again so releasing Shift drops the constraint without moving the
                    // mouse.
                    OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, mouseMovePos.X, mouseMovePos.Y, 0));
                    break;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            WindowDetails.ToForeground(this.Handle);
            if (!DesignMode)
            {
                // Hidden only when already visible; OnClosed shows it again.
                if (Visible)
                {
                    ShowCursor(false);
                }

                TopMost = true;
                this.SetTopLevel(true);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            WindowDetails.UnregisterIgnoreHandle(this.Handle);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Cleared so the next form does not try to close this one.
            uniqueInstance = null;
            ShowCursor(true);
            this.Controls.Remove(surf);
        }
        
        protected void FixMouseCoordinates(ref Point currentMouse)
        {
            // Keeps the drag on a 45° diagonal: Y moves as far as X did. Example: with the mouse
            // down at (100, 100), (150, 130) becomes (150, 150) and (60, 130) becomes (60, 60).
            currentMouse.Y = mouseDownPosition.Y + (currentMouse.X - mouseDownPosition.X);
        }


        #region Windows Forms Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CaptureForm));
            this.SuspendLayout();
            // 
            // CaptureForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CaptureForm";
            this.ShowInTaskbar = false;
            this.Text = "CaptureForm";
            this.ResumeLayout(false);
        }
        #endregion
    }
}

using Zenvitor.ScreenCaptureImage;
using Zenvitor.ScreenRecorder.Drawing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// An interaction capture form which provides:
    /// - Cross line, size tips displaying while capturing.
    /// - Magnifier while capturing.
    /// - A surface allowing drawing marks after capturing.
    /// 
    /// Its CaptureState property should be changed from CaptureState.CAPTURING
    /// to CaptureState.EDITING for leaving capturing state, and going to draw-
    /// marks state. CaptureState should return to CaptureState.CAPTURING when 
    /// user right-click the captured image, progress can repeat.
    /// 
    /// Derived forms should override OnCurrentCaptureStateChanged() to perform 
    /// additional initializations.
    /// </summary>
    public class CaptureFormEditable : CaptureForm
    {
        #region State codes
        /// <summary>
        /// Two-state cycle: CAPTURING while the user picks a region, EDITING once a region is
        /// taken; Escape, a right click outside the canvas or the setting form's close button goes
        /// back.
        /// </summary>
        protected enum CaptureState
        {
            CAPTURING, EDITING
        }
        /// <summary>
        /// Starts as CAPTURING, the enum's first value, so the first assignment of CAPTURING raises
        /// no change notification.
        /// </summary>
        private CaptureState curCaptureState;
        protected CaptureState CurrentCaptureState
        {
            get { return curCaptureState; }
            set
            {
                // Only real transitions notify, so re-setting the same state never re-runs the
                // show/hide side effects.
                if (curCaptureState != value)
                {
                    curCaptureState = value;
                    OnCurrentCaptureStateChanged();
                }
            }
        }
        #endregion
        /// <summary>
        /// Get the rectangle of current captured region.
        /// </summary>
        public Rectangle ResultRect
        {
            get { return captureRect; }
        }
        private CaptureRectangle captureRectangle = new CaptureRectangle();
        private Rectangle captureRect = Rectangle.Empty;
        private System.Collections.Generic.List<WindowDetails> winDetails;
        private Zenvitor.ScreenCaptureImage.RectangleAnimator windowAnimator;
        private WindowDetails selectedCaptureWindow = null;
        private Rectangle capWindowRect = Rectangle.Empty;
        #region Constraction & Dispose
        /// <summary>
        /// Init a new instance of CaptureFormEditable.
        /// </summary>
        /// <param name="surf">The specified base CaptureSurface.</param>
        public CaptureFormEditable(CaptureSurface surf, System.Collections.Generic.List<WindowDetails> winDetails)
            : base(surf)
        {
            // initialize designed UI
            InitializeComponent();
            // Bounds must cover the whole screen before the window animator starts, because it
            // seeds its first rectangle from ClientRectangle.
            SetBoundsToWholeScreen();
            this.winDetails = winDetails;
            // The frame renderer draws from the unmodified screenshot, not the dimmed background.
            captureRectangle.SourceImage = orginalImage;
            InitializeCrossLine();
            InitializeWindowAnimator();
            InitializeZoomer();

            // surface interactions
            this.surf.SurfaceMessage += OnSurfaceMessage;
        }
        /// <summary>
        /// Parameterless constructor leaves surf, winDetails and the animator unset; only the
        /// designer is expected to use it.
        /// </summary>
        public CaptureFormEditable()
        {
        }
        protected virtual void OnCurrentCaptureStateChanged()
        {
            switch (curCaptureState)
            {
                case CaptureState.CAPTURING:
                    // Going back to capture hides the cursor, hides the surface and resets it to
                    // the original image with no elements, so each capture starts clean.
                    ShowCursor(false);
                    surf.Visible = false;
                    surf.WholeImage = surf.OriginalImage;
                    surf.RemoveAllElements(false);
                    this.Focus();
                    return;
                case CaptureState.EDITING:
                    // The cursor hidden while capturing is shown again for editing on the surface.
                    ShowCursor(true);
                    surf.Visible = true;
                    return;
            }
        }

        protected virtual void OnSurfaceCanvasRectChanged()
        {
            // updating UI event handler

            surf.Invalidate();
        }

        protected virtual void OnSurfaceCanvasResizing(bool resizing)
        {
            // updating UI event handler
        }

        protected virtual void OnSurfaceRightClickOutsideCanvas()
        {
            // updating UI event handler

            CurrentCaptureState = CaptureState.CAPTURING;
        }

        /// <summary>
        /// Customize your own handling way of key Event.
        /// </summary>
        /// <param name="msg">Message</param>
        /// <param name="keyData">Key info.</param>
        /// <returns>This messege should be handled by the default preocess or not.</returns>
        protected virtual bool OnKeyMsg(ref Message msg, Keys keyData)
        {
            // Only Escape is consumed here; every other key returns false so later handlers still
            // see it.
            bool conHandled = false;
            if (keyData == Keys.Escape)
            {
                if (curCaptureState == CaptureState.EDITING)
                {
                    CurrentCaptureState = CaptureState.CAPTURING;
                }
                else
                {
                    this.DialogResult = DialogResult.Cancel;
                }
                conHandled = true;
            }
            return conHandled;
        }
        #endregion
        #region Animaton
        /// <summary>
        /// Each tick invalidates both the old and the next animated frame, each grown by
        /// INVALIDATE_SAFETY_SIZE so the frame border is not clipped, instead of repainting the
        /// whole form.
        /// </summary>
        protected override void Animate()
        {
            base.Animate();
            if (windowAnimator != null && windowAnimator.HasNext)
            {
                Rectangle srcRect = windowAnimator.Current;
                srcRect.Inflate(INVALIDATE_SAFETY_SIZE, INVALIDATE_SAFETY_SIZE);
                this.Invalidate(srcRect);

                Rectangle dscRect = windowAnimator.Next();
                dscRect.Inflate(INVALIDATE_SAFETY_SIZE, INVALIDATE_SAFETY_SIZE);
                this.Invalidate(dscRect);

                // After the last frame one full repaint settles any leftovers, and the magnifier
                // can then show the size.
                if (!windowAnimator.HasNext)
                {
                    this.Invalidate();
                }
            }
        }
        #endregion
        #region Input handling methods
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            bool conHandled = false;

            // if surface is locked, do nothing about key pressing.
            if (this.surf.Visible && this.surf.KeysLocked)
            {
                return false;
            }

            // Delegate KeyData to surf instance if it is visible.
            if (surf.Visible)
            {
                conHandled = surf.ProcessCmdKey(keyData);
            }

            // Order matters: the surface gets the key first, then Escape handling, then the base
            // form; the first to return true stops the chain.
            return conHandled || OnKeyMsg(ref msg, keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // Uses the screen cursor position made relative to screen bounds rather than
                // e.Location, so it matches the coordinates used in OnMouseMove.
                mouseDownPosition = GetLocationRelativeToScreenBounds(GetCursorLocation());
                mouseIsDown = true;
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
            {
                HandleLeftMouseUp(e.Location);
            }
            else if (e.Button == MouseButtons.Right)
            {
                HandRightMouseUp(e.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Adjust the mouse position if the control key is depressed.
            mouseMovePos = GetCursorLocation();
            // fixMouse only applies while dragging; the hovering position is never adjusted.
            if (mouseIsDown && fixMouse)
            {
                FixMouseCoordinates(ref mouseMovePos);
            }
            mouseMovePos = GetLocationRelativeToScreenBounds(mouseMovePos);

            // Setup the capture region
            if (this.curCaptureState == CaptureState.CAPTURING)
            {
                // The previous window is kept so the animation restarts only when hovering moves
                // to a different window, not on every move.
                WindowDetails tmp = this.selectedCaptureWindow;
                UpdateCaptureRects();
                cursorPos = new Point(mouseMovePos.X, mouseMovePos.Y);
                VerifyZoomAnimation(cursorPos, captureRect, true);
                if (mouseIsDown)
                {
                    // While dragging, the frame follows the dragged rectangle with no timed
                    // easing.
                    windowAnimator.ChangeDestination(captureRect);
                }
                else if (selectedCaptureWindow != null &&
                    !selectedCaptureWindow.Equals(tmp))
                {
                    // Moving to another window eases the frame to it over 400 ms.
                    windowAnimator.ChangeDestination(captureRect, FramesForMillis(400));
                }
            }
            Invalidate();
        }
        #endregion
        #region Painting methods
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // this situation will happen when the form is closing
            if (this.surf == null)
            {
                return;
            }

            Graphics g = e.Graphics;
            Rectangle r = e.ClipRectangle;
            System.Drawing.Drawing2D.GraphicsState state = g.Save();

            // Draw background
            g.DrawImage(backgroundImage, r, r, GraphicsUnit.Pixel);

            // Draw capture rect
            captureRect.Intersect(GetScreenBounds());
            // While dragging, the raw rectangle is drawn; while hovering, the animated frame is
            // drawn, which can lag behind captureRect.
            Rectangle cr = mouseIsDown ? captureRect : windowAnimator.Current;
            // Empty or inverted rectangles are skipped; only the part inside the clip rectangle is
            // drawn.
            if (cr.Width > 0 && cr.Height > 0)
            {
                Rectangle visiblePart = cr;
                visiblePart.Intersect(r);
                captureRectangle.Draw(g, visiblePart);
            }
            // Draw capture cross line and zoomer on when capturing
            if (curCaptureState == CaptureState.CAPTURING)
            {
                if (crossLine != null)
                {
                    crossLine.Draw(g, cursorPos);
                }
                if (zoomer != null && zoomAnimator != null)
                {
                    // The size readout is shown while dragging or once the frame has reached its
                    // target, never while it is still moving.
                    zoomer.ShowSize = mouseIsDown || !windowAnimator.HasNext;
                    zoomer.Draw(g, cursorPos, zoomAnimator.Current, cr.Size);
                }
            }
            g.Restore(state);
        }

        private void InitializeWindowAnimator()
        {
            this.captureRect = this.ClientRectangle;
            // Starts as a one-frame animation from and to the full client area, so the whole
            // screen is framed until the cursor picks a window.
            this.windowAnimator = new RectangleAnimator(captureRect,
                    captureRect, 1, EasingType.Cubic, EasingMode.EaseOut);
        }
        #endregion
        #region Surface interaction
        // Messages from surf to mouse
        private void OnSurfaceMessage(object sender, SurfaceMessageEventArgs eventArgs)
        {
            switch (eventArgs.MessageType)
            {
                case SurfaceMessageType.CanvasRectChanged:
                    OnSurfaceCanvasRectChanged();
                    break;
                case SurfaceMessageType.CanvasStartResizing:
                    OnSurfaceCanvasResizing(true);
                    break;
                case SurfaceMessageType.CanvasEndResizing:
                    OnSurfaceCanvasResizing(false);
                    break;
                case SurfaceMessageType.MouseRightClick:
                    OnSurfaceRightClickOutsideCanvas();
                    break;
            }
        }
        #endregion
        #region Mouse event helper methods
        private void HandleLeftMouseUp(Point mouseLocation)
        {
            if (!this.mouseIsDown)
            {
                return;
            }

            this.mouseIsDown = false;

            // Determine which window the mouse is over
            // a window capture should only take place 
            // if the mouse hasn't moved
            if (!this.mouseDownPosition.IsEmpty)
            {
                if (mouseLocation == mouseDownPosition)
                {
                    // capWindowRect is stored unoffset in UpdateCaptureRects, unlike captureRect,
                    // which is offset by the primary screen origin.
                    if(capWindowRect != Rectangle.Empty)
                    {
                        captureRect = capWindowRect;
                    }
                }
            }

            // A zero-size drag switches to nothing; the form stays in CAPTURING.
            if (captureRect.Width > 0 && captureRect.Height > 0)
            {
                surf.SetImage(captureRect);
                CurrentCaptureState = CaptureState.EDITING;
            }
            Invalidate();
        }

        private void HandRightMouseUp(Point mouseLocation)
        {
            this.DialogResult = DialogResult.Cancel;
        }
        #endregion
        /// <summary>
        /// Dragging builds the region from the two corner points; GetGuiRectangle is given signed
        /// width and height so dragging up or left also works.
        /// </summary>
        private void  UpdateCaptureRects() 
        {
            WindowDetails old = this.selectedCaptureWindow;
            selectedCaptureWindow = null;
            if (mouseIsDown)
            {
                // Adjust the signs on width and height for mouse move
                // to the top left of the mouse down position.
                captureRect = GuiRectangle.GetGuiRectangle(
                    mouseMovePos.X, mouseMovePos.Y,
                    mouseDownPosition.X - mouseMovePos.X,
                    mouseDownPosition.Y - mouseMovePos.Y);
            }
            else
            {
                // winDetails is locked while it is read; this form never changes the list
                // itself.
                lock (winDetails)
                {
                    // The first top-level window containing the cursor wins; then its deepest
                    // child under the point is used.
                    foreach (WindowDetails window in winDetails)
                    {
                        if (window.Contains(Cursor.Position))
                        {
                            selectedCaptureWindow = window.FindChildUnderPoint(Cursor.Position, true);
                            break;
                        }
                    }
                }
            }

            // The rectangles are updated only on a window change, so hovering the same window
            // keeps any earlier captureRect.
            if (selectedCaptureWindow != null && !selectedCaptureWindow.Equals(old))
            {
                captureRect = selectedCaptureWindow.WindowRectangle;
                capWindowRect = selectedCaptureWindow.WindowRectangle;
                // Window rectangles are in screen coordinates; the form covers the primary screen
                // (SetBoundsToWholeScreen), so shifting by its origin makes them form-relative.
                captureRect.Offset(-Screen.PrimaryScreen.Bounds.X, -Screen.PrimaryScreen.Bounds.Y);
            }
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
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "CaptureFormEditable";
        }
        #endregion
    }
}

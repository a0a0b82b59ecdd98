/*
 * Lets the user drag and resize a picture box inside ParentBounds, a rectangle in the same
 * coordinates as the control's own Bounds. A left-button press records the mouse position and
 * current bounds. It picks resizing when the press lands in the bottom-right 10-pixel corner and
 * moving otherwise. Mouse moves then dispatch on that state, and releasing the button returns to
 * idle, where moves only change the cursor. Setting ParentBounds to a new value snaps the box to
 * that rectangle's bottom-right corner.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder.Controls
{
    public class CameraShowBox : PictureBox
    {
        public Rectangle ParentBounds
        {
            get
            {
                return parentBounds;
            }
            set
            {
                if (parentBounds != value)
                {
                    parentBounds = value;
                    // Only a real change repositions the box, so assigning the same rectangle
                    // again leaves a user-placed box where it is.
                    OnParentBoundsChanged();
                }
            }
        }
        
        private Point mouseDownPos = Point.Empty;
        private Rectangle mouseDownBounds = Rectangle.Empty;

        private Rectangle parentBounds = Rectangle.Empty;

        private Status status;

        public CameraShowBox()
        {
            InitializeComponent();
        }

        #region Event Handling

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if(e.Button == MouseButtons.Left)
            {
                mouseDownPos = e.Location;
                mouseDownBounds = Bounds;
                // The choice holds for the whole drag, so a resize stays a resize even after the
                // cursor leaves the corner.
                status = PointInResizingStrip(e.Location) ? Status.Resizing : Status.Moving;
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if(e.Button == MouseButtons.Left)
            {
                status = Status.Idle;
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            switch(status)
            {
                case Status.Idle:
                    OnMouseMoveIdle(e.Location);
                    break;
                case Status.Resizing:
                    OnMouseMoveResizing(e.Location);
                    break;
                case Status.Moving:
                    OnMouseMoveMoving(e.Location);
                    break;
            }
        }
        #endregion

        #region Response to Events
        
        private void OnParentBoundsChanged()
        {
            // Anchors the box's bottom-right corner to the rectangle's without resizing it; e.g.
            // right 800, bottom 600 and a 160x120 box give Left 640, Top 480.
            Left = parentBounds.Right - Width;
            Top = parentBounds.Bottom - Height;
        }

        private void OnMouseMoveIdle(Point mousePos)
        {
            Cursor = PointInResizingStrip(mousePos) ? Cursors.SizeNWSE : Cursors.SizeAll;
        }
        /// <summary>
        /// Resizing keeps Left and Top fixed, so the client mouse position measures the total
        /// offset since the press, applied to the size recorded then.
        /// </summary>
        private void OnMouseMoveResizing(Point mousePos)
        {
            int deltaX = mousePos.X - mouseDownPos.X;
            int deltaY = mousePos.Y - mouseDownPos.Y;
            // Width is capped so the right edge stops at the limit and floored at 50; e.g. width
            // 200, right edge 500, limit 600: an offset of +150 gives 650 > 600, so Width = 600 -
            // Left, while -170 gives 30, so Width = 50.
            if (mouseDownBounds.Right + deltaX > parentBounds.Right)
            {
                Width = parentBounds.Right - Left;
            }
            else if (mouseDownBounds.Width + deltaX <= 50)
            {
                Width = 50;
            }
            else
            {
                Width = mouseDownBounds.Width + deltaX;
            }

            if (mouseDownBounds.Bottom + deltaY > parentBounds.Bottom)
            {
                Height = parentBounds.Bottom - Top;
            }
            else if (mouseDownBounds.Height + deltaY <= 50)
            {
                Height = 50;
            }
            else
            {
                Height = mouseDownBounds.Height + deltaY;
            }
        }
        /// <summary>
        /// Moving shifts the control and its client origin with it, so each event applies only the
        /// offset since the previous move.
        /// </summary>
        private void OnMouseMoveMoving(Point mousePos)
        {
            int deltaX = mousePos.X - mouseDownPos.X;
            int deltaY = mousePos.Y - mouseDownPos.Y;

            // Trims the offset so every edge stays inside ParentBounds; the right check runs after
            // the left, so it wins when the box is wider than the rectangle, and bottom likewise
            // over top.
            if (Left + deltaX < parentBounds.Left)
            {
                deltaX = parentBounds.Left - Left;
            }
            if (Right + deltaX > parentBounds.Right)
            {
                deltaX = parentBounds.Right - Right;
            }
            if (Top + deltaY < parentBounds.Top)
            {
                deltaY = parentBounds.Top - Top;
            }
            if (Bottom + deltaY > parentBounds.Bottom)
            {
                deltaY = parentBounds.Bottom - Bottom;
            }

            Left += deltaX;
            Top += deltaY;
        }

        #endregion

        #region Internal Helper Functions

        /// <summary>
        /// Tests an inclusive square at the bottom-right of the client area; e.g. a 200x150 display
        /// rectangle accepts X 190 to 200 and Y 140 to 150.
        /// </summary>
        private bool PointInResizingStrip(Point pt)
        {
            int right = DisplayRectangle.Right;
            int bottom = DisplayRectangle.Bottom;

            return 
                pt.X >= right - 10 && pt.X <= right
                &&
                pt.Y >= bottom - 10 && pt.Y <= bottom;
        }

        #endregion

        private enum Status
        {
            Idle,
            Resizing,
            Moving,
        }
        #region Designer code

        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            this.BackColor = Color.Black;
            SizeMode = PictureBoxSizeMode.StretchImage;
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

    }
}

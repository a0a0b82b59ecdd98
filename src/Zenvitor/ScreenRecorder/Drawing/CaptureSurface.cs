using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Zenvitor.ScreenCaptureImage;

namespace Zenvitor.ScreenRecorder.Drawing
{
    /// <summary>
    /// The frozen screen with a canvas: a rectangle of it shown undimmed, with a border and eight
    /// handles. The user moves the canvas by dragging it or with the arrow keys, and resizes it by
    /// the handles; the surface reports each change through SurfaceMessage. It owns its images.
    /// </summary>
    public class CaptureSurface : Control
    {
        private readonly int handleSize = DpiProcessor.GetScaledValue(7, ScaleXY.X);
        private readonly Pen borderPen = new Pen(ResMgr.Table.RegionSelectionBorderBaseColor, 1);
        private readonly Brush handleBrush = new SolidBrush(ResMgr.Table.RegionSelectionBorderBaseColor);
        private Image wholeImage;
        private Rectangle canvas = Rectangle.Empty;
        private Brush drawingMaskBrush;
        private bool useDrawingMask;
        private bool dragging;
        private int dragEdges;
        private Point dragStart;
        private Rectangle dragStartCanvas;

        /// <summary>
        /// A surface showing the screenshot image, which it takes over.
        /// </summary>
        public CaptureSurface(Bitmap image)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            OriginalImage = image;
            wholeImage = image;
            Bitmap dimmed = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dimmed))
            using (Brush shade = new SolidBrush(Color.FromArgb(110, Color.Black)))
            {
                g.DrawImage(image, new Rectangle(Point.Empty, image.Size));
                g.FillRectangle(shade, new Rectangle(Point.Empty, image.Size));
            }
            CustomBackgroundImage = dimmed;
            Dock = DockStyle.Fill;
        }

        /// <summary>Raised for each change of the canvas and for a right click outside it.</summary>
        public event EventHandler<SurfaceMessageEventArgs> SurfaceMessage;

        /// <summary>The screenshot.</summary>
        public Image OriginalImage { get; private set; }

        /// <summary>The screenshot dimmed, shown outside the canvas.</summary>
        public Image CustomBackgroundImage { get; private set; }

        /// <summary>The image shown inside the canvas (null: the screenshot).</summary>
        public Image WholeImage
        {
            get { return wholeImage; }
            set
            {
                wholeImage = value ?? OriginalImage;
                Invalidate();
            }
        }

        /// <summary>The canvas, in image coordinates; Empty when there is none.</summary>
        public Rectangle CanvasRectangle
        {
            get { return canvas; }
        }

        /// <summary>True while the mouse moves or resizes the canvas: keys are then left alone.</summary>
        public bool KeysLocked
        {
            get { return dragging; }
        }

        /// <summary>Brush laid over the canvas while it is moved or resized.</summary>
        public Brush DrawingMaskBrush
        {
            set { drawingMaskBrush = value; }
        }

        /// <summary>Whether DrawingMaskBrush is used.</summary>
        public bool UseDrawingMask
        {
            set { useDrawingMask = value; }
        }

        /// <summary>
        /// Makes the area (clipped to the image) the canvas and reports CanvasRectChanged.
        /// </summary>
        public void SetImage(Rectangle area)
        {
            if (!SetCanvas(area))
            {
                Raise(SurfaceMessageType.CanvasRectChanged);
            }
        }

        /// <summary>
        /// Moves the canvas to the rectangle (clipped to the image); reports CanvasRectChanged
        /// only when the canvas changed.
        /// </summary>
        public void SetCanvasRect(Rectangle rect)
        {
            SetCanvas(rect);
        }

        /// <summary>
        /// Removes the canvas and ends any drag, so that the surface shows the bare screenshot;
        /// reports CanvasRectChanged when notify is true.
        /// </summary>
        public void RemoveAllElements(bool notify)
        {
            dragging = false;
            canvas = Rectangle.Empty;
            Invalidate();
            if (notify)
            {
                Raise(SurfaceMessageType.CanvasRectChanged);
            }
        }

        /// <summary>
        /// Handles a key for the form: the arrow keys move the canvas by one pixel inside the
        /// image. Returns whether the key was used.
        /// </summary>
        public bool ProcessCmdKey(Keys keyData)
        {
            Rectangle r = canvas;
            switch (keyData)
            {
                case Keys.Left:
                    r.X--;
                    break;
                case Keys.Right:
                    r.X++;
                    break;
                case Keys.Up:
                    r.Y--;
                    break;
                case Keys.Down:
                    r.Y++;
                    break;
                default:
                    return false;
            }
            if (!canvas.IsEmpty && ImageBounds.Contains(r))
            {
                SetCanvas(r);
            }
            return true;
        }

        private Rectangle ImageBounds
        {
            get { return new Rectangle(Point.Empty, OriginalImage.Size); }
        }

        /// <summary>
        /// Sets the canvas clipped to the image; reports and returns true when it changed.
        /// </summary>
        private bool SetCanvas(Rectangle rect)
        {
            rect.Intersect(ImageBounds);
            if (rect == canvas)
            {
                return false;
            }
            Rectangle dirty = Rectangle.Union(canvas, rect);
            dirty.Inflate(handleSize, handleSize);
            canvas = rect;
            Invalidate(dirty);
            Raise(SurfaceMessageType.CanvasRectChanged);
            return true;
        }

        private void Raise(SurfaceMessageType type)
        {
            EventHandler<SurfaceMessageEventArgs> handler = SurfaceMessage;
            if (handler != null)
            {
                handler(this, new SurfaceMessageEventArgs(type));
            }
        }

        /// <summary>
        /// The handles with the canvas edges each one moves (1 left, 2 top, 4 right, 8 bottom).
        /// </summary>
        private IEnumerable<KeyValuePair<Rectangle, int>> Handles()
        {
            int[] xs = { canvas.Left, canvas.Left + canvas.Width / 2, canvas.Right - 1 };
            int[] ys = { canvas.Top, canvas.Top + canvas.Height / 2, canvas.Bottom - 1 };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int edges = (i == 0 ? 1 : i == 2 ? 4 : 0) | (j == 0 ? 2 : j == 2 ? 8 : 0);
                    if (edges != 0)
                    {
                        yield return new KeyValuePair<Rectangle, int>(
                            new Rectangle(xs[i] - handleSize / 2, ys[j] - handleSize / 2, handleSize, handleSize), edges);
                    }
                }
            }
        }

        /// <summary>
        /// What the point is on: the edges of a handle, 0 inside the canvas, -1 outside.
        /// </summary>
        private int HitTest(Point point)
        {
            if (canvas.IsEmpty)
            {
                return -1;
            }
            foreach (KeyValuePair<Rectangle, int> handle in Handles())
            {
                if (handle.Key.Contains(point))
                {
                    return handle.Value;
                }
            }
            return canvas.Contains(point) ? 0 : -1;
        }

        private static Cursor CursorFor(int hit)
        {
            switch (hit)
            {
                case -1:
                    return Cursors.Default;
                case 0:
                    return Cursors.SizeAll;
                case 1:
                case 4:
                    return Cursors.SizeWE;
                case 2:
                case 8:
                    return Cursors.SizeNS;
                case 1 | 2:
                case 4 | 8:
                    return Cursors.SizeNWSE;
                default:
                    return Cursors.SizeNESW;
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int hit = HitTest(e.Location);
            if (e.Button == MouseButtons.Left && hit >= 0)
            {
                dragging = true;
                dragEdges = hit;
                dragStart = e.Location;
                dragStartCanvas = canvas;
                Raise(SurfaceMessageType.CanvasStartResizing);
                Invalidate(canvas);
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
            {
                Cursor = CursorFor(HitTest(e.Location));
                return;
            }
            int dx = e.X - dragStart.X;
            int dy = e.Y - dragStart.Y;
            Rectangle r = dragStartCanvas;
            if (dragEdges == 0)
            {
                r.X = Math.Max(0, Math.Min(r.X + dx, OriginalImage.Width - r.Width));
                r.Y = Math.Max(0, Math.Min(r.Y + dy, OriginalImage.Height - r.Height));
            }
            else
            {
                int left = r.Left + ((dragEdges & 1) != 0 ? dx : 0);
                int top = r.Top + ((dragEdges & 2) != 0 ? dy : 0);
                int right = r.Right + ((dragEdges & 4) != 0 ? dx : 0);
                int bottom = r.Bottom + ((dragEdges & 8) != 0 ? dy : 0);
                r = GuiRectangle.GetGuiRectangle(left, top, right - left, bottom - top);
            }
            if (r.Width > 0 && r.Height > 0)
            {
                SetCanvas(r);
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && dragging)
            {
                dragging = false;
                Raise(SurfaceMessageType.CanvasEndResizing);
                Invalidate(canvas);
            }
            else if (e.Button == MouseButtons.Right && HitTest(e.Location) < 0)
            {
                Raise(SurfaceMessageType.MouseRightClick);
            }
        }

        /// <inheritdoc/>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImage(CustomBackgroundImage, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
            if (canvas.Width <= 0 || canvas.Height <= 0)
            {
                return;
            }
            g.DrawImage(wholeImage, canvas, canvas, GraphicsUnit.Pixel);
            if (useDrawingMask && dragging && drawingMaskBrush != null)
            {
                g.FillRectangle(drawingMaskBrush, canvas);
            }
            g.DrawRectangle(borderPen, canvas.X, canvas.Y, canvas.Width - 1, canvas.Height - 1);
            foreach (KeyValuePair<Rectangle, int> handle in Handles())
            {
                g.FillRectangle(handleBrush, handle.Key);
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                OriginalImage.Dispose();
                CustomBackgroundImage.Dispose();
                borderPen.Dispose();
                handleBrush.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

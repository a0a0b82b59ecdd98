using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zenvitor.ScreenCaptureImage;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A shape drawn on the edit overlay. It is placed at Location and spans Size (negative when
	/// dragged left or up); it takes the colour and pen width current when it is created.
	/// </summary>
	public abstract class EditElement
	{
		/// <summary>
		/// Extra pixels around a stroke that still count as a hit.
		/// </summary>
		private const int HitTolerance = 4;

		/// <summary>
		/// Colour of the elements created from now on.
		/// </summary>
		public static Color CurrentColor { get; set; } = Color.Red;

		/// <summary>
		/// Pen width in pixels of the elements created from now on.
		/// </summary>
		public static int CurrentPenWidth { get; set; } = 3;

		/// <summary>
		/// Font size in points of the text elements created from now on.
		/// </summary>
		public static int CurrentFontSize { get; set; } = 16;

		/// <summary>
		/// Takes the current colour and pen width.
		/// </summary>
		protected EditElement()
		{
			Color = CurrentColor;
			PenWidth = Math.Max(1, CurrentPenWidth);
		}

		/// <summary>
		/// The colour of this element.
		/// </summary>
		public Color Color { get; protected set; }

		/// <summary>
		/// The pen width of this element.
		/// </summary>
		public int PenWidth { get; protected set; }

		/// <summary>
		/// The surface that holds the element.
		/// </summary>
		public IEditElementParent Parent { get; set; }

		/// <summary>
		/// A selected element is drawn with a dashed frame around it.
		/// </summary>
		public bool Selected { get; set; }

		/// <summary>
		/// The start point, in the parent's client coordinates.
		/// </summary>
		public Point Location { get; set; }

		/// <summary>
		/// From Location to the end point; negative parts go left or up.
		/// </summary>
		public Size Size { get; set; }

		/// <summary>
		/// Size.Width (may be negative).
		/// </summary>
		public int Width
		{
			get { return Size.Width; }
		}

		/// <summary>
		/// Size.Height (may be negative).
		/// </summary>
		public int Height
		{
			get { return Size.Height; }
		}

		/// <summary>
		/// The end point, Location + Size.
		/// </summary>
		protected Point EndPoint
		{
			get { return Location + Size; }
		}

		/// <summary>
		/// The area the element covers, stroke included.
		/// </summary>
		public virtual Rectangle Bounds
		{
			get
			{
				using (GraphicsPath path = CreatePath())
				{
					RectangleF r = path.PointCount > 0 ? path.GetBounds() : new RectangleF(Location, SizeF.Empty);
					Rectangle bounds = Rectangle.FromLTRB((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
					bounds.Inflate(PenWidth / 2 + 1, PenWidth / 2 + 1);
					return bounds;
				}
			}
		}

		/// <summary>
		/// Whether a drag that starts on the element moves it.
		/// </summary>
		public virtual bool CanMove
		{
			get { return true; }
		}

		/// <summary>
		/// True for an element made by one click (text); false for one made by a drag.
		/// </summary>
		public virtual bool DrawOnClick
		{
			get { return false; }
		}

		/// <summary>
		/// Shows the element on its parent.
		/// </summary>
		public virtual void Show()
		{
			if (Parent != null)
			{
				Parent.UpdateShow();
			}
		}

		/// <summary>
		/// Moves the element by the offset.
		/// </summary>
		public virtual void MoveBy(int offsetX, int offsetY)
		{
			Location = new Point(Location.X + offsetX, Location.Y + offsetY);
		}

		/// <summary>
		/// Starts drawing at the pressed point.
		/// </summary>
		public virtual void HandleDrawingMouseDown(Point pt)
		{
			Location = pt;
			Size = Size.Empty;
		}

		/// <summary>
		/// The end point follows the pointer while drawing.
		/// </summary>
		public virtual void HandleDrawingMouseMove(Point pt)
		{
			Size = new Size(pt.X - Location.X, pt.Y - Location.Y);
		}

		/// <summary>
		/// Drawing ends at the released point.
		/// </summary>
		public virtual void HandleDrawingMouseUp(Point pt)
		{
			HandleDrawingMouseMove(pt);
		}

		/// <summary>
		/// A left press on the parent while the element holds the parent's lock, or any press that
		/// ends editing (right click). Shapes hold no lock and keep no edit state, so only the text
		/// element acts on it.
		/// </summary>
		public virtual void OnParentMouseLeftDown(int x, int y)
		{
		}

		/// <summary>
		/// A move on the parent while the element holds the lock; only the text element acts on it.
		/// </summary>
		public virtual void OnParentMouseMove(int x, int y)
		{
		}

		/// <summary>
		/// A left release on the parent; only the text element acts on it.
		/// </summary>
		public virtual void OnParentMouseLeftUp(int x, int y)
		{
		}

		/// <summary>
		/// Whether the point lies on the element's stroke.
		/// </summary>
		public virtual bool HitTest(int x, int y)
		{
			using (GraphicsPath path = CreatePath())
			using (Pen pen = new Pen(Color.Black, PenWidth + HitTolerance * 2))
			{
				return path.PointCount > 1 && path.IsOutlineVisible(x, y, pen);
			}
		}

		/// <summary>
		/// Draws the element, with a dashed frame when selected.
		/// </summary>
		public void Draw(Graphics g)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			DrawElement(g);
			if (Selected)
			{
				using (Pen framePen = new Pen(Color, 1))
				{
					framePen.DashStyle = DashStyle.Dash;
					g.DrawRectangle(framePen, Bounds);
				}
			}
		}

		/// <summary>
		/// Strokes the element's path with its pen.
		/// </summary>
		protected virtual void DrawElement(Graphics g)
		{
			using (GraphicsPath path = CreatePath())
			using (Pen pen = CreatePen())
			{
				if (path.PointCount > 1)
				{
					g.DrawPath(pen, path);
				}
			}
		}

		/// <summary>
		/// A round-capped pen of the element's colour and width.
		/// </summary>
		protected virtual Pen CreatePen()
		{
			Pen pen = new Pen(Color, PenWidth);
			pen.StartCap = LineCap.Round;
			pen.EndCap = LineCap.Round;
			pen.LineJoin = LineJoin.Round;
			return pen;
		}

		/// <summary>
		/// The outline of the element, used to draw and to hit test it.
		/// </summary>
		protected abstract GraphicsPath CreatePath();

		/// <summary>
		/// The rectangle between Location and the end point with positive size.
		/// </summary>
		protected Rectangle NormalizedRectangle
		{
			get
			{
				return GuiRectangle.GetGuiRectangle(Location.X, Location.Y, Width, Height);
			}
		}
	}
}

using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A free-hand stroke through every point the pointer passed while drawing.
	/// </summary>
	public class BrushElement : EditElement
	{
		/// <summary>
		/// The stroke's points, in the parent's client coordinates.
		/// </summary>
		protected readonly List<Point> Points = new List<Point>();

		/// <summary>
		/// Starts the stroke at the pressed point.
		/// </summary>
		public override void HandleDrawingMouseDown(Point pt)
		{
			base.HandleDrawingMouseDown(pt);
			Points.Clear();
			Points.Add(pt);
		}

		/// <summary>
		/// Adds the point to the stroke.
		/// </summary>
		public override void HandleDrawingMouseMove(Point pt)
		{
			base.HandleDrawingMouseMove(pt);
			if (Points[Points.Count - 1] != pt)
			{
				Points.Add(pt);
			}
		}

		/// <summary>
		/// Moves the start point and every point of the stroke.
		/// </summary>
		public override void MoveBy(int offsetX, int offsetY)
		{
			base.MoveBy(offsetX, offsetY);
			for (int i = 0; i < Points.Count; ++i)
			{
				Points[i] = new Point(Points[i].X + offsetX, Points[i].Y + offsetY);
			}
		}

		/// <inheritdoc/>
		protected override GraphicsPath CreatePath()
		{
			GraphicsPath path = new GraphicsPath();
			if (Points.Count > 1)
			{
				path.AddLines(Points.ToArray());
			}
			return path;
		}
	}
}

using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A rectangle outline spanned by the drag.
	/// </summary>
	public class RectangleElement : EditElement
	{
		/// <inheritdoc/>
		protected override GraphicsPath CreatePath()
		{
			GraphicsPath path = new GraphicsPath();
			path.AddRectangle(NormalizedRectangle);
			return path;
		}

		/// <summary>
		/// A rectangle keeps sharp corners.
		/// </summary>
		protected override System.Drawing.Pen CreatePen()
		{
			System.Drawing.Pen pen = base.CreatePen();
			pen.LineJoin = LineJoin.Miter;
			return pen;
		}
	}
}

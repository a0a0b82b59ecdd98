using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// An ellipse outline inside the rectangle spanned by the drag.
	/// </summary>
	public class EllipseElement : EditElement
	{
		/// <inheritdoc/>
		protected override GraphicsPath CreatePath()
		{
			GraphicsPath path = new GraphicsPath();
			path.AddEllipse(NormalizedRectangle);
			return path;
		}
	}
}

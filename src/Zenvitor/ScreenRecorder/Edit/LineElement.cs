using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A straight line from Location to the end point.
	/// </summary>
	public class LineElement : EditElement
	{
		/// <inheritdoc/>
		protected override GraphicsPath CreatePath()
		{
			GraphicsPath path = new GraphicsPath();
			path.AddLine(Location, EndPoint);
			return path;
		}
	}
}

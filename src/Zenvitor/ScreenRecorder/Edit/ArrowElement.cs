using System;
using System.Drawing;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A line from Location with a filled arrow head at the end point.
	/// </summary>
	public class ArrowElement : LineElement
	{
		/// <summary>
		/// Half the opening angle of the head, in radians (25 degrees).
		/// </summary>
		private const double HeadAngle = 25 * Math.PI / 180;

		/// <summary>
		/// The line, ended short of the tip so the head keeps its point, then the head.
		/// </summary>
		protected override void DrawElement(Graphics g)
		{
			double length = Math.Sqrt(Width * (double)Width + Height * (double)Height);
			if (length < 1)
			{
				return;
			}
			double headLength = Math.Min(length, Math.Max(12, PenWidth * 4));
			double angle = Math.Atan2(Height, Width);
			PointF tip = EndPoint;
			PointF left = new PointF((float)(tip.X - headLength * Math.Cos(angle - HeadAngle)), (float)(tip.Y - headLength * Math.Sin(angle - HeadAngle)));
			PointF right = new PointF((float)(tip.X - headLength * Math.Cos(angle + HeadAngle)), (float)(tip.Y - headLength * Math.Sin(angle + HeadAngle)));
			PointF neck = new PointF((left.X + right.X) / 2, (left.Y + right.Y) / 2);
			using (Pen pen = CreatePen())
			using (SolidBrush brush = new SolidBrush(Color))
			{
				g.DrawLine(pen, Location, neck);
				g.FillPolygon(brush, new[] { tip, left, right });
			}
		}
	}
}

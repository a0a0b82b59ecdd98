using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// A free-hand stroke like the brush, wide and translucent like a highlighter pen.
	/// </summary>
	public class HighlighterElement : BrushElement
	{
		/// <summary>
		/// Alpha of the highlighter colour.
		/// </summary>
		private const int HighlighterAlpha = 110;

		/// <summary>
		/// Takes the current colour made translucent and a pen four times as wide (at least 12).
		/// </summary>
		public HighlighterElement()
		{
			Color = Color.FromArgb(HighlighterAlpha, Color);
			PenWidth = Math.Max(12, PenWidth * 4);
		}

		/// <summary>
		/// A flat-capped pen, so the stroke ends square like a marker tip.
		/// </summary>
		protected override Pen CreatePen()
		{
			Pen pen = base.CreatePen();
			pen.StartCap = LineCap.Square;
			pen.EndCap = LineCap.Square;
			return pen;
		}
	}
}

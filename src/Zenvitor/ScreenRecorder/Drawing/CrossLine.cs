using System.Drawing;

namespace Zenvitor.ScreenRecorder.Drawing
{
    /// <summary>
    /// A horizontal and a vertical line through the pointer, across the whole area painted.
    /// </summary>
    public class CrossLine
    {
        private readonly Pen pen = new Pen(Color.FromArgb(160, ResMgr.Table.RegionSelectionBorderBaseColor), 1);

        /// <summary>
        /// Draws the lines through point.
        /// </summary>
        public void Draw(Graphics graphics, Point point)
        {
            RectangleF area = graphics.VisibleClipBounds;
            graphics.DrawLine(pen, area.Left, point.Y, area.Right, point.Y);
            graphics.DrawLine(pen, point.X, area.Top, point.X, area.Bottom);
        }
    }
}

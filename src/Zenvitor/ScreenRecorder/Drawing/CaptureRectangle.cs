using System.Drawing;

namespace Zenvitor.ScreenRecorder.Drawing
{
    /// <summary>
    /// The frame of the region being picked: the undimmed screen inside, with a border.
    /// </summary>
    public class CaptureRectangle
    {
        private readonly Pen borderPen = new Pen(ResMgr.Table.RegionSelectionBorderBaseColor, 2);

        /// <summary>The screen image shown inside the frame.</summary>
        public Image SourceImage { get; set; }

        /// <summary>
        /// Draws the frame over rectangle (in image coordinates).
        /// </summary>
        public void Draw(Graphics graphics, Rectangle rectangle)
        {
            if (SourceImage != null)
            {
                graphics.DrawImage(SourceImage, rectangle, rectangle, GraphicsUnit.Pixel);
            }
            graphics.DrawRectangle(borderPen, rectangle.X + 1, rectangle.Y + 1, rectangle.Width - 2, rectangle.Height - 2);
        }
    }
}

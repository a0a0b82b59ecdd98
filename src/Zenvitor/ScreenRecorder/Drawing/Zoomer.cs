/*
 * Draws a round magnifier: a small square of SourceImage centred on a point is enlarged into a
 * destination rectangle and clipped to a circle. It is then framed with a cross image and an
 * optional "W x H" caption. Draw places the destination relative to the point and draws the zoomed
 * pixels under saved graphics settings. It puts the frame above or below depending on which side
 * of the point the destination lies. Sizes and offsets pass through DpiProcessor scaling when the
 * Zoomer is created.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zenvitor.ScreenRecorder.Drawing
{
    public class Zoomer
    {
        public Image SourceImage { get; set; }
        public bool ShowSize { get; set; }
        public Rectangle Bounds { get; set; }

        public readonly int ZOOMER_SIZE = DpiProcessor.GetScaledValue (164, ScaleXY.X);
        public Size Size { get { return new Size(ZOOMER_SIZE, ZOOMER_SIZE); } }
        public readonly int SOURCE_WIDTH = DpiProcessor.GetScaledValue(41, ScaleXY.X);
        public readonly int SOURCE_HEIGHT = DpiProcessor.GetScaledValue(41, ScaleXY.X);
        public readonly Size ZOOMER_IMG_SIZE = DpiProcessor.GetScaledSize(162, 162);
        private readonly int DIAMETER = DpiProcessor.GetScaledValue(126, ScaleXY.X);
        private Brush backgroundBrush = new TextureBrush(ResMgr.Table.CrossBackground, WrapMode.Tile);
        private Image crossImgUp = ResMgr.Table.ZoomerCrossUp;
        private Image crossImgDown = ResMgr.Table.ZoomerCrossDown;
        private Brush sizeTextBrush = new SolidBrush(Color.White);
        private StringFormat sizeTextFormat = new StringFormat();
        private Size textSize = DpiProcessor.GetScaledSize(100, 32);
        private Point upTextOffset = DpiProcessor.GetScaledPoint (30, 128);
        private Point downTextOffset = DpiProcessor.GetScaledPoint (30, 0);

        public Zoomer()
        {
            ShowSize = true;
            sizeTextFormat.Alignment = StringAlignment.Center;
            sizeTextFormat.LineAlignment = StringAlignment.Center;
        }

        public void Draw(Graphics graphics, Point sourcePosition, Rectangle dstRectangle, Size sizeToShow)
        {
            if (SourceImage == null || dstRectangle.Width < ZOOMER_SIZE)
            {
                return;
            }
            // The destination is relative to the sampled point; e.g. (-82, 20, 164, 164) with
            // point (300, 200) becomes (218, 220, 164, 164).
            dstRectangle.Offset(sourcePosition);

            // Centres the sample on the point; with a width of 41, X 300 gives Left 300 - 20 =
            // 280, as integer halving drops the remainder.
            Rectangle srcRect = new Rectangle(
                sourcePosition.X - SOURCE_WIDTH / 2,
                sourcePosition.Y - SOURCE_HEIGHT / 2,
                SOURCE_WIDTH,
                SOURCE_HEIGHT
            );
            DrawZoomedImage(graphics, dstRectangle, srcRect);

            // True when the destination's original Y was positive, so it starts below the point;
            // that case uses crossImgUp.
            DrawDecroration(graphics, dstRectangle.Y > sourcePosition.Y, dstRectangle, sizeToShow);
        }

        private void DrawZoomedImage(Graphics graphics, Rectangle dstRectangle, Rectangle srcRectangle)
        {
            GraphicsState state = graphics.Save();
            graphics.SmoothingMode = SmoothingMode.HighSpeed;
            // Nearest-neighbour interpolation keeps each enlarged source pixel a sharp square
            // block.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using (GraphicsPath path = new GraphicsPath())
            {
                // A circle of DIAMETER centred in the destination; everything drawn until Restore
                // is clipped to it.
                Rectangle ellipseRect = new Rectangle(
                    dstRectangle.Left + dstRectangle.Width / 2 - DIAMETER / 2,
                    dstRectangle.Top + dstRectangle.Height / 2 - DIAMETER / 2,
                    DIAMETER,
                    DIAMETER
                );
                path.AddEllipse(ellipseRect);
                graphics.SetClip(path);
                // The tiled pattern is painted first, so any part of the circle the image leaves
                // uncovered shows it.
                graphics.FillRectangle(backgroundBrush, ellipseRect);
                graphics.DrawImage(SourceImage, dstRectangle, srcRectangle, GraphicsUnit.Pixel);
            }

            // Drops the circular clip and quality settings, returning the caller's Graphics to its
            // state before this method.
            graphics.Restore(state);
        }

        private void DrawDecroration(Graphics graphics, bool useImageUp, Rectangle dstRectangle, Size sizeToShow)
        {
            // These two settings are not restored, so they stay on the caller's Graphics after
            // Draw returns; the clip confines frame and caption to Bounds.
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.SetClip(Bounds);
            int offsetY = DpiProcessor.GetScaledValue(16, ScaleXY.Y);
            if (useImageUp)
            {
                if (crossImgUp != null)
                {
                    // Each frame is centred horizontally on the destination; the upward one moves
                    // down by the scaled 16 plus 1, the downward one up by the scaled 16 less 3,
                    // and each caption sits at its own offset from the frame's corner.
                    Rectangle imgUpRect = new Rectangle(
                        dstRectangle.X + (dstRectangle.Width - ZOOMER_IMG_SIZE.Width) / 2,
                        dstRectangle.Y + offsetY + 1,
                        ZOOMER_IMG_SIZE.Width,
                        ZOOMER_IMG_SIZE.Height
                    );
                    graphics.DrawImage(crossImgUp, imgUpRect);
                    
                    RectangleF textRect = new RectangleF(
                        imgUpRect.X + upTextOffset.X,
                        imgUpRect.Y + upTextOffset.Y,
                        textSize.Width, textSize.Height
                    );
                    DrawRectSize(graphics, sizeToShow, textRect);
                }
            }
            else
            {
                if (crossImgDown != null)
                {
                    Rectangle imgDownRect = new Rectangle(
                        dstRectangle.X + (dstRectangle.Width - ZOOMER_IMG_SIZE.Width) / 2,
                        dstRectangle.Y - offsetY + 3,
                        ZOOMER_IMG_SIZE.Width,
                        ZOOMER_IMG_SIZE.Height
                    );
                    graphics.DrawImage(crossImgDown, imgDownRect);
                    RectangleF textRect = new RectangleF(
                        imgDownRect.X + downTextOffset.X,
                        imgDownRect.Y + downTextOffset.Y,
                        textSize.Width, textSize.Height
                    );
                    DrawRectSize(graphics, sizeToShow, textRect);
                }
            }
        }

        private void DrawRectSize(Graphics graphics, Size sizeToShow, RectangleF textRect)
        {
            // ShowSize is true from the constructor on, so captions appear unless a caller clears
            // it; e.g. 640x480 reads "640 x 480", centred in the text box.
            if (ShowSize)
            {
                String s = sizeToShow.Width + " x " + sizeToShow.Height;
                graphics.DrawString(s, Fonts.Font11, sizeTextBrush, textRect, sizeTextFormat);
            }
        }
    }
}

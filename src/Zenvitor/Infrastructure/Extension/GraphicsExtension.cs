/*
 * Draws rounded rectangles with GDI+. DrawRoundRectangle paints a shaded shadow band and then a
 * filled face, and DrawRoundFace fills and outlines a single face. Both get their outline from
 * RoundRectanglePath. Corner radii and shadow widths arrive in unscaled units and are multiplied
 * by the caller's DPI factors before use. Each path, pen and brush made here is disposed after
 * drawing, except the path RoundRectanglePath returns, which its caller owns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Drawing of rounded rectangles.
    /// </summary>
    public static class GraphicsExtension
    {
        /// <summary>
        /// Draws the shadow band as rings from the outer edge inward, shading from ShadowColorOuter
        /// to ShadowColorInner, then fills the face inside the band with BackgroundBrush.
        /// </summary>
        public static void DrawRoundRectangle(this Graphics graphics, RoundRectangleArgs args)
        {
            // Width and height are one less than the bounds, so a line drawn along Right and
            // Bottom stays inside the rectangle's pixels.
            RectangleF rect = new RectangleF(args.Rectangle.X, args.Rectangle.Y, args.Rectangle.Width - 1, args.Rectangle.Height - 1);
            float radiusX = args.CornerRadius.Radius * args.ScaleX;
            float radiusY = args.CornerRadius.Radius * args.ScaleY;
            if (args.DrawShadow)
            {
                float widthX = args.ShadowWidth * args.ScaleX;
                float widthY = args.ShadowWidth * args.ScaleY;
                // There is one ring per scaled pixel of the wider side of the band, and never
                // fewer than one. For example, width 4 at scale 1.25 gives 5 rings, and width 0
                // still gives one ring.
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(widthX, widthY)));
                for (int i = 0; i < steps; i++)
                {
                    // t runs from 0 at the outermost ring to 1 at the innermost, so 5 steps give
                    // 0, 0.25, 0.5, 0.75 and 1. A single ring takes the inner colour.
                    float t = steps == 1 ? 1f : i / (float)(steps - 1);
                    Color color = Color.FromArgb(
                        (int)(args.ShadowColorOuter.A + (args.ShadowColorInner.A - args.ShadowColorOuter.A) * t),
                        (int)(args.ShadowColorOuter.R + (args.ShadowColorInner.R - args.ShadowColorOuter.R) * t),
                        (int)(args.ShadowColorOuter.G + (args.ShadowColorInner.G - args.ShadowColorOuter.G) * t),
                        (int)(args.ShadowColorOuter.B + (args.ShadowColorInner.B - args.ShadowColorOuter.B) * t));
                    // Each ring moves inward by an equal share of the band: with width 5 and 5
                    // steps, ring i is inset i pixels.
                    float insetX = widthX * i / steps, insetY = widthY * i / steps;
                    RectangleF ring = RectangleF.Inflate(rect, -insetX, -insetY);
                    // The radius shrinks by the inset so the rings stay parallel to the face's
                    // corner. The extra 0.5 on the pen width makes neighbouring rings overlap,
                    // leaving no gaps between them.
                    using (GraphicsPath path = RoundRectanglePath(ring, radiusX + widthX - insetX, radiusY + widthY - insetY))
                    using (Pen pen = new Pen(color, Math.Max(widthX, widthY) / steps + 0.5f))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }
                // The face starts inside the band, so the fill covers none of the shadow.
                rect = RectangleF.Inflate(rect, -widthX, -widthY);
            }
            // A band wider than half the rectangle leaves a non-positive size, and then no face is
            // filled.
            if (args.DrawBackground && args.BackgroundBrush != null && rect.Width > 0 && rect.Height > 0)
            {
                using (GraphicsPath path = RoundRectanglePath(rect, radiusX, radiusY))
                {
                    graphics.FillPath(args.BackgroundBrush, path);
                }
            }
        }

        /// <summary>
        /// Fills the rounded face inside bounds with back and outlines it with border, anti-aliased;
        /// the corner radius is scaled by the DPI factors, and an empty colour draws nothing.
        /// </summary>
        public static void DrawRoundFace(this Graphics graphics, Rectangle bounds, ArcRadiusF cornerRadius, float scaleX, float scaleY, Color back, Color border)
        {
            // The smoothing mode stays set on the caller's Graphics after this returns.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            using (GraphicsPath path = RoundRectanglePath(rect, cornerRadius.Radius * scaleX, cornerRadius.Radius * scaleY))
            {
                if (!back.IsEmpty)
                {
                    using (Brush brush = new SolidBrush(back))
                    {
                        graphics.FillPath(brush, path);
                    }
                }
                if (!border.IsEmpty)
                {
                    using (Pen pen = new Pen(border))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }
            }
        }

        /// <summary>
        /// The outline of a rectangle whose corners are quarter ellipses with the given radii; a
        /// radius of 0 gives square corners.
        /// </summary>
        public static GraphicsPath RoundRectanglePath(RectangleF rect, float radiusX, float radiusY)
        {
            GraphicsPath path = new GraphicsPath();
            // Each corner's ellipse is twice the radius, clamped to the side. For example, radius
            // 10 on width 12 gives dx 12, so the top arcs meet in the middle and never pass the
            // edge.
            float dx = Math.Min(2 * radiusX, rect.Width), dy = Math.Min(2 * radiusY, rect.Height);
            if (dx <= 0 || dy <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }
            // The arcs go clockwise from the top-left corner. The path joins each arc to the next
            // with a straight side, and CloseFigure adds the left side.
            path.AddArc(rect.X, rect.Y, dx, dy, 180, 90);
            path.AddArc(rect.Right - dx, rect.Y, dx, dy, 270, 90);
            path.AddArc(rect.Right - dx, rect.Bottom - dy, dx, dy, 0, 90);
            path.AddArc(rect.X, rect.Bottom - dy, dx, dy, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}

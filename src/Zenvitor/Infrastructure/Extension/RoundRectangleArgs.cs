using System.Drawing;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// What <see cref="GraphicsExtension.DrawRoundRectangle"/> draws: a rounded rectangle with an
    /// optional shadow band inside its edge and an optional filled face within the band.
    /// </summary>
    public class RoundRectangleArgs
    {
        /// <summary>The outer bounds, shadow included.</summary>
        public Rectangle Rectangle { get; set; }

        /// <summary>The corner radius of the face, in unscaled units.</summary>
        public ArcRadiusF CornerRadius { get; set; }

        /// <summary>Horizontal DPI factor applied to the radius and the shadow width.</summary>
        public float ScaleX { get; set; }

        /// <summary>Vertical DPI factor applied to the radius and the shadow width.</summary>
        public float ScaleY { get; set; }

        /// <summary>Whether the shadow band is drawn.</summary>
        public bool DrawShadow { get; set; }

        /// <summary>The width of the shadow band, in unscaled units.</summary>
        public float ShadowWidth { get; set; }

        /// <summary>The shadow colour at the outer edge.</summary>
        public Color ShadowColorOuter { get; set; }

        /// <summary>The shadow colour next to the face.</summary>
        public Color ShadowColorInner { get; set; }

        /// <summary>Whether the face is filled.</summary>
        public bool DrawBackground { get; set; }

        /// <summary>The brush the face is filled with.</summary>
        public Brush BackgroundBrush { get; set; }
    }
}

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// The corner radius of a rounded rectangle, in units that are scaled by the DPI factor when
    /// drawn. The default value (0) gives square corners.
    /// </summary>
    public struct ArcRadiusF
    {
        /// <summary>
        /// Creates a radius used for all four corners.
        /// </summary>
        public ArcRadiusF(float radius)
        {
            Radius = radius;
        }

        /// <summary>
        /// The radius of every corner.
        /// </summary>
        public float Radius { get; }
    }
}

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// The axis whose DPI factor scales a value.
    /// </summary>
    public enum ScaleXY
    {
        /// <summary>Horizontal.</summary>
        X,

        /// <summary>Vertical.</summary>
        Y
    }
}

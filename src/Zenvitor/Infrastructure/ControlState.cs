namespace Zenvitor.Infrastructure
{
    /// <summary>
    /// The mouse state a themed control is drawn in.
    /// </summary>
    public enum ControlState
    {
        Normal = 0,
        Hover,
        Pressed
    }
}

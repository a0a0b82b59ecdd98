namespace Zenvitor.ScreenRecorder.WindowsMouseHook
{
	/// <summary>
	/// The mouse button of a global mouse event; None for a move.
	/// </summary>
	public enum Buttons
	{
		None = 0,
		Left,
		Right,
		Middle
	}
}

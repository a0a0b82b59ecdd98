namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// The drawing tool of the edit overlay; None draws nothing.
	/// </summary>
	public enum EditMode
	{
		None = 0,
		Line,
		Rectangle,
		Text,
		Brush,
		Highlighter,
		Ellipse,
		Arrow
	}
}

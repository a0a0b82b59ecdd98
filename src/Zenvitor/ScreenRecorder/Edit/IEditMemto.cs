namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// One undoable step of the edit overlay.
	/// </summary>
	public interface IEditMemto
	{
		/// <summary>
		/// The element the step changed.
		/// </summary>
		EditElement Element { get; }

		/// <summary>
		/// Reverts the step and returns the step that reverts this revert (for the other stack).
		/// </summary>
		IEditMemto Restore();
	}
}

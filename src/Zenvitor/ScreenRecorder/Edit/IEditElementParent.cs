using System.Drawing;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// The surface that holds the edit elements (the edit overlay): elements call it to redraw,
	/// to add or remove themselves, to take the mouse while they are edited, and to record undo steps.
	/// </summary>
	public interface IEditElementParent
	{
		/// <summary>
		/// The area that may be drawn on, in the parent's client coordinates.
		/// </summary>
		Rectangle EditRegion { get; }

		/// <summary>
		/// The area of the controls (the toolbar), in screen coordinates.
		/// </summary>
		Rectangle ControlRegion { get; }

		/// <summary>
		/// Sends all left mouse events to <paramref name="lockingElement"/> until CancelElementLock.
		/// </summary>
		void SetElementLock(EditElement lockingElement);

		/// <summary>
		/// Ends the lock set by SetElementLock.
		/// </summary>
		void CancelElementLock();

		/// <summary>
		/// Redraws all elements.
		/// </summary>
		void UpdateShow();

		/// <summary>
		/// Adds an element, as an undo step when <paramref name="canUndo"/>.
		/// </summary>
		void AddElement(EditElement element, bool canUndo);

		/// <summary>
		/// Removes an element, as an undo step when <paramref name="canUndo"/>.
		/// </summary>
		void RemoveElement(EditElement element, bool canUndo);

		/// <summary>
		/// Removes an element together with the undo step that added it.
		/// </summary>
		void RemoveSpecialElement(EditElement element);

		/// <summary>
		/// Records an undo step.
		/// </summary>
		void MakeUndoable(IEditMemto memto);

		/// <summary>
		/// Converts a client point of the parent to screen coordinates.
		/// </summary>
		Point PointToScreen(Point p);
	}
}

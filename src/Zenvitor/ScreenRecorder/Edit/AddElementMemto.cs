namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// Records that an element was added; restoring it removes the element again.
	/// </summary>
	public class AddElementMemto : IEditMemto
	{
		private readonly IEditElementParent parent;

		/// <summary>
		/// Creates the step for <paramref name="element"/> added to <paramref name="parent"/>.
		/// </summary>
		public AddElementMemto(IEditElementParent parent, EditElement element)
		{
			this.parent = parent;
			Element = element;
		}

		/// <inheritdoc/>
		public EditElement Element { get; private set; }

		/// <summary>
		/// Removes the element and returns the step that adds it back.
		/// </summary>
		public IEditMemto Restore()
		{
			Element.Selected = false;
			parent.RemoveElement(Element, false);
			return new DeleteElementMemto(parent, Element);
		}
	}
}

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// Records that an element was deleted; restoring it adds the element back.
	/// </summary>
	public class DeleteElementMemto : IEditMemto
	{
		private readonly IEditElementParent parent;

		/// <summary>
		/// Creates the step for <paramref name="element"/> deleted from <paramref name="parent"/>.
		/// </summary>
		public DeleteElementMemto(IEditElementParent parent, EditElement element)
		{
			this.parent = parent;
			Element = element;
		}

		/// <inheritdoc/>
		public EditElement Element { get; private set; }

		/// <summary>
		/// Adds the element back and returns the step that removes it again.
		/// </summary>
		public IEditMemto Restore()
		{
			parent.AddElement(Element, false);
			return new AddElementMemto(parent, Element);
		}
	}
}

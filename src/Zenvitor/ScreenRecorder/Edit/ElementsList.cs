using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// The elements of the edit overlay in drawing order (the last added is on top).
	/// </summary>
	public class ElementsList : IEnumerable<EditElement>
	{
		private readonly List<EditElement> elements = new List<EditElement>();

		/// <summary>
		/// Number of elements.
		/// </summary>
		public int Count
		{
			get { return elements.Count; }
		}

		/// <summary>
		/// Puts an element on top.
		/// </summary>
		public void Add(EditElement element)
		{
			elements.Add(element);
		}

		/// <summary>
		/// Removes an element; an element not in the list is ignored.
		/// </summary>
		public void Remove(EditElement element)
		{
			elements.Remove(element);
		}

		/// <summary>
		/// Removes all elements.
		/// </summary>
		public void Clear()
		{
			elements.Clear();
		}

		/// <summary>
		/// Draws all elements, bottom first.
		/// </summary>
		public void Draw(Graphics g)
		{
			foreach (EditElement element in elements)
			{
				element.Draw(g);
			}
		}

		/// <summary>
		/// The topmost element under the point that can be grabbed, or null.
		/// </summary>
		public EditElement ClickableElementAt(int x, int y)
		{
			for (int i = elements.Count - 1; i >= 0; --i)
			{
				if (elements[i].HitTest(x, y))
				{
					return elements[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Deselects all elements.
		/// </summary>
		public void DeSelect()
		{
			foreach (EditElement element in elements)
			{
				element.Selected = false;
			}
		}

		/// <summary>
		/// Passes a left button release of the parent to every element.
		/// </summary>
		public void OnMouseLeftUp(int x, int y)
		{
			foreach (EditElement element in elements.ToArray())
			{
				element.OnParentMouseLeftUp(x, y);
			}
		}

		/// <inheritdoc/>
		public IEnumerator<EditElement> GetEnumerator()
		{
			return elements.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zenvitor.ScreenCaptureImage;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder.Edit
{
	/// <summary>
	/// Text placed by one click. Show() opens a RecTextInputForm at the click and locks the
	/// parent's mouse to the element; a press outside the box ends the input, and empty text
	/// removes the element together with its undo step.
	/// </summary>
	public class TextElement : EditElement
	{
		private RecTextInputForm inputForm;
		private string text = string.Empty;
		private StringFormat strFormat;
		private readonly Font font;
		private Rectangle textArea;

		/// <summary>
		/// Takes the current colour and font size.
		/// </summary>
		public TextElement()
		{
			font = new Font(FontFamily.GenericSansSerif, Math.Max(1, CurrentFontSize), FontStyle.Regular, GraphicsUnit.Point);
		}

		/// <summary>
		/// The text typed into the input box (empty while it is typed).
		/// </summary>
		public string Text
		{
			get { return text; }
		}

		/// <summary>
		/// Whether the input box is open.
		/// </summary>
		public bool IsEditing
		{
			get { return inputForm != null; }
		}

		/// <inheritdoc/>
		public override bool DrawOnClick
		{
			get { return true; }
		}

		/// <summary>
		/// The input box while it is open, else the text's area.
		/// </summary>
		public override Rectangle Bounds
		{
			get
			{
				Size size = IsEditing ? inputForm.Size : Size;
				return GuiRectangle.GetGuiRectangle(Location.X, Location.Y, size.Width, size.Height);
			}
		}

		/// <summary>
		/// Opens the input box at the element, in the element's colour and font, and takes the
		/// parent's mouse lock.
		/// </summary>
		public override void Show()
		{
			if (IsEditing || Parent == null)
			{
				return;
			}
			inputForm = new RecTextInputForm();
			inputForm.ParentEditRegion = ScreenRectangle(Parent.EditRegion);
			inputForm.Location = Parent.PointToScreen(Location);
			inputForm.EditTextColor = Color;
			inputForm.EditTextFont = font;
			inputForm.Show();
			inputForm.Activate();
			if (!Win32.IsWindows)
			{
				X11.TakeKeyboardFocus(inputForm.Handle);
			}
			Parent.SetElementLock(this);
			Parent.UpdateShow();
		}

		/// <summary>
		/// Ends the input when the press is outside the input box.
		/// </summary>
		public override void OnParentMouseLeftDown(int x, int y)
		{
			if (IsEditing && !inputForm.Bounds.Contains(Parent.PointToScreen(new Point(x, y))))
			{
				EndInput();
			}
		}

		/// <summary>
		/// While typing, only the input box's frame can be grabbed (to move it); afterwards the text's area.
		/// </summary>
		public override bool HitTest(int x, int y)
		{
			if (IsEditing)
			{
				return inputForm.PointInMovingArea(Parent.PointToScreen(new Point(x, y)));
			}
			return text.Length > 0 && Bounds.Contains(x, y);
		}

		/// <summary>
		/// Moves the element and the open input box.
		/// </summary>
		public override void MoveBy(int offsetX, int offsetY)
		{
			base.MoveBy(offsetX, offsetY);
			if (IsEditing)
			{
				inputForm.Location = new Point(inputForm.Left + offsetX, inputForm.Top + offsetY);
			}
		}

		/// <summary>
		/// Takes the text and its layout from the input box, closes it and gives the lock back;
		/// empty text removes the element.
		/// </summary>
		public void EndInput()
		{
			if (!IsEditing)
			{
				return;
			}
			RecTextInputForm form = inputForm;
			text = form.InputedText ?? string.Empty;
			strFormat = (StringFormat)form.StrFormat.Clone();
			Size = form.Size;
			// The form's only control is its text box: the text is drawn where the box showed it.
			textArea = form.Controls[0].Bounds;
			inputForm = null;
			form.Close();
			form.Dispose();
			Selected = false;
			Parent.CancelElementLock();
			if (text.Trim().Length == 0)
			{
				Parent.RemoveSpecialElement(this);
			}
			Parent.UpdateShow();
		}

		/// <summary>
		/// The path is the text's area.
		/// </summary>
		protected override GraphicsPath CreatePath()
		{
			GraphicsPath path = new GraphicsPath();
			path.AddRectangle(Bounds);
			return path;
		}

		/// <summary>
		/// Draws the text where the input box showed it; nothing while the box is open.
		/// </summary>
		protected override void DrawElement(Graphics g)
		{
			if (IsEditing || text.Length == 0)
			{
				return;
			}
			Rectangle textRect = new Rectangle(Location + (Size)textArea.Location, textArea.Size);
			using (SolidBrush brush = new SolidBrush(Color))
			{
				g.DrawString(text, font, brush, textRect, strFormat);
			}
		}

		private Rectangle ScreenRectangle(Rectangle clientRect)
		{
			return new Rectangle(Parent.PointToScreen(clientRect.Location), clientRect.Size);
		}
	}
}

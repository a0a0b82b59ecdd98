using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder.Controls
{
	/// <summary>
	/// A rich text box that grows and shrinks with its text, between MinSize and MaxSize; the text
	/// is measured with StrFormat, so text drawn elsewhere with StrFormat in the box's area wraps the same.
	/// </summary>
	public class AutoSizeTextBox : RichTextBox
	{
		/// <summary>
		/// Room for the caret after the last character.
		/// </summary>
		private const int CaretRoom = 8;

		private Size minSize = new Size(20, 20);
		private Size maxSize = new Size(1920, 1080);
		private readonly StringFormat strFormat;

		/// <summary>
		/// Creates the box with typographic measuring that keeps trailing spaces.
		/// </summary>
		public AutoSizeTextBox()
		{
			strFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
			strFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
		}

		/// <summary>
		/// The format the text is measured with.
		/// </summary>
		public StringFormat StrFormat
		{
			get { return strFormat; }
		}

		/// <summary>
		/// The smallest size of the box.
		/// </summary>
		public Size MinSize
		{
			get
			{
				return minSize;
			}
			set
			{
				minSize = value;
				FitText();
			}
		}

		/// <summary>
		/// The largest size of the box; text beyond it wraps, then is cut.
		/// </summary>
		public Size MaxSize
		{
			get
			{
				return maxSize;
			}
			set
			{
				maxSize = value;
				FitText();
			}
		}

		/// <inheritdoc/>
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			FitText();
		}

		/// <inheritdoc/>
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			FitText();
		}

		/// <summary>
		/// Sets the size that holds the text, kept between MinSize and MaxSize.
		/// </summary>
		private void FitText()
		{
			if (!IsHandleCreated)
			{
				return;
			}
			// A trailing line break starts a line that is measured only when it has a character.
			string measured = Text.EndsWith("\n") ? Text + " " : Text;
			SizeF textSize;
			using (Graphics g = CreateGraphics())
			{
				textSize = g.MeasureString(measured, Font, Math.Max(1, maxSize.Width - CaretRoom), strFormat);
			}
			int lineHeight = Font.Height;
			int width = Math.Max(minSize.Width, Math.Min(maxSize.Width, (int)Math.Ceiling(textSize.Width) + CaretRoom));
			int height = Math.Max(minSize.Height, Math.Min(maxSize.Height, Math.Max(lineHeight, (int)Math.Ceiling(textSize.Height)) + lineHeight / 2));
			if (Size != new Size(width, height))
			{
				Size = new Size(width, height);
			}
		}

		/// <inheritdoc/>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			FitText();
		}
	}
}

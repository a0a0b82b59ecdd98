/*
 * Shows a recording countdown in a topmost layered window that user input cannot close and that
 * stays out of the taskbar. Each UpdateCountdown call draws a whole new bitmap and passes it to
 * UpdateLayeredWindow. That call does not go through OnPaint. Drawing picks a background image by
 * the current number and scales it to fit the form. It then draws the number, the user name and
 * the date into boxes. The boxes are laid out in the image's own pixel coordinates and scaled by
 * the same ratio as the image.
 */
using Zenvitor.ScreenRecorder.BaseForms;
using System.Drawing;
using System.Drawing.Text;
using System;
using System.ComponentModel;
using System.Windows.Forms;
namespace Zenvitor.ScreenRecorder
{
	public class RecCountdownForm : LayeredForm
	{
		/// <summary>
		/// The last value given to UpdateCountdown. Values 3, 2 and 1 choose their own image, and
		/// any other value chooses image 0. The text is "GO!" only for values of 0 or less, so 4
		/// would draw "4" on image 0.
		/// </summary>
		private int cdNumber;
		private StringFormat countDownStrFormat = new StringFormat(StringFormatFlags.NoWrap);
		private StringFormat dateDirectorStrFormat = new StringFormat(StringFormatFlags.NoWrap);
		/// <summary>
		/// The blue fill used by the circle-style renderer for both the disc and its border.
		/// </summary>
		Brush countDownBkgBrush = new SolidBrush(Color.FromArgb(0, 91, 161));

		public RecCountdownForm()
		{
			InitializeComponent();

			// The form cannot be closed through user inputs
			this.DisableUserClose = true;
			this.ShowInTaskbar = false;
			this.TopMost = true;

			// Initial the standard text format
			countDownStrFormat.Alignment = StringAlignment.Center;
			countDownStrFormat.LineAlignment = StringAlignment.Center;

			// Initial the data and director text
			dateDirectorStrFormat.Alignment = StringAlignment.Near;
			dateDirectorStrFormat.LineAlignment = StringAlignment.Center;
		}

		/// <summary>
		/// Update the number showing on the form.
		/// </summary>
		/// <param name="cdNum"></param>
		public void UpdateCountdown(int cdNum)
		{
			// Stored before drawing because the drawing helpers read the field, not the argument.
			cdNumber = cdNum;

			// Create a bitmap background corresponding to the layered window
			using (Bitmap newBackground = new Bitmap(this.Width, this.Height))
			{
				// If the new bitmap's pixel format is not canonical or has no alpha, the window is
				// not updated. cdNumber still holds the new value.
				if (!Bitmap.IsCanonicalPixelFormat(newBackground.PixelFormat) ||
						!Bitmap.IsAlphaPixelFormat(newBackground.PixelFormat))
					return;

				using (Graphics canvas = Graphics.FromImage(newBackground))
				{
					DrawCountingDownWithCut(canvas, new Rectangle(0, 0, newBackground.Width, newBackground.Height));
				}

				UpdateLayeredWindow(newBackground);
			}
		}
		/// <summary>
		/// Update the content on the canvas to show the most remaining number.
		/// '0' will be shown finally as 'Go'.
		/// </summary>
		/// <param name="graphics">The target graphics object to paint on.</param>
		/// <param name="contentRect">The entire rectangle of current graphics, 
		/// used for getting actual centered size of the graphics.</param>
		private void DrawCountingDownWithNum(Graphics graphics, Rectangle contentRect)
		{
			// Content less than 10 pixels high is left blank.
			if (contentRect.Height < 10) // 10 is too silly.
			{
				return;
			}

			// The circle's diameter is half the content height, centred in the content area.
			int ellipseHeight = contentRect.Height / 2;
			int ellipseWidth = ellipseHeight;
			Rectangle ellipseRect = new Rectangle(
				contentRect.Left + contentRect.Width / 2 - ellipseWidth / 2,
				contentRect.Top + contentRect.Height / 2 - ellipseHeight / 2,
				ellipseWidth, ellipseHeight);

			graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			// Fill ellipse back ground
			graphics.FillEllipse(this.countDownBkgBrush, ellipseRect);
			using (Pen borderPen = new Pen(countDownBkgBrush))
			{
				// Draw ellipse border
				graphics.DrawEllipse(borderPen, ellipseRect);
			}

			// Get the text draw area
			Rectangle textRect = ellipseRect;
			// Insets the text box by an eighth on each side. An 80-pixel circle, for example,
			// gives a 60x60 text box.
			textRect.Inflate(-1 * (textRect.Width / 8), -1 * (textRect.Height / 8));

			graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
			// Positive numbers use the full text-box height as font size. Zero or less draws "Go!"
			// at height / 2.2 so that three characters fit.
			if (this.cdNumber > 0)
			{
				using (Font textFont = new Font(SystemFonts.CaptionFont.FontFamily, textRect.Height,
					FontStyle.Regular, GraphicsUnit.Pixel))
				{
					// Draw countdown text
					graphics.DrawString(this.cdNumber.ToString(), textFont, Brushes.White, textRect, countDownStrFormat);
				}
			}
			else
			{
				using (Font textFont = new Font(SystemFonts.CaptionFont.FontFamily, textRect.Height / 2.2f,
					FontStyle.Regular, GraphicsUnit.Pixel))
				{
					// Draw countdown text
					graphics.DrawString("Go!", textFont, Brushes.White, textRect, countDownStrFormat);
				}
			}
		}
		/// <summary>
		/// Update the content on the canvas to show the most remaining number.
		/// '0' will be shown finally as 'Go'.
		/// </summary>
		/// <param name="graphics">The target graphics object to paint on.</param>
		/// <param name="contentRect">The entire rectangle of current graphics.</param>
		private void DrawCountingDownWithCut(Graphics graphics, Rectangle contentRect)
		{
			// Content smaller than 10 pixels on either side is left blank, and so is a missing
			// background image.
			if (contentRect.Width < 10 || contentRect.Height < 10)
			{
				return;
			}
			Image orginalCdImg = GetCdBackgroundImage();
			if (orginalCdImg == null)
			{
				return;
			}
			Rectangle actualImgRect = GetCdBackgroundRect(contentRect, orginalCdImg.Size);

			graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			graphics.DrawImage(orginalCdImg, actualImgRect);

			Rectangle cdTextRect = GetCdTextRect(actualImgRect, orginalCdImg.Size);

			graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
			// Each font's pixel height equals the height of the box it fills, so text scales with
			// the drawn image.
			using (Font textFont = new Font("Helvetica", cdTextRect.Height,
				FontStyle.Bold, GraphicsUnit.Pixel))
			{
				// Draw countdown text
				graphics.DrawString(this.cdNumber > 0 ? this.cdNumber.ToString() : "GO!", textFont,
					Brushes.White, cdTextRect, countDownStrFormat);
			}

			// The name and date boxes use left-aligned text (dateDirectorStrFormat), while the
			// number is centred.
			Rectangle directorTextRec = GetDirectorTextRect(actualImgRect, orginalCdImg.Size);
			using (Font textFont = new Font("Helvetica", directorTextRec.Height,
				FontStyle.Regular, GraphicsUnit.Pixel))
			{
				// Draw director text
				graphics.DrawString(GetDirectorStr(), textFont,
					Brushes.White, directorTextRec, dateDirectorStrFormat);
			}

			Rectangle dateTextRect = GetDateTextRect(actualImgRect, orginalCdImg.Size);
			using (Font textFont = new Font("Helvetica", dateTextRect.Height,
				FontStyle.Regular, GraphicsUnit.Pixel))
			{
				// Draw date text
				graphics.DrawString(GetDateStr(), textFont,
					Brushes.White, dateTextRect, dateDirectorStrFormat);
			}
		}
		private Image GetCdBackgroundImage()
		{
			if (cdNumber == 3)
			{
				return ResMgr.Table.RecourdCountdown3;
			}
			else if (cdNumber == 2)
			{
				return ResMgr.Table.RecourdCountdown2;
			}
			else if (cdNumber == 1)
			{
				return ResMgr.Table.RecourdCountdown1;
			}
			else
			{
				return ResMgr.Table.RecourdCountdown0;
			}
		}

		private Rectangle GetCdBackgroundRect(Rectangle contentRect,
			Size orginalImgSize)
		{
			int actualWidth = orginalImgSize.Width;
			int actualHeight = orginalImgSize.Height;
			// The image is fitted to 4/5 of the content's shorter side, never above its natural
			// size, and keeps its aspect ratio. For example, content 400x300 and an image 500x400
			// give a height of min(240, 400) = 240 and a width of 240*500/400 = 300, centred at
			// (50, 30).
			if (contentRect.Width > contentRect.Height)
			{
				actualHeight = Math.Min(contentRect.Height * 4 / 5,
					orginalImgSize.Height);
				actualWidth = actualHeight * orginalImgSize.Width / orginalImgSize.Height;
			}
			else
			{
				actualWidth = Math.Min(contentRect.Width * 4 / 5,
					orginalImgSize.Width);
				actualHeight = actualWidth * orginalImgSize.Height / orginalImgSize.Width;
			}
			return new Rectangle(contentRect.Left + contentRect.Width / 2 - actualWidth / 2,
				contentRect.Top + contentRect.Height / 2 - actualHeight / 2,
				actualWidth, actualHeight);
		}

		private Rectangle GetCdTextRect(Rectangle actualImgRect,
			Size orginalImgSize)
		{
			// The number box is 300x100 image pixels at y = 166, centred horizontally. Each term
			// multiplies before dividing. Continuing the example (image drawn at 300x240 from
			// 500x400), this gives top 99, width 180 and height 60.
			int actualTop = actualImgRect.Top + 166 * actualImgRect.Height / orginalImgSize.Height;
			int actualWidth = 300 * actualImgRect.Width / orginalImgSize.Width;
			int actualHeight = 100 * actualImgRect.Height / orginalImgSize.Height;

			return new Rectangle(actualImgRect.Left + actualImgRect.Width / 2 - actualWidth / 2,
				actualTop, actualWidth, actualHeight);
		}

		private Rectangle GetDirectorTextRect(Rectangle actualImgRect,
			Size orginalImgSize)
		{
			// The user-name box is 306x28 image pixels at (110, 266), scaled like the number box.
			int actualLeft = actualImgRect.Left + 110 * actualImgRect.Width / orginalImgSize.Width;
			int actualTop = actualImgRect.Top + 266 * actualImgRect.Height / orginalImgSize.Height;
			int actualWidth = 306 * actualImgRect.Width / orginalImgSize.Width;
			int actualHeight = 28 * actualImgRect.Height / orginalImgSize.Height;

			return new Rectangle(actualLeft, actualTop, actualWidth, actualHeight);
		}

		private Rectangle GetDateTextRect(Rectangle actualImgRect,
			Size orginalImgSize)
		{
			// The date box has the same left edge and size as the user-name box, but sits 36 image
			// pixels lower, at y = 302.
			int actualLeft = actualImgRect.Left + 110 * actualImgRect.Width / orginalImgSize.Width;
			int actualTop = actualImgRect.Top + 302 * actualImgRect.Height / orginalImgSize.Height;
			int actualWidth = 306 * actualImgRect.Width / orginalImgSize.Width;
			int actualHeight = 28 * actualImgRect.Height / orginalImgSize.Height;

			return new Rectangle(actualLeft, actualTop, actualWidth, actualHeight);
		}

		private string GetDirectorStr()
		{
			try
			{
				// If reading the user name throws, an empty string is drawn instead.
				return System.Environment.UserName;
			}
			catch
			{ }
			return "";
		}

		private string GetDateStr()
		{
			// Formatted with the current culture's short date pattern.
			return DateTime.Now.ToShortDateString();
		}
		#region Component Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// StartPosition is Manual, so the window appears at whatever Location the caller sets.
		/// </summary>
		private void InitializeComponent()
		{
            this.SuspendLayout();
            // 
            // RecCountdownForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Name = "RecCountdownForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RecCountdownForm";
            this.ResumeLayout(false);

		}
		#endregion
	}
}

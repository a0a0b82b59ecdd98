/*
 * Lets the user pick a screen rectangle. A full-screen snapshot and the list of current windows
 * feed a modal selection form, and the region chosen there is returned. Cancelling, a null
 * snapshot or any exception (which is logged) yields Rectangle.Empty, so callers should test for
 * that value. Two helpers return the primary screen bounds or parse a rectangle from text.
 */
using Zenvitor.ScreenCaptureImage;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
	public static class CaptureRegionProcessor
	{
		public static Rectangle SelectScreenRegion(ISelectRegionSettingForm settingForm, bool evenValueOnly = false)
		{
			Rectangle result = Rectangle.Empty;
			try
			{
				using (Drawing.CaptureSurface surface = CaptureHandler.CaptureFullScreen(false))
				{
					if (surface != null)
					{
						var capturedWindows = WindowDetails.GetCurrentWindowDetails(0);

						using (CaptureFormSelRegion captureFormForRectangle = new CaptureFormSelRegion(surface, capturedWindows, settingForm))
						{
							captureFormForRectangle.EvenValueOnly = evenValueOnly;

							if (captureFormForRectangle.ShowDialog() == DialogResult.OK)
							{
								result = captureFormForRectangle.SelectedRegion;
							}
						}
					}
				}
			}
			catch (Exception exp)
			{
				Logger.Error("CaptureRegionProcessor", "SelectScreenRegion", string.Format("Error while getting selected region, {0}.", exp.Message));
			}

			return result;
		}

		public static Rectangle GetFullscreenRegion()
		{
			// Covers the primary monitor only, not the whole virtual desktop.
			return Screen.PrimaryScreen.Bounds;
		}

		public static Rectangle RegionFromStr(string rectStr)
		{
			return RectangleHelper.RectangleFromString(rectStr);
		}
	}
}

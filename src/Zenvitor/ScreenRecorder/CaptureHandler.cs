using Zenvitor.ScreenRecorder;

namespace Zenvitor.ScreenRecorder
{
    public sealed class CaptureHandler
    {
        /// <summary>
        /// Returns null when the screen capture fails. A cursor that cannot be captured is only
        /// logged, and the surface is still returned without it.
        /// </summary>
        public static Drawing.CaptureSurface CaptureFullScreen(bool captureCursor)
        {
            System.Drawing.Bitmap captureBitmap = ScreenCaptor.CaptureFullScreen();

            if (captureBitmap != null)
            {
                if (captureCursor)
                {
                    System.Drawing.Point cursorLocation = ScreenCaptor.GetCursorLocation();
                    System.Drawing.Icon cursor = ScreenCaptor.CaptureCursor();
                    // A zero-sized icon counts as no cursor, so nothing is drawn.
                    if (cursor != null && cursor.Width > 0 && cursor.Height > 0)
                    {
                        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(captureBitmap))
                        {
                            graphics.DrawIcon(cursor, new System.Drawing.Rectangle(cursorLocation, cursor.Size));
                        }
                    }
                    else
                    {
                        Logger.Error(typeof(CaptureHandler).Name, "CaptureFullScreen", "Failed to capture cursor.");
                    }
                }
                return new Drawing.CaptureSurface(captureBitmap);
            }
            return null;
        }
    }
}

/*
 * Builds a button-style checkbox that paints its own rounded, shadowed backgrounds for the normal,
 * hover, pressed and disabled states. The constructor sets toggle-button appearance and layout. It
 * then attaches one handler that redraws all four bitmaps from the current client rectangle and
 * DPI scale when the window handle is created and on every resize. On resize it also refits the
 * font and replays a mouse-up so the shown state matches the cursor again. A text change only
 * refits the font.
 */
using Zenvitor.Infrastructure.Extension;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    public class WImageCheckBoxMainConvert : WImageCheckBox
    {
        public WImageCheckBoxMainConvert()
        {
            // Button appearance makes the checkbox draw as a push button that stays pressed while
            // checked, so the background bitmaps below are the whole visible face.
            Appearance = Appearance.Button;
            ImageAlign = ContentAlignment.MiddleCenter;
            TextAlign = ContentAlignment.MiddleRight;
            // The image sits centred with the text after it, right-aligned; the font fitting below
            // reserves room for that image.
            TextImageRelation = TextImageRelation.ImageBeforeText;

            // This one handler serves both HandleCreated and SizeChanged, so the bitmaps always
            // match the control's current size.
            EventHandler handler = (sender, args) =>
            {
                var control = sender as WImageCheckBox;
                // Both scales start at zero and are filled in by RefreshDpi through the ref
                // parameters before any drawing uses them.
                float scaleX = 0f, scaleY = 0f;
                if (control != null)
                {
                    control.RefreshDpi(ref scaleX, ref scaleY);
                    var rectangle = control.ClientRectangle;

                    // Bitmap throws on a zero width or height, which a control can have during
                    // layout, so drawing is skipped until it has a real size.
                    if (rectangle.Width > 0 && rectangle.Height > 0)
                    {
                        // The bitmap is exactly the client size, and ClientRectangle starts at
                        // 0,0, so the rounded rectangle fills the bitmap edge to edge.
                        var backgroundNormalImage = new Bitmap(rectangle.Width, rectangle.Height);
                        using (var g = Graphics.FromImage(backgroundNormalImage))
                        using (var brush = new SolidBrush(Color.FromArgb(28, 163, 233)))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawRoundRectangle(new RoundRectangleArgs
                            {
                                Rectangle = rectangle,
                                CornerRadius = new ArcRadiusF(4.5f),
                                ScaleX = scaleX,
                                ScaleY = scaleY,
                                DrawShadow = true,
                                ShadowWidth = 6f,
                                ShadowColorOuter = Color.FromArgb(0, Color.FromArgb(34, 39, 46)),
                                ShadowColorInner = Color.FromArgb(255, Color.FromArgb(34, 39, 46)),
                                DrawBackground = true,
                                BackgroundBrush = brush
                            });
                        }
                        control.BackgroundNormalImage = backgroundNormalImage;
                        // The normal image is shown at once. The other three are only stored for
                        // the base class to switch to.
                        control.BackgroundImage = control.BackgroundNormalImage;

                        // The hover face repeats the normal drawing with a darker blue fill. Only
                        // the brush colour differs between the four states.
                        var backgroundHoverImage = new Bitmap(rectangle.Width, rectangle.Height);
                        using (var g = Graphics.FromImage(backgroundHoverImage))
                        using (var brush = new SolidBrush(Color.FromArgb(0, 141, 214)))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawRoundRectangle(new RoundRectangleArgs
                            {
                                Rectangle = rectangle,
                                CornerRadius = new ArcRadiusF(4.5f),
                                ScaleX = scaleX,
                                ScaleY = scaleY,
                                DrawShadow = true,
                                ShadowWidth = 6f,
                                ShadowColorOuter = Color.FromArgb(0, Color.FromArgb(34, 39, 46)),
                                ShadowColorInner = Color.FromArgb(255, Color.FromArgb(34, 39, 46)),
                                DrawBackground = true,
                                BackgroundBrush = brush
                            });
                        }
                        control.BackgroundHoverImage = backgroundHoverImage;

                        // The pressed face uses a third blue, between the normal and hover shades.
                        var backgroundDownImage = new Bitmap(rectangle.Width, rectangle.Height);
                        using (var g = Graphics.FromImage(backgroundDownImage))
                        using (var brush = new SolidBrush(Color.FromArgb(23, 134, 191)))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawRoundRectangle(new RoundRectangleArgs
                            {
                                Rectangle = rectangle,
                                CornerRadius = new ArcRadiusF(4.5f),
                                ScaleX = scaleX,
                                ScaleY = scaleY,
                                DrawShadow = true,
                                ShadowWidth = 6f,
                                ShadowColorOuter = Color.FromArgb(0, Color.FromArgb(34, 39, 46)),
                                ShadowColorInner = Color.FromArgb(255, Color.FromArgb(34, 39, 46)),
                                DrawBackground = true,
                                BackgroundBrush = brush
                            });
                        }
                        control.BackgroundDownImage = backgroundDownImage;

                        // The disabled face uses a grey fill, with the same shadow as the other
                        // states.
                        var backgroundDisableImage = new Bitmap(rectangle.Width, rectangle.Height);
                        using (var g = Graphics.FromImage(backgroundDisableImage))
                        using (var brush = new SolidBrush(Color.FromArgb(152, 156, 161)))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawRoundRectangle(new RoundRectangleArgs
                            {
                                Rectangle = rectangle,
                                CornerRadius = new ArcRadiusF(4.5f),
                                ScaleX = scaleX,
                                ScaleY = scaleY,
                                DrawShadow = true,
                                ShadowWidth = 6f,
                                ShadowColorOuter = Color.FromArgb(0, Color.FromArgb(34, 39, 46)),
                                ShadowColorInner = Color.FromArgb(255, Color.FromArgb(34, 39, 46)),
                                DrawBackground = true,
                                BackgroundBrush = brush
                            });
                        }
                        control.BackgroundDisableImage = backgroundDisableImage;

                        // Assigning Disabled its own value runs its setter again, now that the
                        // state images have been replaced.
                        control.Disabled = control.Disabled;
                        // Invalidate queues a repaint so the new background appears without
                        // waiting for another paint trigger.
                        control.Invalidate();
                    }
                }
            };
            // The first images are built once the window handle exists. RefreshDpi and drawing
            // depend on the control's real size, which is not known earlier.
            this.HandleCreated += handler;
            this.SizeChanged += (s, a) =>
            {
                // Resizing rebuilds every state bitmap at the new size before the font and mouse
                // state are adjusted.
                handler.Invoke(s, a);
                WImageCheckBoxMainConvert control = s as WImageCheckBoxMainConvert;
                if (control != null)
                {
                    // The second argument reserves room for the image: a 20-pixel-wide image gives
                    // 20 + 32 = 52, and no image gives 0.
                    control.AdjustFont(24, control.Image == null ? 0 : control.Image.Width + 32);
                    // PointToClient needs a window handle. Without one, the screen position from
                    // MousePosition is used unchanged.
                    var mouse = control.IsHandleCreated ? control.PointToClient(MousePosition) : MousePosition;
                    // Sends a synthetic mouse-up at the current cursor position (in client
                    // coordinates, as mouse events carry it, once there is a window to map them
                    // to) with the buttons held now, so the button's visual state is settled again
                    // after a resize.
                    control.OnMouseUp(new MouseEventArgs(MouseButtons, 1, mouse.X, mouse.Y, 0));
                }
            };
            // A text change refits the font with the same arguments as a resize but leaves the
            // background bitmaps as they are.
            this.TextChanged += (sender, args) =>
            {
                var control = sender as WImageCheckBox;
                if (control != null)
                {
                    control.AdjustFont(24, control.Image == null ? 0 : control.Image.Width + 32);
                }
            };
        }
        #region property
        /// <summary>
        /// The DefaultValue matches the MiddleRight set in the constructor, so the designer treats
        /// that value as default and leaves it out of generated code.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(ContentAlignment), "MiddleRight")]
        public override ContentAlignment TextAlign { get => base.TextAlign; set => base.TextAlign = value; }


        #endregion property
    }
}

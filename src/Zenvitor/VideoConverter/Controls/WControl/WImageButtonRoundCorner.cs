using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Zenvitor.Infrastructure;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// A flat button with a rounded face whose fill, border, text colour and image follow the mouse
    /// state (normal, hover, pressed) and Enabled. Empty colours and null images fall back to the
    /// normal ones; an empty normal colour draws nothing.
    /// </summary>
    public class WImageButtonRoundCorner : Button
    {
        private ControlState _state;

        /// <summary>Text colour with the mouse away; empty: ForeColor stays.</summary>
        public Color NormalForeColor { get; set; }

        /// <summary>Text colour while pressed; empty: the normal one.</summary>
        public Color DownForeColor { get; set; }

        /// <summary>Text colour under the mouse; empty: the normal one.</summary>
        public Color HoverForeColor { get; set; }

        /// <summary>Face colour with the mouse away; empty: none.</summary>
        public Color NormalBackColor { get; set; }

        /// <summary>Face colour while pressed; empty: the normal one.</summary>
        public Color DownBackColor { get; set; }

        /// <summary>Face colour under the mouse; empty: the normal one.</summary>
        public Color HoverBackColor { get; set; }

        /// <summary>Face colour while disabled; empty: the normal one.</summary>
        public Color DisableBackColor { get; set; }

        /// <summary>Outline colour of the face with the mouse away; empty: none.</summary>
        public Color NormalBorderColor { get; set; }

        /// <summary>Outline colour of the face while pressed; empty: the normal one.</summary>
        public Color DownBorderColor { get; set; }

        /// <summary>Outline colour of the face under the mouse; empty: the normal one.</summary>
        public Color HoverBorderColor { get; set; }

        /// <summary>Outline colour of the face while disabled; empty: the normal one.</summary>
        public Color DisableBorderColor { get; set; }

        /// <summary>Corner radius of the face, scaled by the DPI.</summary>
        public ArcRadiusF CornerRadius { get; set; }

        /// <summary>
        /// The sides on which a straight one-pixel line in BorderColor is drawn over the face.
        /// </summary>
        public AnchorStyles BorderSides { get; set; }

        /// <summary>Colour of the BorderSides lines; empty: none.</summary>
        public Color BorderColor { get; set; }

        /// <summary>Image with the mouse away.</summary>
        public Image NormalImage { get; set; }

        /// <summary>Image while pressed; null: the normal one.</summary>
        public Image DownImage { get; set; }

        /// <summary>Image under the mouse; null: the normal one.</summary>
        public Image HoverImage { get; set; }

        /// <summary>Image while disabled; null: the normal one.</summary>
        public Image DisableImage { get; set; }

        /// <summary>
        /// Flat with no border and transparent flat colours, so only the face drawn in
        /// OnPaint shows beneath the text and image.
        /// </summary>
        public WImageButtonRoundCorner()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = FlatAppearance.MouseDownBackColor = FlatAppearance.CheckedBackColor = Color.Transparent;
            BackColor = Color.Transparent;
            Margin = Padding.Empty;
        }

        private void SetState(ControlState state)
        {
            _state = state;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            SetState(ControlState.Hover);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            SetState(ControlState.Normal);
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            if (mevent.Button == MouseButtons.Left)
            {
                SetState(ControlState.Pressed);
            }
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            SetState(ClientRectangle.Contains(mevent.Location) ? ControlState.Hover : ControlState.Normal);
            base.OnMouseUp(mevent);
        }

        private Color Pick(Color normal, Color hover, Color down, Color disable)
        {
            Color color = !Enabled ? disable : _state == ControlState.Pressed ? down : _state == ControlState.Hover ? hover : normal;
            return color.IsEmpty ? normal : color;
        }

        /// <summary>
        /// Draws the face, then puts the state's text colour and image in place for the base to
        /// draw over it (Mono's Button never calls OnPaintBackground).
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            Color fore = Pick(NormalForeColor, HoverForeColor, DownForeColor, Color.Empty);
            if (!fore.IsEmpty && ForeColor != fore)
            {
                ForeColor = fore;
            }
            Image image = !Enabled ? DisableImage : _state == ControlState.Pressed ? DownImage : _state == ControlState.Hover ? HoverImage : null;
            image = image ?? NormalImage;
            if (Image != image)
            {
                Image = image;
            }
            DrawFace(pevent.Graphics);
            base.OnPaint(pevent);
        }

        /// <summary>
        /// The rounded face and its border scaled to the display's DPI, then the BorderSides lines.
        /// </summary>
        private void DrawFace(Graphics graphics)
        {
            float scaleX, scaleY;
            this.RefreshDpi(out scaleX, out scaleY);
            Rectangle client = ClientRectangle;
            graphics.DrawRoundFace(client, CornerRadius, scaleX, scaleY,
                Pick(NormalBackColor, HoverBackColor, DownBackColor, DisableBackColor),
                Pick(NormalBorderColor, HoverBorderColor, DownBorderColor, DisableBorderColor));
            graphics.SmoothingMode = SmoothingMode.None;
            if (!BorderColor.IsEmpty && BorderSides != AnchorStyles.None)
            {
                using (Pen pen = new Pen(BorderColor))
                {
                    int right = client.Right - 1, bottom = client.Bottom - 1;
                    if ((BorderSides & AnchorStyles.Left) != 0) graphics.DrawLine(pen, 0, 0, 0, bottom);
                    if ((BorderSides & AnchorStyles.Top) != 0) graphics.DrawLine(pen, 0, 0, right, 0);
                    if ((BorderSides & AnchorStyles.Right) != 0) graphics.DrawLine(pen, right, 0, right, bottom);
                    if ((BorderSides & AnchorStyles.Bottom) != 0) graphics.DrawLine(pen, 0, bottom, right, bottom);
                }
            }
        }
    }
}

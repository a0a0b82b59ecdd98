using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// A list box that draws its rows itself: the selected row in the Down colours, the row under
    /// the mouse in the Hover colours, the others in the Normal colours, each on a rounded face.
    /// Empty colours fall back to the list's own colours (the system highlight for the selection).
    /// </summary>
    public class WImageListBox : ListBox
    {
        private int _hoverIndex = -1;

        /// <summary>Where a row's text sits in the row.</summary>
        public ContentAlignment TextAlign { get; set; }

        /// <summary>Text colour of the other rows.</summary>
        public Color NormalForeColor { get; set; }

        /// <summary>Text colour of the selected row.</summary>
        public Color DownForeColor { get; set; }

        /// <summary>Text colour of the row under the mouse.</summary>
        public Color HoverForeColor { get; set; }

        /// <summary>Face colour of the other rows.</summary>
        public Color NormalBackColor { get; set; }

        /// <summary>Face colour of the selected row.</summary>
        public Color DownBackColor { get; set; }

        /// <summary>Face colour of the row under the mouse.</summary>
        public Color HoverBackColor { get; set; }

        /// <summary>Outline colour of the other rows.</summary>
        public Color NormalBorderColor { get; set; }

        /// <summary>Outline colour of the selected row.</summary>
        public Color DownBorderColor { get; set; }

        /// <summary>Outline colour of the row under the mouse.</summary>
        public Color HoverBorderColor { get; set; }

        /// <summary>Corner radius of a row's face, scaled by the DPI.</summary>
        public ArcRadiusF CornerRadius { get; set; }

        /// <summary>
        /// Owner-drawn fixed rows, so ItemHeight is honoured.
        /// </summary>
        public WImageListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            TextAlign = ContentAlignment.MiddleLeft;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            SetHover(IndexFromPoint(e.Location));
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            SetHover(-1);
            base.OnMouseLeave(e);
        }

        private void SetHover(int index)
        {
            if (index == _hoverIndex)
            {
                return;
            }
            if (_hoverIndex >= 0 && _hoverIndex < Items.Count)
            {
                Invalidate(GetItemRectangle(_hoverIndex));
            }
            _hoverIndex = index;
            if (index >= 0 && index < Items.Count)
            {
                Invalidate(GetItemRectangle(index));
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count)
            {
                return;
            }
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool hover = e.Index == _hoverIndex;
            Color back = selected ? Or(DownBackColor, SystemColors.Highlight) : hover ? Or(HoverBackColor, NormalBackColor, BackColor) : Or(NormalBackColor, BackColor);
            Color fore = selected ? Or(DownForeColor, SystemColors.HighlightText) : hover ? Or(HoverForeColor, NormalForeColor, ForeColor) : Or(NormalForeColor, ForeColor);
            Color border = selected ? DownBorderColor : hover ? HoverBorderColor : NormalBorderColor;

            float scaleX, scaleY;
            this.RefreshDpi(out scaleX, out scaleY);
            Graphics graphics = e.Graphics;
            using (Brush brush = new SolidBrush(Or(NormalBackColor, BackColor)))
            {
                graphics.FillRectangle(brush, e.Bounds);
            }
            graphics.DrawRoundFace(e.Bounds, CornerRadius, scaleX, scaleY, back, border);
            Rectangle textRect = Rectangle.Inflate(e.Bounds, -Convert.ToInt32(4 * scaleX), 0);
            TextRenderer.DrawText(graphics, GetItemText(Items[e.Index]), Font, textRect, fore, TextFlags(TextAlign) | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }

        private static Color Or(params Color[] colors)
        {
            foreach (Color color in colors)
            {
                if (!color.IsEmpty)
                {
                    return color;
                }
            }
            return Color.Empty;
        }

        private static TextFormatFlags TextFlags(ContentAlignment alignment)
        {
            TextFormatFlags flags = TextFormatFlags.Left;
            if ((alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0) flags = TextFormatFlags.HorizontalCenter;
            if ((alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0) flags = TextFormatFlags.Right;
            if ((alignment & (ContentAlignment.TopLeft | ContentAlignment.TopCenter | ContentAlignment.TopRight)) != 0) return flags | TextFormatFlags.Top;
            if ((alignment & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0) return flags | TextFormatFlags.Bottom;
            return flags | TextFormatFlags.VerticalCenter;
        }
    }
}

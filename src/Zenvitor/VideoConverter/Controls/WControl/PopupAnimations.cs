using System;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// How a WPopup appears and disappears: the direction it is revealed or hidden in, and the
    /// kind of effect.
    /// </summary>
    [Flags]
    public enum PopupAnimations
    {
        None = 0,
        LeftToRight = 0x1,
        RightToLeft = 0x2,
        TopToBottom = 0x4,
        BottomToTop = 0x8,
        Center = 0x10,
        Slide = 0x40000,
        Blend = 0x80000
    }
}

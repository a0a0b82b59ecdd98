using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// A drop-down that holds one control, sized to it plus Padding. Showing and hiding are
    /// animated with a short timer (there is no AnimateWindow here): the window is revealed or
    /// hidden through its Region in the direction the flags give, and faded with Blend.
    /// </summary>
    public class WPopup : ToolStripDropDown
    {
        private const int Steps = 8;

        private readonly Control _content;
        private readonly Timer _timer = new Timer { Interval = 15 };
        private PopupAnimations _animation;
        private bool _hiding;
        private bool _hidden;
        private int _step;
        private ToolStripDropDownCloseReason _closeReason;

        /// <summary>
        /// The item that hosts the content.
        /// </summary>
        public ToolStripControlHost Host { get; private set; }

        /// <summary>How the window appears.</summary>
        public PopupAnimations ShowingAnimation { get; set; }

        /// <summary>How the window disappears; None closes at once.</summary>
        public PopupAnimations HidingAnimation { get; set; }

        /// <summary>A drop-down holding the content, animated by a timer.</summary>
        public WPopup(Control content)
        {
            _content = content;
            AutoSize = false;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Margin = Padding.Empty;
            Host = new ToolStripControlHost(content) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
            Items.Add(Host);
            _timer.Tick += (sender, args) => Step();
        }

        /// <summary>
        /// Sizes the window to the content and the padding as they are when it opens.
        /// </summary>
        protected override void OnOpening(CancelEventArgs e)
        {
            Host.Size = _content.Size;
            Size = new Size(_content.Width + Padding.Horizontal, _content.Height + Padding.Vertical);
            base.OnOpening(e);
        }

        protected override void OnOpened(EventArgs e)
        {
            _content.Focus();
            Start(ShowingAnimation, false);
            base.OnOpened(e);
        }

        /// <summary>
        /// A close that nobody cancels first runs the hiding animation, then closes for the same
        /// reason.
        /// </summary>
        protected override void OnClosing(ToolStripDropDownClosingEventArgs e)
        {
            if (_timer.Enabled && _hiding)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
            if (!e.Cancel && !_hidden && HidingAnimation != PopupAnimations.None && IsHandleCreated)
            {
                e.Cancel = true;
                _closeReason = e.CloseReason;
                Start(HidingAnimation, true);
            }
        }

        protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
        {
            _timer.Stop();
            _hidden = false;
            Region = null;
            Opacity = 1;
            base.OnClosed(e);
        }

        private void Start(PopupAnimations animation, bool hiding)
        {
            _animation = animation;
            _hiding = hiding;
            _step = 0;
            if (animation == PopupAnimations.None)
            {
                return;
            }
            Apply(hiding ? 1f : 0f);
            _timer.Start();
        }

        private void Step()
        {
            _step++;
            float shown = _hiding ? 1f - _step / (float)Steps : _step / (float)Steps;
            if (_step < Steps)
            {
                Apply(shown);
                return;
            }
            _timer.Stop();
            Region = null;
            Opacity = 1;
            if (_hiding)
            {
                _hidden = true;
                Close(_closeReason);
            }
        }

        /// <summary>
        /// Shows the given part (0 to 1) of the window: a band whose moving edge travels the way the
        /// direction flags say (TopToBottom shows a growing top band, or hides to a shrinking bottom
        /// band), or a centred rectangle for Center, and that opacity for Blend.
        /// </summary>
        private void Apply(float shown)
        {
            int width = Width, height = Height;
            int w = (int)(width * shown), h = (int)(height * shown);
            Rectangle visible = new Rectangle(0, 0, width, height);
            if ((_animation & PopupAnimations.Center) != 0)
                visible = new Rectangle((width - w) / 2, (height - h) / 2, w, h);
            if ((_animation & PopupAnimations.LeftToRight) != 0)
                visible = new Rectangle(_hiding ? width - w : 0, visible.Y, w, visible.Height);
            if ((_animation & PopupAnimations.RightToLeft) != 0)
                visible = new Rectangle(_hiding ? 0 : width - w, visible.Y, w, visible.Height);
            if ((_animation & PopupAnimations.TopToBottom) != 0)
                visible = new Rectangle(visible.X, _hiding ? height - h : 0, visible.Width, h);
            if ((_animation & PopupAnimations.BottomToTop) != 0)
                visible = new Rectangle(visible.X, _hiding ? 0 : height - h, visible.Width, h);
            Region = new Region(visible);
            if ((_animation & PopupAnimations.Blend) != 0)
            {
                Opacity = shown;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

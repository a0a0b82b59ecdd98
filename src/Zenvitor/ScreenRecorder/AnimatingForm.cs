using System;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// A form that, while EnableAnimation is on, calls Animate on each frame of a UI timer.
    /// </summary>
    public abstract class AnimatingForm : Form
    {
        /// <summary>Milliseconds per animation frame (50 frames a second).</summary>
        private const int FrameInterval = 20;

        private readonly Timer timer = new Timer();

        /// <summary>
        /// A form whose animation is off.
        /// </summary>
        protected AnimatingForm()
        {
            timer.Interval = FrameInterval;
            timer.Tick += delegate { Animate(); };
        }

        /// <summary>Runs (true) or stops the animation timer.</summary>
        public bool EnableAnimation
        {
            get { return timer.Enabled; }
            set { timer.Enabled = value; }
        }

        /// <summary>
        /// The number of frames in the given time, at least 1.
        /// </summary>
        protected int FramesForMillis(int milliseconds)
        {
            return Math.Max(1, milliseconds / FrameInterval);
        }

        /// <summary>
        /// Moves the animation one frame on.
        /// </summary>
        protected abstract void Animate();

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

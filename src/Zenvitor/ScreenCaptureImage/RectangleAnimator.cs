using System;
using System.Drawing;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// The curve of an easing: the value is the power of the progress.
    /// </summary>
    public enum EasingType
    {
        /// <summary>Progress to the third power.</summary>
        Cubic = 3,

        /// <summary>Progress to the fifth power.</summary>
        Quintic = 5
    }

    /// <summary>
    /// Which end of the movement the easing slows.
    /// </summary>
    public enum EasingMode
    {
        /// <summary>Fast start, slow arrival: 1 - (1 - t)^n.</summary>
        EaseOut
    }

    /// <summary>
    /// Moves a rectangle from one place and size to another over a number of frames, eased.
    /// </summary>
    public class RectangleAnimator
    {
        private readonly int defaultFrames;
        private readonly EasingType easingType;
        private Rectangle first;
        private Rectangle last;
        private int frames;
        private int frame;

        /// <summary>
        /// An animation from first to last over the given number of frames (at least 1).
        /// </summary>
        public RectangleAnimator(Rectangle first, Rectangle last, int frames, EasingType easingType, EasingMode easingMode)
        {
            this.first = first;
            this.last = last;
            Current = first;
            this.frames = defaultFrames = Math.Max(1, frames);
            this.easingType = easingType;
        }

        /// <summary>The rectangle of the current frame.</summary>
        public Rectangle Current { get; private set; }

        /// <summary>Whether frames remain before the destination.</summary>
        public bool HasNext
        {
            get { return frame < frames; }
        }

        /// <summary>
        /// Advances one frame (if any remain) and returns the new current rectangle.
        /// </summary>
        public Rectangle Next()
        {
            if (HasNext)
            {
                frame++;
                double k = Ease((double)frame / frames);
                Current = frame == frames ? last : new Rectangle(
                    Step(first.X, last.X, k), Step(first.Y, last.Y, k),
                    Step(first.Width, last.Width, k), Step(first.Height, last.Height, k));
            }
            return Current;
        }

        /// <summary>
        /// Restarts from the current rectangle towards destination, over the frame count given
        /// at construction.
        /// </summary>
        public void ChangeDestination(Rectangle destination)
        {
            ChangeDestination(destination, defaultFrames);
        }

        /// <summary>
        /// Restarts from the current rectangle towards destination, over the given frames.
        /// </summary>
        public void ChangeDestination(Rectangle destination, int frames)
        {
            first = Current;
            last = destination;
            frame = 0;
            this.frames = Math.Max(1, frames);
        }

        private double Ease(double t)
        {
            // EaseOut is the only mode.
            return 1 - Math.Pow(1 - t, (int)easingType);
        }

        private static int Step(int from, int to, double k)
        {
            return (int)Math.Round(from + ((double)to - from) * k);
        }
    }
}

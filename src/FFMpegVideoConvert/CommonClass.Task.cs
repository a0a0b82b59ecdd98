using System;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The CommonClass member that reads a ConvertTask.
    /// </summary>
    public static partial class CommonClass
    {
        /// <summary>
        /// The number of video frames of the task's input: its duration (microseconds) times the
        /// output frame rate, or the input frame rate when none is set.
        /// </summary>
        public static long GetVideoFrameCount(ConvertTask task)
        {
            double fps = task.out_framerate > 0 ? task.out_framerate : task.in_framerate;
            return (long)(task.duration / 1000000.0 * fps);
        }
    }
}

using System;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The state a progress event reports: running, initialised, finished or failed.
    /// </summary>
    public enum Taskstate
    {
        TASK_PROCESS,
        TASK_INIT_FINISH,
        FINISH,
        ERROR
    }

    /// <summary>
    /// Receives the progress of a conversion or of playing (the second argument is null).
    /// </summary>
    public delegate void VideoConvertProgressEventHandler(EventData e, object sender);

    /// <summary>
    /// Receives the error text of a conversion or of playing (the second argument is null).
    /// </summary>
    public delegate void VideoConvertErrorEventHandler(ErrorData e, object sender);

    /// <summary>
    /// The 3D layouts of libavfilter's stereo3d filter (d2: plain 2D video).
    /// </summary>
    [Serializable]
    public enum Type3D
    {
        d2,
        arcc,
        arccr,
        sbsl,
        sbsr,
        sbs2l,
        sbs2r,
        abl,
        abr,
        ab2l,
        ab2r
    }

    /// <summary>
    /// How a text watermark moves in; none keeps it still at its position.
    /// </summary>
    [Serializable]
    public enum DrawTextMoveType
    {
        none,
        left,
        right,
        up,
        down
    }

    /// <summary>
    /// How inputs are joined; none: no joining.
    /// </summary>
    [Serializable]
    public enum ConcatType
    {
        none
    }

    /// <summary>
    /// A time range of the input to convert, in seconds; an end at or before the start runs to
    /// the end of the input.
    /// </summary>
    [Serializable]
    public class ClipTime
    {
        /// <summary>Where the piece starts (seconds into the input).</summary>
        public double StartTime { get; set; }

        /// <summary>Where the piece ends (seconds into the input; at or before StartTime: the input's end).</summary>
        public double EndTime { get; set; }
    }

    /// <summary>
    /// One stream of the input file (a video, audio or subtitle track).
    /// </summary>
    [Serializable]
    public class StreamInfo
    {
    }

    /// <summary>
    /// The style of burned-in subtitles; pFontSize is the font size as text ("" or null: the file's).
    /// </summary>
    [Serializable]
    public struct FontParam
    {
        public string pFontSize;
    }

    /// <summary>
    /// One subtitle line: start and end in milliseconds, and its text.
    /// </summary>
    [Serializable]
    public class AssLine
    {
        public long StartTime;
        public long EndTime;
        public string Text;
    }
}

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// How <see cref="FileNameProcessor.GenerateFileName"/> names a new recording.
    /// </summary>
    public enum FileNameRule
    {
        /// <summary>"screenshot_" followed by the date and time.</summary>
        Simple,

        /// <summary>A number counted up from 1 in this run.</summary>
        Number,

        /// <summary>The date and time, yyyyMMdd_HHmmss.</summary>
        Datetime,

        /// <summary>FileNameProcessor.Pattern with its %Y %M %D %h %m %s %c codes filled in.</summary>
        Pattern
    }
}

using System;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The libavutil functions the converter's driving half calls besides the ones of AVUtil.cs.
    /// </summary>
    public static partial class AVUtil
    {
        /// <summary>AV_BUFFERSRC_FLAG_PUSH: the frame is filtered at once.</summary>
        public const int AV_BUFFERSRC_FLAG_PUSH = 4;
        /// <summary>AV_BUFFERSRC_FLAG_KEEP_REF: the filter takes a new reference, the caller keeps the frame.</summary>
        public const int AV_BUFFERSRC_FLAG_KEEP_REF = 8;

        /// <summary>Parses a ratio ("16:9", "1.777") into q, both parts at most max.</summary>
        [DllImport(DLL)] public static extern int av_parse_ratio(ref AVRational q, string str, int max, int log_offset, IntPtr log_ctx);

        /// <summary>The channel layout mask of a name ("stereo", "5.1", "0x3"), 0 if unknown.</summary>
        [DllImport(DLL)] public static extern ulong av_get_channel_layout(string name);

        /// <summary>
        /// in_ts (in_tb) rescaled to out_tb for audio of duration samples of fs_tb, keeping the
        /// rounding error in last so that successive frames stay contiguous.
        /// </summary>
        [DllImport(DLL)] public static extern long av_rescale_delta(AVRational in_tb, long in_ts, AVRational fs_tb, int duration, ref long last, AVRational out_tb);

        /// <summary>Frees an expression from av_expr_parse.</summary>
        [DllImport(DLL)] public static extern void av_expr_free(IntPtr e);
    }
}

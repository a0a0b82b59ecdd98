using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The subtitle part of the converter's argument list: extraction of one subtitle stream, and
    /// the preparation of the subtitle file that the output filter chain burns in.
    /// </summary>
    public static partial class CommonClass
    {
        /// <summary>
        /// The argument list of subtitle extraction (task.bGetSubtitle): stream subtitle_stream of
        /// the input alone to the output file, whose extension names the format (.srt, .ass...).
        /// </summary>
        private static List<string> GetSubtitleCmdargv(ConvertTask task)
        {
            return new List<string> { "ffmpeg", "-i", task.in_file, "-map", "0:" + task.subtitle_stream.ToString(CultureInfo.InvariantCulture), "-y", task.out_file };
        }

        /// <summary>
        /// Makes the task's subtitle file (sub_info.subtitles_path, in its code page) ready for the
        /// output filter chain when it changed or has no prepared copy: a UTF-8 copy (an .ass file
        /// keeps its styles; any other is parsed and written as clean .srt), shifted by
        /// forward_backward_time ms. sub_temp_path then names it and subtitles_type its kind. A
        /// failure is logged and the conversion goes on without subtitles.
        /// </summary>
        private static void PrepareSubtitle(ConvertTask task)
        {
            SubtitleInfo sub = task.sub_info;
            if (sub == null || string.IsNullOrEmpty(sub.subtitles_path) || !sub.change && File.Exists(sub.sub_temp_path))
                return;
            string ext = Path.GetExtension(sub.subtitles_path).TrimStart('.').ToLowerInvariant();
            bool keepAss = (ext == "ass" || ext == "ssa") && sub.forward_backward_time == 0;
            sub.sub_temp_path = keepAss ? sub.CreateUTF8Subtitle() : sub.CreateUTF8CleanSubtitle();
            if (sub.sub_temp_path == null || sub.SetSubtitleTime() < 0)
            {
                Log.E("subtitle error: " + sub.subtitles_path);
                sub.sub_temp_path = null;
                return;
            }
            sub.subtitles_type = keepAss ? ext : "srt";
            sub.change = false;
        }
    }
}

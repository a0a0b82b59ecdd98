using System;
using System.Collections.Generic;
using System.Globalization;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The CommonClass member that turns a ConvertTask into the converter's argument list.
    /// </summary>
    public static partial class CommonClass
    {
        /// <summary>
        /// The converter's argument list for a task (the counterpart of GetPlayCmdargv): the
        /// program name, the input file, the edit settings (AddEditCmdargv), then the output's container, video codec (with the h264
        /// profile and level), bitrate, frame rate, size and aspect, audio codec, bitrate, sample
        /// rate and channel layout, the thread count, and the output file. Settings of a copied
        /// stream ("copy") are left out. Null when the task names no input or output file. Subtitle
        /// extraction (bGetSubtitle) has its own list; else the task's subtitle is made ready first.
        /// </summary>
        public static List<string> GetConvertCmdargv(ConvertTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.in_file) || string.IsNullOrEmpty(task.out_file))
                return null;
            if (task.bGetSubtitle)
                return GetSubtitleCmdargv(task);
            PrepareSubtitle(task);
            List<string> argv = new List<string> { "ffmpeg", "-i", task.in_file };
            AddEditCmdargv(task, argv);
            if (!string.IsNullOrEmpty(task.out_fname))
            {
                argv.Add("-f");
                argv.Add(task.out_fname);
            }
            string vcodec = task.out_vcname;
            if (!string.IsNullOrEmpty(vcodec))
            {
                argv.Add("-c:v");
                argv.Add(vcodec);
            }
            if (vcodec != "copy")
            {
                if ((vcodec == "libx264" || vcodec == "h264") && !string.IsNullOrEmpty(task.h264_profile))
                {
                    argv.Add("-profile:v");
                    argv.Add(task.h264_profile);
                    if (!string.IsNullOrEmpty(task.h264_profile_level))
                    {
                        argv.Add("-level:v");
                        argv.Add(task.h264_profile_level);
                    }
                }
                if (task.out_vbitrate > 0)
                {
                    argv.Add("-b:v");
                    argv.Add(task.out_vbitrate.ToString(CultureInfo.InvariantCulture));
                }
                if (task.out_framerate > 0)
                {
                    argv.Add("-r");
                    argv.Add(task.out_framerate.ToString(CultureInfo.InvariantCulture));
                }
                // The input's own size (what an unset size reads as) leaves the filtered picture as it is.
                if (task.out_reso_w > 0 && task.out_reso_h > 0 && (task.out_reso_w != task.reso_w || task.out_reso_h != task.reso_h))
                {
                    argv.Add("-s");
                    argv.Add(string.Format(CultureInfo.InvariantCulture, "{0}x{1}", task.out_reso_w, task.out_reso_h));
                }
                if (!string.IsNullOrEmpty(task.display_aspect_ratio))
                {
                    argv.Add("-aspect");
                    argv.Add(task.display_aspect_ratio);
                }
            }
            string acodec = task.out_acname;
            if (!string.IsNullOrEmpty(acodec))
            {
                argv.Add("-c:a");
                argv.Add(acodec);
            }
            if (acodec != "copy")
            {
                if (task.out_abitrate > 0)
                {
                    argv.Add("-b:a");
                    argv.Add(task.out_abitrate.ToString(CultureInfo.InvariantCulture));
                }
                if (task.out_samplerate > 0)
                {
                    argv.Add("-ar");
                    argv.Add(task.out_samplerate.ToString(CultureInfo.InvariantCulture));
                }
                argv.Add("-channel_layout");
                argv.Add(task.out_channel_layout);
            }
            if (!string.IsNullOrEmpty(task.Threads))
            {
                argv.Add("-threads");
                argv.Add(task.Threads);
            }
            argv.Add("-y");
            argv.Add(task.out_file);
            return argv;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The CommonClass members that carry a ConvertTask's edit settings into the converter's
    /// argument list.
    /// </summary>
    public static partial class CommonClass
    {
        /// <summary>
        /// Adds the task's edit settings after the input file: the external audio as a second input
        /// (it takes the place of the input's audio, "-shortest" when it is longer than the input),
        /// the chosen streams ("-map"), the volume in percent ("-vol") and the video and audio filter
        /// chains ("-filter:v", "-filter:a"; none for a copied stream). Nothing in subtitle
        /// extraction mode.
        /// </summary>
        private static void AddEditCmdargv(ConvertTask task, List<string> argv)
        {
            if (task.bGetSubtitle)
                return;
            ExternalAudioInfo ext = task.external_audioinfo;
            bool external = ext != null && !string.IsNullOrEmpty(ext.audio_path);
            if (external)
            {
                argv.Add("-i");
                argv.Add(ext.audio_path);
                if (task.duration > 0 && ext.duration * 1000 > task.duration)
                    argv.Add("-shortest");
            }
            bool subtitle = task.subtitle_stream >= 0;
            if (external || task.video_stream >= 0 || task.audio_stream >= 0 || subtitle)
            {
                string[] maps = { task.video_stream >= 0 ? "0:" + task.video_stream : external ? "0:v" : null, external ? "1:a" : task.audio_stream >= 0 ? "0:" + task.audio_stream : null, subtitle ? "0:" + task.subtitle_stream : null };
                foreach (string map in maps)
                {
                    if (map == null)
                        continue;
                    argv.Add("-map");
                    argv.Add(map);
                }
            }
            List<string> vf = new List<string>(), af = new List<string>();
            AddClipFilters(task.clip_time_list, vf, af);
            if (task.loop > 1)
            {
                vf.Add(string.Format("loop=loop={0}:size=32767", task.loop - 1));
                af.Add(string.Format("aloop=loop={0}:size=2147483647", task.loop - 1));
            }
            // Crop (clip_rect), rotation, mirroring, colour, text watermarks and 3D, as the player
            // shows them; 3D also sets the output size and aspect_ratio.
            string picture = GetPlayVideoFilters(task);
            if (picture != null)
                vf.Add(picture);
            // aspect_ratio fixes the picture's shape: istrim crops the picture to it, otherwise it is
            // padded out to it (centred, even sizes).
            AVRational q = new AVRational();
            if (!string.IsNullOrEmpty(task.aspect_ratio) && AVUtil.av_parse_ratio(ref q, task.aspect_ratio, 255, 0, IntPtr.Zero) >= 0 && q.num > 0 && q.den > 0)
                vf.Add(string.Format(task.istrim ? "crop=w=trunc(min(iw\\,ih*{0}/{1})/2)*2:h=trunc(min(ih\\,iw*{1}/{0})/2)*2" : "pad=w=trunc(max(iw\\,ih*{0}/{1})/2)*2:h=trunc(max(ih\\,iw*{1}/{0})/2)*2:x=(ow-iw)/2:y=(oh-ih)/2", q.num, q.den));
            if (!string.IsNullOrEmpty(task.warter_img_path))
            {
                // The image is read by the movie filter, scaled to Water_rect (unless 1 pixel wide
                // or high, the default) and laid over the picture at its corner.
                Rectangle r = task.Water_rect;
                string chain = vf.Count > 0 ? string.Join(",", vf) : "null";
                vf.Clear();
                vf.Add(string.Format("{0}[wmain];movie={1}{2}[wm];[wmain][wm]overlay={3}:{4}", chain, EscapeFilterArg(EscapeFilterArg(task.warter_img_path, ":"), "[],;"), r.Width > 1 && r.Height > 1 ? string.Format(",scale={0}:{1}", r.Width, r.Height) : "", r.X, r.Y));
            }
            if (task.pts_rate > 0 && task.pts_rate != 1)
            {
                // Speed: timestamps divided by the rate; atempo takes 0.5 at least, so slower rates
                // are made of several halvings.
                vf.Add(string.Format(CultureInfo.InvariantCulture, "setpts=PTS/{0}", task.pts_rate));
                double rate = task.pts_rate;
                for (; rate < 0.5; rate /= 0.5)
                    af.Add("atempo=0.5");
                af.Add(string.Format(CultureInfo.InvariantCulture, "atempo={0}", rate));
            }
            if (task.adelay > 0)
                af.Add(string.Format(CultureInfo.InvariantCulture, "adelay={0}|{0}", task.adelay));
            if (task.out_acname != "copy" && task.volume != 100)
            {
                argv.Add("-vol");
                argv.Add(task.volume.ToString(CultureInfo.InvariantCulture));
            }
            if (task.out_vcname != "copy" && vf.Count > 0)
            {
                argv.Add("-filter:v");
                argv.Add(string.Join(",", vf));
            }
            if (task.out_acname != "copy" && af.Count > 0)
            {
                argv.Add("-filter:a");
                argv.Add(string.Join(",", af));
            }
        }

        /// <summary>
        /// The clip list as trim/atrim filters with timestamps restarting at 0; several pieces are
        /// split from the input and joined one after another with concat, in list order.
        /// </summary>
        private static void AddClipFilters(List<ClipTime> clips, List<string> vf, List<string> af)
        {
            if (clips == null || clips.Count == 0)
                return;
            string[] v = new string[clips.Count], a = new string[clips.Count];
            for (int i = 0; i < clips.Count; i++)
            {
                string range = string.Format(CultureInfo.InvariantCulture, clips[i].EndTime > clips[i].StartTime ? "start={0}:end={1}" : "start={0}", clips[i].StartTime, clips[i].EndTime);
                v[i] = "trim=" + range + ",setpts=PTS-STARTPTS";
                a[i] = "atrim=" + range + ",asetpts=PTS-STARTPTS";
            }
            vf.Add(JoinClips("split", "concat=n={0}:v=1:a=0", "v", v));
            af.Add(JoinClips("asplit", "concat=n={0}:v=0:a=1", "a", a));
        }

        /// <summary>
        /// One piece as it is; several as "split=n[..];[..]piece[..];...;[..][..]concat=n=...".
        /// </summary>
        private static string JoinClips(string split, string concat, string label, string[] pieces)
        {
            if (pieces.Length == 1)
                return pieces[0];
            StringBuilder head = new StringBuilder(split + "=" + pieces.Length), body = new StringBuilder(), tail = new StringBuilder();
            for (int i = 0; i < pieces.Length; i++)
            {
                head.AppendFormat("[{0}s{1}]", label, i);
                body.AppendFormat(";[{0}s{1}]{2}[{0}c{1}]", label, i, pieces[i]);
                tail.AppendFormat("[{0}c{1}]", label, i);
            }
            return head.ToString() + body + ";" + tail + string.Format(concat, pieces.Length);
        }

        /// <summary>One level of filter-graph escaping: a backslash before '\', '\'' and each special character.</summary>
        private static string EscapeFilterArg(string s, string special)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '\'' || special.IndexOf(c) >= 0)
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

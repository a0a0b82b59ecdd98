/*
 * Turns command-line style option text into stored settings, and builds libavfilter graphs for a
 * conversion. parse_options walks the argument list and parse_option resolves each name through
 * find_option, including no-prefixed booleans and a "default" fallback. write_option then stores
 * the value in a per-stream SpecifierOpt list of the OptionsContext, in a named context field, or
 * on the VideoConvert or VideoPlayClass passed as obj, using parse_number_or_die and
 * parse_time_or_die to read numbers and times. filter_codec_opts narrows a codec option dictionary
 * to the entries one stream and codec accept. init_simple_filtergraph links one input stream to
 * one output stream through a FilterGraph, which configure_filtergraph later parses, connects and
 * configures through configure_output_filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The option helpers of FFmpeg's cmdutils: storing an option's value, parsing numbers and
    /// times, finding options, matching stream specifiers and filtering codec options; forced key
    /// frames; and the set-up of a filter graph with its output filters.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Logs a fixed message and returns -1 whatever codec context or encoder flag it is given.
        /// </summary>
        private int abort_codec_experimental(IntPtr c, int encoder)
        {
            Log.E("abort_codec_experimental");
            return -1;
        }

        /// <summary>
        /// Reads a comma-separated list of times into ost.forced_kf_pts, each expressed in the
        /// encoder's time base. For example, "0,2" with an avctx time_base of 1/25 yields 0 and
        /// 2000000 microseconds, which rescale to 0 and 50 ticks.
        /// </summary>
        private int parse_forced_key_frames(string kf, OutputStream ost, ref AVCodecContext avctx)
        {
            string p = kf;
            int n = 1, size, i, j = 0;
            long us = 0;

            // The item count is one more than the number of commas, so "1,2,3" gives n = 3 and an
            // empty string still gives n = 1.
            for (i = 0; i < p.Length; i++)
            {
                if (p[i] == ',')
                    n++;
            }

            size = n;
            long[] pts = new long[size];
            if (pts == null)
            {
                Log.E("Could not allocate forced key frames array.");
                return -1;
            }

            p = kf;
            for (i = 0; i < n; i++)
            {
                // buf only serves to cut out the text after the current comma; item itself is
                // taken with Substring and holds no NUL.
                StringBuilder buf = new StringBuilder(p);
                int next = p.IndexOf(',');
                string next_string = null;
                string item = p;

                if (next >= 0)
                {
                    buf[next] = '\0';
                    item = p.Substring(0, next);
                    next_string = buf.ToString().Substring(++next);
                }
                // Only the first eight characters are compared, so any item beginning with
                // "chapters" is not parsed as a time here.
                if (string.Compare(item, 0, "chapters", 0, 8) != 0)
                {
                    // Items are read as durations (is_duration 1), so "2.5" is 2.5 seconds, that
                    // is 2500000 microseconds.
                    if (parse_time_or_die("force_key_frames", item, 1, out us, this) == -1)
                        return -1;
                    // av_rescale_q converts from AV_TIME_BASE_Q (microseconds) to the encoder time
                    // base, rounding to the nearest tick.
                    pts[j++] = AVUtil.av_rescale_q(us, AVUtil.AV_TIME_BASE_Q(), avctx.time_base);
                }
                p = next_string;
            }

            // Every one of the n items must have stored a time before the array is handed to the
            // stream.
            if (j != n)
            {
                Log.E("parse_forced_key_frames assert failed.");
                return -1;
            }

            ost.forced_kf_count = n;
            ost.forced_kf_pts = pts;

            return 0;
        }

        /// <summary>
        /// The callback goes into a static field, so it is shared by every VideoConvert in the
        /// process, and a later call replaces an earlier one.
        /// </summary>
        public static void register_exit(ExitCallback cb)
        {
            program_exit = cb;
        }

        /// <summary>
        /// Always returns -ret, so an exit code of 1 comes back as -1. Cleanup runs only when obj
        /// is exactly a VideoConvert, because GetType is compared for equality and a subclass does
        /// not match.
        /// </summary>
        public static int exit_program(int ret, Object obj)
        {
            if (obj == null)
                return -ret;

            if (obj.GetType() == typeof(VideoConvert))
            {
                VideoConvert t = (VideoConvert)obj;

                t.ffmpeg_cleanup(ret);
            }

            return -ret;
        }

        public static void init_opts(BaseClass obj)
        {
        }

        /// <summary>
        /// Frees the scaler context and the four option dictionaries held on obj. sws_opts is reset
        /// to IntPtr.Zero by hand, while av_dict_free clears each dictionary pointer through its
        /// ref argument, so a second call is given null handles.
        /// </summary>
        public static void uninit_opts(BaseClass obj)
        {
            SWScale.sws_freeContext(obj.sws_opts);
            obj.sws_opts = IntPtr.Zero;
            AVUtil.av_dict_free(ref obj.swr_opts);
            AVUtil.av_dict_free(ref obj.format_opts);
            AVUtil.av_dict_free(ref obj.codec_opts);
            AVUtil.av_dict_free(ref obj.resample_opts);
        }

        /// <summary>
        /// Returns a negative error code, or otherwise the HAS_ARG bit of the matched option.
        /// parse_options adds that result to its argument index, so a nonzero value means the
        /// following argv entry was used as this option's value.
        /// </summary>
        public static int parse_option(OptionsContext optctx, string opt, string arg, OptionDef[] options, Object obj)
        {
            OptionDef po = find_option(options, opt);

            // A name that is not found and starts with "no" is looked up again without that
            // prefix. If the remainder names a boolean option, the value becomes "0", so "-noX"
            // clears boolean X.
            if ((po == null || string.IsNullOrEmpty(po.name)) && opt.StartsWith("no", StringComparison.Ordinal))
            {
                /* handle 'no' bool option */
                po = find_option(options, opt.Substring(2));
                if (po != null && (!string.IsNullOrEmpty(po.name)) && (po.flags & Options.OPT_BOOL) > 0)
                    arg = "0";
            }
            else if (po != null && (po.flags & Options.OPT_BOOL) > 0)
                arg = "1";
            // Names still unresolved fall back to an entry named "default", when the table has
            // one.
            if (po == null || string.IsNullOrEmpty(po.name))
                po = find_option(options, "default");

            if (po == null || string.IsNullOrEmpty(po.name))
            {
                Log.E(string.Format("Unrecognized option '{0}'", opt));
                return AVError.EINVAL;
            }
            // An option flagged HAS_ARG fails when no value follows it, which includes the case
            // where it is the last argv entry.
            if ((po.flags & Options.HAS_ARG) > 0 && string.IsNullOrEmpty(arg))
            {
                Log.E(string.Format("Missing argument for option '{0}'", opt));
                return AVError.EINVAL;
            }

            int ret = write_option(optctx, po, opt, arg, obj);
            if (ret < 0)
                return ret;

            return (po.flags & Options.HAS_ARG);
        }

        /// <summary>
        /// Stores arg for the option po. In the first step dst is chosen: either the option's own
        /// dst_ptr, or a list or field of optctx picked by the name held in po.u.off. In the second
        /// step arg is parsed according to the type flags and appended to that list as a
        /// SpecifierOpt. Some fields are set directly and return early, and OPT_EXIT turns a
        /// successful write into -1.
        /// </summary>
        public static int write_option(OptionsContext optctx, OptionDef po, string opt, string arg, Object obj)
        {
            /* new-style options contain an offset into optctx, old-style address of
* a global var*/
            object dst = null;

            /* file-specific option */
            if ((po.flags & (Options.OPT_OFFSET | Options.OPT_SPEC)) == 0)
            {
                // Options without OPT_OFFSET or OPT_SPEC write through dst_ptr instead of an
                // OptionsContext member.
                dst = po.u.dst_ptr;
            }
            else if (String.Compare(po.u.off, "frame_rates") == 0)
            {
                // Each per-stream list is created on first use, and its nb_ counter is raised as
                // soon as the list is chosen, before the value has been parsed.
                if (optctx.frame_rates == null)
                {
                    optctx.frame_rates = new List<SpecifierOpt>();
                }
                dst = optctx.frame_rates;
                optctx.nb_frame_rates++;
            }
            else if (String.Compare(po.u.off, "frame_pix_fmts") == 0)
            {
                if (optctx.frame_pix_fmts == null)
                {
                    optctx.frame_pix_fmts = new List<SpecifierOpt>();
                }
                dst = optctx.frame_pix_fmts;
                optctx.nb_frame_pix_fmts++;
            }
            else if (String.Compare(po.u.off, "audio_sample_rate") == 0)
            {
                if (optctx.audio_sample_rate == null)
                {
                    optctx.audio_sample_rate = new List<SpecifierOpt>();
                }
                dst = optctx.audio_sample_rate;
                optctx.nb_audio_sample_rate++;
            }
            else if (String.Compare(po.u.off, "audio_channels") == 0)
            {
                if (optctx.audio_channels == null)
                {
                    optctx.audio_channels = new List<SpecifierOpt>();
                }
                dst = optctx.audio_channels;
                optctx.nb_audio_channels++;
            }
            else if (String.Compare(po.u.off, "filters") == 0)
            {
                if (optctx.filters == null)
                {
                    optctx.filters = new List<SpecifierOpt>();
                }
                dst = optctx.filters;
                optctx.nb_filters++;
            }
            else if (String.Compare(po.u.off, "frame_sizes") == 0)
            {
                if (optctx.frame_sizes == null)
                {
                    optctx.frame_sizes = new List<SpecifierOpt>();
                }
                dst = optctx.frame_sizes;
                optctx.nb_frame_sizes++;
            }
            else if (String.Compare(po.u.off, "codec_names") == 0)
            {
                if (optctx.codec_names == null)
                {
                    optctx.codec_names = new List<SpecifierOpt>();
                }
                dst = optctx.codec_names;
                optctx.nb_codec_names++;
            }
            else if (String.Compare(po.u.off, "frame_aspect_ratios") == 0)
            {
                if (optctx.frame_aspect_ratios == null)
                {
                    optctx.frame_aspect_ratios = new List<SpecifierOpt>();
                }
                dst = optctx.frame_aspect_ratios;
                optctx.nb_frame_aspect_ratios++;
            }
            else if (String.Compare(po.u.off, "codec_names") == 0)
            {
                if (optctx.codec_names == null)
                {
                    optctx.codec_names = new List<SpecifierOpt>();
                }
                dst = optctx.codec_names;
                optctx.nb_codec_names++;
            }
            else if (String.Compare(po.u.off, "qscale") == 0)
            {
                if (optctx.qscale == null)
                {
                    optctx.qscale = new List<SpecifierOpt>();
                }
                dst = optctx.qscale;
                optctx.nb_qscale++;
            }
            else if (String.Compare(po.u.off, "max_frames") == 0)
            {
                if (optctx.max_frames == null)
                {
                    optctx.max_frames = new List<SpecifierOpt>();
                }
                dst = optctx.max_frames;
                optctx.nb_max_frames++;
            }
            else if (String.Compare(po.u.off, "start_time") == 0)
            {
                // This field is set here only for OPT_TIME options; without that flag the code
                // falls through to the generic type handling below.
                if ((po.flags & Options.OPT_TIME) > 0)
                {
                    // An argument equal to the invariant text of Int64.MinValue acts as a marker
                    // value and is stored unchanged.
                    if (String.Compare(arg, Int64.MinValue.ToString(CultureInfo.InvariantCulture)) == 0)
                    {
                        optctx.start_time = Int64.MinValue;
                        return 0;
                    }
                    Int64 iStartTime;
                    // Int64.TryParse reads a plain integer, so the stored value is taken as
                    // written and a clock form such as "1:30" fails with -1.
                    if (!Int64.TryParse(arg, NumberStyles.Number, CultureInfo.InvariantCulture, out iStartTime))
                    {
                        Log.E("Parse start_time error");
                        return -1;
                    }

                    optctx.start_time = iStartTime;
                    return 0;
                }
            }
            else if (String.Compare(po.u.off, "recording_time") == 0)
            {
                // Here the Int64.MinValue text is stored as Int64.MaxValue. This check runs
                // whether or not OPT_TIME is set.
                if (String.Compare(arg, Int64.MinValue.ToString(CultureInfo.InvariantCulture)) == 0)
                {
                    optctx.recording_time = Int64.MaxValue;
                    return 0;
                }
                if ((po.flags & Options.OPT_TIME) > 0)
                {
                    Int64 iRecordingTime = 0;
                    if (!Int64.TryParse(arg, NumberStyles.Number, CultureInfo.InvariantCulture, out iRecordingTime))
                    {
                        Log.E("Parse recording_time error");
                        return -1;
                    }
                    optctx.recording_time = iRecordingTime;
                    return 0;
                }
            }
            else if (String.Compare(po.u.off, "stop_time") == 0)
            {
                // Same handling as recording_time: the Int64.MinValue text becomes Int64.MaxValue,
                // and otherwise an OPT_TIME value is read as a plain integer.
                if (String.Compare(arg, Int64.MinValue.ToString(CultureInfo.InvariantCulture)) == 0)
                {
                    optctx.stop_time = Int64.MaxValue;
                    return 0;
                }
                if ((po.flags & Options.OPT_TIME) > 0)
                {
                    Int64 iStopTime = 0;
                    if (!Int64.TryParse(arg, NumberStyles.Number, CultureInfo.InvariantCulture, out iStopTime))
                    {
                        Log.E("Parse stop_time error");
                        return -1;
                    }
                    optctx.stop_time = iStopTime;
                    return 0;
                }
            }
            else if (String.Compare(po.u.off, "format") == 0)
            {
                // The following context fields are set and return at once. The disable and
                // shortest flags become 1 whatever arg says.
                optctx.format = arg;
                return 0;
            }
            else if (String.Compare(po.u.off, "video_disable") == 0)
            {
                optctx.video_disable = 1;
                return 0;
            }
            else if (String.Compare(po.u.off, "audio_disable") == 0)
            {
                optctx.audio_disable = 1;
                return 0;
            }
            else if (String.Compare(po.u.off, "subtitle_disable") == 0)
            {
                optctx.subtitle_disable = 1;
                return 0;
            }
            else if (String.Compare(po.u.off, "shortest") == 0)
            {
                optctx.shortest = 1;
                return 0;
            }

            // so collects the parsed value and, for OPT_SPEC options, the stream specifier; the
            // branches below append it to dst when dst is a list.
            SpecifierOpt so = new SpecifierOpt();
            if ((po.flags & Options.OPT_SPEC) > 0)
            {
                // The specifier is everything after the first colon of the option name, so "c:v"
                // gives "v", "b:a:0" gives "a:0", and a name without a colon gives the empty
                // specifier.
                int p = opt.IndexOf(':');
                if (p < 0)
                {
                    so.specifier = "";
                }
                else
                {
                    so.specifier = opt.Substring(p + 1);
                }
            }

            if ((po.flags & Options.OPT_STRING) > 0)
            {
                string str = arg;
                // A string option whose dst is not a SpecifierOpt list is written to afilters,
                // which requires obj to be a VideoPlayClass.
                if (dst.GetType() == typeof(List<SpecifierOpt>))
                {
                    so.u.str = str;
                    ((List<SpecifierOpt>)dst).Add(so);
                }
                else
                {
                    VideoPlayClass vc = (VideoPlayClass)(obj);
                    vc.afilters = str;
                }
            }
            else if ((po.flags & Options.OPT_BOOL) > 0 || (po.flags & Options.OPT_INT) > 0)
            {
                double num;
                // Booleans and ints are both checked against the Int32 range, with the
                // whole-number test of OPT_INT64. "3000000000" fails the range check and "2.5"
                // fails the whole-number check.
                if (parse_number_or_die(opt, arg, Options.OPT_INT64, Int32.MinValue, Int32.MaxValue, out num, obj) == -1)
                    return -1;
                if (obj == null)
                    return -1;
                // The exact runtime type of obj picks the target object. A VideoConvert takes list
                // values or file_overwrite; a VideoPlayClass takes its own flags by field name.
                if (obj.GetType() == typeof(VideoConvert))
                {
                    if (dst.GetType() == typeof(List<SpecifierOpt>))
                    {
                        so.u.i = Convert.ToInt32(num);
                        ((List<SpecifierOpt>)dst).Add(so);
                    }
                    else if (String.Compare(po.u.off, "file_overwrite") == 0)
                    {
                        VideoConvert vc = (VideoConvert)obj;
                        vc.file_overwrite = Convert.ToInt32(num);
                    }
                }
                else if (obj.GetType() == typeof(VideoPlayClass))
                {
                    VideoPlayClass vc = (VideoPlayClass)obj;
                    // audio_disable and video_disable are tested as separate ifs, while
                    // subtitle_disable, loop and infinite_buffer form one else-if chain.
                    if (String.Compare(po.u.off, "audio_disable") == 0)
                    {
                        vc.audio_disable = Convert.ToInt32(num);
                    }
                    if (String.Compare(po.u.off, "video_disable") == 0)
                    {
                        vc.video_disable = Convert.ToInt32(num);
                    }
                    if (String.Compare(po.u.off, "subtitle_disable") == 0)
                    {
                        vc.subtitle_disable = Convert.ToInt32(num);
                    }
                    else if (String.Compare(po.u.off, "loop") == 0)
                    {
                        vc.loop = Convert.ToInt32(num);
                    }
                    else if (String.Compare(po.u.off, "infinite_buffer") == 0)
                    {
                        vc.infinite_buffer = Convert.ToInt32(num);
                    }
                }
            }
            else if ((po.flags & Options.OPT_INT64) > 0)
            {
                double num;
                if (parse_number_or_die(opt, arg, Options.OPT_INT64, Int64.MinValue, Int64.MaxValue, out num, obj) == -1)
                    return -1;

                // A 64-bit value is stored only when dst is a SpecifierOpt list.
                if (dst.GetType() == typeof(List<SpecifierOpt>))
                {
                    so.u.i64 = Convert.ToInt64(num);
                    ((List<SpecifierOpt>)dst).Add(so);
                }
            }
            else if ((po.flags & Options.OPT_TIME) > 0)
            {
                long us = 0;
                // Time options are parsed as durations, so so.u.i64 holds microseconds; for
                // example "1.5" is stored as 1500000.
                if (parse_time_or_die(opt, arg, 1, out us, obj) == -1)
                    return -1;

                so.u.i64 = us;
                ((List<SpecifierOpt>)dst).Add(so);
            }
            else if ((po.flags & Options.OPT_FLOAT) > 0)
            {
                double num;
                if (parse_number_or_die(opt, arg, Options.OPT_FLOAT, -AVUtil.INFINITY, AVUtil.INFINITY, out num, obj) == -1)
                    return -1;

                so.u.f = (float)num;
                ((List<SpecifierOpt>)dst).Add(so);
            }
            else if ((po.flags & Options.OPT_DOUBLE) != 0)
            {
                double d;
                if (parse_number_or_die(opt, arg, Options.OPT_DOUBLE, -AVUtil.INFINITY, AVUtil.INFINITY, out d, obj) == -1)
                    return -1;

                if (dst.GetType() == typeof(List<SpecifierOpt>))
                {
                    // The double is narrowed to float before it is stored in so.u.dbl.
                    so.u.dbl = (float)d;
                    ((List<SpecifierOpt>)dst).Add(so);
                }
            }
            else if (po.u.func_arg != null)
            {
                // Options with a handler delegate pass the raw text to it, and a negative result
                // is logged with av_err2str and returned.
                int ret = po.u.func_arg(optctx, opt, arg);
                if (ret < 0)
                {
                    Log.E(string.Format("Failed to set value '{0}' for option '{1}': {2}.", arg, opt, AVUtil.av_err2str(ret)));
                    return ret;
                }
            }

            // OPT_EXIT options report -1 after their value has been handled.
            if ((po.flags & Options.OPT_EXIT) > 0)
            {
                Log.E("write_option failed");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Wraps av_parse_time, which writes microseconds into us; us is set to 0 first so it
        /// always holds a value. is_duration chooses between reading a duration and reading a date,
        /// and only that choice changes the wording of the error message.
        /// </summary>
        public static int parse_time_or_die(string context, string timestr, int is_duration, out long us, Object obj)
        {
            us = 0;
            if (AVUtil.av_parse_time(ref us, timestr, is_duration) < 0)
            {
                Log.E(string.Format("Invalid {0} specification for {1}: {2}.", is_duration != 0 ? "duration" : "date", context, timestr));
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Parses numstr with the invariant culture, then checks the range, then the whole-number
        /// rule for OPT_INT64 or OPT_INT, in that order. For example, "1e3" gives 1000 and passes;
        /// "2.5" with OPT_INT64 fails because (Int64)2.5 is 2; "-1" with min 0 fails the range test
        /// first.
        /// </summary>
        public static int parse_number_or_die(string context, string numstr, int type, double min, double max, out double d, Object obj)
        {
            d = 0.0;
            try
            {
                d = Convert.ToDouble(numstr, CultureInfo.InvariantCulture);
            }
            catch (FormatException e)
            {
                Log.E("parse_number_or_die Exception：" + e);
                return -1;
            }
            catch (OverflowException e)
            {
                Log.E("parse_number_or_die Exception：" + e);
                return -1;
            }

            string error = null;
            if (d < min || d > max)
            {
                error = "The value for {0} was {1} which is not within {2} - {3}";
            }
            else if (type == Options.OPT_INT64 && (Int64)d != d)
            {
                error = "Expected int64 for {0} but found {1}";
            }
            else if (type == Options.OPT_INT && (int)d != d)
            {
                error = "Expected int for {0} but found {1}";
            }
            else
            {
                return 0;
            }
            // Each format string uses only the placeholders it needs; min and max are always
            // passed as well.
            Log.E(string.Format(error, context, numstr, min, max));
            return -1;
        }

        /// <summary>
        /// Finds the option whose name equals name up to its first colon, so "c:v" finds "c" while
        /// "co" does not match "codec", because the lengths must be equal. Returns null when the
        /// loop runs to the end of the array.
        /// </summary>
        public static OptionDef find_option(OptionDef[] pos, string name)
        {
            int len = name.IndexOf(':');
            if (len < 0)
                len = name.Length;

            int i = 0;
            OptionDef first_match = pos[i];
            while (i < pos.Length)
            {
                if (string.Compare(name, 0, first_match.name, 0, len) == 0 &&
                        first_match.name.Length == len)
                    break;

                first_match = pos[i++];
            }
            if (i == pos.Length)
            {
                first_match = null;
            }
            return first_match;
        }

        /// <summary>
        /// Processes argv starting at index 1, skipping argv[0]. Each option's value is the argv
        /// entry after it, and the index then moves past it by the count parse_option returns.
        /// </summary>
        public static int parse_options(OptionsContext optctx, int argc, List<string> argv, OptionDef[] options, ParseArgCallback parse_arg_function, object obj)
        {
            int optindex = 1;
            int handleoptions = 1;

            optindex = 1;
            while (optindex < argc)
            {
                string opt = argv[optindex++];

                // The length stands for C's closing NUL: an empty argument or a bare "-" is no
                // option but a file name.
                if (handleoptions > 0 && opt.Length > 1 && opt[0] == '-')
                {
                    // A bare "--" switches option handling off, so every later argument is passed
                    // on as a non-option.
                    if (opt == "--")
                    {
                        handleoptions = 0;
                        continue;
                    }
                    opt = opt.Substring(1);

                    int ret;

                    // For the last argv entry there is no value to pass, so null is given and an
                    // option that requires a value fails.
                    if (optindex >= argc)
                    {
                        if ((ret = parse_option(optctx, opt, null, options, obj)) < 0)
                        {
                            Log.E("error parse_option");
                            return -1;
                        }
                    }
                    else
                    {
                        if ((ret = parse_option(optctx, opt, argv[optindex], options, obj)) < 0)
                        {
                            Log.E("error parse_option");
                            return -1;
                        }
                    }
                    optindex += ret;
                }
                else
                {
                    // The first non-option argument ends the whole parse with the callback's
                    // result. Without a callback, non-options are skipped and parsing goes on.
                    if (parse_arg_function != null)
                        return parse_arg_function(optctx, opt);
                }
            }

            return 0;
        }

        /// <summary>
        /// A null specifier becomes "", which libavformat matches against every stream. The result
        /// is 1 for a match, 0 for no match and negative for a malformed specifier.
        /// </summary>
        public static int check_stream_specifier(ref AVFormatContext s, IntPtr st, string spec)
        {
            if (spec == null)
            {
                spec = "";
            }
            return AVFormatDll.avformat_match_stream_specifier(ref s, st, spec);
        }

        /// <summary>
        /// Same as the overload above, but takes the stream as a marshalled struct instead of a
        /// pointer.
        /// </summary>
        public int check_stream_specifier(ref AVFormatContext s, ref AVStream st, string spec)
        {
            if (spec == null)
            {
                spec = "";
            }
            return AVFormatDll.avformat_match_stream_specifier(ref s, ref st, spec);
        }

        /// <summary>
        /// Returns true only when av_opt_find locates an option whose flags are nonzero. o is the
        /// copied AVOption in that case, and a default struct when nothing is found.
        /// </summary>
        public static bool opt_find(ref System.IntPtr obj, string name, string unit,
              int opt_flags, int search_flags, out AVOption o)
        {
            IntPtr t = AVUtil.av_opt_find(ref obj, name, unit, opt_flags, search_flags);
            if (t != IntPtr.Zero)
            {
                o = (AVOption)Marshal.PtrToStructure(t, typeof(AVOption));
                if (o.flags == 0x0)
                    return false;
            }
            else
            {
                o = new AVOption();
                return false;
            }
            return true;
        }

        //检索选项优先级就近原则，由内而外
        public static IntPtr filter_codec_opts(IntPtr opts, AVCodecID codec_id,
                                               ref AVFormatContext s, IntPtr st, IntPtr codec)
        {
            // The result dictionary starts empty and is built with av_dict_set; the caller owns
            // it. It stays IntPtr.Zero when no entry qualifies.
            IntPtr ret = IntPtr.Zero;
            AVDictionaryEntry t;
            // A context with an output format is treated as encoding, so only encoding parameters
            // are accepted; otherwise only decoding parameters are accepted.
            int flags = s.oformat != IntPtr.Zero ? AVFormatDll.AV_OPT_FLAG_ENCODING_PARAM
                                                : AVFormatDll.AV_OPT_FLAG_DECODING_PARAM;
            char prefix = '\0';
            IntPtr cc = AVCodecDll.avcodec_get_class();

            // With no codec given, the encoder or decoder for codec_id is looked up. If that fails
            // too, no options apply and IntPtr.Zero is returned.
            if (codec == IntPtr.Zero)
                codec = s.oformat != IntPtr.Zero ? AVCodecDll.avcodec_find_encoder(codec_id)
                                        : AVCodecDll.avcodec_find_decoder(codec_id);
            if (codec == IntPtr.Zero)
                return IntPtr.Zero;

            AVCodec c = (AVCodec)Marshal.PtrToStructure(codec, typeof(AVCodec));
            // The media type adds the matching parameter flag and the one-letter prefix used by
            // names such as "ab". Other types keep a '\0' prefix, which no key begins with.
            switch (c.type)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    prefix = 'v';
                    flags |= AVFormatDll.AV_OPT_FLAG_VIDEO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    prefix = 'a';
                    flags |= AVFormatDll.AV_OPT_FLAG_AUDIO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                    prefix = 's';
                    flags |= AVFormatDll.AV_OPT_FLAG_SUBTITLE_PARAM;
                    break;
            }

            // An empty key with AV_DICT_IGNORE_SUFFIX matches every entry, so passing the previous
            // entry back walks the whole dictionary in order.
            IntPtr pt = AVUtil.av_dict_get(opts, "", IntPtr.Zero, AVUtil.AV_DICT_IGNORE_SUFFIX);
            while (pt != IntPtr.Zero)
            {
                t = (AVDictionaryEntry)Marshal.PtrToStructure(pt, typeof(AVDictionaryEntry));
                int ret1;
                int p = t.key.IndexOf(':');
                string suffix = p >= 0 ? t.key.Substring(p) : null;
                StringBuilder str = new StringBuilder(t.key);
                // For a key with a specifier such as "b:v", only the part after the colon is
                // tested against this stream.
                if (p >= 0)
                {
                    //就近原则，由内而外，以输入输出文件数组下标相同为判断依据，替换选项
                    ret1 = check_stream_specifier(ref s, st, suffix.Substring(1));
                    //允许map不相同，不做替换，保留原有指向的选项，如ffmpeg -i sample.mp4 -vcodec1:0_h264 -s900 -thread_queue_size11024 -preset3 -vcodec2:1_aac -acodec-b900 -r100 -i1 -level:v44 -b900 -s222222 -map0:0 -map0:1 mp.mp4
                    if (ret1 == 0)
                    {
                        pt = AVUtil.av_dict_get(opts, "", pt, AVUtil.AV_DICT_IGNORE_SUFFIX);
                        continue;
                    }
                    else if (ret1 == 1)
                        str[p] = '\0';
                    else
                        return IntPtr.Zero;
                }
                t.key = str.ToString();
                // A key is kept when the generic codec class or the codec's private class knows
                // it. Failing that, a key starting with the media prefix is kept without the
                // prefix when the rest is a generic codec option, so "ab" for an audio codec is
                // stored as "b".
                if (AVUtil.av_opt_find(cc, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero ||
                (codec != IntPtr.Zero && c.priv_class != IntPtr.Zero &&
                 AVUtil.av_opt_find(c.priv_class, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero))
                    AVUtil.av_dict_set(ref ret, t.key, t.value, 0);
                else if (str[0] == prefix &&
                         AVUtil.av_opt_find(cc, t.key.Substring(1), null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero)
                    AVUtil.av_dict_set(ref ret, t.key.Substring(1), t.value, 0);

                if (suffix != null)
                {
                    str = new StringBuilder(suffix);
                    str[0] = ':';
                }
                pt = AVUtil.av_dict_get(opts, "", pt, AVUtil.AV_DICT_IGNORE_SUFFIX);
            }
            return ret;
        }

        // Example simple filtergraph (-filter/-vf/-af)
        public int init_simple_filtergraph(InputStream ist, OutputStream ost, out FilterGraph fg)
        {
            // Builds a graph with exactly one input fed by ist and one output feeding ost, linking
            // both ends in each direction. The graph is appended to filtergraphs, and its index is
            // the graph count before this one was added.
            fg = new FilterGraph();
            if (fg == null)
            {
                Log.E("init_simple_filtergraph failed");
                return -1;
            }
            fg.index = nb_filtergraphs;

            if (fg.outputs == null)
            {
                fg.outputs = new List<OutputFilter>();
            }
            OutputFilter ofilter = new OutputFilter();
            if (ofilter == null)
            {
                Log.E("init_simple_filtergraph failed");
                return -1;
            }
            fg.outputs.Add(ofilter);
            fg.nb_outputs++;
            // The output filter and the stream point at each other, so later steps can reach the
            // graph from ost.filter.
            fg.outputs[0].ost = ost;
            fg.outputs[0].graph = fg;

            ost.filter = fg.outputs[0];
            if (fg.inputs == null)
            {
                fg.inputs = new List<InputFilter>();
            }
            InputFilter ifilter = new InputFilter();
            if (ifilter == null)
            {
                Log.E("init_simple_filtergraph failed");
                return -1;
            }
            fg.inputs.Add(ifilter);
            fg.nb_inputs++;
            fg.inputs[0].ist = ist;
            fg.inputs[0].graph = fg;

            if (ist.filters == null)
            {
                ist.filters = new List<InputFilter>();
            }
            // The stream keeps its input filters in a list, since one input stream can feed
            // several graphs.
            ist.filters.Add(fg.inputs[0]);
            ist.nb_filters++;

            if (filtergraphs == null)
            {
                filtergraphs = new List<FilterGraph>();
            }
            filtergraphs.Add(fg);
            nb_filtergraphs++;

            return 0;
        }

        /// <summary>
        /// Parses the graph's filter text, connects its open inputs and outputs, and configures it.
        /// A graph whose bgraph is still false counts as simple on this call, and bgraph is then
        /// set to true, so a later call on the same FilterGraph takes the other path. Returns 0 or
        /// a negative error code.
        /// </summary>
        public int configure_filtergraph(FilterGraph fg)
        {
            IntPtr curinout = IntPtr.Zero;
            IntPtr inout = IntPtr.Zero;
            IntPtr node;

            bool simple;
            if (fg.bgraph)
            {
                simple = false;
            }
            else
            {
                simple = true;
            }

            bool dupIndex = (simple) != false;
            // With no graph_desc, the filter text comes from the single output stream's own
            // avfilter string; that case also gets the stream-specific graph options and the
            // one-input, one-output check.
            bool filterIsNull = (string.IsNullOrEmpty(fg.graph_desc) == true) ? true : false;
            string filterStr = filterIsNull ? fg.outputs[0].ost.avfilter : fg.graph_desc;

            IntPtr graph;
            int ret;
            if ((graph = AVFilterDll.avfilter_graph_alloc()) == IntPtr.Zero)
                return AVError.ENOMEM;

            fg.graph = graph;
            fg.bgraph = true;

            if (filterIsNull)
            {
                OutputStream ost = fg.outputs[0].ost;
                string tmp;
                IntPtr e = IntPtr.Zero;

                {
                    // Scaler flags are passed in hexadecimal, so sws_flags 4 becomes "flags=0x4".
                    tmp = "flags=0x" + ((uint)ost.sws_flags).ToString("x", CultureInfo.InvariantCulture);
                    AVUtil.av_opt_set(fg.graph, "scale_sws_opts", tmp, 0);
                }

                {
                    tmp = "";

                    // Every resampler option is joined as "key=value:", so keys a and b give
                    // "a=1:b=2:", including the trailing colon.
                    while ((e = AVUtil.av_dict_get(ost.swr_opts, "", e, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
                    {
                        AVDictionaryEntry av = (AVDictionaryEntry)Marshal.PtrToStructure(e, typeof(AVDictionaryEntry));
                        tmp += string.Format("{0}={1}:", av.key, av.value);
                    }
                    AVUtil.av_opt_set(fg.graph, "aresample_swr_opts", tmp, 0);
                }

                {
                    tmp = "";
                    e = IntPtr.Zero;
                    while ((e = AVUtil.av_dict_get(fg.outputs[0].ost.resample_opts, "", e, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
                    {
                        AVDictionaryEntry av = (AVDictionaryEntry)Marshal.PtrToStructure(e, typeof(AVDictionaryEntry));
                        tmp += string.Format("{0}={1}:", av.key, av.value);
                    }
                    AVUtil.av_opt_set(fg.graph, "resample_lavr_opts", tmp, 0);
                }

                {
                    // Only the encoder's "threads" entry is copied onto the graph, and only when
                    // it is present.
                    e = AVUtil.av_dict_get(ost.encoder_opts, "threads", IntPtr.Zero, 0);
                    if (e != IntPtr.Zero)
                    {
                        AVDictionaryEntry av = (AVDictionaryEntry)Marshal.PtrToStructure(e, typeof(AVDictionaryEntry));
                        AVUtil.av_opt_set(fg.graph, "threads", av.value, 0);
                    }
                }
            }

            byte[] chars = Encoding.UTF8.GetBytes(filterStr); //转为字节数组
            // On success inout lists the graph's unconnected inputs and curinout its unconnected
            // outputs; each list is marshalled below to walk its next links.
            if ((ret = AVFilterDll.avfilter_graph_parse2(fg.graph, chars, out inout, out curinout)) < 0)
            {
                Log.E("avfilter_graph_parse2 error:" + filterStr);
                return ret;
            }

            AVFilterInOut cur, currInOut, nodeInOut;
            if (inout != IntPtr.Zero)
            {
                cur = (AVFilterInOut)Marshal.PtrToStructure(inout, typeof(AVFilterInOut));
            }
            else
            {
                cur = new AVFilterInOut();
            }
            if (curinout != IntPtr.Zero)
            {
                currInOut = (AVFilterInOut)Marshal.PtrToStructure(curinout, typeof(AVFilterInOut));
            }
            else
            {
                currInOut = new AVFilterInOut();
            }

            if (filterIsNull) //检查单一输入输出
            {
                // A graph built from a stream's own filter text must have exactly one open input
                // and one open output; otherwise both lists are freed and EINVAL is returned.
                if (inout == IntPtr.Zero || cur.next != IntPtr.Zero ||
                    curinout == IntPtr.Zero || currInOut.next != IntPtr.Zero)
                {
                    Log.E(string.Format("Simple filtergraph '{0}' does not have " +
                                            "exactly one input and output.", filterStr));
                    AVFilterDll.avfilter_inout_free(ref inout);
                    AVFilterDll.avfilter_inout_free(ref curinout);
                    return AVError.EINVAL;
                }
            }

            node = inout;
            nodeInOut = cur;
            //input初始化
            while (!filterIsNull && simple && node != IntPtr.Zero)
            {
                if ((init_input_filter(fg, ref nodeInOut)) == -1)
                {
                    AVFilterDll.avfilter_inout_free(ref inout);
                    AVFilterDll.avfilter_inout_free(ref curinout);
                    return -1;
                }
                node = nodeInOut.next;
                if (node != IntPtr.Zero)
                {
                    nodeInOut = (AVFilterInOut)Marshal.PtrToStructure(node, typeof(AVFilterInOut));
                }
            }

            node = inout;
            nodeInOut = cur;
            int inputI = 0;
            //input配置
            while (node != IntPtr.Zero)
            {
                // Open inputs are paired with fg.inputs by position, so fg.inputs must hold at
                // least as many entries as the parsed graph has open inputs.
                if ((ret = configure_input_filter(fg, fg.inputs[inputI], ref nodeInOut)) < 0)
                {
                    AVFilterDll.avfilter_inout_free(ref inout);
                    AVFilterDll.avfilter_inout_free(ref curinout);
                    return ret;
                }
                node = nodeInOut.next;
                if (node != IntPtr.Zero)
                {
                    nodeInOut = (AVFilterInOut)Marshal.PtrToStructure(node, typeof(AVFilterInOut));
                }
                inputI++;
            }
            AVFilterDll.avfilter_inout_free(ref inout);

            // Outputs are configured and the graph finalized when the filter text came from the
            // stream or when the graph was already marked by an earlier call.
            if ((!dupIndex) || filterIsNull)
            {
                node = curinout;
                nodeInOut = currInOut;
                int outputI = 0;
                //output配置
                while (node != IntPtr.Zero)
                {
                    // Open outputs are paired with fg.outputs by position, and each is handed to
                    // configure_output_filter.
                    if ((ret = configure_output_filter(fg, fg.outputs[outputI], ref nodeInOut)) < 0)
                    {
                        AVFilterDll.avfilter_inout_free(ref curinout);
                        return ret;
                    }
                    node = nodeInOut.next;
                    if (node != IntPtr.Zero)
                    {
                        nodeInOut = (AVFilterInOut)Marshal.PtrToStructure(node, typeof(AVFilterInOut));
                    }
                    outputI++;
                }
                AVFilterDll.avfilter_inout_free(ref curinout);
                if ((ret = AVFilterDll.avfilter_graph_config(fg.graph, IntPtr.Zero)) < 0)
                {
                    Log.E("avfilter_graph_config error:" + AVUtil.av_err2str(ret));
                    return ret;
                }
            }
            else //不变，用于重新配置滤镜链接
            {
                // For a graph_desc graph on its first call, each open output becomes a new
                // OutputFilter holding the native pointer in out_tmp, and the graph is not
                // configured yet.
                node = curinout;
                nodeInOut = currInOut;

                while (node != IntPtr.Zero)
                {
                    if (fg.outputs == null)
                    {
                        fg.outputs = new List<OutputFilter>();
                    }
                    OutputFilter fil = new OutputFilter();
                    if (fil == null)
                    {
                        Log.E("OutputFilter init failed");
                        return -1;
                    }
                    fg.outputs.Add(fil);
                    fg.nb_outputs++;

                    fg.outputs[fg.nb_outputs - 1].graph = fg;
                    fg.outputs[fg.nb_outputs - 1].out_tmp = node;
                    AVFilterInOut cio = nodeInOut;
                    // next is cleared in a copy that is written back to native memory, so each
                    // out_tmp holds a one-element list.
                    cio.next = IntPtr.Zero;
                    Marshal.StructureToPtr(cio, fg.outputs[fg.nb_outputs - 1].out_tmp, true);

                    node = nodeInOut.next;
                    if (node != IntPtr.Zero)
                    {
                        nodeInOut = (AVFilterInOut)Marshal.PtrToStructure(node, typeof(AVFilterInOut));
                    }
                }
            }

            fg.reconfiguration = 1;
            // Outputs without an OutputStream are skipped. For audio encoders without variable
            // frame size, the buffer sink is set to the encoder's frame_size; for example 1024
            // makes it deliver frames of 1024 samples.
            for (int i = 0; i < fg.nb_outputs; i++)
            {
                OutputStream ost = fg.outputs[i].ost;

                if (ost != null)
                {
                    AVCodecContext av = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                    AVCodec c = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                    if (c.type == AVMediaType.AVMEDIA_TYPE_AUDIO && ((c.capabilities & AVCodecDll.AV_CODEC_CAP_VARIABLE_FRAME_SIZE) == 0))
                    {
                        AVFilterDll.av_buffersink_set_frame_size(ost.filter.filter, (uint)av.frame_size);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Names a filter link as the filter's name, adding ":" and the pad name when the filter
        /// has more than one pad on that side. A nonzero in1 means the input side and sets
        /// InputFilter.name; zero sets OutputFilter.name.
        /// </summary>
        private void DESCRIBE_FILTER_LINK(object iofilter, ref AVFilterInOut inout, int in1)
        {
            AVFilterContext ctx = (AVFilterContext)Marshal.PtrToStructure(inout.filter_ctx, typeof(AVFilterContext));
            IntPtr pads = (in1 != 0) ? ctx.input_pads : ctx.output_pads;
            uint num_pads = (in1 != 0) ? ctx.nb_inputs : ctx.nb_outputs;

            AVFilter av = (AVFilter)Marshal.PtrToStructure(ctx.filter, typeof(AVFilter));
            string name = Marshal.PtrToStringAnsi(av.name);

            if (num_pads > 1)
                name = name + ":" + Marshal.PtrToStringAnsi(AVFilterDll.avfilter_pad_get_name(pads, inout.pad_idx));

            if (in1 == 0)
            {
                OutputFilter ofilter = (OutputFilter)iofilter;
                ofilter.name = name;
            }
            else
            {
                InputFilter ifilter = (InputFilter)iofilter;
                ifilter.name = name;
            }
        }

        /// <summary>
        /// Names the output filter, then picks the video or audio setup from the media type of the
        /// open output pad. Any other type returns -1.
        /// </summary>
        public int configure_output_filter(FilterGraph fg, OutputFilter ofilter, ref AVFilterInOut out1)
        {
            ofilter.name = null;
            DESCRIBE_FILTER_LINK(ofilter, ref out1, 0);
            AVFilterContext f = (AVFilterContext)Marshal.PtrToStructure(out1.filter_ctx, typeof(AVFilterContext));
            switch (AVFilterDll.avfilter_pad_get_type(f.output_pads, out1.pad_idx))
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    return configure_output_video_filter(fg, ofilter, ref out1);
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    return configure_output_audio_filter(fg, ofilter, ref out1);
                default:
                    Log.E("configure_output_filter Assertion failed");
                    return -1;
            }
        }
    }
}

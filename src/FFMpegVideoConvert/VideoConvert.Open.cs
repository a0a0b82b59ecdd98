/*
 * Opens input media files through libavformat and builds the output streams of the output file
 * currently being opened. open_input_file turns a file's option group into demuxer options, then
 * opens, probes and seeks the file. It hands the streams to add_input_streams and appends an
 * InputFile whose ist_index points at the first of those streams. new_video_stream and
 * new_audio_stream build on new_output_stream, which creates the native stream in the last output
 * file, picks the encoder and applies the shared per-stream options. Native structs are edited as
 * managed copies and take effect only once written back with StructureToPtr.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Opening the input files and creating the output streams, with the per-stream options of
    /// the argument list.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>AV_CODEC_FLAG_QSCALE, AV_CODEC_FLAG_GLOBAL_HEADER and FF_QP2LAMBDA.</summary>
        private const int CODEC_FLAG_QSCALE = 0x0002, CODEC_FLAG_GLOBAL_HEADER = 1 << 22, FF_QP2LAMBDA = 118;

        /// <summary>
        /// Opens one input file with the options of its group: reads its stream parameters, seeks
        /// to -ss, and adds an InputStream for each of its streams.
        /// </summary>
        private int open_input_file(OptionsContext o, string filename)
        {
            // Stays zero when no -f was given, so avformat_open_input probes the format itself.
            IntPtr file_iformat = IntPtr.Zero;
            if (o.format != null && (file_iformat = AVFormatDll.av_find_input_format(o.format)) == IntPtr.Zero)
            {
                error = string.Format("Unknown input format: '{0}'", o.format);
                return AVError.EINVAL;
            }
            // "-" is mapped to the pipe protocol so the input is read from standard input.
            if (filename == "-")
                filename = "pipe:";
            IntPtr ic = AVFormatDll.avformat_alloc_context();
            if (ic == IntPtr.Zero)
                return AVError.ENOMEM;
            // Only the last -ar, -s and -pix_fmt of the group is used, indexed by its nb_ counter;
            // "-ar 44100 -ar 48000" gives the demuxer sample_rate 48000.
            if (o.nb_audio_sample_rate != 0)
                AVUtil.av_dict_set_int(ref o.g.format_opts, "sample_rate", o.audio_sample_rate[o.nb_audio_sample_rate - 1].u.i, 0);
            if (o.nb_frame_sizes != 0)
                AVUtil.av_dict_set(ref o.g.format_opts, "video_size", o.frame_sizes[o.nb_frame_sizes - 1].u.str, 0);
            if (o.nb_frame_pix_fmts != 0)
                AVUtil.av_dict_set(ref o.g.format_opts, "pixel_format", o.frame_pix_fmts[o.nb_frame_pix_fmts - 1].u.str, 0);
            // The interrupt callback is written into the native context before opening, so the
            // open and later reads can be interrupted.
            AVFormatContext s = (AVFormatContext)Marshal.PtrToStructure(ic, typeof(AVFormatContext));
            s.interrupt_callback = int_cb;
            Marshal.StructureToPtr(s, ic, false);

            // scan_all_pmts=1 is added only when the user did not set it, and it is deleted again
            // after opening so it is not left in format_opts.
            bool scan_all_pmts_set = false;
            if (AVUtil.av_dict_get(o.g.format_opts, "scan_all_pmts", IntPtr.Zero, (int)AV_DICT.AV_DICT_MATCH_CASE) == IntPtr.Zero)
            {
                AVUtil.av_dict_set(ref o.g.format_opts, "scan_all_pmts", "1", AVDictFlags.AV_DICT_DONT_OVERWRITE);
                scan_all_pmts_set = true;
            }
            int err = AVFormatDll.avformat_open_input(ref ic, filename, file_iformat, ref o.g.format_opts);
            if (err < 0)
            {
                error = string.Format("Could not open the input file {0}: {1}", filename, AVUtil.av_err2str(err));
                Log.E(error);
                return err;
            }
            if (scan_all_pmts_set)
                AVUtil.av_dict_set(ref o.g.format_opts, "scan_all_pmts", null, (int)AV_DICT.AV_DICT_MATCH_CASE);
            // Options also given to the codecs are not the demuxer's to use.
            IntPtr e = IntPtr.Zero;
            // Setting a key to null deletes it, so each codec option name is removed from the
            // demuxer dictionary.
            while ((e = AVUtil.av_dict_get(o.g.codec_opts, "", e, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
                AVUtil.av_dict_set(ref o.g.format_opts, ((AVDictionaryEntry)Marshal.PtrToStructure(e, typeof(AVDictionaryEntry))).key, null, 0);
            // After opening, format_opts keeps only the entries the demuxer did not consume, so
            // leftovers are checked here and fail the open.
            if (assert_avoptions(o.g.format_opts) == -1)
            {
                AVFormatDll.avformat_close_input(ref ic);
                return AVError.EINVAL;
            }

            // Reread because opening filled in the native context, which leaves the copy taken
            // before it stale.
            s = (AVFormatContext)Marshal.PtrToStructure(ic, typeof(AVFormatContext));
            IntPtr[] opts = setup_find_stream_info_opts(ref s, o.g.codec_opts);
            // The per-stream option dictionaries are freed whatever the probe returns, and s is
            // then reread to see any streams the probe added.
            int ret = CommonClass.Lock_Avformat_Find_Stream_Info(ic, opts);
            if (opts != null)
                for (int i = 0; i < opts.Length; i++)
                    AVUtil.av_dict_free(ref opts[i]);
            s = (AVFormatContext)Marshal.PtrToStructure(ic, typeof(AVFormatContext));
            if (ret < 0)
            {
                Log.E(string.Format("{0}: could not find codec parameters", filename));
                // A failed probe is fatal only when the file has no stream at all; otherwise it is
                // logged and the partial parameters are used.
                if (s.nb_streams == 0)
                {
                    error = string.Format("The input file {0} has no readable streams: {1}", filename, AVUtil.av_err2str(ret));
                    AVFormatDll.avformat_close_input(ref ic);
                    return ret;
                }
            }
            // The streams' codec contexts (AVStream.codec) may have been made before the
            // parameters were found: they take the parameters found now.
            IntPtr[] streams = new IntPtr[s.nb_streams];
            // The pointer array is copied only when there is at least one stream.
            if (streams.Length > 0)
                Marshal.Copy(s.streams, streams, 0, streams.Length);
            foreach (IntPtr p in streams)
            {
                AVStream st = (AVStream)Marshal.PtrToStructure(p, typeof(AVStream));
                AVCodecDll.avcodec_parameters_to_context(st.codec, st.codecpar);
            }

            // long.MinValue marks an unset time. The target is -ss plus the container start, so
            // -ss 2 s (2,000,000 us) with a start of 1,400,000 gives 3,400,000, logged as 3.400.
            long timestamp = o.start_time == long.MinValue ? 0 : o.start_time;
            if (s.start_time != long.MinValue)
                timestamp += s.start_time;
            // Stream index -1 means AV_TIME_BASE units, and a max_ts of timestamp lands the seek
            // at or before the target; a failed seek is only logged.
            if (o.start_time != long.MinValue && AVFormatDll.avformat_seek_file(ic, -1, long.MinValue, timestamp, timestamp, 0) < 0)
                Log.E(string.Format("{0}: could not seek to position {1:0.000}", filename, (double)timestamp / AVUtil.AV_TIME_BASE));

            if (add_input_streams(o, ref s) < 0)
            {
                error = string.Format("Could not set up the streams of {0}.", filename);
                AVFormatDll.avformat_close_input(ref ic);
                return -1;
            }
            // nb_input_files is read before it is incremented, so the dump labels the file with
            // its zero-based index.
            AVFormatDll.av_dump_format(ic, nb_input_files, filename, 0);

            InputFile f = new InputFile();
            f.ctx = ic;
            // This relies on add_input_streams having just appended one InputStream per stream;
            // with 3 streams before and a 2-stream file, nb_input_streams is 5 and ist_index is 3.
            f.ist_index = nb_input_streams - (int)s.nb_streams;
            f.start_time = o.start_time;
            f.recording_time = o.recording_time;
            f.input_ts_offset = o.input_ts_offset;
            // Without copy_ts the start timestamp is subtracted; with no -ss, no -itsoffset and a
            // file start of 1,400,000, ts_offset is -1,400,000, moving the file to start at zero.
            f.ts_offset = o.input_ts_offset - (copy_ts != 0 ? 0 : timestamp);
            f.nb_streams = (int)s.nb_streams;
            f.rate_emu = o.rate_emu;
            f.accurate_seek = o.accurate_seek;
            if (input_files == null)
                input_files = new List<InputFile>();
            input_files.Add(f);
            nb_input_files++;
            return 0;
        }

        /// <summary>The last entry of a per-stream option list whose specifier matches the stream (null: none); -1 on a bad specifier.</summary>
        private int match_per_stream_opt(List<SpecifierOpt> list, ref AVFormatContext oc, IntPtr st, out SpecifierOpt so)
        {
            // With no list, 0 is returned and so stays null, meaning the default applies.
            so = null;
            if (list == null)
                return 0;
            // Every entry is checked and later matches overwrite earlier ones; for a video stream,
            // "-q:v 3 -q 5" yields 5.
            foreach (SpecifierOpt opt in list)
            {
                int ret = check_stream_specifier(ref oc, st, opt.specifier);
                if (ret > 0)
                    so = opt;
                else if (ret < 0)
                {
                    // An invalid specifier fails the whole lookup, even after an earlier entry
                    // matched.
                    Log.E(string.Format("Invalid stream specifier: {0}.", opt.specifier));
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Adds a stream of the type to the output file being opened (oc, whose stream list is
        /// updated) and its OutputStream: encoder (or stream copy), encoder options, -frames and
        /// -q, and the input stream it is made from.
        /// </summary>
        private int new_output_stream(OptionsContext o, ref AVFormatContext oc, AVMediaType type, int source_index, out OutputStream ost)
        {
            ost = null;
            // The stream goes into the last entry of output_files, so that file must already be
            // added before this is called.
            IntPtr ctx = output_files[nb_output_files - 1].ctx;
            IntPtr st = AVFormatDll.avformat_new_stream(ctx, IntPtr.Zero);
            if (st == IntPtr.Zero)
            {
                Log.E("Could not alloc stream.");
                return -1;
            }
            // Adding a stream grows the native stream array, so the caller's copy of oc is
            // refreshed; ost.index is then the new stream's position.
            AVFormatContext now = (AVFormatContext)Marshal.PtrToStructure(ctx, typeof(AVFormatContext));
            oc.nb_streams = now.nb_streams;
            oc.streams = now.streams;

            ost = new OutputStream();
            if (output_streams == null)
                output_streams = new List<OutputStream>();
            output_streams.Add(ost);
            nb_output_streams++;
            ost.file_index = nb_output_files - 1;
            ost.index = (int)oc.nb_streams - 1;
            ost.st = st;

            AVStream sts = (AVStream)Marshal.PtrToStructure(st, typeof(AVStream));
            // The stream specifiers of the options look at codecpar's codec_type (its first field).
            Marshal.WriteInt32(sts.codecpar, 0, (int)type);
            AVCodecContext stcodec = (AVCodecContext)Marshal.PtrToStructure(sts.codec, typeof(AVCodecContext));
            stcodec.codec_type = type;
            // The managed copy of the stream codec context is written back only if an encoder
            // could be chosen.
            if (choose_encoder(o, ref oc, ost, ref stcodec) == -1)
                return -1;
            Marshal.StructureToPtr(stcodec, sts.codec, false);

            ost.enc_ctx = AVCodecDll.avcodec_alloc_context3(ost.enc);
            if (ost.enc_ctx == IntPtr.Zero)
            {
                Log.E("Error allocating the encoding context.");
                return -1;
            }
            AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            enc.codec_type = type;
            // The encoder's codec id filters the codec options only when an encoder was chosen;
            // otherwise AV_CODEC_ID_NONE is passed.
            ost.encoder_opts = filter_codec_opts(o.g.codec_opts, ost.enc != IntPtr.Zero ? enc.codec_id : AVCodecID.AV_CODEC_ID_NONE, ref oc, ref sts, ost.enc);

            SpecifierOpt so;
            // long.MaxValue stands for no -frames limit.
            ost.max_frames = long.MaxValue;
            if (match_per_stream_opt(o.max_frames, ref oc, st, out so) < 0)
                return -1;
            if (so != null)
                ost.max_frames = so.u.i64;
            if (match_per_stream_opt(o.qscale, ref oc, st, out so) < 0)
                return -1;
            // A negative -q leaves quality scale off. Otherwise the value is scaled by
            // FF_QP2LAMBDA and truncated: -q 2 gives 236 and -q 2.5 gives 295.
            if (so != null && so.u.dbl >= 0)
            {
                enc.flags |= CODEC_FLAG_QSCALE;
                enc.global_quality = (int)(FF_QP2LAMBDA * so.u.dbl);
            }
            AVOutputFormat ofmt = (AVOutputFormat)Marshal.PtrToStructure(oc.oformat, typeof(AVOutputFormat));
            // Formats that need global headers make the encoder put its headers in extradata.
            if ((ofmt.flags & AVFormat.AVFMT_GLOBALHEADER) != 0)
                enc.flags |= CODEC_FLAG_GLOBAL_HEADER;
            // All edits to enc reach the native context only here.
            Marshal.StructureToPtr(enc, ost.enc_ctx, false);

            ost.sws_flags = Defines.SWS_BICUBIC;
            AVUtil.av_dict_copy(ref ost.swr_opts, o.g.swr_opts, 0);
            AVUtil.av_dict_copy(ref ost.resample_opts, o.g.resample_opts, 0);
            ost.copy_prior_start = -1;
            ost.source_index = source_index;
            // A negative source_index means no input stream feeds this output; otherwise the
            // source is marked as used by clearing its discard and applying the user's discard
            // setting to its stream.
            if (source_index >= 0)
            {
                InputStream ist = input_streams[source_index];
                ost.sync_ist = ist;
                ist.discard = 0;
                ist.st.discard = (AVDiscard)ist.user_set_discard;
            }
            // long.MinValue marks that no packet has been muxed yet.
            ost.last_mux_dts = long.MinValue;
            return 0;
        }

        /// <summary>A video output stream: -r, -aspect, -filter, and unless copied -s, -pix_fmt and its filter string.</summary>
        private int new_video_stream(OptionsContext o, ref AVFormatContext oc, int source_index, out OutputStream ost)
        {
            if (new_output_stream(o, ref oc, AVMediaType.AVMEDIA_TYPE_VIDEO, source_index, out ost) == -1)
                return -1;
            SpecifierOpt so;
            if (match_per_stream_opt(o.frame_rates, ref oc, ost.st, out so) < 0)
                return -1;
            // A frame rate such as "25" or "30000/1001" is parsed into ost.frame_rate.
            if (so != null && AVUtil.av_parse_video_rate(ref ost.frame_rate, so.u.str) < 0)
            {
                error = string.Format("Invalid framerate value: {0}", so.u.str);
                return -1;
            }
            if (match_per_stream_opt(o.frame_aspect_ratios, ref oc, ost.st, out so) < 0)
                return -1;
            if (so != null)
            {
                AVRational q = new AVRational();
                // The ratio is limited to 255 and both parts must be positive, so "16:9" gives
                // 16/9 while "0:1" is rejected.
                if (AVUtil.av_parse_ratio(ref q, so.u.str, 255, 0, IntPtr.Zero) < 0 || q.num <= 0 || q.den <= 0)
                {
                    error = string.Format("Invalid aspect ratio: {0}", so.u.str);
                    return -1;
                }
                ost.frame_aspect_ratio = q;
            }
            if (match_per_stream_opt(o.filters, ref oc, ost.st, out so) < 0)
                return -1;
            if (so != null)
                ost.filters = so.u.str;
            // Size, pixel format and filter string apply only to encoded streams; a copied stream
            // only has its filter options checked.
            if (ost.stream_copy == 0)
            {
                AVCodecContext video_enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                if (match_per_stream_opt(o.frame_sizes, ref oc, ost.st, out so) < 0)
                    return -1;
                // The parsed size goes straight into the managed copy and reaches the encoder at
                // the write-back below.
                if (so != null && AVUtil.av_parse_video_size(ref video_enc.width, ref video_enc.height, so.u.str) < 0)
                {
                    error = string.Format("Invalid frame size: {0}.", so.u.str);
                    return -1;
                }
                video_enc.bits_per_raw_sample = frame_bits_per_raw_sample;
                if (match_per_stream_opt(o.frame_pix_fmts, ref oc, ost.st, out so) < 0)
                    return -1;
                string frame_pix_fmt = so != null ? so.u.str : null;
                // A leading "+" sets keep_pix_fmt. "+yuv420p" keeps the flag and requests yuv420p,
                // while a bare "+" sets only the flag.
                if (frame_pix_fmt != null && frame_pix_fmt.StartsWith("+", StringComparison.Ordinal))
                {
                    ost.keep_pix_fmt = 1;
                    frame_pix_fmt = frame_pix_fmt.Length > 1 ? frame_pix_fmt.Substring(1) : null;
                }
                // The assignment in the condition stores the format only when it is known; an
                // unknown name returns before any write-back.
                if (frame_pix_fmt != null && (video_enc.pix_fmt = AVUtil.av_get_pix_fmt(frame_pix_fmt)) == AVPixelFormat.AV_PIX_FMT_NONE)
                {
                    error = string.Format("Unknown pixel format requested: {0}.", frame_pix_fmt);
                    return -1;
                }
                // The encoder context is written back before the filter string is built.
                Marshal.StructureToPtr(video_enc, ost.enc_ctx, false);
                ost.top_field_first = -1;
                // A missing filter string counts as failure, the same as -1.
                if (get_ost_filters(o, ref oc, ost, out ost.avfilter) == -1 || ost.avfilter == null)
                    return -1;
            }
            else if (check_streamcopy_filters(o, ref oc, ost, AVMediaType.AVMEDIA_TYPE_VIDEO) == -1)
                return -1;
            return 0;
        }

        /// <summary>An audio output stream: -filter, and unless copied -ac, -ar and its filter string.</summary>
        private int new_audio_stream(OptionsContext o, ref AVFormatContext oc, int source_index, out OutputStream ost)
        {
            // Same flow as the video case, with -ac and -ar as the per-stream settings.
            if (new_output_stream(o, ref oc, AVMediaType.AVMEDIA_TYPE_AUDIO, source_index, out ost) == -1)
                return -1;
            SpecifierOpt so;
            if (match_per_stream_opt(o.filters, ref oc, ost.st, out so) < 0)
                return -1;
            if (so != null)
                ost.filters = so.u.str;
            if (ost.stream_copy == 0)
            {
                AVCodecContext audio_enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                if (match_per_stream_opt(o.audio_channels, ref oc, ost.st, out so) < 0)
                    return -1;
                // The last matching -ac and -ar values are written into the managed copy and reach
                // the encoder with the write-back below.
                if (so != null)
                    audio_enc.channels = so.u.i;
                if (match_per_stream_opt(o.audio_sample_rate, ref oc, ost.st, out so) < 0)
                    return -1;
                if (so != null)
                    audio_enc.sample_rate = so.u.i;
                Marshal.StructureToPtr(audio_enc, ost.enc_ctx, false);
                if (get_ost_filters(o, ref oc, ost, out ost.avfilter) == -1 || ost.avfilter == null)
                    return -1;
            }
            else if (check_streamcopy_filters(o, ref oc, ost, AVMediaType.AVMEDIA_TYPE_AUDIO) == -1)
                return -1;
            return 0;
        }

        /// <summary>-vol: the audio volume in percent (audio_volume; 100 leaves it unchanged).</summary>
        private int opt_vol(OptionsContext o, string opt, string arg)
        {
            // Only whole numbers are accepted: "150" is stored, while "1.5" fails and returns
            // EINVAL.
            if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out audio_volume))
            {
                error = string.Format("Invalid volume: {0}", arg);
                return AVError.EINVAL;
            }
            return 0;
        }

        /// <summary>
        /// -channel_layout: the layout goes to the encoder options, and its channel count to -ac
        /// for the same streams.
        /// </summary>
        private int opt_channel_layout(OptionsContext o, string opt, string arg)
        {
            // A result of 0 means the name is not a known layout.
            ulong layout = AVUtil.av_get_channel_layout(arg);
            if (layout == 0)
            {
                error = string.Format("Unknown channel layout: {0}", arg);
                Log.E(error);
                return AVError.EINVAL;
            }
            // The layout mask is passed on as decimal text to the default option handling.
            int ret = opt_default_new(o, opt, layout.ToString(CultureInfo.InvariantCulture));
            if (ret < 0)
                return ret;
            // The stream specifier suffix is kept, so "channel_layout:a:0" sets "ac:a:0"; "stereo"
            // has 2 channels and yields -ac 2 for the same streams.
            int colon = opt.IndexOf(':');
            string ac = "ac" + (colon >= 0 ? opt.Substring(colon) : "");
            return parse_option(o, ac, AVUtil.av_get_channel_layout_nb_channels(layout).ToString(CultureInfo.InvariantCulture), options, this);
        }
    }
}

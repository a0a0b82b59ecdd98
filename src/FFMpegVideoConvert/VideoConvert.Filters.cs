/*
 * Builds the FFmpeg filter chains that connect decoded input streams to encoders, using
 * libavfilter calls made through P/Invoke. On the input side, init_input_filter binds each open
 * input pad of a parsed graph to an input stream and registers an InputFilter for it.
 * configure_input_filter then uses that stream to build a buffer source, followed by optional
 * resample, volume and trim filters, and links the result into the pad. On the output side, the
 * open output pad is extended with scale, format, subtitle, channel-mapping, aformat, apad and
 * trim filters as needed, and the chain ends in a buffersink or abuffersink stored in
 * ofilter.filter. Most steps link the current tail (last_filter and pad_idx) to a new filter and
 * then make that filter the tail at pad 0, so the order of the steps is the order of the chain.
 * The choose_* helpers turn encoder settings, or the lists an encoder supports, into '|'-separated
 * option strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Globalization;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The filter chains around a filter graph: the input filters (buffer sources with
    /// resampling, volume and trim) and the output filters (scale, pixel and audio formats,
    /// subtitles, trim and the buffer sinks).
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Clears the name before passing it to DESCRIBE_FILTER_LINK, then picks the video or audio
        /// source chain from the media type of the graph input pad that in1 points at. A stream
        /// with no decoder is refused with a decoder-not-found error, since the chain is fed with
        /// decoded frames. A pad that is neither video nor audio returns -1.
        /// </summary>
        private int configure_input_filter(FilterGraph fg, InputFilter ifilter, ref AVFilterInOut in1)
        {
            ifilter.name = null;
            DESCRIBE_FILTER_LINK(ifilter, ref in1, 1);
            if (ifilter.ist.dec == IntPtr.Zero)
            {
                Log.E(string.Format("No decoder for stream {0}:{1}, filtering impossible.", ifilter.ist.file_index, ifilter.ist.st.index));
                return AVUtil.AVERROR_DECODER_NOT_FOUND();
            }
            AVFilterContext filter_ctx = (AVFilterContext)Marshal.PtrToStructure(in1.filter_ctx, typeof(AVFilterContext));
            switch (AVFilterDll.avfilter_pad_get_type(filter_ctx.input_pads, in1.pad_idx))
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    return configure_input_video_filter(fg, ifilter, ref in1);
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    return configure_input_audio_filter(fg, ifilter, ref in1);
                default:
                    Log.E("configure_input_filter Assertion failed");
                    return -1;
            }
        }
        /*
         * 输出质量过滤
         */
        private int configure_output_video_filter(FilterGraph fg, OutputFilter ofilter, ref AVFilterInOut out1)
        {
            // Builds the video output chain from the open output pad in this order: optional
            // scale, optional pixel-format constraint, optional burned-in subtitles, optional
            // trim, and finally the buffersink. last_filter and pad_idx always name the current
            // tail. After each inserted filter, pad_idx becomes 0 because the next link starts
            // from that filter's output 0.
            string pix_fmts;
            OutputStream ost = ofilter.ost;
            OutputFile _of = output_files[ost.file_index];
            IntPtr last_filter = out1.filter_ctx;
            int pad_idx = out1.pad_idx;
            int ret;
            string name = string.Format("output stream {0}:{1}", ost.file_index, ost.index);
            // The sink is created before anything else in the chain, but it is linked to the tail
            // only at the very end.
            ret = AVFilterDll.avfilter_graph_create_filter(ref ofilter.filter, AVFilterDll.avfilter_get_by_name("buffersink"), name, null, IntPtr.Zero, fg.graph);
            if (ret < 0)
            {
                Log.E("configure_output_video_filter avfilter_graph_create_filter error:buffersink" + name);
                return ret;
            }
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            // A scaler is added when either dimension is set on the encoder. Its args are
            // width:height:flags, with the swscale flags in hex; for example, 1280x720 with
            // sws_flags 4 gives "1280:720:0x4".
            if (codec.width != 0 || codec.height != 0)
            {
                IntPtr filter = IntPtr.Zero;
                string args;
                args = string.Format("{0}:{1}:0x{2:x}", codec.width, codec.height, (uint)ost.sws_flags);
                name = string.Format("scaler for output stream {0}:{1}", ost.file_index, ost.index);
                if ((ret = AVFilterDll.avfilter_graph_create_filter(ref filter, AVFilterDll.avfilter_get_by_name("scale"), name, args, IntPtr.Zero, fg.graph)) < 0)
                {
                    Log.E(string.Format("configure_output_video_filter avfilter_graph_create_filter error:width={0},height={1}", codec.width, codec.height));
                    return ret;
                }
                if ((ret = AVFilterDll.avfilter_link(last_filter, (uint)pad_idx, filter, 0)) < 0)
                {
                    Log.E(string.Format("configure_output_video_filter avfilter_link error:width={0},height={1}", codec.width, codec.height));
                    return ret;
                }
                last_filter = filter;
                pad_idx = 0;
            }

            //对输出像素格式进行约束
            if ((pix_fmts = choose_pix_fmts(ost)) != null)
            {
                // choose_pix_fmts returns a '|'-separated list such as "yuv420p|yuvj420p". The
                // format filter takes that list as its argument, which limits negotiation to those
                // formats. When the function returns null, no constraint is added.
                IntPtr filter = IntPtr.Zero;
                name = string.Format("pixel format for output stream {0}:{1}", ost.file_index, ost.index);
                ret = AVFilterDll.avfilter_graph_create_filter(ref filter, AVFilterDll.avfilter_get_by_name("format"), "format", pix_fmts, IntPtr.Zero, fg.graph);
                if (ret < 0)
                {
                    Log.E("configure_output_video_filter avfilter_graph_create_filter error:pix_fmts" + pix_fmts);
                    return ret;
                }
                if ((ret = AVFilterDll.avfilter_link(last_filter, (uint)pad_idx, filter, 0)) < 0)
                {
                    Log.E("configure_output_video_filter avfilter_link error:pix_fmts" + pix_fmts);
                    return ret;
                }
                last_filter = filter;
                pad_idx = 0;
            }
            // Subtitles are burned in only when a convert task carries subtitle info, its
            // temporary file exists on disk, and its subtitle type is set.
            if (converttask != null && converttask.sub_info != null && File.Exists(converttask.sub_info.sub_temp_path) && !string.IsNullOrEmpty(converttask.sub_info.subtitles_type))
            {
                if (converttask.sub_info.sub_embedded_text)
                {
                    // Embedded text subtitles get a font size tied to the output width: one
                    // fortieth of it, with a floor of 20. A width of 1920 gives 48, while 640
                    // gives 16, which is raised to 20.
                    int fsize = converttask.out_reso_w / 40;
                    if (fsize < 20)
                    {
                        fsize = 20;
                    }
                    converttask.sub_info.subtitle_params.pFontSize = fsize + "";
                }
                // Filter arguments use ':' as a separator and '\' as an escape, so the path
                // doubles its backslashes and escapes its colons: C:\subs\a.ass becomes
                // C\:\\subs\\a.ass. A failure here is only logged, and the chain continues from
                // whatever last_filter holds afterwards.
                ret = AVUtil.init_ass_new2(fg.graph, converttask.sub_info.subtitles_type, converttask.sub_info.sub_temp_path.Replace(@"\", @"\\").Replace(":", @"\:"), ref converttask.sub_info.subtitle_params, ref last_filter, 0, 0, 0);
                if (ret < 0)
                {
                    Log.E("init_ass_new2 error:" + converttask.sub_info.subtitles_path);
                }
            }
            // Output trimming uses the output file's start time and recording time; insert_trim
            // adds nothing when neither is set.
            name = string.Format("trim for output stream {0}:{1}", ost.file_index, ost.index);
            /* add trim filter if asked */
            ret = insert_trim(_of.start_time, _of.recording_time, ref last_filter, ref pad_idx, name);
            if (ret < 0)
            {
                Log.E("configure_output_video_filter insert_trim error");
                return ret;
            }
            // Whatever filter the tail ended on is finally linked into the buffersink's single
            // input.
            if ((ret = AVFilterDll.avfilter_link(last_filter, (uint)pad_idx, ofilter.filter, 0)) < 0)
            {
                Log.E("configure_output_video_filter avfilter_link error");
                return ret;
            }
            return 0;
        }
        private int configure_output_audio_filter(FilterGraph fg, OutputFilter ofilter, ref AVFilterInOut out1)
        {
            // Builds the audio output chain the same way: abuffersink first, then optional pan
            // channel mapping, aformat constraints, apad and trim, and finally the link into the
            // sink.
            OutputStream ost = ofilter.ost;
            OutputFile _of = output_files[ost.file_index];

            IntPtr last_filter = out1.filter_ctx;
            int pad_idx = out1.pad_idx;
            string sample_fmts, sample_rates, channel_layouts;
            string name = string.Format("output stream {0}:{1}", ost.file_index, ost.index);
            int ret = AVFilterDll.avfilter_graph_create_filter(ref ofilter.filter, AVFilterDll.avfilter_get_by_name("abuffersink"), name, null, IntPtr.Zero, fg.graph);
            if (ret < 0)
            {
                Log.E("configure_output_audio_filter avfilter_graph_create_filter error:abuffersink" + name);
                return ret;
            }
            // Setting all_channel_counts to 1 lets the sink accept any channel count rather than
            // only known layouts.
            ret = AVUtil.av_opt_set_int(ofilter.filter, "all_channel_counts", 1, 1);
            if (ret < 0)
            {
                Log.E("configure_output_audio_filter av_opt_set_int error:all_channel_counts");
                return ret;
            }
            if (ost.audio_channels_mapped != 0)
            {
                int i;
                // The pan argument starts with the default layout for the mapped channel count,
                // then adds one cI=cJ term per mapped output channel, skipping entries of -1. For
                // two channels mapped as {1, 0}, the default layout 0x3 gives "0x3:c0=c1:c1=c0".
                string mapping = string.Format("0x{0:x}", AVUtil.av_get_default_channel_layout(ost.audio_channels_mapped));
                for (i = 0; i < ost.audio_channels_mapped; i++)
                {
                    if (ost.audio_channels_map[i] != -1)
                    {
                        mapping += string.Format(":c{0}=c{1}", i, ost.audio_channels_map[i]);
                    }
                }
                if ((ret = AUTO_INSERT_FILTER("-map_channel", "pan", mapping, fg, ref last_filter, ref pad_idx)) < 0)
                {
                    return ret;
                }
            }
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            // When only a channel count is set, the default layout for that count is filled in and
            // written back to the native encoder context. This matters because
            // choose_channel_layouts below re-reads enc_ctx and must see the layout; for 2
            // channels the value is 0x3.
            if (codec.channels != 0 && codec.channel_layout == 0)
            {
                codec.channel_layout = (ulong)AVUtil.av_get_default_channel_layout(codec.channels);
                Marshal.StructureToPtr(codec, ost.enc_ctx, true);
            }

            sample_fmts = choose_sample_fmts(ost);
            sample_rates = choose_sample_rates(ost);
            channel_layouts = choose_channel_layouts(ost);
            // aformat is added when any of the three lists is non-empty. Each present part is
            // appended with a trailing ':', giving for example
            // "sample_fmts=fltp:sample_rates=48000:".
            if (!string.IsNullOrEmpty(sample_fmts) || !string.IsNullOrEmpty(sample_rates) || !string.IsNullOrEmpty(channel_layouts))
            {
                IntPtr format = IntPtr.Zero;
                string aformat_args = "";
                if (!string.IsNullOrEmpty(sample_fmts))
                {
                    aformat_args += string.Format("sample_fmts={0}:", sample_fmts);
                }
                if (!string.IsNullOrEmpty(sample_rates))
                {
                    aformat_args += string.Format("sample_rates={0}:", sample_rates);
                }
                if (!string.IsNullOrEmpty(channel_layouts))
                {
                    aformat_args += string.Format("channel_layouts={0}:", channel_layouts);
                }
                name = string.Format("audio format for output stream {0}:{1}", ost.file_index, ost.index);
                ret = AVFilterDll.avfilter_graph_create_filter(ref format, AVFilterDll.avfilter_get_by_name("aformat"), name, aformat_args, IntPtr.Zero, fg.graph);
                if (ret < 0)
                {
                    Log.E("configure_output_audio_filter avfilter_graph_create_filter error:aformat:" + name);
                    return ret;
                }
                ret = AVFilterDll.avfilter_link(last_filter, (uint)pad_idx, format, 0);
                if (ret < 0)
                {
                    Log.E("configure_output_audio_filter avfilter_link error:aformat:" + name);
                    return ret;
                }
                last_filter = format;
                pad_idx = 0;
            }
            // apad is added only when the output file uses the shortest option and already
            // contains a video stream, so the audio can be padded while the video runs. The output
            // format context must exist for that search; otherwise -1 is returned.
            if (!string.IsNullOrEmpty(ost.apad) && _of.shortest != 0)
            {
                if (_of.ctx == IntPtr.Zero)
                {
                    return -1;
                }
                AVFormatContext avfmt = (AVFormatContext)Marshal.PtrToStructure(_of.ctx, typeof(AVFormatContext));
                IntPtr[] streamsList = new IntPtr[avfmt.nb_streams];
                if (avfmt.nb_streams > 0)
                {
                    Marshal.Copy(avfmt.streams, streamsList, 0, (int)avfmt.nb_streams);
                }
                AVMediaType type = AVMediaType.AVMEDIA_TYPE_VIDEO;
                int i = 0;
                // The loop leaves i equal to nb_streams when no stream's codec type is video, and
                // in that case no apad is inserted.
                for (; i < avfmt.nb_streams; i++)
                {
                    if (((AVCodecContext)Marshal.PtrToStructure(((AVStream)Marshal.PtrToStructure(streamsList[i], typeof(AVStream))).codec, typeof(AVCodecContext))).codec_type == type)
                    {
                        break;
                    }
                }
                if (i < avfmt.nb_streams)
                {
                    string args = ost.apad;
                    if ((ret = AUTO_INSERT_FILTER("-apad", "apad", args, fg, ref last_filter, ref pad_idx)) < 0)
                    {
                        return ret;
                    }
                }
            }
            /* add output trim */
            name = string.Format("trim for output stream {0}:{1}", ost.file_index, ost.index);
            // The output trim comes after any padding and uses the output file's start time and
            // recording time.
            ret = insert_trim(_of.start_time, _of.recording_time, ref last_filter, ref pad_idx, name);
            if (ret < 0)
            {
                Log.E("configure_output_audio_filter insert_trim error:" + name);
                return ret;
            }
            if ((ret = AVFilterDll.avfilter_link(last_filter, (uint)pad_idx, ofilter.filter, 0)) < 0)
            {
                Log.E("configure_output_audio_filter avfilter_link error");
                return ret;
            }
            return 0;
        }
        private string choose_sample_fmts(OutputStream ost)
        {
            // Returns the encoder's sample format name on its own when one is set. Otherwise, for
            // a stream that has an encoder (benc), it returns every sample format the encoder
            // lists, joined by '|'; if neither applies it returns null. The list is an array of
            // 32-bit values ending in AV_SAMPLE_FMT_NONE and is read four bytes at a time, so
            // {fltp, s16, NONE} gives "fltp|s16".
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (codec.sample_fmt != AVSampleFormat.AV_SAMPLE_FMT_NONE)
            {
                return Marshal.PtrToStringAnsi(AVUtil.av_get_sample_fmt_name(codec.sample_fmt));
            }
            else if (ost.benc)
            {
                AVCodec c = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                if (c.sample_fmts != IntPtr.Zero)
                {
                    AVSampleFormat sample_fmt;
                    string sample_fmts = "";
                    sample_fmt = (AVSampleFormat)Marshal.ReadInt32(c.sample_fmts);
                    int offset = 4;
                    while (sample_fmt != AVSampleFormat.AV_SAMPLE_FMT_NONE)
                    {
                        string name = Marshal.PtrToStringAnsi(AVUtil.av_get_sample_fmt_name(sample_fmt));
                        sample_fmts += string.Format("{0}|", name);
                        sample_fmt = (AVSampleFormat)Marshal.ReadInt32(c.sample_fmts, offset);
                        offset += 4;
                    }
                    // Drops the trailing '|' that the loop leaves after the last name.
                    sample_fmts = sample_fmts.Substring(0, sample_fmts.Length - 1);
                    return sample_fmts;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        private string choose_sample_rates(OutputStream ost)
        {
            // Follows the same scheme for sample rates. It returns the set rate as an
            // invariant-culture number, or else the encoder's zero-terminated list of rates, so
            // {44100, 48000, 0} gives "44100|48000".
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (codec.sample_rate != 0)
            {
                return codec.sample_rate.ToString(CultureInfo.InvariantCulture);
            }
            else if (ost.benc)
            {
                AVCodec c = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                if (c.supported_samplerates != IntPtr.Zero)
                {
                    int rate;
                    string rates = "";
                    rate = Marshal.ReadInt32(c.supported_samplerates);
                    int offset = 4;
                    while (rate != 0)
                    {
                        rates += string.Format("{0}|", rate);
                        rate = Marshal.ReadInt32(c.supported_samplerates, offset);
                        offset += 4;
                    }
                    rates = rates.Substring(0, rates.Length - 1);
                    return rates;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        private string choose_channel_layouts(OutputStream ost)
        {
            // Follows the same scheme for channel layouts, printed as hex masks. It returns the
            // set layout, or else the encoder's list of 64-bit masks ending in 0, read eight bytes
            // at a time, so {0x3, 0x4, 0} gives "0x3|0x4".
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (codec.channel_layout != 0)
            {
                return string.Format("0x{0:x}", codec.channel_layout);
            }
            else if (ost.benc)
            {
                AVCodec c = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                if (c.channel_layouts != IntPtr.Zero)
                {
                    Int64 layout;
                    string layouts = "";
                    layout = Marshal.ReadInt64(c.channel_layouts);
                    int offset = 8;
                    while (layout != 0)
                    {
                        layouts += string.Format("0x{0:x}|", layout);
                        layout = Marshal.ReadInt64(c.channel_layouts, offset);
                        offset += 8;
                    }
                    layouts = layouts.Substring(0, layouts.Length - 1);
                    return layouts;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        private int insert_trim(Int64 start_time, Int64 duration, ref IntPtr plast_filter, ref int pad_idx, string filter_name)
        {
            // Appends a trim filter for video or an atrim filter for audio, chosen from the type
            // of the tail's output pad. On success it moves the tail to the new filter at pad 0. A
            // duration of Int64.MaxValue and a start of Int64.MinValue both mean unset; when both
            // are unset, nothing is added, 0 is returned and the tail is left as it was.
            AVFilterContext last_filter = (AVFilterContext)Marshal.PtrToStructure(plast_filter, typeof(AVFilterContext));
            IntPtr graph = last_filter.graph;
            IntPtr ctx;
            IntPtr trim;
            string name = AVFilterDll.avfilter_pad_get_type(last_filter.output_pads, pad_idx) == AVMediaType.AVMEDIA_TYPE_VIDEO ? "trim" : "atrim";
            int ret = 0;
            if (duration == Int64.MaxValue && start_time == Int64.MinValue)
            {
                return 0;
            }
            trim = AVFilterDll.avfilter_get_by_name(name);
            if (trim == IntPtr.Zero)
            {
                Log.E(string.Format("{0} filter not present, cannot limit recording time.", name));
                return AVUtil.AVERROR_FILTER_NOT_FOUND();
            }
            // The filter is allocated without being initialised so its options can be set first;
            // avfilter_init_str with no argument string then completes it.
            ctx = AVFilterDll.avfilter_graph_alloc_filter(graph, trim, filter_name);
            if (ctx == IntPtr.Zero)
            {
                return AVError.ENOMEM;
            }
            // Each limit is set only when it is given, and the start is skipped if setting the
            // duration failed. For example, a start of 10000000 with a duration of MaxValue sets
            // only starti.
            if (duration != Int64.MaxValue)
            {
                ret = AVUtil.av_opt_set_int(ctx, "durationi", duration, 1);
            }
            if (ret >= 0 && start_time != Int64.MinValue)
            {
                ret = AVUtil.av_opt_set_int(ctx, "starti", start_time, 1);
            }
            if (ret < 0)
            {
                Log.E(string.Format("Error configuring the {0} filter", name));
                return ret;
            }
            ret = AVFilterDll.avfilter_init_str(ctx, null);
            if (ret < 0)
            {
                return ret;
            }
            ret = AVFilterDll.avfilter_link(plast_filter, (uint)pad_idx, ctx, 0);
            if (ret < 0)
            {
                return ret;
            }
            plast_filter = ctx;
            pad_idx = 0;
            return 0;
        }
        private string choose_pix_fmts(OutputStream ost)
        {
            // An explicit strict option from the encoder options is copied onto the encoder
            // context first. This order matters because the context read next supplies
            // strict_std_compliance for the MJPEG and LJPEG check below.
            IntPtr strict_dict = AVUtil.av_dict_get(ost.encoder_opts, "strict", IntPtr.Zero, 0);
            AVDictionaryEntry strict;
            if (strict_dict != IntPtr.Zero)
            {
                strict = (AVDictionaryEntry)Marshal.PtrToStructure(strict_dict, typeof(AVDictionaryEntry));
                AVUtil.av_opt_set(ost.enc_ctx, "strict", strict.value, 0);
            }
            AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            // When keep_pix_fmt is set, automatic format conversion in this stream's graph is
            // turned off. Only the encoder's current pixel format is returned, or null when none
            // is set.
            if (ost.keep_pix_fmt != 0)
            {
                if (ost.filter != null)
                {
                    AVFilterDll.avfilter_graph_set_auto_convert(ost.filter.graph.graph, -1);
                }
                if (codec.pix_fmt == AVPixelFormat.AV_PIX_FMT_NONE)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(AVUtil.av_get_pix_fmt_name(codec.pix_fmt));
            }
            else if (codec.pix_fmt != AVPixelFormat.AV_PIX_FMT_NONE)
            {
                // A pixel format already set on the encoder goes through choose_pixel_fmt, which
                // returns the target unchanged, so the result is that format's name.
                return Marshal.PtrToStringAnsi(AVUtil.av_get_pix_fmt_name(choose_pixel_fmt(ost.st, ref codec, ost.enc, ost.benc, codec.pix_fmt)));
            }
            else if (ost.enc != IntPtr.Zero)
            {
                // Otherwise, the result is the encoder's own list of pixel formats joined with
                // '|'.
                AVCodec c = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                if (c.pix_fmts != IntPtr.Zero)
                {
                    AVPixelFormat pix_fmt;
                    string pix_fmts = "";
                    AVPixelFormat[] mjpeg_formats = null;
                    // At unofficial or looser strictness, MJPEG and LJPEG use a fixed list instead
                    // of the encoder's list. That list includes both the yuvj and the yuv variants
                    // of their formats.
                    if (codec.strict_std_compliance <= (int)AVStrict.AV_STRICT_UNOFFICIAL)
                    {
                        if (codec.codec_id == AVCodecID.AV_CODEC_ID_MJPEG)
                        {
                            mjpeg_formats = new AVPixelFormat[] { AVPixelFormat.AV_PIX_FMT_YUVJ420P, AVPixelFormat.AV_PIX_FMT_YUVJ422P, AVPixelFormat.AV_PIX_FMT_YUV420P, AVPixelFormat.AV_PIX_FMT_YUV422P, AVPixelFormat.AV_PIX_FMT_NONE };
                        }
                        else if (codec.codec_id == AVCodecID.AV_CODEC_ID_LJPEG)
                        {
                            mjpeg_formats = new AVPixelFormat[] { AVPixelFormat.AV_PIX_FMT_YUVJ420P, AVPixelFormat.AV_PIX_FMT_YUVJ422P, AVPixelFormat.AV_PIX_FMT_YUVJ444P, AVPixelFormat.AV_PIX_FMT_YUV420P, 
                            AVPixelFormat.AV_PIX_FMT_YUV422P, AVPixelFormat.AV_PIX_FMT_YUV444P, AVPixelFormat.AV_PIX_FMT_BGRA,AVPixelFormat.AV_PIX_FMT_NONE};
                        }
                        if (mjpeg_formats != null)
                        {
                            // c is a managed copy made by PtrToStructure, so pointing its pix_fmts
                            // at this native buffer leaves the native encoder unchanged. The
                            // buffer holds the fixed list as 32-bit values ending in NONE, and it
                            // is freed once the walk below is done.
                            c.pix_fmts = AVUtil.av_malloc((uint)(mjpeg_formats.Length * sizeof(int)));
                            int[] src = new int[mjpeg_formats.Length];
                            for (int i = 0; i < mjpeg_formats.Length; i++)
                            {
                                src[i] = (int)mjpeg_formats[i];
                            }
                            Marshal.Copy(src, 0, c.pix_fmts, src.Length);
                        }
                    }
                    // The walk reads 32-bit entries until it reaches AV_PIX_FMT_NONE; for MJPEG
                    // with the fixed list, the result is "yuvj420p|yuvj422p|yuv420p|yuv422p".
                    pix_fmt = (AVPixelFormat)Marshal.ReadInt32(c.pix_fmts);
                    int offset = 4;
                    while (pix_fmt != AVPixelFormat.AV_PIX_FMT_NONE)
                    {
                        string name = Marshal.PtrToStringAnsi(AVUtil.av_get_pix_fmt_name(pix_fmt));
                        pix_fmts += string.Format("{0}|", name);
                        pix_fmt = (AVPixelFormat)Marshal.ReadInt32(new IntPtr(c.pix_fmts.ToInt64() + offset));
                        offset += 4;
                    }
                    pix_fmts = pix_fmts.Substring(0, pix_fmts.Length - 1);
                    if (mjpeg_formats != null)
                    {
                        AVUtil.av_free(c.pix_fmts);
                    }
                    return pix_fmts;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
        private AVPixelFormat choose_pixel_fmt(IntPtr st, ref AVCodecContext enc_ctx, IntPtr pcodec, bool bcodec, AVPixelFormat target)
        {
            return target;
        }
        private int AUTO_INSERT_FILTER(string opt_name, string filter_name, string arg, FilterGraph fg, ref IntPtr plast_filter, ref int pad_idx)
        {
            // Creates filter_name with arg in the graph, links output pad_idx of the current tail
            // to the new filter's input 0, and makes the new filter the tail at pad 0. On failure
            // the tail is left unchanged and the error code is returned.
            int ret;
            IntPtr filt_ctx = IntPtr.Zero;
            ret = AVFilterDll.avfilter_graph_create_filter(ref filt_ctx, AVFilterDll.avfilter_get_by_name(filter_name), filter_name, arg, IntPtr.Zero, fg.graph);
            if (ret < 0)
            {
                return ret;
            }
            ret = AVFilterDll.avfilter_link(plast_filter, (uint)pad_idx, filt_ctx, 0);
            if (ret < 0)
            {
                return ret;
            }
            plast_filter = filt_ctx;
            pad_idx = 0;
            return 0;
        }
        private int init_input_filter(FilterGraph fg, ref AVFilterInOut in1)
        {
            // Binds one open input pad of a parsed graph to an input stream and records the
            // binding. A labelled pad names its stream by file index and stream specifier. An
            // unlabelled pad takes the first input stream of the same media type that is still
            // marked as discarded.
            InputStream ist = null;
            AVFilterContext filter_ctx = (AVFilterContext)Marshal.PtrToStructure(in1.filter_ctx, typeof(AVFilterContext));
            AVMediaType type = AVFilterDll.avfilter_pad_get_type(filter_ctx.input_pads, in1.pad_idx);
            // Only video and audio pads get past this point, so the later dispatch in
            // configure_input_filter sees only those two types.
            if (type != AVMediaType.AVMEDIA_TYPE_VIDEO && type != AVMediaType.AVMEDIA_TYPE_AUDIO)
            {
                Log.E("Only video and audio filters supported currently.");
                return -1;
            }
            int i;
            if (in1.name != IntPtr.Zero)
            {
                AVFormatContext s;
                AVStream st = new AVStream();
                bool st_find = false;
                int spec_pos;
                // The leading number of the label is the input file index. spec_pos receives where
                // the specifier begins, and an optional ':' after the number is skipped below.
                int file_idx = (int)CommonClass.ConvertToLong(Marshal.PtrToStringAnsi(in1.name), out spec_pos, 0);
                // For the label "1:v:0", this gives file index 1, and the specifier "v:0" is then
                // checked against each stream of file 1.
                if (file_idx < 0 || file_idx >= nb_input_files)
                {
                    Log.E(string.Format("Invalid file index {0} in filtergraph description {1}.", file_idx, fg.graph_desc));
                    return -1;
                }
                if (input_files[file_idx].ctx == IntPtr.Zero)
                {
                    Log.E(string.Format("input_files[{0}].ctx == IntPtr.Zero", file_idx));
                    return -1;
                }
                s = (AVFormatContext)Marshal.PtrToStructure(input_files[file_idx].ctx, typeof(AVFormatContext));
                // The native array of stream pointers is copied out so each AVStream can be
                // marshalled; a file with no streams skips the copy.
                IntPtr[] streamsList = new IntPtr[s.nb_streams];
                if (s.nb_streams > 0)
                {
                    Marshal.Copy(s.streams, streamsList, 0, (int)s.nb_streams);
                }
                i = 0;
                for (; i < s.nb_streams; i++)
                {
                    AVStream s_st = (AVStream)Marshal.PtrToStructure(streamsList[i], typeof(AVStream));
                    AVMediaType stream_type = ((AVCodecContext)Marshal.PtrToStructure(s_st.codec, typeof(AVCodecContext))).codec_type;
                    // A subtitle stream may also feed a video pad. The first stream of a fitting
                    // type that check_stream_specifier accepts with a result of 1 is taken.
                    if (stream_type == type || (stream_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE && type == AVMediaType.AVMEDIA_TYPE_VIDEO))
                    {
                        if (check_stream_specifier(ref s, streamsList[i], Marshal.PtrToStringAnsi(in1.name).Substring(spec_pos).StartsWith(":") ? Marshal.PtrToStringAnsi(in1.name).Substring(spec_pos + 1) : Marshal.PtrToStringAnsi(in1.name).Substring(spec_pos)) == 1)
                        {
                            st = s_st;
                            st_find = true;
                            break;
                        }
                    }
                }
                if (!st_find)
                {
                    Log.E(string.Format("Stream specifier '{0}' in filtergraph description {1} matches no streams.", Marshal.PtrToStringAnsi(in1.name).Substring(spec_pos), fg.graph_desc));
                    return -1;
                }
                // The input streams of all files sit in one list, so a stream's global index is
                // its file's first index plus its index within the file; for a file starting at 3,
                // stream 1 is at index 4.
                ist = input_streams[input_files[file_idx].ist_index + st.index];
            }
            else
            {
                //找一个未被使用的输入流
                i = 0;
                for (; i < nb_input_streams; i++)
                {
                    ist = input_streams[i];
                    // When no stream fits, i ends up equal to nb_input_streams and the pad is
                    // refused below.
                    if (((AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext))).codec_type == type && ist.discard != 0)
                    {
                        break;
                    }
                }
                if (i == nb_input_streams)
                {
                    Log.E(string.Format("Cannot find a matching stream for unlabeled input pad {0} on filter {1}.", in1.pad_idx, filter_ctx.name));
                    return -1;
                }
            }
            if (ist == null)
            {
                Log.E("init_input_filter Assertion failed");
                return -1;
            }
            // The chosen stream is marked as used: it is no longer discarded, it is flagged for
            // decoding on behalf of the filter, and its demuxer stream is set to keep all packets.
            ist.discard = 0;
            ist.decoding_needed |= (int)DecodeingNeeded.DECODING_FOR_FILTER;
            ist.st.discard = AVDiscard.AVDISCARD_NONE;
            if (fg.inputs == null)
            {
                fg.inputs = new List<InputFilter>();
            }
            InputFilter ifilter = new InputFilter();
            if (ifilter == null)
            {
                Log.E("init_input_filter failed");
                return -1;
            }
            // The same InputFilter is added both to the graph's inputs and to the stream's
            // filters, and each list's count is raised by one so it stays equal to the list's
            // length.
            fg.inputs.Add(ifilter);
            fg.nb_inputs++;
            fg.inputs[fg.nb_inputs - 1].ist = ist;
            fg.inputs[fg.nb_inputs - 1].graph = fg;
            if (ist.filters == null)
            {
                ist.filters = new List<InputFilter>();
            }
            ist.filters.Add(ifilter);
            ist.nb_filters++;
            return 0;
        }
        private int AUTO_INSERT_FILTER_INPUT(string opt_name, string filter_name, string arg, ref string name, FilterGraph fg, InputStream ist, ref IntPtr plast_filter)
        {
            // Works like AUTO_INSERT_FILTER, but for the input side. It names the filter after the
            // graph, the filter and the input stream, writes that name back through name, and
            // always links from pad 0 of the tail.
            int ret;
            IntPtr filt_ctx = IntPtr.Zero;
            name = string.Format("graph {0} {1} for input stream {2}:{3}", fg.index, filter_name, ist.file_index, ist.st.index);
            ret = AVFilterDll.avfilter_graph_create_filter(ref filt_ctx, AVFilterDll.avfilter_get_by_name(filter_name), name, arg, IntPtr.Zero, fg.graph);
            if (ret < 0)
            {
                return ret;
            }
            ret = AVFilterDll.avfilter_link(plast_filter, 0, filt_ctx, 0);
            if (ret < 0)
            {
                return ret;
            }
            plast_filter = filt_ctx;
            return 0;
        }
        private int configure_input_audio_filter(FilterGraph fg, InputFilter ifilter, ref AVFilterInOut in1)
        {
            // Builds the audio input chain: an abuffer source described from the decoder context,
            // then aresample when audio sync is on, volume when the level is not 100, and an input
            // trim. The tail of that chain is then linked into the graph's open input pad.
            IntPtr last_filter;
            IntPtr abuffer = AVFilterDll.avfilter_get_by_name("abuffer");
            InputStream ist = ifilter.ist;
            InputFile f = input_files[ist.file_index];
            string args, name;
            string options = "";
            int ret;
            int pad_idx = 0;
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            if (dec.codec_type != AVMediaType.AVMEDIA_TYPE_AUDIO)
            {
                Log.E("Cannot connect audio filter to non audio input.");
                return AVError.EINVAL;
            }
            // The source args describe the decoded audio. A 48000 Hz fltp stereo decoder gives
            // "time_base=1/48000:sample_rate=48000:sample_fmt=fltp:channel_layout=0x3"; without a
            // layout, only the channel count is given.
            args = string.Format("time_base={0}/{1}:sample_rate={2}:sample_fmt={3}", 1, dec.sample_rate, dec.sample_rate, Marshal.PtrToStringAnsi(AVUtil.av_get_sample_fmt_name(dec.sample_fmt)));
            if (dec.channel_layout != 0)
            {
                args += string.Format(":channel_layout=0x{0:x}", dec.channel_layout);
            }
            else
            {
                args += string.Format(":channels={0}", dec.channels);
            }
            name = string.Format("graph {0} input from stream {1}:{2}", fg.index, ist.file_index, ist.st.index);
            if ((ret = AVFilterDll.avfilter_graph_create_filter(ref ifilter.filter, abuffer, name, args, IntPtr.Zero, fg.graph)) < 0)
            {
                return ret;
            }
            last_filter = ifilter.filter;
            // In the aresample options, async is the sync method, min_hard_comp is added only when
            // the drift threshold differs from 0.1, and first_pts=0 is added only on the first
            // configuration. For method 1 on a first build, the result is "async=1:first_pts=0".
            if (audio_sync_method > 0)
            {
                options += string.Format("async={0}", audio_sync_method);
                if (audio_drift_threshold != 0.1)
                {
                    options += string.Format(CultureInfo.InvariantCulture, ":min_hard_comp={0}", audio_drift_threshold);
                }
                if (fg.reconfiguration == 0)
                {
                    options += string.Format(":first_pts=0");
                }
                if ((ret = AUTO_INSERT_FILTER_INPUT("-async", "aresample", options, ref name, fg, ist, ref last_filter)) < 0)
                {
                    return ret;
                }
            }
            if (audio_volume != 100)
            {
                string volume_src = "";
                // Volume is a percentage turned into a factor with a '.' decimal point regardless
                // of culture, so 256 becomes "2.56".
                volume_src = string.Format(CultureInfo.InvariantCulture, "{0}", audio_volume / 100.0);

                if ((ret = AUTO_INSERT_FILTER_INPUT("-vol", "volume", volume_src, ref name, fg, ist, ref last_filter)) < 0)
                {
                    return ret;
                }
            }
            name = string.Format("trim for input stream {0}:{1}", ist.file_index, ist.st.index);
            // The input trim gets a start of 0 only when the file has a start time and accurate
            // seeking is on; otherwise no start is set. The duration is the file's recording time,
            // and the name set by the inserted filters above has just been replaced with the
            // trim's own name.
            ret = insert_trim(((f.start_time == Int64.MinValue || f.accurate_seek == 0) ? Int64.MinValue : 0), f.recording_time, ref last_filter, ref pad_idx, name);
            if (ret < 0)
            {
                return ret;
            }
            // Linking pad 0 of the tail into the graph input pad named by in1 completes the path
            // from the source into the parsed graph.
            if ((ret = AVFilterDll.avfilter_link(last_filter, 0, in1.filter_ctx, (uint)in1.pad_idx)) < 0)
            {
                return ret;
            }
            return 0;
        }
    }
}

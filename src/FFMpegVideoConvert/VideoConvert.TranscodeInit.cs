/*
 * Prepares all input and output streams before transcoding and then writes each output file's
 * header. transcode_init works in passes. It links filter-graph outputs to their source input
 * streams, configures the graphs, and fills each output encoder context, either by copying input
 * codec parameters (stream copy) or from the filter sink's input link (encoding). A second pass
 * opens the encoders and copies each context into its AVStream. Then it opens the input decoders,
 * discards unused programs and writes the headers. Native structures are read into managed copies
 * with PtrToStructure, and a change takes effect only once StructureToPtr writes the copy back.
 * get_format, get_buffer and get_hwaccel read the codec context's opaque value as an index into
 * input_streams and choose or allocate hardware-accelerated pixel formats.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Log = Zenvitor.Infrastructure.Utility.Log;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Setting up the streams before the transcode loop (transcode_init): the encoder settings of
    /// copied and encoded streams, opening the encoders and decoders, writing the headers; and the
    /// decoder callbacks for hardware formats.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Returns 0 and sets transcode_init_done when every step succeeds. Otherwise it returns a
        /// negative error code or -1. Failures that jump to dump_format still print every output
        /// format before returning. Early returns do not print anything.
        /// </summary>
        private int transcode_init()
        {
            int ret = 0;
            int i, j, k;
            AVFormatContext oc;
            AVCodecContext codec, icodec;
            OutputStream ost;
            // ist is passed by ref to get_input_stream, which fills it for output streams that
            // have an input.
            InputStream ist = new InputStream();
            // Error buffer handed to init_input_stream together with its length of 1024.
            char[] error = new char[1024];
            // Starts at 1 and is cleared as soon as any output file's muxer name is not "rtp".
            int want_sdp = 1;

            // For each graph with exactly one input, every output stream it feeds that has no
            // source yet (source_index < 0) gets the index of the input stream feeding that graph.
            for (i = 0; i < nb_filtergraphs; i++)
            {
                FilterGraph fg = filtergraphs[i];

                for (j = 0; j < fg.nb_outputs; j++)
                {
                    OutputFilter ofilter = fg.outputs[j];

                    if (ofilter.ost == null || ofilter.ost.source_index >= 0)
                        continue;
                    if (fg.nb_inputs != 1)
                        continue;
                    // Searches backwards. If no input stream matches, the loop ends with k = -1,
                    // so source_index stays negative.
                    for (k = nb_input_streams - 1; k >= 0; k--)
                        if (fg.inputs[0].ist == input_streams[k])
                            break;
                    ofilter.ost.source_index = k;
                }
            }

            /* init framerate emulation */
            for (i = 0; i < nb_input_files; i++)
            {
                InputFile ifile = input_files[i];
                // An input file's streams are a contiguous range starting at ist_index. For
                // example, ist_index 3 with 2 streams stamps input_streams[3] and [4] with the
                // current relative time.
                if (ifile.rate_emu != 0)
                    for (j = 0; j < ifile.nb_streams; j++)
                        input_streams[j + ifile.ist_index].start = AVUtil.av_gettime_relative();
            }

            for (i = 0; i < nb_output_files; i++)
            {
                // A missing output context aborts with -1 before anything is dumped.
                if (output_files[i].ctx == IntPtr.Zero)
                    return -1;
                oc = (AVFormatContext)Marshal.PtrToStructure(output_files[i].ctx, typeof(AVFormatContext));
                AVOutputFormat oformat_tmp = (AVOutputFormat)Marshal.PtrToStructure(oc.oformat, typeof(AVOutputFormat));
                // An output file with no streams is rejected with EINVAL unless its muxer sets
                // AVFMT_NOSTREAMS. The format is dumped first so the empty file is shown.
                if(oc.nb_streams == 0 && (oformat_tmp.flags & AVFormat.AVFMT_NOSTREAMS) == 0)
                {
                    AVFormatDll.av_dump_format(output_files[i].ctx, i, oc.filename, 1);
                    return AVError.EINVAL;
                }
            }

            /* configure filtergraphs */
            for (i = 0; i < nb_filtergraphs; i++)
            {
                // Every graph is configured before the stream loop below reads buffersink links
                // from them. The first failure is returned as is.
                if ((ret = AVFilterDll.avfilter_graph_config(filtergraphs[i].graph,IntPtr.Zero)) < 0)
                    return ret;
            }

            // First pass: fills each output stream's encoder context and AVStream fields, but
            // opens no encoders.
            for (i = 0; i < nb_output_streams; i++)
            {
                // Reset on every stream, so a stream without input reads zeroed input fields
                // rather than the previous stream's values.
                icodec = new AVCodecContext();
                bool has_input = false;
                ost = output_streams[i];
                AVStream ost_st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                if (output_files[ost.file_index].ctx == IntPtr.Zero)
                    return -1;
                oc = (AVFormatContext)Marshal.PtrToStructure(output_files[ost.file_index].ctx, typeof(AVFormatContext));
                if ((has_input = get_input_stream(ost, ref ist)))
                {
                    icodec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
                }

                // Attachment streams are left untouched: they get no codec setup and no write-back
                // of the AVStream.
                if (!string.IsNullOrEmpty(ost.attachment_filename))
                    continue;

                // codec is a managed copy of ost.enc_ctx. Edits reach native memory only when it
                // is written back at the end of the iteration, or in the step just below.
                codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));

                if (has_input)
                {
                    // With an input, disposition, raw sample depth and chroma siting come from the
                    // input stream and decoder.
                    ost_st.disposition = ist.st.disposition;
                    codec.bits_per_raw_sample = icodec.bits_per_raw_sample;
                    codec.chroma_sample_location = icodec.chroma_sample_location;
                    // Written back at once so that the values are already native for the encoding
                    // branch, which re-reads enc_ctx after building filters.
                    Marshal.StructureToPtr(codec, ost.enc_ctx, true);
                }
                else
                {
                    // Without an input, the stream scans the other streams of the same output file
                    // for one with the same media type. If none is found (k reaches nb_streams)
                    // and the stream is audio or video, it is made the default. For example, a
                    // lone generated audio track becomes default.
                    IntPtr[] formats_ptr = new IntPtr[oc.nb_streams];
                    Marshal.Copy(oc.streams, formats_ptr, 0, (int)oc.nb_streams);
                    for (k = 0; (ulong)(k) < oc.nb_streams; k++)
                    {
                        AVCodecContext icodec_tmp = (AVCodecContext)Marshal.PtrToStructure(((AVStream)Marshal.PtrToStructure(formats_ptr[k], typeof(AVStream))).codec, typeof(AVCodecContext));
                        if (formats_ptr[k] != ost.st && icodec_tmp.codec_type == codec.codec_type)
                        {
                            break;
                        }
                    }
                    if ((ulong)(k) == oc.nb_streams && (codec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO || codec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO))
                    {
                        ost_st.disposition = AVDisposition.AV_DISPOSITION_DEFAULT;
                    }
                }

                // Stores the disposition now. ost_st is written again at the end of the iteration
                // with the later aspect and frame-rate changes.
                Marshal.StructureToPtr(ost_st, ost.st, true);

                if (ost.stream_copy != 0)
                {

                    // Stream copy needs an input stream and must not be attached to a filter;
                    // otherwise initialization stops with -1.
                    if (ist == null || ost.filter != null)
                    {
                        Log.E("parse_forced_key_frames assert failed.");
                        return -1;
                    }
                    // The copied extradata buffer is 32 bytes larger than the input's and is
                    // zeroed by av_mallocz. For example, extradata_size 40 allocates 72 bytes,
                    // copies 40 and records a size of 40. Sizes above 0x7fffffff are rejected with
                    // EINVAL.
                    UInt32 extra_size = (uint)(icodec.extradata_size + 32);
                    
                    if (extra_size > 0x7fffffff)
                        return AVError.EINVAL;

                    codec.codec_id = icodec.codec_id;
                    codec.codec_type = icodec.codec_type;

                    AVOutputFormat oformat = (AVOutputFormat)Marshal.PtrToStructure(oc.oformat, typeof(AVOutputFormat));
                    // The input codec tag is reused only when no tag is set yet and one of three
                    // holds: the muxer has no tag table, the table maps that tag back to the same
                    // codec id, or the table has no tag at all for the codec id.
                    if (codec.codec_tag == 0)
                    {
                        UInt32 unused = 0;
                        if (oformat.codec_tag == IntPtr.Zero || AVFormatDll.av_codec_get_id(oformat.codec_tag, icodec.codec_tag) == codec.codec_id || AVFormatDll.av_codec_get_tag2(oformat.codec_tag, icodec.codec_id, ref unused) == 0)
                            codec.codec_tag = icodec.codec_tag;
                    }

                    codec.bit_rate = icodec.bit_rate;
                    codec.rc_max_rate = icodec.rc_max_rate;
                    codec.rc_buffer_size = icodec.rc_buffer_size;
                    codec.field_order = icodec.field_order;
                    codec.extradata = AVUtil.av_mallocz(extra_size);
                    if (codec.extradata == IntPtr.Zero)
                    {
                        // Allocation failure returns ENOMEM directly, without reaching
                        // dump_format.
                        return AVError.ENOMEM;
                    }
                    CommonClass.CopyMemory(codec.extradata, icodec.extradata, icodec.extradata_size);
                    codec.extradata_size = icodec.extradata_size;
                    codec.bits_per_coded_sample = icodec.bits_per_coded_sample;

                    // The default time base is the input stream's. The branches below may replace
                    // it, depending on the muxer and copy_tb. copy_tb < 0 means choose
                    // automatically; 0 and 2 force a choice.
                    codec.time_base = ist.st.time_base;
                    if (string.Compare(Marshal.PtrToStringAnsi(oformat.name), "avi") == 0)
                    {
                        // For AVI, this case is taken automatically when r_frame_rate is at least
                        // avg_frame_rate and half a frame at r_frame_rate is longer than both
                        // input time bases, both of which are finer than 2 ms. copy_tb 2 forces
                        // it. The time base becomes half a frame: r_frame_rate 25/1 gives 1/50
                        // with ticks_per_frame 2.
                        if (copy_tb < 0 && AVUtil.av_q2d(ist.st.r_frame_rate) >= AVUtil.av_q2d(ist.st.avg_frame_rate) && 0.5 / AVUtil.av_q2d(ist.st.r_frame_rate) > AVUtil.av_q2d(ist.st.time_base) && 0.5 / AVUtil.av_q2d(ist.st.r_frame_rate) > AVUtil.av_q2d(icodec.time_base) && AVUtil.av_q2d(ist.st.time_base) < 0.002 && AVUtil.av_q2d(icodec.time_base) < 0.002 || copy_tb == 2)
                        {
                            codec.time_base.num = ist.st.r_frame_rate.den;
                            codec.time_base.den = 2 * ist.st.r_frame_rate.num;
                            codec.ticks_per_frame = 2;
                        }
                        else if (copy_tb < 0 && AVUtil.av_q2d(icodec.time_base) * icodec.ticks_per_frame > 2 * AVUtil.av_q2d(ist.st.time_base) && AVUtil.av_q2d(ist.st.time_base) < 0.002 || copy_tb == 0)
                        {
                            // The decoder time base is scaled by its ticks_per_frame and halved,
                            // with ticks_per_frame set to 2. For example, 1/50 with ticks 2
                            // becomes 2/100.
                            codec.time_base = icodec.time_base;
                            codec.time_base.num *= icodec.ticks_per_frame;
                            codec.time_base.den *= 2;
                            codec.ticks_per_frame = 2;
                        }
                    }
                    else if ((oformat.flags & AVFormat.AVFMT_VARIABLE_FPS) == 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "mov") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "mp4") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "3gp") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "3g2") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "psp") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "ipod") != 0
                            && string.Compare(Marshal.PtrToStringAnsi(oformat.name), "f4v") != 0)
                    {
                        // For muxers without variable-fps support other than the MOV/MP4 family
                        // names above, the decoder frame duration (time base times
                        // ticks_per_frame) is used. This happens when that duration is coarser
                        // than a stream time base finer than 2 ms, or when copy_tb is 0. A zero
                        // den skips it.
                        if (copy_tb < 0 && icodec.time_base.den != 0 && AVUtil.av_q2d(icodec.time_base) * icodec.ticks_per_frame > AVUtil.av_q2d(ist.st.time_base) && AVUtil.av_q2d(ist.st.time_base) < 0.002 || copy_tb == 0)
                        {
                            codec.time_base = icodec.time_base;
                            codec.time_base.num *= icodec.ticks_per_frame;
                        }
                    }

                    // For a timecode track ("tmcd" tag), the decoder time base is taken as is when
                    // it lies strictly between 1/121 and 1. For example, 1/25 passes because 121 >
                    // 25, while 1/200 fails.
                    if (codec.codec_tag == AVUtil.AV_RL32("tmcd")
                        && icodec.time_base.num < icodec.time_base.den
                        && icodec.time_base.num > 0
                        && 121 * (long)icodec.time_base.num > icodec.time_base.den)
                    {
                        codec.time_base = icodec.time_base;
                    }

                    // A frame rate not set on the output falls back to the input framerate. Any
                    // nonzero rate then sets the time base to its inverse, for example 30000/1001
                    // becoming 1001/30000.
                    if (ist != null && ost.frame_rate.num == 0)
                        ost.frame_rate = ist.framerate;
                    if (ost.frame_rate.num != 0)
                        codec.time_base = AVUtil.av_inv_q(ost.frame_rate);

                    // Reduces the fraction so that numerator and denominator both stay within
                    // 0x7fffffff.
                    AVUtil.av_reduce(ref codec.time_base.num, ref codec.time_base.den,
                    codec.time_base.num, codec.time_base.den, 0x7fffffff);

                    // A parser is created for the copied codec id.
                    ost.parser = AVCodecDll.av_parser_init((int)codec.codec_id);

                    switch (codec.codec_type)
                    {
                        case AVMediaType.AVMEDIA_TYPE_ATTACHMENT:
                        case AVMediaType.AVMEDIA_TYPE_DATA:
                            {
                                break;
                            }
                        case AVMediaType.AVMEDIA_TYPE_AUDIO:
                            {
                                // 100 (percent) is the neutral volume. Any other volume needs
                                // decoded samples, which stream copy never produces.
                                if (audio_volume != 100)
                                {
                                    Log.E("-acodec copy and -vol are incompatible (frames are not decoded)");
                                    return -1;
                                }
                                codec.channel_layout = icodec.channel_layout;
                                codec.sample_rate = icodec.sample_rate;
                                codec.channels = icodec.channels;
                                codec.frame_size = icodec.frame_size;
                                codec.audio_service_type = icodec.audio_service_type;
                                codec.block_align = icodec.block_align;
                                codec.delay = icodec.delay;
                                // For MP3, block_align values of 1, 1152 or 576 are cleared. For
                                // AC3, block_align is always cleared.
                                if (codec.block_align == 1 || codec.block_align == 1152 || codec.block_align == 576)
                                {
                                    if (codec.codec_id == AVCodecID.AV_CODEC_ID_MP3)
                                        codec.block_align = 0;
                                }
                                if (codec.codec_id == AVCodecID.AV_CODEC_ID_AC3)
                                    codec.block_align = 0;
                                break;
                            }
                        case AVMediaType.AVMEDIA_TYPE_VIDEO:
                            {
                                codec.pix_fmt = icodec.pix_fmt;
                                codec.width = icodec.width;
                                codec.height = icodec.height;
                                codec.has_b_frames = icodec.has_b_frames;
                                AVRational sar;
                                // With -aspect, the sample aspect ratio is the display aspect
                                // times height/width. For example, 16/9 at 720x576 gives
                                // 16*576/(9*720) = 64/45. Otherwise the stream SAR is used, and
                                // then the decoder SAR.
                                if (ost.frame_aspect_ratio.num != 0)
                                {
                                    /* overridden by the -aspect cli option */
                                    sar = AVUtil.av_mul_q(ost.frame_aspect_ratio, new AVRational { num = codec.height, den = codec.width });
                                }
                                else if (ist.st.sample_aspect_ratio.num != 0)
                                {
                                    sar = ist.st.sample_aspect_ratio;
                                }
                                else
                                {
                                    sar = icodec.sample_aspect_ratio;
                                }
                                // The same SAR goes to both the encoder context and the output
                                // stream, and the stream keeps the input's average frame rate.
                                codec.sample_aspect_ratio = ost_st.sample_aspect_ratio = sar;
                                ost_st.avg_frame_rate = ist.st.avg_frame_rate;
                                break;
                            }
                        case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                            {
                                codec.width = icodec.width;
                                codec.height = icodec.height;
                                break;
                            }
                        default:
                            {
                                Application.Exit();
                                break;
                            }
                    }
                }
                else
                {
                    IntPtr avcodec_ptr = IntPtr.Zero;
                    // benc records that ost.enc already holds an encoder, so the lookup by codec
                    // id runs at most once per stream. A failed lookup leaves through dump_format
                    // with EINVAL.
                    if (!ost.benc)
                    {
                        avcodec_ptr = AVCodecDll.avcodec_find_encoder(codec.codec_id);
                        if (avcodec_ptr == IntPtr.Zero)
                        {
                            ret = AVError.EINVAL;
                            goto dump_format;
                        }
                        ost.enc = avcodec_ptr;
                        ost.benc = true;
                    }


                    // Bit 1 of decoding_needed marks an input decoded for an encoder.
                    // init_input_stream tests this bit for DVB subtitles.
                    if (has_input)
                        ist.decoding_needed |= 1;
                    ost.encoding_needed = 1;


                    // Audio and video streams without a filter get a simple filter graph, which is
                    // built and configured here. Any failure returns -1.
                    if (ost.filter == null)
                    {
                        if (codec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO || codec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                        {
                            FilterGraph fg;
                            if (init_simple_filtergraph(ist, ost, out fg) == -1)
                                return -1;
                            if (configure_filtergraph(fg) != 0)
                            {
                                Log.E("Error opening filters!");
                                return -1;
                            }
                        }
                    }

                    // Re-read from native memory so that the following edits start from the
                    // encoder context's current state after the filter setup.
                    codec = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                    if (codec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                    {
                        // Frame rate fallback order: the filter sink's rate, then the input
                        // framerate, then the input r_frame_rate, then 25/1. The input-based steps
                        // apply only when the stream has an input.
                        if (ost.filter != null && ost.frame_rate.num == 0)
                            ost.frame_rate = AVFilterDll.av_buffersink_get_frame_rate(ost.filter.filter);
                        if (has_input && ost.frame_rate.num == 0)
                            ost.frame_rate = ist.framerate;
                        if (has_input && ost.frame_rate.num == 0)
                            ost.frame_rate = ist.st.r_frame_rate;
                        if (has_input && ost.frame_rate.num == 0)
                            ost.frame_rate = new AVRational { num = 25, den = 1 };

                        if (ost.enc != IntPtr.Zero)
                        {
                            AVCodec encodec_tmp = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));
                            // If the encoder lists supported rates and fps is not forced, the rate
                            // snaps to the nearest entry. supported_framerates is a native
                            // AVRational array, read at offset idx times its size.
                            if (encodec_tmp.supported_framerates != IntPtr.Zero && ost.force_fps == 0)
                            {
                                int idx = AVUtil.av_find_nearest_q_idx(ost.frame_rate, encodec_tmp.supported_framerates);
                                ost.frame_rate = (AVRational)Marshal.PtrToStructure((IntPtr)(encodec_tmp.supported_framerates.ToInt64() + idx * Marshal.SizeOf(typeof(AVRational))), typeof(AVRational));
                            }

                        }

                        /* MPEG-4 time_base must not exceed 16 bit */
                        if (codec.codec_id == AVCodecID.AV_CODEC_ID_MPEG4)
                            AVUtil.av_reduce(ref ost.frame_rate.num, ref ost.frame_rate.den, ost.frame_rate.num, ost.frame_rate.den, 0xffff);
                    }

                    switch (codec.codec_type)
                    {
                        case AVMediaType.AVMEDIA_TYPE_AUDIO:
                            // Audio parameters come from the first input link of the output
                            // buffersink, so this path needs ost.filter to be set. The time base
                            // is one sample, for example 1/48000 at 48 kHz.
                            AVFilterLink fl = (AVFilterLink)Marshal.PtrToStructure(Marshal.ReadIntPtr(((AVFilterContext)Marshal.PtrToStructure(ost.filter.filter, typeof(AVFilterContext))).inputs, 0 * IntPtr.Size), typeof(AVFilterLink));
                            codec.sample_fmt = (AVSampleFormat)fl.format;
                            codec.sample_rate = fl.sample_rate;
                            codec.channel_layout = fl.channel_layout;
                            codec.channels = AVFilterDll.avfilter_link_get_channels(ref fl);

                            codec.time_base = new AVRational { num = 1, den = codec.sample_rate };
                            break;
                        case AVMediaType.AVMEDIA_TYPE_VIDEO:
                            // The inverse of a zero frame rate has a zero den. In that case, when
                            // a filter exists, the time base falls back to the sink link's time
                            // base.
                            codec.time_base = AVUtil.av_inv_q(ost.frame_rate);
                            IntPtr ftmp = IntPtr.Zero;
                            AVFilterLink fl_video = new AVFilterLink();
                            if (ost.filter != null)
                            {
                                if (codec.time_base.num == 0 || codec.time_base.den == 0)
                                {
                                    ftmp = Marshal.ReadIntPtr(((AVFilterContext)Marshal.PtrToStructure(ost.filter.filter, typeof(AVFilterContext))).inputs, 0 * IntPtr.Size);
                                    fl_video = (AVFilterLink)Marshal.PtrToStructure(ftmp, typeof(AVFilterLink));
                                    codec.time_base = fl_video.time_base;
                                }
                            }

                            // Forced keyframe times are stored in AV_TIME_BASE (microsecond) units
                            // and are converted into codec ticks. For example, 2,000,000 at 1/25
                            // becomes 50.
                            for (k = 0; k < ost.forced_kf_count; k++)
                                ost.forced_kf_pts[k] = AVUtil.av_rescale_q(ost.forced_kf_pts[k], AVUtil.AV_TIME_BASE_Q(), codec.time_base);
                            // Reads the sink's first input link unless it was already read for the
                            // time base fallback above.
                            if (ftmp == IntPtr.Zero)
                            {
                                ftmp = Marshal.ReadIntPtr(((AVFilterContext)Marshal.PtrToStructure(ost.filter.filter, typeof(AVFilterContext))).inputs, 0 * IntPtr.Size);
                                fl_video = (AVFilterLink)Marshal.PtrToStructure(ftmp, typeof(AVFilterLink));
                            }

                            codec.width = fl_video.w;
                            codec.height = fl_video.h;
                            AVRational sar;
                            // Without -aspect, the SAR comes from the filtered frames. With
                            // -aspect it is derived from the filtered width and height, the same
                            // way as in stream copy.
                            if (ost.frame_aspect_ratio.num == 0)
                                sar = fl_video.sample_aspect_ratio;
                            else
                                sar = AVUtil.av_mul_q(ost.frame_aspect_ratio, new AVRational { num = codec.height, den = codec.width });
                            ost_st.sample_aspect_ratio = sar;
                            codec.sample_aspect_ratio = sar;

                            codec.pix_fmt = (AVPixelFormat)fl_video.format;
                            ost_st.avg_frame_rate = ost.frame_rate;
                            // The raw sample depth copied from the input is kept only if size and
                            // pixel format are unchanged. Otherwise it is replaced by
                            // frame_bits_per_raw_sample.
                            if (!has_input
                                || codec.width != icodec.width
                                || codec.height != icodec.height
                                || codec.pix_fmt != icodec.pix_fmt)
                            {
                                codec.bits_per_raw_sample = frame_bits_per_raw_sample;
                            }

                            if (!string.IsNullOrEmpty(ost.forced_keyframes))
                            {
                                // An "expr:" prefix makes the rest an expression evaluated against
                                // the named constants. The frame counters start at 0 and the
                                // previous-forced values start at NaN. Any other text goes to
                                // parse_forced_key_frames, which may also adjust codec.
                                if (string.Compare(ost.forced_keyframes, 0, "expr:", 0, "expr:".Length) == 0)
                                {
                                    ret = AVUtil.av_expr_parse(ref ost.forced_keyframes_pexpr, ost.forced_keyframes.Substring("expr:".Length), forced_keyframes_const_names, null, null, null, null, 0, IntPtr.Zero);
                                    if (ret < 0)
                                    {
                                        Log.E(string.Format("Invalid force_key_frames expression '{0}'", ost.forced_keyframes.Substring("expr:".Length)));
                                        return ret;
                                    }
                                    ost.forced_keyframes_expr_const_values[AVForcedKeyFrames.FKF_N] = 0;
                                    ost.forced_keyframes_expr_const_values[AVForcedKeyFrames.FKF_N_FORCED] = 0;
                                    ost.forced_keyframes_expr_const_values[AVForcedKeyFrames.FKF_PREV_FORCED_N] = AVUtil.NAN;
                                    ost.forced_keyframes_expr_const_values[AVForcedKeyFrames.FKF_PREV_FORCED_T] = AVUtil.NAN;
                                }
                                else
                                {
                                    if (parse_forced_key_frames(ost.forced_keyframes, ost, ref codec) == -1)
                                        return -1;
                                }
                            }
                            break;
                        case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                            // Subtitles use a millisecond time base. Width and height left at 0
                            // are taken from the source input stream's codec context.
                            codec.time_base = new AVRational { num = 1, den = 1000 };
                            if (codec.width == 0)
                            {
                                AVCodecContext icodec_tmp = (AVCodecContext)Marshal.PtrToStructure(input_streams[ost.source_index].st.codec, typeof(AVCodecContext));
                                codec.width = icodec_tmp.width;
                                codec.height = icodec_tmp.height;
                            }
                            break;
                        default:
                            // Any other media type being encoded aborts with -1.
                            return -1;
                    }
                }

                // Writes the managed copies of the encoder context, the format context and the
                // stream back to native memory.
                Marshal.StructureToPtr(codec, ost.enc_ctx, true);
                Marshal.StructureToPtr(oc, output_files[ost.file_index].ctx, true);
                Marshal.StructureToPtr(ost_st, ost.st, true);
            }

            // Second pass, after every encoder context is filled: open encoders (or apply options
            // for stream copy), then mirror each encoder context into its AVStream.
            for (int j_new = 0; j_new < nb_output_streams; j_new++)
            {
                ost = output_streams[j_new];
                AVCodecContext enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                AVStream ost_st;
                if (ost.encoding_needed != 0)
                {
                    
                    AVCodecContext dec = new AVCodecContext();

                    bool has_input = get_input_stream(ost, ref ist);
                    if (has_input)
                    {
                        dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
                    }
                    // The decoder's subtitle header is copied into a zeroed buffer one byte
                    // longer, so the copy ends in a zero byte. An allocation failure leaves
                    // through dump_format with ENOMEM.
                    if (has_input && dec.subtitle_header != IntPtr.Zero)
                    {
                        enc_ctx.subtitle_header = AVUtil.av_mallocz((uint)(dec.subtitle_header_size + 1));
                        if (enc_ctx.subtitle_header == IntPtr.Zero)
                        {
                            ret = AVError.ENOMEM;
                            goto dump_format;
                        }
                        CommonClass.CopyMemory(enc_ctx.subtitle_header, dec.subtitle_header, dec.subtitle_header_size);
                        enc_ctx.subtitle_header_size = dec.subtitle_header_size;
                        Marshal.StructureToPtr(enc_ctx, ost.enc_ctx, true);
                    }

                    // Sets threads to "auto" unless the user set it, and sets
                    // side_data_only_packets to 1 on every opened encoder.
                    if (AVUtil.av_dict_get(ost.encoder_opts, "threads", IntPtr.Zero, 0) == IntPtr.Zero)
                    {
                        AVUtil.av_dict_set(ref ost.encoder_opts, "threads", "auto", 0);
                    }

                    AVUtil.av_dict_set(ref ost.encoder_opts, "side_data_only_packets", "1", 0);

                    // Opens the encoder with its option dictionary. EXPERIMENTAL is reported
                    // through abort_codec_experimental with the encoder flag 1. Any failure keeps
                    // ret and leaves through dump_format.
                    if ((ret = CommonClass.Lock_Avcodec_Open(ost.enc_ctx, ost.enc, ref ost.encoder_opts)) < 0)
                    {
                        if (ret == AVError.EXPERIMENTAL)
                            abort_codec_experimental(ost.enc, 1);
                        Log.E(string.Format("Error while opening encoder for output stream {0}:{1} - maybe incorrect parameters such as bit_rate, rate, width or height", ost.file_index, ost.index));
                        goto dump_format;
                    }

                    // Re-read after opening, since the open fills fields such as frame_size that
                    // are used next.
                    enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                    AVCodec enc = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));



                    // Audio encoders without variable frame size make the buffersink deliver
                    // frames of exactly frame_size samples, for example 1024.
                    if (enc.type == AVMediaType.AVMEDIA_TYPE_AUDIO && (enc.capabilities & AVCodecCap.AV_CODEC_CAP_VARIABLE_FRAME_SIZE) == 0)
                        AVFilterDll.av_buffersink_set_frame_size(ost.filter.filter, (uint)enc_ctx.frame_size);
                    // Opening the encoder removes the options it consumed from encoder_opts, so
                    // this checks only the options left over.
                    if (assert_avoptions(ost.encoder_opts) == -1)
                        return -1;

                
                }
                else
                {
                    // Stream copy opens no encoder; its options are applied straight to the
                    // context, and a failure returns -1.
                    if (AVUtil.av_opt_set_dict(ost.enc_ctx, ref ost.encoder_opts) < 0)
                    {
                        Log.E("Error setting up codec context options.");
                        return -1;
                    }
                }



                ost_st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));

                // Copies the encoder context into the stream's own codec context and then sets
                // that context's codec pointer from enc_ctx explicitly.
                ret = AVCodecDll.avcodec_copy_context(ost_st.codec, ost.enc_ctx);
                if (ret < 0)
                {
                    Log.E("Error initializing the output stream codec context.");
                    return -1;
                }

                AVCodecContext codec_st = (AVCodecContext)Marshal.PtrToStructure(ost_st.codec, typeof(AVCodecContext));
                codec_st.codec = enc_ctx.codec;
                Marshal.StructureToPtr(codec_st, ost_st.codec, true);


                // Adding 0/1 returns the encoder time base in reduced form. For example, the AVI
                // case's 2/100 becomes 1/50.
                ost_st.time_base = AVUtil.av_add_q(enc_ctx.time_base, new AVRational { num = 0, den = 1 });

                Marshal.StructureToPtr(ost_st, ost.st, true);
                
            }

            for (i = 0; i < nb_input_streams; i++)
            {
                // Opens each input decoder. The first failure closes every output encoder context
                // and leaves through dump_format with that error.
                if ((ret = init_input_stream(i, error, error.Length)) < 0)
                {
                    for (i = 0; i < nb_output_streams; i++)
                    {
                        AVCodecDll.avcodec_close(output_streams[i].enc_ctx);
                    }
                    goto dump_format;
                }
            }

            /* discard unused programs */
            for (i = 0; i < nb_input_files; i++)
            {
                InputFile ifile = input_files[i];
                if (ifile.ctx == IntPtr.Zero)
                    return -1;
                // A program is discarded unless at least one of its streams is in use. Program
                // stream indexes are relative to the file, so they are offset by ist_index. A
                // program with no streams is always discarded.
                AVFormatContext ifile_ctx = (AVFormatContext)Marshal.PtrToStructure(ifile.ctx, typeof(AVFormatContext));
                if(ifile_ctx.nb_programs > 0)
                {
                    IntPtr[] programs = new IntPtr[ifile_ctx.nb_programs];
                    Marshal.Copy(ifile_ctx.programs,programs,0, (int)ifile_ctx.nb_programs);
                    for (k = 0; (ulong)k < ifile_ctx.nb_programs; k++)
                    {
                        AVProgram program = (AVProgram)Marshal.PtrToStructure(programs[k], typeof(AVProgram));
                        AVDiscard discard = AVDiscard.AVDISCARD_ALL;
                        if (program.nb_stream_indexes > 0)
                        {
                            int[] stream_index = new int[program.nb_stream_indexes];
                            Marshal.Copy(program.stream_index, stream_index, 0, (int)program.nb_stream_indexes);
                            
                            for (j = 0; (ulong)j < program.nb_stream_indexes; j++)
                            {
                                if (input_streams[ifile.ist_index + stream_index[j]].discard == 0)
                                {
                                    discard = AVDiscard.AVDISCARD_DEFAULT;
                                    break;
                                }
                            }
                        }
                        program.discard = discard;
                        Marshal.StructureToPtr(program, programs[k], true);
                    }
                }
            }

            /* write headers for all output files */
            for (i = 0; i < nb_output_files; i++)
            {
                if (output_files[i].ctx == IntPtr.Zero)
                    return -1;
                oc = (AVFormatContext)Marshal.PtrToStructure(output_files[i].ctx, typeof(AVFormatContext));
                // int_cb is installed before the header is written so that the muxer's I/O uses
                // that interrupt callback.
                oc.interrupt_callback = int_cb;
                Marshal.StructureToPtr(oc, output_files[i].ctx, true);
                if ((ret = AVFormatDll.avformat_write_header(output_files[i].ctx, ref output_files[i].opts)) < 0)
                {
                    Log.E(string.Format("Could not write header for output file{0} {1}", i, AVUtil.av_err2str(ret)));
                    // A header failure is logged with the real error, but EINVAL is returned after
                    // the dump. Files after the failing one are not written.
                    ret = AVError.EINVAL;
                    break;
                }

                // After writing the header, opts holds only the muxer options that went unused,
                // and those are checked here.
                if (assert_avoptions(output_files[i].opts) == -1)
                    return -1;
                AVOutputFormat fmt = (AVOutputFormat)Marshal.PtrToStructure(oc.oformat, typeof(AVOutputFormat));
                if (string.Compare(Marshal.PtrToStringAnsi(fmt.name), "rtp") != 0)
                {
                    want_sdp = 0;
                }
            }

        // Reached both normally and by goto from the failure paths above. The output formats are
        // printed only here, after the stream copy setup has filled in their parameters.
        dump_format:
            /* dump the file output parameters - cannot be done before in case
               of stream copy */
            for (i = 0; i < nb_output_files; i++)
            {
                if (output_files[i].ctx == IntPtr.Zero)
                    return -1;
                oc = (AVFormatContext)Marshal.PtrToStructure(output_files[i].ctx, typeof(AVFormatContext));
                AVFormatDll.av_dump_format(output_files[i].ctx, i,oc.filename, 1);
            }

            // A nonzero ret from any jump or from a header failure is returned only after the
            // dump.
            if (ret != 0)
            {
                return ret;
            }

            // Marks initialization complete, only on the success path.
            transcode_init_done = 1;

            return 0;
        }

        /// <summary>
        /// Opens the decoder only for streams whose decoding_needed is nonzero. In every successful
        /// case it resets next_pts and next_dts to long.MinValue, the INT64_MIN value FFmpeg uses
        /// as AV_NOPTS_VALUE, meaning no timestamp is known yet.
        /// </summary>
        private int init_input_stream(int ist_index, char[] error, int error_len)
        {
            int ret;
            InputStream ist = input_streams[ist_index];

            if (ist.decoding_needed != 0)
            {
                AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
                if (ist.dec == IntPtr.Zero)
                {
                    // A stream that needs decoding but has no decoder fails with EINVAL, and the
                    // log names the codec id.
                    Log.E(string.Format("Decoder (codec {0}) not found for input stream. ", Marshal.PtrToStringAnsi(AVCodecDll.avcodec_get_name(dec.codec_id))));
                    return AVError.EINVAL;
                }

                // Requests reference-counted frames from the decoder before it is opened.
                AVUtil.av_opt_set_int(ist.dec_ctx, "refcounted_frames", 1, 0);

                // DVB subtitles decoded for an encoder get compute_edt set to 1.
                // AV_DICT_DONT_OVERWRITE keeps any value the user already gave.
                if (dec.codec_id == AVCodecID.AV_CODEC_ID_DVB_SUBTITLE && (ist.decoding_needed & 1) != 0)
                {
                    AVUtil.av_dict_set(ref ist.decoder_opts, "compute_edt", "1", AVOpt.AV_DICT_DONT_OVERWRITE);
                }

                if (AVUtil.av_dict_get(ist.decoder_opts, "threads", IntPtr.Zero, 0) == IntPtr.Zero)
                {
                    AVUtil.av_dict_set(ref ist.decoder_opts, "threads", "auto", 0);
                }
                // Opens with threads defaulting to "auto". EXPERIMENTAL is reported with the
                // decoder flag 0, and the error is returned.
                if ((ret = CommonClass.Lock_Avcodec_Open(ist.dec_ctx, ist.dec, ref ist.decoder_opts)) < 0)
                {
                    if (ret == AVError.EXPERIMENTAL)
                        abort_codec_experimental(ist.dec, 0);

                    Log.E(string.Format("Error while opening decoder for input stream #{0}:{1} : {2}", ist.file_index, ist.st.index, AVUtil.av_err2str(ret)));
                    return ret;
                }

                // Options still in decoder_opts after opening were not consumed by the decoder and
                // are checked here.
                if (assert_avoptions(ist.decoder_opts) == -1)
                    return -1;
            }

            ist.next_pts = long.MinValue;
            ist.next_dts = long.MinValue;

            return 0;
        }

        /// <summary>
        /// Walks the decoder's offered formats in order. The first format without the hwaccel flag
        /// ends the walk and is left in p. A hwaccel format is tried only when a hwaccels entry
        /// matches it, no other hwaccel is active, and the stream requested that hwaccel or AUTO.
        /// For example, with [hw X, yuv420p, NONE], AUTO and X failing to init, p ends as yuv420p.
        /// An init failure is fatal only for an explicitly requested hwaccel.
        /// </summary>
        private int get_format(ref AVCodecContext s, IntPtr pix_fmts, out AVPixelFormat p)
        {
            // opaque holds the input stream index. ret is reused later for the init result.
            int ret = s.opaque.ToInt32();
            InputStream ist = input_streams[ret];
            // pix_fmts is the decoder's native list of offered formats, ended by AV_PIX_FMT_NONE;
            // i is the position of p in it.
            int i = 0;
            p = (AVPixelFormat)Marshal.ReadInt32(pix_fmts);

            for (; p != AVPixelFormat.AV_PIX_FMT_NONE; p = (AVPixelFormat)Marshal.ReadInt32(pix_fmts, ++i * sizeof(int)))
            {
                IntPtr fd_ptr = AVUtil.av_pix_fmt_desc_get(p);
                if (fd_ptr == IntPtr.Zero)
                {
                    // Formats without a descriptor are passed over.
                    continue;
                }
                AVPixFmtDescriptor fd = (AVPixFmtDescriptor)Marshal.PtrToStructure(fd_ptr, typeof(AVPixFmtDescriptor));
                if ((fd.flags & AVPixFmtFlag.AV_PIX_FMT_FLAG_HWACCEL) == 0)
                    break;
                int hwaccel_Idx;
                get_hwaccel(p, out hwaccel_Idx);
                if (hwaccel_Idx < 0)
                    continue;
                HWAccel hwaccel = hwaccels[hwaccel_Idx];
                if (ist.active_hwaccel_id != HWAccelID.HWACCEL_NONE && ist.active_hwaccel_id != hwaccel.id)
                    continue;
                if (ist.hwaccel_id != HWAccelID.HWACCEL_AUTO && ist.hwaccel_id != hwaccel.id)
                    continue;
                if ((ret = hwaccel.init(ref s)) < 0)
                {
                    if (ist.hwaccel_id == hwaccel.id)
                    {
                        Log.E(string.Format("{0} hwaccel requested for input stream {1}:{2}, but cannot be initialized.", hwaccel.name, ist.file_index, ist.st.index));
                        return -1;
                    }
                    continue;
                }
                // Records the chosen hwaccel and its format, which get_buffer compares against
                // each frame.
                ist.active_hwaccel_id = hwaccel.id;
                ist.hwaccel_pix_fmt = p;
                break;
            }

            // Returns 0 with the chosen format in p. If the list runs out, p is AV_PIX_FMT_NONE.
            return 0;
        }

        /// <summary>
        /// Frames in the stream's hwaccel pixel format use that hwaccel's buffer allocator when one
        /// is set. All other frames use the default allocator.
        /// </summary>
        private int get_buffer(ref AVCodecContext s, ref AVFrame frame, int flags)
        {
            int ret = s.opaque.ToInt32();
            InputStream ist = input_streams[ret];
            if(ist.hwaccel_get_buffer != null && frame.format == (int)ist.hwaccel_pix_fmt)
            {
                return ist.hwaccel_get_buffer(ref s, ref frame, flags);
            }
            return AVCodecDll.avcodec_default_get_buffer2(ref s, ref frame, flags);
        }

        /// <summary>
        /// Scans hwaccels up to the first entry with a null name, which ends the table. With no
        /// break, the last matching entry wins, and index stays -1 when none matches.
        /// </summary>
        private void get_hwaccel(AVPixelFormat pix_fmt, out int index)
        {
            index = -1;
            for(int i=0; hwaccels[i].name != null; i++)
            {
                if(hwaccels[i].pix_fmt == pix_fmt)
                {
                    index = i;
                }
            }
        }


    }


}

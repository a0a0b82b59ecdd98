/*
 * Reads packets from the input files and routes each one through process_input_packet. That method
 * keeps per-stream dts/pts clocks in AV_TIME_BASE microseconds and either decodes the packet or
 * copies it unchanged to stream-copy outputs. Audio and video go through decode_packet's
 * send/receive loop into decode_audio or decode_video, which stamp each frame and hand it to
 * send_frame_to_filters. Subtitles go through transcode_subtitles, which encodes them for subtitle
 * outputs and also draws their bitmaps on a BGRA canvas that is pushed into filter graphs as
 * video. The canvas state (frame, last_pts, end_pts) is shared by the sub2video methods and exists
 * only after sub2video_prepare runs; native structs are copied in with Marshal.PtrToStructure and
 * written back with StructureToPtr where a change must reach the native side.
 */
using System;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The input side of the transcoder: reading packets, decoding them over libavcodec's
    /// send/receive calls into the filter graphs' buffer sources, stream copy, subtitles, and
    /// subtitles drawn as video (sub2video).
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>AVSubtitleType SUBTITLE_BITMAP.</summary>
        private const int SUBTITLE_BITMAP = 1;

        /// <summary>The next packet of the file; EAGAIN while -re holds reading back to real time.</summary>
        private int get_input_packet(InputFile f, ref AVPacket pkt)
        {
            // When rate_emu is non-zero, reading is held back: if any stream's dts is ahead of the
            // microseconds elapsed since ist.start, the caller gets EAGAIN and must try again
            // later. Example: a stream at dts 2,000,000 with 1.5 s elapsed yields EAGAIN.
            if (f.rate_emu != 0)
            {
                for (int i = 0; i < f.nb_streams; i++)
                {
                    InputStream ist = input_streams[f.ist_index + i];
                    long now = AVUtil.av_gettime_relative() - ist.start;
                    if (ist.dts > now)
                        return (int)AVERROR.EAGAIN;
                }
            }
            // Returns av_read_frame's result: 0 with pkt filled, or a negative error such as end
            // of file.
            return AVFormatDll.av_read_frame(f.ctx, ref pkt);
        }

        /// <summary>Logs once a stream the input file added after it was opened.</summary>
        private void report_new_stream(int input_index, ref AVPacket pkt)
        {
            InputFile file = input_files[input_index];
            // nb_streams_warn counts the streams already reported, so only an index at or past it
            // is logged. Setting it to index+1 afterwards stops repeat messages.
            if (pkt.stream_index < file.nb_streams_warn)
                return;
            AVFormatContext ctx = (AVFormatContext)Marshal.PtrToStructure(file.ctx, typeof(AVFormatContext));
            // ctx.streams is a native array of AVStream pointers, so the element is read at
            // stream_index times the pointer size.
            AVStream st = (AVStream)Marshal.PtrToStructure(Marshal.ReadIntPtr(ctx.streams, pkt.stream_index * IntPtr.Size), typeof(AVStream));
            // The first int of codecpar is read as the media type. The DTS is printed in seconds
            // through the stream time base, or as NOPTS when the packet has none (long.MinValue).
            Log.E(string.Format("New {0} stream {1}:{2} at pos:{3} and DTS:{4}s", AVUtil.av_get_media_type_string((AVMediaType)Marshal.ReadInt32(st.codecpar)), input_index, pkt.stream_index, pkt.pos,
                pkt.dts == long.MinValue ? "NOPTS" : (pkt.dts * AVUtil.av_q2d(st.time_base)).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)));
            file.nb_streams_warn = pkt.stream_index + 1;
        }

        /// <summary>
        /// Handles one packet of the stream (has_pkt false: the end of the input, the decoder is
        /// drained and its filters are ended): keeps the stream's timestamps, decodes the packet
        /// when the stream is decoded, and copies it to the stream-copy outputs. Returns 1 when it
        /// gave decoded output, 0 when not, -1 on a fatal error.
        /// </summary>
        private int process_input_packet(InputStream ist, ref AVPacket pkt, bool has_pkt)
        {
            // This is a managed copy of the decoder context taken now; values the decoder changes
            // later are not seen through it.
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            int got_output = 0;
            if (ist.saw_first_ts == 0)
            {
                // On the first packet, dts starts negative by the decoder's reordering delay,
                // which is has_b_frames frames at the average rate. Example: has_b_frames 2 at 25
                // fps gives -2*1,000,000/25 = -80,000 microseconds.
                ist.dts = ist.st.avg_frame_rate.num != 0 ? (long)(-dec.has_b_frames * AVUtil.AV_TIME_BASE / AVUtil.av_q2d(ist.st.avg_frame_rate)) : 0;
                ist.pts = 0;
                // For a stream that is only copied, the first packet's pts (in microseconds) is
                // added so the clock starts at the real stream time.
                if (has_pkt && pkt.pts != long.MinValue && ist.decoding_needed == 0)
                {
                    ist.dts += AVUtil.av_rescale_q(pkt.pts, ist.st.time_base, AVUtil.AV_TIME_BASE_Q());
                    ist.pts = ist.dts;
                }
                ist.saw_first_ts = 1;
            }
            // long.MinValue is the no-timestamp value; next values that are still unset take the
            // current clock.
            if (ist.next_dts == long.MinValue)
                ist.next_dts = ist.dts;
            if (ist.next_pts == long.MinValue)
                ist.next_pts = ist.pts;
            if (has_pkt && pkt.dts != long.MinValue)
            {
                // A packet dts overrides the predicted clock. For decoded video, pts is left to
                // decode_video, which takes it from best_effort_timestamp, because reordered
                // frames have a pts that differs from their dts.
                ist.next_dts = ist.dts = AVUtil.av_rescale_q(pkt.dts, ist.st.time_base, AVUtil.AV_TIME_BASE_Q());
                if (dec.codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO || ist.decoding_needed == 0)
                    ist.next_pts = ist.pts = ist.dts;
            }

            if (ist.decoding_needed != 0)
            {
                int ret;
                // The decoders start from the predicted next timestamps; decode_packet and
                // decode_audio advance next_pts and next_dts from there.
                ist.pts = ist.next_pts;
                ist.dts = ist.next_dts;
                switch (dec.codec_type)
                {
                    case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    case AVMediaType.AVMEDIA_TYPE_VIDEO:
                        ret = decode_packet(ist, ref pkt, has_pkt, ref got_output);
                        break;
                    case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                        ret = transcode_subtitles(ist, ref pkt, has_pkt, ref got_output);
                        break;
                    default:
                        // Codec types other than audio, video and subtitle are fatal.
                        return -1;
                }
                // int.MinValue is decode_packet's marker for a filter failure, with the message
                // already in error. Other negative results are only logged, and processing goes
                // on, including the stream copy below.
                if (ret == int.MinValue)
                    return -1;
                if (ret < 0)
                    Log.E(string.Format("Error while decoding stream #{0}:{1}: {2}", ist.file_index, ist.st.index, AVUtil.av_err2str(ret)));
                if (!has_pkt)
                {
                    // The decoder is drained at once: its filters end now.
                    for (int i = 0; i < ist.nb_filters; i++)
                    {
                        // A null frame tells each buffer source that its input ended. AVERROR_EOF
                        // means the source had already ended and is not treated as an error.
                        if (ist.filters[i].filter != IntPtr.Zero && (ret = AVFilterDll.av_buffersrc_add_frame(ist.filters[i].filter, IntPtr.Zero)) < 0 && ret != AVUtil.AVERROR_EOF())
                        {
                            error = "Error marking filters as finished: " + AVUtil.av_err2str(ret);
                            return -1;
                        }
                    }
                    // At the end of input no output is reported, whatever the drain produced.
                    got_output = 0;
                }
            }
            else
            {
                // Stream copy: the next dts follows from the frame size or rate.
                ist.dts = ist.next_dts;
                // Audio advances by one frame of samples: frame_size 1024 at 48000 Hz adds
                // 1,000,000*1024/48000 = 21,333 microseconds (integer division). Audio with a
                // sample rate of zero does not advance.
                if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && dec.sample_rate > 0)
                    ist.next_dts += (long)AVUtil.AV_TIME_BASE * dec.frame_size / dec.sample_rate;
                else if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                {
                    // With a forced input rate, next_dts moves to the next whole frame: it is
                    // converted to a frame count in 1/framerate, one is added, and it is converted
                    // back. At 25 fps, 1,000,000 becomes frame 25, then 26, then 1,040,000.
                    // Otherwise the packet duration is used, then the decoder's frame rate.
                    if (ist.framerate.num != 0)
                    {
                        long next_dts = AVUtil.av_rescale_q(ist.next_dts, AVUtil.AV_TIME_BASE_Q(), AVUtil.av_inv_q(ist.framerate));
                        ist.next_dts = AVUtil.av_rescale_q(next_dts + 1, AVUtil.av_inv_q(ist.framerate), AVUtil.AV_TIME_BASE_Q());
                    }
                    else if (has_pkt && pkt.duration != 0)
                        ist.next_dts += AVUtil.av_rescale_q(pkt.duration, ist.st.time_base, AVUtil.AV_TIME_BASE_Q());
                    else if (dec.framerate.num != 0)
                        ist.next_dts += (long)AVUtil.AV_TIME_BASE * dec.framerate.den / dec.framerate.num;
                }
                // For copied streams pts equals dts, since packets are not reordered here.
                ist.pts = ist.dts;
                ist.next_pts = ist.next_dts;
            }
            // Each packet is also copied to every output stream that takes this stream without
            // encoding; while draining (no packet) nothing is copied.
            for (int i = 0; has_pkt && i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                if (!check_output_constraints(ist, ost) || ost.encoding_needed != 0)
                    continue;
                do_streamcopy(ist, ost, ref pkt);
            }
            return got_output;
        }

        /// <summary>
        /// Sends the packet (none: drain) to the audio or video decoder and passes every frame it
        /// returns to decode_audio/decode_video. Returns 0, a decoding error, or int.MinValue when
        /// the filters refused a frame.
        /// </summary>
        private int decode_packet(InputStream ist, ref AVPacket pkt, bool has_pkt, ref int got_output)
        {
            // Both frames are allocated on first use and kept on the stream for reuse.
            // decoded_frame receives decoder output, and filter_frame holds the extra references
            // for graphs before the last one.
            if (ist.decoded_frame == IntPtr.Zero && (ist.decoded_frame = AVUtil.av_frame_alloc()) == IntPtr.Zero)
                return AVError.ENOMEM;
            if (ist.filter_frame == IntPtr.Zero && (ist.filter_frame = AVUtil.av_frame_alloc()) == IntPtr.Zero)
                return AVError.ENOMEM;
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            bool video = dec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO;
            // Video packets are given the stream's predicted dts, rescaled from microseconds back
            // to the stream time base in place of the demuxer's value.
            if (video && has_pkt)
                pkt.dts = AVUtil.av_rescale_q(ist.dts, AVUtil.AV_TIME_BASE_Q(), ist.st.time_base);
            update_benchmark(null);
            // Without a packet, a null packet puts the decoder into draining mode so it returns
            // the frames it still holds.
            int ret = has_pkt ? AVCodecDll.avcodec_send_packet(ist.dec_ctx, ref pkt) : AVCodecDll.avcodec_send_packet(ist.dec_ctx, IntPtr.Zero);
            // EAGAIN (decoder full) and AVERROR_EOF (already draining) still let buffered frames
            // be received below; any other error returns at once.
            if (ret < 0 && ret != (int)AVERROR.EAGAIN && ret != AVUtil.AVERROR_EOF())
                return ret;
            int err = 0;
            // Frames are received until the decoder has none for now (EAGAIN) or is fully drained
            // (EOF). A failure sending a frame to the filters ends the loop through err.
            while (err >= 0)
            {
                ret = AVCodecDll.avcodec_receive_frame(ist.dec_ctx, ist.decoded_frame);
                if (ret == (int)AVERROR.EAGAIN || ret == AVUtil.AVERROR_EOF())
                    break;
                if (ret < 0)
                    return ret;
                got_output = 1;
                err = video ? decode_video(ist) : decode_audio(ist, ref pkt, has_pkt);
                // Both frames are unreferenced after each pass, so the next avcodec_receive_frame
                // gets empty frames.
                AVUtil.av_frame_unref(ist.filter_frame);
                AVUtil.av_frame_unref(ist.decoded_frame);
            }
            update_benchmark(string.Format("decode {0}.{1}", ist.file_index, ist.st.index));
            if (err < 0)
            {
                error = "Failed to inject frame into filter network: " + AVUtil.av_err2str(err);
                return int.MinValue;
            }
            // The video clock advances once per packet. Example: duration 3600 in a 1/90000 time
            // base gives 40,000 microseconds. Without a known dts or a duration, next_dts becomes
            // unknown; next_pts moves only when a frame came out.
            if (video && has_pkt)
            {
                // The next dts is one frame on: the packet's duration, else the decoder's frame rate.
                long duration = 0;
                // Read again so that values the decoder set during this call are seen.
                dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
                if (pkt.duration != 0)
                    duration = AVUtil.av_rescale_q(pkt.duration, ist.st.time_base, AVUtil.AV_TIME_BASE_Q());
                else if (dec.framerate.num != 0 && dec.framerate.den != 0)
                    duration = (long)AVUtil.AV_TIME_BASE * dec.framerate.den / dec.framerate.num;
                if (ist.dts != long.MinValue && duration != 0)
                    ist.next_dts += duration;
                else
                    ist.next_dts = long.MinValue;
                if (got_output != 0)
                    ist.next_pts += duration;
            }
            return 0;
        }

        /// <summary>Gives the decoded frame to every filter graph the stream feeds (the last one takes the frame itself).</summary>
        private int send_frame_to_filters(InputStream ist)
        {
            // Each graph before the last gets a new reference in filter_frame, and the last gets
            // decoded_frame itself. Without AV_BUFFERSRC_FLAG_KEEP_REF the buffer source takes
            // over the frame's reference and leaves the frame empty, so filter_frame is free again
            // for the next graph.
            for (int i = 0; i < ist.nb_filters; i++)
            {
                IntPtr f = ist.decoded_frame;
                if (i < ist.nb_filters - 1)
                {
                    f = ist.filter_frame;
                    int r = AVUtil.av_frame_ref(f, ist.decoded_frame);
                    if (r < 0)
                        return r;
                }
                int ret = AVFilterDll.av_buffersrc_add_frame_flags(ist.filters[i].filter, f, AVUtil.AV_BUFFERSRC_FLAG_PUSH);
                // A graph that already reached EOF is passed over without error.
                if (ret < 0 && ret != AVUtil.AVERROR_EOF())
                    return ret;
            }
            return 0;
        }

        /// <summary>
        /// A decoded audio frame: advances the stream's clock by its samples, gives it a pts in
        /// 1/sample_rate (from the frame, the packet or the clock) and sends it to the filters.
        /// </summary>
        private int decode_audio(InputStream ist, ref AVPacket pkt, bool has_pkt)
        {
            AVFrame frame = (AVFrame)Marshal.PtrToStructure(ist.decoded_frame, typeof(AVFrame));
            // A sample rate of zero or less would divide by zero below, so it is rejected as
            // EINVAL.
            if (frame.sample_rate <= 0)
                return AVError.EINVAL;
            ist.samples_decoded += (ulong)frame.nb_samples;
            ist.frames_decoded++;
            // The clocks advance by the frame's length: 1024 samples at 44100 Hz adds 23,219
            // microseconds.
            ist.next_pts += (long)AVUtil.AV_TIME_BASE * frame.nb_samples / frame.sample_rate;
            ist.next_dts += (long)AVUtil.AV_TIME_BASE * frame.nb_samples / frame.sample_rate;
            AVRational tb;
            // The pts comes from the frame's own pts, which also resets all four clocks; else from
            // the packet's pts; else from the stream's dts in microseconds.
            if (frame.pts != long.MinValue)
            {
                tb = ist.st.time_base;
                ist.dts = ist.next_dts = ist.pts = ist.next_pts = AVUtil.av_rescale_q(frame.pts, tb, AVUtil.AV_TIME_BASE_Q());
            }
            else if (has_pkt && pkt.pts != long.MinValue)
            {
                frame.pts = pkt.pts;
                tb = ist.st.time_base;
            }
            else
            {
                frame.pts = ist.dts;
                tb = AVUtil.AV_TIME_BASE_Q();
            }
            // The packet pts is cleared so that a second frame from the same packet does not reuse
            // it and falls back to the clock instead.
            if (has_pkt)
                pkt.pts = long.MinValue;
            AVRational rate = new AVRational { num = 1, den = frame.sample_rate };
            // av_rescale_delta converts to 1/sample_rate and carries the rounding remainder
            // between frames in filter_in_rescale_delta_last, so frames of nb_samples stay back to
            // back instead of drifting.
            if (frame.pts != long.MinValue)
                frame.pts = AVUtil.av_rescale_delta(tb, frame.pts, rate, frame.nb_samples, ref ist.filter_in_rescale_delta_last, rate);
            // The changed copy is written back to the native frame before it is sent.
            Marshal.StructureToPtr(frame, ist.decoded_frame, false);
            return send_frame_to_filters(ist);
        }

        /// <summary>
        /// A decoded video frame: its best-effort timestamp becomes its pts and the stream's clock,
        /// the stream's aspect ratio is applied, and it goes to the filters.
        /// </summary>
        private int decode_video(InputStream ist)
        {
            AVFrame frame = (AVFrame)Marshal.PtrToStructure(ist.decoded_frame, typeof(AVFrame));
            // A non-negative top_field_first set for the stream overrides the decoder's value.
            if (ist.top_field_first >= 0)
                frame.top_field_first = ist.top_field_first;
            ist.frames_decoded++;
            ist.hwaccel_retrieved_pix_fmt = (AVPixelFormat)frame.format;
            // best_effort_timestamp is in the stream time base. It becomes the frame pts and, in
            // microseconds, both pts clocks; frames without it keep the decoder's pts.
            if (frame.best_effort_timestamp != long.MinValue)
            {
                frame.pts = frame.best_effort_timestamp;
                ist.next_pts = ist.pts = AVUtil.av_rescale_q(frame.pts, ist.st.time_base, AVUtil.AV_TIME_BASE_Q());
            }
            // A stream-level aspect ratio takes precedence over the decoder's.
            if (ist.st.sample_aspect_ratio.num != 0)
                frame.sample_aspect_ratio = ist.st.sample_aspect_ratio;
            Marshal.StructureToPtr(frame, ist.decoded_frame, false);
            return send_frame_to_filters(ist);
        }

        /// <summary>
        /// Decodes a subtitle packet, draws it for sub2video and encodes it for the subtitle
        /// outputs made from this stream.
        /// </summary>
        private int transcode_subtitles(InputStream ist, ref AVPacket pkt, bool has_pkt, ref int got_output)
        {
            AVSubtitle subtitle;
            // Without a packet, an empty one (size 0) is given to the decoder to drain it.
            AVPacket p = has_pkt ? pkt : new AVPacket();
            int got = 0;
            int ret = AVCodecDll.avcodec_decode_subtitle2(ist.dec_ctx, out subtitle, ref got, ref p);
            // A failed decode or no subtitle ends here. On an empty packet (end of stream) the
            // sub2video canvas is cleared and its filters are ended.
            if (ret < 0 || got == 0)
            {
                if (p.size == 0)
                    sub2video_flush(ist);
                return ret;
            }
            got_output = 1;
            // The subtitle is drawn for sub2video first; sub2video_update returns at once for
            // streams that have no canvas.
            sub2video_update(ist, true, ref subtitle);
            // Only subtitles with rectangles count as frames and are encoded, and only for
            // matching outputs that encode to a subtitle codec.
            if (subtitle.num_rects != 0)
            {
                ist.frames_decoded++;
                for (int i = 0; i < nb_output_streams; i++)
                {
                    OutputStream ost = output_streams[i];
                    if (!check_output_constraints(ist, ost) || ost.encoding_needed == 0
                        || ((AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec))).type != AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                        continue;
                    do_subtitle_out(output_files[ost.file_index].ctx, ost, ist, ref subtitle);
                }
            }
            // The subtitle is freed after the outputs have used it.
            AVCodecDll.avsubtitle_free(ref subtitle);
            return ret;
        }

        /// <summary>Whether the packets of ist go to ost now: its source, not finished, past the output's start.</summary>
        private bool check_output_constraints(InputStream ist, OutputStream ost)
        {
            OutputFile of = output_files[ost.file_index];
            // source_index is a global index into input_streams: the file's first stream index
            // plus the stream's index within its file.
            if (ost.source_index != input_files[ist.file_index].ist_index + ist.st.index)
                return false;
            if (ost.finished != 0)
                return false;
            // Nothing is passed before the output's start time (in microseconds); long.MinValue
            // means no start time was set.
            return of.start_time == long.MinValue || ist.pts >= of.start_time;
        }

        /// <summary>
        /// Writes a packet unchanged to a stream-copy output: starting at a key frame, within the
        /// start and recording times, with its timestamps moved to the output stream's time base.
        /// </summary>
        private void do_streamcopy(InputStream ist, OutputStream ost, ref AVPacket pkt)
        {
            OutputFile of = output_files[ost.file_index];
            InputFile f = input_files[ist.file_index];
            // The start time is in microseconds (0 when unset) and is also converted to both
            // stream time bases, so packet timestamps can be compared with it and shifted by it.
            long start_time = of.start_time == long.MinValue ? 0 : of.start_time;
            AVStream ost_st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
            long ost_tb_start_time = AVUtil.av_rescale_q(start_time, AVUtil.AV_TIME_BASE_Q(), ost_st.time_base);
            long ist_tb_start_time = AVUtil.av_rescale_q(start_time, AVUtil.AV_TIME_BASE_Q(), ist.st.time_base);
            // The first packet written must be a key frame (flag bit 1) unless
            // copy_initial_nonkeyframes is set.
            if (ost.frame_number == 0 && (pkt.flags & 1) == 0 && ost.copy_initial_nonkeyframes == 0)
                return;
            // Until the first packet is written, packets before the start time are dropped unless
            // copy_prior_start is set. The comparison uses the packet pts in the stream time base,
            // or the stream clock in microseconds when the packet has no pts.
            if (ost.frame_number == 0 && ost.copy_prior_start == 0 && (pkt.pts == long.MinValue ? ist.pts < start_time : pkt.pts < ist_tb_start_time))
                return;
            // Reaching start plus the output's recording time (long.MaxValue when unlimited)
            // closes the output stream instead of skipping one packet. Example: start 2 s and
            // recording 10 s close it at ist.pts >= 12,000,000.
            if (of.recording_time != long.MaxValue && ist.pts >= of.recording_time + start_time)
            {
                close_output_stream(ost);
                return;
            }
            if (f.recording_time != long.MaxValue)
            {
                // The input's own limit is measured from the container start time plus any
                // requested input start time.
                long fstart = ((AVFormatContext)Marshal.PtrToStructure(f.ctx, typeof(AVFormatContext))).start_time;
                if (f.start_time != long.MinValue)
                    fstart += f.start_time;
                if (ist.pts >= f.recording_time + fstart)
                {
                    close_output_stream(ost);
                    return;
                }
            }
            AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (enc.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                ost.sync_opts++;
            AVPacket opkt = new AVPacket();
            // The output packet shares the input's data by reference; if that fails, the packet is
            // dropped without a message.
            if (AVCodecDll.av_packet_ref(ref opkt, ref pkt) < 0)
                return;
            // Timestamps move to the output time base and are shifted back by the start time, so
            // the output begins near zero; a missing dts is taken from the stream clock. Example:
            // pts 180000 in 1/90000 into 1/1000 with a 1 s start gives 2000 - 1000 = 1000.
            opkt.pts = pkt.pts != long.MinValue ? AVUtil.av_rescale_q(pkt.pts, ist.st.time_base, ost_st.time_base) - ost_tb_start_time : long.MinValue;
            opkt.dts = (pkt.dts == long.MinValue ? AVUtil.av_rescale_q(ist.dts, AVUtil.AV_TIME_BASE_Q(), ost_st.time_base)
                                                 : AVUtil.av_rescale_q(pkt.dts, ist.st.time_base, ost_st.time_base)) - ost_tb_start_time;
            opkt.duration = AVUtil.av_rescale_q(pkt.duration, ist.st.time_base, ost_st.time_base);
            write_frame(of.ctx, ref opkt, ost);
        }

        /// <summary>
        /// The video input of a filter graph: a buffer source with the stream's size, pixel format,
        /// time base, aspect ratio and frame rate (a subtitle stream is drawn on a canvas first),
        /// a constant frame rate when -r was given for the input, and the input trim.
        /// </summary>
        private int configure_input_video_filter(FilterGraph fg, InputFilter ifilter, ref AVFilterInOut in1)
        {
            InputStream ist = ifilter.ist;
            InputFile f = input_files[ist.file_index];
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            // With a forced input rate, the buffer source time base is 1/rate, matching the
            // frame-number timestamps that setpts N gives; otherwise the stream time base is used.
            AVRational tb = ist.framerate.num != 0 ? AVUtil.av_inv_q(ist.framerate) : ist.st.time_base;
            AVRational fr = ist.framerate;
            int ret, pad_idx = 0;
            // Only audio is refused; subtitle input is accepted and drawn through sub2video.
            if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
            {
                Log.E("Cannot connect video filter to audio input");
                return AVError.EINVAL;
            }
            // Without a forced rate, the rate is guessed from the container. It is passed as
            // frame_rate only when both parts are non-zero.
            if (fr.num == 0)
                fr = AVFormatDll.av_guess_frame_rate(f.ctx, ref ist.st, IntPtr.Zero);
            // sub2video_prepare sets resample_width, resample_height and the BGRA format used in
            // args, so it must run before they are read.
            if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE && (ret = sub2video_prepare(ist)) < 0)
                return ret;
            // The aspect ratio is the stream's, else the decoder's. A zero denominator becomes 0/1
            // (unknown) so the argument stays valid.
            AVRational sar = ist.st.sample_aspect_ratio.num != 0 ? ist.st.sample_aspect_ratio : dec.sample_aspect_ratio;
            if (sar.den == 0)
                sar = new AVRational { num = 0, den = 1 };
            // Example for 1920x1080 forced to 25 fps: video_size=1920x1080, pix_fmt as its enum
            // number, time_base=1/25, pixel_aspect=1/1, then frame_rate=25/1.
            string args = string.Format("video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                ist.resample_width, ist.resample_height, ist.resample_pix_fmt, tb.num, tb.den, sar.num, sar.den);
            if (fr.num != 0 && fr.den != 0)
                args += string.Format(":frame_rate={0}/{1}", fr.num, fr.den);
            string name = string.Format("graph {0} input from stream {1}:{2}", fg.index, ist.file_index, ist.st.index);
            if ((ret = AVFilterDll.avfilter_graph_create_filter(ref ifilter.filter, AVFilterDll.avfilter_get_by_name("buffer"), name, args, IntPtr.Zero, fg.graph)) < 0)
                return ret;
            IntPtr last_filter = ifilter.filter;
            // A forced rate inserts setpts=N, which numbers frames 0, 1, 2 in the 1/rate time base
            // so they are evenly spaced.
            if (ist.framerate.num != 0)
            {
                IntPtr setpts = IntPtr.Zero;
                name = string.Format("force CFR for input from stream {0}:{1}", ist.file_index, ist.st.index);
                if ((ret = AVFilterDll.avfilter_graph_create_filter(ref setpts, AVFilterDll.avfilter_get_by_name("setpts"), name, "N", IntPtr.Zero, fg.graph)) < 0)
                    return ret;
                if ((ret = AVFilterDll.avfilter_link(last_filter, 0, setpts, 0)) < 0)
                    return ret;
                last_filter = setpts;
            }
            long tsoffset = 0;
            // With copy_ts, the trim's start is moved by the container start time plus the input's
            // start time, because timestamps keep their original offset.
            if (copy_ts != 0)
            {
                tsoffset = f.start_time == long.MinValue ? 0 : f.start_time;
                long ctx_start = ((AVFormatContext)Marshal.PtrToStructure(f.ctx, typeof(AVFormatContext))).start_time;
                if (ctx_start != long.MinValue)
                    tsoffset += ctx_start;
            }
            name = string.Format("trim for input stream {0}:{1}", ist.file_index, ist.st.index);
            // The trim has a start only when an input start time was set and accurate_seek is on;
            // recording_time limits its length. insert_trim updates last_filter and pad_idx to the
            // end of the chain.
            ret = insert_trim(f.start_time == long.MinValue || f.accurate_seek == 0 ? long.MinValue : tsoffset, f.recording_time, ref last_filter, ref pad_idx, name);
            if (ret < 0)
                return ret;
            // The end of the chain is linked to the graph's open input pad.
            return AVFilterDll.avfilter_link(last_filter, 0, in1.filter_ctx, (uint)in1.pad_idx);
        }

        /// <summary>
        /// Gives the decoder a channel layout when it has none: the default one for its channel
        /// count (up to guess_layout_max channels). 1 when the decoder has a layout.
        /// </summary>
        private int guess_input_channel_layout(InputStream ist)
        {
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            // An existing layout is kept, and the method returns 1.
            if (dec.channel_layout != 0)
                return 1;
            // Channel counts above guess_layout_max are not guessed, and the method returns 0.
            if (dec.channels > ist.guess_layout_max)
                return 0;
            dec.channel_layout = (ulong)AVUtil.av_get_default_channel_layout(dec.channels);
            // When there is no default layout for the count, the method returns 0 and leaves the
            // native context unchanged; only a layout that was found is written back.
            if (dec.channel_layout == 0)
                return 0;
            Marshal.StructureToPtr(dec, ist.dec_ctx, false);
            Log.E(string.Format("Guessed Channel Layout for Input Stream #{0}.{1} : 0x{2:x}", ist.file_index, ist.st.index, dec.channel_layout));
            return 1;
        }

        /// <summary>
        /// A subtitle stream read as video: its canvas is the decoder's size, else the largest
        /// video of the file, else 720x576, in 32-bit RGB.
        /// </summary>
        private int sub2video_prepare(InputStream ist)
        {
            AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
            int w = dec.width, h = dec.height;
            // The fallback takes the largest width and the largest height over the file's video
            // streams, each found separately, then at least 720x576 if either is still zero.
            // Example: streams of 1280x720 and 640x960 give 1280x960.
            if (w == 0 || h == 0)
            {
                foreach (InputStream other in input_streams)
                {
                    if (other.file_index != ist.file_index)
                        continue;
                    AVCodecContext c = (AVCodecContext)Marshal.PtrToStructure(other.st.codec, typeof(AVCodecContext));
                    if (c.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                    {
                        w = Math.Max(w, c.width);
                        h = Math.Max(h, c.height);
                    }
                }
                if (w == 0 || h == 0)
                {
                    w = Math.Max(w, 720);
                    h = Math.Max(h, 576);
                }
            }
            ist.sub2video.w = ist.resample_width = w;
            ist.sub2video.h = ist.resample_height = h;
            // The canvas is BGRA, 4 bytes per pixel as sub2video_update writes it, and
            // resample_pix_fmt carries this format into the buffer source args.
            dec.pix_fmt = AVPixelFormat.AV_PIX_FMT_BGRA;
            ist.resample_pix_fmt = (int)dec.pix_fmt;
            Marshal.StructureToPtr(dec, ist.dec_ctx, false);
            // A non-null sub2video.frame is what marks the stream as drawn to video for
            // sub2video_update and sub2video_heartbeat.
            if ((ist.sub2video.frame = AVUtil.av_frame_alloc()) == IntPtr.Zero)
                return AVError.ENOMEM;
            // Setting last_pts to long.MinValue lets any later heartbeat time pass the ordering
            // check.
            ist.sub2video.last_pts = long.MinValue;
            return 0;
        }

        /// <summary>
        /// Draws the subtitle's bitmap rectangles on a blank canvas (has_sub false: a blank canvas
        /// after the last subtitle ended) and sends it to the filters.
        /// </summary>
        private void sub2video_update(InputStream ist, bool has_sub, ref AVSubtitle sub)
        {
            IntPtr frame = ist.sub2video.frame;
            // Streams without a prepared canvas are skipped.
            if (frame == IntPtr.Zero)
                return;
            long pts, end_pts;
            if (has_sub)
            {
                // sub.pts is in microseconds and display times are in milliseconds, hence the
                // factor of 1000; both ends then go to the stream time base. Example: pts
                // 5,000,000, start 0, end 2000 ms in 1/1000 gives 5000 and 7000.
                pts = AVUtil.av_rescale_q(sub.pts + sub.start_display_time * 1000L, AVUtil.AV_TIME_BASE_Q(), ist.st.time_base);
                end_pts = AVUtil.av_rescale_q(sub.pts + sub.end_display_time * 1000L, AVUtil.AV_TIME_BASE_Q(), ist.st.time_base);
            }
            else
            {
                // A blank canvas starts where the last subtitle ended and has no end.
                pts = ist.sub2video.end_pts;
                end_pts = long.MaxValue;
            }
            // The old buffer is dropped, so the frame gets a new buffer instead of being drawn
            // over the one already given to the filters.
            AVUtil.av_frame_unref(frame);
            AVFrame f = (AVFrame)Marshal.PtrToStructure(frame, typeof(AVFrame));
            f.width = ist.sub2video.w;
            f.height = ist.sub2video.h;
            f.format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            Marshal.StructureToPtr(f, frame, false);
            // Buffers are aligned to 32 bytes. On failure nothing is sent and end_pts stays
            // unchanged.
            if (AVUtil.av_frame_get_buffer(frame, 32) < 0)
            {
                Log.E("Impossible to get a blank canvas.");
                return;
            }
            f = (AVFrame)Marshal.PtrToStructure(frame, typeof(AVFrame));
            // linesize can be larger than width*4 because of padding, so rows are addressed by
            // stride.
            int stride = f.linesize[0];
            // All bytes are zero, which in BGRA is fully transparent black.
            Marshal.Copy(new byte[f.height * stride], 0, f.data[0], f.height * stride);
            for (int i = 0; has_sub && i < sub.num_rects; i++)
            {
                AVSubtitleRect r = (AVSubtitleRect)Marshal.PtrToStructure(Marshal.ReadIntPtr(sub.rects, i * IntPtr.Size), typeof(AVSubtitleRect));
                // Only bitmap rectangles that lie wholly inside the canvas are drawn; others are
                // logged and skipped.
                if (r.type != SUBTITLE_BITMAP || r.x < 0 || r.x + r.w > f.width || r.y < 0 || r.y + r.h > f.height)
                {
                    Log.E("sub2video: non-bitmap or overflowing subtitle rectangle");
                    continue;
                }
                AVPicture pict = r.pict;
                int[] pal = new int[256];
                // data[1] holds a 256-entry palette of 32-bit colors, and data[0] holds one
                // palette index byte per pixel. Each row is mapped through the palette and written
                // at x*4 bytes into the canvas row.
                Marshal.Copy(pict.data[1], pal, 0, 256);
                byte[] src = new byte[r.w];
                int[] row = new int[r.w];
                for (int y = 0; y < r.h; y++)
                {
                    Marshal.Copy(pict.data[0] + y * pict.linesize[0], src, 0, r.w);
                    for (int x = 0; x < r.w; x++)
                        row[x] = pal[src[x]];
                    Marshal.Copy(row, 0, f.data[0] + (r.y + y) * stride + r.x * 4, r.w);
                }
            }
            // end_pts is set after the push so that sub2video_heartbeat can replace the subtitle
            // with a blank canvas once that time is reached.
            sub2video_push_ref(ist, pts);
            ist.sub2video.end_pts = end_pts;
        }

        /// <summary>Sends the canvas again with this pts to the filters (they keep their own reference).</summary>
        private void sub2video_push_ref(InputStream ist, long pts)
        {
            AVFrame f = (AVFrame)Marshal.PtrToStructure(ist.sub2video.frame, typeof(AVFrame));
            // last_pts records the latest time sent, so heartbeats never send an earlier or equal
            // one.
            ist.sub2video.last_pts = f.pts = pts;
            Marshal.StructureToPtr(f, ist.sub2video.frame, false);
            // KEEP_REF gives each filter its own reference, so the canvas stays usable for
            // resending. The return values are ignored.
            for (int i = 0; i < ist.nb_filters; i++)
                AVFilterDll.av_buffersrc_add_frame_flags(ist.filters[i].filter, ist.sub2video.frame, AVUtil.AV_BUFFERSRC_FLAG_KEEP_REF | AVUtil.AV_BUFFERSRC_FLAG_PUSH);
        }

        /// <summary>
        /// On each packet read, sends the subtitle canvases of the same file again with the
        /// packet's time, so that filters waiting for a subtitle frame (overlay) go on.
        /// </summary>
        private void sub2video_heartbeat(InputStream ist, long pts)
        {
            InputFile infile = input_files[ist.file_index];
            for (int i = 0; i < infile.nb_streams; i++)
            {
                InputStream ist2 = input_streams[infile.ist_index + i];
                if (ist2.sub2video.frame == IntPtr.Zero)
                    continue;
                // The time is one tick before the packet's, in the subtitle stream's time base, so
                // the canvas never lands after the packet. Example: pts 3600 in 1/90000 becomes 40
                // in 1/1000 and is sent as 39.
                long pts2 = AVUtil.av_rescale_q(pts, ist.st.time_base, ist2.st.time_base) - 1;
                // Times already sent are skipped.
                if (pts2 <= ist2.sub2video.last_pts)
                    continue;
                // Past the shown subtitle's end, or when no canvas has been drawn yet, a blank
                // canvas replaces it.
                if (pts2 >= ist2.sub2video.end_pts || ((AVFrame)Marshal.PtrToStructure(ist2.sub2video.frame, typeof(AVFrame))).data[0] == IntPtr.Zero)
                {
                    AVSubtitle none = new AVSubtitle();
                    sub2video_update(ist2, false, ref none);
                }
                // The canvas is resent only when a buffer source has counted failed requests, that
                // is, when a filter asked for a frame it could not get.
                uint nb_reqs = 0;
                for (int j = 0; j < ist2.nb_filters; j++)
                    nb_reqs += AVFilterDll.av_buffersrc_get_nb_failed_requests(ist2.filters[j].filter);
                if (nb_reqs != 0)
                    sub2video_push_ref(ist2, pts2);
            }
        }

        /// <summary>At the end of a subtitle stream: clears the canvas after the last subtitle and ends its filters.</summary>
        private void sub2video_flush(InputStream ist)
        {
            // A subtitle still on screen (finite end_pts) is replaced by a blank canvas from its
            // end; then each buffer source gets a null frame that ends it.
            if (ist.sub2video.end_pts < long.MaxValue)
            {
                AVSubtitle none = new AVSubtitle();
                sub2video_update(ist, false, ref none);
            }
            for (int i = 0; i < ist.nb_filters; i++)
                AVFilterDll.av_buffersrc_add_frame(ist.filters[i].filter, IntPtr.Zero);
        }
    }
}

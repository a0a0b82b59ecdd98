/*
 * Runs the middle of a media conversion through native FFmpeg libraries by copying their C
 * structures into managed structs and back. process_input reads one packet from an input file,
 * repairs its timestamps (wraparound, file offset, scale, discontinuities) and passes it on to
 * decoding. reap_filters drains each output stream's filter sink and hands the frames to
 * do_video_out or do_audio_out, which encode them; do_subtitle_out does the same for subtitles.
 * Every encoded packet ends in write_frame, which keeps dts increasing and muxes the packet. State
 * is shared through OutputStream fields such as sync_opts, frame_number, finished and
 * last_mux_dts. A managed copy made with PtrToStructure is detached from native memory, so an edit
 * only reaches the library once StructureToPtr writes it back before the next native call.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Zenvitor.Infrastructure.Utility;
using System.Runtime.InteropServices;
using System.Security;

namespace FFMpegVideoConvert
{
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// For each output stream that has a filter, pulls every frame the buffer sink has ready
        /// and moves its pts from the sink link's time base to the encoder's, relative to the
        /// output file's start. The frame then goes to the video or audio encoder. Returns 0 once
        /// all sinks are drained, ENOMEM if the reusable native frame can't be allocated, and
        /// EGENERIC on an encoder failure or a sink of another media type.
        /// </summary>
        private int reap_filters()
        {
            // Only a managed scratch copy, refilled from the native frame each time so fields can
            // be read and edited before being written back.
            AVFrame filtered_frame = new AVFrame();

            for (int i = 0; i < nb_output_streams; i++)
            {
                // long.MinValue is the "no timestamp" marker here, matching FFmpeg's
                // AV_NOPTS_VALUE; it stays in float_pts when a frame carries no pts.
                long float_pts = long.MinValue;
                OutputStream ost = output_streams[i];
                OutputFile of = output_files[ost.file_index];
                int ret = 0;
                if (ost.filter == null)
                    continue;
                // The native frame is allocated once per stream and then reused, since it is
                // unreferenced after every pulled frame.
                if (ost.filtered_frame == IntPtr.Zero)
                {
                    ost.filtered_frame = AVCodecDll.avcodec_alloc_frame();
                    if (ost.filtered_frame == IntPtr.Zero)
                    {
                        return (Int32)AVERROR.ENOMEM;
                    }
                }
                // The loop ends on any negative return from the sink, whether EAGAIN, EOF or
                // another error, and none of these is passed to the caller.
                while (true)
                {
                    ret = AVFilterDll.av_buffersink_get_frame_flags(ost.filter.filter, ost.filtered_frame, 2);
                    if (ret < 0)
                    {
                        if (ret == (Int32)AVERROR.EAGAIN || ret == AVUtil.AVERROR_EOF())
                        {
                            break;
                        }
                        break;
                    }
                    else if (ost.finished != 0)
                    {
                        // A stream that is already finished still has its sink drained, so its
                        // frames are dropped here and not left queued in the graph.
                        AVUtil.av_frame_unref(ost.filtered_frame);
                        continue;
                    }
                    // From here on, edits to pts go into this copy and must be written back to
                    // ost.filtered_frame before the encoder reads the native frame.
                    filtered_frame = (AVFrame)Marshal.PtrToStructure(ost.filtered_frame, typeof(AVFrame));

                    float_pts = long.MinValue;
                    // Reads entry 0 of the sink filter's inputs array, which is the link feeding
                    // the sink; its time base and media type describe the frames.
                    IntPtr ptr = Marshal.ReadIntPtr(((AVFilterContext)Marshal.PtrToStructure(ost.filter.filter, typeof(AVFilterContext))).inputs, 0 * Marshal.SizeOf(typeof(IntPtr)));
                    AVFilterLink filter_link = (AVFilterLink)Marshal.PtrToStructure(ptr, typeof(AVFilterLink));
                    AVCodecContext enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                    // Example: sink time base 1/1000, frame pts 3000, encoder time base 1/25,
                    // output start 1,000,000 µs gives 75 - 25 = 50. An unset start time counts as
                    // 0.
                    if (filtered_frame.pts != long.MinValue)
                    {
                        long start_time = (of.start_time == long.MinValue) ? 0 : of.start_time;
                        filtered_frame.pts = float_pts
                            = (AVUtil.av_rescale_q(filtered_frame.pts, filter_link.time_base, enc_ctx.time_base)) -
                                (AVUtil.av_rescale_q(start_time, AVUtil.AV_TIME_BASE_Q(), enc_ctx.time_base));
                    }

                    switch (filter_link.type)
                    {
                        case AVMediaType.AVMEDIA_TYPE_VIDEO:
                            // The rescaled value is written back even when it is long.MinValue, so
                            // a frame with no pts keeps having none.
                            filtered_frame.pts = float_pts;
                            Marshal.StructureToPtr(filtered_frame, ost.filtered_frame, true);
                            // When no aspect ratio was forced for the stream, the encoder's sample
                            // aspect ratio follows each frame, and the context is written back so
                            // the native encoder sees it.
                            if (ost.frame_aspect_ratio.num == 0)
                            {
                                enc_ctx.sample_aspect_ratio = filtered_frame.sample_aspect_ratio;
                                Marshal.StructureToPtr(enc_ctx, ost.enc_ctx, true);
                            }
                            if (do_video_out(of.ctx, ost, ost.filtered_frame) == -1)
                            {
                                return (Int32)AVERROR.EGENERIC;
                            }
                            break;
                        case AVMediaType.AVMEDIA_TYPE_AUDIO:
                            filtered_frame.pts = float_pts;
                            Marshal.StructureToPtr(filtered_frame, ost.filtered_frame, true);
                            {
                                AVCodec codec = (AVCodec)Marshal.PtrToStructure(enc_ctx.codec, typeof(AVCodec));
                                // The frame is encoded only if the encoder has capability bit
                                // 16384 or its channel count equals the frame's. Otherwise the
                                // frame is skipped without error and still unreferenced below.
                                if ((codec.capabilities & 16384) != 0 ||
                                    enc_ctx.channels == AVUtil.av_frame_get_channels(ref filtered_frame))
                                {
                                    if (do_audio_out(of.ctx, ost, ost.filtered_frame) == -1)
                                    {
                                        return (Int32)AVERROR.EGENERIC;
                                    }
                                }
                                break;
                            }
                        // Any other media type ends the whole call at once, leaving the remaining
                        // streams undrained for this call.
                        default:
                            return (Int32)AVERROR.EGENERIC;
                    }

                    // Releases the frame's buffers so the same native frame can take the next
                    // av_buffersink result.
                    AVUtil.av_frame_unref(ost.filtered_frame);
                }
            }
            return 0;

        }

        /// <summary>
        /// Encodes one subtitle and writes it. DVB subtitles take two passes, one to show and one
        /// with no rects to clear, and a packet is written for each.
        /// </summary>
        private int do_subtitle_out(IntPtr s, OutputStream ost, InputStream ist, ref AVSubtitle sub)
        {
            // The encoded subtitle goes into a 1 MiB buffer kept in the subtitle_out field after
            // the first call, so every subtitle packet points into that one buffer.
            int subtitle_out_max_size = 1024 * 1024;
            int nb = 1;
            int ret = 0;
            AVPacket pkt;
            pkt = new AVPacket();
            // A subtitle without pts is dropped and counts as success.
            if (sub.pts == long.MinValue)
                return 0;
            if (subtitle_out == IntPtr.Zero)
            {
                this.subtitle_out = AVUtil.av_malloc((uint)subtitle_out_max_size);
            }

            AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (enc.codec_id == AVCodecID.AV_CODEC_ID_DVB_SUBTITLE)
                nb = 2;
            // Works in AV_TIME_BASE units relative to the output file's start: pts 5,000,000 with
            // start_time 1,000,000 gives 4,000,000.
            long ost_pts = sub.pts;
            if (output_files[ost.file_index].start_time != long.MinValue)
            {
                ost_pts -= output_files[ost.file_index].start_time;
            }

            for (int i = 0; i < nb; i++)
            {
                uint save_num_rect = sub.num_rects;
                // sync_opts is kept in the encoder time base so check_recording_time can test the
                // limit. Once the limit is reached the stream is closed and nothing more is
                // written.
                ost.sync_opts = AVUtil.av_rescale_q(ost_pts, AVUtil.AV_TIME_BASE_Q(), enc.time_base);
                if (check_recording_time(ost) == 0)
                {
                    return 0;
                }

                sub.pts = ost_pts;
                // start_display_time is in milliseconds and is folded into pts, and the display
                // window is shifted to start at 0. Example: pts 4,000,000, start 500, end 3000
                // becomes pts 4,500,000, start 0, end 2500. Because sub is passed by ref, the
                // caller sees these changes, and the second DVB pass starts from start 0.
                sub.pts += AVUtil.av_rescale_q((long)sub.start_display_time, new AVRational() { num = 1, den = 1000 }, AVUtil.AV_TIME_BASE_Q());
                sub.end_display_time -= sub.start_display_time;
                sub.start_display_time = 0;
                // The clearing pass encodes with zero rects. The saved count is put back right
                // after encoding so the caller's subtitle keeps its rects.
                if (i == 1)
                    sub.num_rects = 0;

                ost.frames_encoded = ost.frames_encoded + 1;

                ret = AVCodecDll.avcodec_encode_subtitle(ost.enc_ctx, subtitle_out, subtitle_out_max_size, ref sub);
                if (i == 1)
                    sub.num_rects = save_num_rect;
                if (ret < 0)
                {
                    Log.E("Subtitle encoding failed!");
                    return (int)AVERROR.EGENERIC;
                }
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                AVCodecDll.av_init_packet(ref pkt);
                pkt.data = this.subtitle_out;
                pkt.size = ret;
                pkt.pts = (AVUtil.av_rescale_q(sub.pts, AVUtil.AV_TIME_BASE_Q(), st.time_base));
                // Duration comes from end_display_time in milliseconds, rescaled to the stream
                // time base.
                pkt.duration = (int)(AVUtil.av_rescale_q((long)sub.end_display_time, new AVRational() { num = 1, den = 1000 }, st.time_base));
                if (enc.codec_id == AVCodecID.AV_CODEC_ID_DVB_SUBTITLE)
                {
                    // Since start_display_time was zeroed above, the show packet gets an offset of
                    // 0 and the clear packet 90 times the display length: an end of 2500 adds
                    // 225,000.
                    if (i == 0)
                        pkt.pts += (90 * sub.start_display_time);
                    else
                        pkt.pts += (90 * sub.end_display_time);
                }
                // Subtitle packets are written with dts equal to pts.
                pkt.dts = pkt.pts;
                // A write failure ends the loop, so in that case the clear packet of a DVB pair is
                // not written.
                if ((ret = write_frame(s, ref pkt, ost)) < 0)
                    return ret;
            }
            return 0;
        }

        /// <summary>
        /// Encodes one audio frame and muxes any packet the encoder returns. Returns 0 when the
        /// recording limit is reached or no packet came out, -1 on an encode failure, and otherwise
        /// the result of write_frame.
        /// </summary>
        private int do_audio_out(IntPtr s, OutputStream ost, IntPtr pframe)
        {
            AVPacket pkt;
            pkt = new AVPacket();
            int got_packet = 0;
            // An empty packet lets the encoder provide the packet buffer itself.
            pkt.data = IntPtr.Zero;
            pkt.size = 0;
            if (check_recording_time(ost) == 0)
                return 0;

            AVFrame frame = (AVFrame)Marshal.PtrToStructure(pframe, typeof(AVFrame));
            // A frame without pts, or any frame when audio_sync_method is negative, takes
            // sync_opts as its pts, and this is written back so the encoder sees it.
            if (frame.pts == long.MinValue || audio_sync_method < 0)
            {
                frame.pts = ost.sync_opts;
                Marshal.StructureToPtr(frame, pframe, true);
            }
            // sync_opts advances by the sample count, so it counts in samples: pts 0 with 1024
            // samples leaves sync_opts at 1024 for the next frame.
            ost.sync_opts = frame.pts + frame.nb_samples;
            ost.samples_encoded += (ulong)frame.nb_samples;
            ost.frames_encoded++;
            if (pkt.size == 0 && pkt.data != IntPtr.Zero)
            {
                Log.E("do_audio_out Assertion failed");
                return -1;
            }
            update_benchmark(null);
            if (AVCodecDll.avcodec_encode_audio2(ost.enc_ctx, ref pkt, pframe, out got_packet) < 0)
            {
                Log.E("Audio encoding failed (avcodec_encode_audio2)");
                return -1;
            }
            update_benchmark(string.Format("encode_audio {0}.{1}", ost.file_index, ost.index));
            if (got_packet != 0)
            {
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                AVCodecContext enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                // Moves pts, dts and duration from the encoder time base to the stream's before
                // muxing: pts 44100 at 1/44100 becomes 90000 at 1/90000.
                AVCodecDll.av_packet_rescale_ts(ref pkt, enc_ctx.time_base, st.time_base);
                return write_frame(s, ref pkt, ost);
            }
            return 0;
        }

        /// <summary>
        /// Last step before the muxer. Copies encoder extradata into the stream's codec context
        /// when it has none, drops timestamps in some sync modes and applies max_frames to
        /// non-video streams. It then runs the stream's bitstream filter, keeps dts increasing and
        /// writes the packet interleaved. Returns -1 only when the format context or its oformat is
        /// missing. A muxer failure sets main_return_code and marks streams finished but still
        /// returns 0. On every path that returns 0 the packet is freed here, so callers must not
        /// reuse its data.
        /// </summary>
        private int write_frame(IntPtr s, ref AVPacket pkt, OutputStream ost)
        {
            IntPtr bsfc = ost.bitstream_filters;
            AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
            AVCodecContext avctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
            AVCodecContext enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            // Copied only once, into a buffer with 32 extra zeroed bytes. If the allocation fails,
            // the size stays 0 and the copy is tried again on a later packet.
            if (avctx.extradata_size == 0 && enc_ctx.extradata_size != 0)
            {
                avctx.extradata = AVUtil.av_mallocz((UInt32)(enc_ctx.extradata_size + 32));
                if (avctx.extradata != IntPtr.Zero)
                {
                    CommonClass.CopyMemory(avctx.extradata, enc_ctx.extradata, enc_ctx.extradata_size);
                    avctx.extradata_size = enc_ctx.extradata_size;
                }
                Marshal.StructureToPtr(avctx, st.codec, true);
            }
            // In video drop mode, or with a negative audio sync method, the packet reaches the
            // muxer without timestamps.
            if ((avctx.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && video_sync_method == VSYNC_DROP)
            || (avctx.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && audio_sync_method < 0))
            {
                pkt.pts = pkt.dts = long.MinValue;
            }
            // Non-video streams, and streams whose context has no codec, count frame_number here;
            // encoded video counts it in do_video_out. With max_frames 100 and frame_number 100,
            // the packet is freed and dropped.
            if (avctx.codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO || avctx.codec == IntPtr.Zero)
            {
                if (ost.frame_number >= ost.max_frames)
                {
                    AVCodecDll.av_free_packet(ref pkt);
                    return 0;
                }
                else
                {
                    ost.frame_number++;
                }
            }

            // Side data is split out of the packet before filtering, and only when a filter is
            // set.
            if (bsfc != IntPtr.Zero)
            {
                AVCodecDll.av_packet_split_side_data(ref pkt);
            }
            // The body ends with break, so only the filter that bsfc points to is applied.
            while (bsfc != IntPtr.Zero)
            {
                AVPacket new_pkt = pkt;
                // The filtered data comes back in a new buffer that the packet then owns in place
                // of its old one; on failure the packet stays as it was.
                if (AVCodecDll.av_bitstream_filter_filter(bsfc, ref avctx, null,
                                                ref new_pkt.data, ref new_pkt.size,
                                                pkt.data, pkt.size,
                                                pkt.flags & 1) > 0 && AVCodecDll.av_packet_from_data(ref new_pkt, new_pkt.data, new_pkt.size) >= 0)
                {
                    AVUtil.av_buffer_unref(ref pkt.buf);
                    pkt = new_pkt;
                }
                break;
            }

            if (s == IntPtr.Zero)
                return -1;
            AVFormatContext ctx = (AVFormatContext)Marshal.PtrToStructure(s, typeof(AVFormatContext));
            if (ctx.oformat == IntPtr.Zero)
                return -1;
            AVOutputFormat of = (AVOutputFormat)Marshal.PtrToStructure(ctx.oformat, typeof(AVOutputFormat));
            // Runs only when the output format lacks flag bit 128. For audio and video, dts must
            // pass last_mux_dts by 1, or may equal it when flag bit 131072 is set. Example: last
            // 100, dts 98, pts 99 gives max 101, so pts becomes 101 and dts 101. With pts 95 the
            // pts is left alone and the check below clears both timestamps.
            if ((of.flags & 128) == 0)
            {
                if (avctx.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO || avctx.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                {
                    if (pkt.dts != long.MinValue && ost.last_mux_dts != long.MinValue)
                    {
                        long max = ost.last_mux_dts + ((of.flags & 131072) != 0 ? 0 : 1);
                        if (pkt.dts < max)
                        {
                            if (pkt.pts >= pkt.dts)
                                pkt.pts = CommonClass.FFMAX(pkt.pts, max);
                            pkt.dts = max;
                        }
                    }
                }
                // A packet whose dts is after its pts has both timestamps cleared.
                if (pkt.dts != long.MinValue && pkt.pts != long.MinValue && pkt.dts > pkt.pts)
                {
                    pkt.pts = pkt.dts = long.MinValue;
                }
            }
            // A cleared dts is stored too, which skips the monotonic check for the next packet of
            // this stream.
            ost.last_mux_dts = pkt.dts;
            ost.data_size += (ulong)pkt.size;
            ost.packets_written++;
            pkt.stream_index = ost.index;
            // On a muxer error this stream gets encoder and muxer finished; every other output
            // stream gets only encoder finished.
            if (AVFormatDll.av_interleaved_write_frame(s, ref pkt) < 0)
            {
                main_return_code = 1;
                close_all_output_streams(ost, OSTFinished.ENCODER_FINISHED | OSTFinished.MUXER_FINISHED, OSTFinished.ENCODER_FINISHED);
            }
            AVCodecDll.av_free_packet(ref pkt);
            return 0;
        }

        /// <summary>
        /// ORs finish flags into every output stream: this_stream for the stream that is
        /// reference-equal to ost, others for the rest. Flags already set are kept.
        /// </summary>
        private void close_all_output_streams(OutputStream ost, OSTFinished this_stream, OSTFinished others)
        {
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost2 = output_streams[i];
                ost2.finished |= ost == ost2 ? this_stream : others;
            }
        }

        /// <summary>
        /// When do_benchmark_all is nonzero, stores the time from getutime in current_time.
        /// </summary>
        private void update_benchmark(string fmt)
        {
            if (do_benchmark_all != 0)
            {
                long t = getutime();
                current_time = t;
            }
        }

        /// <summary>
        /// Returns 1 while the stream is under the output file's recording time and 0 once it
        /// reaches it, closing the stream in that case. long.MaxValue means no limit. Example: time
        /// base 1/25, sync_opts 250, first_pts 0 is 10 s, which equals a recording_time of
        /// 10,000,000 µs, so the stream closes.
        /// </summary>
        private int check_recording_time(OutputStream ost)
        {
            OutputFile of = output_files[ost.file_index];
            AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            if (of.recording_time != long.MaxValue &&
                AVUtil.av_compare_ts(ost.sync_opts - ost.first_pts, enc.time_base, of.recording_time, AVUtil.AV_TIME_BASE_Q()) >= 0)
            {
                close_output_stream(ost);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Chooses how many copies of the frame to encode: 0 drops it, more than 1 duplicates it.
        /// The count comes from how far the frame's pts is from sync_opts under the chosen sync
        /// method. Each copy is then either copied raw into a packet or encoded, and written.
        /// Returns -1 on failure and 0 otherwise, including drops and reaching the recording limit.
        /// </summary>
        private int do_video_out(IntPtr s, OutputStream ost, IntPtr pin_picture)
        {
            int format_video_sync;
            AVPacket pkt;
            pkt = new AVPacket();
            int got_packet = 0;
            AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
            AVCodecContext avctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
            int frame_size = 0;
            int nb_frames;
            double delta = 0;
            double duration = 0;
            int ret = 0;
            InputStream ist = null;
            if (ost.source_index >= 0)
                ist = input_streams[ost.source_index];
            AVCodecContext enc_ctx = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            // duration is one frame period in encoder time base units: 25 fps at 1/25 gives 1, and
            // at 1/50 gives 2. It stays 0 unless the input stream has a start time and a first dts
            // and the stream has a frame rate.
            if (ist != null && ist.st.start_time != long.MinValue && ist.st.first_dts != long.MinValue && ost.frame_rate.num != 0)
                duration = 1 / (AVUtil.av_q2d(ost.frame_rate) * AVUtil.av_q2d(enc_ctx.time_base));

            AVFrame frame = (AVFrame)Marshal.PtrToStructure(pin_picture, typeof(AVFrame));
            double sync_ipts = frame.pts;
            // Example: frame pts 12, sync_opts 10, duration 1 gives delta 3, meaning the frame is
            // about three slots ahead of the next output slot.
            delta = sync_ipts - ost.sync_opts + duration;
            nb_frames = 1;
            format_video_sync = video_sync_method;
            if (s == IntPtr.Zero)
                return -1;
            AVFormatContext octx = (AVFormatContext)Marshal.PtrToStructure(s, typeof(AVFormatContext));
            if (octx.oformat == IntPtr.Zero)
                return -1;
            AVOutputFormat fmt = (AVOutputFormat)Marshal.PtrToStructure(octx.oformat, typeof(AVOutputFormat));
            // -1 means automatic. Output formats named "avi" get VFR; any other format gets value
            // 0, 2 or 1 according to its flags.
            if (format_video_sync == -1)
            {
                if (string.Compare(Marshal.PtrToStringAnsi(fmt.name),"avi")==0)
                {
                    format_video_sync = (int)VSYNC.VSYNC_VFR;
                }
                else
                {
                    format_video_sync = (fmt.flags & AVFormat.AVFMT_VARIABLE_FPS) != 0 ? ((fmt.flags & 128) != 0 ? 0 : 2) : 1;
                }
                // CFR becomes VSYNC_VSCFR when the input file has a single stream and no input
                // timestamp offset, or when copy_ts is set.
                if (ist != null && format_video_sync == (int)VSYNC.VSYNC_CFR)
                {
                    if (input_files[ist.file_index].ctx == IntPtr.Zero)
                        return -1;
                    if (((AVFormatContext)Marshal.PtrToStructure(input_files[ist.file_index].ctx, typeof(AVFormatContext))).nb_streams == 1 && input_files[ist.file_index].input_ts_offset == 0)
                    {
                        format_video_sync = VSYNC_VSCFR;
                    }
                }
                if (format_video_sync == (int)VSYNC.VSYNC_CFR && copy_ts != 0)
                {
                    format_video_sync = VSYNC_VSCFR;
                }
            }
            switch (format_video_sync)
            {
                // On the first frame, if the frame starts at least half a frame past sync_opts,
                // the output clock jumps to the frame's pts so the gap isn't filled. After that, a
                // delta below -1.1 drops the frame and one above 1.1 makes lrintf(delta) copies:
                // 3.4 gives 3.
                case VSYNC_VSCFR:
                    if (ost.frame_number == 0 && delta - duration >= 0.5)
                    {
                        delta = duration;
                        ost.sync_opts = CommonClass.lrint(sync_ipts);
                    }
                    if (delta < -1.1)
                    {
                        nb_frames = 0;
                    }
                    else if (delta > 1.1)
                    {
                        nb_frames = CommonClass.lrintf(delta);
                    }
                    break;
                // Same thresholds as VSCFR without the first-frame jump. Delta -1.5 drops the
                // frame, 0.8 gives one copy, 2.6 gives 3.
                case (int)VSYNC.VSYNC_CFR:
                    if (delta < -1.1)
                    {
                        nb_frames = 0;
                    }
                    else if (delta > 1.1)
                    {
                        nb_frames = CommonClass.lrintf(delta);
                    }
                    break;
                // Never duplicates. Delta at or below -0.6 drops the frame; delta above 0.6 moves
                // sync_opts to the frame's pts and encodes one copy.
                case (int)VSYNC.VSYNC_VFR:
                    if (delta <= -0.6)
                        nb_frames = 0;
                    else if (delta > 0.6)
                        ost.sync_opts = CommonClass.lrint(sync_ipts);
                    break;
                // Each frame gives exactly one copy, and sync_opts follows the frame's own pts.
                case VSYNC_DROP:
                case (int)VSYNC.VSYNC_PASSTHROUGH:
                    ost.sync_opts = CommonClass.lrint(sync_ipts);
                    break;
                default:
                    Log.E("do_video_out assert failed");
                    return -1;
            }
            // Limits copies to the frames still allowed: max_frames 100, frame_number 98 and 3
            // copies gives 2.
            nb_frames = (int)CommonClass.FFMIN<long>(nb_frames, ost.max_frames - ost.frame_number);
            if (nb_frames == 0)
            {
                nb_frames_drop++;
                return 0;
            }
            else if (nb_frames > 1)
            {
                // A duplicate count above dts_error_threshold * 30 is treated as a timestamp error
                // and the frame is dropped instead.
                if (nb_frames > dts_error_threshold * 30)
                {
                    nb_frames_drop++;
                    return 0;
                }
                nb_frames_dup += nb_frames - 1;
            }
            // Each copy takes pts = sync_opts, which increases after every copy, so duplicates
            // carry consecutive pts.
            for (int i = 0; i < nb_frames; i++)
            {
                frame.pts = ost.sync_opts;
                if (check_recording_time(ost) == 0)
                    return 0;
                AVCodec codec = (AVCodec)Marshal.PtrToStructure(enc_ctx.codec, typeof(AVCodec));
                // When the output format has flag bit 32 and the encoder is raw video, no encoding
                // happens. The picture struct at pin_picture is copied into the packet, with the
                // field order taken from the frame.
                if ((fmt.flags & 32) != 0 && codec.id == AVCodecID.AV_CODEC_ID_RAWVIDEO)
                {
                    AVFrame kk = (AVFrame)Marshal.PtrToStructure(avctx.coded_frame, typeof(AVFrame));
                    kk.interlaced_frame = frame.interlaced_frame;
                    kk.top_field_first = frame.top_field_first;
                    Marshal.StructureToPtr(kk, avctx.coded_frame, true);
                    if (kk.interlaced_frame != 0)
                    {
                        avctx.field_order = kk.top_field_first != 0 ? AVFieldOrder.AV_FIELD_TB : AVFieldOrder.AV_FIELD_BT;
                    }
                    else
                    {
                        avctx.field_order = AVFieldOrder.AV_FIELD_PROGRESSIVE;
                    }
                    Marshal.StructureToPtr(avctx, st.codec, true);
                    // The packet holds only an AVPicture-sized copy of the bytes at pin_picture.
                    pkt.size = Marshal.SizeOf(typeof(AVPicture));
                    pkt.data = Marshal.AllocHGlobal(pkt.size);
                    // The muxer copies a packet that owns no buffer, so the picture copy is freed
                    // here after the write.
                    IntPtr picture = pkt.data;
                    CommonClass.CopyMemory(pkt.data, pin_picture, pkt.size);                    
                    // Flag bit 1 is set on every raw packet, and pts is rescaled from the encoder
                    // to the stream time base.
                    pkt.pts = AVUtil.av_rescale_q(frame.pts, enc_ctx.time_base, st.time_base);
                    pkt.flags |= 0x0001;
                    ret = write_frame(s, ref pkt, ost);
                    Marshal.FreeHGlobal(picture);
                    if (ret == -1)
                    {
                        return -1;
                    }
                }
                else
                {
                    int force_keyframe = 0;
                    // When encoder flag bit 18 or 29 is set and the stream has a top_field_first
                    // setting of 0 or more, that setting overrides the frame's.
                    if ((enc_ctx.flags & ((1 << 18) | (1 << 29))) != 0 && ost.top_field_first >= 0)
                        frame.top_field_first = ost.top_field_first;
                    // MJPEG records interlaced order as TT/BB; other codecs record it as TB/BT.
                    if (frame.interlaced_frame != 0)
                    {
                        if (codec.id == AVCodecID.AV_CODEC_ID_MJPEG)
                            avctx.field_order = frame.top_field_first != 0 ? AVFieldOrder.AV_FIELD_TT : AVFieldOrder.AV_FIELD_BB;
                        else
                            avctx.field_order = frame.top_field_first != 0 ? AVFieldOrder.AV_FIELD_TB : AVFieldOrder.AV_FIELD_BT;
                    }
                    else
                        avctx.field_order = AVFieldOrder.AV_FIELD_PROGRESSIVE;
                    Marshal.StructureToPtr(avctx, st.codec, true);
                    frame.quality = enc_ctx.global_quality;
                    frame.pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
                    // Seconds, for the keyframe expression: pts 50 at 1/25 gives 2.0. It is NaN
                    // when the frame has no pts.
                    double float_pts = frame.pts != long.MinValue ? frame.pts * AVUtil.av_q2d(enc_ctx.time_base) : AVUtil.NAN;
                    // The list of forced keyframe times is checked before the expression. The
                    // index advances once per forced frame, so each listed time forces at most one
                    // keyframe.
                    if (ost.forced_kf_index < ost.forced_kf_count && frame.pts >= ost.forced_kf_pts[ost.forced_kf_index])
                    {
                        ost.forced_kf_index++;
                        force_keyframe = 1;
                    }
                    else if (ost.forced_keyframes_pexpr != IntPtr.Zero)
                    {
                        // Sets t before evaluating. A nonzero result forces a keyframe and records
                        // the previous forced n and t plus the forced count, and n counts every
                        // frame evaluated.
                        ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_T] = float_pts;
                        if (AVUtil.av_expr_eval(ost.forced_keyframes_pexpr, ost.forced_keyframes_expr_const_values, IntPtr.Zero) != 0)
                        {
                            force_keyframe = 1;
                            ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_PREV_FORCED_N] = ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_N];
                            ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_PREV_FORCED_T] = ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_T];
                            ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_N_FORCED] += 1;
                        }
                        ost.forced_keyframes_expr_const_values[(int)ForcedKeyframesEnum.FKF_N] += 1;
                    }
                    if (force_keyframe != 0)
                    {
                        frame.pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                    }

                    update_benchmark(null);
                    ost.frames_encoded += 1;
                    // Writes pts, pict_type, quality and field flags back to the native frame the
                    // encoder reads.
                    Marshal.StructureToPtr(frame, pin_picture, true);
                    ret = AVCodecDll.avcodec_encode_video2(ost.enc_ctx, ref pkt, pin_picture, out got_packet);
                    update_benchmark(string.Format("encode_video {0}.{1}", ost.file_index, ost.index));
                    if (ret < 0)
                    {
                        Log.E("Video encoding failed.");
                        return -1;
                    }
                    if (got_packet != 0)
                    {
                        // If the encoder gave no pts and lacks capability bit 32, the packet takes
                        // sync_opts as its pts.
                        if (pkt.pts == long.MinValue && ((codec.capabilities & 32) == 0))
                        {
                            pkt.pts = ost.sync_opts;
                        }
                        AVCodecDll.av_packet_rescale_ts(ref pkt, enc_ctx.time_base, st.time_base);
                        frame_size = pkt.size;
                        if (write_frame(s, ref pkt, ost) == -1)
                        {
                            return -1;
                        }
                    }

                }
                // These advance for every copy, even when the encoder buffered the frame and
                // returned no packet yet.
                ost.sync_opts++;
                ost.frame_number++;

                // Stats are written only when vstats_filename is set and the encoded path produced
                // a packet of nonzero size in this call.
                if (!string.IsNullOrEmpty(vstats_filename) && frame_size != 0)
                {
                    do_video_stats(ost, frame_size);
                }
            }
            return 0;
        }

        private void do_video_stats(OutputStream ost, int frame_size)
        {
        }

        /// <summary>
        /// Reads one packet from an input file and passes it on to decoding. EAGAIN from the reader
        /// sets the file's eagain flag. Any other read failure means end of input: the decoders are
        /// flushed, outputs fed by stream copy or subtitle encoding are finished, and EAGAIN is
        /// returned with eof_reached set. Returns -1 on failure and 0 otherwise.
        /// </summary>
        private int process_input(int file_index)
        {
            InputFile ifile = input_files[file_index];
            if (ifile.ctx == IntPtr.Zero)
                return -1;
            AVFormatContext ictx = (AVFormatContext)Marshal.PtrToStructure(ifile.ctx, typeof(AVFormatContext));
            
            int ret = -1;
            int i, j;
            AVCodecContext avctx;
            InputStream ist2;
            AVPacket pkt;
            pkt = new AVPacket();
            if (process_input_count++ == 13458)
                Console.WriteLine(process_input_count++ + "  ");
            ret = get_input_packet(ifile, ref pkt);
            if (ret == (int)AVERROR.EAGAIN)
            {
                ifile.eagain = 1;
                return ret;
            }
            if (ret < 0)
            {
                // Each decoding stream is flushed with no new packet. A positive result returns 0
                // without marking the file at its end, and -1 fails the call.
                for (i = 0; i < ifile.nb_streams; i++)
                {
                    ist2 = input_streams[ifile.ist_index + i];
                    if(ist2.decoding_needed!=0)
                    {
                        ret = process_input_packet(ist2, ref pkt, false);
                        if (ret > 0)
                            return 0;
                        else if (ret == -1)
                            return -1;
                    }
                    for (j = 0; j < nb_output_streams; j++)
                    {
                        OutputStream ost = output_streams[j];
                        if (ost.source_index == ifile.ist_index + i)
                        {
                            if (ost.stream_copy != 0 || 
                                ((AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec))).type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                                finish_output_stream(ost);
                        }
                    }
                }
                ifile.eof_reached = 1;
                return (int)AVERROR.EAGAIN;
            }
            reset_eagain();
            if (ictx.nb_streams > 0)
            {
                if (do_pkt_dump != 0)
                {
                    // When dumping is on, a packet whose stream index is out of range is freed and
                    // dropped.
                    if (pkt.stream_index >= ictx.nb_streams)
                    {
                        AVCodecDll.av_free_packet(ref pkt);
                        return 0;
                    }
                    IntPtr[] ss = new IntPtr[ictx.nb_streams];
                    Marshal.Copy(ictx.streams, ss, 0, ss.Length);
                    AVFormatDll.av_pkt_dump_log2(IntPtr.Zero, ffmpeg.AV_LOG_DEBUG, ref pkt, do_hex_dump,
                                        ss[pkt.stream_index]);
                }
                // A packet from a stream not known when the file was opened is reported and then
                // only freed.
                if (pkt.stream_index >= ifile.nb_streams)
                {
                    report_new_stream(file_index, ref pkt);
                }
                else
                {
                    ist2 = input_streams[ifile.ist_index + pkt.stream_index];
                    ist2.data_size += (uint)pkt.size;
                    ist2.nb_packets++;
                    // Packets of discarded streams are still counted in data_size and nb_packets,
                    // then freed.
                    if (ist2.discard == 0)
                    {
                        // Runs at most once per stream unless a correction is made. stime is the
                        // file's start time in the stream's time base. A timestamp more than half
                        // the wrap range above stime is taken as wrapped and lowered by
                        // 2^pts_wrap_bits. With 33 bits and stime 0, dts 8,589,900,000 becomes
                        // -34,592. stime2 > stime guards against overflow when 2^bits is added.
                        if (ist2.wrap_correction_done == 0 && ictx.start_time != long.MinValue && ist2.st.pts_wrap_bits < 64)
                        {
                            long stime, stime2;
                            // On the first packet of the stream, when the file offset was set from
                            // the container start time and the input has AVFMT_TS_DISCONT, the
                            // offset is rebased on the earliest start time among streams that are
                            // not discarded. Streams with no start time are ignored.
                            if (ist2.next_dts == long.MinValue && ifile.ts_offset == -ictx.start_time
                                && (((AVInputFormat)Marshal.PtrToStructure(ictx.iformat, typeof(AVInputFormat))).flags & AVInputFormat.AVFMT_TS_DISCONT) != 0)
                            {
                                long new_start_time = long.MaxValue;
                                IntPtr[] ss = new IntPtr[ictx.nb_streams];
                                Marshal.Copy(ictx.streams, ss, 0, ss.Length);
                                for (i = 0; i < ictx.nb_streams; i++)
                                {
                                    AVStream st = (AVStream)Marshal.PtrToStructure(ss[i], typeof(AVStream));
                                    if (st.discard == AVDiscard.AVDISCARD_ALL || st.start_time == long.MinValue)
                                        continue;
                                    new_start_time = CommonClass.FFMIN(new_start_time, AVUtil.av_rescale_q(st.start_time, st.time_base, AVUtil.AV_TIME_BASE_Q()));
                                }
                                // The offset is rebased only when the earliest stream start is
                                // later than the container's start time.
                                if (new_start_time > ictx.start_time)
                                {
                                    ifile.ts_offset = -new_start_time;
                                }
                            }
                            stime = AVUtil.av_rescale_q(ictx.start_time, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                            stime2 = stime + (1L << ist2.st.pts_wrap_bits);
                            ist2.wrap_correction_done = 1;
                            // After a correction wrap_correction_done goes back to 0, so the
                            // stream's next packet is checked again.
                            if (stime2 > stime && pkt.dts != long.MinValue && pkt.dts > stime + (1L << (ist2.st.pts_wrap_bits - 1)))
                            {
                                pkt.dts -= (1L << ist2.st.pts_wrap_bits);
                                ist2.wrap_correction_done = 0;
                            }
                            if (stime2 > stime && pkt.pts != long.MinValue && pkt.pts > stime + (1L << (ist2.st.pts_wrap_bits - 1)))
                            {
                                pkt.pts -= (1L << ist2.st.pts_wrap_bits);
                                ist2.wrap_correction_done = 0;
                            }
                        }
                        // The first packet of a stream gets a copy of each stream-level side data
                        // type it doesn't already carry. A failed allocation returns -1.
                        if (ist2.nb_packets == 1)
                        {
                            if (ist2.st.nb_side_data != 0)
                                AVCodecDll.av_packet_split_side_data(ref pkt);
                            for (int m = 0; m < ist2.st.nb_side_data; m++)
                            {
                                AVPacketSideData src_sd = (AVPacketSideData)Marshal.PtrToStructure(ist2.st.side_data + m * Marshal.SizeOf(typeof(AVPacketSideData)), typeof(AVPacketSideData));
                                if (AVCodecDll.av_packet_get_side_data(ref pkt, src_sd.type, IntPtr.Zero) != IntPtr.Zero)
                                    continue;
                                IntPtr dst_data = AVCodecDll.av_packet_new_side_data(ref pkt, src_sd.type, src_sd.size);
                                if (dst_data == IntPtr.Zero)
                                {
                                    Log.E("av_packet_new_side_data failed");
                                    return -1;
                                }
                                CommonClass.CopyMemory(dst_data, src_sd.data, src_sd.size);
                            }
                        }

                        // The file offset in microseconds is added in the stream's time base, and
                        // ts_scale is applied after it. Offset -1,000,000 at 1/90000 is -90000, so
                        // pts 180000 becomes 90000; a ts_scale of 1.0 leaves it there.
                        if (pkt.dts != long.MinValue)
                            pkt.dts += AVUtil.av_rescale_q(ifile.ts_offset, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                        if (pkt.pts != long.MinValue)
                            pkt.pts += (AVUtil.av_rescale_q(ifile.ts_offset, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base));
                        if (pkt.pts != long.MinValue)
                            pkt.pts = (long)(pkt.pts * ist2.ts_scale);
                        if (pkt.dts != long.MinValue)
                            pkt.dts = (long)(pkt.dts * ist2.ts_scale);
                        avctx = (AVCodecContext)Marshal.PtrToStructure(ist2.dec_ctx, typeof(AVCodecContext));
                        // Only for the first packet of a stream in an input with AVFMT_TS_DISCONT
                        // and no copy_ts. The dts is compared with the last dts seen in the whole
                        // file. A jump beyond dts_delta_threshold seconds is absorbed into
                        // ts_offset, so later packets of every stream in the file shift too.
                        if (pkt.dts != long.MinValue && ist2.next_dts == long.MinValue && copy_ts == 0
                                && (((AVInputFormat)Marshal.PtrToStructure(ictx.iformat, typeof(AVInputFormat))).flags & AVInputFormat.AVFMT_TS_DISCONT) != 0 && ifile.last_ts != long.MinValue)
                        {
                            long delta = AVUtil.av_rescale_q(pkt.dts, ist2.st.time_base, AVUtil.AV_TIME_BASE_Q()) - ifile.last_ts;
                            // The threshold is in seconds and the values are in microseconds,
                            // hence the factor AV_TIME_BASE. Forward jumps in subtitle streams are
                            // allowed, because subtitles can have long gaps.
                            if (delta < -1 * dts_delta_threshold * AVUtil.AV_TIME_BASE
                                || (delta > 1 * dts_delta_threshold * AVUtil.AV_TIME_BASE
                                && avctx.codec_type != AVMediaType.AVMEDIA_TYPE_SUBTITLE))
                            {
                                // Example: threshold 10 s, last_ts 5,000,000, packet dts
                                // 60,000,000 µs gives delta 55,000,000. ts_offset drops by 55 s
                                // and the dts is moved back to 5,000,000.
                                ifile.ts_offset -= delta;
                                pkt.dts -= AVUtil.av_rescale_q(delta, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                                if (pkt.pts != long.MinValue)
                                    pkt.pts -= AVUtil.av_rescale_q(delta, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                            }
                        }
                        // For later packets of a stream, the dts is compared with the stream's
                        // predicted next_dts in microseconds. Formats with AVFMT_TS_DISCONT absorb
                        // a large jump into ts_offset; that also covers a packet more than 100,000
                        // µs behind the later of the stream's pts and dts. In other formats,
                        // out-of-range timestamps are cleared instead of shifted.
                        if (pkt.dts != long.MinValue && ist2.next_dts != long.MinValue && copy_ts == 0)
                        {
                            long pkt_dts = AVUtil.av_rescale_q(pkt.dts, ist2.st.time_base, AVUtil.AV_TIME_BASE_Q());
                            long delta = pkt_dts - ist2.next_dts;
                            if ((((AVInputFormat)Marshal.PtrToStructure(ictx.iformat, typeof(AVInputFormat))).flags & AVInputFormat.AVFMT_TS_DISCONT) != 0)
                            {
                                if (delta < -1 * dts_delta_threshold * AVUtil.AV_TIME_BASE
                                    || (delta > 1 * dts_delta_threshold * AVUtil.AV_TIME_BASE
                                    && avctx.codec_type != AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                                    || pkt_dts + 100000 < CommonClass.FFMAX(ist2.pts, ist2.dts))
                                {
                                    ifile.ts_offset -= delta;
                                    pkt.dts -= AVUtil.av_rescale_q(delta, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                                    if (pkt.pts != long.MinValue)
                                        pkt.pts -= AVUtil.av_rescale_q(delta, AVUtil.AV_TIME_BASE_Q(), ist2.st.time_base);
                                }
                            }
                            else
                            {
                                // Example: threshold 3600 s with a dts two hours past next_dts
                                // clears the dts. The pts is checked against next_dts the same
                                // way, and subtitles may jump forward.
                                if (delta < -1 * dts_error_threshold * AVUtil.AV_TIME_BASE
                                    || (delta > 1 * dts_error_threshold * AVUtil.AV_TIME_BASE
                                    && avctx.codec_type != AVMediaType.AVMEDIA_TYPE_SUBTITLE))
                                {
                                    pkt.dts = long.MinValue;
                                }
                                if (pkt.pts != long.MinValue)
                                {
                                    delta = AVUtil.av_rescale_q(pkt.pts, ist2.st.time_base, AVUtil.AV_TIME_BASE_Q()) - ist2.next_dts;
                                    if (delta < -1 * dts_error_threshold * AVUtil.AV_TIME_BASE
                                    || (delta > 1 * dts_error_threshold * AVUtil.AV_TIME_BASE
                                    && avctx.codec_type != AVMediaType.AVMEDIA_TYPE_SUBTITLE))
                                    {
                                        pkt.pts = long.MinValue;
                                    }
                                }
                            }
                        }
                        // Stored in microseconds after every correction, for the first-packet
                        // check of the file's other streams.
                        if (pkt.dts != long.MinValue)
                            ifile.last_ts = AVUtil.av_rescale_q(pkt.dts, ist2.st.time_base, AVUtil.AV_TIME_BASE_Q());
                        // Every non-discarded packet's pts reaches sub2video_heartbeat before it
                        // is decoded.
                        sub2video_heartbeat(ist2, pkt.pts);
                        // Only -1 from decoding fails this call; any other result goes on to free
                        // the packet and return 0.
                        ret = process_input_packet(ist2, ref pkt, true);
                        if (ret == -1)
                            return -1;
                    }
                }
            }
            AVCodecDll.av_free_packet(ref pkt);
            return 0;
        }

        /// <summary>
        /// Marks the stream as finished for both encoder and muxer. When the output file uses
        /// shortest and has a context, every stream of that file is marked too, from ost_index for
        /// the file's nb_streams streams. The end of one stream then ends them all.
        /// </summary>
        void finish_output_stream(OutputStream ost)
        {
            OutputFile of = output_files[ost.file_index];

            ost.finished = OSTFinished.ENCODER_FINISHED | OSTFinished.MUXER_FINISHED;
            if (of.shortest != 0)
            {
                if (of.ctx == IntPtr.Zero)
                    return;
                int i;
                AVFormatContext os = (AVFormatContext)Marshal.PtrToStructure(of.ctx, typeof(AVFormatContext));

                for (i = 0; i < os.nb_streams; i++)
                    output_streams[of.ost_index + i].finished = OSTFinished.ENCODER_FINISHED | OSTFinished.MUXER_FINISHED;
            }
        }
    }
}

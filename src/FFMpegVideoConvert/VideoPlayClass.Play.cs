/*
 * Turns demuxed packets into timed sound and pictures. video_thread decodes video, runs each frame
 * through a filter graph and queues the pictures. The SDL audio callback pulls bytes from
 * audio_decode_frame, which decodes, filters and resamples audio, with synchronize_audio adjusting
 * how many samples each frame gets. video_refresh, driven by the event loop, takes pictures from
 * the queue when the frame timer plus compute_target_delay says their time has come, then calls
 * report_progress. All of them share g_is: its clocks, queue indexes and serials tie the threads
 * together, and data whose serial differs from its queue's current serial dates from before a seek
 * and is skipped.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The player's decoding and display steps: the video decoding thread, the audio decoding and
    /// the SDL audio callback, the SDL window over the picture box, and the refresh that shows each
    /// picture at its time, reports progress and notices the end of the file.
    /// </summary>
    public partial class VideoPlayClass : BaseClass
    {
        /// <summary>Seconds between two TASK_PROCESS progress reports.</summary>
        private const double PROGRESS_INTERVAL = 0.2;

        /// <summary>
        /// Decodes the video packets, runs them through the video filter graph (rebuilt when the
        /// frame size or format, the queue serial or the play settings change) and queues the
        /// pictures for display.
        /// </summary>
        int video_thread(object arg)
        {
            // The shared state is read once from g_is, and the thread works on that object until
            // it ends.
            VideoState is1 = g_is;
            AVPacket pkt = new AVPacket();
            // One frame is reused for every decoded and filtered picture; av_frame_unref after
            // each queued picture releases its buffers so the next call can fill it again.
            IntPtr pframe = AVCodecDll.avcodec_alloc_frame();
            // An empty graph exists from the start, so the first rebuild can free it the same way
            // as every later one.
            IntPtr graph = AVFilterDll.avfilter_graph_alloc();
            IntPtr filt_in = IntPtr.Zero, filt_out = IntPtr.Zero;
            // get_video_frame writes the queue serial of each frame's packet here; a serial that
            // differs from last_serial means a flush (seek) came in between.
            SerialClass serial = new SerialClass();
            // Starts from the stream's guessed rate and is replaced by the filter output's rate on
            // every rebuild; its reciprocal becomes each picture's duration.
            AVRational frame_rate = AVFormatDll.av_guess_frame_rate(is1.ic, ref is1.video_st, IntPtr.Zero);
            AVRational tb;
            // These start values differ from what a decoded frame carries, so the first picture
            // always builds the graph.
            int last_w = 0, last_h = 0, last_format = -2, last_serial = -1, last_vfilter_idx = 0;
            int ret;
            try
            {
                for (;;)
                {
                    // Polls every 10 ms while paused; the abort check lets a quit end the wait.
                    while (is1.paused != 0 && is1.videoq.abort_request == 0)
                        SDL.SDL_Delay(10);
                    // A negative result ends the thread, 0 means there is no picture to show this
                    // time, and a positive one means pframe holds a decoded picture.
                    ret = get_video_frame(is1, pframe, ref pkt, serial);
                    if (ret < 0)
                        break;
                    // A picture drained by an empty packet may be followed by more, so the empty
                    // packet is queued again until the decoder reports none.
                    if (pkt.data == IntPtr.Zero && ret > 0)
                        packet_queue_put_nullpacket(ref is1.videoq, is1.video_stream);
                    else if (pkt.data != IntPtr.Zero && pkt.data != flush_pkt.data)
                        AVCodecDll.av_free_packet(ref pkt);
                    // Packet handling above runs first, so a drain packet is requeued even when no
                    // picture came out.
                    if (ret == 0)
                        continue;

                    // PtrToStructure copies the header out of unmanaged memory; writes to this
                    // copy do not reach pframe.
                    AVFrame frame = (AVFrame)Marshal.PtrToStructure(pframe, typeof(AVFrame));
                    // The flag is read once, so the rebuild test and the settings swap below see
                    // the same value.
                    bool change = playtask != null && playtask.change;
                    // A rebuild happens on any change of size or pixel format, on a new serial
                    // after a seek, on a switch of vfilter_idx, or on new play settings.
                    if (last_w != frame.width || last_h != frame.height || last_format != frame.format
                        || last_serial != serial.Serial || last_vfilter_idx != is1.vfilter_idx || change)
                    {
                        // An index past the list, or no list at all, gives null filters.
                        string vfilters = vfilters_list != null && is1.vfilter_idx < vfilters_list.Count ? vfilters_list[is1.vfilter_idx] : null;
                        // Under lockobj the flag is cleared and the new settings are read in one
                        // step, so each set of settings is applied once.
                        lock (lockobj)
                        {
                            if (change)
                            {
                                // New play settings: their filters replace the ones from the start.
                                playtask.change = false;
                                vfilters = CommonClass.GetPlayVideoFilters(playtask);
                                // calculate_display_rect prefers this string over the frame's
                                // sample aspect when it parses to a positive number.
                                this.aspect_ratio = playtask.aspect_ratio;
                            }
                        }
                        // Each rebuild starts from a fresh empty graph; the source and sink
                        // handles of the old graph are gone with it, which is why filt_in and
                        // filt_out are read again below.
                        AVFilterDll.avfilter_graph_free(ref graph);
                        graph = AVFilterDll.avfilter_graph_alloc();
                        // On failure error is set for the caller and the loop ends; the graph and
                        // frame are still freed after the loop.
                        if (configure_video_filters(graph, is1, vfilters, playtask == null ? null : playtask.sub_info, frame) < 0)
                        {
                            error = "video filter error!";
                            Log.E("configure_video_filters failed");
                            break;
                        }
                        // configure_video_filters leaves the new buffer source and sink in is1;
                        // local copies are taken for use in this graph.
                        filt_in = is1.in_video_filter;
                        filt_out = is1.out_video_filter;
                        // These record what the graph was built for; each later frame is compared
                        // against them.
                        last_w = frame.width;
                        last_h = frame.height;
                        last_format = frame.format;
                        last_serial = serial.Serial;
                        last_vfilter_idx = is1.vfilter_idx;
                        // The sink's rate takes account of filters that change the rate.
                        frame_rate = AVFilterDll.av_buffersink_get_frame_rate(filt_out);
                    }

                    // The decoded frame goes into the graph, then every frame the graph has ready
                    // is drained below.
                    ret = AVFilterDll.av_buffersrc_add_frame(filt_in, pframe);
                    if (ret < 0)
                        break;
                    // Runs until the sink has nothing ready; that case sets ret to 0, so the outer
                    // loop carries on with the next packet.
                    while (ret >= 0)
                    {
                        // The time just before the pull, used to measure how long filtering took.
                        is1.frame_last_returned_time = AVUtil.av_gettime_relative() / 1000000.0;
                        ret = AVFilterDll.av_buffersink_get_frame_flags(filt_out, pframe, 0);
                        if (ret < 0)
                        {
                            // End of stream from the sink marks this serial's video as finished;
                            // report_progress compares video_finished with the queue serial to
                            // notice the end of the file.
                            if (ret == AVUtil.AVERROR_EOF())
                                is1.video_finished = serial.Serial;
                            ret = 0;
                            break;
                        }
                        // Filter delay in seconds; values beyond a tenth of AV_NOSYNC_THRESHOLD
                        // are reset to 0.
                        is1.frame_last_filter_delay = AVUtil.av_gettime_relative() / 1000000.0 - is1.frame_last_returned_time;
                        if (Math.Abs(is1.frame_last_filter_delay) > AV_NOSYNC_THRESHOLD / 10.0)
                            is1.frame_last_filter_delay = 0;
                        // The sink's time base may differ from the stream's, so pts is converted
                        // with the sink's.
                        tb = AVFilterDll.av_buffersink_get_time_base(filt_out);
                        frame = (AVFrame)Marshal.PtrToStructure(pframe, typeof(AVFrame));
                        // Duration is den/num: 25/1 gives 0.04 s and 30000/1001 about 0.0334 s; a
                        // zero numerator or denominator gives 0.
                        double duration = frame_rate.num != 0 && frame_rate.den != 0 ? frame_rate.den / (double)frame_rate.num : 0;
                        // A frame without pts gets NaN, and video_refresh then leaves the video
                        // clock unchanged when it shows that picture.
                        double pts = frame.pts == Utils.AV_NOPTS_VALUE ? double.NaN : frame.pts * AVUtil.av_q2d(tb);
                        // The picture goes to the queue with its time, duration, byte position and
                        // serial; a negative result ends the thread through the checks below.
                        ret = queue_picture(is1, ref frame, pts, duration, frame.pkt_pos, serial);
                        // Releases the frame's buffers so the sink can fill pframe with the next
                        // one.
                        AVUtil.av_frame_unref(pframe);
                    }
                    if (ret < 0)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and fall through to the cleanup, so the graph and frame
                // are freed either way.
                Log.E(ex);
            }
            AVFilterDll.avfilter_graph_free(ref graph);
            AVCodecDll.avcodec_free_frame(ref pframe);
            // The thread returns 0 however it ended; failures are visible only through error and
            // the log.
            return 0;
        }

        /// <summary>
        /// Fills the SDL audio buffer with decoded audio at the volume set by audio_volume
        /// (silence while paused or when nothing is decoded), then sets the audio clock to the
        /// time of the data the device is playing now.
        /// </summary>
        void sdl_audio_callback(IntPtr opaque, IntPtr stream, int len)
        {
            // With no state the callback returns without writing anything into stream;
            // audio_callback_time is still recorded first.
            VideoState is1 = g_is;
            int audio_size, len1;
            // Microseconds from a relative clock; the audio clock set at the end is stamped with
            // this moment.
            audio_callback_time = AVUtil.av_gettime_relative();
            if (is1 == null)
                return;
            while (len > 0)
            {
                // Refills only once every byte of audio_buf has been handed to the device.
                if (is1.audio_buf_index >= is1.audio_buf_size)
                {
                    // audio_decode_frame points audio_buf at the decoded or resampled data and
                    // returns its size in bytes.
                    audio_size = audio_decode_frame(is1);
                    if (audio_size < 0)
                    {
                        is1.audio_buf = is1.silence_buf;
                        // On pause or error, silence is played, its length rounded down to whole
                        // sample frames: if the minimum were 512 bytes with 6-byte frames, 85
                        // frames of 510 bytes.
                        is1.audio_buf_size = SDL_AUDIO_MIN_BUFFER_SIZE / is1.audio_tgt.frame_size * is1.audio_tgt.frame_size;
                    }
                    else
                    {
                        // Wave and spectrum views receive a copy of each fresh block of samples.
                        if (is1.show_mode != ShowMode.SHOW_MODE_VIDEO)
                            update_sample_display(is1, is1.audio_buf, audio_size);
                        is1.audio_buf_size = audio_size;
                    }
                    is1.audio_buf_index = 0;
                }
                // Takes what is left in audio_buf, but no more than the device still asks for; the
                // loop repeats until len bytes are written.
                len1 = is1.audio_buf_size - is1.audio_buf_index;
                if (len1 > len)
                    len1 = len;
                IntPtr src = is1.audio_buf + is1.audio_buf_index;
                // At full volume the bytes are copied unchanged, going through a managed array
                // because Marshal.Copy has no unmanaged-to-unmanaged form.
                if (volume_bar_pos >= SDL.SDL_MIX_MAXVOLUME)
                {
                    byte[] bytes = new byte[len1];
                    Marshal.Copy(src, bytes, 0, len1);
                    Marshal.Copy(bytes, 0, stream, len1);
                }
                else
                {
                    // SDL_MixAudioFormat adds into the target, so the target is zeroed first;
                    // volume 0 skips the mix and leaves silence.
                    Marshal.Copy(new byte[len1], 0, stream, len1);
                    if (volume_bar_pos > 0)
                        SDL.SDL_MixAudioFormat(stream, src, SDL.AUDIO_S16SYS, (uint)len1, volume_bar_pos);
                }
                // The device pointer and the read index move by the same count, so no byte is
                // skipped or sent twice.
                len -= len1;
                stream += len1;
                is1.audio_buf_index += len1;
            }
            // Bytes decoded but not yet handed to the device.
            is1.audio_write_buf_size = is1.audio_buf_size - is1.audio_buf_index;
            // The device is taken to hold two periods besides what is left in audio_buf.
            if (!double.IsNaN(is1.audio_clock))
            {
                // For example, with audio_clock 10.0, a 4096-byte device buffer, 1024 bytes left
                // and 176400 bytes/s: 10.0 − (8192 + 1024) / 176400 ≈ 9.948 s.
                set_clock_at(ref is1.audclk, is1.audio_clock - (double)(2 * is1.audio_hw_buf_size + is1.audio_write_buf_size) / is1.audio_tgt.bytes_per_sec,
                    is1.audio_clock_serial, audio_callback_time / 1000000.0);
                // The external clock follows the audio clock.
                sync_clock_to_slave(ref is1.extclk, ref is1.audclk);
            }
        }

        /// <summary>
        /// Decodes and filters the next audio frame and converts it to the device format. Returns
        /// its size in bytes (the data is at audio_buf), or a negative value when paused, aborted
        /// or on error.
        /// </summary>
        int audio_decode_frame(VideoState is1)
        {
            int got_frame = 0, ret;
            AVRational tb;
            // Each pass either returns data from the inner loop or takes the next packet from the
            // queue and tries again.
            for (;;)
            {
                // The packet may hold several frames, and the filter graph may give several.
                while (is1.audio_pkt_temp.stream_index != -1 || is1.audio_buf_frames_pending != 0)
                {
                    // The frame is allocated on first use and reused afterwards; the unref also
                    // ends the life of any data audio_buf pointed into, and the callback has
                    // copied that data before it asks again.
                    if (is1.frame == IntPtr.Zero)
                        is1.frame = AVCodecDll.avcodec_alloc_frame();
                    else
                        AVUtil.av_frame_unref(is1.frame);
                    // A flush since this packet was taken makes it stale; leaving the inner loop
                    // drops it and fetches a packet of the current serial.
                    if (is1.audioq.serial.Serial != is1.audio_pkt_temp_serial.Serial)
                        break;
                    // While paused the callback gets -1 and plays silence.
                    if (is1.paused != 0)
                        return -1;
                    AVFrame frame;
                    // While the graph still holds frames, nothing is decoded and the next frame is
                    // pulled from the sink.
                    if (is1.audio_buf_frames_pending == 0)
                    {
                        // The decoder uses part of audio_pkt_temp; len1 is the number of bytes it
                        // consumed.
                        int len1 = AVCodecDll.avcodec_decode_audio4(is1.audio_codectxt, is1.frame, ref got_frame, ref is1.audio_pkt_temp);
                        if (len1 < 0)
                        {
                            // On a decode error the rest of the packet is dropped, and
                            // stream_index -1 closes the inner loop.
                            is1.audio_pkt_temp.size = 0;
                            is1.audio_pkt_temp.stream_index = -1;
                            break;
                        }
                        // Only the first frame of a packet may use its timestamps; later frames of
                        // the same packet get theirs from audio_frame_next_pts.
                        is1.audio_pkt_temp.dts = is1.audio_pkt_temp.pts = Utils.AV_NOPTS_VALUE;
                        if (is1.audio_pkt_temp.data != IntPtr.Zero)
                        {
                            // The working copy moves past the consumed bytes; a drain packet has
                            // no data to move over.
                            is1.audio_pkt_temp.data += len1;
                            is1.audio_pkt_temp.size -= len1;
                        }
                        // The packet is spent when its data is used up, or when a drain packet
                        // yields no more frames.
                        if (is1.audio_pkt_temp.data != IntPtr.Zero && is1.audio_pkt_temp.size <= 0 || is1.audio_pkt_temp.data == IntPtr.Zero && got_frame == 0)
                            is1.audio_pkt_temp.stream_index = -1;
                        // A drain that gives no frame means the decoder is empty, so this serial's
                        // audio has finished.
                        if (is1.audio_pkt_temp.data == IntPtr.Zero && got_frame == 0)
                            is1.audio_finished = is1.audio_pkt_temp_serial.Serial;
                        if (got_frame == 0)
                            continue;

                        frame = (AVFrame)Marshal.PtrToStructure(is1.frame, typeof(AVFrame));
                        // The pts is rescaled to 1/sample_rate units so sample counts can be added
                        // to it: with a 1/90000 time base, pts 90000 at 48 kHz becomes 48000, and
                        // a 1024-sample frame sets the next pts to 49024.
                        tb = new AVRational { num = 1, den = frame.sample_rate };
                        if (frame.pts != Utils.AV_NOPTS_VALUE)
                            frame.pts = AVUtil.av_rescale_q(frame.pts, is1.audio_st.time_base, tb);
                        else if (is1.audio_frame_next_pts != Utils.AV_NOPTS_VALUE)
                            frame.pts = AVUtil.av_rescale_q(is1.audio_frame_next_pts, new AVRational { num = 1, den = is1.audio_filter_src.freq }, tb);
                        if (frame.pts != Utils.AV_NOPTS_VALUE)
                            is1.audio_frame_next_pts = frame.pts + frame.nb_samples;
                        // The rescaled pts is written back so the filter graph sees it.
                        Marshal.StructureToPtr(frame, is1.frame, false);

                        int channels = frame.channels;
                        long dec_layout = get_valid_channel_layout(frame.channel_layout, channels);
                        // The audio graph is rebuilt when the decoded format, channels, layout or
                        // rate differ from what it was built for, or after a seek.
                        bool reconfigure = cmp_audio_fmts(is1.audio_filter_src.fmt, is1.audio_filter_src.channels, (AVSampleFormat)frame.format, channels)
                            || is1.audio_filter_src.channel_layout != dec_layout
                            || is1.audio_filter_src.freq != frame.sample_rate
                            || is1.audio_pkt_temp_serial.Serial != is1.audio_last_serial;
                        if (reconfigure)
                        {
                            is1.audio_filter_src.fmt = (AVSampleFormat)frame.format;
                            is1.audio_filter_src.channels = channels;
                            is1.audio_filter_src.channel_layout = dec_layout;
                            is1.audio_filter_src.freq = frame.sample_rate;
                            is1.audio_last_serial = is1.audio_pkt_temp_serial.Serial;
                            // A failed rebuild ends the call with its error code.
                            if ((ret = configure_audio_filters(is1, afilters, 1)) < 0)
                                return ret;
                        }
                        if ((ret = AVFilterDll.av_buffersrc_add_frame(is1.in_audio_filter, is1.frame)) < 0)
                            return ret;
                    }
                    // EAGAIN means the graph needs more input: pending is cleared and the loop
                    // goes back to decoding.
                    if ((ret = AVFilterDll.av_buffersink_get_frame_flags(is1.out_audio_filter, is1.frame, 0)) < 0)
                    {
                        if (ret == (int)AVERROR.EAGAIN)
                        {
                            is1.audio_buf_frames_pending = 0;
                            continue;
                        }
                        // End of stream from the sink marks this serial's audio as finished.
                        if (ret == AVUtil.AVERROR_EOF())
                            is1.audio_finished = is1.audio_pkt_temp_serial.Serial;
                        return ret;
                    }
                    // One frame came out; pending stays set so the next call pulls again before
                    // decoding.
                    is1.audio_buf_frames_pending = 1;
                    tb = AVFilterDll.av_buffersink_get_time_base(is1.out_audio_filter);
                    frame = (AVFrame)Marshal.PtrToStructure(is1.frame, typeof(AVFrame));
                    int frame_channels = frame.channels;
                    // The last argument 1 asks for no padding, so this is the exact byte count of
                    // the samples.
                    int data_size = AVUtil.av_samples_get_buffer_size(IntPtr.Zero, frame_channels, frame.nb_samples, (AVSampleFormat)frame.format, 1);
                    // The frame's own layout is kept only when it matches its channel count;
                    // otherwise the default layout for that count is used.
                    long layout = frame.channel_layout != 0 && frame_channels == AVUtil.av_get_channel_layout_nb_channels(frame.channel_layout)
                        ? (long)frame.channel_layout : AVUtil.av_get_default_channel_layout(frame_channels);
                    // When audio is not the master clock, synchronize_audio may ask for more or
                    // fewer samples than the frame holds.
                    int wanted_nb_samples = synchronize_audio(is1, frame.nb_samples);

                    // A new resampler is made when the input format, layout or rate changed, or
                    // when the sample count must change and there is none.
                    if (frame.format != (int)is1.audio_src.fmt || layout != is1.audio_src.channel_layout
                        || frame.sample_rate != is1.audio_src.freq || (wanted_nb_samples != frame.nb_samples && is1.swr_ctx == IntPtr.Zero))
                    {
                        SWResample.swr_free(ref is1.swr_ctx);
                        is1.swr_ctx = SWResample.swr_alloc_set_opts(IntPtr.Zero, is1.audio_tgt.channel_layout, is1.audio_tgt.fmt, is1.audio_tgt.freq,
                            layout, (AVSampleFormat)frame.format, frame.sample_rate, 0, IntPtr.Zero);
                        // On failure the frame is dropped: leaving the inner loop frees the packet
                        // and fetches the next one.
                        if (is1.swr_ctx == IntPtr.Zero || SWResample.swr_init(is1.swr_ctx) < 0)
                        {
                            Log.E(string.Format("Cannot create sample rate converter for conversion of {0} Hz {1} {2} channels to {3} Hz {4} {5} channels!",
                                frame.sample_rate, (AVSampleFormat)frame.format, frame_channels, is1.audio_tgt.freq, is1.audio_tgt.fmt, is1.audio_tgt.channels));
                            SWResample.swr_free(ref is1.swr_ctx);
                            break;
                        }
                        // audio_src records the input the resampler now converts from.
                        is1.audio_src.channel_layout = layout;
                        is1.audio_src.channels = frame_channels;
                        is1.audio_src.freq = frame.sample_rate;
                        is1.audio_src.fmt = (AVSampleFormat)frame.format;
                    }

                    int resampled_data_size;
                    if (is1.swr_ctx != IntPtr.Zero)
                    {
                        // Expected output at the device rate plus 256 samples of headroom: 1024
                        // samples from 44100 to 48000 Hz give 1114 + 256 = 1370.
                        int out_count = (int)((long)wanted_nb_samples * is1.audio_tgt.freq / frame.sample_rate + 256);
                        int out_size = AVUtil.av_samples_get_buffer_size(IntPtr.Zero, is1.audio_tgt.channels, out_count, is1.audio_tgt.fmt, 0);
                        if (out_size < 0)
                        {
                            Log.E("av_samples_get_buffer_size() failed");
                            break;
                        }
                        // The sample difference is spread over the frame: wanting 1034 instead of
                        // 1024 at 44100 to 48000 Hz asks for 10 extra samples over 1125.
                        if (wanted_nb_samples != frame.nb_samples
                            && SWResample.swr_set_compensation(is1.swr_ctx, (wanted_nb_samples - frame.nb_samples) * is1.audio_tgt.freq / frame.sample_rate,
                                wanted_nb_samples * is1.audio_tgt.freq / frame.sample_rate) < 0)
                        {
                            Log.E("swr_set_compensation() failed");
                            break;
                        }
                        // The buffer only grows, and is kept and reused across calls.
                        if (is1.audio_buf1_size < out_size)
                        {
                            Marshal.FreeHGlobal(is1.audio_buf1);
                            is1.audio_buf1 = Marshal.AllocHGlobal(out_size);
                            is1.audio_buf1_size = (uint)out_size;
                        }
                        // The audio filter graph gives packed S16: one plane.
                        IntPtr[] outp = new IntPtr[] { is1.audio_buf1 };
                        // extended_data is an array of plane pointers; only the first is passed.
                        IntPtr[] inp = new IntPtr[] { Marshal.ReadIntPtr(frame.extended_data) };
                        int len2 = SWResample.swr_convert(is1.swr_ctx, outp, out_count, inp, frame.nb_samples);
                        if (len2 < 0)
                        {
                            Log.E("swr_convert() failed");
                            break;
                        }
                        // A full output buffer may mean samples were cut off; the resampler is
                        // reset, or freed when that fails, and this output is still played.
                        if (len2 == out_count)
                        {
                            Log.E("audio buffer is probably too small");
                            if (SWResample.swr_init(is1.swr_ctx) < 0)
                                SWResample.swr_free(ref is1.swr_ctx);
                        }
                        is1.audio_buf = is1.audio_buf1;
                        // Bytes = samples × channels × bytes per sample: 1114 stereo S16 samples
                        // give 4456 bytes.
                        resampled_data_size = len2 * is1.audio_tgt.channels * AVUtil.av_get_bytes_per_sample(is1.audio_tgt.fmt);
                    }
                    else
                    {
                        // Without a resampler the filtered frame's first plane is played as it is,
                        // data_size bytes long.
                        is1.audio_buf = frame.data[0];
                        resampled_data_size = data_size;
                    }

                    // The audio clock is the time at the end of this frame.
                    if (frame.pts != Utils.AV_NOPTS_VALUE)
                        is1.audio_clock = frame.pts * AVUtil.av_q2d(tb) + (double)frame.nb_samples / frame.sample_rate;
                    else
                        is1.audio_clock = double.NaN;
                    // The serial travels with the clock, so the audio clock belongs to data after
                    // the latest seek.
                    is1.audio_clock_serial = is1.audio_pkt_temp_serial.Serial;
                    return resampled_data_size;
                }

                // The packet is used up: free it and take the next one.
                if (is1.audio_pkt.data != IntPtr.Zero && is1.audio_pkt.data != flush_pkt.data)
                    AVCodecDll.av_free_packet(ref is1.audio_pkt);
                // stream_index -1 keeps the inner loop closed until a new packet is in hand.
                is1.audio_pkt_temp = new AVPacket();
                is1.audio_pkt_temp.stream_index = -1;
                if (is1.audioq.abort_request != 0)
                    return -1;
                // An empty queue wakes the reading thread so it fetches more packets.
                if (is1.audioq.nb_packets == 0)
                    SDL.SDL_CondSignal(is1.continue_read_thread);
                // Blocks until a packet arrives and stores its serial in audio_pkt_temp_serial; a
                // negative result means the queue was aborted.
                if (packet_queue_get(ref is1.audioq, ref is1.audio_pkt, 1, is1.audio_pkt_temp_serial) < 0)
                    return -1;
                // A flush packet after a seek clears the decoder's buffers, forgets pending frames
                // and makes the next pts unknown.
                if (is1.audio_pkt.data == flush_pkt.data)
                {
                    AVCodecDll.avcodec_flush_buffers(is1.audio_codectxt);
                    is1.audio_buf_frames_pending = 0;
                    is1.audio_frame_next_pts = Utils.AV_NOPTS_VALUE;
                    continue;
                }
                // The packet struct is copied: the copy's data and size advance as it is decoded,
                // while audio_pkt keeps the original for freeing.
                is1.audio_pkt_temp = is1.audio_pkt;
            }
            return -1;
        }

        /// <summary>
        /// When audio is not the master clock, returns how many samples this frame should have
        /// so that the audio clock moves towards the master (at most 10 % more or fewer).
        /// </summary>
        int synchronize_audio(VideoState is1, int nb_samples)
        {
            int wanted_nb_samples = nb_samples;
            // When audio is the master clock, the frame keeps its own sample count.
            if (get_master_sync_type(is1) != AV_SYNC.AV_SYNC_AUDIO_MASTER)
            {
                // A positive diff means audio is ahead of the master; the extra samples then slow
                // it down.
                double diff = get_clock(ref is1.audclk) - get_master_clock(is1);
                if (!double.IsNaN(diff) && Math.Abs(diff) < AV_NOSYNC_THRESHOLD)
                {
                    // A weighted running sum: each new diff plus coef times the previous sum, so
                    // avg_diff below approximates a weighted mean of recent differences.
                    is1.audio_diff_cum = diff + is1.audio_diff_avg_coef * is1.audio_diff_cum;
                    // The first AUDIO_DIFF_AVG_NB calls only build up the average, without
                    // correcting anything.
                    if (is1.audio_diff_avg_count < AUDIO_DIFF_AVG_NB)
                    {
                        is1.audio_diff_avg_count++;
                    }
                    else
                    {
                        double avg_diff = is1.audio_diff_cum * (1.0 - is1.audio_diff_avg_coef);
                        if (Math.Abs(avg_diff) >= is1.audio_diff_threshold)
                        {
                            // For example, 1024 samples at 48 kHz with diff 0.01 s want 1504,
                            // which is clamped between 921 and 1126.
                            wanted_nb_samples = nb_samples + (int)(diff * is1.audio_src.freq);
                            int min_nb_samples = nb_samples * (100 - SAMPLE_CORRECTION_PERCENT_MAX) / 100;
                            int max_nb_samples = nb_samples * (100 + SAMPLE_CORRECTION_PERCENT_MAX) / 100;
                            wanted_nb_samples = Math.Min(Math.Max(wanted_nb_samples, min_nb_samples), max_nb_samples);
                        }
                    }
                }
                else
                {
                    // A NaN or too large difference restarts the averaging from zero.
                    is1.audio_diff_avg_count = 0;
                    is1.audio_diff_cum = 0;
                }
            }
            return wanted_nb_samples;
        }

        /// <summary>Copies played 16-bit samples into the circular sample_array for the wave and spectrum views.</summary>
        void update_sample_display(VideoState is1, IntPtr samples, int samples_size)
        {
            // The array is created on first use.
            if (is1.sample_array == null)
                is1.sample_array = new short[SAMPLE_ARRAY_SIZE];
            // Bytes become 16-bit samples; an odd byte at the end is dropped.
            int size = samples_size / sizeof(short);
            while (size > 0)
            {
                // Copies up to the end of the array, then wraps to the start: 300 samples with 100
                // places left fill those 100 and the first 200.
                int len = SAMPLE_ARRAY_SIZE - is1.sample_array_index;
                if (len > size)
                    len = size;
                Marshal.Copy(samples, is1.sample_array, is1.sample_array_index, len);
                samples += len * sizeof(short);
                is1.sample_array_index += len;
                if (is1.sample_array_index >= SAMPLE_ARRAY_SIZE)
                    is1.sample_array_index = 0;
                size -= len;
            }
        }

        /// <summary>
        /// Opens the SDL audio device for 16-bit samples, trying fewer channels and other rates
        /// when the wanted ones are refused. Fills audio_hw_params and returns the device buffer
        /// size in bytes, or -1.
        /// </summary>
        int audio_open(VideoState is1, ulong wanted_channel_layout, int wanted_nb_channels, int wanted_sample_rate, ref AudioParams audio_hw_params)
        {
            // Indexed by a refused channel count, it gives the next count to try: 7→6, 6→4, 5→6,
            // 4→2, 3→6, 2→1, 1→0, and counts above 7 use index 7; 0 means moving on to the next
            // rate.
            int[] next_nb_channels = { 0, 0, 1, 6, 2, 6, 4, 6 };
            // Fallback rates, tried downwards from the highest one below the wanted rate; 0 ends
            // the search.
            int[] next_sample_rates = { 0, 44100, 48000, 96000, 192000 };
            int next_sample_rate_idx = next_sample_rates.Length - 1;
            SDL.SDL_AudioSpec wanted_spec = new SDL.SDL_AudioSpec(), spec;
            long layout = (long)wanted_channel_layout;

            // A missing layout, or one that disagrees with the channel count, is replaced by the
            // default layout for that count.
            if (layout == 0 || wanted_nb_channels != AVUtil.av_get_channel_layout_nb_channels((ulong)layout))
                layout = AVUtil.av_get_default_channel_layout(wanted_nb_channels);
            wanted_nb_channels = AVUtil.av_get_channel_layout_nb_channels((ulong)layout);
            wanted_spec.channels = (byte)wanted_nb_channels;
            wanted_spec.freq = wanted_sample_rate;
            if (wanted_spec.freq <= 0 || wanted_spec.channels <= 0)
            {
                Log.E("Invalid sample rate or channel count!");
                return -1;
            }
            // For a wanted 48000 Hz the index stops at 44100, the first fallback; for 22050 Hz it
            // stops at 0, so there is no fallback rate.
            while (next_sample_rate_idx != 0 && next_sample_rates[next_sample_rate_idx] >= wanted_spec.freq)
                next_sample_rate_idx--;
            wanted_spec.format = SDL.AUDIO_S16SYS;
            wanted_spec.silence = 0;
            int log2 = 0;
            // log2 is the floor of log2(freq / SDL_AUDIO_MAX_CALLBACKS_PER_SEC), so 2 << log2 is
            // the smallest power of two above that quotient: a quotient of 1470 gives 2048
            // samples.
            while ((wanted_spec.freq / SDL_AUDIO_MAX_CALLBACKS_PER_SEC) >> (log2 + 1) != 0)
                log2++;
            wanted_spec.samples = (ushort)Math.Max(SDL_AUDIO_MIN_BUFFER_SIZE, 2 << log2);
            // The delegate is a member and not a local, so it stays reachable for as long as SDL
            // holds its pointer.
            wanted_spec.callback = Marshal.GetFunctionPointerForDelegate(audiocallback);
            wanted_spec.userdata = IntPtr.Zero;
            // Each refusal first tries fewer channels; when the channels run out, the next lower
            // rate is tried with the original count.
            while (SDL.SDL_OpenAudio(ref wanted_spec, out spec) < 0)
            {
                Log.E(string.Format("SDL_OpenAudio ({0} channels, {1} Hz): {2}", wanted_spec.channels, wanted_spec.freq, SDL.SDL_GetError()));
                wanted_spec.channels = (byte)next_nb_channels[Math.Min(7, (int)wanted_spec.channels)];
                if (wanted_spec.channels == 0)
                {
                    wanted_spec.freq = next_sample_rates[next_sample_rate_idx--];
                    wanted_spec.channels = (byte)wanted_nb_channels;
                    if (wanted_spec.freq == 0)
                    {
                        Log.E("No more combinations to try, audio open failed");
                        return -1;
                    }
                }
                layout = AVUtil.av_get_default_channel_layout(wanted_spec.channels);
            }
            // Only 16-bit samples in native order are accepted, since the callback mixes with
            // AUDIO_S16SYS.
            if (spec.format != SDL.AUDIO_S16SYS)
            {
                Log.E(string.Format("SDL advised audio format {0} is not supported!", spec.format));
                SDL.SDL_CloseAudio();
                return -1;
            }
            // SDL may grant another channel count; the layout follows what was granted.
            if (spec.channels != wanted_spec.channels)
                layout = AVUtil.av_get_default_channel_layout(spec.channels);

            audio_hw_params.fmt = AVSampleFormat.AV_SAMPLE_FMT_S16;
            audio_hw_params.freq = spec.freq;
            audio_hw_params.channel_layout = layout;
            audio_hw_params.channels = spec.channels;
            // Bytes per sample frame and per second: stereo at 44100 Hz gives 4 and 176400.
            audio_hw_params.frame_size = AVUtil.av_samples_get_buffer_size(IntPtr.Zero, spec.channels, 1, AVSampleFormat.AV_SAMPLE_FMT_S16, 1);
            audio_hw_params.bytes_per_sec = AVUtil.av_samples_get_buffer_size(IntPtr.Zero, spec.channels, spec.freq, AVSampleFormat.AV_SAMPLE_FMT_S16, 1);
            if (audio_hw_params.bytes_per_sec <= 0 || audio_hw_params.frame_size <= 0)
            {
                Log.E("av_samples_get_buffer_size failed");
                SDL.SDL_CloseAudio();
                return -1;
            }
            // Played when nothing is decoded: SDL_AUDIO_MIN_BUFFER_SIZE bytes of zeros.
            if (is1.silence_buf == IntPtr.Zero)
            {
                is1.silence_buf = Marshal.AllocHGlobal(SDL_AUDIO_MIN_BUFFER_SIZE);
                Marshal.Copy(new byte[SDL_AUDIO_MIN_BUFFER_SIZE], 0, is1.silence_buf, SDL_AUDIO_MIN_BUFFER_SIZE);
            }
            // spec.size is the device buffer in bytes as granted by SDL.
            return (int)spec.size;
        }

        /// <summary>
        /// Makes the SDL window over the picture box and its renderer once, and sets the display
        /// area to the screen size given by a resize, or else to the picture box's size.
        /// </summary>
        int video_open(VideoState is1, int force_set_video_mode, VideoPicture vp)
        {
            // The picture box is checked and its handle used while pic_lock is held.
            lock (CommonClass.pic_lock)
            {
                if (picBox == null || picBox.IsDisposed || !picBox.IsHandleCreated)
                {
                    error = "open video window error!";
                    Log.E("video_open error: no picture box");
                    do_exit(is1, -1);
                    return -1;
                }
                // The window and renderer are made only once; later calls just update the display
                // size.
                if (sdlscreen == IntPtr.Zero)
                {
                    IntPtr handle = IntPtr.Zero;
                    // The handle is read on the control's own thread; Invoke waits until it is
                    // read.
                    picBox.Invoke(new Action(() => { handle = picBox.Handle; }));
                    sdlscreen = SDL.SDL_CreateWindowFrom(handle);
                    // The software renderer draws into the window's own X11 image: OpenGL (also
                    // behind a software renderer's surface) on a window made elsewhere crashed
                    // inside Mesa when playbacks followed one another.
                    SDL.SDL_SetHint(SDL.SDL_HINT_FRAMEBUFFER_ACCELERATION, "0");
                    if (sdlscreen != IntPtr.Zero)
                        sdlRender = SDL.SDL_CreateRenderer(sdlscreen, -1, SDL.SDL_RENDERER_SOFTWARE);
                    if (sdlscreen == IntPtr.Zero || sdlRender == IntPtr.Zero)
                    {
                        error = "open video window error!";
                        Log.E("SDL: could not set video mode - " + SDL.SDL_GetError());
                        do_exit(is1, -1);
                        return -1;
                    }
                    SDL.SDL_SetRenderDrawColor(sdlRender, 0, 0, 0, 255);
                }
                // A size given by a resize wins over the picture box's own size.
                if (screen_width != 0 && screen_height != 0)
                {
                    is1.width = screen_width;
                    is1.height = screen_height;
                }
                else
                {
                    is1.width = picBox.Width;
                    is1.height = picBox.Height;
                }
            }
            return 0;
        }

        /// <summary>
        /// Fits a picture of pic_width × pic_height with sample aspect pic_sar (or the task's
        /// fixed aspect ratio) into the screen area, centred, with an even width and height.
        /// </summary>
        void calculate_display_rect(ref SDL.SDL_Rect rect, int scr_xleft, int scr_ytop, int scr_width, int scr_height,
            int pic_width, int pic_height, AVRational pic_sar)
        {
            double aspect;
            double fixed_aspect;
            // The task's ratio is parsed as a decimal in invariant culture (for example "1.7778");
            // a form like "16:9" does not parse and falls back to the frame's aspect.
            if (!string.IsNullOrEmpty(aspect_ratio)
                && double.TryParse(aspect_ratio, NumberStyles.Float, CultureInfo.InvariantCulture, out fixed_aspect) && fixed_aspect > 0)
            {
                aspect = fixed_aspect;
            }
            else
            {
                // Display aspect is sample aspect × pixel ratio: 720×576 with SAR 16/15 gives
                // 1.0667 × 1.25 ≈ 1.333.
                aspect = pic_sar.num == 0 || pic_sar.den == 0 ? 0 : AVUtil.av_q2d(pic_sar);
                if (aspect <= 0.0)
                    aspect = 1.0;
                aspect *= (double)pic_width / pic_height;
            }
            // Full height is tried first, with the width rounded and made even: on 800×600 with
            // aspect 1.7778 the width 1066 is too wide, so it becomes 800×450 at y = 75.
            int height = scr_height;
            int width = (int)Math.Round(height * aspect) & ~1;
            if (width > scr_width)
            {
                width = scr_width;
                height = (int)Math.Round(width / aspect) & ~1;
            }
            rect.x = scr_xleft + (scr_width - width) / 2;
            rect.y = scr_ytop + (scr_height - height) / 2;
            // Each side is at least 1 pixel.
            rect.w = Math.Max(width, 1);
            rect.h = Math.Max(height, 1);
        }

        /// <summary>
        /// Pauses (flag 1) or resumes (flag 0) all clocks. On resuming, the frame timer skips the
        /// paused time so the pictures do not rush to catch up.
        /// </summary>
        void stream_toggle_pause(VideoState is1, uint flag)
        {
            // On resume, the time spent paused is added to frame_timer, so video_refresh does not
            // treat the waiting pictures as late.
            if (is1.paused != 0 && flag == 0)
            {
                is1.frame_timer += AVUtil.av_gettime_relative() / 1000000.0 - is1.vidclk.last_updated;
                if (is1.read_pause_return != Defines.AVERROR(38)) // ENOSYS: the demuxer cannot pause
                    is1.vidclk.paused = 0;
                set_clock(ref is1.vidclk, get_clock(ref is1.vidclk), is1.vidclk.serial.Serial);
            }
            // The external clock is set to its own current reading, so it carries on from where it
            // stood.
            set_clock(ref is1.extclk, get_clock(ref is1.extclk), is1.extclk.serial.Serial);
            // The player and all three clocks take the same flag.
            is1.paused = is1.audclk.paused = is1.vidclk.paused = is1.extclk.paused = (int)flag;
        }

        /// <summary>
        /// The delay before the next picture: the frame duration, shortened or lengthened when
        /// video lags or leads the master clock by more than the sync threshold.
        /// </summary>
        double compute_target_delay(double delay, VideoState is1)
        {
            if (get_master_sync_type(is1) != AV_SYNC.AV_SYNC_VIDEO_MASTER)
            {
                double diff = get_clock(ref is1.vidclk) - get_master_clock(is1);
                // The threshold is the frame delay clamped between AV_SYNC_THRESHOLD_MIN and
                // AV_SYNC_THRESHOLD_MAX.
                double sync_threshold = Math.Max(AV_SYNC_THRESHOLD_MIN, Math.Min(AV_SYNC_THRESHOLD_MAX, delay));
                // Differences as large as max_frame_duration, or NaN, are left uncorrected.
                if (!double.IsNaN(diff) && Math.Abs(diff) < is1.max_frame_duration)
                {
                    // Video 0.1 s behind with delay 0.04 gives 0, so the next picture shows at
                    // once; ahead by that much, a short delay is doubled, and a delay above
                    // AV_SYNC_FRAMEDUP_THRESHOLD is lengthened by the difference.
                    if (diff <= -sync_threshold)
                        delay = Math.Max(0, delay + diff);
                    else if (diff >= sync_threshold && delay > AV_SYNC_FRAMEDUP_THRESHOLD)
                        delay = delay + diff;
                    else if (diff >= sync_threshold)
                        delay = 2 * delay;
                }
            }
            return delay;
        }

        /// <summary>Sets the video clock to the shown picture's time and byte position.</summary>
        void update_video_pts(VideoState is1, double pts, long pos, int serial)
        {
            set_clock(ref is1.vidclk, pts, serial);
            sync_clock_to_slave(ref is1.extclk, ref is1.vidclk);
            // The byte position of the shown picture in the file.
            is1.video_current_pos = pos;
        }

        /// <summary>
        /// Marks the picture at the read index as shown: the first time it stays as the last
        /// picture, later the slot is freed for the decoder.
        /// </summary>
        void pictq_next_picture(VideoState is1)
        {
            // The first call only flags the picture as shown; its slot stays filled so it can be
            // drawn again.
            if (is1.pictq_rindex_shown == 0)
            {
                is1.pictq_rindex_shown = 1;
                return;
            }
            // The read index wraps around the ring.
            if (++is1.pictq_rindex == VIDEO_PICTURE_QUEUE_SIZE)
                is1.pictq_rindex = 0;
            // The size changes under the mutex, and the signal wakes a producer waiting for a free
            // slot.
            SDL.SDL_LockMutex(is1.pictq_mutex);
            is1.pictq_size--;
            SDL.SDL_CondSignal(is1.pictq_cond);
            SDL.SDL_UnlockMutex(is1.pictq_mutex);
        }

        /// <summary>Draws the last shown picture again (after a resize, an expose or while paused).</summary>
        void redisplay_last_picture(VideoState is1)
        {
            if (display_disable != 0 || is1.show_mode != ShowMode.SHOW_MODE_VIDEO || is1.pictq_rindex_shown == 0)
                return;
            SDL.SDL_LockMutex(is1.pictq_mutex);
            // With the flag at 0, the picture at the read index, which is the last one shown,
            // counts as the current picture while it is drawn.
            is1.pictq_rindex_shown = 0;
            video_display(is1);
            is1.pictq_rindex_shown = 1;
            SDL.SDL_UnlockMutex(is1.pictq_mutex);
        }

        /// <summary>
        /// Called by the event loop: shows the next picture when its time has come (dropping late
        /// ones, expiring subtitles, pausing again after a step), sets remaining_time to the wait
        /// until then, reports the position every PROGRESS_INTERVAL seconds and handles the end
        /// of the file (FINISH, then pause or close).
        /// </summary>
        void video_refresh(IntPtr opaque, ref double remaining_time)
        {
            VideoState is1 = g_is;
            if (is1 == null || is1.abort_request != 0)
                return;
            double time;
            // The external clock's speed is adjusted only for realtime sources, and only while
            // playing.
            if (is1.paused == 0 && get_master_sync_type(is1) == AV_SYNC.AV_SYNC_EXTERNAL_CLOCK && is1.realtime != 0)
                check_external_clock_speed(is1);

            // Audio views are redrawn every rdftspeed seconds, and the wait is cut short for the
            // next redraw.
            if (display_disable == 0 && is1.show_mode != ShowMode.SHOW_MODE_VIDEO && is1.audio_alloc)
            {
                time = AVUtil.av_gettime_relative() / 1000000.0;
                if (is1.force_refresh != 0 || is1.last_vis_time + rdftspeed < time)
                {
                    video_display(is1);
                    is1.last_vis_time = time;
                }
                remaining_time = Math.Min(remaining_time, is1.last_vis_time + rdftspeed - time);
            }

            // SDL is not told when the picture box it draws on changes size: a resize or full
            // size gives the new size to the SDL window, so the renderer draws over all of it.
            if (is1.force_refresh != 0 && sdlscreen != IntPtr.Zero && screen_width > 0 && screen_height > 0)
            {
                int w, h;
                SDL.SDL_GetWindowSize(sdlscreen, out w, out h);
                if (w != screen_width || h != screen_height)
                    SDL.SDL_SetWindowSize(sdlscreen, screen_width, screen_height);
            }

            // Each call shows at most one picture, but may first skip stale or late ones through
            // continue.
            while (is1.video_alloc)
            {
                if (pictq_nb_remaining(is1) == 0)
                {
                    if (is1.force_refresh != 0)
                        redisplay_last_picture(is1);
                    break;
                }
                // lastvp is the picture shown last; vp is the candidate for showing next.
                VideoPicture lastvp = is1.pictq[is1.pictq_rindex];
                VideoPicture vp = is1.pictq[(is1.pictq_rindex + is1.pictq_rindex_shown) % VIDEO_PICTURE_QUEUE_SIZE];
                // Pictures from before a seek are discarded without being shown.
                if (vp.serial != is1.videoq.serial.Serial)
                {
                    pictq_next_picture(is1);
                    continue;
                }
                // The first picture of a new serial restarts the frame timer from now.
                if (lastvp.serial != vp.serial)
                    is1.frame_timer = AVUtil.av_gettime_relative() / 1000000.0;
                if (is1.paused != 0)
                {
                    // While paused only the first picture after opening or seeking is shown.
                    if (is1.pictq_rindex_shown == 0)
                    {
                        if (display_disable == 0 && is1.show_mode == ShowMode.SHOW_MODE_VIDEO)
                            video_display(is1);
                        pictq_next_picture(is1);
                    }
                    else if (is1.force_refresh != 0)
                    {
                        redisplay_last_picture(is1);
                    }
                    break;
                }
                double last_duration = vp_duration(is1, lastvp, vp);
                double delay = compute_target_delay(last_duration, is1);
                time = AVUtil.av_gettime_relative() / 1000000.0;
                // With frame_timer 100.00 and delay 0.04, at 100.03 the call waits and cuts
                // remaining_time to 0.01; at 100.05 the picture is shown and the timer becomes
                // 100.04.
                if (time < is1.frame_timer + delay)
                {
                    remaining_time = Math.Min(is1.frame_timer + delay - time, remaining_time);
                    if (is1.force_refresh != 0)
                        redisplay_last_picture(is1);
                    break;
                }
                is1.frame_timer += delay;
                // When more than AV_SYNC_THRESHOLD_MAX behind, the timer jumps to now instead of
                // catching up with a burst of pictures.
                if (delay > 0 && time - is1.frame_timer > AV_SYNC_THRESHOLD_MAX)
                    is1.frame_timer = time;

                SDL.SDL_LockMutex(is1.pictq_mutex);
                if (!double.IsNaN(vp.pts))
                    update_video_pts(is1, vp.pts, vp.pos, vp.serial);
                SDL.SDL_UnlockMutex(is1.pictq_mutex);

                // When the next picture's time has passed too, vp is dropped unseen, except when
                // stepping; a positive framedrop always allows this, a negative one only when
                // video is not the master.
                if (pictq_nb_remaining(is1) > 1)
                {
                    VideoPicture nextvp = is1.pictq[(is1.pictq_rindex + is1.pictq_rindex_shown + 1) % VIDEO_PICTURE_QUEUE_SIZE];
                    double duration = vp_duration(is1, vp, nextvp);
                    if (is1.step == 0 && (framedrop > 0 || (framedrop != 0 && get_master_sync_type(is1) != AV_SYNC.AV_SYNC_VIDEO_MASTER))
                        && time > is1.frame_timer + duration)
                    {
                        is1.frame_drops_late++;
                        pictq_next_picture(is1);
                        continue;
                    }
                }

                if (is1.subtitle_alloc)
                {
                    // Subtitles whose end time has passed, or whose successor has started, are freed.
                    while (is1.subpq_size > 0)
                    {
                        SubPicture sp = is1.subpq[is1.subpq_rindex];
                        SubPicture sp2 = is1.subpq_size > 1 ? is1.subpq[(is1.subpq_rindex + 1) % SUBPICTURE_QUEUE_SIZE] : null;
                        // A subtitle goes when it belongs to an old serial, when its end time
                        // (start pts plus milliseconds) has passed, or when the next one has
                        // started.
                        if (sp.serial != is1.subtitleq.serial.Serial
                            || is1.vidclk.pts > sp.pts + sp.sub.end_display_time / 1000.0
                            || (sp2 != null && is1.vidclk.pts > sp2.pts + sp2.sub.start_display_time / 1000.0))
                        {
                            free_subpicture(sp);
                            if (++is1.subpq_rindex == SUBPICTURE_QUEUE_SIZE)
                                is1.subpq_rindex = 0;
                            SDL.SDL_LockMutex(is1.subpq_mutex);
                            is1.subpq_size--;
                            SDL.SDL_CondSignal(is1.subpq_cond);
                            SDL.SDL_UnlockMutex(is1.subpq_mutex);
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                if (display_disable == 0 && is1.show_mode == ShowMode.SHOW_MODE_VIDEO)
                    video_display(is1);
                pictq_next_picture(is1);
                // In step mode the player pauses again after one picture.
                if (is1.step != 0 && is1.paused == 0)
                    stream_toggle_pause(is1, 1);
                break;
            }
            // The refresh request is cleared only after every branch above has had its chance to
            // redraw.
            is1.force_refresh = 0;
            report_progress(is1);
        }

        /// <summary>
        /// Sends TASK_PROCESS with the master clock's position every PROGRESS_INTERVAL seconds
        /// while playing; once all streams have played out, sends FINISH and pauses (with
        /// pause_after_finish) or closes the player.
        /// </summary>
        void report_progress(VideoState is1)
        {
            // Nothing is reported while paused or before the format context exists.
            if (is1.paused != 0 || is1.ic == IntPtr.Zero)
                return;
            // The header is copied to read the duration and start time.
            AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));
            // Duration in AV_TIME_BASE units becomes seconds; an unknown duration gives 0.
            double duration = ic.duration > 0 ? ic.duration / (double)AVFormatDll.AV_TIME_BASE : 0;
            // The end needs at least one stream, and every open stream finished for its current
            // serial; video also needs its picture queue empty.
            bool ended = (is1.audio_alloc || is1.video_alloc)
                && (!is1.audio_alloc || is1.audio_finished == is1.audioq.serial.Serial)
                && (!is1.video_alloc || (is1.video_finished == is1.videoq.serial.Serial && pictq_nb_remaining(is1) == 0));
            // finish makes the end handled only once until playback moves away from it.
            if (ended && finish)
                return;
            if (ended)
            {
                finish = true;
                // FINISH, with the position at the full duration, is sent from the pausing branch;
                // autoexit closes the player instead.
                if (bpause_after_finish)
                {
                    stream_toggle_pause(is1, 1);
                    _playState = PlayState.Paused;
                    if (VideoPlayProgressEvent != null)
                        VideoPlayProgressEvent(new EventData() { currentTime = duration, duration = duration, taskstate = Taskstate.FINISH }, null);
                }
                else if (autoexit != 0)
                {
                    do_exit(is1, 0);
                }
                return;
            }
            // After a seek from the end the streams play again and the end is reported anew.
            finish = false;
            // last_time throttles the reports to one per PROGRESS_INTERVAL.
            double now = AVUtil.av_gettime_relative() / 1000000.0;
            if (now - last_time < PROGRESS_INTERVAL)
                return;
            last_time = now;
            double pos = get_master_clock(is1);
            if (double.IsNaN(pos))
                return;
            // The position is made relative to the file's start: a clock of 11.4 s with a start of
            // 1.4 s gives 10.0 s, and negative values become 0.
            if (ic.start_time != Utils.AV_NOPTS_VALUE)
                pos -= ic.start_time / (double)AVFormatDll.AV_TIME_BASE;
            if (VideoPlayProgressEvent != null)
                VideoPlayProgressEvent(new EventData() { currentTime = Math.Max(0, pos), duration = duration, taskstate = Taskstate.TASK_PROCESS }, null);
        }
    }
}

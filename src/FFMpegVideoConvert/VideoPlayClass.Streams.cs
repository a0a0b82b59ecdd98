/*
 * Runs the demuxing side of a player. read_thread opens the input named in the shared VideoState
 * g_is and probes its streams. It picks at most one audio, one video and one subtitle stream and
 * opens a decoder for each through stream_component_open. It then reads packets into the three
 * packet queues until abort_request is set. Native FFmpeg structures are read into managed copies
 * with Marshal.PtrToStructure and written back with StructureToPtr, so a change to a copy has no
 * effect until it is written back, and a copy goes stale whenever native code changes the
 * original. Besides reading, the loop serves requests other threads leave in VideoState: pause
 * changes, seeks posted through stream_seek, attached-picture queueing and looping at the end of
 * input. On exit or failure, stream_component_close stops each open stream's queue and worker
 * thread before the input context is closed.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;


using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    public partial class VideoPlayClass : BaseClass
    {
        /* this thread gets the stream from the disk or the network */
        int read_thread(object arg)
        {
            // Works on the shared state in g_is. The wait mutex created below is destroyed on
            // every return path, including the early null return.
            VideoState is1 = g_is;
            int err, ret;
            // Chosen stream index per media type, indexed by the AVMEDIA_TYPE_* constants. -1
            // means no stream of that type is chosen, which is why every entry is reset before
            // selection.
            int[] st_index = new int[BaseClass.AVMEDIA_TYPE_NB];
            AVPacket pkt = new AVPacket();
            // Set to 1 once empty packets have been queued for the end of input, so they are
            // queued only once per end. A successful read or a seek clears it again.
            int eof = 0;
            bool pkt_in_play_range = false;

            IntPtr ptr_wait_mutex = SDL.SDL_CreateMutex();
            long timestamp;
            int i;
            for (i = 0; i < BaseClass.AVMEDIA_TYPE_NB; i++)
            {
                st_index[i] = -1;
            }

            // Without a VideoState nothing can be opened or cleaned up, so the thread exits at
            // once with -1. This is the only path that does not return 0.
            if (is1 == null)
            {
                Log.E("read_thread is1 null");
                do_exit(null, -1);
                SDL.SDL_DestroyMutex(ptr_wait_mutex);
                return -1;
            }

            // Both current and last indices start at -1. stream_component_open sets the last_*
            // index first and the current one only when the component is fully running. The
            // cleanup code closes only streams whose current index is non-negative.
            is1.video_stream = is1.last_video_stream = -1;
            is1.audio_stream = is1.last_audio_stream = -1;
            is1.subtitle_stream = is1.last_subtitle_stream = -1;

            try
            {
                // The context is allocated before opening so the interrupt callback can be
                // installed first. The managed copy has to be written back with StructureToPtr, or
                // the callback never reaches the native context.
                is1.ic = AVFormatDll.avformat_alloc_context();
                AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));
                ic.interrupt_callback.callback = new AVIOInterruptCB.Callback(decode_interrupt_cb);
                ic.interrupt_callback.opaque = IntPtr.Zero;
                Marshal.StructureToPtr(ic, is1.ic, true);

                byte[] bs_filename = Encoding.UTF8.GetBytes(is1.filename);
                // avformat_open_input takes the context pointer by reference and may replace it,
                // so the structure is read again afterwards instead of reusing the earlier copy.
                err = AVFormatDll.avformat_open_input(ref is1.ic, bs_filename, is1.iformat, ref format_opts);

                if (err < 0)
                {
                    Log.E(string.Format("{0} error:{1}", is1.filename, AVUtil.av_err2str(err)));
                    ret = -1;
                    goto fail;
                }
                // avformat_open_input leaves in format_opts only the options the demuxer did not
                // accept. Any entry still found with an empty key and AV_DICT_IGNORE_SUFFIX is
                // therefore unrecognized, and opening fails with AVERROR_OPTION_NOT_FOUND.
                IntPtr ptr_format_opts = AVUtil.av_dict_get(format_opts, "", IntPtr.Zero, AVUtil.AV_DICT_IGNORE_SUFFIX);
                if (ptr_format_opts != default(IntPtr))
                {
                    Log.E("Option not found.");
                    ret = AVUtil.AVERROR_OPTION_NOT_FOUND();
                    goto fail;
                }

                ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));

                // AVFMT_FLAG_GENPTS asks the demuxer to generate missing presentation timestamps.
                // The flag only takes effect once the copy is written back to is1.ic.
                if (genpts != 0)
                {
                    ic.flags |= (uint)AVFormatContext.AVFMT_FLAG_GENPTS;
                    Marshal.StructureToPtr(ic, is1.ic, true);
                }

                AVFormatDll.av_format_inject_global_side_data(is1.ic);

                // Builds one decoder option dictionary per stream for probing. nb_streams is saved
                // first because probing can add streams, and the loop frees only the dictionaries
                // made for the original streams.
                IntPtr[] opts = VideoConvert.setup_find_stream_info_opts(ref ic, codec_opts);
                uint orig_nb_streams = ic.nb_streams;
                // The result of probing is checked only after the option dictionaries are freed,
                // so they are released on failure too.
                err = CommonClass.Lock_Avformat_Find_Stream_Info(is1.ic, opts);
                for (i = 0; i < orig_nb_streams; i++)
                {
                    AVUtil.av_dict_free(ref opts[i]);
                }
                opts = null;

                if (err < 0)
                {
                    Log.E(string.Format("{0} error:{1}", is1.filename, AVUtil.av_err2str(err)));

                    ret = -1;
                    goto fail;
                }

                // Probing can change nb_streams, streams and pb, so the structure is read again.
                ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));

                // Clears the end flag left by the probing reads, so the later avio_feof check
                // reflects reads made by the loop itself.
                if (ic.pb != IntPtr.Zero)
                {
                    AVIOContext pb = (AVIOContext)Marshal.PtrToStructure(ic.pb, typeof(AVIOContext));
                    pb.eof_reached = 0;
                    Marshal.StructureToPtr(pb, ic.pb, true);
                }

                AVInputFormat iformat = (AVInputFormat)Marshal.PtrToStructure(ic.iformat, typeof(AVInputFormat));
                // A negative seek_by_bytes means automatic. Byte seeking is chosen for formats
                // flagged AVFMT_TS_DISCONT unless the format is named ogg: a flagged format named
                // anything other than ogg gives 1, and any format without the flag gives 0.
                if (seek_by_bytes < 0)
                    seek_by_bytes =
                        ((iformat.flags & AVInputFormat.AVFMT_TS_DISCONT) != 0 && string.Compare("ogg", Marshal.PtrToStringAnsi(iformat.name)) != 0) ? 1 : 0;

                // Largest frame duration treated as plausible, in seconds: 10 for formats with
                // timestamp discontinuities, 3600 for all others.
                is1.max_frame_duration = ((iformat.flags & AVInputFormat.AVFMT_TS_DISCONT) != 0) ? 10.0 : 3600.0;

                // start_time is in AV_TIME_BASE units, and long.MinValue means unset. It is offset
                // by the container's own start, e.g. 5000000 with ic.start_time 1400000 seeks to
                // 6400000 (6.4 s) with no bound on either side. A failed seek is not treated as an
                // error.
                if (start_time != long.MinValue)
                {
                    long timestamp1 = start_time;
                    if (ic.start_time != long.MinValue)
                        timestamp1 += ic.start_time;
                    ret = AVFormatDll.avformat_seek_file(is1.ic, -1, long.MinValue, timestamp1, long.MaxValue, 0);
                    ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));
                }
                is1.realtime = is_realtime(ref ic);

                // The native array of stream pointers is copied out once. The same pointers are
                // used for marking streams and for the video stream lookup below.
                IntPtr[] ptrs = new IntPtr[ic.nb_streams];
                if (ic.nb_streams > 0)
                {
                    Marshal.Copy(ic.streams, ptrs, 0, (int)ic.nb_streams);
                }

                // Every stream starts discarded, so the demuxer drops packets of streams that are
                // not played. stream_component_open restores AVDISCARD_DEFAULT only for the
                // streams it opens.
                for (i = 0; i < ic.nb_streams; i++)
                {
                    AVStream st = (AVStream)Marshal.PtrToStructure(ptrs[i], typeof(AVStream));
                    st.discard = AVDiscard.AVDISCARD_ALL;
                    Marshal.StructureToPtr(st, ptrs[i], true);
                }
                if (video_disable == 0)
                    st_index[AVMEDIA_TYPE_VIDEO] = AVFormatDll.av_find_best_stream(is1.ic, AVMediaType.AVMEDIA_TYPE_VIDEO, wanted_stream[AVMEDIA_TYPE_VIDEO], -1, IntPtr.Zero, 0);

                if (audio_disable == 0)
                {
                    // An audio stream set in playtask (any value other than -1) is used as given.
                    // Otherwise the best audio stream related to the chosen video stream is
                    // picked.
                    if (playtask.audio_stream != -1)
                    {
                        st_index[AVMEDIA_TYPE_AUDIO] = playtask.audio_stream;
                    }
                    else
                    {
                        st_index[AVMEDIA_TYPE_AUDIO] =
                        AVFormatDll.av_find_best_stream(is1.ic, AVMediaType.AVMEDIA_TYPE_AUDIO,
                        wanted_stream[AVMEDIA_TYPE_AUDIO],
                        st_index[AVMEDIA_TYPE_VIDEO],
                        IntPtr.Zero, 0);
                    }
                }
                // Subtitles are looked for only when video is enabled. Without an explicit
                // playtask choice, the best subtitle stream is related to the chosen audio stream,
                // or to the video stream when no audio was found.
                if (video_disable == 0 && subtitle_disable == 0)
                {
                    if (playtask.subtitle_stream != -1)
                    {
                        st_index[AVMEDIA_TYPE_SUBTITLE] = playtask.subtitle_stream;
                    }
                    else
                    {
                        st_index[AVMEDIA_TYPE_SUBTITLE] =
                        AVFormatDll.av_find_best_stream(is1.ic, AVMediaType.AVMEDIA_TYPE_SUBTITLE,
                        wanted_stream[AVMEDIA_TYPE_SUBTITLE],
                        (st_index[AVMEDIA_TYPE_AUDIO] >= 0 ? st_index[AVMEDIA_TYPE_AUDIO] : st_index[AVMEDIA_TYPE_VIDEO]),
                        IntPtr.Zero, 0);
                    }

                }

                if (show_status != 0)
                {
                    AVFormatDll.av_dump_format(is1.ic, 0, is1.filename, 0);
                }

                is1.show_mode = show_mode;

                /* open the streams */
                if (st_index[AVMEDIA_TYPE_VIDEO] >= 0)
                {
                    // Only the default window size comes from the video stream here; its decoder
                    // is opened later, after audio. A width of 0 leaves the default size
                    // unchanged.
                    AVRational sar;

                    AVStream videost = (AVStream)Marshal.PtrToStructure(ptrs[st_index[AVMEDIA_TYPE_VIDEO]], typeof(AVStream));
                    AVCodecContext avctx = (AVCodecContext)Marshal.PtrToStructure(videost.codec, typeof(AVCodecContext));
                    sar = AVFormatDll.av_guess_sample_aspect_ratio(is1.ic, ptrs[st_index[AVMEDIA_TYPE_VIDEO]], IntPtr.Zero);
                    if (avctx.width != 0)
                        set_default_window_size(avctx.width, avctx.height, sar);
                }

                /* open the streams */
                if (st_index[AVMEDIA_TYPE_AUDIO] >= 0)
                {
                    // Audio is opened before video, and its result is ignored. If the audio
                    // decoder, filters or device fail, audio_stream stays -1 and playback goes on
                    // with video alone.
                    stream_component_open(is1, st_index[AVMEDIA_TYPE_AUDIO]);
                }

                // ret stays -1 when there is no video stream, so the show-mode choice below falls
                // back to SHOW_MODE_RDFT. A video stream that fails to open aborts the whole
                // start.
                ret = -1;
                if (st_index[AVMEDIA_TYPE_VIDEO] >= 0)
                {
                    ret = stream_component_open(is1, st_index[AVMEDIA_TYPE_VIDEO]);
                    if (ret < 0) goto fail;
                }

                if (is1.show_mode == ShowMode.SHOW_MODE_NONE)
                {
                    is1.show_mode = ret >= 0 ? ShowMode.SHOW_MODE_VIDEO : ShowMode.SHOW_MODE_RDFT;
                }

                // A subtitle failure is ignored, like an audio failure.
                if (st_index[AVMEDIA_TYPE_SUBTITLE] >= 0)
                {
                    stream_component_open(is1, st_index[AVMEDIA_TYPE_SUBTITLE]);
                }

                // Opening fails only when neither audio nor video is running; a subtitle stream
                // alone is not enough.
                if (is1.video_stream < 0 && is1.audio_stream < 0)
                {
                    Log.E(string.Format("Failed to open file '{0}' or configure filtergraph", is1.filename));
                    ret = -1;
                    goto fail;
                }
                // infinite_buffer below 0 means unset. For realtime sources it becomes 1, which
                // skips the queue-full wait in the read loop.
                if (infinite_buffer < 0 && is1.realtime != 0)
                    infinite_buffer = 1;

                // A quit during opening skips playback. ret still holds the last open result here,
                // so the error event and do_exit run only if that result was negative.
                if (quit)
                    goto fail;


                // With bpause_afterinit the player is left Initialized with paused set. The read
                // loop passes the pause to the demuxer like any other pause change.
                if (bpause_afterinit)
                {
                    _playState = PlayState.Initialized;
                    is1.paused = 1;
                }
                else
                {
                    _playState = PlayState.Playing;
                }

                // Reports the end of initialization only when a playtask with a positive duration
                // exists. The duration is the container duration converted from AV_TIME_BASE units
                // to seconds, e.g. 90000000 gives 90.0.
                if (VideoPlayProgressEvent != null)
                {
                    if (playtask != null && playtask.duration > 0)
                    {
                        VideoPlayProgressEvent(new EventData()
                        {
                            currentTime = 0,
                            duration = ic.duration / (double)AVFormatDll.AV_TIME_BASE,
                            taskstate = Taskstate.TASK_INIT_FINISH
                        }, null);
                    }
                }


                // Each pass handles pause changes, seek requests and attachment requests, then
                // waits if the queues are full, handles looping and reads one packet. The loop
                // ends only on abort_request or an I/O error in pb.
                for (; ; )
                {
                    if (is1.abort_request != 0) break;

                    // A pause change is passed to the demuxer once per change. The result of
                    // av_read_pause is kept in read_pause_return.
                    if (is1.paused != is1.last_paused)
                    {
                        is1.last_paused = is1.paused;
                        if (is1.paused != 0)
                            is1.read_pause_return = AVFormatDll.av_read_pause(is1.ic);
                        else
                            AVFormatDll.av_read_play(is1.ic);
                    }

                    // Applies to the rtsp demuxer, and to inputs with an I/O context whose
                    // input_filename starts with mmsh:. For these, no packets are read while
                    // paused.
                    if (is1.paused != 0 && (string.Compare(Marshal.PtrToStringAnsi(iformat.name), "rtsp") == 0 ||
                        (ic.pb != IntPtr.Zero && string.Compare(input_filename, 0, "mmsh:", 0, 5) == 0)))
                    {
                        /* wait 10 ms to avoid trying to get another packet */
                        /* XXX: horrible */
                        SDL.SDL_Delay(10);
                        continue;
                    }

                    if (is1.seek_req != 0)
                    {
                        // Builds a seek window around the target. A forward relative seek
                        // (seek_rel > 0) bounds only the minimum, a backward one only the maximum,
                        // each kept 2 units past the starting position. E.g. target 12000000 with
                        // rel 2000000 gives min 10000002 and max long.MaxValue; with rel 0 both
                        // ends are open.
                        long seek_target = is1.seek_pos;
                        long seek_min = is1.seek_rel > 0 ? (seek_target - is1.seek_rel + 2) : long.MinValue;
                        long seek_max = is1.seek_rel < 0 ? (seek_target - is1.seek_rel - 2) : long.MaxValue;

                        // A failed seek leaves the queues untouched, but the request is still
                        // cleared below, so it is not retried.
                        ret = AVFormatDll.avformat_seek_file(is1.ic, -1, seek_min, seek_target, seek_max, is1.seek_flags);
                        if (ret >= 0)
                        {
                            // For each open stream, the old packets are dropped and flush_pkt is
                            // queued in their place. The decoder side thus receives flush_pkt
                            // before any packet from the new position.
                            if (is1.audio_stream >= 0)
                            {
                                packet_queue_flush(ref is1.audioq);
                                packet_queue_put(ref is1.audioq, ref flush_pkt);
                            }
                            if (is1.subtitle_stream >= 0)
                            {
                                packet_queue_flush(ref is1.subtitleq);
                                packet_queue_put(ref is1.subtitleq, ref flush_pkt);
                            }
                            if (is1.video_stream >= 0)
                            {
                                packet_queue_flush(ref is1.videoq);
                                packet_queue_put(ref is1.videoq, ref flush_pkt);
                            }
                            // The external clock is set to the target in seconds, e.g. 12000000
                            // gives 12.0. For byte seeks the target is a byte offset, so the clock
                            // is set to NaN instead.
                            if ((is1.seek_flags & AVFormatDll.AVSEEK_FLAG_BYTE) != 0)
                            {
                                set_clock(ref is1.extclk, double.NaN, 0);
                            }
                            else
                            {
                                set_clock(ref is1.extclk, seek_target / ((double)AVFormatDll.AV_TIME_BASE), 0);
                            }
                        }
                        is1.seek_req = 0;
                        // After any seek, the attached picture, if there is one, is queued again.
                        is1.queue_attachments_req = 1;
                        eof = 0;
                        if (is1.paused != 0)
                            step_to_next_frame(is1);
                    }
                    // Set by a seek and by opening a video stream. For a video stream marked
                    // AV_DISPOSITION_ATTACHED_PIC, a copy of attached_pic is queued, followed by
                    // the same empty packet that marks end of input. The request is then cleared;
                    // a failed copy aborts playback.
                    if (is1.queue_attachments_req != 0)
                    {
                        if (is1.video_alloc && (is1.video_st.disposition & AVStream.AV_DISPOSITION_ATTACHED_PIC) != 0)
                        {
                            AVPacket copy = new AVPacket();
                            if ((ret = AVCodecDll.av_copy_packet(ref copy, ref is1.video_st.attached_pic)) < 0)
                                goto fail;
                            packet_queue_put(ref is1.videoq, ref copy);
                            packet_queue_put_nullpacket(ref is1.videoq, is1.video_stream);
                        }
                        is1.queue_attachments_req = 0;
                    }

                    /* if the queue are full, no need to read more */
                    if (infinite_buffer < 1)
                    {
                        // Reading waits up to 10 ms, or until continue_read_thread is signalled,
                        // in two cases: when the three queue sizes together exceed MAX_QUEUE_SIZE,
                        // or when every stream has enough. A stream has enough with more than 5
                        // packets queued, with no such stream, or with an aborted queue; an
                        // attached-picture video stream always counts as enough.
                        if (is1.audioq.size + is1.videoq.size + is1.subtitleq.size > MAX_QUEUE_SIZE
                             || (is1.audioq.nb_packets > 5 || is1.audio_stream < 0 || is1.audioq.abort_request != 0)
                                && (is1.videoq.nb_packets > 5 || is1.video_stream < 0 || is1.videoq.abort_request != 0 || (is1.video_st.disposition & AVStream.AV_DISPOSITION_ATTACHED_PIC) != 0)
                             && (is1.subtitleq.nb_packets > 5 || is1.subtitle_stream < 0 || is1.subtitleq.abort_request != 0)
                        )
                        {
                            SDL.SDL_LockMutex(ptr_wait_mutex);
                            SDL.SDL_CondWaitTimeout(is1.continue_read_thread, ptr_wait_mutex, 10);
                            SDL.SDL_UnlockMutex(ptr_wait_mutex);
                            continue;
                        }
                    }


                    // Looping applies only while playing, with audio finished at its queue's
                    // current serial, no pictures left and all three queues empty. The input is
                    // then replayed from start_time, or from 0 when start_time is unset.
                    if (is1.paused == 0
                       && (is1.audio_alloc == false || is1.audio_finished == is1.audioq.serial.Serial)
                       && (is1.video_alloc == false || pictq_nb_remaining(is1) == 0))
                    {
                        if (is1.audioq.size + is1.videoq.size + is1.subtitleq.size == 0)
                        {
                            // loop 0 repeats forever and loop 1 plays once. A larger value is
                            // decremented at each end: 3 replays twice, dropping to 2 and then 1,
                            // after which the end is left alone.
                            if (loop != 1 && (loop == 0 || (--loop) != 0))
                            {
                                stream_seek(is1, start_time != long.MinValue ? start_time : 0, 0, 0);
                            }
                        }
                    }

                    ret = AVFormatDll.av_read_frame(is1.ic, ref pkt);

                    if (ret < 0)
                    {
                        ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));

                        // End of input is either AVERROR_EOF or the I/O context at its end. Each
                        // open stream then gets one empty packet, and eof stops this from
                        // repeating until a packet is read again or a seek happens.
                        if ((ret == AVUtil.AVERROR_EOF() || AVFormatDll.avio_feof(ic.pb) != 0))
                        {
                            if (eof == 0)
                            {
                                if (is1.video_stream >= 0)
                                    packet_queue_put_nullpacket(ref is1.videoq, is1.video_stream);
                                if (is1.audio_stream >= 0)
                                    packet_queue_put_nullpacket(ref is1.audioq, is1.audio_stream);
                                if (is1.subtitle_stream >= 0)
                                    packet_queue_put_nullpacket(ref is1.subtitleq, is1.subtitle_stream);
                                eof = 1;
                            }
                        }

                        // An I/O error ends the read loop. Otherwise the thread waits up to 10 ms,
                        // or until signalled, and tries again on the next pass, where a seek or
                        // loop request can restart reading.
                        if ((ic.pb != IntPtr.Zero) && ((AVIOContext)Marshal.PtrToStructure(ic.pb, typeof(AVIOContext))).error != 0)
                            break;

                        SDL.SDL_LockMutex(ptr_wait_mutex);
                        SDL.SDL_CondWaitTimeout(is1.continue_read_thread, ptr_wait_mutex, 10);
                        SDL.SDL_UnlockMutex(ptr_wait_mutex);
                    }
                    else
                    {
                        eof = 0;

                        /* check if packet is in play range specified by user, then queue, otherwise discard */
                        if (pkt.stream_index == is1.audio_stream)
                        {
                            // The timestamp is pts, or dts when pts is unset (long.MinValue). A
                            // packet is kept only if it falls within duration counted from
                            // start_time; both options are in microseconds, the timestamp in the
                            // stream's time base. E.g. time base 1/1000, stream start 0, pts
                            // 12000, start_time 10000000 and duration 5000000 give 12.0 - 10.0 =
                            // 2.0 <= 5.0, so the packet is queued. An unset duration keeps every
                            // packet.
                            timestamp = (pkt.pts == long.MinValue) ? pkt.dts : pkt.pts;

                            pkt_in_play_range = duration == long.MinValue
                                    ||
                                    (
                                        (timestamp - ((is1.audio_st.start_time != long.MinValue) ? is1.audio_st.start_time : 0))
                                             * AVUtil.av_q2d(is1.audio_st.time_base)
                                      - (double)(start_time != long.MinValue ? start_time : 0) / 1000000
                                      <= ((double)duration / 1000000)
                                    );

                            if (pkt_in_play_range)
                                packet_queue_put(ref is1.audioq, ref pkt);
                        }
                        else if (pkt.stream_index == is1.video_stream)
                        {
                            // Same play-range test for the video stream.
                            timestamp = (pkt.pts == long.MinValue) ? pkt.dts : pkt.pts;

                            pkt_in_play_range = duration == long.MinValue
                                    ||
                                    (
                                        (timestamp - ((is1.video_st.start_time != long.MinValue) ? is1.video_st.start_time : 0))
                                             * AVUtil.av_q2d(is1.video_st.time_base)
                                     - (double)(start_time != long.MinValue ? start_time : 0) / 1000000
                                        <= ((double)duration / 1000000)
                                    );

                            // Packets read from an attached-picture stream are not queued but freed;
                            // the picture is queued from attached_pic instead.
                            if (pkt_in_play_range && (is1.video_st.disposition & AVFormatDll.AV_DISPOSITION_ATTACHED_PIC) == 0)
                                packet_queue_put(ref is1.videoq, ref pkt);
                            else if (pkt_in_play_range)
                                AVCodecDll.av_free_packet(ref pkt);
                        }
                        else if (pkt.stream_index == is1.subtitle_stream)
                        {
                            // Same play-range test for the subtitle stream.
                            timestamp = (pkt.pts == long.MinValue) ? pkt.dts : pkt.pts;

                            pkt_in_play_range = duration == long.MinValue
                                    ||
                                     (
                                        (timestamp - ((is1.subtitle_st.start_time != long.MinValue) ? is1.subtitle_st.start_time : 0)) * AVUtil.av_q2d(is1.subtitle_st.time_base)
                                      - (double)(start_time != long.MinValue ? start_time : 0) / 1000000
                                      <= ((double)duration / 1000000)
                                    );

                            if (pkt_in_play_range)
                                packet_queue_put(ref is1.subtitleq, ref pkt);
                        }
                        else
                        {
                            // Packets of streams that were not opened are freed at once.
                            AVCodecDll.av_free_packet(ref pkt);
                        }

                        // Packets outside the play range are freed instead of queued.
                        if (pkt_in_play_range == false)
                        {
                            AVCodecDll.av_free_packet(ref pkt);
                        }
                    }
                }

                // The read loop ends without abort_request only after an I/O error. The thread
                // then idles in 100 ms steps until abort_request is set, so cleanup follows the
                // abort.
                while (is1.abort_request == 0)
                {
                    SDL.SDL_Delay(100);
                }

                // Reaching here after an abort counts as success, so no error event is sent and
                // do_exit is not called.
                ret = 0;
            // Cleanup shared by success and failure. The open stream components are closed first,
            // each stopping its queue and thread, and only then is the input context closed.
            fail:
                try
                {
                    if (is1.audio_stream >= 0)
                        stream_component_close(is1, AVMediaType.AVMEDIA_TYPE_AUDIO);
                    if (is1.video_stream >= 0)
                        stream_component_close(is1, AVMediaType.AVMEDIA_TYPE_VIDEO);
                    if (is1.subtitle_stream >= 0)
                        stream_component_close(is1, AVMediaType.AVMEDIA_TYPE_SUBTITLE);
                    if (is1.ic != IntPtr.Zero)
                        AVFormatDll.avformat_close_input(ref is1.ic);

                    // Only a negative ret reports Taskstate.ERROR, with the duration from the last
                    // read copy of the format context, and calls do_exit.
                    if (ret < 0)
                    {
                        if (VideoPlayProgressEvent != null)
                        {
                            if (playtask != null && playtask.duration > 0)
                            {
                                VideoPlayProgressEvent(new EventData()
                                {
                                    currentTime = 0,
                                    duration = ic.duration / (double)AVFormatDll.AV_TIME_BASE,
                                    taskstate = Taskstate.ERROR
                                }, null);
                            }
                        }

                        do_exit(is1, -1);
                    }
                }
                catch (Exception ex)
                {
                    Log.E(ex);
                }
            }
            catch (Exception ex)
            {
                Log.E(ex);
                do_exit(is1, -1);//报错
            }

            SDL.SDL_DestroyMutex(ptr_wait_mutex);
            // Returns 0 on every path past the null check, failures included. Errors are reported
            // through the progress event and do_exit instead.
            return 0;
        }

        /// <summary>
        /// Derives the default window size from the video size and sample aspect ratio.
        /// calculate_display_rect is given an area int.MaxValue wide and as tall as the video, and
        /// the resulting rectangle's width and height become default_width and default_height.
        /// </summary>
        private void set_default_window_size(int width, int height, AVRational sar)
        {
            SDL.SDL_Rect rect = new SDL.SDL_Rect();
            calculate_display_rect(ref rect, 0, 0, int.MaxValue, height, width, height, sar);
            default_width = rect.w;
            default_height = rect.h;
        }

        /// <summary>
        /// Number of pictures in the picture queue minus pictq_rindex_shown. The read loop treats
        /// zero as video being drained when deciding whether to loop.
        /// </summary>
        private int pictq_nb_remaining(VideoState is1)
        {
            return is1.pictq_size - is1.pictq_rindex_shown;
        }

        /// <summary>
        /// Returns 1 for the rtp, rtsp and sdp demuxers, and for an input with an I/O context whose
        /// filename starts with rtp: or udp:. Returns 0 for everything else. The result becomes
        /// is1.realtime, which makes buffering unlimited when infinite_buffer is unset.
        /// </summary>
        int is_realtime(ref AVFormatContext s)
        {
            string name = Marshal.PtrToStringAnsi(((AVInputFormat)Marshal.PtrToStructure(s.iformat, typeof(AVInputFormat))).name);
            if (string.Compare(name, "rtp") == 0
                || string.Compare(name, "rtsp") == 0
                || string.Compare(name, "sdp") == 0
            )
                return 1;

            // filename is a byte array decoded with the system default encoding; only its first
            // four characters are compared.
            string udp = System.Text.Encoding.Default.GetString(s.filename);

            if (s.pb != IntPtr.Zero && (string.Compare(udp, 0, "rtp:", 0, 4) == 0 || string.Compare(udp, 0, "udp:", 0, 4) == 0))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns the layout only if it is nonzero and has exactly the given number of channels,
        /// and 0 otherwise. E.g. a stereo layout with channels 2 is kept, while the same layout
        /// with channels 6 becomes 0.
        /// </summary>
        long get_valid_channel_layout(ulong channel_layout, int channels)
        {
            if (channel_layout != 0 && (AVUtil.av_get_channel_layout_nb_channels(channel_layout) == channels))
                return (long)channel_layout;
            else
                return 0;

        }

        /// <summary>
        /// Returns true when two audio formats differ. For mono the packed forms are compared, so
        /// AV_SAMPLE_FMT_S16P and AV_SAMPLE_FMT_S16 count as equal. In all other cases a channel
        /// count or sample format mismatch counts as different.
        /// </summary>
        bool cmp_audio_fmts(AVSampleFormat fmt1, long channel_count1,
                       AVSampleFormat fmt2, long channel_count2)
        {
            /* If channel count == 1, planar and non-planar formats are the same */
            if (channel_count1 == 1 && channel_count2 == 1)
                return AVUtil.av_get_packed_sample_fmt(fmt1) != AVUtil.av_get_packed_sample_fmt(fmt2);
            else
                return channel_count1 != channel_count2 || fmt1 != fmt2;
        }

        /// <summary>
        /// Opens a decoder for one stream and starts its consumer. Returns -1 for a missing
        /// context, an index outside the streams, no decoder or a failed open;
        /// AVERROR_OPTION_NOT_FOUND for an unused option; the filter error for failed audio
        /// filters; and 0 on success. The per-type setup at the end is what sets audio_stream,
        /// video_stream or subtitle_stream, so those indices stay -1 when an earlier step fails.
        /// </summary>
        int stream_component_open(VideoState is1, int stream_index)
        {
            if (is1.ic == IntPtr.Zero)
                return -1;

            AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));

            if (stream_index < 0 || stream_index >= ic.nb_streams)
                return -1;

            AVCodecContext avctx;
            AVCodec codec;
            string forced_codec_name = null;
            IntPtr opts = IntPtr.Zero;
            int ret;
            // A local copy of the lowres setting, so clamping it to the decoder's maximum leaves
            // the field unchanged.
            int lowres = this.lowres;

            IntPtr[] ptrs = new IntPtr[ic.nb_streams];
            if (ic.nb_streams > 0)
            {
                Marshal.Copy(ic.streams, ptrs, 0, (int)ic.nb_streams);
            }
            else
            {
                Log.E("No Stream");
                return -1;
            }

            AVStream st = (AVStream)Marshal.PtrToStructure(ptrs[stream_index], typeof(AVStream));

            avctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));

            IntPtr ptr_codec = AVCodecDll.avcodec_find_decoder(avctx.codec_id);
            if (ptr_codec == IntPtr.Zero)
            {
                Log.E("error on finding decoder by codec_id.");
                return -1;
            }
            // Records the index as last_*_stream and picks the forced decoder name for that media
            // type. A non-empty name replaces the decoder found by codec id, and an unknown name
            // fails the open.
            switch (avctx.codec_type)
            {
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    is1.last_audio_stream = stream_index;
                    forced_codec_name = audio_codec_name;
                    break;
                case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                    is1.last_subtitle_stream = stream_index;
                    forced_codec_name = subtitle_codec_name;
                    break;
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    is1.last_video_stream = stream_index;
                    forced_codec_name = video_codec_name;
                    break;
                default: break;
            }
            if (!string.IsNullOrEmpty(forced_codec_name))
                ptr_codec = AVCodecDll.avcodec_find_decoder_by_name(forced_codec_name);
            if (ptr_codec == IntPtr.Zero)
            {
                Log.E("error on finding decoder by codec_name.");
                return -1;
            }

            codec = (AVCodec)Marshal.PtrToStructure(ptr_codec, typeof(AVCodec));

            // codec_id follows the chosen decoder, which may differ from the stream's own when a
            // decoder was forced.
            avctx.codec_id = codec.id;
            avctx.workaround_bugs = workaround_bugs;

            // lowres is capped by the decoder's maximum, e.g. a requested 3 with a maximum of 1
            // becomes 1. The capped value goes into the context and, when nonzero, into the
            // options.
            int max_lowres = AVCodecDll.av_codec_get_max_lowres(ref codec);
            if (lowres > max_lowres) lowres = max_lowres;
            AVCodecDll.av_codec_set_lowres(ref avctx, lowres);

            if (lowres != 0) avctx.flags |= AVFormatContext.AV_CODEC_FLAG_EMU_EDGE;
            if (fast != 0) avctx.flags2 |= AVFormatContext.AV_CODEC_FLAG2_FAST;
            if ((codec.capabilities & AVCodec.CODEC_CAP_DR1) != 0)
                avctx.flags |= AVCodec.CODEC_FLAG_EMU_EDGE;

            // Takes the options from codec_opts that apply to this stream and decoder. threads
            // defaults to auto unless given, and video and audio decoders are asked for
            // reference-counted frames.
            opts = VideoConvert.filter_codec_opts(codec_opts, avctx.codec_id, ref ic, ptrs[stream_index], ptr_codec);
            if (AVUtil.av_dict_get(opts, "threads", IntPtr.Zero, 0) == IntPtr.Zero)
            {
                AVUtil.av_dict_set(ref opts, "threads", "auto", 0);
            }

            if (lowres != 0)
                AVUtil.av_dict_set_int(ref opts, "lowres", lowres, 0);

            if (avctx.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO || avctx.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                AVUtil.av_dict_set(ref opts, "refcounted_frames", "1", 0);

            // The edited context is written back before Lock_Avcodec_Open opens the native context
            // at st.codec. It is read again afterwards because opening fills fields used below,
            // such as sample_rate, channels and sample_fmt.
            Marshal.StructureToPtr(avctx, st.codec, true);

            if (CommonClass.Lock_Avcodec_Open(st.codec, ptr_codec, ref opts) < 0)
            {
                Log.E("error on open codec");
                AVUtil.av_dict_free(ref opts);
                return -1;
            }

            avctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));

            IntPtr ptr_opts = AVUtil.av_dict_get(opts, "", IntPtr.Zero, AVUtil.AV_DICT_IGNORE_SUFFIX);
            // Only whether an entry was left is used below, so the options are freed here.
            AVUtil.av_dict_free(ref opts);
            if (ptr_opts != default(IntPtr))
            {
                Log.E("Option not found.");
                return AVUtil.AVERROR_OPTION_NOT_FOUND();

            }

            // Undoes the AVDISCARD_ALL set while opening the input, so the demuxer delivers this
            // stream's packets. The change is written back through the stream pointer.
            st.discard = AVDiscard.AVDISCARD_DEFAULT;
            Marshal.StructureToPtr(st, ptrs[stream_index], true);

            switch (avctx.codec_type)
            {
                case AVMediaType.AVMEDIA_TYPE_AUDIO:

                    // The decoder's audio parameters describe the filter source. A channel layout
                    // that does not match the channel count is stored as 0.
                    is1.audio_filter_src.freq = avctx.sample_rate;
                    is1.audio_filter_src.channels = avctx.channels;
                    is1.audio_filter_src.channel_layout = (int)get_valid_channel_layout(avctx.channel_layout, avctx.channels);
                    is1.audio_filter_src.fmt = avctx.sample_fmt;

                    if ((ret = configure_audio_filters(is1, afilters, 0)) < 0)
                        return ret;


                    AVFilterContext sink = (AVFilterContext)Marshal.PtrToStructure(is1.out_audio_filter, typeof(AVFilterContext));
                    AVFilterLink link = (AVFilterLink)Marshal.PtrToStructure(Marshal.ReadIntPtr(sink.inputs, 0), typeof(AVFilterLink));

                    // audio_open fills is1.audio_tgt with the output parameters and returns the
                    // hardware buffer size in bytes, or a negative value on failure. The source
                    // format then starts equal to the target.
                    int audio_hw_buf_size = audio_open(is1, avctx.channel_layout, avctx.channels, avctx.sample_rate, ref is1.audio_tgt);

                    if (audio_hw_buf_size < 0)
                        return -1;

                    is1.audio_hw_buf_size = audio_hw_buf_size;

                    is1.audio_src = is1.audio_tgt;
                    is1.audio_buf_size = 0;
                    is1.audio_buf_index = 0;

                    /* init averaging filter */
                    is1.audio_diff_avg_coef = Math.Exp(Math.Log(0.01) / AUDIO_DIFF_AVG_NB);
                    // The coefficient above makes a measurement's weight fall to 0.01 after
                    // AUDIO_DIFF_AVG_NB further ones, since coef^N = 0.01. E.g. with N of 20 the
                    // coefficient is about 0.794. The average count restarts at 0.
                    is1.audio_diff_avg_count = 0;
                    /* since we do not have a precise anough audio fifo fullness,
                       we correct audio sync only if larger than this threshold */
                    is1.audio_diff_threshold = ((double)is1.audio_hw_buf_size) / is1.audio_tgt.bytes_per_sec;
                    // The threshold above is the hardware buffer's length in seconds, e.g. 8192
                    // bytes at 176400 bytes per second is about 0.046 s. The packets below start
                    // empty, the temporary one with no stream.
                    is1.audio_pkt = new AVPacket();
                    is1.audio_pkt_temp = new AVPacket();
                    is1.audio_pkt_temp.stream_index = -1;
                    is1.audio_stream = stream_index;
                    is1.audio_st = st;

                    is1.audio_codectxt = st.codec;
                    is1.audio_alloc = true;
                    // The audio queue is started before the audio device is unpaused with
                    // SDL_PauseAudio(0).
                    packet_queue_start(ref is1.audioq);
                    SDL.SDL_PauseAudio(0);
                    break;
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    is1.video_stream = stream_index;
                    is1.video_codectxt = st.codec;
                    is1.video_st = st;
                    is1.video_alloc = true;
                    // The video queue is started before video_thread is created.
                    // queue_attachments_req makes the read loop queue the attached picture, if
                    // any.
                    packet_queue_start(ref is1.videoq);
                    is1.video_tid = SDL.SDL_CreateThread(video_thread, "video_thread", null);
                    if (is1.video_tid == IntPtr.Zero)
                    {
                        Log.E("error on create video_thread");
                        return -1;
                    }

                    is1.queue_attachments_req = 1;
                    break;
                case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                    is1.subtitle_stream = stream_index;
                    is1.subtitle_st = st;
                    is1.subtitle_codectxt = st.codec;
                    is1.subtitle_alloc = true;
                    packet_queue_start(ref is1.subtitleq);
                    // Subtitle decoding runs on its own SDL thread, which is created after its
                    // queue is started.
                    is1.subtitle_tid = SDL.SDL_CreateThread(subtitle_thread, "subtitle_thread", null);
                    if (is1.subtitle_tid == IntPtr.Zero)
                    {
                        Log.E("error on create subtitle_thread");
                        return -1;
                    }
                    break;
                default: break;
            }

            return 0;
        }

        /// <summary>
        /// Posts a seek for read_thread instead of seeking directly. pos and rel are in
        /// AV_TIME_BASE units, or bytes when the seek_by_bytes parameter (not the field of the same
        /// name) is nonzero. A request made while one is pending is dropped. The signal wakes the
        /// read loop from its timed wait, so the seek does not wait out the 10 ms timeout.
        /// </summary>
        void stream_seek(VideoState is1, long pos, long rel, int seek_by_bytes)
        {
            if (is1.seek_req == 0)
            {
                is1.seek_pos = pos;
                is1.seek_rel = rel;
                is1.seek_flags &= ~AVFormatDll.AVSEEK_FLAG_BYTE;
                if (seek_by_bytes != 0)
                    is1.seek_flags |= AVFormatDll.AVSEEK_FLAG_BYTE;
                is1.seek_req = 1;
                SDL.SDL_CondSignal(is1.continue_read_thread);
            }
        }

        /// <summary>
        /// Stops one stream component and releases what stream_component_open and the decoding side
        /// set up, ending with the stream index at -1 and its alloc flag false. Exceptions are
        /// logged and swallowed, so read_thread's cleanup can go on with the other components.
        /// </summary>
        void stream_component_close(
            VideoState is1,
            AVMediaType codec_type
        )
        {
            try
            {
                switch (codec_type)
                {
                    case AVMediaType.AVMEDIA_TYPE_AUDIO:

                        // The queue is aborted first. The audio device is closed before the
                        // packet, resampler, output buffer, frame, RDFT data and filter graph are
                        // freed.
                        packet_queue_abort(ref is1.audioq);
                        SDL.SDL_CloseAudio();
                        packet_queue_flush(ref is1.audioq);
                        AVCodecDll.av_free_packet(ref is1.audio_pkt);
                        SWResample.swr_free(ref is1.swr_ctx);
                        Marshal.FreeHGlobal(is1.audio_buf1);
                        is1.audio_buf1 = IntPtr.Zero;
                        is1.audio_buf1_size = 0;
                        is1.audio_buf = IntPtr.Zero;
                        AVCodecDll.avcodec_free_frame(ref is1.frame);
                        if (is1.rdft != IntPtr.Zero)
                        {
                            AVCodecDll.av_rdft_end(is1.rdft);
                            AVUtil.av_freep(ref is1.rdft_data);
                            is1.rdft = IntPtr.Zero;
                            is1.rdft_bits = 0;
                        }

                        AVFilterDll.avfilter_graph_free(ref is1.agraph);
                        is1.audio_st.discard = AVDiscard.AVDISCARD_ALL;

                        AVCodecDll.avcodec_close(is1.audio_codectxt);
                        is1.audio_alloc = false;
                        is1.audio_stream = -1;
                        break;
                    case AVMediaType.AVMEDIA_TYPE_VIDEO:

                        packet_queue_abort(ref is1.videoq);

                        /* free all pictures */
                        SDL.SDL_LockMutex(is1.pictq_mutex);
                        // The picture queue condition is signalled under its mutex after the video
                        // queue is aborted, so a wait on it can end and SDL_WaitThread can return.
                        // Only then is the queue flushed and the decoder closed.
                        SDL.SDL_CondSignal(is1.pictq_cond);
                        SDL.SDL_UnlockMutex(is1.pictq_mutex);
                        SDL.SDL_WaitThread(is1.video_tid, IntPtr.Zero);

                        packet_queue_flush(ref is1.videoq);
                        is1.video_st.discard = AVDiscard.AVDISCARD_ALL;

                        AVCodecDll.avcodec_close(is1.video_codectxt);
                        is1.video_alloc = false;
                        is1.video_stream = -1;
                        break;
                    case AVMediaType.AVMEDIA_TYPE_SUBTITLE:

                        packet_queue_abort(ref is1.subtitleq);

                        /* free all pictures */
                        SDL.SDL_LockMutex(is1.subpq_mutex);
                        // Same order as for video: abort the queue, wake the subtitle picture
                        // queue, join subtitle_thread, then flush and close the decoder.
                        SDL.SDL_CondSignal(is1.subpq_cond);
                        SDL.SDL_UnlockMutex(is1.subpq_mutex);
                        SDL.SDL_WaitThread(is1.subtitle_tid, IntPtr.Zero);

                        packet_queue_flush(ref is1.subtitleq);

                        is1.subtitle_st.discard = AVDiscard.AVDISCARD_ALL;
                        AVCodecDll.avcodec_close(is1.subtitle_codectxt);

                        is1.subtitle_alloc = false;
                        is1.subtitle_stream = -1;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.E(ex);
            }
        }
    }
}

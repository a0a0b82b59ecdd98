/*
 * Runs the event side of an SDL and FFmpeg based player. event_loop dispatches each SDL event that
 * refresh_loop_wait_event hands it. That wait keeps calling video_refresh while the queue is
 * empty. Keys, window changes, seek-bar moves and parameter updates become pause, step,
 * full-screen, seek and stream-switch calls on the shared VideoState. alloc_picture fills a
 * picture slot on this thread and signals pictq_cond so a waiting thread can go on. do_exit calls
 * stream_close, which stops and joins the read thread before freeing queues, pictures and locks.
 * It then releases the SDL window and renderer, raises the close events and resets the player
 * flags. configure_audio_filters builds an abuffer-to-abuffersink graph, and INSERT_FILT chains
 * extra filters toward the source.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    public partial class VideoPlayClass : BaseClass
    {
        /// <summary>
        /// Waits for the next SDL event while keeping video refresh going. It returns once an event
        /// is dequeued into event1, or once the state is null or aborted. In that second case
        /// event1's type is cleared, so the event handled last is not handled again.
        /// </summary>
        private void refresh_loop_wait_event(VideoState is1, ref SDL.SDL_Event event1)
        {
            // Starting at zero means the first pass does not sleep. After that each pass sleeps
            // REFRESH_RATE seconds, unless video_refresh lowers the value through its ref
            // argument.
            double remaining_time = 0.0;
            // SDL_PeepEvents only reads the queue and does not gather input from the system, so
            // events are pumped before each check.
            SDL.SDL_PumpEvents();
            // With SDL_GETEVENT, at most one event is removed into event1. A return of 0 means the
            // queue was empty, so the body runs only while nothing is waiting.
            while (SDL.SDL_PeepEvents(ref event1, 1, SDL.SDL_eventaction.SDL_GETEVENT, SDL.SDL_EventType.SDL_FIRSTEVENT, SDL.SDL_EventType.SDL_LASTEVENT) == 0)
            {
                if (is1 == null || is1.abort_request != 0)
                {
                    // SDL_FIRSTEVENT matches no case in event_loop and falls to default there, so
                    // the previous event is not dispatched a second time.
                    event1.type = SDL.SDL_EventType.SDL_FIRSTEVENT;
                    break;
                }
                // av_gettime_relative counts microseconds. The cursor is hidden once
                // CURSOR_HIDE_DELAY has passed since cursor_last_shown, which the seek-bar event
                // resets.
                if (cursor_hidden == 0 && AVUtil.av_gettime_relative() - cursor_last_shown > CURSOR_HIDE_DELAY)
                {
                    SDL.SDL_ShowCursor(0);
                    cursor_hidden = 1;
                }
                if (remaining_time > 0.0)
                {
                    // Seconds are turned into microseconds for av_usleep; for example 0.01 s
                    // becomes 10000.
                    AVUtil.av_usleep((uint)(remaining_time * 1000000));
                }
                remaining_time = REFRESH_RATE;
                // In SHOW_MODE_NONE nothing is drawn, and the loop only sleeps and pumps events.
                if (is1.show_mode != ShowMode.SHOW_MODE_NONE)
                {
                    video_refresh(IntPtr.Zero, ref remaining_time);
                }
                SDL.SDL_PumpEvents();
            }
        }

        /// <summary>
        /// Called on the event thread when FF_ALLOC_EVENT arrives. It rebuilds the slot at
        /// pictq_windex to the size held in that VideoPicture.
        /// </summary>
        private void alloc_picture(VideoState is1)
        {
            VideoPicture vp = is1.pictq[is1.pictq_windex];
            // Releases the slot's old texture, buffer and mutex before new ones replace them.
            // free_picture does nothing for a slot already marked -1.
            free_picture(vp);
            // If video_open fails, the method returns before allocated is set or pictq_cond is
            // signalled.
            if (this.video_open(is1, 0, vp) < 0) return;
            if (sdlRender == IntPtr.Zero)
            {
                error = "Create Texture error!";
            }
            if (vp.bmp == IntPtr.Zero)
            {
                // IYUV is planar Y, U, V, which matches the YUV420P buffer made below. Access 1 is
                // SDL_TEXTUREACCESS_STREAMING.
                vp.bmp = SDL.SDL_CreateTexture(sdlRender, SDL.SDL_PIXELFORMAT_IYUV, 1, vp.width, vp.height);
            }
            if (vp.bmp == IntPtr.Zero)
            {
                error = "Create Texture error!";
                Log.E("Error: SDL_CreateTexture, " + SDL.SDL_GetError());
                do_exit(is1, -1);
                return;
            }

            // picsrc gets a YUV420P picture with the same width and height as the texture.
            if (AVCodecDll.avpicture_alloc(out vp.picsrc, AVPixelFormat.AV_PIX_FMT_YUV420P, vp.width, vp.height) < 0)
            {
                Log.E("Error: avpicture_alloc");
                do_exit(is1, -1);
                return;
            }
            vp.pic_mutex = SDL.SDL_CreateMutex();
            if (vp.pic_mutex == IntPtr.Zero)
            {
                Log.E("Error: SDL_CreateMutex pic_mutex");
                do_exit(is1, -1);
                return;
            }
            if (vp.bmp != IntPtr.Zero)
            {
                uint format;
                int access;
                int w, h;
                SDL.SDL_QueryTexture(vp.bmp, out format, out access, out w, out h);
                // Only the width is compared. A texture narrower than asked for ends playback with
                // ret -1.
                if (w < vp.width)
                {
                    /* SDL allocates a buffer smaller than requested if the video
                     * overlay hardware is unable to support the requested size. */
                    Log.E(String.Format("Error: the video system does not support an image size of {0}*{1} pixels. Try to reduce the image size.getsize={2}*{3}"
                        , vp.width, vp.height, w, h));
                    do_exit(is1, -1);
                    return;
                }
            }

            // allocated is set and the condition signalled while pictq_mutex is held, so a thread
            // waiting on pictq_cond sees the flag when it wakes.
            SDL.SDL_LockMutex(is1.pictq_mutex);
            vp.allocated = 1;
            SDL.SDL_CondSignal(is1.pictq_cond);
            SDL.SDL_UnlockMutex(is1.pictq_mutex);
        }
        /// <summary>
        /// Ends playback and resets the player. It returns at once when playback never succeeded,
        /// when an exit is already running (quit), or when the state is already aborted. This makes
        /// repeated or concurrent calls do nothing.
        /// </summary>
        public void do_exit(VideoState is1, int ret)
        {
            try
            {
                if (!bplaysuccess)
                {
                    return;
                }
                if (quit)
                {
                    return;
                }
                if (is1 != null && is1.abort_request == 1)
                {
                    return;
                }
                // quit is set before the teardown and cleared at its end. Because bplaysuccess is
                // also cleared, any later call stops at the first check.
                quit = true;
                Console.WriteLine("开始退出");
                if (is1 != null)
                {
                    // stream_close sets abort_request, which also makes event_loop return on its
                    // next pass.
                    stream_close(is1);
                }
                Console.WriteLine("结束stream_close");
                if (VideoConvertErrorEvent != null)
                {
                    // Reports this.error, which alloc_picture sets when the renderer or texture is
                    // missing. The error is passed as the sender and the args are null.
                    VideoConvertErrorEvent(new ErrorData() { error = this.error }, null);
                }

                // Passing null removes the lock manager callback from the FFmpeg libraries.
                AVCodecDll.av_lockmgr_register(null);
                VideoConvert.uninit_opts(this);
                if (vfilters_list != null)
                {
                    vfilters_list.Clear();
                    vfilters_list = null;
                }
                if (sdlRender != IntPtr.Zero)
                {
                    SDL.SDL_DestroyRenderer(sdlRender);
                    sdlRender = IntPtr.Zero;
                }
                if (sdlscreen != IntPtr.Zero)
                {
                    SDL.SDL_DestroyWindow(sdlscreen);
                    sdlscreen = IntPtr.Zero;
                }
                 // do_exit can run off the UI thread, so the picture box is shown again through
                 // Invoke. The handle and dispose checks avoid calling Invoke on a control that
                 // has no live handle.
                 if (picBox != null && picBox.IsHandleCreated && !picBox.IsDisposed&&!picBox.Disposing)
                 {
                     picBox.Invoke(new Action(() =>
                     {
                     picBox.Visible = true;
                 }));
                }
                if (VideoPlayProgressEvent != null)
                {
                    // Sends a last progress event. The state is FINISH when ret is 0 or
                    // AVERROR_EOF, and ERROR otherwise; for example the -1 from alloc_picture's
                    // failures gives ERROR.
                    VideoPlayProgressEvent(new EventData() { currentTime = 0, duration = 1, taskstate = (ret == 0 || ret == AVUtil.AVERROR_EOF() ? Taskstate.FINISH : Taskstate.ERROR) }, null);
                }
                // The handlers are dropped so nothing fires after the stop, and a new play must
                // subscribe again.
                VideoPlayProgressEvent = null;
                Console.WriteLine("退出结束");
                if (PlayerCloseEvent != null)
                {
                    // A negative ret raises PlayerCloseEvent with a non-null EventArgs. A normal
                    // end passes null, which lets handlers tell the two apart.
                    if (ret < 0)
                    {
                        PlayerCloseEvent(this, new EventArgs());
                    }
                    else
                    {
                        PlayerCloseEvent(this, null);
                    }

                }
                PlayerCloseEvent = null;
                this.reset_values();
                quit = false;
                bquit = true;
                CommonClass.bplay = false;
                bplaysuccess = false;
                _playState = PlayState.Stopped;
            }
            catch (Exception ex)
            {
                // After an exception only bquit is set. quit stays true and the remaining resets
                // are skipped, so later do_exit calls return early.
                bquit = true;
                Log.E(ex);
            }
        }
        /// <summary>
        /// Tears down the streams of one VideoState. abort_request makes a second call return at
        /// once.
        /// </summary>
        public void stream_close(VideoState is1)
        {
            int ret=0;
            if (is1.abort_request == 1)
            {
                return;
            }
            // Set before any waiting so the reading and decoding loops can see the stop request.
            is1.abort_request = 1;
            //等待读取线程退出
            SDL.SDL_Delay(40);
            // When play_image is set, a second 40 ms wait is added.
            if (play_image)
            {
                Console.WriteLine("12234445============================================================================================");
                SDL.SDL_Delay(40u);
            }
            // The read thread is joined so nothing it owns is freed under it. When the read thread
            // itself is closing (its failure path), it cannot wait for itself and is detached.
            if (SDL.SDL_ThreadID() != SDL.SDL_GetThreadID(is1.read_tid))
            {
                SDL.SDL_WaitThread(is1.read_tid, ref ret);
            }
            else
            {
                SDL.SDL_DetachThread(is1.read_tid);
            }
            // The handle is cleared once the thread has been joined or detached.
            is1.read_tid = IntPtr.Zero;

            /* close each stream */
            packet_queue_destroy(ref is1.videoq);//销费掉n个尚未播放并存储在视频队列中的包
            packet_queue_destroy(ref is1.audioq);//销费掉n个尚未播放并存储在音频队列中的包
            packet_queue_destroy(ref is1.subtitleq);//销费掉n个尚未播放并存储在字幕队列中的包

            // VIDEO_PICTURE_QUEUE_SIZE and SUBPICTURE_QUEUE_SIZE are taken as the sizes of pictq
            // and subpq. Any change to those array lengths must be matched there, or slots leak or
            // the index runs off the end.
            ret = 0;
            // ret is reused as the slot counter. Slots that were never allocated, or were already
            // freed, are skipped by free_picture's -1 check.
            while (ret < VIDEO_PICTURE_QUEUE_SIZE)
            {
                free_picture(is1.pictq[ret]);
                ++ret;
            }
            ret = 0;
            while (ret < SUBPICTURE_QUEUE_SIZE)
            {
                // Each subtitle slot's AVSubtitle is released through avsubtitle_free.
                free_subpicture(is1.subpq[ret]);
                ++ret;
            }
            // The locks and conditions are destroyed only after the read thread has stopped and
            // every picture has been freed.
            SDL.SDL_DestroyMutex(is1.pictq_mutex);
            SDL.SDL_DestroyCond(is1.pictq_cond);
            SDL.SDL_DestroyMutex(is1.subpq_mutex);
            SDL.SDL_DestroyCond(is1.subpq_cond);
            SDL.SDL_DestroyCond(is1.continue_read_thread);

            // The scaler context is freed only when one was created.
            if (is1.img_convert_ctx != IntPtr.Zero)
            {
                SWScale.sws_freeContext(is1.img_convert_ctx);
            }
            if (is1.silence_buf != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(is1.silence_buf);
                is1.silence_buf = IntPtr.Zero;
            }
            // This clears only this method's parameter; the caller's reference to the VideoState
            // is unchanged.
            is1 = null;
            // Drops every queued SDL event, such as a pending FF_ALLOC_EVENT, so nothing meant for
            // the closed stream is handled later.
            SDL.SDL_FlushEvents(SDL.SDL_EventType.SDL_FIRSTEVENT, SDL.SDL_EventType.SDL_LASTEVENT);
        }
        public void toggle_full_screen(VideoState is1)
        {
            // Runs under CommonClass.pic_lock, and copies the picture box's current size into the
            // stream and screen sizes.
            lock (CommonClass.pic_lock)
            {
                is_full_screen = !is_full_screen;
                int h = this.picBox.Height;
                int w = this.picBox.Width;
                is1.height = h;
                is1.width = w;
                screen_width = w;
                screen_height = h;
                if (sdlscreen != IntPtr.Zero)
                {
                    // The same SDL_WINDOW_MAXIMIZED flag is passed whichever way is_full_screen
                    // was flipped.
                    SDL.SDL_SetWindowFullscreen(sdlscreen, (uint)SDL.SDL_WindowFlags.SDL_WINDOW_MAXIMIZED);
                }

            }
        }
        /// <summary>
        /// bpause goes straight to stream_toggle_pause. step is cleared so any frame-step mode
        /// ends.
        /// </summary>
        public void toggle_pause(VideoState is1, uint bpause)
        {
            stream_toggle_pause(is1, bpause);
            is1.step = 0;
        }
        /// <summary>
        /// Same as toggle_pause but always passes 0, and clears step.
        /// </summary>
        public void toggle_unpause(VideoState is1)
        {
            stream_toggle_pause(is1, 0);
            is1.step = 0;
        }
        private void step_to_next_frame(VideoState is1)
        {
            /* if the stream is paused unpause it, then step */
            if (is1.paused != 0)
            {
                // A paused stream is resumed first, and then step is set.
                stream_toggle_pause(is1, 0);
            }

            is1.step = 1;
        }
        /// <summary>
        /// allocated == -1 marks a freed slot, so this can be called again on the same slot without
        /// harm. The handles are zeroed after they are destroyed.
        /// </summary>
        private void free_picture(VideoPicture vp)
        {
            if (vp.allocated != -1)
            {
                if (vp.bmp != IntPtr.Zero)
                {
                    SDL.SDL_DestroyTexture(vp.bmp);
                    vp.bmp = IntPtr.Zero;
                }
                AVCodecDll.avpicture_free(ref vp.picsrc);
                if (vp.pic_mutex != IntPtr.Zero)
                {
                    SDL.SDL_DestroyMutex(vp.pic_mutex);
                    vp.pic_mutex = IntPtr.Zero;
                }
                vp.allocated = -1;
            }
        }
        private void free_subpicture(SubPicture sp)
        {
            AVCodecDll.avsubtitle_free(ref sp.sub);
        }

        /// <summary>
        /// Switches to the next usable stream of codec_type after the one used last, wrapping to
        /// the start. For example, with streams 0 video, 1 audio and 2 audio, and last audio 1, it
        /// closes stream 1 and opens stream 2. If it comes back to the starting stream, nothing
        /// changes.
        /// </summary>
        private void stream_cycle_channel(VideoState is1, AVMediaType codec_type)
        {
            int start_index, stream_index;
            IntPtr program = IntPtr.Zero;
            AVProgram p = new AVProgram();
            uint nb_streams = 0;
            // This is a managed copy of the native AVFormatContext, read only for counts and
            // pointers.
            AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));
            nb_streams = ic.nb_streams;
            if (ic.nb_streams == 0)
            {
                return;
            }
            if (codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
            {
                start_index = is1.last_video_stream;
            }
            else if (codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
            {
                start_index = is1.last_audio_stream;
            }
            else
            {
                start_index = is1.last_subtitle_stream;
            }
            stream_index = start_index;
            if (codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO && is1.video_stream != -1)
            {
                // For audio and subtitles, when the video stream belongs to a program, the search
                // covers only that program's streams. nb_streams then becomes the program's count.
                program = AVFormatDll.av_find_program_from_stream(is1.ic, IntPtr.Zero, is1.video_stream);
                if (program != IntPtr.Zero)
                {
                    p = (AVProgram)Marshal.PtrToStructure(program, typeof(AVProgram));
                    nb_streams = p.nb_stream_indexes;
                    // Looks for the last-used stream in the program's list of 4-byte stream
                    // indexes, and takes its position in that list as the starting point.
                    for (start_index = 0; start_index < nb_streams; start_index++)
                    {
                        if (Marshal.ReadInt32(p.stream_index, start_index * 4) == stream_index)
                        {
                            break;
                        }
                    }
                    // When the stream is not in the program, the start becomes -1. The search then
                    // begins at position 0 and returns at the end instead of wrapping.
                    if (start_index == nb_streams)
                    {
                        start_index = -1;
                    }
                    stream_index = start_index;
                }
            }

            IntPtr[] stream = new IntPtr[ic.nb_streams];
            Marshal.Copy(ic.streams, stream, 0, (int)ic.nb_streams);
            while (true)
            {
                stream_index = stream_index + 1;
                // Past the end, a subtitle search stops at -1, meaning no subtitle stream. Other
                // types wrap to 0, or return when there is no starting point.
                if (stream_index >= nb_streams)
                {
                    if (codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                    {
                        stream_index = -1;
                        is1.last_subtitle_stream = -1;
                        break;
                    }
                    if (start_index == -1)
                    {
                        return;
                    }
                    stream_index = 0;
                }
                // A full circle found no other candidate, so the current stream stays open.
                if (stream_index == start_index)
                {
                    return;
                }
                int real_stream_index = stream_index;
                if (program != IntPtr.Zero)
                {
                    // Inside a program, the position is mapped to the file's stream index before
                    // that stream is read.
                    real_stream_index = Marshal.ReadInt32(p.stream_index, stream_index * 4);
                }
                AVStream st = (AVStream)Marshal.PtrToStructure(stream[real_stream_index], typeof(AVStream));
                AVCodecContext ctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
                if (ctx.codec_type == codec_type)
                {
                    /* check that parameters are OK */
                    if (codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                    {
                        // An audio stream counts only if its sample_rate and channels are both
                        // non-zero. Video and subtitle streams count on type alone.
                        if (ctx.sample_rate != 0 &&
                            ctx.channels != 0)
                            break;
                    }
                    else if (codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO || codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                    {
                        break;
                    }
                }
            }
            // Inside a program, stream_index counts the program's streams: it is mapped back to
            // the file's stream index before the stream is opened.
            if (program != IntPtr.Zero && stream_index != -1)
            {
                stream_index = Marshal.ReadInt32(p.stream_index, stream_index * 4);
            }
            // The current stream of this type is closed before the chosen index is opened; for
            // subtitles that index can be -1.
            stream_component_close(is1, codec_type);
            stream_component_open(is1, stream_index);
        }
        /// <summary>
        /// Steps show_mode to the next value modulo SHOW_MODE_NB. It skips the video mode when no
        /// video is allocated, and skips every other mode when no audio is allocated. Landing back
        /// on the current mode ends the search with no change.
        /// </summary>
        private void toggle_audio_display(VideoState is1)
        {
            // Black is set as the draw colour so fill_rectangle below clears the area.
            SDL.SDL_SetRenderDrawColor(sdlRender, 0, 0, 0, 255);
            ShowMode next = is1.show_mode;
            do
            {
                next = (ShowMode)(((int)next + 1) % (int)ShowMode.SHOW_MODE_NB);
                if (next == is1.show_mode)
                {
                    break;
                }
                if (next == ShowMode.SHOW_MODE_VIDEO && is1.video_alloc == false)
                {
                    continue;
                }
                if (next == ShowMode.SHOW_MODE_VIDEO || is1.audio_alloc != false)
                {
                    break;
                }

            } while (true);
            if (is1.show_mode != next)
            {
                // The display area is blanked and shown at once, and force_refresh makes the next
                // refresh redraw in the new mode.
                fill_rectangle(is1.xleft, is1.ytop, is1.width, is1.height, 1);
                is1.force_refresh = 1;
                is1.show_mode = next;
            }
        }
        /// <summary>
        /// Fills a rectangle in the current draw colour. x and y are cast to short and w and h to
        /// ushort, so values above 32767 or 65535 wrap. The renderer is presented only when update
        /// is non-zero and the area is not empty.
        /// </summary>
        private void fill_rectangle(int x, int y, int w, int h, int update)
        {
            SDL.SDL_Rect rect = new SDL.SDL_Rect();
            rect.x = (short)x;
            rect.y = (short)y;
            rect.w = (ushort)w;
            rect.h = (ushort)h;
            SDL.SDL_RenderFillRect(sdlRender, ref rect);
            if (update != 0 && w > 0 && h > 0)
            {
                SDL.SDL_RenderPresent(sdlRender);
            }
        }
        private void seek_chapter(VideoState is1, int incr)
        {
            // The master clock in seconds is turned into AV_TIME_BASE microseconds so it can be
            // compared with chapter starts.
            long pos = (long)(get_master_clock(is1) * 1000000);
            int i;
            AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(is1.ic, typeof(AVFormatContext));
            if (ic.nb_chapters == 0)
            {
                return;
            }
            IntPtr[] chapters = new IntPtr[ic.nb_chapters];
            if (ic.nb_chapters > 0)
            {
                Marshal.Copy(ic.chapters, chapters, 0, (int)ic.nb_chapters);
            }

            /* find the current chapter */
            for (i = 0; i < ic.nb_chapters; i++)
            {
                AVChapter ch = (AVChapter)Marshal.PtrToStructure(chapters[i], typeof(AVChapter));
                if (AVUtil.av_compare_ts(pos, AVUtil.AV_TIME_BASE_Q(), ch.start, ch.time_base) < 0)
                {
                    i--;
                    break;
                }
            }

            // Continuing the example, incr +1 gives chapter 2 and a seek to 120 s. Going past the
            // last chapter returns without seeking, and a negative result is clamped to chapter 0.
            i += incr;
            i = CommonClass.FFMAX(i, 0);
            if (i >= ic.nb_chapters)
            {
                return;
            }
            AVChapter ch1 = (AVChapter)Marshal.PtrToStructure(chapters[i], typeof(AVChapter));
            // The chapter start is rescaled from the chapter's time base to microseconds.
            stream_seek(is1, AVUtil.av_rescale_q(ch1.start, ch1.time_base, AVUtil.AV_TIME_BASE_Q()), 0, 0);
        }
        /// <summary>
        /// Runs until exit_remark is 1 or the stream is aborted, dispatching each event returned by
        /// refresh_loop_wait_event. On the way out it flushes the SDL queue.
        /// </summary>
        private void event_loop(VideoState cur_stream)
        {
            SDL.SDL_Event event1 = new SDL.SDL_Event();
            while (true)
            {
                if (exit_remark == 1 || cur_stream.abort_request != 0)
                {
                    SDL.SDL_FlushEvents(SDL.SDL_EventType.SDL_FIRSTEVENT, SDL.SDL_EventType.SDL_LASTEVENT);
                    return;
                }
                refresh_loop_wait_event(cur_stream, ref event1);
                SDL.SDL_EventType eventtype = event1.type;
                switch (eventtype)
                {
                    case SDL.SDL_EventType.SDL_KEYDOWN:
                        // With exit_on_keydown set, any key ends playback with ret 0. When do_exit
                        // got as far as stream_close, abort_request is set and the next pass
                        // returns.
                        if (exit_on_keydown != 0)
                        {
                            do_exit(cur_stream, 0);
                            break;
                        }
                        SDL.SDL_Keycode keycode = event1.key.keysym.sym;
                        switch (keycode)
                        {
                            // Escape, a, c and q are consumed here and do nothing.
                            case SDL.SDL_Keycode.SDLK_ESCAPE:
                                break;
                            case SDL.SDL_Keycode.SDLK_f:

                                // force_refresh makes the next refresh redraw at the new size
                                // taken from the picture box.
                                this.toggle_full_screen(cur_stream);
                                cur_stream.force_refresh = 1;
                                break;
                            case SDL.SDL_Keycode.SDLK_p:
                            case SDL.SDL_Keycode.SDLK_SPACE:

                                // A key pressed by the user (state SDL_PRESSED) toggles the pause;
                                // play_pause's event carries the wanted state in unicode.
                                toggle_pause(cur_stream, event1.key.state != 0 ? (uint)(cur_stream.paused == 0 ? 1 : 0) : event1.key.keysym.unicode);
                                break;
                            case SDL.SDL_Keycode.SDLK_a:
                            case SDL.SDL_Keycode.SDLK_c:
                            case SDL.SDL_Keycode.SDLK_q:

                                break;
                            case SDL.SDL_Keycode.SDLK_s:

                                step_to_next_frame(cur_stream);
                                break;
                            case SDL.SDL_Keycode.SDLK_LEFT:
                            case SDL.SDL_Keycode.SDLK_RIGHT:
                                if (cur_stream.ic == IntPtr.Zero)
                                {
                                    break;
                                }
                                // The step in seconds and its direction: 10 s back or forward for a key
                                // pressed by the user (state SDL_PRESSED), the length that
                                // forward_backward_video gave for its own event.
                                double incr = event1.key.state != 0 ? (keycode == SDL.SDL_Keycode.SDLK_LEFT ? -10.0 : 10.0) : this.incr;
                                AVFormatContext ic = (AVFormatContext)Marshal.PtrToStructure(cur_stream.ic, typeof(AVFormatContext));
                                double pos;
                                // For a byte seek, the position comes from the video position, the
                                // audio packet offset, or the current IO offset. The step is
                                // turned into bytes at bit_rate/8 per second; for example 10 s at
                                // 1,000,000 bit/s gives 1,250,000 bytes. When the bit rate is 0,
                                // 180000 bytes per second is used.
                                if (seek_by_bytes != 0)
                                {
                                    if (cur_stream.video_stream >= 0 && cur_stream.video_current_pos >= 0)
                                    {
                                        pos = cur_stream.video_current_pos;
                                    }
                                    else if (cur_stream.audio_stream >= 0 && cur_stream.audio_pkt.pos >= 0)
                                    {
                                        pos = cur_stream.audio_pkt.pos;
                                    }
                                    else
                                    {
                                        pos = AVFormatDll.avio_seek(ic.pb, 0, SEEK.SEEK_CUR);
                                    }
                                    if (ic.bit_rate != 0)
                                    {
                                        incr *= ic.bit_rate / 8.0;
                                    }
                                    else
                                    {
                                        incr *= 180000.0;
                                    }
                                    pos += incr;
                                    stream_seek(cur_stream, (long)pos, (long)incr, 1);
                                }
                                else
                                {
                                    // For a time seek, the position comes from the master clock.
                                    // When the clock is NaN it falls back to seek_pos, which is in
                                    // microseconds.
                                    pos = get_master_clock(cur_stream);
                                    if (double.IsNaN(pos))
                                    {
                                        pos = (double)cur_stream.seek_pos / 1000000;
                                    }
                                    pos = pos + incr;
                                    // The target is clamped to the file's start time. For example,
                                    // a clock of 5 s with a step of -10 s and start_time 0 gives
                                    // 0.
                                    if (ic.start_time != Utils.AV_NOPTS_VALUE && pos < ic.start_time / 1000000.0)
                                    {
                                        pos = (double)ic.start_time / 1000000;
                                    }
                                    stream_seek(cur_stream, (long)(pos * 1000000), (long)(incr * 1000000), 0);
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case SDL.SDL_EventType.SDL_WINDOWEVENT:
                        SDL.SDL_WindowEventID windowEvent = event1.window.windowEvent;
                        switch (windowEvent)
                        {
                            case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_RESIZED:
                                if (this.sdlscreen != IntPtr.Zero)
                                {
                                    // A resize updates both the screen size and the stream's
                                    // drawing size, and the next refresh redraws.
                                    screen_width = cur_stream.width = event1.window.data1;
                                    screen_height = cur_stream.height = event1.window.data2;
                                    cur_stream.force_refresh = 1;
                                }
                                break;
                            case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_EXPOSED:
                                cur_stream.force_refresh = 1;
                                break;
                            default:
                                break;
                        }
                        break;
                    case FF_ALLOC_EVENT://画布大小改变
                        // FF_ALLOC_EVENT carries a picture slot that needs allocating. data1
                        // belongs to the event and is freed here once it has been handled.
                        alloc_picture(cur_stream);
                        AVUtil.av_free(event1.user.data1);
                        break;
                    case FF_SEEK_BAR_EVENT:

                        // A seek-bar move shows the cursor again and restarts the hide delay used
                        // by refresh_loop_wait_event.
                        if (cursor_hidden != 0)
                        {
                            SDL.SDL_ShowCursor(1);
                            cursor_hidden = 0;
                        }
                        if (cur_stream.ic == IntPtr.Zero)
                        {
                            break;
                        }
                        AVFormatContext ic1 = (AVFormatContext)Marshal.PtrToStructure(cur_stream.ic, typeof(AVFormatContext));
                        cursor_last_shown = AVUtil.av_gettime_relative();

                        // When seeking by bytes, or when the duration is unknown, seek_bar_pos is
                        // taken as a fraction of the file size; 0.25 of 400,000,000 bytes gives
                        // 100,000,000. Otherwise it is a fraction of the duration: 0.5 of
                        // 120,000,000 µs gives 60,000,000, and start_time is added.
                        if (seek_by_bytes != 0 || ic1.duration <= 0)
                        {
                            long size = AVFormatDll.avio_size(ic1.pb);
                            stream_seek(cur_stream, (long)(size * seek_bar_pos), 0, 1);
                        }
                        else
                        {
                            long target_pos = (long)(seek_bar_pos * ic1.duration);
                            if (ic1.start_time != Utils.AV_NOPTS_VALUE)
                            {
                                target_pos += ic1.start_time;
                            }
                            stream_seek(cur_stream, target_pos, 0, 0);
                        }
                        // finish is cleared so playback is no longer treated as finished after the
                        // seek.
                        finish = false;
                        break;
                    case FFPLAY_SET_PARAMETERS:
                        // Under lockobj, temptask's values are copied into playtask, which is
                        // created if needed, and the change flag is raised. A non-zero adelay
                        // switches g_is to audio-master sync.
                        lock (this.lockobj)
                        {
                            if (playtask == null)
                            {
                                playtask = new ConvertTask();
                            }
                            if (this.temptask != null)
                            {
                                CommonClass.CopyValue(temptask, playtask);
                                if (this.temptask.adelay != 0 && g_is != null && g_is.av_sync_type != AV_SYNC.AV_SYNC_AUDIO_MASTER)
                                {
                                    this.g_is.av_sync_type = VideoPlayClass.AV_SYNC.AV_SYNC_AUDIO_MASTER;
                                }
                                playtask.change = true;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Rebuilds is1.agraph as abuffer, then afilters, then abuffersink. It returns 0 or more on
        /// success and stores both end filters. On failure it returns the negative error and frees
        /// the graph.
        /// </summary>
        private int configure_audio_filters(VideoState is1, string afilters, int force_output_format)
        {
            // Each list ends in -1, the terminator passed to av_opt_set_int_list. Only slot 0 is
            // filled, and only when the output format is forced.
            int[] sample_rates = new int[2] { 0, -1 };
            long[] channel_layouts = new long[2] { 0, -1 };
            int[] channels = new int[2] { 0, -1 };
            IntPtr filt_asrc = IntPtr.Zero;
            IntPtr filt_asink = IntPtr.Zero;
            string aresample_swr_opts = "";
            IntPtr e = IntPtr.Zero;
            string asrc_args = "";
            int ret = 0;

            // Any graph left from an earlier call is freed first, so reconfiguring replaces it.
            AVFilterDll.avfilter_graph_free(ref is1.agraph);
            if ((is1.agraph = AVFilterDll.avfilter_graph_alloc()) == IntPtr.Zero)
            {
                return AVError.ENOMEM;
            }
            // An empty key with AV_DICT_IGNORE_SUFFIX walks every entry of swr_opts. For example
            // {a=1, b=2} builds "a=1:b=2:".
            while ((e = AVUtil.av_dict_get(swr_opts, "", e, (int)AV_DICT.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
            {
                AVDictionaryEntry avd = (AVDictionaryEntry)Marshal.PtrToStructure(e, typeof(AVDictionaryEntry));
                aresample_swr_opts += String.Format("{0}={1}:", avd.key, avd.value);
            }
            if (aresample_swr_opts.Length > 0)
            {
                StringBuilder sb = new StringBuilder(aresample_swr_opts);
                // The trailing colon becomes '\0', so native code reads the option string as
                // ending just before it.
                sb[aresample_swr_opts.Length - 1] = '\0';
                aresample_swr_opts = sb.ToString();
            }
            AVUtil.av_opt_set(is1.agraph, "aresample_swr_opts", aresample_swr_opts, 0);

            // The source arguments describe the decoded audio. For example, 44100 Hz fltp stereo
            // gives "sample_rate=44100:sample_fmt=fltp:channels=2:time_base=1/44100", so one tick
            // is one sample.
            asrc_args = String.Format("sample_rate={0}:sample_fmt={1}:channels={2}:time_base={3}/{4}",
                                    is1.audio_filter_src.freq, Marshal.PtrToStringAnsi(AVUtil.av_get_sample_fmt_name(is1.audio_filter_src.fmt)),
                                    is1.audio_filter_src.channels,
                                    1, is1.audio_filter_src.freq);
            if (is1.audio_filter_src.channel_layout != 0)
            {
                // The layout is written in hex with the invariant culture; for example layout 3
                // gives "0x3".
                asrc_args += String.Format(":channel_layout=0x{0}", is1.audio_filter_src.channel_layout.ToString("x", CultureInfo.InvariantCulture));
            }

            ret = AVFilterDll.avfilter_graph_create_filter(ref filt_asrc,
                                               AVFilterDll.avfilter_get_by_name("abuffer"), "ffplay_abuffer",
                                               asrc_args, IntPtr.Zero, is1.agraph);
            if (ret >= 0)
                ret = AVFilterDll.avfilter_graph_create_filter(ref filt_asink,
                                                   AVFilterDll.avfilter_get_by_name("abuffersink"), "ffplay_abuffersink",
                                                   null, IntPtr.Zero, is1.agraph);
            if (ret >= 0)
            {
                // sample_fmts is copied into native 4-byte ints for the sink's allowed formats,
                // and the copy is freed right after the call.
                IntPtr ss = Marshal.AllocHGlobal(sample_fmts.Length * 4);
                for (int i = 0; i < sample_fmts.Length; i++)
                {
                    Marshal.WriteInt32(ss, i * 4, (Int32)sample_fmts[i]);
                }
                ret = AVUtil.av_opt_set_int_list(filt_asink, "sample_fmts", ss, sizeof(Int32), -1, 1);
                Marshal.FreeHGlobal(ss);
                if (ret >= 0)
                {
                    // all_channel_counts = 1 lets the sink accept any channel count, unless the
                    // forced branch below restricts it.
                    ret = AVUtil.av_opt_set_int(filt_asink, "all_channel_counts", 1, 1);
                }
                if (ret >= 0 && force_output_format != 0)
                {
                    // A forced output pins the sink to audio_tgt's layout, channel count and rate.
                    // Slot 1 stays -1 and ends each list.
                    channel_layouts[0] = is1.audio_tgt.channel_layout;
                    channels[0] = is1.audio_tgt.channels;
                    sample_rates[0] = is1.audio_tgt.freq;
                    ret = AVUtil.av_opt_set_int(filt_asink, "all_channel_counts", 0, 1);
                    if (ret >= 0)
                    {
                        IntPtr ss1 = Marshal.AllocHGlobal(channel_layouts.Length * 8);
                        for (int i = 0; i < channel_layouts.Length; i++)
                        {
                            Marshal.WriteInt64(ss1, i * 8, channel_layouts[i]);
                        }
                        ret = AVUtil.av_opt_set_int_list(filt_asink, "channel_layouts", ss1, sizeof(long), -1, 1);
                        Marshal.FreeHGlobal(ss1);
                    }
                    if (ret >= 0)
                    {
                        IntPtr ss2 = Marshal.AllocHGlobal(channels.Length * 4);
                        for (int i = 0; i < channels.Length; i++)
                        {
                            Marshal.WriteInt32(ss2, i * 4, channels[i]);
                        }
                        ret = AVUtil.av_opt_set_int_list(filt_asink, "channel_counts", ss2, sizeof(Int32), -1, 1);
                        Marshal.FreeHGlobal(ss2);
                    }
                    if (ret >= 0)
                    {
                        IntPtr ss3 = Marshal.AllocHGlobal(sample_rates.Length * 4);
                        for (int i = 0; i < sample_rates.Length; i++)
                        {
                            Marshal.WriteInt32(ss3, i * 4, sample_rates[i]);
                        }
                        ret = AVUtil.av_opt_set_int_list(filt_asink, "sample_rates", ss3, sizeof(Int32), -1, 1);
                        Marshal.FreeHGlobal(ss3);
                    }
                }
                // configure_filtergraph connects the source through afilters to the sink. Only
                // when it succeeds are the two ends stored on is1.
                if (ret >= 0 && (ret = configure_filtergraph(is1.agraph, afilters, filt_asrc, filt_asink)) >= 0)
                {
                    is1.in_audio_filter = filt_asrc;
                    is1.out_audio_filter = filt_asink;
                }
            }

            // Any failure frees the whole graph, including filters made before the failure.
            if (ret < 0)
                AVFilterDll.avfilter_graph_free(ref is1.agraph);
            return ret;
        }
        /// <summary>
        /// Creates a filter named "ffplay_" plus name and links its output 0 into last_filter's
        /// input 0. last_filter then becomes the new filter, so repeated calls build a chain from
        /// the sink back toward the source. On failure last_filter is unchanged, and any filter
        /// already created stays in the graph.
        /// </summary>
        private int INSERT_FILT(string name, string arg, IntPtr graph, ref IntPtr last_filter)
        {
            IntPtr filt_ctx = IntPtr.Zero;

            int ret = AVFilterDll.avfilter_graph_create_filter(ref filt_ctx,
                                                AVFilterDll.avfilter_get_by_name(name),
                                                "ffplay_" + name, arg, IntPtr.Zero, graph);
            if (ret < 0)
                return ret;

            ret = AVFilterDll.avfilter_link(filt_ctx, 0, last_filter, 0);
            if (ret < 0)
                return ret;

            last_filter = filt_ctx;
            return 0;
        }
    }
}

/*
 * Moves video data from the read thread through the decoder to the screen. Packets are appended to
 * a PacketQueue under its mutex by packet_queue_put and taken off the front by packet_queue_get. A
 * flush packet raises the queue's serial, so packets and pictures from before a seek can be
 * recognized as stale. get_video_frame pulls a packet, decodes it, picks a timestamp and may drop
 * a late frame. queue_picture copies the frame into the pictq ring, and video_image_display
 * uploads the slot being shown to a texture and renders it into picBox. stream_open must run
 * first, because it creates the mutexes, condition variables, queues and clocks that all of these
 * use.
 */
using System;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zenvitor.Infrastructure.Utility;
using Microsoft.Win32;

namespace FFMpegVideoConvert
{
    public partial class VideoPlayClass : BaseClass
    {
        /// <summary>
        /// Returns -1 if the queue was aborted, 1 if pframe holds a frame whose pts has been set,
        /// and 0 otherwise: after a flush packet, a decode error, no output picture, or an early
        /// drop. The serial argument receives the serial of the packet that was dequeued.
        /// </summary>
        private int get_video_frame(VideoState is1, IntPtr pframe, ref AVPacket pkt, SerialClass serial)
        {
            int got_picture = 0;
            // The call blocks (block=1), so a negative result only comes from abort_request being
            // set on videoq.
            if (this.packet_queue_get(ref is1.videoq, ref pkt, 1,serial) < 0)
                return -1;
            // Flush packets are recognized by their data pointer. Flushing the codec discards
            // frames still buffered from before the seek.
            if (pkt.data==flush_pkt.data)
            {
                try
                {
                    AVCodecDll.avcodec_flush_buffers(is1.video_codectxt);
                }
                catch (Exception ex) { Log.E(ex); }
                return 0;
            }
            if (AVCodecDll.avcodec_decode_video2(is1.video_codectxt, pframe, ref got_picture, ref pkt) < 0)
                return 0;
            // A packet with null data that yields no picture is the end-of-stream packet from
            // packet_queue_put_nullpacket. Recording its serial marks video as finished for that
            // serial.
            if (got_picture == 0 && pkt.data == IntPtr.Zero)
            {
                is1.video_finished = serial.Serial;
            }

            if (got_picture != 0)
            {
                int ret = 1;
                double dpts = double.NaN;

                // The frame is copied into a managed struct, edited, and written back with
                // StructureToPtr, so the native frame sees the new pts and sample aspect ratio.
                AVFrame frame = (AVFrame)Marshal.PtrToStructure(pframe, typeof(AVFrame));
                // When decoder_reorder_pts is -1 the best-effort timestamp is used, any other
                // nonzero value uses the packet pts, and zero uses the packet dts.
                if (this.decoder_reorder_pts == -1)
                    frame.pts = AVUtil.av_frame_get_best_effort_timestamp(pframe);
                else if (this.decoder_reorder_pts != 0)
                    frame.pts = frame.pkt_pts;
                else
                    frame.pts = frame.pkt_dts;

                // When pts equals Int64.MinValue, dpts stays NaN. For example, a time_base of
                // 1/90000 with pts 180000 gives a dpts of 2.0 seconds.
                if (frame.pts != Int64.MinValue) 
                    dpts = AVUtil.av_q2d(is1.video_st.time_base) * frame.pts;

                frame.sample_aspect_ratio = AVFormatDll.av_guess_sample_aspect_ratio(is1.ic, ref is1.video_st,ref frame);
                Marshal.StructureToPtr(frame, pframe, true);

                // A positive framedrop always allows dropping. A negative one allows it only when
                // video is not the master clock.
                if (this.framedrop > 0 || (this.framedrop!=0 && this.get_master_sync_type(is1) != VideoPlayClass.AV_SYNC.AV_SYNC_VIDEO_MASTER))
                {
                    if (frame.pts != Int64.MinValue)
                    {
                        double diff = dpts - this.get_master_clock(is1);
                        // A frame is dropped only when all of these hold: the difference is inside
                        // the no-sync threshold, the frame is already late after allowing for the
                        // last filter delay, its serial matches the video clock, and more packets
                        // are waiting. For example, dpts 10.00 against a master clock of 10.05
                        // with filter delay 0 gives diff -0.05, so the frame is unreferenced and 0
                        // is returned.
                        if (!double.IsNaN(diff) &&
                            Math.Abs(diff) < VideoPlayClass.AV_NOSYNC_THRESHOLD &&
                            diff - is1.frame_last_filter_delay < 0 &&
                            serial.Serial == is1.vidclk.serial.Serial && is1.videoq.nb_packets != 0)
                        {
                            is1.frame_drops_early++;
                            AVUtil.av_frame_unref(pframe);
                            ret = 0;
                        }
                    }
                }

                return ret;
            }
            return 0;
        }
        /// <summary>
        /// With no queued audio packets, video is master whatever sync type was requested.
        /// Otherwise a requested video master falls back to audio when video_alloc is false. A
        /// requested audio master falls back to the external clock when audio_alloc is false, and
        /// every other type yields the external clock.
        /// </summary>
        VideoPlayClass.AV_SYNC get_master_sync_type(VideoState is1)
        {
            if (is1.audioq.nb_packets==0)
                return VideoPlayClass.AV_SYNC.AV_SYNC_VIDEO_MASTER;
            if (is1.av_sync_type == VideoPlayClass.AV_SYNC.AV_SYNC_VIDEO_MASTER)
            {
                if (is1.video_alloc)
                    return VideoPlayClass.AV_SYNC.AV_SYNC_VIDEO_MASTER;
                else
                    return VideoPlayClass.AV_SYNC.AV_SYNC_AUDIO_MASTER;
            }
            else if (is1.av_sync_type == VideoPlayClass.AV_SYNC.AV_SYNC_AUDIO_MASTER)
            {
                if (is1.audio_alloc)
                    return VideoPlayClass.AV_SYNC.AV_SYNC_AUDIO_MASTER;
                else
                    return VideoPlayClass.AV_SYNC.AV_SYNC_EXTERNAL_CLOCK;
            }
            else
                return VideoPlayClass.AV_SYNC.AV_SYNC_EXTERNAL_CLOCK;
        }
        /// <summary>
        /// Writer side of the picture ring. Returns -1 if the video queue is aborted while waiting,
        /// otherwise 0. pictq_size changes only under pictq_mutex, while pictq_windex is advanced
        /// without it.
        /// </summary>
        private int queue_picture(VideoState is1, ref AVFrame src_frame, double pts1, double duration,Int64 pos,SerialClass serial)
        {
            SDL.SDL_LockMutex(is1.pictq_mutex);
            // Waits on pictq_cond while the ring holds VIDEO_PICTURE_QUEUE_SIZE pictures.
            while (is1.pictq_size >= VIDEO_PICTURE_QUEUE_SIZE && is1.videoq.abort_request==0)
            {
                SDL.SDL_CondWait(is1.pictq_cond, is1.pictq_mutex);
            }
            SDL.SDL_UnlockMutex(is1.pictq_mutex);
            if (is1.videoq.abort_request != 0)
                return -1;

            VideoPicture vp = is1.pictq[is1.pictq_windex];

            vp.sar = src_frame.sample_aspect_ratio;
            /* alloc or resize hardware picture buffer */
            if (vp.reallocate != 0 || vp.allocated==0 ||
                vp.width != src_frame.width ||
                vp.height != src_frame.height)
            {
                SDL.SDL_Event evt = new SDL.SDL_Event();
                // allocated is cleared before the event is pushed, so the wait loop below blocks
                // until it becomes nonzero again.
                vp.allocated = 0;
                vp.reallocate = 0;
                vp.width = src_frame.width;
                vp.height = src_frame.height;

                /* the allocation must be done in the main thread to avoid locking problems */
                evt.type = FF_ALLOC_EVENT;
                evt.user.data1 = IntPtr.Zero;
                SDL.SDL_PushEvent(ref evt);

                /* wait until the picture is allocated */
                SDL.SDL_LockMutex(is1.pictq_mutex);
                while (vp.allocated==0 && is1.videoq.abort_request==0)
                {
                    SDL.SDL_CondWait(is1.pictq_cond, is1.pictq_mutex);
                }
                /* if the queue is aborted, we have to pop the pending ALLOC event or wait for the allocation to complete */
                if (is1.videoq.abort_request != 0 && SDL.SDL_PeepEvents(ref evt, 1, SDL.SDL_eventaction.SDL_GETEVENT, FF_ALLOC_EVENT, FF_ALLOC_EVENT) != 1)
                {
                    while (vp.allocated==0 && is1.abort_request==0)
                    {
                        SDL.SDL_CondWait(is1.pictq_cond, is1.pictq_mutex);
                    }
                }
                SDL.SDL_UnlockMutex(is1.pictq_mutex);

                if (is1.videoq.abort_request != 0)
                    return -1;
            }

            // If no texture exists, the frame is not queued and the method still returns 0.
            if (vp.bmp != IntPtr.Zero)
            {
                AVPicture pict = new AVPicture();
                pict.data = src_frame.data;
                pict.linesize = src_frame.linesize;                

                // pic_mutex keeps this copy into picsrc from overlapping the SDL_UpdateTexture
                // read in video_image_display.
                SDL.SDL_LockMutex(vp.pic_mutex);
                AVCodecDll.av_picture_copy(ref vp.picsrc, ref pict,
                               (AVPixelFormat)src_frame.format, vp.width, vp.height);
                SDL.SDL_UnlockMutex(vp.pic_mutex);                

                vp.pts = pts1;
                vp.duration = duration;
                vp.pos = pos;
                vp.serial = serial.Serial;
                vp.pixfmt = (AVPixelFormat)src_frame.format;

                // The write index wraps around. With a ring size of 3, index 2 becomes 3 and is
                // then reset to 0.
                if (++is1.pictq_windex == VIDEO_PICTURE_QUEUE_SIZE)
                    is1.pictq_windex = 0;
                // pictq_size is shared with the reading side, so it is incremented under
                // pictq_mutex.
                SDL.SDL_LockMutex(is1.pictq_mutex);
                is1.pictq_size++;
                SDL.SDL_UnlockMutex(is1.pictq_mutex);
            }
            return 0;
        }

        void duplicate_right_border_pixels(IntPtr pbmp)
        {
            Int32 i, width, height;
            SDL.SDL_Texture bmp =  (SDL.SDL_Texture)Marshal.PtrToStructure(pbmp, typeof(SDL.SDL_Texture));
            for (i = 0; i < 3; i++)
            {
                width = bmp.w;
                height = bmp.h;
                // Planes 1 and 2 use halved dimensions; for example, 640x480 becomes 320x240.
                if (i > 0)
                {
                    /* Planar YUV420 is 12 bits/pixel, Since each of the U and V
                     * planes is half the width and height of Y. */
                    width >>= 1;
                    height >>= 1;
                }
            } 
        }

        /// <summary>
        /// Returns -1 when is1 is null or the read thread cannot be created, otherwise 0. All three
        /// packet queues start in the aborted state.
        /// </summary>
        public Int32 stream_open(string filename, IntPtr iformat, VideoState is1)
        {
            if (is1 == null)
            {
                // do_exit is called here with a null is1.
                do_exit(is1, -1);
                Log.E("stream_open is1=null error");
                return -1;
            }
            is1.filename = filename;
            is1.iformat = iformat;
            is1.ytop = 0;
            is1.xleft = 0;

            /* start video display */
            is1.pictq_mutex = SDL.SDL_CreateMutex();
            is1.pictq_cond = SDL.SDL_CreateCond();

            is1.subpq_mutex = SDL.SDL_CreateMutex();
            is1.subpq_cond = SDL.SDL_CreateCond();

            packet_queue_init(out is1.videoq);
            packet_queue_init(out is1.audioq);
            packet_queue_init(out is1.subtitleq);

            is1.continue_read_thread = SDL.SDL_CreateCond();

            init_clock(ref is1.vidclk, is1.videoq.serial);
            init_clock(ref is1.audclk, is1.audioq.serial);
            // The external clock gets a fresh SerialClass, assigned inline before init_clock
            // receives it.
            init_clock(ref is1.extclk, is1.extclk.serial = new SerialClass());
            is1.audio_clock_serial = -1;
            is1.audio_last_serial = -1;

            is1.av_sync_type = this.av_sync_type;
            // The read thread is started last, so the queues, mutexes and clocks already exist
            // when it runs.
            is1.read_tid = SDL.SDL_CreateThread(new SDL.SDL_ThreadFunction2(read_thread), "read_thread", null);
            if (is1.read_tid == IntPtr.Zero)
            {
                Log.E("error on create read_thread");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Non-flush packets are duplicated with av_dup_packet before they are queued. If the put
        /// fails (for example, on an aborted queue), the packet is freed here. The flush packet is
        /// never duplicated or freed.
        /// </summary>
        Int32 packet_queue_put(ref PacketQueue q, ref AVPacket pkt)
        {
            Int32 ret;
            if (!pkt.Equals(flush_pkt))
            {
                if (0 > AVCodecDll.av_dup_packet(ref pkt))
                    return -1;
            }
            SDL.SDL_LockMutex(q.mutex);
            ret = packet_queue_put_private(ref q, ref pkt);
            SDL.SDL_UnlockMutex(q.mutex);

            if (!pkt.Equals(flush_pkt))
            {
                if (ret < 0)
                    AVCodecDll.av_free_packet(ref pkt);
            }
            return ret;
        }
        /// <summary>
        /// The packet has null data and size 0. get_video_frame treats it as end of stream and sets
        /// video_finished.
        /// </summary>
        Int32 packet_queue_put_nullpacket(ref PacketQueue q, Int32 stream_index)
        {
            AVPacket pkt = new AVPacket();
            AVCodecDll.av_init_packet(ref pkt);
            pkt.data = IntPtr.Zero;
            pkt.size = 0;
            pkt.stream_index = stream_index;
            return packet_queue_put(ref q, ref pkt);
        }

        /// <summary>
        /// The queue starts with abort_request set to 1, so puts fail and gets return -1 until
        /// packet_queue_start is called.
        /// </summary>
        void packet_queue_init(out PacketQueue q)
        {
            q = new PacketQueue();
            q.mutex = SDL.SDL_CreateMutex();
            q.cond = SDL.SDL_CreateCond();
            q.abort_request = 1;
            q.serial = new SerialClass();
        }

        void packet_queue_flush(ref PacketQueue  q)
        {
            try
            {
                SDL.SDL_LockMutex(q.mutex);
                // pkt1 keeps the next node before the current packet is freed.
                for (MyAVPacketList pkt = q.first_pkt, pkt1 = null; pkt!= null; pkt=null, pkt=pkt1)
                {
                    pkt1 = pkt.next;
                    AVCodecDll.av_free_packet(ref pkt.pkt);
                }
                q.last_pkt = null;
                q.first_pkt = null;
                q.nb_packets= 0;
                q.size= 0;
                SDL.SDL_UnlockMutex(q.mutex);
            }catch(Exception){ }
        }

        void packet_queue_destroy(ref PacketQueue q)
        {
            // The queue is emptied before its mutex and condition variable are destroyed.
            packet_queue_flush(ref q);
            SDL.SDL_DestroyMutex(q.mutex);
            SDL.SDL_DestroyCond(q.cond);
        }

        void packet_queue_abort(ref PacketQueue  q)
        {
            SDL.SDL_LockMutex(q.mutex);

            q.abort_request = 1;

            // The signal wakes a consumer waiting on cond. packet_queue_get also rechecks abort
            // every 10 ms.
            SDL.SDL_CondSignal(q.cond);

            SDL.SDL_UnlockMutex(q.mutex);
        }

        /// <summary>
        /// Clears abort and enqueues flush_pkt. This raises the serial, so consumers see a new
        /// serial and flush their decoder.
        /// </summary>
        void packet_queue_start(ref PacketQueue  q)
        {
            SDL.SDL_LockMutex(q.mutex);
            q.abort_request= 0;
            packet_queue_put_private(ref q, ref flush_pkt);
            SDL.SDL_UnlockMutex(q.mutex);
        }
        /// <summary>
        /// Callers hold q.mutex. Returns -1 on an aborted queue, otherwise appends at the tail and
        /// signals cond.
        /// </summary>
        Int32 packet_queue_put_private(ref PacketQueue q,ref AVPacket pkt)
        {
            if (q.abort_request != 0)
               return -1;

            MyAVPacketList pkt1;

            pkt1 = new MyAVPacketList();
            if (pkt1 == null)
            {
                Log.E("error on create AVPacketList");
                return -1;
            }
            pkt1.pkt = pkt;
            pkt1.next = null;
            // A flush raises the serial before the packet is stamped, so the flush carries the new
            // serial. For example, at serial 3 a flush gets 4, and later packets also get 4.
            if (pkt.Equals(flush_pkt))
                q.serial.Serial++;
            pkt1.serial = q.serial.Serial;

            if (q.last_pkt == null)
                q.first_pkt = pkt1;
            else
                q.last_pkt.next = pkt1;
            q.last_pkt = pkt1;
            q.nb_packets++;
            // The size grows by the packet size plus 4; a 1000-byte packet adds 1004.
            // packet_queue_get subtracts the same amount.
            q.size += pkt1.pkt.size + 4;
            SDL.SDL_CondSignal(q.cond);
            return 0;
        }

        /// <summary>
        /// Returns 1 with a packet, 0 when the queue is empty and block is 0, and -1 when aborted.
        /// A blocking call waits in 10 ms timed waits and rechecks abort after each one.
        /// </summary>
        Int32 packet_queue_get(ref PacketQueue q, ref AVPacket pkt, Int32 block,SerialClass serial)
        {
            Int32 ret;
            SDL.SDL_LockMutex(q.mutex);
            for(;;)
            {
                if (q.abort_request!=0)
                {
                    ret = -1;
                    break;
                }

                MyAVPacketList pkt1= q.first_pkt;
                if (pkt1!= null)
                {
                    q.first_pkt = pkt1.next;
                    if (q.first_pkt == null)
                        q.last_pkt = null;
                    q.nb_packets--;
                    q.size -= pkt1.pkt.size + 4;
                    pkt = pkt1.pkt;
                    // serial may be null when the caller does not need the packet's serial.
                    if (serial != null)
                        serial.Serial = pkt1.serial;                    
                    pkt1 = null;
                    ret = 1;
                    break;
                }
                else if( block==0)
                {
                    ret=0;
                    break;
                }
                else
                {
                    SDL.SDL_CondWaitTimeout(q.cond, q.mutex,10);
                }
            }
            SDL.SDL_UnlockMutex(q.mutex);
            return ret;
        }

        /// <summary>
        /// Pictures from different serials, such as across a seek, get 0. Otherwise the gap between
        /// their pts values is used, with vp.duration as the fallback when the gap is NaN, not
        /// positive, or above max_frame_duration. For example, pts 1.00 and 1.04 give 0.04.
        /// </summary>
        double vp_duration(VideoState is1,VideoPicture vp, VideoPicture nextvp)
        {
            if (vp.serial == nextvp.serial)
            {
                double duration = nextvp.pts - vp.pts;
                if (double.IsNaN(duration) || duration <= 0 || duration > is1.max_frame_duration)
                    return vp.duration;
                else
                    return duration;
            }
            else
                return 0.0;
        }

        void video_display(VideoState  is1)
        {
            // The video output is opened on first display, when sdlscreen is still zero.
            if (sdlscreen == IntPtr.Zero)
                this.video_open(is1, 0, null);
            video_image_display(is1);
        }

        /// <summary>
        /// Shows the picture at pictq_rindex plus pictq_rindex_shown, modulo the ring size. The
        /// texture upload happens under pic_mutex and the rendering under CommonClass.pic_lock.
        /// play_image goes back to false only when rendering finishes without an early return or an
        /// exception.
        /// </summary>
        void video_image_display(VideoState  is1)
        {
            play_image = true;
            
            
            VideoPicture vp;
            SDL.SDL_Rect rect = new SDL.SDL_Rect();
            vp = is1.pictq[(is1.pictq_rindex + is1.pictq_rindex_shown) % VIDEO_PICTURE_QUEUE_SIZE];
            if (vp.bmp != IntPtr.Zero)
            {
                SDL.SDL_LockMutex(vp.pic_mutex);                
                Int32 ret=SDL.SDL_UpdateTexture(vp.bmp, IntPtr.Zero, vp.picsrc.data[0], vp.picsrc.linesize[0]);                
                SDL.SDL_UnlockMutex(vp.pic_mutex);
             
                if (ret!=0)
                {
                    Log.E("SDL_UpdateTexture error");
                    return;
                }

                try
                {
                    lock (CommonClass.pic_lock)
                    {
                        if (picBox != null && picBox.IsHandleCreated && !picBox.Disposing && !picBox.IsDisposed)
                        {
                            // Centers the video area in picBox. For example, a width of 800 with
                            // is1.width 640 gives xleft 80.
                            is1.xleft = (picBox.Width - is1.width) / 2;
                            is1.ytop = (picBox.Height - is1.height) / 2;   
                            calculate_display_rect(ref rect, is1.xleft, is1.ytop, is1.width, is1.height, vp.width, vp.height, vp.sar);

                            if (is1.abort_request == 0 && sdlRender != IntPtr.Zero)
                            {

                                SDL.SDL_RenderClear(sdlRender);
                                SDL.SDL_RenderCopy(sdlRender, vp.bmp, IntPtr.Zero, ref rect);
                                SDL.SDL_RenderPresent(sdlRender);
                               

                                // When the target rectangle moves or resizes, the draw color is
                                // set and the new rectangle is remembered for the next comparison.
                                if ((rect.x != is1.last_display_rect.x ||
                                    rect.y != is1.last_display_rect.y ||
                                    rect.w != is1.last_display_rect.w ||
                                    rect.h != is1.last_display_rect.h))
                                {
                                    SDL.SDL_SetRenderDrawColor(sdlRender, 30, 30, 30, 255);
                                    is1.last_display_rect = rect;
                                }
                                
                            }
                        }
                        else if (picBox != null)
                            Log.E(string.Format("video_open error: picbox IsHandleCreated={0},Disposing={1},IsDisposed={2}", picBox.IsHandleCreated, picBox.Disposing, picBox.IsDisposed));
                        else
                            Log.E("video_open error: picbox =null");
                    }

                    play_image = false;
                }
                catch (Exception ex) { Log.E(ex); }
            }
        }

        /// <summary>
        /// Computes the four margins between a w by h rectangle at (x, y) and the width by height
        /// area, clamping negative margins to 0. The left and right strips are filled at full
        /// height, and the top and bottom strips span only the width between them. For example,
        /// width 800 with x 80 and w 640 gives left 80, right 80, and top and bottom strips 640
        /// wide.
        /// </summary>
        void fill_border(Int32 xleft,Int32 ytop,Int32 width,Int32 height,Int32 x,Int32 y,Int32 w,Int32 h,Int32 update)
        {
            Int32 left = x;
            if (left < 0)
                left = 0;

            Int32 right = width - (x + w);
            if (right < 0)
                right = 0;

            Int32 top = y;
            if (top < 0)
                top = 0;

            Int32 bottom = height - (y + h);
            if (bottom < 0)
                bottom = 0;
            
            fill_rectangle(xleft, ytop, left, height, update);
            fill_rectangle(xleft + width - right, ytop, right, height, update);
            fill_rectangle(xleft + left, ytop, width - left - right, top, update);
            fill_rectangle(xleft + left, ytop + height - bottom, width - left - right, bottom, update);
        }
    }
}

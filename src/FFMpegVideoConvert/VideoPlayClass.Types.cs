/*
 * Holds the playback state types and the video filter, subtitle and audio-display routines of a C#
 * player built on FFmpeg and SDL. VideoState is the shared record that every routine reads and
 * changes: its packet queues, picture and subtitle rings, clocks and filter endpoints.
 * configure_video_filters builds a chain from a buffer source to a buffersink and passes it to
 * configure_filtergraph, which adds any user filter text, reorders the filters and configures the
 * graph. subtitle_thread takes packets from subtitleq, decodes them into the subpq ring under
 * subpq_mutex, and converts bitmap palettes to YUVA. video_audio_display draws a waveform or a
 * spectrum from sample_array, and InitOptions builds the option table once.
 */
using Zenvitor.Infrastructure.Utility;
using FFMpegCommon;
using FFMpegPlay;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FFMpegVideoConvert
{
    public partial class VideoPlayClass : BaseClass
    {
        #region Tag
        /// <summary>
        /// Node of the singly linked list that a PacketQueue keeps from first_pkt to last_pkt; next
        /// is null on the last node.
        /// </summary>
        public class MyAVPacketList
        {
            public AVPacket pkt;
            public MyAVPacketList next;
            public int serial;
        }
        /// <summary>
        /// PacketQueue is a struct, so it has to be passed by ref, as subtitle_thread does with
        /// packet_queue_get. Passing a copy would leave the shared list heads and counters of the
        /// real queue unchanged.
        /// </summary>
        public struct PacketQueue
        {
            public MyAVPacketList first_pkt;
            public MyAVPacketList last_pkt;
            public int nb_packets;
            public int size;
            /// <summary>
            /// When this is nonzero, subtitle_thread stops waiting on a paused or full ring and
            /// returns.
            /// </summary>
            public int abort_request;
            /// <summary>
            /// A SerialClass reference rather than an int, so a Clock's queue_serial can point at
            /// the same counter and see changes to it.
            /// </summary>
            public SerialClass serial;
            public IntPtr mutex;
            public IntPtr cond;
        };
        /// <summary>
        /// SHOW_MODE_NB comes after the three real modes, which count from zero, so it equals 3.
        /// video_audio_display draws a waveform for SHOW_MODE_WAVES and a spectrum for any other
        /// mode.
        /// </summary>
        public enum ShowMode : int
        {
            SHOW_MODE_NONE = -1,
            SHOW_MODE_VIDEO = 0,
            SHOW_MODE_WAVES,
            SHOW_MODE_RDFT,
            SHOW_MODE_NB
        }
        /// <summary>
        /// configure_video_filters forces AV_SYNC_AUDIO_MASTER whenever it caps a frame rate above
        /// 60.
        /// </summary>
        public enum AV_SYNC : int
        {
            AV_SYNC_AUDIO_MASTER, //default choice  */
            AV_SYNC_VIDEO_MASTER,
            AV_SYNC_EXTERNAL_CLOCK, // synchronize to an external clock  */
        }
        /// <summary>
        /// One slot of the subpq ring. subtitle_thread stores pts in seconds and serial as
        /// packet_queue_get reported it.
        /// </summary>
        public class SubPicture
        {
            public double pts; // presentation timestamp for this picture  */
            public AVSubtitle sub;
            public int serial;
        }
        /// <summary>
        /// One slot of the three-entry pictq ring in VideoState.
        /// </summary>
        public class VideoPicture
        {
            public double pts;             //< presentation timestamp for this picture  */
            public double duration;        //< estimated duration based on frame rate  */
            public long pos;             // byte position in file  */
            public IntPtr bmp;
            public int width, height; /* source height & width  */
            public int allocated;
            public int reallocate;
            public int serial;

            public AVPicture picsrc;

            public IntPtr pic_mutex;
            public AVPixelFormat pixfmt;

            public AVRational sar;
        }

        //PlayState
        public enum PlayState : int
        {
            /// <summary>
            /// UnInitialize is set to 0 explicitly, so a PlayState field that is never assigned
            /// reads as UnInitialize. The members after it count up from 1 in the order they are
            /// declared.
            /// </summary>
            UnInitialize = 0,
            Stopped,
            Paused,
            Playing,
            Initializing,
            Initialized,
            PlayFailed
        }
        #endregion

        #region AVPacketQueue

        /// <summary>
        /// The state shared by the reading, decoding and display routines. subtitle_thread gets it
        /// from g_is rather than from its argument. The fields are public and are written from more
        /// than one thread; the subpq ring is guarded by subpq_mutex and subpq_cond.
        /// </summary>
        public class VideoState
        {
            public IntPtr read_tid;
            public IntPtr video_tid;
            public IntPtr iformat;
            public int no_background;
            public int abort_request;
            public int force_refresh;
            public int paused;
            public int last_paused;
            public int queue_attachments_req;
            public int seek_req;
            public int seek_flags;
            public Int64 seek_pos;
            public Int64 seek_rel;
            public int read_pause_return;
            public IntPtr ic;
            public int realtime;

            public int audio_finished;
            public int video_finished;

            /// <summary>
            /// Clock is a struct, so these three clocks are stored inside VideoState. An update
            /// made through a local copy would not reach them.
            /// </summary>
            public Clock audclk;
            public Clock vidclk;
            public Clock extclk;

            public int audio_stream;
            public bool audio_alloc;

            public AV_SYNC av_sync_type;

            public double external_clock;
            public Int64 external_clock_time;

            public double audio_clock;
            public int audio_clock_serial;
            public double audio_diff_cum; /* used for AV difference average computation */
            public double audio_diff_avg_coef;
            public double audio_diff_threshold;
            public int audio_diff_avg_count;
            public AVStream audio_st;
            public IntPtr audio_codectxt;
            /// <summary>
            /// Like subtitleq and videoq, this queue is a struct stored inline, so callers must
            /// reach it by ref.
            /// </summary>
            public PacketQueue audioq;
            public int audio_hw_buf_size;
            public IntPtr silence_buf = IntPtr.Zero;
            public IntPtr audio_buf;
            public IntPtr audio_buf1;
            public int audio_buf_size; /* in bytes */
            public uint audio_buf1_size;
            public int audio_buf_index; /* in bytes */
            public int audio_write_buf_size;
            public int audio_buf_frames_pending;
            public AVPacket audio_pkt_temp;
            public AVPacket audio_pkt;

            /// <summary>
            /// Created together with VideoState, so it is never null when first read.
            /// </summary>
            public SerialClass audio_pkt_temp_serial = new SerialClass();
            public int audio_last_serial;
            public AudioParams audio_src;
            public AudioParams audio_filter_src;
            public AudioParams audio_tgt;
            public IntPtr swr_ctx;

            public double audio_current_pts;
            public double audio_current_pts_drift;

            public int frame_drops_early;
            public int frame_drops_late;

            public ShowMode show_mode;
            /// <summary>
            /// Circular buffer of interleaved samples. video_audio_display reads it backwards from
            /// sample_array_index and wraps every index at SAMPLE_ARRAY_SIZE.
            /// </summary>
            public short[] sample_array;
            public int sample_array_index;
            /// <summary>
            /// The window start from the last unpaused draw. video_audio_display reuses it while
            /// paused, so the picture stays still.
            /// </summary>
            public int last_i_start;
            /// <summary>
            /// The transform context that video_audio_display rebuilds whenever the needed size
            /// changes. rdft_bits records the size it was built for, and rdft_data is the native
            /// float buffer that holds both channels.
            /// </summary>
            public IntPtr rdft;
            public int rdft_bits;
            public IntPtr rdft_data;
            /// <summary>
            /// The column where the next spectrum line is drawn. It moves one column per unpaused
            /// draw and goes back to xleft at the right edge.
            /// </summary>
            public int xpos;
            public double last_vis_time;
            public IntPtr frame;
            public long audio_frame_next_pts;

            public IntPtr subtitle_tid;
            public int subtitle_stream;
            public AVStream subtitle_st;
            public IntPtr subtitle_codectxt;
            public bool subtitle_alloc;
            public PacketQueue subtitleq;
            /// <summary>
            /// Six slots; subtitle_thread takes SUBPICTURE_QUEUE_SIZE as the capacity and wrap point,
            /// so the two must change together.
            /// </summary>
            public SubPicture[] subpq = new SubPicture[]{ new SubPicture(), new SubPicture(), new SubPicture(), new SubPicture(),new SubPicture(), new SubPicture() };
            /// <summary>
            /// subpq_size counts filled slots, subpq_windex is the next slot subtitle_thread
            /// writes, and subpq_rindex is the next slot to read. subtitle_thread changes
            /// subpq_size only while holding subpq_mutex.
            /// </summary>
            public int subpq_size;
            public int subpq_rindex;
            public int subpq_windex;
            public IntPtr subpq_mutex;
            /// <summary>
            /// subtitle_thread waits on this condition, with subpq_mutex held, while all slots are
            /// full.
            /// </summary>
            public IntPtr subpq_cond;


            public double frame_timer;
            public double frame_last_returned_time;
            public double frame_last_filter_delay;
            public int video_stream;
            public AVStream video_st;
            public IntPtr video_codectxt;
            public bool video_alloc;
            public PacketQueue videoq;
            public Int64 video_current_pos; //< current displayed file pos
            public double max_frame_duration;//< maximum duration of a frame - above this, we consider the jump a timestamp discontinuity
            public int eof;

            public string filename;
            public int width, height, xleft, ytop;
            public int step;

            /// <summary>
            /// Three picture slots, indexed by pictq_rindex and pictq_windex.
            /// </summary>
            public VideoPicture[] pictq = new VideoPicture[]{ new VideoPicture(), new VideoPicture(), new VideoPicture() };
            public int pictq_size;
            public int pictq_rindex;
            public int pictq_windex;
            public int pictq_rindex_shown;
            public IntPtr pictq_mutex;
            public IntPtr pictq_cond;

            public IntPtr img_convert_ctx;

            public SDL.SDL_Rect last_display_rect;

            public int vfilter_idx;
            /// <summary>
            /// configure_video_filters sets in_video_filter and out_video_filter only after the
            /// whole graph has been configured without error.
            /// </summary>
            public IntPtr in_video_filter; // the first filter in the video chain  */
            public IntPtr out_video_filter;//the last filter in the video chain  */
            public IntPtr in_audio_filter; // the first filter in the audio chain */
            public IntPtr out_audio_filter;//the last filter in the audio chain */
            public IntPtr agraph;              // audio filter graph */

            public int last_video_stream, last_audio_stream, last_subtitle_stream;

            public IntPtr continue_read_thread;
        }
        /// <summary>
        /// A reference box for an int, so that structs such as Clock and PacketQueue, and more than
        /// one thread, can share one serial value instead of each holding its own copy.
        /// </summary>
        public class SerialClass
        {
            private int _serial;
            public int Serial
            {
                set { _serial = value; }
                get { return _serial; }
            }
        }
        /// <summary>
        /// A struct, like PacketQueue, so it is changed in place through its VideoState field.
        /// serial and queue_serial are references, so copies of a Clock still share those counters.
        /// </summary>
        public struct Clock
        {
            public double pts; /* clock base */
            public double pts_drift; /* clock base minus time at which we updated the clock */
            public double last_updated;
            public double speed;
            public SerialClass serial; /* clock is based on a packet with this serial */
            public int paused;
            public SerialClass queue_serial; /* pointer to the current packet queue serial, used for obsolete clock detection */
        }

        /// <summary>
        /// video_audio_display uses audio_tgt.channels to step through the interleaved samples and
        /// audio_tgt.freq to turn elapsed time into a sample count.
        /// </summary>
        public struct AudioParams
        {
            public int freq;
            public int channels;
            public Int64 channel_layout;
            public AVSampleFormat fmt;
            public int frame_size;
            public int bytes_per_sec;
        }


        #endregion


        #region Function

        /// <summary>
        /// Builds the video chain in pgraph and returns a negative value on failure. It creates a
        /// buffer source that describes the frame and a buffersink restricted to pix_fmts, then
        /// inserts crop, any rotation, any deinterlacing and any subtitle burn-in. Finally it hands
        /// the source and the current filt_dst to configure_filtergraph.
        /// </summary>
        int configure_video_filters(IntPtr pgraph, VideoState is1, string vfilters, SubtitleInfo sub_info, AVFrame frame) 
        {
            int ret = 0;

            IntPtr source_ctx = IntPtr.Zero;
            IntPtr sink_ctx = IntPtr.Zero;
            IntPtr filt_dst = IntPtr.Zero;
            // The guessed rate is a ratio; a den of 0 means no rate is known and is checked before
            // any division.
            AVRational fr = AVFormatDll.av_guess_frame_rate(is1.ic, ref is1.video_st, IntPtr.Zero);

            //frame rate > 60
            if (fr.den != 0 && fr.num / fr.den > 60)
            {
                fr.num = 20;
                fr.den = 1;
                is1.av_sync_type = AV_SYNC.AV_SYNC_AUDIO_MASTER;
            }

            // Copies sws_flags from sws_opts into the graph's scale_sws_opts as a "flags=<n>"
            // string, so any scaler the graph creates uses the same flags.
            AVUtil.av_opt_get_int(sws_opts, "sws_flags", 0, out sws_flags);
            string keys = string.Format("flags={0}", sws_flags);
            AVUtil.av_opt_set(pgraph, "scale_sws_opts", keys, 0);

            // Reads a managed copy of the codec context only to get the sample aspect ratio. FFMAX
            // with 1 keeps the denominator from being zero, so an unknown 0/0 ratio becomes 0/1.
            AVCodecContext ccontext = (AVCodecContext)Marshal.PtrToStructure(is1.video_codectxt, typeof(AVCodecContext));
            // The buffer source needs the decoded frame's size and format, the stream time base
            // and the pixel aspect, joined by ':' into one argument string.
            string args = string.Format("video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}", 
                frame.width, frame.height, frame.format, is1.video_st.time_base.num,
                is1.video_st.time_base.den, ccontext.sample_aspect_ratio.num, CommonClass.FFMAX(ccontext.sample_aspect_ratio.den,1));

            // frame_rate is added only when both parts are nonzero. The 20/1 cap above takes this
            // branch.
            if (fr.num != 0 && fr.den != 0)
                args += string.Format(":frame_rate={0}/{1}", fr.num, fr.den);

            // Each step runs only if the one before it succeeded. A failure leaves ret negative
            // and falls through to the return with nothing stored in is1.
            if ((ret = AVFilterDll.avfilter_graph_create_filter(ref source_ctx,
                                                AVFilterDll.avfilter_get_by_name("buffer"),
                                                "ffplay_buffer", args, IntPtr.Zero, pgraph)) >= 0)
            {
                ret = AVFilterDll.avfilter_graph_create_filter(ref sink_ctx,
                                                    AVFilterDll.avfilter_get_by_name("buffersink"),
                                                    "ffplay_buffersink",null,IntPtr.Zero, pgraph);
                if (ret >= 0)
                {
                    // Builds a native array of pix_fmts, 4 bytes per entry, for
                    // av_opt_set_int_list. It is freed on both branches right after that call.
                    IntPtr ptr_pix_fmts = Marshal.AllocHGlobal(pix_fmts.Length * 4);
                    for (int i = 0; i < pix_fmts.Length; i++)
                    {
                        Marshal.WriteInt32(ptr_pix_fmts, i * 4, (int)pix_fmts[i]);
                    }


                    if ((ret = AVUtil.av_opt_set_int_list(sink_ctx, "pix_fmts", ptr_pix_fmts, 4, -1,1)) < 0)
                    {
                        Marshal.FreeHGlobal(ptr_pix_fmts);
                    }
                    else
                    {
                        Marshal.FreeHGlobal(ptr_pix_fmts);
                        // filt_dst starts at the sink and is passed by ref to every INSERT_FILT.
                        // Whatever it holds at the end is what configure_filtergraph joins to the
                        // source side.
                        filt_dst = sink_ctx;

                        // Rounds both dimensions down to even numbers; for example, 1281x721
                        // becomes 1280x720.
                        if ((ret = INSERT_FILT("crop", "floor(in_w/2)*2:floor(in_h/2)*2", pgraph, ref filt_dst)) >= 0)
                        {
                            // With autorotate on, the stream's "rotate" metadata picks the filter.
                            // "0" adds nothing, "90" and "270" add a transpose, "180" adds hflip
                            // and vflip, and any other value is turned into an angle in radians.
                            if (autorotate!=0)
                            {
                                IntPtr rotate_tag = AVUtil.av_dict_get(is1.video_st.metadata, "rotate", IntPtr.Zero, 0);
                                if (rotate_tag != IntPtr.Zero)
                                {
                                    AVDictionaryEntry entry = (AVDictionaryEntry)Marshal.PtrToStructure(rotate_tag, typeof(AVDictionaryEntry));
                                    if (entry.value != null)
                                    {
                                        if (String.Compare("0",entry.value )!=0)
                                        {
                                            if (String.Compare("90",entry.value)==0)
	                                        {
                                                if ((ret = INSERT_FILT("transpose", "clock", pgraph, ref filt_dst)) < 0)
                                                {
                                                    goto fail;
                                                }
                                            }
		                                    else if (String.Compare("180", entry.value) == 0)
                                             {
                                                  if ((ret = INSERT_FILT("hflip", null, pgraph, ref filt_dst)) < 0)
			                                       goto fail;          
                                                  if ((ret = INSERT_FILT("vflip", null, pgraph, ref filt_dst))<0)
                                                      goto fail;
		                                    }
		                                    else if (String.Compare("270", entry.value) == 0)
                                            {
                                                if ((ret = INSERT_FILT("transpose", "cclock", pgraph, ref filt_dst)) < 0)
                                                {
                                                    goto fail;
                                                }
                                            }
		                                    else
                                            {
                                                // A tag such as "45" becomes the expression
                                                // "45*PI/180".
                                                string rotate_buf = string.Format("{0}*PI/180", entry.value);
                                                if ((ret = INSERT_FILT("rotate", rotate_buf, pgraph, ref filt_dst)) < 0)
                                                    goto fail;
                                            }
		                                }

                                        
                                    }
                                }
                            }
                            // Short-circuit logic: with do_deinterlace at 0 both filters are
                            // skipped. Otherwise idet and then yadif must both be inserted; if
                            // either fails, ret stays negative and the rest of the chain is not
                            // built.
                            if ((do_deinterlace == 0) ||
                                (((ret = INSERT_FILT("idet", "",  pgraph,ref filt_dst)) >= 0) &&
				                ((ret = INSERT_FILT("yadif","deint=interlaced:mode=1", pgraph, ref filt_dst)) >= 0)))
                            {
                                // Subtitles are burned in only when sub_info is given, its temp
                                // file exists and a subtitle type is set.
                                if(sub_info !=null && File.Exists(sub_info.sub_temp_path) && !string.IsNullOrEmpty(sub_info.subtitles_type))
                                {
                                    // We may get the subtitle all merged into the video, so scale down if needed
                                    if (sub_info.sub_embedded_text)
                                    {
                                        // Font size follows the output width, e.g. 1920/40 = 48,
                                        // with 20 as the floor.
                                        int scale = playtask.out_reso_w / 40;

                                        if (scale < 20)//give the subtitle a minium size.
                                        {
                                            scale = 20;
                                        }
                                        sub_info.subtitle_params.pFontSize = "" + scale;
                                    }

                                    // The path is escaped for the filter option syntax, where ':'
                                    // separates options and '\' escapes characters. For example,
                                    // C:\s\a.srt becomes C\:\\s\\a.srt. A failure is logged and
                                    // reported, but ret is then overwritten by
                                    // configure_filtergraph, so the graph build carries on.
                                    ret = AVUtil.init_ass_new2(pgraph, sub_info.subtitles_type, sub_info.sub_temp_path.Replace("\\", @"\\").Replace(":", @"\:"), ref sub_info.subtitle_params, ref filt_dst,0, 0, 1);
                                    if (ret < 0)
                                    {
                                        Log.E("init_ass_new2 error");
                                        if(VideoConvertErrorEvent!=null)
                                        {
                                            VideoConvertErrorEvent(new ErrorData() { error = "subtitle error!" }, null);
                                        }
                                    }
                                }
                                
                                // The endpoints are stored in is1 only when the final
                                // configuration succeeds.
                                if ((ret = this.configure_filtergraph(pgraph, vfilters, source_ctx, filt_dst)) >= 0)
                                {
                                    is1.in_video_filter = source_ctx;
                                    is1.out_video_filter = sink_ctx;
		                        }
                            }
                        }
                    }
                }
            }
            // Only the rotation branches jump here. Every other failure reaches this return by
            // falling out of the nested ifs.
            fail:
	        return ret;

        }

        /// <summary>
        /// Connects source_ctx to sink_ctx in pgraph. If filtergraph text is given, the text is
        /// parsed between an "in" label bound to the source and an "out" label bound to the sink.
        /// Otherwise the two are linked directly. It then moves the new filters to the front of the
        /// graph's list and configures the graph, returning the last status.
        /// </summary>
        int configure_filtergraph(IntPtr pgraph,string filtergraph, IntPtr source_ctx, IntPtr sink_ctx) {
            int ret = 0;
            AVFilterGraph cgraph = (AVFilterGraph)Marshal.PtrToStructure(pgraph, typeof(AVFilterGraph)); ;
            // The filter count before parsing. Any filters past this index were added by the parse
            // or link.
            int orignbFilters = (int)cgraph.nb_filters;
            IntPtr p_inputs = IntPtr.Zero;
            IntPtr p_outputs = IntPtr.Zero;

            if(!string.IsNullOrEmpty(filtergraph))
	        {
                p_inputs = AVFilterDll.avfilter_inout_alloc();
                p_outputs = AVFilterDll.avfilter_inout_alloc();

                // If either allocation fails, the result is ENOMEM and both lists are released at
                // unlink.
                if (p_inputs == IntPtr.Zero || p_outputs == IntPtr.Zero)
                {
			        ret = AVError.ENOMEM;
                    goto unlink;
                }

                // Each AVFilterInOut is read as a managed copy, edited, and written back with
                // StructureToPtr. Without the write-back, the native lists would keep their
                // defaults.
                AVFilterInOut inoutc = (AVFilterInOut)Marshal.PtrToStructure(p_inputs, typeof(AVFilterInOut));
                AVFilterInOut outoutc = (AVFilterInOut)Marshal.PtrToStructure(p_outputs, typeof(AVFilterInOut));

                inoutc.name = AVUtil.av_strdup("in");
                inoutc.filter_ctx = source_ctx;
                inoutc.pad_idx = 0;
                inoutc.next = IntPtr.Zero;
                Marshal.StructureToPtr(inoutc, p_inputs, true);

                outoutc.name = AVUtil.av_strdup("out");
                outoutc.filter_ctx = sink_ctx;
                outoutc.pad_idx = 0;
                outoutc.next = IntPtr.Zero;
                Marshal.StructureToPtr(outoutc, p_outputs, true);
                byte[] bytes = Encoding.UTF8.GetBytes(filtergraph);

                // The parse takes both lists by ref and can change which nodes they point to.
                // Whatever is left in them is freed at unlink.
                if((ret = AVFilterDll.avfilter_graph_parse_ptr(pgraph, bytes, ref p_outputs, ref p_inputs, IntPtr.Zero)) < 0)
                {
                    goto unlink;
                }
	        }
            else
            {
                if((ret = AVFilterDll.avfilter_link(source_ctx, 0, sink_ctx, 0))<0)
                {
                    goto unlink;
                }
            }
            // Read again because the parse or link added filters, which changes nb_filters and the
            // filters array.
            cgraph = (AVFilterGraph)Marshal.PtrToStructure(pgraph,typeof(AVFilterGraph));
            /* Reorder the filters to ensure that inputs of the custom filters are merged first */
	        if (cgraph.nb_filters > 0) 
            {
                IntPtr[] ptrarray = new IntPtr[cgraph.nb_filters];
                Marshal.Copy(cgraph.filters, ptrarray, 0, (int)cgraph.nb_filters);
                // Swaps each new filter into the front slots. For example, with 5 old filters
                // [A,B,C,D,E] and 2 new [X,Y], the list becomes [X,Y,C,D,E,A,B].
                for (int i = 0; i < cgraph.nb_filters - orignbFilters; i++)
                {
                    AVUtil.FFSWAP(ref ptrarray[i], ref ptrarray[i + orignbFilters]);
                }
                // Writes the reordered pointers back into the native array, using the pointer size
                // as the stride.
                for (int i = 0; i < cgraph.nb_filters; i++)
                {
                    Marshal.WriteIntPtr(cgraph.filters, i * IntPtr.Size, ptrarray[i]);
                }
                Marshal.StructureToPtr(cgraph,pgraph,true);
            }

            // Runs on both the parsed and the directly linked path. Its result is the value
            // returned when no earlier step failed.
            ret = AVFilterDll.avfilter_graph_config(pgraph, IntPtr.Zero);

            // Every path ends here, so both inout lists are released whether or not the parse
            // succeeded.
            unlink:
	                AVFilterDll.avfilter_inout_free(ref p_inputs);
                    AVFilterDll.avfilter_inout_free(ref p_outputs);
	        return ret;
        }



        /// <summary>
        /// The subtitle decoding loop; it fills subpq. It waits while paused and reads a packet. A
        /// flush marker resets the decoder. Otherwise it waits for a free slot, decodes into the
        /// slot at subpq_windex, rewrites bitmap palettes as YUVA and publishes the slot. It ends
        /// when packet_queue_get fails or an abort is seen.
        /// </summary>
        int subtitle_thread(object arg)
        {
            VideoState is1 = g_is;

            SubPicture sp;
            AVPacket pkt1 = new AVPacket();
            int got_subtitle = 0;
            double pts;

            SerialClass serial_ptr = new SerialClass();

            int i, j;
            int r = 0, g = 0, b = 0, y, u, v, a = 0;

            while (true)
            {
                // While paused it polls every 10 ms instead of waiting on a condition.
                // abort_request ends the wait.
                while (is1.paused!=0 && is1.subtitleq.abort_request==0)
                {
                    SDL.SDL_Delay(10);
                }
                // A negative result from packet_queue_get ends the loop and the thread.
                if (packet_queue_get(ref is1.subtitleq, ref pkt1, 1, serial_ptr) < 0)
                {
                    break;
                }
                else if (pkt1.data == flush_pkt.data)
                {
                    // The flush marker is recognised by sharing flush_pkt's data pointer. The
                    // decoder's buffers are reset and the marker itself is not decoded.
                    AVCodecDll.avcodec_flush_buffers(is1.subtitle_codectxt);
                    continue;
                }
                SDL.SDL_LockMutex(is1.subpq_mutex);
                // The ring holds six entries; the writer waits for the reader to free one.
                // SUBPICTURE_QUEUE_SIZE must match the length of subpq.
                while (is1.subpq_size >= SUBPICTURE_QUEUE_SIZE && is1.subtitleq.abort_request == 0)
                {
                    // SDL_CondWait releases subpq_mutex while it waits and takes it again before
                    // returning, so the size check is repeated under the lock.
                    SDL.SDL_CondWait(is1.subpq_cond, is1.subpq_mutex);
                }
                SDL.SDL_UnlockMutex(is1.subpq_mutex);

                if (is1.subtitleq.abort_request != 0)
                {
                    return 0;
                }
                // SubPicture is a class, so decoding into sp writes straight into the ring slot.
                sp = is1.subpq[is1.subpq_windex];
                /* NOTE: ipts is the PTS of the _first_ picture beginning in
	           this packet, if any */
                pts = 0;
                // long.MinValue is FFmpeg's "no timestamp" value. Otherwise the pts is converted
                // to seconds; for example, time base 1/1000 and pts 5000 give 5.0.
                if (pkt1.pts != long.MinValue)
                {
                    pts = AVUtil.av_q2d(is1.subtitle_st.time_base) * pkt1.pts;
                }


                AVCodecDll.avcodec_decode_subtitle2(is1.subtitle_codectxt, out sp.sub, ref got_subtitle, ref pkt1);

                // AVSubtitle format 0 marks bitmap subtitles. A subtitle's own pts is in
                // microseconds, so 2500000 becomes 2.5 seconds and replaces the packet-based
                // value.
                if (got_subtitle!=0 && sp.sub.format == 0)
                {
                    if (sp.sub.pts != long.MinValue)
                    {
                        pts = sp.sub.pts / 1000000D;
                    }
                    sp.pts = pts;
                    sp.serial = serial_ptr.Serial;
                    // Copies the native array of rect pointers. With zero rects the array is empty
                    // and the loop does nothing.
                    IntPtr[] subRects = new IntPtr[sp.sub.num_rects];

                    if(sp.sub.num_rects>0)
                    {
                        Marshal.Copy(sp.sub.rects,subRects,0,(int)sp.sub.num_rects);
                    }
                    AVSubtitleRect ravRec;
                    for(i=0;i<sp.sub.num_rects;i++)
                    {
                        ravRec = (AVSubtitleRect)Marshal.PtrToStructure(subRects[i], typeof(AVSubtitleRect));
                        // The palette of each bitmap rect is at data[1], 4 bytes per colour. Each
                        // entry is converted in place from RGBA to YUVA using the CCIR formulas,
                        // keeping alpha.
                        for (j = 0; j < ravRec.nb_colors; j++)
                        {
                            CommonClass.RGBA_IN(ref r, ref g, ref b, ref a, ravRec.pict.data[1] + j * 4);
                            y = CommonClass.RGB_TO_Y_CCIR(r, g, b);
                            u = CommonClass.RGB_TO_U_CCIR(r, g, b, 0);
                            v = CommonClass.RGB_TO_V_CCIR(r, g, b, 0);
                            CommonClass.YUVA_OUT(ravRec.pict.data[1] + j * 4, y, u, v, a);
                        }
                    }


                    // The write index wraps after the last slot, for example from 5 back to 0.
                    // subpq_size is raised under the mutex only after the slot is complete, so the
                    // reader never sees a half-filled entry.
                    if (++is1.subpq_windex == SUBPICTURE_QUEUE_SIZE)
                        is1.subpq_windex = 0;
                    SDL.SDL_LockMutex(is1.subpq_mutex);
                    is1.subpq_size++;
                    SDL.SDL_UnlockMutex(is1.subpq_mutex);
                }
                else if (got_subtitle!=0)
                {
                    // A decoded subtitle that is not a bitmap is freed at once and its slot is not
                    // published, so the next packet reuses it.
                    AVCodecDll.avsubtitle_free(ref sp.sub);
                }
                // The packet is freed on each decode pass, whether or not a subtitle came out.
                AVCodecDll.av_free_packet(ref pkt1);
            }
            return 0;
        }
        /// <summary>
        /// Draws the audio visualisation into s's rectangle with the SDL renderer. In wave mode it
        /// draws one line per channel. In any other mode it draws one column of a scrolling
        /// spectrum of up to two channels.
        /// </summary>
        private void video_audio_display(VideoState s) 
        {

            int i, i_start, x, y1, y, ys, delay, n, nb_display_channels;
            int ch, channels, h, h2, bgcolor, fgcolor;
            Int64 time_diff;
            int rdft_bits, nb_freq;

            // Finds the smallest power of two that is at least twice the height. For example,
            // height 480 needs 960, so rdft_bits is 10 and nb_freq is 512, giving at least one
            // frequency bin per row.
            for (rdft_bits = 1; (1 << rdft_bits) < 2 * s.height; rdft_bits++)
                ;
            nb_freq = 1 << (rdft_bits - 1);

            /* compute display index : center on currently output samples */
            channels = s.audio_tgt.channels;
            nb_display_channels = channels;
            if (s.paused == 0)
            {
                // The number of samples per channel one draw uses: the width for a waveform, or
                // 2*nb_freq for the spectrum.
                int data_used = s.show_mode == ShowMode.SHOW_MODE_WAVES ? s.width : (2 * nb_freq);
                n = 2 * channels;
                delay = s.audio_write_buf_size;
                // Turns the bytes still waiting to be played into samples per channel, counting 2
                // bytes per sample. For example, 8192 bytes of stereo gives 2048.
                delay /= n;

                /* to be more precise, we take into account the time spent since
                   the last buffer computation */
                if (audio_callback_time!=0)
                {
                    // Subtracts the samples played since the last audio callback; for example,
                    // 10000 microseconds at 48000 Hz is 480 samples.
                    time_diff = AVUtil.av_gettime_relative() - audio_callback_time;
                    delay -= (int)((time_diff * s.audio_tgt.freq) / 1000000);
                }

                // Moves the window back past the data to be shown, with data_used as the smallest
                // allowed delay.
                delay += 2 * data_used;
                if (delay < data_used)
                    delay = data_used;

                // The window start is delay frames behind the write index, wrapped into
                // 0..SAMPLE_ARRAY_SIZE-1 by compute_mod.
                i_start = x = CommonClass.compute_mod(s.sample_array_index - delay * channels, SAMPLE_ARRAY_SIZE);
                if (s.show_mode == ShowMode.SHOW_MODE_WAVES)
                {
                    h = int.MinValue;
                    // To steady the waveform, it searches the last 1000 sample positions, stepping
                    // by frame, for a spot where the samples 4 and 5 frames ahead have opposite
                    // signs (b^c<0). Of those spots it keeps the one with the largest drop from a
                    // to d.
                    for (i = 0; i < 1000; i += channels)
                    {
                        int idx = (SAMPLE_ARRAY_SIZE + x - i) % SAMPLE_ARRAY_SIZE;
                        short a = s.sample_array[idx];
                        short b = s.sample_array[(idx + 4 * channels) % SAMPLE_ARRAY_SIZE];
                        short c = s.sample_array[(idx + 5 * channels) % SAMPLE_ARRAY_SIZE];
                        short d = s.sample_array[(idx + 9 * channels) % SAMPLE_ARRAY_SIZE];
                        int score = a - d;
                        if (h < score && (b ^ c) < 0)
                        {
                            h = score;
                            i_start = idx;
                        }
                    }
                }

                // Saved so a paused redraw uses the same window.
                s.last_i_start = i_start;
            }
            else
            {
                i_start = s.last_i_start;
            }
            SDL.SDL_SetRenderDrawColor(sdlRender, 0, 0, 0, 255);
            if (s.show_mode == ShowMode.SHOW_MODE_WAVES)
            {
                fill_rectangle(s.xleft, s.ytop, s.width, s.height, 0);
                SDL.SDL_SetRenderDrawColor(sdlRender, 255, 255, 255, 255);
                // Each channel gets an equal band; h2 is 9/20 of the band, so a band of 200 pixels
                // allows a swing of 90.
                h = s.height / nb_display_channels;
                /* graph height / 2 */
                h2 = (h * 9) / 20;
                for (ch = 0; ch < nb_display_channels; ch++)
                {
                    i = i_start + ch;
                    y1 = s.ytop + ch * h + (h / 2); /* position of center line */
                    SDL.SDL_Point[] points = new SDL.SDL_Point[s.width];
                    for (x = 0; x < s.width; x++)
                    {
                        // Scales a 16-bit sample to at most h2 and takes its absolute value, so
                        // the trace stays above the centre line. For example, -16384 with h2 90
                        // gives 45.
                        y = (s.sample_array[i] * h2) >> 15;
                        if (y < 0)
                        {
                            y = -y;
                        }
                        ys = y1 - y;
                        points[x] = new SDL.SDL_Point() 
                        { 
                            x = s.xleft + x,
                            y = ys
                        };

                        // Steps by the channel count to stay on this channel in the interleaved
                        // buffer, wrapping at the end.
                        i += channels;
                        if (i >= SAMPLE_ARRAY_SIZE)
                            i -= SAMPLE_ARRAY_SIZE;
                    }
                    SDL.SDL_RenderDrawLines(sdlRender,points,s.width);
                }

                SDL.SDL_SetRenderDrawColor(sdlRender, 0, 0, 255, 255);

                // Blue one-pixel lines separate the channel bands.
                for (ch = 1; ch < nb_display_channels; ch++)
                {
                    y = s.ytop + ch * h;
                    fill_rectangle(s.xleft, y, s.width, 1, 0);
                }
                SDL.SDL_RenderPresent(sdlRender);
            }
            else
            {
                // The spectrum shows at most two channels, since data has two slots and rdft_data
                // is sized for two.
                nb_display_channels = CommonClass.FFMIN<int>(nb_display_channels, 2); 
                if (rdft_bits != s.rdft_bits)
                {
                    AVCodecDll.av_rdft_end(s.rdft);
                    AVUtil.av_free(s.rdft_data);
                    s.rdft = AVCodecDll.av_rdft_init(rdft_bits, RDFTransformType.DFT_R2C);
                    s.rdft_bits = rdft_bits;
                    // nb_freq times 4 floats gives 2*nb_freq floats for each of two channels.
                    s.rdft_data = AVUtil.av_malloc_array((uint)nb_freq, 4 * sizeof(float));
                }
                IntPtr[] data = new IntPtr[2];
                {
                    for (ch = 0; ch < nb_display_channels; ch++)
                    {
                        // Channel ch uses floats 2*nb_freq*ch up to 2*nb_freq*(ch+1) of rdft_data.
                        data[ch] = s.rdft_data + 2 * nb_freq * ch * sizeof(float);
                        float[] fdata = new float[2*nb_freq];
                        i = i_start + ch;
                        for (x = 0; x < 2 * nb_freq; x++)
                        {
                            // ww runs from -1 to just under 1 across the window, so the weight
                            // 1-ww*ww is 0 at the first sample and 1 in the middle, which softens
                            // the edges before the transform.
                            double ww = (x - nb_freq) * (1.0 / nb_freq);
                            fdata[x] = (float)(s.sample_array[i] * (1.0 - ww * ww));
                            i += channels;
                            if (i >= SAMPLE_ARRAY_SIZE)
                                i -= SAMPLE_ARRAY_SIZE;
                        }

                        // Samples are copied to native memory and transformed in place there.
                        Marshal.Copy(fdata, 0, data[ch], fdata.Length);
                        AVCodecDll.av_rdft_calc(s.rdft, data[ch]);

                    }
                    float[] data1 = new float[2 * nb_freq];
                    Marshal.Copy(data[0], data1, 0, data1.Length);
                    float[] data2 = new float[2 * nb_freq];
                    // In mono, data2 stays zero and a2 is set to a1 below.
                    if (nb_display_channels == 2)
                        Marshal.Copy(data[1], data2, 0, data2.Length);

                    /* Draw the power for each frequency */
                    for (y = 0; y < s.height; y++)
                    {
                        double w = 1 / Math.Sqrt(nb_freq);
                        // Each row y uses the real and imaginary pair at 2*y and 2*y+1. The
                        // magnitude is scaled, square-rooted twice and clipped to 255, and the row
                        // is drawn from the bottom up with red for the first channel, green for
                        // the second and blue for their mean.
                        int a1 = (int)Math.Sqrt(w * Math.Sqrt(data1[2 * y + 0] * data1[2 * y + 0] + data1[2 * y + 1] * data1[2 * y + 1]));
                        int a2 = (nb_display_channels == 2) ? (int)Math.Sqrt(w * Math.Sqrt(data2[2 * y + 0] * data2[2 * y + 0] + data2[2 * y + 1] * data2[2 * y + 1])) : a1;
                        a1 = CommonClass.FFMIN<int>(a1,255);
                        a2 = CommonClass.FFMIN<int>(a2,255);
                        SDL.SDL_SetRenderDrawColor(sdlRender, (byte)a1, (byte)a2, (byte)((a1 + a2) / 2), 255);
                        fill_rectangle(s.xpos, s.height - y, 1, 1, 0);
                    }
                    SDL.SDL_RenderPresent(sdlRender);

                    // Advances only while playing, so a paused spectrum redraws the same column.
                    if (s.paused == 0)
                        s.xpos++;
                    if (s.xpos >= s.width)
                        s.xpos = s.xleft;
                }
            }
        }
        #region Option
        /// <summary>
        /// Builds the option table only on the first call; later calls return at once. Each entry
        /// either calls a handler (func_arg), names a target variable (dst_ptr), or names a field
        /// by string (off), and flags mark whether it takes an argument and of what kind.
        /// </summary>
        public void InitOptions()
        {
            if (options != null)
                return;
            // The table ends with a null entry.
            options = new OptionDef[]{
                 new OptionDef(){ name= "x", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_width }, help = "force displayed width", argname = "width"},
                 new OptionDef(){name= "y", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_height }, help = "force displayed height", argname = "height"},
                 new OptionDef(){name= "s", flags = OptionDef.HAS_ARG | OptionDef.OPT_VIDEO,u = new OptionTarget(){ func_arg = opt_frame_size }, help = "set frame size (WxH or abbreviation)", argname = "size"},
                 new OptionDef(){name= "fs", flags =  OptionDef.OPT_BOOL, u = new OptionTarget(){dst_ptr = is_full_screen}, help = "force full screen"},
                 new OptionDef(){name= "an", flags =   OptionDef.OPT_BOOL, u = new OptionTarget(){ off = "audio_disable" }, help= "disable audio"},
                 new OptionDef(){name =  "vn", flags =  OptionDef.OPT_BOOL, u = new OptionTarget(){ off = "video_disable" }, help = "disable video"},
                 new OptionDef(){name="sn" , flags = OptionDef.OPT_BOOL, u = new OptionTarget(){ off = "subtitle_disable" }, help = "disable subtitling"},
                 new OptionDef(){name = "ast", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){dst_ptr = wanted_stream[(int)AVMediaType.AVMEDIA_TYPE_AUDIO] }, help = "select desired audio stream", argname = "stream_number"},
                 new OptionDef(){ name= "vst", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = wanted_stream[(int)AVMediaType.AVMEDIA_TYPE_VIDEO] }, help = "select desired video stream", argname = "stream_number"},
                 new OptionDef(){ name = "sst", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = wanted_stream[(int)AVMediaType.AVMEDIA_TYPE_SUBTITLE] }, help = "select desired subtitle stream", argname = "stream_number"},
                 new OptionDef(){ name = "ss", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_seek }, help = "seek to a given position in seconds", argname = "pos"},
                 new OptionDef(){ name= "t", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_duration }, help = "play  \"duration\" seconds of audio/video", argname = "duration"},
                 new OptionDef(){ name= "bytes", flags = OptionDef.HAS_ARG | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = seek_by_bytes }, help = "seek by bytes 0=off 1=on -1=auto", argname = "val"},
                 new OptionDef(){ name = "nodisp", flags = OptionDef.OPT_BOOL, u = new OptionTarget(){dst_ptr = display_disable }, help = "disable graphical display"},
                 new OptionDef(){ name= "f", flags =  OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_format }, help = "set pixel format", argname = "fmt"},
                 new OptionDef(){ name =  "pix_fmt", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_VIDEO, u = new OptionTarget(){ func_arg = opt_frame_pix_fmt }, help = "set pixel format", argname = "format"},
                 new OptionDef(){ name = "stats", flags =  OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){dst_ptr = show_status }, help = "show status", argname = ""},
                 new OptionDef(){ name= "bug", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = workaround_bugs }, help = "workaround bugs", argname = ""},
                 new OptionDef(){ name = "fast", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ dst_ptr = fast }, help = "non spec compliant optimizations", argname = ""},
                 new OptionDef(){ name = "genpts", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ dst_ptr = genpts }, help = "generate pts", argname = ""},
                 new OptionDef(){ name = "drp", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = decoder_reorder_pts }, help = "let decoder reorder pts 0=off 1=on -1=auto", argname = ""},
                 new OptionDef(){ name = "lowres", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = lowres }, help = "", argname = ""},
                 new OptionDef(){ name = "sync", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT, u = new OptionTarget(){ func_arg = opt_sync}, help = "set audio-video sync. type (type=audio/video/ext)", argname = "type"},
                 new OptionDef(){ name = "autoexit", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ dst_ptr = autoexit }, help = "exit at the end", argname = ""},
                 new OptionDef(){ name = "exitonkeydown", flags =  OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ dst_ptr = exit_on_keydown }, help = "exit on key down", argname = ""},
                 new OptionDef(){ name="exitonmousedown", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT , u =new OptionTarget(){ dst_ptr =  exit_on_mousedown }, help = "exit on mouse down", argname = ""},
                 new OptionDef(){ name =  "loop", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_INT, u = new OptionTarget(){ off = "loop" }, help = "set number of times the playback shall be looped", argname = "loop count"},
                 new OptionDef(){ name= "framedrop", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ dst_ptr = framedrop}, help = "drop frames when cpu is too slow", argname = ""},
                 new OptionDef(){ name = "infbuf", flags = OptionDef.OPT_BOOL | OptionDef.OPT_EXPERT, u = new OptionTarget(){ off = "infinite_buffer" }, help = "don't limit the input buffer size (useful with realtime streams)", argname = ""},
                 new OptionDef(){ name="window_title", flags = OptionDef.HAS_ARG | OptionDef.OPT_STRING, u = new OptionTarget(){ dst_ptr =  window_title }, help = "set window title", argname = "window title"},
                 new OptionDef(){ name = "vf", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT, u = new OptionTarget(){ func_arg = opt_add_vfilter }, help = "set video filters", argname = "filter_graph"},
                 new OptionDef(){ name="af", flags =  OptionDef.HAS_ARG | OptionDef.OPT_STRING, u = new OptionTarget(){ dst_ptr = afilters }, help = "set audio filters", argname = "filter_graph"},
                 new OptionDef(){ name= "rdftspeed", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_AUDIO | OptionDef.OPT_INT, u = new OptionTarget(){ dst_ptr = rdftspeed }, help = "rdft speed", argname = "msecs"},
                 new OptionDef(){ name="showmode", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_show_mode }, help = "select show mode (0 = video, 1 = waves, 2 = RDFT)", argname = "mode"},
                 new OptionDef(){name =  "default", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_VIDEO | OptionDef.OPT_AUDIO, u = new OptionTarget(){ func_arg = opt_default }, help = "generic catch all option", argname = ""},
                 new OptionDef(){name= "i", flags = OptionDef.OPT_BOOL, u = new OptionTarget(){dst_ptr = dummy}, help = "read specified file", argname = "input_file"},
                 new OptionDef(){ name = "codec", flags = OptionDef.HAS_ARG, u = new OptionTarget(){ func_arg = opt_codec }, help = "force decoder", argname = "decoder_name"},
                 new OptionDef(){ name= "acodec", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_STRING, u = new OptionTarget(){ dst_ptr = audio_codec_name }, help = "force audio decoder", argname = "decoder_name"},
                 new OptionDef(){ name = "scodec", flags =  OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_STRING, u = new OptionTarget(){ dst_ptr = subtitle_codec_name }, help = "force subtitle decoder", argname = "decoder_name"},
                 new OptionDef(){name = "vcodec", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_STRING, u = new OptionTarget(){ dst_ptr = video_codec_name}, help = "force video decoder", argname = "decoder_name"},
                 new OptionDef(){name = "autorotate", flags = OptionDef.OPT_BOOL, u = new OptionTarget(){ dst_ptr = autorotate }, help = "automatically rotate video", argname = ""},
                 null
            };
        }

        #endregion

        #endregion
    }
}

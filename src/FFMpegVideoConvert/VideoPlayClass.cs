/*
 * Plays a media file into a WinForms PictureBox through SDL and FFmpeg. Open checks the input and
 * starts VideoPlay on a background task. init_source then parses command-line style options into
 * this object's fields, initializes SDL and the codec lock manager, opens the stream into g_is,
 * and blocks in the event loop. The public control methods (pause, seek, full screen, resize,
 * step, set_parameters) act only by stashing a value in a field and pushing a synthetic SDL event,
 * so the change takes effect on the thread that pumps SDL events. The clock helpers keep each
 * timeline as a drift from wall time, invalidated by serial numbers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    public partial class VideoPlayClass : BaseClass
    {
        public const int CONFIG_AVFILTER = 1;

        /// <summary>
        /// Equals 10,485,760; init_source compares both the task's overall bitrate and its video
        /// bitrate against it.
        /// </summary>
        public const int MAX_BIT_RATE = 1024 * 1024 * 10;

        /// <summary>
        /// An instance field rather than a constant, so init_source can assign it; reset_values
        /// does not touch it.
        /// </summary>
        public int MAX_QUEUE_SIZE = 50 * 1024 * 1024;
        public const int MIN_FRAMES = 5;

        public const int SDL_AUDIO_MIN_BUFFER_SIZE = 512;

        public const int SDL_AUDIO_MAX_CALLBACKS_PER_SEC = 30;

        public const double AV_SYNC_THRESHOLD_MIN = 0.04;

        public const double AV_SYNC_THRESHOLD_MAX = 0.1;

        public const double AV_SYNC_FRAMEDUP_THRESHOLD = 0.1;

        /// <summary>
        /// Measured in seconds, like every clock value here: sync_clock_to_slave snaps a clock to
        /// its slave only when they differ by more than this.
        /// </summary>
        public const double AV_NOSYNC_THRESHOLD = 10.0;

        public const int SAMPLE_CORRECTION_PERCENT_MAX = 10;

        /// <summary>
        /// check_external_clock_speed keeps the external clock's speed within this range and moves
        /// it by EXTERNAL_CLOCK_SPEED_STEP on each call.
        /// </summary>
        public const double EXTERNAL_CLOCK_SPEED_MIN = 0.900;

        public const double EXTERNAL_CLOCK_SPEED_MAX = 1.010;

        public const double EXTERNAL_CLOCK_SPEED_STEP = 0.001;

        public const int AUDIO_DIFF_AVG_NB = 20;

        public const double REFRESH_RATE = 0.01;

        public const int SAMPLE_ARRAY_SIZE = 8 * 65536;

        public const int CURSOR_HIDE_DELAY = 1000000;

        public const int VIDEO_PICTURE_QUEUE_SIZE = 3;

        public const int SUBPICTURE_QUEUE_SIZE = 6;

        /// <summary>
        /// Custom SDL event codes are offsets from SDL_USEREVENT. Seek_Bar pushes FF_SEEK_BAR_EVENT
        /// and set_parameters pushes FFPLAY_SET_PARAMETERS, with their payloads carried in fields
        /// instead of in the event.
        /// </summary>
        public const SDL.SDL_EventType FF_ALLOC_EVENT = SDL.SDL_EventType.SDL_USEREVENT;
        public const SDL.SDL_EventType FF_QUIT_EVENT = SDL.SDL_EventType.SDL_USEREVENT + 2;
        public const SDL.SDL_EventType FF_SEEK_BAR_EVENT = SDL.SDL_EventType.SDL_USEREVENT + 3;
        public const SDL.SDL_EventType FFPLAY_SET_PARAMETERS = SDL.SDL_EventType.SDL_USEREVENT + 4;
        const int BPP = 1;
        #region Members
        public event VideoConvertProgressEventHandler VideoPlayProgressEvent;
        public event EventHandler PlayerCloseEvent;
        public event VideoConvertErrorEventHandler VideoConvertErrorEvent;

        private long sws_flags = Defines.SWS_BICUBIC;
        public IntPtr file_iformat = IntPtr.Zero;
        double seek_bar_pos = 0;
        int volume_bar_pos = 0;
        public int exit_remark = 0;
        public string input_filename;
        string window_title;
        int default_width = 640;
        int default_height = 480;
        int fs_screen_width = 0;
        int fs_screen_height = 0;
        int screen_width = 0;
        int screen_height = 0;
        public int video_disable = 0;
        public int audio_disable = 0;
        public int subtitle_disable = 0;
        int[] wanted_stream = { -1, -1, 0, -1, 0 };
        int seek_by_bytes = -1;
        public int display_disable = 0;
        int show_status = 1;
        public AV_SYNC av_sync_type = AV_SYNC.AV_SYNC_AUDIO_MASTER;
        /// <summary>
        /// long.MinValue means no start position was given; opt_seek and reset_values both restore
        /// this sentinel, and duration uses the same convention.
        /// </summary>
        public long start_time = long.MinValue;
        long duration = long.MinValue;
        int workaround_bugs = 1;
        int fast = 0;
        int genpts = 0;
        int lowres = 0;
        int decoder_reorder_pts = -1;
        int autoexit = 0;
        public int exit_on_keydown = 0;
        int exit_on_mousedown = 0;
        public int loop = 1;
        int framedrop = -1;
        ShowMode show_mode = ShowMode.SHOW_MODE_NONE;
        public int infinite_buffer = -1;
        string audio_codec_name = null;
        string subtitle_codec_name = null;
        string video_codec_name = null;
        double rdftspeed = 0.02;
        long cursor_last_shown = 0;
        int cursor_hidden = 0;
        List<string> vfilters_list = null;
        int nb_vfilters = 0;
        public string afilters = "";
        int autorotate = 0;
        #endregion

        #region  Member variables
        object lockobj = new object();                                    //对象锁
        object sub_lock = new object();                                    //对象锁
        public bool is_full_screen = false;
        #endregion

        IntPtr sdlscreen = IntPtr.Zero;
        IntPtr sdlRender = IntPtr.Zero;
        public long audio_callback_time = 0;
        /// <summary>
        /// Initialized in init_source with a data buffer the size of an AVPacket, before any stream
        /// is opened.
        /// </summary>
        AVPacket flush_pkt;
        int dummy = 0;
        /// <summary>
        /// The active playback state. init_source assigns it before stream_open, so
        /// decode_interrupt_cb and the control methods can reach the session while it is still
        /// opening.
        /// </summary>
        VideoState g_is = null;
        PictureBox picBox = null;
        /// <summary>
        /// The native callbacks are held in fields so that the delegates stay reachable for as long
        /// as SDL or FFmpeg may call them.
        /// </summary>
        SDL.SDL_AudioCallback audiocallback = null;
        AVCodecDll.LockManagerCallback lockcallback = null;
        ConvertTask playtask = null;
        ConvertTask temptask = null;
        string error = null;
        AVSampleFormat[] sample_fmts = new AVSampleFormat[] { AVSampleFormat.AV_SAMPLE_FMT_S16, AVSampleFormat.AV_SAMPLE_FMT_NONE };
        AVPixelFormat[] pix_fmts = new AVPixelFormat[] { AVPixelFormat.AV_PIX_FMT_YUV420P, AVPixelFormat.AV_PIX_FMT_NONE };
        string utf8FilePath = null;
        int do_deinterlace = 0;
        bool _sdl_init_done = false;
        /// <summary>
        /// Becomes true only after stream_open succeeds, just before the event loop starts; until
        /// then set_parameters queues nothing and returns false.
        /// </summary>
        public bool sdl_init_done
        {
            get
            {
                return _sdl_init_done;
            }
            private set
            {
                this._sdl_init_done = value;
            }
        }
        private bool berror = false;
        bool bplaysuccess = false;
        private PlayState _playState = PlayState.UnInitialize;
        /// <summary>
        /// Changed by Open, Play and Pause, and reset to UnInitialize by reset_values. Play and
        /// Pause use it to decide which transitions they allow.
        /// </summary>
        public PlayState PPlayState
        {
            get
            {
                return _playState;
            }
            private set
            {
                this._playState = value;
            }
        }

        int out_reso_h = 0;
        int out_reso_w = 0;
        int reso_h = 0;
        int reso_w = 0;
        Rectangle clip_rect;
        string aspect_ratio = null;
        bool bpause_after_finish = false;

        bool bavs = false;
        bool bpause_afterinit = false;
        public bool bass = false;

        private double last_time = 0;
        private int timer = 0;

        bool quit = false;
        bool bquit = false;

        bool finish = false;

        bool play_image = false;
        int over_subtitle = 0;

        OptionDef[] options = null;

        /// <summary>
        /// Returns the option and session fields to their defaults for a new session. It writes
        /// _playState directly, bypassing the private setter. MAX_QUEUE_SIZE, flush_pkt, clip_rect
        /// and _sdl_init_done are not reset here.
        /// </summary>
        private void reset_values()
        {
            seek_bar_pos = 0;
            volume_bar_pos = 0;
            exit_remark = 0;
            file_iformat = IntPtr.Zero;
            input_filename = null;
            fs_screen_width = 0;
            fs_screen_height = 0;
            default_width = 640;
            default_height = 480;
            screen_width = 0;
            screen_height = 0;
            video_disable = 0;
            audio_disable = 0;
            subtitle_disable = 0;
            wanted_stream = new int[] { -1, -1, 0, -1, 0 };
            seek_by_bytes = -1;
            display_disable = 0;
            show_status = 1;
            av_sync_type = AV_SYNC.AV_SYNC_AUDIO_MASTER;
            start_time = long.MinValue;
            duration = long.MinValue;
            workaround_bugs = 1;
            fast = 0;
            genpts = 0;
            lowres = 0;
            decoder_reorder_pts = -1;
            autoexit = 0;
            exit_on_keydown = 0;
            exit_on_mousedown = 0;
            loop = 1;
            framedrop = -1;
            show_mode = ShowMode.SHOW_MODE_NONE;
            infinite_buffer = -1;
            audio_codec_name = null;
            subtitle_codec_name = null;
            video_codec_name = null;
            rdftspeed = 0.02;
            cursor_last_shown = 0;
            cursor_hidden = 0;
            vfilters_list = null;
            nb_vfilters = 0;
            afilters = "";
            is_full_screen = false;
            audio_callback_time = 0;
            dummy = 0;
            g_is = null;
            picBox = null;
            audiocallback = null;
            lockcallback = null;
            sdlscreen = IntPtr.Zero;
            sdlRender = IntPtr.Zero;
            playtask = null;
            temptask = null;
            error = null;
            sample_fmts = new AVSampleFormat[] { AVSampleFormat.AV_SAMPLE_FMT_S16, AVSampleFormat.AV_SAMPLE_FMT_NONE };
            pix_fmts = new AVPixelFormat[] { AVPixelFormat.AV_PIX_FMT_YUV420P, AVPixelFormat.AV_PIX_FMT_NONE };
            utf8FilePath = null;
            do_deinterlace = 0;
            berror = false;
            bplaysuccess = false;
            _playState = PlayState.UnInitialize;
            out_reso_h = 0;
            out_reso_w = 0;
            reso_h = 0;
            reso_w = 0;
            aspect_ratio = null;
            bpause_after_finish = false;
            bavs = false;
            bpause_afterinit = false;
            bass = false;
            last_time = 0;
            timer = 0;
            quit = false;
            bquit = false;
            finish = false;
            play_image = false;
            over_subtitle = 0;
            incr = 0;
            options = null;
        }

        /// <summary>
        /// temptask is assigned before the event is pushed, so the task is already in place when
        /// the event is read. GetCurrentAspect reads from the same field.
        /// </summary>
        public bool set_parameters(ConvertTask task)
        {
            if (sdl_init_done)
            {
                SDL.SDL_Event event_ = new SDL.SDL_Event();
                event_.type = VideoPlayClass.FFPLAY_SET_PARAMETERS;
                temptask = task;
                SDL.SDL_PushEvent(ref event_);
            }
            return sdl_init_done;
        }

        /// <summary>
        /// Returns 0 when no task has been stored yet, either by init_source or by set_parameters.
        /// </summary>
        public double GetCurrentAspect()
        {
            return temptask == null ? 0 : temptask.in_aspect_ratio;
        }
        //播放/暂停
        public void play_pause(uint bpause)
        {
            // Simulates a 'p' key press and carries bpause in the keysym's unicode field; Pause
            // passes 1.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = SDL.SDL_EventType.SDL_KEYDOWN;
            event_.key.keysym.sym = SDL.SDL_Keycode.SDLK_p;
            event_.key.keysym.unicode = bpause;
            SDL.SDL_PushEvent(ref event_);
        }
        //关闭
        public void Quit()
        {
            // Tears down g_is with exit code 0; Stop calls this after Pause.
            do_exit(g_is, 0);
        }
        //进度
        public void Seek_Bar(double pos)
        {
            // The position travels in seek_bar_pos rather than in the event, so it must be written
            // before the push.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = VideoPlayClass.FF_SEEK_BAR_EVENT;
            this.seek_bar_pos = pos;
            SDL.SDL_PushEvent(ref event_);
        }
        //全屏
        public void play_fullcreen()
        {
            // Simulates an 'f' key press instead of resizing the window directly.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = SDL.SDL_EventType.SDL_KEYDOWN;
            event_.key.keysym.sym = SDL.SDL_Keycode.SDLK_f;
            SDL.SDL_PushEvent(ref event_);
        }
        //窗口大小重置
        public void play_resize(int width, int height)
        {
            // Synthesizes a window resized event, with width in data1 and height in data2.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = SDL.SDL_EventType.SDL_WINDOWEVENT;
            event_.window.windowEvent = SDL.SDL_WindowEventID.SDL_WINDOWEVENT_RESIZED;
            event_.window.data1 = width;
            event_.window.data2 = height;

            SDL.SDL_PushEvent(ref event_);
        }
        //音量调整：0-100
        public void audio_volume(int pos)
        {
            // Maps a 0–100 scale onto 0–128; for example, pos 50 gives (int)(0.5 × 128) = 64 and
            // pos 100 gives 128. volume_bar_pos receives the result.
            int volume_level = (int)(pos / 100.0 * 128);
            if (volume_level < 0)
                volume_level = 0;
            else if (volume_level > 128)
                volume_level = 128;
            this.volume_bar_pos = (int)(pos / 100.0 * 128);
        }
        /// <summary>
        /// The seek step for the next arrow-key event. forward_backward_video stores the signed
        /// amount here before pushing the key.
        /// </summary>
        double incr = 0;
        /// <summary>
        /// 视频快进快退，可正负表示快进快退
        /// </summary>
        /// <param name="duration">快进快退时长</param>
        public void forward_backward_video(int duration)
        {
            // A positive duration sends the Right arrow key and any other value sends Left; the
            // signed amount travels in incr. The parameter hides the duration field inside this
            // method.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = SDL.SDL_EventType.SDL_KEYDOWN;
            if (duration > 0)
                event_.key.keysym.sym = SDL.SDL_Keycode.SDLK_RIGHT;
            else
                event_.key.keysym.sym = SDL.SDL_Keycode.SDLK_LEFT;
            this.incr = duration;
            SDL.SDL_PushEvent(ref event_);
        }
        //步进，只对暂停生效
        public void step_to_next_frame()
        {
            // Simulates an 's' key press.
            SDL.SDL_Event event_ = new SDL.SDL_Event();
            event_.type = SDL.SDL_EventType.SDL_KEYDOWN;
            event_.key.keysym.sym = SDL.SDL_Keycode.SDLK_s;
            SDL.SDL_PushEvent(ref event_);
        }

        #region opt
        /// <summary>
        /// Receives the non-option arguments from parse_options. Only one input is accepted: a
        /// second one is logged and rejected with -1.
        /// </summary>
        int opt_input_file(OptionsContext optctx, string filename)
        {
            if (!string.IsNullOrEmpty(this.input_filename))
            {
                Log.E(string.Format("Argument '{0}' provided as input filename, but '{1}' was already specified.", filename, input_filename));
                return -1;
            }
            // A lone "-" is rewritten to FFmpeg's "pipe:" protocol name.
            if (string.Compare(filename, "-") == 0)
                filename = "pipe:";
            this.input_filename = filename;
            return 0;
        }

        int opt_frame_size(OptionsContext optctx, string opt, string arg)
        {
            return VideoConvert.opt_default(null, "video_size", arg, this);
        }

        int opt_width(OptionsContext optctx, string opt, string arg)
        {
            double num;
            // Accepts integers from 1 to int.MaxValue and stores them truncated to int; a parse
            // failure leaves screen_width unchanged. opt_height does the same for the height.
            if (-1 == VideoConvert.parse_number_or_die(opt, arg, VideoConvert.OPT_INT64, 1, int.MaxValue, out num, null))
                return -1;
            this.screen_width = (int)num;
            return 0;
        }

        int opt_height(OptionsContext optctx, string opt, string arg)
        {
            double num;
            if (-1 == VideoConvert.parse_number_or_die(opt, arg, VideoConvert.OPT_INT64, 1, int.MaxValue, out num, null))
                return -1;
            screen_height = (int)num;
            return 0;
        }

        int opt_format(OptionsContext optctx, string opt, string arg)
        {
            // av_find_input_format yields null for an unknown format name, which is reported as
            // EINVAL.
            this.file_iformat = AVFormatDll.av_find_input_format(arg);
            if (this.file_iformat == IntPtr.Zero)
            {
                Log.E(string.Format("Unknown input format: {0}", arg));
                return Defines.AVERROR(Defines.EINVAL);
            }
            return 0;
        }

        int opt_frame_pix_fmt(OptionsContext optctx, string opt, string arg)
        {
            return VideoConvert.opt_default(null, "pixel_format", arg, this);
        }

        int opt_default(OptionsContext optctx, string opt, string arg)
        {
            return VideoConvert.opt_default(null, opt, arg, this);
        }

        int opt_sync(OptionsContext optctx, string opt, string arg)
        {
            // Matching is exact and case-sensitive: "audio", "video" or "ext"; anything else
            // returns -1 and keeps the current sync type.
            if (string.Compare(arg, "audio") == 0)
                this.av_sync_type = AV_SYNC.AV_SYNC_AUDIO_MASTER;
            else if (string.Compare(arg, "video") == 0)
                this.av_sync_type = AV_SYNC.AV_SYNC_VIDEO_MASTER;
            else if (string.Compare(arg, "ext") == 0)
                this.av_sync_type = AV_SYNC.AV_SYNC_EXTERNAL_CLOCK;
            else
            {
                Log.E(string.Format("Unknown value for {0}: {1}", opt, arg));
                return -1;
            }
            return 0;
        }

        int opt_seek(OptionsContext optctx, string opt, string arg)
        {
            // The literal text of long.MinValue, "-9223372036854775808", resets start_time to the
            // "unset" sentinel. A parse failure sets start_time to 0 and returns -1.
            if (string.Compare(arg, long.MinValue.ToString(CultureInfo.InvariantCulture)) == 0)
            {
                this.start_time = long.MinValue;
                return 0;
            }
            if (-1 == VideoConvert.parse_time_or_die(opt, arg, 1, out this.start_time, null))
            {
                this.start_time = 0;
                return -1;
            }
            return 0;
        }

        int opt_duration(OptionsContext optctx, string opt, string arg)
        {
            // Follows the same rules as opt_seek, applied to duration.
            if (string.Compare(arg, long.MinValue.ToString(CultureInfo.InvariantCulture)) == 0)
            {
                duration = long.MinValue;
                return 0;
            }
            if (-1 == VideoConvert.parse_time_or_die(opt, arg, 1, out this.duration, null))
            {
                this.duration = 0;
                return -1;
            }
            return 0;
        }

        int opt_show_mode(OptionsContext optctx, string opt, string arg)
        {
            double num;
            // Accepts "video", "waves" or "rdft", or a number from 0 to SHOW_MODE_NB − 1. A failed
            // numeric parse yields -1 cast to ShowMode; the method fails whenever the result
            // equals SHOW_MODE_NONE.
            this.show_mode = (ShowMode)(string.Compare(arg, "video") == 0 ? (int)ShowMode.SHOW_MODE_VIDEO :
                            string.Compare(arg, "waves") == 0 ? (int)ShowMode.SHOW_MODE_WAVES :
                            string.Compare(arg, "rdft") == 0 ? (int)ShowMode.SHOW_MODE_RDFT :
                            -1 == VideoConvert.parse_number_or_die(opt, arg, VideoConvert.OPT_INT, 0, (int)ShowMode.SHOW_MODE_NB - 1, out num, null) ? -1 : (int)num);
            if (this.show_mode == ShowMode.SHOW_MODE_NONE)
            {
                return -1;
            }
            return 0;
        }

        int opt_codec(OptionsContext optctx, string opt, string arg)
        {
            // The option name must carry a media specifier after its first colon; for example,
            // "codec:a" with arg "aac" sets audio_codec_name.
            int idx = opt.IndexOf(":");
            if (idx < 0)
            {
                Log.E(string.Format("No media specifier was specified in '{0}' in option '{1}'", arg, opt));
                return Defines.AVERROR(Defines.EINVAL);
            }
            idx++;
            // Only the first character after the colon is examined, so "codec:v" and "codec:video"
            // both select the video codec.
            switch (opt[idx])
            {
                case 'a':
                    this.audio_codec_name = arg;
                    break;
                case 's':
                    this.subtitle_codec_name = arg;
                    break;
                case 'v':
                    this.video_codec_name = arg;
                    break;
                default:
                    Log.E(string.Format("Invalid media specifier '{0}' in option '{1}'", opt.Substring(idx), opt));
                    return Defines.AVERROR(Defines.EINVAL);
            }
            return 0;
        }

        int opt_add_vfilter(OptionsContext optctx, string opt, string arg)
        {
            // The list is created on first use, and nb_vfilters is kept equal to its count.
            if (this.vfilters_list == null)
                vfilters_list = new List<string>();
            vfilters_list.Add(arg);
            this.nb_vfilters++;
            return 0;
        }

        #endregion

        #region Public
        public VideoPlayClass()
        {


        }

        /// <summary>
        /// SDL播放视频/音频
        /// </summary>
        /// <param name="pic">显示控件</param>
        /// <param name="video_path">输入文件路径</param>
        /// <param name="bplay_after_init">初始化后是否播放</param>
        /// <param name="bpause_after_finish">播放结束后是否暂停</param>
        /// <returns>0：成功，-1：失败</returns>
        public int Open(PictureBox pic, string video_path, bool bplay_after_init, bool bpause_after_finish)
        {
            // Probes the file through CheckInputMedia first, so that a bad input fails
            // synchronously and the state becomes PlayFailed.
            ConvertTask task = new ConvertTask();
            task.in_file = video_path;
            if (0 > CommonClass.CheckInputMedia(task))
            {
                this._playState = PlayState.PlayFailed;
                return -1;
            }
            this._playState = PlayState.Initializing;
            this.bpause_after_finish = bpause_after_finish;
            // Playback runs on a pool task and Open returns 0 at once. That result means the task
            // was started, not that playback began; VideoPlay's own return value is discarded.
            Task.Factory.StartNew(() =>
                {
                    return VideoPlay(pic, task, !bplay_after_init);
                }
            );

            return 0;
        }

        /// <summary>
        /// From Initialized, this clears g_is.paused directly. From Paused or Stopped, it goes
        /// through toggle_pause. In both cases the state becomes Playing. Returns -1 while
        /// uninitialized, failed or still initializing, and 0 in any other state without acting.
        /// </summary>
        public int Play()
        {
            if (g_is != null)
            {
                if (_playState == PlayState.Initialized
                    || _playState == PlayState.Paused || _playState == PlayState.Stopped)
                {
                    if (this._playState == PlayState.Initialized || this._playState == PlayState.Initializing)
                    {
                        g_is.paused = 0;
                    }
                    else
                    {
                        toggle_pause(g_is, 0);
                    }
                    _playState = PlayState.Playing;
                    return 0;
                }
            }
            if (PlayState.UnInitialize == _playState ||
                PlayState.PlayFailed == _playState ||
                PlayState.Initializing == _playState)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Only Playing moves to Paused, via a synthetic 'p' key carrying 1. Returns -1 in the
        /// UnInitialize, PlayFailed and Stopped states, and 0 otherwise without acting.
        /// </summary>
        public int Pause()
        {
            if (_playState == PlayState.Playing)
            {
                play_pause(1);
                _playState = PlayState.Paused;
                return 0;
            }
            else if (PlayState.UnInitialize == _playState ||
                PlayState.PlayFailed == _playState ||
                PlayState.Stopped == _playState)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Pauses first, then tears the session down through Quit.
        /// </summary>
        public void Stop()
        {
            Pause();
            Quit();
        }

        /// <summary>
        /// Runs init_source on the calling thread, which stays blocked in the event loop until the
        /// session ends.
        /// </summary>
        public int VideoPlay(PictureBox pic, ConvertTask task)
        {
            // CommonClass.bplay is a process-wide flag: while it is set, any further VideoPlay
            // call returns -1 instead of opening a second player.
            if (CommonClass.bplay)
                return -1;
            CommonClass.bplay = true;
            Console.WriteLine("play 开始");
            this.bplaysuccess = true;
            this.bpause_afterinit = false;
            return init_source(pic, task);
        }

        //播放，初始化后暂停
        private int VideoPlay(PictureBox pic, ConvertTask task, bool bpause_afterinit)
        {
            // Same as the public overload, except that the caller chooses whether playback stays
            // paused after initialization.
            if (CommonClass.bplay)
                return -1;
            CommonClass.bplay = true;
            this.bplaysuccess = true;
            this.bpause_afterinit = bpause_afterinit;
            return init_source(pic, task);
        }

        /// <summary>
        /// Sets up one session in a fixed order: options, argument vector, task snapshot, option
        /// parsing, SDL, lock manager, flush packet, and stream. Each failure calls do_exit and
        /// returns -1. On success it blocks in event_loop and returns 0 only after the loop ends.
        /// </summary>
        private int init_source(PictureBox pic, ConvertTask task)
        {
            audiocallback = new SDL.SDL_AudioCallback(sdl_audio_callback);
            lockcallback = new AVCodecDll.LockManagerCallback(CommonClass.LockMgr);
            if (pic == null || task == null || string.IsNullOrEmpty(task.in_file))
            {
                do_exit(null, -1);
                return -1;
            }
            if (task.bitrate > MAX_BIT_RATE || task.in_vbitrate > MAX_BIT_RATE)
            {
                MAX_QUEUE_SIZE = 50 * 1024 * 1024;
            }
            picBox = pic;
            exit_remark = 0;
            last_time = 0;
            VideoState is1 = new VideoState();
            this.InitOptions();
            try
            {

                VideoConvert.init_opts(this);
                List<string> list = CommonClass.GetPlayCmdargv(task);
                if (list == null)
                {
                    error = "subtitle error!";
                    Log.E("error GetPlayCmdargv");
                    do_exit(null, -1);
                    return -1;
                }
                // Without an audio stream there is no audio clock to follow, so video becomes the
                // master clock.
                if (task.audio_stream < 0)
                {
                    av_sync_type = AV_SYNC.AV_SYNC_VIDEO_MASTER;
                }
                if (task.sub_info != null && !string.IsNullOrEmpty(task.sub_info.sub_temp_path))
                {
                    // Removes doubled backslashes and escaped colons; for example, C\:\\tmp\\a.srt
                    // becomes C:\tmp\a.srt.
                    this.utf8FilePath = task.sub_info.sub_temp_path.Replace("\\\\", "\\").Replace("\\:", ":");
                }
                if (playtask == null)
                    playtask = new ConvertTask();
                // temptask keeps a reference to the caller's task, while playtask receives a copy
                // of its values. The resolution, crop and aspect fields below are snapshots of
                // that copy.
                temptask = task;
                CommonClass.CopyValue(task, playtask);
                playtask.change = false;
                this.out_reso_h = playtask.out_reso_h;
                this.out_reso_w = playtask.out_reso_w;
                this.reso_w = playtask.reso_w;
                this.reso_h = playtask.reso_h;
                this.clip_rect = playtask.clip_rect;
                this.aspect_ratio = playtask.aspect_ratio;
                // opt_input_file handles the arguments that are not options, so input_filename may
                // be set here.
                if (-1 == VideoConvert.parse_options(null, list.Count, list, options, opt_input_file, this))
                {
                    do_exit(null, -1);
                    return -1;
                }
                if (string.IsNullOrEmpty(input_filename))
                {
                    input_filename = task.in_file;
                    // The .avs check (case-insensitive) applies only when the file name falls back
                    // to task.in_file.
                    if (string.Compare(Path.GetExtension(input_filename), ".avs", true) == 0)
                        bavs = true;
                }
                // Turning the display off also turns video off.
                if (display_disable != 0)
                {
                    video_disable = 1;
                }
                // Forced on for every session, whatever the parsed options set.
                autoexit = 1;
                // SDL's events, threads and video are started before anything uses them; the
                // audio device is opened (and SDL audio started) only when a stream has sound.
                if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_TIMER) != 0)
                {
                    error = "SDL init error!";
                    Log.E("SDL_Init: " + SDL.SDL_GetError());
                    do_exit(is1, -1);
                    return -1;
                }

                // A negative return from av_lockmgr_register aborts the session.
                if (0 > AVCodecDll.av_lockmgr_register(lockcallback))
                {
                    do_exit(is1, -1);
                    return -1;
                }
                AVCodecDll.av_init_packet(ref flush_pkt);
                flush_pkt.data = AVUtil.av_malloc((uint)Marshal.SizeOf(flush_pkt));
                // g_is is published before stream_open, so decode_interrupt_cb can see the state
                // while the stream is opening.
                g_is = is1;
                int err = stream_open(this.input_filename, this.file_iformat, is1);
                if (err < 0 || is1 == null)
                {
                    error = "open video error!";
                    Log.E("init VideoState failed");
                    do_exit(is1, err);
                    return -1;
                }
                sdl_init_done = true;
                // The rest of playback, including every pushed control event, is handled inside
                // this call.
                event_loop(is1); //阻塞的等待事件 
            }
            catch (Exception ex)
            {
                // Any exception tears the session down before it is logged, and the caller
                // receives -1.
                do_exit(is1, -1);
                Log.E(ex);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// A new clock starts at speed 1, unpaused, with its own serial object. pts is NaN and the
        /// serial is -1, so get_clock returns NaN until set_clock records a real serial.
        /// </summary>
        private void init_clock(ref Clock c, SerialClass queue_serial)
        {
            c.speed = 1.0;
            c.paused = 0;
            c.queue_serial = queue_serial;
            c.serial = new SerialClass();
            set_clock(ref c, double.NaN, -1);
        }

        /// <summary>
        /// Anchors the clock to the current monotonic time in seconds.
        /// </summary>
        private void set_clock(ref Clock c, double pts, int serial)
        {
            double time = AVUtil.av_gettime_relative() / 1000000.0;
            set_clock_at(ref c, pts, serial, time);
        }

        /// <summary>
        /// Stores pts − time as the drift, so a later reading needs only the current time. For
        /// example, pts 10 at time 100 gives a drift of −90.
        /// </summary>
        private void set_clock_at(ref Clock c, double pts, int serial, double time)
        {
            c.pts = pts;
            c.last_updated = time;
            c.pts_drift = c.pts - time;
            c.serial.Serial = serial;
        }

        /// <summary>
        /// The clock is replaced by the slave's value and serial only when the slave is valid and
        /// this clock is either NaN or more than AV_NOSYNC_THRESHOLD seconds away from it.
        /// </summary>
        private void sync_clock_to_slave(ref Clock c, ref Clock slave)
        {
            double clock = get_clock(ref c);
            double slave_clock = get_clock(ref slave);
            if (!double.IsNaN(slave_clock)
                && (double.IsNaN(clock) || Math.Abs(clock - slave_clock) > AV_NOSYNC_THRESHOLD))
            {
                set_clock(ref c, slave_clock, slave.serial.Serial);
            }
        }

        /// <summary>
        /// Clocks are passed by ref so that updates reach the caller's field, such as is1.extclk.
        /// </summary>
        private double get_clock(ref Clock c)
        {
            // A serial that differs from its queue's serial marks the clock as stale, so NaN is
            // returned instead of a value from before the change.
            if (c.queue_serial.Serial != c.serial.Serial)
                return double.NaN;
            if (c.paused != 0)
            {
                return c.pts;
            }
            else
            {
                double time = AVUtil.av_gettime_relative() / 1000000.0;
                // Continuing the earlier example (drift −90, updated at 100): at time 102 and
                // speed 1.0 this gives 12; at speed 0.9 it gives 12 − 2 × 0.1 = 11.8.
                return c.pts_drift + time - (time - c.last_updated) * (1.0 - c.speed);
            }
        }

        /// <summary>
        /// get_master_sync_type selects which clock to read.
        /// </summary>
        private double get_master_clock(VideoState is1)
        {
            double val;
            switch (get_master_sync_type(is1))
            {
                case AV_SYNC.AV_SYNC_VIDEO_MASTER:
                    val = get_clock(ref is1.vidclk);
                    break;
                case AV_SYNC.AV_SYNC_AUDIO_MASTER:
                    val = get_clock(ref is1.audclk);
                    break;
                // Any sync type other than video or audio master reads the external clock.
                default:
                    val = get_clock(ref is1.extclk);
                    break;
            }
            return val;
        }

        /// <summary>
        /// Adjusts the external clock's speed according to how full the packet queues are, one
        /// EXTERNAL_CLOCK_SPEED_STEP per call.
        /// </summary>
        private void check_external_clock_speed(VideoState is1)
        {
            // If any active stream's queue holds 2 or fewer packets, the clock slows down, but not
            // below 0.900.
            if ((is1.video_stream >= 0 && is1.videoq.nb_packets <= 2) ||
                (is1.audio_stream >= 0 && is1.audioq.nb_packets <= 2))
            {
                set_clock_speed(ref is1.extclk, CommonClass.FFMAX(EXTERNAL_CLOCK_SPEED_MIN, is1.extclk.speed - EXTERNAL_CLOCK_SPEED_STEP));
            }
            else if ((is1.video_stream < 0 || is1.videoq.nb_packets > 10) &&
                     (is1.audio_stream < 0 || is1.audioq.nb_packets > 10))
            {
                // If every active queue holds more than 10 packets, the clock speeds up, but not
                // above 1.010.
                set_clock_speed(ref is1.extclk, CommonClass.FFMIN(EXTERNAL_CLOCK_SPEED_MAX, is1.extclk.speed + EXTERNAL_CLOCK_SPEED_STEP));
            }
            else
            {
                // Otherwise the speed moves one step toward 1.0. For example, 0.95 gives 0.95 +
                // 0.001 × 0.05 / 0.05 = 0.951, and 1.005 gives 1.004.
                double speed = is1.extclk.speed;
                if (speed != 1.0)
                    set_clock_speed(ref is1.extclk, speed + EXTERNAL_CLOCK_SPEED_STEP * (1.0 - speed) / Math.Abs(1.0 - speed));
            }
        }
        /// <summary>
        /// Re-anchors the clock at its current value before changing the speed, so that time
        /// already elapsed is not reinterpreted at the new speed.
        /// </summary>
        private void set_clock_speed(ref Clock c, double speed)
        {
            set_clock(ref c, get_clock(ref c), c.serial.Serial);
            c.speed = speed;
        }

        /// <summary>
        /// Ignores ctx and reads the abort flag of whichever state g_is holds; it throws if g_is is
        /// null.
        /// </summary>
        int decode_interrupt_cb(IntPtr ctx)
        {
            return g_is.abort_request;
        }
        #endregion
    }
}

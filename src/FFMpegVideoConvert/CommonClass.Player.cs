using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The player's shared helpers: the one-playback guard, the picture lock, the check of the
    /// input file, the player's argument list built from a task, the copy of a task, FFmpeg's lock
    /// manager and the palette colour conversions used for bitmap subtitles.
    /// </summary>
    public static partial class CommonClass
    {
        /// <summary>True while a playback runs; only one may run in the process at a time.</summary>
        public static bool bplay = false;

        /// <summary>Taken while the picture box and the SDL window over it are used.</summary>
        public static object pic_lock = new object();

        /// <summary>
        /// Opens task.in_file with FFmpeg and fills the task's input facts: size, container,
        /// duration (µs), bit rate, the video stream's codec, size, frame rate, pixel format and
        /// aspect ratio, and the audio stream's codec, rate and bit rate. The best streams are
        /// chosen where the task has none (audio_stream stays -1 without audio). Returns 0, or a
        /// negative value when the file cannot be opened or has neither audio nor video.
        /// </summary>
        public static int CheckInputMedia(ConvertTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.in_file) || !File.Exists(task.in_file))
                return -1;
            IntPtr ic = IntPtr.Zero;
            IntPtr opts = IntPtr.Zero;
            byte[] name = Encoding.UTF8.GetBytes(task.in_file);
            int ret = AVFormatDll.avformat_open_input(ref ic, name, IntPtr.Zero, ref opts);
            AVUtil.av_dict_free(ref opts);
            if (ret < 0)
            {
                Log.E(string.Format("{0} error:{1}", task.in_file, AVUtil.av_err2str(ret)));
                return ret;
            }
            try
            {
                if ((ret = Lock_Avformat_Find_Stream_Info(ic, null)) < 0)
                    return ret;
                AVFormatContext fc = (AVFormatContext)Marshal.PtrToStructure(ic, typeof(AVFormatContext));
                AVInputFormat iformat = (AVInputFormat)Marshal.PtrToStructure(fc.iformat, typeof(AVInputFormat));
                task.in_size = new FileInfo(task.in_file).Length;
                task.in_fname = Marshal.PtrToStringAnsi(iformat.name);
                task.duration = fc.duration > 0 ? fc.duration : 0;
                task.bitrate = fc.bit_rate;
                int video = AVFormatDll.av_find_best_stream(ic, AVMediaType.AVMEDIA_TYPE_VIDEO, task.video_stream, -1, IntPtr.Zero, 0);
                int audio = AVFormatDll.av_find_best_stream(ic, AVMediaType.AVMEDIA_TYPE_AUDIO, task.audio_stream, video, IntPtr.Zero, 0);
                if (video < 0 && audio < 0)
                    return -1;
                IntPtr[] streams = new IntPtr[fc.nb_streams];
                Marshal.Copy(fc.streams, streams, 0, streams.Length);
                if (video >= 0)
                {
                    AVStream st = (AVStream)Marshal.PtrToStructure(streams[video], typeof(AVStream));
                    AVCodecContext c = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
                    task.video_stream = video;
                    task.in_vcname = Marshal.PtrToStringAnsi(AVCodecDll.avcodec_get_name(c.codec_id));
                    task.reso_w = c.width;
                    task.reso_h = c.height;
                    task.in_vbitrate = (int)c.bit_rate;
                    task.pix_format = Marshal.PtrToStringAnsi(AVUtil.av_get_pix_fmt_name(c.pix_fmt));
                    AVRational fr = AVFormatDll.av_guess_frame_rate(ic, ref st, IntPtr.Zero);
                    task.in_framerate = fr.den != 0 ? AVUtil.av_q2d(fr) : 0;
                    AVRational sar = AVFormatDll.av_guess_sample_aspect_ratio(ic, streams[video], IntPtr.Zero);
                    double pixel = sar.num != 0 && sar.den != 0 ? AVUtil.av_q2d(sar) : 1.0;
                    task.in_aspect_ratio = c.height != 0 ? c.width * pixel / c.height : 0;
                }
                if (audio >= 0)
                {
                    AVStream st = (AVStream)Marshal.PtrToStructure(streams[audio], typeof(AVStream));
                    AVCodecContext c = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
                    task.audio_stream = audio;
                    task.in_acname = Marshal.PtrToStringAnsi(AVCodecDll.avcodec_get_name(c.codec_id));
                    task.in_samplerate = c.sample_rate;
                    task.in_abitrate = (int)c.bit_rate;
                }
                return 0;
            }
            finally
            {
                AVFormatDll.avformat_close_input(ref ic);
            }
        }

        /// <summary>
        /// The player's argument list for a task: the program name, "-vf" with the task's video
        /// filters, "-af" with its audio filters, then the input file. Returns null when the task
        /// names a subtitle whose prepared file is missing.
        /// </summary>
        public static List<string> GetPlayCmdargv(ConvertTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.in_file))
                return null;
            SubtitleInfo sub = task.sub_info;
            if (sub != null && !string.IsNullOrEmpty(sub.subtitles_path) && !File.Exists(sub.sub_temp_path))
                return null;
            List<string> argv = new List<string> { "ffplay" };
            string vf = GetPlayVideoFilters(task);
            if (!string.IsNullOrEmpty(vf))
            {
                argv.Add("-vf");
                argv.Add(vf);
            }
            List<string> af = new List<string>();
            if (task.volume != 100)
                af.Add(string.Format(CultureInfo.InvariantCulture, "volume={0}", task.volume / 100.0));
            if (task.adelay > 0)
                af.Add(string.Format(CultureInfo.InvariantCulture, "adelay={0}|{0}", task.adelay));
            if (af.Count > 0)
            {
                argv.Add("-af");
                argv.Add(string.Join(",", af));
            }
            argv.Add(task.in_file);
            return argv;
        }

        /// <summary>
        /// The task's picture settings as one video filter chain: crop to clip_rect, rotation
        /// (transpose), mirroring, saturation/brightness/contrast (percent changes, 0 = unchanged),
        /// text watermarks and the 3D conversion. Null when there is none.
        /// </summary>
        public static string GetPlayVideoFilters(ConvertTask task)
        {
            List<string> vf = new List<string>();
            Rectangle rect = task.clip_rect;
            if (rect.Width > 0 && rect.Height > 0)
                vf.Add(string.Format("crop={0}:{1}:{2}:{3}", rect.Width, rect.Height, rect.X, rect.Y));
            if (task.transpose >= 0 && task.transpose <= 3)
                vf.Add("transpose=" + task.transpose);
            if (task.hflip)
                vf.Add("hflip");
            if (task.vflip)
                vf.Add("vflip");
            if (task.saturation != 0 || task.brightness != 0 || task.contrast != 0)
                vf.Add(string.Format(CultureInfo.InvariantCulture, "eq=contrast={0}:brightness={1}:saturation={2}",
                    1 + task.contrast / 100.0, task.brightness / 100.0, 1 + task.saturation / 100.0));
            if (task.list_water_text != null)
            {
                foreach (VFDrawText text in task.list_water_text)
                {
                    string drawtext = text.GetDrawText();
                    if (!string.IsNullOrEmpty(drawtext))
                        vf.Add("drawtext=" + drawtext);
                }
            }
            if (task.info_3D != null)
            {
                string param = task.info_3D.VideoTo3DParam(task);
                if (!string.IsNullOrEmpty(param))
                    vf.Add(param);
            }
            return vf.Count > 0 ? string.Join(",", vf) : null;
        }

        /// <summary>Copies every setting of src into dst (the objects they hold are shared).</summary>
        public static void CopyValue(ConvertTask src, ConvertTask dst)
        {
            foreach (FieldInfo field in typeof(ConvertTask).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(dst, field.GetValue(src));
        }

        /// <summary>
        /// FFmpeg's lock manager: op 0 creates an SDL mutex in mtx, 1 takes it, 2 releases it,
        /// 3 destroys it (AVLockOp). Returns 0 on success.
        /// </summary>
        public static int LockMgr(ref IntPtr mtx, int op)
        {
            switch (op)
            {
                case 0:
                    mtx = SDL.SDL_CreateMutex();
                    return mtx == IntPtr.Zero ? 1 : 0;
                case 1:
                    return SDL.SDL_LockMutex(mtx) != 0 ? 1 : 0;
                case 2:
                    return SDL.SDL_UnlockMutex(mtx) != 0 ? 1 : 0;
                case 3:
                    SDL.SDL_DestroyMutex(mtx);
                    return 0;
            }
            return 1;
        }

        private const int SCALEBITS = 10;
        private const int ONE_HALF = 1 << (SCALEBITS - 1);

        private static int FIX(double x)
        {
            return (int)(x * (1 << SCALEBITS) + 0.5);
        }

        /// <summary>Reads a palette entry (32-bit ARGB) at p into r, g, b, a.</summary>
        public static void RGBA_IN(ref int r, ref int g, ref int b, ref int a, IntPtr p)
        {
            uint v = (uint)Marshal.ReadInt32(p);
            a = (int)(v >> 24) & 0xff;
            r = (int)(v >> 16) & 0xff;
            g = (int)(v >> 8) & 0xff;
            b = (int)v & 0xff;
        }

        /// <summary>Luma of an RGB colour in the CCIR 601 range 16..235.</summary>
        public static int RGB_TO_Y_CCIR(int r, int g, int b)
        {
            return (FIX(0.29900 * 219.0 / 255.0) * r + FIX(0.58700 * 219.0 / 255.0) * g
                + FIX(0.11400 * 219.0 / 255.0) * b + (ONE_HALF + (16 << SCALEBITS))) >> SCALEBITS;
        }

        /// <summary>Cb of an RGB colour (sum of 2^shift pixels) in the CCIR 601 range 16..240.</summary>
        public static int RGB_TO_U_CCIR(int r1, int g1, int b1, int shift)
        {
            return ((-FIX(0.16874 * 224.0 / 255.0) * r1 - FIX(0.33126 * 224.0 / 255.0) * g1
                + FIX(0.50000 * 224.0 / 255.0) * b1 + (ONE_HALF << shift) - 1) >> (SCALEBITS + shift)) + 128;
        }

        /// <summary>Cr of an RGB colour (sum of 2^shift pixels) in the CCIR 601 range 16..240.</summary>
        public static int RGB_TO_V_CCIR(int r1, int g1, int b1, int shift)
        {
            return ((FIX(0.50000 * 224.0 / 255.0) * r1 - FIX(0.41869 * 224.0 / 255.0) * g1
                - FIX(0.08131 * 224.0 / 255.0) * b1 + (ONE_HALF << shift) - 1) >> (SCALEBITS + shift)) + 128;
        }

        /// <summary>Writes a palette entry as 32-bit AYUV at d.</summary>
        public static void YUVA_OUT(IntPtr d, int y, int u, int v, int a)
        {
            Marshal.WriteInt32(d, (a << 24) | (y << 16) | (u << 8) | v);
        }

        /// <summary>a modulo b, never negative (for b &gt; 0).</summary>
        public static int compute_mod(int a, int b)
        {
            return a < 0 ? a % b + b : a % b;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// libavformat (59, FFmpeg 5.1) as the port calls it. It also keeps the per-stream codec
    /// contexts that stand in for the removed AVStream.codec: one per stream, made from its
    /// codecpar, written back to codecpar before an output header is written, freed on close.
    /// Calls that get a managed copy of a stream pass the native stream instead.
    /// </summary>
    public static partial class AVFormatDll
    {
        internal const string DLL = "avformat-59";

        public const int AVSEEK_FLAG_BYTE = 2;
        public const int AV_DICT_APPEND = 32;
        public const int AV_DISPOSITION_ATTACHED_PIC = 0x0400;
        public const int AV_OPT_FLAG_ENCODING_PARAM = 1;
        public const int AV_OPT_FLAG_DECODING_PARAM = 2;
        public const int AV_OPT_FLAG_AUDIO_PARAM = 8;
        public const int AV_OPT_FLAG_VIDEO_PARAM = 16;
        public const int AV_OPT_FLAG_SUBTITLE_PARAM = 32;
        public const int AV_TIME_BASE = AVUtil.AV_TIME_BASE;

        private static readonly Dictionary<IntPtr, IntPtr> stream_codecs = new Dictionary<IntPtr, IntPtr>();
        private static readonly ConditionalWeakTable<byte[], NativeBlock> dyn_bufs = new ConditionalWeakTable<byte[], NativeBlock>();

        /// <summary>The native block behind a byte[] handed out by avio_close_dyn_buf.</summary>
        private class NativeBlock
        {
            public IntPtr ptr;
        }

        /// <summary>
        /// The codec context of the stream with this codecpar (AVStream.codec): made on first use
        /// from the parameters, with the stream's time base as packet time base.
        /// </summary>
        internal static IntPtr stream_codec(IntPtr codecpar, AVRational time_base)
        {
            if (codecpar == IntPtr.Zero)
                return IntPtr.Zero;
            lock (stream_codecs)
            {
                IntPtr ctx;
                if (stream_codecs.TryGetValue(codecpar, out ctx))
                    return ctx;
                ctx = AVCodecDll.avcodec_alloc_context3(IntPtr.Zero);
                AVCodecDll.avcodec_parameters_to_context(ctx, codecpar);
                AVCodecContext c = (AVCodecContext)Marshal.PtrToStructure(ctx, typeof(AVCodecContext));
                c.pkt_timebase = time_base;
                Marshal.StructureToPtr(c, ctx, false);
                if (c.codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                    set_subtitle_header(ctx, codecpar, c.codec_id);
                stream_codecs[codecpar] = ctx;
                return ctx;
            }
        }

        /// <summary>
        /// The subtitle_header (ASS header) of a subtitle stream's codec context, which FFmpeg 2.x's
        /// avformat_find_stream_info set by opening the decoder on AVStream.codec (subtitle
        /// encoders need it): made by opening the decoder on a scratch context.
        /// </summary>
        private static void set_subtitle_header(IntPtr ctx, IntPtr codecpar, AVCodecID codec_id)
        {
            IntPtr dec = AVCodecDll.avcodec_find_decoder(codec_id), opts = IntPtr.Zero;
            if (dec == IntPtr.Zero)
                return;
            IntPtr tmp = AVCodecDll.avcodec_alloc_context3(dec);
            AVCodecDll.avcodec_parameters_to_context(tmp, codecpar);
            if (AVCodecDll.avcodec_open2(tmp, dec, ref opts) >= 0)
            {
                AVCodecContext t = (AVCodecContext)Marshal.PtrToStructure(tmp, typeof(AVCodecContext));
                AVCodecContext c = (AVCodecContext)Marshal.PtrToStructure(ctx, typeof(AVCodecContext));
                if (t.subtitle_header != IntPtr.Zero && t.subtitle_header_size > 0)
                {
                    c.subtitle_header = AVUtil.av_mallocz(t.subtitle_header_size + 1);
                    CommonClass.CopyMemory(c.subtitle_header, t.subtitle_header, t.subtitle_header_size);
                    c.subtitle_header_size = t.subtitle_header_size;
                    Marshal.StructureToPtr(c, ctx, false);
                }
            }
            AVUtil.av_dict_free(ref opts);
            AVCodecDll.avcodec_free_context(ref tmp);
        }

        /// <summary>The native streams of a format context.</summary>
        private static IntPtr[] streams_of(IntPtr s)
        {
            if (s == IntPtr.Zero)
                return new IntPtr[0];
            AVFormatContext c = (AVFormatContext)Marshal.PtrToStructure(s, typeof(AVFormatContext));
            IntPtr[] st = new IntPtr[c.nb_streams];
            if (st.Length > 0)
                Marshal.Copy(c.streams, st, 0, st.Length);
            return st;
        }

        private static IntPtr codecpar_of(IntPtr st)
        {
            return ((AVStream)Marshal.PtrToStructure(st, typeof(AVStream))).codecpar;
        }

        /// <summary>Frees the codec contexts kept for the streams of s.</summary>
        private static void free_stream_codecs(IntPtr s)
        {
            foreach (IntPtr st in streams_of(s))
            {
                IntPtr par = codecpar_of(st), ctx;
                lock (stream_codecs)
                {
                    if (!stream_codecs.TryGetValue(par, out ctx))
                        continue;
                    stream_codecs.Remove(par);
                }
                AVCodecDll.avcodec_close(ctx);
                AVCodecDll.avcodec_free_context(ref ctx);
            }
        }

        /// <summary>The native stream with the index of the copy st in the context s.</summary>
        private static IntPtr native_stream(ref AVFormatContext s, ref AVStream st)
        {
            return Marshal.ReadIntPtr(s.streams, st.index * IntPtr.Size);
        }

        private static IntPtr native_stream(IntPtr s, ref AVStream st)
        {
            return streams_of(s)[st.index];
        }


        /// <summary>A new stream in s; its codec context (AVStream.codec) is made for the codec.</summary>
        public static IntPtr avformat_new_stream(IntPtr s, IntPtr c)
        {
            IntPtr st = avformat_new_stream_native(s, c);
            if (st != IntPtr.Zero)
            {
                IntPtr ctx = AVCodecDll.avcodec_alloc_context3(c);
                lock (stream_codecs)
                {
                    stream_codecs[codecpar_of(st)] = ctx;
                }
            }
            return st;
        }

        /// <summary>Writes the header, after the streams' codec contexts are copied to their codecpar.</summary>
        public static int avformat_write_header(IntPtr s, ref IntPtr options)
        {
            foreach (IntPtr st in streams_of(s))
            {
                IntPtr par = codecpar_of(st), ctx;
                bool found;
                lock (stream_codecs)
                {
                    found = stream_codecs.TryGetValue(par, out ctx);
                }
                if (found)
                {
                    int ret = AVCodecDll.avcodec_parameters_from_context(par, ctx);
                    if (ret < 0)
                        return ret;
                }
            }
            return avformat_write_header_native(s, ref options);
        }

        /// <summary>Closes an input and frees its streams' codec contexts.</summary>
        public static void avformat_close_input(ref IntPtr s)
        {
            free_stream_codecs(s);
            avformat_close_input_native(ref s);
        }

        /// <summary>Frees an output context and its streams' codec contexts.</summary>
        public static void avformat_free_context(IntPtr s)
        {
            free_stream_codecs(s);
            avformat_free_context_native(s);
        }

        /// <summary>Opens an input named by UTF-8 bytes.</summary>
        public static int avformat_open_input(ref IntPtr ps, byte[] url, IntPtr fmt, IntPtr options)
        {
            return avformat_open_input_native(ref ps, AVUtil.cpath(url), fmt, options);
        }

        /// <summary>Opens an input named by UTF-8 bytes, with options.</summary>
        public static int avformat_open_input(ref IntPtr ps, byte[] url, IntPtr fmt, ref IntPtr options)
        {
            return avformat_open_input_ref(ref ps, AVUtil.cpath(url), fmt, ref options);
        }

        /// <summary>Opens an input by name.</summary>
        public static int avformat_open_input(ref IntPtr ps, string url, IntPtr fmt, ref IntPtr options)
        {
            return avformat_open_input_ref(ref ps, AVUtil.cpath(System.Text.Encoding.UTF8.GetBytes(url)), fmt, ref options);
        }

        /// <summary>Whether the native stream st matches spec (1, 0 or an error).</summary>
        [DllImport(DLL)] public static extern int avformat_match_stream_specifier(ref AVFormatContext s, IntPtr st, string spec);

        /// <summary>Whether the stream (a copy; its native stream is used) matches spec.</summary>
        public static int avformat_match_stream_specifier(ref AVFormatContext s, ref AVStream st, string spec)
        {
            return avformat_match_stream_specifier(ref s, native_stream(ref s, ref st), spec);
        }

        /// <summary>The frame rate of the stream (a copy; its native stream is used).</summary>
        public static AVRational av_guess_frame_rate(IntPtr ctx, ref AVStream stream, IntPtr frame)
        {
            return av_guess_frame_rate_native(ctx, native_stream(ctx, ref stream), frame);
        }

        /// <summary>The sample aspect ratio of the native stream (and frame).</summary>
        [DllImport(DLL)] public static extern AVRational av_guess_sample_aspect_ratio(IntPtr format, IntPtr stream, IntPtr frame);

        /// <summary>The sample aspect ratio of the stream (a copy; its native stream is used) and frame.</summary>
        public static AVRational av_guess_sample_aspect_ratio(IntPtr format, ref AVStream stream, ref AVFrame frame)
        {
            return av_guess_sample_aspect_ratio_ref(format, native_stream(format, ref stream), ref frame);
        }

        /// <summary>Opens a file (name in UTF-8 bytes).</summary>
        public static int avio_open(ref IntPtr s, byte[] url, int flags)
        {
            return avio_open_native(ref s, AVUtil.cstr(url), flags);
        }

        /// <summary>Opens a file for avio named by UTF-8 bytes (a NUL is added).</summary>
        public static int avio_open2(ref IntPtr s, byte[] url, int flags, ref AVIOInterruptCB int_cb, ref IntPtr options)
        {
            return avio_open2_bytes(ref s, AVUtil.cstr(url), flags, ref int_cb, ref options);
        }

        /// <summary>Opens a file for avio named by UTF-8 bytes (a NUL is added), without options.</summary>
        public static int avio_open2(ref IntPtr s, byte[] url, int flags, ref AVIOInterruptCB int_cb, IntPtr options)
        {
            return avio_open2_bytes_noopt(ref s, AVUtil.cstr(url), flags, ref int_cb, options);
        }

        /// <summary>
        /// The next byte of a managed copy of an AVIOContext: read from the buffered window and
        /// moving the copy's buf_ptr; 0 when that window is used up.
        /// </summary>
        public static int avio_r8(ref AVIOContext s)
        {
            if (s.buf_ptr == IntPtr.Zero || s.buf_ptr.ToInt64() >= s.buf_end.ToInt64())
                return 0;
            int b = Marshal.ReadByte(s.buf_ptr);
            s.buf_ptr += 1;
            return b;
        }

        /// <summary>
        /// Closes the dynamic buffer and returns its bytes as an array; the native block stays until
        /// AVUtil.av_free is given the array.
        /// </summary>
        public static int avio_close_dyn_buf(IntPtr s, ref byte[] pbuffer)
        {
            IntPtr p = IntPtr.Zero;
            int n = avio_close_dyn_buf_native(s, ref p);
            pbuffer = new byte[Math.Max(n, 0)];
            if (n > 0)
                Marshal.Copy(p, pbuffer, 0, n);
            dyn_bufs.Add(pbuffer, new NativeBlock { ptr = p });
            return n;
        }

        /// <summary>Frees the native block behind an array from avio_close_dyn_buf.</summary>
        internal static void free_dyn_buf(byte[] buf)
        {
            NativeBlock b;
            if (buf != null && dyn_bufs.TryGetValue(buf, out b))
            {
                dyn_bufs.Remove(buf);
                AVUtil.av_free(b.ptr);
            }
        }

        [DllImport(DLL, EntryPoint = "avformat_new_stream")] private static extern IntPtr avformat_new_stream_native(IntPtr s, IntPtr c);
        [DllImport(DLL, EntryPoint = "avformat_write_header")] private static extern int avformat_write_header_native(IntPtr s, ref IntPtr options);
        [DllImport(DLL, EntryPoint = "avformat_close_input")] private static extern void avformat_close_input_native(ref IntPtr s);
        [DllImport(DLL, EntryPoint = "avformat_free_context")] private static extern void avformat_free_context_native(IntPtr s);
        [DllImport(DLL, EntryPoint = "avformat_open_input")] private static extern int avformat_open_input_native(ref IntPtr ps, byte[] url, IntPtr fmt, IntPtr options);
        [DllImport(DLL, EntryPoint = "avformat_open_input")] private static extern int avformat_open_input_ref(ref IntPtr ps, byte[] url, IntPtr fmt, ref IntPtr options);
        [DllImport(DLL, EntryPoint = "av_guess_frame_rate")] private static extern AVRational av_guess_frame_rate_native(IntPtr ctx, IntPtr stream, IntPtr frame);
        [DllImport(DLL, EntryPoint = "av_guess_sample_aspect_ratio")] private static extern AVRational av_guess_sample_aspect_ratio_ref(IntPtr format, IntPtr stream, ref AVFrame frame);
        [DllImport(DLL, EntryPoint = "avio_open")] private static extern int avio_open_native(ref IntPtr s, byte[] url, int flags);
        [DllImport(DLL, EntryPoint = "avio_open2")] private static extern int avio_open2_bytes(ref IntPtr s, byte[] url, int flags, ref AVIOInterruptCB int_cb, ref IntPtr options);
        [DllImport(DLL, EntryPoint = "avio_open2")] private static extern int avio_open2_bytes_noopt(ref IntPtr s, byte[] url, int flags, ref AVIOInterruptCB int_cb, IntPtr options);
        [DllImport(DLL, EntryPoint = "avio_close_dyn_buf")] private static extern int avio_close_dyn_buf_native(IntPtr s, ref IntPtr pbuffer);
        [DllImport(DLL)] public static extern int avformat_find_stream_info(IntPtr ic, IntPtr options);
        [DllImport(DLL)] public static extern IntPtr avformat_alloc_context();
        [DllImport(DLL)] public static extern int avformat_alloc_output_context2(ref IntPtr ctx, IntPtr oformat, string format_name, string filename);
        [DllImport(DLL)] public static extern IntPtr avformat_get_class();
        [DllImport(DLL)] public static extern int avformat_query_codec(IntPtr ofmt, AVCodecID codec_id, int std_compliance);
        [DllImport(DLL)] public static extern int avformat_seek_file(IntPtr s, int stream_index, long min_ts, long ts, long max_ts, int flags);
        [DllImport(DLL)] public static extern int av_write_trailer(IntPtr s);
        [DllImport(DLL)] public static extern AVCodecID av_codec_get_id(IntPtr tags, uint tag);
        [DllImport(DLL)] public static extern int av_codec_get_tag2(IntPtr tags, AVCodecID id, ref uint tag);
        [DllImport(DLL)] public static extern void av_dump_format(IntPtr ic, int index, string url, int is_output);
        [DllImport(DLL)] public static extern int av_filename_number_test(string filename);
        [DllImport(DLL)] public static extern int av_find_best_stream(IntPtr ic, AVMediaType type, int wanted_stream_nb, int related_stream, IntPtr decoder_ret, int flags);
        [DllImport(DLL)] public static extern IntPtr av_find_input_format(string short_name);
        [DllImport(DLL)] public static extern IntPtr av_find_program_from_stream(IntPtr ic, IntPtr last, int s);
        [DllImport(DLL)] public static extern void av_format_inject_global_side_data(IntPtr s);
        [DllImport(DLL)] public static extern AVCodecID av_guess_codec(IntPtr fmt, string short_name, string filename, string mime_type, AVMediaType type);
        [DllImport(DLL)] public static extern int av_interleaved_write_frame(IntPtr s, ref AVPacket pkt);
        [DllImport(DLL)] public static extern void av_pkt_dump_log2(IntPtr avcl, int level, ref AVPacket pkt, int dump_payload, IntPtr st);
        [DllImport(DLL)] public static extern int av_read_frame(IntPtr s, ref AVPacket pkt);
        [DllImport(DLL)] public static extern int av_read_pause(IntPtr s);
        [DllImport(DLL)] public static extern int av_read_play(IntPtr s);
        [DllImport(DLL)] public static extern int avio_check(string url, int flags);
        [DllImport(DLL)] public static extern int avio_close(IntPtr s);
        [DllImport(DLL)] public static extern int avio_closep(ref IntPtr s);
        [DllImport(DLL)] public static extern int avio_feof(IntPtr s);
        [DllImport(DLL)] public static extern IntPtr avio_find_protocol_name(string url);
        [DllImport(DLL)] public static extern int avio_open_dyn_buf(ref IntPtr s);
        [DllImport(DLL)] public static extern int avio_read(IntPtr s, byte[] buf, int size);
        [DllImport(DLL)] public static extern int avio_read(IntPtr s, IntPtr buf, int size);
        [DllImport(DLL)] public static extern long avio_seek(IntPtr s, long offset, int whence);
        [DllImport(DLL)] public static extern long avio_size(IntPtr s);
        [DllImport(DLL)] public static extern void avio_w8(IntPtr s, int b);
        [DllImport(DLL)] public static extern void avio_write(IntPtr s, byte[] buf, int size);
        [DllImport(DLL)] public static extern uint avformat_version();
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFMpegPlay;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// libavcodec (59, FFmpeg 5.1) as the port calls it. The old one-call encode/decode functions,
    /// packet and picture helpers that 5.1 removed are written here over their 5.1 replacements.
    /// </summary>
    public static partial class AVCodecDll
    {
        internal const string DLL = "avcodec-59";

        public const int AV_CODEC_CAP_VARIABLE_FRAME_SIZE = 1 << 16;
        /// <summary>CODEC_FLAG_EMU_EDGE no longer exists in 5.1: it sets nothing.</summary>
        public const int CODEC_FLAG_EMU_EDGE = 0;
        /// <summary>The zeroed bytes every packet buffer has past its end.</summary>
        public const int AV_INPUT_BUFFER_PADDING_SIZE = 64;

        /// <summary>The lock manager callback of av_lockmgr_register: int cb(void **mutex, enum AVLockOp op).</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LockManagerCallback(ref IntPtr mutex, int op);

        /// <summary>What the one-call adapters keep per codec context between calls.</summary>
        private class CodecState
        {
            public bool draining;
            public readonly Queue<IntPtr> packets = new Queue<IntPtr>();
        }

        private static readonly Dictionary<IntPtr, CodecState> states = new Dictionary<IntPtr, CodecState>();

        private static CodecState State(IntPtr avctx)
        {
            lock (states)
            {
                CodecState s;
                if (!states.TryGetValue(avctx, out s))
                    states[avctx] = s = new CodecState();
                return s;
            }
        }

        private static void ResetState(IntPtr avctx)
        {
            lock (states)
            {
                CodecState s;
                if (states.TryGetValue(avctx, out s))
                {
                    foreach (IntPtr p in s.packets)
                    {
                        IntPtr q = p;
                        av_packet_free(ref q);
                    }
                    states.Remove(avctx);
                }
            }
        }

        /// <summary>5.1 has no lock manager (libavcodec locks itself): nothing to register, success.</summary>
        public static int av_lockmgr_register(LockManagerCallback cb)
        {
            return 0;
        }

        /// <summary>lowres of the context (5.1: the field).</summary>
        public static int av_codec_get_lowres(ref AVCodecContext avctx)
        {
            return avctx.lowres;
        }

        /// <summary>Sets lowres of the context (5.1: the field).</summary>
        public static void av_codec_set_lowres(ref AVCodecContext avctx, int val)
        {
            avctx.lowres = val;
        }

        /// <summary>The codec's max_lowres (5.1: the field).</summary>
        public static int av_codec_get_max_lowres(ref AVCodec codec)
        {
            return codec.max_lowres;
        }

        /// <summary>Releases the packet's data (5.1: av_packet_unref).</summary>
        public static void av_free_packet(ref AVPacket pkt)
        {
            av_packet_unref(ref pkt);
        }

        /// <summary>Makes the packet own its data (5.1: av_packet_make_refcounted); an empty packet stays empty.</summary>
        public static int av_dup_packet(ref AVPacket pkt)
        {
            if (pkt.data == IntPtr.Zero)
                return 0;
            return av_packet_make_refcounted(ref pkt);
        }

        /// <summary>dst becomes a new reference to src's data (5.1: av_packet_ref).</summary>
        public static int av_copy_packet(ref AVPacket dst, ref AVPacket src)
        {
            return av_packet_ref(ref dst, ref src);
        }

        /// <summary>5.1 packets always carry side data separately: nothing to split.</summary>
        public static int av_packet_split_side_data(ref AVPacket pkt)
        {
            return 0;
        }

        /// <summary>Rescales pts, dts and duration from tb_src to tb_dst.</summary>
        public static void av_packet_rescale_ts(ref AVPacket pkt, AVRational tb_src, AVRational tb_dst)
        {
            if (pkt.pts != Utils.AV_NOPTS_VALUE)
                pkt.pts = AVUtil.av_rescale_q(pkt.pts, tb_src, tb_dst);
            if (pkt.dts != Utils.AV_NOPTS_VALUE)
                pkt.dts = AVUtil.av_rescale_q(pkt.dts, tb_src, tb_dst);
            if (pkt.duration > 0)
                pkt.duration = AVUtil.av_rescale_q(pkt.duration, tb_src, tb_dst);
        }

        /// <summary>The packet's side data of that type, or null.</summary>
        [DllImport(DLL)] public static extern IntPtr av_packet_get_side_data(ref AVPacket pkt, int type, IntPtr size);

        /// <summary>Adds side data of that type and size to the packet.</summary>
        public static IntPtr av_packet_new_side_data(ref AVPacket pkt, int type, int size)
        {
            return av_packet_new_side_data_native(ref pkt, type, (UIntPtr)(uint)size);
        }

        /// <summary>A new frame (5.1: av_frame_alloc).</summary>
        public static IntPtr avcodec_alloc_frame()
        {
            return AVUtil.av_frame_alloc();
        }

        /// <summary>Frees the frame (5.1: av_frame_free).</summary>
        public static void avcodec_free_frame(ref IntPtr frame)
        {
            AVUtil.av_frame_free(ref frame);
        }

        /// <summary>Closes the codec and forgets the adapters' state for it.</summary>
        public static int avcodec_close(IntPtr avctx)
        {
            ResetState(avctx);
            return avcodec_close_native(avctx);
        }

        /// <summary>Flushes the codec and forgets the adapters' state for it.</summary>
        public static void avcodec_flush_buffers(IntPtr avctx)
        {
            ResetState(avctx);
            avcodec_flush_buffers_native(avctx);
        }

        /// <summary>
        /// Copies the settings of src into dest (5.1 removed avcodec_copy_context): the stream
        /// parameters through AVCodecParameters, then the timing and coding fields the port sets.
        /// </summary>
        public static int avcodec_copy_context(IntPtr dest, IntPtr src)
        {
            IntPtr par = avcodec_parameters_alloc();
            int ret = avcodec_parameters_from_context(par, src);
            if (ret >= 0)
                ret = avcodec_parameters_to_context(dest, par);
            avcodec_parameters_free(ref par);
            if (ret < 0)
                return ret;
            AVCodecContext s = (AVCodecContext)Marshal.PtrToStructure(src, typeof(AVCodecContext));
            AVCodecContext d = (AVCodecContext)Marshal.PtrToStructure(dest, typeof(AVCodecContext));
            d.time_base = s.time_base;
            d.pkt_timebase = s.pkt_timebase;
            d.framerate = s.framerate;
            d.ticks_per_frame = s.ticks_per_frame;
            d.flags = s.flags;
            d.flags2 = s.flags2;
            d.global_quality = s.global_quality;
            d.gop_size = s.gop_size;
            d.max_b_frames = s.max_b_frames;
            d.qmin = s.qmin;
            d.qmax = s.qmax;
            d.rc_buffer_size = s.rc_buffer_size;
            d.rc_max_rate = s.rc_max_rate;
            d.rc_min_rate = s.rc_min_rate;
            d.strict_std_compliance = s.strict_std_compliance;
            d.thread_count = s.thread_count;
            d.lowres = s.lowres;
            d.workaround_bugs = s.workaround_bugs;
            if (s.subtitle_header != IntPtr.Zero && s.subtitle_header_size > 0 && d.subtitle_header == IntPtr.Zero)
            {
                d.subtitle_header = AVUtil.av_mallocz(s.subtitle_header_size + 1);
                CommonClass.CopyMemory(d.subtitle_header, s.subtitle_header, s.subtitle_header_size);
                d.subtitle_header_size = s.subtitle_header_size;
            }
            Marshal.StructureToPtr(d, dest, false);
            return 0;
        }

        /// <summary>
        /// The one-call decoder of old (decode_video2/decode_audio4) over send_packet/receive_frame:
        /// a packet with no data drains the decoder; returns the bytes used (0 when a frame still
        /// waiting in the decoder was returned first), got is 1 when frame holds a picture/samples.
        /// </summary>
        private static int decode(IntPtr avctx, IntPtr frame, ref int got, ref AVPacket avpkt)
        {
            got = 0;
            CodecState st = State(avctx);
            int consumed = avpkt.size;
            int ret;
            if (avpkt.data == IntPtr.Zero && avpkt.size == 0)
            {
                if (!st.draining)
                {
                    st.draining = true;
                    avcodec_send_packet(avctx, IntPtr.Zero);
                }
            }
            else
            {
                ret = avcodec_send_packet(avctx, ref avpkt);
                if (ret == (int)AVERROR.EAGAIN)
                    consumed = 0;
                else if (ret < 0)
                    return ret;
            }
            ret = avcodec_receive_frame(avctx, frame);
            if (ret >= 0)
                got = 1;
            else if (ret != (int)AVERROR.EAGAIN && ret != AVUtil.AVERROR_EOF())
                return ret;
            return consumed;
        }

        /// <summary>Decodes a video packet (old API, see decode).</summary>
        public static int avcodec_decode_video2(IntPtr avctx, IntPtr picture, ref int got_picture, ref AVPacket avpkt)
        {
            return decode(avctx, picture, ref got_picture, ref avpkt);
        }

        /// <summary>Decodes an audio packet (old API, see decode).</summary>
        public static int avcodec_decode_audio4(IntPtr avctx, IntPtr frame, ref int got_frame, ref AVPacket avpkt)
        {
            return decode(avctx, frame, ref got_frame, ref avpkt);
        }

        /// <summary>
        /// The one-call encoder of old over send_frame/receive_packet: a null frame flushes; every
        /// packet the encoder gives is queued, and each call hands out the oldest one (got = 1).
        /// </summary>
        private static int encode(IntPtr avctx, ref AVPacket avpkt, IntPtr frame, out int got_packet)
        {
            got_packet = 0;
            CodecState st = State(avctx);
            int ret;
            if (frame != IntPtr.Zero || !st.draining)
            {
                if (frame == IntPtr.Zero)
                    st.draining = true;
                if ((ret = receive_packets(avctx, st)) < 0)
                    return ret;
                ret = avcodec_send_frame(avctx, frame);
                if (ret < 0 && ret != AVUtil.AVERROR_EOF())
                    return ret;
            }
            if ((ret = receive_packets(avctx, st)) < 0)
                return ret;
            IntPtr p = IntPtr.Zero;
            lock (states)
            {
                if (st.packets.Count > 0)
                    p = st.packets.Dequeue();
            }
            if (p != IntPtr.Zero)
            {
                // The packet's references move to the caller's copy; only the shell is freed.
                avpkt = (AVPacket)Marshal.PtrToStructure(p, typeof(AVPacket));
                AVUtil.av_free(p);
                got_packet = 1;
            }
            return 0;
        }

        private static int receive_packets(IntPtr avctx, CodecState st)
        {
            while (true)
            {
                IntPtr p = av_packet_alloc();
                int ret = avcodec_receive_packet(avctx, p);
                if (ret < 0)
                {
                    av_packet_free(ref p);
                    return ret == (int)AVERROR.EAGAIN || ret == AVUtil.AVERROR_EOF() ? 0 : ret;
                }
                lock (states)
                {
                    st.packets.Enqueue(p);
                }
            }
        }

        /// <summary>Encodes a video frame (old API, see encode).</summary>
        public static int avcodec_encode_video2(IntPtr avctx, ref AVPacket avpkt, IntPtr frame, out int got_packet_ptr)
        {
            return encode(avctx, ref avpkt, frame, out got_packet_ptr);
        }

        /// <summary>Encodes an audio frame (old API, see encode).</summary>
        public static int avcodec_encode_audio2(IntPtr avctx, ref AVPacket avpkt, IntPtr frame, out int got_packet_ptr)
        {
            return encode(avctx, ref avpkt, frame, out got_packet_ptr);
        }

        /// <summary>Allocates the picture's planes (5.1: av_image_alloc).</summary>
        public static int avpicture_alloc(out AVPicture picture, AVPixelFormat pix_fmt, int width, int height)
        {
            picture = new AVPicture { data = new IntPtr[8], linesize = new int[8] };
            IntPtr d = Marshal.AllocHGlobal(8 * IntPtr.Size), l = Marshal.AllocHGlobal(8 * sizeof(int));
            try
            {
                int ret = AVUtil.av_image_alloc(d, l, width, height, pix_fmt, 1);
                Marshal.Copy(d, picture.data, 0, 4);
                Marshal.Copy(l, picture.linesize, 0, 4);
                return ret < 0 ? ret : 0;
            }
            finally
            {
                Marshal.FreeHGlobal(d);
                Marshal.FreeHGlobal(l);
            }
        }

        /// <summary>Frees planes from avpicture_alloc.</summary>
        public static void avpicture_free(ref AVPicture picture)
        {
            if (picture.data != null)
            {
                AVUtil.av_freep(ref picture.data[0]);
                Array.Clear(picture.data, 0, picture.data.Length);
            }
        }

        /// <summary>Copies the planes of src into dst (5.1: av_image_copy).</summary>
        public static void av_picture_copy(ref AVPicture dst, ref AVPicture src, AVPixelFormat pix_fmt, int width, int height)
        {
            IntPtr dd = Marshal.AllocHGlobal(4 * IntPtr.Size), dl = Marshal.AllocHGlobal(16), sd = Marshal.AllocHGlobal(4 * IntPtr.Size), sl = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.Copy(dst.data, 0, dd, 4);
                Marshal.Copy(dst.linesize, 0, dl, 4);
                Marshal.Copy(src.data, 0, sd, 4);
                Marshal.Copy(src.linesize, 0, sl, 4);
                AVUtil.av_image_copy(dd, dl, sd, sl, pix_fmt, width, height);
            }
            finally
            {
                Marshal.FreeHGlobal(dd);
                Marshal.FreeHGlobal(dl);
                Marshal.FreeHGlobal(sd);
                Marshal.FreeHGlobal(sl);
            }
        }

        /// <summary>
        /// The old bitstream filter call over 5.1's av_bsf: bsfc is an AVBSFContext; buf is filtered
        /// and poutbuf set to a new padded av_malloc block holding the result (poutbuf_size set),
        /// which the caller owns. Returns 1 then, or an error.
        /// </summary>
        public static int av_bitstream_filter_filter(IntPtr bsfc, ref AVCodecContext avctx, string args, ref IntPtr poutbuf, ref int poutbuf_size, IntPtr buf, int buf_size, int keyframe)
        {
            IntPtr inp = av_packet_alloc(), outp = av_packet_alloc();
            try
            {
                int ret = av_new_packet(inp, buf_size);
                if (ret < 0)
                    return ret;
                AVPacket p = (AVPacket)Marshal.PtrToStructure(inp, typeof(AVPacket));
                CommonClass.CopyMemory(p.data, buf, buf_size);
                p.flags = keyframe != 0 ? 1 : 0;
                Marshal.StructureToPtr(p, inp, false);
                if ((ret = av_bsf_send_packet(bsfc, inp)) < 0 || (ret = av_bsf_receive_packet(bsfc, outp)) < 0)
                    return ret;
                AVPacket o = (AVPacket)Marshal.PtrToStructure(outp, typeof(AVPacket));
                IntPtr outbuf = AVUtil.av_mallocz(o.size + AV_INPUT_BUFFER_PADDING_SIZE);
                if (outbuf == IntPtr.Zero)
                    return AVError.ENOMEM;
                CommonClass.CopyMemory(outbuf, o.data, o.size);
                poutbuf = outbuf;
                poutbuf_size = o.size;
                return 1;
            }
            finally
            {
                av_packet_free(ref inp);
                av_packet_free(ref outp);
            }
        }

        [DllImport(DLL, EntryPoint = "av_packet_new_side_data")] private static extern IntPtr av_packet_new_side_data_native(ref AVPacket pkt, int type, UIntPtr size);
        [DllImport(DLL, EntryPoint = "avcodec_close")] private static extern int avcodec_close_native(IntPtr avctx);
        [DllImport(DLL, EntryPoint = "avcodec_flush_buffers")] private static extern void avcodec_flush_buffers_native(IntPtr avctx);
        /// <summary>Runs the real FFT on the samples in place.</summary>
        [DllImport(DLL)] public static extern void av_rdft_calc(IntPtr s, IntPtr data);
        [DllImport(DLL)] public static extern IntPtr av_rdft_init(int nbits, RDFTransformType trans);
        [DllImport(DLL)] public static extern void av_rdft_end(IntPtr s);
        [DllImport(DLL)] public static extern void av_init_packet(ref AVPacket pkt);
        [DllImport(DLL)] public static extern IntPtr av_packet_alloc();
        [DllImport(DLL)] public static extern void av_packet_free(ref IntPtr pkt);
        [DllImport(DLL)] public static extern int av_new_packet(IntPtr pkt, int size);
        [DllImport(DLL)] public static extern void av_packet_unref(ref AVPacket pkt);
        [DllImport(DLL)] public static extern int av_packet_ref(ref AVPacket dst, ref AVPacket src);
        [DllImport(DLL)] public static extern int av_packet_make_refcounted(ref AVPacket pkt);
        /// <summary>Makes data (av_malloc'd, size plus AV_INPUT_BUFFER_PADDING_SIZE bytes) the packet's own buffer.</summary>
        [DllImport(DLL)] public static extern int av_packet_from_data(ref AVPacket pkt, IntPtr data, int size);
        [DllImport(DLL)] public static extern IntPtr av_parser_init(int codec_id);
        [DllImport(DLL)] public static extern void av_parser_close(IntPtr s);
        [DllImport(DLL)] public static extern int av_bsf_send_packet(IntPtr ctx, IntPtr pkt);
        [DllImport(DLL)] public static extern int av_bsf_receive_packet(IntPtr ctx, IntPtr pkt);
        [DllImport(DLL)] public static extern IntPtr avcodec_alloc_context3(IntPtr codec);
        [DllImport(DLL)] public static extern void avcodec_free_context(ref IntPtr avctx);
        [DllImport(DLL)] public static extern int avcodec_open2(IntPtr avctx, IntPtr codec, ref IntPtr options);
        [DllImport(DLL)] public static extern IntPtr avcodec_parameters_alloc();
        [DllImport(DLL)] public static extern void avcodec_parameters_free(ref IntPtr par);
        [DllImport(DLL)] public static extern int avcodec_parameters_from_context(IntPtr par, IntPtr codec);
        [DllImport(DLL)] public static extern int avcodec_parameters_to_context(IntPtr codec, IntPtr par);
        [DllImport(DLL)] public static extern int avcodec_send_packet(IntPtr avctx, ref AVPacket avpkt);
        [DllImport(DLL)] public static extern int avcodec_send_packet(IntPtr avctx, IntPtr avpkt);
        [DllImport(DLL)] public static extern int avcodec_receive_frame(IntPtr avctx, IntPtr frame);
        [DllImport(DLL)] public static extern int avcodec_send_frame(IntPtr avctx, IntPtr frame);
        [DllImport(DLL)] public static extern int avcodec_receive_packet(IntPtr avctx, IntPtr avpkt);
        [DllImport(DLL)] public static extern int avcodec_decode_subtitle2(IntPtr avctx, out AVSubtitle sub, ref int got_sub_ptr, ref AVPacket avpkt);
        [DllImport(DLL)] public static extern int avcodec_encode_subtitle(IntPtr avctx, IntPtr buf, int buf_size, ref AVSubtitle sub);
        [DllImport(DLL)] public static extern void avsubtitle_free(ref AVSubtitle sub);
        [DllImport(DLL)] public static extern int avcodec_default_get_buffer2(ref AVCodecContext s, ref AVFrame frame, int flags);
        [DllImport(DLL)] public static extern IntPtr avcodec_descriptor_get(AVCodecID id);
        [DllImport(DLL)] public static extern IntPtr avcodec_descriptor_get_by_name(string name);
        [DllImport(DLL)] public static extern IntPtr avcodec_find_decoder(AVCodecID id);
        [DllImport(DLL)] public static extern IntPtr avcodec_find_decoder_by_name(string name);
        [DllImport(DLL)] public static extern IntPtr avcodec_find_encoder(AVCodecID id);
        [DllImport(DLL)] public static extern IntPtr avcodec_find_encoder_by_name(string name);
        [DllImport(DLL)] public static extern IntPtr avcodec_get_class();
        [DllImport(DLL)] public static extern IntPtr avcodec_get_name(AVCodecID id);
        [DllImport(DLL)] public static extern uint avcodec_version();
    }
}

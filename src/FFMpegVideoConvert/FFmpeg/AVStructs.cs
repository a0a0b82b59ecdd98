using System;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Mirror of FFmpeg 5.1's AVRational with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public partial struct AVRational
    {
        [FieldOffset(0)] public int num;
        [FieldOffset(4)] public int den;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVCodecContext with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 944)]
    public partial struct AVCodecContext
    {
        [FieldOffset(12)] public AVMediaType codec_type;
        [FieldOffset(16)] public IntPtr codec;
        [FieldOffset(24)] public AVCodecID codec_id;
        [FieldOffset(28)] public uint codec_tag;
        [FieldOffset(48)] public IntPtr opaque;
        [FieldOffset(56)] public long bit_rate;
        [FieldOffset(68)] public int global_quality;
        [FieldOffset(76)] public int flags;
        [FieldOffset(80)] public int flags2;
        [FieldOffset(88)] public IntPtr extradata;
        [FieldOffset(96)] public int extradata_size;
        [FieldOffset(100)] public AVRational time_base;
        [FieldOffset(108)] public int ticks_per_frame;
        [FieldOffset(112)] public int delay;
        [FieldOffset(116)] public int width;
        [FieldOffset(120)] public int height;
        [FieldOffset(132)] public int gop_size;
        [FieldOffset(136)] public AVPixelFormat pix_fmt;
        [FieldOffset(160)] public int max_b_frames;
        [FieldOffset(172)] public int has_b_frames;
        [FieldOffset(216)] public AVRational sample_aspect_ratio;
        [FieldOffset(340)] public int chroma_sample_location;
        [FieldOffset(348)] public AVFieldOrder field_order;
        [FieldOffset(352)] public int sample_rate;
        [FieldOffset(356)] public int channels;
        [FieldOffset(360)] public AVSampleFormat sample_fmt;
        [FieldOffset(364)] public int frame_size;
        [FieldOffset(372)] public int block_align;
        [FieldOffset(384)] public ulong channel_layout;
        [FieldOffset(400)] public int audio_service_type;
        [FieldOffset(424)] public int qmin;
        [FieldOffset(428)] public int qmax;
        [FieldOffset(436)] public int rc_buffer_size;
        [FieldOffset(456)] public long rc_max_rate;
        [FieldOffset(464)] public long rc_min_rate;
        [FieldOffset(508)] public int strict_std_compliance;
        [FieldOffset(624)] public int bits_per_coded_sample;
        [FieldOffset(628)] public int bits_per_raw_sample;
        [FieldOffset(632)] public int lowres;
        [FieldOffset(636)] public int thread_count;
        [FieldOffset(696)] public IntPtr subtitle_header;
        [FieldOffset(704)] public int subtitle_header_size;
        [FieldOffset(712)] public AVRational framerate;
        [FieldOffset(724)] public AVRational pkt_timebase;
        [FieldOffset(504)] public int workaround_bugs;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFormatContext with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 472)]
    public partial struct AVFormatContext
    {
        [FieldOffset(8)] public IntPtr iformat;
        [FieldOffset(16)] public IntPtr oformat;
        [FieldOffset(32)] public IntPtr pb;
        [FieldOffset(44)] public uint nb_streams;
        [FieldOffset(48)] public IntPtr streams;
        [FieldOffset(56)] public IntPtr url;
        [FieldOffset(64)] public long start_time;
        [FieldOffset(72)] public long duration;
        [FieldOffset(80)] public long bit_rate;
        [FieldOffset(92)] public int max_delay;
        [FieldOffset(96)] public uint flags;
        [FieldOffset(132)] public uint nb_programs;
        [FieldOffset(136)] public IntPtr programs;
        [FieldOffset(164)] public uint nb_chapters;
        [FieldOffset(168)] public IntPtr chapters;
        [FieldOffset(176)] public IntPtr metadata;
        [FieldOffset(200)] public AVIOInterruptCB interrupt_callback;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVStream with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 224)]
    public partial struct AVStream
    {
        [FieldOffset(0)] public int index;
        [FieldOffset(16)] public AVRational time_base;
        [FieldOffset(24)] public long start_time;
        [FieldOffset(48)] public int disposition;
        [FieldOffset(52)] public AVDiscard discard;
        [FieldOffset(56)] public AVRational sample_aspect_ratio;
        [FieldOffset(64)] public IntPtr metadata;
        [FieldOffset(72)] public AVRational avg_frame_rate;
        [FieldOffset(80)] public AVPacket attached_pic;
        [FieldOffset(184)] public IntPtr side_data;
        [FieldOffset(192)] public int nb_side_data;
        [FieldOffset(200)] public AVRational r_frame_rate;
        [FieldOffset(208)] public IntPtr codecpar;
        [FieldOffset(216)] public int pts_wrap_bits;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVCodec with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public partial struct AVCodec
    {
        [FieldOffset(16)] public AVMediaType type;
        [FieldOffset(20)] public AVCodecID id;
        [FieldOffset(24)] public int capabilities;
        [FieldOffset(28)] public byte max_lowres;
        [FieldOffset(32)] public IntPtr supported_framerates;
        [FieldOffset(40)] public IntPtr pix_fmts;
        [FieldOffset(48)] public IntPtr supported_samplerates;
        [FieldOffset(56)] public IntPtr sample_fmts;
        [FieldOffset(64)] public IntPtr channel_layouts;
        [FieldOffset(72)] public IntPtr priv_class;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFrame with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 472)]
    public partial struct AVFrame
    {
        [FieldOffset(0)] internal IntPtr data_0;
        [FieldOffset(8)] internal IntPtr data_1;
        [FieldOffset(16)] internal IntPtr data_2;
        [FieldOffset(24)] internal IntPtr data_3;
        [FieldOffset(32)] internal IntPtr data_4;
        [FieldOffset(40)] internal IntPtr data_5;
        [FieldOffset(48)] internal IntPtr data_6;
        [FieldOffset(56)] internal IntPtr data_7;
        [FieldOffset(64)] internal int linesize_0;
        [FieldOffset(68)] internal int linesize_1;
        [FieldOffset(72)] internal int linesize_2;
        [FieldOffset(76)] internal int linesize_3;
        [FieldOffset(80)] internal int linesize_4;
        [FieldOffset(84)] internal int linesize_5;
        [FieldOffset(88)] internal int linesize_6;
        [FieldOffset(92)] internal int linesize_7;
        [FieldOffset(96)] public IntPtr extended_data;
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(112)] public int nb_samples;
        [FieldOffset(116)] public int format;
        [FieldOffset(124)] public AVPictureType pict_type;
        [FieldOffset(128)] public AVRational sample_aspect_ratio;
        [FieldOffset(136)] public long pts;
        [FieldOffset(144)] public long pkt_dts;
        [FieldOffset(168)] public int quality;
        [FieldOffset(188)] public int interlaced_frame;
        [FieldOffset(192)] public int top_field_first;
        [FieldOffset(208)] public int sample_rate;
        [FieldOffset(216)] public ulong channel_layout;
        [FieldOffset(344)] public long best_effort_timestamp;
        [FieldOffset(352)] public long pkt_pos;
        [FieldOffset(380)] public int channels;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVPacket with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public partial struct AVPacket
    {
        [FieldOffset(0)] public IntPtr buf;
        [FieldOffset(8)] public long pts;
        [FieldOffset(16)] public long dts;
        [FieldOffset(24)] public IntPtr data;
        [FieldOffset(32)] public int size;
        [FieldOffset(36)] public int stream_index;
        [FieldOffset(40)] public int flags;
        [FieldOffset(64)] public long duration;
        [FieldOffset(72)] public long pos;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFilterLink with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public partial struct AVFilterLink
    {
        [FieldOffset(32)] public AVMediaType type;
        [FieldOffset(36)] public int w;
        [FieldOffset(40)] public int h;
        [FieldOffset(44)] public AVRational sample_aspect_ratio;
        [FieldOffset(56)] public ulong channel_layout;
        [FieldOffset(64)] public int sample_rate;
        [FieldOffset(68)] public int format;
        [FieldOffset(72)] public AVRational time_base;
        /// <summary>ch_layout.nb_channels (the AVChannelLayout at 80 holds order, then nb_channels).</summary>
        [FieldOffset(84)] internal int ch_layout_nb_channels;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFilterContext with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    public partial struct AVFilterContext
    {
        [FieldOffset(8)] public IntPtr filter;
        [FieldOffset(16)] public IntPtr name;
        [FieldOffset(24)] public IntPtr input_pads;
        [FieldOffset(32)] public IntPtr inputs;
        [FieldOffset(40)] public uint nb_inputs;
        [FieldOffset(48)] public IntPtr output_pads;
        [FieldOffset(64)] public uint nb_outputs;
        [FieldOffset(80)] public IntPtr graph;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFilterInOut with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public partial struct AVFilterInOut
    {
        [FieldOffset(0)] public IntPtr name;
        [FieldOffset(8)] public IntPtr filter_ctx;
        [FieldOffset(16)] public int pad_idx;
        [FieldOffset(24)] public IntPtr next;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVOutputFormat with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 176)]
    public partial struct AVOutputFormat
    {
        [FieldOffset(0)] public IntPtr name;
        [FieldOffset(36)] public AVCodecID video_codec;
        [FieldOffset(40)] public AVCodecID subtitle_codec;
        [FieldOffset(44)] public int flags;
        [FieldOffset(48)] public IntPtr codec_tag;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVInputFormat with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 152)]
    public partial struct AVInputFormat
    {
        [FieldOffset(0)] public IntPtr name;
        [FieldOffset(16)] public int flags;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVChapter with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public partial struct AVChapter
    {
        [FieldOffset(0)] public long id;
        [FieldOffset(8)] public AVRational time_base;
        [FieldOffset(16)] public long start;
        [FieldOffset(24)] public long end;
        [FieldOffset(32)] public IntPtr metadata;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVProgram with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 88)]
    public partial struct AVProgram
    {
        [FieldOffset(8)] public AVDiscard discard;
        [FieldOffset(16)] public IntPtr stream_index;
        [FieldOffset(24)] public uint nb_stream_indexes;
        [FieldOffset(32)] public IntPtr metadata;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVSubtitle with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public partial struct AVSubtitle
    {
        [FieldOffset(0)] public ushort format;
        [FieldOffset(4)] public uint start_display_time;
        [FieldOffset(8)] public uint end_display_time;
        [FieldOffset(12)] public uint num_rects;
        [FieldOffset(16)] public IntPtr rects;
        [FieldOffset(24)] public long pts;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVSubtitleRect with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public partial struct AVSubtitleRect
    {
        [FieldOffset(0)] public int x;
        [FieldOffset(4)] public int y;
        [FieldOffset(8)] public int w;
        [FieldOffset(12)] public int h;
        [FieldOffset(16)] public int nb_colors;
        [FieldOffset(24)] internal IntPtr data_0;
        [FieldOffset(32)] internal IntPtr data_1;
        [FieldOffset(40)] internal IntPtr data_2;
        [FieldOffset(48)] internal IntPtr data_3;
        [FieldOffset(56)] internal int linesize_0;
        [FieldOffset(60)] internal int linesize_1;
        [FieldOffset(64)] internal int linesize_2;
        [FieldOffset(68)] internal int linesize_3;
        [FieldOffset(72)] public int type;
        [FieldOffset(88)] public IntPtr ass;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVCodecDescriptor with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    public partial struct AVCodecDescriptor
    {
        [FieldOffset(0)] public AVCodecID id;
        [FieldOffset(24)] public int props;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVDictionaryEntry with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public partial struct AVDictionaryEntry
    {
        /// <summary>The key (copied when the entry is read; entries are never written back).</summary>
        [FieldOffset(0), MarshalAs(UnmanagedType.LPStr)] public string key;
        /// <summary>The value (copied when the entry is read).</summary>
        [FieldOffset(8), MarshalAs(UnmanagedType.LPStr)] public string value;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVOption with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public partial struct AVOption
    {
        [FieldOffset(8)] public IntPtr help;
        [FieldOffset(20)] public AVOptionType type;
        [FieldOffset(48)] public int flags;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVPacketSideData with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public partial struct AVPacketSideData
    {
        [FieldOffset(0)] public IntPtr data;
        /// <summary>The size (the low 32 bits of the size_t).</summary>
        [FieldOffset(8)] public int size;
        [FieldOffset(16)] public int type;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVPixFmtDescriptor with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 112)]
    public partial struct AVPixFmtDescriptor
    {
        [FieldOffset(16)] public ulong flags;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFilter with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 112)]
    public partial struct AVFilter
    {
        [FieldOffset(0)] public IntPtr name;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVIOContext with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 216)]
    public partial struct AVIOContext
    {
        [FieldOffset(24)] public IntPtr buf_ptr;
        [FieldOffset(32)] public IntPtr buf_end;
        [FieldOffset(80)] public int eof_reached;
        [FieldOffset(84)] public int error;
    }

    /// <summary>
    /// Mirror of FFmpeg 5.1's AVIOInterruptCB with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public partial struct AVIOInterruptCB
    {
        [FieldOffset(0)] internal IntPtr cbptr;
        [FieldOffset(8)] public IntPtr opaque;
    }

    /// <summary>
    /// The parts of AVFrame that FFmpeg 5.1 keeps under other names: data[] and linesize[] as arrays,
    /// and pkt_pts (removed in 5.0), which reads and writes pts.
    /// </summary>
    public partial struct AVFrame
    {
        /// <summary>The eight plane pointers data[0..7] (a copy).</summary>
        public IntPtr[] data
        {
            get { return new IntPtr[] { data_0, data_1, data_2, data_3, data_4, data_5, data_6, data_7 }; }
        }

        /// <summary>The eight line sizes linesize[0..7] (a copy).</summary>
        public int[] linesize
        {
            get { return new int[] { linesize_0, linesize_1, linesize_2, linesize_3, linesize_4, linesize_5, linesize_6, linesize_7 }; }
        }

        /// <summary>FFmpeg 5.1 has no pkt_pts: the decoders put the packet's pts in pts.</summary>
        public long pkt_pts
        {
            get { return pts; }
            set { pts = value; }
        }
    }

    /// <summary>
    /// The picture of a bitmap subtitle rectangle: 5.1 holds its planes in data[4]/linesize[4]
    /// instead of the removed AVPicture pict.
    /// </summary>
    public partial struct AVSubtitleRect
    {
        /// <summary>The planes as the old AVPicture pict (a copy).</summary>
        public AVPicture pict
        {
            get
            {
                return new AVPicture
                {
                    data = new IntPtr[] { data_0, data_1, data_2, data_3, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero },
                    linesize = new int[] { linesize_0, linesize_1, linesize_2, linesize_3, 0, 0, 0, 0 }
                };
            }
        }
    }

    /// <summary>
    /// The old AVPicture (eight plane pointers and line sizes), removed from FFmpeg; the layer fills
    /// it through libavutil's av_image_* functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AVPicture
    {
        /// <summary>Plane pointers.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public IntPtr[] data;
        /// <summary>Bytes per line of each plane.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public int[] linesize;
    }

    /// <summary>
    /// AVCodecContext fields FFmpeg 5.1 removed.
    /// </summary>
    public partial struct AVCodecContext
    {
        /// <summary>coded_frame is gone from 5.1: always a null pointer.</summary>
        public IntPtr coded_frame
        {
            get { return IntPtr.Zero; }
        }
    }

    /// <summary>
    /// Old capability and flag names read through AVCodec.
    /// </summary>
    public partial struct AVCodec
    {
        /// <summary>AV_CODEC_CAP_DR1.</summary>
        public const int CODEC_CAP_DR1 = 0x0002;
        /// <summary>CODEC_FLAG_EMU_EDGE no longer exists in 5.1: it sets nothing.</summary>
        public const int CODEC_FLAG_EMU_EDGE = 0;
    }

    /// <summary>
    /// Flags read through AVFormatContext, and the removed filename (now the url field).
    /// </summary>
    public partial struct AVFormatContext
    {
        /// <summary>AVFMT_FLAG_GENPTS.</summary>
        public const int AVFMT_FLAG_GENPTS = 0x0001;
        /// <summary>AV_CODEC_FLAG2_FAST.</summary>
        public const int AV_CODEC_FLAG2_FAST = 1;
        /// <summary>CODEC_FLAG_EMU_EDGE no longer exists in 5.1: it sets nothing.</summary>
        public const int AV_CODEC_FLAG_EMU_EDGE = 0;

        /// <summary>The file name or URL (5.1's url), as text or as its UTF-8 bytes.</summary>
        public NativeString filename
        {
            get { return new NativeString(url); }
        }
    }

    /// <summary>
    /// AVStream members FFmpeg 5.1 removed: codec is a codec context the layer keeps per stream
    /// (made from codecpar), first_dts reads start_time.
    /// </summary>
    public partial struct AVStream
    {
        /// <summary>AV_DISPOSITION_ATTACHED_PIC.</summary>
        public const int AV_DISPOSITION_ATTACHED_PIC = 0x0400;

        /// <summary>The stream's codec context (one per stream, kept by the layer; see AVFormatDll).</summary>
        public IntPtr codec
        {
            get { return AVFormatDll.stream_codec(codecpar, time_base); }
        }

        /// <summary>5.1 keeps first_dts private; the start time stands in for it.</summary>
        public long first_dts
        {
            get { return start_time; }
        }
    }

    /// <summary>
    /// AVInputFormat flags read through the struct.
    /// </summary>
    public partial struct AVInputFormat
    {
        /// <summary>AVFMT_TS_DISCONT.</summary>
        public const int AVFMT_TS_DISCONT = 0x0200;
    }

    /// <summary>
    /// The interrupt callback: its function is set as a delegate, which is kept alive here.
    /// </summary>
    public partial struct AVIOInterruptCB
    {
        /// <summary>int (*callback)(void *opaque): nonzero stops the blocking I/O.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Callback(IntPtr opaque);

        private static readonly System.Collections.Generic.List<Callback> alive = new System.Collections.Generic.List<Callback>();

        /// <summary>The callback; setting it stores its native entry point.</summary>
        public Callback callback
        {
            get { return cbptr == IntPtr.Zero ? null : (Callback)Marshal.GetDelegateForFunctionPointer(cbptr, typeof(Callback)); }
            set
            {
                if (value != null)
                {
                    // By reference: two delegates of one method on one object are Equal, yet each
                    // has its own entry point, which lives only as long as that delegate.
                    lock (alive)
                    {
                        if (!alive.Exists(d => ReferenceEquals(d, value)))
                            alive.Add(value);
                    }
                }
                cbptr = value == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(value);
            }
        }
    }

    /// <summary>
    /// A NUL-terminated UTF-8 string owned by native code, usable as text or as its bytes.
    /// </summary>
    public struct NativeString
    {
        private readonly IntPtr ptr;

        /// <summary>Wraps the native pointer.</summary>
        public NativeString(IntPtr p)
        {
            ptr = p;
        }

        /// <summary>The text (null for a null pointer).</summary>
        public static implicit operator string(NativeString s)
        {
            return AVUtil.PtrToStringUTF8(s.ptr);
        }

        /// <summary>The UTF-8 bytes without the terminating NUL.</summary>
        public static implicit operator byte[](NativeString s)
        {
            string t = AVUtil.PtrToStringUTF8(s.ptr);
            return t == null ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(t);
        }

        /// <summary>The text.</summary>
        public override string ToString()
        {
            return (string)this;
        }
    }
}

namespace FFMpegCommon
{
    /// <summary>
    /// Mirror of FFmpeg 5.1's AVFilterGraph (used by the player) with the fields the port uses at their 5.1 offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 88)]
    public partial struct AVFilterGraph
    {
        [FieldOffset(8)] public IntPtr filters;
        [FieldOffset(16)] public uint nb_filters;
    }
}

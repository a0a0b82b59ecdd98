using System;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// FFmpeg's enum AVMediaType.
    /// </summary>
    public enum AVMediaType
    {
        AVMEDIA_TYPE_UNKNOWN = -1,
        AVMEDIA_TYPE_VIDEO = 0,
        AVMEDIA_TYPE_AUDIO = 1,
        AVMEDIA_TYPE_DATA = 2,
        AVMEDIA_TYPE_SUBTITLE = 3,
        AVMEDIA_TYPE_ATTACHMENT = 4,
        AVMEDIA_TYPE_NB = 5
    }

    /// <summary>
    /// FFmpeg 5.1's enum AVPixelFormat (the formats the port names; others are plain values).
    /// </summary>
    public enum AVPixelFormat
    {
        AV_PIX_FMT_NONE = -1,
        AV_PIX_FMT_YUV420P = 0,
        AV_PIX_FMT_YUYV422 = 1,
        AV_PIX_FMT_RGB24 = 2,
        AV_PIX_FMT_BGR24 = 3,
        AV_PIX_FMT_YUV422P = 4,
        AV_PIX_FMT_YUV444P = 5,
        AV_PIX_FMT_YUV410P = 6,
        AV_PIX_FMT_YUV411P = 7,
        AV_PIX_FMT_GRAY8 = 8,
        AV_PIX_FMT_PAL8 = 11,
        AV_PIX_FMT_YUVJ420P = 12,
        AV_PIX_FMT_YUVJ422P = 13,
        AV_PIX_FMT_YUVJ444P = 14,
        AV_PIX_FMT_NV12 = 23,
        AV_PIX_FMT_ARGB = 25,
        AV_PIX_FMT_RGBA = 26,
        AV_PIX_FMT_ABGR = 27,
        AV_PIX_FMT_BGRA = 28,
        AV_PIX_FMT_YUVA420P = 33
    }

    /// <summary>
    /// FFmpeg 5.1's enum AVCodecID (the codecs the port names; others are plain values).
    /// </summary>
    public enum AVCodecID
    {
        AV_CODEC_ID_NONE = 0,
        AV_CODEC_ID_MPEG1VIDEO = 1,
        AV_CODEC_ID_MPEG2VIDEO = 2,
        AV_CODEC_ID_H263 = 4,
        AV_CODEC_ID_MJPEG = 7,
        AV_CODEC_ID_LJPEG = 9,
        AV_CODEC_ID_MPEG4 = 12,
        AV_CODEC_ID_RAWVIDEO = 13,
        AV_CODEC_ID_MSMPEG4V3 = 16,
        AV_CODEC_ID_WMV2 = 18,
        AV_CODEC_ID_FLV1 = 21,
        AV_CODEC_ID_H264 = 27,
        AV_CODEC_ID_THEORA = 30,
        AV_CODEC_ID_PNG = 61,
        AV_CODEC_ID_GIF = 97,
        AV_CODEC_ID_VP8 = 139,
        AV_CODEC_ID_VP9 = 167,
        AV_CODEC_ID_HEVC = 173,
        AV_CODEC_ID_PCM_S16LE = 65536,
        AV_CODEC_ID_AMR_NB = 73728,
        AV_CODEC_ID_MP2 = 86016,
        AV_CODEC_ID_MP3 = 86017,
        AV_CODEC_ID_AAC = 86018,
        AV_CODEC_ID_AC3 = 86019,
        AV_CODEC_ID_VORBIS = 86021,
        AV_CODEC_ID_WMAV2 = 86024,
        AV_CODEC_ID_FLAC = 86028,
        AV_CODEC_ID_OPUS = 86076,
        AV_CODEC_ID_DVD_SUBTITLE = 94208,
        AV_CODEC_ID_DVB_SUBTITLE = 94209,
        AV_CODEC_ID_TEXT = 94210,
        AV_CODEC_ID_XSUB = 94211,
        AV_CODEC_ID_SSA = 94212,
        AV_CODEC_ID_MOV_TEXT = 94213,
        AV_CODEC_ID_SUBRIP = 94225,
        AV_CODEC_ID_WEBVTT = 94226,
        AV_CODEC_ID_ASS = 94230
    }

    /// <summary>
    /// FFmpeg's enum AVSampleFormat.
    /// </summary>
    public enum AVSampleFormat
    {
        AV_SAMPLE_FMT_NONE = -1,
        AV_SAMPLE_FMT_U8 = 0,
        AV_SAMPLE_FMT_S16 = 1,
        AV_SAMPLE_FMT_S32 = 2,
        AV_SAMPLE_FMT_FLT = 3,
        AV_SAMPLE_FMT_DBL = 4,
        AV_SAMPLE_FMT_U8P = 5,
        AV_SAMPLE_FMT_S16P = 6,
        AV_SAMPLE_FMT_S32P = 7,
        AV_SAMPLE_FMT_FLTP = 8,
        AV_SAMPLE_FMT_DBLP = 9,
        AV_SAMPLE_FMT_S64 = 10,
        AV_SAMPLE_FMT_S64P = 11
    }

    /// <summary>
    /// FFmpeg's enum AVDiscard.
    /// </summary>
    public enum AVDiscard
    {
        AVDISCARD_NONE = -16,
        AVDISCARD_DEFAULT = 0,
        AVDISCARD_NONREF = 8,
        AVDISCARD_BIDIR = 16,
        AVDISCARD_NONINTRA = 24,
        AVDISCARD_NONKEY = 32,
        AVDISCARD_ALL = 48
    }

    /// <summary>
    /// FFmpeg's enum AVFieldOrder.
    /// </summary>
    public enum AVFieldOrder
    {
        AV_FIELD_UNKNOWN = 0,
        AV_FIELD_PROGRESSIVE = 1,
        AV_FIELD_TT = 2,
        AV_FIELD_BB = 3,
        AV_FIELD_TB = 4,
        AV_FIELD_BT = 5
    }

    /// <summary>
    /// FFmpeg's enum AVPictureType (first values).
    /// </summary>
    public enum AVPictureType
    {
        AV_PICTURE_TYPE_NONE = 0,
        AV_PICTURE_TYPE_I = 1,
        AV_PICTURE_TYPE_P = 2,
        AV_PICTURE_TYPE_B = 3
    }

    /// <summary>
    /// FFmpeg 5.1's enum AVOptionType.
    /// </summary>
    public enum AVOptionType
    {
        AV_OPT_TYPE_FLAGS = 0,
        AV_OPT_TYPE_INT = 1,
        AV_OPT_TYPE_INT64 = 2,
        AV_OPT_TYPE_DOUBLE = 3,
        AV_OPT_TYPE_FLOAT = 4,
        AV_OPT_TYPE_STRING = 5,
        AV_OPT_TYPE_RATIONAL = 6,
        AV_OPT_TYPE_BINARY = 7,
        AV_OPT_TYPE_DICT = 8,
        AV_OPT_TYPE_UINT64 = 9,
        AV_OPT_TYPE_CONST = 10,
        AV_OPT_TYPE_IMAGE_SIZE = 11,
        AV_OPT_TYPE_PIXEL_FMT = 12,
        AV_OPT_TYPE_SAMPLE_FMT = 13,
        AV_OPT_TYPE_VIDEO_RATE = 14,
        AV_OPT_TYPE_DURATION = 15,
        AV_OPT_TYPE_COLOR = 16,
        AV_OPT_TYPE_CHANNEL_LAYOUT = 17,
        AV_OPT_TYPE_BOOL = 18,
        AV_OPT_TYPE_CHLAYOUT = 19
    }
    /// <summary>
    /// The compliance levels (FF_COMPLIANCE_*) compared with strict_std_compliance.
    /// </summary>
    public enum AVStrict
    {
        AV_STRICT_VERY_STRICT = 2,
        AV_STRICT_STRICT = 1,
        AV_STRICT_NORMAL = 0,
        AV_STRICT_UNOFFICIAL = -1,
        AV_STRICT_EXPERIMENTAL = -2
    }

    /// <summary>
    /// AVERROR values of the errno codes the port returns; EGENERIC is AVERROR_UNKNOWN.
    /// </summary>
    public enum AVERROR
    {
        EAGAIN = -11,
        ENOMEM = -12,
        EGENERIC = -1313558101
    }

    /// <summary>
    /// The av_dict_* flags as an enum.
    /// </summary>
    public enum AV_DICT
    {
        AV_DICT_MATCH_CASE = 1,
        AV_DICT_IGNORE_SUFFIX = 2,
        AV_DICT_DONT_OVERWRITE = 16,
        AV_DICT_APPEND = 32
    }

    /// <summary>
    /// Which hardware decoder an input stream asks for (ffmpeg's HWAccelID).
    /// </summary>
    public enum HWAccelID
    {
        HWACCEL_NONE = 0,
        HWACCEL_AUTO,
        HWACCEL_VDPAU,
        HWACCEL_DXVA2,
        HWACCEL_VDA
    }

    /// <summary>
    /// What is finished for an output stream (ffmpeg's OSTFinished); 0 = still running.
    /// </summary>
    [Flags]
    public enum OSTFinished
    {
        ENCODER_FINISHED = 1,
        MUXER_FINISHED = 2
    }

    /// <summary>
    /// Indexes of the forced-keyframe expression constants (n, n_forced, prev_forced_n,
    /// prev_forced_t, t).
    /// </summary>
    public enum ForcedKeyframesEnum
    {
        FKF_N = 0,
        FKF_N_FORCED,
        FKF_PREV_FORCED_N,
        FKF_PREV_FORCED_T,
        FKF_T,
        FKF_NB
    }

    /// <summary>
    /// The same indexes as ForcedKeyframesEnum, as int constants.
    /// </summary>
    public static class AVForcedKeyFrames
    {
        public const int FKF_N = (int)ForcedKeyframesEnum.FKF_N;
        public const int FKF_N_FORCED = (int)ForcedKeyframesEnum.FKF_N_FORCED;
        public const int FKF_PREV_FORCED_N = (int)ForcedKeyframesEnum.FKF_PREV_FORCED_N;
        public const int FKF_PREV_FORCED_T = (int)ForcedKeyframesEnum.FKF_PREV_FORCED_T;
    }

    /// <summary>
    /// Video sync methods (ffmpeg's -vsync): passthrough, constant and variable frame rate.
    /// </summary>
    public enum VSYNC
    {
        VSYNC_AUTO = -1,
        VSYNC_PASSTHROUGH = 0,
        VSYNC_CFR = 1,
        VSYNC_VFR = 2
    }

    /// <summary>
    /// Why an input stream is decoded: for an output stream, for a filter (bits of decoding_needed).
    /// </summary>
    [Flags]
    public enum DecodeingNeeded
    {
        DECODING_FOR_OST = 1,
        DECODING_FOR_FILTER = 2
    }

    /// <summary>
    /// Negative AVERROR codes the port compares results with.
    /// </summary>
    public static class AVError
    {
        public const int EINVAL = -22;
        public const int ENOMEM = -12;
        public const int EXPERIMENTAL = -733130664;
    }

    /// <summary>
    /// C constants of the ffmpeg tool: errno values (positive), limits, log level and search flags.
    /// </summary>
    public static class ffmpeg
    {
        public const int ENOMEM = 12;
        public const int EINVAL = 22;
        public const int AVERROR_EINVAL = -EINVAL;
        public const int INT_MAX = int.MaxValue;
        public const int AV_LOG_DEBUG = 48;
        public const int AV_OPT_SEARCH_CHILDREN = AVOptSearchFlags.AV_OPT_SEARCH_CHILDREN;
        public const int AV_OPT_SEARCH_FAKE_OBJ = AVOptSearchFlags.AV_OPT_SEARCH_FAKE_OBJ;
    }

    /// <summary>
    /// AVOutputFormat flags (AVFMT_*).
    /// </summary>
    public static class AVFormat
    {
        public const int AVFMT_NOFILE = 0x0001;
        public const int AVFMT_NEEDNUMBER = 0x0002;
        public const int AVFMT_GLOBALHEADER = 0x0040;
        public const int AVFMT_VARIABLE_FPS = 0x0400;
        public const int AVFMT_NOSTREAMS = 0x1000;
    }

    /// <summary>
    /// The AVFMT_* flags under the name the converter uses.
    /// </summary>
    public static class AVFMT_FLAGS
    {
        public const int AVFMT_NOFILE = AVFormat.AVFMT_NOFILE;
        public const int AVFMT_NEEDNUMBER = AVFormat.AVFMT_NEEDNUMBER;
    }

    /// <summary>
    /// av_dict_* flags.
    /// </summary>
    public static class AVDictFlags
    {
        public const int AV_DICT_IGNORE_SUFFIX = (int)AV_DICT.AV_DICT_IGNORE_SUFFIX;
        public const int AV_DICT_DONT_OVERWRITE = (int)AV_DICT.AV_DICT_DONT_OVERWRITE;
    }

    /// <summary>
    /// The dictionary flag the converter reads through AVOpt.
    /// </summary>
    public static class AVOpt
    {
        public const int AV_DICT_DONT_OVERWRITE = (int)AV_DICT.AV_DICT_DONT_OVERWRITE;
    }

    /// <summary>
    /// av_opt_find search flags.
    /// </summary>
    public static class AVOptSearchFlags
    {
        public const int AV_OPT_SEARCH_CHILDREN = 0x0001;
        public const int AV_OPT_SEARCH_FAKE_OBJ = 0x0002;
    }

    /// <summary>
    /// AVOption.flags bits.
    /// </summary>
    public static class AVOptFlags
    {
        public const int AV_OPT_FLAG_ENCODING_PARAM = 1;
    }

    /// <summary>
    /// AVCodec.capabilities bits.
    /// </summary>
    public static class AVCodecCap
    {
        public const int AV_CODEC_CAP_VARIABLE_FRAME_SIZE = 1 << 16;
    }

    /// <summary>
    /// AVCodecDescriptor.props bits.
    /// </summary>
    public static class AVDescriptorProperties
    {
        public const int AV_CODEC_PROP_BITMAP_SUB = 1 << 16;
        public const int AV_CODEC_PROP_TEXT_SUB = 1 << 17;
    }

    /// <summary>
    /// AVPixFmtDescriptor.flags bits.
    /// </summary>
    public static class AVPixFmtFlag
    {
        public const ulong AV_PIX_FMT_FLAG_HWACCEL = 1 << 3;
    }

    /// <summary>
    /// avio_open flags.
    /// </summary>
    public static class AVIOFlag
    {
        public const int AVIO_FLAG_READ = 1;
        public const int AVIO_FLAG_WRITE = 2;
    }

    /// <summary>
    /// AVStream.disposition bits.
    /// </summary>
    public static class AVDisposition
    {
        public const int AV_DISPOSITION_DEFAULT = 0x0001;
        public const int AV_DISPOSITION_ATTACHED_PIC = 0x0400;
    }

    /// <summary>
    /// The OptionDef.flags bits under the name the option code uses: they are OptionDef's own.
    /// </summary>
    public class Options : OptionDef
    {
    }

    /// <summary>
    /// C macros the player uses: swscale's SWS_BICUBIC, EINVAL and AVERROR().
    /// </summary>
    public static class Defines
    {
        public const int SWS_BICUBIC = 4;
        public const int EINVAL = 22;

        /// <summary>AVERROR(e): the negative error code.</summary>
        public static int AVERROR(int e)
        {
            return -e;
        }
    }

    /// <summary>
    /// The whence values of avio_seek.
    /// </summary>
    public static class SEEK
    {
        public const int SEEK_CUR = 1;
    }

    /// <summary>
    /// AV_NOPTS_VALUE: no timestamp.
    /// </summary>
    public static class Utils
    {
        public const long AV_NOPTS_VALUE = long.MinValue;
    }
}

namespace FFMpegPlay
{
    /// <summary>
    /// libavcodec's RDFTransformType (avfft.h), the transform of the player's spectrum display.
    /// </summary>
    public enum RDFTransformType
    {
        DFT_R2C = 0,
        IDFT_C2R,
        IDFT_R2C,
        DFT_C2R
    }
}

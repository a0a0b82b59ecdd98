using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Helpers shared by the converter and the player: C library functions and macros of the
    /// ported code, the locked codec/format openers, and media and time helpers.
    /// </summary>
    public static partial class CommonClass
    {
        private static readonly object avcodec_lock = new object();
        private static readonly object avformat_lock = new object();

        /// <summary>
        /// strtol: the number at the start of s (leading blanks, sign, "0x" hex or "0" octal for
        /// base 0); end is the index where the number stops (0 when there is none).
        /// </summary>
        public static long ConvertToLong(string s, out int end, int numbase)
        {
            end = 0;
            if (s == null)
                return 0;
            int i = 0;
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
            bool neg = false;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                neg = s[i++] == '-';
            if ((numbase == 0 || numbase == 16) && i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X') && Uri.IsHexDigit(i + 2 < s.Length ? s[i + 2] : 'g'))
            {
                i += 2;
                numbase = 16;
            }
            else if (numbase == 0)
                numbase = i < s.Length && s[i] == '0' ? 8 : 10;
            long v = 0;
            int start = i;
            for (; i < s.Length; i++)
            {
                int d = char.IsDigit(s[i]) ? s[i] - '0' : char.IsLetter(s[i]) ? char.ToLowerInvariant(s[i]) - 'a' + 10 : 99;
                if (d >= numbase)
                    break;
                v = v * numbase + d;
            }
            if (i > start)
                end = i;
            return neg ? -v : v;
        }

        /// <summary>atoi: the leading decimal number of s, also stored in value.</summary>
        public static int atoi(string s, ref int value)
        {
            int end;
            value = (int)ConvertToLong(s, out end, 10);
            return value;
        }

        /// <summary>Copies len bytes of native memory from src to dst; nothing when len is 0 (src may then be null).</summary>
        public static void CopyMemory(IntPtr dst, IntPtr src, long len)
        {
            if (len == 0)
                return;
            byte[] b = new byte[len];
            Marshal.Copy(src, b, 0, (int)len);
            Marshal.Copy(b, 0, dst, (int)len);
        }

        /// <summary>The larger of a and b.</summary>
        public static T FFMAX<T>(T a, T b) where T : IComparable<T>
        {
            return a.CompareTo(b) > 0 ? a : b;
        }

        /// <summary>The smaller of a and b.</summary>
        public static T FFMIN<T>(T a, T b) where T : IComparable<T>
        {
            return a.CompareTo(b) > 0 ? b : a;
        }

        /// <summary>MKTAG: four characters as a little-endian tag.</summary>
        public static int MKTAG(char a, char b, char c, char d)
        {
            return a | (b << 8) | (c << 16) | (d << 24);
        }

        /// <summary>lrint: x rounded to the nearest integer (halves to even).</summary>
        public static long lrint(double x)
        {
            return (long)Math.Round(x, MidpointRounding.ToEven);
        }

        /// <summary>lrintf: x rounded to the nearest int (halves to even).</summary>
        public static int lrintf(double x)
        {
            return (int)Math.Round(x, MidpointRounding.ToEven);
        }

        /// <summary>strlen of a native string.</summary>
        public static int IntptrBytesLen(IntPtr p)
        {
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0)
                n++;
            return n;
        }

        /// <summary>
        /// Opens the codec under one lock. Options FFmpeg 5.1 no longer has (its frames are always
        /// reference counted, its packets keep side data apart) are taken out first.
        /// </summary>
        public static int Lock_Avcodec_Open(IntPtr avctx, IntPtr codec, ref IntPtr options)
        {
            AVUtil.av_dict_set(ref options, "refcounted_frames", null, 0);
            AVUtil.av_dict_set(ref options, "side_data_only_packets", null, 0);
            lock (avcodec_lock)
            {
                return AVCodecDll.avcodec_open2(avctx, codec, ref options);
            }
        }

        /// <summary>
        /// Reads the streams' parameters (avformat_find_stream_info) under one lock; opts holds one
        /// codec options dictionary per stream, or is null.
        /// </summary>
        public static int Lock_Avformat_Find_Stream_Info(IntPtr ic, IntPtr[] opts)
        {
            IntPtr list = IntPtr.Zero;
            try
            {
                if (opts != null && opts.Length > 0)
                {
                    list = Marshal.AllocHGlobal(opts.Length * IntPtr.Size);
                    Marshal.Copy(opts, 0, list, opts.Length);
                }
                lock (avformat_lock)
                {
                    return AVFormatDll.avformat_find_stream_info(ic, list);
                }
            }
            finally
            {
                if (list != IntPtr.Zero)
                {
                    // avformat_find_stream_info may replace the dictionaries: hand back the new ones.
                    Marshal.Copy(list, opts, 0, opts.Length);
                    Marshal.FreeHGlobal(list);
                }
            }
        }

        /// <summary>Milliseconds as an SRT time, "hh:mm:ss,fff".</summary>
        public static string ConvertMillisecondToTime(long ms)
        {
            return string.Format("{0:00}:{1:00}:{2:00},{3:000}", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000);
        }

        /// <summary>Compares two doubles with a tolerance of 1e-6: -1, 0 or 1.</summary>
        public static int CompareDouble(double a, double b)
        {
            if (Math.Abs(a - b) < 1e-6)
                return 0;
            return a > b ? 1 : -1;
        }

        /// <summary>
        /// The largest rectangle of the aspect ratio (width / height) inside width x height,
        /// centred: its size and offset go to rect.
        /// </summary>
        public static void GetCropRect(ref Rectangle rect, int width, int height, double ratio)
        {
            if (ratio <= 0 || height <= 0)
            {
                rect = new Rectangle(0, 0, width, height);
                return;
            }
            int w = width, h = height;
            if ((double)width / height > ratio)
                w = (int)Math.Round(height * ratio);
            else
                h = (int)Math.Round(width / ratio);
            rect = new Rectangle((width - w) / 2, (height - h) / 2, w, h);
        }

        /// <summary>The duration of a media file in microseconds (0 if it cannot be read).</summary>
        public static long GetMediaDuration(string path)
        {
            IntPtr ic = IntPtr.Zero;
            IntPtr opts = IntPtr.Zero;
            if (string.IsNullOrEmpty(path) || AVFormatDll.avformat_open_input(ref ic, path, IntPtr.Zero, ref opts) < 0)
                return 0;
            try
            {
                if (Lock_Avformat_Find_Stream_Info(ic, null) < 0)
                    return 0;
                long d = ((AVFormatContext)Marshal.PtrToStructure(ic, typeof(AVFormatContext))).duration;
                return d == Utils.AV_NOPTS_VALUE || d < 0 ? 0 : d;
            }
            finally
            {
                AVFormatDll.avformat_close_input(ref ic);
            }
        }
    }
}

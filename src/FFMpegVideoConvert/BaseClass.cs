/*
 * Holds five native option handles, each starting as a null pointer, and media type numbers that
 * serve as indices into per-type arrays.
 */
using System;
using Zenvitor.Infrastructure;

namespace FFMpegVideoConvert
{
    public class BaseClass
    {
        public IntPtr sws_opts = new IntPtr(0);
        public IntPtr swr_opts = new IntPtr(0);
        public IntPtr format_opts = new IntPtr(0);
        public IntPtr codec_opts = new IntPtr(0);
        public IntPtr resample_opts = new IntPtr(0);

        /// <summary>AVMediaType values as indices of per-type arrays; AVMEDIA_TYPE_NB is their length.</summary>
        public const int AVMEDIA_TYPE_VIDEO = 0;
        public const int AVMEDIA_TYPE_AUDIO = 1;
        /// <summary>
        /// Value 2 is skipped, so SUBTITLE uses slot 3 of an array sized AVMEDIA_TYPE_NB, which is
        /// 5.
        /// </summary>
        public const int AVMEDIA_TYPE_SUBTITLE = 3;
        public const int AVMEDIA_TYPE_NB = 5;
    }
}

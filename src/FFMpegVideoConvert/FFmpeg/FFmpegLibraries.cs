using System;
using System.Text;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Checks at start that the loaded FFmpeg libraries have the major versions of FFmpeg 5.1, whose
    /// struct layouts the mirrors in this folder use.
    /// </summary>
    public static class FFmpegLibraries
    {
        /// <summary>
        /// null when libavutil 57, libavcodec 59, libavformat 59, libavfilter 8, libswscale 6 and
        /// libswresample 4 are loaded; otherwise a message naming what is missing or different
        /// (also logged).
        /// </summary>
        public static string Check()
        {
            StringBuilder bad = new StringBuilder();
            Expect(bad, "libavutil", 57, () => AVUtil.avutil_version());
            Expect(bad, "libavcodec", 59, () => AVCodecDll.avcodec_version());
            Expect(bad, "libavformat", 59, () => AVFormatDll.avformat_version());
            Expect(bad, "libavfilter", 8, () => AVFilterDll.avfilter_version());
            Expect(bad, "libswscale", 6, () => SWScale.swscale_version());
            Expect(bad, "libswresample", 4, () => SWResample.swresample_version());
            if (bad.Length == 0)
                return null;
            string msg = "The FFmpeg libraries do not match FFmpeg 5.1, which this program is built for:" + bad
                + Environment.NewLine + "Converting and playing will not work. Install FFmpeg 5.1's libraries (Debian 12: libavcodec59, libavformat59, libavfilter8, libavutil57, libswscale6, libswresample4).";
            Zenvitor.Infrastructure.Utility.Log.E(msg);
            return msg;
        }

        private static void Expect(StringBuilder bad, string name, uint major, Func<uint> version)
        {
            try
            {
                uint v = version();
                if (v >> 16 != major)
                    bad.AppendFormat("{0}{1} {2}.{3}.{4} is loaded, {1} {5} is needed.", Environment.NewLine, name, v >> 16, (v >> 8) & 0xff, v & 0xff, major);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                bad.AppendFormat("{0}{1} {2} cannot be loaded ({3}).", Environment.NewLine, name, major, e.Message);
            }
        }
    }
}

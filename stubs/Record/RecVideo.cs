// Stand-in for the video part of the native recording engine Zenvitor.Utils.Record: the lists of
// regions, codecs, bitrates, frame rates and formats that Debian's ffmpeg records with.
namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// The video choices of the engine; every list is null until <see cref="Rec.Init"/>.
    /// </summary>
    public static class RecVideo
    {
        /// <summary>
        /// The default video choices; each lies in its list.
        /// </summary>
        public class DefaultOption
        {
            /// <summary>The default codec.</summary>
            public string VideoCodec { get; internal set; }

            /// <summary>The default bitrate in kbit/s.</summary>
            public int Bitrate { get; internal set; }

            /// <summary>The default frames per second.</summary>
            public float FrameRate { get; internal set; }
        }

        /// <summary>Preset region sizes, each holding "&lt;width&gt;x&lt;height&gt;".</summary>
        public static string[] VideoPresetRegions { get; private set; }

        /// <summary>The codecs a recording can use.</summary>
        public static string[] VideoCodecs { get; private set; }

        /// <summary>The bitrates in kbit/s.</summary>
        public static int[] Bitrates { get; private set; }

        /// <summary>The frame rates.</summary>
        public static float[] FrameRates { get; private set; }

        /// <summary>The video file formats (their names are the file extensions).</summary>
        public static string[] OutputFormats { get; private set; }

        /// <summary>The default choices.</summary>
        public static DefaultOption DefaultOptions { get; private set; }

        /// <summary>
        /// Fills the lists.
        /// </summary>
        internal static void Load()
        {
            VideoPresetRegions = new[] { "320x240", "640x480", "800x600", "1024x768", "HD 1280x720", "Full HD 1920x1080" };
            VideoCodecs = new[] { "H264", "MPEG4", "MJPEG" };
            Bitrates = new[] { 500, 1000, 2000, 4000, 8000 };
            FrameRates = new[] { 10f, 15f, 20f, 25f, 30f };
            OutputFormats = new[] { "MP4", "AVI", "MKV", "MOV" };
            DefaultOptions = new DefaultOption { VideoCodec = "H264", Bitrate = 2000, FrameRate = 25f };
        }

        /// <summary>
        /// Empties the lists (back to null).
        /// </summary>
        internal static void Unload()
        {
            VideoPresetRegions = VideoCodecs = OutputFormats = null;
            Bitrates = null;
            FrameRates = null;
            DefaultOptions = null;
        }

        /// <summary>
        /// The ffmpeg encoder arguments of a codec name; an unknown name takes the default codec.
        /// </summary>
        internal static string EncoderArguments(string codec)
        {
            switch (codec)
            {
                case "MPEG4":
                    return " -c:v mpeg4 -pix_fmt yuv420p";
                case "MJPEG":
                    return " -c:v mjpeg -pix_fmt yuvj420p";
                default:
                    return " -c:v libx264 -preset ultrafast -pix_fmt yuv420p";
            }
        }
    }
}

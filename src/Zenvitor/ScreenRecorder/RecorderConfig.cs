namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// The recorder's settings, each read from and written to the settings file through <see cref="Ini"/>.
    /// An unset text reads as "", an unset number as 0.
    /// </summary>
    public static class RecorderConfig
    {
        private const string RecordSection = "Record";
        private const string OutputSection = "Output";

        /// <summary>
        /// Name of the chosen audio input (an enumAudioInput name).
        /// </summary>
        public static string RecAudioInput
        {
            get { return Ini.Get(RecordSection, "AudioInput", ""); }
            set { Ini.Write(RecordSection, "AudioInput", value); }
        }

        /// <summary>
        /// Name of the chosen audio quality (an enumAudioQuality name).
        /// </summary>
        public static string RecAudioQuality
        {
            get { return Ini.Get(RecordSection, "AudioQuality", ""); }
            set { Ini.Write(RecordSection, "AudioQuality", value); }
        }

        /// <summary>
        /// Name of the chosen video codec.
        /// </summary>
        public static string RecVideoCodec
        {
            get { return Ini.Get(RecordSection, "VideoCodec", ""); }
            set { Ini.Write(RecordSection, "VideoCodec", value); }
        }

        /// <summary>
        /// Chosen video bitrate.
        /// </summary>
        public static int RecVideoBitrate
        {
            get { return Ini.Get(RecordSection, "VideoBitrate", 0); }
            set { Ini.Write(RecordSection, "VideoBitrate", value); }
        }

        /// <summary>
        /// Chosen video frame rate.
        /// </summary>
        public static float RecVideoFrameRate
        {
            get { return Ini.Get(RecordSection, "VideoFrameRate", 0f); }
            set { Ini.Write(RecordSection, "VideoFrameRate", value); }
        }

        /// <summary>
        /// Chosen video file format (one of RecordEnv.VideoFileFormats).
        /// </summary>
        public static string RecVideoFormat
        {
            get { return Ini.Get(RecordSection, "VideoFormat", ""); }
            set { Ini.Write(RecordSection, "VideoFormat", value); }
        }

        /// <summary>
        /// Folder where new recordings are saved.
        /// </summary>
        public static string OutputAutoSaveDir
        {
            get { return Ini.Get(OutputSection, "AutoSaveDir", ""); }
            set { Ini.Write(OutputSection, "AutoSaveDir", value); }
        }
    }
}

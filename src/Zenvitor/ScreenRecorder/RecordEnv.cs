/*
 * Central static view of what the recording library offers and which recording settings are in
 * use. InitRecorder has to run first: it initialises Rec, fills empty RecorderConfig entries with
 * the library defaults and records whether playback and recording audio devices exist.
 * UninitRecorder releases Rec and allows the next InitRecorder to initialise it again. The
 * capability lists wrap the RecVideo, RecAudio and RecWebcam arrays and turn a null array into an
 * empty one, so callers can enumerate them without null checks. The device and setting getters
 * prefer the user's choice, a custom device or the stored config string, and otherwise fall back
 * to the library's default device or default option.
 */
using System;
using Zenvitor.Utils.Record;
using System.Drawing;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 录制环境
    /// </summary>
    public static class RecordEnv
    {
        /// <summary>
        /// Set only after Rec.Init returns without throwing, so a failed init is retried on the
        /// next InitRecorder call; UninitRecorder clears it.
        /// </summary>
        private static bool initialized = false; // 是否初始化了
        /// <summary>
        /// When non-null, this replaces the default playback device in UsingSystemSoundDevice;
        /// assigning null restores the default lookup. The microphone field below works the same
        /// way for recording devices.
        /// </summary>
        private static RecAudio.AudioDevice customUsingSystemSoundDevice = null; //用户自定义系统声音设备
        private static RecAudio.AudioDevice customUsingMicrophoneDevice = null; // 用户自定义麦克风设备

        /// <summary>
        /// 预设区域
        /// </summary>
        public static string[] PresetRegions
        {
            // A null library array becomes a new empty array, so callers can loop over it without
            // a null check; every capability list below follows the same pattern.
            get { if (RecVideo.VideoPresetRegions == null) return new string[0] { }; return RecVideo.VideoPresetRegions; }
        }

        /// <summary>
        /// Web摄像头设备
        /// </summary>
        public static WebCamDevice[] WebCamDevices
        {
            get { if (RecWebcam.WebCamDevices == null) return new WebCamDevice[0] { }; return RecWebcam.WebCamDevices; }
        }

        /// <summary>
        /// 支持的视频编码
        /// </summary>
        public static string[] VideoCodecs
        {
            get { if (RecVideo.VideoCodecs == null) return new string[0] { }; return RecVideo.VideoCodecs; }
        }

        /// <summary>
        /// 支持的视频编码码率
        /// </summary>
        public static int[] Bitrates
        {
            get { if (RecVideo.Bitrates == null) return new int[0] { }; return RecVideo.Bitrates; }
        }

        /// <summary>
        /// 支持的视频编码帧率
        /// </summary>
        public static float[] FrameRates
        {
            get { if (RecVideo.FrameRates == null) return new float[0] { }; return RecVideo.FrameRates; }
        }

        /// <summary>
        /// 视频文件格式
        /// </summary>
        public static string[] VideoFileFormats
        {
            get { if (RecVideo.OutputFormats == null) return new string[0] { }; return RecVideo.OutputFormats; }
        }

        /// <summary>
        /// 视频默认选项
        /// </summary>
        public static RecVideo.DefaultOption DefaultVedioOptions
        {
            // Unlike the lists, the library's default options are passed through with no null
            // substitution.
            get { return RecVideo.DefaultOptions; }
        }

        /// <summary>
        /// 音频设备
        /// </summary>
        public static RecAudio.AudioDevice[] AudioDevices
        {
            get { if (RecAudio.AudioDevices == null) return new RecAudio.AudioDevice[0] { }; return RecAudio.AudioDevices; }
        }

        /// <summary>
        /// 是否有播放设备
        /// </summary>
        public static bool HasPlaybackDevice
        {
            // Set by InitAudioDeviceStatus during InitRecorder; reads false until then.
            get;
            private set;
        }

        /// <summary>
        /// 是否有录制设备
        /// </summary>
        public static bool HasRecordingDevice
        { 
            get;
            private set;
        }

        /// <summary>
        /// 正在使用的系统声音设备
        /// </summary>
        public static RecAudio.AudioDevice UsingSystemSoundDevice
        {
            get
            {
                // A device the user chose wins. Otherwise the first non-null playback device
                // flagged IsDefault is returned, and null when no device has that flag, which
                // includes an empty device list.
                if (customUsingSystemSoundDevice != null)
                {
                    return customUsingSystemSoundDevice;
                }

                foreach (var d in AudioDevices)
                {
                    if (d != null && d.Type == enumAudioDeviceType.Playback && d.IsDefault) 
                    {
                        return d;
                    }
                }

                return null;
            }
            set
            {
                customUsingSystemSoundDevice = value;
                Logger.Info("RecordEnv", "UsingSystemSoundDevice", string.Format("Custom set system sound device to {0}.", value == null ? "null" : value.ToString()));
            }
        }

        /// <summary>
        /// 正在使用的系统声音的设备是否是用户自定义的
        /// </summary>
        public static bool IsUsingCustomSystemSoundDevice
        {
            get { return customUsingSystemSoundDevice != null; }
        }

        /// <summary>
        /// 正在使用的麦克风设备
        /// </summary>
        public static RecAudio.AudioDevice UsingMicrophoneDevice
        {
            get
            {
                if (customUsingMicrophoneDevice != null)
                {
                    return customUsingMicrophoneDevice;
                }

                // Same lookup as UsingSystemSoundDevice but over Recording devices, so with no
                // custom choice and no default recording device the result is null.
                foreach (var d in AudioDevices)
                {
                    if (d != null && d.Type == enumAudioDeviceType.Recording && d.IsDefault)
                    {
                        return d;
                    }
                }

                return null;
            }
            set
            {
                customUsingMicrophoneDevice = value;
                Logger.Info("RecordEnv", "UsingMicrophoneDevice", string.Format("Custom set microphone device to {0}.", value == null ? "null" : value.ToString()));
            }
        }

        /// <summary>
        /// 正在使用的麦克风声音的设备是否是用户自定义的
        /// </summary>
        public static bool IsUsingCustomMicrophoneDevice
        {
            get { return customUsingMicrophoneDevice != null; }
        }

        /// <summary>
        /// 正在使用的音频输入源
        /// </summary>
        public static enumAudioInput UsingAudioInput
        {
            get
            {
                // Compares the stored config string with each enum member's name case-sensitively,
                // so a stored value that differs only in letter case matches nothing and falls
                // through to the default.
                var inputs = Enum.GetValues(typeof(enumAudioInput)) as enumAudioInput[];

                foreach (var input in inputs)
                {
                    if (input.ToString() == RecorderConfig.RecAudioInput)
                    {
                        return input;
                    }
                }

                // The getter also rewrites an unknown or missing config value with the default
                // input's name, so the next read matches directly.
                RecorderConfig.RecAudioInput = RecAudio.DefaultOptions.Input.ToString();

                return RecAudio.DefaultOptions.Input;
            }
        }

        /// <summary>
        /// 正在使用的音频质量
        /// </summary>
        public static enumAudioQuality UsingAudioQuality
        {
            get
            {
                var qualities = Enum.GetValues(typeof(enumAudioQuality)) as enumAudioQuality[];

                foreach (var quality in qualities)
                {
                    if (quality.ToString() == RecorderConfig.RecAudioQuality)
                    {
                        return quality;
                    }
                }

                // As in UsingAudioInput, an unknown quality string is replaced in the config
                // before the default is returned.
                RecorderConfig.RecAudioQuality = RecAudio.DefaultOptions.Quality.ToString();

                return RecAudio.DefaultOptions.Quality;
            }
        }

        /// <summary>
        /// 正在使用的声音格式
        /// </summary>
        public static string UsingAudioFormat
        {
            // Set by InitRecConfig; null until InitRecorder has run.
            get;
            set;
        }

        /// <summary>
        /// 支持的音频输入源
        /// </summary>
        public static string[] AudioInputs
        {
            get { if (RecAudio.AudioInputs == null) return new string[0] { }; return RecAudio.AudioInputs; }
        }

        /// <summary>
        /// 支持的音频质量
        /// </summary>
        public static string[] AudioQualities
        {
            get { if (RecAudio.AudioQualitys == null) return new string[0] { }; return RecAudio.AudioQualitys; }
        }

        /// <summary>
        /// 支持的音频文件格式
        /// </summary>
        public static string[] AudioFormats
        {
            get { if (RecAudio.OutputFormats == null) return new string[0] { }; return RecAudio.OutputFormats; }
        }

        /// <summary>
        /// 音频默认选项
        /// </summary>
        public static RecAudio.DefaultOption DefaultAudioOptions
        {
            get { return RecAudio.DefaultOptions; }
        }

        /// <summary>
        /// 执行录制操作
        /// </summary>
        public static bool DoRecord(Rec.Option recOptions)
        {
            // Returns Rec.Start's result as is; nothing here checks that InitRecorder has run.
            return Rec.Start(recOptions);
        }

        /// <summary>
        /// 初始化Rec
        /// </summary>
        public static void InitRecorder()
        {
            // Returns early only after a successful init; after a failed one, each call retries
            // Rec.Init and applies the config defaults again.
            if (initialized == true)
            {
                return;
            }

            try
            {
                Rec.Init(true, true, true);
                initialized = true;
            }
            catch (Exception ex)
            {
                // A failed init is only logged; InitRecConfig and InitAudioDeviceStatus still run
                // and read whatever the library then reports.
                Logger.Error("RecordEnv", "InitRecorder", string.Format("Failed to init Rec, {0}.", ex.Message));
            }

            InitRecConfig();
            InitAudioDeviceStatus();
        }

        /// <summary>
        /// 反初始化Rec
        /// </summary>
        public static void UninitRecorder()
        {
            try
            {
                Rec.Release();
                // initialized is cleared only when Release does not throw; after a logged failure,
                // InitRecorder still returns early.
                initialized = false;
            }
            catch (Exception ex)
            {
                Logger.Error("RecordEnv", "UninitRecorder", string.Format("Failed to release Rec, {0}.", ex.Message));
            }
        }

        /// <summary>
        /// 获取预设区域的大小
        /// </summary>
        public static System.Drawing.Size GetPresetRegionSize(string sizeText)
        {
            if (string.IsNullOrEmpty(sizeText))
            {
                return System.Drawing.Size.Empty;
            }

            // Takes the first run of digits, an 'x' and more digits anywhere in the text, e.g.
            // "Custom 1280x720" gives Size(1280, 720). Text with no such run gives Size.Empty, and
            // so does a number too large for int, such as 99999999999x1, because TryParse fails on
            // it.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\d+x\d+",System.Text.RegularExpressions.RegexOptions.Compiled);
            var matches = regex.Matches(sizeText);

            if (matches.Count > 0)
            {
                var ss = matches[0].Value.Split(new char[] { 'x' });

                if (ss.Length > 1)
                {
                    int width;
                    int height;

                    if (int.TryParse(ss[0], out width) && int.TryParse(ss[1], out height))
                    {
                        return new System.Drawing.Size(width, height);
                    }
                }
            }

            return System.Drawing.Size.Empty;
        }

        /// <summary>
        /// 初始化录制配置
        /// </summary>
        private static void InitRecConfig()
        {
            // 录音格式，暂时只支持MP3
            UsingAudioFormat = "MP3";

            // Only empty values are replaced; a non-empty but unknown audio string is left for
            // UsingAudioQuality or UsingAudioInput to correct when it is read.
            if (RecorderConfig.RecAudioQuality == "")
            {
                RecorderConfig.RecAudioQuality = RecAudio.DefaultOptions.Quality.ToString();
            }

            if (RecorderConfig.RecAudioInput == "")
            {
                RecorderConfig.RecAudioInput = RecAudio.DefaultOptions.Input.ToString();
            }

            if (RecorderConfig.RecVideoCodec == "")
            {
                RecorderConfig.RecVideoCodec = RecVideo.DefaultOptions.VideoCodec;
            }

            // Zero counts as unset for bitrate and frame rate, so any non-zero stored value is
            // kept.
            if (RecorderConfig.RecVideoBitrate == 0)
            {
                RecorderConfig.RecVideoBitrate = RecVideo.DefaultOptions.Bitrate;
            }

            if (RecorderConfig.RecVideoFrameRate == 0)
            {
                RecorderConfig.RecVideoFrameRate = RecVideo.DefaultOptions.FrameRate;
            }
        }

        /// <summary>
        /// 初始化设备状态
        /// </summary>
        private static void InitAudioDeviceStatus()
        {
            // Both flags are reset first, so a repeated InitRecorder reflects the current device
            // list rather than an earlier true.
            HasPlaybackDevice = HasRecordingDevice = false;

            foreach (var d in AudioDevices)
            {
                if (d != null)
                {
                    if (d.Type == enumAudioDeviceType.Playback)
                    {
                        HasPlaybackDevice = true;
                    }
                    else if (d.Type == enumAudioDeviceType.Recording)
                    {
                        HasRecordingDevice = true;
                    }
                }

                // Stops scanning as soon as one device of each type has been seen.
                if (HasPlaybackDevice && HasRecordingDevice)
                {
                    break;
                }
            }
        }
    }
}

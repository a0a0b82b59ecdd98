// Stand-in for the audio part of the native recording engine Zenvitor.Utils.Record: there is no
// sound device here, so it lists one default playback and one default recording device and the
// inputs and qualities a recording can choose.
namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// The kind of a sound device.
    /// </summary>
    public enum enumAudioDeviceType
    {
        /// <summary>Plays sound (the system sound is taken from it).</summary>
        Playback,
        /// <summary>Records sound (a microphone).</summary>
        Recording,
    }

    /// <summary>
    /// The sound a recording takes.
    /// </summary>
    public enum enumAudioInput
    {
        /// <summary>No sound.</summary>
        None,
        /// <summary>The system sound.</summary>
        SystemSound,
        /// <summary>The microphone.</summary>
        Microphone,
        /// <summary>The system sound and the microphone.</summary>
        SystemSoundAndMicrophone,
    }

    /// <summary>
    /// The sound quality of a recording.
    /// </summary>
    public enum enumAudioQuality
    {
        /// <summary>64 kbit/s.</summary>
        Low,
        /// <summary>128 kbit/s.</summary>
        Medium,
        /// <summary>192 kbit/s.</summary>
        High,
    }

    /// <summary>
    /// The audio choices of the engine; every list is null until <see cref="Rec.Init"/>.
    /// </summary>
    public static class RecAudio
    {
        /// <summary>
        /// A sound device.
        /// </summary>
        public class AudioDevice
        {
            /// <summary>The device's name.</summary>
            public string Name { get; internal set; }

            /// <summary>Playback or recording.</summary>
            public enumAudioDeviceType Type { get; internal set; }

            /// <summary>True for the system's default device of its type.</summary>
            public bool IsDefault { get; internal set; }

            /// <summary>The name and the type.</summary>
            public override string ToString()
            {
                return string.Format("{0} ({1}{2})", Name, Type, IsDefault ? ", default" : "");
            }
        }

        /// <summary>
        /// The default audio choices; each lies in its list.
        /// </summary>
        public class DefaultOption
        {
            /// <summary>The default input.</summary>
            public enumAudioInput Input { get; internal set; }

            /// <summary>The default quality.</summary>
            public enumAudioQuality Quality { get; internal set; }
        }

        /// <summary>The sound devices.</summary>
        public static AudioDevice[] AudioDevices { get; private set; }

        /// <summary>The names of the <see cref="enumAudioInput"/> members.</summary>
        public static string[] AudioInputs { get; private set; }

        /// <summary>The names of the <see cref="enumAudioQuality"/> members.</summary>
        public static string[] AudioQualitys { get; private set; }

        /// <summary>The sound formats.</summary>
        public static string[] OutputFormats { get; private set; }

        /// <summary>The default choices.</summary>
        public static DefaultOption DefaultOptions { get; private set; }

        /// <summary>
        /// Fills the lists.
        /// </summary>
        internal static void Load()
        {
            AudioDevices = new[]
            {
                new AudioDevice { Name = "Default playback", Type = enumAudioDeviceType.Playback, IsDefault = true },
                new AudioDevice { Name = "Default recording", Type = enumAudioDeviceType.Recording, IsDefault = true },
            };
            AudioInputs = System.Enum.GetNames(typeof(enumAudioInput));
            AudioQualitys = System.Enum.GetNames(typeof(enumAudioQuality));
            OutputFormats = new[] { "MP3" };
            DefaultOptions = new DefaultOption { Input = enumAudioInput.SystemSound, Quality = enumAudioQuality.Medium };
        }

        /// <summary>
        /// Empties the lists (back to null).
        /// </summary>
        internal static void Unload()
        {
            AudioDevices = null;
            AudioInputs = AudioQualitys = OutputFormats = null;
            DefaultOptions = null;
        }

        /// <summary>
        /// The MP3 bitrate in kbit/s of a quality.
        /// </summary>
        internal static int QualityBitrate(enumAudioQuality quality)
        {
            return quality == enumAudioQuality.Low ? 64 : quality == enumAudioQuality.High ? 192 : 128;
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;
using Zenvitor.ScreenRecorder;
using Zenvitor.Utils.Record;

namespace Tests
{
    public class RecordTests
    {
        /// <summary>
        /// Runs the action with the settings in a new, empty file and the recorder freshly started.
        /// </summary>
        private static void WithFreshSettings(Action action)
        {
            string old = Ini.IniFilePath;
            Ini.IniFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                RecordEnv.UninitRecorder();
                RecordEnv.InitRecorder();
                action();
            }
            finally
            {
                File.Delete(Ini.IniFilePath);
                Ini.IniFilePath = old;
            }
        }

        [Fact]
        public void UnsetSettingsGetTheDefaultsWhichLieInTheLists()
        {
            WithFreshSettings(() =>
            {
                Assert.Equal(RecordEnv.DefaultVedioOptions.VideoCodec, RecorderConfig.RecVideoCodec);
                Assert.Equal(RecordEnv.DefaultVedioOptions.Bitrate, RecorderConfig.RecVideoBitrate);
                Assert.Equal(RecordEnv.DefaultVedioOptions.FrameRate, RecorderConfig.RecVideoFrameRate);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input.ToString(), RecorderConfig.RecAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality.ToString(), RecorderConfig.RecAudioQuality);
                Assert.Contains(RecorderConfig.RecVideoCodec, RecordEnv.VideoCodecs);
                Assert.Contains(RecorderConfig.RecVideoBitrate, RecordEnv.Bitrates);
                Assert.Contains(RecorderConfig.RecVideoFrameRate, RecordEnv.FrameRates);
                Assert.Contains(RecorderConfig.RecAudioInput, RecordEnv.AudioInputs);
                Assert.Contains(RecorderConfig.RecAudioQuality, RecordEnv.AudioQualities);
                Assert.Contains("MP3", RecordEnv.AudioFormats);
                Assert.Equal("MP3", RecordEnv.UsingAudioFormat);
                Assert.True(RecordEnv.HasPlaybackDevice && RecordEnv.HasRecordingDevice);
                Assert.Equal(enumAudioDeviceType.Playback, RecordEnv.UsingSystemSoundDevice.Type);
                Assert.Equal(enumAudioDeviceType.Recording, RecordEnv.UsingMicrophoneDevice.Type);
            });
        }

        [Fact]
        public void SavedAudioNamesThatNoLongerExistFallBackToTheDefaultsAndAreRewritten()
        {
            WithFreshSettings(() =>
            {
                RecorderConfig.RecAudioInput = "LineIn";
                RecorderConfig.RecAudioQuality = "Lossless";
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input, RecordEnv.UsingAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality, RecordEnv.UsingAudioQuality);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Input.ToString(), RecorderConfig.RecAudioInput);
                Assert.Equal(RecordEnv.DefaultAudioOptions.Quality.ToString(), RecorderConfig.RecAudioQuality);

                RecorderConfig.RecAudioInput = enumAudioInput.Microphone.ToString();
                RecorderConfig.RecAudioQuality = enumAudioQuality.High.ToString();
                Assert.Equal(enumAudioInput.Microphone, RecordEnv.UsingAudioInput);
                Assert.Equal(enumAudioQuality.High, RecordEnv.UsingAudioQuality);
            });
        }

        [Fact]
        public void PresetRegionSizeIsTheFirstWidthByHeightInTheText()
        {
            Assert.Equal(new Size(1920, 1080), RecordEnv.GetPresetRegionSize("Full HD 1920x1080 (640x480)"));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize(""));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize("1920 by 1080"));
            Assert.Equal(Size.Empty, RecordEnv.GetPresetRegionSize("99999999999x1080"));
            WithFreshSettings(() =>
            {
                Assert.NotEmpty(RecordEnv.PresetRegions);
                foreach (string preset in RecordEnv.PresetRegions)
                {
                    Assert.NotEqual(Size.Empty, RecordEnv.GetPresetRegionSize(preset));
                }
            });
        }
    }
}

/*
 * Checks that Program.Setup creates the user log folder and that a MainForm runs as far as its
 * Shown event, and that Ini writes values of several types and reads them back. The Ini test
 * points the static IniFilePath at a fresh temporary file and restores the old path in finally, so
 * later readers keep the original file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Zenvitor;
using Zenvitor.ScreenRecorder;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheMainWindow()
        {
            Program.Setup();
            Assert.True(Directory.Exists(Zenvitor.CommUtilities.Config.UserAppLogDir));
            using (MainForm form = new MainForm())
            {
                bool shown = false;
                // Closing the form from Shown ends Application.Run, so the test returns right
                // after the window is first displayed.
                form.Shown += (s, e) => { shown = true; form.Close(); };
                Application.Run(form);
                Assert.True(shown);
            }
        }

        [Fact]
        public void IniValuesReadBackAndMissingKeysGiveTheDefault()
        {
            string old = Ini.IniFilePath;
            Ini.IniFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            try
            {
                Ini.Write("Video", "Codec", "H264");
                Ini.Write("Video", "Bitrate", 2000);
                Ini.Write("Video", "FrameRate", 29.97f);
                Ini.Write("Audio", "Mute", true);
                Ini.Write("Audio", "Color", Color.FromArgb(200, 10, 20, 30));
                // Writing an existing key again replaces its value, which the read below expects
                // to be MPEG4.
                Ini.Write("Video", "Codec", "MPEG4");

                Assert.Equal("MPEG4", Ini.Get("Video", "Codec", "x"));
                Assert.Equal(2000, Ini.Get("Video", "Bitrate", 1));
                Assert.Equal(29.97f, Ini.Get("Video", "FrameRate", 1f));
                Assert.True(Ini.Get("Audio", "Mute", false));
                // Compared through ToArgb, since Color equality also looks at how the colour was
                // made, not only its components.
                Assert.Equal(Color.FromArgb(200, 10, 20, 30).ToArgb(), Ini.Get("Audio", "Color", Color.Red).ToArgb());

                // A missing key or a missing section gives back the default argument.
                Assert.Equal("def", Ini.Get("Video", "Missing", "def"));
                Assert.Equal(7, Ini.Get("Nowhere", "Bitrate", 7));
                Assert.Equal(Color.Red, Ini.Get("Audio", "Missing", Color.Red));
            }
            finally
            {
                File.Delete(Ini.IniFilePath);
                Ini.IniFilePath = old;
            }
        }
    }
}

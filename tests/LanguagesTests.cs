/*
 * Tests the program's language packs and the updater's texts. The static constructor points the
 * private LanguageDirectory field at lang/ beside the assembly and refreshes the pack list. The
 * tests then check that switching language updates the open main window and raises
 * CurrentLanguageChanged, that missing keys fall back to English and then to the key, and how the
 * updater maps system cultures to its languages. Tests that change the language restore English in
 * finally blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenvitor;
using Zenvitor.Net.Update;
using Zenvitor.VideoConverter.Resources;

namespace Tests
{
    public class LanguagesTests
    {
        /// <summary>
        /// The runner's base folder is not the program's: the packs are read from lang/ beside
        /// Studio.exe, as in the program.
        /// </summary>
        static LanguagesTests()
        {
            // Static field initializers run before the static constructor body, so LangFolder is
            // already set when it is passed in here.
            typeof(Languages).GetField("LanguageDirectory", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, LangFolder);
            Languages.Refresh();
        }

        private static readonly string LangFolder = Path.Combine(Path.GetDirectoryName(typeof(Languages).Assembly.Location), "lang");

        [Fact]
        public void ChoosingALanguageSwitchesTheMainWindowAndTheUpdaterTexts()
        {
            Program.Setup();
            using (MainForm form = new MainForm())
            {
                // The Convert tab is the first page of the form's only TabControl.
                TabPage convert = form.Controls.OfType<TabControl>().Single().TabPages[0];
                Assert.Equal("Convert", convert.Text);
                int changes = 0;
                EventHandler counter = (s, e) => changes++;
                // The event is static, so the handler is removed in finally to keep it from
                // counting in other tests.
                Languages.CurrentLanguageChanged += counter;
                try
                {
                    // Setting CurrentLanguage raises the event once and retitles controls that are
                    // already open.
                    Languages.CurrentLanguage = Languages.Langs.Single(l => l.LangName == "Deutsch");
                    Assert.Equal(1, changes);
                    Assert.Equal("Konvertieren", convert.Text);
                    Assert.Equal("Studio - Videokonverter", form.Text);
                    Assert.Equal("Abbrechen", Lang.GetLang("Cancel"));

                    // SetLanguage with no argument returns to English and raises the event a
                    // second time.
                    Languages.SetLanguage();
                    Assert.Equal(2, changes);
                    Assert.Equal("Convert", convert.Text);
                    Assert.Equal("Cancel", Lang.GetLang("Cancel"));
                }
                finally
                {
                    Languages.CurrentLanguageChanged -= counter;
                }
            }
        }

        [Fact]
        public void APackInLangIsListedAndItsMissingKeysFallBackToEnglishThenTheKey()
        {
            // The pack's Name comes from the file name, "Test", and its display name from the
            // LangName attribute.
            string path = Path.Combine(LangFolder, "Test.xml");
            // Item names differing only in case, and an item without a name, cost only those items.
            File.WriteAllText(path, "<Product LangName=\"Testish\" LangCode=\"tt\"><item name=\"Convert\">Tconvert</item>" +
                "<item name=\"Cancel\">Tcancel</item><item name=\"CANCEL\">TCANCEL</item><item>Tnameless</item></Product>");
            try
            {
                Languages.Refresh();
                Assert.Contains(Languages.Langs, l => l.Name == "Test" && l.LangName == "Testish");
                Languages.SetLanguage("Test");
                Assert.Equal("Test", Languages.CurrentLanguage.Name);
                Assert.Equal("Tconvert", Languages.Get("Convert"));
                // Only the case-clashing Cancel items are lost, so the English text is shown
                // instead.
                Assert.Equal("Cancel", Languages.Get("Cancel"));
                Assert.Equal("Studio - Video converter", Languages.Get("Title"));
                // A key found in no pack comes back as itself.
                Assert.Equal("NoSuchKey", Languages.Get("NoSuchKey"));
                // With true, the call returns the pack's LangCode attribute value.
                Assert.Equal("tt", Languages.Get("LangCode", true));
            }
            finally
            {
                File.Delete(path);
                Languages.SetLanguage();
            }
            // Once the file is deleted and SetLanguage has run, the pack is no longer listed.
            Assert.DoesNotContain(Languages.Langs, l => l.Name == "Test");

            // Without lang/ the program falls back to its built-in English pack and flag.
            LanguageInfo[] inner = (LanguageInfo[])typeof(Languages).GetField("InnerLangs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            LanguageInfo english = inner.Single();
            Assert.Equal("English", english.Name);
            Assert.Equal("Studio - Video converter", english.Get("Title"));
            Assert.NotNull(english.Image);
        }

        [Fact]
        public void UpdaterTextsLoadFromTheEmbeddedPackAndAnUnknownLanguageKeepsThem()
        {
            Lang.Load("German");
            Assert.Equal("Herunterladen", Lang.GetLang("Download"));
            // The name returned for an unknown language still loads the English updater texts.
            Lang.Load(Lang.GetCorrectLangName("Klingon"));
            Assert.Equal("Download", Lang.GetLang("Download"));
            Lang.Load("Klingon");
            Assert.Equal("Download", Lang.GetLang("Download"));
            // Unlike Languages.Get, which returns the key itself, the updater returns an empty
            // string for an unknown key.
            Assert.Equal("", Lang.GetLang("NoSuchKey"));

            // The system's culture picks the updater's language.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                foreach (string[] pair in new[] { new[] { "de-DE", "German" }, new[] { "sv-SE", "Swedish" }, new[] { "cs-CZ", "Czech" },
                    new[] { "el-GR", "Greek" }, new[] { "nb-NO", "Norwegian" }, new[] { "zh-CN", "ChineseSimplified" }, new[] { "zh-TW", "ChineseTraditional" } })
                {
                    // Each culture in turn should map to the updater language named alongside it.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(pair[0]);
                    Assert.Equal(pair[1], Lang.GetAutoLanguage());
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}

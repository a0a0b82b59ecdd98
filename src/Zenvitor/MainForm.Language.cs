using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zenvitor.Net.Update;
using Zenvitor.VideoConverter.Controls.WControl;
using Zenvitor.VideoConverter.Resources;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>The language packs, listed by their LangName.</summary>
        private readonly WUCComboBox<string> languageBox = new WUCComboBox<string>();

        /// <summary>
        /// The Language tab: choosing a pack sets Languages.CurrentLanguage, which re-applies the
        /// bound texts (title, tab names, buttons) and loads the updater texts for it. The program
        /// starts in English.
        /// </summary>
        private void AddLanguageTab()
        {
            TabPage page = AddTab("Language");
            Label label = new Label { Location = new Point(20, 25), AutoSize = true };
            label.BindLanguage(l => l.Text, "Language");
            languageBox.SetBounds(120, 20, 160, 26);
            StyleComboBox(languageBox);
            foreach (LanguageInfo info in Languages.Langs)
            {
                languageBox.Items.Add(info.LangName);
            }
            EventHandler changed = (sender, args) =>
            {
                Lang.Load(Lang.GetCorrectLangName(Languages.CurrentLanguage.Name));
                languageBox.SelectedItem = Languages.CurrentLanguage.LangName;
            };
            Languages.CurrentLanguageChanged += changed;
            FormClosed += (sender, args) =>
            {
                Languages.CurrentLanguageChanged -= changed;
                UnbindAll(this);
            };
            languageBox.SelectedItemChanged += (sender, args) =>
            {
                if (Languages.CurrentLanguage.LangName != args.NewValue)
                    Languages.CurrentLanguage = Languages.Langs.First(info => info.LangName == args.NewValue);
            };
            this.BindLanguage(f => f.Text, "Title");
            Languages.SetLanguage();
            page.Controls.Add(label);
            page.Controls.Add(languageBox);
        }

        /// <summary>
        /// Drops the language bindings of the control and all it holds.
        /// </summary>
        private static void UnbindAll(Control control)
        {
            control.UnbindLanguage();
            foreach (Control child in control.Controls)
            {
                UnbindAll(child);
            }
        }
    }
}

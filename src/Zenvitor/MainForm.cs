using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.VideoConverter.Resources;

namespace Zenvitor
{
    /// <summary>
    /// The main window: one tab for each job of the program.
    /// </summary>
    public partial class MainForm : Form
    {
        private readonly TabControl tabs = new TabControl();

        /// <summary>Builds the window and adds the tab of each job.</summary>
        public MainForm()
        {
            Text = Application.ProductName;
            ClientSize = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;
            tabs.Dock = DockStyle.Fill;
            Controls.Add(tabs);
            AddConvertTab();
            AddPlayTab();
            AddRecordTab();
            AddRecordingsTab();
            AddImagesTab();
            AddOnlineTab();
            AddLanguageTab();
        }

        /// <summary>
        /// Adds a tab page with the given name and returns it; the name is also the language key
        /// of its title.
        /// </summary>
        private TabPage AddTab(string name)
        {
            TabPage page = new TabPage(name);
            page.BindLanguage(p => p.Text, name);
            tabs.TabPages.Add(page);
            return page;
        }
    }
}

/*
 * Builds a tab that fetches a video page's info through YTHelper off the UI thread and lists the
 * first result's formats. A click reads the text boxes on the UI thread and disables the button.
 * GetInfo then runs in a Task, and its continuation returns through BeginInvoke to fill the result
 * label and the format list.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zenvitor.Net.Video;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>
        /// The "Online video" tab: a video page's URL (with an optional user and password, or a video
        /// password) whose title, duration and formats YTHelper gets through the video helper.
        /// </summary>
        private void AddOnlineTab()
        {
            TabPage page = AddTab("Online video");
            TextBox url = new TextBox { Location = new Point(110, 12), Width = 660 };
            TextBox user = new TextBox { Location = new Point(110, 42), Width = 150 };
            TextBox password = new TextBox { Location = new Point(350, 42), Width = 150, UseSystemPasswordChar = true };
            TextBox videoPassword = new TextBox { Location = new Point(620, 42), Width = 150, UseSystemPasswordChar = true };
            Button getInfo = new Button { Text = "Get info", Location = new Point(780, 10), Width = 90 };
            Label result = new Label { Location = new Point(10, 76), Size = new Size(860, 40) };
            ListView formats = new ListView
            {
                Location = new Point(10, 120), Size = new Size(860, 470), View = View.Details, FullRowSelect = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            foreach (string column in new[] { "ID", "Format", "Ext", "Width", "Height", "Size", "URL" })
            {
                // The URL column is 360 wide, Format is 160, and every other column is 60.
                formats.Columns.Add(column, column == "URL" ? 360 : column == "Format" ? 160 : 60);
            }
            page.Controls.AddRange(new Control[]
            {
                new Label { Text = "URL", Location = new Point(10, 15), AutoSize = true }, url, getInfo,
                new Label { Text = "User", Location = new Point(10, 45), AutoSize = true }, user,
                new Label { Text = "Password", Location = new Point(270, 45), AutoSize = true }, password,
                new Label { Text = "Video password", Location = new Point(510, 45), AutoSize = true }, videoPassword,
                result, formats
            });

            getInfo.Click += (s, e) =>
            {
                // The values are copied on the UI thread before Task.Run, so the task itself never
                // reads a control.
                string address = url.Text.Trim(), name = user.Text, pass = password.Text, viewPass = videoPassword.Text;
                getInfo.Enabled = false;
                result.Text = "Getting info...";
                formats.Items.Clear();
                // A non-empty user picks the user and password overload; otherwise the
                // video-password overload runs, even when that password is empty.
                Task.Run(() => name != "" ? new YTHelper().GetInfo(address, name, pass) : new YTHelper().GetInfo(address, viewPass))
                    .ContinueWith(t => BeginInvoke((Action)(() =>
                    {
                        // The button is re-enabled first, so it comes back on the "Nothing found"
                        // path too.
                        getInfo.Enabled = true;
                        VideoInfo[] infos = t.Result;
                        // Null and an empty array both count as nothing found; past this point
                        // only infos[0] is used.
                        if (infos == null || infos.Length == 0)
                        {
                            result.Text = "Nothing found.";
                            return;
                        }
                        result.Text = "Title: " + infos[0].Title + "\r\nDuration: " + infos[0].Duration + " s";
                        // Null Formats is treated as an empty list, leaving just the title and
                        // duration.
                        foreach (VideoFormatItem f in infos[0].Formats ?? new VideoFormatItem[0])
                        {
                            formats.Items.Add(new ListViewItem(new[] { f.FormatID, f.Format, f.ExtensionName, f.Width, f.Height, f.FileSize.ToString(), f.Url }));
                        }
                    })));
            };
        }
    }
}

/*
 * Builds the Recordings tab: a details list filled from the list that VidoeFileMgr.LoadFileInfo
 * returns, and a bar of buttons that act on the one selected row. Each row's Tag holds its
 * RecordAVFile, which is how SelectedRecording maps a row back to its list entry. After Rename or
 * Delete succeeds, the whole list is saved and ShowRecordings rebuilds every row from it. On
 * failure the buttons show a message and neither save nor redraw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder;

namespace Zenvitor
{
    public partial class MainForm
    {
        private List<RecordAVFile> recordings;
        private ListView recordingsView;

        /// <summary>
        /// The Recordings tab: the recordings list (name, duration, size) with Rename, Delete, Play
        /// and Open folder; every change is saved back to the list file.
        /// </summary>
        private void AddRecordingsTab()
        {
            TabPage page = AddTab("Recordings");
            recordingsView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            recordingsView.Columns.Add("Name", 420);
            recordingsView.Columns.Add("Duration", 120);
            recordingsView.Columns.Add("Size", 120);
            TextBox newName = new TextBox { Width = 300 };
            // The text box follows the selection, so Rename starts from the current name; it is
            // cleared when nothing is selected.
            recordingsView.SelectedIndexChanged += (s, e) => newName.Text = SelectedRecording() == null ? "" : SelectedRecording().FileName;

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            bar.Controls.Add(newName);
            AddRecordingsButton(bar, "Rename", f =>
            {
                bool exists = false;
                // RenameFile reports through exists whether the new name is taken, and the else
                // branch uses that to choose its message.
                if (RecordIO.RenameFile(f, newName.Text, ref exists))
                {
                    VidoeFileMgr.SaveFileInfo(recordings);
                    ShowRecordings();
                }
                else
                {
                    MessageBox.Show(this, exists ? newName.Text + " already exists." : "Could not rename " + f.FileName + ".", Text);
                }
            });
            AddRecordingsButton(bar, "Delete", f =>
            {
                // Only a result of 0 counts as success; the entry leaves the list and the saved
                // file only then.
                if (RecordIO.RemoveFileToRecylebin(f.FullPath) == 0)
                {
                    recordings.Remove(f);
                    VidoeFileMgr.SaveFileInfo(recordings);
                    ShowRecordings();
                }
                else
                {
                    MessageBox.Show(this, "Could not delete " + f.FileName + ".", Text);
                }
            });
            AddRecordingsButton(bar, "Play", VidoeFileMgr.PlayFile);
            AddRecordingsButton(bar, "Open folder", f => FileDirectoryProcessor.OpenDirectory(f.Directory, f.FullPath));

            page.Controls.Add(recordingsView);
            page.Controls.Add(bar);
            // Loading comes after the view is built because ShowRecordings writes into
            // recordingsView.
            recordings = VidoeFileMgr.LoadFileInfo();
            ShowRecordings();
        }

        /// <summary>
        /// Adds a button that runs the action on the selected recording.
        /// </summary>
        private void AddRecordingsButton(FlowLayoutPanel bar, string text, Action<RecordAVFile> action)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                RecordAVFile file = SelectedRecording();
                // Every button does nothing while no row is selected.
                if (file != null)
                {
                    action(file);
                }
            };
            bar.Controls.Add(button);
        }

        /// <summary>
        /// The recording selected in the list, or null.
        /// </summary>
        private RecordAVFile SelectedRecording()
        {
            // MultiSelect is off, so at most one row is selected; the cast relies on
            // ShowRecordings setting each row's Tag.
            return recordingsView.SelectedItems.Count == 0 ? null : (RecordAVFile)recordingsView.SelectedItems[0].Tag;
        }

        /// <summary>
        /// Fills the list view from the recordings list.
        /// </summary>
        private void ShowRecordings()
        {
            recordingsView.Items.Clear();
            foreach (RecordAVFile f in recordings)
            {
                recordingsView.Items.Add(new ListViewItem(new[] { f.FileName, f.Duration, f.Size }) { Tag = f });
            }
        }
    }
}

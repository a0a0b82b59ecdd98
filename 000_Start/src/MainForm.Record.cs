using System;
using System.Drawing;
using System.Windows.Forms;
using Zenvitor.ScreenRecorder;

namespace Zenvitor
{
    public partial class MainForm
    {
        private Label recordRegionLabel;

        /// <summary>The region to record: the last one selected, Empty until one is.</summary>
        internal Rectangle RecordRegion { get; private set; }

        /// <summary>
        /// The Record tab: "Select region" (pick it on the frozen screen) or "Full screen", and
        /// the region chosen.
        /// </summary>
        private void AddRecordTab()
        {
            TabPage page = AddTab("Record");
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
            Button select = new Button { Text = "Select region", AutoSize = true };
            Button full = new Button { Text = "Full screen", AutoSize = true };
            recordRegionLabel = new Label { Text = "Region: none", AutoSize = true };
            select.Click += delegate { SetRecordRegion(CaptureRegionProcessor.SelectScreenRegion(new SelectRegionSettingForm())); };
            full.Click += delegate { SetRecordRegion(CaptureRegionProcessor.GetFullscreenRegion()); };
            panel.Controls.AddRange(new Control[] { select, full, recordRegionLabel });
            page.Controls.Add(panel);
        }

        /// <summary>
        /// Takes a chosen region; an empty one (a cancelled selection) keeps the previous region.
        /// </summary>
        private void SetRecordRegion(Rectangle region)
        {
            if (region.IsEmpty)
            {
                return;
            }
            RecordRegion = region;
            recordRegionLabel.Text = string.Format("Region: {0}, {1}, {2} x {3}", region.X, region.Y, region.Width, region.Height);
        }
    }
}

using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoConverter.Controls.WControl;
using Zenvitor.VideoConverter.Resources;

namespace Zenvitor
{
    public partial class MainForm
    {
        /// <summary>The container formats the converter writes.</summary>
        private readonly WUCComboBox<string> formatBox = new WUCComboBox<string>();

        /// <summary>Starts the conversion.</summary>
        private readonly WImageCheckBoxMainConvert convertButton = new WImageCheckBoxMainConvert();

        /// <summary>
        /// The Convert tab: the output format drop-down and the Convert button. The arrow and the
        /// button icon are blank placeholder images.
        /// </summary>
        private void AddConvertTab()
        {
            TabPage page = AddTab("Convert");
            formatBox.SetBounds(20, 20, 160, 26);
            StyleComboBox(formatBox);
            foreach (string format in new[] { "mp4", "avi", "mkv", "mov", "flv", "wmv", "mp3" })
            {
                formatBox.Items.Add(format);
            }
            convertButton.NormalForeColor = Color.White;
            convertButton.NormalImage = new Bitmap(32, 32);
            convertButton.BindLanguage(b => b.Text, "Convert");
            convertButton.SetBounds(20, 70, 180, 56);
            page.Controls.Add(formatBox);
            page.Controls.Add(convertButton);
        }

        /// <summary>
        /// The look of the main window's drop-downs: a white rounded face with a blue border under
        /// the mouse, and a blank placeholder arrow.
        /// </summary>
        private static void StyleComboBox(WUCComboBox<string> box)
        {
            box.ArrowImage = new Bitmap(10, 6);
            box.CornerRadius = box.CornerRadiusDropDown = new ArcRadiusF(3);
            box.NormalForeColor = box.HoverForeColor = box.DownForeColor = SystemColors.ControlText;
            box.NormalForeColorDropDown = box.HoverForeColorDropDown = box.DownForeColorDropDown = SystemColors.ControlText;
            box.NormalBackColor = box.NormalBackColorDropDown = Color.White;
            box.HoverBackColor = box.HoverBackColorDropDown = Color.FromArgb(229, 243, 251);
            box.DownBackColor = box.DownBackColorDropDown = Color.FromArgb(204, 232, 248);
            box.NormalBorderColor = Color.FromArgb(171, 173, 179);
            box.HoverBorderColor = box.DownBorderColor = Color.FromArgb(28, 163, 233);
        }
    }
}

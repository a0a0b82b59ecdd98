using System.Drawing;
using System.Windows.Forms;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoConverter.Controls.WControl;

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
            formatBox.ArrowImage = new Bitmap(10, 6);
            formatBox.CornerRadius = formatBox.CornerRadiusDropDown = new ArcRadiusF(3);
            formatBox.NormalForeColor = formatBox.HoverForeColor = formatBox.DownForeColor = SystemColors.ControlText;
            formatBox.NormalForeColorDropDown = formatBox.HoverForeColorDropDown = formatBox.DownForeColorDropDown = SystemColors.ControlText;
            formatBox.NormalBackColor = formatBox.NormalBackColorDropDown = Color.White;
            formatBox.HoverBackColor = formatBox.HoverBackColorDropDown = Color.FromArgb(229, 243, 251);
            formatBox.DownBackColor = formatBox.DownBackColorDropDown = Color.FromArgb(204, 232, 248);
            formatBox.NormalBorderColor = Color.FromArgb(171, 173, 179);
            formatBox.HoverBorderColor = formatBox.DownBorderColor = Color.FromArgb(28, 163, 233);
            foreach (string format in new[] { "mp4", "avi", "mkv", "mov", "flv", "wmv", "mp3" })
            {
                formatBox.Items.Add(format);
            }
            convertButton.NormalForeColor = Color.White;
            convertButton.Image = new Bitmap(32, 32);
            convertButton.Text = "Convert";
            convertButton.SetBounds(20, 70, 180, 56);
            page.Controls.Add(formatBox);
            page.Controls.Add(convertButton);
        }
    }
}

using System.Windows.Forms;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// The list of a WUCComboBox drop-down: a WImageListBox with no border of its own (the popup
    /// draws the frame) whose height is exactly the size it is given.
    /// </summary>
    public class WImageListBoxComboBox : WImageListBox
    {
        /// <summary>No border, no rounding of the height to whole rows.</summary>
        public WImageListBoxComboBox()
        {
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
        }
    }
}

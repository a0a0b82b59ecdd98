using System.Windows.Forms;

namespace Zenvitor.VideoConverter.Controls.WControl
{
    /// <summary>
    /// The text box of the themed controls (the editor of a WUCComboBox in DropDown style); the
    /// callers use only the TextBox members.
    /// </summary>
    public class WImageTextBox : TextBox
    {
    }
}

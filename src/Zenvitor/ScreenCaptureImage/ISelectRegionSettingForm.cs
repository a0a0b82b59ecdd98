using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvitor.ScreenCaptureImage
{
    /// <summary>
    /// The panel that the region selection shows beside the selected region: it shows and edits
    /// the region's size, and ends the selection with OK or returns to picking with Close.
    /// </summary>
    public interface ISelectRegionSettingForm
    {
        /// <summary>The region, in screen coordinates; setting it to a new value raises SelectedRegionChanged.</summary>
        Rectangle SelectedRegion { get; set; }

        /// <summary>Whether width and height are kept even.</summary>
        bool EvenValueOnly { get; set; }

        /// <summary>The form the panel stays above.</summary>
        Form Owner { set; }

        /// <summary>Whether the panel shows.</summary>
        bool Visible { get; set; }

        /// <summary>Panel width.</summary>
        int Width { get; }

        /// <summary>Panel height.</summary>
        int Height { get; }

        /// <summary>Panel left edge, in screen coordinates.</summary>
        int Left { set; }

        /// <summary>Panel top edge, in screen coordinates.</summary>
        int Top { set; }

        /// <summary>Raised when SelectedRegion changes (by the user or by code).</summary>
        event EventHandler SelectedRegionChanged;

        /// <summary>Raised when the user clicks Close.</summary>
        event EventHandler CloseButtonClicked;

        /// <summary>Raised when the user clicks OK.</summary>
        event EventHandler OkButtonClicked;

        /// <summary>Shows the panel.</summary>
        void Show();

        /// <summary>Closes the panel.</summary>
        void Close();
    }
}

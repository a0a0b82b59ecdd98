using System.Drawing;

namespace Zenvitor.ScreenRecorder.Resouce
{
    /// <summary>
    /// The art of the recorder for one DPI class (normal or large).
    /// </summary>
    public interface IResourceTable
    {
        /// <summary>Base colour of the border of a selected region.</summary>
        Color RegionSelectionBorderBaseColor { get; }

        /// <summary>Shadow around the recorder's forms.</summary>
        Image FormShadow { get; }

        /// <summary>Cross image.</summary>
        Image Cross { get; }

        /// <summary>Countdown image for 3.</summary>
        Image RecourdCountdown3 { get; }

        /// <summary>Countdown image for 2.</summary>
        Image RecourdCountdown2 { get; }

        /// <summary>Countdown image for 1.</summary>
        Image RecourdCountdown1 { get; }

        /// <summary>Countdown image for 0 ("GO!").</summary>
        Image RecourdCountdown0 { get; }

        /// <summary>Tile behind the magnified image.</summary>
        Image CrossBackground { get; }

        /// <summary>Magnifier frame when it lies above the pointer.</summary>
        Image ZoomerCrossDown { get; }

        /// <summary>Magnifier frame when it lies below the pointer.</summary>
        Image ZoomerCrossUp { get; }

        /// <summary>Track of the horizontal volume bar.</summary>
        Image HVolumeTrackbarBackground { get; }

        /// <summary>Thumb of the horizontal volume bar.</summary>
        Image HVolumeTrackbarThumb { get; }

        /// <summary>Track of the vertical volume bar.</summary>
        Image VVolumeTrackbarBackground { get; }

        /// <summary>Thumb of the vertical volume bar.</summary>
        Image VVolumeTrackbarThumb { get; }
    }
}

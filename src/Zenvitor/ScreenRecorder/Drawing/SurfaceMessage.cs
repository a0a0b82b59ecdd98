using System;

namespace Zenvitor.ScreenRecorder.Drawing
{
    /// <summary>
    /// What a CaptureSurface tells its form.
    /// </summary>
    public enum SurfaceMessageType
    {
        /// <summary>The canvas rectangle moved or changed size.</summary>
        CanvasRectChanged,

        /// <summary>The user started moving or resizing the canvas.</summary>
        CanvasStartResizing,

        /// <summary>The user stopped moving or resizing the canvas.</summary>
        CanvasEndResizing,

        /// <summary>The user right-clicked outside the canvas.</summary>
        MouseRightClick
    }

    /// <summary>
    /// Data of CaptureSurface.SurfaceMessage.
    /// </summary>
    public class SurfaceMessageEventArgs : EventArgs
    {
        /// <summary>
        /// A message of the given type.
        /// </summary>
        public SurfaceMessageEventArgs(SurfaceMessageType messageType)
        {
            MessageType = messageType;
        }

        /// <summary>What happened.</summary>
        public SurfaceMessageType MessageType { get; private set; }
    }
}

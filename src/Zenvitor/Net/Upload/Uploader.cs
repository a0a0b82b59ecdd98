using System;

namespace Zenvitor.Net.Upload
{
    /// <summary>
    /// State of an upload.
    /// </summary>
    public enum UploadStatus
    {
        /// <summary>The upload was cancelled.</summary>
        Cancel,

        /// <summary>The upload failed.</summary>
        Error
    }

    /// <summary>
    /// Progress of an upload, passed with <see cref="Uploader.UploadProgressChanged"/>.
    /// </summary>
    public class UploadProgress : EventArgs
    {
        /// <summary>
        /// State of the upload.
        /// </summary>
        public UploadStatus Status { get; set; }
    }

    /// <summary>
    /// Sends a recording to a site and reports its progress.
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// Raised whenever the progress or the state of the upload changes.
        /// </summary>
        public event EventHandler<UploadProgress> UploadProgressChanged;
    }
}

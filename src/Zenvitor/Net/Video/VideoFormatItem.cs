namespace Zenvitor.Net.Video
{
    /// <summary>
    /// One format a video is offered in, as the video helper tells it.
    /// </summary>
    public class VideoFormatItem
    {
        /// <summary>Description of the format.</summary>
        public string Format { get; set; }

        /// <summary>Identifier of the format on its site.</summary>
        public string FormatID { get; set; }

        /// <summary>Note on the format (quality, codec...).</summary>
        public string FormatNote { get; set; }

        /// <summary>Address of the media in this format.</summary>
        public string Url { get; set; }

        /// <summary>File extension of this format.</summary>
        public string ExtensionName { get; set; }

        /// <summary>Size in bytes of the file, 0 when unknown.</summary>
        public long FileSize { get; set; }

        /// <summary>Picture height in pixels, as the helper wrote it.</summary>
        public string Height { get; set; }

        /// <summary>Picture width in pixels, as the helper wrote it.</summary>
        public string Width { get; set; }

        /// <summary>Address of the site's player, when the media needs it.</summary>
        public string PlayerUrl { get; set; }
    }
}

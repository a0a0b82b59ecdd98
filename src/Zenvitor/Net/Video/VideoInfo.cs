namespace Zenvitor.Net.Video
{
    /// <summary>
    /// What the video helper tells about one video of a page: names, addresses, request headers and formats.
    /// </summary>
    public class VideoInfo
    {
        /// <summary>Title of the video.</summary>
        public string Title { get; set; }

        /// <summary>File name the helper suggests for the download.</summary>
        public string SuggestedName { get; set; }

        /// <summary>Address of the thumbnail image.</summary>
        public string Thumbnail { get; set; }

        /// <summary>Address of the media of the chosen format.</summary>
        public string VideoUrl { get; set; }

        /// <summary>Address of the page the video is on.</summary>
        public string WebpageUrl { get; set; }

        /// <summary>Identifier of the video on its site.</summary>
        public string VideoID { get; set; }

        /// <summary>Description of the chosen format.</summary>
        public string FormatName { get; set; }

        /// <summary>File extension of the chosen format.</summary>
        public string ExtensionName { get; set; }

        /// <summary>Description of the video.</summary>
        public string Description { get; set; }

        /// <summary>Length of the video in seconds, as the helper wrote it.</summary>
        public string Duration { get; set; }

        /// <summary>User-Agent header the media requests need.</summary>
        public string UserAgent { get; set; }

        /// <summary>Cookie header the media requests need.</summary>
        public string Cookie { get; set; }

        /// <summary>Size in bytes of the chosen format's file, 0 when unknown.</summary>
        public long SegmentFileSize { get; set; }

        /// <summary>Every format the video is offered in.</summary>
        public VideoFormatItem[] Formats { get; set; }
    }
}

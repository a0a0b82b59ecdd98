using System.Drawing;
using System.IO;

namespace Zenvitor.ScreenRecorder.Resouce
{
    /// <summary>
    /// The recorder's images, embedded as Zenvitor.ScreenRecorder.Resouce.&lt;name&gt;.png (from
    /// Resouce/images); each call gives a new Image, as a designer resource class does. "_x2" is
    /// the version for scaled (high-DPI) screens.
    /// </summary>
    public static class Resource
    {
        /// <summary>The image form_shadow.png.</summary>
        public static Image form_shadow
        {
            get { return Load("form_shadow"); }
        }

        /// <summary>The image cross.png.</summary>
        public static Image cross
        {
            get { return Load("cross"); }
        }

        /// <summary>The image cross_x2.png.</summary>
        public static Image cross_x2
        {
            get { return Load("cross_x2"); }
        }

        /// <summary>The image record_countdown_0.png.</summary>
        public static Image record_countdown_0
        {
            get { return Load("record_countdown_0"); }
        }

        /// <summary>The image record_countdown_0_x2.png.</summary>
        public static Image record_countdown_0_x2
        {
            get { return Load("record_countdown_0_x2"); }
        }

        /// <summary>The image record_countdown_1.png.</summary>
        public static Image record_countdown_1
        {
            get { return Load("record_countdown_1"); }
        }

        /// <summary>The image record_countdown_1_x2.png.</summary>
        public static Image record_countdown_1_x2
        {
            get { return Load("record_countdown_1_x2"); }
        }

        /// <summary>The image record_countdown_2.png.</summary>
        public static Image record_countdown_2
        {
            get { return Load("record_countdown_2"); }
        }

        /// <summary>The image record_countdown_2_x2.png.</summary>
        public static Image record_countdown_2_x2
        {
            get { return Load("record_countdown_2_x2"); }
        }

        /// <summary>The image record_countdown_3.png.</summary>
        public static Image record_countdown_3
        {
            get { return Load("record_countdown_3"); }
        }

        /// <summary>The image record_countdown_3_x2.png.</summary>
        public static Image record_countdown_3_x2
        {
            get { return Load("record_countdown_3_x2"); }
        }

        /// <summary>The image cross_background.png.</summary>
        public static Image cross_background
        {
            get { return Load("cross_background"); }
        }

        /// <summary>The image cross_background_x2.png.</summary>
        public static Image cross_background_x2
        {
            get { return Load("cross_background_x2"); }
        }

        /// <summary>The image zoomer_cross_down.png.</summary>
        public static Image zoomer_cross_down
        {
            get { return Load("zoomer_cross_down"); }
        }

        /// <summary>The image zoomer_cross_down_x2.png.</summary>
        public static Image zoomer_cross_down_x2
        {
            get { return Load("zoomer_cross_down_x2"); }
        }

        /// <summary>The image zoomer_cross_up.png.</summary>
        public static Image zoomer_cross_up
        {
            get { return Load("zoomer_cross_up"); }
        }

        /// <summary>The image zoomer_cross_up_x2.png.</summary>
        public static Image zoomer_cross_up_x2
        {
            get { return Load("zoomer_cross_up_x2"); }
        }

        /// <summary>The image hvolume_trackbar_bkg.png.</summary>
        public static Image hvolume_trackbar_bkg
        {
            get { return Load("hvolume_trackbar_bkg"); }
        }

        /// <summary>The image hvolume_trackbar_bkg_x2.png.</summary>
        public static Image hvolume_trackbar_bkg_x2
        {
            get { return Load("hvolume_trackbar_bkg_x2"); }
        }

        /// <summary>The image hvolume_trackbar_thumb.png.</summary>
        public static Image hvolume_trackbar_thumb
        {
            get { return Load("hvolume_trackbar_thumb"); }
        }

        /// <summary>The image hvolume_trackbar_thumb_x2.png.</summary>
        public static Image hvolume_trackbar_thumb_x2
        {
            get { return Load("hvolume_trackbar_thumb_x2"); }
        }

        /// <summary>The image vvolume_trackbar_bkg.png.</summary>
        public static Image vvolume_trackbar_bkg
        {
            get { return Load("vvolume_trackbar_bkg"); }
        }

        /// <summary>The image vvolume_trackbar_bkg_x2.png.</summary>
        public static Image vvolume_trackbar_bkg_x2
        {
            get { return Load("vvolume_trackbar_bkg_x2"); }
        }

        /// <summary>The image vvolume_trackbar_thumb.png.</summary>
        public static Image vvolume_trackbar_thumb
        {
            get { return Load("vvolume_trackbar_thumb"); }
        }

        /// <summary>The image vvolume_trackbar_thumb_x2.png.</summary>
        public static Image vvolume_trackbar_thumb_x2
        {
            get { return Load("vvolume_trackbar_thumb_x2"); }
        }

        /// <summary>The image cursor_szj.png.</summary>
        public static Image cursor_szj
        {
            get { return Load("cursor_szj"); }
        }

        /// <summary>The image cursor_text.png.</summary>
        public static Image cursor_text
        {
            get { return Load("cursor_text"); }
        }

        /// <summary>The image cursor_pen.png.</summary>
        public static Image cursor_pen
        {
            get { return Load("cursor_pen"); }
        }

        /// <summary>The image cursor_highlighterpen.png.</summary>
        public static Image cursor_highlighterpen
        {
            get { return Load("cursor_highlighterpen"); }
        }

        /// <summary>The image cursor_small.png.</summary>
        public static Image cursor_small
        {
            get { return Load("cursor_small"); }
        }

        /// <summary>The image cursor_mid.png.</summary>
        public static Image cursor_mid
        {
            get { return Load("cursor_mid"); }
        }

        /// <summary>The image cursor_large.png.</summary>
        public static Image cursor_large
        {
            get { return Load("cursor_large"); }
        }

        private static Image Load(string name)
        {
            using (Stream stream = typeof(Resource).Assembly.GetManifestResourceStream("Zenvitor.ScreenRecorder.Resouce." + name + ".png"))
            {
                // Bitmap(Stream) needs the stream for the image's lifetime: a copy frees it.
                using (Bitmap image = new Bitmap(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}

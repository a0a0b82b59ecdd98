/*
 * Supplies the recorder's UI images and colours in their _x2 variants through IResourceTable, and
 * ResMgr chooses it when DpiProcessor reports a scaled display. Every property reads straight from
 * the Resource class on each access, so the table holds no state of its own. The border colour and
 * the form shadow are the same as in NormalResourceTable, so only the other images differ between
 * the two tables.
 */
using System.Drawing;
using Zenvitor.ScreenRecorder.Resouce;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 大尺寸DPI资源
    /// </summary>
    class LargeResourceTable : IResourceTable
    {
        #region IResourceTable 成员

        public Color RegionSelectionBorderBaseColor
        {
            // Same RGB (57, 155, 212) as NormalResourceTable, so a selection border looks alike at
            // either DPI; the three-argument FromArgb makes it fully opaque.
            get { return System.Drawing.Color.FromArgb(57, 155, 212); }
        }

        public System.Drawing.Image FormShadow
        {
            // No larger version exists among the resources; both tables return the same shadow
            // image.
            get { return Resource.form_shadow; }
        }

        public System.Drawing.Image Cross
        {
            // Each image property from here on returns the _x2 counterpart of the resource that
            // NormalResourceTable returns for the same property, so a new IResourceTable member
            // needs an entry in both tables.
            get { return Resource.cross_x2; }
        }

        /// <summary>
        /// 获取录制倒数的3秒的图片
        /// </summary>
        public Image RecourdCountdown3
        {
            get { return Resource.record_countdown_3_x2; }
        }

        /// <summary>
        /// 获取录制倒数的2秒的图片
        /// </summary>
        public Image RecourdCountdown2
        {
            get { return Resource.record_countdown_2_x2; }
        }

        /// <summary>
        /// 获取录制倒数的1秒的图片
        /// </summary>
        public Image RecourdCountdown1
        {
            get { return Resource.record_countdown_1_x2; }
        }

        /// <summary>
        /// 获取录制倒数的0秒的图片
        /// </summary>
        public Image RecourdCountdown0
        {
            get { return Resource.record_countdown_0_x2; }
        }

        public Image CrossBackground
        {
            get { return Resource.cross_background_x2; }
        }

        public Image ZoomerCrossDown
        {
            get { return Resource.zoomer_cross_down_x2; }
        }

        public Image ZoomerCrossUp
        {
            get { return Resource.zoomer_cross_up_x2; }
        }

        /// <summary>
        /// 取水平滚动条背景
        /// </summary>
        public Image HVolumeTrackbarBackground
        {
            get { return Resource.hvolume_trackbar_bkg_x2; }
        }

        public Image HVolumeTrackbarThumb
        {
            get { return Resource.hvolume_trackbar_thumb_x2; }
        }

        /// <summary>
        /// 取垂直滚动条背景
        /// </summary>
        public Image VVolumeTrackbarBackground
        {
            get { return Resource.vvolume_trackbar_bkg_x2; }
        }

        public Image VVolumeTrackbarThumb
        {
            get { return Resource.vvolume_trackbar_thumb_x2; }
        }

        #endregion
    }
}

/*
 * Supplies the unsuffixed, standard-size images and colours for the recorder's UI through
 * IResourceTable; ResMgr picks it whenever DpiProcessor does not report scaling. Each property
 * reads from the Resource class on every access and the class keeps no fields, so it only maps
 * property names to resources.
 */
using System.Drawing;
using Zenvitor.ScreenRecorder.Resouce;

namespace Zenvitor.ScreenRecorder
{
    class NormalResourceTable : IResourceTable
    {
        #region IResourceTable 成员

        public Color RegionSelectionBorderBaseColor
        {
            // Kept equal to LargeResourceTable's value so the selection border has the same colour
            // whichever table ResMgr picked.
            get { return System.Drawing.Color.FromArgb(57, 155, 212); }
        }

        public System.Drawing.Image FormShadow
        {
            get { return Resource.form_shadow; }
        }

        public System.Drawing.Image Cross
        {
            // The images below are the plain resources whose _x2 versions LargeResourceTable
            // returns for the same properties; FormShadow above is the one image both tables
            // share.
            get { return Resource.cross; }
        }

        /// <summary>
        /// 获取录制倒数的3秒的图片
        /// </summary>
        public Image RecourdCountdown3
        {
            get { return Resource.record_countdown_3; }
        }

        /// <summary>
        /// 获取录制倒数的2秒的图片
        /// </summary>
        public Image RecourdCountdown2
        {
            get { return Resource.record_countdown_2; }
        }

        /// <summary>
        /// 获取录制倒数的1秒的图片
        /// </summary>
        public Image RecourdCountdown1
        {
            get { return Resource.record_countdown_1; }
        }

        /// <summary>
        /// 获取录制倒数的0秒的图片
        /// </summary>
        public Image RecourdCountdown0
        {
            get { return Resource.record_countdown_0; }
        }

        public Image CrossBackground
        {
            get { return Resource.cross_background; }
        }

        public Image ZoomerCrossDown
        {
            get { return Resource.zoomer_cross_down; }
        }

        public Image ZoomerCrossUp
        {
            get { return Resource.zoomer_cross_up; }
        }

        /// <summary>
        /// 取水平滚动条背景
        /// </summary>
        public Image HVolumeTrackbarBackground
        {
            get { return Resource.hvolume_trackbar_bkg; }
        }

        public Image HVolumeTrackbarThumb
        {
            get { return Resource.hvolume_trackbar_thumb; }
        }

        /// <summary>
        /// 取垂直滚动条背景
        /// </summary>
        public Image VVolumeTrackbarBackground
        {
            get { return Resource.vvolume_trackbar_bkg; }
        }

        public Image VVolumeTrackbarThumb
        {
            get { return Resource.vvolume_trackbar_thumb; }
        }

        #endregion
    }
}

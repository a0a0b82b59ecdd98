/*
 * Chooses the resource table once, in the static constructor that runs before the first access:
 * LargeResourceTable when DpiProcessor.Scaled is true, otherwise NormalResourceTable. A later
 * change in scaling does not switch tables.
 */
using Zenvitor.ScreenRecorder.Resouce;

namespace Zenvitor.ScreenRecorder
{
    class ResMgr
    {
        private static IResourceTable table;

        public static IResourceTable Table
        {
            get { return table; }
        }

        static ResMgr()
        {
            if (DpiProcessor.Scaled)
            {
                //用大图
                table = new LargeResourceTable();
                return;
            }

            // 用普通图片
            table = new NormalResourceTable();
        }

    }
}

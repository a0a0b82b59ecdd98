/*
 * Error-tolerant layer over RecordIO and FileManager for the recordings list: it loads, saves,
 * deletes and opens files, and it logs failures instead of throwing them. LoadFileInfo rewrites
 * the XML when the reader dropped stale items, and it returns an empty list when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.Utils.Record;
using System.IO;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 文件管理
    /// </summary>
    public static class VidoeFileMgr
    {
        /// <summary>
        /// 加载文件列表
        /// </summary>
        /// <returns>文件列表</returns>
        public static List<RecordAVFile> LoadFileInfo()
        {
            List<RecordAVFile> list = new List<RecordAVFile>();

            try
            {
                bool needUpdate;

                RecordIO.ReadFileListFormXml(ref list, out needUpdate);

                if (needUpdate)
                {
                    // Saving here removes the items the reader skipped from the XML. A failed save
                    // is logged inside SaveFileInfo, and the loaded list is still returned.
                    SaveFileInfo(list);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("VidoeFileMgr", "LoadFileInfo", string.Format("Failed to read video file from file, {0}.", ex.Message));
                // Whatever was read before the failure is discarded, so a failed read yields an
                // empty list rather than part of the items.
                list.Clear();
            }

            return list;
        }

        /// <summary>
        /// 保存文件信息
        /// </summary>
        public static void SaveFileInfo(List<RecordAVFile> fileList)
        {
            try
            {
                RecordIO.SaveFileListToXml(fileList);
            }
            catch (Exception ex)
            {
                Logger.Error("VidoeFileMgr", "SaveFileInfo", string.Format("Failed to save file list, {0}.", ex.Message));
            }
        }

        /// <summary>
        /// 删除视频文件
        /// </summary>
        /// <param name="filePaths">视频文件路径列表</param>
        public static void DeleteFiles(List<string> filePaths)
        {
            if (filePaths == null || filePaths.Count == 0)
            {
                return;
            }

            foreach (string path in filePaths)
            {
                // Paths that no longer exist are skipped without logging, and a failed delete does
                // not stop the others. These deletions are permanent, unlike
                // RecordIO.RemoveFileToRecylebin.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("VidoeFileMgr", "DeleteFiles", string.Format("Failed to delete file, {0}, {1}.", path, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// 播放文件
        /// </summary>
        public static void PlayFile(RecordAVFile file)
        {
            if(file == null)
            {
                return;
            }

            try
            {
                // Opens the file with the system's default handler through FileManager.OpenUrl,
                // which catches its own exceptions, so this catch sees only what happens outside
                // that call.
                FileManager.OpenUrl(file.FullPath);
            }
            catch(Exception ex)
            {
                Logger.Error("VidoeFileMgr", "PlayFile", string.Format("Failed to play file, {0}, {1}.", file.FullPath, ex.Message));
            }
        }
    }
}

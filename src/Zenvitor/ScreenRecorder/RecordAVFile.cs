/*
 * Describes one recorded file in the recordings list: its full path, split into directory, name,
 * title and extension, its size and duration held as text, and any YouTube or FTP address.
 * Assigning FullPath recomputes the four name parts. Rename changes only the in-memory name and
 * path and never touches the disk, so RecordIO.RenameFile moves the file first and calls Rename
 * only after that succeeds. The object also listens to one Uploader's progress event and detaches
 * from it once a report says the upload was cancelled or failed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Zenvitor.Net.Upload;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 录制的音视频对象
    /// </summary>
    public class RecordAVFile
    {
        /// <summary>
        /// Backing field of Uploader; OnUploadProgressChanged clears it directly, bypassing the
        /// setter, after it has already unsubscribed.
        /// </summary>
        private Uploader uploader;

        /// <summary>
        /// 文件大小
        /// </summary>
        public string Size
        {
            get;
            set;
        }

        /// <summary>
        /// 时长
        /// </summary>
        public string Duration
        {
            get;
            set;
        }

        /// <summary>
        /// 目录
        /// </summary>
        public string Directory
        {
            get { return directory; }
        }

        private string directory = "";

        /// <summary>
        /// 文件名（扩展名）
        /// </summary>
        public string FileName
        {
            get { return fileName; }
        }

        private string fileName = "";

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileTitle
        {
            get { return fileTile; }
        }

        private string fileTile = "";

        /// <summary>
        /// 扩展名
        /// </summary>
        public string FileExt
        {
            get { return fileExt; }
        }

        private string fileExt = "";


        /// <summary>
        /// 文件全名（带路径）
        /// </summary>
        public string FullPath
        {
            get { return fullPath; }
            set
            {
                // Assigning the path it already holds, including the empty path the constructors
                // pass by default, skips recomputing the name parts.
                if (fullPath != value)
                {
                    fullPath = value;
                    SetDirAndName();
                }
            }
        }

        private string fullPath = "";

        /// <summary>
        /// 能否操作
        /// </summary>
        public bool CanOperate
        {
            get;
            set;
        }

        /// <summary>
        /// 上传器
        /// </summary>
        public Uploader Uploader
        {
            get { return uploader; }
            set
            {
                // Moves the progress subscription from the old uploader to the new one, so the
                // object listens to at most one uploader and never subscribes twice when the same
                // uploader is set again.
                if (uploader != value)
                {
                    if (uploader != null)
                    {
                        uploader.UploadProgressChanged -= OnUploadProgressChanged;
                    }

                    uploader = value;

                    if (uploader != null)
                    {
                        uploader.UploadProgressChanged += OnUploadProgressChanged;
                    }
                }
            }
        }


        /// <summary>
        /// 文件是否存在
        /// </summary>
        public bool Exists
        {
            get { return File.Exists(FullPath); }
        }

        /// <summary>
        /// Youtube地址
        /// </summary>
        public string YoutubeUrl
        {
            get;
            set;
        }

        /// <summary>
        /// FTP地址
        /// </summary>
        public string FtpUrl
        {
            get;
            set;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public RecordAVFile() : this("", "", "")
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public RecordAVFile(string path) : this(path, "", "")
        {
        }


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="path">全路径</param>
        /// <param name="size">大小(Byte)</param>
        /// <param name="duration">时长</param>
        public RecordAVFile(string path, string size, string duration)
        {
            FullPath = path;
            Size = size;
            Duration = duration;
            // A new file starts as not operable; RecordIO.ReadFileListFormXml sets CanOperate to
            // true only after confirming the file exists on disk.
            CanOperate = false;
        }

        /// <summary>
        /// 重命名
        /// </summary>
        public void Rename(string newFileName)
        {
            string oldFullPath = FullPath;

            try
            {
                // Writes the backing fields instead of FullPath, so Directory stays the same and
                // SetDirAndName does not run; e.g. Directory C:\rec with new name clip.mp4 gives
                // fullPath C:\rec\clip.mp4, and the next line splits title and extension from the
                // new name.
                fileName = newFileName;
                fullPath = Path.Combine(Directory, fileName);

                FileDirectoryProcessor.GetFileTitleAndExt(FileName, out fileTile, out fileExt);
            }
            catch
            {
                // 如果扩展名不正确，会出异常
                FullPath = oldFullPath;
            }
        }

        /// <summary>
        /// 设置目录和名称
        /// </summary>
        private void SetDirAndName()
        {
            FileDirectoryProcessor.GetFileDirAndName(FullPath, out directory, out fileName);

            FileDirectoryProcessor.GetFileTitleAndExt(FileName, out fileTile, out fileExt);
        }

        /// <summary>
        /// 上传进度事件
        /// </summary>
        private void OnUploadProgressChanged(object sender, UploadProgress e)
        {
            // Only Cancel and Error end the subscription; any other status leaves the uploader
            // attached.
            if (e.Status == UploadStatus.Cancel || e.Status == UploadStatus.Error)
            {
                // 上传结束, 移除事件
                if (uploader != null)
                {
                    uploader.UploadProgressChanged -= OnUploadProgressChanged;
                    uploader = null;
                }
            }
        }
    }
}

/*
 * Handles recording files on disk: sending a file to the recycle bin through the shell, renaming a
 * recording both on disk and in its RecordAVFile, and loading and saving the recordings list. The
 * list is kept as RecordList.xml in a company and product subfolder of the user's application data
 * folder. Loading builds a RecordAVFile from each /record/item element and drops items with no
 * usable path or whose file no longer exists, setting needUpdate so the caller can rewrite the
 * list. Saving writes the whole list back in the element layout the reader expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Web;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder
{
    /// <summary>
    /// 录制文件IO
    /// </summary>
    public static class RecordIO
    {
        /// <summary>
        /// 删除文件到回收站
        /// </summary>
        public static int RemoveFileToRecylebin(string filePath)
        {
            SHFILEOPSTRUCT fs = new SHFILEOPSTRUCT();

            // FO_DELETE with FOF_ALLOWUNDO sends the file to the recycle bin instead of deleting
            // it outright, and FOF_SILENT suppresses the progress dialog; SHFileOperation's result
            // code is returned unchanged.
            fs.wFunc = FILEOP_FUNK.FO_DELETE;
            fs.pFrom = filePath;
            fs.pTo = null;
            fs.fFlags = FILEOP_FLAGS.FOF_ALLOWUNDO | FILEOP_FLAGS.FOF_SILENT;

            return Shell32.SHFileOperation(ref fs);
        }

        /// <summary>
        /// 重命名
        /// </summary>
        /// <param name="file">要更改名称的文件</param>
        /// <param name="newFileName">新名称，不包括路径</param>
        /// <param name="targetFileExist">目标文件是否存在</param>
        /// <returns>true : 更改成功, false : 更改失败</returns>
        public static bool RenameFile(RecordAVFile file, string newFileName, ref bool targetFileExist)
        {
            if (file == null || string.IsNullOrEmpty(newFileName))
            {
                return false;
            }

            // An unchanged name counts as success with no disk access.
            if (file.FileName == newFileName)
            {
                // 名称相同不需要更改
                return true;
            }

            // 目标文件全路径
            string targetFullPath = Path.Combine(file.Directory, newFileName);

            // targetFileExist is only ever set to true and never reset, so the caller has to
            // initialise it. A false return with the flag still false means a null or empty
            // argument or a failed move.
            if(File.Exists(targetFullPath))
            {
                // 目标文件存在
                targetFileExist = true;
                Logger.Error("RecordIO", "RenameFile", string.Format("Failed to rename {0} to {1}, file exists.", file.FullPath, newFileName));
                return false;
            }
            
            // 更改文件名
            try
            {
                FileInfo f = new FileInfo(file.FullPath);
                // The disk move comes first, and the RecordAVFile is updated only after it
                // succeeds, so a failed move leaves the object pointing at the original file.
                f.MoveTo(targetFullPath);
            }
            catch (Exception ex)
            {
                Logger.Error("RecordIO", "RenameFile", string.Format("Failed to rename {0} to {1}, {2}.", file.FullPath, newFileName, ex.Message));
                return false;
            }

            // 更改文件对象
            file.Rename(newFileName);

            return true;
        }

        /// <summary>
        /// 从配置文件里读取文件列表
        /// </summary>
        public static void ReadFileListFormXml(ref List<RecordAVFile> files, out bool needUpdate)
        {
            needUpdate = false;

            if (files == null)
            {
                files = new List<RecordAVFile>();
            }

            // 获取文件列表文件
            var fileListFile = GetRecordListFile();

            if (!File.Exists(fileListFile))
            {
                return;
            }

            var doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // list file.
            doc.XmlResolver = null;

            // A malformed list file makes Load throw out of this method; VidoeFileMgr.LoadFileInfo
            // catches that and returns an empty list.
            doc.Load(fileListFile);

            var nodes = doc.SelectNodes("/record/item");

            foreach (XmlNode node in nodes)
            {
                RecordAVFile file = new RecordAVFile();

                ReadChildNodes(node, ref file);

                // Items with no path or name are left out of the returned list and flagged, so the
                // save that follows removes them from the XML.
                if (string.IsNullOrEmpty(file.FullPath) || string.IsNullOrEmpty(file.FileName))
                {
                    // 路径不正确
                    Logger.Error("RecordIO", "ReadFileListFormXml", string.Format("A file item has no path or name, ingoring it."));
                    needUpdate = true;
                    continue;
                }

                // Files that no longer exist are dropped the same way; needUpdate leads
                // LoadFileInfo to save the list, which removes them from the XML too.
                if (!File.Exists(file.FullPath))
                {
                    // 文件不存在
                    Logger.Info("RecordIO", "ReadFileListFormXml", string.Format("File not exists, not show in the list: {0}.", file.FullPath));
                    needUpdate = true;
                    continue;
                }

                // 时长
                if (node.Attributes["duration"] != null)
                {
                    file.Duration = node.Attributes["duration"].Value.ToString();
                }
                else
                {
                    // A missing duration or size is only logged; the item keeps the empty string
                    // the constructor set and is still listed.
                    Logger.Error("RecordIO", "ReadFileListFormXml", string.Format("A file {0} has no duration.", file.FullPath));
                }

                // 大小
                if (node.Attributes["size"] != null)
                {
                    file.Size = node.Attributes["size"].Value.ToString();
                }
                else
                {
                    Logger.Error("RecordIO", "ReadFileListFormXml", string.Format("A file {0} has no size.", file.FullPath));
                }

                // Only items that passed both checks become operable.
                file.CanOperate = true;

                files.Add(file);
            }
        }

        /// <summary>
        /// 保存文件列表到文件
        /// </summary>
        public static void SaveFileListToXml(List<RecordAVFile> files)
        {
            if (files == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\" ?>\r\n");
            sb.Append("<record>\r\n");

            foreach (RecordAVFile f in files)
            {
                if (f != null)
                {
                    string file = string.Format("\t<item duration=\"{0}\" size=\"{1}\">\r\n", f.Duration, f.Size);
                    sb.Append(file);

                    // The path and the URLs are HTML-encoded so characters such as & and < stay
                    // valid inside element text; ReadChildNodes gets the decoded text back through
                    // InnerText.
                    file = string.Format("\t\t<file>{0}</file>\r\n", HttpUtility.HtmlEncode(f.FullPath));
                    sb.Append(file);

                    // Empty URLs are omitted; the reader then leaves the property unset, and both
                    // cases fail the IsNullOrEmpty checks.
                    if (!string.IsNullOrEmpty(f.YoutubeUrl))
                    {
                        file = string.Format("\t\t<youtube>{0}</youtube>\r\n", HttpUtility.HtmlEncode(f.YoutubeUrl));
                        sb.Append(file);
                    }

                    if (!string.IsNullOrEmpty(f.FtpUrl))
                    {
                        file = string.Format("\t\t<ftp>{0}</ftp>\r\n", HttpUtility.HtmlEncode(f.FtpUrl));
                        sb.Append(file);
                    }

                    sb.Append("\t</item>\r\n");
                }
            }

            sb.Append("</record>");

            // Overwrites the whole file, creating its folder under application data when missing.
            Directory.CreateDirectory(Path.GetDirectoryName(GetRecordListFile()));
            File.WriteAllText(GetRecordListFile(), sb.ToString(), Encoding.UTF8);
        }


        /// <summary>
        /// 获取存储文件列表的文件路径
        /// </summary>
        /// <returns></returns>
        private static string GetRecordListFile()
        {
            // Combines the roaming ApplicationData folder with Application.CompanyName and
            // Application.ProductName, which come from the executable's assembly attributes,
            // giving ApplicationData\Company\Product\RecordList.xml.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                Application.CompanyName,
                                Application.ProductName,
                                "RecordList.xml");
        }

        /// <summary>
        /// 读取子节点
        /// </summary>
        private static void ReadChildNodes(XmlNode node, ref RecordAVFile file)
        {
            if (node == null)
            {
                return;
            }

            for (XmlNode n = node.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.Name == "file")
                {
                    // Assigning through FullPath runs the setter, which splits the path into
                    // directory, name, title and extension.
                    file.FullPath = n.InnerText;
                }
                else if (n.Name == "youtube")
                {
                    file.YoutubeUrl = n.InnerText;
                }
                else if (n.Name == "ftp")
                {
                    file.FtpUrl = n.InnerText;
                }
            }
        }
    }
}

/*
 * Tests the recordings list file, renaming, moving files to the trash and naming new recordings,
 * using real files in a folder of their own. The constructor points XDG_CONFIG_HOME and
 * XDG_DATA_HOME into that folder before a test runs, so the list file and trash live there.
 * Dispose restores the variables and deletes the folder. Xunit makes a new instance for each test,
 * so no test sees another's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using Zenvitor;
using Zenvitor.ScreenRecorder;

namespace Tests
{
    /// <summary>
    /// The recordings list, its files and new recordings' names; the list file and the trash go to a
    /// temporary XDG_CONFIG_HOME / XDG_DATA_HOME.
    /// </summary>
    public class RecordingsTests : IDisposable
    {
        /// <summary>
        /// A new folder name per instance, so the files of one test never meet another's.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rec" + Guid.NewGuid().ToString("N"));
        private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public RecordingsTests()
        {
            Program.Setup();
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Creates the file, and any folders in its name, with the name itself as content.
        /// </summary>
        private string NewFile(string name)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void ListRoundTripDropsMissingFilesAndKeepsSpecialCharacters()
        {
            // The slash makes a folder literally named a&amp;b, and the file name holds XML
            // special characters, so the list must escape and unescape them without turning &amp;
            // into &.
            string odd = NewFile("a&amp;b/x & <y> \"z\".mp4");
            string plain = NewFile("plain.mp4");
            string gone = Path.Combine(dir, "gone.mp4");
            VidoeFileMgr.SaveFileInfo(new List<RecordAVFile>
            {
                new RecordAVFile(odd, "1 KB", "00:00:03") { YoutubeUrl = "http://h/?a=1&amp;b=2" },
                new RecordAVFile(gone, "2 KB", "00:00:04"),
                new RecordAVFile(plain, "3 KB", "00:00:05")
            });

            List<RecordAVFile> list = VidoeFileMgr.LoadFileInfo();

            // The missing file is dropped and the order of the others is kept.
            Assert.Equal(new[] { odd, plain }, list.ConvertAll(f => f.FullPath));
            Assert.Equal("http://h/?a=1&amp;b=2", list[0].YoutubeUrl);
            Assert.Equal("x & <y> \"z\".mp4", list[0].FileName);
            Assert.Equal("00:00:05", list[1].Duration);
            Assert.Equal("3 KB", list[1].Size);
            Assert.True(list[1].CanOperate);
            // A second load gives the same two, and afterwards the list file holds no entry for
            // the missing one.
            Assert.Equal(2, VidoeFileMgr.LoadFileInfo().Count);
            string xml = File.ReadAllText(Path.Combine(dir, "config", System.Windows.Forms.Application.CompanyName,
                System.Windows.Forms.Application.ProductName, "RecordList.xml"));
            Assert.DoesNotContain("gone.mp4", xml);
        }

        [Fact]
        public void RenameMovesTheFileUnlessTheTargetExists()
        {
            RecordAVFile file = new RecordAVFile(NewFile("one.mp4"));
            NewFile("taken.mp4");
            bool exists = false;

            // Renaming to the current name succeeds with no clash. A taken name fails, sets exists
            // and leaves the file as it was. A free name with a new extension moves the file and
            // updates its title and extension.
            Assert.True(RecordIO.RenameFile(file, "one.mp4", ref exists));
            Assert.False(exists);

            Assert.False(RecordIO.RenameFile(file, "taken.mp4", ref exists));
            Assert.True(exists);
            Assert.Equal("one.mp4", file.FileName);
            Assert.True(file.Exists);

            exists = false;
            Assert.True(RecordIO.RenameFile(file, "two.mkv", ref exists));
            Assert.False(exists);
            Assert.Equal(Path.Combine(dir, "two.mkv"), file.FullPath);
            Assert.Equal("two", file.FileTitle);
            Assert.Equal("mkv", file.FileExt);
            Assert.True(file.Exists);
            Assert.False(File.Exists(Path.Combine(dir, "one.mp4")));
        }

        [Fact]
        public void DeleteMovesTheFileToTheTrash()
        {
            string trash = Path.Combine(dir, "data", "Trash");
            string path = NewFile("my clip%.mp4");
            // Two deletions of the same name: the second copy in the trash gets .1 before the
            // extension. Its .trashinfo records the original path percent-encoded, a space as %20
            // and % as %25, with a deletion date to the second.
            Assert.Equal(0, RecordIO.RemoveFileToRecylebin(path));
            NewFile("my clip%.mp4");
            Assert.Equal(0, RecordIO.RemoveFileToRecylebin(path));

            Assert.False(File.Exists(path));
            Assert.True(File.Exists(Path.Combine(trash, "files", "my clip%.mp4")));
            Assert.True(File.Exists(Path.Combine(trash, "files", "my clip%.1.mp4")));
            string info = File.ReadAllText(Path.Combine(trash, "info", "my clip%.1.mp4.trashinfo"));
            Assert.Matches(@"^\[Trash Info\]\nPath=" + Regex.Escape(dir) + @"/my%20clip%25\.mp4\nDeletionDate=\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\n$", info);

            // A path with no file gives a non-zero result and adds no third info file.
            Assert.NotEqual(0, RecordIO.RemoveFileToRecylebin(path));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(trash, "info")).Length);
        }

        [Fact]
        public void GenerateFileNameFollowsEachRule()
        {
            // Number takes the next value of a counter on each call. Datetime gives eight date
            // digits and six time digits, and Simple gives the same after screenshot_.
            int first = int.Parse(FileNameProcessor.GenerateFileName(FileNameRule.Number));
            Assert.Equal((first + 1).ToString(), FileNameProcessor.GenerateFileName(FileNameRule.Number));
            Assert.Matches(@"^\d{8}_\d{6}$", FileNameProcessor.GenerateFileName(FileNameRule.Datetime));
            Assert.Matches(@"^screenshot_\d{8}_\d{6}$", FileNameProcessor.GenerateFileName(FileNameRule.Simple));

            // %c in a pattern takes the same counter, here first + 2 after two Number calls; the
            // unknown %x% stays as written.
            FileNameProcessor.Pattern = "rec %Y-%M-%D %h.%m.%s #%c %x%";
            string name = FileNameProcessor.GenerateFileName(FileNameRule.Pattern);
            Assert.Matches(@"^rec \d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d #" + (first + 2) + " %x%$", name);
            // Every character not allowed in file names, the comma included, is removed.
            Assert.Equal("abc", FileNameProcessor.RemoveErrorChars("a/b:c*?\"<>|,"));
        }
    }
}

/*
 * Tests FileZip in two ways. One is an instance that collects entries under folder names, applies
 * a password and raises SaveProgress events while saving. The other is the static ZipFiles and
 * ZipDirectory helpers, which put everything under one root folder. Results are read back through
 * SampleFiles, which lists entry names in ordinal order and extracts entries with a given
 * password.
 */
using System.Collections.Generic;
using System.IO;
using OTA.Util.Zip;
using Xunit;

namespace OTA.Tests
{
    public class FileZipTests
    {
        [Fact]
        public void InstanceZipsUnderFoldersWithPasswordAndReportsProgress()
        {
            string dir = SampleFiles.Folder();
            string src = Path.Combine(dir, "src"), zipPath = Path.Combine(dir, "out.zip");
            List<ProgressInfo> events = new List<ProgressInfo>();
            using (FileZip fileZip = new FileZip())
            {
                fileZip.Password = "pw-12345";
                fileZip.SaveProgress = (sender, pi) => events.Add(pi);
                fileZip.AddFile(Path.Combine(src, "a.txt"), "one");
                fileZip.AddFiles(new[] { Path.Combine(src, "sub", "b.txt") }, "two");
                // AddDrectory places the directory's contents, not the directory itself, under the
                // given folder, so src/sub/b.txt becomes three/b.txt.
                fileZip.AddDrectory(Path.Combine(src, "sub"), "three");
                fileZip.Save(zipPath);
            }

            // Expected names are in ordinal order because Names sorts them, not in the order the
            // files were added.
            Assert.Equal(new[] { "one/a.txt", "three/b.txt", "two/b.txt" }, SampleFiles.Names(zipPath));
            Assert.Equal("alpha", SampleFiles.Read(zipPath, "one/a.txt", "pw-12345"));
            Assert.Equal("beta", SampleFiles.Read(zipPath, "three/b.txt", "pw-12345"));
            // Reading without a password must fail, which shows the entries were written
            // encrypted.
            Assert.Throws<Ionic.Zip.BadPasswordException>(() => SampleFiles.Read(zipPath, "one/a.txt", null));

            Assert.Equal(ZipEventType.Saving_Started, events[0].EventType);
            Assert.Contains(events, e => e.EventType == ZipEventType.Saving_BeforeWriteEntry
                && e.CurrentEntry.FileName == "two/b.txt");
            ProgressInfo last = events[events.Count - 1];
            Assert.Equal(ZipEventType.Saving_Completed, last.EventType);
            Assert.True(last.TotalTasks > 0);
            // The last event reports every task done: CompletedTasks equals a nonzero TotalTasks.
            Assert.Equal(last.TotalTasks, last.CompletedTasks);
        }

        [Fact]
        public void ZipFilesAndZipDirectoryPutEntriesUnderRootDir()
        {
            string dir = SampleFiles.Folder();
            string filesZip = Path.Combine(dir, "files.zip"), dirZip = Path.Combine(dir, "dir.zip");

            Assert.True(FileZip.ZipFiles(new[] { Path.Combine(dir, "src", "a.txt") }, filesZip, "root", "pw"));
            Assert.Equal("alpha", SampleFiles.Read(filesZip, "root/a.txt", "pw"));
            Assert.True(FileZip.ZipDirectory(Path.Combine(dir, "src"), dirZip, "root", "pw"));
            Assert.Equal(new[] { "root/a.txt", "root/sub/b.txt" }, SampleFiles.Names(dirZip));
            Assert.Equal("beta", SampleFiles.Read(dirZip, "root/sub/b.txt", "pw"));

            Assert.False(FileZip.ZipDirectory(Path.Combine(dir, "missing"), dirZip, "root", "pw"));
        }
    }
}

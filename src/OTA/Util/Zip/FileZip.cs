/*
 * Wraps the Ionic.Zip library for two uses. A FileZip instance holds one archive: callers set
 * Password and SaveProgress, add files or directories, then call Save. The instance translates the
 * library's save events into ProgressInfo values and keeps entry counts between events so that
 * byte-level reports carry them too. The static ZipFiles and ZipDirectory build and save an
 * archive in one call, report progress through DefaultSaveProgress to the console and a log file,
 * and return false instead of throwing. Archives built here use the system default encoding for
 * entry names and the fastest compression level.
 */
using System;
using System.IO;

namespace OTA.Util.Zip
{
    /// <summary>
    /// Per-entry detail inside ProgressInfo; on byte-progress events CompressedSize holds the bytes
    /// transferred so far and TotalSize the bytes to transfer, not compressed sizes.
    /// </summary>
    public struct CurrentEntryInfo
    {
        public string FileName;
        public long TotalSize;
        public long CompressedSize;
    };

    /// <summary>
    /// Progress snapshot passed to SaveProgress; which fields are filled depends on EventType, as
    /// set in UserSaveProgress.
    /// </summary>
    public struct ProgressInfo
    {
        public string ArchiveName;
        public ZipEventType EventType;
        public int TotalTasks;
        public int CompletedTasks;
        public CurrentEntryInfo CurrentEntry;
    };

    /// <summary>
    /// The subset of library save events that FileZip forwards; other library events are dropped.
    /// </summary>
    public enum ZipEventType
    {
        Saving_Started = 0,
        Saving_BeforeWriteEntry = 1,
        Saving_EntryBytesRead = 2,
        Saving_Completed = 3,
    }

    public class FileZip : IDisposable
    {
        private Ionic.Zip.ZipFile myZip;
        private string passwd;
        private EventHandler<ProgressInfo> saveProgress;

        /// <summary>
        /// Entry counts cached from the last before-write event and reused for byte-progress
        /// events; both are reset to zero when a save completes.
        /// </summary>
        private int totalTasks;
        private int completedTasks;

        public FileZip()
        {
            myZip = new Ionic.Zip.ZipFile(System.Text.Encoding.Default);
            myZip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
            // Subscribed once here, so each save reports through UserSaveProgress, which forwards
            // to whatever SaveProgress holds when the event fires.
            myZip.SaveProgress += UserSaveProgress;
        }

        public string Password
        {
            get { return passwd; }
            set
            {
                passwd = value;
                // The library applies the password to entries added after it is set, so set it
                // before calling AddFile, AddFiles or AddDrectory.
                myZip.Password = passwd;
            }
        }

        public EventHandler<ProgressInfo> SaveProgress
        {
            get { return saveProgress; }
            // A plain assignment, so setting it replaces any earlier handler rather than adding
            // another.
            set { saveProgress = value; }
        }


        public void AddFile(string filePath, string dir)
        {
            myZip.AddFile(filePath, dir);
        }

        public void AddFiles(string[] filePathList, string dir)
        {
            myZip.AddFiles(filePathList, dir);
        }

        public void AddDrectory(string drectory, string dir)
        {
            myZip.AddDirectory(drectory, dir);
        }

        public void Save(string outputFilePath)
        {
            myZip.Save(outputFilePath);
        }

        public void Dispose()
        {
            myZip.Dispose();
        }

        private void UserSaveProgress(object sender,
                                      Ionic.Zip.SaveProgressEventArgs e)
        {
            ProgressInfo pi = new ProgressInfo();
            pi.ArchiveName = e.ArchiveName;
            CurrentEntryInfo cei = new CurrentEntryInfo();

            bool needCallBack = true;
            // If the library reports 1 of 3 entries saved before an entry is written, that pair is
            // cached; the entry's byte events then report 1 of 3 plus their own byte counts, and
            // completion reports 3 of 3.
            if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_Started)
            {
                pi.EventType = ZipEventType.Saving_Started;
            }
            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_Completed)
            {
                pi.EventType = ZipEventType.Saving_Completed;
                pi.TotalTasks = totalTasks;
                // Completion reports all tasks done and clears the counters so a later save on the
                // same instance starts from zero.
                pi.CompletedTasks = totalTasks;
                totalTasks = 0;
                completedTasks = 0;
            }
            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_BeforeWriteEntry)
            {
                pi.EventType = ZipEventType.Saving_BeforeWriteEntry;
                pi.TotalTasks = e.EntriesTotal;
                pi.CompletedTasks = e.EntriesSaved;
                cei.FileName = e.CurrentEntry.FileName;
                pi.CurrentEntry = cei;
                totalTasks = e.EntriesTotal;
                completedTasks = e.EntriesSaved;
            }
            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_EntryBytesRead)
            {
                pi.EventType = ZipEventType.Saving_EntryBytesRead;
                pi.TotalTasks = totalTasks;
                pi.CompletedTasks = completedTasks;
                cei.FileName = e.CurrentEntry.FileName;
                cei.TotalSize = e.TotalBytesToTransfer;
                cei.CompressedSize = e.BytesTransferred;
                pi.CurrentEntry = cei;
            }
            else
                needCallBack = false;

            // Events outside the four mapped types, or any event while no handler is set, produce
            // no callback.
            if (needCallBack && saveProgress != null)
            {
                saveProgress(this, pi);
            }
        }


        public static bool ZipFiles(string[] zipFileList,
                                    string outputFilePath, 
                                    string zipRootDir,
                                    string passwd)
        {
            bool successed = true;
            try
            {
                using (Ionic.Zip.ZipFile zip = 
                    new Ionic.Zip.ZipFile(System.Text.Encoding.Default))
                {
                    zip.Password = passwd;
                    zip.SaveProgress += DefaultSaveProgress;
                    // A threshold of -1 turns off the library's parallel deflation.
                    zip.ParallelDeflateThreshold = -1;
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
                    zip.AddFiles(zipFileList, zipRootDir);
                    zip.Save(outputFilePath);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing source path or an unwritable output, is printed
                // to standard error and reported as false.
                successed = false;
                Console.Error.WriteLine("exception: " + e);
            }
            return successed;
        }

        public static bool ZipDirectory(string zipDirectory,
                                        string outputFilePath,
                                        string zipRootDir,
                                        string passwd)
        {
            bool successed = true;
            try
            {
                using (Ionic.Zip.ZipFile zip =
                    new Ionic.Zip.ZipFile(System.Text.Encoding.Default))
                {
                    zip.Password = passwd;
                    zip.SaveProgress += DefaultSaveProgress;
                    zip.ParallelDeflateThreshold = -1;
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
                    zip.AddDirectory(zipDirectory, zipRootDir);
                    zip.Save(outputFilePath);
                }
            }
            catch(Exception e)
            {
                successed = false;
                Console.Error.WriteLine("exception: " + e);
            }
            return successed;
        }

        /// <summary>
        /// Shared by all static saves: true while the console line holds an unfinished
        /// byte-progress update, so the next entry header or completion first ends that line.
        /// </summary>
        static bool justHadByteUpdate = false;
        private static void DefaultSaveProgress(object sender,
                                                Ionic.Zip.SaveProgressEventArgs e)
        {
            string saveInfo = string.Empty;
            if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_Started)
            {
                Console.WriteLine("Saving: {0}", e.ArchiveName);
                saveInfo = string.Format("Saving: {0}", e.ArchiveName);
            }

            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_Completed)
            {
                justHadByteUpdate = false;
                Console.WriteLine();
                Console.WriteLine("Done: {0}", e.ArchiveName);
                saveInfo = string.Format("Done: {0}", e.ArchiveName);
            }

            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_BeforeWriteEntry)
            {
                if (justHadByteUpdate)
                    Console.WriteLine();
                Console.WriteLine("  Writing: {0} ({1}/{2})",
                    e.CurrentEntry.FileName, e.EntriesSaved, e.EntriesTotal);
                justHadByteUpdate = false;
                saveInfo = string.Format("  Writing: {0} ({1}/{2})",
                    e.CurrentEntry.FileName, e.EntriesSaved, e.EntriesTotal);
            }

            else if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_EntryBytesRead)
            {
                // When output goes to a real console the cursor returns to the start of the line,
                // so each byte update overwrites the previous one; redirected output gets the
                // updates appended instead.
                if (justHadByteUpdate && !Console.IsOutputRedirected)
                    Console.SetCursorPosition(0, Console.CursorTop);
                // The percentage is bytes read divided by one hundredth of the total: 250 of 1000
                // bytes gives 250 / 10 = 25, printed as 25%.
                Console.Write("     {0}/{1} ({2:N0}%)",
                    e.BytesTransferred, e.TotalBytesToTransfer, e.BytesTransferred / (0.01 * e.TotalBytesToTransfer));
                justHadByteUpdate = true;
                saveInfo = string.Format("     {0}/{1} ({2:N0}%)",
                    e.BytesTransferred, e.TotalBytesToTransfer, e.BytesTransferred / (0.01 * e.TotalBytesToTransfer));
            }

            // Each event's text is also appended to a fixed log file, which is opened and closed
            // on every event.
            if (saveInfo.Length > 0)
            {
                StreamWriter writer = File.AppendText("D:\\BatchPackager.log");
                writer.WriteLine(saveInfo);
                writer.Flush();
                writer.Close();
            }
        }
    }//FileZip
}

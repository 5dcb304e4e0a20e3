/*
 * Builds update packages in two stages that the caller runs in order. CreateInnerPackage writes
 * Deploy.xml, generates a random password and zips the source files plus Deploy.xml into
 * packageType.zip under that password, then returns the password to the caller.
 * CreateUltimatePackage DES-encrypts that password into PackageInfo.xml, zips the XML and the
 * inner archive without a password, and renames the result to include its MD5 hash. While a call
 * runs, the caller's progress handler and the current percentage sit in static fields so the zip
 * callbacks can report through them; each call sets them at the start and clears the handler at
 * the end.
 */
using System;
using OTA.Util.Zip;
using OTA.Util.Security;

namespace Selnovia.OTA.PackagerDaemon
{
    /// <summary>
    /// One progress report: a percentage from 0 to 100 and a text describing the current step.
    /// </summary>
    public struct PackageProgressInfo
    {
        public int Percent;
        public string ActionInfo;

        public PackageProgressInfo(int p, string ai)
        {
            Percent = p;
            ActionInfo = ai;
        }
    }

    public class OTAPackagerEngine
    {
        /// <summary>
        /// Only the first 8 characters of this key are used by the DES helpers.
        /// </summary>
        private const string keyForDES = "DES_KEY_PLACEHOLDER";
        private const int passwdLen = 8;
        /// <summary>
        /// Percentage of the running call. It is set between steps and by the zip callbacks, and
        /// UpdateProgress reads it when it builds each report.
        /// </summary>
        private static volatile int curPercent;
        /// <summary>
        /// Handler of the running call, kept here so the zip callbacks, which only receive a
        /// ProgressInfo, can forward to it; it is null outside a call.
        /// </summary>
        private static EventHandler<PackageProgressInfo> CreatePackageProgress;

        /// <summary>
        /// Does nothing when no handler was supplied; the sender passed on is always null.
        /// </summary>
        private static void UpdateProgress(EventHandler<PackageProgressInfo> progress, string actionInfo)
        {
            if (progress != null)
            {
                progress(null, new PackageProgressInfo(curPercent, actionInfo));
            }
        }

        private static void OnInnerPackageZipProgress(object sender, ProgressInfo pi)
        {
            if (pi.EventType == ZipEventType.Saving_BeforeWriteEntry)
            {
                // The inner stage maps compression onto 2 to 100 percent: with 1 of 4 entries
                // saved, 2 + 98 * 1 / 4 = 2 + 24 = 26.
                curPercent = 2 + 98 * pi.CompletedTasks / pi.TotalTasks;
                UpdateProgress(CreatePackageProgress, "Compress " + pi.CurrentEntry.FileName + "...");
            }
            else if (pi.EventType == ZipEventType.Saving_EntryBytesRead)
            {
                int childTask = pi.CompletedTasks;
                int totalTask = pi.TotalTasks;
                long compressedSize = pi.CurrentEntry.CompressedSize;
                long totalSize = pi.CurrentEntry.TotalSize;
                // Adds the current entry's share to the share of the finished entries, all in
                // integer arithmetic: with 1 of 4 entries done and 500 of 1000 bytes read, 98 * 1
                // / 4 = 24 plus 98 * 500 / 1000 / 4 = 12 gives 36, so 38 percent overall.
                int prc = 98 * childTask / totalTask + (int)(98 * compressedSize / totalSize / totalTask);
                curPercent = 2 + prc;
                UpdateProgress(CreatePackageProgress, "Compress " + pi.CurrentEntry.FileName + "...");
            }
            else if (pi.EventType == ZipEventType.Saving_Completed)
            {
                // Completion of the inner archive is also the end of the inner stage, so it
                // reports 100.
                curPercent = 100;
                UpdateProgress(CreatePackageProgress, "Create " + pi.ArchiveName + " done!");
            }
        }

        /// <summary>
        /// create the inner package with the srcFiles array.
        /// </summary>
        /// <param name="di"></param>描述该安装收到需要执行的动作的信息
        /// <param name="srcFiles"></param>制作内置包需要包含的文件列表
        /// <param name="outputPath"></param>输出路径
        /// <param name="packageType"></param>包类型，收到不可为空
        /// <param name="progress"></param>进度回调
        /// <param name="zipPassword"></param>生成zip的密码
        /// <returns>true: 制作成功, else: 制作失败</returns>
        public static bool CreateInnerPackage(DeployInfo di,
                                              string[] srcFiles, 
                                              string outputPath, 
                                              string packageType, 
                                              EventHandler<PackageProgressInfo> progress,
                                              out string zipPassword)
        {
            bool successed = false;
            string msg = string.Empty;
            string innerZipFilePath = System.IO.Path.Combine(outputPath, packageType + ".zip");

            // Must be set before FileZip.Save, which triggers OnInnerPackageZipProgress; it is
            // cleared again before returning.
            CreatePackageProgress = progress;
            curPercent = 0;

            // create the Deploy.xml
            UpdateProgress(progress, "Create Deploy XML file...");
            successed = PackageConfigure.CreateDeployXml(di, outputPath);

            // create the random password every time
            curPercent = 1;
            UpdateProgress(progress, "Generate random password...");
            // Generated even when the XML step failed, because the out parameter must be assigned
            // on every path; each call gets a new password.
            zipPassword = DataSecurity.randomPassword(passwdLen);


            if (successed)
            {
                string deployXmlFilePath = System.IO.Path.Combine(outputPath, "Deploy.xml");
                try
                {
                    curPercent = 2;
                    UpdateProgress(progress, "Create inner package...");
                    using (FileZip fileZip = new FileZip())
                    {
                        fileZip.Password = zipPassword;
                        fileZip.SaveProgress = OnInnerPackageZipProgress;
                        // Source files go under a folder named packageType inside the archive,
                        // while Deploy.xml sits at its root; the password is set first so it
                        // covers both.
                        fileZip.AddFiles(srcFiles, packageType);
                        fileZip.AddFile(deployXmlFilePath, string.Empty);
                        fileZip.Save(innerZipFilePath);
                    }
                    successed = true;
                }
                catch (Exception e)
                {
                    msg = e.Message;
                    successed = false;
                }
            }//if(successed)

            // On failure the handler receives the exception message as its text, with the
            // percentage left where the failing step put it.
            if (!successed)
            {
                UpdateProgress(progress, msg);
            }
            CreatePackageProgress = null;

            return successed;
        }

        /// <summary>
        /// create the inner package with the whole srcDir.
        /// </summary>
        /// <param name="di"></param>描述设备收到需要执行的动作的信息
        /// <param name="srcDir"></param>制作内置包需要包含的目录
        /// <param name="outputPath"></param>
        /// <param name="packageType"></param>
        /// <param name="progress"></param>
        /// <param name="zipPassword"></param>
        /// <returns>true: 制作成功, else: 制作失败</returns>
        public static bool CreateInnerPackage(DeployInfo di, 
                                              string srcDir, 
                                              string outputPath, 
                                              string packageType, 
                                              EventHandler<PackageProgressInfo> progress,
                                              out string zipPassword)
        {
            bool successed = false;
            string msg = string.Empty;
            string innerZipFilePath = System.IO.Path.Combine(outputPath, packageType + ".zip");

            CreatePackageProgress = progress;
            curPercent = 0;

            // create the Deploy.xml
            UpdateProgress(progress, "Create Deploy XML file...");
            successed = PackageConfigure.CreateDeployXml(di, outputPath);

            // create the random password every time
            curPercent = 1;
            UpdateProgress(progress, "Generate random password...");
            zipPassword = DataSecurity.randomPassword(passwdLen);


            if (successed)
            {
                string deployXmlFilePath = System.IO.Path.Combine(outputPath, "Deploy.xml");
                try
                {
                    curPercent = 2;
                    UpdateProgress(progress, "Create inner package...");
                    using (FileZip fileZip = new FileZip())
                    {
                        fileZip.Password = zipPassword;
                        fileZip.SaveProgress = OnInnerPackageZipProgress;
                        // Same flow as the file-list overload, except that the whole of srcDir is
                        // added under the packageType folder.
                        fileZip.AddDrectory(srcDir, packageType);
                        fileZip.AddFile(deployXmlFilePath, string.Empty);
                        fileZip.Save(innerZipFilePath);
                    }
                    successed = true;
                }
                catch (Exception e)
                {
                    msg = e.Message;
                    successed = false;
                }
            }//if(successed)

            if (!successed)
            {
                UpdateProgress(progress, msg);
            }
            CreatePackageProgress = null;

            return successed;
        }

        private static void OnUltimatePackageZipProgress(object sender, ProgressInfo pi)
        {
            if (pi.EventType == ZipEventType.Saving_BeforeWriteEntry)
            {
                // The ultimate stage maps compression onto 2 to 89 percent, leaving 89 to 99 for
                // hashing and renaming: with 1 of 2 entries saved, 2 + 87 * 1 / 2 = 2 + 43 = 45.
                curPercent = 2 + 87 * pi.CompletedTasks / pi.TotalTasks;
                UpdateProgress(CreatePackageProgress, "Compress " + pi.CurrentEntry.FileName + "...");
            }
            else if (pi.EventType == ZipEventType.Saving_EntryBytesRead)
            {
                int childTask = pi.CompletedTasks;
                int totalTask = pi.TotalTasks;
                long compressedSize = pi.CurrentEntry.CompressedSize;
                long totalSize = pi.CurrentEntry.TotalSize;
                int prc = 87 * childTask / totalTask + (int)(87 * compressedSize / totalSize / totalTask);
                curPercent = 2 + prc;
                UpdateProgress(CreatePackageProgress, "Compress " + pi.CurrentEntry.FileName + "...");
            }
            else if (pi.EventType == ZipEventType.Saving_Completed)
            {
                // Stops at 89 rather than 100 because the MD5 and rename steps still follow.
                curPercent = 89;
                UpdateProgress(CreatePackageProgress, "Create " + pi.ArchiveName + " done!");
            }
        }

        /// <summary>
        /// create ultimate package which you need to download to  update，
        /// contain inner package(name: packageType.zip) and PackageInfo.xml
        /// </summary>
        /// <param name="pi"></param> 描述包的相关信息
        /// <param name="innerZipFilePath"></param> 内置包存放路径
        /// <param name="progress"></param> 进度回调
        /// <param name="outputPath"></param> 输出路径
        /// <returns>true: 制作成功, else: 制作失败</returns>
        public static bool CreateUltimatePackage(PackageInfo pi,
            string innerZipFilePath,
            EventHandler<PackageProgressInfo> progress,
            string outputPath)
        {
            bool successed = false;
            string msg = string.Empty;

            CreatePackageProgress = progress;
            curPercent = 0;

            // enncode password
            UpdateProgress(progress, "Encrypt password...");
            // Replaces the plain password with its Base64 DES ciphertext before it reaches
            // PackageInfo.xml; pi is a copy of the caller's struct, so the caller's value keeps
            // the plain text. A failed encryption leaves an empty Password element.
            pi.password = DataSecurity.EncryptDES(pi.password, keyForDES);

            // create the package.xml
            curPercent = 1;
            UpdateProgress(progress, "Create Package XML file...");
            successed = PackageConfigure.CreatePackageInfoXml(pi, outputPath);

            if (successed)
            {
                string tmpPackage = System.IO.Path.Combine(outputPath, pi.packageType + "-Ultimate.zip");
                string packageXmlFilePath = System.IO.Path.Combine(outputPath, "PackageInfo.xml");
                try
                {
                    curPercent = 2;
                    UpdateProgress(progress, "Create ultimate package...");
                    using (FileZip zip = new FileZip())
                    {
                        zip.SaveProgress = OnUltimatePackageZipProgress;
                        // Both files sit at the root of the outer archive, which has no password.
                        zip.AddFile(packageXmlFilePath, string.Empty);
                        zip.AddFile(innerZipFilePath, string.Empty);
                        zip.Save(tmpPackage);
                    }

                    curPercent = 89;
                    UpdateProgress(progress, "Get MD5...");
                    // The hash is taken over the finished temporary archive, so it has to come
                    // after the using block has saved and disposed the zip.
                    string md5 = DataSecurity.getFileMD5(tmpPackage);
                    string finalPackage = System.IO.Path.Combine(outputPath, pi.packageType
                        + "-v" + pi.version + "-" + md5 + ".zip");
                    curPercent = 99;
                    UpdateProgress(progress, "Rename the ultimate package...");
                    // Move throws if the target name already exists, which lands in the catch and
                    // reports failure. PackageInfo.xml is deleted only after the move succeeds,
                    // and the inner archive is left in place.
                    System.IO.File.Move(tmpPackage, finalPackage);
                    System.IO.File.Delete(packageXmlFilePath);
                    successed = true;
                }
                catch (Exception e)
                {
                    msg = e.Message;
                    successed = false;
                }
            }// if(successed)

            // Only this path reports 100 percent; on failure the message goes out at whatever
            // percentage was last set.
            if (successed)
            {
                curPercent = 100;
                UpdateProgress(progress, "Success!");
            }
            else
            {
                UpdateProgress(progress, msg);
            }
            CreatePackageProgress = null;

            return successed;
        }
    }
}

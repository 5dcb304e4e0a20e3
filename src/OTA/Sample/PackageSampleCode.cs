/*
 * Console harness for the packaging and password helpers. Main runs only DESTest, which decrypts
 * one fixed Base64 string and prints the result, then waits for a key press. MethodTest
 * round-trips random passwords through DES and hashes a file. SamplePackager drives the two
 * packaging stages in order: CreateInnerPackage yields the zip password, which is copied into the
 * PackageInfo handed to CreateUltimatePackage, and both stages report through
 * SamplePackagerProgress.
 */
using System;
using System.IO;
using OTA.Util.Zip;
using OTA.Util.Security;
using Selnovia.OTA.PackagerDaemon;
using System.Threading;
using System.Diagnostics;

namespace OTA.Sample
{
    public class PackageSampleCode
    {
        private static void MethodTest()
        {
            string key = "DES_KEY_PLACEHOLDER";
            string filePath = @"D:\ftptest\download\设计模式.pdf";

            Console.WriteLine("Create password:");
            // Each pass prints the generated password, its Base64 DES ciphertext and the decrypted
            // text, so the first and third columns match for these 8-character printable
            // passwords; an empty third column means DecryptDES caught an exception.
            for (int i = 0; i < 10; ++i)
            {
                string passwd = DataSecurity.randomPassword(8);
                string enPasswd = DataSecurity.EncryptDES(passwd, key);
                string dePasswd = DataSecurity.DecryptDES(enPasswd, key);
                Thread.Sleep(100);
                Console.WriteLine("  " + passwd + "  " + enPasswd + "  " + dePasswd);
            }
            Console.WriteLine("Create password done!\n");

            Console.WriteLine("Get MD5:");
            // getFileMD5 returns an empty string when the file does not exist, so a missing file
            // prints an empty hash instead of throwing.
            string md5 = DataSecurity.getFileMD5(filePath);
            Console.WriteLine(filePath + "-MD5: " + md5);
            Console.WriteLine("Get MD5 done!\n");
        }
        
       
        /// <summary>
        /// Receives every progress report from both packaging stages; each call opens the log file,
        /// appends one line, closes it, and echoes the same text to the console.
        /// </summary>
        private static void SamplePackagerProgress(object sender, PackageProgressInfo pi)
        {
            string samplePackagerInfo = string.Format("{0} ({1}%)", pi.ActionInfo, pi.Percent);
            StreamWriter writer = File.AppendText("D:\\BatchPackager.log");
            writer.WriteLine(samplePackagerInfo);
            writer.Flush();
            writer.Close();
            Console.WriteLine(samplePackagerInfo);
        }

        private static void SamplePackager()
        {
            string sourceDir = @"D:\TestFolder\hy\sue-demo-test\";
            string outputPath = @"D:\TestFolder\";
            string packageType = "Acronis";
            // Built the same way CreateInnerPackage builds its output name (output folder, then
            // packageType plus .zip), which is how the second stage finds the archive the first
            // stage wrote.
            string innerZipFilePath = Path.Combine(outputPath, packageType + ".zip");
            bool successed = false;

            DeployInfo di = new DeployInfo();
            di.deployFilePath = "AcronisInstaller.exe";
            di.deloyNotifyType = "0";

            PackageInfo pi = new PackageInfo();
            pi.packageType = "Test";
            pi.version = "1.0.0.0";
            pi.arch = "x86_32";
            pi.os = "win7";

            Console.WriteLine("Create inner zip file...");
            string zipPassword;
            Stopwatch tmerCal = new Stopwatch();
            tmerCal.Start();
            // The directory overload is used, so the whole of sourceDir is zipped under a folder
            // named after packageType.
            successed = OTAPackagerEngine.CreateInnerPackage(di, sourceDir, outputPath, packageType,
                SamplePackagerProgress, out zipPassword);
            tmerCal.Stop();
            string totleCastTime = tmerCal.ElapsedMilliseconds.ToString();
            Console.WriteLine("Totle cost time: " + totleCastTime + "ms.");

            if (successed)
            {
                Console.WriteLine("Create inner zip file done!");
                // The plain password goes into pi; CreateUltimatePackage encrypts it before
                // writing PackageInfo.xml, and because PackageInfo is a struct passed by value, pi
                // here keeps the plain text.
                pi.password = zipPassword;

                Console.WriteLine("Create last zip file...");
                tmerCal = new Stopwatch();
                tmerCal.Start();
                successed = OTAPackagerEngine.CreateUltimatePackage(pi, innerZipFilePath,
                    SamplePackagerProgress, outputPath);
                tmerCal.Stop();
                totleCastTime = tmerCal.ElapsedMilliseconds.ToString();
                Console.WriteLine("Totle cost time: " + totleCastTime + "ms.");

                if (successed)
                {
                    Console.WriteLine("Create last zip file done!");
                }
                else
                {
                    Console.WriteLine("Create last zip file failed!");
                    return;
                }
            }
            else
            {
                Console.WriteLine("Create inner zip file failed!");
                return;
            }
            Console.WriteLine("All Successed!");
        }

        private static void Decode(string encryptPasswd, string keyForDES)
        {            
            string plainTxt = DataSecurity.DecryptDES(encryptPasswd, keyForDES);
            Console.WriteLine("Decode: " + encryptPasswd+" is: " + plainTxt);
        }

        private static string Eecode(string passwd, string keyForDES)
        {
            string encryptPasswd = DataSecurity.EncryptDES(passwd, keyForDES);
            Console.WriteLine("Eecode: " + passwd + " is: " + encryptPasswd);
            return encryptPasswd;
        }

        private static void DESTest()
        {
            const string keyForDES = "DES_KEY_PLACEHOLDER";

            // Prints an empty result if decryption fails, because DecryptDES catches the exception
            // and returns an empty string.
            Decode("5fIKVLTZGo8=", keyForDES);
        }

        public static void Main(string[] args)
        {
            DESTest();
            Console.WriteLine("Press any key to quit!");
            Console.ReadKey();
        }
    }
}

/*
 * Drives the packager from a source folder or file list to the final update package.
 * CreateInnerPackage writes Deploy.xml and the sources into <type>.zip and returns the zip
 * password through an out parameter. CreateUltimatePackage bundles that zip with PackageInfo.xml,
 * whose password is DES-encrypted, into a file named by type, version and its own MD5. Engine
 * calls with missing input return false.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using OTA.Util.Security;
using Selnovia.OTA.PackagerDaemon;
using Xunit;

namespace OTA.Tests
{
    // one class: the engine keeps its progress in static fields
    public class PackagerTests
    {
        /// <summary>
        /// The final package's Password element is compared against EncryptDES with this key, so it
        /// must be the key the engine encrypts with.
        /// </summary>
        private const string keyForDES = "DES_KEY_PLACEHOLDER";
        /// <summary>
        /// These values reappear as DeployFileName and DeployNotifyType in Deploy.xml.
        /// </summary>
        private static readonly DeployInfo deploy = new DeployInfo { deployFilePath = "setup.sh", deloyNotifyType = "1" };
        /// <summary>
        /// An instance field, so each test starts with an empty list, because xUnit builds a new
        /// instance per test.
        /// </summary>
        private readonly List<PackageProgressInfo> progress = new List<PackageProgressInfo>();

        private void OnProgress(object sender, PackageProgressInfo pi)
        {
            progress.Add(pi);
        }

        private static PackageInfo Router(string password)
        {
            return new PackageInfo { packageType = "Router", version = "1.2.0.0", os = "linux", arch = "x86_64", password = password };
        }

        [Fact]
        public void PackageConfigureWritesXmlIntoOutputPath()
        {
            string outDir = Directory.CreateTempSubdirectory().FullName;
            Assert.True(PackageConfigure.CreatePackageInfoXml(Router("secret"), outDir));
            Assert.True(PackageConfigure.CreateDeployXml(deploy, outDir));

            XElement package = XDocument.Load(Path.Combine(outDir, "PackageInfo.xml")).Root;
            XElement baseSettings = package.Element("BaseSettings");
            Assert.Equal("Router", baseSettings.Element("PackageType").Value);
            Assert.Equal("1.2.0.0", baseSettings.Element("Version").Value);
            Assert.Equal("linux", baseSettings.Element("OS").Value);
            Assert.Equal("x86_64", baseSettings.Element("Arch").Value);
            // CreatePackageInfoXml writes the password unchanged; only the final packaging step
            // stores it encrypted.
            Assert.Equal("secret", package.Element("Password").Value);

            XElement setting = XDocument.Load(Path.Combine(outDir, "Deploy.xml")).Root.Element("DeploySetting");
            Assert.Equal("setup.sh", setting.Element("DeployFileName").Value);
            Assert.Equal("1", setting.Element("DeployNotifyType").Value);
        }

        [Fact]
        public void CreateInnerPackageFromFolder()
        {
            string dir = SampleFiles.Folder();
            string outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            string zipPassword;
            Assert.True(OTAPackagerEngine.CreateInnerPackage(deploy, Path.Combine(dir, "src"), outDir, "Router",
                OnProgress, out zipPassword));

            string innerZip = Path.Combine(outDir, "Router.zip");
            // Deploy.xml sits at the zip root, while the sources go under a folder named after the
            // package type and keep their sub folder.
            Assert.Equal(new[] { "Deploy.xml", "Router/a.txt", "Router/sub/b.txt" }, SampleFiles.Names(innerZip));
            Assert.Equal("beta", SampleFiles.Read(innerZip, "Router/sub/b.txt", zipPassword));
            Assert.Contains("<DeployFileName>setup.sh</DeployFileName>", SampleFiles.Read(innerZip, "Deploy.xml", zipPassword));
            Assert.Equal(100, progress[progress.Count - 1].Percent);

            // A missing source folder makes the call return false; null is passed as the progress
            // callback.
            Assert.False(OTAPackagerEngine.CreateInnerPackage(deploy, Path.Combine(dir, "missing"), outDir, "Router",
                null, out zipPassword));
        }

        [Fact]
        public void CreateInnerPackageFromFileList()
        {
            string dir = SampleFiles.Folder();
            string[] srcFiles = { Path.Combine(dir, "src", "a.txt"), Path.Combine(dir, "src", "sub", "b.txt") };
            string zipPassword;
            Assert.True(OTAPackagerEngine.CreateInnerPackage(deploy, srcFiles, dir, "Router", null, out zipPassword));

            string innerZip = Path.Combine(dir, "Router.zip");
            // A file list is flattened, so sub/b.txt lands as Router/b.txt.
            Assert.Equal(new[] { "Deploy.xml", "Router/a.txt", "Router/b.txt" }, SampleFiles.Names(innerZip));
            Assert.Equal("alpha", SampleFiles.Read(innerZip, "Router/a.txt", zipPassword));
        }

        [Fact]
        public void CreateUltimatePackageNamedByMD5WithEncryptedPassword()
        {
            string dir = SampleFiles.Folder();
            string zipPassword;
            Assert.True(OTAPackagerEngine.CreateInnerPackage(deploy, Path.Combine(dir, "src"), dir, "Router", null, out zipPassword));

            Assert.True(OTAPackagerEngine.CreateUltimatePackage(Router(zipPassword), Path.Combine(dir, "Router.zip"),
                OnProgress, dir));

            // The name ends in the file's MD5, so only a pattern finds it; Assert.Single also
            // requires exactly one match.
            string finalPackage = Assert.Single(Directory.GetFiles(dir, "Router-v1.2.0.0-*.zip"));
            Assert.Equal("Router-v1.2.0.0-" + DataSecurity.getFileMD5(finalPackage) + ".zip", Path.GetFileName(finalPackage));
            Assert.Equal(new[] { "PackageInfo.xml", "Router.zip" }, SampleFiles.Names(finalPackage));
            // PackageInfo.xml is read with no password, so the outer zip is not encrypted.
            XElement package = XDocument.Parse(SampleFiles.Read(finalPackage, "PackageInfo.xml", null)).Root;
            Assert.Equal(DataSecurity.EncryptDES(zipPassword, keyForDES), package.Element("Password").Value);
            // No PackageInfo.xml is left in the output folder after packaging.
            Assert.False(File.Exists(Path.Combine(dir, "PackageInfo.xml")));
            Assert.Equal(100, progress[progress.Count - 1].Percent);
            Assert.Equal("Success!", progress[progress.Count - 1].ActionInfo);

            Assert.False(OTAPackagerEngine.CreateUltimatePackage(Router(zipPassword), Path.Combine(dir, "Missing.zip"),
                null, dir));
        }
    }
}

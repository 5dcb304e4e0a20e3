/*
 * Writes the two XML descriptors that the packager puts into its archives: PackageInfo.xml from a
 * PackageInfo and Deploy.xml from a DeployInfo, each into outputPath. Both methods build the
 * document in memory with indentation, LF line endings and UTF-8 without a byte order mark,
 * convert it to a string, and then create or overwrite the target file. They return true once the
 * file is written; I/O failures propagate to the caller as exceptions rather than as false.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Selnovia.OTA.PackagerDaemon
{
    public static class PackageConfigure
    {
        /// <summary>
        /// create package-info xml file to outputPath
        /// </summary>
        /// <param name="packageInfo"></param>
        /// <param name="outputPath"></param>
        /// <returns></returns>
        public static bool CreatePackageInfoXml(PackageInfo packageInfo, string outputPath)
        {
            bool successed = false;
            string content = null;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settins = new XmlWriterSettings();
                settins.Indent = true;
                // Without a byte order mark, the decoded string starts directly with the XML
                // declaration.
                settins.Encoding = new UTF8Encoding(false);
                settins.NewLineChars = "\n";
                using (XmlWriter w = XmlWriter.Create(memoryStream, settins))
                {
                    // Passing false adds standalone="no" to the XML declaration.
                    w.WriteStartDocument(false);
                    w.WriteStartElement("PackageDescription");
                    w.WriteStartElement("BaseSettings");
                    w.WriteStartElement("PackageType");
                    w.WriteString(packageInfo.packageType);
                    w.WriteEndElement();
                    w.WriteStartElement("Version");
                    w.WriteString(packageInfo.version);
                    w.WriteEndElement();
                    w.WriteStartElement("OS");
                    w.WriteString(packageInfo.os);
                    w.WriteEndElement();
                    w.WriteStartElement("Arch");
                    w.WriteString(packageInfo.arch);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    // Password is a sibling of BaseSettings, not inside it; CreateUltimatePackage
                    // passes the DES-encrypted text here.
                    w.WriteStartElement("Password");
                    w.WriteString(packageInfo.password);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }
                // The writer has been disposed at this point, so all of its output has been
                // flushed into the memory stream.
                content = Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            if (content != null)
            {
                // File.CreateText writes UTF-8 without a byte order mark and replaces any existing
                // PackageInfo.xml.
                StreamWriter writer = File.CreateText(Path.Combine(outputPath, "PackageInfo.xml"));
                writer.Write(content);
                writer.Close();
                successed = true;
            }

            return successed;
        }

        /// <summary>
        /// create deploy xml file to outputPath
        /// </summary>
        /// <param name="deployInfo"></param>
        /// <param name="outputPath"></param>
        /// <returns></returns>
        public static bool CreateDeployXml(DeployInfo deployInfo, string outputPath)
        {
            bool successed = false;
            string content = null;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settins = new XmlWriterSettings();
                settins.Indent = true;
                settins.Encoding = new UTF8Encoding(false);
                settins.NewLineChars = "\n";
                using (XmlWriter w = XmlWriter.Create(memoryStream, settins))
                {
                    w.WriteStartDocument(false);
                    w.WriteStartElement("DeployDescription");
                    w.WriteStartElement("DeploySetting");

                    w.WriteStartElement("DeployFileName");
                    // A null field writes no text and leaves the element empty.
                    w.WriteString(deployInfo.deployFilePath);
                    w.WriteEndElement();

                    w.WriteStartElement("DeployNotifyType");
                    w.WriteString(deployInfo.deloyNotifyType);
                    w.WriteEndElement();

                    w.WriteStartElement("DeployAction");
                    // DeployAction is written with no content whatever the input.
                    w.WriteString("");
                    w.WriteEndElement();

                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }
                content = Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            if (content != null)
            {
                // Overwrites any existing Deploy.xml; CreateInnerPackage then adds the file from
                // this same path to the inner archive.
                StreamWriter writer = File.CreateText(Path.Combine(outputPath, "Deploy.xml"));
                writer.Write(content);
                writer.Close();
                successed = true;
            }

            return successed;
        }
    }
}

/*
 * Builds a throwaway source tree for the packing tests and reads zips back with DotNetZip.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace OTA.Tests
{
    // a made folder to pack, and reading back what a zip holds
    static class SampleFiles
    {
        // <dir>/src/a.txt ("alpha") and <dir>/src/sub/b.txt ("beta"); returns <dir>
        public static string Folder()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "beta");
            return dir;
        }

        public static string Read(string zipPath, string entry, string password)
        {
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipPath))
            using (MemoryStream ms = new MemoryStream())
            {
                // The password has to be set before Extract; the tests expect BadPasswordException
                // when null is given for an encrypted entry.
                zip.Password = password;
                // Entries are looked up by their full path inside the zip, such as root/sub/b.txt.
                zip[entry].Extract(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static string[] Names(string zipPath)
        {
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipPath))
            {
                // Directory entries are dropped and names are sorted ordinally, so tests can
                // compare against a fixed array whatever order the zip stores them in.
                return zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName)
                    .OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }
    }
}

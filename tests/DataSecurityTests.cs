/*
 * Checks DataSecurity's random passwords, a DES round trip with a fixed key and file MD5 hashing,
 * including the empty-string results for undecodable input and missing files.
 */
using System.IO;
using OTA.Util.Security;
using Xunit;

namespace OTA.Tests
{
    public class DataSecurityTests
    {
        private const string keyForDES = "DES_KEY_PLACEHOLDER";

        [Fact]
        public void RandomPasswordHasLengthAndVisibleChars()
        {
            string first = DataSecurity.randomPassword(8);
            Assert.Equal(8, first.Length);
            // Each character must fall in the printable ASCII range '!' to '~', so spaces and
            // control characters fail.
            Assert.All(first.ToCharArray(), c => Assert.InRange(c, '!', '~'));
            Assert.NotEqual(first, DataSecurity.randomPassword(8));
        }

        [Fact]
        public void DesRoundTripsAndRejectsNonBase64()
        {
            string encrypted = DataSecurity.EncryptDES("Ab3$xY9!", keyForDES);
            Assert.NotEqual("Ab3$xY9!", encrypted);
            Assert.Equal("Ab3$xY9!", DataSecurity.DecryptDES(encrypted, keyForDES));
            // Input that is not valid Base64 gives an empty string, not an exception.
            Assert.Equal("", DataSecurity.DecryptDES("not base64!", keyForDES));
        }

        [Fact]
        public void FileMD5OfKnownContentOrEmptyWhenMissing()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "abc.txt"), "abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", DataSecurity.getFileMD5(Path.Combine(dir, "abc.txt")));
            Assert.Equal("", DataSecurity.getFileMD5(Path.Combine(dir, "missing.txt")));
        }
    }
}

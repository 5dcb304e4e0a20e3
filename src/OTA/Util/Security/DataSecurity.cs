/*
 * Static helpers for random passwords, file MD5 hashes and DES string encryption. EncryptDES and
 * DecryptDES mirror each other: both take the first 8 characters of the key as UTF-8 bytes, use
 * those same bytes as the IV, and pad with zeros, so text encrypted by one is recovered by the
 * other with the same key. Errors in either are printed to standard error and turned into an empty
 * string, so callers cannot tell a failure from an empty result.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace OTA.Util.Security
{
    public static class DataSecurity
    {
        /// <summary>
        /// generate password of length
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string randomPassword(int length)
        {
            // A negative length throws when this array is allocated; a length of zero yields an
            // empty string.
            char[] passwd = new char[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(buffer);
                    // Maps each random 32-bit value onto the 94 codes from '!' (33) to '~' (126):
                    // for example 200 % 94 = 12, and 33 + 12 = 45, a hyphen. Space is never
                    // produced.
                    passwd[i] = (char)('!' + BitConverter.ToUInt32(buffer, 0) % ('~' - '!' + 1)); // any visiable char
                }
            }
            return new string(passwd);
        }

        /// <summary>
        /// get file md5
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <returns></returns>
        public static string getFileMD5(string fileLocation)
        {
            string fileMD5 = string.Empty;
            if (File.Exists(fileLocation))
            {
                using (FileStream file = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        byte[] retVal = md5.ComputeHash(file);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < retVal.Length; ++i)
                        {
                            // Two lowercase hex digits per byte, so the 16-byte digest becomes a
                            // 32-character string; byte 0x0a becomes "0a".
                            sb.Append(retVal[i].ToString("x2"));
                        }
                        fileMD5 = sb.ToString();
                    }
                }
            }
            return fileMD5;
        }

        public static string DecryptDES(string decryptString, string decryptKey)
        {
            string resultString = string.Empty;
            try
            {
                // A key shorter than 8 characters makes Substring throw, and non-ASCII characters
                // among the first 8 yield more than 8 bytes, which DES rejects; both end in the
                // catch and give an empty result.
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                byte[] rgbIV = rgbKey;
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                using (DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider())
                {
                    dCSP.Padding = PaddingMode.Zeros;
                    ICryptoTransform cTransform = dCSP.CreateDecryptor(rgbKey, rgbIV);
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        using (CryptoStream cStream = new CryptoStream(mStream, cTransform, CryptoStreamMode.Write))
                        {
                            cStream.Write(inputByteArray, 0, inputByteArray.Length);
                            cStream.FlushFinalBlock();
                            cStream.Close();
                            // Zero padding leaves trailing NUL bytes after decryption, which
                            // TrimEnd removes, so a plaintext that itself ended in NUL characters
                            // comes back without them. ToArray still works on the memory stream
                            // after it has been closed.
                            resultString = Encoding.UTF8.GetString(mStream.ToArray()).TrimEnd('\0');
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("exception: " + e);
                resultString = string.Empty;
            }
            return resultString;
        }

        public static string EncryptDES(string encryptString, string encryptKey)
        {
            string resultString = string.Empty;
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = rgbKey;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                using (DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider())
                {
                    dCSP.Padding = PaddingMode.Zeros;
                    ICryptoTransform cTransform = dCSP.CreateEncryptor(rgbKey, rgbIV);
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        using (CryptoStream cStream = new CryptoStream(mStream, cTransform, CryptoStreamMode.Write))
                        {
                            cStream.Write(inputByteArray, 0, inputByteArray.Length);
                            // FlushFinalBlock pads the last block with zeros to a multiple of 8
                            // bytes: 5 input bytes become 8 bytes of ciphertext, while an
                            // 8-character ASCII password needs no padding and gives 8 bytes, which
                            // is 12 Base64 characters.
                            cStream.FlushFinalBlock();
                            cStream.Close();
                            resultString = Convert.ToBase64String(mStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("exception: " + e);
                resultString = string.Empty;
            }
            return resultString;
        }
    }
}

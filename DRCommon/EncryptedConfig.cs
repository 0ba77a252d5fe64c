/*
 * Stores a text file under a password and reads it back. Write draws a fresh random salt, derives
 * an AES key from the password and that salt, and writes the salt, the IV and the cipher text as
 * one file. Read takes the salt and IV back out of the file's head to rebuild the same key before
 * decrypting the rest. Both methods catch every exception: Write reports false and logs an error,
 * Read returns null and logs a warning.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DRCommon
{
    /// <summary>
    /// A text file encrypted with AES under a key derived from a password: salt, IV, then the
    /// cipher text.
    /// </summary>
    public class EncryptedConfig
    {
        private const int SaltSize = 16;

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            // The same password and salt always give the same key, which lets Read rebuild it from
            // the salt stored in the file. A new salt on each Write gives each file a different
            // key.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                // A 32-byte key, so AES-256.
                aes.Key = kdf.GetBytes(32);
            }
            return aes;
        }

        public bool Write(string path, string password, string content)
        {
            try
            {
                var salt = new byte[SaltSize];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(salt);
                }
                using (var aes = CreateAes(password, salt))
                using (var output = new MemoryStream())
                {
                    aes.GenerateIV();
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block. It has to close
                    // before ToArray, or the last block would be missing. ToArray still works on
                    // the memory stream after the CryptoStream has closed it.
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(content);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    File.WriteAllBytes(path, output.ToArray());
                }
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("EncryptedConfig.Write " + path);
                return false;
            }
        }

        /// <summary>
        /// The decrypted text, or null when the file is missing or the password does not fit.
        /// </summary>
        public string Read(string path, string password)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                var data = File.ReadAllBytes(path);
                var salt = new byte[SaltSize];
                // A file shorter than the header makes Array.Copy throw, which ends in the catch
                // and a null result.
                Array.Copy(data, salt, SaltSize);
                using (var aes = CreateAes(password, salt))
                {
                    // BlockSize is 128 bits, so the IV is 16 bytes and the cipher text starts at
                    // byte 32.
                    var iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, SaltSize, iv, 0, iv.Length);
                    aes.IV = iv;
                    int start = SaltSize + iv.Length;
                    var plain = aes.CreateDecryptor().TransformFinalBlock(data, start, data.Length - start);
                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("EncryptedConfig.Read " + path);
                return null;
            }
        }
    }
}

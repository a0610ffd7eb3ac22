/*
 * Provides SHA-1 hashing for issuer names and symmetric encryption for stored credentials. Inputs
 * are UTF-8 encoded and results are Base64 text, so they fit in string settings. The encryptor and
 * decryptor both come from CreateCryptingAlgoritm, which derives the same key and IV from the Key
 * constant on every call. DecryptValue therefore reverses EncryptValue across runs as long as that
 * constant is unchanged.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace SybeRo
{
    internal static class Security
    {
        private const string Key = "{ENCRYPTION-KEY-PLACEHOLDER}";

        internal static string GetHash(string value)
        {
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
            return Convert.ToBase64String(hash);
        }

        internal static bool IsMatch(string value, string hash)
        {
            // Ordinal comparison, because both sides are Base64 strings produced by GetHash.
            return GetHash(value).Equals(hash, StringComparison.Ordinal);
        }

        internal static string EncryptValue(string value)
        {
            byte[] encrypted;
            using (ICryptoTransform encryptor = CreateEncryptor())
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream sw = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] encoded = System.Text.Encoding.UTF8.GetBytes(value);
                        sw.Write(encoded, 0, encoded.Length);
                    }
                    // Read only after the CryptoStream is disposed, since disposing writes the
                    // final padded block; read earlier, the array would be short.
                    encrypted = ms.ToArray();
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        internal static string DecryptValue(string value)
        {
            string decrypted;
            using (ICryptoTransform decryptor = CreateDecryptor())
            {
                // Convert.FromBase64String throws FormatException on text that is not Base64.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(value)))
                {
                    using (CryptoStream sr = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sel = new StreamReader(sr))
                        {
                            decrypted = sel.ReadToEnd();
                        }
                    }
                }
            }

            return decrypted;
        }

        private static ICryptoTransform CreateDecryptor()
        {
            RijndaelManaged algorithm = CreateCryptingAlgoritm();
            return algorithm.CreateDecryptor();
        }

        private static RijndaelManaged CreateCryptingAlgoritm()
        {
            RijndaelManaged algorithm = new RijndaelManaged();

            byte[] salt = System.Text.Encoding.UTF8.GetBytes(Key);
            Rfc2898DeriveBytes derivedBytes = new Rfc2898DeriveBytes(Key, salt);
            // Key and IV are taken from one derived byte stream in this order. With the default
            // 256-bit key and 128-bit block that is 32 bytes, then 16. Swapping the two lines
            // would make values stored earlier unreadable.
            algorithm.Key = derivedBytes.GetBytes(algorithm.KeySize / 8);
            algorithm.IV = derivedBytes.GetBytes(algorithm.BlockSize / 8);

            return algorithm;
        }

        private static ICryptoTransform CreateEncryptor()
        {
            RijndaelManaged algorithm = CreateCryptingAlgoritm();
            return algorithm.CreateEncryptor();
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace PerformanceCodec
{
    /// <summary>
    /// AES-256-CBC of a text: the key is the SHA-256 of the password, the IV the first 16 bytes of
    /// the given IV text (zeros where it is shorter); the result is Base64.
    /// </summary>
    public class CryptLib
    {
        public string PKencrypt(string plainText, string password, string iv)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
                byte[] ivBytes = new byte[16];
                byte[] given = Encoding.UTF8.GetBytes(iv ?? string.Empty);
                Array.Copy(given, ivBytes, Math.Min(given.Length, ivBytes.Length));
                aes.IV = ivBytes;
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }
    }
}

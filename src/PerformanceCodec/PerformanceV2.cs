using System;
using System.Security.Cryptography;
using System.Text;

namespace PerformanceCodec
{
    /// <summary>
    /// The second form of a saved personal key: protected for the current Windows user, so that
    /// only that user's programs on this machine read it back. The result is Base64.
    /// </summary>
    public class PerformanceV2
    {
        public static PerformanceV2 Instance { get; } = new PerformanceV2();

        private PerformanceV2()
        {
        }

        public string encryptV2(string plainText)
        {
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }
    }
}

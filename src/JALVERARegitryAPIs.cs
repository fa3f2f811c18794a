using System;
using System.Text;
using PerformanceCodec;

namespace ObbeZa
{
    public static class JALVERARegitryAPIs
    {
        /// <summary>
        /// The form a host key is saved in (HostDescriptions.xml): AES-256-CBC in Base64, with the
        /// secret that the saved personal keys use too (SeaPerformance in [General Settings],
        /// Base64); nothing in this program reads it back. Empty when the secret cannot be read.
        /// </summary>
        public static string AesHostKeyEncrypt(string hostKey)
        {
            try
            {
                string secret = new IniFile("JALVERASettings.ini").Read("SeaPerformance", "General Settings");
                string password = Encoding.ASCII.GetString(Convert.FromBase64String(secret));
                return new CryptLib().PKencrypt(hostKey, password, "");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ AesHostKeyEncrypt : " + ex.Message);
                return string.Empty;
            }
        }
    }
}

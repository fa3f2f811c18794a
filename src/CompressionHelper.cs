using System;
using Ionic.Zlib;

namespace ObbeZa
{
    /// <summary>
    /// zlib data (RFC 1950) of the file chunks, as the host's zlib reads and writes them. What
    /// cannot be uncompressed gives an empty array, which the transfer skips.
    /// </summary>
    public class CompressionHelper
    {
        public byte[] CompressData(byte[] data)
        {
            return ZlibStream.CompressBuffer(data ?? new byte[0]);
        }

        public byte[] UncompressData(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new byte[0];
            try
            {
                return ZlibStream.UncompressBuffer(data);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UncompressData : " + ex.Message);
                return new byte[0];
            }
        }
    }
}

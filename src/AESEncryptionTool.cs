/*
 * Encrypts each chunk under a fresh random IV, which EncryptData writes before the ciphertext and
 * DecryptData reads back. Both methods get their cipher from CreateAes, so mode, padding and key
 * always match.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// Encrypts the file chunks of a LAN transfer: AES-256-CBC with PKCS7 padding under the
    /// project's constant key; each result starts with the random 16-byte IV it was made with.
    /// What cannot be decrypted gives an empty array, which the transfer skips.
    /// </summary>
    public class AESEncryptionTool
    {
        /// <summary>
        /// 32 ASCII characters make the 32-byte key that AES-256 needs; a length AES does not
        /// accept would make the Key setter in CreateAes throw.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("ObbeZa-FileTransfer-Chunk-Key-32");
        private const int IvSize = 16;

        public byte[] EncryptData(byte[] data)
        {
            using (Aes aes = CreateAes())
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // Null counts as empty input. PKCS7 always pads, so 20 bytes give 32 cipher
                    // bytes and a 48-byte result, and empty input still gives one 16-byte block.
                    byte[] cipher = encryptor.TransformFinalBlock(data ?? new byte[0], 0, data == null ? 0 : data.Length);
                    byte[] result = new byte[IvSize + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, IvSize);
                    Buffer.BlockCopy(cipher, 0, result, IvSize, cipher.Length);
                    return result;
                }
            }
        }

        public byte[] DecryptData(byte[] data)
        {
            // Needs the IV plus at least one whole block: 48 bytes pass (16 + 32), while 40 fail
            // because 24 is not a multiple of 16.
            if (data == null || data.Length < 2 * IvSize || (data.Length - IvSize) % IvSize != 0)
            {
                RPCFTLog.WriteLogFile("DecryptData : " + (data == null ? "no data" : data.Length + " bytes are no encrypted chunk"));
                return new byte[0];
            }
            try
            {
                using (Aes aes = CreateAes())
                {
                    byte[] iv = new byte[IvSize];
                    Buffer.BlockCopy(data, 0, iv, 0, IvSize);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // A wrong key mostly shows up as invalid padding, which throws
                        // CryptographicException; the catch below turns that into an empty array.
                        return decryptor.TransformFinalBlock(data, IvSize, data.Length - IvSize);
                    }
                }
            }
            catch (CryptographicException ex)
            {
                RPCFTLog.WriteLogFile("E @ DecryptData : " + ex.Message);
                return new byte[0];
            }
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Key;
            return aes;
        }
    }
}

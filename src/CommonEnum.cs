using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// Exchanges of the transfers that are not one command: the 172 sync, JSON text in chunks, and
    /// per connection the files of an upload that a resume has to check again.
    /// </summary>
    public sealed class CommonEnum
    {
        private const byte AliveAck = 172;
        private const int JsonChunkSize = 4096;
        // A larger chunk length is a broken stream, not JSON.
        private const int MaxJsonChunk = 64 * 1024 * 1024;

        private static readonly CommonEnum instance = new CommonEnum();
        private readonly Dictionary<int, List<LatestFileDetails>> latestTransferFiles = new Dictionary<int, List<LatestFileDetails>>();

        private CommonEnum()
        {
        }

        public static CommonEnum GetInstance
        {
            get { return instance; }
        }

        /// <summary>Sends 172 and waits, up to timeout ms (-1 without end), for the host's one-byte answer.</summary>
        public void Send172AliveACK(int con, int timeout, bool bUDPtransfer, string logMessage)
        {
            RPCFTLog.WriteLogFile(con + " -> " + logMessage);
            SocketCommunication.GetInstance.SendOneByteProtocol(AliveAck, con, bUDPtransfer);
            byte[] answer = new byte[1];
            SocketCommunication.GetInstance.Receive(ref answer, 1, timeout, con, bUDPtransfer);
            if (answer[0] != AliveAck)
                RPCFTLog.WriteLogFile(con + " -> 172 sync answered with " + answer[0]);
        }

        /// <summary>
        /// Sends the UTF-8 text as chunks of a 4-byte length and at most 4096 bytes, then, with
        /// bSendEndOfData, a length of 0 that ends it: the form in which the host sends JSON
        /// (RecieveJsonByteArray). False, with nothing sent, once the transfer is stopped.
        /// </summary>
        public bool SendJsonDataChunkWise(string json, int itansferindex, int con, bool bUDPtransfer, bool bSendEndOfData)
        {
            if (App.GetstopFT(itansferindex))
            {
                RPCFTLog.WriteLogFile(con + " -> SendJsonDataChunkWise : transfer " + itansferindex + " stopped");
                return false;
            }
            byte[] data = Encoding.UTF8.GetBytes(json ?? string.Empty);
            for (int offset = 0; offset < data.Length; offset += JsonChunkSize)
            {
                int n = Math.Min(JsonChunkSize, data.Length - offset);
                byte[] chunk = new byte[4 + n];
                BitConverter.GetBytes(n).CopyTo(chunk, 0);
                Buffer.BlockCopy(data, offset, chunk, 4, n);
                SocketCommunication.GetInstance.Send(chunk, chunk.Length, con, bUDPtransfer);
            }
            if (bSendEndOfData)
                SocketCommunication.GetInstance.SendIntValue(0, con, bUDPtransfer);
            return true;
        }

        /// <summary>Reads chunks until a length of 0 or less; false when no text came.</summary>
        public bool ReadJsonDataChuckWise(ref string json, int itansferindex, int con, bool bUDPtransfer)
        {
            using (MemoryStream text = new MemoryStream())
            {
                // The host may take long to answer; after its first chunk the rest follows.
                int timeout = -1;
                while (true)
                {
                    byte[] lengthBytes = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref lengthBytes, 4, timeout, con, bUDPtransfer);
                    int length = BitConverter.ToInt32(lengthBytes, 0);
                    if (length <= 0)
                        break;
                    if (length > MaxJsonChunk)
                        throw new InvalidDataException("JSON chunk length " + length);
                    byte[] chunk = new byte[length];
                    SocketCommunication.GetInstance.Receive(ref chunk, length, 0, con, bUDPtransfer);
                    text.Write(chunk, 0, length);
                    timeout = 0;
                }
                json = Encoding.UTF8.GetString(text.ToArray());
            }
            RPCFTLog.WriteLogFile(con + " -> transfer " + itansferindex + " JSON read : " + json.Length + " chars");
            return json.Length > 0;
        }

        #region latest transfer files
        /// <summary>
        /// Puts the file first, in place of an earlier entry of the same path: the list is newest
        /// first, so that adding a list again from its end (as a failed resume does) keeps its order.
        /// </summary>
        public void UpdateLatestTransferFilesQueue(LatestFileDetails details, int con)
        {
            if (details == null)
                return;
            lock (latestTransferFiles)
            {
                List<LatestFileDetails> files;
                if (!latestTransferFiles.TryGetValue(con, out files))
                {
                    files = new List<LatestFileDetails>();
                    latestTransferFiles[con] = files;
                }
                files.RemoveAll(x => x.filepath == details.filepath);
                files.Insert(0, details);
            }
        }

        public List<LatestFileDetails> GetLatestTransferFilesFromQueue(int con)
        {
            lock (latestTransferFiles)
            {
                List<LatestFileDetails> files;
                return latestTransferFiles.TryGetValue(con, out files) ? new List<LatestFileDetails>(files) : new List<LatestFileDetails>();
            }
        }

        public void ClearLatestTransferFilesQueue(int con)
        {
            lock (latestTransferFiles)
            {
                latestTransferFiles.Remove(con);
            }
        }
        #endregion
    }
}

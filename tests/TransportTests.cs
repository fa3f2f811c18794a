/*
 * Tests the transport layer over loopback: the SocketCommunication singleton on TCP and UDP pairs,
 * chunked JSON transfer, the AES and zlib helpers, the transfer message queues and the
 * latest-files list. SocketCommunication keeps sockets registered by connection index, so each
 * test uses indices of its own. App.connType is static, so it is saved on construction and
 * restored by Dispose. The listener on port 0 gives each test a free port for its viewer socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ObbeZa.Tests
{
    public class TransportTests : IDisposable
    {
        private readonly SocketCommunication sc = SocketCommunication.GetInstance;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int savedConnType = App.connType;

        public TransportTests()
        {
            TestData.Use();
            listener.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            App.connType = savedConnType;
        }

        /// <summary>A LAN pair: the viewer's end on con, the host's end returned.</summary>
        private Socket LanPair(int con)
        {
            App.connType = (int)ConnectionType.JALVERAPrivateLan;
            Socket viewer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            viewer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            sc.SetSocketObject(viewer, con);
            return listener.AcceptSocket();
        }

        [Fact]
        public void LengthPrefixedTextGoesOutAndReceiveFillsExactlyWhatIsAsked()
        {
            Socket host = LanPair(10);
            sc.SendStringAsByteArrayWithLength("héllo", 10);
            byte[] got = new byte[10];
            Assert.Equal(10, host.Receive(got));
            // "héllo" is 6 bytes in UTF-8 because é takes two. The frame is therefore a 4-byte
            // BitConverter length of 6 followed by those 6 bytes, 10 in all.
            Assert.Equal(BitConverter.GetBytes(6).Concat(Encoding.UTF8.GetBytes("héllo")), got);

            // The answer comes in pieces; Receive waits for all of it and makes the buffer it needs.
            new Thread(() => { host.Send(new byte[] { 1, 2 }); Thread.Sleep(200); host.Send(new byte[] { 3, 4, 5 }); }).Start();
            byte[] answer = null;
            // The call returns 5 only once both pieces have arrived; a timeout argument of 0 did
            // not end the wait at the 200 ms gap.
            Assert.Equal(5, sc.Receive(ref answer, 5, 0, 10));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, answer);
        }

        [Fact]
        public void ReceiveTimesOutAndFailsWhenThePeerCloses()
        {
            Socket host = LanPair(11);
            byte[] buffer = new byte[4];
            // With nothing sent, a 2500 ms timeout throws a SocketException with code TimedOut
            // instead of returning a short count.
            SocketException timeout = Assert.Throws<SocketException>(() => sc.Receive(ref buffer, 4, 2500, 11));
            Assert.Equal(SocketError.TimedOut, timeout.SocketErrorCode);

            host.Send(new byte[] { 9 });
            host.Close();
            // One byte followed by a close cannot fill the 4 bytes asked for, so Receive throws
            // instead of returning partial data.
            Assert.Throws<SocketException>(() => sc.Receive(ref buffer, 4, 2500, 11));
        }

        [Fact]
        public void ChunkedJsonIsReadBackWhole()
        {
            Socket host = LanPair(12);
            // The viewer end is registered under 12 and the host end under 13, so this process
            // both sends and reads.
            sc.SetSocketObject(host, 13);
            string json = "[" + string.Join(",", Enumerable.Range(0, 900).Select(i => "{\"filepath\":\"C:\\\\ü\\\\" + i + "\"}")) + "]";

            // The whole JSON, about 900 escaped paths with multibyte text, is sent before reading
            // starts, so the loopback socket buffers hold it meanwhile. The 1 is the transfer ID
            // that the read also uses.
            Assert.True(CommonEnum.GetInstance.SendJsonDataChunkWise(json, 1, 12, false, true));
            string read = null;
            Assert.True(CommonEnum.GetInstance.ReadJsonDataChuckWise(ref read, 1, 13, false));
            Assert.Equal(json, read);

            App.stopFTDic[2] = true;
            // With the stop flag of transfer 2 set, the send returns false before writing
            // anything, as host.Available of 0 confirms.
            Assert.False(CommonEnum.GetInstance.SendJsonDataChunkWise(json, 2, 12, false, true));
            Assert.Equal(0, host.Available);
        }

        [Fact]
        public void UdpPairConnectsAndCarriesAStreamInOrder()
        {
            RPCUDPSocket viewer = new RPCUDPSocket(15), host = new RPCUDPSocket(16);
            try
            {
                Func<RPCUDPSocket, string> loopback = s => "127.0.0.1:" + s.GetUDPPairInfo().Split(';')[0].Split(':')[1];
                viewer.remotepairinfo = loopback(host);
                host.remotepairinfo = loopback(viewer);
                viewer.ConnectToHostUDP();
                host.ConnectToHostUDP();
                Assert.True(SpinWait.SpinUntil(() => viewer.IsConnected && host.IsConnected, 10000));

                sc.SetSocketObject(viewer, 15);
                sc.SetSocketObject(host, 16);
                // Each UDP object is registered with SocketCommunication and its index is also
                // marked in App.IsUdpConnectionDic.
                App.IsUdpConnectionDic[15] = true;
                App.IsUdpConnectionDic[16] = true;
                // 300000 seeded random bytes are far more than one datagram holds, so the stream
                // must be split and put back in order.
                byte[] data = new byte[300000];
                new Random(3).NextBytes(data);
                // Send runs on its own thread because Receive on this thread has to take the data
                // while it is being sent.
                Thread sender = new Thread(() => sc.Send(data, data.Length, 15, true));
                sender.Start();
                byte[] got = null;
                sc.Receive(ref got, data.Length, 5000, 16, true);
                Assert.Equal(data, got);

                viewer.CloseConnection();
                Assert.True(SpinWait.SpinUntil(() => !host.IsConnected, 5000));
            }
            finally
            {
                viewer.Dispose();
                host.Dispose();
            }
        }

        [Fact]
        public void EncryptionAndCompressionRoundTripAndRejectBadData()
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("chunk of a file ", 200)));
            AESEncryptionTool aes = new AESEncryptionTool();
            CompressionHelper zlib = new CompressionHelper();

            byte[] compressed = zlib.CompressData(data);
            // 0x78 is the first byte of a zlib header, and the repeated text shrinks to under a
            // tenth of its 3200 bytes.
            Assert.Equal(0x78, compressed[0]);
            Assert.True(compressed.Length < data.Length / 10);
            Assert.Equal(data, zlib.UncompressData(aes.DecryptData(aes.EncryptData(compressed))));

            // Decrypting empty, too short or invalid data gives an empty array instead of
            // throwing. Uncompressing empty or truncated zlib data does the same.
            Assert.Empty(aes.DecryptData(new byte[0]));
            Assert.Empty(aes.DecryptData(new byte[] { 1, 2, 3 }));
            Assert.Empty(aes.DecryptData(Enumerable.Repeat((byte)7, 48).ToArray()));
            Assert.Empty(zlib.UncompressData(new byte[0]));
            Assert.Empty(zlib.UncompressData(new byte[] { 0x78, 0x9c, 1, 2, 3, 4 }));
        }

        [Fact]
        public void TransferQueuesHandOutInOrderToAWaitingReader()
        {
            // Messages are keyed by Item1, the key that RemoveMessage takes.
            TransferMessageQueue<Tuple<int, string>> queue = new TransferMessageQueue<Tuple<int, string>>(x => x.Item1);
            var taken = new System.Collections.Concurrent.BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    // Each dequeue first waits on the semaphore that EnqueMessage signals, so the
                    // reader sleeps until a message is there.
                    queue.multipletransfermsgssemaphore.WaitOne();
                    taken.Add(queue.DequeMessage().Item2);
                }
            });
            reader.Start();
            queue.EnqueMessage(Tuple.Create(1, "a"));
            queue.EnqueMessage(Tuple.Create(2, "b"));
            Assert.True(reader.Join(5000));
            Assert.Equal(new[] { "a", "b" }, taken.ToArray());
            Assert.False(queue.IsQueContainsMsgs());

            // Waiting requests wake their reader only when a transfer ends; a cancelled one is gone.
            queue.AddMessage(Tuple.Create(3, "c"));
            queue.AddMessage(Tuple.Create(4, "d"));
            // AddMessage does not signal the wait semaphore, but ReleaseMessage does while a
            // waiting message is left. Once "c" is removed by its key, one release hands out "d",
            // and the next release finds nothing.
            Assert.False(queue.multipletransfermsgswaitsemaphore.WaitOne(100));
            queue.RemoveMessage(3);
            queue.ReleaseMessage();
            Assert.True(queue.multipletransfermsgswaitsemaphore.WaitOne(1000));
            Assert.Equal("d", queue.DequeWaitMessage().Item2);
            queue.ReleaseMessage();
            Assert.False(queue.multipletransfermsgswaitsemaphore.WaitOne(100));
        }

        [Fact]
        public void LatestTransferFilesAreNewestFirstAndKeepTheirOrderWhenAddedBackFromTheEnd()
        {
            CommonEnum common = CommonEnum.GetInstance;
            // Clearing index 17 first removes entries that earlier tests left in the singleton.
            common.ClearLatestTransferFilesQueue(17);
            foreach (string path in new[] { "a", "b", "c", "b" })
                common.UpdateLatestTransferFilesQueue(new LatestFileDetails { filepath = path }, 17);
            var files = common.GetLatestTransferFilesFromQueue(17);
            // Each update puts the file at the front, and updating "b" again moves it there
            // instead of adding a second copy.
            Assert.Equal(new[] { "b", "c", "a" }, files.Select(x => x.filepath));

            common.ClearLatestTransferFilesQueue(17);
            Assert.Empty(common.GetLatestTransferFilesFromQueue(17));
            // Adding the files back from oldest to newest restores the same order, since each add
            // goes to the front.
            for (int i = files.Count - 1; i >= 0; i--)
                common.UpdateLatestTransferFilesQueue(files[i], 17);
            Assert.Equal(new[] { "b", "c", "a" }, common.GetLatestTransferFilesFromQueue(17).Select(x => x.filepath));
        }
    }
}

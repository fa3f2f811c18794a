/*
 * Moves protocol bytes to and from the host over one of three transports per connection index,
 * through a single shared instance. Callers register sockets with SetSocketObject, which creates a
 * Channel for the index on first use. Each Send or Receive then chooses a route with Pick, takes
 * that channel's lock for the route, and loops until every requested byte is written or read. A
 * web frame can be longer than one read, so its unread tail stays in the channel for the next
 * Receive. The connection checks reuse Pick, so they test the socket that traffic would use.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using WebSocketClient;

namespace ObbeZa
{
    /// <summary>
    /// Sends and receives the byte protocol with the host. Each connection index (con: 0 the main
    /// connection, 1 its second engine, 3 to 8 the channels of multiple transfers) has up to three
    /// sockets: the LAN TCP socket, the web socket and the UDP socket. A transfer call
    /// (bUDPtransfer) goes over the UDP socket once App.GetIsUdpConnection(con) is set; any other
    /// call goes over the LAN socket when App.connType is a LAN type (1 or 3), else over the web
    /// socket, and over the other one when only that one is set.
    /// Numbers go in BitConverter's byte order, the order in which the callers read them back.
    /// </summary>
    public sealed class SocketCommunication
    {
        /// <summary>
        /// The values double as indexes into SendLocks and ReceiveLocks, so their order must match
        /// those three-element arrays.
        /// </summary>
        private enum Route { Lan, Web, Udp }

        /// <summary>
        /// Holds all sockets and web read state of one connection index; GetChannel creates it on
        /// first request, and nothing here removes it.
        /// </summary>
        private sealed class Channel
        {
            public Socket Lan;
            public JALVERAWebSocketClient Web;
            public RPCUDPSocket Udp;
            // What is left of the last web frame, for the next Receive.
            public byte[] WebPending;
            /// <summary>
            /// Position in WebPending of the next unread byte; once it reaches WebPending.Length,
            /// the next web read fetches a fresh frame.
            /// </summary>
            public int WebPendingOffset;
            /// <summary>
            /// One lock per route, so two sends on the same route cannot interleave their bytes,
            /// while LAN and web traffic of the channel do not wait on each other; receive locks
            /// are separate, so a read waiting for data does not hold up a write.
            /// </summary>
            public readonly object[] SendLocks = { new object(), new object(), new object() };
            public readonly object[] ReceiveLocks = { new object(), new object(), new object() };
        }

        // A timeout of 0 up to this many ms gets DefaultTimeout, as JALVERAWebSocketClient does.
        private const int ShortTimeout = 2000;
        /// <summary>
        /// Applied to LAN and UDP waits in Receive; ReceiveFromWeb gets the caller's raw timeout
        /// instead.
        /// </summary>
        private const int DefaultTimeout = 20000;

        private static readonly SocketCommunication instance = new SocketCommunication();
        /// <summary>
        /// Keyed by con and guarded by locking the dictionary itself in GetChannel.
        /// </summary>
        private readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();

        private SocketCommunication()
        {
        }

        public static SocketCommunication GetInstance
        {
            get { return instance; }
        }

        #region sockets
        /// <summary>
        /// Passing null removes the LAN route, so Pick then falls back to the web socket if one is
        /// set.
        /// </summary>
        public void SetSocketObject(Socket socket, int con = 0)
        {
            GetChannel(con).Lan = socket;
        }

        public void SetSocketObject(JALVERAWebSocketClient webSocket, int con = 0)
        {
            Channel channel = GetChannel(con);
            // Done under the web receive lock, so a Receive in progress cannot mix the old
            // socket's leftover frame with data from the new one; the pending frame is dropped.
            lock (channel.ReceiveLocks[(int)Route.Web])
            {
                channel.Web = webSocket;
                channel.WebPending = null;
                channel.WebPendingOffset = 0;
            }
        }

        public void SetSocketObject(RPCUDPSocket udpSocket, int con = 0)
        {
            GetChannel(con).Udp = udpSocket;
        }

        /// <summary>
        /// These three are shorthands for connection index 1.
        /// </summary>
        public void SetSocketSecondObject(Socket socket)
        {
            SetSocketObject(socket, 1);
        }

        public void SetSocketSecondObject(RPCUDPSocket udpSocket)
        {
            SetSocketObject(udpSocket, 1);
        }

        public void SetSecondSocketObject(JALVERAWebSocketClient webSocket)
        {
            SetSocketObject(webSocket, 1);
        }

        /// <summary>
        /// A query for an unused index gets an empty channel rather than failing, and the lock
        /// makes concurrent first requests share one Channel.
        /// </summary>
        private Channel GetChannel(int con)
        {
            lock (channels)
            {
                Channel channel;
                if (!channels.TryGetValue(con, out channel))
                {
                    channel = new Channel();
                    channels[con] = channel;
                }
                return channel;
            }
        }

        /// <summary>
        /// UDP is chosen only when the caller asks, a UDP socket is set and App reports UDP for
        /// con; otherwise, with a LAN connType and both sockets set, the result is Lan; with
        /// another type it is Web; with only one socket set, that one is used whatever the type;
        /// with neither, NotConnected is thrown.
        /// </summary>
        private static Route Pick(Channel channel, int con, bool bUDPtransfer)
        {
            if (bUDPtransfer && channel.Udp != null && App.GetIsUdpConnection(con))
                return Route.Udp;
            bool lan = App.connType == (int)ConnectionType.JALVERAPrivateLan || App.connType == (int)ConnectionType.JALVERASuiteLan;
            if (channel.Lan != null && (lan || channel.Web == null))
                return Route.Lan;
            if (channel.Web != null)
                return Route.Web;
            // Thrown before any lock is taken, so both Send and Receive fail at once when con has
            // no socket.
            throw new SocketException((int)SocketError.NotConnected);
        }
        #endregion

        #region send
        public void Send(byte[] buffer, int length, int con = 0, bool bUDPtransfer = false)
        {
            if (buffer == null || length < 0 || length > buffer.Length)
                throw new ArgumentException("Send of " + length + " bytes from a buffer of " + (buffer == null ? "null" : buffer.Length.ToString()));
            // Zero bytes return before Pick, so nothing is thrown even when con has no socket.
            if (length == 0)
                return;

            Channel channel = GetChannel(con);
            Route route = Pick(channel, con, bUDPtransfer);
            lock (channel.SendLocks[(int)route])
            {
                if (route == Route.Lan)
                {
                    Socket socket = channel.Lan;
                    int sent = 0;
                    // Socket.Send may take fewer bytes than asked; for 10000 bytes, a first call
                    // taking 8192 leaves a second call to send 1808 from offset 8192.
                    while (sent < length)
                    {
                        int n = socket.Send(buffer, sent, length - sent, SocketFlags.None);
                        // A call that writes nothing is treated as a reset, so the loop cannot
                        // spin forever.
                        if (n <= 0)
                            throw new SocketException((int)SocketError.ConnectionReset);
                        sent += n;
                    }
                }
                else if (route == Route.Web)
                {
                    // The web client sends a whole array as one frame, so a partial buffer is
                    // copied to an array of exactly length bytes; a full buffer goes as it is.
                    byte[] frame = buffer;
                    if (length != buffer.Length)
                    {
                        frame = new byte[length];
                        Buffer.BlockCopy(buffer, 0, frame, 0, length);
                    }
                    channel.Web.SendData(frame);
                }
                else
                {
                    channel.Udp.Send(buffer, length);
                }
            }
        }

        public void SendIntValue(int value, int con = 0, bool bUDPtransfer = false)
        {
            // Each number helper sends the whole GetBytes array in one Send, so on the web route a
            // number is one frame.
            Send(BitConverter.GetBytes(value), 4, con, bUDPtransfer);
        }

        public void SendLongValue(long value, int con = 0, bool bUDPtransfer = false)
        {
            Send(BitConverter.GetBytes(value), 8, con, bUDPtransfer);
        }

        public void SendOneByteProtocol(int protocol, int con = 0, bool bUDPtransfer = false)
        {
            Send(new byte[] { (byte)protocol }, 1, con, bUDPtransfer);
        }

        /// <summary>A 4-byte length and the bytes, in one send.</summary>
        public void SendByteArrayWithLength(byte[] data, int con = 0, bool bUDPtransfer = false)
        {
            // For 3 data bytes the message is 7 bytes: the length 3 in bytes 0 to 3, the data in 4
            // to 6. One Send keeps the length and the data in one web frame and under one send
            // lock.
            byte[] message = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(message, 0);
            Buffer.BlockCopy(data, 0, message, 4, data.Length);
            Send(message, message.Length, con, bUDPtransfer);
        }

        public void SendStringAsByteArrayWithLength(string text, int con = 0, bool bUDPtransfer = false)
        {
            // The prefix is the UTF-8 byte count, not the character count; for example "é" gives
            // 2. Null text goes out as a length of 0 with no bytes.
            SendByteArrayWithLength(Encoding.UTF8.GetBytes(text ?? string.Empty), con, bUDPtransfer);
        }
        #endregion

        #region receive
        /// <summary>
        /// Fills exactly length bytes of buffer (a new one when it is smaller) or throws. timeout is
        /// how long, in ms, to wait for data: -1 without end, 0 up to 2000 the default of 20 s.
        /// </summary>
        public int Receive(ref byte[] buffer, int length, int timeout = 0, int con = 0, bool bUDPtransfer = false)
        {
            // A length of 0 still runs Pick, which can throw, then returns 0 without reading.
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", length, "Receive length");
            // The caller's buffer is replaced only when it is too small; in a larger one, the
            // bytes past length are left as they were.
            if (buffer == null || buffer.Length < length)
                buffer = new byte[length];

            Channel channel = GetChannel(con);
            Route route = Pick(channel, con, bUDPtransfer);
            // Examples: -1 stays -1, with no limit; 0 or 1500 become 20000; 5000 stays 5000.
            int waitMs = timeout < 0 ? -1 : (timeout <= ShortTimeout ? DefaultTimeout : timeout);
            lock (channel.ReceiveLocks[(int)route])
            {
                int received = 0;
                // Each pass adds what one read delivered; a web read that returns 0 makes the loop
                // ask again for another frame.
                while (received < length)
                {
                    if (route == Route.Lan)
                        received += ReceiveFromLan(channel.Lan, buffer, received, length - received, waitMs);
                    else if (route == Route.Web)
                        received += ReceiveFromWeb(channel, buffer, received, length - received, timeout);
                    else
                        received += channel.Udp.Receive(buffer, received, length - received, waitMs);
                }
            }
            // Every path that reaches this line has filled exactly length bytes, so length is the
            // count read.
            return length;
        }

        private static int ReceiveFromLan(Socket socket, byte[] buffer, int offset, int count, int waitMs)
        {
            // Poll takes microseconds. The product is computed as a long and capped at
            // int.MaxValue, so 20000 ms becomes 20000000 and very large waits do not overflow; -1
            // passes through as an unlimited wait.
            int waitMicroseconds = waitMs < 0 ? -1 : (int)Math.Min((long)waitMs * 1000, int.MaxValue);
            if (!socket.Poll(waitMicroseconds, SelectMode.SelectRead))
                throw new SocketException((int)SocketError.TimedOut);
            int n = socket.Receive(buffer, offset, count, SocketFlags.None);
            // Poll reported the socket readable, so reading 0 bytes means the peer closed the
            // connection.
            if (n <= 0)
                throw new SocketException((int)SocketError.ConnectionReset);
            return n;
        }

        /// <summary>
        /// Serves bytes from the stored frame first and fetches a new frame only when there is none
        /// or it is used up. With a 100-byte frame and a count of 30, it copies 30 and moves the
        /// offset to 30; a later count of 80 gets the remaining 70, and the next call fetches a new
        /// frame.
        /// </summary>
        private static int ReceiveFromWeb(Channel channel, byte[] buffer, int offset, int count, int timeout)
        {
            if (channel.WebPending == null || channel.WebPendingOffset >= channel.WebPending.Length)
            {
                channel.WebPending = channel.Web.RecieveDataAsBinary(timeout);
                channel.WebPendingOffset = 0;
                // A null frame yields 0 bytes, and WebPending stays null, so the next call fetches
                // again.
                if (channel.WebPending == null)
                    return 0;
            }
            int n = Math.Min(count, channel.WebPending.Length - channel.WebPendingOffset);
            Buffer.BlockCopy(channel.WebPending, channel.WebPendingOffset, buffer, offset, n);
            channel.WebPendingOffset += n;
            return n;
        }
        #endregion

        #region state
        /// <summary>Whether the socket that calls on the main connection use is up.</summary>
        public bool CheckIfConnected()
        {
            return IsConnected(0);
        }

        /// <summary>
        /// Same check as CheckIfConnected, on connection 0.
        /// </summary>
        public bool CheckIfSock1Connected()
        {
            return IsConnected(0);
        }

        public bool checkIfConnectedForCon2()
        {
            return IsConnected(1);
        }

        public bool CheckIfLanSock1Connected()
        {
            // Tests the LAN socket alone, whichever route Pick would choose.
            return IsLanConnected(GetChannel(0).Lan);
        }

        public bool CheckIfWebSock1Connected()
        {
            JALVERAWebSocketClient webSocket = GetChannel(0).Web;
            return webSocket != null && webSocket.isConnected;
        }

        public bool CheckIfWebSock2Connected()
        {
            JALVERAWebSocketClient webSocket = GetChannel(1).Web;
            return webSocket != null && webSocket.isConnected;
        }

        public bool CheckIfUdpSockConnected(int con)
        {
            RPCUDPSocket udpSocket = GetChannel(con).Udp;
            return udpSocket != null && udpSocket.IsConnected;
        }

        /// <summary>
        /// Checks the socket a non-UDP call would use. It returns false when neither socket is set
        /// rather than let Pick throw; the UDP socket is not considered.
        /// </summary>
        private bool IsConnected(int con)
        {
            Channel channel = GetChannel(con);
            if (channel.Lan == null && channel.Web == null)
                return false;
            if (Pick(channel, con, false) == Route.Lan)
                return IsLanConnected(channel.Lan);
            // Reached only when Pick chose Web, so Web is set here.
            return channel.Web.isConnected;
        }

        private static bool IsLanConnected(Socket socket)
        {
            try
            {
                // Readable with nothing to read: the peer has closed.
                return socket != null && socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (Exception ex)
            {
                // Any exception from Poll or Available, for example on a disposed socket, is
                // logged and counted as not connected.
                RPCFTLog.WriteLogFile("E @ IsLanConnected : " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}

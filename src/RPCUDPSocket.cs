/*
 * Carries a reliable, ordered byte stream for one connection index over a single UDP socket bound
 * to a system-chosen port. The caller hands out GetUDPPairInfo, sets remotepairinfo from the other
 * side and calls ConnectToHostUDP, which starts one receive thread and a hello thread and returns.
 * The first Hello or HelloAck to arrive fixes the peer. Send then numbers DATA datagrams and keeps
 * them in unacked until a cumulative ACK removes them, while Receive hands out bytes that the
 * receive thread has queued in order. All shared state is guarded by sync, and Monitor pulses on
 * it wake blocked Send and Receive calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace ObbeZa
{
    /// <summary>
    /// The UDP link of one connection index: an ordered, reliable byte stream over UDP.
    /// The pair info that each side hands to the other through the web socket is "ip:port" for each
    /// of its IPv4 addresses, joined by ';'. ConnectToHostUDP sends HELLO to every address of
    /// remotepairinfo until a HELLO or HELLO_ACK comes back; the side that answers is the peer.
    /// A datagram is one kind byte, a 4-byte sequence number (BitConverter order) and at most
    /// MaxPayload bytes. Each DATA is answered with an ACK of the next sequence number expected;
    /// DATA not acknowledged within RetransmitMs goes again, and a peer that acknowledges nothing
    /// for DeadPeerMs counts as gone.
    /// </summary>
    public class RPCUDPSocket : IDisposable
    {
        private const byte Hello = 1, HelloAck = 2, Data = 3, Ack = 4, Bye = 5;
        private const int HeaderSize = 5;
        /// <summary>
        /// A full DATA datagram is 1205 bytes, or 1233 with the IPv4 and UDP headers, which stays
        /// under a 1500-byte Ethernet MTU.
        /// </summary>
        private const int MaxPayload = 1200;
        /// <summary>
        /// At most 128 DATA datagrams (153,600 payload bytes) wait for acknowledgement before Send
        /// blocks; the receiver buffers up to twice that many sequences ahead.
        /// </summary>
        private const int Window = 128;
        private const int RetransmitMs = 300;
        private const int DeadPeerMs = 30000;
        private const int ConnectTimeoutMs = 60000;
        private const int HelloIntervalMs = 200;

        private sealed class Segment
        {
            public byte[] Datagram;
            public long LastSent;
        }

        /// <summary>
        /// One monotonic clock shared by all instances; every timestamp here is milliseconds on it,
        /// so wall-clock changes don't affect timeouts.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        private readonly int con;
        private readonly Socket socket;
        private readonly object sync = new object();
        /// <summary>
        /// Set once, by the first Hello or HelloAck, and never cleared; every later datagram from
        /// another endpoint is dropped.
        /// </summary>
        private IPEndPoint peer;
        private Thread worker;
        /// <summary>
        /// Volatile because IsConnected, IsConnectionFailed, SendHellos and ReceiveLoop read these
        /// flags without taking sync.
        /// </summary>
        private volatile bool closed;
        private volatile bool connected;
        private volatile bool failed;

        private int nextSendSeq;
        private long lastProgress;
        private readonly SortedDictionary<int, Segment> unacked = new SortedDictionary<int, Segment>();

        private int nextReceiveSeq;
        private readonly Dictionary<int, byte[]> outOfOrder = new Dictionary<int, byte[]>();
        private readonly Queue<byte[]> received = new Queue<byte[]>();
        /// <summary>
        /// Counts the bytes of the head payload in received that Receive has already handed out.
        /// </summary>
        private int receivedOffset;

        /// <summary>The host's pair info, set before ConnectToHostUDP.</summary>
        public string remotepairinfo;

        public RPCUDPSocket(int con)
        {
            this.con = con;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system choose a free port, which GetUDPPairInfo reads back from
            // LocalEndPoint.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        public bool IsConnectionFailed
        {
            get { return failed; }
        }

        public string GetUDPPairInfo()
        {
            int port = ((IPEndPoint)socket.LocalEndPoint).Port;
            List<string> entries = new List<string>();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            entries.Add(address.Address + ":" + port);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(con + " -> E @ GetUDPPairInfo : " + ex.Message);
            }
            // With no usable address, the loopback entry keeps the pair info non-empty; an
            // enumeration error still keeps the entries found before it.
            if (entries.Count == 0)
                entries.Add(IPAddress.Loopback + ":" + port);
            return string.Join(";", entries);
        }

        /// <summary>Starts connecting and returns; IsConnected or IsConnectionFailed tell the outcome.</summary>
        public void ConnectToHostUDP()
        {
            List<IPEndPoint> candidates = new List<IPEndPoint>();
            // Entries may be split by ';' or ','. The port is taken after the last colon, and an
            // entry that fails to parse, such as one with nothing before the colon, is skipped
            // instead of failing the call.
            foreach (string entry in (remotepairinfo ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.LastIndexOf(':');
                IPAddress address;
                int port;
                if (colon > 0 && IPAddress.TryParse(entry.Substring(0, colon).Trim(), out address) && int.TryParse(entry.Substring(colon + 1), out port))
                    candidates.Add(new IPEndPoint(address, port));
            }
            if (candidates.Count == 0 || closed)
            {
                RPCFTLog.WriteLogFile(con + " -> ConnectToHostUDP : no address in pair info [" + remotepairinfo + "]");
                failed = true;
                return;
            }

            // Clearing failed lets a later call retry. The lock and null check start the receive
            // thread only once, but each call starts its own hello thread.
            failed = false;
            lock (sync)
            {
                if (worker == null)
                {
                    worker = new Thread(ReceiveLoop) { IsBackground = true, Name = "UDP " + con };
                    worker.Start();
                }
            }
            Thread hello = new Thread(() => SendHellos(candidates)) { IsBackground = true };
            hello.Start();
        }

        private void SendHellos(List<IPEndPoint> candidates)
        {
            // Hellos go to every candidate every 200 ms for up to 60 s, about 300 rounds. The
            // source of the first answer decides the peer, not the order of the list.
            long until = clock.ElapsedMilliseconds + ConnectTimeoutMs;
            byte[] datagram = new byte[HeaderSize];
            datagram[0] = Hello;
            try
            {
                while (!connected && !closed && clock.ElapsedMilliseconds < until)
                {
                    foreach (IPEndPoint candidate in candidates)
                        socket.SendTo(datagram, candidate);
                    Thread.Sleep(HelloIntervalMs);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(con + " -> E @ UDP SendHellos : " + ex.Message);
            }
            if (!connected)
                failed = true;
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[65536];
            while (!closed)
            {
                try
                {
                    // Poll waits at most 50 ms, since its argument is in microseconds. Retransmit
                    // therefore runs about every 50 ms even when nothing arrives, and closed is
                    // checked as often.
                    if (socket.Poll(50000, SelectMode.SelectRead))
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n = socket.ReceiveFrom(buffer, ref from);
                        if (n >= HeaderSize)
                            Handle(buffer, n, (IPEndPoint)from);
                    }
                    Retransmit();
                }
                catch (SocketException)
                {
                    // An unreachable port reported for an earlier datagram: the loop goes on.
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        private void Handle(byte[] buffer, int length, IPEndPoint from)
        {
            byte kind = buffer[0];
            int seq = BitConverter.ToInt32(buffer, 1);
            lock (sync)
            {
                if (kind == Hello || kind == HelloAck)
                {
                    if (peer == null)
                        peer = from;
                    if (!peer.Equals(from))
                        return;
                    if (kind == Hello)
                        SendControl(HelloAck, 0);
                    if (!connected)
                    {
                        connected = true;
                        RPCFTLog.WriteLogFile(con + " -> UDP connected to " + peer);
                    }
                }
                else if (peer == null || !peer.Equals(from))
                {
                    return;
                }
                else if (kind == Data)
                {
                    byte[] payload = new byte[length - HeaderSize];
                    Buffer.BlockCopy(buffer, HeaderSize, payload, 0, payload.Length);
                    // Example: with nextReceiveSeq at 5, DATA 7 is stored in outOfOrder and ACK 5
                    // goes out. DATA 5 is then queued and ACK 6 sent. When DATA 6 arrives, it and
                    // the stored 7 are queued, and ACK 8 is sent.
                    if (seq == nextReceiveSeq)
                    {
                        received.Enqueue(payload);
                        nextReceiveSeq++;
                        while (outOfOrder.TryGetValue(nextReceiveSeq, out payload))
                        {
                            outOfOrder.Remove(nextReceiveSeq);
                            received.Enqueue(payload);
                            nextReceiveSeq++;
                        }
                    }
                    else if (seq > nextReceiveSeq && seq < nextReceiveSeq + 2 * Window)
                    {
                        outOfOrder[seq] = payload;
                    }
                    SendControl(Ack, nextReceiveSeq);
                }
                else if (kind == Ack)
                {
                    // The ACK names the next sequence the peer expects, so every unacked key below
                    // it is done. Keys are collected first because a SortedDictionary can't change
                    // while it is enumerated.
                    List<int> done = new List<int>();
                    foreach (int key in unacked.Keys)
                    {
                        if (key >= seq)
                            break;
                        done.Add(key);
                    }
                    foreach (int key in done)
                        unacked.Remove(key);
                    if (done.Count > 0)
                        lastProgress = clock.ElapsedMilliseconds;
                }
                else if (kind == Bye)
                {
                    RPCFTLog.WriteLogFile(con + " -> UDP closed by the peer");
                    // Queued data stays; Receive still returns it and throws NotConnected only
                    // once the queue is empty.
                    connected = false;
                }
                // Wakes Send waiting for window room and Receive waiting for data; the early
                // returns for other senders skip it.
                Monitor.PulseAll(sync);
            }
        }

        private void SendControl(byte kind, int seq)
        {
            byte[] datagram = new byte[HeaderSize];
            datagram[0] = kind;
            BitConverter.GetBytes(seq).CopyTo(datagram, 1);
            socket.SendTo(datagram, peer);
        }

        private void Retransmit()
        {
            lock (sync)
            {
                if (unacked.Count == 0)
                    return;
                long now = clock.ElapsedMilliseconds;
                // Example: a segment sent at 10,000 ms, with no ACK removing anything by 40,001
                // ms, marks the link failed; blocked Send and Receive calls then throw
                // NotConnected.
                if (now - lastProgress > DeadPeerMs)
                {
                    RPCFTLog.WriteLogFile(con + " -> UDP peer acknowledged nothing for " + DeadPeerMs + " ms");
                    connected = false;
                    failed = true;
                    Monitor.PulseAll(sync);
                    return;
                }
                foreach (Segment segment in unacked.Values)
                {
                    // Each segment keeps its own timer. Since a cumulative ACK can't pass a
                    // missing segment, the segments behind a loss also reach 300 ms and are
                    // resent.
                    if (now - segment.LastSent >= RetransmitMs)
                    {
                        socket.SendTo(segment.Datagram, peer);
                        segment.LastSent = now;
                    }
                }
            }
        }

        internal void Send(byte[] buffer, int length)
        {
            // Example: length 3000 goes out as three DATA datagrams of 1200, 1200 and 600 bytes
            // with consecutive sequence numbers; length 0 sends nothing.
            for (int offset = 0; offset < length; offset += MaxPayload)
            {
                int n = Math.Min(MaxPayload, length - offset);
                lock (sync)
                {
                    // Rechecks every 100 ms or on a pulse. If the link drops, chunks already
                    // handed over stay sent, and the call throws before the rest.
                    while (connected && unacked.Count >= Window)
                        Monitor.Wait(sync, 100);
                    if (!connected)
                        throw new SocketException((int)SocketError.NotConnected);

                    byte[] datagram = new byte[HeaderSize + n];
                    datagram[0] = Data;
                    BitConverter.GetBytes(nextSendSeq).CopyTo(datagram, 1);
                    Buffer.BlockCopy(buffer, offset, datagram, HeaderSize, n);
                    long now = clock.ElapsedMilliseconds;
                    // Restarting lastProgress here keeps idle time before this send from counting
                    // toward the 30 s dead-peer limit.
                    if (unacked.Count == 0)
                        lastProgress = now;
                    unacked[nextSendSeq++] = new Segment { Datagram = datagram, LastSent = now };
                    socket.SendTo(datagram, peer);
                }
            }
        }

        /// <summary>Copies what has arrived, at least one byte and at most count; waitMs -1 waits without end.</summary>
        internal int Receive(byte[] buffer, int offset, int count, int waitMs)
        {
            lock (sync)
            {
                long deadline = waitMs < 0 ? long.MaxValue : clock.ElapsedMilliseconds + waitMs;
                while (received.Count == 0)
                {
                    // Checked before the deadline, so a dropped link reports NotConnected rather
                    // than TimedOut, and a call before the hello exchange completes throws at
                    // once.
                    if (!connected)
                        throw new SocketException((int)SocketError.NotConnected);
                    long left = deadline - clock.ElapsedMilliseconds;
                    if (left <= 0)
                        throw new SocketException((int)SocketError.TimedOut);
                    Monitor.Wait(sync, (int)Math.Min(left, 1000));
                }
                byte[] head = received.Peek();
                // Only the head payload is read, so a call may return fewer than count bytes even
                // with more queued. Example: count 500 against a 1200-byte payload returns 500,
                // then 500, then 200, dequeuing the payload on the last call.
                int n = Math.Min(count, head.Length - receivedOffset);
                Buffer.BlockCopy(head, receivedOffset, buffer, offset, n);
                receivedOffset += n;
                if (receivedOffset == head.Length)
                {
                    received.Dequeue();
                    receivedOffset = 0;
                }
                return n;
            }
        }

        public void CloseConnection()
        {
            lock (sync)
            {
                if (closed)
                    return;
                try
                {
                    if (connected)
                        SendControl(Bye, 0);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile(con + " -> E @ UDP CloseConnection : " + ex.Message);
                }
                closed = true;
                connected = false;
                // Closing the socket makes ReceiveLoop exit on ObjectDisposedException and ends
                // SendHellos; the pulse wakes blocked Send and Receive calls so they throw
                // NotConnected.
                socket.Close();
                Monitor.PulseAll(sync);
            }
            RPCFTLog.WriteLogFile(con + " -> UDP CloseConnection");
        }

        public void Dispose()
        {
            CloseConnection();
        }
    }
}

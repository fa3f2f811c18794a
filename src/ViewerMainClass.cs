/*
 * Opens one transfer channel's link to the host, as a LAN socket or as a web socket through a
 * relay depending on App.connType, and registers the link with SocketCommunication under the
 * channel number. A UDP link is paired on top of it. SendUDPLocalPairInfo builds a new UDP socket
 * and sends its pair info over the window's main web socket, StartUDPConnection takes the host's
 * answer, and WaitForUdpConnection polls, retries or, on success, sets the channel's flags in the
 * App dictionaries. Other threads reach lanListener and udpsocket through the sync lock. Dispose
 * sets the disposed flag before closing, so waits and the disconnect handler stop instead of
 * reconnecting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using WebSocketClient;

namespace ObbeZa
{
    /// <summary>
    /// The sockets of one multiple-transfer channel (3 to 8): a LAN socket or a web socket to the
    /// relay, and a UDP link paired through the main web socket. It does for its channel what the
    /// window does for connections 0 and 1, and registers each socket with SocketCommunication
    /// under the channel number.
    /// </summary>
    public class ViewerMainClass : IDisposable
    {
        // The window's LAN waits give the other side 3 seconds, its web socket waits 20.
        private const int LanWaitMs = 3000;
        private const int WebSocketWaitMs = 20000;
        /// <summary>
        /// Each UDP try waits at most UdpPollMs * UdpPollRounds = 100 * 650 = 65000 ms, about 65
        /// seconds, for the link.
        /// </summary>
        private const int UdpPollMs = 100;
        private const int UdpPollRounds = 650;
        /// <summary>
        /// Up to five tries in a row, with a one-minute pause after each failed one before new pair
        /// info is sent.
        /// </summary>
        private const int UdpMaxRetries = 5;
        private const int UdpRetryPauseMs = 60000;
        /// <summary>
        /// Sent over the main web socket with this channel's number once ConnectToHostUDP has been
        /// called.
        /// </summary>
        private const int UdpConnectedProtocol = 139;

        private readonly FileTransferMainUI owner;
        private readonly int channelnumber;
        /// <summary>
        /// Guards lanListener and udpsocket, which are replaced or closed from other threads than
        /// the ones that use them.
        /// </summary>
        private readonly object sync = new object();

        public JALVERAWebSocketClient webSockClient;
        public Socket LanSocket;
        /// <summary>
        /// Set by OnUdpConnected and cleared by StopUdpConnection; FTChannel1 reads its partner's
        /// flag to decide whether to pair it.
        /// </summary>
        public bool IsUDPConnSuccess;
        // Set when the pairing follows a reconnection of this channel alone: the session has
        // started already and the partner channel reconnects by itself.
        public bool bIsReconnection;

        private Socket lanListener;
        private RPCUDPSocket udpsocket;
        /// <summary>
        /// Counts tries since the last success: raised at the start of each wait and reset to 0
        /// only in OnUdpConnected.
        /// </summary>
        private int udpconnectionretry;
        private Thread sendPairInfoThread;
        private Thread connectUDPThread;
        private Thread udpDummyThread;
        /// <summary>
        /// Volatile because the web socket wait loop and the UDP threads read it while Dispose sets
        /// it on another thread.
        /// </summary>
        private volatile bool disposed;

        public ViewerMainClass(FileTransferMainUI owner, int channelnumber)
        {
            this.owner = owner;
            this.channelnumber = channelnumber;
        }

        #region connection
        /// <summary>
        /// LAN_ONLY and LOCAL_PROXY use the LAN path; TCP_ONLY, BEST_PROXY and HTTP_ONLY use the
        /// relay web socket. Any other type, or any exception, is logged and returns false, so true
        /// means a socket is now registered for the channel.
        /// </summary>
        public bool StartConnection(int freeport, string proxy)
        {
            try
            {
                if (App.connType == (int)eRemoteHostConnectionType.LAN_ONLY || App.connType == (int)eRemoteHostConnectionType.LOCAL_PROXY)
                {
                    return StartLanConnection(freeport);
                }
                if (App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY || App.connType == (int)eRemoteHostConnectionType.HTTP_ONLY)
                {
                    return StartWebSocketConnection(proxy);
                }
                RPCFTLog.WriteLogFile(channelnumber + " -> StartConnection unknown connType : " + App.connType);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass StartConnection : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// A dynamic client connects to the host's port; every other case listens, as the side
        /// that picked freeport with GetOpenPort. Hosts too old to take a port (freeport 0) connect
        /// to the window's LAN port, so the window's listener, which still holds it, accepts them;
        /// without that listener App.port is listened on anew.
        /// </summary>
        private bool StartLanConnection(int freeport)
        {
            Socket socket;
            // Both conditions are needed: a dynamic client whose host fails the version check
            // listens like every other case.
            if (owner.lanConnectionType == LanConnectionType.dynamicclient && owner.VersionCheckForDynamicClientServerSupport())
            {
                // Falls back to App.IP when no dynamic server address is known.
                string ip = string.IsNullOrEmpty(owner.DynamicServerHostIPAdd) ? App.IP : owner.DynamicServerHostIPAdd;
                socket = ConnectLan(ip, freeport);
            }
            else if (freeport == 0 && owner.LANServerSocket != null)
            {
                socket = AcceptOnWindowListener(owner.LANServerSocket);
            }
            else
            {
                // Example: freeport 0 and no window listener listens on App.port; freeport 5000
                // listens on 5000.
                socket = AcceptLan(freeport != 0 ? freeport : App.port);
            }

            if (socket == null)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> LAN connection failed");
                return false;
            }

            // Keeps Nagle's algorithm on for this socket.
            socket.NoDelay = false;
            owner.SetTimeoutForSocket(socket);
            // Stored before registration so that CloseAllSockets can close it.
            LanSocket = socket;
            SocketCommunication.GetInstance.SetSocketObject(LanSocket, channelnumber);
            RPCFTLog.WriteLogFile(channelnumber + " -> LAN connection success : " + socket.Connected);
            return true;
        }

        /// <summary>
        /// Returns the accepted socket, or null on timeout or error. The listener serves one
        /// connection only and is closed in finally, while the accepted socket stays open.
        /// </summary>
        private Socket AcceptLan(int port)
        {
            Socket listener = null;
            try
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> Listening for LAN connection on port : " + port);
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Published under the lock before Bind, so a CloseAllSockets on another thread can
                // close it during the wait; the resulting exception is caught and gives null.
                lock (sync)
                {
                    lanListener = listener;
                }
                listener.Bind(new IPEndPoint(IPAddress.Any, port));
                listener.Listen(10);
                IAsyncResult ar = listener.BeginAccept(null, null);
                // On timeout the pending BeginAccept is left behind; closing the listener in
                // finally ends it.
                if (!ar.AsyncWaitHandle.WaitOne(LanWaitMs))
                {
                    RPCFTLog.WriteLogFile(channelnumber + " -> LAN accept 3 secs Timeout");
                    return null;
                }
                return listener.EndAccept(ar);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass AcceptLan : " + ex.ToString());
                return null;
            }
            finally
            {
                CloseLanListener();
            }
        }

        // Polls before accepting, so a timeout leaves no pending accept on the window's listener.
        private Socket AcceptOnWindowListener(Socket listener)
        {
            try
            {
                // Poll takes microseconds, so 3000 * 1000 = 3,000,000 µs is the same 3 seconds. A
                // readable listener has a pending connection, so Accept returns without blocking.
                if (listener.Poll(LanWaitMs * 1000, SelectMode.SelectRead))
                    return listener.Accept();
                RPCFTLog.WriteLogFile(channelnumber + " -> LAN accept on the window's listener 3 secs Timeout");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass AcceptOnWindowListener : " + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns the connected socket or null; a socket that did not connect is always closed.
        /// </summary>
        private Socket ConnectLan(string ip, int port)
        {
            Socket socket = null;
            try
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> Connecting LAN IP : " + ip + " , Port : " + port);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse accepts only a literal address; a host name throws and is
                // handled as a failure below.
                IAsyncResult ar = socket.BeginConnect(new IPEndPoint(IPAddress.Parse(ip), port), null, null);
                if (!ar.AsyncWaitHandle.WaitOne(LanWaitMs))
                {
                    RPCFTLog.WriteLogFile(channelnumber + " -> LAN connect 3 secs Timeout");
                    socket.Close();
                    return null;
                }
                // Throws if the connect was refused, which is also logged and gives null.
                socket.EndConnect(ar);
                return socket;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass ConnectLan : " + ex.ToString());
                if (socket != null)
                    socket.Close();
                return null;
            }
        }

        private bool StartWebSocketConnection(string proxy)
        {
            // Without a relay host there is nothing to connect to, so it fails before any network
            // use.
            if (string.IsNullOrEmpty(proxy))
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> no proxy for the web socket");
                return false;
            }

            string url = GetChannelWebsocketUrl(proxy);
            // The token value is masked in the log; "...?token=abc&x=1" is written as
            // "...?token=***&x=1".
            RPCFTLog.WriteLogFile(channelnumber + " -> wss url :[" + Regex.Replace(url, "token=[^&]*", "token=***") + "]");

            IniFile ini = new IniFile("JALVERASettings.ini");
            string proxytype = ini.Read("proxytype", "Proxy Settings");
            string strProxyUrl = string.Empty;
            string username = string.Empty;
            string pass = string.Empty;
            // Only proxy types "1" and "2" route through an HTTP proxy; any other value connects
            // directly with empty credentials.
            if (proxytype == "1" || proxytype == "2")
            {
                string proxyip = ini.Read("proxyip", "Proxy Settings");
                string proxyport = ini.Read("proxyport", "Proxy Settings");
                username = ini.Read("username", "Proxy Settings");
                pass = ini.Read("password", "Proxy Settings");
                // With no proxy IP the URL stays empty even though the credentials were read.
                if (!string.IsNullOrEmpty(proxyip))
                {
                    strProxyUrl = "http://" + proxyip + ":" + proxyport;
                }
            }

            // The client is polled every 150 ms while waited is below 20000, which means 134
            // sleeps (about 20.1 s), or less if Dispose runs meanwhile.
            JALVERAWebSocketClient client = new JALVERAWebSocketClient(url, strProxyUrl, username, pass, false, channelnumber);
            int waited = 0;
            while (!client.isConnected && waited < WebSocketWaitMs && !disposed)
            {
                Thread.Sleep(150);
                waited += 150;
            }

            // A client that never connected is closed and never registered, and close errors are
            // ignored.
            if (!client.isConnected)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> WebSock Timeout");
                try
                {
                    client.CloseConnection();
                }
                catch (Exception)
                {
                }
                return false;
            }

            webSockClient = client;
            SocketCommunication.GetInstance.SetSocketObject(client, channelnumber);
            // Subscribed only once the client is stored, so the handler always finds it in
            // webSockClient.
            client.onDisconnected += WebSockClient_onDisconnected;
            RPCFTLog.WriteLogFile(channelnumber + " -> Websocket connection established.");
            return true;
        }

        /// <summary>
        /// The window's URL with this channel's number as connection suffix ("_ft3" ...), on the
        /// relay the channel was given instead of App.proxy.
        /// </summary>
        private string GetChannelWebsocketUrl(string proxy)
        {
            string ownerTopic = string.Empty;
            // The window's topic is passed only when it is non-empty and differs from
            // App.proxyTopic, and App.proxyTopic differs from App.hostdesc.
            if (string.Compare(App.proxyTopic, App.hostdesc) != 0 && string.Compare(owner.OwnerTopicID, App.proxyTopic) != 0 && !string.IsNullOrEmpty(owner.OwnerTopicID))
            {
                ownerTopic = owner.OwnerTopicID;
            }

            string url = owner.GetViewerWebsocketUrl(App.strProductname == "Helpdesk", App.proxyTopic, ownerTopic, channelnumber.ToString());
            string mainPrefix = "wss://" + App.proxy + "/";
            if (url.StartsWith(mainPrefix))
            {
                url = "wss://" + proxy + "/" + url.Substring(mainPrefix.Length);
            }
            return url;
        }

        private void WebSockClient_onDisconnected(object sender, EventArgs e)
        {
            // The field is taken and cleared first, so CloseAllSockets and this handler do not
            // both close the same client.
            JALVERAWebSocketClient client = webSockClient;
            webSockClient = null;
            try
            {
                if (client != null)
                {
                    // Unsubscribed before closing, so this handler does not run again for the same
                    // client.
                    client.onDisconnected -= WebSockClient_onDisconnected;
                    client.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass onDisconnected : " + ex.ToString());
            }

            // After Dispose the close is intended and no reconnection is started.
            if (disposed)
                return;

            RPCFTLog.WriteLogFile(channelnumber + " -> WebSock Disconnected on host end.");
            // Off the web socket's own thread: the reconnection closes this socket and waits for
            // the new one.
            Thread reconnect = new Thread(() => owner.InitiateReconnection("ViewerMainClass webSock_onDisconnected", channelnumber, "WebSock Disconnection on host end"));
            reconnect.SetApartmentState(ApartmentState.STA);
            reconnect.Start();
        }
        #endregion

        #region UDP
        /// <summary>
        /// Any pairing still running is aborted first, so each channel has at most one pairing
        /// thread.
        /// </summary>
        public void StartSendUDPLocalPairInfoThread()
        {
            try
            {
                AbortThread(sendPairInfoThread);
                sendPairInfoThread = new Thread(new ThreadStart(SendUDPLocalPairInfo));
                sendPairInfoThread.SetApartmentState(ApartmentState.STA);
                sendPairInfoThread.Start();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass StartSendUDPLocalPairInfoThread : " + ex.ToString());
            }
        }

        /// <summary>
        /// Each call replaces the UDP socket, so the pair info sent always belongs to a fresh one.
        /// It goes to the host over the window's main web socket.
        /// </summary>
        private void SendUDPLocalPairInfo()
        {
            try
            {
                if (disposed)
                    return;
                // UDP is paired only for TCP_ONLY and BEST_PROXY; for every other type this
                // returns without sending anything.
                if (App.connType != (int)eRemoteHostConnectionType.TCP_ONLY && App.connType != (int)eRemoteHostConnectionType.BEST_PROXY)
                    return;

                string localpairinfo;
                // Replaced under the lock, so StopUdpConnection cannot close a socket in the
                // middle of the swap.
                lock (sync)
                {
                    try
                    {
                        if (udpsocket != null)
                            udpsocket.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    udpsocket = new RPCUDPSocket(channelnumber);
                    localpairinfo = udpsocket.GetUDPPairInfo();
                }
                RPCFTLog.WriteLogFileWSstring("local pair info " + channelnumber + " : " + localpairinfo);

                // Read once, so a null check and the send use the same main web socket.
                JALVERAWebSocketClient mainSock = owner.webSock;
                if (mainSock != null)
                {
                    WebSockDataString sockmsg = new WebSockDataString();
                    sockmsg.protocol = (int)eWebSockMessageType.SEND_UDP_PAIRINFO;
                    // con tells the host which channel the pair info belongs to.
                    sockmsg.con = channelnumber;
                    sockmsg.information = localpairinfo;
                    mainSock.SendData(JsonConvert.SerializeObject(sockmsg));
                    RPCFTLog.WriteLogFileWSstring("sent local pairinfo at ViewerMainClass con : " + channelnumber);
                }
                else
                {
                    RPCFTLog.WriteLogFile(channelnumber + " -> websock is null at ViewerMainClass SendUDPLocalPairInfo");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass SendUDPLocalPairInfo : " + ex.ToString());
            }
        }

        /// <summary>Empty info still stops a running wait but starts no new one.</summary>
        public void StartUDPConnection(string remotepairinfo)
        {
            try
            {
                RPCFTLog.WriteLogFileWSstring(channelnumber + " -> remote pair info : " + remotepairinfo);
                // Pair info that arrives before any UDP socket exists is dropped.
                if (udpsocket == null)
                {
                    RPCFTLog.WriteLogFile(channelnumber + " -> no UDP socket for the remote pair info");
                    return;
                }
                udpsocket.remotepairinfo = remotepairinfo;

                // The running wait is aborted before the new info starts another, so one wait at
                // most runs per channel.
                AbortThread(connectUDPThread);
                if (!string.IsNullOrEmpty(remotepairinfo) && !disposed)
                {
                    connectUDPThread = new Thread(new ThreadStart(WaitForUdpConnection));
                    connectUDPThread.SetApartmentState(ApartmentState.STA);
                    connectUDPThread.Start();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass StartUDPConnection : " + ex.ToString());
            }
        }

        private void WaitForUdpConnection()
        {
            try
            {
                // Local copy, so a new socket created by SendUDPLocalPairInfo during the wait does
                // not change which socket is polled.
                RPCUDPSocket udp = udpsocket;
                udpconnectionretry++;
                udp.ConnectToHostUDP();

                WebSockDataString connectedMsg = new WebSockDataString();
                connectedMsg.protocol = UdpConnectedProtocol;
                connectedMsg.con = channelnumber;
                owner.webSock.SendData(JsonConvert.SerializeObject(connectedMsg));
                RPCFTLog.WriteLogFile("sent 139 at ViewerMainClass WaitForUdpConnection : " + channelnumber);

                int retry = 0;
                // Ends on success, on a reported failure, or after 650 rounds of 100 ms.
                while (!udp.IsConnected)
                {
                    if (udp.IsConnectionFailed)
                    {
                        RPCFTLog.WriteLogFile("Udp Connect Failed at try : " + udpconnectionretry + ", con : " + channelnumber);
                        break;
                    }
                    Thread.Sleep(UdpPollMs);
                    retry++;
                    if (retry == UdpPollRounds)
                    {
                        RPCFTLog.WriteLogFile("Udp Connect TimeOut at try : " + udpconnectionretry + ", con : " + channelnumber);
                        break;
                    }
                }

                if (udp.IsConnected)
                {
                    OnUdpConnected(udp);
                }
                else
                {
                    RPCFTLog.WriteLogFile(channelnumber + " -> UDP Connection Failed : " + udpconnectionretry);
                    // Example: tries 1 to 4 fail, the socket is closed, the thread sleeps 60 s and
                    // sends fresh pair info on this same thread, and the host's answer starts the
                    // next wait through StartUDPConnection. The fifth failure ends pairing.
                    if (udpconnectionretry < UdpMaxRetries)
                    {
                        udp.CloseConnection();
                        Thread.Sleep(UdpRetryPauseMs);
                        SendUDPLocalPairInfo();
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile(channelnumber + " -> UDP Connection Failed after All Retries");
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass WaitForUdpConnection : " + ex.ToString());
            }
        }

        /// <summary>
        /// Channels 4, 6 and 8 carry the second engine of 3, 5 and 7 and read its direction flags,
        /// as connection 1 does for connection 0. Channel 3 stands for connection 0 when transfers
        /// run on channels (the window pairs it at session start), so it also marks the session as
        /// switched to UDP and pairs its partner.
        /// </summary>
        private void OnUdpConnected(RPCUDPSocket udp)
        {
            RPCFTLog.WriteLogFile(channelnumber + " -> UDP Connection Success");
            udpconnectionretry = 0;
            IsUDPConnSuccess = true;
            // The UDP socket is registered under the same channel number as the channel's LAN or
            // web socket.
            SocketCommunication.GetInstance.SetSocketObject(udp, channelnumber);

            // Even channels read the dual getters; example: 4 reads GetViewerToHostDual, 3 reads
            // GetViewerToHost.
            bool secondEngine = channelnumber % 2 == 0;
            int index = owner.GetIndexWithChannel(channelnumber);
            bool v2h = secondEngine ? owner.GetViewerToHostDual(index) : owner.GetViewerToHost(index);
            bool h2v = secondEngine ? owner.GetHostToViewerDual(index) : owner.GetHostToViewer(index);

            App.IsEnableUdpConnectionDic[channelnumber] = true;
            // With reconnection support one switch flag is chosen: viewer-to-host wins over
            // host-to-viewer, and a channel with neither direction is marked IsUdpConnection.
            if (owner.VersionCheckForUDPReconnectionSupport())
            {
                if (v2h)
                {
                    App.V2HSwitchToUdpDic[channelnumber] = true;
                    RPCFTLog.WriteLogFile(channelnumber + " -> V2HSwitchToUdp");
                }
                else if (h2v)
                {
                    App.H2VSwitchToUdpDic[channelnumber] = true;
                    RPCFTLog.WriteLogFile(channelnumber + " -> H2VSwitchToUdp");
                }
                else
                {
                    App.IsUdpConnectionDic[channelnumber] = true;
                    RPCFTLog.WriteLogFile(channelnumber + " -> IsUdpConnection");
                }
            }
            else if (!v2h && !h2v)
            {
                App.IsUdpConnectionDic[channelnumber] = true;
            }
            App.IsUdpSocketFreeDic[channelnumber] = true;

            // Restarted on each success, so each channel runs at most one dummy thread.
            AbortThread(udpDummyThread);
            udpDummyThread = new Thread(() => owner.DummyThreadForUdpsocket(channelnumber));
            udpDummyThread.SetApartmentState(ApartmentState.STA);
            udpDummyThread.Start();

            if (channelnumber == (int)JALVERAConstants.ConFTChannels.FTChannel1 && !bIsReconnection)
            {
                owner.bSessionSwitchedToUDP = true;
                // Runs once for the first UDP success of FTChannel1, since reconnections are
                // excluded above.
                owner.TriggerUpdateSessionStartTimeEvent();

                if (owner.VersionCheckForUdpDualEngine())
                {
                    int partner = (int)JALVERAConstants.ConFTChannels.FTChannel12;
                    ViewerMainClass partnerChannel;
                    // A partner that does not exist yet is created and stored in the window's
                    // dictionary. It only pairs UDP here: StartConnection is not called for it.
                    if (!owner.ViewerMainClassDic.TryGetValue(partner, out partnerChannel))
                    {
                        partnerChannel = new ViewerMainClass(owner, partner);
                        owner.ViewerMainClassDic[partner] = partnerChannel;
                    }
                    // A partner already on UDP is left as it is.
                    if (!partnerChannel.IsUDPConnSuccess)
                    {
                        RPCFTLog.WriteLogFile("Start Parallel UDP Socket " + partner);
                        partnerChannel.StartSendUDPLocalPairInfoThread();
                    }
                }
            }
        }

        /// <summary>
        /// Transfers go back to the channel's other socket: every UDP flag of the channel is
        /// cleared, since a transfer that ends re-enables UDP from IsEnableUdpConnectionDic.
        /// </summary>
        public void StopUdpConnection()
        {
            try
            {
                // The wait and dummy threads are stopped before the socket is closed, so neither
                // keeps using it.
                AbortThread(connectUDPThread);
                AbortThread(udpDummyThread);
                // The same lock as in SendUDPLocalPairInfo. The field is kept, so later pair info
                // still finds a socket.
                lock (sync)
                {
                    if (udpsocket != null)
                        udpsocket.CloseConnection();
                }
                IsUDPConnSuccess = false;
                App.IsUdpConnectionDic[channelnumber] = false;
                App.IsEnableUdpConnectionDic[channelnumber] = false;
                App.V2HSwitchToUdpDic[channelnumber] = false;
                App.H2VSwitchToUdpDic[channelnumber] = false;
                RPCFTLog.WriteLogFile(channelnumber + " -> ViewerMainClass StopUdpConnection");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass StopUdpConnection : " + ex.ToString());
            }
        }
        #endregion

        #region close
        public void CloseAllSockets()
        {
            try
            {
                // Closing the listener first ends a pending accept in AcceptLan on another thread.
                CloseLanListener();
                Socket lan = LanSocket;
                LanSocket = null;
                if (lan != null)
                {
                    try
                    {
                        // Shutdown only on a connected socket; its errors are ignored because
                        // Close follows anyway.
                        if (lan.Connected)
                            lan.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                    lan.Close();
                }

                JALVERAWebSocketClient client = webSockClient;
                webSockClient = null;
                if (client != null)
                {
                    // Unsubscribed before closing, so this close does not start a reconnection
                    // through the handler, which skips that only after Dispose.
                    client.onDisconnected -= WebSockClient_onDisconnected;
                    client.CloseConnection();
                }

                // Last step, and it also clears the channel's UDP flags in the App dictionaries.
                StopUdpConnection();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(channelnumber + " -> E @ ViewerMainClass CloseAllSockets : " + ex.ToString());
            }
        }

        public void Dispose()
        {
            // Set first, so the web socket wait, SendUDPLocalPairInfo and the disconnect handler
            // see it while the sockets are being closed.
            disposed = true;
            CloseAllSockets();
            // AbortThread skips the calling thread, so Dispose run on one of these threads does
            // not abort itself.
            AbortThread(sendPairInfoThread);
            AbortThread(connectUDPThread);
            AbortThread(udpDummyThread);
        }

        private void CloseLanListener()
        {
            Socket listener;
            // Taken and cleared under the lock, so only one of AcceptLan's finally and
            // CloseAllSockets closes a given listener.
            lock (sync)
            {
                listener = lanListener;
                lanListener = null;
            }
            try
            {
                if (listener != null)
                    listener.Close();
            }
            catch (Exception)
            {
            }
        }

        private static void AbortThread(Thread thread)
        {
            try
            {
                // Null, finished and current threads are skipped; example: WaitForUdpConnection
                // calls SendUDPLocalPairInfo, and the aborts reached that way never target the
                // caller.
                if (thread != null && thread.IsAlive && thread != Thread.CurrentThread)
                    thread.Abort();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ViewerMainClass AbortThread : " + ex.Message);
            }
        }
        #endregion
    }
}

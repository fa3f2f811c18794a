/*
 * Sets up and tears down the LAN sockets used for file transfer, and handles the local (left) file
 * pane's delete, transfer, keyboard and selection events. A connection is either accepted
 * (AcceptCallback takes a main and then a string socket from one listener) or dialed out
 * (InitializeClientSocketForLan connects two sockets to the same endpoint, in the same order).
 * Both paths end in UpdateElementsPostLanConnection, which registers the main socket with
 * SocketCommunication, sets IsLanConnSuccess, starts the string-channel receiver thread and, in
 * server mode, may open a third dual-engine socket. Left-pane handlers share the left source path,
 * the Ctrl-key flag and the drag-index fields, and run deletions on a worker thread.
 */
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Newtonsoft.Json;
using ObbeZa.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget, IComponentConnector, IStyleConnector
    {
        #region Lan Connection
        /// <summary>
        /// During LAN Connection, this callback function will accept the incoming connection 
        /// </summary>
        #region Lan Accept Callback
        public void AcceptCallback(IAsyncResult ar)
        {
            // Completes an asynchronous accept whose async state is the listening socket. The
            // first accepted connection becomes the main socket; the second, taken synchronously
            // from the same listener, becomes the string socket, so the peer must open them in
            // that order. A failure is only logged and leaves IsLanConnSuccess unchanged.
            try
            {
                RPCFTLog.WriteLogFile("AcceptCallback LAN Connection Accept");
                // AsyncState must be the Socket passed to BeginAccept; anything else makes the
                // cast throw into the catch below.
                Socket listener = (Socket)ar.AsyncState;
                LANMainSocket = listener.EndAccept(ar);
                RPCFTLog.WriteLogFile("Main LAN Connection Success AcceptCallback : " + LANMainSocket.Connected.ToString());

                if (LANMainSocket.Connected == true)
                {
                    LANMainSocket.NoDelay = false;
                    // Only the main socket gets the 20 s send and 25 s receive timeouts; the
                    // string socket keeps the defaults.
                    SetTimeoutForSocket(LANMainSocket);
                    // The Accept that follows blocks this callback's thread until the peer opens
                    // its second connection.
                    listener.Listen(5);
                    LANStringSocket = listener.Accept();
                    RPCFTLog.WriteLogFile("String LAN Connection Status AcceptCallback : " + LANStringSocket.Connected.ToString());
                    // Reached only when the main socket is connected; the string socket's state is
                    // logged but not checked before continuing.
                    UpdateElementsPostLanConnection();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in AcceptCallback....." + ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// In LAN dynamic case, during LAN discovery, Second Lan socket connection is established from here
        /// </summary>
        public void InitializeClientSocketForLan(string IP, int Port)
        {
            // Dials two blocking TCP connections to the same IP and port, main first and string
            // second, to match the order AcceptCallback expects. An empty IP or port 0 does
            // nothing. Any failure, such as a refused connection or unparsable IP text, is logged
            // and IsLanConnSuccess stays false, so a polling caller runs into its timeout.
            try
            {
                if (string.IsNullOrEmpty(IP) == false && Port != 0)
                {
                    SocketPermission permission = new SocketPermission(NetworkAccess.Connect,
                    TransportType.All, "", SocketPermission.AllPorts);

                    RPCFTLog.WriteLogFile("InitializeClientSocketForLan IP : " + IP + " , Port : " + Port.ToString());
                    // IPAddress.Parse accepts only literal addresses; host names throw a
                    // FormatException that ends up in the catch.
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(IP), Port);

                    //Establish First Socket Connection
                    LANMainSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    if (LANMainSocket != null)
                    {
                        LANMainSocket.NoDelay = false;
                        RPCFTLog.WriteLogFile("InitializeClientSocketForLan : waiting for Main Connection");
                        // Connect blocks until the remote listener accepts or the attempt fails,
                        // which is why InitializeDynamicClientSocketForLan runs this method on its
                        // own thread.
                        LANMainSocket.Connect(remoteEndPoint);
                        RPCFTLog.WriteLogFile("InitializeClientSocketForLan : Main Connection established : " + LANMainSocket.Connected.ToString());
                    }
                    // The string socket is dialed only after the main one is up. If its Connect
                    // throws, UpdateElementsPostLanConnection is skipped and the main socket is
                    // left open but unregistered.
                    if (LANMainSocket.Connected == true)
                    {
                        //Establish Sencond Socket Connection
                        LANStringSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                        if (LANStringSocket != null)
                        {
                            LANStringSocket.NoDelay = false;
                            RPCFTLog.WriteLogFile("InitializeClientSocketForLan : waiting for String Socket Connection");
                            LANStringSocket.Connect(remoteEndPoint);
                            RPCFTLog.WriteLogFile("InitializeClientSocketForLan : String Socket Connection established : " + LANStringSocket.Connected.ToString());
                        }
                        // On this path neither socket receives the timeouts that
                        // SetTimeoutForSocket applies on the accept path.
                        UpdateElementsPostLanConnection();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeClientSocketForLan : " + ex.ToString());
            }
        }

        public void InitializeDynamicClientSocketForLan(string IP, int Port)
        {
            // Marks the connection as a dynamic client and records the host IP, so
            // UpdateElementsPostLanConnection later takes the dynamic branch. It then runs the
            // blocking dial on an STA worker thread and polls for its outcome every 100 ms.
            try
            {
                lanConnectionType = ObbeZa.LanConnectionType.dynamicclient;
                DynamicServerHostIPAdd = IP;
                // Both flags are cleared before the worker starts, so a success left over from an
                // earlier attempt can't end the wait at once.
                IsLanConnSuccess = false;
                LANFailed = false;

                Thread DynamicFTLan1 = new Thread(() => InitializeClientSocketForLan(IP, Port));
                DynamicFTLan1.SetApartmentState(ApartmentState.STA);
                DynamicFTLan1.Start();
                // The wait ends when LANFailed is set, when the worker sets IsLanConnSuccess, or
                // on the 30th pass. TimeCount is incremented before the checks, so pass 30 breaks
                // after 29 sleeps of 100 ms, about 2.9 s in all.
                int TimeCount = 0;
                while (!LANFailed)
                {
                    TimeCount++;
                    if (IsLanConnSuccess)
                        break;

                    if (TimeCount == (3 * 10)) // (10*0.1 sec *3 = 3 secs) wait
                    {
                        RPCFTLog.WriteLogFile("DynamicClient 3 secs Timeout");
                        break;
                    }
                    Thread.Sleep(100);
                }

                // Nothing is returned; callers read IsLanConnSuccess to learn the outcome.
                RPCFTLog.WriteLogFile("DynamicClient Lan Connection Status : " + IsLanConnSuccess.ToString());

                // On timeout the worker may still be blocked in Connect, so it is aborted if
                // alive. Exceptions raised by the abort are discarded.
                if (IsLanConnSuccess == false)
                {
                    try
                    {
                        if (DynamicFTLan1 != null && DynamicFTLan1.IsAlive)
                        {
                            DynamicFTLan1.Abort();
                        }
                    }
                    catch (Exception ex1)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeDynamicClientSocketForLan : " + ex.ToString());
            }
        }

        #region UI Update 
        /// <summary>
        /// Update GUI elements after LAN Connection Established
        /// </summary>
        private void UpdateElementsPostLanConnection()
        {
            // Runs on whichever thread finished the connection (the accept callback or the client
            // worker), so UI changes go through the Dispatcher. The main socket is registered with
            // SocketCommunication first, so the receiver thread started below and any sender find
            // it in place.
            try
            {
                SocketCommunication.GetInstance.SetSocketObject(LANMainSocket);
                RPCFTLog.WriteLogFile("Lan Connection Success ConnType : " + App.connType.ToString());

                // Outside the viewer module only the success flag is set; no receiver thread,
                // websocket close or dual-engine socket follows.
                if (App.ViewerModule == ModuleType.Viewer)
                {
                    // For dynamic connections the direct connection types are switched to their
                    // LAN counterparts; any other value is left as it is.
                    // StartDualEngineLANConnection later picks its port from these LAN values.
                    if (lanConnectionType == LanConnectionType.dynamicserver
                                                || lanConnectionType == LanConnectionType.dynamicclient)
                    {
                        if (App.connType == (int)ConnectionType.JALVERAPrivateDirect)
                        {
                            App.connType = (int)ConnectionType.JALVERAPrivateLan;
                            RPCFTLog.WriteLogFile("Dynamic Lan Connection Viewer TCP to LAN");
                        }
                        else if (App.connType == (int)ConnectionType.JALVERASuiteDirect)
                        {
                            App.connType = (int)ConnectionType.JALVERASuiteLan;
                            RPCFTLog.WriteLogFile("Dynamic Lan Connection Suite TCP to LAN");
                        }
                        RPCFTLog.WriteLogFile("Dynamic Lan Connection Success ConnType : " + App.connType.ToString());
                    }

                    // Set before the remaining steps so the polling loop in
                    // InitializeDynamicClientSocketForLan can stop as soon as possible.
                    IsLanConnSuccess = true;
                    
                    if (lanConnectionType == LanConnectionType.server)
                    {
                        // Dispatcher.Invoke is synchronous: this thread waits until the UI thread
                        // has enabled and un-dimmed FTGrid, which happens only in static server
                        // mode.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate ()
                        {
                            FTGrid.IsEnabled = true;
                            FTGrid.Opacity = 1;
                        }));
                    }

                    // Any earlier receiver thread is aborted before the new one starts, so a
                    // reconnect does not leave two threads reading the string channel.
                    LaunchMainChannelStringThread();

                    // For dynamic connections the existing webSock connection is closed once LAN
                    // is up, with 100 ms pauses before and after; errors from the close are
                    // ignored.
                    if (lanConnectionType == LanConnectionType.dynamicserver
                                                || lanConnectionType == LanConnectionType.dynamicclient)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            if (webSock != null)
                                webSock.CloseConnection();
                        }
                        catch (Exception ex)
                        {

                        }
                        Thread.Sleep(100);
                    }

                    // The dual-engine socket is opened only in static server mode, when
                    // VersionCheckForDualEngine returns zero or more and multiple transfers are
                    // not supported. It gets its own thread because its Accept blocks.
                    if (lanConnectionType == LanConnectionType.server && VersionCheckForDualEngine() >= 0 && !App.bSupportMultipleFT)
                    {
                        RPCFTLog.WriteLogFile("Launch Second Lan Connection For Dual Engine Thread");
                        Thread DualEngineLANThread = new Thread(() => StartDualEngineLANConnection());
                        DualEngineLANThread.SetApartmentState(ApartmentState.STA);
                        DualEngineLANThread.Start();
                    }
                }
                else
                {
                    IsLanConnSuccess = true;
                }                              
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateElementsPostLanConnection : " + ex.ToString());
            }
        }
        #endregion

        #region StartDualEngineLANConnection
        public void StartDualEngineLANConnection()
        {
            // Listens once on a port derived from App.port, blocks until a peer connects, and
            // registers that connection with SocketCommunication as the second socket. The private
            // LAN type adds 22 and the suite LAN type adds 10, so App.port 5000 gives 5022 or
            // 5010. Any other type leaves LanPort at 0, which binds to a port the OS picks.
            try
            {
                int LanPort = 0;

                if (App.connType == (int)ConnectionType.JALVERAPrivateLan)
                {
                    LanPort = App.port + 22;
                }
                else if (App.connType == (int)ConnectionType.JALVERASuiteLan)
                {
                    LanPort = App.port + 10;
                }

                RPCFTLog.WriteLogFile("Start Lan Dual Engine Lan Connection Port : " + LanPort.ToString());

                // The listener is only needed for the one accept; it is closed after it, or on an
                // exception, so the port is free for a later attempt.
                using (Socket LANSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP))
                if (LANSocket != null)
                {
                    IPEndPoint LocalEndPoint = new IPEndPoint(IPAddress.Any, LanPort);
                    LANSocket.Bind(LocalEndPoint);
                    LANSocket.Listen(10);

                    // Accept has no timeout here; the thread waits until a peer connects or the
                    // listener is disposed.
                    LANDualSocket = LANSocket.Accept();

                    RPCFTLog.WriteLogFile("Dual Engine Lan Connection Status : " + LANDualSocket.Connected.ToString());

                    SocketCommunication.GetInstance.SetSocketSecondObject(LANDualSocket);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartDualEngineLANConnection : " + ex.ToString());
            }
        }
        #endregion

        #region Dummy Thread For LAN 1
        public void DummyThreadForLAN1()
        {
            // Keep-alive loop for LAN socket 1. After a first 20 s wait, and then every 20 s while
            // the transfer UI is open, it sends a single fixed byte if the channel is marked free.
            // The loop ends when the socket is found disconnected or a send throws.
            try
            {
                Thread.Sleep(1000 * 20);
                while (App.IsFTUIOpen)
                {
                    try
                    {
                        // A round in which the channel is busy is skipped entirely, including the
                        // connection check, so the byte never goes out while the channel is in
                        // use.
                        if (App.GetIsWebSocketFree((int)WebSocketType.LANSocket1))
                        {
                            if (SocketCommunication.GetInstance.CheckIfLanSock1Connected())
                            {
                                byte[] bReq = new byte[1];
                                bReq[0] = 171;
                                SocketCommunication.GetInstance.Send(bReq, 1, (int)WebSocketType.LANSocket1, false);
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("Main Lansocket is disconnected so break");
                                break;
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        RPCFTLog.WriteLogFile("E @ DummyThreadForLAN1 : " + ex1.ToString());
                        break;
                    }
                    // The free-state log is written on every round, including skipped ones,
                    // whenever testing logs are enabled.
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFileWSstring("IsLanSocket1Free : " + App.GetIsWebSocketFree((int)WebSocketType.LANSocket1).ToString());
                    }
                    Thread.Sleep(1000 * 20);
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        #region Varinfo Revert Functions
        /// <summary>
        /// Scans ports 25100 through 27099 for the first one that is neither an active TCP listener
        /// nor already in ConnectedLanPorts, and records it there so the next call skips it even
        /// before anything binds to it. For example, if 25100 is listening and 25101 is recorded,
        /// 25102 is returned. If none is free, 0 is recorded and returned.
        /// </summary>
        private int GetOpenPort()
        {
            int PortStartIndex = 25100;
            int PortEndIndex = 27100;

            // This is a snapshot of listening sockets only; established connections on a port do
            // not exclude it.
            List<int> PortList = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Select(p => p.Port).ToList();

            int ChoosenPort = 0;
            for (int i = PortStartIndex; i < PortEndIndex; i++)
            {
                if (!PortList.Contains(i) && !ConnectedLanPorts.Contains(i))
                {
                    ChoosenPort = i;
                    break;
                }
            }

            ConnectedLanPorts.Add(ChoosenPort);
            return ChoosenPort;
        }
        
        /// <summary>
        /// Builds the HostDiscovery announcement for an ad hoc file-transfer LAN connection from
        /// App state, the ini file and the given port and IP. Optional groups of fields are filled
        /// only when their version check returns zero or more; otherwise they keep their default
        /// values.
        /// </summary>
        private HostDiscovery GetFTLanStruct(int freePortForLAN, string localIp)
        {
            HostDiscovery hostDiscovery = new HostDiscovery();
            IniFile MyIni = new IniFile("JALVERASettings.ini");
            hostDiscovery.m_hostDesc = App.hostMacID;
            hostDiscovery.m_hostIP = string.Empty;
            hostDiscovery.m_msgType = 1;
            hostDiscovery.m_userName = App.username;
            // Only the port is converted to network byte order by htonl; the other integer fields
            // are stored as they are.
            hostDiscovery.m_port = htonl(freePortForLAN);
            hostDiscovery.m_ViewerType = (int)CommonInfo.LanConnectionType.FileTransferAdhoc;

            string firstName = MyIni.Read("FirstName", "General Settings");
            // The UserName value from the DesktopIconClick section is used as the email ID, and
            // only when the session-id version check passes.
            string FileTransferEmailId = MyIni.Read("UserName", "DesktopIconClick");
            hostDiscovery.m_firstName = firstName;

            /* New changes in HostDiscovery Structure - Suite-4173 */
            hostDiscovery.m_hostOsname = App.hostOSUser;
            hostDiscovery.m_hostOspass = App.hostOSPass;
            if(VersionCheckForAllowDeny() >= 0)
            {
                hostDiscovery.m_allowDenySupport = 1;
            }
            else
            {
                hostDiscovery.m_allowDenySupport = 0;
            }
            if(App.SuiteReconnect)
            {
                hostDiscovery.m_reconnect = 1;
            }
            else
            {
                hostDiscovery.m_reconnect = 0;
            }
            // Auto login is always reported as off.
            hostDiscovery.m_WinAutoLogin = 0;

            //SuiteBridge - New HostDiscovery Structure Changes - Suite-4947
            if (VersionCheckForSessionId() >= 0)
            {
                hostDiscovery.m_LocalIP = localIp;

                hostDiscovery.m_EmailID = FileTransferEmailId;
            }

            if (VersionCheckForLanValidation() >= 0)
            {
                /* For Lan Validation */
                hostDiscovery.m_proxyTopic = App.proxyTopic;
                hostDiscovery.m_viewerToken = App.token;
            }

            if (VersionCheckForManyToOne() >= 0)
            {
                /* For ManyToOneConnection */
                hostDiscovery.m_viewer_u_desc = App.viewermacid;
            }


            RPCFTLog.WriteLogFile("hostDiscovery.m_hostOsname: " + hostDiscovery.m_allowDenySupport);
            RPCFTLog.WriteLogFile("hostDiscovery.m_hostOspass: " + hostDiscovery.m_reconnect);
            return hostDiscovery;
        }

        /// <summary>
        /// Copies the marshaled layout of a structure into a byte array: it sizes an unmanaged
        /// buffer with Marshal.SizeOf, writes the object into it, copies it out and frees it. The
        /// object must have a marshalable layout, or SizeOf throws. fDeleteOld is false because the
        /// buffer is freshly allocated and holds nothing to release.
        /// </summary>
        public byte[] Serialize(object obj)
        {
            int size = Marshal.SizeOf(obj);
            IntPtr unmanaged = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(obj, unmanaged, false);
            byte[] bytes = new byte[size];
            Marshal.Copy(unmanaged, bytes, 0, size);
            Marshal.FreeHGlobal(unmanaged);
            return bytes;
        }

        /// <summary>
        /// Values are in milliseconds. A blocking Send that takes over 20 s, or a Receive that
        /// waits over 25 s, throws a SocketException instead of hanging.
        /// </summary>
        public void SetTimeoutForSocket(Socket sock)
        {
            sock.SendTimeout = (20 * 1000);
            sock.ReceiveTimeout = (25 * 1000);
        }
        #endregion

        private void AbortSuiteFTLanThread()
        {
            // Aborts the suite LAN thread only while it is running; any exception raised by the
            // abort is discarded.
            try
            {
                if (SuiteFTLanThread != null && SuiteFTLanThread.IsAlive)
                    SuiteFTLanThread.Abort();
            }
            catch (Exception ex)
            {
                
            }
            
        }

        private void LaunchMainChannelStringThread()
        {
            // Abort comes before start, so at most one receiver thread reads the string channel at
            // a time.
            AbortMainChannelStringThread();
            StartMainChannelStringThread();
        }

        private void AbortMainChannelStringThread()
        {
            try
            {
                if (MainChannelStringThread != null && MainChannelStringThread.IsAlive)
                    MainChannelStringThread.Abort();
            }
            catch (Exception ex)
            {
               
            }

        }

        private void StartMainChannelStringThread()
        {
            // The thread reference is stored so that the next launch, or an abort, can find it.
            MainChannelStringThread = new Thread(() => ReceiveForStringChannel());
            MainChannelStringThread.SetApartmentState(ApartmentState.STA);
            MainChannelStringThread.Start();
            RPCFTLog.WriteLogFile("Launched Main Channel String Connection Thread");
        }

        private void CloseLanServerIfRunning()
        {
            // Shuts down and closes the LAN server socket if one exists. The field is reset to
            // null on both the success and the exception paths, so later checks see no server.
            try
            {
                if (LANServerSocket != null)
                {
                    LANServerSocket.Shutdown(SocketShutdown.Both);
                    LANServerSocket.Close();
                }
            }
            catch (Exception ex)
            {
                // Shutdown throws on a listening socket, which is never connected; it is closed
                // here so the port is freed.
                LANServerSocket.Close();

            }
            LANServerSocket = null;
        }

        private void CloseLanMainSocketIfRunning()
        {
            // Shuts down and closes the main socket. Errors, for example from a socket the peer
            // already dropped, are ignored, and the field is always cleared so the next connection
            // starts from null.
            try
            {
                if (LANMainSocket != null)
                {
                    LANMainSocket.Shutdown(SocketShutdown.Both);
                    LANMainSocket.Close();
                }
            }
            catch (Exception ex)
            {

            }
            LANMainSocket = null;
        }

        private void CloseLANStringSocketIfRunning()
        {
            // Same shutdown-close-clear sequence as for the main socket, applied to the string
            // channel.
            try
            {
                if (LANStringSocket != null)
                {
                    LANStringSocket.Shutdown(SocketShutdown.Both);
                    LANStringSocket.Close();
                }
            }
            catch (Exception ex)
            {

            }
            LANStringSocket = null;
        }

        private void CloseLANDualSocketIfRunning()
        {
            // Same shutdown-close-clear sequence, applied to the dual-engine socket.
            try
            {
                if (LANDualSocket != null)
                {
                    LANDualSocket.Shutdown(SocketShutdown.Both);
                    LANDualSocket.Close();
                }
            }
            catch (Exception ex)
            {

            }
            LANDualSocket = null;
        }
        #endregion

        #region Client to Host

        #region Left Segment
        private void LeftDelete_Click(object sender, RoutedEventArgs e)
        {
            List<FolderItem> SelectedItemForDelete;
            // Deletes the selected local items after confirmation. It refuses at the drive-list
            // root, returns silently when no context item is set, and shows a wait cursor once
            // confirmed. The selection is copied to a plain list on the UI thread because the
            // worker thread cannot read the ListBox. The Delete key also routes here.
            try
            {
                if (JALVERAConstants.LeftSourcePath == "Computer")
                {
                    CommonUtilityFunctions.ShowMsgBox(this, strings.Text_Couldnotdeletefolderfile,
                                MessageBoxType.Error, "CalvaBex");
                    return;
                }

                if (LeftCurrentContextItem == null)
                {
                    RPCFTLog.WriteLogFile("LeftCurrentContextItem is null @ LeftDelete_Click");
                    return;
                }

                if (LeftFolderListing.SelectedItems != null && LeftFolderListing.SelectedItems.Count > 0)
                {
                    if (CommonUtilityFunctions.ShowMsgBox(this, strings.Mrssage_Areyousureyouwanttodeletetheselectedfilesfolders,
                                    MessageBoxType.OkCancel, "CalvaBex"))
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                        SelectedItemForDelete = LeftFolderListing.SelectedItems.Cast<FolderItem>().ToList();

                        if (SelectedItemForDelete != null && SelectedItemForDelete.Count > 0)
                        {
                            Thread leftDel = new Thread(() => DeleteLocalItems(SelectedItemForDelete));
                            leftDel.SetApartmentState(ApartmentState.STA);
                            leftDel.Start();
                        }
                    }
                }               
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftDelete_Click : " + ex.ToString());
            }

        }

        /// <summary>
        /// Runs on a worker thread and deletes each item on its own, so one failure does not stop
        /// the rest. Folders are deleted recursively, and paths that no longer exist are skipped
        /// without counting as failures. The message shown depends on the failure count and on
        /// whether one item was selected: with 3 selected and 1 failing, iNumFailed is 1 but
        /// oFolderItem is null, so the generic "Item could not be deleted" text is used.
        /// </summary>
        private void DeleteLocalItems(List<FolderItem> SelectedItemForDelete)
        {
            string sMsgError;
            try
            {
                FolderItem oFolderItem = null;

                // oFolderItem is set only for a single selection, so that path can be named in the
                // log lines below.
                if (SelectedItemForDelete.Count == 1)
                {
                    oFolderItem = SelectedItemForDelete[0];
                }

                int iNumFailed = 0;

                foreach (FolderItem oSelectedItem in SelectedItemForDelete)
                {
                    try
                    {
                        if (oSelectedItem.isFolder)
                        {
                            if (Directory.Exists(oSelectedItem.Path))
                            {
                                Directory.Delete(oSelectedItem.Path, true);
                            }
                        }
                        else
                        {
                            if (File.Exists(oSelectedItem.Path))
                            {
                                File.Delete(oSelectedItem.Path);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        iNumFailed++;                        
                        RPCFTLog.WriteLogFile("Exeception in DeleteLocalItems 1 " + ex.ToString());
                    }
                }

                if (iNumFailed > 0)
                {
                    sMsgError = string.Empty;
                    if (iNumFailed == 1)
                    {
                        UpdateProgress(strings.Text_Couldnotdeletefolderfile, 0);

                        if (oFolderItem != null)
                        {
                            if (oFolderItem.isFolder)
                            {
                                UpdateMultipleTransferLogsUI("Folder path " + oFolderItem.Path + " could not be deleted from local computer");
                                sMsgError = "Could not delete the folder";
                            }
                            else
                            {
                                UpdateMultipleTransferLogsUI("File path " + oFolderItem.Path + " could not be deleted from local computer");
                                sMsgError = "Could not delete the file";
                            }
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("Item could not be deleted from local computer");
                            sMsgError = strings.Text_Couldnotdeletefolderfile;
                        }
                    }
                    else
                    {
                        UpdateProgress(strings.Text_Couldnotdeletefoldersfiles, 0);
                        UpdateMultipleTransferLogsUI("Items could not be deleted from local computer");
                        sMsgError = strings.Text_Couldnotdeletefolderfile;
                    }

                    if (string.IsNullOrEmpty(sMsgError) == false)
                    {
                        // The message box is shown through the Dispatcher because this method runs
                        // off the UI thread.
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new
                        MethodInvoker(delegate ()
                        {
                            CommonUtilityFunctions.ShowSmallMsgBox(this, sMsgError,
                                    MessageBoxType.Error, "");
                        }));
                    }
                }
                else
                {
                    if (SelectedItemForDelete.Count > 1)
                    {
                        UpdateProgress(strings.Text_foldersfilesdeletedsucessfully, 0);
                    }
                    else
                    {
                        UpdateProgress(strings.Text_folderfiledeletedsucessfully, 0);
                    }

                    if (oFolderItem != null)
                    {
                        if (oFolderItem.isFolder)
                        {
                            UpdateMultipleTransferLogsUI("Folder path " + oFolderItem.Path + " deleted from local computer");
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("File path " + oFolderItem.Path + " deleted from local computer");
                        }
                    }
                    else
                    {
                        UpdateMultipleTransferLogsUI("Items deleted from local computer");
                    }
                }

                // The left pane is always relisted, even when every delete failed, so it matches
                // the disk.
                LocalFilesFolderListing(JALVERAConstants.LeftSourcePath, true, true);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ DeleteLocalItems : " + ex.ToString());
            }
        }

        private void LeftTopPanelDeleteBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void LeftTopPanelDeleteBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void LeftTopPanelDeleteBtn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The hand cursor is skipped while the wait cursor is active, so hovering does not
            // hide the busy indicator.
            if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
        }

        private void LeftTopPanelDeleteBtn_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
            {
                // Same rule on leaving: the wait cursor is left in place.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private void ViewerToHost_Click(object sender, RoutedEventArgs e)
        {
            // Queues a viewer-to-host ("v2h") transfer job. Both paths must be non-empty and must
            // not be "\" or the drive-list root, with a trailing backslash ignored, so "Computer\"
            // is rejected as well. The job goes to MultipleTransferQue rather than being run here.
            try
            {
                if (JALVERAConstants.LeftSourcePath != @"\" && JALVERAConstants.LeftSourcePath.TrimEnd('\\') != "Computer" && JALVERAConstants.LeftSourcePath != "")
                {
                    if (JALVERAConstants.RightSourcePath != "" && JALVERAConstants.RightSourcePath != @"\" && JALVERAConstants.RightSourcePath.TrimEnd('\\') != "Computer")
                    {
                        if (LeftFolderListing.SelectedItems.Count == 0)
                        {
                            //Viewer to Host is clicked but nothing is selected - Suite-1798
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new
                            MethodInvoker(delegate ()
                            {
                                // With nothing selected, a hint is shown and backupTimer is armed
                                // for 3 s. The Tick handler is removed before it is added, so
                                // repeated clicks attach it only once.
                                ReconnectionMessage.Text = strings.Message_Selectfiles_folderstotransfer;
                                if (backupTimer != null)
                                {
                                    backupTimer.Interval = TimeSpan.FromMilliseconds(3000);
                                    backupTimer.IsEnabled = true;
                                    backupTimer.Tick -= backupTimer_Tick;
                                    backupTimer.Tick += backupTimer_Tick;
                                }
                            }));
                            return;
                        }

                        // TransferIndex grows on every accepted click, but the job carries it only
                        // when multiple transfers are supported; otherwise the job index is 0.
                        TransferIndex++;

                        RPCFTLog.WriteLogFile("ViewerToHost_Click : " + TransferIndex);

                        int _localTransferIndex = 0;

                        if (App.bSupportMultipleFT)
                            _localTransferIndex = TransferIndex;

                        List<FolderItem> tempCollection = new List<FolderItem>();

                        // After a single-item drag, the item at m_iLeftListIndex is used instead
                        // of the selection. If that index is out of range, the exception is logged
                        // and an empty job is still queued. Both drag fields are reset next, so
                        // the following click uses the selection.
                        if (m_bIsDragSingle && m_iLeftListIndex >= 0 && LeftFolderListing.SelectedItems.Count == 1)
                        {
                            try
                            {
                                FolderItem p = LeftFolderListing.Items[m_iLeftListIndex] as FolderItem;
                                tempCollection.Add(p);                                
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("Exception : ViewerToHost_Click :" + ex);
                            }
                        }
                        else
                        {
                            tempCollection = LeftFolderListing.SelectedItems.Cast<FolderItem>().ToList();
                        }

                        m_bIsDragSingle = false;
                        m_iLeftListIndex = -1;

                        MultipleSelectedJson multipleFTObject = new MultipleSelectedJson();
                        multipleFTObject.TransferType = "v2h";
                        multipleFTObject.tansferindex = _localTransferIndex;
                        multipleFTObject.SelectedInputList = tempCollection;
                        multipleFTObject.LeftPath = JALVERAConstants.LeftSourcePath;
                        multipleFTObject.RightPath = JALVERAConstants.RightSourcePath;

                        // A null sender marks the request as coming from drag and drop.
                        if (sender == null)
                            multipleFTObject.DragnDrop = true;

                        MultipleTransferQue.GetInstance.EnqueMessage(multipleFTObject);

                        // Job counters and the jobs view are updated only in multiple-transfer
                        // mode.
                        if (App.bSupportMultipleFT)
                        {
                            AddtoTotalNumberOfJobs(_localTransferIndex);
                            UpdateMultipleTransferJobs();
                        }

                        RPCFTLog.WriteLogFile("ViewerToHost_Click EnqueMessage : " + _localTransferIndex);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new
                            MethodInvoker(delegate ()
                            {
                                CommonUtilityFunctions.ShowSmallMsgBox(this,strings.Message_Selectvaliddestinationpath ,
                                        MessageBoxType.Error, "");
                            }));
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new
                            MethodInvoker(delegate ()
                            {
                                CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_Selectvalidsourcepaths,
                                        MessageBoxType.Error, "");
                            }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ViewerToHost_Click : " + ex.ToString());
            }
        }

        private void LeftFolderListing_OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Type-ahead search in the left list, skipped while an item is being renamed. Space is
            // excluded here because PreviewKeyDown already searches it. On an error, the
            // accumulated search text is reset.
            try
            {
                if (!LeftEdit)
                {
                    string text = e.Text;
                    if (text != " ")
                    {
                        FolderListingSearch(text, "left");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_OnPreviewTextInput : " + ex.ToString());
                searchtext = "";
            }
        }

        private void LeftFolderListing_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Delete and F5 reuse the button handlers. F2 starts a rename, except at the
            // drive-list root, and relists the pane when edit mode could not be entered. Return
            // acts only on a single selection: a folder is opened in the pane, and a file is
            // started with its shell association. When ignoreEnter is set, one Return only clears
            // that flag.
            try
            {
                if (e.Key == Key.Delete)
                {
                    LeftDelete_Click(sender, e);
                }
                else if (e.Key == Key.F5) // F5
                {
                    LocalRefresh_Click(sender, e);
                }
                else if (e.Key == Key.F2) // Rename
                {
                    if (LeftHeader.Text != global::ObbeZa.Properties.strings.Header_Computer)
                    {
                        if (!SetCurrentItemInEditMode(true, sender))
                        {
                            LocalFilesFolderListing(JALVERAConstants.LeftSourcePath, true, true);
                        }
                    }
                }
                else if (e.Key == Key.Return)
                {
                    if (LeftFolderListing.SelectedItems.Count == 1) //Single selection
                    {
                        if (!ignoreEnter)
                        {
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            if (LeftFolderListing.SelectedItem != null)
                            {
                                FolderItem selectedItem = LeftFolderListing.SelectedItem as FolderItem;

                                if (selectedItem.isFolder)
                                {
                                    string parentFolderPath = selectedItem.Path;
                                    JALVERAConstants.LeftSourcePath = parentFolderPath;
                                    LeftHeader.Text = parentFolderPath;
                                    LocalFilesFolderListing(parentFolderPath, true, true);
                                }
                                else
                                {
                                    string filepath = selectedItem.Path;
                                    RPCFTLog.WriteLogFile(selectedItem.Path + " is a file");
                                    System.Diagnostics.Process.Start(filepath);
                                }
                            }
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                        }
                        else
                        {
                            ignoreEnter = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Resets the cursor so that an exception, such as Process.Start failing, does not
                // leave the wait cursor stuck.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_KeyDown : " + ex.ToString());
            }
        }

        private void LeftFolderListing_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Tracks whether Ctrl is held. Ctrl+Up and Ctrl+Left are marked handled here so the
            // list does not move its selection; their navigation runs on key up in PreviewKeyUp.
            try
            {
                if (e.Key == Key.RightCtrl || e.Key == Key.LeftCtrl)
                {
                    IsCtlPressed = true;
                }

                if (e.Key == Key.Up && IsCtlPressed)
                {
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Left && IsCtlPressed)
                {
                    e.Handled = true;
                    return;
                }

                // R is marked handled and searched here directly while no rename is in progress.
                if (e.Key == Key.R)
                {
                    if (!LeftEdit)
                    {
                        e.Handled = true;
                        FolderListingSearch("R", "left");
                    }
                }

                // Space is searched here because OnPreviewTextInput skips it; it is not marked
                // handled.
                if (e.Key == Key.Space)
                {
                    if (!LeftEdit)
                        FolderListingSearch(" ", "left");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftDelete_Click : " + ex.ToString());
            }
        }

        private void LeftFolderListing_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Clears the Ctrl flag that PreviewKeyDown sets, ending Ctrl-based navigation.
            try
            {
                if (e.Key == Key.RightCtrl || e.Key == Key.LeftCtrl)
                {
                    IsCtlPressed = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_KeyUp : " + ex.ToString());
            }
        }

        private void LeftFolderListing_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Runs the Ctrl shortcuts on key up: Backspace goes home, Up goes to the parent
            // folder, and Left goes back only when there is folder history.
            try
            {
                if (e.Key == Key.Back)
                {
                    if (IsCtlPressed)
                    {
                        LocalHome_Click(sender, e);
                    }
                }
                else if (e.Key == Key.Up)
                {
                    if (IsCtlPressed)
                    {
                        LocalFolderUp_Click(sender, e);
                    }
                }
                else if (e.Key == Key.Left)
                {
                    if (IsCtlPressed)
                    {
                        if (PreviousLocalFolderPaths.Count > 0)
                        {
                            LocalFolderPrevious_Click(sender, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_PreviewKeyUp : " + ex.ToString());
            }
        }

        private void viewerToHost_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return and Space are marked handled before they reach the transfer button.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void LeftFolderListing_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The transfer and delete buttons are enabled only while LocalHome is enabled and at
            // least one item is selected. A disabled delete button is dimmed to half opacity.
            try
            {
                if (!LocalHome.IsEnabled)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        viewerToHost.IsEnabled = false;

                        LeftTopPanelDeleteBtn.IsEnabled = false;
                        LeftTopPanelDeleteBtn.Opacity = 0.50;
                    }));
                    return;
                }

                if (LeftFolderListing.SelectedItems.Count == 0 || LeftFolderListing.SelectedItem == null)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        viewerToHost.IsEnabled = false;

                        LeftTopPanelDeleteBtn.IsEnabled = false;
                        LeftTopPanelDeleteBtn.Opacity = 0.50;
                    }));
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        viewerToHost.IsEnabled = true;

                        LeftTopPanelDeleteBtn.IsEnabled = true;
                        LeftTopPanelDeleteBtn.Opacity = 1;
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_SelectionChanged : " + ex.ToString());
            }
        }

        private void LeftFolderListing_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Hit-tests the right-click point to tell a column-header click (a header hit outside
            // any list item) from an item click, and stores the result in IsRightClickOnheader. An
            // unfinished rename restores the saved name-column width and clears its flag.
            try
            {
                System.Windows.Point pt = e.GetPosition((UIElement)sender);

                HitTestResult result = VisualTreeHelper.HitTest(LeftFolderListing, pt);

                ListBoxItem listBoxItem = VisualHelperClass.GetParentOfType<ListBoxItem>(result.VisualHit);
                System.Windows.Controls.GridViewColumnHeader listViewHeader = VisualHelperClass.GetParentOfType<System.Windows.Controls.GridViewColumnHeader>(result.VisualHit);

                IsRightClickOnheader = false;

                if (listBoxItem == null && listViewHeader != null)
                {
                    IsRightClickOnheader = true;
                }

                if(_isFolderInRename)
                {
                    LeftName.Width = previousleftColumnWidth;
                    _isFolderInRename = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_PreviewMouseRightButtonDown : " + ex.ToString());
            }
        }
        #endregion

        #endregion
    }
}

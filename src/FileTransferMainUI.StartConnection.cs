/*
 * Starts the file-transfer connection and runs its opening handshake. StartConnection picks a
 * transport from App.connType: a direct LAN socket, a websocket, a broker-driven general flow or a
 * print flow. A LAN attempt is watched by SwitchToTCPForLanFailCase, which can rewrite
 * App.connType to TCP so the next pass of the loop takes the websocket path. Once connected,
 * ProtocolExchange runs a fixed series of request/reply steps over
 * SocketCommunication.GetInstance, and each step reads the reply to its own request on the shared
 * stream, so their order matters. Flags such as IsLanConnSuccess, IsWSConnSuccess, WSFailed and
 * App.connType are shared state that these methods reset, set and read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO.Ports;
using System.Windows.Interop;
using System.Globalization;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        #region StartConnection Methods
        /// <summary>
        /// Exceptions are caught and only logged, because an async void method gives the caller
        /// nothing to observe. If it is called on the dispatcher thread, the code after each await
        /// resumes there, so the polling in SwitchToTCPForLanFailCase blocks that thread while it
        /// waits.
        /// </summary>
        public async void StartConnection(bool isReconnection = false)
        {
            try
            {
                RPCFTLog.WriteLogFile("StartConnection isReconnection: " + isReconnection + ", connType : " + App.connType);
                // Clears the outcome flags of any earlier attempt, so the wait loop below does not
                // read a stale success. IsLanConnSuccess starting false is what makes
                // SwitchToTCPForLanFailCase poll.
                IsLanConnectionFailedSwitchtoTCP = false;
                bSessionSwitchedToUDP = false;
                bRecievedUDPResposnseFromHost = false;
                this.IsLanConnSuccess = false;
                this.LANFailed = false;
                // Only the first connection works out the host identity and shows the connecting
                // overlay. A reconnection keeps the identity and UI state already in place.
                if (!isReconnection)
                {
                    GetMACIDForUnicodeSupport();
                    UpdateConnectingUI(isReconnection);
                }
                // Runs before every attempt, including reconnections, so a LAN main socket left
                // open from a previous session is closed before a new one is made.
                ClosePreviousConnections();
                // GetOwnerTopicID writes LaunchedFromWeb back to FALSE when it consumes it.
                // Running it again on a reconnection would take the other branch and could load a
                // different owner id.
                if (!isReconnection)
                {
                    GetOwnerTopicID();
                    App.ViewerLocalIP = GetLocalIPAddress();
                }
                // retryCount lives outside the loop and is passed by ref, so
                // SwitchToTCPForLanFailCase counts timeouts across passes and reports failure on
                // the third.
                int retryCount = 0;
                bool isLanFlow = true;
                // LAN pass: once LAN setup returns, the loop condition waits for success. On
                // success it returns false and the loop ends as a LAN flow. On timeout it sets
                // connType to TCP and returns true, and the next pass takes the TCP branch and
                // breaks. SuiteFT pass: the general flow either keeps SuiteFT, and the wait
                // decides, or switches to AllSession and the check below breaks out.
                do
                {
                    if (App.connType == (int)ConnectionMode.LAN)
                    {
                        // LAN setup runs on a pool thread, so the calling thread is free until the
                        // setup call returns.
                        await Task.Run(() => { InitializeViewerFTLanConnection(); });
                        // This is set before the LAN result is known and stays true until
                        // ProtocolExchange finishes and clears it.
                        IsLanConnectionFailedSwitchtoTCP = true;
                        allow_deny = "0";
                    }
                    else if (App.connType == (int)ConnectionMode.TCP)
                    {
                        RPCFTLog.WriteLogFile("InitializeClientSocketForWebSocket StartConnection");
                        // The reconnection flag reaches the websocket initializer through this
                        // field, because the call itself always passes false.
                        IsViewerFTReconnection = isReconnection;
                        await Task.Run(() => { InitializeClientSocketForWebSocket(false); });
                    }
                    else if (App.connType == (int)ConnectionMode.SuiteFT || App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.ConfigureExe)
                    {
                        RPCFTLog.WriteLogFile("InitializeGeneralFlow StartConnection");
                        // Runs synchronously, not through Task.Run. It is passed reconection
                        // false, so it does not run ProtocolExchange itself; the handshake happens
                        // further down in this method.
                        InitializeGeneralFlow(reconection: false);
                    }
                    else if (App.connType == (int)ConnectionMode.JALVERAPrint)
                    {
                        // The print flow returns straight away, skipping the LAN wait,
                        // ProtocolExchange and the final cursor reset.
                        RemotePrintUIUpdateBeforeConnection();
                        InitializeJALVERAPrintFlow();
                        return;
                    }
                    RPCFTLog.WriteLogFile("StartConnection ConnType : " + App.connType);
                    // connType is read again after setup, because the general flow may have
                    // changed SuiteFT to AllSession. Only LAN and SuiteFT stay in the loop for the
                    // wait check; any other mode leaves with isLanFlow false.
                    if (App.connType != (int)ConnectionMode.LAN && App.connType != (int)ConnectionMode.SuiteFT)
                    {
                        isLanFlow = false;
                        break;
                    }
                } while (SwitchToTCPForLanFailCase(ref retryCount));
                // Reached after the wait ends with either success or a SuiteFT timeout.
                // IsLanConnSuccess then decides whether the handshake runs or only the cursor is
                // reset.
                if (isLanFlow)
                {
                    if (App.ViewerModule == ModuleType.FileTransfer && App.connType == (int)ConnectionMode.SuiteFT)
                    {
                        CheckPreviousEndSessionAndCurrentStartTime();
                    }

                    RPCFTLog.WriteLogFile("LAN Connection Established : " + IsLanConnSuccess);
                    Connectionestablished = true;
                    if (App.ViewerModule == ModuleType.FileTransfer)
                    {
                        UpdateMultipleTransferLogsUI("Connected");
                        UpdateConnectionStatus("");
                    }
                    if (IsLanConnSuccess)
                    {
                        // The handshake also needs the LAN main socket to exist. If the flag is
                        // true and the socket is null, nothing more happens on this path.
                        if (LANMainSocket != null)
                        {
                            RPCFTLog.WriteLogFile("FT-Initiator : LAN Initial connection");
                            ProtocolExchange(false, isReconnection);
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Arrow;
                        }));
                    }
                }

                // After a LAN timeout connType has become TCP, so this block also runs the
                // handshake for the TCP fallback.
                if (App.connType == (int)ConnectionMode.TCP || App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.LANTCPWS)
                {
                    if (WSFailed == false)
                    {
                        // A first connection always runs the normal handshake.
                        if (isReconnection == false)
                        {
                            RPCFTLog.WriteLogFile("FT-Initiator : TCP Initial connection 1");
                            ProtocolExchange(false, isReconnection);
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("IsFirstConnectionShiftToSuiteFT : " + IsFirstConnectionShiftToSuiteFT);
                            // A pending shift to SuiteFT makes exactly one reconnection run as a
                            // viewer launch with bReconnection false. The flag is cleared first,
                            // so later reconnections take the normal path.
                            if (IsFirstConnectionShiftToSuiteFT)
                            {
                                IsFirstConnectionShiftToSuiteFT = false;
                                RPCFTLog.WriteLogFile("FT-Initiator : TCP Initial connection 2");
                                ProtocolExchange(true, false);
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("FT-Initiator : TCP Initial connection 3");
                                ProtocolExchange(false, isReconnection);
                            }
                        }
                    }
                    else
                    {
                        // When the websocket failed, only the cursor is restored. The return skips
                        // the handshake and the final reset below.
                        RPCFTLog.WriteLogFile("StartConnection WSFailed isReconnection : " + isReconnection);
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Arrow;
                        }));
                        return;
                    }
                }
                // Runs on every path that gets this far, including a LAN timeout. The print and
                // WSFailed paths, and any exception, do not reach it.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartConnection : " + ex.ToString());
            }
        }

        /// <summary>
        /// Owner topic id comes from the launcher section that has LaunchedFromWeb set.
        /// HelpDeskLauncher is tried first and JALVERAAppLauncher only when that value is empty.
        /// Otherwise the id is looked up in section "AT" under the key named by the desktop-click
        /// user name.
        /// </summary>
        private void GetOwnerTopicID()
        {
            try
            {
                var INIISecurity = new IniFile("JALVERASettings.ini");
                string launchvalue = "HelpDeskLauncher";
                string isFromWeb = INIISecurity.Read("LaunchedFromWeb", launchvalue);
                if (string.IsNullOrEmpty(isFromWeb))
                {
                    launchvalue = "JALVERAAppLauncher";
                    isFromWeb = INIISecurity.Read("LaunchedFromWeb", launchvalue);
                }
                // Only the exact text TRUE counts as a web launch. Any other value falls through
                // to the desktop lookup.
                if (isFromWeb.Equals("TRUE"))
                {
                    OwnerTopicID = INIISecurity.Read("TokenOwner", launchvalue);
                    // Writing FALSE consumes the flag, so the web token is used once and later
                    // reads go to the AT section.
                    INIISecurity.Write("LaunchedFromWeb", "FALSE", launchvalue);
                }
                else
                {
                    // The value stored under Username is used as the key name inside the AT
                    // section.
                    string hostname = INIISecurity.Read("Username", "DesktopIconClick");
                    OwnerTopicID = INIISecurity.Read(hostname, "AT");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetOwnerTopicID : " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes only the LAN main socket. An exception is logged so that StartConnection still
        /// goes on with the new attempt.
        /// </summary>
        private void ClosePreviousConnections()
        {
            try
            {
                CloseLanMainSocketIfRunning();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ClosePreviousConnections : " + ex.ToString());
            }
        }

        /// <summary>
        /// Invoke is synchronous, so the FT grid is disabled and the overlay is shown before any
        /// connection work starts. Print mode shows no overlay.
        /// </summary>
        private void UpdateConnectingUI(bool isReconnection)
        {
            try
            {
                if (App.connType != (int)ConnectionMode.JALVERAPrint)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                    {
                        if (App.ViewerModule == ModuleType.FileTransfer)
                        {
                            FTGrid.IsEnabled = false;
                        }
                        ConnectingGrid.Visibility = Visibility.Visible;
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateConnectingUI : " + ex.ToString());
            }
        }

        /// <summary>
        /// Chooses the host identity string in App.connFromMacIdOrHostdesc and the unicodesupport
        /// level, using two version checks. Example: with viewer MAC A and host MAC B on a
        /// many-to-one host, the identity becomes A_B and the level becomes 2.
        /// </summary>
        private void GetMACIDForUnicodeSupport()
        {
            try
            {
                IniFile IniFile = new IniFile("JALVERASettings.ini");
                // Read up front, but it only matters in the middle branch, where Attended equal to
                // 1 selects the host description instead of the host MAC.
                string isAttended = IniFile.Read("Attended", App.hostMacID);

                if (VersionCheckForManyToOne() >= 0)
                {
                    App.connFromMacIdOrHostdesc = App.viewermacid + "_" + App.hostMacID;
                    unicodesupport = "2";
                }
                else
                {
                    if (VersionCheckForUnicodeSupport() >= 0)
                    {
                        if (isAttended == "1")
                        {
                            App.connFromMacIdOrHostdesc = App.hostdesc;
                            unicodesupport = "1";
                        }
                        else
                        {
                            App.connFromMacIdOrHostdesc = App.hostMacID;
                            unicodesupport = "1";
                        }
                    }
                    else
                    {
                        // Hosts older than both version checks get the host description, and
                        // unicodesupport is left at whatever value it had.
                        App.connFromMacIdOrHostdesc = App.hostdesc;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetMACIDForUnicodeSupport : " + ex.ToString());
            }
        }

        /// <summary>
        /// sleepCount counts 100 ms sleeps. The limits are 30 ticks (about 3
        /// s) for SuiteFT, 100 ticks (about 10 s) for Mac hosts and 20 ticks (about 2 s) for other
        /// hosts. This blocks the calling thread while it polls.
        /// </summary>
        private bool SwitchToTCPForLanFailCase(ref int retryCount)
        {
            try
            {
                long sleepCount = 0;
                // If LAN has already succeeded, the loop body never runs and the method returns
                // false, which ends StartConnection's do-while as a LAN flow.
                while (this.IsLanConnSuccess == false)
                {
                    System.Threading.Thread.Sleep(100);
                    sleepCount++;
                    // SuiteFT never falls back here. After 31 sleeps, roughly 3.1 s, it reports
                    // failure and returns false.
                    if (App.connType == (int)ConnectionMode.SuiteFT)
                    {
                        if (sleepCount > 30)
                        {
                            UpdateConnectionStatus(Properties.strings.ReconnectionMessage_Connectionfailed);
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                            {
                                Mouse.OverrideCursor = Cursors.Arrow;
                            }));
                            return false;
                        }
                        continue;
                    }
                    // The test is strictly greater, so a non-Mac host gets 21 sleeps, about 2.1 s,
                    // before the fallback starts.
                    if ((App.ISHostMAC && sleepCount > 100) || (!App.ISHostMAC && sleepCount > 20))
                    {
                        retryCount++;
                        // On the third timeout it gives up with a failure status instead of
                        // signalling and switching again.
                        if (retryCount == 3)
                        {
                            UpdateConnectionStatus(Properties.strings.ReconnectionMessage_Connectionfailed);
                            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                            {
                                Mouse.OverrideCursor = Cursors.Arrow;
                            }));
                            return false;
                        }
                        // The named global event signals the other process that a retry is under
                        // way. The 1 s sleep gives it time to react before the TCP attempt starts,
                        // and the handle is closed after it.
                        EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\CalvaBexFileTransferRetry");
                        handle.Set();
                        System.Threading.Thread.Sleep(1000);
                        handle.Close();
                        RPCFTLog.WriteLogFile("FT-Initiator : Connection trying through TCP.");
                        // Changing connType is what sends StartConnection's next pass into the TCP
                        // branch.
                        App.connType = (int)ConnectionMode.TCP;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SwitchToTCPForLanFailCase : " + ex.ToString());
            }
            // Also reached when an exception is caught, so an error in the wait ends the loop as
            // if there were no retry.
            return false;
        }

        /// <summary>
        /// Goes through every address of the local host name and keeps the last IPv4 one, so with
        /// several adapters the later-listed IPv4 address wins. It returns an empty string when
        /// none exists or the lookup throws.
        /// </summary>
        public string GetLocalIPAddress()
        {
            string strIpAddress = string.Empty;
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        strIpAddress = ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while fetching address: " + ex.ToString());
            }
            return strIpAddress;
        }

        /// <summary>
        /// First tries a SuiteFT LAN connection to App.IP. If that fails, it switches to AllSession
        /// and tries broker numbers from the queue until a websocket succeeds, the host logs off,
        /// or the sentinel 6 comes up. When every broker fails, a popup is shown and the process
        /// ends.
        /// </summary>
        public void InitializeGeneralFlow(bool reconection = false)
        {
            try
            {
                RPCFTLog.WriteLogFile("InitializeGeneralFlow reconection: " + reconection + ", connType : " + App.connType);
                // ShowConnectionFailedTryAgainPopup reads this flag to decide whether to record a
                // session end time.
                App.suiteLaunch = true;
                IsWSConnSuccess = false;
                // Both success flags start false, so only this run's attempts can make the result
                // checks below true.
                IsLanConnSuccess = false;
                this.LANFailed = false;
                bSessionSwitchedToUDP = false;
                bRecievedUDPResposnseFromHost = false;
                var INIISecurity = new IniFile("JALVERASettings.ini");
                if (App.connType == (int)ConnectionMode.SuiteFT)
                {
                    InitializeSuiteFTLanConnection(App.IP);
                }
                if (!IsLanConnSuccess)
                {
                    App.connType = (int)ConnectionMode.AllSession;
                    Queue<int> bestProxyQue = InitializeBestProxyNumberQueue();
                    int BestProxyNumber = GetNextBestProxyNumber(ref bestProxyQue);
                    // The queue always ends with 6, and an empty queue also gives 6, so the loop
                    // makes at most one attempt per queued broker.
                    while (BestProxyNumber <= 5 && !IsWSConnSuccess && !this.IsHostLogOffState)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        // When the broker answers, the websocket is set up. Whether the loop
                        // continues depends on IsWSConnSuccess after that setup.
                        bool Reply = WebsockBroker(BestProxyNumber, reconection);
                        if (Reply)
                        {
                            RPCFTLog.WriteLogFile("InitializeClientSocketForWebSocket 2 : " + BestProxyNumber);
                            InitializeClientSocketForWebSocket(true);
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Broker Connection Failed : " + BestProxyNumber);
                            // Each failed broker attempt is padded to 20 s. Example: a failure
                            // after 5000 ms sleeps 15000 ms, and a failure after 25000 ms does not
                            // sleep at all.
                            if (sw != null && sw.IsRunning)
                            {
                                sw.Stop();
                                int timeSpent = (int)sw.Elapsed.TotalMilliseconds;
                                sw = null;
                                if (timeSpent < 20000)
                                {
                                    var timeRemaining = 20000 - timeSpent;
                                    if (timeRemaining > 0)
                                    {
                                        Thread.Sleep(timeRemaining);
                                    }
                                }
                            }
                            RPCFTLog.WriteLogFile("Broker Connection Retrying : " + BestProxyNumber);
                        }
                        // Stops the stopwatch on the success path, which the padding branch above
                        // did not touch.
                        if (sw != null && sw.IsRunning)
                        {
                            sw.Stop();
                            sw = null;
                        }
                        BestProxyNumber = GetNextBestProxyNumber(ref bestProxyQue);
                    }
                    // From now on InitializeBestProxyNumberQueue builds its rotation from the
                    // doubled list.
                    bFirstConnection = false;
                    if (this.IsHostLogOffState)
                    {
                        RPCFTLog.WriteLogFile("Websocket Communication Failed when Host is Log Off State so return");
                        return;
                    }
                    // All brokers failed: the log shows a failure, then the popup ends the
                    // process.
                    if (!IsWSConnSuccess)
                    {
                        RPCFTLog.WriteLogFile("Websocket Communication Failed with Host So Exit");
                        UpdateMultipleTransferLogsUI("Connection failed");
                        ShowConnectionFailedTryAgainPopup();
                    }
                }

                // Only a reconnection runs the handshake here. A first connection returns to
                // StartConnection, which runs it.
                if ((IsLanConnSuccess || IsWSConnSuccess) && reconection)
                {
                    RPCFTLog.WriteLogFile("FT-Initiator InitializeGeneralFlow : reconection is " + reconection);
                    ProtocolExchange(false, true);
                }
                if (App.ViewerModule == ModuleType.FileTransfer)
                {
                    // BeginInvoke queues the clearing and does not wait for it.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                    {
                        ReconnectionMessage.Text = "";
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeGeneralFlow : " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the broker order as a rotation that starts one place later on each call.
        /// proxyretrycount goes from 1 to 11 and then wraps to 1, which keeps every range inside
        /// the ten-item list. First connection: at a count of 2 the order is 2,3,4,5,1,6. Later
        /// connections: at a count of 3 the order is 3,4,5,1,2,3,4,5,1,2,6. The first-connection
        /// branch needs a count of at most 6 for its ranges to fit.
        /// </summary>
        private Queue<int> InitializeBestProxyNumberQueue()
        {
            //Fix For queue range exception.
            if (proxyretrycount > 10)
                proxyretrycount = 0;
            proxyretrycount++;
            List<int> bestproxylist = new List<int>() { 1, 2, 3, 4, 5 };
            List<int> orderfromlist = new List<int>();
            if (bFirstConnection)
            {
                orderfromlist.AddRange(bestproxylist.GetRange(proxyretrycount - 1, 6 - proxyretrycount));
            }
            else
            {
                bestproxylist.AddRange(new List<int>() { 1, 2, 3, 4, 5 });
                orderfromlist.AddRange(bestproxylist.GetRange(proxyretrycount - 1, 11 - proxyretrycount));
            }
            orderfromlist.AddRange(bestproxylist.GetRange(0, proxyretrycount - 1));
            // The trailing 6 ends the caller's loop, whose condition only accepts 1 to 5.
            orderfromlist.Add(6);
            return new Queue<int>(orderfromlist);
        }

        /// <summary>
        /// Returns the next queued number. An empty queue or a value of 0 gives 6, the value that
        /// ends the caller's loop.
        /// </summary>
        private int GetNextBestProxyNumber(ref Queue<int> quelst)
        {
            int BestProxyNumber = 6;
            try
            {
                if (quelst.Count > 0)
                {
                    BestProxyNumber = quelst.Dequeue();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetBestProxyNumber : " + ex.ToString());
            }
            if (BestProxyNumber == 0)
            {
                BestProxyNumber = 6;
            }
            return BestProxyNumber;
        }

        /// <summary>
        /// Runs its work on the dispatcher. A file-transfer session that was started under a suite
        /// launch gets its end time recorded first.
        /// </summary>
        private void ShowConnectionFailedTryAgainPopup()
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                {
                    if (App.ViewerModule == ModuleType.FileTransfer && IsStartSession && App.suiteLaunch)
                    {
                        UpdateSessionEndTime(false);
                    }
                    // Only the first caller passes this guard. A later caller returns from the
                    // lambda before Environment.Exit, so it shows no box and does not end the
                    // process.
                    if (bIsFTStuckPopupOpen)
                    {
                        RPCFTLog.WriteLogFile("ShowConnectionFailedTryAgainPopup FT Stuck Popup Already Open");
                        return;
                    }
                    else
                    {
                        bIsFTStuckPopupOpen = true;
                    }
                    // German culture gets the buttons in the other order. Either way the text is
                    // the same.
                    if (System.Globalization.CultureInfo.CurrentCulture.Name == "de-DE")
                    {
                        CommonUtilityFunctions.ShowMsgBox(this, Properties.strings.Text_Connectionfailedtryagain, CommonUtilityFunctions.MessageBoxTypeButton.OKRETRY, "CalvaBex");
                    }
                    else
                    {
                        CommonUtilityFunctions.ShowMsgBox(this, Properties.strings.Text_Connectionfailedtryagain, CommonUtilityFunctions.MessageBoxTypeButton.RETRYOK, "CalvaBex");
                    }
                    // Whatever button is pressed, the process exits with code 0 once the box
                    // closes.
                    Environment.Exit(0);
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ShowConnectionFailedTryAgainPopup : " + ex.ToString());
                // If the dispatcher call fails, the process still exits, without showing the box.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Blocking reader for the second channel. It reads commands one after another until the
        /// socket is null or disconnected, a zero-byte receive, or a thread abort. Any other
        /// exception is logged and the loop reads again. LAN modes read a one-byte opcode;
        /// websocket modes read a text message.
        /// </summary>
        private void ReceiveForStringChannel()
        {
            while (true)
            {
                byte opcode;
                try
                {
                    // The transport is chosen again on every pass from App.connType, so a change
                    // of mode moves the reader to the other socket on its next read.
                    if (App.connType == (int)ConnectionMode.LAN || App.connType == (int)ConnectionMode.SuiteFT)
                    {
                        if (LANStringSocket != null)
                        {
                            if (LANStringSocket.Connected)
                            {
                                byte[] data = new byte[1];
                                RPCFTLog.WriteLogFile("FT-Initiator :: LAN String :: Ready to read CMD.");
                                #region Receive Exactly Helper
                                // Receives exactly one byte. The loop keeps calling Receive until
                                // the byte arrives, and the offset is 1 - size, which is 0 for
                                // this single byte. Zero bytes means the host closed the channel.
                                int size = 1;
                                do
                                {
                                    int offset = 1 - size;
                                    int recievedSize = LANStringSocket.Receive(data, offset, size, SocketFlags.None);
                                    // Zero bytes means the host closed the channel, so the method
                                    // returns and the reader stops.
                                    if (recievedSize == 0)
                                        return;
                                    size -= recievedSize;
                                } while (size > 0);
                                #endregion

                                opcode = data[0];
                                switch (opcode)
                                {
                                    case (int)FTStringMsgType.StopFT://Stop Remain Viewer Ask Host App
                                        CloseFTWindow(true);
                                        RPCFTLog.WriteLogFile("Stop request From Host.");
                                        break;
                                    case (int)FTStringMsgType.StopAllFT://Stop All Transfer
                                        HostStopTransferClearTransfers();
                                        // Goes over a copy of the keys, so changes to
                                        // App.stopFTDic during the loop do not break enumeration.
                                        List<int> iTransferKeyList = new List<int>(App.stopFTDic.Keys);
                                        foreach (var iTransferKey in iTransferKeyList)
                                        {
                                            // Only transfers that are not already marked stopped
                                            // and are active in either direction are stopped.
                                            if (!App.GetstopFT(iTransferKey))
                                            {
                                                if (GetViewerToHost(iTransferKey) || GetHostToViewer(iTransferKey))
                                                {
                                                    StopFileTransfer(iTransferKey);
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        RPCFTLog.WriteLogFile("Unknown Message in second communication");
                                        break;
                                }
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("LAN Second not connected.");
                                break;
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("LAN Second is null");
                            break;
                        }
                    }
                    else if (App.connType == (int)ConnectionMode.TCP || App.connType == (int)ConnectionMode.AllSession)
                    {
                        if (webSock != null)
                        {
                            if (webSock.isConnected)
                            {
                                RPCFTLog.WriteLogFile("FT-Initiator :: WEBSOCK String :: Ready to read CMD.");
                                string json = string.Empty;
                                json = webSock.RecieveDataAsString(0);
                                RPCFTLog.WriteLogFileWSstring("string data : " + json);
                                // Stop commands arrive as the plain decimal text of the opcode
                                // value. Any other text is handled as JSON.
                                if (json == ((int)FTStringMsgType.StopFT).ToString())
                                {
                                    RPCFTLog.WriteLogFile("string data : " + json);
                                    RPCFTLog.WriteLogFile("Stop request From Host.");
                                    CloseFTWindow(true);
                                }
                                else if (json == ((int)FTStringMsgType.StopAllFT).ToString())
                                {
                                    RPCFTLog.WriteLogFile("string data : " + json);
                                    HostStopTransferClearTransfers();
                                    List<int> iTransferKeyList = new List<int>(App.stopFTDic.Keys);
                                    foreach (var iTransferKey in iTransferKeyList)
                                    {
                                        if (!App.GetstopFT(iTransferKey))
                                        {
                                            if (GetViewerToHost(iTransferKey) || GetHostToViewer(iTransferKey))
                                            {
                                                StopFileTransfer(iTransferKey);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    ReadStringWebSocketData(json);
                                }
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("websock not connected.");
                                break;
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("websock is null");
                            break;
                        }
                    }
                }
                catch (ThreadAbortException ex)
                {
                    RPCFTLog.WriteLogFile("ReceiveForStringChannel was forcefully closed");
                    break;
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception in ReceiveForStringChannel " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// A message that is not valid JSON is ignored. The deserialize exception is swallowed,
        /// leaving ReadData null, so nothing is dispatched.
        /// </summary>
        private void ReadStringWebSocketData(string json)
        {
            try
            {
                WebSockDataString ReadData = null;
                try
                {
                    ReadData = JsonConvert.DeserializeObject<WebSockDataString>(json);
                }
                catch (Exception exp) { }
                if (ReadData != null)
                {
                    // The protocol field selects starting or stopping a UDP link, and the con
                    // field says which connection. Unknown values are logged.
                    switch (ReadData.protocol)
                    {
                        case (int)FTStringMsgType.StartUDPTransfer:
                            StartUDPConnection(ReadData.information, ReadData.con);
                            break;
                        case (int)FTStringMsgType.StopUDPTransfer:
                            StopUdpConnection(ReadData.con); 
                            break;
                        default:
                            RPCFTLog.WriteLogFile("Unknown type in second conn ReadStringWebSocketData received.");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ReadStringWebSocketData : " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs the handshake in a fixed order: authentication, version exchange, then for file
        /// transfer the OS type, optional LAN request, UDP or start time, session id, initial path,
        /// name, and then the reader threads. Any exception starts InitiateReconnection on a new
        /// STA thread.
        /// </summary>
        private void ProtocolExchange(bool bViewerLaunch, bool bReconnection)
        {
            try
            {
                if (App.connType == (int)ConnectionMode.SuiteFT || App.connType == (int)ConnectionMode.AllSession)
                {
                    // Suite and AllSession modes use full authentication, except for the Helpdesk
                    // product or a viewer launch. Every other mode uses the viewer-launch
                    // authentication.
                    if (App.strProductname != "Helpdesk" && !bViewerLaunch)
                    {
                        Authentication(bReconnection);
                    }
                    else
                    {
                        AuthenticationForViewerLaunch();
                    }
                }
                else
                {
                    AuthenticationForViewerLaunch();
                }

                SendViewerVer_GetHostVer();
                if (App.ViewerModule == ModuleType.FileTransfer)
                {
                    SendViewer_OSType();
                    if (App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.TCP)
                    {
                        // Asks for a direct LAN link only on a websocket mode, when the host
                        // supports dynamic client/server and both ends are on the same network.
                        if (VersionCheckForDynamicClientServerSupport() && IsViewerAndHostSameNetwork())
                        {
                            SendLanConnectionRequest();
                        }
                    }

                    if (App.bSupportMultipleFT && bReconnection)
                    {
                        // On a reconnection with multiple transfers, the viewer dictionary is
                        // cleared before the channels are rebuilt.
                        ClearViewerMainClassDic();
                    }

                    if (App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.TCP || App.connType == (int)ConnectionMode.LANTCPWS)
                    {
                        // The best-proxy query runs only on a first connection.
                        if(!bReconnection && VersionCheckForDynamicBestProxySupport())
                        {
                            GetLocalRemoteBestProxy();
                        }
                        // A UDP-capable host gets the local pair information sent. Otherwise the
                        // session start time is triggered directly.
                        if (VersionCheckForUdpSupport())
                        {
                            StartSendUDPLocalPairInfoThread();
                        }
                        else
                        {
                            TriggerUpdateSessionStartTimeEvent();
                        }
                    }

                    if (VersionCheckForSessionId() >= 0 && App.strProductname != "Helpdesk")
                    {
                        SendFTLogSessionID();
                    }

                    // Restores the last remote folder saved for this host MAC. The folder is
                    // opened only when the host version is at least 1, the folder is neither empty
                    // nor Computer, and the host acknowledges the path. Otherwise the remote pane
                    // shows the computer root.
                    if (!bReconnection)//for reconnection no need to send initial path
                    {
                        IniFileForUnicode IniFileForUnicode = new IniFileForUnicode("HostDesc.ini");
                        string RemoteFolder = IniFileForUnicode.ReadUnicodeData("FTRemotePath", App.hostMacID);
                        bool isSendpath = false;
                        if (App.m_iFTHostVersion >= 1)
                        {
                            RPCFTLog.WriteLogFile("RemPath ProtocolExchange : " + RemoteFolder);
                            if ((!RemoteFolder.Equals("Computer")) && (!string.IsNullOrEmpty(RemoteFolder)) && SendInitialPath(RemoteFolder))
                            {
                                isSendpath = true;
                            }
                        }
                        if (isSendpath)
                        {
                            PopulateComputerRemotePath(false);
                            PopulateRemoteFolders(RemoteFolder, true, true);
                        }
                        else
                        {
                            PopulateComputerRemotePath(true);
                        }
                    }

                    SendViewerName();

                    // A reconnection with multiple transfers rebuilds its sockets. Otherwise a
                    // websocket session may start the second TCP engine.
                    if (App.bSupportMultipleFT && bReconnection)
                    {
                        InitiateReconnectionForMultipleSocketConnection();
                    }
                    else
                    {
                        if (App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.TCP)
                        {
                            // Dual engine call
                            if (VersionCheckForDualEngine() >= 0 && Flag_NeedWebSock2)
                            {
                                // The confirmation byte is sent and the second connection started
                                // only when connection 2 is not already up, so a repeat handshake
                                // does not open it twice.
                                if (!SocketCommunication.GetInstance.checkIfConnectedForCon2())
                                {
                                    RPCFTLog.WriteLogFile("Start Dual Engine : Start Connection");
                                    byte[] dualEngineSupport = new byte[1];
                                    dualEngineSupport[0] = (byte)DatachannelByteType.FtDualengineviewerConfirmation;
                                    SocketCommunication.GetInstance.Send(dualEngineSupport, 1, 0);
                                    StartParallel_SecTCPConnection();
                                }
                            }
                        }
                    }

                    if (App.connType == (int)ConnectionMode.AllSession || App.connType == (int)ConnectionMode.TCP)
                    {
                        // Marks channel 0 as free. Any running dummy thread is aborted before a
                        // new one starts, so only one runs per transport.
                        App.IsWebSocketFreeDic[0] = true;
                        if (WebSockDummyThread != null && WebSockDummyThread.IsAlive)
                        {
                            WebSockDummyThread.Abort();
                        }
                        WebSockDummyThread = new Thread(new ThreadStart(DummyThreadForWebsocket1));
                        WebSockDummyThread.SetApartmentState(ApartmentState.STA);
                        WebSockDummyThread.Start();
                    }
                    else if (App.connType == (int)ConnectionMode.LAN || App.connType == (int)ConnectionMode.SuiteFT)
                    {
                        App.IsWebSocketFreeDic[0] = true;
                        if (LanSockDummyThread != null && LanSockDummyThread.IsAlive)
                        {
                            LanSockDummyThread.Abort();
                        }
                        LanSockDummyThread = new Thread(new ThreadStart(DummyThreadForLAN1));
                        LanSockDummyThread.SetApartmentState(ApartmentState.STA);
                        LanSockDummyThread.Start();
                    }

                    // Two transfer keys, or eight with multiple-transfer support, are marked
                    // resumable.
                    List<int> iKeyListForResume = new List<int> { (int)TransferKeys.ViewerToHost, (int)TransferKeys.HostToViewer };
                    if (App.bSupportMultipleFT)
                    {
                        iKeyListForResume.AddRange(new List<int> { (int)TransferKeys.ViewerToHost2, (int)TransferKeys.HostToViewer2, (int)TransferKeys.ViewerToHost3, (int)TransferKeys.HostToViewer3, (int)TransferKeys.ViewerToHost4, (int)TransferKeys.HostToViewer4 });
                    }
                    foreach (int iKey in iKeyListForResume)
                    {
                        SetResumeTransfer(iKey, true);
                    }
                    // Clears the flag that StartConnection set after LAN setup, because the
                    // handshake has now finished.
                    IsLanConnectionFailedSwitchtoTCP = false;
                    RPCFTLog.WriteLogFile("Resume True");
                }
                else if (App.ViewerModule == ModuleType.CommandLine)
                {
                    StartCommandLineViewer();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Reconnection runs on its own STA thread, so this call can unwind at once. A
                    // failure to start that thread is swallowed.
                    Thread InitiateReconnectionThread = new Thread(delegate ()
                    {
                        InitiateReconnection("ProtocolExchange", 0, ex.ToString());
                    });
                    InitiateReconnectionThread.SetApartmentState(ApartmentState.STA);
                    InitiateReconnectionThread.Start();
                }
                catch (Exception exp)
                {

                }
            }
        }

        /// <summary>
        /// This runs only for hosts above the version limits (7.6.11, or 7.6.4 for a Mac host,
        /// compared part by part) or with host OS type "6" or "4".
        /// Viewer version 15 is sent as a 4-byte int after the opcode, and the host replies with
        /// its own 4-byte version. If that exchange throws, m_iFTHostVersion keeps its previous
        /// value.
        /// </summary>
        private void SendViewerVer_GetHostVer()
        {
            // The version strings are parsed outside the try, so an unparseable host version
            // throws up to ProtocolExchange and starts a reconnection.
            if ((!App.ISHostMAC && new Version(App.hostVersion) > new Version("7.6.11")) || (App.ISHostMAC && new Version(App.hostVersion) > new Version("7.6.4")) || (App.hostOsType == "6") || (App.hostOsType == "4"))
            {
                RPCFTLog.WriteLogFile("FT-Initiator : Viewer Version : [" + 15 + "]");
                try
                {
                    byte[] request = new byte[1];
                    request[0] = (byte)DatachannelByteType.FtViewerVersionRequest;
                    SocketCommunication.GetInstance.Send(request, 1, 0);

                    // The viewer version 15 goes out as four bytes in the machine's byte order,
                    // and the reply is read back with the same BitConverter order.
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(15), 4, 0);
                    byte[] bArray = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref bArray, 4, 0);

                    App.m_iFTHostVersion = BitConverter.ToInt32(bArray, 0);
                }
                catch (SocketException e)
                {
                    RPCFTLog.WriteLogFile("FT-Initiator : SocketException SendViewerVer_GetHostVer : " + e);
                }
                catch (Exception e)
                {
                    RPCFTLog.WriteLogFile("FT-Initiator : Exception SendViewerVer_GetHostVer : " + e);
                }
                RPCFTLog.WriteLogFile("FT-Initiator : Host Version : [" + App.m_iFTHostVersion + "]");
            }
            else
            {
                RPCFTLog.WriteLogFile("FT-Initiator : Host CalvaBex Version : [" + 15 + "] is Old, Stoped new features");
            }
        }

        /// <summary>
        /// The version threshold is 7.6.21, or 7.6.15 for a Mac host. Hosts at or above it, the
        /// Helpdesk product, and host OS types 6 or 4 exchange a one-byte OS type after the opcode.
        /// </summary>
        private void SendViewer_OSType()
        {
            try
            {
                Version hostJALVERAReceivedVersion = new Version("7.6.21");
                Version hostversion = new Version(App.hostVersion);
                if (App.ISHostMAC)
                {
                    hostJALVERAReceivedVersion = new Version("7.6.15");
                }

                int comparevalue = hostversion.CompareTo(hostJALVERAReceivedVersion);
                RPCFTLog.WriteLogFile("Sent OS type " + hostversion + " " + hostJALVERAReceivedVersion);

                if ((comparevalue >= 0) || (App.strProductname == "Helpdesk") || (App.hostOsType == "6") || (App.hostOsType == "4"))
                {
                    byte[] hostosType = new byte[1];
                    hostosType[0] = (byte)DatachannelByteType.FtViewerHostos;
                    SocketCommunication.GetInstance.Send(hostosType, 1, 0);
                    // The field is converted to four bytes, but only the first is sent. On a
                    // little-endian machine that is the low-order byte.
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(JALVERA_FT_V_OSTYPE), 1, 0);
                    RPCFTLog.WriteLogFile("Sent OS type");
                    byte[] hostosbytearry = new byte[1];
                    SocketCommunication.GetInstance.Receive(ref hostosbytearry, 1, 0);
                    // Stored so SendFTLogSessionID can decide whether to byte-swap the length the
                    // host sends.
                    JALVERA_FT_H_OSTYPE = hostosbytearry[0];
                    RPCFTLog.WriteLogFile("OS type Received : " + JALVERA_FT_H_OSTYPE);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("FT-Initiator : Exception SendViewer_OSType : " + e);
            }
        }

        /// <summary>
        /// Does anything only in TCP or LAN mode. Exceptions are not caught here, so a socket
        /// failure reaches ProtocolExchange and starts a reconnection.
        /// </summary>
        private void SendFTLogSessionID()
        {
            if ((App.connType == (int)ConnectionMode.TCP) || (App.connType == (int)ConnectionMode.LAN))
            {
                byte[] request = new byte[1];
                request[0] = (byte)DatachannelByteType.FtSessionId;
                SocketCommunication.GetInstance.Send(request, 1, 0);
                RPCFTLog.WriteLogFile("Sent Session Id Protocol");

                string SessionId = string.Empty;
                int iLen = 0;
                byte[] bArray = new byte[4];
                SocketCommunication.GetInstance.Receive(ref bArray, 4, 0);
                iLen = BitConverter.ToInt32(bArray, 0);
                // The 4-byte length is byte-swapped for every host OS type except 7, and used as
                // read only for type 7.
                if (JALVERA_FT_H_OSTYPE != 7)
                {
                    iLen = SwapInt32(iLen);
                }
                RPCFTLog.WriteLogFile("Receive Session Id Len: " + iLen);
                // A length of zero or below stores nothing and only logs that no id was sent.
                if (iLen > 0)
                {
                    using (System.IO.MemoryStream sessionStream = new System.IO.MemoryStream())
                    {
                        int remaining = iLen;
                        while (remaining > 0)
                        {
                            // Reads in chunks of at most 4096 bytes. Example: a length of 10000
                            // reads 4096, 4096, then 1808.
                            int chunkLen = Math.Min(remaining, 4096);
                            byte[] bData = new byte[chunkLen];
                            SocketCommunication.GetInstance.Receive(ref bData, chunkLen, 0);
                            sessionStream.Write(bData, 0, chunkLen);
                            remaining -= chunkLen;
                        }
                        SessionId = Encoding.UTF8.GetString(sessionStream.ToArray());
                    }
                    RPCFTLog.WriteLogFile("Receive Session Id: " + SessionId);
                    var INIISecurity = new IniFile("JALVERASettings.ini");
                    // The UTF-8 id is saved under the host MAC section of the settings file.
                    INIISecurity.Write("FTSessionID", SessionId, App.hostMacID);
                }
                else
                {
                    RPCFTLog.WriteLogFile("Receive Session Id: { Host didn't send the Session ID } ");
                }
            }
        }

        /// <summary>
        /// Enables the remote Home, Up and New Folder buttons and disables Delete, then sends the
        /// opcode, a 4-byte length and the UTF-8 path. It returns true only when the host's 4-byte
        /// reply equals the initial-path ack value. Example: a 7-byte path is sent with the length
        /// 7.
        /// </summary>
        private bool SendInitialPath(string sPath)
        {
            try
            {

                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    RemoteHome.IsEnabled = true;
                    RemoteHome.Opacity = 1.0;
                    RemoteFolderUp.IsEnabled = true;
                    RemoteFolderUp.Opacity = 1.0;
                    RightTopPanelCreateNewFolderBtn.IsEnabled = true;
                    RightTopPanelCreateNewFolderBtn.Opacity = 1.0;
                    RightTopPanelDeleteBtn.IsEnabled = false;
                    RightTopPanelDeleteBtn.Opacity = 0.5;
                }));
                byte[] request = new byte[1];
                request[0] = (byte)DatachannelByteType.FtInitialPath;
                RPCFTLog.WriteLogFile("JALVERA_FT_SEND_INITIALPATH : " + ((byte)DatachannelByteType.FtInitialPath));
                try
                {
                    byte[] sByte = Encoding.UTF8.GetBytes(sPath);
                    byte[] iLen = BitConverter.GetBytes(sByte.Length);
                    SocketCommunication.GetInstance.Send(request, 1, 0);
                    SocketCommunication.GetInstance.Send(iLen, 4, 0);
                    SocketCommunication.GetInstance.Send(sByte, sByte.Length, 0);
                }
                catch (Exception e)
                {
                    RPCFTLog.WriteLogFile("FT-Initiator : Exception SendInitialPath : " + e);
                }
                byte[] bArray = new byte[4];
                SocketCommunication.GetInstance.Receive(ref bArray, 4, 0);
                int response = BitConverter.ToInt32(bArray, 0);

                RPCFTLog.WriteLogFile("JALVERA_FT_SEND_INITIALPATH Ack : " + response);

                if (response == (int)DatachannelByteType.FtInitialPathAck)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exc)
            {
                RPCFTLog.WriteLogFile("E @ SendInitialPath : [" + exc.ToString() + "]");
                return false;
            }
        }
    }
    #endregion
}

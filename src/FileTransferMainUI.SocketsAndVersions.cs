/*
 * Sets up the transfer channels to the remote host, keeps them alive, and uses the host's reported
 * version and OS type to decide which protocol features are allowed.
 * InitializeClientSocketForWebSocket opens the main websocket and stores the second URL that
 * StartParallel_SecTCPConnection later uses, so it must run first. Each opener polls a connected
 * flag while a one-shot 20-second timer can set a failure flag that ends the wait.
 * WaitForUdpConnection brings up UDP channels 0 and 1 in the same polling style, registers each
 * live socket with the SocketCommunication singleton and sets per-channel flags in App
 * dictionaries keyed by connection index. Background threads send a one-byte keepalive every 20
 * seconds while a channel is marked free, and the VersionCheck methods return CompareTo signs or
 * booleans that gate features.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using WebSocketClient;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using ObbeZa;
using GongSolutions.Wpf.DragDrop;
using ObbeZa.Properties;
using System.Management;
using System.Runtime.CompilerServices;
using System.Printing;
using System.Security.Cryptography.X509Certificates;
using Spire.Pdf;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms.VisualStyles;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Security.Cryptography;
using System.Windows.Controls.Primitives;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using IDropTarget = GongSolutions.Wpf.DragDrop.IDropTarget;
using System.Net.Sockets;
using System.Drawing.Printing;
using Size = System.Drawing.Size;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Brings up UDP channel con, which is 0 or 1; any other value does nothing. It starts the
        /// UDP connect, tells the host over the websocket with a protocol 139 message carrying con,
        /// then polls until the socket connects, reports failure or times out. The calling thread
        /// is blocked for up to 65 seconds of polling, plus a 60-second pause before a retry.
        /// Exceptions are logged and swallowed.
        /// </summary>
        private void WaitForUdpConnection(int con = 0)
        {
            try
            {
                int channelType = 0;
                // Channel type 0 selects the index whose transfer-direction flags decide, after a
                // successful connect, which switch flag is set.
                int index = GetIndexWithChannel(channelType);

                if (con == 0)
                {
                    // Counts consecutive attempts on channel 0. The count is reset to 0 only on
                    // success, and the failure path stops resending once it reaches 5.
                    updconnectionretry = updconnectionretry + 1;
                    // The UDP connect is started before the 139 message goes out over webSock. If
                    // webSock is null, the send throws into the outer catch after the connect has
                    // already begun.
                    udpsocket.ConnectToHostUDP();
                    WebSockDataString udpConnectedMessage = new WebSockDataString();
                    udpConnectedMessage.protocol = 139;
                    udpConnectedMessage.con = 0;
                    string sentdata1 = JsonConvert.SerializeObject(udpConnectedMessage);
                    webSock.SendData(sentdata1);
                    RPCFTLog.WriteLogFile("sent 139 at WaitForUdpConnection : " + con + "");

                    // Polls every 100 ms, and 650 polls make 650 × 100 ms = 65 seconds before
                    // giving up. A reported failure ends the wait earlier.
                    int retry = 0;
                    while (!udpsocket.IsConnected)
                    {
                        if (udpsocket.IsConnectionFailed)
                        {
                            RPCFTLog.WriteLogFile("Udp Connect Failed at try : " + updconnectionretry + ", con : " + con + "");
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                        retry = retry + 1;
                        if (retry == 650)
                        {
                            RPCFTLog.WriteLogFile("Udp Connect TimeOut at try : " + updconnectionretry + ", con : " + con + "");
                            break;
                        }
                    }
                    // The state is checked again here because the loop also ends on failure or on
                    // timeout.
                    if (udpsocket.IsConnected)
                    {
                        RPCFTLog.WriteLogFile("UDP Connection Success");
                        this.updconnectionretry = 0;

                        // Makes the UDP socket the primary socket in SocketCommunication. Only
                        // channel 0 sets bSessionSwitchedToUDP and raises the session start time
                        // event.
                        SocketCommunication.GetInstance.SetSocketObject(udpsocket);
                        bSessionSwitchedToUDP = true;
                        TriggerUpdateSessionStartTimeEvent();

                        // With reconnection support, an active viewer-to-host or host-to-viewer
                        // transfer on this index gets a one-shot switch flag that SwichToUdpCheck
                        // consumes, and an idle index goes straight to IsUdpConnection. Without
                        // that support, an index with a transfer in either direction gets neither
                        // flag.
                        App.IsEnableUdpConnectionDic[con] = true;
                        if (VersionCheckForUDPReconnectionSupport())
                        {
                            if (GetViewerToHost(index))
                            {
                                App.V2HSwitchToUdpDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> V2HSwitchToUdp");
                            }
                            else if (GetHostToViewer(index))
                            {
                                App.H2VSwitchToUdpDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> H2VSwitchToUdp");
                            }
                            else
                            {
                                App.IsUdpConnectionDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> IsUdpConnection");
                            }
                        }
                        else if (!GetViewerToHost(index) && !GetHostToViewer(index))
                        {
                            App.IsUdpConnectionDic[con] = true;
                        }
                        // Marks the channel free so the keepalive thread started below is allowed
                        // to send on it.
                        App.IsUdpSocketFreeDic[con] = true;

                        // Any keepalive thread left from an earlier channel 0 connection is
                        // stopped before the new one starts, so this path leaves one running per
                        // channel.
                        if (UDPDummyThread != null && UDPDummyThread.IsAlive)
                        {
                            UDPDummyThread.Abort();
                        }

                        // Channel 0's keepalive is bound to the literal 0, which equals con in
                        // this branch.
                        UDPDummyThread = new System.Threading.Thread(() => DummyThreadForUdpsocket(0));
                        UDPDummyThread.SetApartmentState(ApartmentState.STA);
                        UDPDummyThread.Start();

                        // The second UDP pair is requested from here only after channel 0 has
                        // connected, and only for host types and versions that pass
                        // VersionCheckForUdpDualEngine.
                        if (VersionCheckForUdpDualEngine())
                        {
                            RPCFTLog.WriteLogFile("Start Parallel UDP Socket");
                            SendUDPLocalPairInfo(1);
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("UDP Connection Failed : " + updconnectionretry);
                        // While the count is 1 through 4, the socket is closed, the thread sleeps
                        // 60 seconds and a fresh local pair is sent for channel 0. At count 5 only
                        // a log line is written, and the count stays at 5 until a later success
                        // resets it.
                        if (updconnectionretry < 5)
                        {
                            udpsocket.CloseConnection();
                            System.Threading.Thread.Sleep(60000);
                            SendUDPLocalPairInfo(0);
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("UDP Connection Failed after All Retries");
                        }
                    }
                }
                else if (con == 1)
                {
                    // Same flow for channel 1, with its own counter, udpsocket2, the second-socket
                    // registration and the Dual variants of the direction checks. It leaves
                    // bSessionSwitchedToUDP and the session start event untouched.
                    updsecondconnectionretry = updsecondconnectionretry + 1;
                    udpsocket2.ConnectToHostUDP();
                    WebSockDataString udpConnectedMessage = new WebSockDataString();
                    udpConnectedMessage.protocol = 139;
                    udpConnectedMessage.con = 1;
                    string sentdata1 = JsonConvert.SerializeObject(udpConnectedMessage);
                    webSock.SendData(sentdata1);
                    RPCFTLog.WriteLogFile("sent 139 at WaitForUdpConnection : " + con + "");

                    int retry = 0;
                    // Same 65-second limit as channel 0: 650 polls at 100 ms each.
                    while (!udpsocket2.IsConnected)
                    {
                        if (udpsocket2.IsConnectionFailed)
                        {
                            RPCFTLog.WriteLogFile("Udp Connect Failed at try : " + updsecondconnectionretry + ", con : " + con + "");
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                        retry = retry + 1;
                        if (retry == 650)
                        {
                            RPCFTLog.WriteLogFile("Udp Connect TimeOut at try : " + updsecondconnectionretry + ", con : " + con + "");
                            break;
                        }
                    }
                    if (udpsocket2.IsConnected)
                    {
                        RPCFTLog.WriteLogFile("UDP Connection 2 Success");
                        this.updsecondconnectionretry = 0;

                        // SetSocketSecondObject keeps channel 1 alongside the primary socket
                        // rather than replacing it.
                        SocketCommunication.GetInstance.SetSocketSecondObject(udpsocket2);
                        App.IsEnableUdpConnectionDic[con] = true;
                        if (VersionCheckForUDPReconnectionSupport())
                        {
                            if (GetViewerToHostDual(index))
                            {
                                App.V2HSwitchToUdpDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> V2HSwitchToUdp");
                            }
                            else if (GetHostToViewerDual(index))
                            {
                                App.H2VSwitchToUdpDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> H2VSwitchToUdp");
                            }
                            else
                            {
                                App.IsUdpConnectionDic[con] = true;
                                RPCFTLog.WriteLogFile(con + " -> IsUdpConnection");
                            }
                        }
                        else if (!GetViewerToHostDual(index) && !GetHostToViewerDual(index))
                        {
                            App.IsUdpConnectionDic[con] = true;
                        }
                        // As for channel 0, the channel is marked free before its keepalive
                        // starts.
                        App.IsUdpSocketFreeDic[con] = true;

                        if (UDPDummyThread2 != null && UDPDummyThread2.IsAlive)
                        {
                            UDPDummyThread2.Abort();
                        }

                        // The lambda captures con, which is 1 in this branch and is never
                        // reassigned, so the keepalive runs for channel 1.
                        UDPDummyThread2 = new System.Threading.Thread(() => DummyThreadForUdpsocket(con));
                        UDPDummyThread2.SetApartmentState(ApartmentState.STA);
                        UDPDummyThread2.Start();

                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("UDP Connection 2 Failed : " + updsecondconnectionretry);
                        // Retries channel 1 under the same limit of 5, sending the pair for
                        // channel 1 after the 60-second pause.
                        if (updsecondconnectionretry < 5)
                        {
                            udpsocket2.CloseConnection();
                            System.Threading.Thread.Sleep(60000);
                            SendUDPLocalPairInfo(1);
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("UDP Connection 2 Failed after All Retries");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ WaitForUdpConnection : " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the UDP link for con. Indexes 0 and 1 use this window's own sockets, any other
        /// index is forwarded to its entry in ViewerMainClassDic, and an index with no entry is
        /// ignored. Errors are logged.
        /// </summary>
        private void StopUdpConnection(int con)
        {
            try
            {
                if (con == 0)
                {
                    udpsocket.CloseConnection();
                }
                else if (con == 1)
                {
                    udpsocket2.CloseConnection();
                }
                else if (ViewerMainClassDic.ContainsKey(con))
                {
                    ViewerMainClassDic[con].StopUdpConnection();
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StopUdpConnection : " + ex.ToString());
            }
        }
        /// <summary>
        /// Consumes a one-shot switch flag for con by returning true and clearing that flag, so a
        /// repeat call returns false unless a flag is set again. The viewer-to-host flag is tested
        /// first. If both flags are set, only that one is cleared, and the next call returns true
        /// for the host-to-viewer flag.
        /// </summary>
        public bool SwichToUdpCheck(int con)
        {
            if (App.GetV2HSwitchToUdp(con))
            {
                App.V2HSwitchToUdpDic[con] = false;
                return true;
            }
            else if (App.GetH2VSwitchToUdp(con))
            {
                App.H2VSwitchToUdpDic[con] = false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// UDP keepalive for channel con. After a 20-second delay, and then every 20 seconds while
        /// App.IsFTUIOpen holds, it sends the single byte 171 over UDP, but only while the channel
        /// is marked free. While the channel is marked busy, it sends nothing.
        /// </summary>
        public void DummyThreadForUdpsocket(int con = 0)
        {
            try
            {
                Thread.Sleep(20000);

                while (App.IsFTUIOpen)
                {
                    try
                    {
                        if (App.GetIsUdpSocketFree(con))
                        {
                            // A dropped socket or any exception ends this thread.
                            // WaitForUdpConnection starts a new one on its next success.
                            if (SocketCommunication.GetInstance.CheckIfUdpSockConnected(con))
                            {
                                byte[] dummyData = new byte[1];
                                dummyData[0] = 171;
                                SocketCommunication.GetInstance.Send(dummyData, 1, con, true);
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile(con + " -> UdpSocket is disconnected so break");
                                break;
                            }
                        }
                        // When testing logs are on, the free flag is logged on every pass, whether
                        // or not a byte was sent.
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFileWSstring(con + " -> IsUdpSocketFree : " + App.GetIsUdpSocketFree(con));
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ DummyThreadForUdpsocket : " + ex.ToString());
                        break;
                    }
                    Thread.Sleep(20000);
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Waits 10 seconds, then reads bRecievedUDPResposnseFromHost once. If it is still false,
        /// the session start time event is raised. The thread is blocked for the full 10 seconds.
        /// </summary>
        private void CheckUDPHostResponse()
        {
            try
            {
                Thread.Sleep(10000);
                if (!(this.bRecievedUDPResposnseFromHost))
                {
                    TriggerUpdateSessionStartTimeEvent();
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CheckUDPHostResponse : " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns a random nine-digit number. Random.Next excludes its upper bound, so values run
        /// from 100000000 to 999999998. Nothing checks for repeats, so two calls can return the
        /// same value, and an exception gives 1.
        /// </summary>
        public static long GetCurrentHandle()
        {
            try
            {             
                return FileTransferMainUI.rand9.Next(100000000, 999999999);
            }
            catch (Exception ex)
            {
            }
            return 1;
        }

        //For Logout and Switch account
        public static int VersionCheckForlogOut()//7.6.37
        {
            // The version string is parsed before the OS test, so an unparsable App.hostVersion
            // makes System.Version throw even for hosts that would return 1, and nothing here
            // catches it. The result is the CompareTo sign: negative when the host is older than
            // 7.6.37, 0 when equal, positive when newer.
            System.Version minimumVersion = new System.Version("7.6.37");
            System.Version hostVersion = new System.Version(App.hostVersion);

            // ISHostMAC and types "2" and "6" pass with 1 at any version.
            if (App.ISHostMAC || App.hostOsType == "2" || App.hostOsType == "6")
            {
                return 1;
            }

            return hostVersion.CompareTo(minimumVersion);
        }

        /// <summary>
        /// Returns a CompareTo sign against 7.6.49, or against 7.6.34 when ISHostMAC is set or the
        /// type is "2". Type "4" returns 1, and a type "1" host whose stored OS version is too low
        /// returns -1 before any product version comparison.
        /// </summary>
        public int VersionCheckForUnicodeSupport()//7.6.37
        {
            System.Version minimumVersion = new System.Version("7.6.49");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.6.34");    //Mac
            }
            IniFile global = new IniFile("JALVERASettings.ini");
            if (App.hostOsType == "1")
            {
                // For type "1", the host OS version is read from the INI entry HostOSDetails under
                // App.hostMacID and split on dots. Only the first two parts are used, and a
                // non-numeric part makes Convert.ToInt32 throw with no catch here.
                string hostversion = global.Read("HostOSDetails", App.hostMacID);
                string[] vertokens = hostversion.Split('.');
                // Passes when the major part is above 5 and the version is not 6.0. For example,
                // "10.0" and "6.1" pass, while "6.0" and "5.1" return -1.
                if ((Convert.ToInt32(vertokens[0]) > 5) && (Convert.ToInt32(vertokens[0]) != 6 || Convert.ToInt32(vertokens[1]) > 0))
                {
                    RPCFTLog.WriteLogFile("HostOS  [" + hostversion + " ] " + vertokens[0] + " " + vertokens[1]);
                }
                else
                {
                    RPCFTLog.WriteLogFile("HostOS outside [" + hostversion + " ] " + vertokens[0] + " " + vertokens[1]);
                    return -1;
                }
            }
            else if(App.hostOsType == "4")
            {
                // Type "4" is accepted with no comparison. A type "1" host that passed the OS test
                // still goes through the comparison below.
                return 1;
            }

            return hostVersion.CompareTo(minimumVersion);
        }

        /// <summary>
        /// Same shape as VersionCheckForUnicodeSupport with its own thresholds: 7.6.63 by default,
        /// 4.6.0 for type "6", and 7.7.10 for ISHostMAC or type "2". Type "1" hosts must also pass
        /// the stored OS version test.
        /// </summary>
        public int VersionCheckForManyToOne()
        {
            System.Version minimumVersion = new System.Version("7.6.63");
            System.Version hostVersion = new System.Version(App.hostVersion);

            // Type "6" is tested first, so it wins over the ISHostMAC branch when both apply.
            if (App.hostOsType == "6")
            {
                minimumVersion = new System.Version("4.6.0");
            }
            else if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.7.10");
            }

            IniFile global = new IniFile("JALVERASettings.ini");
            if (App.hostOsType == "1")
            {
                string hostversion = global.Read("HostOSDetails", App.hostMacID);
                string[] vertokens = hostversion.Split('.');
                // Same OS rule as in VersionCheckForUnicodeSupport: "6.0" returns -1 and "6.1"
                // continues to the comparison.
                if ((Convert.ToInt32(vertokens[0]) > 5) && (Convert.ToInt32(vertokens[0]) != 6 || Convert.ToInt32(vertokens[1]) > 0))
                {
                    RPCFTLog.WriteLogFile("HostOS  [" + hostversion + " ] " + vertokens[0] + " " + vertokens[1]);
                }
                else
                {
                    RPCFTLog.WriteLogFile("HostOS outside [" + hostversion + " ] " + vertokens[0] + " " + vertokens[1]);
                    return -1;
                }
            }

            return hostVersion.CompareTo(minimumVersion);
        }
        /// <summary>
        /// JALVERA_FT_H_OSTYPE 7 and host types "6" and "4" return 1 before the version string is
        /// parsed, so those hosts pass even with an unparsable version. Others compare against
        /// 7.6.24, or against 7.6.17 when ISHostMAC is set.
        /// </summary>
        public int VersionCheckForAckFix()
        {           
            if(JALVERA_FT_H_OSTYPE == 7 || App.hostOsType == "6" || App.hostOsType == "4")
            {
                return 1;
            }

            System.Version minimumVersion = new System.Version("7.6.24");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.ISHostMAC)
            {
                minimumVersion = new System.Version("7.6.17");    //Mac
            }

            return hostVersion.CompareTo(minimumVersion);
        }

        /// <summary>
        /// Compares against 7.6.44, or against 7.6.30 for ISHostMAC or type "2". Parts compare as
        /// numbers, so "7.6.9" is older than "7.6.30" (9 &lt; 30) and gives -1.
        /// </summary>
        public int VersionCheckForAllowDeny()
        {
            System.Version minimumVersion = new System.Version("7.6.44");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.6.30");
            }
            // The comparison runs once for the log line and once for the result, and both give the
            // same value.
            RPCFTLog.WriteLogFile("Host Type " + App.ISHostMAC.ToString() + App.hostOsType + "result" + hostVersion.CompareTo(minimumVersion).ToString());
            return hostVersion.CompareTo(minimumVersion);
        }

        /// <summary>
        /// Thresholds are chosen by type in this order: "6" gets 4.6.0, then ISHostMAC or "2" gets
        /// 7.6.31, then "4" gets 1.0.5, and anything else gets 7.6.45. A type "6" host that also
        /// has ISHostMAC therefore uses 4.6.0.
        /// </summary>
        public int VersionCheckForSessionId()
        {
            System.Version minimumVersion = new System.Version("7.6.45");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.hostOsType == "6")
            {
                minimumVersion = new System.Version("4.6.0");
            }
            else if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.6.31");    //Mac
            }
            else if (App.hostOsType == "4")
            {
                minimumVersion = new System.Version("1.0.5");    //Linux
            }
            return hostVersion.CompareTo(minimumVersion);
        }
        /// <summary>
        /// Compares against 7.6.48, or against 7.6.33 for ISHostMAC or type "2".
        /// </summary>
        public int VersionCheckForLanValidation()
        {
            System.Version minimumVersion = new System.Version("7.6.48");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.6.33");    //Mac

            }
            return hostVersion.CompareTo(minimumVersion);
        }
        /// <summary>
        /// Only ISHostMAC or type "2" hosts are compared, against 7.7.16. Every other host gets -1,
        /// so it reads as older.
        /// </summary>
        public int VersionCheckForRemoveEncryption()
        {
            if (App.ISHostMAC || App.hostOsType == "2")
            {
                System.Version hostVersion = new System.Version(App.hostVersion);
                System.Version minimumVersion = new System.Version("7.7.16");
                return hostVersion.CompareTo(minimumVersion);
            }

            return -1;
        }
        
        /// <summary>
        /// JALVERA_FT_H_OSTYPE 7 and type "6" return 1 without parsing. Others compare with 7.6.33,
        /// or with 7.6.25 for ISHostMAC or type "2".
        /// </summary>
        public int VersionCheckForDualEngine()
        {
            if(JALVERA_FT_H_OSTYPE == 7 || App.hostOsType == "6")
            {
                return 1;
            }

            System.Version minimumVersion = new System.Version("7.6.33");
            System.Version hostVersion = new System.Version(App.hostVersion);

            if (App.ISHostMAC || App.hostOsType == "2")
            {
                minimumVersion = new System.Version("7.6.25");    //Mac
            }

            return hostVersion.CompareTo(minimumVersion);
        }

        /// <summary>
        /// The order of the tests matters. A big-chunk host gets -1 first, so the type "2" rule at
        /// version 8 or more returns 1 only for versions 8 through 10, since 11 and up are
        /// big-chunk. For example, type "2" with m_iFTHostVersion 9 gives 1, and with 12 gives -1.
        /// </summary>
        public int VersionCheckForAckAfter25Chunk()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return -1;
            }

            if (App.hostOsType == "2" && App.m_iFTHostVersion >= 8)
            {
                return 1;
            }

            // ISHostMAC or JALVERA_FT_H_OSTYPE 7 get -1 here. Only JALVERA_FT_H_OSTYPE 1 reaches
            // the string comparison with 7.6.45.
            if (App.ISHostMAC || JALVERA_FT_H_OSTYPE == 7)
            {
                return -1;
            }

            if (JALVERA_FT_H_OSTYPE == 1)
            {
                System.Version minimumVersion = new System.Version("7.6.45");
                System.Version hostVersion = new System.Version(App.hostVersion);

                return hostVersion.CompareTo(minimumVersion);
            }
            return -1;
        }

        /// <summary>
        /// Type "1" hosts are decided by m_iFTHostVersion alone. Big-chunk hosts (8 and up) return
        /// -1 first, so versions 5 through 7 return 1 and versions below 5 return -1. Every other
        /// type defers to VersionCheckForAckAfter25Chunk.
        /// </summary>
        public int VersionCheckForAckAfter25ChunkForV2HResume()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return -1;
            }

            if (App.hostOsType == "1")
            {
                if (App.m_iFTHostVersion >= 5)
                {
                    return 1;
                }
            }
            else
            {
                return VersionCheckForAckAfter25Chunk();
            }
            return -1;
        }

        /// <summary>
        /// Big chunks need type "1" at m_iFTHostVersion 8 or more, or type "2" at 11 or more. Other
        /// types get false.
        /// </summary>
        public bool VersionCheckForBigChunkTransfer()
        {
            if (App.hostOsType == "1" && App.m_iFTHostVersion >= 8)
            {
                return true;
            }
            else if (App.hostOsType == "2" && App.m_iFTHostVersion >= 11)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 614400 is 600 × 1024 and 51200 is 50 × 1024, so big-chunk hosts get a buffer twelve
        /// times larger.
        /// </summary>
        public int GetBufferSize()
        {
            if (VersionCheckForBigChunkTransfer())
            {
                return 614400;
            }
            return 51200;
        }

        public bool VersionCheckForOptimizedDeleteSupport()
        {
            // Compared part by part, so "8.0.0" passes like "7.6.63", and "7.6.9" does not.
            System.Version hostVersion = new System.Version(App.hostVersion.Trim());

            // Only type "1" hosts can return true. The version is trimmed of surrounding
            // whitespace before parsing.
            if (App.hostOsType == "1" && hostVersion >= new System.Version("7.6.63"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Type "4" passes at any version. Types "1" and "6" need m_iFTHostVersion 2 or more, and
        /// type "2" needs 6 or more.
        /// </summary>
        private bool VersionCheckForListJson()
        {
            if ((App.m_iFTHostVersion >= 2 && App.hostOsType == "1") || (App.m_iFTHostVersion >= 6 && App.hostOsType == "2") || (App.m_iFTHostVersion >= 2 && App.hostOsType == "6") || App.hostOsType == "4")
            {
                return true;
            }
            return false;
        }

        #region Connection
        /// <summary>
        /// Three gates apply in order: a 64-bit process, a General Settings value disable_ftp2p
        /// other than "1", and a minimum m_iFTHostVersion per type (5 for "1", 8 for "2", 3 for
        /// "6"). Other types get false.
        /// </summary>
        public bool VersionCheckForUdpSupport()
        {
            if (Environment.Is64BitProcess)
            {
                IniFile sIniFile = new IniFile("JALVERASettings.ini");
                string disable_ftp2p = sIniFile.Read("disable_ftp2p", "General Settings");
                if (disable_ftp2p != "1")
                {
                    if (App.hostOsType == "1" && App.m_iFTHostVersion >= 5)
                    {
                        return true;
                    }
                    else if (App.hostOsType == "2" && App.m_iFTHostVersion >= 8)
                    {
                        return true;
                    }
                    else if (App.hostOsType == "6" && App.m_iFTHostVersion >= 3)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same per-type minimums as VersionCheckForUdpSupport but ignores disable_ftp2p,
        /// so it can be true while that setting is "1".
        /// </summary>
        public bool VersionCheckForUdpDualEngine()
        {
            if (Environment.Is64BitProcess)
            {
                if (App.hostOsType == "1" && App.m_iFTHostVersion >= 5)
                {
                    return true;
                }
                else if (App.hostOsType == "2" && App.m_iFTHostVersion >= 8)
                {
                    return true;
                }
                else if (App.hostOsType == "6" && App.m_iFTHostVersion >= 3)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Minimums for 64-bit processes are: "1" at 5, "2" at 10, "4" at 2, and "6" at 3. Type "4"
        /// appears here but not in VersionCheckForUdpSupport.
        /// </summary>
        public bool VersionCheckForUDPReconnectionSupport()
        {
            if (Environment.Is64BitProcess)
            {
                if (App.hostOsType == "1" && App.m_iFTHostVersion >= 5)
                {
                    return true;
                }
                else if ((App.hostOsType == "2" && App.m_iFTHostVersion >= 10))
                {
                    return true;
                }
                else if (App.hostOsType == "4" && App.m_iFTHostVersion >= 2)
                {
                    return true;
                }
                else if (App.hostOsType == "6" && App.m_iFTHostVersion >= 3)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Multiple Diff MachineTransfer
        /// <summary>
        /// Type "2" uses 7.7.29 whether or not Attended is "1". For the second product name, the
        /// thresholds are 7.6.79 for type "1" and 7.7.30 for type "2". Host types other than "1"
        /// and "2" get false.
        /// </summary>
        public bool VersionCheckForMultipleTransferSupport()
        {
            try
            {
                // The version is compared part by part as in VersionCheckForOptimizedDeleteSupport.
                // An unparsable version lands in the catch and gives false.
                System.Version hostVersion = new System.Version(App.hostVersion.Trim());
                if (App.strProductname == "JALVERA")
                {
                    IniFile global = new IniFile("JALVERASettings.ini");
                    // Attended is read from the INI for this host's ID, and only for the first
                    // product name.
                    string strAttended = global.Read("Attended", App.hostMacID);

                    // For product "JALVERA", an Attended flag of "1" for this host raises the type "1"
                    // threshold from 7.6.77 to 7.6.78. Any product name other than "JALVERA" or "Helpdesk"
                    // gets false.
                    if (strAttended == "1")
                    {
                        if ((App.hostOsType == "1" && hostVersion >= new System.Version("7.6.78"))
                            || (App.hostOsType == "2" && hostVersion >= new System.Version("7.7.29"))
                            )
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if ((App.hostOsType == "1" && hostVersion >= new System.Version("7.6.77"))
                            || (App.hostOsType == "2" && hostVersion >= new System.Version("7.7.29"))
                            )
                        {
                            return true;
                        }
                    }
                }
                else if (App.strProductname == "Helpdesk")
                {
                    if ((App.hostOsType == "1" && hostVersion >= new System.Version("7.6.79"))
                        || (App.hostOsType == "2" && hostVersion >= new System.Version("7.7.30"))
                        )
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ VersionCheckForMultipleTransferSupport : " + ex.ToString());
            }
            return false;
        }
        #endregion


        /// <summary>
        /// Only type "1" hosts below m_iFTHostVersion 9 get false. Every other type gets true at
        /// any version.
        /// </summary>
        public bool VersionCheckForMultipleFTConnectionIDChange()
        {
            if (App.hostOsType == "1" && App.m_iFTHostVersion < 9)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same thresholds as VersionCheckForBigChunkTransfer: type "1" at 8 and type "2" at 11.
        /// </summary>
        public bool VersionCheckForSupportJsonEnum()
        {
            if (App.hostOsType == "1" && App.m_iFTHostVersion >= 8)
            {
                return true;
            }
            else if (App.hostOsType == "2" && App.m_iFTHostVersion >= 11)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Type "2" passes at any version, type "1" needs 8 or more, and other types get false.
        /// </summary>
        public bool VersionCheckForPortNumberMultipleLanConnection()
        {
            if (App.hostOsType == "1" && App.m_iFTHostVersion >= 8)
            {
                return true;
            }
            else if (App.hostOsType == "2")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The INI is read on every call. A disable_ftlan value of "1" turns the feature off and is
        /// logged; otherwise only type "1" hosts at m_iFTHostVersion 9 or more get true.
        /// </summary>
        public bool VersionCheckForDynamicClientServerSupport()
        {
            IniFile sIniFile = new IniFile("JALVERASettings.ini");
            string disable_ftlan = sIniFile.Read("disable_ftlan", "General Settings");
            if (disable_ftlan != "1")
            {
                if (App.hostOsType == "1" && App.m_iFTHostVersion >= 9)
                {
                    return true;
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("disable_ftlan : " + disable_ftlan);
            }

            return false;
        }

        /// <summary>
        /// Type "1" at version 9 or more passes. Unlike VersionCheckForDynamicClientServerSupport,
        /// no INI setting is consulted.
        /// </summary>
        public bool VersionCheckForDynamicBestProxySupport()
        {
          if (App.hostOsType == "1" && App.m_iFTHostVersion >= 9)
            {
                return true;
            }
            return false;
        } 
        /// <summary>
        /// Opens or reuses the main websocket and blocks, polling every 150 ms, until it connects
        /// or the 20-second timer sets WSFailed. Suitelaunch picks connType 4 instead of 2 on both
        /// the no-proxy path and the success path. The method also builds strUrl2 for
        /// StartParallel_SecTCPConnection. Exceptions are logged, not rethrown.
        /// </summary>
        public void InitializeClientSocketForWebSocket(bool Suitelaunch = false)
        {
            try
            {

                // Both flags are reset first so that a result from an earlier call neither ends
                // this wait nor misleads TimeOutForWS.
                IsWSConnSuccess = false;
                WSFailed = false;

                if (!Suitelaunch)
                {
                    App.suiteLaunch = false;
                }

                // With no proxy, no connection is attempted. connType still becomes 4 or 2, and
                // the attempt is marked failed before returning.
                if (App.proxy == string.Empty)
                {
                    if (Suitelaunch)
                        App.connType = 4;
                    else
                        App.connType = 2;

                    WSFailed = true;
                    return;
                }

                // No token owner is sent when App.proxyTopic equals App.hostdesc, or when
                // OwnerTopicID is empty or equals App.proxyTopic. Otherwise OwnerTopicID is passed
                // as the token owner.
                string strUrl = string.Empty;
                string ownerTopic = string.Empty;
                bool isheldesk = false;
                if (App.strProductname == "Helpdesk")
                    isheldesk = true;
                else
                    isheldesk = false;

                //Check for owner Topic ID
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    ownerTopic = string.Empty;
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    ownerTopic = string.Empty;
                }
                else
                {
                    ownerTopic = OwnerTopicID;                    
                }

                //WSS url generation
                strUrl = GetViewerWebsocketUrl(isheldesk, App.proxyTopic,ownerTopic,"");
                // strUrl2 is a field. It differs from strUrl only by the "2" suffix on the
                // connection id and is kept for StartParallel_SecTCPConnection.
                strUrl2 = GetViewerWebsocketUrl(isheldesk, App.proxyTopic,ownerTopic,"2");

                // The regex replaces the token value, up to the next "&", with "***" so the token
                // is not written to the log.
                RPCFTLog.WriteLogFile("wss url 1 :[" + Regex.Replace(strUrl, "token=[^&]*", "token=***") + "]");
                RPCFTLog.WriteLogFile("wss url 2 :[" + Regex.Replace(strUrl2, "token=[^&]*", "token=***") + "]");

                IniFile ini = new IniFile("JALVERASettings.ini");
                // Proxy types "1" and "2" read host, port and credentials. An empty proxy IP
                // leaves strProxyUrl empty while the credentials are still passed to the client.
                string proxytype = ini.Read("proxytype", "Proxy Settings");
                string proxyipTemp, proxyportTemp, username, pass;
                proxyipTemp = proxyportTemp = username = pass = string.Empty;
                string strProxyUrl = string.Empty;
                if (proxytype == "1" || proxytype == "2")
                {
                    proxyipTemp = ini.Read("proxyip", "Proxy Settings");
                    proxyportTemp = ini.Read("proxyport", "Proxy Settings");
                    username = ini.Read("username", "Proxy Settings");
                    pass = ini.Read("password", "Proxy Settings");
                    if (!string.IsNullOrEmpty(proxyipTemp))
                    {
                        strProxyUrl = "http://" + proxyipTemp + ":" + proxyportTemp;
                    }
                }
                // A connected websocket is kept as it is. A missing or disconnected one is
                // replaced by a new client for strUrl.
                if (webSock == null)
                {
                    webSock = new JALVERAWebSocketClient(strUrl, strProxyUrl, username, pass, false, 0);
                    RPCFTLog.WriteLogFile("new websocket.");
                }
                else if (!webSock.isConnected)
                {
                    webSock = new JALVERAWebSocketClient(strUrl, strProxyUrl, username, pass, false, 0);
                    RPCFTLog.WriteLogFile("websocket reconnection.");
                }
                else
                {
                    RPCFTLog.WriteLogFile("old websocket connection.");
                }
                // One-shot timer: a 20000 ms due time with a period of -1, which disables repeats,
                // so TimeOutForWS runs once on a thread-pool thread.
                timerws = new System.Threading.Timer(TimeOutForWS, null, 20000, -1);

                // When an already connected socket is reused, this loop is skipped and success
                // follows at once.
                while (!webSock.isConnected)
                {
                    if (WSFailed)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(150);
                }

                // The outcome is read from WSFailed, not from the socket state.
                if (!WSFailed)
                {
                    IsWSConnSuccess = true;
                    // The grid change goes through Dispatcher.Invoke, which waits until the UI
                    // thread has applied it.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                    {
                        FTGrid.IsEnabled = true;
                        FTGrid.Opacity = 1;

                    });
                    RPCFTLog.WriteLogFile("Websocket connection established.");
                    // Registers the websocket in SocketCommunication's primary slot, the same slot
                    // WaitForUdpConnection later gives to UDP channel 0.
                    SocketCommunication.GetInstance.SetSocketObject(webSock);
                    if (Suitelaunch)
                        App.connType = 4;
                    else
                        App.connType = 2;

                    // These steps run for the viewer module only: log "Connected", start the main
                    // channel string thread and clear the status text.
                    if (App.ViewerModule == ModuleType.Viewer) // if viewer.
                    {
                        UpdateMultipleTransferLogsUI("Connected");
                        LaunchMainChannelStringThread();
                        UpdateConnectionStatus(string.Empty);
                    }
                    RPCFTLog.WriteLogFile("SuiteReconnect: false");
                    App.SuiteReconnect = false;
                    Connectionestablished = true;
                    // The disconnect handler is attached only after success, and
                    // webSock_onDisconnected detaches itself when it runs.
                    webSock.onDisconnected += new EventHandler(webSock_onDisconnected);
                    // For a viewer with connType 4, the previous session end time and the current
                    // start time are checked.
                    if (App.ViewerModule == ModuleType.Viewer)
                        if (App.connType == 4)
                            CheckPreviousEndSessionAndCurrentStartTime();
                }
                else
                {
                    // A failed suite launch writes no "Connection failed" entry. Both outcomes
                    // clear App.SuiteReconnect.
                    if (App.ViewerModule == ModuleType.Viewer)
                    {
                        if (!Suitelaunch)
                        {
                            UpdateMultipleTransferLogsUI("Connection failed");
                        }
                    }
                    RPCFTLog.WriteLogFile("SuiteReconnect : " + Suitelaunch + " - WS Failed");
                    App.SuiteReconnect = false;
                    Connectionestablished = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeClientSocketForWebSocket : " + ex.ToString());
            }
        }
       
        /// <summary>
        /// Builds the proxy connect URL. connid is appended directly after the escaped machine ID
        /// with no separator, so it becomes part of that value. For example, ID "ab" with conindex
        /// "2" gives "machine_id=ab_ft2", or "machine_id=ab_ftcl2" in command-line mode. Only the
        /// machine ID is escaped; username, token owner and token go in as given.
        /// </summary>
        public string GetViewerWebsocketUrl(bool isheldesk,string susername,string stokenowner ,string conindex)
        {
            string helpdesk = string.Empty;
            string helpdeskURL = "&helpdesk=yes";
            string token_ownerURL = string.Empty;
            string connid = string.Empty;
            string ping = string.Empty;

            if (isheldesk)
            {
                helpdesk = helpdeskURL;
            }

            string username = "username=" + susername;
            if (!string.IsNullOrEmpty(stokenowner))
            {
                token_ownerURL = "&token_owner=" + stokenowner;
            }
            connid = "_ft"+conindex;
            if (App.ViewerModule == ModuleType.CommandLine)
                connid = "_ftcl" + conindex;
            ping = "&ping=yes";
            string action = "&action=connect_to_host_machine";
            string machine_id = "&machine_id=" + Uri.EscapeDataString(App.connFromMacIdOrHostdesc);
            string auth = "&auth=true";
            string token = "&token=" + App.token;
            // Parameters appear in this order: username, optional token_owner, action, machine_id
            // with its suffix, ping, auth, optional helpdesk, and the token last.
            return String.Format("wss://" + App.proxy + "/proxy/connect?" + username + token_ownerURL + action + machine_id + connid + ping + auth + helpdesk + token);
        }
        /// <summary>
        /// Runs on the timer thread 20 seconds after InitializeClientSocketForWebSocket starts
        /// waiting. If IsWSConnSuccess is still false, it sets WSFailed to end that wait, logs a
        /// proxy ping, may start suite reconnection and closes the socket.
        /// </summary>
        private void TimeOutForWS(object state)
        {
            if (!IsWSConnSuccess)
            {
                RPCFTLog.WriteLogFile("WebSock Timeout");
                WSFailed = true;
                try
                {
                    bool status = App.PingHost(App.proxy);
                    RPCFTLog.WriteLogFile("TimeOutForWS Ping to Proxy : " + App.proxy + " is " + status);
                }
                catch (Exception ex)
                {
                }
                // The fallback to suite reconnection starts only for connType 2 outside a viewer
                // FT reconnection. IsViewerFTReconnection is cleared afterwards either way, so it
                // affects just one timeout.
                if (App.connType == 2 && !IsViewerFTReconnection)
                {
                    IsFirstConnectionShiftToSuiteFT = true;
                    SuiteReconnectionThread = new System.Threading.Thread(StartSuiteReconnection);
                    if (SuiteReconnectionThread != null)
                        SuiteReconnectionThread.Start();
                }
                IsViewerFTReconnection = false;
                try
                {
                    if (webSock != null)
                        webSock.CloseConnection();
                }
                catch (Exception ex)
                {
                }
            }
            else
                RPCFTLog.WriteLogFile("WebSock Connec Success : timeout check");
        }
        // The second websocket's own failure flag: the main connection's flags are already set
        // when this wait starts, so they cannot end it.
        private bool WS2Failed = false;

        /// <summary>
        /// Ends the second websocket's wait through WS2Failed and starts no fallback.
        /// </summary>
        private void TimeOutForWS_Con2(object state)
        {
            // A missing webSock2 is treated like one that has not connected.
            if (webSock2 == null || !webSock2.isConnected)
            {
                RPCFTLog.WriteLogFile("WebSock Timeout");
                // Setting WS2Failed breaks the polling loop in StartParallel_SecTCPConnection.
                WS2Failed = true;
                try
                {
                    if (webSock2 != null)
                        webSock2.CloseConnection();
                }
                catch (Exception ex)
                {
                }
            }
            else
                RPCFTLog.WriteLogFile("WebSock 2 Connection Success : timeout check");
        }

        /// <summary>
        /// Uses strUrl2, which InitializeClientSocketForWebSocket builds, so that method must have
        /// run first.
        /// </summary>
        public void StartParallel_SecTCPConnection()
        {
            // Opens or reuses the second websocket (client index 2), waits up to 20 seconds for it
            // and, on success, registers it as SocketCommunication's second socket. Exceptions are
            // logged with their message and thrown on to the caller.
            try
            {
                IniFile ini = new IniFile("JALVERASettings.ini");
                string proxytype = ini.Read("proxytype", "Proxy Settings");
                string strProxyUrl = string.Empty;
                string strusername = string.Empty;
                string strpassword = string.Empty;
                // Reads the same proxy settings as InitializeClientSocketForWebSocket, again from
                // the INI file.
                if (proxytype == "1" || proxytype == "2")
                {
                    string proxyip = ini.Read("proxyip", "Proxy Settings");
                    string proxyport = ini.Read("proxyport", "Proxy Settings");
                    strusername = ini.Read("username", "Proxy Settings");
                    strpassword = ini.Read("password", "Proxy Settings");
                    if (!(string.IsNullOrEmpty(proxyip)))
                    {
                        strProxyUrl = "http://" + proxyip + ":" + proxyport;
                    }
                }

                if (webSock2 == null)
                {
                    webSock2 = new JALVERAWebSocketClient(strUrl2, strProxyUrl, strusername, strpassword, false, 2);
                    RPCFTLog.WriteLogFile("new websocket 2.");
                }
                else if (!webSock2.isConnected)
                {
                    webSock2 = new JALVERAWebSocketClient(strUrl2, strProxyUrl, strusername, strpassword, false, 2);
                    RPCFTLog.WriteLogFile("websocket 2 reconnection.");
                }
                else
                {
                    RPCFTLog.WriteLogFile("old websocket 2 connection.");
                }

                RPCFTLog.WriteLogFile("Waiting for websocket 2 connection.");

                // Reset before the timer starts so a failure left from an earlier call does not
                // end this wait at once.
                WS2Failed = false;
                System.Threading.Timer timerws2 = new System.Threading.Timer(TimeOutForWS_Con2, null, 20000, -1);
                while (!webSock2.isConnected)
                {
                    if (WS2Failed)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(150);
                }
                // Disposed only here, so the timer stays referenced until the wait ends.
                timerws2.Dispose();
                if (!WS2Failed)
                {
                    // Success sets the same IsWSConnSuccess and Connectionestablished flags that
                    // the main connection uses.
                    IsWSConnSuccess = true;
                    RPCFTLog.WriteLogFile("Websocket 2 connection established.");
                    SocketCommunication.GetInstance.SetSecondSocketObject(webSock2);
                    Connectionestablished = true;
                    UpdateConnectionStatus(string.Empty);
                    // Shares webSock_onDisconnected with the main socket, so losing either socket
                    // closes both.
                    webSock2.onDisconnected += new EventHandler(webSock_onDisconnected);
                    // For connType 2 or 4, one keepalive byte 171 is sent on channel 1 over the
                    // websocket (the last argument is false). The channel is then marked busy and
                    // a keepalive thread starts.
                    if (App.connType == 2 || App.connType == 4)
                    {
                        byte[] dummyData = new byte[1];
                        dummyData[0] = 171;
                        SocketCommunication.GetInstance.Send(dummyData, 1, 1, false);

                        // The thread started below sends only while this flag is true, so it stays
                        // quiet until the flag is set back to true.
                        App.IsWebSocketFreeDic[1] = false;
                        // An older keepalive thread is stopped first, so each start leaves one
                        // running.
                        if (WebSockDummyThread2 != null && WebSockDummyThread2.IsAlive)
                        {
                            WebSockDummyThread2.Abort();
                        }

                        WebSockDummyThread2 = new System.Threading.Thread(DummyThreadForWebsocket2);
                        WebSockDummyThread2.SetApartmentState(ApartmentState.STA);
                        WebSockDummyThread2.Start();
                    }
                }
                else
                {
                    // Failure clears the suite and connection flags but starts no fallback, unlike
                    // TimeOutForWS.
                    RPCFTLog.WriteLogFile("SuiteReconnect: false - WS Failed in Websocket 2");

                    App.SuiteReconnect = false;
                    Connectionestablished = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while starting the second connection : " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Keepalive for the second websocket. After 20 seconds, and then every 20 seconds while
        /// App.IsFTUIOpen holds, it sends byte 171 on channel 1 when that channel is marked free. A
        /// lost connection or an exception ends the thread.
        /// </summary>
        public void DummyThreadForWebsocket2()
        {
            try
            {
                Thread.Sleep(20000);

                while (App.IsFTUIOpen)
                {
                    try
                    {
                        if (App.GetIsWebSocketFree(1))
                        {
                            if (SocketCommunication.GetInstance.CheckIfWebSock2Connected())
                            {
                                byte[] dummyData = new byte[1];
                                dummyData[0] = 171;
                                SocketCommunication.GetInstance.Send(dummyData, 1, 1, false);
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("Dual Engine Websocket is disconnected so break");
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ DummyThreadForWebsocket2 : " + ex.ToString());
                        break;
                    }
                    // When testing logs are on, the free flag is logged after each pass, whether
                    // or not a byte was sent.
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFileWSstring("IsWebSocket2Free : " + App.GetIsWebSocketFree(1));
                    }
                    Thread.Sleep(20000);
                }

            }
            catch (Exception ex)
            {

            }
        }
        
        /// <summary>
        /// Runs when either websocket disconnects, since both subscribe to it. It counts the event,
        /// detaches from webSock, closes both websockets and logs a proxy ping. Unless connType is
        /// 5 or authentication failed, it either shows a failure message and exits when no transfer
        /// is active, or starts reconnection when one is.
        /// </summary>
        private void webSock_onDisconnected(object sender, EventArgs e)
        {
            count = count + 1;
            // Removing by a new delegate works because delegates compare by target and method.
            // This detaches the handler from webSock even when webSock2 raised the event.
            webSock.onDisconnected -= new EventHandler(webSock_onDisconnected);
            // For the dynamic LAN client or server roles, the disconnect is logged and ignored
            // after detaching, so later webSock disconnects no longer reach this handler.
            if (lanConnectionType == LanConnectionType.dynamicclient || lanConnectionType == LanConnectionType.dynamicserver)
            {
                RPCFTLog.WriteLogFile("Ignore WebSock Disconnection on host end");
                return;
            }
            if (webSock != null)
                webSock.CloseConnection();

            if (webSock2 != null)
                webSock2.CloseConnection();
            RPCFTLog.WriteLogFile("WebSock Disconnected on host end.");
            try
            {
                bool status = App.PingHost(App.proxy);
                RPCFTLog.WriteLogFile("Ping to Proxy : " + App.proxy + " is " + status);
            }
            catch (Exception ex)
            {

            }
            // connType 5 and a failed authentication skip both the popup and reconnection.
            if (App.connType != 5 && !App.AuthFailed)
            {
                bool bShowPopup;
                // The session end time is recorded only for a started session that was
                // suite-launched.
                if (IsStartSession && (App.suiteLaunch))
                {
                    UpdateSessionEndTime(false);
                }
                bShowPopup = true;
                // The keys are copied to a list before the loop. Any key with a transfer in either
                // direction suppresses the popup. For example, keys 0 and 1 with key 1 sending
                // host to viewer give bShowPopup false.
                List<int> keysList = new List<int>(App.stopFTDic.Keys);
                foreach (var key in keysList)
                {
                    if (GetViewerToHost(key) || GetHostToViewer(key))
                    {
                        bShowPopup = false;
                    }
                }
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (MethodInvoker)delegate ()
                {
                    if (bShowPopup)
                    {
                        RPCFTLog.WriteLogFile("Show Connection Failed popup when Host Websocket Disconnected");
                        CommonUtilityFunctions.ShowMsgBox(this, Properties.strings.ReconnectionMessage_Connectionfailed, 0, "RemotePC");
                        // Environment.Exit does not return, so after the message box the process
                        // ends. InitiateReconnection below is reached only when the popup was
                        // suppressed.
                        Environment.Exit(0);
                        System.Windows.Application.Current.Shutdown();
                        Process.GetCurrentProcess().Kill();
                    }
                });

                // Reached with bShowPopup false, that is, while a transfer is running on some key.
                InitiateReconnection("webSock_onDisconnected", 0, "WebSock Disconnection on host end");
            }
        }

    }
}

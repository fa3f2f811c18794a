/*
 * Sets up the transfer session's side channels and handles the file-list UI events. Viewer-name
 * and proxy commands go over the shared SocketCommunication instance as a command byte followed by
 * payload, and each reply is read in the order the command expects. The proxy choice compares
 * latencies read from the settings INI file with internet speeds measured on both ends. A direct
 * LAN socket is negotiated either by connecting to the host or by listening for it, while polling
 * loops watch the IsLanConnSuccess and LANFailed flags that the listener threads set. The rest
 * limits column widths, switches cursors and turns a drag between the two listings into a transfer
 * in one direction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Spire.Pdf;
using System.Reflection;
using System.Drawing.Printing;
using System.Security.Permissions;
using System.Windows.Xps.Packaging;
using System.IO.Packaging;
using System.Windows.Xps;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using System.Windows.Markup;
using GongSolutions.Wpf.DragDrop;
using Borgstrup.EditableTextBlock;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Animation;

namespace ObbeZa
{
	public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Reads a display name and sends it to the host as one command byte, a 4-byte length and
        /// the UTF-8 name bytes. Nothing is sent when App.m_iFTHostVersion is below 1. Any
        /// exception is logged and swallowed, so a send that fails partway can leave a partial
        /// message on the shared socket.
        /// </summary>
        private void SendViewerName()
        {
            try
            {
                IniFile SettingsFile = new IniFile("JALVERASettings.ini");
                string sViewerName = string.Empty;
                // The source of the name depends on App.strProductname: either the Assignme key in
                // the section named by App.hostdesc, or the Unicode "Host Description" value from
                // a separate INI file.
                if (App.strProductname == "Helpdesk")
                {
                    sViewerName = SettingsFile.Read("Assignme", App.hostdesc);
                }
                else
                {
                    IniFileForUnicode m_readHostDescIniFile = new IniFileForUnicode("HostDesc.ini");
                    sViewerName = m_readHostDescIniFile.ReadUnicodeData("Host Description", "RegSettings");
                }

                // Hosts below version 1 are never sent the name, so for them the value read above
                // is discarded.
                if (App.m_iFTHostVersion >= 1)
                {
                    // A null or empty name falls back to the local machine name.
                    if (string.IsNullOrEmpty(sViewerName))
                    {
                        sViewerName = Environment.MachineName;
                    }

                    byte[] commandBuffer = { (byte)AllCommands.ViewerName };
                    byte[] namearray = System.Text.Encoding.UTF8.GetBytes(sViewerName);
                    // The length is a byte count, not a character count, so a three-character name
                    // containing one two-byte UTF-8 character sends 4. It goes through SwapInt32
                    // before BitConverter, whereas SendTextJsonData writes its length prefix
                    // unswapped.
                    byte[] lengtharr = BitConverter.GetBytes(SwapInt32(namearray.Length));

                    // The three sends must stay in this order (command, length, bytes), because
                    // the receiver reads them as one framed message.
                    SocketCommunication.GetInstance.Send(commandBuffer, commandBuffer.Length);
                    SocketCommunication.GetInstance.Send(lengtharr, lengtharr.Length);
                    SocketCommunication.GetInstance.Send(namearray, namearray.Length);
                    RPCFTLog.WriteLogFile("FT-Initiator : Sending Viewer Name : " + sViewerName);
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                RPCFTLog.WriteLogFile("FT-Initiator : ArgumentOutOfRangeException SendViewerName : " + ex);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("FT-Initiator : Exception SendViewerName : " + ex);
            }
        }

        /// <summary>
        /// Loads the remote "Computer" root into the listing, then shows the transfer grid once
        /// loading has finished.
        /// </summary>
        private void PopulateComputerRemotePath(bool bUpdatePreviousPath = true)
        {
            PopulateRemoteFolders("Computer", true, bUpdatePreviousPath);
            // Dispatcher.Invoke runs the delegate on the UI thread and blocks until it completes,
            // so the overlay is removed only after PopulateRemoteFolders has returned.
            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
            {
                this.ConnectingGrid.Visibility = System.Windows.Visibility.Collapsed;
                this.FTGrid.Opacity = 1;
                this.NormalFT.Opacity = 1;
            }));
        }

        /// <summary>
        /// Sets App.BestViewerAndHostProxy to the viewer's lowest-latency proxy only when the host
        /// is judged far away and the host's measured speed is clearly higher than the viewer's. In
        /// every other case, including any exception, App.BestViewerAndHostProxy keeps its previous
        /// value and nothing is returned.
        /// </summary>
        private void GetLocalRemoteBestProxy()
        {
            try
            {
                string bestproxy = string.Empty;
                if (IsViewerAndHostLongDistance(ref bestproxy))
                {
                    // The speed request goes out before the local measurement. The host's 4-byte
                    // answer is therefore read only after the five local downloads in
                    // GetLocalInternetSpeed have finished.
                    byte[] commandBuffer = { (byte)AllCommands.GetHostInternetSpeed };
                    SocketCommunication.GetInstance.Send(commandBuffer, commandBuffer.Length);

                    int ViewerInternetSpeed = GetLocalInternetSpeed();
                    byte[] speedlen = new byte[4];
                    // Exactly 4 bytes are read and decoded with BitConverter in the machine's
                    // native byte order, with no swap applied.
                    SocketCommunication.GetInstance.Receive(ref speedlen, 4, 60);

                    int HostInternetSpeed = BitConverter.ToInt32(speedlen, 0);

                    RPCFTLog.WriteLogFile("Local Speed : " + ViewerInternetSpeed.ToString() + ", Remote Speed : " + HostInternetSpeed.ToString());

                    // Both speeds must be positive, and the host must beat the viewer by more than
                    // 25 percent. For example, a viewer at 400 KB/s sets the limit to 500, so a
                    // host at 600 passes and a host at 480 does not.
                    if (ViewerInternetSpeed > 0 && HostInternetSpeed > 0 && HostInternetSpeed > 1.25 * ViewerInternetSpeed)
                    {
                        App.BestViewerAndHostProxy = bestproxy;
                        RPCFTLog.WriteLogFile("Viewer Best Proxy");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetLocalRemoteBestProxy : " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns true when the host's proxy is more than five times slower than the viewer's best
        /// proxy, or when that proxy's latency can be neither read nor measured. sViewerBestProxy
        /// is filled as a side effect for the caller.
        /// </summary>
        private bool IsViewerAndHostLongDistance(ref string sViewerBestProxy)
        {
            bool isLongDistance = false;
            try
            {
                int viewerbestproxylatency = 0;
                int hostproxylatency = 0;
                // Without a parseable best proxy that has a positive latency, the method skips the
                // check and returns false.
                if (GetViewerBestProxy(ref sViewerBestProxy, ref viewerbestproxylatency) && !string.IsNullOrEmpty(sViewerBestProxy) && viewerbestproxylatency > 0)
                {
                    bool isHostProxyExists = false;
                    // For example, a best-proxy latency of 20 ms gives a limit of 100 ms, so a
                    // host-proxy latency of 150 ms counts as long distance.
                    int latencylimit = 5 * viewerbestproxylatency;
                    if (GetHostProxyLatencyFromViewer(ref hostproxylatency))
                    {
                        isHostProxyExists = true;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Host Proxy Doesn't exists in list");
                        // The limit also serves as the ping timeout, so a proxy that cannot answer
                        // within five times the viewer's latency falls into the failure branch and
                        // is treated as long distance.
                        if (PingProxyAndGetRTT(App.proxy, latencylimit, ref hostproxylatency))
                        {
                            isHostProxyExists = true;
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Ping Host Proxy Failed");
                            isLongDistance = true;
                        }
                    }
                    // When the latency is known, only a value strictly above the limit counts; a
                    // value equal to the limit does not.
                    if (isHostProxyExists && hostproxylatency > latencylimit)
                    {
                        isLongDistance = true;
                    }
                }
                RPCFTLog.WriteLogFile("HostProxy : " + App.proxy + " : " + hostproxylatency.ToString() + ", ViewerProxy : " + sViewerBestProxy + " : " + viewerbestproxylatency.ToString());
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ IsViewerAndHostLongDistance : " + ex.ToString());
            }
            return isLongDistance;
        }

        /// <summary>
        /// Parses the "pno" value as comma-separated name:latency pairs and returns the pair with
        /// the lowest latency. For example, a:40,b:15 yields b and 15. The method returns false
        /// when the value is empty or cannot be parsed.
        /// </summary>
        private bool GetViewerBestProxy(ref string bestproxy, ref int latency)
        {
            bool bestProxyUpdated = false;
            try
            {
                IniFile SettingsFile = new IniFile("JALVERASettings.ini");
                string proxylist = SettingsFile.Read("pno", "RegSettings");
                if (!string.IsNullOrEmpty(proxylist))
                {
                    // Double quotes are trimmed from both halves, and pairs with an empty half are
                    // dropped. A pair with no colon, a repeated name or a non-numeric latency
                    // throws, and the exception is caught below, so the method returns false.
                    // Because the entries are inserted in ascending latency, First() reads the
                    // lowest one.
                    Dictionary<string, int> sortedproxydict = proxylist.Split(new[] { ',' })
                    .Select(pair => pair.Split(new[] { ':' }))
                    .Where(keyValue => !string.IsNullOrEmpty(keyValue[0])
                                       && !string.IsNullOrEmpty(keyValue[1])
                                       && !string.IsNullOrEmpty(keyValue[0].Trim(new[] { '\"' }))
                                       && !string.IsNullOrEmpty(keyValue[1].Trim(new[] { '\"' })))
                    .ToDictionary(keyValue => keyValue[0].Trim(new[] { '\"' }), keyValue => keyValue[1].Trim(new[] { '\"' }))
                    .Select(kvp => new { Key = kvp.Key, Value = int.Parse(kvp.Value) })
                    .OrderBy(kvp => kvp.Value)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    // If every pair was filtered out, bestproxy and latency keep the values the
                    // caller passed in.
                    if (sortedproxydict.Count > 0)
                    {
                        bestproxy = sortedproxydict.First().Key;
                        latency = sortedproxydict.First().Value;
                        bestProxyUpdated = true;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetViewerBestProxy : " + ex.ToString());
            }
            return bestProxyUpdated;
        }

        /// <summary>
        /// Finds the latency recorded for App.proxy by joining two settings lists. ProxyFull maps
        /// each proxy name to an intermediate key, and ProxyRtt maps that key to a latency. latency
        /// is written only when App.proxy is found.
        /// </summary>
        private bool GetHostProxyLatencyFromViewer(ref int latency)
        {
            bool bExists = false;
            try
            {
                IniFile SettingsFile = new IniFile("JALVERASettings.ini");
                string proxylist = SettingsFile.ReadLarge("ProxyFull", "General Settings");
                string proxylatencylist = SettingsFile.ReadLarge("ProxyRtt", "General Settings");
                // Both lists use the same comma and colon format with quote trimming as in
                // GetViewerBestProxy. A malformed or duplicate entry throws, which is logged, and
                // the method returns false.
                Dictionary<string, string> proxydict = proxylist.Split(new[] { ',' })
                    .Select(pair => pair.Split(new[] { ':' }))
                    .Where(keyValue => !string.IsNullOrEmpty(keyValue[0])
                                       && !string.IsNullOrEmpty(keyValue[1])
                                       && !string.IsNullOrEmpty(keyValue[0].Trim(new[] { '\"' }))
                                       && !string.IsNullOrEmpty(keyValue[1].Trim(new[] { '\"' })))
                    .ToDictionary(keyValue => keyValue[0].Trim(new[] { '\"' }), keyValue => keyValue[1].Trim(new[] { '\"' }));

                Dictionary<string, string> proxylatencydict = proxylatencylist.Split(new[] { ',' })
                    .Select(pair => pair.Split(new[] { ':' }))
                    .Where(keyValue => !string.IsNullOrEmpty(keyValue[0])
                                       && !string.IsNullOrEmpty(keyValue[1])
                                       && !string.IsNullOrEmpty(keyValue[0].Trim(new[] { '\"' }))
                                       && !string.IsNullOrEmpty(keyValue[1].Trim(new[] { '\"' })))
                    .ToDictionary(keyValue => keyValue[0].Trim(new[] { '\"' }), keyValue => keyValue[1].Trim(new[] { '\"' }));

                // For example, ProxyFull p1:k and ProxyRtt k:30 produce p1 -> 30. Names whose key
                // has no latency entry are left out. Add cannot hit a duplicate here because the
                // names are already unique in proxydict.
                Dictionary<string, string> newproxydict = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> pair in proxydict)
                {
                    if (proxylatencydict.ContainsKey(pair.Value))
                    {
                        newproxydict.Add(pair.Key, proxylatencydict[pair.Value]);
                    }
                }

                // A latency value that is not an integer throws inside int.Parse, and the method
                // returns false.
                if (newproxydict.ContainsKey(App.proxy))
                {
                    bExists = true;
                    latency = int.Parse(newproxydict[App.proxy]);
                }
                
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetHostProxyLatencyFromViewer : " + ex.ToString());
            }
            return bExists;
        }

        /// <summary>
        /// Measures download throughput in KB/s by timing five downloads of the same test file and
        /// keeping the fastest result. It returns 0 when no attempt succeeds.
        /// </summary>
        private int GetLocalInternetSpeed()
        {
            int ispeed = 0;
            try
            {
                // The try block surrounds the whole loop, so the first failed download ends all
                // remaining attempts, and the best speed found so far is returned.
                for (int x = 0; x < 5; x++)
                {
                    string sDownloadUrl = "https://download.calvabex.com/downloads/Calvabextest.txt";
                    string fileLocation = App.dataPath;

                    if (!fileLocation.EndsWith("\\"))
                    {
                        fileLocation += "\\";
                    }
                    // The temporary file name includes App.hostMacID, so sessions with different
                    // hosts use different files.
                    fileLocation += "FileTransferViewerTestFile_" + App.hostMacID + ".txt";

                    System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                    stopwatch.Start();

                    using (var webClient = new WebClient())
                    {
                        webClient.DownloadFile(sDownloadUrl, fileLocation);
                    }

                    stopwatch.Stop();
                    long newfileSize = new System.IO.FileInfo(fileLocation).Length;
                    var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                    // The timing includes connection setup. For example, 204,800 bytes in 0.5 s
                    // gives 409,600 B/s, which divided by 1024 is 400 KB/s.
                    var kbSec = (newfileSize / elapsedSeconds) / 1024;
                    if (kbSec > 0 && kbSec > ispeed)
                    {
                        ispeed = (int)kbSec;
                    }
                    // The file is deleted after each measurement, so the next attempt downloads it
                    // again from scratch.
                    File.Delete(fileLocation);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetLocalInternetSpeed : " + ex.ToString());
            }
            return ispeed;
        }

        /// <summary>
        /// Negotiates a direct LAN link with the host in one of two ways. If the host's stored LAN
        /// IP answers a ping, the viewer connects as a client to the port the host returns.
        /// Otherwise the viewer offers its own IP and a free port and listens, provided the host
        /// reports that it can reach the viewer.
        /// </summary>
        private void SendLanConnectionRequest()
        {
            try
            {
                IniFile SettingsFile = new IniFile("JALVERASettings.ini");
                string HostIp = SettingsFile.Read("FTHostIPAddress", App.hostMacID);
                
                // The host IP is read from the section named by App.hostMacID, and the ping waits
                // only 50 ms, so a slow reply sends the method down the listening path.
                if (PingHostLanIP(HostIp))
                {
                    RPCFTLog.WriteLogFile("Ping to Host Success");
                    byte[] commandBuffer = { (byte)AllCommands.CheckLanConnection };
                    SocketCommunication.GetInstance.Send(commandBuffer, commandBuffer.Length);

                    // In the client branch, server=true asks the host to act as the server, and
                    // its reply must carry the port to connect to.
                    LanRequestStruct lanRequest = new LanRequestStruct() { ping = true,  server = true };

                    string requestJson = JsonConvert.SerializeObject(lanRequest);
                    SendTextJsonData(requestJson);

                    string replyJson = GetTextJsonData();
                    LanRequestStruct lanReply = JsonConvert.DeserializeObject<LanRequestStruct>(replyJson);
                    if (lanReply != null)
                    {
                        // A null reply, for example from the JSON literal null, skips the
                        // connection attempt silently.
                        InitializeDynamicClientSocketForLan(HostIp, lanReply.port);
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile("Ping to Host Failed");
                    // In this branch the viewer becomes the server, so the request carries its
                    // local IP and a port that GetOpenPort reports free.
                    string viewerIP = GetLocalIPAddress();
                    int port = GetOpenPort();

                    byte[] commandBuffer = { (byte)AllCommands.CheckLanConnection };
                    SocketCommunication.GetInstance.Send(commandBuffer, commandBuffer.Length);

                    LanRequestStruct lanRequest = new LanRequestStruct() { server = false, IP = viewerIP, port = port };

                    string requestJson = JsonConvert.SerializeObject(lanRequest);
                    SendTextJsonData(requestJson);
                    RPCFTLog.WriteLogFile("sendjson : " + requestJson);

                    string replyJson = GetTextJsonData();
                    RPCFTLog.WriteLogFile("receivejson : " + replyJson);
                    LanRequestStruct lanReply = JsonConvert.DeserializeObject<LanRequestStruct>(replyJson);

                    // Listening starts only if the host's reply sets ping, which means the host
                    // reached the viewer's address.
                    if (lanReply.ping)
                    {
                        InitializeDynamicServerSocketForLan(port);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SendLanConnectionRequest : " + ex.ToString());
            }
        }

        /// <summary>
        /// Treats the viewer and host as being on the same network when the viewer's stored public
        /// IP equals the host's stored public IP. Any ":port" suffix on the host value is dropped,
        /// and surrounding whitespace is trimmed before the comparison.
        /// </summary>
        private bool IsViewerAndHostSameNetwork()
        {
            bool IsSameNetwork = false;
            try
            {
                IniFile SettingsFile = new IniFile("JALVERASettings.ini");
                string ViewerPublicIP = SettingsFile.Read("IP", "General Settings");
                string HostPublicIP = SettingsFile.Read("hostpublicIP", App.hostMacID);
                string HstIP = string.Empty;
                if (!string.IsNullOrEmpty(HostPublicIP))
                {
                    // Only the text before the first colon is kept.
                    if (HostPublicIP.Contains(":"))
                    {
                        HstIP = HostPublicIP.Substring(0, HostPublicIP.IndexOf(":"));
                    }
                    else 
                    {
                        HstIP = HostPublicIP;
                    }

                    // If either value is missing, the method returns false.
                    if (!string.IsNullOrEmpty(ViewerPublicIP) && !string.IsNullOrEmpty(HstIP) && ViewerPublicIP.Trim() == HstIP.Trim())
                    {
                        IsSameNetwork = true;
                    }
                }
                RPCFTLog.WriteLogFile("ViewerPublic : " + ViewerPublicIP + ", HostPublicIP : " + HstIP + " -> " + IsSameNetwork.ToString());
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ IsViewerAndHostSameNetwork : " + ex.ToString());
            }
            return IsSameNetwork;
        }

        /// <summary>
        /// Frames the JSON as a 4-byte length followed by its UTF-8 bytes. GetTextJsonData on the
        /// other end reads this framing.
        /// </summary>
        private void SendTextJsonData(string json)
        {
            byte[] jsonbyte = Encoding.UTF8.GetBytes(json);
            int jsonlen = jsonbyte.Length;
            // BitConverter writes the length in the machine's native byte order, with no SwapInt32
            // as in SendViewerName. Both ends must agree on that order.
            byte[] jsonlenbyte = BitConverter.GetBytes(jsonlen);
            SocketCommunication.GetInstance.Send(jsonlenbyte, 4);
            SocketCommunication.GetInstance.Send(jsonbyte, jsonlen);
        }

        /// <summary>
        /// Reads one length-prefixed UTF-8 JSON message. Exceptions are not caught here, so callers
        /// must handle socket and format errors.
        /// </summary>
        private string GetTextJsonData()
        {
            byte[] jsonlenbit = new byte[4];
            SocketCommunication.GetInstance.Receive(ref jsonlenbit, 4);
            int jsonlen = BitConverter.ToInt32(jsonlenbit, 0);
            // A negative length is rejected; a length of 0 skips the loop and returns an empty
            // string.
            if (jsonlen < 0)
            {
                throw new InvalidDataException("Invalid JSON length : " + jsonlen.ToString());
            }

            using (MemoryStream jsonstream = new MemoryStream())
            {
                int remaining = jsonlen;
                while (remaining > 0)
                {
                    // The body is read in pieces of at most 4096 bytes, so a length of 10,000
                    // reads 4096, 4096, then 1808 bytes.
                    int chunklen = Math.Min(remaining, 4096);
                    byte[] chunk = new byte[chunklen];
                    SocketCommunication.GetInstance.Receive(ref chunk, chunklen);
                    jsonstream.Write(chunk, 0, chunklen);
                    remaining -= chunklen;
                }
                byte[] json = jsonstream.ToArray();
                // Decoding uses exactly jsonlen bytes, so a multi-byte character split across
                // chunks is still joined correctly.
                return Encoding.UTF8.GetString(json, 0, jsonlen);
            }
        }

        /// <summary>
        /// Returns true only when an ICMP echo to the address succeeds within 50 ms. An empty
        /// address or any ping exception, such as a name that cannot be resolved, gives false.
        /// </summary>
        public bool PingHostLanIP(string nameOrAddress)
        {
            try
            {
                if (!string.IsNullOrEmpty(nameOrAddress))
                {
                    using (Ping ping = new Ping())
                    {
                        // The 50 ms timeout limits this check to hosts on a fast local network.
                        PingReply reply = ping.Send(nameOrAddress, 50);

                        if (reply.Status == IPStatus.Success)
                        {
                            RPCFTLog.WriteLogFile("PingHostLanIP Success");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PingHostLanIP : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Pings the address with maxwaittime as the timeout and returns the round-trip time
        /// through pingtime. pingtime is left unchanged on failure.
        /// </summary>
        public bool PingProxyAndGetRTT(string nameOrAddress, int maxwaittime, ref int pingtime)
        {
            try
            {
                if (!string.IsNullOrEmpty(nameOrAddress))
                {
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = ping.Send(nameOrAddress, maxwaittime);

                        if (reply.Status == IPStatus.Success)
                        {
                            RPCFTLog.WriteLogFile("Ping Proxy Success");
                            // RoundtripTime is a long in milliseconds and is narrowed to an int
                            // here.
                            pingtime = (int)reply.RoundtripTime;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PingProxyAndGetRTT : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The four column-header handlers enforce minimum widths: 30 for the icon column, 130 for
        /// name, 80 for size and 150 for last-modified.
        /// </summary>
        private void GridViewIconColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.NewSize.Width <= 30)
                {
                    e.Handled = true;//this prevents the column from being resized any smaller
                    ((GridViewColumnHeader)sender).Column.Width = 30; //Sets the column to the size you want
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ GridViewIconColumnHeader_SizeChanged [" + ex.ToString() + "]");
            }
        }

        private void GridViewNameColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.NewSize.Width <= 130)
                {
                    e.Handled = true;//this prevents the column from being resized any smaller
                    ((GridViewColumnHeader)sender).Column.Width = 130; //Sets the column to the size you want
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ GridViewNameColumnHeader_SizeChanged [" + ex.ToString() + "]");
            }
        }

        private void GridViewSizeColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (e.NewSize.Width <= 80)
                {
                    e.Handled = true;//this prevents the column from being resized any smaller
                    ((GridViewColumnHeader)sender).Column.Width = 80; //Sets the column to the size you want
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ GridViewSizeColumnHeader_SizeChanged [" + ex.ToString() + "]");
            }
        }

        private void GridViewLMDColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // For this column the trigger is 145 but the reset width is 150, so a drag down to
                // 146 to 149 is allowed until the width reaches 145.
                if (e.NewSize.Width <= 145)
                {
                    e.Handled = true;//this prevents the column from being resized any smaller
                    ((GridViewColumnHeader)sender).Column.Width = 150; //Sets the column to the size you want
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ GridViewLMDColumnHeader_SizeChanged [" + ex.ToString() + "]");
            }
        }

        private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // While the override is the wait cursor, it is left unchanged so the wait cursor
            // stays visible.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.SizeWE;
            }
        }

        /// <summary>
        /// As in OnMouseEnter, a wait cursor override is left in place.
        /// </summary>
        private void UIElement_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Leaving an editable name restores the arrow cursor and clears IsFolderAndFileInEditMode,
        /// but only while that control holds keyboard focus.
        /// </summary>
        private void OnMouseLeaveOnTextBox(object sender, MouseEventArgs e)
        {
            var editableTextBlock = (Borgstrup.EditableTextBlock.EditableTextBlock)sender;
            if (editableTextBlock != null && editableTextBlock.IsKeyboardFocusWithin)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                IsFolderAndFileInEditMode = false;
            }
        }

        /// <summary>
        /// Entering an editable name that holds keyboard focus shows the I-beam and sets
        /// IsFolderAndFileInEditMode. LeftFolderListing_PreviewMouseLeftButtonDown checks this flag
        /// before clearing the selection.
        /// </summary>
        private void OnMouseEnterOnTextBox(object sender, MouseEventArgs e)
        {
            var editableTextBlock = (Borgstrup.EditableTextBlock.EditableTextBlock)sender;
            if (editableTextBlock != null && editableTextBlock.IsKeyboardFocusWithin)
            {
                Mouse.OverrideCursor = Cursors.IBeam;
                IsFolderAndFileInEditMode = true;
            }
        }

        /// <summary>
        /// The preview mouse-down handlers set these flags to record which listing a drag started
        /// from, and Drop reads them to choose the transfer direction.
        /// </summary>
        public bool _IsLeftGroupDrag { get; set; }
        public bool _IsRightGroupDrag { get; set; }

        /// <summary>
        /// DragOver sets this to the drop target's element name, and Drop clears it. An empty value
        /// makes Drop start no transfer.
        /// </summary>
        public string _dragoverListing { get; set; }

        /// <summary>
        /// Allows a Move effect only when the drop carries gong DragInfo, so external drags without
        /// it are refused. It also records which listing the pointer is over.
        /// </summary>
        void IDropTarget.DragOver(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo == null || ((DropInfo)dropInfo).DragInfo == null)
                {
                    if (dropInfo != null)
                    {
                        dropInfo.Effects = DragDropEffects.None;
                    }
                    return;
                }
                dropInfo.Effects = DragDropEffects.Move;

                // The target is cast straight to FrameworkElement; if the cast fails, the
                // exception is logged and _dragoverListing keeps its earlier value.
                _dragoverListing = ((FrameworkElement)((DropInfo)dropInfo).VisualTarget).Name;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Error in " + MethodBase.GetCurrentMethod().Name + ",Error : " + ex);
            }
        }

        /// <summary>
        /// Turns a drop between the two listings into a transfer. A drag that started on the left
        /// runs ViewerToHost_Click, and one that started on the right runs HostToViewer_Click.
        /// </summary>
        void IDropTarget.Drop(GongSolutions.Wpf.DragDrop.IDropInfo dropInfo)
        {
            try
            {
                if (dropInfo == null || ((DropInfo)dropInfo).DragInfo == null)
                {
                    if (dropInfo != null)
                    {
                        dropInfo.Effects = DragDropEffects.None;
                    }
                    return;
                }
                
                string from = ((((DragInfo)((DropInfo)dropInfo).DragInfo).VisualSource) as FrameworkElement).Name;

                string to = ((((DropInfo)dropInfo).VisualTarget) as FrameworkElement).Name;

                // Dropping onto the listing the drag came from transfers nothing, because source
                // and target element names match.
                if (from == to)
                {
                    dropInfo.Effects = DragDropEffects.None;
                    return;
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Error in " + MethodBase.GetCurrentMethod().Name + ",Error : " + ex);
                return;
            }

            try
            {
                // Exactly one direction flag must be set. If both or neither are set, nothing is
                // transferred, but the target name is still cleared.
                if (!string.IsNullOrEmpty(_dragoverListing))
                {
                    if (_IsLeftGroupDrag && !_IsRightGroupDrag)
                    {
                        ViewerToHost_Click(null, null);
                    }
                    else if (!_IsLeftGroupDrag && _IsRightGroupDrag)
                    {
                        HostToViewer_Click(null, null);
                    }
                }
                // Clearing the target name here and in the catch means a later drop cannot reuse a
                // stale target.
                _dragoverListing = string.Empty;
            }
            catch (Exception ex)
            {
                _dragoverListing = string.Empty;
                RPCFTLog.WriteLogFile("Error in " + MethodBase.GetCurrentMethod().Name + ",Error : " + ex);
            }
        }

        /// <summary>
        /// Clicking empty space in the right listing clears focus and selection and returns before
        /// the drag flags are set. Clicks on an item, a column header or a scrollbar mark a
        /// right-side drag.
        /// </summary>
        private void RightFolderListing_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Point point = e.GetPosition((UIElement)sender);
                HitTestResult result = VisualTreeHelper.HitTest(this.RightFolderListing, point);

                var clickedItem = VisualHelperClass.GetParentOfType<ListBoxItem>(result.VisualHit);
                var columnheaders = VisualHelperClass.GetParentOfType<GridViewColumnHeader>(result.VisualHit);
                var scrollbar = VisualHelperClass.GetParentOfType<ScrollViewer>(result.VisualHit);

                // IsManualKeyBoardFocus is set before focus is cleared.
                if (clickedItem == null && columnheaders == null && scrollbar == null)
                {
                    IsManualKeyBoardFocus = true;
                    Keyboard.ClearFocus();
                    RightFolderListing.SelectedItem = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Error in RightFolderPreviewMouseDown" + ex.ToString());
            }
            // These flags are also set when the hit test throws, because the catch falls through
            // to them.
            _IsRightGroupDrag = true;
            _IsLeftGroupDrag = false;


        }

        /// <summary>
        /// Mirrors the right-listing handler, except that empty-space clicks are ignored while a
        /// name is being edited, so the edit keeps its selection.
        /// </summary>
        private void LeftFolderListing_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Point point = e.GetPosition((UIElement)sender);
                HitTestResult result = VisualTreeHelper.HitTest(this.LeftFolderListing, point);

                var clickedItem = VisualHelperClass.GetParentOfType<ListBoxItem>(result.VisualHit);
                var columnheaders = VisualHelperClass.GetParentOfType<GridViewColumnHeader>(result.VisualHit);
                var scrollbar = VisualHelperClass.GetParentOfType<ScrollViewer>(result.VisualHit);

                // Unlike the right listing, keyboard focus is not cleared here.
                if (clickedItem == null && columnheaders == null && IsFolderAndFileInEditMode == false && scrollbar == null)
                {
                    IsManualKeyBoardFocus = true;
                    LeftFolderListing.SelectedItem = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Error in LeftFolderPreviewMouseDown" + ex.ToString());
            }

            _IsRightGroupDrag = false;
            _IsLeftGroupDrag = true;

        }

        /// <summary>
        /// Prepares the viewer to accept a LAN connection on App.port. It resets suiteLaunch and
        /// the list of connected ports first, so an earlier session's entries are not reused.
        /// </summary>
        public void InitializeViewerFTLanConnection()
        {
            try
            {
                App.suiteLaunch = false;
                ConnectedLanPorts.Clear();
                lanConnectionType = LanConnectionType.server;
                InitializeServerSocketForLan(App.port);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeViewerFTSocketForLan : " + ex.ToString());
            }
        }

        /// <summary>
        /// Announces this machine's LAN IP and a free port to the host over UDP, listens on that
        /// port on a separate STA thread, and waits about three seconds for the host to connect.
        /// Every failure path sets LANFailed so the caller can fall back to another transport.
        /// </summary>
        public void InitializeSuiteFTLanConnection(string HostIP)
        {
            try
            {
                lanConnectionType = LanConnectionType.server;
                string localip = GetLocalIPAddress();
                // An empty local IP is only logged and does not set LANFailed, so the wait below
                // runs for its full timeout.
                if (localip == string.Empty)
                {
                    RPCFTLog.WriteLogFile("IP not found");
                }
                else if (localip == "127.0.0.1")
                {
                    RPCFTLog.WriteLogFile("No Internet. Retrying using websocket.");
                    LANFailed = true;
                }
                else
                {
                    int freePortForLAN = GetOpenPort();

                    // App.port is updated, and any previous listener thread is aborted, only after
                    // the announcement was sent.
                    if (SendLanStructToHostService(localip, HostIP, freePortForLAN))
                    {
                        App.port = freePortForLAN;
                        AbortSuiteFTLanThread();
                        // The listener runs on its own thread, so this method can poll
                        // IsLanConnSuccess while the accept completes asynchronously.
                        SuiteFTLanThread = new Thread(() => InitializeServerSocketForLan(freePortForLAN));
                        SuiteFTLanThread.SetApartmentState(ApartmentState.STA);
                        SuiteFTLanThread.Start();
                    }
                    else
                    {
                        LANFailed = true;
                    }
                }

                // The wait runs in every branch; after a loopback or send failure it stops at once
                // because LANFailed is already set.
                WaitForLanConnection();
                if (!IsLanConnSuccess)
                {
                    RPCFTLog.WriteLogFile("LAN Timeout");
                    LANFailed = true;
                    AbortSuiteFTLanThread();
                    CloseLanServerIfRunning();
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeSuiteFTLanConnection : " + ex.ToString());
                LANFailed = true;
            }
        }

        /// <summary>
        /// Waits until the LAN connection succeeds, is marked as failed, or times out
        /// </summary>
        private void WaitForLanConnection()
        {
            // The loop polls every 150 ms and stops on the 20th check, which is 19 sleeps or about
            // 2.85 s. It logs on checks 1, 6, 11 and 16. If IsLanConnSuccess is already true, the
            // method returns without sleeping.
            int timeCounter = 0;
            while (!IsLanConnSuccess)
            {
                if (LANFailed)
                {
                    RPCFTLog.WriteLogFile("Lan Failed @ WaitForLanConnection");
                    break;
                }

                timeCounter++;
                if (timeCounter % 5 == 1)
                {
                    RPCFTLog.WriteLogFile("LanFailed");
                }

                if (timeCounter == 20)
                {
                    RPCFTLog.WriteLogFile("Lan 3 secs Timeout @ WaitForLanConnection");
                    break;
                }
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Sends one UDP datagram containing the serialized HostDiscovery data to port 5960 on the
        /// host. A true result only means the datagram was handed to the socket; no acknowledgement
        /// is awaited.
        /// </summary>
        private bool SendLanStructToHostService(string localIp, string HostIP, int freePortForLAN)
        {
            try
            {
                // Binding to address 0 and port 0 lets the OS choose the local interface and an
                // ephemeral port.
                IPEndPoint ep = new IPEndPoint(0, 0);
                using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                if (sender != null)
                {
                    sender.Bind(ep);
                    HostDiscovery structobj = GetFTLanStruct(freePortForLAN, localIp);

                    // A HostIP that is not a valid IP address makes IPAddress.Parse throw, and the
                    // method returns false.
                    var client = new IPEndPoint(IPAddress.Parse(HostIP), 5960);

                    byte[] senddata = Serialize(structobj);
                    sender.SendTo(senddata, client);
                    return true;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SendLanStructToHostService : " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Listens on all IPv4 interfaces at the given port and starts one asynchronous accept that
        /// is handled by AcceptCallback. Port 0 does nothing, and a bind or listen failure sets
        /// LANFailed.
        /// </summary>
        public void InitializeServerSocketForLan(int Port)
        {
            try
            {
                if (Port != 0)
                {
                    RPCFTLog.WriteLogFile("InitializeServerSocketForLan Port : " + Port.ToString());
                    IPEndPoint serverEndPoint = new IPEndPoint(0, Port);

                    /// Permission to Accept LAN Connection
                    SocketPermission permission = new SocketPermission(NetworkAccess.Accept, TransportType.All, string.Empty, SocketPermission.AllPorts);

                    // Any earlier listening socket is closed first, so calling this again, even
                    // for the same port, can bind without a conflict.
                    CloseLanServerIfRunning();
                    this.LANServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    if (this.LANServerSocket != null)
                    {
                        this.LANServerSocket.Bind(serverEndPoint);
                        RPCFTLog.WriteLogFile("Listening for LAN Connection");
                        // The backlog of 10 caps how many pending connections the OS queues before
                        // the accept completes.
                        this.LANServerSocket.Listen(10);
                        this.LANServerSocket.BeginAccept(new AsyncCallback(AcceptCallback), this.LANServerSocket);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeServerSocketForLan : " + ex.ToString());
                LANFailed = true;
            }
        }

        /// <summary>
        /// Runs InitializeServerSocketForLan on an STA thread and waits up to about three seconds
        /// for the host to connect, then tears the listener down if no connection arrives. It is
        /// used when the host reported that it can reach the viewer.
        /// </summary>
        public void InitializeDynamicServerSocketForLan(int Port)
        {
            try
            {
                lanConnectionType = LanConnectionType.dynamicserver;
                // Both flags are reset before the thread starts, so results from an earlier
                // attempt cannot end the wait early.
                IsLanConnSuccess = false;
                LANFailed = false;
                Thread tempThread = new Thread(() => InitializeServerSocketForLan(Port));
                tempThread.SetApartmentState(ApartmentState.STA);
                tempThread.Start();
                int sleepCount = 0;
                // The wait also ends early when the listener sets LANFailed, for example after a
                // bind failure.
                while (!LANFailed)
                {
                    sleepCount++;
                    if (IsLanConnSuccess)
                    {
                        break;
                    }

                    // Thirty checks with 29 sleeps of 100 ms give about 2.9 s before the attempt
                    // is abandoned.
                    if (sleepCount == 30)
                    {
                        RPCFTLog.WriteLogFile("DynamicServer 3 secs Timeout");
                        break;
                    }

                    Thread.Sleep(100);
                }

                RPCFTLog.WriteLogFile("DynamicServer Lan Connection Status : " + IsLanConnSuccess.ToString());

                if (!IsLanConnSuccess)
                {
                    try
                    {
                        // On failure the thread is aborted and the listening socket closed, so a
                        // late connection cannot arrive after the fallback has started.
                        if (tempThread != null && tempThread.IsAlive)
                        {
                            tempThread.Abort();
                        }
                        CloseLanServerIfRunning();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeDynamicServerSocketForLan : " + ex.ToString());
            }
        }
    }

}

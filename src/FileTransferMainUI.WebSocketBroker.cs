/*
 * Formats byte counts for display, drives the transfer window's progress, cancel and confirmation
 * panels, and connects the viewer to a websocket broker to reach a remote host. Methods that
 * worker threads may call pass their UI work through Dispatcher.Invoke, which runs it on the UI
 * thread and waits for it to finish. WebsockBroker builds the broker URL, replaces any earlier
 * client held in newWebSockBroker, reads one broker message and sends the MESSAGE_TO connect
 * payload. It then takes the best proxy from the settings file or waits for the broker to send
 * one. Only after that step does it start the logoff watcher thread, which reads the next broker
 * message and ends the process if the host reports a logged-out state; the wait and the watcher
 * share IsHostLogOffState. GetMACAddress separately picks a network adapter address, preferring
 * one that matches a previous value.
 */
using GongSolutions.Wpf.DragDrop;
using ObbeZa.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using WebSocketClient;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Stopwatch = System.Diagnostics.Stopwatch;
using Trace = System.Diagnostics.Trace;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        /// <summary>
        /// Builds "&lt;current&gt; &lt;out-of text&gt; &lt;total&gt; &lt;unit&gt;." for a transfer
        /// in progress. Each part is divided by 1024 step by step, rounded to two places at each
        /// step, and stops at the first unit under 1024, with GB as the largest. Example: 1536 and
        /// 3145728 give 1536/1024 = 1.5 with the KB out-of text, then 3145728/1024 = 3072 and
        /// 3072/1024 = 3, so "3 MB.". The decimal separator follows the current culture.
        /// </summary>
        public string ConvertSize(long currentSize, long originalSize)
        {
            var ss = new StringBuilder();

            // Nothing is appended when either size is zero or the current size exceeds the total,
            // so the caller gets an empty string in those cases.
            if (currentSize != 0 && originalSize != 0 && currentSize <= originalSize)
            {
                long part = currentSize;
                // Under 1 KB the raw byte count is shown with the plain out-of text, without
                // decimals.
                if (part < 1024)
                {
                    ss.Append(part.ToString() + " " + strings.String_Boutof + " ");
                }
                else
                {
                    decimal fsizekb = Convert.ToDecimal(part);
                    fsizekb = Math.Round(fsizekb / 1024, 2);
                    // The KB value is rounded before this test, so 1048571 bytes rounds to 1024.00
                    // KB and moves on to the MB step.
                    if (fsizekb < 1024)
                    {
                        ss.Append(fsizekb.ToString() + " " + strings.String_KBoutof + " ");
                    }
                    else
                    {
                        fsizekb = Math.Round(fsizekb / 1024, 2);
                        if (fsizekb < 1024)
                        {
                            ss.Append(fsizekb.ToString() + " " + strings.String_MBoutof + " ");
                        }
                        else
                        {
                            // Values of 1024 GB and more stay in GB, since no larger unit exists
                            // here.
                            fsizekb = Math.Round(fsizekb / 1024, 2);
                            ss.Append(fsizekb.ToString() + " " + strings.String_GBoutof + " ");
                        }
                    }
                }

                // The total uses fixed unit suffixes rather than the localized strings used for
                // the current size, and ends with a period.
                long whole = originalSize;

                if (whole < 1024)
                {
                    ss.Append(whole.ToString() + " B.");
                }
                else
                {
                    decimal sizekb = Convert.ToDecimal(whole);
                    sizekb = Math.Round(sizekb / 1024, 2);
                    if (sizekb < 1024)
                    {
                        ss.Append(sizekb.ToString() + " KB.");
                    }
                    else
                    {
                        sizekb = Math.Round(sizekb / 1024, 2);
                        if (sizekb < 1024)
                        {
                            ss.Append(sizekb.ToString() + " MB.");
                        }
                        else
                        {
                            sizekb = Math.Round(sizekb / 1024, 2);
                            ss.Append(sizekb.ToString() + " GB.");
                        }
                    }
                }
            }
            return ss.ToString();
        }
        /// <summary>
        /// Turns a byte count given as text into a size with a unit. Null or empty input gives an
        /// empty string. Convert.ToDecimal parses with the current culture and throws
        /// FormatException for non-numeric text, which is not caught here.
        /// </summary>
        public string SizeConvertor(string value)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                decimal Size = Convert.ToDecimal(value);

                // Zero is reported as "0 KB", not in bytes.
                if (Size == 0)
                {
                    result = "0 KB";
                }
                else if (Size < 1024)
                {
                    result = Math.Round(Size, 2).ToString() + " bytes";
                }
                else if (Size / 1024 < 1023)
                {
                    result = Math.Round(Size / 1024, 2).ToString() + " KB";
                }
                else if (Size / (1024 * 1024) < 1023)
                {
                    result = Math.Round((Size / 1024) / 1024, 2).ToString() + " MB";
                }
                else
                {
                    // 1024 * 1024 * 1024 is 1073741824, which still fits in int, so the divisor
                    // does not overflow; every larger size stays in GB.
                    result = Math.Round(Size / (1024 * 1024 * 1024), 2).ToString() + " GB";
                }
            }
            return result;
        }
        /// <summary>
        /// Show Confirmation Windows
        /// </summary>
        public void FTP_Show()
        {
           
            // Runs synchronously on the UI thread, so worker threads can call it. The grid is
            // dimmed to 0.3 opacity, the progress overlay appears, and the cancel panel replaces
            // the confirmation panel.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                FTGrid.Opacity = 0.3;
                FTProgress.Visibility = Visibility.Visible;
                if (App.strProductname == "Helpdesk")
                {
                    try
                    {
                        // For the Helpdesk product the confirmation logo is swapped. A load
                        // failure is logged and the remaining panel changes still run.
                        ConfirmationLogo.Source = new BitmapImage(new Uri("/Images/Helpdesk/Helpdesk-logo.png", UriKind.Relative));
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile(ex.ToString());
                    }
                }
                ConfirmationGrid.Visibility = Visibility.Hidden;
                CancelGrid.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Disables and dims the transfer grid on the UI thread. Any exception from the dispatcher
        /// call is swallowed without logging.
        /// </summary>
        public void FTGridDisable()
        {
            try
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
                {
                    FTGrid.IsEnabled = false;
                    FTGrid.Opacity = 0.3;
                });
            }
            catch (Exception)
            {
            }
        }

        public void CheckFTProgressBar()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                // Re-applies the dimming while the progress overlay is visible. The exact double
                // comparison works because the dimmed value is always written from the same 0.3
                // literal.
                if (FTProgress.Visibility == Visibility.Visible && FTGrid.Opacity != 0.3)
                {
                    FTGrid.Opacity = 0.3;
                }
            });
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            // The name must match the one the transfer side waits on. The Global\ prefix puts the
            // event in the machine-wide namespace, and ManualReset keeps it signalled after Set.
            // The stop listener of channel 0 holds the event open, so this handle is closed after Set.
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\StopFileTransfer" + App.uniqueid + '_' + 0);
            handle.Set();
            handle.Close();
            // The panels are reset only after the stop signal has been set and this 500 ms pause
            // ends; the pause blocks the UI thread.
            Thread.Sleep(500);

            // Returns to the cancel panel and removes the progress overlay, leaving the grid's
            // dimmed opacity as it is.
            ConfirmationGrid.Visibility = Visibility.Hidden;
            CancelGrid.Visibility = Visibility.Visible;
            FTProgress.Visibility = Visibility.Hidden;
        }

        private void Yes_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Mouse.OverrideCursor overrides every element. While it is Wait, it is left
            // untouched.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Restores the arrow when the pointer leaves, again leaving a Wait cursor alone; the No
        /// and Cancel hover handlers below follow the same rule.
        /// </summary>
        private void Yes_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        private void No_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        private void No_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Dismisses the confirmation without setting the stop event.
        /// </summary>
        private void No_Click(object sender, RoutedEventArgs e)
        {
            ConfirmationGrid.Visibility = Visibility.Hidden;
            CancelGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// First step of cancelling: the confirmation panel replaces the cancel panel, and the stop
        /// event is set only if the user then clicks Yes.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ConfirmationGrid.Visibility = Visibility.Visible;
            CancelGrid.Visibility = Visibility.Hidden;
        }

        private void Cancel_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        private void Cancel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Shows the hand cursor over the panel unless a Wait cursor is in force.
        /// </summary>
        private void StackPanel_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Toggles the comments area. When it opens, a one-pixel top border appears and the up
        /// arrow image replaces the down one; closing reverses this. Hidden keeps the elements'
        /// layout space, unlike Collapsed.
        /// </summary>
        private void StatusImagedown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Comments.Visibility == Visibility.Visible)
            {
                StatusImagedown.Visibility = Visibility.Visible;
                StatusImageUp.Visibility = Visibility.Hidden;
                Comments.Visibility = Visibility.Hidden;
                CommentsThickness.BorderThickness = new Thickness(0, 0, 0, 0);

            }
            else
            {
                CommentsThickness.BorderThickness = new Thickness(0, 1, 0, 0);
                Comments.Visibility = Visibility.Visible;
                StatusImageUp.Visibility = Visibility.Visible;
                StatusImagedown.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Close Confirmation Windows
        /// </summary>
        public void FTP_Close()
        {

            // Hides only the progress overlay; grid opacity, enabled state and the cancel and
            // confirmation panels stay as they were.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                FTProgress.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Refresh remote folder Icon
        /// </summary>
        public void UpdateRemoteList(bool wait = false, int con = 0, bool bUDPtransfer = false)
        {
            // Refreshes the remote listing at the fixed right-side path on the UI thread, passing
            // the wait flag, connection number and UDP flag through unchanged.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                RefreshRemoteFolderListing(JALVERAConstants.RightSourcePath, wait, con, bUDPtransfer);
            });
        }

        /// <summary>
        /// Update Remore Cursor
        /// </summary>
        public void UpdateArrow()
        {
            // Sets the arrow unconditionally, so unlike the hover handlers it also clears a Wait
            // override.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            });
        }

        /// <summary>
        /// Enable the Transfer option in viewer
        /// </summary>
        public void UpdateButtonVisibilityv()
        {
            // Re-enables the viewer-to-host button that UpdateUIAfterConnection disables, and
            // makes the remote folder-up control respond to the mouse again.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {
                viewerToHost.IsEnabled = true;
                RemoteFolderUp.IsHitTestVisible = true;
            });
        }

        /// <summary>
        /// Enable the Transfer option in viewer host
        /// </summary>
        public void UpdateButtonVisibility()
        {
            // Counterpart of UpdateButtonVisibilityv for the host-to-viewer button.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
            {

                hostToViewer.IsEnabled = true;
                RemoteFolderUp.IsHitTestVisible = true;

            });
        }

        #region Login Related Methods
        #region Methods for bestProxy calc using Web websocket

        /// <summary>
        /// Websocketses the broker.
        /// </summary>
        /// <param name="bestproxynumber">The bestproxynumber.</param>
        /// <param name="reconnection">if set to <c>true</c> [reconnection].</param>
        /// <returns></returns>
        private bool WebsockBroker(int bestproxynumber, bool reconnection)
        {
            // Returns true at once, without touching the broker, when the LAN-failure flag is set,
            // and clears the flag so the next call goes through the full connection. Otherwise at
            // least eight launch arguments are needed; with fewer the method returns false. Any
            // exception is logged and the method returns whatever success held at that point.
            bool success = false;
            RPCFTLog.WriteLogFile("WebsockBroker");
            try
            {
                if (IsLanConnectionFailedSwitchtoTCP)
                {
                    RPCFTLog.WriteLogFile("Lan to TCP Switch");
                    IsLanConnectionFailedSwitchtoTCP = false;
                    return true;
                }

                if (App.NoOfArguements >= 8)
                {

                    //1.Create new WebSocket Client for sending & recieving data
                    string createURL = GetWebsockBrokerUrl();
                    RPCFTLog.WriteLogFile("Websockbroker URL [" + App.WebSocketBroker + "]");

                    //Proxy setup
                    IniFile f = new IniFile("JALVERASettings.ini");
                    string strProxyIP = string.Empty;
                    string strProxyPort = string.Empty;
                    string strProxyUsername = string.Empty;
                    string strProxyPassword = string.Empty;
                    string strProxySvrAddress = string.Empty;

                    string proxySetting = f.Read("proxytype", "Proxy Settings");
                    if (proxySetting == "1" || proxySetting == "2")
                    {
                        strProxyIP = f.Read("proxyip", "Proxy Settings");
                        strProxyPort = f.Read("proxyport", "Proxy Settings");
                        strProxyUsername = f.Read("username", "Proxy Settings");
                        strProxyPassword = f.Read("password", "Proxy Settings");
                        if (!string.IsNullOrEmpty(strProxyIP))
                            strProxySvrAddress = "http://" + strProxyIP + ":" + strProxyPort;
                    }

                    // An earlier broker client is closed if it reports a connection and is then
                    // dropped before the new one is made, so newWebSockBroker refers to the latest
                    // connection.
                    if (newWebSockBroker != null)
                    {
                        if (newWebSockBroker.isConnected)
                        {
                            newWebSockBroker.CloseConnection();
                        }
                        newWebSockBroker = null;

                    }
                    newWebSockBroker = new JALVERAWebSocketClient(createURL, strProxySvrAddress, strProxyUsername, strProxyPassword, true);

                    // isConnected is set here by the caller; the read loops in
                    // GentrateBestProxyUsingWebSocketCall and HostlogoffState run while it stays
                    // true.
                    newWebSockBroker.isConnected = true;
                    // The first broker message must be non-empty to go on, but its content is not
                    // examined. An empty reply leaves success false, and no payload is sent.
                    if (!string.IsNullOrEmpty(newWebSockBroker.ReceiveDataForBroker()))
                    {

                        // The LAN-failure flag is checked again after the first reply, returning
                        // true before anything is sent.
                        if (IsLanConnectionFailedSwitchtoTCP)
                        {
                            return true;
                        }
                        //2.Send Data
                        string bestProxy = GetBestProxyToConnect(bestproxynumber);
                        // The cached best proxy is placed in the payload's vproxy field even when
                        // it is empty.
                        string viewerPayload = GetViewerPayLoad(bestProxy);

                        RPCFTLog.WriteLogFile("viewerPayload prepared");
                        // A failed send returns false before the logoff watcher thread is created.
                        if (!newWebSockBroker.SendData(viewerPayload))
                        {
                            return false;
                        }
                        // The logoff watcher reads the next broker message on its own STA thread.
                        // It starts after any wait for the best proxy below, so the two never read
                        // the broker at the same time.
                        tlogoff = new Thread(LogoffFlow);
                        tlogoff.SetApartmentState(ApartmentState.STA);
                        //3. Receive Data

                        if (!string.IsNullOrEmpty(bestProxy))
                        {
                            // With a cached proxy there is no broker wait: App.proxy takes it, and
                            // it is written back under "Connected Best Proxy".
                            App.proxy = bestProxy;
                            RPCFTLog.WriteLogFile("Connected proxy : [" + bestProxy + "]");
                            f.Write("Connected Best Proxy", bestProxy, "General Settings");
                            success = true;
                        }
                        else
                        {
                            //best proxy not found process further
                            success = GentrateBestProxyUsingWebSocketCall();
                        }
                        // The watcher starts on both paths, including when the broker wait
                        // returned false.
                        tlogoff.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Unable to connect to new broker: " + ex.ToString());
            }
            return success;
        }


        /// <summary>
        /// Host status check for MAC, Host is having multiple hosts entries 
        /// we need to look for all the entries and check if any entry is having online(host_status 1 and 2) status
        /// </summary>
        /// <returns></returns>
        private bool HostStatusCheckForMAC(string outString)
        {
            // Returns false when the text does not parse, when host_details is missing, or when
            // none of the entries whose machine_id equals App.hostMacID has status "1" or "2".
            // Example: statuses "0" and "3" give false, while "0" and "2" give true. No matching
            // entry at all gives an empty list and so false.
            HostsJsonData hostJsonObject = GetHostJsonObject(outString);

            if (hostJsonObject != null)
            {
                List<RemoteHostModel> hostListFullData = hostJsonObject.host_details;

                if (hostListFullData != null)
                {
                    List<string> host_status_list = hostListFullData.Where(x => x.machine_id == App.hostMacID).Select(y => y.host_status).ToList();

                    if (host_status_list != null)
                    {
                        //if All hosts status are offline
                        //Status 0- Host is Offline, 1 -Host is Online,2- -Host is Online but user is not logged in,3 -Host is Online and User is Idle
                        if (!host_status_list.Contains("1") && !host_status_list.Contains("2"))
                        {
                            RPCFTLog.WriteLogFile("MAC Host is Offline So don't send MsgTo");
                            return false;
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("host_status_list is null for MAC Host");
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile("HostjsonFullList is null for MAC Host");
                    return false;
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("HostjsonObject is null for MAC Host");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Gets the websock broker URL.
        /// </summary>
        /// <returns>websockUrl</returns>
        private string GetWebsockBrokerUrl()
        {
            string websockUrl = string.Empty;

            string username = string.Empty;
            string token_owner = string.Empty;
            string helpdesk = string.Empty;
            string action = "&action=connect";
            string machine_id = "&machine_id=" + App.MACID + "_FT";
            string token = "&token=" + App.token;
            if (App.strProductname == "Helpdesk")
            {
                helpdesk = "&helpdesk=yes";
            }
            // The viewer's own username is used when the proxy topic equals the host description,
            // when OwnerTopicID equals the proxy topic, or when OwnerTopicID is empty. Otherwise
            // OwnerTopicID becomes the username and App.username moves to token_owner.
            if (string.Compare(App.proxyTopic, App.hostdesc) == 0 || string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
            {
                username = "username=" + App.username;
            }
            else
            {
                username = "username=" + OwnerTopicID;
                token_owner = "&token_owner=" + App.username;
            }

            if (App.ViewerModule == ModuleType.CommandLine)
            {
                // The command-line module appends "CL" after "_FT", giving for example "M_FTCL".
                machine_id += "CL";
            }
            // The values are passed as arguments, so a '{' or '}' in them is copied as it is.
            websockUrl = string.Format("wss://{0}/proxy/remotehosts?{1}{2}{3}{4}{5}{6}", App.WebSocketBroker, username, token_owner, action, machine_id, helpdesk, token);
            return websockUrl;
        }



        /// <summary>
        /// Gets the viewer pay load.
        /// </summary>
        /// <param name="vproxy">The vproxy.</param>
        /// <returns></returns>
        private string GetViewerPayLoad(string vproxy)
        {
            // Wraps the connect details in a MESSAGE_TO envelope addressed to the host's machine
            // id, with the proxy topic as username, and serializes it with Json.NET.
            string viewerPayload = string.Empty;
            RPCFTLog.WriteLogFile("JALVERA : Best vproxy [" + vproxy + "], Host Name : " + App.hostdesc);

            FTMessageTO viewerPayloadTo = new FTMessageTO();
            viewerPayloadTo.message_type = "MESSAGE_TO";
            viewerPayloadTo.to_machine_id = App.hostMacID;
            viewerPayloadTo.to_username = App.proxyTopic;

            FTMessageToDetails ftMessageToDetails = GetViewerPayLoadMessageDetails(vproxy);
            viewerPayloadTo.message_details = ftMessageToDetails;

            viewerPayload = Newtonsoft.Json.JsonConvert.SerializeObject(viewerPayloadTo);
            return viewerPayload;
        }

        /// <summary>
        /// Gets the viewer pay load message details.
        /// </summary>
        /// <param name="vproxy">The vproxy.</param>
        /// <returns></returns>
        private FTMessageToDetails GetViewerPayLoadMessageDetails(string vproxy)
        {
            // Collects the connect details from the settings file, App state and version checks.
            // Fields that no branch below sets are left as the new object holds them.
            FTMessageToDetails ftMessageToDetails = new FTMessageToDetails();
            IniFile ini = new IniFile("JALVERASettings.ini");
            string plan = string.Empty;
            string email = string.Empty;
            string userId = string.Empty;
            string vfirstname = string.Empty;
            string reconnect = string.Empty;
            string viewerLocalIP = string.Empty;
            string hostDescription = string.Empty;
            // conntype starts at "2", becomes "3" for a suite reconnect, and becomes "10" for the
            // command-line module, which wins because it is checked last.
            string conntype = "2";
            plan = GetUserPlanTye();
            // The value under the "IP" key goes into ip, and the DesktopIconClick username goes
            // into emailid, in every branch that sends address fields.
            email = ini.Read("IP", "General Settings");
            userId = ini.Read("Username", "DesktopIconClick");
            vfirstname = ini.Read("FirstName", "General Settings");
            viewerLocalIP = GetLocalIPAddress();
            if (App.SuiteReconnect)
            {
                reconnect = "1";
            }
            else
            {
                reconnect = "0";
            }

            if (App.SuiteReconnect) { conntype = "3"; }
            if (App.ViewerModule == ModuleType.CommandLine)
            {
                conntype = "10";
            }
            // Host descriptions with special characters are sent in the encoded form held in
            // App.encodinghostdesc.
            if (App.IsSpecialCharacter(App.hostdesc))
            {
                RPCFTLog.WriteLogFile("Host desc having special char");
                hostDescription = App.encodinghostdesc;
            }
            else
            {
                hostDescription = App.hostdesc;
            }
            ftMessageToDetails.type = "connect";
            ftMessageToDetails.hostdesc = hostDescription;
            ftMessageToDetails.conntype = conntype;
            ftMessageToDetails.vproxy = vproxy;
            ftMessageToDetails.hostOsname = App.hostOSUser;
            ftMessageToDetails.hostOspass = App.hostOSPass;
            ftMessageToDetails.reconnect = reconnect;
            // The widest field set is sent when VersionCheckForUnicodeSupport returns 0 or more,
            // or the host OS type is "6" or "4": allow_deny, local IP, ip, emailid, unicode and
            // viewer_u_desc.
            if (VersionCheckForUnicodeSupport() >= 0 || App.hostOsType == "6" || App.hostOsType == "4")
            {
                ftMessageToDetails.allow_deny = allow_deny;
                ftMessageToDetails.localip = viewerLocalIP;
                ftMessageToDetails.ip = email;
                ftMessageToDetails.emailid = userId;
                ftMessageToDetails.unicode = unicodesupport;
                ftMessageToDetails.viewer_u_desc = App.viewermacid;
            }
            else if (VersionCheckForAllowDeny() >= 0)
            {
                // Hosts passing only the allow-deny check get allow_deny. They get the address
                // fields only when the host is neither flagged as MAC nor of OS type "2", or when
                // VersionCheckForSessionId returns 0 or more.
                ftMessageToDetails.allow_deny = allow_deny;
                if ((App.ISHostMAC == false && App.hostOsType != "2") || VersionCheckForSessionId() >= 0)
                {
                    ftMessageToDetails.localip = viewerLocalIP;
                    ftMessageToDetails.ip = email;
                    ftMessageToDetails.emailid = userId;
                }
            }
            else
            {
                // Hosts passing neither check get the address fields but no allow_deny or unicode.
                ftMessageToDetails.localip = viewerLocalIP;
                ftMessageToDetails.ip = email;
                ftMessageToDetails.emailid = userId;
            }
            // The plan text is lowercased by GetUserPlanTye, so "Enterprise" in the settings also
            // matches.
            if (plan == "enterprise")
            {
                ftMessageToDetails.firstname = vfirstname;
            }
            return ftMessageToDetails;
        }

        /// <summary>
        /// Gets the best proxy to connect.
        /// </summary>
        /// <param name="bestproxynumber">The bestproxynumber.</param>
        /// <returns></returns>
        private string GetBestProxyToConnect(int bestproxynumber)
        {
            // Reads "HostBestProxy" followed by the number from the settings section named by the
            // host's machine id, falling back to plain "HostBestProxy" when that is empty.
            IniFile f = new IniFile("JALVERASettings.ini");
            string bestProxy = f.Read("HostBestProxy" + bestproxynumber.ToString(), App.hostMacID);
            if (string.IsNullOrEmpty(bestProxy))
            {
                bestProxy = f.Read("HostBestProxy", App.hostMacID);
            }

            //If hostBestProxy connected with port number appended at back
            int index = bestProxy.LastIndexOf(":");
            if (index > 0)
            {
                bestProxy = bestProxy.Substring(0, index);
            }
            return bestProxy;
        }

        /// <summary>
        /// Logoffs the flow.
        /// </summary>
        private void LogoffFlow()
        {
            // Runs on the tlogoff thread, which WebsockBroker starts after its proxy step.
            try
            {
                string brokerResponce = null;
                // A message is read only when the logged-out reply has not already been taken
                // by the best proxy wait, when connected and VersionCheckForlogOut returns 0 or
                // more. IsHostLogOffState keeps any earlier value when no message is read.
                if (!IsHostLogOffState && newWebSockBroker.isConnected && (VersionCheckForlogOut() >= 0))
                {
                    brokerResponce = newWebSockBroker.ReceiveDataForBroker();
                    RPCFTLog.WriteLogFile("Broker Reaponce for log out state");
                    IsHostLogOffState = HostlogoffState(brokerResponce);
                }
                if (IsHostLogOffState)
                {
                    RPCFTLog.WriteLogFile("Host is Logged out state so showing Popup");
                    // The message is also written to the transfer log view, but only in the
                    // file-transfer module.
                    if (App.ViewerModule == ModuleType.FileTransfer)
                        UpdateMultipleTransferLogsUI("Ensure that a user is logged in on the remote computer to initiate file transfer");
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
                    {
                        // On the UI thread the message is shown first, then the application is
                        // asked to shut down and the process is killed.
                        CommonUtilityFunctions.ShowMsgBox(this, strings.Message_Ensurethatauserisloggedinontheremotecomputertoinitiatefiletransfer, AlertType.InformationAlert, "CalvaBex");
                        System.Windows.Application.Current.Shutdown();
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    });
                }
            }
            catch (Exception ex)
            {
                if (tlogoff != null && tlogoff.IsAlive)
                {
                    tlogoff.Abort();
                }
                RPCFTLog.WriteLogFile("Log off " + ex.ToString());
            }
        }

        /// <summary>
        /// Hosts the state of the logoff.
        /// </summary>
        /// <param name="brokerResponce">The broker responce.</param>
        /// <returns></returns>
        private bool HostlogoffState(string brokerResponce)
        {
            // Decides whether one broker message reports the host as logged out. Every path
            // through the loop body ends in break, so at most one message is examined, and none
            // when isConnected is already false. Example: {"type":"Error","from_machine_id":<host
            // id>,"desc":"Host is logged out state"} gives true; any other type, sender or desc
            // gives false.
            bool result = false;
            try
            {
                while (newWebSockBroker.isConnected)
                {
                    FTBrokerResponse outputObject = null;
                    try
                    {
                        if (!string.IsNullOrEmpty(brokerResponce))
                        {
                            // Parse errors are swallowed, leaving outputObject null and the result
                            // false.
                            outputObject = Newtonsoft.Json.JsonConvert.DeserializeObject<FTBrokerResponse>(brokerResponce);
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    
                    try
                    {
                        if (outputObject != null)
                        {
                            if (outputObject.type == "Error")
                            {
                                // Every Error message is logged in full, whether or not it
                                // matches.
                                RPCFTLog.WriteLogFile("brokerResponce : " + brokerResponce);
                                if (outputObject.from_machine_id == App.hostMacID && outputObject.desc == "Host is logged out state")
                                {
                                    RPCFTLog.WriteLogFile("Remote computer on logoff state");
                                    result = true;
                                }
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("No Data recived from " + ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Gentrates the best proxy using web socket call.
        /// </summary>
        /// <returns></returns>
        private bool GentrateBestProxyUsingWebSocketCall()
        {
            // Waits on the broker for a best proxy for this host and returns true once App.proxy
            // is set. It returns false when the connection flag turns false, when the host is
            // reported logged out, or when an exception escapes the loop.
            RPCFTLog.WriteLogFile("GentrateBestProxyUsingWebSocketCall");
            bool success = false;
            try
            {
                // Reads continue until isConnected turns false, a "bestproxy" message for this
                // host arrives or the host is reported logged out. All other message types are
                // only logged or ignored.
                while (newWebSockBroker.isConnected)
                {
                    string output = newWebSockBroker.ReceiveDataForBroker();
                    // Empty reads are skipped, and the loop reads again at once.
                    if (!string.IsNullOrEmpty(output))
                    {
                        try
                        {
                            // JavaScriptSerializer turns a JSON object into a dictionary, read
                            // here as key-value pairs. Text that is not an object makes the cast
                            // or the loop throw, which the inner catch logs before the next read.
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            System.Collections.ICollection resultObjects = js.DeserializeObject(output) as
                                            System.Collections.ICollection;
                            string type = string.Empty;
                            foreach (System.Collections.Generic.KeyValuePair<string, object> dd in resultObjects)
                            {
                                // Keys are matched case-insensitively through ToLower, and the
                                // first "type" key wins.
                                if (dd.Key.ToLower() == "type")
                                {
                                    type = dd.Value.ToString();
                                    break;
                                }
                            }

                            if (!string.IsNullOrEmpty(type))
                            {
                                string proxyHostDesc = string.Empty, bestProxy;
                                switch (type.ToLower())
                                {
                                    // Host list and connect messages are ignored while waiting.
                                    case "host_details":
                                    case "connect":
                                        break;
                                    case "bestproxy":
                                        proxyHostDesc = string.Empty;
                                        bestProxy = string.Empty;
                                        foreach (System.Collections.Generic.KeyValuePair<string, object> dd in resultObjects)
                                        {
                                            if (dd.Key.ToLower() == "hostdesc")
                                            {
                                                proxyHostDesc = dd.Value.ToString();
                                            }
                                            else if (dd.Key.ToLower() == "bestproxy")
                                            {
                                                // The proxy is written to the settings file as soon
                                                // as it is seen, before the host description is
                                                // checked, so it is stored even when hostdesc does
                                                // not match.
                                                bestProxy = dd.Value.ToString();
                                                IniFile f = new IniFile("JALVERASettings.ini");
                                                f.Write("Connected Best Proxy", bestProxy, "General Settings");
                                            }
                                        }
                                        RPCFTLog.WriteLogFile("HD: " + proxyHostDesc + " BP: " + bestProxy);
                                        // The proxy is taken only when both values are present and
                                        // hostdesc equals App.hostdesc exactly. App.proxy gets the
                                        // trimmed value, while the settings file keeps it
                                        // untrimmed.
                                        if (!string.IsNullOrEmpty(proxyHostDesc) && !string.IsNullOrEmpty(bestProxy) &&
                                            proxyHostDesc == App.hostdesc)
                                        {
                                            RPCFTLog.WriteLogFile("Assigned BP: " + bestProxy);
                                            App.proxy = bestProxy.Trim();
                                            success = true;
                                            return success;
                                        }
                                        break;
                                    default:
                                        RPCFTLog.WriteLogFile("Unknown type " + type + " received from broker");
                                        // A logged-out reply taken here is handed to the logoff
                                        // watcher, which starts when this wait ends.
                                        if (HostlogoffState(output))
                                        {
                                            IsHostLogOffState = true;
                                            return success;
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("Empty/Non-Standard output from viewer broker call");
                            }
                        }
                        catch (Exception Ex)
                        {
                            // A bad message is logged and the wait goes on with the next read.
                            RPCFTLog.WriteLogFile("writing HostList from viewer broker call: " + Ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the read itself, which sits outside the inner try, ends the
                // wait with false.
                RPCFTLog.WriteLogFile("No Data recived from " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Gets the type of the user plan.
        /// </summary>
        /// <returns></returns>
        private string GetUserPlanTye()
        {
            // Looks up the plan under a section named by the stored username and lowercases it. A
            // null read gives an empty string, so callers can compare without a null check.
            IniFile ini = new IniFile("JALVERASettings.ini");
            string ID = ini.Read("Username", "DesktopIconClick");
            string plan = ini.Read("plan_desc", ID);
            if (plan != null)
            {
                plan = plan.ToLower();
            }
            else
            {
                plan = String.Empty;
            }
            return plan;
        }
        #endregion

        #region Methods for Host MACId

        /// <summary>
        /// Get MACAddress
        /// </summary>
        /// <param name="PrevMACID"></param>
        /// <returns></returns>
        public string GetMACAddress(string PrevMACID)
        {
            // Returns a MAC address as hex digits without separators. With a non-blank PrevMACID
            // it prefers the address equal to it; with a blank one it takes the first candidate
            // found.
            string result = String.Empty;
            if (!string.IsNullOrEmpty(PrevMACID.Trim()))
            {
                string outputMacId = String.Empty;

                try
                {
                    // The searcher, the collection and each adapter object hold WMI COM objects,
                    // so they are disposed when the loop leaves them.
                    using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("Select MACAddress,PNPDeviceID FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PNPDeviceID IS NOT NULL"))
                    using (System.Management.ManagementObjectCollection adapters = searcher.Get())
                    foreach (System.Management.ManagementObject adapter in adapters)
                    using (adapter)
                    {
                        // Only adapters whose PNP device id contains "PCI\" are considered. Colons
                        // are removed so the WMI form matches PrevMACID and the separator-free
                        // form of PhysicalAddress.ToString.
                        if (adapter["PNPDeviceID"].ToString().Contains("PCI\\"))
                        {
                            result = adapter["MACAddress"].ToString();
                            result = result.Replace(":", String.Empty);
                            // A match keeps its value in result and stops the search. Otherwise
                            // the first PCI address is remembered in outputMacId as a fallback,
                            // and result is cleared.
                            if (PrevMACID == result)
                            {
                                outputMacId = result;
                                break;
                            }
                            else if (String.IsNullOrEmpty(outputMacId.Trim()))
                            {
                                outputMacId = result;
                            }
                            result = String.Empty;
                        }
                    }

                }
                catch (Exception)
                {
                    RPCFTLog.WriteLogFile("Exception Fetching MACID with PNPDI");
                }

                // result is still empty unless a match was found, so the interface scan runs even
                // when a PCI fallback exists. outputMacId is filled here only if it is still
                // empty, so an earlier PCI fallback keeps priority over interfaces.
                if (String.IsNullOrEmpty(result.Trim()))
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface netInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (result != String.Empty)
                        {
                            break;
                        }

                        System.Net.NetworkInformation.IPInterfaceProperties props = netInterface.GetIPProperties();

                        // PhysicalAddress.ToString gives hex digits without separators, and an
                        // empty string for interfaces with no address. An empty value leaves
                        // outputMacId empty, so later interfaces can fill it.
                        result = netInterface.GetPhysicalAddress().ToString();     //useful to show mac address
                        if (PrevMACID == result)
                        {
                            outputMacId = result;
                            break;
                        }
                        else if (String.IsNullOrEmpty(outputMacId.Trim()))
                        {
                            outputMacId = result;
                        }
                        result = String.Empty;
                    }
                }
                // The chosen value is the match if one was found, otherwise the first PCI address,
                // otherwise the first interface address that is not blank; with none of these the
                // result is empty.
                if (!string.IsNullOrEmpty(outputMacId.Trim()))
                {
                    result = outputMacId;
                }
            }
            else
            {
                try
                {
                    // The searcher, the collection and each adapter object hold WMI COM objects,
                    // so they are disposed when the loop leaves them.
                    using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("Select MACAddress,PNPDeviceID FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PNPDeviceID IS NOT NULL"))
                    using (System.Management.ManagementObjectCollection adapters = searcher.Get())
                    foreach (System.Management.ManagementObject adapter in adapters)
                    using (adapter)
                    {
                        // Without a previous value, the first PCI adapter is taken as it is.
                        if (adapter["PNPDeviceID"].ToString().Contains("PCI\\"))
                        {
                            result = adapter["MACAddress"].ToString();
                            result = result.Replace(":", String.Empty);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    RPCFTLog.WriteLogFile("Exception Fetching MACID with PNPDI");
                }


                if (String.IsNullOrEmpty(result.Trim()))
                {
                    // Takes the first interface whose physical address is not empty: a blank
                    // address leaves result empty so the loop goes on, and the next pass breaks
                    // once result is set.
                    foreach (System.Net.NetworkInformation.NetworkInterface netInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (result != String.Empty)
                        {
                            break;
                        }
                        System.Net.NetworkInformation.IPInterfaceProperties props = netInterface.GetIPProperties();
                        result = netInterface.GetPhysicalAddress().ToString();     //useful to show mac address
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the host json object.
        /// </summary>
        /// <param name="newHostList">The new host list.</param>
        /// <returns></returns>
        private HostsJsonData GetHostJsonObject(string newHostList)
        {
            // Returns null for empty text or for text that Json.NET cannot parse into
            // HostsJsonData; parse errors are swallowed.
            if (!string.IsNullOrEmpty(newHostList))
            {
                try
                {
                    HostsJsonData hostJsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<HostsJsonData>(newHostList);
                    return hostJsonObject;
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
        #endregion
        #endregion

        #region UI Updation
        /// <summary>
        /// Starts the connection only for the file-transfer and command-line modules with at least
        /// four launch arguments, and only the file-transfer module then enables its UI. Exceptions
        /// are logged, and the UI is left as it was.
        /// </summary>
        private void InitializeSocket()
        {
            try
            {
                #region File Transfer Logic
                if (App.ViewerModule == ModuleType.FileTransfer || App.ViewerModule == ModuleType.CommandLine)
                {
                    if (App.NoOfArguements >= 4)
                    {
                        RPCFTLog.WriteLogFile("StartConnection InitializeSocket");
                        StartConnection(false);
                        if (App.ViewerModule == ModuleType.FileTransfer)
                            UpdateUIAfterConnection();
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ InitializeSocket : " + ex.ToString());
            }
        }


        /// <summary>
        /// Update the ui after connect.
        /// </summary>
        private void UpdateUIAfterConnection()
        {
            try
            {
                // Makes the panels, refresh controls and both folder listings respond to the mouse
                // and shows the remote refresh button, but disables both transfer direction
                // buttons; UpdateButtonVisibility and UpdateButtonVisibilityv enable them again.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (MethodInvoker)delegate
                {
                    RemoteRefresh.Visibility = Visibility.Visible;

                    LeftTopPanel.IsHitTestVisible = true;
                    RightTopPanel.IsHitTestVisible = true;
                    LocalRefresh.IsHitTestVisible = true;
                    RemoteRefresh.IsHitTestVisible = true;
                    RightFolderListing.IsHitTestVisible = true;
                    LeftFolderListing.IsHitTestVisible = true;
                    viewerToHost.IsEnabled = false;
                    hostToViewer.IsEnabled = false;

                });
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateUIAfterConnection : " + ex.ToString());
            }

        }
        #endregion
    }
}

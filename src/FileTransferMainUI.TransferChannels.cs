/*
 * Sets up and manages the per-channel connections and job list of the file-transfer window.
 * CheckForSocketConnection announces a channel on the shared control socket with a one-byte code
 * 75, the channel number and connection-type extras, then starts that channel's ViewerMainClass.
 * The multiple-transfer code claims channels with IsAnyChannelFree and releases them with
 * UpdateMultipleTransferChannel. It keeps one ProgressBarViewModel row per transfer in
 * MultipleFTList, changed on the UI dispatcher, alongside queued jobs in the MultipleTransferQue
 * singleton, and starts one thread per transfer. The UDP part creates local UDP sockets, sends
 * their pair info over the websocket, and starts waiting threads once the remote pair info comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using ObbeZa.Properties;
using static ObbeZa.FileTransferMainUI;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
	{
        #region UDP PROCESSING
        /// <summary>
        /// Returns false only when the handshake send throws or StartConnection fails, after a
        /// reconnection has been requested. It returns true when the connection started, and also
        /// when the channel already had a live connection and nothing was done.
        /// </summary>
        public bool CheckForSocketConnection(int channelnumber, bool breconnection = false)
		{
            bool bStartCon = false;
            int freeport = 0;

            // A channel seen for the first time always gets a new ViewerMainClass and a fresh
            // connection, whatever the connection type.
            if (!ViewerMainClassDic.ContainsKey(channelnumber))
            {
                ViewerMainClassDic[channelnumber] = new ViewerMainClass(this, channelnumber);
                bStartCon = true;
                RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> CheckForSocketConnection - new obj");
            }
            else if (App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY || App.connType == (int)eRemoteHostConnectionType.HTTP_ONLY)
            {
                // For TCP, best-proxy and HTTP modes an existing channel reconnects only when it
                // has neither a websocket client nor a working UDP connection.
                if (ViewerMainClassDic[channelnumber].webSockClient == null && ViewerMainClassDic[channelnumber].IsUDPConnSuccess == false)
                {
                    bStartCon = true;
                    RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> CheckForSocketConnection old obj tcp");
                }
            }
            else
            {
                // All remaining connection types treat a missing LanSocket as the only reason to
                // reconnect.
                if (ViewerMainClassDic[channelnumber].LanSocket == null)
                {
                    bStartCon = true;
                    RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> CheckForSocketConnection old obj lan");
                }
            }
            RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> bStartCon : " + bStartCon.ToString());
            if (bStartCon)
            {
                // The host-specific best proxy wins over the app-wide proxy when it is set. The
                // same value is sent in the handshake and passed to StartConnection, so both sides
                // use one proxy.
                string optimal_proxy = App.proxy;
                if (!string.IsNullOrEmpty(App.BestViewerAndHostProxy))
                {
                    optimal_proxy = App.BestViewerAndHostProxy;
                }
                try
                {
                    // The lock keeps the 75 byte, the 4-byte channel number and any port or proxy
                    // fields together on the shared socket. Without it, two channels setting up at
                    // once could interleave their bytes and the peer would misread them.
                    lock (_lockSend75Object)
                    {
                        byte[] b = new byte[1];
                        b[0] = 75;
                        SocketCommunication.GetInstance.Send(b, 1, 0);

                        // BitConverter gives the int's 4 bytes in this machine's byte order, which
                        // the peer is expected to read the same way.
                        byte[] chnumberarray = BitConverter.GetBytes(channelnumber);
                        SocketCommunication.GetInstance.Send(chnumberarray, 4, 0);


                        // LAN modes add a port field whose direction depends on the peer's version
                        // and on this side's LAN role. When neither version check passes, freeport
                        // stays 0 and no port is sent.
                        if (App.connType == (int)eRemoteHostConnectionType.LAN_ONLY || App.connType == (int)eRemoteHostConnectionType.LOCAL_PROXY)
                        {
                            // With dynamic client/server support, server roles choose a free port
                            // and send it. A dynamic client instead blocks, still holding the
                            // lock, until the peer sends the port it chose.
                            if (VersionCheckForDynamicClientServerSupport())
                            {
                                if (lanConnectionType == LanConnectionType.server || lanConnectionType == LanConnectionType.dynamicserver)
                                {
                                    freeport = GetOpenPort();
                                    RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> FreePort : " + freeport.ToString());
                                    byte[] lanPortBytes = BitConverter.GetBytes(freeport);
                                    SocketCommunication.GetInstance.Send(lanPortBytes, 4, 0);
                                }
                                else if (lanConnectionType == LanConnectionType.dynamicclient)
                                {
                                    byte[] lanPortBytes = new byte[4];
                                    SocketCommunication.GetInstance.Receive(ref lanPortBytes, 4, 0);

                                    freeport = BitConverter.ToInt32(lanPortBytes, 0);
                                    RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> Get FreePort : " + freeport.ToString());
                                }
                            }
                            else if (VersionCheckForPortNumberMultipleLanConnection())
                            {
                                // Peers with only the older multi-connection support always get a
                                // locally chosen port, whatever the LAN role.
                                freeport = GetOpenPort();
                                RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> FreePort : " + freeport.ToString());
                                byte[] lanPortBytes = BitConverter.GetBytes(freeport);
                                SocketCommunication.GetInstance.Send(lanPortBytes, 4, 0);
                            }
                      
                        }
                        else if (App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY)
                        {
                            // The proxy is sent length-prefixed, as a 4-byte byte count followed
                            // by its UTF-8 bytes. For "p.x" that is a length of 3 and then 3
                            // bytes. Non-ASCII characters take more than one byte each, so the
                            // prefix counts bytes, not characters.
                            if (VersionCheckForDynamicBestProxySupport())
                            {
                                byte[] proxyUtf8Bytes = System.Text.Encoding.UTF8.GetBytes(optimal_proxy);
                                int size_pkt = proxyUtf8Bytes.Length;

                                byte[] proxyLengthPrefix = BitConverter.GetBytes(size_pkt);
                                SocketCommunication.GetInstance.Send(proxyLengthPrefix, 4, 0);
                                SocketCommunication.GetInstance.Send(proxyUtf8Bytes, size_pkt, 0);
                                RPCFTLog.WriteLogFile(channelnumber.ToString() + " -> vproxy : " + optimal_proxy);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed handshake send skips StartConnection entirely. The reconnection
                    // request carries the exception text.
                    InitiateReconnection("CheckForSocketConnection send 75 protocol", 0, ex.ToString());
                    return false;
                }

                // Only reconnect attempts pause for 3 seconds before the channel connection is
                // started.
                if (breconnection)
                {
                    Thread.Sleep(3000);
                }

                // freeport is the port chosen or received above, or 0 when no port was exchanged.
                if(!ViewerMainClassDic[channelnumber].StartConnection(freeport, optimal_proxy))
                {
                    // A start failure asks for reconnection only in LAN and TCP/best-proxy modes.
                    // HTTP_ONLY and other modes just return false.
                    if (App.connType == (int)eRemoteHostConnectionType.LAN_ONLY || App.connType == (int)eRemoteHostConnectionType.LOCAL_PROXY)
                    {
                        InitiateReconnection("CheckForSocketConnection send 75 protocol lan");
                    }
                    else if (App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY)
                    {
                        InitiateReconnection("CheckForSocketConnection send 75 protocol tcp");
                    }
                    return false;
                }
                else
                {
                    // After a successful reconnect in TCP, best-proxy or HTTP mode with a
                    // UDP-capable peer, the channel is flagged as reconnecting and sends its UDP
                    // pair info again, so the UDP path can be re-established.
                    if ((App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY || App.connType == (int)eRemoteHostConnectionType.HTTP_ONLY) && breconnection && VersionCheckForUdpSupport())
                    {
                        ViewerMainClassDic[channelnumber].bIsReconnection = true;
                        ViewerMainClassDic[channelnumber].StartSendUDPLocalPairInfoThread();
                    }
                }   
            }
            return true;
		}

        #endregion



        #region MULTIPLE FILE TRANSFER

        /// <summary>
        /// Adds a row for a new transfer. When bstarttransfer is set, the row is bound to the
        /// channel and marked running. Otherwise the row is added and the request is queued on
        /// MultipleTransferQue to run later. Exceptions are only logged, so on failure neither the
        /// row nor the queue entry may exist.
        /// </summary>
        private void PopulateNewProgressBarViewModel(int channelnumber, MultipleSelectedJson sTransferMsg, int itansferindex, bool bstarttransfer)
        {
            try
            {
                ProgressBarViewModel SelectedProgressBarViewModel = new ProgressBarViewModel();
                SelectedProgressBarViewModel.TransferIndex = itansferindex;

                string TransferInfoName = string.Empty;
                // A single item shows its own name and folder flag. Several items show a count
                // label, and an empty list falls through to counts of 0, which gives an empty
                // label.
                if (sTransferMsg.SelectedInputList.Count == 1)
                {
                    TransferInfoName = sTransferMsg.SelectedInputList[0].DisplayName;
                    SelectedProgressBarViewModel.IsSingleSelectedItemFolder = sTransferMsg.SelectedInputList[0].isFolder;
                }
                else
                {
                    long nfolders = sTransferMsg.SelectedInputList.Where(x => x.isFolder).Count();
                    long nfiles = sTransferMsg.SelectedInputList.Where(x => !x.isFolder).Count();
                    TransferInfoName = GetTransferInfoNameWithFolderAndFileCount(nfolders, nfiles);
                }
                SelectedProgressBarViewModel.ProgressBarDisplayFilePath = TransferInfoName;
                SelectedProgressBarViewModel.DisplayName = TransferInfoName;
                SelectedProgressBarViewModel.ProgressBarDisplayStatus = "Awaiting";
                SelectedProgressBarViewModel.NumberOfSelectedItems = sTransferMsg.SelectedInputList.Count;
                SelectedProgressBarViewModel.TransferType = sTransferMsg.TransferType;

                // Drag-and-drop jobs get an extra "Dropped" log line before the common "awaiting"
                // line.
                if (sTransferMsg.DragnDrop)
                {
                    if (sTransferMsg.TransferType == "v2h")
                        UpdateMultipleTransferLogsUI(TransferInfoName + " Dropped to remote computer");
                    else if (sTransferMsg.TransferType == "h2v")
                        UpdateMultipleTransferLogsUI(TransferInfoName + " Dropped from remote to local");
                }

                if (sTransferMsg.TransferType == "v2h")
                    UpdateMultipleTransferLogsUI(TransferInfoName + " transfer of selected items from local to remote is in awaiting");
                else if (sTransferMsg.TransferType == "h2v")
                    UpdateMultipleTransferLogsUI(TransferInfoName + " transfer of selected items from remote to local is in awaiting");

                // Only a started transfer records its channel number. Queued rows keep the default
                // channel until they are started.
                if (bstarttransfer)
                {
                    SelectedProgressBarViewModel.ChannelNumber = channelnumber;
                    SelectedProgressBarViewModel.IsTransferGoingOn = true;
                    SelectedProgressBarViewModel.ProgressBarCancelToolTip = "Cancel";

                    // MultipleFTList is only changed on the UI thread, so this method can be
                    // called from worker threads.
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        MultipleFTList.Add(SelectedProgressBarViewModel);
                        RPCFTLog.WriteLogFile("MultipleFTList : " + itansferindex.ToString());
                    }));
                }
                else
                {
                    // The row and the queue entry are added in the same dispatcher call, so the
                    // row appears together with its queued job.
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        MultipleFTList.Add(SelectedProgressBarViewModel);

                        MultipleTransferQue.GetInstance.AddMessage(sTransferMsg);
                        RPCFTLog.WriteLogFile("AddMessage : " + itansferindex.ToString());
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PopulateNewProgressBarViewModel : " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a count label with singular or plural words. For example, (1, 0) gives "1
        /// Folder", (2, 3) gives "2 Folders, 3 Files", (0, 1) gives "1 File" and (0, 0) gives an
        /// empty string.
        /// </summary>
        private string GetTransferInfoNameWithFolderAndFileCount(long nfolders, long nfiles)
        {
            string countLabel = string.Empty;
            try
            {
                string folderWord = "Folders", fileWord = "Files";
                if (nfolders == 1)
                    folderWord = "Folder";
                if (nfiles == 1)
                    fileWord = "File";
                if (nfolders > 0)
                {
                    if (nfiles > 0)
                        countLabel = nfolders.ToString() + " " + folderWord + ", " + nfiles.ToString() + " " + fileWord;
                    else
                        countLabel = nfolders.ToString() + " " + folderWord;
                }
                else if (nfiles > 0)
                    countLabel = nfiles.ToString() + " " + fileWord;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetTransferInfoNameWithFolderAndFileCount : " + ex.ToString());
            }
            return countLabel;
        }

        /// <summary>
        /// Starts the worker thread for one transfer and stores it under its transfer index in the
        /// matching direction dictionary, replacing any earlier entry for that index. Transfer
        /// types other than "v2h" and "h2v" start nothing.
        /// </summary>
        private void StartV2HOrH2VTransfer(int channelnumber, int con1, int con2, MultipleSelectedJson sTransferMsg, int itansferindex, bool bUDPtransfer)
        {
            try
            {
                if (App.bSupportMultipleFT)
                {
                    // In multiple-transfer mode, the row being started is moved to the top of the
                    // list first.
                    BringProgressBarToFirst(itansferindex);
                }

                if (sTransferMsg.TransferType == "v2h")
                {
                    // The lambda captures the message and arguments, so the thread works on this
                    // call's values. The thread is STA before it starts.
                    ViewerTohostThreadDic[itansferindex] = new System.Threading.Thread(new ThreadStart(() => this.StartFTV2H(sTransferMsg.SelectedInputList, sTransferMsg.LeftPath, sTransferMsg.RightPath, itansferindex, channelnumber, con1, con2, bUDPtransfer)));
                    ViewerTohostThreadDic[itansferindex].SetApartmentState(System.Threading.ApartmentState.STA);
                    ViewerTohostThreadDic[itansferindex].Start();
                }
                else if (sTransferMsg.TransferType == "h2v")
                {
                    HostToViewerThreadDic[itansferindex] = new System.Threading.Thread(new ThreadStart(() => this.StartFTH2V(sTransferMsg.SelectedInputList, sTransferMsg.LeftPath, sTransferMsg.RightPath, itansferindex, channelnumber, con1, con2, bUDPtransfer)));
                    HostToViewerThreadDic[itansferindex].SetApartmentState(System.Threading.ApartmentState.STA);
                    HostToViewerThreadDic[itansferindex].Start();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartV2HOrH2VTransfer : " + ex.ToString());
            }
        }

        /// <summary>
        /// In single-transfer mode this always returns channel 0 and changes no flags. Otherwise it
        /// claims the first free channel in a fixed order (FTChannel1, then the colleagues channel,
        /// then the user-details channel) and clears its flag. The channel stays taken until
        /// UpdateMultipleTransferChannel frees it. On false, ichannelnumber is left unchanged.
        /// </summary>
        private bool IsAnyChannelFree(ref int ichannelnumber)
        {
            if (!App.bSupportMultipleFT)
            {
                ichannelnumber = 0;
                return true;
            }
            if (bIsChannel1Free)
            {
                ichannelnumber = (int)JALVERAConstants.ConFTChannels.FTChannel1;
                bIsChannel1Free = false;
                return true;
            }
            else if (bIsChannel2Free)
            {
                ichannelnumber = (int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel;
                bIsChannel2Free = false;
                return true;
            }
            else if (bIsChannel3Free)
            {
                ichannelnumber = (int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel;
                bIsChannel3Free = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when no row has this index. 0 is also the channel used in single-transfer
        /// mode, so callers cannot tell the two cases apart from the result.
        /// </summary>
        public int GetChannelWithIndex(int index)
        {
            ProgressBarViewModel SelectedProgressBarViewModel = MultipleFTList.Where(x => x.TransferIndex == index).FirstOrDefault();
            if (SelectedProgressBarViewModel != null)
                return SelectedProgressBarViewModel.ChannelNumber;
            return 0;
        }

        /// <summary>
        /// Secondary channel numbers are first mapped onto their primary channel, so both
        /// connections of a channel find the same row. Only running rows match, and 0 is returned
        /// when none does.
        /// </summary>
        public int GetIndexWithChannel(int channelnumber)
        {
            if (channelnumber == (int)JALVERAConstants.ConFTChannels.FTChannel12)
                channelnumber = (int)JALVERAConstants.ConFTChannels.FTChannel1;
            else if (channelnumber == (int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel2)
                channelnumber = (int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel;
            else if (channelnumber == (int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel2)
                channelnumber = (int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel;

            ProgressBarViewModel SelectedProgressBarViewModel = MultipleFTList.Where(x => x.ChannelNumber == channelnumber && x.IsTransferGoingOn).FirstOrDefault();
            if (SelectedProgressBarViewModel != null)
                return SelectedProgressBarViewModel.TransferIndex;
            return 0;
        }

        /// <summary>
        /// Counterpart of IsAnyChannelFree: marks a primary channel free again. Any other number is
        /// only logged.
        /// </summary>
        private void UpdateMultipleTransferChannel(int channelnumber)
        {
            if (channelnumber == (int)JALVERAConstants.ConFTChannels.FTChannel1)
                bIsChannel1Free = true;
            else if (channelnumber == (int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel)
                bIsChannel2Free = true;
            else if (channelnumber == (int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel)
                bIsChannel3Free = true;
            RPCFTLog.WriteLogFile("UpdateMultipleTransferChannel channelnumber : " + channelnumber.ToString());
        }

        /// <summary>
        /// Running transfers ask for confirmation and are then stopped through a named event, and
        /// their row is not removed here. Rows that are not running are removed at once. The job
        /// count and time left are refreshed in every case, including when the user answers No.
        /// </summary>
        private void ProgressBarCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked element's DataContext is its row. A sender that is not a
                // FrameworkElement throws, and the catch below only logs it.
                ProgressBarViewModel SelectedProgressBarViewModel = (ProgressBarViewModel)(sender as FrameworkElement).DataContext;

                if (SelectedProgressBarViewModel != null)
                {
                    RPCFTLog.WriteLogFile("Clicked on cancel index -> " + SelectedProgressBarViewModel.TransferIndex.ToString() + ", channel : " + SelectedProgressBarViewModel.ChannelNumber.ToString() + ", transfer : " + SelectedProgressBarViewModel.IsTransferGoingOn.ToString());

                    if (SelectedProgressBarViewModel.IsTransferGoingOn)
                    {
                        if (CommonUtilityFunctions.ShowMsgBox(this, strings.Text_Doyouwanttocancelthefiletransfer, MessageBoxButton.YesNo, "RemotePC"))
                        {
                            RPCFTLog.WriteLogFile("Clicked on YES cancel index -> " + SelectedProgressBarViewModel.TransferIndex.ToString() + ", channel : " + SelectedProgressBarViewModel.ChannelNumber.ToString() + ", transfer : " + SelectedProgressBarViewModel.IsTransferGoingOn.ToString());
                            // Checked again because the transfer may have finished while the
                            // dialog was open. In that case the row is removed directly instead of
                            // signalling a stop.
                            if (SelectedProgressBarViewModel.IsTransferGoingOn)
                            {
                                // A named, manual-reset global event keyed by App.uniqueid and the
                                // channel lets any handle opened under the same name see the stop
                                // signal; the channel's listener holds it and resets it, so this
                                // handle is closed once set. The entry itself is not removed here.
                                System.Threading.EventWaitHandle stopTransferEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, "Global\\StopFileTransfer" + App.uniqueid + "_" + SelectedProgressBarViewModel.ChannelNumber.ToString());
                                stopTransferEvent.Set();
                                stopTransferEvent.Dispose();
                            }
                            else
                            {
                                UpdateItemOnCanceled(SelectedProgressBarViewModel);
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Clicked on NO cancel index -> " + SelectedProgressBarViewModel.TransferIndex.ToString() + ", channel : " + SelectedProgressBarViewModel.ChannelNumber.ToString() + ", transfer : " + SelectedProgressBarViewModel.IsTransferGoingOn.ToString());
                        }
                    }
                    else
                    {
                        UpdateItemOnCanceled(SelectedProgressBarViewModel);
                    }
                    UpdateMultipleTransferJobs();
                    UpdateMultipleTransferTimeLeft();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ProgressBarCancel_Click : " + ex.ToString());
            }
        }

        /// <summary>
        /// Drops a row in this order: it takes the row off the job count, logs "closed" or
        /// "cancelled", removes the row on the UI thread, and finally removes any queued message
        /// with the same index so the job is not started later.
        /// </summary>
        private void UpdateItemOnCanceled(ProgressBarViewModel canceleditem)
        {
            RemovefromTotalNumberOfJobs(canceleditem.TransferIndex);
            UpdateMultipleTransferCancelLogsUI(canceleditem.TransferType, canceleditem.TransferIndex, canceleditem.IsTransferCompleted);

            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                MultipleFTList.Remove(canceleditem);
            }));

            MultipleTransferQue.GetInstance.RemoveMessage(canceleditem.TransferIndex);
        }

        /// <summary>
        /// Clicking a row makes it focusable, scrolls it into view and gives it focus.
        /// </summary>
        private void ProgressListStackPanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                FrameworkElement socket = sender as FrameworkElement;
                if (socket != null)
                {
                    socket.Focusable = true;
                    socket.BringIntoView();
                    socket.Focus();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ProgressListStackPanel_MouseLeftButtonDown : " + ex.ToString());
            }
        }

        /// <summary>
        /// Keeps the log box scrolled to the newest line whenever its text changes.
        /// </summary>
        private void LogBlock_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                LogBlock.ScrollToEnd();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LogBlock_TextChanged : " + ex.ToString());
            }
        }

        /// <summary>
        /// The hand cursor is shown over the cancel image unless a wait cursor is in force. Errors
        /// are ignored.
        /// </summary>
        private void ProgressBarCancelImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Restores the arrow on leave, again leaving a wait cursor alone.
        /// </summary>
        private void ProgressBarCancelImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Shows the queue and time-left grids in multiple-transfer mode, or the comment area
        /// otherwise. BeginInvoke lets any thread call this without waiting for the UI update.
        /// </summary>
        private void CheckForMultipleFTGrid()
        {
            try
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                {
                    if (App.bSupportMultipleFT)
                    {
                        MultipleFTQueGrid.Visibility = Visibility.Visible;
                        MultipleFTTimeLeftGrid.Visibility = Visibility.Visible;
                        CommentStack.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        MultipleFTQueGrid.Visibility = Visibility.Collapsed;
                        MultipleFTTimeLeftGrid.Visibility = Visibility.Collapsed;
                        CommentStack.Visibility = Visibility.Visible;
                    }
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CheckForMultipleFTGrid : " + ex.ToString());
            }
        }

        /// <summary>
        /// Empties both the main queue and the wait queue, removing each job's row, then refreshes
        /// the totals. Null messages are skipped. In single-transfer mode nothing is done.
        /// </summary>
        private void HostStopTransferClearTransfers()
        {
            try
            {
                if (App.bSupportMultipleFT)
                {
                    while (MultipleTransferQue.GetInstance.IsQueContainsMsgs())
                    {
                        MultipleSelectedJson QueMSG = MultipleTransferQue.GetInstance.DequeMessage();
                        if (QueMSG != null)
                        {
                            RemoveHostStopItem(QueMSG.tansferindex);
                        }
                    }
                    while (MultipleTransferQue.GetInstance.IsWaitQueContainsMsgs())
                    {
                        MultipleSelectedJson WaitQueMSG = MultipleTransferQue.GetInstance.DequeWaitMessage();
                        if (WaitQueMSG != null)
                        {
                            RemoveHostStopItem(WaitQueMSG.tansferindex);
                        }
                    }
                    UpdateMultipleTransferJobs();
                    UpdateMultipleTransferTimeLeft();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ HostStopTransferClearTransfers : " + ex.ToString());
            }
        }

        /// <summary>
        /// Does nothing when no row has this index. The log line always says "cancelled", because
        /// the completed flag is left at its default.
        /// </summary>
        private void RemoveHostStopItem(int itansferindex)
        {
            try
            {
                ProgressBarViewModel StopProgressBarViewModel = MultipleFTList.Where(x => x.TransferIndex == itansferindex).FirstOrDefault();
                if (StopProgressBarViewModel != null)
                {
                    RemovefromTotalNumberOfJobs(StopProgressBarViewModel.TransferIndex);

                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        MultipleFTList.Remove(StopProgressBarViewModel);
                    }));

                    UpdateMultipleTransferCancelLogsUI(StopProgressBarViewModel.TransferType , StopProgressBarViewModel.TransferIndex);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RemoveHostStopItem : " + ex.ToString());
            }
        }

        /// <summary>
        /// For example, a "v2h" job that did not complete logs "&lt;name&gt; set local to remote
        /// transfer cancelled". Other transfer types log just "cancelled" or "closed" with no name.
        /// </summary>
        private void UpdateMultipleTransferCancelLogsUI(string TransferType, int TransferIndex, bool IsTransferCompleted = false)
        {
            try
            {
                string TransferInfoName = string.Empty;
                if (TransferType == "v2h")
                {
                    TransferInfoName = GetMultipleTransferProgressItemDisplayName(TransferIndex) + " set local to remote transfer ";
                }
                else if (TransferType == "h2v")
                {
                    TransferInfoName = GetMultipleTransferProgressItemDisplayName(TransferIndex) + " set remote to local transfer ";
                }

                if (IsTransferCompleted)
                    TransferInfoName += "closed";
                else
                    TransferInfoName += "cancelled";

                UpdateMultipleTransferLogsUI(TransferInfoName);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferCancelLogsUI : " + ex.ToString());
            }
        }

        #endregion

        #region UDP PROCESSING
        /// <summary>
        /// In multiple-transfer mode, pair-info sending is handed to FTChannel1's ViewerMainClass,
        /// which is created if it is missing. Otherwise a single window-level thread is restarted.
        /// In both modes the host-response checker thread is restarted. A live thread is aborted
        /// before its field is replaced, so each field holds only one running instance.
        /// </summary>
        private void StartSendUDPLocalPairInfoThread()
        {
            try
            {
                if (App.bSupportMultipleFT)
                {
                    int channelnumber = (int)JALVERAConstants.ConFTChannels.FTChannel1;
                    if (!ViewerMainClassDic.ContainsKey(channelnumber))
                    {
                        ViewerMainClassDic[channelnumber] = new ViewerMainClass(this, channelnumber);
                    }
                    ViewerMainClassDic[channelnumber].StartSendUDPLocalPairInfoThread();
                }
                else
                {
                    if (SendUDPLocalPairInfoThread != null && SendUDPLocalPairInfoThread.IsAlive)
                    {
                        SendUDPLocalPairInfoThread.Abort();
                    }
                    SendUDPLocalPairInfoThread = new System.Threading.Thread(new ThreadStart(() => this.SendUDPLocalPairInfo()));
                    SendUDPLocalPairInfoThread.SetApartmentState(System.Threading.ApartmentState.STA);
                    SendUDPLocalPairInfoThread.Start();
                }
                if (CheckUDPHostResponseThread != null && CheckUDPHostResponseThread.IsAlive)
                {
                    CheckUDPHostResponseThread.Abort();
                }
                CheckUDPHostResponseThread = new System.Threading.Thread(new ThreadStart(() => this.CheckUDPHostResponse()));
                CheckUDPHostResponseThread.SetApartmentState(System.Threading.ApartmentState.STA);
                CheckUDPHostResponseThread.Start();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartSendUDPLocalPairInfoThread : " + ex.ToString());
            }
        }

        /// <summary>
        /// Acts only in TCP_ONLY and BEST_PROXY modes. con 0 or 1 picks which UDP socket is
        /// recreated, and any other value sends empty pair info. The info is sent as JSON with
        /// protocol SEND_UDP_PAIRINFO and the con value. Without a websocket it is only logged, but
        /// the new socket has still been created.
        /// </summary>
        private void SendUDPLocalPairInfo(int con = 0)
        {
            try
            {
                if (App.connType == (int)eRemoteHostConnectionType.TCP_ONLY || App.connType == (int)eRemoteHostConnectionType.BEST_PROXY)
                {
                    string localpairinfo = string.Empty;

                    if (con == 0)
                    {
                        // Disposal errors are ignored so that a new socket is created anyway.
                        try
                        {
                            if (udpsocket != null)
                                udpsocket.Dispose();
                        }
                        catch (Exception ex)
                        {
                        }

                        udpsocket = new RPCUDPSocket(0);
                        localpairinfo = udpsocket.GetUDPPairInfo();
                    }
                    else if (con == 1)
                    {
                        try
                        {
                            if (udpsocket2 != null)
                                udpsocket2.Dispose();
                        }
                        catch (Exception ex)
                        {
                        }

                        udpsocket2 = new RPCUDPSocket(1);
                        localpairinfo = udpsocket2.GetUDPPairInfo();
                    }

                    RPCFTLog.WriteLogFileWSstring("local pair info " + con.ToString() + " : " + localpairinfo);

                    if (webSock != null)
                    {
                        WebSockDataString sockmsg = new WebSockDataString();
                        sockmsg.protocol = (int)eWebSockMessageType.SEND_UDP_PAIRINFO;
                        sockmsg.con = con;
                        sockmsg.information = localpairinfo;
                        string JsonInTextFormat = JsonConvert.SerializeObject(sockmsg);
                        webSock.SendData(JsonInTextFormat);
                        RPCFTLog.WriteLogFileWSstring("sent local pairinfo at SendUDPLocalPairInfo con : " + con.ToString());
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("websock is null at SendUDPLocalPairInfo");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SendUDPLocalPairInfo ex : " + ex.ToString());
            }
        }

        /// <summary>
        /// Stores the host's pair info on the matching UDP socket and starts a thread to wait for
        /// the UDP connection. con 0 and 1 use the window's own sockets. Any other con goes to that
        /// channel's ViewerMainClass, and is dropped when the channel has no entry. Errors,
        /// including a socket that was never created, are only logged.
        /// </summary>
        private void StartUDPConnection(string remotepairinfo, int con = 0)
        {
            try
            {
                RPCFTLog.WriteLogFileWSstring("Main remote pair info " + con.ToString() + " : " + remotepairinfo);

                // A non-empty reply for con 0 or FTChannel1 records that the host answered over
                // UDP.
                if (con == 0 || con == (int)JALVERAConstants.ConFTChannels.FTChannel1)
                {
                    if (!String.IsNullOrEmpty(remotepairinfo))
                        bRecievedUDPResposnseFromHost = true;
                }

                // Empty pair info is still stored and still aborts a running wait thread, but no
                // new thread is started.
                if (con == 0)
                {
                    udpsocket.remotepairinfo = remotepairinfo;
                    try
                    {
                        if (ConnectUDPThread != null && ConnectUDPThread.IsAlive)
                        {
                            ConnectUDPThread.Abort();
                        }

                        if (!String.IsNullOrEmpty(remotepairinfo))
                        {
                            ConnectUDPThread = new System.Threading.Thread(new ThreadStart(() => this.WaitForUdpConnection(0)));
                            ConnectUDPThread.SetApartmentState(System.Threading.ApartmentState.STA);
                            ConnectUDPThread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ WaitForUdpConnection Start : " + ex.ToString());
                    }
                }
                else if (con == 1)
                {
                    // Same handling as con 0, using the second socket and thread.
                    udpsocket2.remotepairinfo = remotepairinfo;
                    try
                    {
                        if (ConnectUDPThread2 != null && ConnectUDPThread2.IsAlive)
                        {
                            ConnectUDPThread2.Abort();
                        }

                        if (!String.IsNullOrEmpty(remotepairinfo))
                        {
                            ConnectUDPThread2 = new System.Threading.Thread(new ThreadStart(() => this.WaitForUdpConnection(1)));
                            ConnectUDPThread2.SetApartmentState(System.Threading.ApartmentState.STA);
                            ConnectUDPThread2.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ WaitForUdpConnection 2 Start : " + ex.ToString());
                    }
                }
                else
                {
                    if (ViewerMainClassDic.ContainsKey(con))
                    {
                        ViewerMainClassDic[con].StartUDPConnection(remotepairinfo);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartUDPConnection ex : " + ex.ToString());
            }
        }
        #endregion
    }
}

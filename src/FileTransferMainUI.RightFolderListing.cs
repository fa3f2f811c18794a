/*
 * Drives the right-hand pane that lists a remote machine's files. It covers the keyboard, mouse
 * and context-menu handlers on RightFolderListing, plus the socket exchanges that delete a remote
 * entry and fetch a folder listing. ListFilesJson sends a command byte, a 4-byte length and a
 * UTF-8 path, then receives a gzip-compressed JSON array. It unzips and deserializes the array,
 * splits the entries into folders, drives and files, and rebinds RightFolderList on the UI thread.
 * Socket work sits in loops that call InitiateReconnection on any exception and resend the whole
 * request. Handlers share JALVERAConstants.RightSourcePath, RightHeader text guarded by
 * bRemoteHeaderChangeFromListing, IsCtlPressed and the busy flag App.IsWebSocketFreeDic[0].
 */
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using ObbeZa.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        #region ------ FunctionDefinitions ------

        #region ----- Optimised for WebSocket ----


        /// <summary>
        /// Sends a delete request and blocks until the 4-byte status reply arrives, returning 1
        /// when it equals FILE_SUCCESS and 0 otherwise. The frame is the DeleteFileFolder command
        /// byte, an Int32 length in BitConverter byte order, then the UTF-8 name. For example
        /// "a.txt" goes out as the command byte, a length of 5, and 5 name bytes.
        /// </summary>
        private int RemoteDeleteFileAsyncOptimized(string name)
        {
            // Drives the retry loop; it is cleared only after a send and receive pass ends without
            // an exception, so a server-side failure status does not cause a retry.
            bool m_bReconnect = false;
            int m_nFileDelete = 0;

            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("Remote Delete File Name Send : " + name);
            }

            do
            {
                // Runs at the top of every pass, including the first, so the request is only
                // attempted after any pending reconnection has been handled.
                CheckForReconnection("RemoteDeleteFileAsyncOptimized", 0);
                try
                {
                    byte[] sType = new byte[1];
                    sType[0] = (byte)SharedConstant.ClientCommands.DeleteFileFolder;
                    var nameBytes = UTF8Encoding.UTF8.GetBytes(name);
                    var nameLen = nameBytes.Length;
                    // These three sends must stay in this order, because the reply is read only
                    // after type, length and name have all gone out.
                    SocketCommunication.GetInstance.Send(sType, 1, 0, false);
                    SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(nameLen), 4, 0, false);
                    SocketCommunication.GetInstance.Send(nameBytes, nameLen, 0, false);
                    byte[] bResponse = new byte[4];// 4 bytes means Int32 Type
                    SocketCommunication.GetInstance.Receive(ref bResponse, 4, -1, 0, false);
                    if (BitConverter.ToInt32(bResponse, 0) == (int)Status.FILE_SUCCESS)
                    {
                        m_nFileDelete = 1;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Remote Delete File failed RemoteDeleteFileAsyncOptimized ");
                        // The message box is marshalled through Dispatcher.Invoke because this
                        // method may run off the UI thread, and Invoke waits for the delegate
                        // before m_nFileDelete is set.
                        Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_Failedtodeletethefile, 1, "");
                        }));
                        m_nFileDelete = 0;
                    }
                    m_bReconnect = false;
                }
                catch (Exception e)
                {
                    // Any exception from Send or Receive restarts the exchange from the command
                    // byte, so a half-sent request is resent in full rather than resumed.
                    m_bReconnect = true;
                    InitiateReconnection("RemoteDeleteFileAsyncOptimized", 0, e.ToString());
                }
            } while (m_bReconnect);
            return m_nFileDelete;
        }

        #endregion

        #region ------ UnOptimised Functions ------
        /// <summary>
        /// The cursor is only swapped when it is not Wait, so hovering does not hide the busy
        /// cursor set while a listing is loading.
        /// </summary>
        private void RightTopPanelDeleteBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Hand;
        }

        private void RightTopPanelDeleteBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void RightTopPanelDeleteBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void RightTopPanelDeleteBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Typed characters drive type-ahead selection unless an item is being renamed (RightEdit).
        /// A single space is skipped here because PreviewKeyDown already sends Space to
        /// FolderListingSearch, so it is searched once.
        /// </summary>
        private void RightFolderListing_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                if (!RightEdit)
                {
                    string sText = e.Text;
                    if (sText != " ")
                    {
                        FolderListingSearch(sText, "right");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_OnPreviewTextInput : " + ex.ToString());
                // A failed search clears the accumulated search text so the next keystroke starts
                // a fresh match.
                searchtext = string.Empty;
            }
        }

        #region RightFolderListing Events
        /// <summary>
        /// Handles Delete, F5, F2 and Enter on the remote list. App.IsWebSocketFreeDic[0] is held
        /// false for the duration to mark the socket busy. It is restored at the end unless a
        /// worker thread was started to load a folder.
        /// </summary>
        private void RightFolderListing_KeyDown(object sender, KeyEventArgs e)
        {
            App.IsWebSocketFreeDic[0] = false;
            bool IsReconnection = false;
            try
            {
                if (e.Key == Key.Delete)
                {
                    if (JALVERAConstants.RightSourcePath == "Computer")
                    {
                        CommonUtilityFunctions.ShowMsgBox(this, strings.Text_Couldnotdeletefolderfile, 1, "RemotePC");
                        // The flag must be restored before this early return, since the normal
                        // reset at the end of the method is skipped.
                        App.IsWebSocketFreeDic[0] = true;
                        return;
                    }
                    RightClickDelete();
                }
                else if (e.Key == Key.F5)
                {
                    RemoteRefresh_Click(sender, e);
                }

                if (e.Key == Key.F2)
                {
                    //Computer path and Drives should Disabled.
                    if (RightHeader.Text != strings.Header_Computer)
                        SetCurrentRightItemInEditMode(true, sender);
                }
                else if (e.Key == Key.Return || e.Key == Key.Return)
                {
                    // When rightRemoteRename is set, this Enter is the one that finished a rename,
                    // so it only clears the flag instead of opening the item.
                    if (!rightRemoteRename)
                    {
                        if (RightFolderListing.SelectedItems.Count == 1)
                        {
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            if (RightFolderListing.SelectedItem != null)
                            {
                                FolderItem item = new FolderItem();
                                item = RightFolderListing.SelectedItem as FolderItem;
                                if (item.isFolder)
                                {
                                    string path = (RightFolderListing.SelectedItem as FolderItem).Path;
                                    JALVERAConstants.RightSourcePath = path;

                                    // Loops until the socket reports connected, triggering and
                                    // waiting on a reconnection on each unconnected pass before
                                    // checking again.
                                    bool m_bReconnect = false;
                                    do
                                    {
                                        if (SocketCommunication.GetInstance.CheckIfConnected())
                                        {
                                            m_bReconnect = false;
                                            // The flag brackets the header update so the header's
                                            // own change handling can tell the text came from the
                                            // listing and not from the user.
                                            bRemoteHeaderChangeFromListing = true;
                                            RightHeader.Text = path;
                                            bRemoteHeaderChangeFromListing = false;

                                            IsReconnection = true;
                                            // The folder load runs on a new STA thread so the UI
                                            // thread is not blocked by the socket exchange.
                                            // IsReconnection is set so the busy flag is not
                                            // released here while that thread still uses the
                                            // socket.
                                            Thread th = new System.Threading.Thread(() => { PopulateRemoteFolders(path, true, true); });
                                            th.SetApartmentState(ApartmentState.STA);
                                            th.Start();
                                        }
                                        else
                                        {
                                            m_bReconnect = true;
                                            InitiateReconnection("RightFolderListing_KeyDown", 0, "Return and Enter socket is not connected");
                                            CheckForReconnection("RightFolderListing_KeyDown", 0);
                                        }
                                    } while (m_bReconnect);

                                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile(item.Path + " is a file");
                                }
                            }
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                        }
                    }
                    else
                    {
                        rightRemoteRename = false;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_KeyDown : " + ex.ToString());
            }
            // Only released when no background load was started; every other path, including an
            // exception, frees the socket here.
            if (!IsReconnection)
                App.IsWebSocketFreeDic[0] = true;
        }

        /// <summary>
        /// Tracks Ctrl and swallows Ctrl+Up and Ctrl+Left so the list does not move its selection.
        /// The matching navigation is done on key-up in RightFolderListing_PreviewKeyUp.
        /// </summary>
        private void RightFolderListing_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.RightCtrl || e.Key == Key.LeftCtrl)
                {
                    IsCtlPressed = true;
                }
                if (e.Key == Key.Up)
                {
                    if (IsCtlPressed)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                if (e.Key == Key.Left)
                {
                    if (IsCtlPressed)
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // R is marked handled and fed to the search directly, and only outside rename mode
                // so editing a name still receives the key.
                if (e.Key == Key.R && !RightEdit)
                {
                    e.Handled = true;

                    FolderListingSearch("R", "right");
                }
                // Space is not marked handled, and OnPreviewTextInput ignores a single space, so
                // the search sees it only from here.
                if (e.Key == Key.Space && !RightEdit)
                {
                    FolderListingSearch(" ", "right");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_PreviewKeyDown : " + ex.ToString());
            }
        }

        /// <summary>
        /// Ctrl+Back goes to the remote home, Ctrl+Up to the parent folder and Ctrl+Left to the
        /// previous folder. Ctrl+Left acts only when PreviousRemoteFolderPaths has at least one
        /// entry to return to.
        /// </summary>
        private void RightFolderListing_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                //Selects the host
                if (e.Key == Key.Back)
                {
                    if (IsCtlPressed)
                        RemoteHome_Click(sender, e);
                }
                else if (e.Key == Key.Up)
                {
                    if (IsCtlPressed)
                        RemoteFolderUp_Click(sender, e);
                }
                //Go back to privious folder.
                else if (e.Key == Key.Left)
                {
                    if (IsCtlPressed == true && PreviousRemoteFolderPaths.Count > 0)
                        RemoteFolderPrevious_Click(sender, e);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_PreviewKeyUp : " + ex.ToString());
            }
        }

        private void RightFolderListing_KeyUp(object sender, KeyEventArgs e)
        {
            // IsCtlPressed is cleared only in this handler, when a Ctrl key is released while the
            // list receives key events.
            if (e.Key == Key.RightCtrl || e.Key == Key.LeftCtrl)
            {
                IsCtlPressed = false;
            }
        }
        private void hostToViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            // Return and Space are consumed so the keyboard cannot trigger the copy-to-viewer
            // button; only a click does.
            if (e.Key == Key.Return || e.Key == Key.Space)//when pressed Return or enter/ Space
            {
                //DO Nothing.
                e.Handled = true;

            }
        }



        /// <summary>
        /// Hit-tests the right-click point to record in IsRightClickOnheader whether it hit a
        /// column header and no row, which ContextMenuOpening reads next. It also restores the Name
        /// column width if a rename had widened it.
        /// </summary>
        private void RightFolderListing_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pt = e.GetPosition((UIElement)sender);
            HitTestResult result = VisualTreeHelper.HitTest(RightFolderListing, pt);

            ListBoxItem lvi = VisualHelperClass.GetParentOfType<ListBoxItem>(result.VisualHit);
            GridViewColumnHeader header = VisualHelperClass.GetParentOfType<GridViewColumnHeader>(result.VisualHit);

            IsRightClickOnheader = false;
            if (lvi == null && header != null)
            {
                IsRightClickOnheader = true;
            }


            if (_isFolderInRename)
            {
                RightName.Width = previousRightColumnWidth;
                _isFolderInRename = false;
            }
        }

        #region ----Context Menu----

        /// <summary>
        /// Shapes the context menu from the current state. At the "Computer" root, or on a header
        /// click, the menu is suppressed. Rename shows only for exactly one selected item, and
        /// Delete with its separator for at least one. For example, three selected items give
        /// Delete but no Rename.
        /// </summary>
        private void RightFolderListing_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                if (RightHeader.Text.ToString() == "Computer")
                {
                    e.Handled = true;
                }

                if (IsRightClickOnheader == true)
                {
                    // New Folder is collapsed for header clicks even though the menu is also
                    // suppressed, so its state is consistent if the menu is shown another way.
                    RightNewFolder.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
                else               
                    RightNewFolder.Visibility = Visibility.Visible;

                if (RightFolderListing.SelectedItems.Count != 1)
                {
                    RightRename.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RightRename.Visibility = Visibility.Visible;
                }

                if (RightFolderListing.SelectedItems.Count < 1)
                {

                    RightDelete.Visibility = Visibility.Collapsed;
                    Righteparator.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RightDelete.Visibility = Visibility.Visible;
                    Righteparator.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_ContextMenuOpening : " + ex.ToString());
            }
        }


        #endregion

        /// <summary>
        /// Enables the copy-to-viewer and delete buttons only when RemoteHome is enabled and
        /// something is selected. In every other case they are disabled and dimmed to half opacity.
        /// </summary>
        private void RightFolderListing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!RemoteHome.IsEnabled)
                {
                    Dispatcher.Invoke(() =>
                    {
                        hostToViewer.IsEnabled = false;
                        RightTopPanelDeleteBtn.IsEnabled = false;
                        RightTopPanelDeleteBtn.Opacity = 0.5;
                    });
                    return;
                }

                if (RightFolderListing.SelectedItems.Count == 0 || RightFolderListing.SelectedItem == null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        hostToViewer.IsEnabled = false;
                        RightTopPanelDeleteBtn.IsEnabled = false;
                        RightTopPanelDeleteBtn.Opacity = 0.5;
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        hostToViewer.IsEnabled = true;
                        RightTopPanelDeleteBtn.IsEnabled = true;
                        RightTopPanelDeleteBtn.Opacity = 1;
                    });
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_SelectionChanged : " + ex.ToString());
            }
        }

        private void RightFolderListing_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }
        #endregion

        #region hostToViewer / Copy To Viewer arrow button

        private void ReceiveText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void ReceiveText_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
        }

        private void ReceiveText_MouseLeave(object sender, MouseEventArgs e)
        {
            if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        #endregion




        #endregion

        /// <summary>
        /// ListFilesJson replaces the whole collection through this setter, and the change
        /// notification is what makes bindings pick up the new instance.
        /// </summary>
        public ObservableCollection<FolderItem> RightFolderList
        {
            get
            {
                return _RfolderList;
            }
            set
            {
                _RfolderList = value;
                NotifyPropertyChanged("RightFolderList");
            }
        }

        public ImageSource RightComboBoxImage
        {
            get
            {
                return _rightComboBoxImage;
            }
            set
            {
                _rightComboBoxImage = value;
                NotifyPropertyChanged("RightComboBoxImage");
            }
        }

        #region List File Function.
        ///////WORKING FUNCTION
        public bool ListFilesJson(string filePath, bool bUpdateHeader = true, int con = 0, bool transfer = false, bool bcheckreconnection = false)
        {
            // Fetches one remote folder listing and shows it in the right pane. It returns true
            // after a successful listing and false when the reply was not received, in which case
            // the header reverts to previouspath. Exceptions cause the whole request to be resent.
            // The con and transfer values pass through to every Send and Receive.
            // bcheckreconnection false skips the reconnection check on the first pass only.
            bool retVal = false;
            int Foldercount = 0;
            int FileCount = 0;

            // Navigation controls are disabled and the Wait cursor set before the request, so the
            // user cannot start another listing mid-exchange. Both exit paths re-enable them.
            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
            {
                RightTopPanel.IsEnabled = false;
                RightTopTopbar.IsEnabled = false;
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                RightFolderListing.IsHitTestVisible = false;
                RemoteFolderUp.IsHitTestVisible = false;
                hostToViewer.IsEnabled = false;
            }));

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }));

            RFilesList = new ObservableCollection<FolderItem>();
            RFoldersList = new ObservableCollection<FolderItem>();

            bool bReconnect = false;

            do
            {
                if (bcheckreconnection)
                {
                    CheckForReconnection("ListFilesJson", con);
                }
                // From the second pass onward the reconnection check always runs, whatever the
                // caller passed.
                bcheckreconnection = true;

                try
                {
                    // Paths are normalised to end in a backslash; for example "C:\Temp" becomes
                    // "C:\Temp\", and an empty path becomes "\", the root.
                    if (!filePath.EndsWith("\\"))
                    {
                        filePath += "\\";
                    }
                    RPCFTLog.WriteLogFile(con.ToString() + " -> filePath : " + filePath);

                    string serverFilePath = filePath;

                    // When hostOsType is "6" (bIsHostLinux below), the root "\" is sent to the
                    // server as "//" while filePath itself stays "\" for the header and ini logic.
                    if (App.hostOsType == "6" && filePath == "\\")
                    {
                        serverFilePath = "//";
                        RPCFTLog.WriteLogFile(con.ToString() + " -> FilePath for Linux Home Directory : " + serverFilePath);
                    }

                    //********************** Byte Transfer Changes **********************
                    var m_bPathData = new byte[1];
                    // Request frame: one GetJsonDirList command byte, a 4-byte length, then the
                    // UTF-8 path; "C:\Temp\" is sent with a length of 8.
                    m_bPathData[0] = (byte)SharedConstant.ClientCommands.GetJsonDirList;
                    SocketCommunication.GetInstance.Send(m_bPathData, m_bPathData.Length, con, transfer);

                    var remoteFilePath = System.Text.Encoding.UTF8.GetBytes(serverFilePath);
                    int nLen = remoteFilePath.Length;

                    SocketCommunication.GetInstance.Send(System.BitConverter.GetBytes(nLen), 4, con, transfer);
                    SocketCommunication.GetInstance.Send(remoteFilePath, nLen, con, transfer);
                    //********************** Byte Transfer Changes **********************

                    var jsonString = "";

                    RPCFTLog.WriteLogFile(con.ToString() + " -> Wait for Json Array");


                    bool m_bIsRecieved = true;
                    //Wait for Json Array
                    bool bIsHostLinux = false;
                    if (App.hostOsType == "6")
                    {
                        bIsHostLinux = true;
                    }

                    // m_bIsRecieved is passed by ref so the receive step can report whether a
                    // reply arrived, which selects the success or revert branch below.
                    var GotJsonArrayBytes = RecieveJsonByteArray(ref m_bIsRecieved, con, transfer);
                    RPCFTLog.WriteLogFile(con.ToString() + " -> Got Json Array");

                    if (m_bIsRecieved)
                    {
                        // Yields an empty string when the payload is empty or cannot be
                        // decompressed.
                        jsonString = UnZipByteArrayToString(GotJsonArrayBytes);

                        RPCFTLog.WriteLogFile(con.ToString() + " -> Json Array to Json Done");
                        List<HostFileDetails> hostFileDetails = new List<HostFileDetails>();

                        try
                        {
                            // A parse exception is swallowed here, keeping the empty list created
                            // above.
                            hostFileDetails = JsonConvert.DeserializeObject<List<HostFileDetails>>(jsonString);
                        }
                        catch (Exception)
                        {
                        }
                        // Get Folder List
                        List<FolderItem> FolderList = hostFileDetails.Where(y => y.nType != (int)SharedConstant.NodeType.PLAIN_FILE && y.nType != (int)SharedConstant.NodeType.DRIVE && IsExtDoesNotContains(y.m_name)).Select(x => new FolderItem()
                        {
                            bishostLinux = bIsHostLinux,
                            Path = WindowsPath(x.m_FullPath),
                            isFolder = true,
                            Image = GetHostFileImage(x.m_name, x.nType),
                            Folder = GetFolderName(filePath, x.m_name),//for the remote paths with invalid Directory name (e.g. E) given by linux
                            ModifiedDate = x.m_lmd,
                            nType = x.nType,
                        }).ToList();



                        // Only at the root with hostOsType "1" are folder icons replaced by
                        // special-folder icons chosen from each item's DisplayName.
                        if (filePath == "\\" && App.hostOsType == "1")
                        {
                            FolderList.ForEach(x => x.Image = GetRemoteSpecialFolderIcon(x.DisplayName));
                        }


                        // Get Drive List
                        List<FolderItem> DiiveList = hostFileDetails.Where(y => y.nType == (int)SharedConstant.NodeType.DRIVE && IsExtDoesNotContains(y.m_name)).Select(x => new FolderItem()
                        {
                            bishostLinux = bIsHostLinux,
                            Path = WindowsPath(x.m_FullPath),
                            isFolder = true,
                            Image = GetHostFileImage(x.m_name, x.nType),
                            Folder = GetFolderName(filePath, x.m_name),//for the remote paths with invalid Directory name (e.g. E) given by linux
                            ModifiedDate = x.m_lmd,
                            DisplayNameSort = "2" + GetFolderName(filePath, x.m_name),//for giving priority to drives on sorting
                            nType = x.nType

                        }).ToList();

                        // Get File List
                        List<FolderItem> FileList = hostFileDetails.Where(y => y.nType == (int)SharedConstant.NodeType.PLAIN_FILE && IsExtDoesNotContains(y.m_name)).Select(x => new FolderItem()
                        {
                            bishostLinux = bIsHostLinux,
                            Path = WindowsPath(x.m_FullPath),
                            isFolder = false,
                            Image = GetHostFileImage(x.m_name, x.nType),
                            Size = GetHostFileSize(x.lsize),
                            SizeInBytes = GetHostFileSizeBytes(x.lsize),
                            Folder = GetFolderName(filePath, x.m_name),//for the remote paths with invalid Directory name (e.g. E) given by linux
                            ModifiedDate = x.m_lmd,
                            nType = x.nType,
                        }).ToList();

                        // Entries were split by nType. Anything that is neither PLAIN_FILE nor
                        // DRIVE becomes a folder, DRIVE becomes a drive whose DisplayNameSort is
                        // prefixed "2", and PLAIN_FILE becomes a file. Names that are exactly one
                        // reserved character are dropped by IsExtDoesNotContains. The combined
                        // list keeps the order folders, drives, files.
                        List<FolderItem> RemoteFilesAndFolderList = new List<FolderItem>();
                        RemoteFilesAndFolderList.AddRange(FolderList);
                        RemoteFilesAndFolderList.AddRange(DiiveList);
                        RemoteFilesAndFolderList.AddRange(FileList);

                        RPCFTLog.WriteLogFile(con.ToString() + " -> Adding to List Done");
                        // Drives are counted as folders; with 3 folders, 2 drives and 4 files, the
                        // status reads "5 Folders, 4 Files".
                        Foldercount = FolderList.Count + DiiveList.Count;
                        FileCount = FileList.Count;
                        // The temporary lists and the raw bytes are cleared once counted.
                        // RemoteFilesAndFolderList is kept because the new bound collection is
                        // built from it.
                        jsonString = string.Empty;
                        Array.Clear(GotJsonArrayBytes, 0, GotJsonArrayBytes.Length);
                        FileList.Clear();
                        FolderList.Clear();
                        DiiveList.Clear();
                        hostFileDetails.Clear();


                        // Now update controls
                        Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            // Done at DataBind priority on the UI thread. Assigning a new
                            // collection through the property raises the change notification, and
                            // the selection is reset so no stale item stays selected.
                            RightFolderList.Clear();
                            RightFolderList = new ObservableCollection<FolderItem>(RemoteFilesAndFolderList);

                            RFoldersList.Clear();
                            RFilesList.Clear();
                            RightFolderListing.Items.Refresh();
                            RightFolderListing.SelectedItem = null;
                        }));


                        Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            // The cursor is reset only if it is still Wait, leaving any other
                            // cursor set meanwhile untouched.
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                            }

                            RightFolderListing.IsHitTestVisible = true;
                        }));

                        Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            // Picks the status text from the two counts: both, folders only, files
                            // only, or the no-items message when both are zero.
                            if (Foldercount > 0)
                            {
                                if (FileCount > 0)
                                {
                                    RemoteItemCountDis.Text = Foldercount.ToString() + " " + strings.Text_Folders + ", " + FileCount.ToString() + " " + strings.Text_Files;
                                }
                                else
                                {
                                    RemoteItemCountDis.Text = Foldercount.ToString() + " " + strings.Text_Folders;
                                }
                            }
                            else
                            {
                                if (FileCount > 0)
                                {
                                    RemoteItemCountDis.Text = FileCount.ToString() + " " + strings.Text_Files;
                                }
                                else
                                {
                                    RemoteItemCountDis.Text = strings.Text_NoFilesorFolders;
                                }
                            }

                        }));

                        // Update Remote Header Path
                        Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            // When bUpdateHeader is false, the header and RightSourcePath are left
                            // as they are. The root "\" is shown and stored as "Computer".
                            if (bUpdateHeader)
                            {
                                if (!string.IsNullOrEmpty(filePath) && filePath != "\\")
                                    JALVERAConstants.RightSourcePath = filePath;
                                else
                                    JALVERAConstants.RightSourcePath = "Computer";

                                bRemoteHeaderChangeFromListing = true;
                                RightHeader.Text = JALVERAConstants.RightSourcePath;
                                UpdateRightComboboxIcon(JALVERAConstants.RightSourcePath);
                                bRemoteHeaderChangeFromListing = false;
                            }
                        }));

                        retVal = true;
                    }
                    else
                    {
                        // A failed listing of the root exits the process with code 0, since there
                        // is no earlier folder to fall back to.
                        if (filePath == "\\"/*File path is Root Path*/)
                        {
                            RPCFTLog.WriteLogFile(con.ToString() + " -> Root Path don't have Permision So Exit");
                            Environment.Exit(0);
                        }


                        // Otherwise the header reverts to previouspath, or to "Computer" when no
                        // previous path is set, and the list keeps its old items.
                        Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            RightFolderListing.Items.Refresh();
                            RightFolderListing.SelectedItem = null;

                            if (!string.IsNullOrEmpty(previouspath))
                                JALVERAConstants.RightSourcePath = previouspath;
                            else
                                JALVERAConstants.RightSourcePath = "Computer";

                            RightHeader.Text = JALVERAConstants.RightSourcePath;
                            UpdateRightComboboxIcon(JALVERAConstants.RightSourcePath);
                        }));

                        Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                        {
                            if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                            {
                                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                            }
                            RightTopPanel.IsEnabled = true;
                            RightTopTopbar.IsEnabled = true;
                            RemoteFolderUp.IsHitTestVisible = true;
                            RightFolderListing.IsHitTestVisible = true;
                        }));

                        retVal = true;
                        // Returns false straight from the loop. This skips the ini write and the
                        // final re-enable block, which is why this branch re-enables the controls
                        // itself just above.
                        return false;
                    }
                    bReconnect = false;
                }
                catch (Exception e)
                {
                    // Any exception, including one thrown while building the lists, triggers a
                    // reconnection and a full resend of the request on the next pass.
                    bReconnect = true;
                    InitiateReconnection("ListFilesJson", con, e.ToString());
                }
            } while (bReconnect);


            // Reached only after a successful listing. The last remote path is saved in
            // HostDesc.ini under FTRemotePath, keyed by App.hostMacID, with the root stored as
            // "Computer".
            IniFileForUnicode ini = new IniFileForUnicode("HostDesc.ini");
            if (filePath == "\\")//ROOT DRIVE.
            {
                ini.WriteUnicode("FTRemotePath", "Computer", App.hostMacID);
            }
            else
                ini.WriteUnicode("FTRemotePath", filePath, App.hostMacID);

            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
            {
                RightTopPanel.IsEnabled = true;
                RightTopTopbar.IsEnabled = true;
                if (Mouse.OverrideCursor == System.Windows.Input.Cursors.Wait)
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                }
                RemoteFolderUp.IsHitTestVisible = true;
                RightFolderListing.IsHitTestVisible = true;
            }));

            return retVal;
        }

        bool IsExtDoesNotContains(string m_name)
        {
            // List.Contains compares whole strings, so a name is rejected only when it is exactly
            // one of these characters; "?" is dropped but "a?b" is kept.
            List<string> InvalidFolderNames = new List<string>() {
                        "\a",
                                    "\b",
                                    "\f",
                                    "\n",
                                    "\r",
                                    "\t",
                                    "\v",
                                    "\0",
                                    "\\",
                                    "/",
                                    "*",
                                    "?",
                                    "\"",
                                    "<",
                                    ">",
                                    "|"
                                    };
            if (!InvalidFolderNames.Contains(m_name))
                return true;
            return false;
        }

        string GetFolderName(string filePath, string m_name)
        {
            // At the root, for hosts whose hostOsType is not "1", a colon is appended to names
            // lacking one, so "E" becomes "E:" while "C:" is unchanged. Names below the root are
            // returned as given.
            if (filePath == "\\"
                && App.hostOsType != "1"
                && !m_name.Contains(':'))
                m_name = m_name + ":";


            return m_name;
        }

        private string GetHostFileSize(string lsize)
        {
            // Returns the size string unchanged when it parses to a non-negative number and "NA"
            // when it is empty or negative; for example "-1" gives "NA". A non-numeric value makes
            // Convert.ToInt64 throw, which is not caught here.
            if (!string.IsNullOrEmpty(lsize) && Convert.ToInt64(lsize) >= 0)
            {
                return lsize;
            }
            return "NA";
        }

        private long GetHostFileSizeBytes(string lsize)
        {
            // Parses the size to a long, giving 0 for empty or unparsable input; negative values
            // pass through, so "-1" gives -1.
            if (!string.IsNullOrEmpty(lsize) && !string.IsNullOrEmpty(lsize))
            {
                long m_lSize = 0;
                try
                {
                    m_lSize = Convert.ToInt64(lsize);
                }
                catch (Exception)
                {
                }

                return m_lSize;
            }
            return 0;
        }

        private string UnZipByteArrayToString(byte[] bytes)
        {
            string retVal = string.Empty;

            try
            {
                // Gunzips the bytes and decodes them as UTF-8. Null, empty or corrupt input yields
                // an empty string, with the failure logged.
                if (bytes != null && bytes.Length > 0)
                {
                    using (var source = new MemoryStream(bytes))
                    {
                        using (var destination = new MemoryStream())
                        {
                            // The gzip stream is disposed before destination.ToArray is read.
                            using (var stream = new GZipStream(source, CompressionMode.Decompress))
                            {
                                CopyTo(stream, destination);
                            }
                            return Encoding.UTF8.GetString(destination.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UnZipByteArrayToString : " + e.ToString());
            }

            return retVal;
        }

        private void CopyTo(Stream src, Stream dest)
        {
            // Copies in 50 KB chunks until Read returns 0 at the end of the decompressed stream.
            byte[] bytes = new byte[50 * 1024]; //50 KB buffer

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Reads length-prefixed chunks from the socket and concatenates them, stopping at the
        /// first length that is zero or negative. Lengths of 100, 20 and then 0 yield a 120-byte
        /// array.
        /// </summary>
        private byte[] RecieveJsonByteArray1()
        {
            List<byte> bytesList = new List<byte>();

            while (true)
            {
                byte[] bLength = new byte[4];
                SocketCommunication.GetInstance.Receive(ref bLength, 4, 0, 0, false);

                var bitLen = BitConverter.ToInt32(bLength, 0);

                if (bitLen <= 0)
                    break;

                byte[] dataByte = new byte[bitLen];
                SocketCommunication.GetInstance.Receive(ref dataByte, bitLen, 0, 0, false);

                bytesList.AddRange(dataByte);
            }

            return bytesList.ToArray();
        }
        #endregion
        #endregion
    }
}

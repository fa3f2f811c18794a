/*
 * Lets the user browse the remote host's file system in the right-hand pane of the transfer
 * window. The double-click, refresh, home and previous handlers start STA worker threads, or for
 * previous work partly on the UI thread. Listing goes through PopulateRemoteFolders or
 * RefreshRemoteFolderListing, which check the websocket link for connection types 2 and 4. They
 * list through ListFilesJson or ListFiles as VersionCheckForListJson decides, then marshal header,
 * combo box icon and button updates to the UI thread with Dispatcher.Invoke.
 * App.IsWebSocketFreeDic[0] is held false while a listing or navigation uses the channel, and
 * visited paths go on the PreviousRemoteFolderPaths stack with sPreviousRemoteQueuePath as the
 * current entry. Host replies are read as length-prefixed chunks where certain negative lengths
 * produce permission messages, and icons are cached per folder, drive, extension and special
 * folder name.
 */
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using DataObject = System.Windows.DataObject;
using Point = System.Windows.Point;
using System.Globalization;
using Etier.IconHelper;
using Size = System.Drawing.Size;
using Image = System.Drawing.Image;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Backs the remote combo box list. The setter raises change notification only when the
        /// whole collection is replaced; PopulateRemoteFolders clears and refills the existing
        /// instance, so bindings rely on the ObservableCollection's own notifications there.
        /// </summary>
        public ObservableCollection<FolderItem> RemoteDropDownList
        {
            get { return remoteDropDownList; }
            set
            {
                remoteDropDownList = value;
                NotifyPropertyChanged("RemoteDropDownList");
            }
        }

        #region Progress Bar Functions

        // this function is used to receive length-prefixed data chunks from host
        private byte[] RecieveJsonByteArray(ref bool hostpathpermission, int con = 0, bool transfer = false)
        {
            // Reads a 4-byte length, then that many payload bytes, then the next 4-byte length,
            // repeating until a length of zero or less arrives. Every payload byte is appended
            // here. If an exception occurs, the bytes gathered so far are returned instead of an
            // error, so the result can be partial or empty.
            List<byte> allDataRecievedList = new List<byte>();
            try
            {
                byte[] getDataBuffer = new byte[4];
                int chunckLength;

                // BitConverter decodes the prefix in the machine's own byte order, which is
                // little-endian on typical Windows hardware, so the host must send the length that
                // way. This first header read passes -1 as the third argument, while the later
                // reads pass 0.
                SocketCommunication.GetInstance.Receive(ref getDataBuffer, 4, -1, con, transfer);
                chunckLength = BitConverter.ToInt32(getDataBuffer, 0);

                if (App.ISHostMAC)
                {
                    RPCFTLog.WriteLogFile("Length RECEIVED: " + chunckLength);
                    // For a host flagged as MAC, a length of -7 clears hostpathpermission and
                    // shows the grant-access message on the UI thread. The returned single zero
                    // byte is not payload; hostpathpermission is what reports the denial.
                    if (chunckLength == -7)
                    {
                        hostpathpermission = false;
                        Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                        {
                            CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_GrantaccesstothisfolderfromyourremotemachinesSecurityPrivacypreferenceslocatedinSystemPreferencesFilesandFolders, 1, "");

                        }));
                        return new byte[1];
                    }
                }

                // This check depends only on hostOsType "6", not on ISHostMAC. A -7 here gets the
                // same permission handling but a smaller message box.
                if (App.hostOsType == "6" && chunckLength == -7)
                {
                    hostpathpermission = false;
                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                    {
                        CommonUtilityFunctions.ShowSmallMsgBox(this, "Permission to Access is denied", 1, "");

                    }));
                    return new byte[1];
                }

                if (App.hostOsType == "4")
                {
                    RPCFTLog.WriteLogFile("Length RECEIVED: " + chunckLength);

                    // A -4 from a type "4" host means the host is still waiting.
                    // ShowPermessionMessageBox shows a notice, blocks until the next 4-byte length
                    // arrives and overwrites chunckLength with it. A positive value then falls
                    // through to the normal read loop below.
                    if (chunckLength == -4)
                    {
                        ShowPermessionMessageBox(ref chunckLength, this, "Waiting for permissions to read files and folders", 1, "");

                        // A -6 after the wait clears hostpathpermission, shows the not-public
                        // message and returns a 1-byte array.
                        if (chunckLength == -6)
                        {
                            hostpathpermission = false;

                            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                            {
                                CommonUtilityFunctions.ShowSmallMsgBox(this, "The Access was denied because of specified directory is not public", 1, "");

                            }));

                            return new byte[1];
                        }

                        // A -10 after the wait shows the connection-failed message and closes the
                        // transfer window. Because -10 is not positive, the read loop below is
                        // skipped and an empty array is returned.
                        if (chunckLength == -10)
                        {
                            Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                            {
                                try
                                {
                                    // German culture gets the exclamation icon; every other
                                    // culture gets the info icon.
                                    if (System.Globalization.CultureInfo.CurrentCulture.Name == "de-DE")
                                    {
                                        CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain, (int)ProUXMessageBox.Icon.Excl, "CalvaBex");
                                    }
                                    else
                                    {
                                        CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain, (int)ProUXMessageBox.Icon.Info, "CalvaBex");
                                    }
                                }
                                catch(Exception ex)
                                {
                                    RPCFTLog.WriteLogFile("E @ RecieveJsonByteArray -10 case : " + ex.ToString());
                                }
                            }));

                            //close the currently open FT console window
                            SendCloseFTCommandToHost();
                        }
                    }
                }

                // Reading in pieces of at most 64 KB keeps each buffer allocation bounded,
                // whatever size the host announces for a chunk.
                const int receivePieceSize = 64 * 1024;
                // Example: lengths 100000 and then 0 are read as pieces of 65536 and 34464 bytes,
                // after which the next header of 0 ends the loop and 100000 bytes are returned.
                while (chunckLength > 0)
                {
                    // recieve the remaining data piece by piece
                    int remaining = chunckLength;
                    while (remaining > 0)
                    {
                        int pieceLength = Math.Min(remaining, receivePieceSize);
                        byte[] dataBuffer = new byte[pieceLength];

                        SocketCommunication.GetInstance.Receive(ref dataBuffer, pieceLength, 0, con, transfer);

                        // store the data recived
                        allDataRecievedList.AddRange(dataBuffer);
                        remaining -= pieceLength;
                    }
                    //get chunck length of the data to be read fomm queue
                    byte[] LengthBuffer = new byte[4];
                    // Each chunk is followed by another 4-byte header, so the host ends the stream
                    // by sending a non-positive length.
                    SocketCommunication.GetInstance.Receive(ref LengthBuffer, 4, 0, con, transfer);
                    chunckLength = BitConverter.ToInt32(LengthBuffer, 0);
                }
            }
            catch (Exception excep)
            {
                RPCFTLog.WriteLogFile("E @ RecieveJsonByteArray : " + excep.ToString());
            }
            return allDataRecievedList.ToArray();
        }
        /// <summary>
        /// Shows a modeless notice on the UI thread, then blocks the calling thread on a socket
        /// read for the next 4-byte length, stores it in chuncklen and closes the notice. The read
        /// is blocking, so calling this on the UI thread would freeze the window until the host
        /// answers.
        /// </summary>
        public void ShowPermessionMessageBox(ref int chuncklen, Window parent, string displayString, int displayType = (int)ProUXMessageBox.Icon.Excl, string header = "")
        {
            JALVERASmallMessageBox msgBox = null;
            try
            {
                msgBox = null;
                Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                {
                    msgBox = new JALVERASmallMessageBox(displayString, displayType, header, true);
                    if (parent == null || parent.WindowState == WindowState.Minimized)
                    {
                        msgBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                    else
                    {
                        msgBox.Owner = parent;
                        msgBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        // Show is modeless and returns at once, so the parent's 0.7 dimming is
                        // undone right after the notice appears.
                        parent.Opacity = 0.7;
                    }
                    msgBox.ShowInTaskbar = false;
                    msgBox.Show();
                    if (parent != null)
                    {
                        parent.Opacity = 1;
                    }
                }));

                byte[] getDataBuffer = new byte[4];
                // This read always uses connection 0 with transfer false, whatever connection the
                // caller of RecieveJsonByteArray used.
                SocketCommunication.GetInstance.Receive(ref getDataBuffer, 4, -1, 0, false);
                 chuncklen = BitConverter.ToInt32(getDataBuffer, 0);
                RPCFTLog.WriteLogFile("Length RECEIVED: " + chuncklen);
                int waitLoop = 0;
                // Dispatcher.Invoke above runs synchronously, so msgBox is normally assigned by
                // now. The loop polls every 100 ms and gives up after eleven tries.
                while (msgBox == null)
                {
                    waitLoop++;
                    Thread.Sleep(100);
                    if (waitLoop > 10)
                        break;
                }
                Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                {
                    msgBox.Close();
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ShowPermessionMessageBox : " + ex.ToString());
            }
        }
        //this function is used to send close Switch_FT to host
        private void SendCloseFTCommandToHost()
        {
            // Marks the transfer UI as closed, records the session end time when the version check
            // allows and the suite launched the window, resets the cursor on the UI thread and
            // calls UserClose(true).
            RPCFTLog.WriteLogFile("Send Close FT Command To Host Start");
            try
            {
                // Cleared first, so the flag already reads closed before the session update and
                // UserClose run.
                App.IsFTUIOpen = false;
                if (VersionCheckForSessionId() >= 0 && App.suiteLaunch)
                {
                    UpdateSessionEndTime(false);
                }

                Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                }));
                UserClose(true);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SendCloseFTCommandToHost : " + ex.ToString());
            }

            RPCFTLog.WriteLogFile("Send Close FT Command To Host End");
        }

        #endregion

        #region Icon Functions
        // this function is used to get file image based on the page
        private ImageSource GetHostFileImage(string m_name, int nType)
        {
            // Images are cached in RemoteIconCollection under "Folder", "Drive" or the file
            // extension with its dot. Any other nType, or any exception, falls through to the
            // bundled rpcfile.png image.
            ImageSource returnImage = null;
            try
            {
                if (nType == 1)         // for Folders
                {
                    if (RemoteIconCollection.ContainsKey("Folder"))
                    {
                        returnImage = RemoteIconCollection["Folder"];
                    }
                    else
                    {
                        returnImage = BitmapSourceFromIcon(IconReader.GetDefaultFolderIcon(IconReader.IconSize.Small));
                        RemoteIconCollection.Add("Folder", returnImage);
                    }
                    // Freeze makes the image immutable so WPF allows its use from threads other
                    // than the one that created it. These methods are called from worker threads.
                    returnImage.Freeze();
                    return returnImage;
                }
                if (nType == (int)SharedConstant.NodeType.DRIVE)         // for drives
                {
                    if (RemoteIconCollection.ContainsKey("Drive"))
                    {
                        returnImage = RemoteIconCollection["Drive"];
                    }
                    else
                    {
                        returnImage = BitmapSourceFromIcon(IconReader.GetDefaultDriveIcon(IconReader.IconSize.Small));
                        RemoteIconCollection.Add("Drive", returnImage);
                    }
                    returnImage.Freeze();
                    return returnImage;
                }
                if (nType == (int)SharedConstant.NodeType.PLAIN_FILE)         // for files
                {
                    // "report.txt" gives the key ".txt". A name without a dot makes LastIndexOf
                    // return -1, Substring throws, and the catch leads to the fallback image.
                    string sMName = m_name.Substring(m_name.LastIndexOf("."));

                    if (RemoteIconCollection.ContainsKey(sMName))
                    {
                        returnImage = RemoteIconCollection[sMName];
                    }
                    else
                    {
                        returnImage = BitmapSourceFromIcon(IconReader.IconFromExtension(sMName, IconReader.IconSize.Small));
                        RemoteIconCollection.Add(sMName, returnImage);
                    }
                    returnImage.Freeze();
                    return returnImage;

                }
            }
            catch (Exception)
            {
            }
            // The fallback image is loaded from the application resources on each call and is not
            // cached.
            returnImage = System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Application.GetResourceStream(new Uri("/Images/rpcfile.png", UriKind.RelativeOrAbsolute)).Stream);
            returnImage.Freeze();
            return returnImage;
        }

        // this function is used to save the latest host direcetory to ini file
        private void SaveDirectory()
        {
            try
            {
                // Reads IsHostServerMachine for this host's MAC id. When it is "1", an empty
                // FTRemotePath is written, so no remote folder is remembered; otherwise the
                // current header text is saved.
                IniFile file = new IniFile("JALVERASettings.ini");
                string strIsHost = file.Read("IsHostServerMachine", App.hostMacID);
                IniFileForUnicode IniUnicode = new IniFileForUnicode("HostDesc.ini");
                if (strIsHost == "1")
                {
                    IniUnicode.WriteUnicode("FTRemotePath", "", App.hostMacID);
                }
                else
                {
                    // RightHeader is a UI control, so its Text is read inside a Dispatcher call.
                    Dispatcher.Invoke(new System.Action(() =>
                    {

                        IniUnicode.WriteUnicode("FTRemotePath", RightHeader.Text, App.hostMacID);
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception : SaveDirectory : " + ex);
            }
        }
        /// <summary>
        /// Looks up a cached icon by special folder name. On a miss, it extracts the icon from the
        /// mapped local path, caches it and freezes it. Names without a mapping get the default
        /// folder image.
        /// </summary>
        public ImageSource GetRemoteSpecialFolderIcon(string foldername)
        {
            if (RemoteSpecialIconCollection.ContainsKey(foldername))
            {
                return RemoteSpecialIconCollection[foldername];
            }

            else if (LocaltoRemoteSpecialIconPathsMapping.ContainsKey(foldername))
            {
                string path = LocaltoRemoteSpecialIconPathsMapping[foldername];
                ImageSource retrieveIcon = BitmapSourceFromIcon(ExtractIconsFromPath(path));
                RemoteSpecialIconCollection.Add(foldername, retrieveIcon);
                retrieveIcon.Freeze();
                return retrieveIcon;
            }
            return GetDefaulrFolderImageSourceIcon();
        }
        private void UpdateRightComboboxIcon(string sFolderPath)
        {
            try
            {
                ImageSource ImgForComboBox = null;
                // Root forms of the path, the literal "Computer", the localized header or a single
                // backslash, all show the PC image.
                if (sFolderPath == "Computer" || sFolderPath == global::ObbeZa.Properties.strings.Header_Computer || sFolderPath == "\\")
                {
                    ImgForComboBox = LocalRemotePCImage;
                }
                else if (RemoteDropDownDrivesDict.ContainsKey(sFolderPath) ||
                    RemoteDropDownDrivesDict.ContainsKey(sFolderPath + "\\") ||
                    (!string.IsNullOrEmpty(sFolderPath) && RemoteDropDownDrivesDict.ContainsKey(sFolderPath.TrimEnd('\\'))))
                {
                    // The drive test accepts the path with or without a trailing backslash: "C:"
                    // matches the key "C:\" through the added backslash, and "C:\" matches "C:"
                    // through TrimEnd. The keys come from the drive entries that
                    // PopulateRemoteFolders records.
                    ImgForComboBox = GetHostFileImage("", (int)imgItemType.Drive);
                }
                else
                {
                    // Reverse lookup from path to display name, with the same trailing-backslash
                    // tolerance. When nothing matches, FirstOrDefault yields a default pair whose
                    // Key is null, and the default folder icon is used.
                    var keyValue = RemoteDropDownDict.FirstOrDefault(x => x.Value == sFolderPath || x.Value == sFolderPath + "\\" || (!string.IsNullOrEmpty(sFolderPath) && x.Value == sFolderPath.TrimEnd('\\'))).Key;
                    if (string.IsNullOrEmpty(keyValue))
                    {
                        ImgForComboBox = GetDefaulrFolderImageSourceIcon();
                    }
                    else
                    {

                        ImgForComboBox = GetRemoteSpecialFolderIcon(keyValue);
                    }

                }
                if (ImgForComboBox != null)
                    Dispatcher.Invoke(new System.Action(() =>
                    {

                        // RightComboBoxImage is bound to the UI, so it is assigned on the
                        // dispatcher thread.
                        RightComboBoxImage = ImgForComboBox;
                    }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateRightComboboxIcon : " + ex.ToString());
            }
        }

        #endregion

        #region RemoteFunctions
        //function used to get remote drives and folders
        private void PopulateRemoteFolders(string path, bool bUpdateHeader = true, bool bUpdatePreviousPath = true)
        {
            // Marks the shared channel busy. Both exits, the early return for a lost websocket and
            // the end of the method, set it back to true.
            App.IsWebSocketFreeDic[0] = false;
            try
            {
                // For connection types 2 and 4, a lost websocket ends the call without listing and
                // without touching the path history.
                if (App.connType == 2 || App.connType == 4)
                {
                    var checkWebsocketConnection = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
                    if (!checkWebsocketConnection)
                    {
                        RPCFTLog.WriteLogFile("PopulateRemoteFolders Websockcheck : " + checkWebsocketConnection);
                        Dispatcher.Invoke(new System.Action(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Arrow;
                        }));

                        App.IsWebSocketFreeDic[0] = true;
                        return;
                    }
                }
                // "Computer" lists the host root "\". Its success result is not checked, and the
                // drop-down is rebuilt from whatever RightFolderList then holds.
                if (path.Equals("Computer"))
                {


                    if (VersionCheckForListJson())
                    {
                        ListFilesJson("\\", bUpdateHeader);
                    }
                    else
                    {
                        ListFiles("\\");
                    }


                    // get all drives from source panel list
                    Dispatcher.Invoke(new System.Action(() =>
                    {
                        // Dictionary.Add throws on a repeated display name or drive path.
                        // Dispatcher.Invoke passes that exception back to this thread, where the
                        // catch below also cancels the history update.
                        RemoteDropDownDict.Clear();
                        RemoteDropDownList.Clear();
                        RemoteDropDownDrivesDict.Clear();
                        foreach (var item in RightFolderList)
                        {
                            RemoteDropDownDict.Add(item.DisplayName, item.Path);
                            RemoteDropDownList.Add(item);
                            if (item.nType == (int)imgItemType.Drive)
                                RemoteDropDownDrivesDict.Add(item.Path, true);
                        }

                        // At the root, Home, Up, new folder, delete and host-to-viewer transfer
                        // are all disabled.
                        RemoteHome.IsEnabled = false; RemoteHome.Opacity = 0.5;
                        RemoteFolderUp.IsEnabled = false; RemoteFolderUp.Opacity = 0.5;
                        RightTopPanelCreateNewFolderBtn.Opacity = 0.5; RightTopPanelDeleteBtn.Opacity = 0.5;
                        RightTopPanelCreateNewFolderBtn.IsEnabled = false; RightTopPanelDeleteBtn.IsEnabled = false;
                        hostToViewer.IsEnabled = false;
                    }));

                    // update right combobox with computer
                    Application.Current.Dispatcher.Invoke(new System.Action(() =>
                     {
                         Mouse.OverrideCursor = Cursors.Wait;

                         if (bUpdateHeader)
                         {
                             // The flag is raised only while RightHeader.Text is assigned, which
                             // marks the header change as coming from a listing rather than from
                             // the user typing.
                             bRemoteHeaderChangeFromListing = true;
                             RightHeader.Text = path;
                             bRemoteHeaderChangeFromListing = false;
                             UpdateRightComboboxIcon(path.Trim());
                         }

                         JALVERAConstants.RightSourcePath = path.Trim();
                     }));

                }
                else
                {
                    // For a real folder, the header, combo icon and RightSourcePath change only
                    // when the listing reports success. The buttons below are re-enabled either
                    // way, with delete left disabled.
                    bool IssuccessResponse = false;
                    if (VersionCheckForListJson())
                    {
                        IssuccessResponse = ListFilesJson(path, bUpdateHeader);
                    }
                    else
                    {
                        IssuccessResponse = ListFiles(path);
                    }

                    if (IssuccessResponse)
                    {
                        Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Wait;

                            if (bUpdateHeader)
                            {
                                bRemoteHeaderChangeFromListing = true;
                                RightHeader.Text = path;
                                UpdateRightComboboxIcon(path.Trim());
                                bRemoteHeaderChangeFromListing = false;
                            }
                            JALVERAConstants.RightSourcePath = path.Trim();
                        }));
                    }
                    Dispatcher.Invoke(new System.Action(() =>
                    {
                        RemoteHome.IsEnabled = true; RemoteHome.Opacity = 1;
                        RemoteFolderUp.IsEnabled = true; RemoteFolderUp.Opacity = 1;
                        RightTopPanelCreateNewFolderBtn.Opacity = 1;
                        RightTopPanelDeleteBtn.Opacity = 0.5;
                        RightTopPanelCreateNewFolderBtn.IsEnabled = true;
                        RightTopPanelDeleteBtn.IsEnabled = false;
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in PopulateRemoteFolders  " + ex.ToString());
                bUpdatePreviousPath = false;
            }
            // History is recorded only when the caller asks for it and no exception occurred. The
            // previous button passes false so that a popped path is not pushed back.
            if (bUpdatePreviousPath)
            {
                UpdatePreviousPathToRemoteQueue(path);
            }

            // The cursor is reset on every path that reaches here, including failed listings.
            Dispatcher.Invoke(new System.Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }));

            App.IsWebSocketFreeDic[0] = true;
        }

        //function is used to refresh remote folder information based remote path passed
        private void RefreshRemoteFolderListing(string path, bool wait = false, int con = 0, bool bUDPtransfer = false)
        {
            // Holds the channel flag like PopulateRemoteFolders, but re-lists the current folder
            // without touching the header, combo icon or path history.
            App.IsWebSocketFreeDic[0] = false;

            try
            {
                if (App.connType == 2 || App.connType == 4)
                {
                    var checkWebsocketConnection = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
                    if (!checkWebsocketConnection)
                    {
                        RPCFTLog.WriteLogFile("RefreshRemoteFolderListing Websockcheck : " + checkWebsocketConnection);
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Arrow;
                        }));

                        App.IsWebSocketFreeDic[0] = true;
                        return;
                    }
                }
                // A pending manual keyboard focus is turned into IsRenameCallMultipletime for the
                // duration of the refresh. The flag is cleared after scrolling.
                if (IsManualKeyBoardFocus)
                {
                    IsRenameCallMultipletime = true;
                    IsManualKeyBoardFocus = false;
                }
                // The listing call receives a path ending in a backslash, for example "D:\Docs"
                // becomes "D:\Docs\".
                if (!path.EndsWith("\\"))
                {
                    path = path + "\\";
                }
                // The JSON listing ignores the wait argument; only ListFiles receives it.
                if (VersionCheckForListJson())
                {
                    ListFilesJson(path, false, con, bUDPtransfer);
                }
                else
                {
                    ListFiles(path, wait, con, bUDPtransfer);
                }
                

                try
                {
                    // scroll top of the list wehnever the folder content is refreshed
                    Dispatcher.Invoke(new System.Action(() =>
                    {
                        // Scrolling to the first item only happens when the list has items. Errors
                        // while scrolling are ignored so they do not count as a failed refresh.
                        if (RightFolderListing != null && RightFolderListing.Items.Count > 0)
                        {
                            RightFolderListing.ScrollIntoView(RightFolderListing.Items[0]);
                        }
                    }));
                }
                catch (Exception)
                {

                }
                IsRenameCallMultipletime = false;
            }
            catch (SocketException excep)
            {
                // Socket failures and disposed sockets start a reconnection on the same connection
                // index that the listing used.
                InitiateReconnection("RefreshRemoteFolderListing SocketException", con, excep.ToString());
            }
            catch (ObjectDisposedException excep)
            {
                InitiateReconnection("RefreshRemoteFolderListing ObjectDisposedException", con, excep.ToString());
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in RefreshRemoteFolderListing  " + ex.ToString());
            }
            App.IsWebSocketFreeDic[0] = true;
        }
        #endregion

        #region Remote Browsing
        // right list mouse double click event
        //used to check whether double click is performed from valid location
        private void RightList_MoseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A right-button double click never navigates. At the root it is also marked
                // handled.
                if (e.ChangedButton == MouseButton.Right)
                {
                    if (RightHeader.Text.ToString() == "Computer")
                    {
                        e.Handled = true;
                    }
                    return;
                }

                Point p = e.GetPosition((UIElement)sender);

                // Hit testing tells a click on a row apart from a click on a column header or on
                // empty space.
                HitTestResult r = VisualTreeHelper.HitTest(RightFolderListing, p);
                ListBoxItem itemClicked = VisualHelperClass.GetParentOfType<ListBoxItem>(r.VisualHit);
                GridViewColumnHeader columnClicked = VisualHelperClass.GetParentOfType<GridViewColumnHeader>(r.VisualHit);

                // Empty space clears both focus and selection, while a header click clears only
                // focus. IsManualKeyBoardFocus records that focus was dropped on purpose.
                if (itemClicked == null && columnClicked == null)
                {
                    IsManualKeyBoardFocus = true;
                    Keyboard.ClearFocus();
                    RightFolderListing.SelectedItem = null;
                    return;
                }
                else if (itemClicked == null && columnClicked != null)
                {
                    IsManualKeyBoardFocus = true;
                    Keyboard.ClearFocus();
                    return;
                }

                if (IsFolderAndFileInEditMode)
                {
                    return;
                }

                // Leaving rename mode restores the name column to the width saved before the
                // rename.
                if (_isFolderInRename)
                {
                    RightName.Width = previousRightColumnWidth;
                    _isFolderInRename = false;
                }

                // The called handler starts its own worker and returns, so this pair covers only
                // that synchronous part. PopulateRemoteFolders manages the flag itself while it
                // lists.
                App.IsWebSocketFreeDic[0] = false;

                RightFolderListing_MouseDoubleClick(sender, e);

                App.IsWebSocketFreeDic[0] = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightList_MoseDoubleClick : " + ex.ToString());
            }
        }
        // used in rightlist_mouseDoubleClick
        //right fodler listing mouse dbl click event (used in rightlist_mouse double click)
        private void RightFolderListing_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string path;
            try
            {
                // The Wait cursor set here is reset by PopulateRemoteFolders when the worker
                // finishes, or below for files.
                RightEdit = false;
                Mouse.OverrideCursor = Cursors.Wait;

                if (RightFolderListing.SelectedItem != null)
                {
                    FolderItem selected_item = new FolderItem();

                    selected_item = RightFolderListing.SelectedItem as FolderItem;

                    // Only folders navigate. A double-clicked file is logged and the cursor is
                    // restored.
                    if (selected_item.isFolder)
                    {
                        path = (RightFolderListing.SelectedItem as FolderItem).Path;
                        bool isExReconnection = false;

                        // The old path is saved and RightSourcePath is set before the worker
                        // starts, so these values change even if the listing later fails.
                        previouspath = JALVERAConstants.RightSourcePath;
                        JALVERAConstants.RightSourcePath = path;
                        // When the socket is not connected, a reconnection is started and awaited,
                        // and the loop tries again. The loop ends only once a worker has been
                        // started.
                        do
                        {
                            isExReconnection = false;
                            if (SocketCommunication.GetInstance.CheckIfConnected())
                            {

                                Thread objThread = new Thread(() =>
                                {
                                    PopulateRemoteFolders(path, true, true);
                                });
                                objThread.SetApartmentState(ApartmentState.STA);
                                objThread.Start();


                            }
                            else
                            {
                                isExReconnection = true;
                                InitiateReconnection("RightFolderListing_MouseDoubleClick", 0, "RightFolderListing_MouseDoubleClick is not connected");
                                CheckForReconnection("RightFolderListing_MouseDoubleClick");
                            }
                        } while (isExReconnection);

                    }
                    else
                    {
                        // no operation for file
                        RPCFTLog.WriteLogFile(selected_item.Path + " is a file");
                        Mouse.OverrideCursor = Cursors.Arrow;
                    }
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightFolderListing_MouseDoubleClick : " + ex.ToString());
            }
        }
        #endregion

        #region Remote Refresh

        // Remote refresh clicked event
        private void RemoteRefresh_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // At the root, PopulateRemoteFolders rebuilds the drive list and drop-down.
                // Elsewhere, RefreshRemoteFolderListing re-lists the folder shown in the header
                // without adding history.
                if (RightHeader.Text.ToString() == "Computer")
                {
                    JALVERAConstants.RightSourcePath = "\\";
                    // The header text is copied here because the worker thread cannot read UI
                    // controls.
                    string RemotePath = RightHeader.Text.ToString();
                    Thread objThread = new Thread(() =>
                    {
                        PopulateRemoteFolders(RemotePath, true, true);
                    });
                    objThread.SetApartmentState(ApartmentState.STA);
                    objThread.Start();
                }
                else
                {
                    JALVERAConstants.RightSourcePath = RightHeader.Text.ToString();

                    Thread objthread = new Thread(() =>
                    {
                        // The lambda reads RightSourcePath when the worker runs, not when the
                        // thread is created.
                        RefreshRemoteFolderListing(JALVERAConstants.RightSourcePath, false);
                    });
                    objthread.SetApartmentState(ApartmentState.STA);
                    objthread.Start();
                }
                RPCFTLog.WriteLogFile("Remote Refreshed...Path :[" + JALVERAConstants.RightSourcePath + "]");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RemoteRefresh_Click : " + ex.ToString());
            }
        }

        // remote refresh mouse enter event
        private void RemoteRefresh_MouseEnter(object sender, MouseEventArgs e)
        {
            // A Wait cursor shows that an operation is running, so hovering does not replace it.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        // remote refresh mouse leave event
        private void RemoteRefresh_MouseLeave(object sender, MouseEventArgs e)
        {
            // The Wait cursor is left in place while an operation runs, so leaving the button does
            // not hide it.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        // remote refresh mouse down event
        private void RemoteRefresh_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        // remote refresh mouse up event
        private void RemoteRefresh_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        #region Remote Folder Home

        //remote folder home button click event
        private void RemoteHome_Click(object sender, RoutedEventArgs e)
        {

            // Navigation runs on an STA worker so that the blocking socket reads do not freeze the
            // window.
            Thread objThread = new Thread(() =>
            {
                RemoteHomeClickAsync();
            });
            objThread.SetApartmentState(ApartmentState.STA);
            objThread.Start();
        }
        private void RemoteHomeClickAsync()
        {
            try
            {
                // Going home records "Computer" in the history. The root button states are then
                // applied again and the progress display is cleared.
                PopulateRemoteFolders("Computer", true, true);
                Dispatcher.Invoke(new System.Action(() =>
                {

                    RemoteHome.IsEnabled = false; RemoteHome.Opacity = 0.5;
                    RemoteFolderUp.IsEnabled = false; RemoteFolderUp.Opacity = 0.5;
                    RightTopPanelCreateNewFolderBtn.Opacity = 0.5; RightTopPanelDeleteBtn.Opacity = 0.5;
                    RightTopPanelCreateNewFolderBtn.IsEnabled = false; RightTopPanelDeleteBtn.IsEnabled = false;

                    UpdateProgress("", 0);
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RemoteHomeClickAsync : " + ex.ToString());
            }
        }

        // remote home button mouse enter event
        private void RemoteHome_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same hover rule as the refresh button: a running operation keeps its Wait cursor.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        // remote home button mouse leave event
        private void RemoteHome_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the arrow only when no operation has set the Wait cursor.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        // remote home button prreivew mouse down event
        private void RemoteHome_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        // remote home button preview mouse up event
        private void RemoteHome_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        #region Remote Folder Previous

        //right pane previous button click event
        private void RemoteFolderPrevious_Click(object sender, RoutedEventArgs e)
        {
            string sPreviousPath;
            // The availability check below sends and receives on the UI thread, so the flag and
            // cursor are held from this point.
            App.IsWebSocketFreeDic[0] = false;

            bool isclickAwaited = false;

            Mouse.OverrideCursor = Cursors.Wait;
            UpdateProgress("", 0);
            try
            {
                sPreviousPath = string.Empty;

                if (PreviousRemoteFolderPaths.Count > 0)
                {
                    // Pop returns the most recently left folder. An empty stack leaves
                    // sPreviousPath empty and no navigation happens.
                    sPreviousPath = PreviousRemoteFolderPaths.Pop();
                    if (!string.IsNullOrEmpty(sPreviousPath))
                    {
                        bool bFolderavailable = false;

                        // The root needs no check on the host.
                        if (sPreviousPath == "Computer")
                        {
                            bFolderavailable = true;
                        }
                        else
                        {
                            #region Check folder availability
                            // The request is the byte 56, a 4-byte length and the UTF-8 path. For
                            // D:\Work the length sent is 7.
                            byte[] cmd = new byte[1];
                            cmd[0] = 56; // check folder availability request
                           
                            byte[] data = Encoding.UTF8.GetBytes(sPreviousPath);
                            byte[] length = System.BitConverter.GetBytes(data.Length);

                            SocketCommunication.GetInstance.Send(cmd, 1, 0, false);
                            SocketCommunication.GetInstance.Send(length, 4, 0, false);
                            SocketCommunication.GetInstance.Send(data, data.Length, 0, false);

                            //rev cmd
                            byte[] lengthbuff = new byte[4];
                            SocketCommunication.GetInstance.Receive(ref lengthbuff, 4, 0, 0, false);

                            int recdLength = System.BitConverter.ToInt32(lengthbuff, 0);

                            RPCFTLog.WriteLogFile("previous folder Receive : " + recdLength);

                            // Only a reply of 57 counts as available. Any other value reports the
                            // folder as missing.
                            if (recdLength == 57)
                            {
                                bFolderavailable = true;
                            }

                            #endregion
                        }

                        if (bFolderavailable)
                        {
                            // The worker's PopulateRemoteFolders resets the cursor and channel
                            // flag. It passes false for history so the popped path is not pushed
                            // back.
                            isclickAwaited = true;
                            Thread objThread = new Thread(() =>
                            {
                                PopulateRemoteFolders(sPreviousPath, true, false);
                            });
                            objThread.SetApartmentState(ApartmentState.STA);
                            objThread.Start();
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("Folder path " + sPreviousPath + " does not exist at remote computer");
                            CommonUtilityFunctions.ShowMsgBox(this, "'" + sPreviousPath + "' is unavaiable", 1, "");
                        }
                    }
                }
                // The popped path becomes the current history entry, so the next navigation pushes
                // it again.
                sPreviousRemoteQueuePath = sPreviousPath;
                UpdatePreviousRemoteFolderButtonUI();
            }
            catch (Exception excep)
            {
                RPCFTLog.WriteLogFile("Exception in RemoteFolderPrevious_Click " + excep.ToString());
            }
            // When no worker was started, this handler restores the cursor and the channel flag
            // itself.
            if (!isclickAwaited)
            {
                Mouse.OverrideCursor = Cursors.Arrow;

                App.IsWebSocketFreeDic[0] = true;
            }
           
        }

        // previous button mouse enter event
        private void RemoteFolderPrevious_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hand cursor only replaces a cursor that is not Wait.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        // previous button mouse leave event
        private void RemoteFolderPrevious_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaves a Wait cursor alone so a running listing stays visible.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        //previous button mouse down event
        private void RemoteFolderPrevious_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        //previous button mouse up event
        private void RemoteFolderPrevious_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        #region Remote Previous Folder Queue
        /// <summary>
        /// Pushes the current entry and makes sFolderpath the new current one. Example: with
        /// current "D:\A", navigating to "D:\B" pushes "D:\A" and sets current to "D:\B".
        /// Navigating to "D:\B" again pushes nothing, and on the first navigation an empty current
        /// entry is not pushed.
        /// </summary>
        private void UpdatePreviousPathToRemoteQueue(string sFolderpath)
        {
            try
            {
                // prevent duplicate entry of previous path
                if (!string.IsNullOrEmpty(sFolderpath) && sFolderpath != sPreviousRemoteQueuePath)
                {
                    if (!string.IsNullOrEmpty(sPreviousRemoteQueuePath))
                    {
                        PreviousRemoteFolderPaths.Push(sPreviousRemoteQueuePath);
                    }
                    sPreviousRemoteQueuePath = sFolderpath;
                }
                UpdatePreviousRemoteFolderButtonUI();
            }
            catch (Exception excep)
            {
                RPCFTLog.WriteLogFile("Exception in UpdatePreviousPathToRemoteQueue " + excep.ToString());
            }
        }

        #endregion

    }
     
}

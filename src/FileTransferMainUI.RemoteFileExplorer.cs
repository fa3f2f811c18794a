/*
 * Runs the remote pane of the transfer window: going up a folder, typing a path into the header,
 * picking a location from the header drop-down, creating remote folders and renaming remote files
 * or folders. Most actions set App.IsWebSocketFreeDic[0] to false and send the remote a one-byte
 * command, a 4-byte length and a UTF-8 path over SocketCommunication. The slow listing work then
 * runs on a new STA thread through PopulateRemoteFolders or RefreshRemoteFolderListing, and UI
 * changes from that thread go back through a Dispatcher. A new folder ends up selected and in edit
 * mode, and from there Enter or losing focus leads into RemoteRename. The handlers share
 * RightCurrentContextItem, waitBeforeClose, RemotefolderNewName and the
 * bRemoteHeaderChangeFromListing guard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Borgstrup.EditableTextBlock;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Enables the "previous folder" button while PreviousRemoteFolderPaths has entries and
        /// dims it to half opacity when the list is empty. The work goes through Dispatcher.Invoke,
        /// so worker threads can call this method too.
        /// </summary>
        private void UpdatePreviousRemoteFolderButtonUI()
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    // IsEnabled is checked before each change, so the properties are written only
                    // when the state actually flips.
                    if (PreviousRemoteFolderPaths.Count > 0)
                    {
                        if (!RemoteFoldePrevious.IsEnabled)
                        {
                            RemoteFoldePrevious.IsEnabled = true;
                            RemoteFoldePrevious.Opacity = 1;
                        }
                    }
                    else
                    {
                        if (RemoteFoldePrevious.IsEnabled)
                        {
                            RemoteFoldePrevious.IsEnabled = false;
                            RemoteFoldePrevious.Opacity = .5;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in UpdatePreviousRemoteFolderButtonUI " + ex.ToString());
            }
        }

        /// <summary>
        /// Works out the parent of the path shown in RightHeader and lists it on a worker thread.
        /// Slot 0 stays marked busy once that thread starts. This handler frees the slot and
        /// restores the cursor only when no thread was started.
        /// </summary>
        private void RemoteFolderUp_Click(object sender, RoutedEventArgs e)
        {
            App.IsWebSocketFreeDic[0] = false;
            bool functionCall = false;
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateProgress("", 0);
            try
            {
                // When the header already shows the Computer root there is no parent, so no thread
                // starts and the reset block at the end runs.
                if (RightHeader.Text.ToString() != global::ObbeZa.Properties.strings.Header_Computer)
                {
                    // Trailing backslashes are trimmed so "C:\Users\Docs\" and "C:\Users\Docs"
                    // give the same parent. For example, "C:\Users\Docs" has its last backslash at
                    // index 8, so the parent is "C:\Users".
                    string trimmedRemotePath = RightHeader.Text.ToString().TrimEnd('\\');
                    string ParentFolder = string.Empty;

                    // A trimmed path of two characters or fewer, such as "C:" from "C:\", has no
                    // parent folder and becomes "\", which later means the Computer root.
                    if (trimmedRemotePath.Length > 2)
                    {
                        // A path with no backslash, or with one only at index 0, also falls back
                        // to "\". For "C:\a" the last backslash is at index 2, so the parent is
                        // "C:".
                        if (trimmedRemotePath.LastIndexOf("\\") > 0)
                        {
                            ParentFolder = trimmedRemotePath.Substring(0, trimmedRemotePath.LastIndexOf("\\"));
                        }
                        else
                        {
                            ParentFolder = "\\";
                        }
                    }
                    else
                    {
                        ParentFolder = "\\";
                    }

                    string strPath = string.Empty;
                    // The parent always ends with a separator, so "C:" becomes "C:\" before it is
                    // listed.
                    if (!ParentFolder.EndsWith("\\"))
                        strPath = ParentFolder + "\\";
                    else
                        strPath = ParentFolder;

                    // When hostOsType is "4", a parent of "storage\emulated\" is treated as the
                    // root, so going up from a folder just below it shows the Computer view.
                    if (App.hostOsType == "4")
                    {
                        if (strPath == "storage\\emulated\\")
                        {
                            strPath = "\\";
                        }
                    }

                    // Set before the thread starts so the reset block after the try does not free
                    // the slot the worker is still using.
                    functionCall = true;
                    Thread t = new Thread(() =>
                    {
                        RemoteFolderUpClickAsync(strPath);
                    });
                    // The apartment state has to be set before Start; every listing thread in this
                    // file is created the same way.
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    // Returning here skips the cursor and slot reset below, which is only for the
                    // case where nothing was started.
                    return;
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in RemoteFolderUp_Click " + ex.ToString());
            }
            if (!functionCall)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                App.IsWebSocketFreeDic[0] = true;
            }
        }

        /// <summary>
        /// Runs on the worker thread. "\" is turned into the Computer header label so the root view
        /// is listed. Any exception is swallowed here without logging.
        /// </summary>
        private void RemoteFolderUpClickAsync(string strPath)
        {
            try
            {
                if (strPath == "\\")
                {
                    PopulateRemoteFolders(global::ObbeZa.Properties.strings.Header_Computer, true, true);
                }
                else
                {
                    PopulateRemoteFolders(strPath, true, true);
                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// The hand cursor is shown only when no wait cursor is active, so hovering does not hide a
        /// running operation.
        /// </summary>
        private void RemoteFolderUp_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Hand;
        }

        private void RemoteFolderUp_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void RemoteFolderUp_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void RemoteFolderUp_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Pressing Enter in the editable header checks the typed path with the remote before
        /// listing it. Command 56 is sent, followed by the path's byte length and the UTF-8 path. A
        /// 4-byte integer comes back: 57 lists the typed path, 58 lists its directory part, and any
        /// other value shows an error and puts the header back.
        /// </summary>
        private void RightHeader_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                App.IsWebSocketFreeDic[0] = false;
                bool isTransferInitiated = false;
                try
                {
                    // "\" and "computer" (any case, trimmed) skip the remote check and go straight
                    // to the root listing below.
                    if (RightHeader.Text.ToString().Trim() != "\\" && RightHeader.Text.ToString().ToLower().Trim() != "computer")
                    {
                        RPCFTLog.WriteLogFile("Send 56");

                        byte[] cmdBuffer = new byte[1];
                        cmdBuffer[0] = 56;
                        byte[] pathBuffer = System.Text.Encoding.UTF8.GetBytes(RightHeader.Text.ToString());
                        // BitConverter writes the length in the machine's byte order as a 4-byte
                        // int, which is the length prefix the three sends below expect.
                        var pathbufferLength = System.BitConverter.GetBytes(pathBuffer.Length);

                        // The order must stay command, then length, then payload; the remote reads
                        // them in that sequence.
                        SocketCommunication.GetInstance.Send(cmdBuffer, 1, 0, false);
                        SocketCommunication.GetInstance.Send(pathbufferLength, 4, 0, false);
                        SocketCommunication.GetInstance.Send(pathBuffer, pathBuffer.Length, 0, false);

                        byte[] Ackdata = new byte[4];
                        // This blocks on the UI thread until the 4-byte reply arrives.
                        SocketCommunication.GetInstance.Receive(ref Ackdata, 4, 0, 0, false);
                        int FolderValidationAck = System.BitConverter.ToInt32(Ackdata, 0);
                        RPCFTLog.WriteLogFile("Receive : " + FolderValidationAck.ToString());

                        if (FolderValidationAck == 57)
                        {
                            isTransferInitiated = true;
                            string RemotePath = RightHeader.Text.ToString();
                            Thread t = new Thread(() =>
                            {
                                PopulateRemoteFolders(RemotePath, true, true);
                            });
                            t.SetApartmentState(ApartmentState.STA);
                            t.Start();
                        }
                        else if (FolderValidationAck == 58)
                        {
                            // On reply 58 the directory part of the typed text is listed instead.
                            // For example, "C:\Data\report.txt" gives "C:\Data".
                            string strDirPath = System.IO.Path.GetDirectoryName(RightHeader.Text.ToString());
                            // The flag is raised while the header text is replaced, so
                            // RightHeader_SelectionChanged, which checks it, does not start a
                            // second listing.
                            bRemoteHeaderChangeFromListing = true;
                            RightHeader.Text = strDirPath;
                            bRemoteHeaderChangeFromListing = false;
                            isTransferInitiated = true;
                            Thread t = new Thread(() =>
                            {
                                PopulateRemoteFolders(strDirPath, true, true);
                            });
                            t.SetApartmentState(ApartmentState.STA);
                            t.Start();
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("Folder path " + RightHeader.Text.ToString() + " does not exist at remote computer");
                            CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_SpecifiedRemotePathdoesnotexist, 1, "");

                            // After a failed check the header goes back to the last listed remote
                            // folder, or to the Computer root when there is none or it is "\".
                            if (!string.IsNullOrEmpty(JALVERAConstants.RightSourcePath) && JALVERAConstants.RightSourcePath != "\\")
                            {
                                RightHeader.Text = JALVERAConstants.RightSourcePath;
                                UpdateRightComboboxIcon(JALVERAConstants.RightSourcePath);
                            }
                            else
                            {
                                RightHeader.Text = global::ObbeZa.Properties.strings.Header_Computer;
                                UpdateRightComboboxIcon(global::ObbeZa.Properties.strings.Header_Computer);
                            }


                        }

                    }
                    else
                    {
                        isTransferInitiated = true;
                        Thread t = new Thread(() =>
                        {
                            // The root is requested here with the literal "Computer" rather than
                            // the localized Header_Computer string used elsewhere.
                            PopulateRemoteFolders("Computer", true, true);
                        });
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();

                    }
                }
                catch (SocketException socketException)
                {
                    RPCFTLog.WriteLogFile("Error on remote path validation: " + socketException.Message);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception on remote path validation: " + ex.Message);
                }
                // isTransferInitiated is true only when a listing thread took over, so the slot
                // stays busy in that case.
                if (!isTransferInitiated)
                {
                    App.IsWebSocketFreeDic[0] = true;
                }
            }
        }

        /// <summary>
        /// A location picked from the header drop-down is turned from its display name into a path
        /// through RemoteDropDownDict and listed on a worker thread. Changes made while
        /// bRemoteHeaderChangeFromListing is set come from code, not the user, and are ignored.
        /// </summary>
        private void RightHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (bRemoteHeaderChangeFromListing == false)
                {
                    FolderItem currentSelectedItem = (FolderItem)RightHeader.SelectedValue;
                    if (currentSelectedItem == null)
                        return;
                    string item = currentSelectedItem.DisplayName;
                    string selectedpath = string.Empty;
                    RemoteDropDownDict.TryGetValue(item, out selectedpath);

                    Thread t = new Thread(() =>
                    {
                        RightHeaderSelectionChangedAsync(selectedpath);
                    });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RightHeader_SelectionChanged : " + ex.ToString());
            }
        }

        /// <summary>
        /// Unlike the other listing calls in this file, this one passes false as the second
        /// argument to PopulateRemoteFolders. The combobox icon is updated after the listing, and
        /// exceptions are swallowed.
        /// </summary>
        private void RightHeaderSelectionChangedAsync(string selectedpath)
        {
            try
            {
                PopulateRemoteFolders(selectedpath, false, true);
                UpdateRightComboboxIcon(selectedpath);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Context-menu "New folder". It picks the parent folder, asks the remote to create a
        /// folder there synchronously on the UI thread, then refreshes and selects the result on a
        /// worker thread. waitBeforeClose stays true until CreateNewFolderRemoteListingAsync clears
        /// it.
        /// </summary>
        private void RightNewFolder_Click(object sender, RoutedEventArgs e)
        {

            App.IsWebSocketFreeDic[0] = false;
            Mouse.OverrideCursor = Cursors.Wait;
            waitBeforeClose = true;
            bool functionCall = false;
            try
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;
                string foldername = string.Empty;
                if (RightCurrentContextItem != null)
                {
                    // With a folder selected, the new folder goes beside it, not inside it. For
                    // example, selecting "C:\Data\Logs" gives the parent "C:\Data\". With a file
                    // selected or nothing selected, the header folder is used.
                    if (RightCurrentContextItem.isFolder)
                    {
                        foldername = RightCurrentContextItem.Path.Substring(0, RightCurrentContextItem.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    }
                    else
                    {
                        foldername = RightHeader.Text.ToString();
                    }
                }
                else
                {
                    foldername = RightHeader.Text.ToString();
                }

                // The remote request expects a parent path ending in a separator.
                if (!foldername.EndsWith("\\"))
                    foldername = foldername + "\\";

                if (string.IsNullOrEmpty(foldername))
                {
                    return;
                }


                // Blocking call. It returns the created folder's path on success, an empty string
                // after a reported failure or an unexpected exception, and the parent path
                // unchanged when the websocket check fails.
                string newName = RemoteNewFolderForAsync(foldername);
                functionCall = true;
                // The header path is copied now so the worker refreshes the folder that was shown
                // when the request was made.
                string RemotePath = RightHeader.Text.ToString();

                Thread t = new Thread(() =>
                {
                    CreateNewFolderRemoteListingAsync(RemotePath, newName);
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exeception in LeftNewFolder_Click  " + ex.ToString());
            }

            if (!functionCall)
            {
                waitBeforeClose = false;
                Mouse.OverrideCursor = Cursors.Arrow;
                App.IsWebSocketFreeDic[0] = true;
            }
        }

        /// <summary>
        /// Worker-thread half of folder creation. It refreshes the listing for RemotePath, then on
        /// the UI thread selects the item whose Path equals newName, scrolls to it and opens it for
        /// renaming.
        /// </summary>
        private void CreateNewFolderRemoteListingAsync(string RemotePath, string newName)
        {
            try
            {
                // The refresh must finish before the lookup below, or the new folder would not yet
                // be in RightFolderList.
                RefreshRemoteFolderListing(RemotePath, false, 0, false);

                RPCFTLog.WriteLogFile("remote new folder name: " + newName);


                Application.Current.Dispatcher.Invoke((Action)(delegate
                {
                    // First throws when no item's Path matches, for example after a failed
                    // creation returned an empty string. Dispatcher.Invoke passes that exception
                    // to the outer catch.
                    FolderItem newFolderItem = RightFolderList.ToList().Where(x => x.Path == newName).First();
                    RPCFTLog.WriteLogFile("remote new folder name: " + newFolderItem.Folder + " path: " + newFolderItem.Path + " displayName: " + newFolderItem.DisplayName);

                    RightFolderListing.SelectedItem = RightCurrentContextItem = newFolderItem;
                    RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                    // UpdateLayout makes the list build the item's visual container, which
                    // SetCurrentRightItemInEditMode searches for the EditableTextBlock.
                    RightFolderListing.UpdateLayout();
                    // The new folder is put straight into edit mode so the user can type its name.
                    // waitBeforeClose is cleared once that is done, or when the folder is not found.
                    SetCurrentRightItemInEditMode(true, null);

                    waitBeforeClose = false;
                }));
            }
            catch (Exception ex)
            {
                waitBeforeClose = false;
                RPCFTLog.WriteLogFile("E @ CreateNewFolderRemoteListingAsync : " + ex.ToString());
            }
        }

        /// <summary>
        /// Top-panel "New folder" button. It always creates the folder inside the folder shown in
        /// the header, then follows the same refresh-and-edit path as RightNewFolder_Click.
        /// </summary>
        private void RightTopPanelCreateNewFolderClick(object sender, RoutedEventArgs e)
        {
            App.IsWebSocketFreeDic[0] = false;
            Mouse.OverrideCursor = Cursors.Wait;
            waitBeforeClose = true;
            bool functionCall = false;
            try
            {
                string foldername = RightHeader.Text.ToString();
                // An empty header means there is no target, so the busy state is undone right away
                // and nothing is sent.
                if (string.IsNullOrEmpty(foldername))
                {
                    waitBeforeClose = false;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    App.IsWebSocketFreeDic[0] = true;
                    return;
                }
                if (!foldername.EndsWith("\\"))
                    foldername = foldername + "\\";

                string newName = RemoteNewFolderForAsync(foldername);
                functionCall = true;
                string RemotePath = RightHeader.Text.ToString();

                Thread t = new Thread(() =>
                {
                    CreateNewFolderRemoteListingAsync(RemotePath, newName);
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exeception in new folder creation  " + ex.ToString());
            }

            if (!functionCall)
            {
                waitBeforeClose = false;
                Mouse.OverrideCursor = Cursors.Arrow;
                App.IsWebSocketFreeDic[0] = true;
            }

        }

        /// <summary>
        /// Asks the remote to create a new folder under folderName and returns the path it reports.
        /// For connection types 2 and 4 the first websocket is checked first; if it is down, an
        /// error is shown and folderName is returned as is. The request is command 40, a 4-byte
        /// length and the UTF-8 parent path.
        /// </summary>
        private string RemoteNewFolderForAsync(string folderName)
        {
            if (App.connType == 2 || App.connType == 4)
            {
                bool flag = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
                if (!flag)
                {
                    RPCFTLog.WriteLogFile("RemoteNewFolderForAsync Websockcheck : " + flag.ToString());
                    UpdateMultipleTransferLogsUI("Folder path " + folderName + " could not be created at remote computer");
                    CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not Create folder", 1, "");
                    return folderName;
                }
            }
            string RemoteRootFolder = string.Empty;
            // The request is repeated only after SocketException or ObjectDisposedException, once
            // reconnection has been started and checked. A finished exchange or any other
            // exception ends the loop.
            bool trySendingFolderNameAgain = true;
            do
            {
                try
                {
                    //first send cmd
                    byte[] cmdBuffer = new byte[1];
                    cmdBuffer[0] = 40;

                    //send out folder path
                    //copy it to a buffer.
                    byte[] pathBuffer = System.Text.Encoding.UTF8.GetBytes(folderName);
                    int nPathLength = pathBuffer.Length;

                    //populate the request buffer and send to remote
                    SocketCommunication.GetInstance.Send(cmdBuffer, 1, 0, false);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(nPathLength), 4, 0, false);
                    SocketCommunication.GetInstance.Send(pathBuffer, nPathLength, 0, false);

                    //now receive the result
                    int nRemoteResult = 0;
                    byte[] AckLength = new byte[4];

                    SocketCommunication.GetInstance.Receive(ref AckLength, 4, 0, 0, false);
                    nRemoteResult = BitConverter.ToInt32(AckLength, 0);


                    // Reply 11 means success and is followed by a 4-byte length and then the
                    // created folder's name bytes. Any other reply is reported as a failure, and
                    // RemoteRootFolder stays empty.
                    if (nRemoteResult == 11)
                    {
                        int folderNameLength = 0;
                        byte[] FolderResultLen = new byte[4];

                        SocketCommunication.GetInstance.Receive(ref FolderResultLen, 4, 0, 0, false);
                        folderNameLength = BitConverter.ToInt32(FolderResultLen, 0);
                        // A negative length is rejected. InvalidDataException lands in the general
                        // catch, which stops retrying and returns an empty string.
                        if (folderNameLength < 0)
                        {
                            throw new System.IO.InvalidDataException("Invalid folder name length received: " + folderNameLength.ToString());
                        }

                        byte[] FolderResult;
                        // The name is read in pieces of at most 4096 bytes. For a length of 5000
                        // that is 4096 and then 904. A length of 0 skips the loop and gives an
                        // empty name.
                        using (System.IO.MemoryStream folderResultStream = new System.IO.MemoryStream())
                        {
                            const int chunkSize = 4096;
                            byte[] chunk = new byte[chunkSize];
                            int remaining = folderNameLength;
                            while (remaining > 0)
                            {
                                int toRead = Math.Min(chunkSize, remaining);
                                SocketCommunication.GetInstance.Receive(ref chunk, toRead, 0, 0, false);
                                folderResultStream.Write(chunk, 0, toRead);
                                remaining -= toRead;
                            }
                            FolderResult = folderResultStream.ToArray();
                        }
                        string FolderNameResolved = System.Text.Encoding.UTF8.GetString(FolderResult, 0, FolderResult.Length);
                        // The returned path is normalized with WindowsPath;
                        // CreateNewFolderRemoteListingAsync then compares it with FolderItem.Path.
                        FolderNameResolved = WindowsPath(FolderNameResolved);
                        RemoteRootFolder = FolderNameResolved;
                        RPCFTLog.WriteLogFile("Remote New Folder Creation Success: " + FolderNameResolved);

                        UpdateProgress(global::ObbeZa.Properties.strings.Text_Foldercreatedsuccessfully + " : " + FolderNameResolved, 0);
                        UpdateMultipleTransferLogsUI("Folder path " + FolderNameResolved + " created at remote computer");
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Remote New Folder Creation failed at location....." + folderName);
                        RPCFTLog.WriteLogFile("Acknowledgement Received: " + nRemoteResult.ToString());

                        UpdateProgress(global::ObbeZa.Properties.strings.Text_Thefolder+ "  \"" + folderName + "\" " + global::ObbeZa.Properties.strings.Text_couldnotbecreatedAccessisdenied, 0);
                        UpdateMultipleTransferLogsUI("Folder path " + folderName + " could not be created at remote computer");
                        CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not create the Remote folder", 1, "");
                    }

                    trySendingFolderNameAgain = false;
                }
                catch (SocketException sc)
                {
                    // After reconnecting, trySendingFolderNameAgain is still true, so the whole
                    // request (command, length and path) is sent again from the start.
                    InitiateReconnection("RemoteNewFolderForAsync SocketException", 0, sc.ToString());
                    CheckForReconnection("RemoteNewFolderForAsync SocketException", 0);
                }
                catch (ObjectDisposedException od)
                {
                    InitiateReconnection("RemoteNewFolderForAsync ObjectDisposedException", 0, od.ToString());
                    CheckForReconnection("RemoteNewFolderForAsync ObjectDisposedException", 0);
                }
                catch (Exception ex)
                {
                    trySendingFolderNameAgain = false;
                    RPCFTLog.WriteLogFile("Exception in RemoteNewFolderForAsync" + ex.ToString());
                }
            }
            while (trySendingFolderNameAgain);

            return RemoteRootFolder;
        }

        /// <summary>
        /// Puts the selected right-hand item's EditableTextBlock into edit mode. It finds the first
        /// block in the list's visual tree whose Text equals the item's Folder. A block that is not
        /// editable ends the search and leaves edit mode off.
        /// </summary>
        void SetCurrentRightItemInEditMode(bool EditMode, object sender)
        {
            if (RightFolderListing.SelectedItem is FolderItem)
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;
                List<EditableTextBlock> listOfChildElements =
                    this.FindVisualChildren<EditableTextBlock>(RightFolderListing).ToList();
                foreach (var element in listOfChildElements)
                {
                    if (element.Text == RightCurrentContextItem.Folder)
                    {

                        if (!element.IsEditable)
                        {
                            break;
                        }
                        else
                        {
                            element.IsInEditMode = true;
                        }

                        // When the block is editable, the rename state is flagged and the Name
                        // column width is saved before any widening.
                        _isFolderInRename = true;
                        previousRightColumnWidth = RightName.Width;
                        // The column is widened to the text width plus 30 when it is narrower. For
                        // example, a text width of 150 with a column of 130 gives 180.
                        if (RightName.Width <= (element.ActualWidth + 30))
                        {
                            RightName.Width = element.ActualWidth + 30;
                        }
                        break;
                    }
                }
            }
        }


        private void RightTopPanelCreateNewFolderBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Hand;
        }

        private void RightTopPanelCreateNewFolderBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void RightTopPanelCreateNewFolderBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void RightTopPanelCreateNewFolderBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Any key sets RightEdit. Enter commits the rename, puts the Name column back to 130 and
        /// frees slot 0. RemoteRename hands the list refresh to its own thread.
        /// </summary>
        private void EditableTextBlockRight_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {

                RightEdit = true;
                if (e.Key == Key.Return)
                {
                    App.IsWebSocketFreeDic[0] = false;
                    RightEdit = false;
                    RemoteRename(sender);
                    RightName.Width = 130;
                    App.IsWebSocketFreeDic[0] = true;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EditableTextBlockRight_KeyDown : " + ex.ToString());
            }
        }

        /// <summary>
        /// Losing focus also commits the rename unless IsRenameCallMultipletime is set.
        /// anyWhereClick tells RemoteRename that an empty name should just be dropped, without an
        /// error.
        /// </summary>
        private void EditableTextBlock_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
           
            try
            {
                if (!IsRenameCallMultipletime)
                {
                    anyWhereClick = true;
                    App.IsWebSocketFreeDic[0] = false;
                    RemoteRename(sender);
                    App.IsWebSocketFreeDic[0] = true;
                }
                // The column width is reset whether or not a rename was sent.
                RightName.Width = 130;

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EditableTextBlock_LostKeyboardFocus : " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends a rename for RightCurrentContextItem based on the trimmed text of the edited
        /// block. It then always starts a thread that refreshes and reselects the item and puts the
        /// cursor back to the arrow. Socket failures start reconnection and leave the rename marked
        /// as failed, so the old item is reselected.
        /// </summary>
        private void RemoteRename(object sender)
        {
            bool RenameSuccessFlag = false;
            string sourceDirectory = string.Empty, destinationDirectory = string.Empty;
            rightRemoteRename = true;
            bool updateMsgFlag = false;
            IsFolderAndFileInEditMode = false;
            bool bRefreshList = false;

            RemotefolderNewName = ((EditableTextBlock)sender).Text;
            RemotefolderNewName = RemotefolderNewName.Trim();

            // The success message is shown later only when the new name differs from the item's
            // DisplayName.
            if (RightCurrentContextItem != null && RightCurrentContextItem.DisplayName != RemotefolderNewName)
            {
                updateMsgFlag = true;
            }

            if (RightCurrentContextItem == null)
            {
                RPCFTLog.WriteLogFile("RightCurrentContextItem is null @ RemoteRename");
                return;
            }

            if (!string.IsNullOrEmpty(RemotefolderNewName))
            {
                if (RightCurrentContextItem.isFolder)
                {
                    sourceDirectory = RightCurrentContextItem.Path;
                    // The new path is the old path's parent plus the new name. For example,
                    // "C:\Data\old" renamed to "new" gives "C:\Data\new". An unchanged path counts
                    // as success without contacting the remote.
                    string parentDirectoryPath = RightCurrentContextItem.Path.Substring(0, RightCurrentContextItem.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    destinationDirectory = parentDirectoryPath + RemotefolderNewName;

                    try
                    {
                        if (sourceDirectory != destinationDirectory)
                        {
                            // The rename request runs synchronously on the calling UI thread.
                            // bRefreshList is set only if that call returns; an exception leaves
                            // it false.
                            RenameSuccessFlag = RemoteRenameFolderAsync(sourceDirectory, destinationDirectory);

                            bRefreshList = true;
                        }
                        else
                        {
                            RenameSuccessFlag = true;
                        }

                    }
                    catch (SocketException sock)
                    {
                        InitiateReconnection("RemoteRename Folder SocketException", 0, sock.ToString());
                    }
                    catch (ObjectDisposedException Objectdispose)
                    {
                        InitiateReconnection("RemoteRename Folder ObjectDisposedException", 0, Objectdispose.ToString());
                    }
                    catch (Exception renameException)
                    {
                        // A rename that fails with an exception other than a socket error shows a
                        // message and refreshes the pane through RemoteRefresh_Click.
                        IsFolderAndFileInEditMode = false;
                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_CouldnotrenametheRemotefolder, 1, "");
                        RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown  " + renameException.ToString());

                        try
                        {
                            RemoteRefresh_Click(null, null);
                        }
                        catch (Exception ex)
                        {
                            RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown refresh: " + ex.ToString());
                        }
                    }
                }
                else //file rename
                {
                    sourceDirectory = RightCurrentContextItem.Path;
                    string parentDirectoryPath = RightCurrentContextItem.Path.Substring(0, RightCurrentContextItem.Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    destinationDirectory = parentDirectoryPath + RemotefolderNewName;

                    try
                    {
                        if (sourceDirectory != destinationDirectory)
                        {
                            RenameSuccessFlag = RemoteRenameFileAsync(sourceDirectory, destinationDirectory);
                            bRefreshList = true;
                            // For files, the item's Folder text is updated right away with the new
                            // name.
                            RightCurrentContextItem.Folder = RemotefolderNewName;
                        }
                        else
                        {
                            RenameSuccessFlag = true;
                        }
                    }
                    catch (SocketException sock)
                    {
                        InitiateReconnection("RemoteRename File SocketException", 0, sock.ToString());
                    }
                    catch (ObjectDisposedException Objectdispose)
                    {
                        InitiateReconnection("RemoteRename File ObjectDisposedException", 0, Objectdispose.ToString());
                    }
                    catch (Exception renameException)
                    {
                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_CouldnotRenametheRemoteFile, 1, "");
                        RPCFTLog.WriteLogFile("Exception in EditableTextBlockRight_KeyDown  " + renameException.ToString());
                    }
                }
            }
            else
            {
                // An empty name from clicking elsewhere is dropped quietly. An empty name
                // committed with Enter shows an error instead. Both cases refresh the list and are
                // treated as success.
                if (anyWhereClick)
                {
                    bRefreshList = true;
                    RenameSuccessFlag = true;
                    anyWhereClick = false;
                }
                else
                {
                    if (RightCurrentContextItem.isFolder)
                    {
                        RPCFTLog.WriteLogFile("Remote Rename Folder Name is Empty");
                        UpdateMultipleTransferLogsUI("Folder path : " + RightCurrentContextItem.Path + " Could not be renamed to Empty");

                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_CouldnotrenametheRemotefolder, 1, "");
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Remote Rename File Name is Empty");
                        UpdateMultipleTransferLogsUI("File path : " + RightCurrentContextItem.Path + " Could not be renamed to Empty");
                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_CouldnotRenametheRemoteFile, 1, "");
                    }
                    bRefreshList = true;
                    RenameSuccessFlag = true;
                }
            }
            // The outcome is copied into locals for the worker thread to capture.
            bool finalBrefreshList = bRefreshList;
            bool finalRenameSuccessFlag = RenameSuccessFlag;
            string finalsourceDirectory = sourceDirectory;
            string finaldestinationDirectory = destinationDirectory;
            bool finalupdateMsgFlag = updateMsgFlag;
            RPCFTLog.WriteLogFile("Refresh RemoteList for   [" + JALVERAConstants.RightSourcePath + "] - " + bRefreshList.ToString());

            Thread t = new Thread(() =>
            {
                RenameFileFolderRemoteListingAsync(finalBrefreshList, finalRenameSuccessFlag, finalupdateMsgFlag, finalsourceDirectory, finaldestinationDirectory);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();



        }

        /// <summary>
        /// Refreshes the listing for JALVERAConstants.RightSourcePath when bRefreshList is set,
        /// then on the UI thread reselects an item. A failed rename reselects the old path; a
        /// successful one reselects the new path and can show a status message. The cursor is set
        /// back to the arrow even when the lookup throws.
        /// </summary>
        private void RenameFileFolderRemoteListingAsync(bool bRefreshList, bool RenameSuccessFlag, bool updateMsgFlag, string sourceDirectory,string destinationDirectory)
        {
            try
            {
                if (bRefreshList)
                {
                    RefreshRemoteFolderListing(JALVERAConstants.RightSourcePath, false, 0, false);
                }



                Application.Current.Dispatcher.Invoke((Action)(delegate
                {
                    try
                    {
                        if (!RenameSuccessFlag)
                        {
                            // First throws when no item has that path; the inner catch logs it and
                            // the cursor reset still runs.
                            FolderItem reselectedItem = RightFolderList.ToList().Where(x => x.Path == sourceDirectory).First();
                            RightFolderListing.SelectedItem = RightCurrentContextItem = reselectedItem;
                            RightFolderListing.UpdateLayout();
                            RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                        }
                        else
                        {

                            FolderItem reselectedItem = new FolderItem();
                            // The new path is searched for only when the refreshed list has items.
                            if (RightFolderList.Count > 0)
                            {
                                reselectedItem = RightFolderList.ToList().Where(x => x.Path == destinationDirectory).First();
                                RightFolderListing.SelectedItem = RightCurrentContextItem = reselectedItem;
                                RightFolderListing.UpdateLayout();
                                RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                            }
                            if (updateMsgFlag)
                            {
                                UpdateProgress(global::ObbeZa.Properties.strings.Text_Successfullyrenamedthefilefolder + " : " + RemotefolderNewName, 0);
                            }
                            IsFolderAndFileInEditMode = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("Exception while RenameFileFolderRemoteListingAsync RemoteRename [" + ex.ToString() + "]");
                    }
                    Mouse.OverrideCursor = Cursors.Arrow;
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RenameFileFolderRemoteListingAsync : " + ex.ToString());
            }
        }

        /// <summary>
        /// Context-menu "Rename". It opens the selected item's EditableTextBlock for editing the
        /// same way SetCurrentRightItemInEditMode does, saving the column width before edit mode is
        /// switched on. The wait cursor lasts only while this handler runs.
        /// </summary>
        private void RightRename_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            if (RightFolderListing.SelectedItem != null)
            {
                RightCurrentContextItem = RightFolderListing.SelectedItem as FolderItem;
                foreach (var element in this.FindVisualChildren<EditableTextBlock>(RightFolderListing))
                {
                    if (element.Text == RightCurrentContextItem.Folder)
                    {
                        if (!element.IsEditable)
                        {
                            break;
                        }
                        else
                        {
                            previousRightColumnWidth = RightName.Width;
                            element.IsInEditMode = true;
                        }

                        _isFolderInRename = true;
                        if (RightName.Width <= (element.ActualWidth + 30))
                        {
                            RightName.Width = element.ActualWidth + 30;
                        }
                        break;
                    }
                }
            }

            Mouse.OverrideCursor = Cursors.Arrow;
        }
    }
}

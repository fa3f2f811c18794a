/*
 * Renames remote folders and files, gives the left and right folder listings a type-ahead search,
 * and runs a one-shot remote print session in a shrunken window. The rename methods send a command
 * byte followed by length-prefixed UTF-8 names through the SocketCommunication singleton and read
 * back a 4-byte reply code. Socket errors make them reconnect and send the whole request again.
 * The search methods share the searchtext field, which is built up keystroke by keystroke, cleared
 * after a pause, and resolved against the listing on the UI dispatcher. For printing,
 * InitializeJALVERAPrintFlow opens the print websocket through
 * InitializeJALVERAPrintClientSocketForWebSocket, which passes it to SocketCommunication and uses
 * printTimer and PrintTimer_Tick as a connection timeout; it then receives the file details,
 * prints, asks for the connection to close and closes the window.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObbeZa.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WebSocketClient;
using Expression = System.Linq.Expressions.Expression;
using Timer = System.Timers.Timer;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        /// <summary>
        /// Blocks the calling thread on the Send and Receive calls and returns true only when the
        /// host replies 7. Every other reply, a failed websocket check or a non-socket exception
        /// returns false after logging it and showing a message box.
        /// </summary>
        bool RemoteRenameFolderAsync(string oldName, string newName)
        {
            // For connection types 2 and 4 the websocket is checked before anything is sent. If it
            // is not connected, the failure is reported and the method returns without touching
            // waitBeforeClose.
            if (App.connType == 2 ||
                          App.connType == 4)
            {
                bool websockconnectionstatus = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
                if (!websockconnectionstatus)
                {
                    RPCFTLog.WriteLogFile("RemoteRenameFolderAsync Websockcheck : " + websockconnectionstatus);
                    UpdateMultipleTransferLogsUI("Folder path " + oldName + " could not be renamed  at remote computer to " + newName);

                    CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotrenametheRemotefolder, 1);
                    return false;
                }
            }

            byte[] buffer;
            bool bResult = false, doLoop = true;
            // waitBeforeClose stays true for the whole exchange, including any reconnect passes.
            // Every catch path falls through to the loop condition, so it is set back to false
            // after the loop ends.
            waitBeforeClose = true;
            // The loop runs again only when a SocketException or ObjectDisposedException leaves
            // doLoop true. In that case the full request is sent again from the command byte after
            // reconnecting.
            do
            {
                try
                {
                    buffer = new byte[1];
                    // Request layout: one command byte, a 4-byte old-name length, the old-name
                    // bytes, a 4-byte new-name length, then the new-name bytes. BitConverter uses
                    // the machine byte order, so on x86 a length of 4 is sent as 04 00 00 00.
                    buffer[0] = (byte)ArenaFileTransferConstants.ArenaFTRequests.JALVERA_HFT_CMD_RENAMEDIR;

                    // The prefix is the encoded byte count, not the character count. For example,
                    // "dé" is 2 characters but 3 UTF-8 bytes, so 3 is sent.
                    byte[] oldNameArr = Encoding.UTF8.GetBytes(oldName);
                    Int32 oldNameArrLen = oldNameArr.Length;
                    SocketCommunication.GetInstance.Send(buffer, 1, 0, false);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(oldNameArrLen), 4, 0, false);
                    SocketCommunication.GetInstance.Send(oldNameArr, oldNameArrLen, 0, false);

                    byte[] newNameArr = Encoding.UTF8.GetBytes(newName);
                    Int32 newNameArrLen = newNameArr.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(newNameArrLen), 4, 0, false);
                    SocketCommunication.GetInstance.Send(newNameArr, newNameArrLen, 0, false);

                    byte[] rvalbyte = new byte[4];
                    // Exactly 4 bytes are read as the host's reply code and decoded in machine
                    // byte order, matching the way the lengths were sent.
                    SocketCommunication.GetInstance.Receive(ref rvalbyte, 4, 0, 0, false);
                    Int32 rval = BitConverter.ToInt32(rvalbyte, 0);
                    // Reply 13 takes the conflict path only while the RemotefolderNewName field is
                    // non-empty; otherwise 13 falls to the failure branch. If ShowMsgBox returns
                    // true, the method only logs. Otherwise it sends the integer 15 back and reads
                    // no further reply. bResult stays false either way.
                    if ((rval == 13) && !String.IsNullOrEmpty(RemotefolderNewName))
                    {
                        UpdateMultipleTransferLogsUI("Folder path " + oldName + " already exists at remote computer");
                        if (CommonUtilityFunctions.ShowMsgBox(this, "An item with this name already exists in the path '" + newName.Trim() + "'", 1))
                        {
                            RPCFTLog.WriteLogFile("This destination already contains a folder named :'" + newName + "   Rename operation ignored.");
                        }
                        else
                        {
                            byte[] cancel = BitConverter.GetBytes(15);
                            SocketCommunication.GetInstance.Send(cancel, 4, 0, false);
                        }
                    }
                    else if (rval == 7)
                    {
                        // This is the only branch that sets bResult, so only reply 7 makes the
                        // method return true.
                        RPCFTLog.WriteLogFile("Remote Rename Success for: [" + oldName + " to " + newName + "]");
                        UpdateMultipleTransferLogsUI("Folder path " + oldName + " renamed at remote computer to " + newName);
                        bResult = true;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("RemoteRename Folder Failed: " + rval);
                        UpdateMultipleTransferLogsUI("Folder path " + oldName + " could not be renamed at remote computer to " + newName);
                        // The permission message is shown only when hostOsType is the string "4"
                        // and the reply is -8. The old name is appended directly after the
                        // sentence's full stop. All other combinations show the generic
                        // rename-failed message.
                        if (App.hostOsType == "4")
                        {
                            if (rval == -8)
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, "Action could not be completed as you do not have the required permissions." + oldName, 1);
                            }
                            else
                            {
                                CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotrenametheRemotefolder, 1);
                            }
                        }
                        else
                        {
                            CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotrenametheRemotefolder, 1);
                        }
                    }
                    // Reached after any reply code, so any answer from the host ends the loop and
                    // clears IsFolderAndFileInEditMode.
                    doLoop = false;
                    IsFolderAndFileInEditMode = false;
                }
                catch (SocketException SockEx)
                {
                    // Edit mode is cleared here, but doLoop stays true, so after
                    // InitiateReconnection and CheckForReconnection the request is sent again.
                    IsFolderAndFileInEditMode = false;
                    InitiateReconnection("RemoteRenameFolderAsync SocketException", 0, SockEx.ToString());
                    CheckForReconnection("RemoteRenameFolderAsync SocketException", 0);
                }
                catch (ObjectDisposedException SockEx)
                {
                    // Unlike the SocketException path, this does not clear
                    // IsFolderAndFileInEditMode. It is cleared when a later pass gets a reply or
                    // hits a general exception.
                    InitiateReconnection("RemoteRenameFolderAsync ObjectDisposedException", 0, SockEx.ToString());
                    CheckForReconnection("RemoteRenameFolderAsync ObjectDisposedException", 0);
                }
                catch (Exception ex)
                {
                    // Any other exception is treated as final: failure is reported, the loop ends
                    // and the method returns false.
                    UpdateMultipleTransferLogsUI("Folder path " + oldName + " could not be renamed at remote computer to " + newName);
                    CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotrenametheRemotefolder, 1);
                    doLoop = false;
                    IsFolderAndFileInEditMode = false;
                    RPCFTLog.WriteLogFile("Exception in RemoteRenameFolderAsync: " + ex.ToString());
                }
            } while (doLoop);

            waitBeforeClose = false;
            return bResult;
        }
        /// <summary>
        /// Follows the same request and reply sequence as RemoteRenameFolderAsync but sends the
        /// RENAMEFILE command and file wording. It also logs the raw reply code before branching
        /// and never changes IsFolderAndFileInEditMode.
        /// </summary>
        bool RemoteRenameFileAsync(string oldName, string newName)
        {
            if (App.connType == 2 ||
                   App.connType == 4)
            {
                bool websockconnectionstatus = SocketCommunication.GetInstance.CheckIfWebSock1Connected();
                if (!websockconnectionstatus)
                {
                    RPCFTLog.WriteLogFile("RemoteRenameFileAsync Websockcheck : " + websockconnectionstatus);
                    UpdateMultipleTransferLogsUI("File path " + oldName + " could not be renamed at remote computer to " + newName);

                    CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotRenametheRemoteFile, 1);
                    return false;
                }
            }
            bool bResult = false;
            byte[] buffer;
            bool doLoop = true;
            waitBeforeClose = true;
            do
            {
                try
                {
                    buffer = new byte[1];
                    buffer[0] = (byte)ArenaFileTransferConstants.ArenaFTRequests.JALVERA_HFT_CMD_RENAMEFILE;

                    byte[] oldNameArr = Encoding.UTF8.GetBytes(oldName);
                    Int32 oldNameArrLen = oldNameArr.Length;
                    SocketCommunication.GetInstance.Send(buffer, 1, 0, false);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(oldNameArrLen), 4, 0, false);
                    SocketCommunication.GetInstance.Send(oldNameArr, oldNameArrLen, 0, false);

                    byte[] newNameArr = Encoding.UTF8.GetBytes(newName);
                    Int32 newNameArrLen = newNameArr.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(newNameArrLen), 4, 0, false);
                    SocketCommunication.GetInstance.Send(newNameArr, newNameArrLen, 0, false);

                    byte[] rvalbyte = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref rvalbyte, 4, 0, 0, false);
                    Int32 rval = BitConverter.ToInt32(rvalbyte, 0);
                    RPCFTLog.WriteLogFile("Remote Rename ack : " + rval.ToString());
                    // The conflict branch here also depends on the RemotefolderNewName field being
                    // non-empty. With that field empty, a 13 reply from a file rename shows the
                    // generic failure message.
                    if ((rval == 13) && !String.IsNullOrEmpty(RemotefolderNewName))
                    {
                        UpdateMultipleTransferLogsUI("File path " + oldName + " already exists at remote computer");

                        if (CommonUtilityFunctions.ShowMsgBox(this, "An item with this name already exists in the path '" + newName.Trim() + "'", 1))
                        {
                            RPCFTLog.WriteLogFile(strings.Message_Thisdestinationalreadycontainsafilenamed + newName + "   " + strings.Message_Renameoperationignored);
                        }
                        else
                        {
                            // Declining the dialog sends the 4-byte value 15 with no reply read,
                            // the same as in the folder rename.
                            byte[] cancel = BitConverter.GetBytes(15);
                            SocketCommunication.GetInstance.Send(cancel, 4, 0, false);
                        }

                    }
                    else if (rval == 7)
                    {
                        RPCFTLog.WriteLogFile("Remote Rename Success for: [" + oldName + " to " + newName + "]");
                        UpdateMultipleTransferLogsUI("File path " + oldName + " renamed at remote computer to " + newName);

                        bResult = true;
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Remote Rename File failed : " + rval);
                        UpdateMultipleTransferLogsUI("File path " + oldName + " could not be renamed at remote computer to " + newName);
                        if (App.hostOsType == "4")
                        {
                            if (rval == -8)
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, "Action could not be completed as you do not have the required permissions." + oldName, 1);
                            }
                            else
                            {
                                CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotRenametheRemoteFile, 1);
                            }
                        }
                        else
                        {
                            CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotRenametheRemoteFile, 1);
                        }
                    }
                    // Any reply, success or not, ends the loop; only the two socket-related
                    // catches leave doLoop true.
                    doLoop = false;
                }
                catch (SocketException SockEx)
                {
                    // After reconnecting, the loop sends the whole file-rename request again from
                    // the command byte.
                    InitiateReconnection("RemoteRenameFileAsync SocketException", 0, SockEx.ToString());
                    CheckForReconnection("RemoteRenameFileAsync SocketException", 0);
                }
                catch (ObjectDisposedException SockEx)
                {
                    InitiateReconnection("RemoteRenameFileAsync ObjectDisposedException", 0, SockEx.ToString());
                    CheckForReconnection("RemoteRenameFileAsync ObjectDisposedException", 0);
                }
                catch (Exception ex)
                {
                    // A non-socket exception ends the loop with a false result and the generic
                    // file-rename failure message.
                    UpdateMultipleTransferLogsUI("File path " + oldName + " could not be renamed at remote computer to " + newName);
                    CommonUtilityFunctions.ShowSmallMsgBox(this, strings.Message_CouldnotRenametheRemoteFile, 1);
                    RPCFTLog.WriteLogFile("Exception in RemoteRenameFile.... " + ex.ToString());
                    doLoop = false;
                }
            } while (doLoop);
            waitBeforeClose = false;
            return bResult;
        }

        /// <summary>
        /// Implements type-ahead for one listing, chosen by leftorright. Each key other than Escape
        /// or Backspace is appended to searchtext. The first key of a new prefix searches at once,
        /// while later keys go through debounceTimer with 100 ms. debounceTimerTextReset with 1000
        /// ms empties searchtext, so typing after a pause starts a new prefix.
        /// </summary>
        private void FolderListingSearch(string strkey, string leftorright)
        {
            if (strkey != "\x001b" && strkey != "\x0008") //ignore chars esc backspace
            {
                searchtext = searchtext + strkey;
                // Lowercasing here pairs with GetItemIndexForMatchCase lowercasing folder names,
                // which makes the prefix match case-insensitive.
                searchtext = searchtext.ToLower();

                RPCFTLog.WriteLogFile("searchtext : " + searchtext);
                // The local copy fixes the text for the thread started below, so later keystrokes
                // changing searchtext do not alter this search.
                string ssearchtext = searchtext;
                if (searchtext.Length == 1)
                {
                    // The new thread only marshals back to the UI dispatcher, so the keystroke
                    // handler returns without waiting for the search.
                    Thread t = new Thread(() => FolderListingSearchInThread(ssearchtext, leftorright));
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
                else
                {
                    debounceTimer.Debounce(100,
      parm =>
      {
                    RPCFTLog.WriteLogFile("searchtext 1 r : " + ssearchtext);
                          // At this point the callback reads the current searchtext, not the
                          // snapshot. If every character is the same, as in "ddd", the search is
                          // reduced to "d". Because a one-character search starts after the
                          // selected item, repeating one letter moves through the items that begin
                          // with it.
                          if (!string.IsNullOrEmpty(searchtext))
                          {
                              List<char> charl = searchtext.ToCharArray().ToList();
                              if (charl.Distinct().Count() == 1)
                              {
                                  ssearchtext = charl[0].ToString();
                              }
                          }
                          Thread t = new Thread(() => FolderListingSearchInThread(ssearchtext, leftorright));
                          t.SetApartmentState(ApartmentState.STA);
                          t.Start();
                      });
                }
                // Each key sends the reset again with 1000 ms, so searchtext is cleared about a
                // second after typing stops, judging by the interval passed.
                debounceTimerTextReset.Debounce(1000,
                       parm =>
                       {
                           RPCFTLog.WriteLogFile("searchtext 1 : " + searchtext);
                           searchtext = string.Empty;
                       });
            }
        }
        /// <summary>
        /// Runs the whole match on the UI thread through Dispatcher.Invoke, so the worker thread
        /// only waits. If the reset has already emptied searchtext by the time this runs, nothing
        /// is selected.
        /// </summary>
        private void FolderListingSearchInThread(string strsearch, string leftorright)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(searchtext))
                    {
                        List<FolderItem> fllist = null;
                        FolderItem LrRSelectedItem = null;
                        // leftorright must be exactly "left" or "right". Any other value leaves
                        // fllist null and the method does nothing.
                        if (leftorright == "left")
                        {
                            fllist = LeftFolderList.ToList();
                            LrRSelectedItem = (FolderItem)LeftFolderListing.SelectedItem;
                        }
                        if (leftorright == "right")
                        {
                            fllist = RightFolderList.ToList();
                            LrRSelectedItem = (FolderItem)RightFolderListing.SelectedItem;
                        }
                        if (fllist != null)
                        {
                            int itemindex = -1;

                            // With a selection, the search runs forward and then wraps to the top.
                            // For a list [alpha, beta, bravo, carol] with beta selected at index
                            // 1: "b" searches from index 2 and finds bravo at 2; "br" searches
                            // from index 1 and also finds bravo at 2; "a" finds nothing forward,
                            // then wraps to [alpha] and selects index 0.
                            if (LrRSelectedItem != null)
                            {
                                // If the selected item is not in the copied list, FindIndex gives
                                // -1, itemindex stays -1 and the selection is left unchanged.
                                int selectedindex = fllist.FindIndex(x => x == LrRSelectedItem);
                                if (selectedindex >= 0)
                                {
                                    int staindex = 0;
                                    int range = 0;

                                    if (strsearch.Length == 1)
                                    {
                                        staindex = selectedindex + 1;
                                        range = fllist.Count - staindex;
                                    }
                                    else
                                    {
                                        staindex = selectedindex;
                                        range = fllist.Count - staindex;
                                    }
                                    // staindex equals Count only for a one-character search while
                                    // the last item is selected. In that case the forward part is
                                    // skipped and only the wrap below runs.
                                    if (staindex < fllist.Count)
                                    {
                                        List<FolderItem> selectedBelow = fllist.GetRange(staindex, range);
                                        int index = GetItemIndexForMatchCase(selectedBelow, strsearch);
                                        if (index >= 0)
                                        {
                                            itemindex = staindex + index;
                                        }
                                    }
                                    if (itemindex < 0)
                                    {
                                        staindex = 0;
                                        // The wrap covers indices 0 to selectedindex - 1, so the
                                        // selected item is not checked twice. Because the sublist
                                        // starts at 0, its index is already the full-list index.
                                        range = selectedindex;
                                        List<FolderItem> NotselectedAbove = fllist.GetRange(staindex, range);
                                        int index = GetItemIndexForMatchCase(NotselectedAbove, strsearch);
                                        if (index >= 0)
                                        {
                                            itemindex = index;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With nothing selected, the whole list is searched from the top
                                // and the first prefix match wins.
                                int index = GetItemIndexForMatchCase(fllist, strsearch);
                                if (index >= 0)
                                {
                                    itemindex = index;
                                }
                            }
                            if (itemindex >= 0)
                            {
                                if (leftorright == "left")
                                {
                                    // itemindex was computed on a copy, but it is applied to
                                    // LeftFolderList in the same dispatcher call, so the positions
                                    // still line up. UpdateLayout runs before ScrollIntoView so
                                    // the scroll uses the current layout.
                                    LeftFolderListing.SelectedItem = LeftCurrentContextItem = LeftFolderList[itemindex];

                                    LeftFolderListing.UpdateLayout();
                                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                                }
                                if (leftorright == "right")
                                {
                                    RightFolderListing.SelectedItem = RightCurrentContextItem = RightFolderList[itemindex];

                                    RightFolderListing.UpdateLayout();
                                    RightFolderListing.ScrollIntoView(RightFolderListing.SelectedItem);
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed search empties searchtext, so the next key begins a new prefix.
                RPCFTLog.WriteLogFile("E @ LeftFolderListingSearchInThread : " + ex.ToString());
                searchtext = string.Empty;
            }
        }
        /// <summary>
        /// Returns the index of the first item whose lowercased Folder starts with strsearch, or -1
        /// if none does. strsearch is expected to arrive already lowercased, as FolderListingSearch
        /// makes it.
        /// </summary>
        private int GetItemIndexForMatchCase(List<FolderItem> SubItemsList, string strsearch)
        {
            return SubItemsList.FindIndex(x => x.Folder.ToLower().StartsWith(strsearch));
        }
        /// <summary>
        /// Switches the window into a borderless 300x70 print strip, with only the FTPrint panel
        /// visible, at the bottom-right of the work area, then starts StartConnection on an STA
        /// thread. For a work area with right edge 1920 and bottom 1040, Left is 1920 - 300 - 60 =
        /// 1560 and Top is 1040 - 70 = 970.
        /// </summary>
        private void StartRemotePrint()
        {
            try
            {
                MinHeight = 70;
                Height = 70;
                Width = 300;
                MinWidth = 300;

                NormalFT.Visibility = Visibility.Collapsed;
                ConnectingGrid.Visibility = Visibility.Collapsed;
                FTPrint.Visibility = Visibility.Visible;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.CanMinimize;

                Rect desk = SystemParameters.WorkArea;
                Left = desk.Right - Width - 60;
                Top = desk.Bottom - Height;

                Thread t = new Thread(() => RemotePrinting());
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartRemotePrint : " + ex.ToString());
            }
        }
        /// <summary>
        /// Calls StartConnection(false) only when App.NoOfArguements is at least 4; with fewer
        /// arguments it does nothing. Exceptions are logged, not rethrown.
        /// </summary>
        private void RemotePrinting()
        {
            try
            {
                if (App.NoOfArguements >= 4)
                {
                    RPCFTLog.WriteLogFile("StartConnection RemotePrinting");
                    StartConnection(false);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RemotePrinting : " + ex.ToString());
            }
        }
        /// <summary>
        /// Applies the same size, panels and bottom-right position as StartRemotePrint, but
        /// marshalled to the dispatcher at DataBind priority so a worker thread can call it. It
        /// does not change WindowStyle or ResizeMode.
        /// </summary>
        private void RemotePrintUIUpdateBeforeConnection()
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
               {
                   NormalFT.Visibility = Visibility.Collapsed;
                   ConnectingGrid.Visibility = Visibility.Collapsed;
                   MinHeight = 70;
                   Height = 70;
                   Width = 300;
                   MinWidth = 300;

                   FTPrint.Visibility = Visibility.Visible;
                   Rect desk = SystemParameters.WorkArea;
                   Left = desk.Right - Width - 60;
                   Top = desk.Bottom - Height;
               }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ RemotePrintUIUpdateBeforeConnection : " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs one print session and always ends by closing the window after a 2-second pause. On
        /// the first pass i is 0, so the broker is skipped and the print socket opens directly. The
        /// broker call and its attempt limit apply only on passes where i is above zero.
        /// </summary>
        public void InitializeJALVERAPrintFlow()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    bool bConnSuccess = true;
                    if (i > 0)
                    {
                        bConnSuccess = WebsockBrokerForRemotePrinting();
                    }

                    if (!bConnSuccess)
                    {
                        // i counts failed broker attempts. Below 11 the flow waits 100 ms, shows
                        // the retrying text and loops; on the 11th failure it reports the abort
                        // and leaves the loop.
                        i++;
                        if (i < 11)
                        {
                            Thread.Sleep(100);
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                            {
                                Progress.Text = strings.Text_RetryingRemotePCprinting;
                            }));
                            continue;
                        }
                        RPCFTLog.WriteLogFile("Aborted Retry as connection didn't succeed for continuous 10 tries.");
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                        {
                            MessageBox.Show(strings.Message_AbortedRemoteprintingpleasetryagain);
                        }));
                        break;
                    }

                    // Blocks until the print websocket connects or the 30-second timer sets
                    // WSFailed. On success, SocketCommunication is given the new socket before the
                    // Send below.
                    InitializeJALVERAPrintClientSocketForWebSocket();
                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                    {
                        Progress.Text = strings.Text_ProcessingRemotePrint;
                    }));

                    // Print exchange: send the PRINT command byte, then read a 4-byte name length,
                    // the name bytes, an 8-byte file length, a 4-byte length for the lmd string
                    // and its bytes. In this method fileLen and lmdFile are only logged.
                    byte[] buffer = new byte[1];
                    buffer[0] = (byte)ArenaFileTransferConstants.ArenaFTRequests.JALVERA_HFT_CMD_PRINT;
                    SocketCommunication.GetInstance.Send(buffer, 1, 0, false);
                    RPCFTLog.WriteLogFile("Sent JALVERA_HFT_CMD_PRINT from FT Viewer to FT Host");

                    byte[] rcvbuff;
                    rcvbuff = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref rcvbuff, 4, 0, 0, false);
                    Int32 FileNameArrLen = BitConverter.ToInt32(rcvbuff, 0);
                    RPCFTLog.WriteLogFile("FileNameArrLen " + FileNameArrLen);

                    byte[] FileNameArr = ReceiveLengthPrefixedBytes(FileNameArrLen);
                    string FileName = Encoding.UTF8.GetString(FileNameArr, 0, FileNameArrLen);
                    RPCFTLog.WriteLogFile("FileName " + FileName);

                    // The extension is the text after the last '.'; with no '.', LastIndexOf
                    // returns -1 and the whole name is used. The short name is taken after the
                    // last slash or backslash, once trailing separators are trimmed.
                    // "/tmp/out/report.pdf" gives "report.pdf" with extension "pdf".
                    string strFilext = FileName.Substring(FileName.LastIndexOf('.') + 1);
                    string actualFileName = FileName.Substring(FileName.Replace('/', '\\').TrimEnd('\\').LastIndexOf('\\') + 1);

                    // The file length arrives as a full 8-byte Int64, unlike the 4-byte string
                    // lengths.
                    byte[] temp = new byte[8];
                    SocketCommunication.GetInstance.Receive(ref temp, 8, 0, 0, false);
                    long fileLen = BitConverter.ToInt64(temp, 0);
                    RPCFTLog.WriteLogFile("fileLen " + fileLen);

                    byte[] LMDbuffer = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref LMDbuffer, 4, 0, 0, false);
                    Int32 lmdFileArrLen = BitConverter.ToInt32(LMDbuffer, 0);
                    RPCFTLog.WriteLogFile("lmdFileArrLen " + lmdFileArrLen);

                    // A negative length makes ReceiveLengthPrefixedBytes throw
                    // InvalidDataException. The general catch below logs it, and the window still
                    // closes.
                    byte[] lmdFileArr = ReceiveLengthPrefixedBytes(lmdFileArrLen);
                    string lmdFile = Encoding.UTF8.GetString(lmdFileArr, 0, lmdFileArrLen);
                    RPCFTLog.WriteLogFile("lmdFile " + lmdFile);


                    RPCFTLog.WriteLogFile("Recived File from remote printer driver [" + actualFileName + "]Extension of file[" + strFilext + "]");
                    if (!string.IsNullOrEmpty(actualFileName))
                    {
                        // An empty short name skips StartPrintEngine and only shows the try-again
                        // message. The close command below is sent in both cases.
                        StartPrintEngine(strFilext, actualFileName);
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Recived File from remote printer driver is empty - print failed closing FT window");
                        MessageBox.Show(strings.Message_UnabletoprintdocumentTryagain);
                    }

                    // The one-byte buffer is reused to send CLOSECONNECTION after printing. The
                    // 1-second sleep comes before the websocket is closed from this side.
                    buffer[0] = (byte)ArenaFileTransferConstants.ArenaFTRequests.JALVERA_HFT_CMD_CLOSECONNECTION;
                    SocketCommunication.GetInstance.Send(buffer, 1, 0, false);
                    RPCFTLog.WriteLogFile("Sent message to close ");

                    Thread.Sleep(1000);
                    if (webSock != null)
                    {
                        if (webSock.isConnected)
                        {
                            webSock.CloseConnection();
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // A socket error closes the websocket if connected and shows the failed text.
                    // It then reaches the break below, so no further attempt is made.
                    i++;
                    if (webSock != null)
                    {
                        if (webSock.isConnected)
                        {
                            webSock.CloseConnection();
                        }
                    }

                    RPCFTLog.WriteLogFile("Socket exception during printing : " + ex.ToString());
                    RPCFTLog.WriteLogFile("Aborted Retry as connection didn't succeed");
                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                    {
                        Progress.Text = strings.Text_RemotePrintingFailedTryagain;
                    }));
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("exception during printing: " + ex.ToString());
                }
                // This break ends the loop after every pass, so only the continue in the
                // broker-failure branch runs the loop body again.
                break;
            }
            // The 2-second pause leaves the last status text visible before Close runs on the UI
            // thread.
            Thread.Sleep(2000);
            this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
            {
                Close();
            }));
        }
        /// <summary>
        /// Reads exactly length bytes in chunks of at most 8192. For 20000 bytes it reads 8192,
        /// 8192, then 3616; zero gives an empty array. remaining drops by the requested chunk size,
        /// so each Receive call is relied on to fill its chunk.
        /// </summary>
        private byte[] ReceiveLengthPrefixedBytes(int length)
        {
            if (length < 0)
            {
                throw new InvalidDataException("Invalid length received: " + length);
            }
            using (MemoryStream received = new MemoryStream())
            {
                int remaining = length;
                while (remaining > 0)
                {
                    int chunkLen = Math.Min(remaining, 8192);
                    byte[] chunk = new byte[chunkLen];
                    SocketCommunication.GetInstance.Receive(ref chunk, chunkLen, 0, 0, false);
                    received.Write(chunk, 0, chunkLen);
                    remaining -= chunkLen;
                }
                return received.ToArray();
            }
        }
        /// <summary>
        /// Opens a new broker websocket and reads one message from it. If that message is
        /// non-empty, it sends a MESSAGE_TO request asking the host machine to connect with
        /// conntype "4". Returns true only when that send succeeds; an empty broker message, a
        /// failed send or an exception gives false.
        /// </summary>
        bool WebsockBrokerForRemotePrinting()
        {
            bool bConnstatus = false;
            try
            {
                string websockurl = string.Empty;
                // The username comes from the settings file, with App.username as the key in
                // section "AT". A proxy URL is built only for proxy types "1" and "2" with a
                // non-empty proxy IP; otherwise an empty URL is passed on.
                IniFile ini = new IniFile("JALVERASettings.ini");
                string username = ini.Read(App.username, "AT");
                string pacproxyip = string.Empty;
                string pacproxyport = string.Empty;
                string pacproxyusrname = string.Empty;
                string pacproxypwd = string.Empty;
                string pacproxyURL = string.Empty;

                string proxytype = ini.Read("proxytype", "Proxy Settings");

                if (proxytype == "1" || proxytype == "2")
                {
                    pacproxyip = ini.Read("proxyip", "Proxy Settings");
                    pacproxyport = ini.Read("proxyport", "Proxy Settings");
                    pacproxyusrname = ini.Read("username", "Proxy Settings");
                    pacproxypwd = ini.Read("password", "Proxy Settings");
                    if (!string.IsNullOrEmpty(pacproxyip))
                    {
                        pacproxyURL = "http://" + pacproxyip + ":" + pacproxyport;
                    }
                }
                // Six URL variants: "Helpdesk" adds helpdesk=yes. token_owner is added only when
                // proxyTopic differs from hostdesc and OwnerTopicID is non-empty and differs from
                // proxyTopic.
                if (App.strProductname == "Helpdesk")
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                    }
                    else
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                    }
                }
                else
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes";
                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes";
                    }
                    else
                    {
                        websockurl = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + username + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "_FT&action=connect&token=" + App.token + "&ping=yes";
                    }
                }

                // The logged copy replaces the token with asterisks. The empty check is needed
                // because String.Replace throws ArgumentException when the old value is empty.
                RPCFTLog.WriteLogFile(string.IsNullOrEmpty(App.token) ? websockurl : websockurl.Replace(App.token, "****"));
                // Any previous broker client is closed if connected and dropped, so each call
                // works with a fresh connection.
                if (newWebSockBroker != null)
                {
                    if (newWebSockBroker.isConnected)
                    {
                        newWebSockBroker.CloseConnection();
                    }
                    newWebSockBroker = null;
                }
                newWebSockBroker = new JALVERAWebSocketClient(websockurl, pacproxyURL, pacproxyusrname, pacproxypwd, true, 0);

                newWebSockBroker.isConnected = true;
                // isConnected is set just before this read. An empty broker message leaves
                // bConnstatus false, and no connect request is sent.
                string broadcstData = newWebSockBroker.ReceiveDataForBroker();

                if (!String.IsNullOrEmpty(broadcstData))
                {
                    // send the hostdesc to the websock server
                    string headerConnType = "4";
                    // The JSON is built by string concatenation. It addresses App.hostMacID and
                    // App.proxyTopic and carries hostdesc and the connection type in
                    // message_details.
                    string messageData = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" +
                                         App.hostMacID + "\",\"to_username\":\"" +
                                         App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" +
                                         App.hostdesc + "\",\"conntype\":\"" + headerConnType + "\"}}";

                    if (!newWebSockBroker.SendData(messageData))
                    {
                        // A failed send returns false at once; the new broker client stays
                        // assigned to newWebSockBroker.
                        return false;
                    }

                    bConnstatus = true;
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Unable to connect to new broker: " + ex.ToString());
            }
            return bConnstatus;
        }
        /// <summary>
        /// Resets the success and failure flags and builds the print websocket URL. It reuses
        /// webSock if it is still connected and otherwise creates a new one. It then polls every
        /// 150 ms until the socket reports connected or printTimer sets WSFailed. On success the
        /// socket is handed to SocketCommunication and disconnects go to webSock_onDisconnected.
        /// </summary>
        public void InitializeJALVERAPrintClientSocketForWebSocket(bool Suitelaunch = false)
        {
            IsWSConnSuccess = false;
            WSFailed = false;
            // Unless the caller passes true, App.suiteLaunch is cleared on every call.
            if (!Suitelaunch)
            {
                App.suiteLaunch = false;
            }

            string strWebSockURL = string.Empty;
            // An empty App.proxy sets WSFailed and returns before any socket is made, leaving
            // Connectionestablished unchanged.
            if (App.proxy == string.Empty)
            {
                WSFailed = true;
                return;
            }
            if (App.strProductname == "Helpdesk")
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    // Only the connecting machine identifier is URI-escaped; "_print" is appended
                    // after it. The proxy host is concatenated into the format string itself,
                    // while the placeholders take the topic, owner, id and token.
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}" +
                                                   "&action=connect_to_host_machine&machine_id={1}_print&ping=yes&helpdesk=yes&auth=true&token={2}", App.proxyTopic,
                                                   Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}" +
                                                  "&action=connect_to_host_machine&machine_id={1}_print&ping=yes&helpdesk=yes&auth=true&token={2}", App.proxyTopic,
                                                  Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
                else
                {
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}" +
                                                  "&action=connect_to_host_machine&machine_id={2}_print&ping=yes&helpdesk=yes&auth=true&token={3}", App.proxyTopic, OwnerTopicID,
                                                  Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
            }
            else
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}" +
                                                   "&action=connect_to_host_machine&machine_id={1}_print&ping=yes&auth=true&token={2}", App.proxyTopic,
                                                   Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}" +
                                                  "&action=connect_to_host_machine&machine_id={1}_print&ping=yes&auth=true&token={2}", App.proxyTopic,
                                                  Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
                else
                {
                    strWebSockURL = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}" +
                                                  "&action=connect_to_host_machine&machine_id={2}_print&ping=yes&auth=true&token={3}", App.proxyTopic, OwnerTopicID,
                                                  Uri.EscapeDataString(App.connFromMacIdOrHostdesc), App.token);
                }
            }
            RPCFTLog.WriteLogFile(string.IsNullOrEmpty(App.token) ? strWebSockURL : strWebSockURL.Replace(App.token, "****"));

            IniFile iniProxySet = new IniFile("JALVERASettings.ini");
            string pacproxyip = string.Empty, pacproxyport = string.Empty, pacproxyusrname = string.Empty, pacproxypwd = string.Empty;
            string pacproxyURL = string.Empty;
            string proxytype = iniProxySet.Read("proxytype", "Proxy Settings");

            if (proxytype == "1" || proxytype == "2")
            {
                pacproxyip = iniProxySet.Read("proxyip", "Proxy Settings");
                pacproxyport = iniProxySet.Read("proxyport", "Proxy Settings");
                pacproxyusrname = iniProxySet.Read("username", "Proxy Settings");
                pacproxypwd = iniProxySet.Read("password", "Proxy Settings");
                if (!string.IsNullOrEmpty(pacproxyip))
                {
                    pacproxyURL = "http://" + pacproxyip + ":" + pacproxyport;
                }
            }

            // A new client is created when there is none or the old one is disconnected. A
            // connected client is kept as it is.
            if (webSock == null)
            {
                webSock = new JALVERAWebSocketClient(strWebSockURL, pacproxyURL, pacproxyusrname, pacproxypwd, false, 0);
                RPCFTLog.WriteLogFile("new websocket for print.");
            }
            else if (!webSock.isConnected)
            {
                webSock = new JALVERAWebSocketClient(strWebSockURL, pacproxyURL, pacproxyusrname, pacproxypwd, false, 0);
                RPCFTLog.WriteLogFile("print websocket reconnection.");
            }
            else
            {
                RPCFTLog.WriteLogFile("print old websocket connection.");
            }
            RPCFTLog.WriteLogFile("Waiting for print websocket connection.");
            // When printTimer exists, it is set to a 30-second interval and PrintTimer_Tick is
            // attached before it starts.
            if (printTimer != null)
            {
                RPCFTLog.WriteLogFile("printTimer Initialised");
                printTimer.Interval = TimeSpan.FromMilliseconds(30000);
                printTimer.IsEnabled = true;
                printTimer.Tick += PrintTimer_Tick;
            }
            printTimer.Start();
            // The only exits are a connected socket or WSFailed, which PrintTimer_Tick sets on
            // timeout. The calling thread sleeps in 150 ms steps until one occurs.
            while (!webSock.isConnected)
            {
                if (WSFailed)
                    break;

                Thread.Sleep(150);
            }

            // The timer is stopped before IsWSConnSuccess is set. The print flow's Send and
            // Receive calls depend on SetSocketObject having received this socket.
            if (!WSFailed)
            {
                if (printTimer != null)
                {
                    printTimer.Stop();
                }
                IsWSConnSuccess = true;
                RPCFTLog.WriteLogFile("Print Websocket connection established.");
                SocketCommunication.GetInstance.SetSocketObject(webSock);
                Connectionestablished = true;
                UpdateConnectionStatus("");
                webSock.onDisconnected += webSock_onDisconnected;
            }
            else
            {
                // On timeout, App.SuiteReconnect and Connectionestablished are both set to false,
                // and no exception reaches the caller.
                RPCFTLog.WriteLogFile("SuiteReconnect: false - WS Failed for Print");
                App.SuiteReconnect = false;
                Connectionestablished = false;
            }
        }
        /// <summary>
        /// Disables the timer so one start gives a single timeout check. If the print socket has
        /// not connected by then, WSFailed is set first, which ends the polling loop. Errors from
        /// the status update or CloseConnection are swallowed, so WSFailed is set regardless.
        /// </summary>
        private void PrintTimer_Tick(object sender, EventArgs e)
        {
            printTimer.IsEnabled = false;
            RPCFTLog.WriteLogFile("TimeOutForWSPrint Start");
            if (!IsWSConnSuccess)
            {
                RPCFTLog.WriteLogFile("WebSock Timeout");
                WSFailed = true;
                try
                {
                    UpdateConnectionStatus(strings.ReconnectionMessage_Connectionfailed);
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("WebSock Connec Success : timeout check");
            }

        }
    }
}

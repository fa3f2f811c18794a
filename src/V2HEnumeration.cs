/*
 * Builds the list of local files an upload must send, by asking the host in JSON which of them it
 * already holds. V2HSendSelectedList runs Enumerate. After an exception other than an IOException,
 * it reconnects and retries unless the transfer was stopped or aborted. Enumerate sends protocol
 * 16 and the two parent paths, then walks the selection in sets; for each set, SendSet sends the
 * host paths and sorts the local files by the host's answer. After the last set it sends the total
 * size, reads the host's space answer, asks about overwrites and creates the host folders. Each
 * Enumerate resets the lists and counters, but the remembered overwrite answer carries over across
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace ObbeZa
{
    /// <summary>
    /// The JSON enumeration of an upload: walks the selected local items, asks the host in sets
    /// which of them it already has, asks before overwriting, and leaves in V2HGlobalList the
    /// local files to send (filepath is the local path).
    /// </summary>
    class V2HEnumeration : IDisposable
    {
        // Items per existence-check set, the set size of the legacy info walk.
        private const int SetSize = 1000;
        /// <summary>
        /// A path this long or longer, on the local or the converted host side, is skipped, and the
        /// transfer is flagged as having skipped files.
        /// </summary>
        private const int MaxPathLength = 248;
        /// <summary>
        /// Type value sent in the existence check for a folder.
        /// </summary>
        private const int FolderType = 1;

        /// <summary>
        /// GetConvertedHostFilePath cuts this prefix off each local path and appends the rest to
        /// m_strDest_parent_path.
        /// </summary>
        private readonly string m_strSource_parent_path;
        private readonly string m_strDest_parent_path;
        /// <summary>
        /// Key into App's per-transfer dictionaries and its stop and abort flags.
        /// </summary>
        private readonly int itansferindex;
        private readonly int con;
        private readonly bool bUDPtransfer;
        private readonly FileTransferMainUI BInstance;
        private readonly FileTransferV2H v2hTransfer;

        /// <summary>
        /// Host-side folder paths in walk order; CreateHostFolders creates them after the overwrite
        /// questions.
        /// </summary>
        private readonly List<string> folderList = new List<string>();
        /// <summary>
        /// Local files that the host holds with a different size or time; each one reaches
        /// V2HGlobalList only if AskOverride approves it.
        /// </summary>
        private readonly List<TransferFileDetails> overrideList = new List<TransferFileDetails>();
        /// <summary>
        /// Once the "apply to all" box is checked, remDlgResultForOvrride is reused with no dialog;
        /// it starts as true.
        /// </summary>
        private bool isRemAllChkdForOvrride;
        private bool remDlgResultForOvrride = true;

        /// <summary>
        /// Replaced with a new list, not cleared, at the start of each Enumerate.
        /// </summary>
        public List<TransferFileDetails> V2HGlobalList { get; private set; }
        /// <summary>
        /// nfiles and ltotalsize are set only at the end of a walk that gets past the space check.
        /// </summary>
        public long nfiles;
        public long ltotalsize;

        public V2HEnumeration(string leftpath, string rightpath, int itansferindex, int con, bool bUDPtransfer, FileTransferMainUI BInstance, FileTransferV2H v2hTransfer)
        {
            m_strSource_parent_path = leftpath;
            m_strDest_parent_path = rightpath;
            this.itansferindex = itansferindex;
            this.con = con;
            this.bUDPtransfer = bUDPtransfer;
            this.BInstance = BInstance;
            this.v2hTransfer = v2hTransfer;
            V2HGlobalList = new List<TransferFileDetails>();
        }

        /// <summary>
        /// Starts the enumeration on the host as the legacy upload does: 16, the local and the host
        /// parent paths, then the host's write permission for the destination (0 when granted).
        /// False, with V2HDestPerIssueDic set, when the host refuses.
        /// </summary>
        public bool SendProtocol16()
        {
            // The byte 16 and then two length-prefixed UTF-8 paths must come before any JSON set.
            SocketCommunication.GetInstance.SendOneByteProtocol(16, con, bUDPtransfer);
            SocketCommunication.GetInstance.SendStringAsByteArrayWithLength(m_strSource_parent_path, con, bUDPtransfer);
            SocketCommunication.GetInstance.SendStringAsByteArrayWithLength(m_strDest_parent_path, con, bUDPtransfer);
            RPCFTLog.WriteLogFile(con + " -> V2H Json Enumeration Sent 16 : " + m_strSource_parent_path + " -> " + m_strDest_parent_path);

            if (HostSendsPermissionStatus())
            {
                byte[] permissionBytes = new byte[4];
                // Timeout 0 means Receive's default 20-second wait.
                SocketCommunication.GetInstance.Receive(ref permissionBytes, 4, 0, con, bUDPtransfer);
                int permissionStatus = BitConverter.ToInt32(permissionBytes, 0);
                if (permissionStatus != 0)
                {
                    // Lets Enumerate tell this refusal apart from a failure.
                    App.V2HDestPerIssueDic[itansferindex] = true;
                    RPCFTLog.WriteLogFile(con + " -> Received permission issue for V2H transfer " + permissionStatus);
                    return false;
                }
            }
            return true;
        }

        // The condition under which send_upload_list_info_to_host reads the status.
        private static bool HostSendsPermissionStatus()
        {
            // Examples: hostVersion "7.3.2" reads the status; "7.3.1" reads it only when
            // hostOsType is "6" or "4"; a version that does not parse reads it.
            Version version;
            if (!Version.TryParse(App.hostVersion.Trim(), out version))
            {
                return true;
            }
            return version > new Version("7.3.1") || App.hostOsType == "6" || App.hostOsType == "4";
        }

        /// <summary>
        /// The whole enumeration; false when it was stopped or failed, true otherwise, also when the
        /// host refused the destination or its space (then with nothing to send, the flags of App
        /// set, for the upload step to report).
        /// </summary>
        public bool V2HSendSelectedList(List<string> selectedList)
        {
            bool bRetry;
            do
            {
                bRetry = false;
                try
                {
                    // Ordinary results return directly; only exceptions reach the handlers below.
                    return Enumerate(selectedList);
                }
                catch (IOException ioe)
                {
                    // An IOException is logged and ends the loop with false, without reconnecting,
                    // because bRetry stays false.
                    RPCFTLog.WriteLogFile("V2HSendSelectedList IOException : " + ioe.ToString());
                }
                catch (Exception ex)
                {
                    // With stop or abort set, the exception is taken as the end of the transfer,
                    // not as a lost connection.
                    if (App.GetstopFT(itansferindex) || App.GetabortFT(itansferindex))
                    {
                        RPCFTLog.WriteLogFile("V2HSendSelectedList ended : " + ex.ToString());
                        return false;
                    }
                    bRetry = true;
                    // After reconnecting, the loop runs Enumerate again from the start, protocol
                    // 16 included.
                    BInstance.InitiateReconnection("V2HSendSelectedList", con, ex.ToString());
                    BInstance.CheckForReconnection("V2HSendSelectedList", con);
                }
            } while (bRetry);
            return false;
        }

        private bool Enumerate(List<string> selectedList)
        {
            V2HGlobalList = new List<TransferFileDetails>();
            folderList.Clear();
            overrideList.Clear();
            nfiles = 0;
            ltotalsize = 0;
            int channelnumber = BInstance.GetChannelWithIndex(itansferindex);

            // Marks which socket kind this enumeration occupies: UDP under the same App and caller
            // condition that Pick checks, otherwise the web socket.
            if (App.GetIsUdpConnection(con) && bUDPtransfer)
            {
                App.IsUdpSocketFreeDic[con] = false;
                App.IsWebSocketFreeDic[con] = true;
            }
            else
            {
                App.IsUdpSocketFreeDic[con] = true;
                App.IsWebSocketFreeDic[con] = false;
            }
            BInstance.UpdateProgress(Properties.strings.Text_Acquiringfiledetails, channelnumber);
            BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote is acquiring file details");

            if (!SendProtocol16())
            {
                // SendProtocol16 returns false only after setting this flag, so the refusal comes
                // back as whatever GetV2HDestPerIssue reports for the transfer.
                return App.GetV2HDestPerIssue(itansferindex);
            }

            CArchiveList inputList = new CArchiveList();
            inputList.m_strList.AddRange(selectedList ?? new List<string>());
            CFileListEnumerator enumerator = new CFileListEnumerator(ref inputList);
            List<string> set = new List<string>();
            List<string> nextSet = new List<string>();
            // The first set is read ahead. Each pass fetches the next set before sending the
            // current one, so the current set is marked last when the look-ahead call returns 0.
            // If the first call finds nothing, one empty set still goes out as completed.
            enumerator.GetNextSet(ref set, SetSize);
            long sizeToSend = 0;
            bool bLast;
            do
            {
                bLast = enumerator.GetNextSet(ref nextSet, SetSize) == 0;
                if (App.GetstopFT(itansferindex) || !SendSet(set, bLast, channelnumber, ref sizeToSend))
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Json Enumeration stopped");
                    // The -5 goes out in place of the next set, to tell the host the enumeration
                    // stopped.
                    SocketCommunication.GetInstance.SendIntValue(-5, con, bUDPtransfer);
                    return false;
                }
                // Swaps the two lists, so the list just sent becomes the next look-ahead target.
                List<string> done = set;
                set = nextSet;
                nextSet = done;
            } while (!bLast);

            // Counts new and differing files before any overwrite answer, so files declined later
            // are still in this total.
            SocketCommunication.GetInstance.SendLongValue(sizeToSend, con, bUDPtransfer);
            v2hTransfer.ReceiveSpaceDetails(con, itansferindex, bUDPtransfer, true);
            // Files already placed in V2HGlobalList stay there; the upload step reads the abort
            // flag.
            if (App.GetabortInsufficientSpace(itansferindex))
            {
                return true;
            }

            // The questions come after the space check, so no one is asked about files that will
            // not fit.
            foreach (TransferFileDetails item in overrideList)
            {
                if (App.GetstopFT(itansferindex))
                {
                    return false;
                }
                if (AskOverride(item.filepath, channelnumber))
                {
                    V2HGlobalList.Add(item);
                }
            }
            // The totals cover new files and approved overwrites only.
            nfiles = V2HGlobalList.Count;
            ltotalsize = V2HGlobalList.Sum(x => x.size);
            RPCFTLog.WriteLogFile(con + " -> V2H Json Enumeration : " + nfiles + " files, " + ltotalsize + " bytes, " + folderList.Count + " folders");

            // The result of creating the folders becomes the result of the enumeration.
            return CreateHostFolders();
        }

        /// <summary>
        /// Sends one set for the existence check and sorts its files by the host's answer: new ones
        /// go to the list, same ones (size and modified time) are skipped, differing ones wait for
        /// the override question.
        /// </summary>
        private bool SendSet(List<string> set, bool bLast, int channelnumber, ref long sizeToSend)
        {
            List<V2HEnumItemsInfo> checkList = new List<V2HEnumItemsInfo>();
            // Keyed by host path, without regard to case, to match the host's answer paths after
            // WindowsPath converts them.
            Dictionary<string, TransferFileDetails> localFiles = new Dictionary<string, TransferFileDetails>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in set)
            {
                string hostPath = GetConvertedHostFilePath(path);
                if (path.Length >= MaxPathLength || hostPath.Length >= MaxPathLength)
                {
                    RPCFTLog.WriteLogFile("SubItem len " + path.Length);
                    BInstance.UpdateProgress(Properties.strings.Text_Skipped + " : " + path, channelnumber);
                    BInstance.UpdateMultipleTransferLogsUI("local to remote " + path + " skipped due to long path");
                    App.V2HSkippedFilesDic[itansferindex] = true;
                    continue;
                }
                // A trailing backslash marks a folder. Folders go to the check and to folderList,
                // never to the send list.
                if (path.EndsWith("\\"))
                {
                    folderList.Add(hostPath);
                    checkList.Add(new V2HEnumItemsInfo { filepath = hostPath, type = FolderType });
                    continue;
                }
                // A file that cannot be read is logged and left out of both the check and the send
                // list.
                try
                {
                    FileInfo fileInfo = new FileInfo(path);
                    TransferFileDetails details = new TransferFileDetails
                    {
                        filepath = path,
                        size = fileInfo.Length,
                        lmd = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                        type = (int)SharedConstant.NodeType.PLAIN_FILE
                    };
                    // When two local paths map to the same host path, the later one replaces the
                    // earlier one.
                    localFiles[hostPath] = details;
                    checkList.Add(new V2HEnumItemsInfo { filepath = hostPath, type = details.type });
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("V2H Json Enumeration : cannot read " + path + " : " + ex.Message);
                }
            }

            V2HEnumItemsInfoWithStatus v2henum_status = new V2HEnumItemsInfoWithStatus();
            v2henum_status.v2h_items_details_for_existence_check = checkList;
            // Tells the host whether more sets follow.
            v2henum_status.status = bLast ? "completed" : "in-progress";
            string jsonData = JsonConvert.SerializeObject(v2henum_status);
            if (App.TestingLogEnable) RPCFTLog.WriteLogFile(con + " -> V2H Json Enumeration Sent : " + jsonData);
            // On failure, SendSet returns false and Enumerate sends -5.
            if (!CommonEnum.GetInstance.SendJsonDataChunkWise(jsonData, itansferindex, con, bUDPtransfer, true))
            {
                return false;
            }

            Dictionary<string, TransferFileDetails> hostFiles = new Dictionary<string, TransferFileDetails>(StringComparer.OrdinalIgnoreCase);
            string receivedJson = string.Empty;
            // When the read fails, hostFiles stays empty and every local file of the set counts as
            // new.
            if (CommonEnum.GetInstance.ReadJsonDataChuckWise(ref receivedJson, itansferindex, con, bUDPtransfer))
            {
                List<TransferFileDetails> hostList = null;
                try
                {
                    // An answer that fails to parse is logged and treated as empty.
                    hostList = JsonConvert.DeserializeObject<List<TransferFileDetails>>(receivedJson);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("V2H Json Enumeration : host answer not read : " + ex.Message);
                }
                foreach (TransferFileDetails hostItem in hostList ?? new List<TransferFileDetails>())
                {
                    // Only plain files with a path count; folders in the host's answer are
                    // ignored.
                    if (hostItem != null && !string.IsNullOrEmpty(hostItem.filepath) && hostItem.type == (int)SharedConstant.NodeType.PLAIN_FILE)
                    {
                        hostFiles[BInstance.WindowsPath(hostItem.filepath)] = hostItem;
                    }
                }
            }

            foreach (KeyValuePair<string, TransferFileDetails> local in localFiles)
            {
                TransferFileDetails hostItem;
                // For a 1000-byte local file: no host entry sends it as new; a 1000-byte host
                // entry with the same lmd text skips it and adds no size; a 900-byte host entry
                // puts it on the override list and adds 1000.
                if (!hostFiles.TryGetValue(local.Key, out hostItem))
                {
                    V2HGlobalList.Add(local.Value);
                }
                else if (hostItem.size == local.Value.size && (hostItem.lmd ?? "").Trim() == local.Value.lmd)
                {
                    continue;
                }
                else
                {
                    overrideList.Add(local.Value);
                }
                sizeToSend += local.Value.size;
            }
            return true;
        }

        // As upload_data: asked on the UI thread, "apply to all" repeats the answer.
        private bool AskOverride(string path, int channelnumber)
        {
            // Starts from the remembered answer; the dialog is shown only while "apply to all" is
            // unchecked, and its result becomes the new remembered answer.
            bool bOverride = remDlgResultForOvrride;
            if (!isRemAllChkdForOvrride)
            {
                // Invoke blocks this thread until the user answers on the UI thread.
                BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                {
                    bOverride = CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, path + " " + Properties.strings.Message_existsinRemoteComputerDoyouwanttooverwritetheexistingfile, ref isRemAllChkdForOvrride, 3, "RemotePC");
                });
                remDlgResultForOvrride = bOverride;
            }
            // Holds only the most recent answer.
            v2hTransfer.bOverrideCancelled = !bOverride;
            if (!bOverride)
            {
                BInstance.UpdateProgress(Properties.strings.Text_Skipped + " : " + path, channelnumber);
            }
            return bOverride;
        }

        // As upload_data: each folder with command 1, not for an older Mac host.
        private bool CreateHostFolders()
        {
            // Folder creation is skipped, with success, for a Mac host whose VersionCheckForAckFix
            // is negative and whose OS type is neither "6" nor "4".
            if (App.ISHostMAC && BInstance.VersionCheckForAckFix() < 0 && App.hostOsType != "6" && App.hostOsType != "4")
            {
                return true;
            }
            foreach (string folder in folderList)
            {
                if (App.GetstopFT(itansferindex))
                {
                    return false;
                }
                // The first failure aborts the whole transfer: it clears the ViewerToHost flag,
                // sets abort, shows a message and stops creating further folders.
                if (!v2hTransfer.RemoteNewFolderForAsync(folder, con, bUDPtransfer))
                {
                    BInstance.ViewerToHostDic[itansferindex] = false;
                    App.abortFTDic[itansferindex] = true;
                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                    {
                        CommonUtilityFunctions.ShowMsgBox(null, Properties.strings.Message_FileTransferFailed, 1, "");
                    });
                    RPCFTLog.WriteLogFile("Backup Failed due to permission problem. Try for different destination.");
                    return false;
                }
                v2hTransfer.nFolders++;
            }
            return true;
        }

        private string GetConvertedHostFilePath(string strSourceFilePath)
        {
            // Example: with source parent C:\Data and destination D:\Up, C:\Data\a\b.txt gives
            // a\b.txt and then D:\Up\a\b.txt; with destination D:\ it gives D:\a\b.txt.
            string relativePath = strSourceFilePath.Substring(m_strSource_parent_path.Length).TrimStart('\\');
            return m_strDest_parent_path.EndsWith("\\") ? m_strDest_parent_path + relativePath : m_strDest_parent_path + "\\" + relativePath;
        }

        public void Dispose()
        {
            // Clears the lists only; nfiles and ltotalsize keep their values.
            V2HGlobalList.Clear();
            folderList.Clear();
            overrideList.Clear();
        }
    }
}

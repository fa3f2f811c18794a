/*
 * Uploads a local selection of files and folders to the remote host over the connections managed
 * by SocketCommunication, reporting progress, dialogs and logs through the FileTransferMainUI
 * instance. DoUpload is the entry point. It enumerates the selection in one of two ways. The JSON
 * flow goes through V2HEnumeration. The legacy flow sends each batch of paths to the host, reads
 * back which files already exist there, creates remote folders and asks before overwriting. Both
 * flows end by filling temp_FTDict with the files to send and their sizes.
 * StartViewerToHostTransfer then streams those files in buffer-sized chunks, on one connection or
 * split between two threads and connections, with acknowledgement pacing, UDP switching and resume
 * after reconnection. Shared run state lives in this instance and in App dictionaries keyed by
 * transfer index or connection.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

#pragma warning disable 0168

namespace ObbeZa
{
    /// <summary>
    /// One instance carries one upload run. DoUpload sets the source and destination roots that
    /// every path conversion depends on, so it must run before any transfer method. The lists,
    /// overwrite answers and counters below are shared by all methods and by the second-engine
    /// thread.
    /// </summary>
    class FileTransferV2H : IDisposable
    {
        /// <summary>
        /// The selection being uploaded. DoUpload replaces the constructor's empty list with the
        /// caller's list, and both legacy enumerators read from it.
        /// </summary>
        private CArchiveList m_InputList;
        /// <summary>
        /// Legacy batch enumerator. Init_input_list binds it to m_InputList, and each GetNextSet
        /// call then hands out up to 100 paths.
        /// </summary>
        private CFileListEnumerator m_file_lst_enum;
        /// <summary>
        /// Running file count and byte total for the selection, accumulated by
        /// calculate_total_progress_info and copied into the UI's per-transfer dictionaries.
        /// </summary>
        private CProgressInfo m_progress_info;
        private FileTransferMainUI BInstance;
        /// <summary>
        /// Local root of the selection. Every local path handled here must start with it, because
        /// its length is cut from the front of a path to get the relative part.
        /// </summary>
        private string m_strSource_parent_path;
        /// <summary>
        /// Remote root. Relative paths are appended to it, and a backslash is inserted when it
        /// lacks a trailing one, except in LocalToRemotePath.
        /// </summary>
        private string m_strDest_parent_path;
        public AESEncryptionTool encryptTool;
        public CompressionHelper compressTool;
        /// <summary>
        /// Current legacy batch of local paths. SendAndReceiveTransferItemsInfo replaces it with
        /// filtered copies, and upload_data reverses it in place.
        /// </summary>
        private List<string> m_ftList;
        /// <summary>
        /// Maps each path to its position in the current batch or JSON list; the first occurrence
        /// of a path wins. It is rebuilt for every batch.
        /// </summary>
        private Dictionary<string, int> V2HFileDict;
        /// <summary>
        /// The files that will actually be sent, with their sizes. StartViewerToHostTransfer sorts
        /// it by size, and the upload loops pick entries from it by position.
        /// </summary>
        private Dictionary<string, Int64> temp_FTDict;
        /// <summary>
        /// Local files that the host reported with a different size or modification time. In
        /// upload_data each of them triggers the overwrite prompt.
        /// </summary>
        private Dictionary<string, bool> excludedFileList = new Dictionary<string, bool>();
        /// <summary>
        /// Files the host already holds with identical size and modification time. upload_data
        /// leaves them out of temp_FTDict even when overwriting was approved.
        /// </summary>
        private Dictionary<string, bool> skipFileListV2H = new Dictionary<string, bool>();
        /// <summary>
        /// Set when the user ticks the remember option in the overwrite prompt. From then on
        /// remDlgResultForOvrride_VTH answers every later prompt, across all batches of this
        /// instance.
        /// </summary>
        private bool isRemAllChkdForOvrride_VTH = false;
        private bool remDlgResultForOvrride_VTH = true;
        /// <summary>
        /// True when the latest overwrite prompt was answered no. SendAndWaitForV2HAck and
        /// UpdateUIAfterV2H read it to report the run as skipped rather than completed.
        /// </summary>
        internal bool bOverrideCancelled = false;
        /// <summary>
        /// Remote folders created by upload_data, shown in the multi-transfer display name after
        /// the run.
        /// </summary>
        public long nFolders;
        /// <summary>
        /// Files that reached their end-of-file marker. It is incremented with Interlocked because
        /// the second-engine thread updates it at the same time.
        /// </summary>
        public long nFiles;
        /// <summary>
        /// Elapsed-time clock passed to progress updates. The error handlers stop it before
        /// reconnecting, so time spent reconnecting is not added to the elapsed value.
        /// </summary>
        private Stopwatch m_stopwatch;
        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool disposedValue;

        #region Dual Engine Thread
        /// <summary>
        /// Second upload thread for dual-engine runs. It sends the odd positions of temp_FTDict on
        /// the second connection while the calling thread sends the even positions on the first.
        /// </summary>
        private Thread V2HDualEngineThread;
        #endregion

        #region Ack counter
        /// <summary>
        /// Sliding-window pacing for big-chunk transfers. AckCounter counts chunks sent but not yet
        /// acknowledged, and AdvancePacketCount is the window size. Nothing is read until the
        /// counter reaches the window. At that point half the window, rounded up, of one-byte acks
        /// is read, each with a 60000 receive argument, and the reads are timed to adjust the
        /// window. Example: with a window of 3 and 3 outstanding chunks, (3+1)/2 = 2 acks are read
        /// and the counter falls to 1.
        /// </summary>
        private void WaitForV2HChuckACK(int con, int blockCount, ref int AdvancePacketCount, ref int AckCounter, ref Stopwatch TransferStopwatch, ref int ReceiveblockCount)
        {
            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile(con + " -> V2H Wait for Ack Timer Start : " + blockCount + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + ", ReceiveblockCount : " + ReceiveblockCount);
            }
            if (AckCounter >= AdvancePacketCount)
            {
                TransferStopwatch.Reset();
                TransferStopwatch.Start();
                //Receive AdvancePacketCount/2 Ack
                int totalCount = (AdvancePacketCount + 1) / 2;
                // Each pass reads one acknowledgement byte and moves one chunk from outstanding to
                // received.
                for (int i = 1; i <= totalCount; i++)
                {
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile(con + " -> V2H Wait for Ack : " + i + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + ", ReceiveblockCount : " + ReceiveblockCount);
                    }
                    byte[] Ack = new byte[1];
                    SocketCommunication.GetInstance.Receive(ref Ack, 1, 60000, con, true);
                    AckCounter = AckCounter - 1;
                    // ReceiveblockCount is only advanced and written to the log; no decision here
                    // depends on it.
                    ReceiveblockCount = ReceiveblockCount + 1;
                    if (App.TestingLogEnable)
                    {
                        RPCFTLog.WriteLogFile(con + " -> V2H Ack Received : " + i + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter + " -> " + Ack[0]);
                    }
                }

                TransferStopwatch.Stop();
                // rtt is the time spent on this whole group of reads, not on a single chunk.
                double rtt = TransferStopwatch.Elapsed.TotalMilliseconds;
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Ack Received Timer End : " + blockCount + ", rtt : " + rtt + ", AdvancePacketCount : " + AdvancePacketCount + ", AckCounter : " + AckCounter);
                }

                // The round-trip limit is 1000 ms, or 500 ms when at least two chunks are still
                // unacknowledged after the reads above.
                int avgrttlimit = 1000;
                if (AckCounter >= 2)
                    avgrttlimit = 500;

                // A fast round trip grows the window by one, up to 10. Example: window 4, 600 ms
                // with one chunk still outstanding: 600 < 1000, so the window becomes 5.
                if (rtt < avgrttlimit)
                {
                    if (AdvancePacketCount < 10)
                    {
                        AdvancePacketCount = AdvancePacketCount + 1;
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile(con + " -> V2H Increase AdvancePacketCount : " + AdvancePacketCount);
                        }
                    }
                }
                else
                {
                    if (AdvancePacketCount > 1)
                    {
                        // The shrink step is one plus each full 100 ms over the limit. The cast
                        // truncates the difference before the integer division. Example: rtt
                        // 1350.7 against 1000 gives (int)350.7 = 350, then 350/100 = 3, plus 1 =
                        // 4. A window of 6 becomes 2; a window of 4 becomes 1, because 4 - 4 is
                        // not above 1.
                        int divideby = (int)(rtt - avgrttlimit) / 100;
                        divideby = divideby + 1;

                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile(con + " -> V2H Decrease AdvancePacketCount delay : " + divideby);
                        }

                        if ((AdvancePacketCount - divideby) > 1)
                            AdvancePacketCount = AdvancePacketCount - divideby;
                        else
                            AdvancePacketCount = 1;

                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile(con + " -> V2H Decrease AdvancePacketCount : " + AdvancePacketCount);
                        }

                        // The recursive call tests the counter against the smaller window. A
                        // backlog larger than the new window is therefore drained and timed again
                        // before the caller sends more. A window of 1 ends the recursion, because
                        // the shrink branch requires a window above 1.
                        WaitForV2HChuckACK(con, blockCount, ref AdvancePacketCount, ref AckCounter, ref TransferStopwatch, ref ReceiveblockCount);
                    }
                }
            }
            else
            {
                // Below the window no read happens, so the sender can keep chunks in flight
                // without waiting.
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Skip ACK Read");
                }
            }
        }

        /// <summary>
        /// Drains every outstanding acknowledgement one byte at a time and leaves AckCounter at 0.
        /// Callers use it at the end of an upload loop, on stop and before a UDP switch, so the
        /// next exchange starts with no unread acks on the connection. The loop bound is taken from
        /// the counter at entry, so the number of reads is fixed even though the counter changes
        /// inside. A counter of 0 reads nothing.
        /// </summary>
        private void WaitForV2HChuckEndACK(int con, int blockCount, ref int AckCounter, ref int ReceiveblockCount)
        {
            for (int i = AckCounter; i >= 1; i--)
            {
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Wait for Ack End : " + blockCount + ", AckCounter : " + AckCounter + ", : " + i + ", ReceiveblockCount : " + ReceiveblockCount);
                }
                byte[] Ack = new byte[1];
                SocketCommunication.GetInstance.Receive(ref Ack, 1, 60000, con, true);
                AckCounter = AckCounter - 1;
                ReceiveblockCount = ReceiveblockCount + 1;
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Ack End Received : " + blockCount + ", : " + i + " -> " + Ack[0]);
                }
            }
        }

        #endregion

        #region Legacy Enumeration

        /// <summary>
        /// Legacy flow. It binds the enumerator, computes totals, then repeatedly takes up to 100
        /// paths and runs Upload on each batch. It stops when the enumerator returns no more paths
        /// or ValidateV2HTransfer reports a stop or failure. The stop flag is checked again between
        /// the setup steps, so a stop skips the remaining setup. nResult and bkupLst are ref
        /// parameters because their final state goes back to DoUpload.
        /// </summary>
        private void ViewerToHostLegacyEnumTransfer(int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer, ref int nResult, ref List<string> bkupLst, ref long nFileCount)
        {
            if (!App.GetstopFT(itansferindex))
            {
                m_file_lst_enum.Init_input_list(ref m_InputList);
            }

            if (!App.GetstopFT(itansferindex))
            {
                calculate_total_progress_info(itansferindex);
            }

            if (!App.GetstopFT(itansferindex))
            {
                nResult = m_file_lst_enum.GetNextSet(ref bkupLst, 100);
            }

            // The clock starts even when a stop was requested earlier, and DoUpload stops it
            // afterwards.
            m_stopwatch.Start();

            if (!App.GetstopFT(itansferindex))
            {
                while (nResult > 0)
                {
                    if (m_ftList != null)
                    {
                        m_ftList.Clear();
                    }
                    // A fresh dictionary per batch, so stored positions only ever refer to the
                    // current batch.
                    V2HFileDict = new Dictionary<string, int>();
                    m_ftList = bkupLst;
                    Upload(itansferindex, channelnumber, con1, con2, bUDPtransfer);
                    // The count adds the batch size as enumerated, so paths later dropped for
                    // length are still counted.
                    nFileCount = nFileCount + bkupLst.Count();
                    bkupLst.Clear();

                    // A permission, low-space, stop, abort or host-stop flag ends the batch loop;
                    // ValidateV2HTransfer shows the matching message.
                    if (!ValidateV2HTransfer(itansferindex, channelnumber))
                    {
                        break;
                    }

                    nResult = m_file_lst_enum.GetNextSet(ref bkupLst, 100);
                }
            }
        }

        /// <summary>
        /// Sums the file count and total size of the selection. It uses its own enumerator over
        /// m_InputList, taking 1000 entries per call, so the batch enumerator's position is not
        /// moved. The totals accumulate in m_progress_info and are then written to the UI
        /// dictionaries for this transfer index. The 10 ms sleep between sets spaces out the
        /// enumeration calls.
        /// </summary>
        public void calculate_total_progress_info(int itansferindex)
        {
            CFileListEnumerator fileListEnum = new CFileListEnumerator(ref m_InputList);
            long totalSize = 0;
            long totalFiles = 0;

            // A stop before the first set returns without writing anything to the UI dictionaries.
            if (App.GetstopFT(itansferindex))
            {
                return;
            }

            int nResult = fileListEnum.GetNextSetInfo(ref totalFiles, ref totalSize, 1000);
            if (!App.GetstopFT(itansferindex))
            {
                while (nResult > 0)
                {
                    m_progress_info.inc_total_files(totalFiles);
                    m_progress_info.add_to_total_size(totalSize);
                    nResult = fileListEnum.GetNextSetInfo(ref totalFiles, ref totalSize, 1000);
                    if (App.GetstopFT(itansferindex))
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
            }

            // Reached after a stop inside the loop as well, in which case partial totals are
            // stored.
            BInstance.TotalBackupSetSizeDic[itansferindex] = m_progress_info.get_total_size();
            BInstance.TotalBackupFileCountDic[itansferindex] = m_progress_info.get_total_files();
            RPCFTLog.WriteLogFile("Total item(s) count = " + BInstance.GetTotalBackupFileCount(itansferindex));
            RPCFTLog.WriteLogFile("Total Backup set size = " + BInstance.GetTotalBackupSetSize(itansferindex));
        }

        /// <summary>
        /// Sends the current batch's path list to the host and reads the reply. After a socket,
        /// disposed-object or other exception it stops the clock, starts and checks reconnection,
        /// and repeats the whole exchange, including command 16 and both roots. An IOException ends
        /// the exchange with no retry. A result other than 1 from send_upload_list_info_to_host (a
        /// stop or a destination permission issue) leaves through the break without reading any
        /// reply.
        /// </summary>
        private void SendAndReceiveTransferItemsInfo(int itansferindex, int channelnumber, int con1, bool bUDPtransfer)
        {
            bool bRetry = false;
            do
            {
                try
                {
                    if (!m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Start();
                    }

                    // Marks which socket kind this exchange occupies. For a UDP connection with
                    // UDP allowed by the caller, the UDP socket is marked busy and the web socket
                    // free; otherwise the reverse.
                    if (App.GetIsUdpConnection(con1) && bUDPtransfer)
                    {
                        App.IsUdpSocketFreeDic[con1] = false;
                        App.IsWebSocketFreeDic[con1] = true;
                    }
                    else
                    {
                        App.IsUdpSocketFreeDic[con1] = true;
                        App.IsWebSocketFreeDic[con1] = false;
                    }

                    BInstance.UpdateProgress(Properties.strings.Text_Acquiringfiledetails, channelnumber);
                    BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Text_Acquiringfiledetails + "...", false);
                    BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote is acquiring file details");

                    // Paths of 248 characters or more, either locally or after mapping to the
                    // remote root, are reported as skipped and left out of the batch. Distinct
                    // keeps a path that fails both tests from being reported twice.
                    List<string> longPathList = new List<string>();
                    longPathList.AddRange(m_ftList.Where(x => x.Length >= 248).ToList());
                    longPathList.AddRange(m_ftList.Where(x => LocalToRemotePath(x, m_strSource_parent_path, m_strDest_parent_path).Length >= 248).ToList());
                    List<string> skippedList = longPathList.Distinct().ToList();
                    skippedList.ForEach(x =>
                    {
                        RPCFTLog.WriteLogFile("SubItem len " + x.Length);
                        BInstance.UpdateProgress(Properties.strings.Text_Skipped + " : " + x, channelnumber);
                        BInstance.UpdateMultipleTransferLogsUI("local to remote " + x + " skipped due to long path");
                    });

                    // Each Where/ToList creates a new list, so from here on m_ftList no longer
                    // shares storage with the enumerator's batch list.
                    m_ftList = m_ftList.Where(x => x.Length < 248).ToList();
                    m_ftList = m_ftList.Where(x => LocalToRemotePath(x, m_strSource_parent_path, m_strDest_parent_path).Length < 248).ToList();

                    // This flag later makes SendAndWaitForV2HAck report that one or more files did
                    // not transfer.
                    if (skippedList.Count > 0)
                    {
                        App.V2HSkippedFilesDic[itansferindex] = true;
                    }

                    // Emptied before the host's reply arrives, so the previous batch's entries
                    // cannot trigger a prompt for this batch.
                    excludedFileList.Clear();

                    // The one-byte command 16 is sent first, ahead of the two roots written by
                    // send_upload_list_info_to_host.
                    byte[] buffer = new byte[1];
                    buffer[0] = 16;
                    SocketCommunication.GetInstance.Send(buffer, 1, con1, bUDPtransfer);

                    if (send_upload_list_info_to_host(itansferindex, con1, bUDPtransfer) == 1)
                    {
                        get_upload_list_ack(itansferindex, con1, bUDPtransfer);
                    }
                    else
                    {
                        break;
                    }

                    bRetry = false;
                }
                catch (SocketException se)
                {
                    if (m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Stop();
                    }
                    bRetry = true;
                    BInstance.InitiateReconnection("SendAndReceiveTransferItemsInfo SocketException", con1, se.ToString());
                    BInstance.CheckForReconnection("SendAndReceiveTransferItemsInfo", con1);
                }
                catch (ObjectDisposedException objDispExp)
                {
                    if (m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Stop();
                    }
                    bRetry = true;
                    BInstance.InitiateReconnection("SendAndReceiveTransferItemsInfo ObjectDisposedException", con1, objDispExp.ToString());
                    BInstance.CheckForReconnection("SendAndReceiveTransferItemsInfo", con1);
                }
                catch (IOException ioe)
                {
                    RPCFTLog.WriteLogFile("SendAndReceiveTransferItemsInfo IOException : " + ioe.ToString());
                    bRetry = false;
                }
                catch (Exception ex)
                {
                    if (m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Stop();
                    }
                    bRetry = true;
                    BInstance.InitiateReconnection("SendAndReceiveTransferItemsInfo Exception", con1, ex.ToString());
                    BInstance.CheckForReconnection("SendAndReceiveTransferItemsInfo", con1);
                }
            } while (bRetry);
        }

        /// <summary>
        /// Maps a local path under the remote root for the length check only. It cuts the source
        /// root's length from the front, drops leading backslashes and appends the rest to ToPath,
        /// adding no separator. Example: "C:\src\a\b.txt" with FromPath "C:\src" and ToPath
        /// "D:\dst\" gives "D:\dst\a\b.txt".
        /// </summary>
        private string LocalToRemotePath(string filepath, string FromPath, string ToPath)
        {
            string relativePath = filepath.Substring(FromPath.Length);
            if (relativePath.StartsWith("\\"))
            {
                relativePath = relativePath.TrimStart('\\');
            }
            return ToPath + relativePath;
        }

        /// <summary>
        /// Writes the list message. It returns 1 when the whole list was sent, 0 when a stop ended
        /// it, or -1 when the host reports a destination permission problem. Integers go out
        /// through BitConverter, so they use this machine's byte order. Strings are UTF-8 preceded
        /// by a 4-byte byte count, which can differ from the character count.
        /// </summary>
        public int send_upload_list_info_to_host(int itansferindex, int con1, bool bUDPtransfer)
        {
            int nResult = 1;
            int len = 0;

            byte[] sourcePathBytes = Encoding.UTF8.GetBytes(m_strSource_parent_path);
            int sourcePathLength = sourcePathBytes.Length;
            byte[] sourceLenBytes = BitConverter.GetBytes(sourcePathLength);
            SocketCommunication.GetInstance.Send(sourceLenBytes, 4, con1, bUDPtransfer);
            SocketCommunication.GetInstance.Send(sourcePathBytes, sourcePathLength, con1, bUDPtransfer);
            RPCFTLog.WriteLogFile(con1 + " -> V2H Enumeration Sent m_strSource_parent_path : " + m_strSource_parent_path);

            byte[] destPathBytes = Encoding.UTF8.GetBytes(m_strDest_parent_path);
            int destPathLength = destPathBytes.Length;
            byte[] destLenBytes = BitConverter.GetBytes(destPathLength);
            SocketCommunication.GetInstance.Send(destLenBytes, 4, con1, bUDPtransfer);
            SocketCommunication.GetInstance.Send(destPathBytes, destPathLength, con1, bUDPtransfer);
            RPCFTLog.WriteLogFile(con1 + " -> V2H Enumeration Sent m_strDest_parent_path : " + m_strDest_parent_path);

            // Hosts newer than 7.3.1, and hosts of OS type "6" or "4", answer the two roots with a
            // 4-byte status, where 0 means no permission issue. Other hosts send no status, and
            // the list follows at once.
            if (new Version(App.hostVersion.Trim()) > new Version("7.3.1") || App.hostOsType == "6" || App.hostOsType == "4")
            {
                int permissionStatus = 0;
                byte[] permissionBytes = new byte[4];
                SocketCommunication.GetInstance.Receive(ref permissionBytes, 4, 0, con1, bUDPtransfer);
                permissionStatus = BitConverter.ToInt32(permissionBytes, 0);
                if (permissionStatus == 0)
                {
                    RPCFTLog.WriteLogFile(con1 + " -> Received No permission issue for V2H transfer " + permissionStatus);
                }
                else
                {
                    App.V2HDestPerIssueDic[itansferindex] = true;
                    RPCFTLog.WriteLogFile(con1 + " -> Received permission issue for V2H transfer " + permissionStatus);
                    // Returns before the list and its terminator are sent. The flag set just above
                    // makes Upload, ValidateV2HTransfer and DoUpload stop the run.
                    return -1;
                }
            }

            try
            {
                foreach (string item in m_ftList)
                {
                    // The destination is the remote root plus the relative path. Example: root
                    // "C:\src", item "C:\src\dir\a.txt" and remote "D:\dst" give
                    // "D:\dst\dir\a.txt".
                    string relativePath = item.Substring(m_strSource_parent_path.Length);
                    string destPath = string.Empty;
                    if (relativePath.StartsWith("\\"))
                    {
                        relativePath = relativePath.TrimStart('\\');
                    }

                    if (m_strDest_parent_path.EndsWith("\\"))
                    {
                        destPath = m_strDest_parent_path + relativePath;
                    }
                    else
                    {
                        destPath = m_strDest_parent_path + "\\" + relativePath;
                    }

                    // Destinations ending in a backslash are not sent unless the host is a Mac.
                    // The selection root itself is one such case: "C:\src" under root "C:\src"
                    // maps to "D:\dst\".
                    if (!destPath.EndsWith("\\") || App.ISHostMAC)
                    {
                        if (App.GetstopFT(itansferindex))
                        {
                            break;
                        }

                        // With space checking on, each path is followed by a size and a
                        // modification time. A file sends its length as 8 bytes and its last-write
                        // time as "MM/dd/yyyy HH:mm:ss" with a length prefix. A folder sends size
                        // 0 and the time "0". A path that is neither a file nor a folder sends
                        // nothing.
                        if (App.CheckForInsufficientSpace)
                        {
                            if (!Directory.Exists(item))
                            {
                                if (File.Exists(item))
                                {
                                    byte[] pathBytes = Encoding.UTF8.GetBytes(destPath);
                                    len = pathBytes.Length;
                                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4, con1, bUDPtransfer);
                                    SocketCommunication.GetInstance.Send(pathBytes, len, con1, bUDPtransfer);

                                    FileInfo fileInfo = new FileInfo(item);
                                    long fileLen = fileInfo.Length;
                                    string lmdFile = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                    byte[] sizeBytes = BitConverter.GetBytes(fileLen);
                                    byte[] lmdBytes = Encoding.UTF8.GetBytes(lmdFile);
                                    int lmdLength = lmdBytes.Length;
                                    byte[] lmdLenBytes = BitConverter.GetBytes(lmdLength);
                                    SocketCommunication.GetInstance.Send(sizeBytes, 8, con1, bUDPtransfer);
                                    SocketCommunication.GetInstance.Send(lmdLenBytes, 4, con1, bUDPtransfer);
                                    SocketCommunication.GetInstance.Send(lmdBytes, lmdLength, con1, bUDPtransfer);
                                }
                            }
                            else
                            {
                                byte[] pathBytes = Encoding.UTF8.GetBytes(destPath);
                                len = pathBytes.Length;
                                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4, con1, bUDPtransfer);
                                SocketCommunication.GetInstance.Send(pathBytes, len, con1, bUDPtransfer);

                                long folderSize = 0;
                                string folderLmd = "0";
                                byte[] sizeBytes = BitConverter.GetBytes(folderSize);
                                byte[] lmdBytes = Encoding.UTF8.GetBytes(folderLmd);
                                int lmdLength = lmdBytes.Length;
                                byte[] lmdLenBytes = BitConverter.GetBytes(lmdLength);
                                SocketCommunication.GetInstance.Send(sizeBytes, 8, con1, bUDPtransfer);
                                SocketCommunication.GetInstance.Send(lmdLenBytes, 4, con1, bUDPtransfer);
                                SocketCommunication.GetInstance.Send(lmdBytes, lmdLength, con1, bUDPtransfer);
                            }
                        }
                        else
                        {
                            // Without space checking, only the length-prefixed path is sent for
                            // each entry.
                            byte[] pathBytes = Encoding.UTF8.GetBytes(destPath);
                            len = pathBytes.Length;
                            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4, con1, bUDPtransfer);
                            SocketCommunication.GetInstance.Send(pathBytes, len, con1, bUDPtransfer);
                        }
                    }
                }
            }
            catch (IOException ioe)
            {
                RPCFTLog.WriteLogFile("send_upload_list_info_to_host IOException : " + ioe.ToString());
            }

            // The terminator is a 4-byte length: 0 ends the list normally, while -5 tells the host
            // a stop was requested and makes the result 0.
            if (!App.GetstopFT(itansferindex))
            {
                len = 0;
            }
            else
            {
                len = -5;
                nResult = 0;
            }
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4, con1, bUDPtransfer);

            return nResult;
        }

        /// <summary>
        /// Reads 4-byte typed replies until type 19, which the log names as the end of upload acks.
        /// Type 18 carries records of files the host already has. Type 48 and any other type are
        /// read and ignored. The method returns 1, or 0 when the host sends -5 inside an 18 block.
        /// That -5 sets the host-stop flag and returns before the space byte is read. After 19,
        /// ReceiveSpaceDetails reads the space verdict.
        /// </summary>
        public int get_upload_list_ack(int itansferindex, int con1, bool bUDPtransfer)
        {
            RPCFTLog.WriteLogFile("get_upload_list_ack - start : " + con1);
            int nResult = 1;
            int ackType;
            do
            {
                ackType = -1;
                byte[] ackBytes = new byte[4];
                SocketCommunication.GetInstance.Receive(ref ackBytes, 4, 0, con1, bUDPtransfer);
                ackType = BitConverter.ToInt32(ackBytes, 0);
                RPCFTLog.WriteLogFile(con1 + " -> Ack type : [" + ackType + "]");

                switch (ackType)
                {
                    case 18:
                        {
                            excludedFileList.Clear();
                            skipFileListV2H.Clear();
                            int pathLength = 0;
                            byte[] lenBytes = new byte[4];
                            // Each record is a 4-byte path length, the UTF-8 path, an 8-byte size,
                            // a 4-byte time length and the time string. A length of 0 or below
                            // ends the block, and -5 is tested first as a stop.
                            do
                            {
                                SocketCommunication.GetInstance.Receive(ref lenBytes, 4, 0, con1, bUDPtransfer);
                                pathLength = BitConverter.ToInt32(lenBytes, 0);
                                if (pathLength == -5)
                                {
                                    App.H2VStopDic[itansferindex] = true;
                                    nResult = 0;
                                    return nResult;
                                }

                                if (pathLength > 0)
                                {
                                    byte[] pathBytes = new byte[pathLength];
                                    SocketCommunication.GetInstance.Receive(ref pathBytes, pathLength, 0, con1, bUDPtransfer);
                                    string filePath = Encoding.UTF8.GetString(pathBytes, 0, pathLength);
                                    filePath = BInstance.WindowsPath(filePath);

                                    byte[] sizeBytes = new byte[8];
                                    SocketCommunication.GetInstance.Receive(ref sizeBytes, 8, 0, con1, bUDPtransfer);
                                    long hostFileSize = BitConverter.ToInt64(sizeBytes, 0);

                                    byte[] lmdLenBytes = new byte[4];
                                    SocketCommunication.GetInstance.Receive(ref lmdLenBytes, 4, 0, con1, bUDPtransfer);
                                    int lmdLength = BitConverter.ToInt32(lmdLenBytes, 0);

                                    byte[] lmdBytes = new byte[lmdLength];
                                    SocketCommunication.GetInstance.Receive(ref lmdBytes, lmdLength, 0, con1, bUDPtransfer);
                                    string hostLmd = Encoding.UTF8.GetString(lmdBytes, 0, lmdLength);

                                    // The returned path, after WindowsPath, is looked up on the
                                    // local disk, and upload_data later matches it against the
                                    // batch's local paths. Folders and paths missing locally go
                                    // into neither list. For a file, equal size and equal trimmed
                                    // time strings mean skip; any difference means ask before
                                    // overwrite. The time test is exact string equality, so a host
                                    // time in another format counts as different.
                                    if (!Directory.Exists(filePath))
                                    {
                                        try
                                        {
                                            if (File.Exists(filePath))
                                            {
                                                FileInfo fileInfo = new FileInfo(filePath);
                                                long localFileSize = fileInfo.Length;
                                                string localLmd = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                                if (localFileSize == hostFileSize && localLmd.Trim() == hostLmd.Trim())
                                                {
                                                    if (!skipFileListV2H.ContainsKey(filePath))
                                                    {
                                                        skipFileListV2H.Add(filePath, true);
                                                    }
                                                }
                                                else if (!excludedFileList.ContainsKey(filePath))
                                                {
                                                    excludedFileList.Add(filePath, true);
                                                }
                                            }
                                        }
                                        catch (IOException ioe)
                                        {
                                            RPCFTLog.WriteLogFile("get_upload_list_ack IOException : " + ioe.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            if (!excludedFileList.ContainsKey(filePath))
                                            {
                                                excludedFileList.Add(filePath, true);
                                            }
                                            RPCFTLog.WriteLogFile("exception comparing files: " + ex.ToString());
                                        }
                                    }
                                }
                            } while (pathLength > 0);
                            break;
                        }
                    case 19:
                        RPCFTLog.WriteLogFile("Received JALVERA_FT_CMD_UPLOAD_ACK_END!!");
                        break;
                    case 48:
                        break;
                }
            } while (ackType != 19);

            ReceiveSpaceDetails(con1, itansferindex, bUDPtransfer, false);
            return nResult;
        }

        /// <summary>
        /// Runs one legacy batch: the list exchange, then upload_data, unless any stop, abort,
        /// low-space, host-stop or permission flag is set. The permission case gets its own message
        /// and log line; every other case shows the stopped message.
        /// </summary>
        public void Upload(int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            SendAndReceiveTransferItemsInfo(itansferindex, channelnumber, con1, bUDPtransfer);

            if (!App.GetabortFT(itansferindex) && !App.GetH2VStop(itansferindex) && !App.GetstopFT(itansferindex) && !App.GetabortInsufficientSpace(itansferindex) && !App.GetV2HDestPerIssue(itansferindex))
            {
                BInstance.UpdateProgress(Properties.strings.Text_Transferringfile_s, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote transfer started");
                if (!m_stopwatch.IsRunning)
                {
                    m_stopwatch.Start();
                }
                upload_data(itansferindex, channelnumber, con1, con2, bUDPtransfer);
                if (m_stopwatch.IsRunning)
                {
                    m_stopwatch.Stop();
                }
            }
            else
            {
                if (App.GetV2HDestPerIssue(itansferindex))
                {
                    BInstance.UpdateProgress(Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission, channelnumber);
                    BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission, true);
                    BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " Insufficient access permissions for the destination folder " + m_strDest_parent_path + " at the remote computer");
                }
                else
                {
                    BInstance.UpdateProgress(Properties.strings.Message_Filetransferstopped, channelnumber);
                    BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Message_Filetransferstopped, true);
                }
            }
        }

        /// <summary>
        /// Splits the batch into folders, which are created on the host immediately, and files,
        /// which are added to temp_FTDict when they should be sent. It then starts the file
        /// transfer. Reversing the list and then walking it from the last index down keeps the
        /// original order: [a,b,c] becomes [c,b,a], and indices 2, 1, 0 visit a, b, c. V2HFileDict
        /// stores the reversed index, so a maps to 2.
        /// </summary>
        public void upload_data(int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            m_ftList.Reverse();
            long totalSize = 0;
            temp_FTDict = new Dictionary<string, Int64>();

            try
            {
                for (int item = m_ftList.Count - 1; item >= 0; item--)
                {
                    if (!V2HFileDict.ContainsKey(m_ftList[item]))
                    {
                        V2HFileDict.Add(m_ftList[item], item);
                    }

                    if (Directory.Exists(m_ftList[item]))
                    {
                        // Folders are created for non-Mac hosts, for Mac hosts whose version check
                        // returns 0 or more, and for OS types "6" and "4". For other hosts folders
                        // are passed over here.
                        if (!App.ISHostMAC || (App.ISHostMAC && BInstance.VersionCheckForAckFix() >= 0 || (App.hostOsType == "6" || App.hostOsType == "4")))
                        {
                            bool bRetryFolder = false;
                            // The same folder is retried after any exception until it is created,
                            // with CheckForReconnection run before each attempt.
                            do
                            {
                                BInstance.CheckForReconnection("upload_data", con1);
                                try
                                {
                                    if (!m_stopwatch.IsRunning)
                                    {
                                        m_stopwatch.Start();
                                    }

                                    string relativePath = m_ftList[item].Substring(m_strSource_parent_path.Length);
                                    string destPath = string.Empty;
                                    if (relativePath.StartsWith("\\"))
                                    {
                                        relativePath = relativePath.TrimStart('\\');
                                    }

                                    if (m_strDest_parent_path.EndsWith("\\"))
                                    {
                                        destPath = m_strDest_parent_path + relativePath;
                                    }
                                    else
                                    {
                                        destPath = m_strDest_parent_path + "\\" + relativePath;
                                    }

                                    RPCFTLog.WriteLogFile("upload_data. Dest FilePath : " + destPath);

                                    // A refusal from the host aborts the whole transfer. It clears
                                    // the upload flag, sets the abort flag, shows the failure
                                    // dialog and returns before any file in this batch is sent.
                                    if (!RemoteNewFolderForAsync(destPath, con1, bUDPtransfer))
                                    {
                                        BInstance.ViewerToHostDic[itansferindex] = false;
                                        App.abortFTDic[itansferindex] = true;
                                        CommonUtilityFunctions.ShowMsgBox(null, Properties.strings.Message_FileTransferFailed, 1, "");
                                        RPCFTLog.WriteLogFile("Backup Failed due to permission problem. Try for different destination.");
                                        return;
                                    }

                                    nFolders++;
                                    bRetryFolder = false;
                                }
                                catch (Exception ex)
                                {
                                    if (m_stopwatch.IsRunning)
                                    {
                                        m_stopwatch.Stop();
                                    }
                                    bRetryFolder = true;
                                    BInstance.InitiateReconnection("upload_data", con1, ex.ToString());
                                }
                            } while (bRetryFolder);
                        }
                    }
                    else
                    {
                        bool bOverride = true;
                        FileInfo fileInfo = new FileInfo(m_ftList[item]);
                        if (File.Exists(m_ftList[item]))
                        {
                            bool bExcluded = false;
                            excludedFileList.TryGetValue(m_ftList[item], out bExcluded);
                            // The prompt runs on the UI thread through Dispatcher.Invoke, which
                            // blocks this thread until the user answers. Answering no skips this
                            // file, and with remember ticked it also skips every later excluded
                            // file. Answering yes clears bOverrideCancelled.
                            if (bExcluded)
                            {
                                if (!isRemAllChkdForOvrride_VTH)
                                {
                                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                                    {
                                        bool bRemAll = isRemAllChkdForOvrride_VTH;
                                        if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, m_ftList[item] + " " + Properties.strings.Message_existsinRemoteComputerDoyouwanttooverwritetheexistingfile, ref bRemAll, 3, "RemotePC"))
                                        {
                                            isRemAllChkdForOvrride_VTH = bRemAll;
                                            remDlgResultForOvrride_VTH = false;
                                            bOverrideCancelled = true;
                                            BInstance.UpdateProgress(Properties.strings.Text_Skipped + " : " + m_ftList[item], channelnumber);
                                            bOverride = false;
                                            // This return only leaves the delegate. The file is
                                            // skipped because the delegate set the captured
                                            // bOverride to false.
                                            return;
                                        }
                                        isRemAllChkdForOvrride_VTH = bRemAll;
                                        remDlgResultForOvrride_VTH = true;
                                        bOverrideCancelled = false;
                                    });
                                }
                                else
                                {
                                    // With remember ticked, the stored answer decides without
                                    // showing a dialog.
                                    bOverride = remDlgResultForOvrride_VTH;
                                }
                            }

                            // Files the host already holds unchanged are left out even when
                            // overwriting was approved.
                            bool bSkip = false;
                            skipFileListV2H.TryGetValue(m_ftList[item], out bSkip);
                            if (bSkip)
                            {
                                bOverride = false;
                            }
                        }

                        // A path that is neither a folder nor an existing file still arrives here
                        // with bOverride true. Reading fileInfo.Length then throws
                        // FileNotFoundException, an IOException, and the handler below returns
                        // before any file is sent.
                        if (bOverride)
                        {
                            totalSize += fileInfo.Length;
                            temp_FTDict.Add(m_ftList[item], fileInfo.Length);
                        }
                    }
                }
            }
            catch (IOException ioe)
            {
                RPCFTLog.WriteLogFile("upload_data IOException : " + ioe.ToString());
                return;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception upload_data : " + ex.Message);
            }

            RPCFTLog.WriteLogFile("Total size to be transferred : " + BInstance.GetTotalBackupSetSize(itansferindex));
            RPCFTLog.WriteLogFile("Actual size to be transferred for current chunk : " + totalSize);

            // Also reached after a non-IO exception, so the files added before that exception are
            // still sent.
            StartViewerToHostTransfer(itansferindex, channelnumber, con1, con2, bUDPtransfer);
        }

        /// <summary>
        /// Reads the one-byte space verdict when the JSON flow or space checking is active and no
        /// permission issue has been recorded. A 0 shows the low-space dialog on the UI thread and
        /// sets the abort flag that Upload, ValidateV2HTransfer and DoUpload check; any other value
        /// continues.
        /// </summary>
        public void ReceiveSpaceDetails(int con, int itansferindex, bool bUDPtransfer, bool bNewJsonFlow)
        {
            if (bNewJsonFlow || App.CheckForInsufficientSpace)
            {
                if (!App.GetV2HDestPerIssue(itansferindex))
                {
                    byte[] spaceAck = new byte[1];
                    SocketCommunication.GetInstance.Receive(ref spaceAck, 1, 0, con, bUDPtransfer);
                    if (spaceAck[0] == 0)
                    {
                        BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                        {
                            CommonUtilityFunctions.ShowMsgBox(BInstance, Properties.strings.Message_LowdiskspaceindestinationmachineFreeupspaceandtryagain, 1, "RemotePC");
                        });
                        App.abortInsufficientSpaceDic[itansferindex] = true;
                    }
                }
            }
        }

        #endregion Legacy Enumeration

        #region Resume Transfer

        /// <summary>
        /// Resumes after an interrupted file. The counter is reset to 0 and the window to 3 for the
        /// new exchange. It takes the connection's queue of latest files, asks the host which file
        /// it was writing and resumes that file. It then empties the queue, keeping only the
        /// resumed file's details so a later failure can resume it again. Unless retrySingleFile is
        /// set, other queued files are sent again afterwards: in big-chunk mode those the host
        /// reports as missing or different, otherwise only a file found changed locally.
        /// </summary>
        private void InitiateV2HResumeTransfer(int con, int itansferindex, int _bufferSize, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount, bool retryFile, bool retrySingleFile)
        {
            RPCFTLog.WriteLogFile(con + " -> InitiateV2HResumeTransfer Start");
            LatestFileDetails V2HResumeTransferDetails = null;
            string result_sChangedFile = string.Empty;
            AckCounter = 0;
            AdvancePacketCount = 3;

            List<LatestFileDetails> V2HResumeTransferList = CommonEnum.GetInstance.GetLatestTransferFilesFromQueue(con);
            StartResumeFileTransfer(con, itansferindex, ref V2HResumeTransferList, ref V2HResumeTransferDetails, ref result_sChangedFile, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount);
            CommonEnum.GetInstance.ClearLatestTransferFilesQueue(con);

            if (V2HResumeTransferDetails != null)
            {
                CommonEnum.GetInstance.UpdateLatestTransferFilesQueue(V2HResumeTransferDetails, con);
            }

            if (!retrySingleFile)
            {
                if (bBigChuckTransfer)
                {
                    List<LatestFileDetails> V2HNormalTransferList = GetListOfFilesForResumeTransfer(con, itansferindex, bBigChuckTransfer, V2HResumeTransferList);
                    RPCFTLog.WriteLogFile(con + " -> InitiateV2HResumeTransfer Got Resume Files List");

                    if (V2HNormalTransferList != null)
                    {
                        RPCFTLog.WriteLogFile(con + " -> InitiateV2HResumeTransfer Resume Files List Count : " + V2HNormalTransferList.Count);
                        foreach (LatestFileDetails filedetails in V2HNormalTransferList)
                        {
                            if (App.GetstopFT(itansferindex))
                            {
                                return;
                            }

                            bool startretryFile = false;
                            bool retrySingleFilestartretryFile = false;

                            // Both retry flags are false, so each file goes through the normal
                            // full transfer rather than another resume.
                            upload_file(filedetails.filepath, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, startretryFile, retrySingleFilestartretryFile);
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(result_sChangedFile))
                    {
                        // A file changed locally since it was queued is sent again from its start.
                        upload_file(result_sChangedFile, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the queued files that still need a full upload. In big-chunk mode it sends
        /// command 16 through V2HEnumeration, then JSON listing the files' host paths with status
        /// "completed". It reads the host's JSON of what it holds and keeps items that are missing
        /// or differ in time or size, then sends an 8-byte zero and reads a one-byte reply. In
        /// other modes every queued item is returned. A null or empty queue returns an empty list.
        /// </summary>
        private List<LatestFileDetails> GetListOfFilesForResumeTransfer(int con, int itansferindex, bool bBigChuckTransfer, List<LatestFileDetails> ResumePathsList)
        {
            List<LatestFileDetails> V2HNormalTransferList = new List<LatestFileDetails>();
            bool retryFile = false;

            do
            {
                try
                {
                    BInstance.CheckForReconnection("GetListOfFilesForResumeTransfer", con);
                    if (ResumePathsList != null && ResumePathsList.Count > 0)
                    {
                        if (bBigChuckTransfer)
                        {
                            V2HEnumeration v2henum = new V2HEnumeration(m_strSource_parent_path, m_strDest_parent_path, itansferindex, con, true, BInstance, this);
                            bool V2HResumeStatus = v2henum.SendProtocol16();

                            if (V2HResumeStatus)
                            {
                                V2HEnumItemsInfoWithStatus v2henum_status = new V2HEnumItemsInfoWithStatus();
                                List<V2HEnumItemsInfo> v2henum_checkexistence_list = ResumePathsList.Select(x => new V2HEnumItemsInfo { filepath = GetConvertedHostFilePath(x.filepath), type = (int)SharedConstant.NodeType.PLAIN_FILE }).ToList();
                                v2henum_status.v2h_items_details_for_existence_check = v2henum_checkexistence_list;
                                v2henum_status.status = "completed";
                                string jsonData = JsonConvert.SerializeObject(v2henum_status);
                                RPCFTLog.WriteLogFile(con + " -> Resume Sent Json : " + jsonData);

                                if (CommonEnum.GetInstance.SendJsonDataChunkWise(jsonData, itansferindex, con, true, true))
                                {
                                    string v2hresume_jsondata = string.Empty;
                                    if (CommonEnum.GetInstance.ReadJsonDataChuckWise(ref v2hresume_jsondata, itansferindex, con, true))
                                    {
                                        RPCFTLog.WriteLogFile(con + " -> Resume Received Json : " + v2hresume_jsondata);

                                        List<TransferFileDetails> v2hresume_receivedfiledataList = null;
                                        try
                                        {
                                            v2hresume_receivedfiledataList = JsonConvert.DeserializeObject<List<TransferFileDetails>>(v2hresume_jsondata);
                                        }
                                        catch (Exception ee) { }

                                        if (v2hresume_receivedfiledataList != null)
                                        {
                                            v2hresume_receivedfiledataList = v2hresume_receivedfiledataList.Select(x => new TransferFileDetails { filepath = BInstance.WindowsPath(x.filepath), lmd = x.lmd, size = x.size, type = x.type }).ToList();
                                        }

                                        foreach (LatestFileDetails resumeitem in ResumePathsList)
                                        {
                                            TransferFileDetails tfds = null;
                                            if (v2hresume_receivedfiledataList != null)
                                            {
                                                // Items are matched on the converted host path,
                                                // which is the same conversion that built the
                                                // request.
                                                tfds = v2hresume_receivedfiledataList.FirstOrDefault(y => y.filepath == GetConvertedHostFilePath(resumeitem.filepath));
                                            }

                                            if (tfds == null || (resumeitem.lmd != tfds.lmd) || (resumeitem.size != tfds.size))
                                            {
                                                V2HNormalTransferList.Add(resumeitem);
                                                RPCFTLog.WriteLogFile(con + " -> Add detailsitem to Resume List : " + resumeitem.filepath);
                                            }
                                        }
                                    }

                                    byte[] lenBytes_stopcmd = BitConverter.GetBytes(Convert.ToInt64(0));
                                    SocketCommunication.GetInstance.Send(lenBytes_stopcmd, lenBytes_stopcmd.Length, con, true);
                                    byte[] sizeAck = new byte[1];
                                    SocketCommunication.GetInstance.Receive(ref sizeAck, 1, 0, con, true);
                                    RPCFTLog.WriteLogFile(con + " -> Resume Received sizeAck : " + sizeAck[0]);
                                }
                            }
                        }
                        else
                        {
                            // Outside big-chunk mode the whole queue is returned as it is, with no
                            // host query.
                            V2HNormalTransferList = ResumePathsList;
                        }
                    }

                    retryFile = false;
                }
                catch (Exception ex)
                {
                    retryFile = true;
                    BInstance.InitiateReconnection("GetListOfFilesForResumeTransfer", con, ex.ToString());
                }
            } while (retryFile);

            return V2HNormalTransferList;
        }

        /// <summary>
        /// Sends command 35 and reads the path and byte count the host holds. The path is matched
        /// against the queued files' converted host paths. If the local file's time and size still
        /// equal the queued details, the transfer continues from the host's byte count. Example:
        /// the host has 40000 of 100000 bytes, so the stream seeks to 40000 and sends the remaining
        /// 60000. A changed file is handed back through sChangedFile instead. When nothing is
        /// resumed, a 4-byte 0 ends the host's resume exchange; it is not sent when the host's path
        /// length was below 1.
        /// </summary>
        private void StartResumeFileTransfer(int con, int itansferindex, ref List<LatestFileDetails> V2HResumeTransferList, ref LatestFileDetails Rfiledetails, ref string sChangedFile, int _bufferSize, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount)
        {
            try
            {
                List<string> ResumePathsList = V2HResumeTransferList.Select(x => GetConvertedHostFilePath(x.filepath)).ToList();

                byte[] buffer_resume = new byte[1];
                buffer_resume[0] = 35;
                RPCFTLog.WriteLogFile("sending 35 command from resume with : " + con);
                SocketCommunication.GetInstance.Send(buffer_resume, 1, con, true);

                // Get New Path From Host and found in List
                string newPath = string.Empty;
                Int64 fileLen = 0;
                if (GetResumeFileDetailsFromHost(ref newPath, ref fileLen, con))
                {
                    bool bResume = true;
                    RPCFTLog.WriteLogFile(con + " -> v2h resume path from host : " + newPath);
                    // IndexOf needs both sides converted the same way; the host path already went
                    // through WindowsPath in GetResumeFileDetailsFromHost.
                    int fIndex = ResumePathsList.IndexOf(newPath);

                    if (fIndex >= 0)
                    {
                        LatestFileDetails resumeFileDetails = V2HResumeTransferList[fIndex];
                        if (resumeFileDetails != null)
                        {
                            string strSourceFilePath = resumeFileDetails.filepath;

                            RPCFTLog.WriteLogFile(con + " -> v2h viewer resume path : " + strSourceFilePath);

                            if (!string.IsNullOrEmpty(strSourceFilePath))
                            {
                                if (System.IO.File.Exists(strSourceFilePath))
                                {
                                    Rfiledetails = GetFileDetailsInfo(strSourceFilePath);

                                    if ((resumeFileDetails.lmd == Rfiledetails.lmd) && (resumeFileDetails.size == Rfiledetails.size))
                                    {
                                        bResume = false;
                                        // Removed from the list so that later requeueing and
                                        // resend passes do not include the resumed file again.
                                        V2HResumeTransferList.RemoveAt(fIndex);

                                        // False means a UDP switch interrupted the resumed file,
                                        // so the connection is switched and the file is retried as
                                        // a single-file resume.
                                        if (!StartFileTransfer(strSourceFilePath, Rfiledetails, true, fileLen, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount))
                                        {
                                            V2HUDPSwitchUpdate(con);

                                            bool startretryFile = true;
                                            bool retrySingleFilestartretryFile = true;

                                            upload_file(strSourceFilePath, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, startretryFile, retrySingleFilestartretryFile);
                                        }
                                    }
                                    else
                                    {
                                        sChangedFile = strSourceFilePath;

                                        RPCFTLog.WriteLogFile(con + " -> " + strSourceFilePath + " was changed at the Viewer.");
                                    }
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile(con + " -> InitiateV2HNormalTransfer File doesn't exists : " + strSourceFilePath);
                                    BInstance.UpdateMultipleTransferLogsUI("File doesn't exists : " + strSourceFilePath);
                                }
                            }
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile(con + " -> v2h resume path from host not found in backup list : " + newPath);
                    }

                    if (bResume)
                    {
                        RPCFTLog.WriteLogFile(con + " -> Sending Zero to Exit Resume Transfer Flow");
                        SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), 4, con, true);
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile(con + " -> v2h resume path from host is empty");
                }
            }
            catch (IOException ioe)
            {
                BInstance.InitiateReconnection("StartResumeFileTransfer", con, ioe.ToString());
                if (m_stopwatch.IsRunning)
                {
                    m_stopwatch.Stop();
                }

                //  Update Resume transfer Queue
                for (int i = V2HResumeTransferList.Count - 1; i >= 0; i--)
                {
                    CommonEnum.GetInstance.UpdateLatestTransferFilesQueue(V2HResumeTransferList[i], con);
                }

                bool startretryFile = true;
                bool retrySingleFilestartretryFile = true;

                upload_file("", con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, startretryFile, retrySingleFilestartretryFile);
            }
        }

        /// <summary>
        /// Reads a 4-byte length. Below 1 it returns false and reads nothing more. Otherwise it
        /// reads that many UTF-8 bytes as the path, converted with WindowsPath, then an 8-byte
        /// count of bytes the host already has.
        /// </summary>
        private bool GetResumeFileDetailsFromHost(ref string newPath, ref Int64 fileLen, int con)
        {
            byte[] lenBytes_Resume = new byte[4];
            SocketCommunication.GetInstance.Receive(ref lenBytes_Resume, 4, 0, con, true);
            int total_length = BitConverter.ToInt32(lenBytes_Resume, 0);

            if (total_length < 1)
            {
                RPCFTLog.WriteLogFile(con + " -> Resume Length < 1 received from host");
                return false;
            }

            byte[] dataBytes_Resume = new byte[total_length];
            SocketCommunication.GetInstance.Receive(ref dataBytes_Resume, total_length, 0, con, true);
            newPath = Encoding.UTF8.GetString(dataBytes_Resume);
            newPath = BInstance.WindowsPath(newPath);

            byte[] sizeBytes_Resume = new byte[8];
            SocketCommunication.GetInstance.Receive(ref sizeBytes_Resume, 8, 0, con, true);
            fileLen = BitConverter.ToInt64(sizeBytes_Resume, 0);

            return true;
        }
        #endregion

        /// <summary>
        /// Creates empty working collections and tools. The source and destination roots stay null
        /// until DoUpload sets them.
        /// </summary>
        public FileTransferV2H(FileTransferMainUI BrowserInstance)
        {
            RPCFTLog.WriteLogFile("V2H File transfer started...");
            BInstance = BrowserInstance;
            m_InputList = new CArchiveList();
            m_file_lst_enum = new CFileListEnumerator();
            m_progress_info = new CProgressInfo();
            m_stopwatch = new Stopwatch();
            encryptTool = new AESEncryptionTool();
            compressTool = new CompressionHelper();
            V2HFileDict = new Dictionary<string, int>();
            m_ftList = new List<string>();
            temp_FTDict = new Dictionary<string, long>();
        }

        /// <summary>
        /// Entry point for one upload. It resets the uploaded byte count and uses the JSON flow
        /// when the host supports it, or the legacy flow otherwise; a stop already requested skips
        /// both. The final 41 acknowledgement exchange runs only when no failure or stop flag is
        /// set. Log upload and the UI update always run, even after a stop.
        /// </summary>
        public void DoUpload(CArchiveList m_SendInputList, string leftpath, string rightpath, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            BInstance.CurrentBackedUpSizeDic[itansferindex] = 0;
            m_InputList = m_SendInputList;
            int nResult = 1;
            m_strSource_parent_path = leftpath;
            m_strDest_parent_path = rightpath;
            RPCFTLog.WriteLogFile("File transfer SourcePath :  " + m_strSource_parent_path);
            RPCFTLog.WriteLogFile("File transfer DestinationPath :  " + m_strDest_parent_path);

            BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Text_Acquiringfiledetails + "...", false);
            List<string> bkupLst = new List<string>();
            long nFileCount = 0;

            if (BInstance.VersionCheckForSupportJsonEnum() && !App.GetstopFT(itansferindex))
            {
                #region New Enumeration Json Flow
                nFileCount = ViewerToHostJsonEnumTransfer(leftpath, rightpath, itansferindex, channelnumber, con1, con2, bUDPtransfer, nFileCount);
                #endregion
            }
            else if (!App.GetstopFT(itansferindex))
            {
                #region Legacy Enumeration Flow

                ViewerToHostLegacyEnumTransfer(itansferindex, channelnumber, con1, con2, bUDPtransfer, ref nResult, ref bkupLst, ref nFileCount);

                #endregion
            }

            if (m_stopwatch.IsRunning)
            {
                m_stopwatch.Stop();
            }

            #region Transfer Proceed
            if (!App.GetabortFT(itansferindex) && !App.GetstopFT(itansferindex) && !App.GetH2VStop(itansferindex) && !App.GetabortInsufficientSpace(itansferindex) && !App.GetV2HDestPerIssue(itansferindex))
            {
                SendAndWaitForV2HAck(itansferindex, channelnumber, con1);

                RPCFTLog.WriteLogFile(con1 + " -> Total item count : " + nFileCount);
            }
            #endregion

            BInstance.UploadTransferLogsToWeb(itansferindex, true, "UPLOAD");
            UpdateUIAfterV2H(channelnumber, itansferindex, con1, bUDPtransfer);
        }

        /// <summary>
        /// JSON flow. V2HEnumeration sends the selection and collects the file list and totals.
        /// Only when that succeeds are the totals copied to the UI, the files uploaded and the
        /// flags validated. It returns the enumerated file count, or the count passed in when
        /// enumeration failed. The validation result is not used here because DoUpload checks the
        /// same flags again.
        /// </summary>
        private long ViewerToHostJsonEnumTransfer(String leftpath, String rightpath, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer, long nFileCount)
        {
            V2HEnumeration v2henum = new V2HEnumeration(leftpath, rightpath, itansferindex, con1, bUDPtransfer, BInstance, this);

            RPCFTLog.WriteLogFile(con1 + " -> ###### New V2H Enumeration starts ######");
            bool bRet = v2henum.V2HSendSelectedList(m_InputList.m_strList);
            RPCFTLog.WriteLogFile(con1 + " -> ###### Enumeration Completed - Ready To Send Data ######");

            if (bRet)
            {
                nFileCount = v2henum.nfiles;
                BInstance.TotalBackupSetSizeDic[itansferindex] = v2henum.ltotalsize;
                BInstance.TotalBackupFileCountDic[itansferindex] = v2henum.nfiles;
                m_stopwatch.Start();

                ViewerToHostUploadData(v2henum.V2HGlobalList, itansferindex, channelnumber, con1, con2, bUDPtransfer);
                ValidateV2HTransfer(itansferindex, channelnumber);
            }

            if (v2henum != null)
            {
                v2henum.Dispose();
            }

            return nFileCount;
        }

        /// <summary>
        /// Builds the lookup and send dictionaries from the JSON list, keeping the first entry for
        /// a repeated path. Example: [a (10 bytes), b (5), a (7)] gives V2HFileDict {a:0, b:1} and
        /// temp_FTDict {a:10, b:5}. Sending then runs only when no stop, abort, low-space,
        /// host-stop or permission flag is set.
        /// </summary>
        public void ViewerToHostUploadData(List<TransferFileDetails> v2hfiledataList, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            V2HFileDict = new Dictionary<string, int>();
            temp_FTDict = new Dictionary<string, Int64>();
            V2HFileDict = v2hfiledataList
                        .Select((x, index) => new { Item = x.filepath, Index = index })
                        .GroupBy(pair => pair.Item).Select(g => g.First())
                        .ToDictionary(pair => pair.Item, pair => pair.Index);
            temp_FTDict = v2hfiledataList.GroupBy(m => m.filepath).ToDictionary(g => g.Key, g => g.First().size);

            if (!App.GetabortFT(itansferindex) && !App.GetH2VStop(itansferindex) && !App.GetstopFT(itansferindex) && !App.GetabortInsufficientSpace(itansferindex) && !App.GetV2HDestPerIssue(itansferindex))
            {
                BInstance.UpdateProgress(Properties.strings.Text_Transferringfile_s, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local " + m_strSource_parent_path + " to remote " + m_strDest_parent_path + " transfer started");
                if (!m_stopwatch.IsRunning)
                {
                    m_stopwatch.Start();
                }
                StartViewerToHostTransfer(itansferindex, channelnumber, con1, con2, bUDPtransfer);
                if (m_stopwatch.IsRunning)
                {
                    m_stopwatch.Stop();
                }
            }
            else
            {
                if (App.GetV2HDestPerIssue(itansferindex))
                {
                    BInstance.UpdateProgress(Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission, channelnumber);
                    BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission, true);
                    BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " Insufficient access permissions for the destination folder " + m_strDest_parent_path + " at the remote computer");
                }
                else
                {
                    BInstance.UpdateProgress(Properties.strings.Message_Filetransferstopped, channelnumber);
                    BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Message_Filetransferstopped, true);
                }
            }
        }

        /// <summary>
        /// Sorts the files largest first and picks single or dual-engine sending. In dual-engine
        /// mode the calling thread sends positions 0, 2, 4… on con1 and a new thread sends 1, 3, 5…
        /// on con2, so the largest file goes to con1 and the second largest to con2. It then waits
        /// for the thread. Command 53 follows in every case except when the abort flag is set; a
        /// non-IO exception sets that flag, so 53 is not sent then.
        /// </summary>
        private void StartViewerToHostTransfer(int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            try
            {
                temp_FTDict = temp_FTDict.OrderByDescending(c => (c.Value)).ToDictionary(x => x.Key, x => x.Value);
                // Dual-engine mode needs a total set size above 10 × 1024 × 1024 = 10,485,760
                // bytes, more than one file, and a host passing the dual-engine version check.
                // Example: 12 MB in one file is sent on con1 alone.
                if (BInstance.GetTotalBackupSetSize(itansferindex) > (10 * 1024 * 1024) && (temp_FTDict.Count() > 1) && (BInstance.VersionCheckForDualEngine() >= 0)) // Dual Engine Transfer
                {
                    RPCFTLog.WriteLogFile("Parallel transfer V2H : " + con1);
                    BInstance.CheckForDualEngineSocketConnection(itansferindex, con1, con2);
                    V2HDualEngineThread = new Thread(() => StartV2HDualEngineTransfer(itansferindex, channelnumber, con2));
                    V2HDualEngineThread.SetApartmentState(ApartmentState.STA);
                    V2HDualEngineThread.Start();

                    int itemstart = 0;
                    int itemcount = 2;
                    int itemcountsync = 200;

                    ViewerToHost_Upload_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con1);

                    // Blocks until the second half finishes, so command 53 and the final
                    // acknowledgement follow both connections' work.
                    WaitForDualEngineSecondHalfThread(itansferindex, con1);
                    RPCFTLog.WriteLogFile("V2H after join : " + con1);
                }
                else //  Normal Transfer
                {
                    RPCFTLog.WriteLogFile("Normal transfer V2H : " + con1);

                    int itemstart = 0;
                    int itemcount = 1;
                    int itemcountsync = 100;

                    ViewerToHost_Upload_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con1);
                }
            }
            catch (IOException ioe)
            {
                RPCFTLog.WriteLogFile("E @ StartViewerToHostTransfer IOException : " + ioe.ToString());
            }
            catch (Exception ex)
            {
                App.abortFTDic[itansferindex] = true;
                RPCFTLog.WriteLogFile("E @ StartViewerToHostTransfer - Exception while uploading : " + ex.Message);
            }

            Send53ProtocolForCrossPlatform(itansferindex, con1, bUDPtransfer);
        }

        /// <summary>
        /// The flags are tested in a fixed order, and the first match decides the message. The
        /// permission case returns false silently because Upload already reported it.
        /// </summary>
        private bool ValidateV2HTransfer(int itansferindex, int channelnumber)
        {
            if (App.GetV2HDestPerIssue(itansferindex))
            {
                return false; 
            }
            else if (App.GetabortInsufficientSpace(itansferindex))
            {
                RPCFTLog.WriteLogFile("File transfer aborted due to Low disk space in destination");
                BInstance.UpdateProgress(Properties.strings.Text_FiletransferabortedduetoLowdiskspaceindestination, channelnumber);
                BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Text_FiletransferabortedduetoLowdiskspaceindestination, true);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " selected items could not be transfered to remote computer due to low disk space");
                return false;
            }
            else if (App.GetstopFT(itansferindex))
            {
                RPCFTLog.WriteLogFile("File transfer aborted due to Stop Operation");
                BInstance.UpdateProgress(Properties.strings.Text_Filetransferaborted, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote transfer cancelled");
                return false;
            }
            else if (App.GetabortFT(itansferindex))
            {
                RPCFTLog.WriteLogFile("File transfer aborted due to network disconnection");
                BInstance.UpdateProgress(Properties.strings.Error_UnabletotransferfileTryagain, channelnumber);
                BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Error_UnabletotransferfileTryagain, true);
                BInstance.UpdateMultipleTransferLogsUI("Unable to transfer " + BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " to remote computer");
                return false;
            }
            else if (App.GetH2VStop(itansferindex))
            {
                RPCFTLog.WriteLogFile("File transfer aborted due to Stop Operation during acknowledgement");
                BInstance.UpdateProgress(Properties.strings.Text_Filetransferaborted, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote transfer cancelled");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends command 41. Hosts newer than 7.3.1, or of OS type 7 or "4", answer with a 4-byte
        /// result read with timeout argument -1. A 0 leads to a read-failure, skipped-files or
        /// completed message and clears the partial-failure flag. Any other value sets that flag
        /// and reports that some files could not be written. Older hosts send no answer, and the
        /// flag is left unchanged. After any exception the method reconnects and sends 41 again.
        /// </summary>
        private void SendAndWaitForV2HAck(int itansferindex, int channelnumber, int con1)
        {
            byte[] buffer = new byte[1];
            buffer[0] = 41;

            bool bRetryAck = false;
            do
            {
                BInstance.CheckForReconnection("SendAndWaitForV2HAck", con1);
                try
                {
                    SocketCommunication.GetInstance.Send(buffer, 1, con1, true);
                    if (new Version(App.hostVersion.Trim()) > new Version("7.3.1") || BInstance.JALVERA_FT_H_OSTYPE == 7 || App.hostOsType == "4")
                    {
                        byte[] lenBytes = new byte[4];
                        RPCFTLog.WriteLogFile(con1 + " -> Waiting for ack from host (V2H)");

                        SocketCommunication.GetInstance.Receive(ref lenBytes, 4, -1, con1, true);

                        int Ack = BitConverter.ToInt32(lenBytes, 0);
                        RPCFTLog.WriteLogFile(con1 + " -> Got ack from host (V2H) - " + Ack);

                        if (Ack == 0)
                        {
                            if (App.GetV2HReadFailure(itansferindex))
                            {
                                BInstance.UpdateProgress(Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, channelnumber);
                                BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, true);
                                RPCFTLog.WriteLogFile("Viewer read issue: One or more file(s) didn't transfer successfully");
                                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote one or more files didn't transfer successfully");
                            }
                            else if (App.GetV2HSkippedFiles(itansferindex))
                            {
                                BInstance.UpdateProgress(Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, channelnumber);
                                BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, true);
                                RPCFTLog.WriteLogFile("V2H Skipped Files : One or more file(s) didn't transfer successfully");
                                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote one or more files didn't transfer successfully");
                            }
                            else
                            {
                                bool skipMessage = false;
                                // When the user declined to overwrite a run that selected a single
                                // file, the progress row is removed on the UI thread and the run
                                // is logged as skipped rather than completed.
                                if (bOverrideCancelled)
                                {
                                    ProgressBarViewModel currentpgv = BInstance.MultipleFTList.Where(x => x.TransferIndex == itansferindex)?.FirstOrDefault();
                                    if (currentpgv != null)
                                    {
                                        if (currentpgv.NumberOfSelectedItems == 1 && !currentpgv.IsSingleSelectedItemFolder)
                                        {
                                            Application.Current.Dispatcher.Invoke(delegate
                                            {
                                                BInstance.MultipleFTList.Remove(currentpgv);
                                            });
                                            skipMessage = true;
                                            BInstance.UpdateMultipleTransferLogsUI(currentpgv.DisplayName + " set local to remote transfer skipped");
                                        }
                                    }
                                }

                                if (!skipMessage)
                                {
                                    BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote transfer completed");
                                }
                            }
                            App.V2HPartialTransferFailureDic[itansferindex] = false;
                        }
                        else
                        {
                            App.V2HPartialTransferFailureDic[itansferindex] = true;
                            BInstance.UpdateProgress(Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, channelnumber);
                            BInstance.UpdateMultipleTransferCommentsUI(itansferindex, Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, true);
                            RPCFTLog.WriteLogFile("Host write issue: One or more file(s) didn't transfer successfully" + Ack);
                            BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set local to remote one or more files didn't transfer successfully");
                        }
                    }
                    bRetryAck = false;
                }
                catch (Exception e)
                {
                    bRetryAck = true;
                    BInstance.InitiateReconnection("SendAndWaitForV2HAck", con1, e.ToString());
                }
            } while (bRetryAck);
        }

        /// <summary>
        /// Channel 0 is the single-transfer panel: it closes the transfer, refreshes the remote
        /// list and re-enables the panels. Other channels update the multi-transfer name with the
        /// folder and file counts and reload the remote listing. The final "complete" or "skipped"
        /// message appears only when no failure or stop flag is set.
        /// </summary>
        private void UpdateUIAfterV2H(int channelnumber, int itansferindex, int con, bool bUDPtransfer)
        {
            if (channelnumber == 0)
            {
                BInstance.FTP_Close();
                BInstance.UpdateButtonVisibilityv();
                BInstance.UpdateRemoteList(true, 0, false);
                BInstance.UpdateArrow();
                BInstance.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate //Need to run in UI thread
                {
                    BInstance.LeftTopPanel.IsHitTestVisible = true;
                    BInstance.RightTopPanel.IsHitTestVisible = true;
                    BInstance.LocalRefresh.IsHitTestVisible = true;
                    BInstance.RemoteRefresh.IsHitTestVisible = true;
                    BInstance.RightFolderListing.IsHitTestVisible = true;
                    BInstance.LeftFolderListing.IsHitTestVisible = true;
                });
            }
            else
            {

                BInstance.UpdateMultipleTransferProgressSetDisplayNameAfterTransfer(itansferindex, nFolders, nFiles);
                BInstance.ListFilesJson(JALVERAConstants.RightSourcePath, false, con, bUDPtransfer, true);
                BInstance.UpdateArrow();
            }

            if (!App.GetabortInsufficientSpace(itansferindex) && !App.GetV2HPartialTransferFailure(itansferindex) && !App.GetV2HDestPerIssue(itansferindex) && !App.GetV2HReadFailure(itansferindex) && !App.GetabortFT(itansferindex) && !App.GetstopFT(itansferindex) && !App.GetH2VStop(itansferindex))
            {
                if (bOverrideCancelled)
                    BInstance.UpdateProgress(Properties.strings.Text_SkippedtheFiletransfer, channelnumber);
                else
                    BInstance.UpdateProgress(Properties.strings.Text_Filetransfercomplete, channelnumber);
            }
        }

        /// <summary>
        /// Sends command 53 unless the transfer was aborted. A send failure is only logged, so it
        /// cannot stop the rest of DoUpload.
        /// </summary>
        private void Send53ProtocolForCrossPlatform(int itansferindex, int con1, bool bUDPtransfer)
        {
            try
            {
                if (!App.GetabortFT(itansferindex))
                {
                    byte[] buffer = new byte[1];
                    buffer[0] = 53;
                    SocketCommunication.GetInstance.Send(buffer, 1, con1, bUDPtransfer);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("Could not send Loop Complete to host : " + e.ToString());
            }
        }

        /// <summary>
        /// Polls every 200 ms with no time limit, logging every tenth poll, about every 2 seconds.
        /// A null thread only logs.
        /// </summary>
        private void WaitForDualEngineSecondHalfThread(int itansferindex,int con1)
        {
            if (V2HDualEngineThread != null)
            {
                RPCFTLog.WriteLogFile(con1 + " -> V2H Parallel transfer half part finished : " + V2HDualEngineThread.IsAlive);
                int sec = 0;
                while (V2HDualEngineThread.IsAlive)
                {
                    if (sec % 10 == 0)
                    {
                        RPCFTLog.WriteLogFile("V2H Wait for Parallel Thread to Finish : " + itansferindex);
                    }
                    sec++;
                    Thread.Sleep(200);
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("V2HDualEngineThread is null : " + con1);
            }
        }

        /// <summary>
        /// Sends the files at positions itemstart, itemstart+itemcount, … of temp_FTDict on one
        /// connection. Capability flags and the buffer size are read once per call, and the window
        /// starts at 3. Without big chunks, the JSON flow adds a 172 sync ack every itemcountsync
        /// positions. Normal mode syncs at 100, 200, …; dual-engine con1 at 200, 400, …; con2 steps
        /// through odd positions, so 201 matches only at odd multiples: 201, 603, 1005. Any
        /// uncaught exception sets the abort flag.
        /// </summary>
        private void ViewerToHost_Upload_Files(int itemstart, int itemcount, int itemcountsync, int itansferindex, int channelnumber, int con)
        {
            try
            {
                CommonEnum.GetInstance.ClearLatestTransferFilesQueue(con);

                bool bBigChuckTransfer = BInstance.VersionCheckForBigChunkTransfer();
                bool bSingleAckTransfer = BInstance.VersionCheckForAckFix() > 0;
                bool b25AckTransfer = BInstance.VersionCheckForAckAfter25Chunk() > 0;
                bool JALVERA_FT_jsonEnumerationFlow = BInstance.VersionCheckForSupportJsonEnum();

                int _bufferSize = BInstance.GetBufferSize();

                int AckCounter = 0;
                int AdvancePacketCount = 3;

                App.CheckIsEnableUdpConnection(con);

                // The stop flag is checked before each file, so a stop ends the loop between
                // files; the current file handles its own stop.
                for (int i = itemstart; i < temp_FTDict.Count(); i = i + itemcount)
                {
                    if (App.GetstopFT(itansferindex))
                    {
                        break;
                    }
                    upload_file(temp_FTDict.ElementAt(i).Key, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount);

                    //100 Files Sync
                    if (!bBigChuckTransfer && JALVERA_FT_jsonEnumerationFlow && i % itemcountsync == 0 && i != 0)
                    {
                        CommonEnum.GetInstance.Send172AliveACK(con, -1, true, "[V2H] - 100 files Sync 1 ack : " + i);
                    }
                }

                // All acknowledgements still pending are read before the connection is handed
                // back.
                if (bBigChuckTransfer)
                {
                    int ReceiveblockCount = 0;
                    //Wait for the pending byte count
                    WaitForV2HChuckEndACK(con, 0, ref AckCounter, ref ReceiveblockCount);
                }

                try
                {
                    if (App.GetIsUdpConnection(con))
                    {
                        CommonEnum.GetInstance.Send172AliveACK(con, -1, true, "[V2H] - UDP End Sync 1 ack");
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception while V2H Send172AliveACK : " + ex.Message);
                }

                // The queue is emptied at the end as well, so no later resume on this connection
                // picks up files from this run.
                CommonEnum.GetInstance.ClearLatestTransferFilesQueue(con);
            }
            catch (Exception ex)
            {
                App.abortFTDic[itansferindex] = true;
                RPCFTLog.WriteLogFile("E @ ViewerToHost_Upload_Files - Exception while uploading : " + ex.ToString());
            }
        }

        /// <summary>
        /// Second engine. It marks con2 busy, sends the odd positions of temp_FTDict, then marks
        /// con2 free again in the UI and App state. Exceptions are only logged; the calling thread
        /// learns the thread ended through IsAlive.
        /// </summary>
        private void StartV2HDualEngineTransfer(int itansferindex, int channelnumber, int con2)
        {
            try
            {
                BInstance.UpdateDualEngineSocketFlags(itansferindex, con2, true, true);

                int itemstart = 1;
                int itemcount = 2;
                int itemcountsync = 201;

                ViewerToHost_Upload_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con2);

                BInstance.UpdateDualEngineSocketFlags(itansferindex, con2, false, true);
                App.UpdateSocketFreeDic(con2);

                RPCFTLog.WriteLogFile("V2HDualEngineThread ended : " + con2);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ StartV2HDualEngineTransfer : " + e.ToString());
            }
        }
        #region Progress Graph

        /// <summary>
        /// Forwards progress to the UI; the transfer index is accepted but not passed on.
        /// </summary>
        private void ProgressBarStatusChangedcallback(string currentpath, long rate, string displaymessage, int con, int itansferindex)
        {
            BInstance.OnProgressBarStatusChanged(currentpath, rate, displaymessage, con);
        }

        #endregion Progress Graph

        /// <summary>
        /// Creates a remote folder. It sends command byte 1, a 4-byte UTF-8 length and the path,
        /// then reads a 4-byte reply. Only 11 counts as success; any other value is logged and
        /// returns false.
        /// </summary>
        public bool RemoteNewFolderForAsync(string folderName, int con, bool bUDPtransfer)
        {
            byte[] buffer = new byte[1];
            buffer[0] = 1;
            byte[] FolderData = Encoding.UTF8.GetBytes(folderName);
            int len = FolderData.Length;
            SocketCommunication.GetInstance.Send(buffer, 1, con, bUDPtransfer);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(len), 4, con, bUDPtransfer);
            SocketCommunication.GetInstance.Send(FolderData, len, con, bUDPtransfer);

            //Receive Ack

            byte[] bytes_folder_ack = new byte[4];
            SocketCommunication.GetInstance.Receive(ref bytes_folder_ack, 4, 0, con, bUDPtransfer);
            if (BitConverter.ToInt32(bytes_folder_ack, 0) == 11)
                return true;
            else
            {
                RPCFTLog.WriteLogFile("Folder creation failed : " + folderName);
                return false;
            }
        }

        #region Placeholder

        /// <summary>
        /// Only records that disposal happened; this class releases no resources itself.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// The interface call also suppresses finalization. The public Dispose below sets the same
        /// flag.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Placeholder

        #region V2H File Transfer

        /// <summary>
        /// Uploads one file, or with retryFile set, resumes the connection's interrupted file. It
        /// loops until success, an abort, or an exception type that does not ask for a retry. A
        /// pending UDP switch is handled first: outstanding big-chunk acks are drained, then
        /// CheckV2HSwitchToUdp runs. Success increments the shared file count under a lock, because
        /// both engines update it. ThreadAbort, UnauthorizedAccess and IOException are only logged,
        /// and the loop repeats only if retryFile was already true. Logs are uploaded after every
        /// call.
        /// </summary>
        public void upload_file(string strPath, int con, int itansferindex, int _bufferSize, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount, bool retryFile = false, bool retrySingleFile = false)
        {
            if (App.GetV2HSwitchToUdp(con))
            {
                if (bBigChuckTransfer)
                {
                    //Wait for the pending byte count
                    int ReceiveblockCount = 0;
                    WaitForV2HChuckEndACK(con, 0, ref AckCounter, ref ReceiveblockCount);
                }
                App.CheckV2HSwitchToUdp(con);
            }

            do
            {
                try
                {
                    if (!App.GetabortFT(itansferindex))
                    {
                        if (!m_stopwatch.IsRunning)
                        {
                            m_stopwatch.Start();
                        }

                        App.CheckIsUdpConnection(con);

                        // returned false in case of any error while file trransfer on V2H
                        bool istransfersuccess = true;

                        // Resume Transfer
                        if (retryFile)
                        {
                            if (BInstance.GetChannelWithIndex(itansferindex) == 0)
                            {
                                BInstance.CheckFTProgressBar();
                            }
                            InitiateV2HResumeTransfer(con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, retryFile, retrySingleFile);
                        }
                        else
                        {
                            // Normal Transfer
                            InitiateV2HNormalTransfer(strPath, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, ref istransfersuccess);
                        }

                        // when file transfer suceeded without exception and no socket exception is found
                        if (istransfersuccess)
                        {
                            retryFile = false;
                            lock (FileTransferMainUI._lockObject_filecount)
                            {
                                BInstance.CurrentBackupFileCountDic[itansferindex] = BInstance.GetCurrentBackupFileCount(itansferindex) + 1;
                            }
                        }
                        else
                        {
                            // A false result means a UDP switch interrupted the file. The
                            // connection is switched, and the next pass resumes just this file.
                            retryFile = true;
                            V2HUDPSwitchUpdate(con);
                            retrySingleFile = true;
                        }
                    }
                    else
                    {
                        //File transfer stopped
                        break;
                    }
                }
                catch (ThreadAbortException thrdAbortExp)
                {
                    RPCFTLog.WriteLogFile("upload_file Thread aborted : " + thrdAbortExp.ToString());
                }
                catch (UnauthorizedAccessException auth)
                {
                    RPCFTLog.WriteLogFile("upload_file UnauthorizedAccessException : " + auth.ToString());
                }
                catch (ObjectDisposedException objDispExp)
                {
                    // Disposed sockets and other exceptions lead to reconnection, with the next
                    // pass resuming through the host's byte count rather than starting the file
                    // again.
                    retryFile = true;
                    BInstance.InitiateReconnection("upload_file ObjectDisposedException", con, objDispExp.ToString());
                    if (m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Stop();
                    }
                    BInstance.CheckForReconnection("upload_file", con);
                }
                catch (IOException exp)
                {
                    RPCFTLog.WriteLogFile("upload_file IOException : " + exp.ToString());
                }
                catch (Exception exp)
                {
                    retryFile = true;
                    BInstance.InitiateReconnection("upload_file", con, exp.ToString());
                    if (m_stopwatch.IsRunning)
                    {
                        m_stopwatch.Stop();
                    }
                    BInstance.CheckForReconnection("upload_file", con);
                }
            } while (retryFile);
            BInstance.UploadTransferLogsToWeb(itansferindex, false, "UPLOAD");
        }

        /// <summary>
        /// Marks the connection as UDP-enabled and in UDP use, with the UDP socket busy and the web
        /// socket free. It waits 100 ms, then sends a 172 alive ack with its flag set to false
        /// before the retry.
        /// </summary>
        private void V2HUDPSwitchUpdate(int con)
        {
            App.IsEnableUdpConnectionDic[con] = true;
            App.IsUdpConnectionDic[con] = true;

            App.IsUdpSocketFreeDic[con] = false;
            App.IsWebSocketFreeDic[con] = true;

            Thread.Sleep(100);
            RPCFTLog.WriteLogFile("Switch to UDP upload file con 2 : " + con);

            CommonEnum.GetInstance.Send172AliveACK(con, -1, false, "[V2H] - Switch to UDP Sync ack");
        }

        /// <summary>
        /// Records the file's size and time in the connection's latest-files queue before sending,
        /// so a later resume can compare against them. It then sends command 17 and the file. If
        /// the file no longer exists, istransfersuccess stays true, so upload_file counts it and
        /// moves on.
        /// </summary>
        private void InitiateV2HNormalTransfer(string strPath, int con, int itansferindex, int _bufferSize, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount, ref bool istransfersuccess)
        {
            // Get File details (size,lmd)
            if (System.IO.File.Exists(strPath))
            {
                LatestFileDetails sourceFileDetails = GetFileDetailsInfo(strPath);
                CommonEnum.GetInstance.UpdateLatestTransferFilesQueue(sourceFileDetails, con);

                // Send Protocol
                SocketCommunication.GetInstance.SendOneByteProtocol(17, con, true);

                istransfersuccess = StartFileTransfer(strPath, sourceFileDetails, false, 0, con, itansferindex, _bufferSize, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount);
            }
            else
            {
                RPCFTLog.WriteLogFile(con + " -> InitiateV2HNormalTransfer File doesn't exists : " + strPath);
                BInstance.UpdateMultipleTransferLogsUI("File doesn't exists : " + strPath);
            }
        }

        /// <summary>
        /// Streams one file and returns false only when a UDP switch interrupts it; normal
        /// completion and read failures return true. A normal transfer sends the host path, size
        /// and time, then the chunks; a resume seeks to the host's byte count instead. Chunks are
        /// compressed unless the extension is excluded. After the last chunk a 4-byte 0 marks the
        /// end, or -5 on a stop.
        /// </summary>
        private bool StartFileTransfer(string strSourceFilePath, LatestFileDetails filedetails, bool ResumeTransfer, Int64 hostseekfileLen, int con, int itansferindex, int _bufferSize, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount)
        {
            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("StartFileTransfer with con : " + con + " and Local Path : " + strSourceFilePath);
            }
            bool istransfersuccess = true;
            int blockCount = 0;
            long totalbytessent = 0;
            int bytesRead = 0;
            int ReceiveblockCount = 1;
            Stopwatch TransferStopwatch = new Stopwatch();

            //Resume Transfer - 25 Ack 
            if (ResumeTransfer)
            {
                // A resume replaces the caller's 25-ack setting with the resume-specific version
                // check.
                b25AckTransfer = BInstance.VersionCheckForAckAfter25ChunkForV2HResume() > 0;
            }

            string TempItem = GetConvertedHostFilePath(strSourceFilePath);

            string Fileextension = Path.GetExtension(strSourceFilePath);
            // The file is sent uncompressed when EXCLUDE_EXTN contains its extension followed by
            // "|". Example: ".zip" is looked up as ".zip|".
            bool bNoCompress = JALVERAConstants.EXCLUDE_EXTN.Contains(Fileextension + "|");

            // Size and time come from the queued details rather than a fresh read, so they match
            // what a later resume compares.
            long fileLen = filedetails.size;
            string lmdFile = filedetails.lmd;

            FileDetails fd = GetFileDetailsForWebJson(strSourceFilePath, fileLen);

            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile("StartFileTransfer with con : " + con + " and Remote Path : " + TempItem);
            }

            FileStream srcfile = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened while other processes hold it open
                // for writing.
                srcfile = new FileStream(strSourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Send File details (name,size)
                if (ResumeTransfer)
                {
                    srcfile.Seek(hostseekfileLen, SeekOrigin.Begin);
                }
                else
                {
                    SendFileDetailsToHost(con, TempItem, fileLen, lmdFile);
                }

                // The first buffer is the smaller of the buffer size and the bytes left from the
                // current position. Example: buffer 65536, file 30000 bytes, so the buffer is
                // 30000 bytes. A file already fully on the host gives a 0-byte buffer; Read
                // returns 0, the loop is skipped and only the end marker is sent.
                long upper_limit = Math.Min((long)_bufferSize, Math.Max(0, srcfile.Length - srcfile.Position));
                byte[] srcfile_buffer = new byte[upper_limit];
                int len = (int)upper_limit;

                // A read error goes to the IOException handler below, which reports the file as failed.
                bytesRead = srcfile.Read(srcfile_buffer, 0, len);

                while (bytesRead > 0)
                {
                    if (App.GetstopFT(itansferindex))
                    {
                        break;
                    }

                    // Checked before each chunk. On a switch the stream is closed and false
                    // returned, so upload_file switches the connection and resumes this file.
                    if (CheckForUDPSwitch(con, blockCount, bBigChuckTransfer, ref AckCounter, ref AdvancePacketCount, ref ReceiveblockCount))
                    {
                        srcfile.Dispose();
                        return false;
                    }

                    if (!bNoCompress)
                    {
                        SendChunkForProcessingWithCompression(srcfile_buffer, con);
                    }
                    else
                    {
                        SendChunkForProcessingWithoutCompression(srcfile_buffer, con);
                    }

                    blockCount++;
                    totalbytessent = totalbytessent + bytesRead;
                    // Only big-chunk mode counts outstanding chunks; the other modes read acks by
                    // block number.
                    IncrementAckCounter(con, bBigChuckTransfer, ref AckCounter, blockCount);

                    if (App.bSupportMultipleFT)
                    {
                        BInstance.UpdateMultipleTransferUI(itansferindex, strSourceFilePath, srcfile_buffer.Length, m_stopwatch.Elapsed);
                    }
                    else
                    {
                        BInstance.UpdateComment(strSourceFilePath, srcfile_buffer.Length, fileLen, m_stopwatch.Elapsed, itansferindex, con, ProgressBarStatusChangedcallback);
                    }

                    // A first read shorter than the buffer size is the whole remainder of the
                    // file. Example: 30000 bytes with a 65536 buffer is sent as one chunk, one ack
                    // wait follows and the loop ends.
                    if (bytesRead < _bufferSize)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile("File less than 50KB 1 : " + con);
                        }
                        WaitforAckFromHost(con, itansferindex, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, blockCount, ref ReceiveblockCount, ref TransferStopwatch);
                        break;
                    }

                    // Reached only when the buffer is full-size, because any shorter first read
                    // broke out above.
                    bytesRead = srcfile.Read(srcfile_buffer, 0, _bufferSize);

                    if (bytesRead < _bufferSize && bytesRead > 0)
                    {
                        if (App.TestingLogEnable)
                        {
                            RPCFTLog.WriteLogFile("File less than 50KB 2 : " + con);
                        }
                        // The short last chunk is copied into an array of exactly bytesRead bytes,
                        // so bytes left over from the previous chunk are not sent. Example: 100000
                        // bytes with a 65536 buffer: the first chunk is 65536, the second read
                        // returns 34464, and that copy is sent after the ack wait for the first.
                        byte[] ChunkWithLessLength = new byte[bytesRead];
                        for (int i = 0; i < bytesRead; i++)
                        {
                            ChunkWithLessLength[i] = srcfile_buffer[i];
                        }

                        WaitforAckFromHost(con, itansferindex, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, blockCount, ref ReceiveblockCount, ref TransferStopwatch);                        

                        if (App.GetstopFT(itansferindex))
                        {
                            break;
                        }

                        if (!bNoCompress)
                        {
                            SendChunkForProcessingWithCompression(ChunkWithLessLength, con);
                        }
                        else
                        {
                            SendChunkForProcessingWithoutCompression(ChunkWithLessLength, con);
                        }

                        blockCount++;
                        totalbytessent = totalbytessent + bytesRead;
                        IncrementAckCounter(con, bBigChuckTransfer, ref AckCounter, blockCount);

                        if (App.bSupportMultipleFT)
                        {
                            BInstance.UpdateMultipleTransferUI(itansferindex, strSourceFilePath, ChunkWithLessLength.Length, m_stopwatch.Elapsed);
                        }
                        else
                        {
                            BInstance.UpdateComment(strSourceFilePath, ChunkWithLessLength.Length, fileLen, m_stopwatch.Elapsed, itansferindex, con, null);
                        }

                        WaitforAckFromHost(con, itansferindex, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, blockCount, ref ReceiveblockCount, ref TransferStopwatch);

                        break;
                    }

                    // After a full chunk the loop waits for its ack. When the file size is an
                    // exact multiple, the next read returns 0 and the loop ends here. Example:
                    // 131072 bytes gives two full chunks and no short one.
                    WaitforAckFromHost(con, itansferindex, bBigChuckTransfer, bSingleAckTransfer, b25AckTransfer, ref AckCounter, ref AdvancePacketCount, blockCount, ref ReceiveblockCount, ref TransferStopwatch);
                }

                bool stopFTstatus = App.GetstopFT(itansferindex);

                int nStopFlag = 0;
                fd.transferred_size = BInstance.SizeConvertor(totalbytessent.ToString());
                // On a stop the end marker is -5, pending big-chunk acks are drained and the web
                // record is marked aborted.
                if (stopFTstatus)
                {
                    nStopFlag = -5;
                    if (bBigChuckTransfer)
                    {
                        //Wait for the pending byte count
                        WaitForV2HChuckEndACK(con, blockCount, ref AckCounter, ref ReceiveblockCount);
                    }
                    fd.transfer_status = JALVERAConstants.FT_ABORTED;
                }
                else
                {
                    fd.transfer_status = JALVERAConstants.FT_SUCCESS;
                }

                //Wait for the pending byte count for Resume
                if (ResumeTransfer && bBigChuckTransfer)
                {
                    WaitForV2HChuckEndACK(con, blockCount, ref AckCounter, ref ReceiveblockCount);
                }

                //  File transfer next file 
                byte[] SendSize = BitConverter.GetBytes(nStopFlag);
                SocketCommunication.GetInstance.Send(SendSize, 4, con, true);
                srcfile.Dispose();

                try
                {
                    if (stopFTstatus && App.GetIsUdpConnection(con))
                    {
                        CommonEnum.GetInstance.Send172AliveACK(con, 0, true, "[V2H] - Abort 2 ack");
                    }
                }
                catch (Exception ee)
                {
                    RPCFTLog.WriteLogFile("Start Transfer Abort : " + ee.ToString());
                }

                // The web log record is added only when the same JSON text is not already present.
                string jsonData = JsonConvert.SerializeObject(fd);
                if (!App.JsonArray.Contains(jsonData))
                {
                    App.JsonArray.Add(jsonData);
                }

                // Interlocked because both engines finish files at the same time.
                Interlocked.Increment(ref nFiles);

                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("Upload Finished : " + con);
                }

                if (App.GetstopFT(itansferindex))
                {
                    BInstance.UpdateMultipleTransferLogsUI(strSourceFilePath + " local to remote transfer cancelled");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // A read failure flags the transfer for the final message and sends the 0 end
                // marker. It returns true, so upload_file counts the file and does not retry it.
                App.V2HReadFailureDic[itansferindex] = true;
                RPCFTLog.WriteLogFile(con + " -> UnauthorizedAccessException - when trying to fetch file, error: " + ex.ToString());
                BInstance.UpdateMultipleTransferLogsUI(strSourceFilePath + " local to remote transfer failed");
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), 4, con, true);
                return istransfersuccess;
            }
            catch (IOException ex)
            {
                App.V2HReadFailureDic[itansferindex] = true;
                RPCFTLog.WriteLogFile("System.IO.IOException - when trying to fetch file, error: " + ex.ToString());
                BInstance.UpdateMultipleTransferLogsUI(strSourceFilePath + " local to remote transfer failed");
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(0), 4, con, true);
                return istransfersuccess;
            }
            finally
            {
                // The stream may already have been disposed above; FileStream.Dispose may be
                // called more than once.
                if (srcfile != null)
                {
                    srcfile.Dispose();
                }
            }

            return istransfersuccess;
        }

        /// <summary>
        /// Waits for the host according to the negotiated mode. Big-chunk mode uses the sliding
        /// window. Single-ack mode reads one byte per chunk, or only on every 25th block when
        /// 25-ack is on. Other modes read nothing.
        /// </summary>
        private void WaitforAckFromHost(int con, int itansferindex, bool bBigChuckTransfer, bool bSingleAckTransfer, bool b25AckTransfer, ref int AckCounter, ref int AdvancePacketCount, int blockCount, ref int ReceiveblockCount, ref Stopwatch TransferStopwatch)
        {
            if (bBigChuckTransfer)
            {
                WaitForV2HChuckACK(con, blockCount, ref AdvancePacketCount, ref AckCounter, ref TransferStopwatch, ref ReceiveblockCount);
            }
            else
            {
                if (bSingleAckTransfer)
                {
                    byte[] Ack = new byte[1];
                    if (b25AckTransfer)
                    {
                        // With 25-ack on, only blocks 25, 50, 75 and so on read a byte. On other
                        // blocks Ack stays 0, so no stop is detected.
                        if (blockCount % 25 == 0)
                        {
                            SocketCommunication.GetInstance.Receive(ref Ack, 1, 0, con, true);
                            if (App.TestingLogEnable)
                            {
                                RPCFTLog.WriteLogFile("StartFileTransfer V2H 25 Ack Received : " + con);
                            }
                        }
                    }
                    else
                    {
                        SocketCommunication.GetInstance.Receive(ref Ack, 1, 0, con, true);
                    }

                    // A 45 sets the stop flag that StartFileTransfer checks before the next chunk;
                    // the log records it as a stop by the host.
                    if (Ack[0] == 45)
                    {
                        RPCFTLog.WriteLogFile(con + " -> Upload Stopped by host @ WaitforAckFromHost");
                        App.stopFTDic[itansferindex] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Counts a sent chunk as unacknowledged; only big-chunk mode keeps this count.
        /// </summary>
        private void IncrementAckCounter(int con, bool bBigChuckTransfer, ref int AckCounter, int blockCount)
        {
            if (bBigChuckTransfer)
            {
                AckCounter = AckCounter + 1; //Ack Increment
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile(con + " -> V2H Data Sent blockCount : " + blockCount + ", AckCounter : " + AckCounter);
                }
            }
        }

        /// <summary>
        /// Sent in this order: the host path, then the 8-byte size, then the modification time.
        /// </summary>
        private void SendFileDetailsToHost(int con, string TempItem, long fileLen, string lmdFile)
        {
            SocketCommunication.GetInstance.SendStringAsByteArrayWithLength(TempItem, con, true);

            SocketCommunication.GetInstance.SendLongValue(fileLen, con, true);

            SocketCommunication.GetInstance.SendStringAsByteArrayWithLength(lmdFile, con, true);
        }

        /// <summary>
        /// Converts a local path under the source root to the host path. Example: root "C:\src",
        /// file "C:\src\dir\a.txt" and remote "D:\dst" give "D:\dst\dir\a.txt". A remote root that
        /// ends in a backslash gets no extra separator. The path must start with the source root,
        /// because only its length is used to cut it.
        /// </summary>
        private string GetConvertedHostFilePath(string strSourceFilePath)
        {
            string TempItem = string.Empty;

            string host_Destination_Path = strSourceFilePath.Substring(m_strSource_parent_path.Length);
            if (host_Destination_Path.StartsWith("\\"))
            {
                host_Destination_Path = host_Destination_Path.TrimStart('\\');
            }

            if (m_strDest_parent_path.EndsWith("\\"))
            {
                TempItem = m_strDest_parent_path + host_Destination_Path;
            }
            else
            {
                TempItem = m_strDest_parent_path + "\\" + host_Destination_Path;
            }
            return TempItem;
        }

        /// <summary>
        /// When the UI asks for a switch to UDP, pending big-chunk acks are drained, then -50 is
        /// sent as a 4-byte value where a chunk length would go, and true tells the caller to stop
        /// this file.
        /// </summary>
        private bool CheckForUDPSwitch(int con, int blockCount, bool bBigChuckTransfer, ref int AckCounter, ref int AdvancePacketCount, ref int ReceiveblockCount)
        {
            if (BInstance.SwichToUdpCheck(con))
            {
                if (bBigChuckTransfer)
                {
                    //Wait for the pending byte count
                    WaitForV2HChuckEndACK(con, blockCount, ref AckCounter, ref ReceiveblockCount);
                }
                //send UDP request(-50)
                byte[] lenBytes_stopcmd = BitConverter.GetBytes(-50);
                SocketCommunication.GetInstance.Send(lenBytes_stopcmd, lenBytes_stopcmd.Length, con, true);
                RPCFTLog.WriteLogFile("V2H CheckForUDPSwitch -50 Len Sent : " + con);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the per-file record for the web transfer log. The file name is the text after the
        /// last backslash. The viewer's local IP is used for LAN and P2P connections, and the
        /// public IP otherwise.
        /// </summary>
        private FileDetails GetFileDetailsForWebJson(string strSourceFilePath, long fileLen)
        {
            FileDetails fd = new FileDetails();
            fd.file_name = strSourceFilePath.Substring(strSourceFilePath.LastIndexOf('\\') + 1);
            fd.file_size = BInstance.SizeConvertor(fileLen.ToString());
            fd.transfer_type = JALVERAConstants.FT_UPLOAD;
            fd.viewer_type = "1";
            fd.host_name = App.decodedhostdesc;
            fd.machine_id = App.MACID;
            fd.transfer_status = string.Empty;
            fd.host_ip = App.HostPublicIP;
            fd.viewer_name = App.ViewerHostDec;
            if (App.connType == (int)JALVERAConstants.CONN.LAN || App.connType == (int)JALVERAConstants.CONN.P2P)
            {
                fd.viewer_ip = App.ViewerLocalIP;
            }
            else
            {
                fd.viewer_ip = App.ViewerPublicIP;
            }
            return fd;
        }

        /// <summary>
        /// Sends a chunk without compression: the original length, then 0, then the bytes. The
        /// bytes are sent raw when connType is 2 or 4, or when the host OS type is "2" and it
        /// passes the version check. Otherwise they are encrypted and sent through
        /// SendByteArrayWithLength.
        /// </summary>
        public void SendChunkForProcessingWithoutCompression(byte[] fileContents, int con = 0)
        {
            SocketCommunication.GetInstance.SendIntValue(fileContents.Length, con, true);
            SocketCommunication.GetInstance.SendIntValue(0, con, true);

            if (App.connType == 2 || App.connType == 4 || (App.hostOsType == "2" && BInstance.VersionCheckForRemoveEncryption() >= 0))
            {
                SocketCommunication.GetInstance.Send(fileContents, fileContents.Length, con, true);
            }
            else
            {
                byte[] encryptedData = encryptTool.EncryptData(fileContents);
                SocketCommunication.GetInstance.SendByteArrayWithLength(encryptedData, con, true);
            }
        }

        /// <summary>
        /// Sends a compressed chunk: the original length first, so the host knows the decompressed
        /// size. On unencrypted connections the compressed bytes go out through
        /// SendByteArrayWithLength. Otherwise the compressed length is sent, then the encrypted
        /// bytes through SendByteArrayWithLength. The encryption bypass uses the same test as the
        /// uncompressed path.
        /// </summary>
        public void SendChunkForProcessingWithCompression(byte[] fileContents, int con = 0)
        {
            SocketCommunication.GetInstance.SendIntValue(fileContents.Length, con, true);

            byte[] compressedData = compressTool.CompressData(fileContents);

            if (App.connType == 2 || App.connType == 4 || (App.hostOsType == "2" && BInstance.VersionCheckForRemoveEncryption() >= 0))
            {
                SocketCommunication.GetInstance.SendByteArrayWithLength(compressedData, con, true);
            }
            else
            {
                SocketCommunication.GetInstance.SendIntValue(compressedData.Length, con, true);
                byte[] encryptedData = encryptTool.EncryptData(compressedData);
                SocketCommunication.GetInstance.SendByteArrayWithLength(encryptedData, con, true);
            }
        }

        /// <summary>
        /// Reads size and local last-write time, formatted with the invariant culture as
        /// "MM/dd/yyyy HH:mm:ss". This is the format used in the list exchange, so queued, local
        /// and host values compare as plain strings, to the second.
        /// </summary>
        private LatestFileDetails GetFileDetailsInfo(string strPath)
        {
            LatestFileDetails details = new LatestFileDetails();

            FileInfo fileInfo = new FileInfo(strPath);
            long fileLen = fileInfo.Length;
            string lmdFile = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

            details.filepath = strPath;
            details.size = fileLen;
            details.lmd = lmdFile;

            return details;
        }

        #endregion V2H File Transfer
    }
}

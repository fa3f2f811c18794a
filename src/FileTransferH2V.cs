/*
 * Downloads the selected host items into LeftSourcePath. DoDownload checks that the destination is
 * writable, runs the enumeration exchange, and then HostToViewerDownloadData builds temp_FTDict,
 * the host paths to fetch with their sizes. StartHostToViewerTransfer sorts that list by size and
 * downloads it on one connection, or splits it by position between con1 and a second thread on
 * con2. Each file is requested, received in chunks into a .rpctemp file next to its target, then
 * moved over the target and given the host timestamp. Failures that look like connection loss
 * reconnect and resume the same file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Timers;
using System.Threading;

namespace ObbeZa
{
    partial class FileTransferH2V
    {
        /// <summary>
        /// Host path to size for every enumerated item, files and folders, refilled on each
        /// enumeration attempt; HostToViewerDownloadData picks the download list from it.
        /// </summary>
        private Dictionary<string, long> H2VBackupList;
        /// <summary>
        /// Host path to size for files the binary enumeration found missing locally or different
        /// from the local copy.
        /// </summary>
        private Dictionary<string, long> FileSizeArray;
        /// <summary>
        /// Host paths whose local file exists but differs in size or timestamp;
        /// ShowLegayOverridePopup asks before downloading these.
        /// </summary>
        private Dictionary<string, bool> ExistingItemDictionary;
        /// <summary>
        /// Host paths left out of the download: true for paths outside LeftSourcePath or too long,
        /// false for local files that are already identical. Only the key is checked when the list
        /// is built.
        /// </summary>
        private Dictionary<string, bool> skipFileListH2V;
        /// <summary>
        /// The final download list, host path to size. It is rebuilt in HostToViewerDownloadData
        /// and sorted largest first in StartHostToViewerTransfer, and both download threads index
        /// it by position.
        /// </summary>
        private Dictionary<string, long> temp_FTDict;

        /// <summary>
        /// Bytes of local files found identical during the binary enumeration, subtracted from the
        /// host total before the free-space check. It only ever grows, starting from zero.
        /// </summary>
        public long TotalSizeToSkipH2V;
        /// <summary>
        /// First holds the host total minus skipped bytes for the disk check, then is replaced by
        /// the sum of temp_FTDict sizes before the transfer starts.
        /// </summary>
        public long TotalBackupSetSize;
        /// <summary>
        /// Set by reference from the override dialog's remember-all check box. While it is true,
        /// later existing files reuse remDlgResultForOvrride without asking. It is reset after each
        /// transfer.
        /// </summary>
        private bool isRemAllChkdForOvrride;
        /// <summary>
        /// Holds the override decision for the last existing file handled; SendAndWaitForH2VAck
        /// reports a skipped transfer when it is true.
        /// </summary>
        private bool bOverrideCancelled;

        /// <summary>
        /// Local destination root; every local path is built under it and checked with
        /// IsWithinLeftSourcePath.
        /// </summary>
        private string LeftSourcePath;
        /// <summary>
        /// Host source root; its length is cut from the front of each host path to get the part
        /// joined under LeftSourcePath.
        /// </summary>
        private string RightSourcePath;
        private FileTransferMainUI BInstance;

        private CArchiveList m_InputList;
        private Stopwatch stopwatch;


        private AESEncryptionTool encryptTool;
        private CompressionHelper compressTool;
        /// <summary>
        /// Folder and file counters shown after the transfer. nFiles is raised with Interlocked in
        /// StartRestoreEngine because both download threads can finish files at the same time.
        /// </summary>
        public long nFolders = 0;
        public long nFiles = 0;

        /// <summary>
        /// Second download thread, used only when the list is split between two connections;
        /// WaitForDualEngineSecondHalfThread polls it until it ends.
        /// </summary>
        private Thread H2VDualEngineThread;
        /// <summary>
        /// Created by SendH2VSelectedPaths on the JSON branch, and read later for the item list and
        /// for the timestamps of empty files.
        /// </summary>
        H2VEnum h2venum;
        /// <summary>
        /// Last answer from the override dialog, reused for every later existing file once
        /// remember-all is checked; starts true.
        /// </summary>
        private bool remDlgResultForOvrride = true;

        /// <summary>
        /// Sets up the per-instance collections and tools. temp_FTDict is not created here;
        /// HostToViewerDownloadData creates it before any download.
        /// </summary>
        public FileTransferH2V(FileTransferMainUI BrowserInstance)
        {
            RPCFTLog.WriteLogFile("H2V File transfer started...");
            BInstance = BrowserInstance;
            H2VBackupList = new Dictionary<string, long>();
            FileSizeArray = new Dictionary<string, long>();
            ExistingItemDictionary = new Dictionary<string, bool>();
            skipFileListH2V = new Dictionary<string, bool>();
            encryptTool = new ObbeZa.AESEncryptionTool();
            compressTool = new CompressionHelper();
            m_InputList = new CArchiveList();
            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Runs one download for transfer itansferindex. It resets the transfer's byte counter,
        /// checks write access when App.bSupportMultipleFT is set, stores the roots and input list,
        /// and then enumerates through SendDatatoHost. Files are downloaded only when enumeration
        /// succeeded and neither the abort nor the H2V stop flag is set. Afterwards the logs are
        /// uploaded and the item name is updated with nFolders and nFiles.
        /// </summary>
        public void DoDownload(CArchiveList m_SendInputList, string leftpath, string rightpath, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            BInstance.CurrentBackedUpSizeDic[itansferindex] = 0;
      
            if (App.bSupportMultipleFT)
            {
                string apierrormsg = string.Empty;
                // A trailing backslash is forced before the check, so E:\dst and E:\dst\ are
                // tested alike. Only the error text accessdeneid selects the access-permission
                // message; any other failure text gets the generic one.
                if (!BInstance.IsDirectoryWritable(leftpath.TrimEnd('\\') + "\\", ref apierrormsg))
                {
                    BInstance.UpdateProgress(ObbeZa.Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission + " : " + leftpath, 0);
                    if (apierrormsg == "accessdeneid")
                    {
                        BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission, true);
                        BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " Insufficient access permissions for the destination folder " + leftpath + " at the local computer");
                    }
                    else
                    {
                        BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, true);
                        BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local one or more files didn't transfer successfully");
                        RPCFTLog.WriteLogFile("H2V DoDownload : One or more file(s) didn't transfer successfully");
                    }


                    return;
                }
            }
           

            // These must be set before SendDatatoHost, because the binary enumeration maps host
            // paths using both roots.
            LeftSourcePath = leftpath;
            RightSourcePath = rightpath;
            m_InputList = m_SendInputList;

            BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_Acquiringfiledetails + "...", false);
            BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local is acquiring file details");

            if (SendDatatoHost(itansferindex, channelnumber, con1, bUDPtransfer))
            {
                BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Transferringfile_s, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote " + rightpath + " to local " + leftpath + " transfer started");
                //Download data from host 
                if (!App.GetabortFT(itansferindex) && !App.GetH2VStop(itansferindex))
                {
                    HostToViewerDownloadData(itansferindex, channelnumber, con1, con2);
                    BInstance.UploadTransferLogsToWeb(itansferindex, true, "DOWNLOAD");
                    BInstance.UpdateMultipleTransferProgressSetDisplayNameAfterTransfer(itansferindex, nFolders, nFiles);

                }
                else
                {
                    BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Filetransferaborted, channelnumber);
                }
            }
           
        }

        /// <summary>
        /// Builds temp_FTDict and its byte total, and stores both in BInstance's per-transfer
        /// dictionaries. It then downloads and either runs the end-of-transfer exchange or, if any
        /// stop, abort or H2V stop flag is set, reports cancellation.
        /// </summary>
        private void HostToViewerDownloadData(int itansferindex, int channelnumber, int con1, int con2)
        {
            temp_FTDict = new Dictionary<string, long>();
            long total_size_ = 0;

            if (BInstance.VersionCheckForSupportJsonEnum() )
            {
                // On the JSON branch every enumerated item whose local path stays inside
                // LeftSourcePath is downloaded. There is no override prompt and no identical-file
                // skip, because only the binary enumeration fills those dictionaries.
                temp_FTDict = H2VBackupList.Where(x => IsHostPathWithinDestination(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                total_size_ = temp_FTDict.Sum(x => x.Value);

            }
            else
            {
                // The binary branch filters H2VBackupList through the skip list and the override
                // prompts, adding each kept size into total_size_.
                ShowLegayOverridePopup(itansferindex, channelnumber, ref total_size_);

            }
          
            // TotalBackupSetSizeDic must be set before StartHostToViewerTransfer, which reads it
            // to decide whether to split the list across two connections.
            TotalBackupSetSize = total_size_;
            BInstance.TotalBackupSetSizeDic[itansferindex] = TotalBackupSetSize;
            BInstance.TotalBackupFileCountDic[itansferindex] = temp_FTDict.Count;

            RPCFTLog.WriteLogFile(itansferindex.ToString() + " -> Total size to be download : " + total_size_.ToString()
                + " , count : " + temp_FTDict.Count.ToString());
            stopwatch.Start();
            StartHostToViewerTransfer(itansferindex, channelnumber, con1, con2);
            // Cleared after the transfer so that a remember-all answer from this download does not
            // carry into the next one.
            isRemAllChkdForOvrride = false;
            if (!App.GetstopFT(itansferindex) && !App.GetabortFT(itansferindex) && !App.GetH2VStop(itansferindex))
            {
                SendAndWaitForH2VAck(itansferindex, channelnumber, con1);
            }
            else
            {
                RPCFTLog.WriteLogFile("File transfer aborted due to Stop Operation");
                BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Filetransferaborted, channelnumber);
                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local transfer cancelled");


            }
            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }

        }
    

        /// <summary>
        /// Walks H2VBackupList from its last position to its first, adding each kept item to
        /// temp_FTDict and its size to size. An item that differs locally prompts on the UI thread
        /// unless remember-all is checked, in which case remDlgResultForOvrride decides. Any item
        /// in skipFileListH2V is dropped whatever the answer. A stop or abort flag ends the walk,
        /// leaving the lower positions out.
        /// </summary>
        private void ShowLegayOverridePopup(int itansferindex,  int channelnumber, ref long size)
        {
            
            for (int ItemIndex = H2VBackupList.Count - 1; ItemIndex >= 0; ItemIndex--)
            {
                var Path = H2VBackupList.ElementAt(ItemIndex).Key;
                var Override = true;
          
                bool fileexitsatright = false;
                ExistingItemDictionary.TryGetValue(Path, out fileexitsatright);
                if (fileexitsatright)
                {
                    if (!isRemAllChkdForOvrride)
                    {
                        // Dispatcher.Invoke waits for the dialog to close, so Override,
                        // remDlgResultForOvrride and isRemAllChkdForOvrride are already set when
                        // the checks below read them.
                        BInstance.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new MethodInvoker(delegate ()
                        {
                           
                            if (!CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, Path + " " + ObbeZa.Properties.strings.Message_existsinthisComputerDoyouwanttooverridetheexistingfile, ref isRemAllChkdForOvrride, 3, "RemotePC"))
                            {
                                remDlgResultForOvrride = false;
                                Override = false;
                                bOverrideCancelled = true;
                                BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Skipped + " : " + Path, channelnumber);                      
                            }
                            else
                            {
                                remDlgResultForOvrride = true;
                                bOverrideCancelled = false;
                            }
                        }));
                    }
                    else
                    {
                        Override = remDlgResultForOvrride;
                        if (!Override)
                        {
                            bOverrideCancelled = true;
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Skipped + " : " + Path, channelnumber);
                            
                        }
                        else
                        {
                            bOverrideCancelled = false;
                        }
                        
                    }

                }
                if (skipFileListH2V.Keys.Contains(Path))
                {
                    Override = false;
                }
                if (Override)
                {
                    // temp_FTDict.Add cannot meet a duplicate here, because every path comes from
                    // the unique keys of H2VBackupList.
                    size = size + H2VBackupList.ElementAt(ItemIndex).Value;
                    temp_FTDict.Add(Path, H2VBackupList.ElementAt(ItemIndex).Value);
                }
                // Check for click on Abort button
                if (App.GetstopFT(itansferindex) || App.GetabortFT(itansferindex) || App.GetH2VStop(itansferindex))
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Downloads the temp_FTDict entries at positions itemstart, itemstart + itemcount and so
        /// on over connection con. With itemstart 0 or 1 and itemcount 2, two callers share the
        /// list without overlap. The loop stops before the next item once any stop, abort or H2V
        /// stop flag is set. Any exception ends this worker's loop and marks the transfer as partly
        /// failed instead of propagating.
        /// </summary>
        private void HostToViewer_Download_Files(int itemstart, int itemcount, int itemcountsync, int itansferindex, int channelnumber, int con)
        {
            try
            {
                bool bBigChunkTransferSupportVersion = BInstance.VersionCheckForBigChunkTransfer();
                bool VersionCheckForSupportJsonEnum = BInstance.VersionCheckForSupportJsonEnum();
                App.CheckIsEnableUdpConnection(con);
                for (int nItemIndex = itemstart; nItemIndex < temp_FTDict.Count(); nItemIndex = nItemIndex + itemcount)
                {
                    // Check for click on Abort button
                    if (App.GetstopFT(itansferindex) || App.GetabortFT(itansferindex) || App.GetH2VStop(itansferindex))
                    {
                        RPCFTLog.WriteLogFile("Stop H2V tansferindex : " + itansferindex.ToString());
                        break;
                    }
                    // download the file from host to viewer
                    Download_File(temp_FTDict.ElementAt(nItemIndex).Key, con, itansferindex, channelnumber);
                    // Sends a keep-alive sync ack every itemcountsync positions, only when
                    // VersionCheckForBigChunkTransfer is false and the JSON exchange is in use.
                    // With the callers' values, a single worker acks at 100, 200 and 300. In a
                    // split, the con1 worker (even positions, step 200) acks at 200 and 400, and
                    // the con2 worker (odd positions, step 201) at 201, 603 and 1005.
                    if (!bBigChunkTransferSupportVersion && VersionCheckForSupportJsonEnum && (nItemIndex % itemcountsync == 0) && nItemIndex != 0)
                    {
                        string strAckSyncLog = "[H2V] - 100 files Sync 1 ack : " + nItemIndex.ToString();
                        CommonEnum.GetInstance.Send172AliveACK(con, -1, true, strAckSyncLog); // 172Ack
                    }
                }
                try
                {
                    // On a UDP connection one more sync ack closes this worker's run. A failure
                    // here is only logged, so it does not mark the transfer as partly failed.
                    if (App.GetIsUdpConnection(con))
                    {
                        string SyncFullTransferLog = "[H2V] - UDP End Sync 1 ack";
                        CommonEnum.GetInstance.Send172AliveACK(con, -1, true, SyncFullTransferLog);
                    }

                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception while H2V Send172AliveACK : " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                App.H2VPartialTransferFailureDic[itansferindex] = true;
                RPCFTLog.WriteLogFile("Exception while H2V download files : " + ex.ToString());
            }

        }

        /// <summary>
        /// Body of the second thread. It takes the odd positions of temp_FTDict on con2 with sync
        /// step 201. It marks con2 busy before and free afterwards through
        /// UpdateDualEngineSocketFlags and App.UpdateSocketFreeDic. An exception is logged and
        /// skips those final updates.
        /// </summary>
        private void StartH2VDualEngineTransfer(int itansferindex, int channelnumber, int con2)
        {
            try
            {
                BInstance.UpdateDualEngineSocketFlags(itansferindex, con2, true, false);
                int itemstart = 1;
                int itemcount = 2;
                int itemcountsync = 201;
                HostToViewer_Download_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con2);
                BInstance.UpdateDualEngineSocketFlags(itansferindex, con2, false, false);
                App.UpdateSocketFreeDic(con2);
                RPCFTLog.WriteLogFile("V2HDualEngineThread ended : " + con2.ToString());

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartV2HDualEngineTransfer : " + ex.ToString());          
            }

        }

        /// <summary>
        /// Polls the second thread every 200 ms until it ends, logging on every tenth poll, which
        /// is about every two seconds. When no thread was created it only logs.
        /// </summary>
        private void WaitForDualEngineSecondHalfThread(int itansferindex, int con1)
        {
            if (H2VDualEngineThread != null)
            {
                RPCFTLog.WriteLogFile(con1.ToString() + " -> H2V Parallel transfer half part finished : " + H2VDualEngineThread.IsAlive.ToString());
                //Wait for second thread to complete
                int waitCounter = 0;
                while (H2VDualEngineThread.IsAlive)
                {
                    if (waitCounter % 10 == 0)
                    {
                        RPCFTLog.WriteLogFile("H2V Wait for Parallel Thread to Finish : " + itansferindex.ToString());
                    }
                    waitCounter++;
                    Thread.Sleep(200);
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("H2VDualEngineThread is null : " + con1.ToString());
            }
        }

        private void StartHostToViewerTransfer(int itansferindex, int channelnumber, int con1, int con2)
        {
            try
            {
                // Sorting by size, largest first, makes the two workers alternate through the
                // biggest files. For example, sizes of 8, 3 and 1 MiB total 12 MiB, which is over
                // the 10,485,760-byte threshold. So con1 gets the 8 and 1 MiB files and con2 gets
                // the 3 MiB file.
                temp_FTDict = temp_FTDict.OrderByDescending(c => c.Value).ToDictionary(x => x.Key, x => x.Value);
                // Splitting needs a total above 10 MiB, more than one item and
                // VersionCheckForDualEngine at zero or above. Otherwise one worker takes every
                // position on con1 with sync step 100.
                if (BInstance.TotalBackupSetSizeDic[itansferindex] > 10 * 1024 * 1024 && temp_FTDict.Count() > 1 && BInstance.VersionCheckForDualEngine() >= 0)
                {
                    RPCFTLog.WriteLogFile("Parallel transfer H2V : " + con1.ToString());
                    BInstance.CheckForDualEngineSocketConnection(itansferindex, con1, con2);
                    // The second thread starts before this thread begins its own even positions,
                    // so both connections work at once. This thread then blocks until the other
                    // ends, so the end-of-transfer exchange follows only after both shares are
                    // done.
                    H2VDualEngineThread = new Thread(() =>  StartH2VDualEngineTransfer(itansferindex, channelnumber, con2));
                    H2VDualEngineThread.SetApartmentState(ApartmentState.STA);
                    H2VDualEngineThread.Start();
                    int itemstart = 0;
                    int itemcount = 2;
                    int itemcountsync = 200;
                    HostToViewer_Download_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con1);

                    WaitForDualEngineSecondHalfThread(itansferindex, con1);

                    RPCFTLog.WriteLogFile("H2V after join : " + con1.ToString());
                }
                else
                {
                    RPCFTLog.WriteLogFile("Normal transfer H2V");
                    int itemstart = 0;
                    int itemcount = 1;
                    int itemcountsync = 100;
                    HostToViewer_Download_Files(itemstart, itemcount, itemcountsync, itansferindex, channelnumber, con1);
                }
                if (App.GetIsUdpConnection(con1))
                {
                    string SyncFullTransferLog = "[H2V] - UDP End Sync 1 ack";
                    CommonEnum.GetInstance.Send172AliveACK(con1, -1, true, SyncFullTransferLog);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while H to V download : " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the single byte END_OF_FT_H2V. For a host version above 7.3.1 or one of the listed
        /// OS types, it then waits for a 4-byte result: 0 means the host finished, and any other
        /// value means a host-side failure. The message shown depends on local partial failure,
        /// declined overwrites and skipped items. Finally FTP_Close runs on the UI thread and the
        /// grid is re-enabled.
        /// </summary>
        private void SendAndWaitForH2VAck(int itansferindex, int channelnumber, int con)
        {
            byte[] packetType = new byte[1];
            packetType[0] = (byte)JALVERAConstants.COMMAND.END_OF_FT_H2V;
            SocketCommunication.GetInstance.Send(packetType, 1, con, true);

            // System.Version compares component by component, so 7.3.10 and 7.4 count as above
            // 7.3.1 while 7.3.1 itself does not.
            if (new Version(App.hostVersion.Trim()) > new Version("7.3.1") || BInstance.JALVERA_FT_H_OSTYPE == 7 || App.hostOsType == "6" || App.hostOsType == "4")
            {
                byte[] b_response_ack = new byte[4];
                RPCFTLog.WriteLogFile("Waiting for ack from host (H2V)");
                SocketCommunication.GetInstance.Receive(ref b_response_ack, 4, -1, con, true);
                int response_ack = BitConverter.ToInt32(b_response_ack, 0);
                RPCFTLog.WriteLogFile("got ack from host (H2V) : " + response_ack.ToString());
                if (response_ack == 0)
                {
                    // A local write or file error recorded in H2VPartialTransferFailureDic
                    // overrides the host's success answer.
                    if (!App.GetH2VPartialTransferFailure(itansferindex))
                    {
                        bool isSkippedCurrentItem = false;
                        if (bOverrideCancelled)
                        {
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_SkippedFiletransfer, channelnumber);

                            ProgressBarViewModel currentpgv = BInstance.MultipleFTList.Where(x => x.TransferIndex == itansferindex).FirstOrDefault();
                            // When the only selected item was a single file and its overwrite was
                            // declined, its progress row is removed on the UI thread.
                            // isSkippedCurrentItem then suppresses the completed log line.
                            if (currentpgv != null && currentpgv.NumberOfSelectedItems == 1 && !currentpgv.IsSingleSelectedItemFolder)
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                                {
                                    BInstance.MultipleFTList.Remove(currentpgv);
                                });
                                isSkippedCurrentItem = true;
                                BInstance.UpdateMultipleTransferLogsUI(currentpgv.DisplayName + " set remote to local transfer skipped");
                            }


                        }
                        else
                        {
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Filetransfersuccessfullycompleted, channelnumber);
                        }
                        RPCFTLog.WriteLogFile("File transfer successfully completed");
                        //H2V Skipped files Issue
                        if (App.GetH2VSkippedFiles(itansferindex))
                        {
                            // The flag checked above is set by the binary enumeration when any
                            // path was skipped as outside the destination or too long.
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, channelnumber);
                            BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, true);
                            RPCFTLog.WriteLogFile("H2V Skipped Files : One or more file(s) didn't transfer successfully");
                            BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local one or more files didn't transfer successfully");
                        }
                        else
                        {
                            if (!isSkippedCurrentItem)
                            {
                                BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local transfer completed");
                            }
                        }
                        
                    }
                    else
                    {
                        BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, channelnumber);
                        BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, true);
                        RPCFTLog.WriteLogFile("Viewer Issue: One or more file(s) didn't transfer successfully");
                        BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local one or more files didn't transfer successfully");
                    }

                }
                else
                {

                    // StartRestoreEngine sets this flag when the host reports that it could not
                    // read a file.
                    if (App.GetH2VSourcePerIssueDic(itansferindex))
                    {
                        BInstance.UpdateProgress(ObbeZa.Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, channelnumber);
                        BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Message_Anerroroccurredwhiletransferringoneormorefilesastheydonothavereadwritepermission, true);
                        RPCFTLog.WriteLogFile("Host Issue: One or more file(s) didn't transfer successfully as host doesn't have permssion");
                        BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " selected items could not be transfered to remote computer due to no read/write permission");
                    }
                    else
                    {
                        BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, channelnumber);
                        BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_Oneormorefilesdidnottransfersucessfully, true);
                        RPCFTLog.WriteLogFile("Host Issue: One or more file(s) didn't transfer successfully");
                        BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " set remote to local one or more files didn't transfer successfully");
                    }


                }
                BInstance.Dispatcher.Invoke(DispatcherPriority.DataBind,
                new MethodInvoker(delegate ()
                {
                    BInstance.FTP_Close();
                    BInstance.FTGrid.IsEnabled = true;
                    BInstance.FTGrid.Opacity = 1;
                }));
            }
        }

        /// <summary>
        /// Downloads one host file, repeating while resume is true; the first pass asks for a start
        /// and later passes ask to resume. A false result from InitiateH2VTransfer switches the
        /// connection to UDP and retries. ObjectDisposedException and other unexpected exceptions
        /// reconnect and retry. Access and IO exceptions mark the transfer partly failed and leave
        /// resume as it was, so the loop repeats only if a resume was already pending. The H2V stop
        /// flag breaks out before anything is sent.
        /// </summary>
        private void Download_File(string strPath, int con, int itansferindex, int channelnumber)
        {
            bool resume = false;

            App.CheckH2VSwitchToUdp(con);

            do
            {
                try
                {
                    if (!App.GetH2VStop(itansferindex))
                    {
                        //start timer only if it is not running
                        if (!stopwatch.IsRunning)
                        {
                            stopwatch.Start();
                        }
                        App.CheckIsUdpConnection(con);
                        bool isTransferSuccess = true;
                        if (resume == true)
                        {
                            RPCFTLog.WriteLogFile("Resuming Download for " + strPath + " in con : " + con.ToString());
                            if (BInstance.GetChannelWithIndex(itansferindex) == 0)
                            {
                                BInstance.CheckFTProgressBar();
                            }
                            InitiateH2VTransfer(strPath, con, itansferindex, channelnumber, ref isTransferSuccess, resume);
                        }
                        else
                        {
                            InitiateH2VTransfer(strPath, con, itansferindex, channelnumber, ref isTransferSuccess, resume);
                        }
                        //We cannot close the socket here. It is required later to send the result.
                        if (isTransferSuccess)
                        {
                            // The file is counted as done under the shared lock, because both
                            // download threads update the same counter. This also happens when the
                            // host reported the file missing or the overwrite was declined, since
                            // those paths return true.
                            resume = false;
                            lock (FileTransferMainUI._lockObject_filecount)
                            {
                                BInstance.CurrentBackupFileCountDic[itansferindex] = BInstance.GetCurrentBackupFileCount(itansferindex) + 1;
                            }
                        }
                        else
                        {
                            //Transfer failed. Mostly UDP failure. Retry with UDP. Do not increment C2HFileCount 
                            resume = true;
                            H2VUDPSwitchUpdate(con);

                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch (ThreadAbortException ex)
                {
                    RPCFTLog.WriteLogFile("Download_File Thread aborted : " + ex.ToString());
                }
                catch (UnauthorizedAccessException ex)
                {
                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                    RPCFTLog.WriteLogFile("Download_File UnauthorizedAccessException : " + ex.ToString());
                }
                catch (ObjectDisposedException ex)
                {
                    resume = true;
                    BInstance.InitiateReconnection("Download_File ObjectDisposedException", con, ex.ToString());
                    if (stopwatch.IsRunning)
                    {
                        stopwatch.Stop();
                    }
                    BInstance.CheckForReconnection("Download_File", con);
                }
                catch (IOException ex)
                {
                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                    RPCFTLog.WriteLogFile("Download_File IOException : " + ex.ToString());
                }
                catch (Exception ex)
                {
                    resume = true;
                    BInstance.InitiateReconnection("Download_File", con, ex.ToString());
                    if (stopwatch.IsRunning)
                    {
                        stopwatch.Stop();
                    }
                    BInstance.CheckForReconnection("Download_File", con);
                }
            } while (resume);
            // Uploads the logs after every file, whether it succeeded or was abandoned.
            BInstance.UploadTransferLogsToWeb(itansferindex, false, "DOWNLOAD");
        }

        /// <param name="itansferindex"></param>
        /// <param name="channelnumber"></param>
        /// <param name="istransfersuccess">False, means transfer should be resumed with UDP mode</param>
        private void InitiateH2VTransfer(string strPath, int con, int itansferindex, int channelnumber, ref bool istransfersuccess, bool bResume)
        {

            if (App.TestingLogEnable) { RPCFTLog.WriteLogFile("Starting Download for " + strPath + " in con : " + con.ToString()); }
            // Sends the one-byte start or resume command, then the host path as a 4-byte UTF-8
            // byte length followed by the bytes. The reply is then handled by
            // ReceiveCommandFromHost, whose result becomes istransfersuccess.
            int CommandDescription = (bResume) ? ((int)JALVERAConstants.H2V_FTP.FT_PIPE_H_TO_V_RESUME_H) : ((int)JALVERAConstants.H2V_FTP.FT_PIPE_H_TO_V_START_H);
            SocketCommunication.GetInstance.SendOneByteProtocol(CommandDescription, con, true);

            byte[] FileName = Encoding.UTF8.GetBytes(strPath);
            int FileLen = FileName.Length;
            byte[] b_FileLen = BitConverter.GetBytes(FileLen);
            SocketCommunication.GetInstance.Send(b_FileLen, 4, con, true);
            SocketCommunication.GetInstance.Send(FileName, FileLen, con, true);
            istransfersuccess = ReceiveCommandFromHost(strPath, strPath, con, itansferindex, channelnumber);
        }

        /// <summary>
        /// Marks con as UDP in both App dictionaries before the retry and informs the host with a
        /// keep-alive ack. This ack passes false as its third argument, while the sync acks pass
        /// true.
        /// </summary>
        private void H2VUDPSwitchUpdate(int con)
        {
            App.IsEnableUdpConnectionDic[con] = true;
            App.IsUdpConnectionDic[con] = true;
            RPCFTLog.WriteLogFile("Switch to UDP download file 2 : " + con.ToString());
            CommonEnum.GetInstance.Send172AliveACK(con, -1, false, "[H2V] - Switch to UDP Sync ack");
        }



        /// <summary>
        /// Reads one 4-byte command and handles it. The result is false only when a restore
        /// returned false, which Download_File treats as a request to switch to UDP and resume.
        /// Creating a folder, a missing file, a declined overwrite and the two no-op commands all
        /// return true. An unknown command sets the abort flag and also returns true.
        /// </summary>
        private bool ReceiveCommandFromHost(string strH2VFilePath, string cfilename, int con, int itansferindex, int channelnumber)
        {
            bool bResume = true;
            int Command = 0;
            //Receive command from host
            byte[] b_Command = new byte[4];
            SocketCommunication.GetInstance.Receive(ref b_Command, 4, 0, con, true);
            if (b_Command != null)
            {
                Command = BitConverter.ToInt32(b_Command, 0);
            }
            if (App.TestingLogEnable) { RPCFTLog.WriteLogFile("Received command : " + Command.ToString() + " with Con : " + con.ToString()); }
            switch (Command)
            {
                case (int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_DIRECT:
                    if (!stopwatch.IsRunning)
                    {
                        stopwatch.Start();
                    }
                    // HOST_TO_VIEWER_DIRECT starts a fresh download, and RestoreFromHost deletes
                    // any old temp file first. HOST_TO_VIEWER_RESUME below goes through
                    // StartFTH2V, which keeps the temp file and continues from its length.
                    bResume = RestoreFromHost(ref stopwatch, cfilename, con, itansferindex);
                    if (!bResume)
                    {
                        return bResume;
                    }
                    break;
                case (int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_ASK_RESUME:
                    {
                        bool result1 = false;
                        // The question waits on the UI thread. A yes is sent before the fresh
                        // download starts; a no returns true without writing anything.
                        BInstance.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new MethodInvoker(delegate ()
                        {
                            result1 = CommonUtilityFunctions.ShowMsgBox(BInstance, ObbeZa.Properties.strings.Message_FileexitsinRemoteComputerDoyouwanttooverwritetheexistingfile, 3, "RemotePC");
                        }));
                        if (result1)
                        {
                            // A failed send goes to Download_File's catch, which reconnects and resumes the file.
                            SocketCommunication.GetInstance.Send(BitConverter.GetBytes((int)JALVERAConstants.V2H_FTP.VIEWER_TO_HOST_RESUME_YES), 4, con, true);

                            if (!stopwatch.IsRunning)
                            {
                                stopwatch.Start();
                            }
                            bResume = RestoreFromHost(ref stopwatch, cfilename, con, itansferindex);
                            if (!bResume)
                            {
                                return bResume;
                            }
                        }
                        else
                        {
                            // A failed send goes to Download_File's catch, which reconnects and resumes the file.
                            SocketCommunication.GetInstance.Send(BitConverter.GetBytes((int)JALVERAConstants.V2H_FTP.VIEWER_TO_HOST_RESUME_NO), 4, con, true);
                            break;
                        }
                        break;
                    }
                case (int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_CREATE_FOLDER:
                    if (!CreateNewRemoteFolder(con, itansferindex, channelnumber))
                    {
                        App.abortFTDic[itansferindex] = true;
                    }
                    break;
                case (int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_RESUME:
                    if (!stopwatch.IsRunning)
                    {
                        stopwatch.Start();
                    }
                    bResume = StartFTH2V(strH2VFilePath, ref stopwatch, con, itansferindex);
                    if (!bResume)
                    {
                        return bResume;
                    }
                    break;
                case (int)JALVERAConstants.H2V_FTP.FILE_MISSING_EXCEP:
                    BInstance.UpdateMultipleTransferLogsUI("File doesn't exists : " + strH2VFilePath);
                    if (cfilename != String.Empty)
                    {
                        RPCFTLog.WriteLogFile(cfilename + " skipped.");
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("a file was skipped.");
                    }
                    break;
                case (int)JALVERAConstants.H2V_FTP.FILE_UPLOAD_FILE_CMD:
                    break;
                case (int)JALVERAConstants.COMMAND.END_OF_FT_H2V:
                    break;
                default:
                    App.abortFTDic[itansferindex] = true;
                    RPCFTLog.WriteLogFile("Unknown Msg Received at ReceiveCommandFromHost : " + Command.ToString() + " from con : " + con.ToString());
                    break;

            }
            return bResume;
        }

        /// <summary>
        /// Reads a 4-byte length and a UTF-8 host folder path and maps it under LeftSourcePath the
        /// same way as file paths. It creates the folder only when IsWithinLeftSourcePath allows.
        /// The host gets an ack either way. On failure it sends
        /// HOST_TO_VIEWER_ACK_CREATE_FOLDER_UNSUCCESSFULL, sets the abort flag so the file loop
        /// stops at its next item, and writes a progress message.
        /// </summary>
        private bool CreateNewRemoteFolder(int con, int itansferindex, int channelnumber)
        {
            byte[] b_PathLen = new byte[4];
            SocketCommunication.GetInstance.Receive(ref b_PathLen, 4, 0, con, true);
            int lenLen = BitConverter.ToInt32(b_PathLen, 0);
            byte[] b_DataPath = new byte[lenLen];
            SocketCommunication.GetInstance.Receive(ref b_DataPath, lenLen, 0, con, true);
            string curntPath = Encoding.UTF8.GetString(b_DataPath, 0, lenLen);
            curntPath = BInstance.WindowsPath(curntPath);
            //code compatible for host to viewer
            string ClipedDestpath = curntPath.Substring(RightSourcePath.Length);
            string strNewPath = string.Empty;
            if (ClipedDestpath.StartsWith("\\"))
                ClipedDestpath = ClipedDestpath.TrimStart('\\');
            if (LeftSourcePath.EndsWith("\\"))
                strNewPath = LeftSourcePath + ClipedDestpath;
            else
                strNewPath = LeftSourcePath + "\\" + ClipedDestpath;
            bool iserror = !IsWithinLeftSourcePath(strNewPath);
            try
            {
                if (!iserror && !Directory.Exists(strNewPath))
                    Directory.CreateDirectory(strNewPath);
            }
            catch (Exception)
            {
                iserror = true;
            }
            if (!iserror)
            {
                byte[] Command = BitConverter.GetBytes((int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_ACK_CREATE_FOLDER_OK);
                SocketCommunication.GetInstance.Send(Command, 4, con, true);
                return true;
            }
            byte[] CommandStop = BitConverter.GetBytes((int)JALVERAConstants.H2V_FTP.HOST_TO_VIEWER_ACK_CREATE_FOLDER_UNSUCCESSFULL);
            SocketCommunication.GetInstance.Send(CommandStop, 4, con, true);
            App.abortFTDic[itansferindex] = true;
            BInstance.UpdateProgress(strNewPath + " " + ObbeZa.Properties.strings.Message_couldnotbecreatedAbortingfiletransfer, channelnumber);
            return false;
        }


        /// <summary>
        /// Resumes a download. It reads the file length and timestamp and maps the host path
        /// locally. It then reports the current length of that path's .rpctemp-plus-con file as the
        /// start offset, so the host sends only the rest. Because the temp name includes con, a
        /// partial file is found only when the resume runs on the same connection. If reading the
        /// temp length fails, a random-suffixed name and offset 0 are used.
        /// </summary>
        private bool StartFTH2V(string strH2VResumeFilePath, ref Stopwatch stopwatch, int con, int itansferindex)
        {
            bool bTransferSuccess = true;

            byte[] b_fileLen = new byte[8];
            SocketCommunication.GetInstance.Receive(ref b_fileLen, 8, 0, con, true);
            long fileLen = BitConverter.ToInt64(b_fileLen, 0);
            byte[] b_LmdLen = new byte[4];
            SocketCommunication.GetInstance.Receive(ref b_LmdLen, 4, 0, con, true);
            int LmdLen = BitConverter.ToInt32(b_LmdLen, 0);
            byte[] b_Lmdata = new byte[LmdLen];
            SocketCommunication.GetInstance.Receive(ref b_Lmdata, LmdLen, 0, con, true);
            string lmdFile = Encoding.UTF8.GetString(b_Lmdata, 0, LmdLen);

            string ClipedDestIPath = string.Empty;
            ClipedDestIPath = strH2VResumeFilePath.Substring(RightSourcePath.Length);
            string strNewPathi = string.Empty;
            if (ClipedDestIPath.StartsWith("\\"))
                ClipedDestIPath = ClipedDestIPath.TrimStart('\\');
            if (LeftSourcePath.EndsWith("\\"))
                strNewPathi = LeftSourcePath + ClipedDestIPath;
            else
                strNewPathi = LeftSourcePath + "\\" + ClipedDestIPath;
            strNewPathi = ValidateFilePath(strNewPathi);

            FileInfo fi = new FileInfo(strNewPathi);
            if (!fi.Exists)
            {
                Directory.CreateDirectory(fi.Directory.FullName);
            }

            long seekPos = 0;

            string strNewPath = string.Empty;
            strNewPath = strNewPathi;
            if (strNewPath.Contains("\a") || strNewPath.Contains("\b") || strNewPath.Contains("\f") || strNewPath.Contains("\n") || strNewPath.Contains("\r") || strNewPath.Contains("\t") || strNewPath.Contains("\v") || strNewPath.Contains("\0") || strNewPath.Contains("/") || strNewPath.Contains("*") || strNewPath.Contains("?") || strNewPath.Contains("\"") || strNewPath.Contains("<") || strNewPath.Contains(">") || strNewPath.Contains("|"))
            {
                strNewPath = strNewPath.Replace("\a", "").Replace("\b", "").Replace("\f", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace("\v", "").Replace("\0", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("/", "");
            }
            strNewPathi = strNewPath;
            string strNewPathTemp = strNewPathi + ".rpctemp" + con.ToString();
            if (File.Exists(strNewPathTemp))
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(strNewPathTemp);
                    seekPos = fileInfo.Length;
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception while deleting tempfile [" + ex.ToString() + "]");
                    strNewPathTemp = strNewPathi + "." + RandomString();
                    seekPos = 0;
                }
            }
            else
            {
                seekPos = 0;
            }

            // For example, a temp file of 1,048,576 bytes sends an offset of 1,048,576.
            // StartRestoreEngine then adds to it, because its stream opens in Append mode.
            byte[] b_Startrange = BitConverter.GetBytes(seekPos);
            SocketCommunication.GetInstance.Send(b_Startrange, 8, con, true);
            RPCFTLog.WriteLogFile("seekPos : " + seekPos.ToString() + ", con : " + con.ToString());
            stopwatch.Start();
            bTransferSuccess = StartRestoreEngine(strNewPathi, fileLen, lmdFile, strNewPathTemp, ref stopwatch, con, itansferindex);
            if (!bTransferSuccess) return bTransferSuccess;
            stopwatch.Stop();
            return bTransferSuccess;

        }

        /// <summary>
        /// Starts a fresh download. It maps the host path under LeftSourcePath, creates its folder,
        /// and returns at once for folder paths. It then deletes any leftover temp file and reads
        /// the file length. Empty files are created directly; other files have their timestamp read
        /// and are streamed by StartRestoreEngine.
        /// </summary>
        private bool RestoreFromHost(ref Stopwatch stopwatch, string tempFilePath, int con, int itansferindex)
        {
            bool bTransferSuccess = true;
            if (App.TestingLogEnable) RPCFTLog.WriteLogFile(con.ToString() + " -> H2V: Source filepath: " + tempFilePath);

            string ClipedDestIPath = string.Empty;
                ClipedDestIPath = tempFilePath.Substring(RightSourcePath.Length).TrimStart(':');
                if (ClipedDestIPath.StartsWith("\\"))
                    ClipedDestIPath = ClipedDestIPath.TrimStart('\\');
            string strNewPath = string.Empty;
            // viewer destination
            if (LeftSourcePath.EndsWith("\\"))
                strNewPath = LeftSourcePath + ClipedDestIPath;
            else
                strNewPath = LeftSourcePath + "\\" + ClipedDestIPath;
            strNewPath = ValidateFilePath(strNewPath);
            FileInfo fi = new FileInfo(strNewPath);
            if (!fi.Exists)
            {
                Directory.CreateDirectory(fi.Directory.FullName);
            }

            if (strNewPath.EndsWith("\\"))
            {
                return bTransferSuccess;
            }

            //Removing Invalid chars from the strNewPath
            string refinedFilePath = string.Empty;
            refinedFilePath = strNewPath;
            if (refinedFilePath.Contains("\a") || refinedFilePath.Contains("\b") || refinedFilePath.Contains("\f") || refinedFilePath.Contains("\n") || refinedFilePath.Contains("\r") || refinedFilePath.Contains("\t") || refinedFilePath.Contains("\v") || refinedFilePath.Contains("\0") || refinedFilePath.Contains("/") || refinedFilePath.Contains("*") || refinedFilePath.Contains("?") || refinedFilePath.Contains("\"") || refinedFilePath.Contains("<") || refinedFilePath.Contains(">") || refinedFilePath.Contains("|"))
            {
                refinedFilePath = refinedFilePath.Replace("\a", "").Replace("\b", "").Replace("\f", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace("\v", "").Replace("\0", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("/", "");
            }
            strNewPath = refinedFilePath;

            // If the leftover temp file cannot be deleted, a name with a random six-letter part is
            // used instead, so the Append-mode stream starts from an empty file.
            string strNewPathTemp = strNewPath + ".rpctemp" + con.ToString();
            //To prevent the exception(File is being used by program), while deleting the file 
            if (System.IO.File.Exists(strNewPathTemp))
            {
                try
                {
                    System.IO.File.SetAttributes(strNewPathTemp, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(strNewPathTemp);
                }
                catch (Exception exfiledelete)
                {
                    RPCFTLog.WriteLogFile("Couldnot delete " + strNewPathTemp + "[" + exfiledelete.ToString() + "]");
                    strNewPathTemp = strNewPath + ".rpctemp" + RandomString() + con.ToString();
                }
            }
            if (App.TestingLogEnable) RPCFTLog.WriteLogFile("RFH Starting Download for " + strNewPath + "in con : " + con.ToString());

            byte[] b_fileLen = new byte[8];
            SocketCommunication.GetInstance.Receive(ref b_fileLen, 8, 0, con, true);
            // && binds tighter than ||, so the second branch reads (fileLen < 1 and
            // VersionCheckForAckFix below 0) or (fileLen < 1 and a Mac host). With
            // VersionCheckForAckFix at 0 or above and a non-Mac host, only a negative length takes
            // an empty-file path. A length of exactly 0 matches neither branch and goes on to the
            // timestamp read and StartRestoreEngine.
            Int64 fileLen = BitConverter.ToInt64(b_fileLen, 0);
            //Mac issue 
            if(fileLen < 0 && BInstance.VersionCheckForAckFix() >= 0 && App.ISHostMAC == false)
            {
                if (App.TestingLogEnable) RPCFTLog.WriteLogFile("Entered into new 0 kb flow");
                if (App.TestingLogEnable) RPCFTLog.WriteLogFile("fileLen < 0");
                CreateZeroKBFileForMAC(strNewPath, tempFilePath, itansferindex);
                return bTransferSuccess;
            }
            else if (fileLen < 1 && BInstance.VersionCheckForAckFix() < 0 || fileLen < 1 && App.ISHostMAC == true)
            {
                if (App.TestingLogEnable) RPCFTLog.WriteLogFile("Entered into old 0 kb flow");
                if (App.TestingLogEnable) RPCFTLog.WriteLogFile("fileLen < 1");
                CreateZeroKBFileForMAC(strNewPath, tempFilePath, itansferindex);

                // Only this branch records a FileDetails entry, marked aborted with 0 bytes. Its
                // JSON text is added to App.JsonArray only if an identical string is not already
                // there.
                long bytes_transferred_ = 0;
                FileDetails fileDetails = new FileDetails();
                fileDetails.file_name = strNewPath.Substring(strNewPath.LastIndexOf('\\') + 1);
                fileDetails.file_size = BInstance.SizeConvertor(bytes_transferred_.ToString());
                fileDetails.transferred_size = bytes_transferred_.ToString();
                fileDetails.transfer_type = JALVERAConstants.FT_DOWNLOAD;
                fileDetails.viewer_type = "1";
                fileDetails.host_name = App.decodedhostdesc;
                fileDetails.machine_id = App.MACID;
                fileDetails.transfer_status = JALVERAConstants.FT_ABORTED;
                fileDetails.host_ip = App.HostPublicIP;
                fileDetails.viewer_name = App.ViewerHostDec;
                if (App.connType == (int)JALVERAConstants.CONN.LAN || App.connType == (int)JALVERAConstants.CONN.P2P)
                {
                    fileDetails.viewer_ip = App.ViewerLocalIP;
                }
                else
                {
                    fileDetails.viewer_ip = App.ViewerPublicIP;
                }

                string fileDetailsJson = JsonConvert.SerializeObject(fileDetails);
                if (!App.JsonArray.Contains(fileDetailsJson))
                {
                    App.JsonArray.Add(fileDetailsJson);
                }

                return bTransferSuccess;
            }


            byte[] b_LmdLen = new byte[4];
            SocketCommunication.GetInstance.Receive(ref b_LmdLen, 4, 0, con, true);
            int LmdLen = BitConverter.ToInt32(b_LmdLen, 0);
            byte[] b_Lmdata = new byte[LmdLen];
            SocketCommunication.GetInstance.Receive(ref b_Lmdata, LmdLen, 0, con, true);
            string lmdFile = Encoding.UTF8.GetString(b_Lmdata, 0, LmdLen);
            return StartRestoreEngine(strNewPath, fileLen, lmdFile, strNewPathTemp, ref stopwatch, con, itansferindex);
        }

        /// <summary>
        /// Replaces any local file with an empty one. When h2venum holds an item whose filepath
        /// equals tempFilePath, it also sets that item's timestamp. Callers pass the host path as
        /// tempFilePath, so the lookup matches enumerated host paths. h2venum is created only on
        /// the JSON branch. Timestamp parse errors are ignored; other failures mark the transfer
        /// partly failed.
        /// </summary>
        private void CreateZeroKBFileForMAC(string filePath, string tempFilePath, int itansferindex)
        {

            try
            {
                if (File.Exists(filePath))
                {
                    if (App.TestingLogEnable) RPCFTLog.WriteLogFile("Overwriting Existing file at CreateZeroKBFileForMAC : " + filePath);
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception exfiledelete)
                    {
                        RPCFTLog.WriteLogFile("File deletion failed at CreateZeroKBFileForMAC [" + filePath + "]" + exfiledelete.ToString());
                    }
                }
                File.Create(filePath).Close();


                if (h2venum != null && h2venum.H2VFileList != null)
                {
                    var item = h2venum.H2VFileList.FirstOrDefault(x => x.filepath == tempFilePath);
                    var lmd = item?.lmd;
                    if (!String.IsNullOrEmpty(lmd))
                    {
                        try
                        {
                            string[] a = lmd.Split('/');
                            string[] b = a[2].Split(null);
                            string[] c = b[1].Split(':');

                            DateTime datetime = new DateTime(Convert.ToInt32(b[0]), Convert.ToInt32(a[0]), Convert.ToInt32(a[1]), Convert.ToInt32(c[0]), Convert.ToInt32(c[1]), Convert.ToInt32(c[2]));
                            File.SetLastWriteTime(filePath, datetime);

                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
               
            }
            catch (Exception ex)
            {
                App.H2VPartialTransferFailureDic[itansferindex] = true;
                RPCFTLog.WriteLogFile("Couldnot create the file at " + filePath + "\n e: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Streams one file into TempFilepath, then moves it over filePath and applies the host
        /// timestamp. Each chunk is a 4-byte length, an ack from this side depending on version, a
        /// 4-byte compression field and the payload; a length below 1 ends the loop. Returns false
        /// only for a UDP switch, and keeps the temp file for a resume. Exceptions are recorded as
        /// aborted in App.JsonArray and rethrown to Download_File.
        /// </summary>
        private bool StartRestoreEngine(string filePath, long originalSize, String lmdFile, string TempFilepath, ref Stopwatch stopwatch, int con, int itansferindex)
        {
            bool bTransferSuccess = true;

            bool bh2vNoPermission = false;
            bool bUncompressedChunk = false;
            string strFilePath = filePath;

            bool EOFSent = false;
            int transfer_count = 0;


            // Append mode continues a partial temp file at the offset StartFTH2V reported. After
            // RestoreFromHost has deleted an old one, it starts empty.
            FileStream fs = new FileStream(TempFilepath, FileMode.Append, FileAccess.Write);
            try
            {

                int VersionCheckForAckFix = BInstance.VersionCheckForAckFix();
                bool VersionCheckForAckAfter25Chunk = BInstance.VersionCheckForAckAfter25Chunk() >= 0;
                bool bBigChunkTransferSupportVersion = BInstance.VersionCheckForBigChunkTransfer();
               
                bool bh2vSwitchUsAckSent = false;
                int trans_count = 0;
                do
                {
                    byte[] b_nBytesToRead = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref b_nBytesToRead, 4, 60000, con, true);
                    int nBytesToRead = BitConverter.ToInt32(b_nBytesToRead, 0);
                    // A length below 1 carries a status. H2V_STARTRESUME_FAILURE sets the stop
                    // flag, H2V_HOST_PERMISSION_ERROR marks a host read failure, and
                    // H2V_UDP_SWITCH returns false for a UDP retry. Any other value, including 0,
                    // ends the file normally. If a switch byte went out for the previous chunk,
                    // the connection is first switched to UDP.
                    if (nBytesToRead < 1)
                    {
                        if (App.TestingLogEnable) RPCFTLog.WriteLogFile("initialLen < 1 :" + nBytesToRead.ToString());
                        // When VersionCheckForBigChunkTransfer is true and App.hostOsType is 2,
                        // the byte 69 is sent back first, whatever the status value is.
                        if (bBigChunkTransferSupportVersion && App.hostOsType == "2")
                        {
                            // Responding host sends the end of transfer still host(TLS) has chunk data in PipeStream. Mark End Of File to complete the file writing for host(MAC)
                            SendH2VEndOfFileForMAC(con);
                        }
                        if (nBytesToRead == (int)JALVERAConstants.COMMAND.H2V_STARTRESUME_FAILURE)
                        {
                            App.stopFTDic[itansferindex] = true;
                            RPCFTLog.WriteLogFile(con.ToString() + " -> Stop FT : Restore Engine");
                            break;
                        }
                        else if (nBytesToRead == (int)JALVERAConstants.COMMAND.H2V_HOST_PERMISSION_ERROR)
                        {
                            App.H2VSourcePerIssueDic[itansferindex] = true;
                            bh2vNoPermission = true;
                            RPCFTLog.WriteLogFile(con.ToString() + " -> Host File Access Denied : " + filePath);
                            break;
                        }
                        else if (nBytesToRead == (int)JALVERAConstants.COMMAND.H2V_UDP_SWITCH)
                        {
                            bTransferSuccess = false;
                            RPCFTLog.WriteLogFile(con.ToString() + " -> H2V StartRestoreEngine Recieved -50 from Host to Switch to UDP so return");
                            return false;
                        }
                        else if (EOFSent)
                        {
                            //Host is not acknowleding the end of file and switch to udp further
                            RPCFTLog.WriteLogFile(con.ToString() + " -> H2V StartRestoreEngine Switch to UDP for -50 not response state");
                            H2VUDPSwitchUpdate(con);
                            break;
                        }
                        break;
                    }
                    trans_count += 1;


                    // EOFSent is reassigned on every chunk, so it is true only right after the
                    // chunk for which SendH2VChuckACK sent the switch byte.
                    if (bBigChunkTransferSupportVersion)
                    {
                        if (App.TestingLogEnable) RPCFTLog.WriteLogFile(con.ToString() + " -> H2V Data Received : " + trans_count.ToString());
                        EOFSent = SendH2VChuckACK(con, trans_count, ref bh2vSwitchUsAckSent);
                    }
                    else
                    {
                        // Without the big-chunk version but with VersionCheckForAckFix at 0 or
                        // above, a one-byte ack follows each chunk. When
                        // VersionCheckForAckAfter25Chunk holds, it follows only every 25th chunk,
                        // e.g. after chunks 25, 50 and 75. The ack is 68, or 50 when
                        // SwichToUdpCheck asks for UDP; in that case bTransferSuccess turns false
                        // and the loop ends after this chunk is written.
                        if (VersionCheckForAckFix >= 0)
                        {
                            //Send ack back to host #FIX612
                            bool bSendAck = false;


                            //V1110 Change Implementation
                            if (VersionCheckForAckAfter25Chunk)
                            {
                                if (trans_count % 25 == 0)
                                {
                                    bSendAck = true;
                                    if (App.TestingLogEnable) RPCFTLog.WriteLogFile("H2V StartRestoreEngine 25 Ack : " + con.ToString());
                                }
                            }
                            else
                            {
                                bSendAck = true;
                            }
                            if (bSendAck)
                            {
                                
                                if (BInstance.SwichToUdpCheck(con) == true)
                                {
                                    RPCFTLog.WriteLogFile("H2V StartRestoreEngine Switch TCP to UDP : " + con.ToString());
                                    bTransferSuccess = false;
                                    byte[] bNo = new byte[1];
                                    bNo[0] = Convert.ToByte(50);
                                    SocketCommunication.GetInstance.Send(bNo, 1, con, true);
                                    RPCFTLog.WriteLogFile("H2V StartRestoreEngine 50 Ack Sent : " + con.ToString());
                                }
                                else
                                {
                                    byte[] bYes = new byte[1];
                                    bYes[0] = Convert.ToByte(68);
                                    SocketCommunication.GetInstance.Send(bYes, 1, con, true);
                                }
                            }
                        }
                    }
                    byte[] b_bCompressed = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref b_bCompressed, 4, 0, con, true);
                    int ibCompressedByte = BitConverter.ToInt32(b_bCompressed, 0);
                    // A compression field of 0 marks an uncompressed chunk. On the plain branch
                    // below, any other value is also the byte count of the compressed payload.
                    if (ibCompressedByte == 0)
                        bUncompressedChunk = true;
                    else
                        bUncompressedChunk = false;
                    // App.connType 2 or 4, or a Mac host with VersionCheckForRemoveEncryption at 0
                    // or above, takes the plain branch. There a compressed payload is read by the
                    // field's byte count and uncompressed, and an uncompressed one is read by the
                    // chunk length. Otherwise a 4-byte encrypted length follows, and the payload
                    // is decrypted and then uncompressed unless the field was 0.
                    if (App.connType == 2 || App.connType == 4 || (App.ISHostMAC == true && BInstance.VersionCheckForRemoveEncryption() >= 0))
                    {
                        if (!bUncompressedChunk)
                        {
                            byte[] rDataBuffer = new byte[ibCompressedByte];
                            SocketCommunication.GetInstance.Receive(ref rDataBuffer, ibCompressedByte, 0, con, true);

                            //0530 Host sends the data without encryption
                            byte[] actualData = compressTool.UncompressData(rDataBuffer);
                            if (actualData.Length != 0)
                            {
                                try
                                {
                                    // A write failure only marks the transfer partly failed and
                                    // the loop continues. transfer_count is not raised for that
                                    // chunk, so the finished entry records FT_ABORTED.
                                    fs.Write(actualData, 0, actualData.Length);
                                    transfer_count += actualData.Length;
                                }
                                catch (Exception exp)
                                {
                                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                                    RPCFTLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + exp.Message.ToString());
                                }
                            }

                            Array.Clear(rDataBuffer, 0, rDataBuffer.Length);
                            Array.Clear(actualData, 0, actualData.Length);
                        }
                        else
                        {
                            //Uncompressed data from host writen directly to file without encryption
                            //Just read the file and write to file
                            byte[] bRawData = new byte[nBytesToRead];
                            SocketCommunication.GetInstance.Receive(ref bRawData, nBytesToRead, 0, con, true);
                            if (bRawData.Length != 0)
                            {
                                try
                                {
                                    fs.Write(bRawData, 0, bRawData.Length);
                                    transfer_count += bRawData.Length;
                                }
                                catch (Exception exp)
                                {
                                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                                    RPCFTLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + exp.Message.ToString());
                                }
                            }
                            Array.Clear(bRawData, 0, bRawData.Length);
                        }
                    }
                    else
                    {
                        //Compress800 Header Info
                        byte[] b_encryptedLength = new byte[4];
                        SocketCommunication.GetInstance.Receive(ref b_encryptedLength, 4, 0, con, true);
                        int encryptedLength = BitConverter.ToInt32(b_encryptedLength, 0);
                        if (!bUncompressedChunk)
                        {
                            byte[] rDataBuffer = new byte[encryptedLength];
                            SocketCommunication.GetInstance.Receive(ref rDataBuffer, encryptedLength, 0, con, true);
                            //Decryption
                            byte[] decryptedChunk = encryptTool.DecryptData(rDataBuffer);
                            byte[] actualData = compressTool.UncompressData(decryptedChunk);
                            if (actualData.Length != 0)
                            {
                                try
                                {
                                    fs.Write(actualData, 0, actualData.Length);
                                    transfer_count += actualData.Length;
                                }
                                catch (Exception exp)
                                {
                                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                                    RPCFTLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + exp.Message.ToString());
                                }
                            }
                        }
                        else
                        {
                            byte[] rDataBuffer = new byte[encryptedLength];
                            SocketCommunication.GetInstance.Receive(ref rDataBuffer, encryptedLength, 0, con, true);
                            byte[] decryptbuffer = encryptTool.DecryptData(rDataBuffer);
                            if (decryptbuffer.Length != 0)
                            {
                                try
                                {
                                    fs.Write(decryptbuffer, 0, decryptbuffer.Length);
                                    transfer_count += decryptbuffer.Length;
                                }
                                catch (Exception exp)
                                {
                                    App.H2VPartialTransferFailureDic[itansferindex] = true;
                                    RPCFTLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + exp.Message.ToString());
                                }
                            }

                        }
                    }

                    if (App.bSupportMultipleFT)
                    {

                        // Progress advances by nBytesToRead, the chunk length from the host, not
                        // by the number of bytes written after decompression.
                        BInstance.UpdateMultipleTransferUI(itansferindex, strFilePath, nBytesToRead, stopwatch.Elapsed);
                    }
                    else
                    {
                        BInstance.UpdateComment(strFilePath, nBytesToRead, originalSize, stopwatch.Elapsed, itansferindex, con);
                    }

                } while (bTransferSuccess);
                if (!bTransferSuccess)
                {
                    RPCFTLog.WriteLogFile("H2V StartRestoreEngine return for udp switch : " + con.ToString());
                    return false;
                }

            }
            catch (Exception ex)
            {
                // The stream is flushed and closed before rethrowing, so the temp file keeps its
                // written bytes for the resume that Download_File's reconnect path asks for. An
                // aborted FileDetails entry with the bytes written so far is also recorded.
                if (fs != null)
                {
                    fs.Flush(true);                  
                    fs.Close();
                    fs = null;

                    FileDetails fileDetails = new FileDetails();
                    fileDetails.file_name = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                    fileDetails.file_size = BInstance.SizeConvertor(originalSize.ToString());
                    fileDetails.transferred_size = BInstance.SizeConvertor(transfer_count.ToString());
                    fileDetails.transfer_type = JALVERAConstants.FT_DOWNLOAD;
                    fileDetails.viewer_type = "1";
                    fileDetails.host_name = App.decodedhostdesc;
                    fileDetails.machine_id = App.MACID;
                    fileDetails.transfer_status = JALVERAConstants.FT_ABORTED;
                    fileDetails.host_ip = App.HostPublicIP;
                    fileDetails.viewer_name = App.ViewerHostDec;
                    if (App.connType == (int)JALVERAConstants.CONN.LAN || App.connType == (int)JALVERAConstants.CONN.P2P)
                    {
                        fileDetails.viewer_ip = App.ViewerLocalIP;
                    }
                    else
                    {
                        fileDetails.viewer_ip = App.ViewerPublicIP;
                    }

                    string fileDetailsJson = JsonConvert.SerializeObject(fileDetails);
                    if (!App.JsonArray.Contains(fileDetailsJson))
                    {
                        App.JsonArray.Add(fileDetailsJson);
                    }
                }
                RPCFTLog.WriteLogFile("Exception in RestoreitemForDragAndDrop [" + filePath + "][ " + ex.ToString() + "]");
                throw ex;
            }
            finally
            {
                // On success the entry is marked FT_SUCCESS only when the written byte count
                // equals originalSize: 4096 of 4096 succeeds, while 4000 of 4096 records
                // FT_ABORTED. On the UDP-switch path the stream is only disposed and nothing is
                // recorded.
                if (bTransferSuccess)
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                        fs.Close();
                        fs = null;

                        FileDetails fileDetails = new FileDetails();
                        fileDetails.file_name = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                        fileDetails.file_size = BInstance.SizeConvertor(originalSize.ToString());
                        fileDetails.transferred_size = BInstance.SizeConvertor(transfer_count.ToString());
                        fileDetails.transfer_type = JALVERAConstants.FT_DOWNLOAD;
                        fileDetails.viewer_type = "1";
                        fileDetails.host_name = App.decodedhostdesc;
                        fileDetails.machine_id = App.MACID;
                        fileDetails.host_ip = App.HostPublicIP;
                        fileDetails.viewer_name = App.ViewerHostDec;
                        if (originalSize == transfer_count)
                        {
                            fileDetails.transfer_status = JALVERAConstants.FT_SUCCESS;
                        }
                        else
                        {
                            fileDetails.transfer_status = JALVERAConstants.FT_ABORTED;
                        }
                        if (App.connType == (int)JALVERAConstants.CONN.LAN || App.connType == (int)JALVERAConstants.CONN.P2P)
                        {
                            fileDetails.viewer_ip = App.ViewerLocalIP;
                        }
                        else
                        {
                            fileDetails.viewer_ip = App.ViewerPublicIP;
                        }

                        string fileDetailsJson = JsonConvert.SerializeObject(fileDetails);
                        if (!App.JsonArray.Contains(fileDetailsJson))
                        {
                            App.JsonArray.Add(fileDetailsJson);
                        }
                    }
                }
                else if (fs != null)
                {
                    fs.Dispose();
                    fs = null;
                }
            }

            if (!bTransferSuccess)
            {
                RPCFTLog.WriteLogFile("StartRestoreEngine Return");
                return false;
            }
            // The temp file replaces filePath unless the stop flag is set or the host reported a
            // permission error. In those cases the temp file is deleted and the log says failed or
            // cancelled.
            if (!App.GetstopFT(itansferindex) && !bh2vNoPermission)
            {
                //To prevent the exception(File is being used by program), while deleting the file 
                if (File.Exists(filePath))
                {
                    try
                    {
                        // If the existing file cannot be deleted or the move fails, the temp file
                        // goes into the same folder under JALVERA followed by the file name. For
                        // example, report.txt becomes JALVERAreport.txt.
                        if (App.TestingLogEnable) RPCFTLog.WriteLogFile("Overwriting Existing file at " + filePath);
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                        Directory.Move(TempFilepath, filePath);
                    }
                    catch(Exception ex)
                    {
                        RPCFTLog.WriteLogFile("File deletion failed [" + filePath + "]" + ex.ToString());
                        int nNewIndex = filePath.LastIndexOf("\\");
                        string folder = filePath.Substring(nNewIndex + 1);
                        string newFilePath = filePath.Substring(0, nNewIndex) + @"\JALVERA" + folder;
                        RPCFTLog.WriteLogFile("NewFilePath [" + newFilePath + "]");
                        Directory.Move(TempFilepath, newFilePath);
                    }
                }
                else
                {
                    Directory.Move(TempFilepath, filePath);
                }
                try
                {
                    //Modifying the file txt date to be same as Host
                    try
                    {
                        // Uses the same month/day/year parse as the enumeration, with
                        // Convert.ToDateTime as the fallback. If both fail, only a log line is
                        // written and the file is still counted.
                        string[] a = lmdFile.Split('/');
                        string[] b = a[2].Split(null);
                        string[] c = b[1].Split(':');

                        DateTime datetime = new DateTime(Convert.ToInt32(b[0]), Convert.ToInt32(a[0]), Convert.ToInt32(a[1]), Convert.ToInt32(c[0]), Convert.ToInt32(c[1]), Convert.ToInt32(c[2]));
                        File.SetLastWriteTime(filePath, datetime);
                    }
                    catch (Exception ex)
                    {
                        File.SetLastWriteTime(filePath, Convert.ToDateTime(lmdFile));
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("last write for " + filePath + " couldnot be updated updated. Exception: " + ex.Message.ToString());
                }
                Interlocked.Increment(ref nFiles);
            }
            else
            {
                if (bh2vNoPermission)
                {
                    BInstance.UpdateMultipleTransferLogsUI(filePath + " remote to local transfer failed");
                }
                else
                {
                    BInstance.UpdateMultipleTransferLogsUI(filePath + " remote to local transfer cancelled");
                }
                try
                {
                    if (System.IO.File.Exists(TempFilepath))
                    {
                        File.SetAttributes(TempFilepath, FileAttributes.Normal);
                        File.Delete(TempFilepath);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Couldn't delete " + TempFilepath + ". Exception: " + ex.Message.ToString());
                }
            }

            return bTransferSuccess;
        }

        /// <summary>
        /// Sends one ack byte per chunk. The first time SwichToUdpCheck asks for UDP it sends 50,
        /// sets bUDPSwitchAckSent and returns true, so 50 goes out at most once per file. Every
        /// other time it sends 68 and returns false.
        /// </summary>
        private bool SendH2VChuckACK(int con, int blockCount, ref bool bUDPSwitchAckSent)
        {
            byte[] bNo;
            if (bUDPSwitchAckSent == false)
            {                
                if (BInstance.SwichToUdpCheck(con) == true)
                {
                    RPCFTLog.WriteLogFile(con.ToString() + " -> H2V Switch TCP to UDP : " + blockCount.ToString());
                    bNo = new byte[1];
                    bNo[0] = Convert.ToByte(50);
                    SocketCommunication.GetInstance.Send(bNo, 1, con, true);
                    bUDPSwitchAckSent = true;
                    RPCFTLog.WriteLogFile(con.ToString() + " -> H2V 50 Ack Sent : " + blockCount.ToString());
                    return true;
                }
            }

            bNo = new byte[1];
            bNo[0] = Convert.ToByte(68);
            SocketCommunication.GetInstance.Send(bNo, 1, con, true);
            if (App.TestingLogEnable) RPCFTLog.WriteLogFile(con.ToString() + " -> H2V Ack Sent : " + blockCount.ToString());
            return false;
        }

        private void SendH2VEndOfFileForMAC(int con)
        {
            byte[] bNo = new byte[1];
            bNo[0] = 69;
            SocketCommunication.GetInstance.Send(bNo, 1, con, true);
        }

        /// <summary>
        /// Builds six letters, since i runs from 1 to 6. floor(26 * NextDouble() + 65) lies between
        /// 65 and 90, A to Z, and the result is lowercased; a draw of 0.5 gives 78, N, then n. Any
        /// exception returns rpctemp1.
        /// </summary>
        private string RandomString()
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                Random random = new Random();
                char ch;
                for (int i = 1; i < 7; i++)
                {
                    ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                    builder.Append(ch);
                }
                return builder.ToString().ToLower();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while creating random string [" + ex.ToString() + "]");
                return "rpctemp1";
            }
        }

        /// <summary>
        /// Normalises both paths with Path.GetFullPath, which resolves a relative path against the
        /// current directory, and gives each exactly one trailing backslash. So E:\dst and E:\dst\a
        /// pass, while E:\dst2\a and E:\dst\..\x (which becomes E:\x) fail. The comparison ignores
        /// case, and any exception returns false.
        /// </summary>
        private bool IsWithinLeftSourcePath(string localPath)
        {
            try
            {
                string baseFolder = LeftSourcePath.EndsWith("\\") ? LeftSourcePath : LeftSourcePath + "\\";
                string basePath = Path.GetFullPath(baseFolder).TrimEnd('\\') + "\\";
                string fullPath = Path.GetFullPath(localPath).TrimEnd('\\') + "\\";
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a host path under LeftSourcePath the way RestoreFromHost does, including
        /// ValidateFilePath, and checks the result. A host path shorter than RightSourcePath throws
        /// in Substring and counts as outside. Outside paths are logged.
        /// </summary>
        private bool IsHostPathWithinDestination(string hostPath)
        {
            bool bInside = false;
            try
            {
                string clipped = hostPath.Substring(RightSourcePath.Length).TrimStart(':').TrimStart('\\');
                string localPath = LeftSourcePath.EndsWith("\\") ? LeftSourcePath + clipped : LeftSourcePath + "\\" + clipped;
                bInside = IsWithinLeftSourcePath(ValidateFilePath(localPath));
            }
            catch (Exception)
            {
                bInside = false;
            }
            if (!bInside)
            {
                RPCFTLog.WriteLogFile("Skip the particular File : " + hostPath);
            }
            return bInside;
        }

        /// <summary>
        /// Deletes the control characters \a \b \f \n \r \t \v \0 and the characters / * ? " &lt;
        /// &gt; | without any replacement, while ':' and '\' are kept. For example, E:\dst\a?b.txt
        /// becomes E:\dst\ab.txt. Host names that differ only in these characters therefore map to
        /// the same local path.
        /// </summary>
        public string ValidateFilePath(string tempPath)
        {
            //Removing Invalid chars from the userenterd filepath
            if (tempPath.Contains("\a") || tempPath.Contains("\b") || tempPath.Contains("\f") || tempPath.Contains("\n") || tempPath.Contains("\r") || tempPath.Contains("\t") || tempPath.Contains("\v") || tempPath.Contains("\0") || tempPath.Contains("/") || tempPath.Contains("*") || tempPath.Contains("?") || tempPath.Contains("\"") || tempPath.Contains("<") || tempPath.Contains(">") || tempPath.Contains("|"))
            {
                tempPath = tempPath.Replace("\a", "").Replace("\b", "").Replace("\f", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace("\v", "").Replace("\0", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("/", "");
            }
            return tempPath;

        }
    }
}

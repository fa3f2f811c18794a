/*
 * Tracks and displays the progress of several file transfer jobs that run in parallel, and starts,
 * ends and recovers those jobs. Each job is keyed by a transfer index. Per-job state lives in
 * dictionaries on this window and on App: job counts, sizes, file counts, remaining time,
 * direction flags and abort flags. StartFTV2H and StartFTH2V reset a job's flags, run the blocking
 * transfer, then free its sockets and report the end. When a socket drops, InitiateReconnection
 * clears the resume flag that CheckForReconnection polls. It then either reconnects the one
 * channel or starts a full reconnection. If nothing resumes in time, CloseFTforStuckState ends the
 * process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using DataTable = System.Data.DataTable;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json.Linq;
using Point = System.Windows.Point;
using Thread = System.Threading.Thread;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        #region V2H_MultipleTransferFunctionalities

        /// <summary>
        /// Rebuilds the two summary labels from the sizes of the job dictionaries, which are used
        /// as sets of transfer indexes. The completed label shows only while 0 &lt; completed &lt;
        /// total, so it hides once every job is done. For example, 2 completed of 5 gives "2 OF 5
        /// jobs completed", but 5 of 5 gives an empty string and collapses the label. The failed
        /// label shows for any count from 1 up to the total, with "job" or "jobs" chosen by count.
        /// </summary>
        private void UpdateMultipleTransferJobs()
        {
            try
            {
                string sDisplayString = string.Empty;
                string sDisplayStringFailed = string.Empty;
                int iCount = TotalNumberOfJobsDic.Count;
                int iCountCompleted = TotalNumberOfJobsCompletedDic.Count;
                int iCountFailed = TotalNumberOfJobsFailedDic.Count;

                if (iCountCompleted < iCount && iCountCompleted > 0)
                {
                    sDisplayString = iCountCompleted.ToString() + " OF " + iCount.ToString() + " jobs completed";
                }
                if (iCountFailed <= iCount && iCountFailed > 0)
                {
                    sDisplayStringFailed = iCountFailed.ToString();
                    if(iCountFailed == 1)
                       sDisplayStringFailed += " job failed";
                    else
                        sDisplayStringFailed += " jobs failed";
                }

                // The strings are built on the calling thread, and only the control updates are
                // marshalled to the UI thread. Invoke blocks the caller until the labels are set.
                Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                {
                    if (!string.IsNullOrEmpty(sDisplayString))
                    {
                        MultipleFTJobs.Text = sDisplayString;
                        MultipleFTJobs.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MultipleFTJobs.Visibility = Visibility.Collapsed;
                    }

                    if (!string.IsNullOrEmpty(sDisplayStringFailed))
                    {
                        MultipleFTFailedJobs.Text = sDisplayStringFailed;
                        MultipleFTFailedJobs.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MultipleFTFailedJobs.Visibility = Visibility.Collapsed;
                    }
                })); ;
            }
            catch(Exception e)
            {
                RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferJobs : " + e.ToString());
            }
        }

        /// <summary>
        /// Drops every per-job progress entry for one transfer index, so the getters further down
        /// fall back to 0 for that job. Each removal is guarded, so a missing key leaves the other
        /// dictionaries untouched.
        /// </summary>
        private void RemoveSizeFilesValuesFromDic(int itransferindex)
        {
            try
            {
                if (TotalBackupSetSizeDic.ContainsKey(itransferindex))
                {
                    TotalBackupSetSizeDic.Remove(itransferindex);
                }
                if (CurrentBackedUpSizeDic.ContainsKey(itransferindex))
                {
                    CurrentBackedUpSizeDic.Remove(itransferindex);
                }
                if (TotalBackupFileCountDic.ContainsKey(itransferindex))
                {
                    TotalBackupFileCountDic.Remove(itransferindex);
                }
                if (CurrentBackupFileCountDic.ContainsKey(itransferindex))
                {
                    CurrentBackupFileCountDic.Remove(itransferindex);
                }
                if (RemainingTimeDic.ContainsKey(itransferindex))
                {
                    RemainingTimeDic.Remove(itransferindex);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ RemoveSizeFilesValuesFromDic : " + e.ToString());
            }
        }

        /// <summary>
        /// The dictionary is used as a set, so the value is always true. Indexer assignment makes a
        /// repeated add for the same index a harmless overwrite rather than a duplicate-key
        /// exception.
        /// </summary>
        private void AddtoTotalNumberOfJobs(int index)
        {
            try
            {
                TotalNumberOfJobsDic[index] = true;
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ AddtoTotalNumberOfJobs : " + e.ToString());
            }
        }

        /// <summary>
        /// Removing a job from the total also drops it from the completed and failed sets. Without
        /// this, the counts in UpdateMultipleTransferJobs could report more completed or failed
        /// jobs than exist.
        /// </summary>
        private void RemovefromTotalNumberOfJobs(int index)
        {
            try
            {
                if (TotalNumberOfJobsDic.ContainsKey(index))
                {
                    TotalNumberOfJobsDic.Remove(index);
                }

                // The completed and failed removals run even when the index was never in the total
                // set, so stale entries are cleared either way.
                RemovefromTotalNumberOfJobsCompleted(index);
                RemovefromTotalNumberOfJobsFailed(index);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ RemovefromTotalNumberOfJobs : " + e.ToString());
            }
        }

        /// <summary>
        /// Marks a job as completed. Re-adding the same index overwrites the entry, so the
        /// completed count grows by at most one per job.
        /// </summary>
        private void AddtoTotalNumberOfJobsCompleted(int index)
        {
            try
            {
                TotalNumberOfJobsCompletedDic[index] = true;
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ AddtoTotalNumberOfJobsCompleted : " + e.ToString());
            }
        }

        private void RemovefromTotalNumberOfJobsCompleted(int index)
        {
            try
            {
                if (TotalNumberOfJobsCompletedDic.ContainsKey(index))
                {
                    TotalNumberOfJobsCompletedDic.Remove(index);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ RemovefromTotalNumberOfJobsCompleted : " + e.ToString());
            }
        }

        /// <summary>
        /// Marks a job as failed. The same overwrite rule means a job that fails twice is still
        /// counted once.
        /// </summary>
        private void AddtoTotalNumberOfJobsFailed(int index)
        {
            try
            {
                TotalNumberOfJobsFailedDic[index] = true;
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ AddtoTotalNumberOfJobsFailed : " + e.ToString());
            }
        }

        private void RemovefromTotalNumberOfJobsFailed(int index)
        {
            try
            {
                if (TotalNumberOfJobsFailedDic.ContainsKey(index))
                {
                    TotalNumberOfJobsFailedDic.Remove(index);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ RemovefromTotalNumberOfJobsFailed : " + e.ToString());
            }
        }

        /// <summary>
        /// Moves the progress row for a transfer to the top of MultipleFTList. If no row has that
        /// TransferIndex, nothing changes.
        /// </summary>
        private void BringProgressBarToFirst(int itansferindex)
        {
            try
            {
                // The list is changed through the application dispatcher, so the remove and insert
                // run on the UI thread. The caller blocks until both steps are done.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var elementToMoveToTop = MultipleFTList.Where(x => x.TransferIndex == itansferindex).FirstOrDefault();

                    if (elementToMoveToTop != null)
                    {
                        // Removing before inserting keeps a single instance of the row in the list
                        // rather than a duplicate.
                        MultipleFTList.Remove(elementToMoveToTop);
                        MultipleFTList.Insert(0, elementToMoveToTop);
                    }
                }));
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ BringProgressBarToFirst : " + e.ToString());
            }
        }

        /// <summary>
        /// Moves a finished transfer's row so it sits just after the leading run of still-active
        /// rows, looking at no more than the first three.
        /// </summary>
        private void PushProgressBarOnComplete(int itansferindex)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var elementToMoveToTop = MultipleFTList.Where(x => x.TransferIndex == itansferindex).FirstOrDefault();

                    if (elementToMoveToTop != null)
                    {
                        MultipleFTList.Remove(elementToMoveToTop);
                        // This snapshot is taken after the row is removed, so the indexes examined
                        // are its final insert positions.
                        var EnumerableData = MultipleFTList.ToList();

                        // Defaults to the end of the list, which is kept when the list has fewer
                        // than four rows and all of them are active.
                        int iMoveIndex = EnumerableData.Count;

                        // Worked cases after removal. With [active, active, idle, x], the row goes
                        // to 2. With [active, active, active, x], index 3 falls to the else branch
                        // and the row goes to 3. With [active], the loop ends and the row goes to
                        // 1. With an empty list, it goes to 0.
                        for (int i = 0; i < EnumerableData.Count; i++)
                        {
                            if (i == 0 || i == 1 || i == 2)
                            {
                                if (EnumerableData[i].IsTransferGoingOn)
                                    continue;
                                else
                                {
                                    iMoveIndex = i;
                                    break;
                                }
                            }
                            else
                            {
                                iMoveIndex = i;
                                break;
                            }
                        }

                        MultipleFTList.Insert(iMoveIndex, elementToMoveToTop);
                    }
                }));
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ PushProgressBarOnComplete : " + e.ToString());
            }
        }

        /// <summary>
        /// Formats a duration in seconds using only the two largest units. Below 60 it shows
        /// seconds only. Below 3600 it shows minutes and seconds. Above that it shows hours and
        /// minutes, and the seconds are dropped.
        /// </summary>
        public string ConvertTimeForMultiple(long timeValue)
        {
            string sConcat = string.Empty;

            if (timeValue < 60) // seconds only
            {
                sConcat = GetConvertedSeconds(timeValue);
            }
            else
            {

                // Example: 125 gives seconds 5 and minutes 2, so the result is "2 Minutes 5
                // Seconds". With 3725, the value becomes 62 here, which is not below 60, so the
                // hours branch gives "1 Hour 2 Minutes".
                long seconds = timeValue % 60;
                timeValue = timeValue / 60;
                if (timeValue < 60)
                {
                    sConcat = GetConvertedMinutes(timeValue) + " " + GetConvertedSeconds(seconds);
                }
                else //hours
                {
                    long minutes = timeValue % 60;
                    timeValue = timeValue / 60;
                    sConcat = GetConvertedHours(timeValue) + " " + GetConvertedMinutes(minutes);
                }
            }
            return sConcat;
        }

        /// <summary>
        /// Appends the singular unit only for exactly 1. Zero and every other value, negatives
        /// included, get the plural form.
        /// </summary>
        private string GetConvertedSeconds(long timeValue)
        {
            string sConcat = timeValue.ToString() + " ";
            if (timeValue == 1)
                sConcat += "Second";
            else
                sConcat += "Seconds";
            return sConcat;
        }

        private string GetConvertedMinutes(long timeValue)
        {
            string sConcat = timeValue.ToString() + " ";
            if (timeValue == 1)
                sConcat += "Minute";
            else
                sConcat += "Minutes";
            return sConcat;
        }

        private string GetConvertedHours(long timeValue)
        {
            string sConcat = timeValue.ToString() + " ";
            if (timeValue == 1)
                sConcat += "Hour";
            else
                sConcat += "Hours";
            return sConcat;
        }

        /// <summary>
        /// Builds a "current OF total" size string, scaling each value separately into B, KB, MB or
        /// GB. It returns an empty string unless both sizes are non-zero and the current size does
        /// not exceed the total.
        /// </summary>
        public string ConvertSizeForMultiple(long currentSize, long originalSize)
        {
            StringBuilder stringBuilder = new StringBuilder();

            if (currentSize != 0 && originalSize != 0 && currentSize <= originalSize)
            {
                long bytes = currentSize;

                if (bytes < 1024)
                    stringBuilder.Append(bytes.ToString() + " B OF ");
                else
                {
                    // Each step divides by 1024 and rounds to two decimals before the next
                    // division, so larger units are computed from already-rounded values. Example:
                    // 1536 bytes becomes 1.5, which is below 1024, so the text is "1.5 KB OF ".
                    var num = Convert.ToDecimal(bytes);
                    num = Math.Round(((num / 1024)), 2);
                    if (num < 1024)
                        stringBuilder.Append(num.ToString() + " KB OF ");
                    else
                    {
                        num = Math.Round(((num / 1024)), 2);
                        if (num < 1024)
                            stringBuilder.Append(num.ToString() + " MB OF ");
                        else
                        {
                            num = Math.Round(((num / 1024)), 2);
                            // GB is the largest unit, so a value of 1024 GB or more is still shown
                            // in GB.
                            stringBuilder.Append(num.ToString() + " GB OF ");
                        }
                    }
                }

                // The total is scaled the same way. Example: 1048576 becomes 1024 at the KB step,
                // which is not below 1024, so it is divided again to give "1 MB". Together with
                // the current size above, the result is "1.5 KB OF 1 MB".
                long bytes2 = originalSize;

                if (bytes2 < 1024)
                    stringBuilder.Append(bytes2.ToString() + " B.");
                else
                {
                    var num = Convert.ToDecimal(bytes2);
                    num = Math.Round(((num / 1024)), 2);
                    if (num < 1024)
                        stringBuilder.Append(num.ToString() + " KB");
                    else
                    {
                        num = Math.Round(((num / 1024)), 2);
                        if (num < 1024)
                            stringBuilder.Append(num.ToString() + " MB");
                        else
                        {
                            num = Math.Round(((num / 1024)), 2);
                            stringBuilder.Append(num.ToString() + " GB");
                        }
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Scales a single size to KB, MB or GB using the same step-wise rounding as above. A value
        /// below 1024 is returned as the bare number with no unit. Decimal ToString follows the
        /// current culture, so the decimal separator can vary between systems.
        /// </summary>
        public string ConvertSizeForMultiple(long lSize)
        {
            StringBuilder stringBuilder = new StringBuilder();

            if (lSize < 1024)
                stringBuilder.Append(lSize.ToString());
            else
            {
                var num = Convert.ToDecimal(lSize);
                num = Math.Round(((num / 1024)), 2);
                if (num < 1024)
                    stringBuilder.Append(num.ToString() + " KB");
                else
                {
                    num = Math.Round(((num / 1024)), 2);
                    if (num < 1024)
                        stringBuilder.Append(num.ToString() + " MB");
                    else
                    {
                        num = Math.Round(((num / 1024)), 2);
                        stringBuilder.Append(num.ToString() + " GB");
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends a timestamped line to the log box, but only when multiple transfers are
        /// supported and the message is non-empty. The time uses a 12-hour clock with an AM/PM
        /// marker.
        /// </summary>
        public void UpdateMultipleTransferLogsUI(string strMsg)
        {
            if (App.bSupportMultipleFT && !string.IsNullOrEmpty(strMsg))
            {
                try
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                    {
                        LogBlock.AppendText(DateTime.Now.ToString("hh:mm:ss tt") + ": " + strMsg + System.Environment.NewLine);
                    }));
                }
                catch (Exception e)
                {
                    RPCFTLog.WriteLogFile("E @ UpdateMultipleTransferLogsUI : " + e.ToString());
                }
            }
        }

        #endregion

        /// <summary>
        /// Forgets the per-transfer throttle dispatcher and then lets App clear its own
        /// per-transfer state for the same index. Any exception is swallowed without logging.
        /// </summary>
        private void ClearAllValuesFromDicAfterTransfer(int index)
        {
            try
            {
                if (throttleDispatcherTimerForProgressSetUIUpdateDic.ContainsKey(index))
                {
                    throttleDispatcherTimerForProgressSetUIUpdateDic.Remove(index);
                }

                App.ClearAllValuesFromDicAfterTransfer(index);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the UI-update throttle for a transfer, creating and storing one with a
        /// half-second interval on first use. Later calls for the same index return that same
        /// instance until ClearAllValuesFromDicAfterTransfer removes it.
        /// </summary>
        public ThrottleDispatcher GetThrottleDispatcher(int index)
        {
            if (throttleDispatcherTimerForProgressSetUIUpdateDic.ContainsKey(index))
            {
                return throttleDispatcherTimerForProgressSetUIUpdateDic[index];
            }

            ThrottleDispatcher value = new ThrottleDispatcher(TimeSpan.FromSeconds(0.5));

            // Only the store is done under _lockObject_throttle; the lookup above runs without the
            // lock.
            lock (_lockObject_throttle)
            {
                throttleDispatcherTimerForProgressSetUIUpdateDic[index] = value;
            }

            return value;
        }

        /// <summary>
        /// Runs one viewer-to-host upload job to completion on the calling thread. The order is:
        /// reset the job's flags, build the input list, prepare the UDP state, upload, then release
        /// the channel's sockets and report the end.
        /// </summary>
        private void StartFTV2H(List<FolderItem> V2HSelectedInputList, string leftpath, string rightpath, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            try
            {
                RPCFTLog.WriteLogFile("StartFTV2H : " + itansferindex.ToString());

                // Only channel 0 drives the main progress UI. It disables the grid, resets and
                // shows the progress bar, and clears the previous-file names, so other channels
                // leave the shared UI alone.
                if (channelnumber == 0)
                {
                    FTGridDisable();
                    OnProgressBarStatusChanged("Start", 0, "0", 0);
                    FTP_Show();
                    UpdateProgress(global::ObbeZa.Properties.strings.Text_Acquiringfiledetails, channelnumber);
                    App.previousFile1 = string.Empty;
                    App.previousFile2 = string.Empty;
                }

                // Per-job abort, stop and failure flags are reset before the upload starts.
                // Without this, flags left over from an earlier job with the same index would stop
                // the new one at once.
                App.abortInsufficientSpaceDic[itansferindex] = false;
                App.abortFTDic[itansferindex] = false;
                App.stopFTDic[itansferindex] = false;
                App.H2VStopDic[itansferindex] = false;
                App.V2HDestPerIssueDic[itansferindex] = false;
                App.V2HPartialTransferFailureDic[itansferindex] = false;
                App.V2HReadFailureDic[itansferindex] = false;
                ViewerToHostDic[itansferindex] = true;
                // Marks con1 as needing its socket, so
                // InitiateReconnectionForMultipleSocketConnection will reconnect it if it drops
                // during the upload.
                Flag_NeedWebSockDic[con1] = true;

                CArchiveList m_InputList = new CArchiveList();

                // Folders are added with a trailing backslash and files are added with their path
                // as given. This suffix is the only thing that tells the two kinds apart in the
                // list passed to DoUpload.
                V2HSelectedInputList.ForEach(Item =>
                {
                    if(Item.isFolder)
                    {
                        string sPath = Item.Path;
                        sPath = sPath + "\\";
                        m_InputList.add(sPath);   //folder
                    }
                    else
                    {
                        m_InputList.add(Item.Path);
                    }
                });
               
                // con1 is checked through App, but con2 is only marked as a UDP connection when
                // App reports UDP enabled for it. Nothing clears con2's flag here.
                App.CheckIsEnableUdpConnection(con1);
                if (App.GetIsEnableUdpConnection(con2))
                {
                    App.IsUdpConnectionDic[con2] = true;
                }
                
                FileTransferV2H f = null;
                try
                {
                    f = new FileTransferV2H(this);

                    // DoUpload blocks until the upload ends or throws. The inner catch makes sure
                    // the cleanup below always runs, and the finally disposes the transfer.
                    f.DoUpload(m_InputList, leftpath, rightpath, itansferindex, channelnumber, con1, con2, bUDPtransfer);

                    RPCFTLog.WriteLogFile("EndFTV2H : " + itansferindex.ToString());
                }
                catch (Exception e)
                {
                    RPCFTLog.WriteLogFile("E @ StartFTV2H DoUpload : " + e.ToString());
                }
                finally
                {
                    if (f != null)
                        f.Dispose();
                }

                // Runs after both success and failure of DoUpload. It clears the direction flag,
                // marks con1's web and UDP sockets free and drops its reconnect need before the
                // channel and job are reported as ended.
                ViewerToHostDic[itansferindex] = false;
                App.IsWebSocketFreeDic[con1] = true;
                App.IsUdpSocketFreeDic[con1] = true;
                Flag_NeedWebSockDic[con1] = false;

                UpdateMultipleTransferChannel(channelnumber);
                UpdateMultipleTransferEnd(itansferindex);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ StartFTV2H : " + e.ToString());
            }
        }

        /// <summary>
        /// Runs one host-to-viewer download job in the same way as StartFTV2H, resetting the same
        /// per-job flags except the upload-only ones. It refreshes local views afterwards.
        /// </summary>
        private void StartFTH2V(List<FolderItem> H2VSelectedInputList, string leftpath, string rightpath, int itansferindex, int channelnumber, int con1, int con2, bool bUDPtransfer)
        {
            try
            {
                RPCFTLog.WriteLogFile("StartFTH2V : " + itansferindex.ToString());

                if (channelnumber == 0)
                {
                    FTGridDisable();
                    OnProgressBarStatusChanged("Start", 0, "0", 0);
                    FTP_Show();
                    UpdateProgress(global::ObbeZa.Properties.strings.Text_Acquiringfiledetails, channelnumber);
                    App.previousFile1 = string.Empty;
                    App.previousFile2 = string.Empty;
                }

                App.abortInsufficientSpaceDic[itansferindex] = false;
                App.abortFTDic[itansferindex] = false;
                App.stopFTDic[itansferindex] = false;
                App.H2VStopDic[itansferindex] = false;
                App.H2VPartialTransferFailureDic[itansferindex] = false;
                Flag_NeedWebSockDic[con1] = true;
                // This direction flag is what GetHostToViewer reports while the download runs.
                HostToViewerDic[itansferindex] = true;

                CArchiveList M_InputList = new CArchiveList();
                // Folders get a trailing backslash and files are added as is, matching the upload
                // path.
                H2VSelectedInputList.ForEach(Item =>
                {
                    if (Item.isFolder)
                    {
                        string sPath = Item.Path;
                        sPath = sPath + "\\";
                        M_InputList.add(sPath);   //folder
                    }
                    else
                    {
                        M_InputList.add(Item.Path);
                    }
                });

                App.CheckIsEnableUdpConnection(con1);
                if (App.GetIsEnableUdpConnection(con2))
                {
                    App.IsUdpConnectionDic[con2] = true;
                }

                try
                {
                    // Unlike the upload path, this transfer object is not wrapped in a finally
                    // block.
                    FileTransferH2V f = new FileTransferH2V(this);

                    f.DoDownload(M_InputList, leftpath, rightpath, itansferindex, channelnumber, con1, con2, bUDPtransfer);
                    RPCFTLog.WriteLogFile("EndFTH2V : " + itansferindex.ToString());

                    // Downloaded files land locally, so the local listing is reloaded, but only
                    // after a successful DoDownload.
                    LocalFilesFolderListing(JALVERAConstants.LeftSourcePath, true, true);

                    // Panels disabled during the transfer are re-enabled only for channel 0 and
                    // only on this success path.
                    if (channelnumber == 0)
                    {
                        UpdateButtonVisibility();
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                        {
                            LeftTopPanel.IsHitTestVisible = true;
                            RightTopPanel.IsHitTestVisible = true;
                            LocalRefresh.IsHitTestVisible = true;
                            RemoteRefresh.IsHitTestVisible = true;
                            RightFolderListing.IsHitTestVisible = true;
                            LeftFolderListing.IsHitTestVisible = true;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // A thrown download is reported on the job's progress line and logged.
                    // Execution then continues to the same socket cleanup as the success path.
                    UpdateProgress("File transfer Disconnected", channelnumber);
                    RPCFTLog.WriteLogFile("FT exception " + ex.ToString());
                }

                // Cleared on both paths so the job is no longer seen as running, and con1 can be
                // reused by another job.
                HostToViewerDic[itansferindex] = false;
                App.IsWebSocketFreeDic[con1] = true;
                App.IsUdpSocketFreeDic[con1] = true;
                Flag_NeedWebSockDic[con1] = false;

                UpdateMultipleTransferChannel(channelnumber);
                UpdateMultipleTransferEnd(itansferindex);
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ StartFTH2V : " + e.ToString());
            }
        }

        /// <summary>
        /// Blocks the calling transfer thread until GetResumeTransfer(con) turns true, polling
        /// every 100 ms. InitiateReconnection sets that flag to false first and back to true when
        /// the socket returns.
        /// </summary>
        public void CheckForReconnection(String sMsg, int con = 0)
        {
            try
            {
                int iCount = 0;
                while (!GetResumeTransfer(con))
                {
                    iCount++;
                    // Logs the first wait and then every 50th poll, about every 5 seconds, so long
                    // waits do not flood the log.
                    if (iCount == 1)
                    {
                        RPCFTLog.WriteLogFile(con + " ->  Waiting For Retry Start - " + sMsg);
                    }
                    else
                    {
                        if (iCount % 50 == 0)
                        {
                            RPCFTLog.WriteLogFile(con + " ->  Waiting For Retry - " + sMsg);
                        }
                    }
                    // The check is strictly greater than 2000, so it trips on poll 2001, roughly
                    // 200 seconds after the wait began. It then gives up through
                    // CloseFTforStuckState and leaves the loop.
                    if (iCount > 2000)
                    {
                        RPCFTLog.WriteLogFile(con + " ->  Waiting For Retry End - " + sMsg);

                        try
                        {
                            RPCFTLog.WriteLogFile(con + " ->  File transfer aborted due to network disconnection Popup @ : " + sMsg);
                            CloseFTforStuckState();
                            RPCFTLog.WriteLogFile(con + " ->  File transfer aborted due to network disconnection Popup 1 @ : " + sMsg);
                        }
                        catch (Exception e)
                        {
                            RPCFTLog.WriteLogFile("E @ CloseFTforStuckState 1 : " + e.ToString());
                        }

                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ CheckForReconnection : " + e.ToString());
            }
        }

        /// <summary>
        /// Shows a connection-failed message and then ends the whole application.
        /// bIsFTStuckPopupOpen makes only the first caller show it. The flag is never reset here,
        /// so later callers only log.
        /// </summary>
        public void CloseFTforStuckState()
        {
            try
            {
                if (bIsFTStuckPopupOpen)
                {
                    RPCFTLog.WriteLogFile("CloseFTforStuckState FT Stuck Popup Already Open");
                }
                else
                {
                    bIsFTStuckPopupOpen = true;

                    Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                    {
                        try
                        {
                            // The third argument to ShowMsgBox is 1 for the de-DE culture and 0
                            // otherwise. All other arguments are the same.
                            if (System.Globalization.CultureInfo.CurrentCulture.Name == "de-DE")
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain, 1, "RemotePC");
                            }
                            else
                            {
                                CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain, 0, "RemotePC");
                            }

                            // Shutdown is followed by Kill, so the process ends even if something
                            // keeps the application alive after shutdown. This runs after the
                            // message box returns.
                            System.Windows.Application.Current.Shutdown();
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        }
                        catch (Exception e)
                        {
                            RPCFTLog.WriteLogFile("E @ CloseFTforStuckState : " + e.ToString());
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ CloseFTforStuckState : " + e.ToString());
            }
        }

        /// <summary>
        /// Handles a dropped connection for channel con. It clears the resume flag, then either
        /// rebuilds just that channel's socket or tears everything down and starts a full
        /// reconnection. The lock lets only one reconnection run at a time.
        /// </summary>
        public void InitiateReconnection(String sMsg, int con = 0, String sEx = "")
        {
            lock (_lockReconnectionObject)
            {
                try
                {
                    RPCFTLog.WriteLogFile(con + " -> E @ " + sMsg + " : " + sEx.ToString());

                    // Setting this false first makes every CheckForReconnection loop on this
                    // channel wait until the outcome is known.
                    SetResumeTransfer(con, false);

                    bool bReconnectthissocket = false;

                    // A single-channel reconnect is tried only for a non-zero channel while the
                    // first socket is still connected. Channel 0, or a dead first socket, goes
                    // straight to the full reconnection.
                    if (con != 0 && SocketCommunication.GetInstance.CheckIfSock1Connected())
                    {
                        try
                        {
                            string proxy = App.proxy;
                            if ((App.connType == (int)App.ConnectionType.PeerToPeer) || (App.connType == (int)App.ConnectionType.PeerToProxyToTcpTun))
                            {
                                // For the two peer connection types with no proxy in memory, the
                                // proxy is read from the settings file under the host's id. The
                                // first key is tried first, then the second as a fallback.
                                if (String.IsNullOrEmpty(proxy))
                                {
                                    IniFile MyIni = new IniFile("JALVERASettings.ini");
                                    proxy = MyIni.Read("HostBestProxy1", App.hostMacID);
                                    //for dual ipv4 and v6
                                    if (string.IsNullOrEmpty(proxy))
                                    {
                                        proxy = MyIni.Read("HostBestProxy", App.hostMacID);
                                    }

                                    // remove port number if present
                                    int idx = proxy.LastIndexOf(":");
                                    // Strips anything after the last colon as a port. For example,
                                    // "host:443" becomes "host". A colon at position 0, or no
                                    // colon at all, leaves the string unchanged.
                                    if (idx > 0)
                                    {
                                        proxy = proxy.Substring(0, idx);
                                    }
                                }
                            }

                            // Only a successful ping to the proxy allows the per-channel
                            // reconnect. A failed ping, or any exception here, leaves
                            // bReconnectthissocket false and falls through to the full
                            // reconnection.
                            bool bCurrentNetStatus = App.PingHost(proxy);
                            RPCFTLog.WriteLogFile(con + " -> InitiateReconnection Ping to Proxy : " + proxy + " is " + bCurrentNetStatus.ToString());

                            if (bCurrentNetStatus)
                            {
                                bReconnectthissocket = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    RPCFTLog.WriteLogFile(con + " -> bReconnectthissocket : " + bReconnectthissocket.ToString());

                    if (bReconnectthissocket)
                    {
                        // If no ViewerMainClass exists for this channel, nothing is reconnected
                        // and the resume flag stays false. Waiters then keep polling until their
                        // timeout.
                        if (ViewerMainClassDic.ContainsKey(con))
                        {
                            ViewerMainClassDic[con].CloseAllSockets();
                            try
                            {
                                ViewerMainClassDic.Remove(con);
                            }
                            catch (Exception)
                            {
                            }

                            // Resume is set back to true only when the new socket connects.
                            // Otherwise the waiters in CheckForReconnection keep polling.
                            if (CheckForSocketConnection(con, true))
                            {
                                SetResumeTransfer(con, true);
                            }

                            RPCFTLog.WriteLogFile(con + " -> startresumefunctionality : " + GetResumeTransfer(con).ToString());
                        }
                    }
                    else
                    {
                        // The full reconnection resets the connection state, closes every socket,
                        // and switches the connection type to WebEnv before the reconnection
                        // thread starts.
                        lanConnectionType = LanConnectionType.none;
                        CloseAllSockets();
                        App.suiteLaunch = true;
                        App.connType = (int)App.ConnectionType.WebEnv;
                        bFirstConnection = false;
                        proxyretrycount++;
                        Connectionestablished = false;

                        // Only one reconnection thread is started. While SuiteReconnectionThread
                        // is non-null, later calls are logged and ignored.
                        if (SuiteReconnectionThread == null)
                        {
                            UpdateMultipleTransferLogsUI("Reconnecting to remote computer");
                            RPCFTLog.WriteLogFile(con + " -> InitiateReconnection Suite Reconnection...");
                            SuiteReconnectionThread = new Thread(new System.Threading.ThreadStart(StartSuiteReconnection));
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile(con + " -> InitiateReconnection Suite Reconnection Ignore");
                        }
                    }
                    return;
                }
                catch (Exception e)
                {
                    RPCFTLog.WriteLogFile("E @ InitiateReconnection : " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Closes sockets by connection type. For the peer types it shuts down the LAN server,
        /// main, string and dual sockets. For the web types it closes and nulls both web sockets.
        /// In every case it then disposes all per-channel ViewerMainClass objects.
        /// </summary>
        private void CloseAllSockets()
        {
            try
            {
                if ((App.connType == (int)App.ConnectionType.PeerToPeer) || (App.connType == (int)App.ConnectionType.PeerToProxyToTcpTun))
                {
                    CloseLanServerIfRunning();
                    CloseLanMainSocketIfRunning();
                    CloseLanServerIfRunning();

                    CloseLANStringSocketIfRunning();
                    CloseLANDualSocketIfRunning();
                }
                else if ((App.connType == (int)App.ConnectionType.PMPWebSocket) || (App.connType == (int)App.ConnectionType.WebEnv) || (App.connType == (int)App.ConnectionType.PMPTCPTUNTCP))
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                        webSock = null;
                    }
                    if (webSock2 != null)
                    {
                        webSock2.CloseConnection();
                        webSock2 = null;
                    }
                }
                ClearViewerMainClassDic();
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ CloseAllSockets : " + e.ToString());
            }
        }

        /// <summary>
        /// Removes, closes and disposes each per-channel ViewerMainClass.
        /// </summary>
        private void ClearViewerMainClassDic()
        {
            try
            {
                // The keys are copied to a list first, so entries can be removed from the
                // dictionary while iterating.
                ViewerMainClassDic.Keys.ToList().ForEach(key =>
                {
                    ViewerMainClass val;
                    ViewerMainClassDic.TryGetValue(key, out val);
                    if (val != null)
                    {
                        ViewerMainClassDic.Remove(key);
                        val.CloseAllSockets();
                        val.Dispose();
                    }
                });
                // The final Clear also drops keys whose value was null, which the loop skips.
                ViewerMainClassDic.Clear();
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("E @ ClearViewerMainClassDic : " + e.ToString());
            }
        }

        /// <summary>
        /// Re-checks the socket of each known channel that is flagged as needing one. The
        /// second-engine channels are included only when VersionCheckForDualEngine returns zero or
        /// more.
        /// </summary>
        private void InitiateReconnectionForMultipleSocketConnection()
        {
            try
            {
                bool bDualEngineSocketConnection = VersionCheckForDualEngine() >= 0;

                if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.FTChannel1))
                {
                    CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.FTChannel1, false);
                }

                if (bDualEngineSocketConnection)
                {
                    if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.FTChannel12))
                    {
                        CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.FTChannel12, false);
                    }
                }

                if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel))
                {
                    CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel, false);
                }

                if (bDualEngineSocketConnection)
                {
                    if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel2))
                    {
                        CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.ShareFilesBetweenColleaguesChannel2, false);
                    }
                }

                if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel))
                {
                    CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel, false);
                }

                if (bDualEngineSocketConnection)
                {
                    if (GetFlag_NeedWebSock((int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel2))
                    {
                        CheckForSocketConnection((int)JALVERAConstants.ConFTChannels.ExchangeUserDetailsChannel2, false);
                    }
                }
            }
            catch(Exception e)
            {
                RPCFTLog.WriteLogFile("E @ InitiateReconnectionForMultipleSocketConnection : " + e.ToString());
            }
        }

        /// <summary>
        /// Reports whether an upload is running for this transfer index. A missing index counts as
        /// false.
        /// </summary>
        public bool GetViewerToHost(int index)
        {
            if (ViewerToHostDic.ContainsKey(index) && ViewerToHostDic[index])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether a download is running for this transfer index. A missing index counts as
        /// false.
        /// </summary>
        public bool GetHostToViewer(int index)
        {
            if (HostToViewerDic.ContainsKey(index) && HostToViewerDic[index])
            {
                return true;
            }

            return false;
        }

        public bool GetViewerToHostDual(int index)
        {
            if (ViewerToHostDualDic.ContainsKey(index) && ViewerToHostDualDic[index])
            {
                return true;
            }

            return false;
        }

        public bool GetHostToViewerDual(int index)
        {
            if (HostToViewerDualDic.ContainsKey(index) && HostToViewerDualDic[index])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the thread stored for this transfer index, or null if none is stored.
        /// </summary>
        public Thread GetViewerTohostThread(int index)
        {
            if (ViewerTohostThreadDic.ContainsKey(index))
                return ViewerTohostThreadDic[index];
            else
                return null;
        }

        public Thread GetHostToViewerThread(int index)
        {
            if (HostToViewerThreadDic.ContainsKey(index))
                return HostToViewerThreadDic[index];
            else
                return null;
        }

        /// <summary>
        /// Returns 0 when no total has been stored for the job, including after
        /// RemoveSizeFilesValuesFromDic has cleared it.
        /// </summary>
        public long GetTotalBackupSetSize(int index)
        {
            if (TotalBackupSetSizeDic.ContainsKey(index))
                return TotalBackupSetSizeDic[index];
            else
                return 0;
        }

        public long GetTotalBackupFileCount(int index)
        {
            if (TotalBackupFileCountDic.ContainsKey(index))
                return TotalBackupFileCountDic[index];
            else
                return 0;
        }

        public long GetCurrentBackupFileCount(int index)
        {
            if (CurrentBackupFileCountDic.ContainsKey(index))
                return CurrentBackupFileCountDic[index];
            else
                return 0;
        }

        public long GetCurrentBackedUpSize(int index)
        {
            if (CurrentBackedUpSizeDic.ContainsKey(index))
                return CurrentBackedUpSizeDic[index];
            else
                return 0;
        }

        /// <summary>
        /// Returns the stored remaining time for the job, or 0 when the entry is missing.
        /// </summary>
        public long GetRemainingTime(int index)
        {
            if (RemainingTimeDic.ContainsKey(index))
                return RemainingTimeDic[index];
            else
                return 0;
        }

        /// <summary>
        /// A channel with no entry is treated as not needing a socket, so reconnection skips it.
        /// </summary>
        public bool GetFlag_NeedWebSock(int index)
        {
            if (Flag_NeedWebSockDic.ContainsKey(index) && Flag_NeedWebSockDic[index])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the second-socket need flag both in the single Flag_NeedWebSock2 field and for
        /// channel con. It then records the dual-engine direction for the transfer, upload when v2h
        /// is true and download otherwise.
        /// </summary>
        public void UpdateDualEngineSocketFlags(int itansferindex, int con, bool value, bool v2h)
        {
            Flag_NeedWebSock2 = value;
            Flag_NeedWebSockDic[con] = value;

            if (v2h)
                ViewerToHostDualDic[itansferindex] = value;
            else
                HostToViewerDualDic[itansferindex] = value;
        }

        public void CheckForDualEngineSocketConnection(int itansferindex, int con1, int con2)
        {
            //Change for checking the sec connection for parallel channels
            if (GetChannelWithIndex(itansferindex) == 0)//FirstHeader
            {
                // For the first channel, this applies only on the PMPWebSocket or WebEnv
                // connection types when con2 is not UDP and the second web socket is missing or
                // disconnected. The one-byte message goes over con1 before the parallel second
                // connection is started.
                if ((App.connType == (int)App.ConnectionType.PMPWebSocket || App.connType == (int)App.ConnectionType.WebEnv) && !App.GetIsUdpConnection(con2) && (webSock2 == null || ((webSock2 != null) && (!webSock2.isConnected))))
                {
                    byte[] bytMsg = new byte[1];
                    bytMsg[0] = 231;     //initiate reconnection for the second connection
                    SocketCommunication.GetInstance.Send(bytMsg, bytMsg.Length, con1, false);
                    StartParallel_SecTCPConnection();
                }
            }
            else
            {
                // For the other channels, the peer types always re-check con2. The web types
                // re-check it only when it is not a UDP connection.
                if ((App.connType == (int)App.ConnectionType.PeerToPeer) || (App.connType == (int)App.ConnectionType.PeerToProxyToTcpTun))
                {
                    CheckForSocketConnection(con2, false);
                }
                else if ((App.connType == (int)App.ConnectionType.PMPWebSocket) || (App.connType == (int)App.ConnectionType.WebEnv) || (App.connType == (int)App.ConnectionType.PMPTCPTUNTCP))
                {
                    if (!App.GetIsUdpConnection(con2))
                    {
                        CheckForSocketConnection(con2, false);
                    }
                }
            }
        }

        /// <summary>
        /// Waits on a named, machine-wide manual-reset event built from App.uniqueid and the
        /// channel number. Each time it is signalled, the progress bar of the transfer mapped to
        /// that channel is stopped on the UI thread.
        /// </summary>
        private void StopFileTransferEvent(int ichannelnumber)
        {
            int iError = 0;
            while (true)
            {
                try
                {
                    // Creating the handle opens the event if it already exists, so another process
                    // can signal it by the same name.
                    EventWaitHandle stopTransferWaitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\StopFileTransfer" + App.uniqueid + "_" + ichannelnumber);
                    while (true)
                    {
                        try
                        {
                            stopTransferWaitEvent.WaitOne();
                            // A manual-reset event stays signalled until it is reset. Without this
                            // Reset, WaitOne would return again at once and stop the progress bar
                            // repeatedly.
                            stopTransferWaitEvent.Reset();

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                StopFileTransferProgressbar(GetIndexWithChannel(ichannelnumber));
                            }));
                        }
                        catch (ThreadAbortException)
                        {
                            // A thread abort is the only exit from the inner loop. It closes the
                            // handle and ends the method. Other errors are logged and the wait
                            // resumes.
                            stopTransferWaitEvent.Close();
                            return;
                        }
                        catch (Exception e)
                        {
                            RPCFTLog.WriteLogFile("StopFileTransferEvent : Exception at StopFileTransferEvent: " + e.Message);
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    // Failure to create the event is retried after a one-second pause. The fifth
                    // failure ends the method, so at most five attempts are made.
                    System.Threading.Thread.Sleep(1000);
                    iError++;
                    RPCFTLog.WriteLogFile("StopFileTransferEvent : Exception while creating  event (" + iError + ") at WaitForWindowCloseEvent: " + e.Message);
                    if (iError < 5)
                        continue;
                    else
                        break;
                }
            }
        }
    }
}

/*
 * Runs the exchange that comes before a host-to-local download. SendDatatoHost sends the byte 21
 * and the selected host paths, receives the host's item list, then receives its total size, and
 * repeats everything after any exception. Each step chooses the H2VEnum JSON exchange or a
 * length-prefixed binary one by BInstance.VersionCheckForSupportJsonEnum. The JSON receive reads
 * the h2venum built by the send step, so the two must run in that order. The binary receive maps
 * host paths under LeftSourcePath, creates folders and empty files, and fills the dictionaries
 * that later decide what to download.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Windows.Threading;

namespace ObbeZa
{
    partial class FileTransferH2V
    {
        /// <summary>
        /// Returns true only when the paths are sent, the item list is received and the free-space
        /// check passes. Any false result writes a progress message and ends the loop with false.
        /// An exception instead sets bRetry and calls InitiateReconnection and
        /// CheckForReconnection. It then repeats the whole exchange from the byte 21, so the loop
        /// ends only on a normal true or false outcome.
        /// </summary>
        private bool SendDatatoHost(int itansferindex, int channelnumber, int con1, bool bUDPtransfer)
        {
            bool bRetry;
            do
            {
                try
                {
                    // Cleared on every attempt because a retry enumerates again from the start.
                    // Entries left over from a failed attempt would make the binary receive's
                    // H2VBackupList.Add meet keys that already exist, and nFolders would count
                    // folders twice.
                    H2VBackupList.Clear();
                    nFolders = 0;
                    App.CheckIsUdpConnection(con1);
                    SocketCommunication.GetInstance.SendOneByteProtocol(21, con1, bUDPtransfer);
                    if (SendH2VSelectedPaths(m_InputList.m_strList, itansferindex, con1, bUDPtransfer))
                    {
                        //Receive the Enumerated items from Host
                        if (ReceiveEnumeratedItemListFromHost(con1, itansferindex, channelnumber, bUDPtransfer))
                        {
                            // Reached only after both earlier steps succeeded, so a false here can
                            // only mean the free-space case, which is why the three messages below
                            // name low disk space.
                            if (GetH2VTotalTransferSize(con1, bUDPtransfer))
                                return true;
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_FiletransferabortedduetoLowdiskspaceindestination, channelnumber);
                            BInstance.UpdateMultipleTransferCommentsUI(itansferindex, ObbeZa.Properties.strings.Text_FiletransferabortedduetoLowdiskspaceindestination, true);
                            BInstance.UpdateMultipleTransferLogsUI(BInstance.GetMultipleTransferProgressItemDisplayName(itansferindex) + " selected items could not be transfered to local computer due to low disk space");
                        }
                        else
                        {
                            BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Filetransferaborted, channelnumber);
                        }
                    }
                    else
                    {
                        BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Filetransferaborted, channelnumber);
                    }
                    bRetry = false;
                }
                catch (Exception ex)
                {
                    bRetry = true;
                    BInstance.InitiateReconnection("SendDatatoHost", con1, ex.ToString());
                    BInstance.CheckForReconnection("SendDatatoHost", con1);
                }
            } while (bRetry);
            return false;
        }

        /// <summary>
        /// On the JSON branch this builds a new h2venum for every attempt.
        /// ReceiveEnumeratedItemListFromHost and CreateZeroKBFileForMAC later read that same
        /// instance, so this call must come first.
        /// </summary>
        private bool SendH2VSelectedPaths(System.Collections.Generic.List<string> H2VSelectedPathsList, int itansferindex, int con1, bool bUDPtransfer)
        {
            bool bSendSuccess = true;
            if (BInstance.VersionCheckForSupportJsonEnum())
            {
                RPCFTLog.WriteLogFile("###### New Enumeration : Send Selected List to Host side");
                h2venum = new H2VEnum(LeftSourcePath, RightSourcePath, itansferindex, con1, bUDPtransfer,BInstance,this);
                bSendSuccess = h2venum.H2VSendSelectedList(H2VSelectedPathsList);
            }
            else
            {
                bSendSuccess = SendH2VSelectedPathsLegacy(H2VSelectedPathsList, itansferindex, con1, bUDPtransfer);
            }
            return bSendSuccess;
        }

        /// <summary>
        /// Sends each path as a 4-byte BitConverter length followed by its UTF-8 bytes. The length
        /// counts bytes, not characters, so ten ASCII characters go out as 10 and each non-ASCII
        /// character adds more. Once the H2V stop flag is set, the remaining paths are not sent,
        /// but the loop still runs to the end.
        /// </summary>
        private bool SendH2VSelectedPathsLegacy(System.Collections.Generic.List<string> H2VSelectedPathsList, int itansferindex, int con1, bool bUDPtransfer)
        {
            bool bSendSuccess = true;
            int m_nLengthOfPath = 0;
            foreach (string strPath in H2VSelectedPathsList)
            {
                if (!App.GetH2VStop(itansferindex))
                {
                    byte[] strSelectedPath = System.Text.Encoding.UTF8.GetBytes(strPath);
                    m_nLengthOfPath = strSelectedPath.Length;
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(m_nLengthOfPath), 4, con1, bUDPtransfer);
                    SocketCommunication.GetInstance.Send(strSelectedPath, m_nLengthOfPath, con1, bUDPtransfer);
                }
            }
            // Send  Flag for StartSelection Transfer
            if (!App.GetH2VStop(itansferindex))
            {
                // A zero length ends the list for the host. When stopped, -5 is sent instead and
                // the method returns false; the binary receive below treats -5 from the host the
                // same way.
                m_nLengthOfPath = 0;
            }
            else
            {
                m_nLengthOfPath = -5;
                bSendSuccess = false;
            }
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(m_nLengthOfPath), 4, con1, bUDPtransfer);
            return bSendSuccess;
        }

        /// <summary>
        /// On the JSON branch the list comes from h2venum and is copied into H2VBackupList as
        /// filepath to size. This branch neither maps paths locally nor fills the skip, existing or
        /// size dictionaries, so HostToViewerDownloadData filters its entries with
        /// IsHostPathWithinDestination instead.
        /// </summary>
        private bool ReceiveEnumeratedItemListFromHost(int con1, int itansferindex, int channelnumber, bool bUDPtransfer)
        {
            bool bRet = true;
            if (BInstance.VersionCheckForSupportJsonEnum())
            {
                RPCFTLog.WriteLogFile(con1.ToString() + " -> ###### New H2V Enumeration Starts #######");
                if (h2venum.ReceiveEnumeratedItemJsonListFromHost())
                {
                    H2VBackupList = h2venum.H2VFileList.ToDictionary(m => m.filepath, m => m.size);
                }
                else
                {
                    bRet = false;
                }

                RPCFTLog.WriteLogFile(con1.ToString() + " -> ###### Enumeration Completed - Ready To Receive Data ######");
                return bRet;
            }
            else
            {
                bRet = ReceiveEnumeratedItemListFromHostLegacy(itansferindex, channelnumber, con1, bUDPtransfer);
            }
            return bRet;
        }

        /// <summary>
        /// Reads items until a length of 0 or less arrives. Each item is an int32 path length, the
        /// UTF-8 path, an int64 size, an int32 timestamp length and the UTF-8 timestamp. A first
        /// length of 0 returns true with an empty list, and -5 returns false. A -5 later in the
        /// list also gives false, after the items already read have been handled. Only the first
        /// read passes -1 as its third argument; the rest pass 0.
        /// </summary>
        private bool ReceiveEnumeratedItemListFromHostLegacy(int itansferindex, int channelnumber, int con1, bool bUDPtransfer)
        {
            RPCFTLog.WriteLogFile("###### Old H2V Enumeration Starts ######");
            bool bret = true;
            bool bIliigalFolder = false;
            bool bFirst = true;
            //Receive command from host
            byte[] b_recivedData = new byte[4];
            SocketCommunication.GetInstance.Receive(ref b_recivedData, 4, -1, con1, bUDPtransfer);
            int recivedData = BitConverter.ToInt32(b_recivedData, 0);
            if (recivedData > 0)
            {
                while (true)
                {
                    // bFirst stops the length already read before the loop from being read a
                    // second time for the first item.
                    if (bFirst == false)
                    {
                        b_recivedData = new byte[4];
                        SocketCommunication.GetInstance.Receive(ref b_recivedData, 4, 0, con1, bUDPtransfer);
                        recivedData = BitConverter.ToInt32(b_recivedData, 0);
                        if (recivedData <= 0)
                        {
                            if (recivedData == -5)
                            {
                                RPCFTLog.WriteLogFile("ReceiveEnumeratedItemListFromHost stopped 1 , recieved -5");
                                bret = false;
                                break;
                            }
                            break;
                        }
                    }
                    bFirst = false;
                    //Receive Path from Host
                    byte[] b_EnumPath = new byte[recivedData];
                    SocketCommunication.GetInstance.Receive(ref b_EnumPath, recivedData, 0, con1, bUDPtransfer);
                    string strPath = System.Text.Encoding.UTF8.GetString(b_EnumPath, 0, recivedData);
                    strPath = BInstance.WindowsPath(strPath);
                    //Receive Size from Host
                    long size = 0;
                    string strlmd = "";
                    byte[] b_EnumSize = new byte[8];
                    SocketCommunication.GetInstance.Receive(ref b_EnumSize, 8, 0, con1, bUDPtransfer);
                    size = BitConverter.ToInt64(b_EnumSize, 0);

                    byte[] b_EnumLMD = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref b_EnumLMD, 4, 0, con1, bUDPtransfer);
                    int lmdLen = BitConverter.ToInt32(b_EnumLMD, 0);
                    byte[] b_EnumLMDData = new byte[lmdLen];
                    SocketCommunication.GetInstance.Receive(ref b_EnumLMDData, lmdLen, 0, con1, bUDPtransfer);
                    strlmd = System.Text.Encoding.UTF8.GetString(b_EnumLMDData, 0, lmdLen);
                    H2VBackupList.Add(strPath, size);
                    string ClipedDestpath = string.Empty;
                    // Expects every host path to begin with RightSourcePath; the rest is joined
                    // under LeftSourcePath with one backslash. For example, host C:\src\a\b.txt
                    // with RightSourcePath C:\src and LeftSourcePath E:\dst gives E:\dst\a\b.txt.
                    ClipedDestpath = strPath.Substring(RightSourcePath.Length);
                    string strNewPath = string.Empty;
                    if (ClipedDestpath.StartsWith("\\"))
                        ClipedDestpath = ClipedDestpath.TrimStart('\\');
                    if (LeftSourcePath.EndsWith("\\"))
                        strNewPath = LeftSourcePath + ClipedDestpath;
                    else
                        strNewPath = LeftSourcePath + "\\" + ClipedDestpath;
                    strNewPath = BInstance.ValidateFilePath(strNewPath);

                    // A path that resolves outside LeftSourcePath, for example through ..
                    // segments, is marked true in skipFileListH2V and sets bIliigalFolder. It is
                    // never created here, and ShowLegayOverridePopup leaves it out of the download
                    // list.
                    if (!IsWithinLeftSourcePath(strNewPath))
                    {
                        if (!skipFileListH2V.ContainsKey(strPath))
                        {
                            skipFileListH2V.Add(strPath, true);
                        }
                        BInstance.UpdateMultipleTransferLogsUI(strPath + " skipped transfer to local computer");
                        RPCFTLog.WriteLogFile("Skip the particular File : " + strNewPath);
                        bIliigalFolder = true;
                        continue;
                    }

                    string strNewPathEncode = strNewPath;
                    bool IsSpecialCharacter = false;
                    // When BInstance.IsSpecialCharacter reports a match, the length limit is
                    // tested on the URL-encoded form. That form counts a space as one character
                    // (+) but a character such as é as six (%c3%a9), so such names reach the limit
                    // sooner.
                    if (BInstance.IsSpecialCharacter(strNewPath, ref IsSpecialCharacter))
                    {
                        strNewPathEncode = System.Web.HttpUtility.UrlEncode(strNewPath);
                    }
                    // Any path whose tested length is 248 or more is marked true in
                    // skipFileListH2V, logged and left out, whether it is a file or a folder.
                    if (strNewPathEncode.Length >= 248)
                    {
                        skipFileListH2V[strPath] = true;
                        BInstance.UpdateProgress("Skip the File " + ClipedDestpath, channelnumber);
                        BInstance.UpdateMultipleTransferLogsUI(strPath + " skipped transfer to local computer due to long path");
                        RPCFTLog.WriteLogFile("Skip the particular File : " + strNewPath);
                        bIliigalFolder = true;
                        continue;
                    }
                    if (!strNewPath.EndsWith("\\"))
                    {
                        // A local file counts as identical when its length equals the host size
                        // and its last write time, formatted MM/dd/yyyy HH:mm:ss in the invariant
                        // culture, equals the trimmed host timestamp. Its size then goes into
                        // TotalSizeToSkipH2V and its key into skipFileListH2V with false, counted
                        // once per key. A file that differs is flagged in ExistingItemDictionary,
                        // so ShowLegayOverridePopup asks before overwriting it.
                        if (System.IO.File.Exists(strNewPath))
                        {
                            FileInfo fileInfo = new FileInfo(strNewPath);
                            long filesize = fileInfo.Length;
                            string fileTimeStamp = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            if ((filesize == size) && (strlmd.Trim() == fileTimeStamp.Trim()))
                            {
                                if (!skipFileListH2V.Keys.Contains(strPath))
                                {
                                    TotalSizeToSkipH2V = TotalSizeToSkipH2V + filesize;
                                    skipFileListH2V.Add(strPath, false);
                                }
                            }
                            else
                            {
                                ExistingItemDictionary[strPath] = true;
                                if (!FileSizeArray.ContainsKey(strPath))
                                    FileSizeArray.Add(strPath, size);
                            }
                        }
                        else
                        {
                            if (!FileSizeArray.ContainsKey(strPath))
                                FileSizeArray.Add(strPath, size);
                        }
                    }
                    else
                    {
                        // Folders, marked by a trailing backslash, are created now and counted in
                        // nFolders whether or not they already existed.
                        if (strNewPathEncode.Length <= 248)
                        {
                            FileInfo fileInfo = new FileInfo(strNewPath);
                            if (!fileInfo.Exists)
                            {
                                Directory.CreateDirectory(fileInfo.FullName);
                            }
                            nFolders++;
                        }
                        else
                        {
                            BInstance.UpdateProgress("Skip the Folder  " + ClipedDestpath, channelnumber);
                            BInstance.UpdateMultipleTransferLogsUI(strPath + " skipped transfer to local computer due to long path");
                            RPCFTLog.WriteLogFile("Skip the particular Folder : " + strNewPath);
                            bIliigalFolder = true;
                        }
                    }
                    // An empty host file that is missing locally is created here with the host
                    // timestamp and counted in nFiles, so no data has to be streamed for it. A
                    // failure here is only logged.
                    if (size == 0)
                    {
                        if (!strPath.EndsWith("\\"))
                        {
                            try
                            {
                                if (!System.IO.File.Exists(strNewPath))
                                {
                                    FileInfo fi = new FileInfo(strNewPath);
                                    if (!fi.Exists)
                                    {
                                        Directory.CreateDirectory(fi.Directory.FullName);
                                    }
                                    using (File.Create(strNewPath)) { };

                                    try
                                    {
                                        // Parses the host timestamp as month/day/year
                                        // hour:minute:second. The '/' split gives month, day and
                                        // the rest; whitespace splits the rest into year and time;
                                        // ':' splits the time. Any mismatch throws, and the catch
                                        // falls back to Convert.ToDateTime in the current culture.
                                        // If that also throws, the outer catch logs it.
                                        string[] a = strlmd.Split('/');
                                        string[] b = a[2].Split(null);
                                        string[] c = b[1].Split(':');

                                        DateTime datetime = new DateTime(Convert.ToInt32(b[0]), Convert.ToInt32(a[0]), Convert.ToInt32(a[1]), Convert.ToInt32(c[0]), Convert.ToInt32(c[1]), Convert.ToInt32(c[2]));
                                        File.SetLastWriteTime(strNewPath, datetime);
                                    }
                                    catch (Exception)
                                    {
                                        File.SetLastWriteTime(strNewPath, Convert.ToDateTime(strlmd));
                                    }
                                    nFiles++;
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCFTLog.WriteLogFile("failed to create empty file for path: " + strNewPath + ", exception: " + ex.ToString());
                            }
                        }
                    }
                }
            }
            else
            {
                if (recivedData == -5)
                {
                    RPCFTLog.WriteLogFile("ReceiveEnumeratedItemListFromHost stopped , recieved -5");
                    return false;
                }
                return true;
            }
            // Reached only after the loop. It records whether any item was skipped so that
            // SendAndWaitForH2VAck can report that one or more files did not transfer.
            App.H2VSkippedFilesDic[itansferindex] = bIliigalFolder;
            return bret;
        }

        /// <summary>
        /// Reads the host's int64 total, subtracts TotalSizeToSkipH2V, and compares the result with
        /// BInstance.GetDriveFreeSpace. For example, a 500 MB total with 200 MB of identical local
        /// files needs 300 MB free. Returns false only when free space is smaller, after showing a
        /// message box on the UI thread. Any exception in the check is logged and treated as enough
        /// space.
        /// </summary>
        private bool GetH2VTotalTransferSize(int con1, bool bUDPtransfer)
        {
            byte[] b_response_ack = new byte[8];
            SocketCommunication.GetInstance.Receive(ref b_response_ack, 8, 0, con1, bUDPtransfer);
            if (b_response_ack != null)
            {
                TotalBackupSetSize = BitConverter.ToInt64(b_response_ack, 0);
                TotalBackupSetSize = TotalBackupSetSize - TotalSizeToSkipH2V;
                RPCFTLog.WriteLogFile("Total size recieved from host: " + TotalBackupSetSize.ToString() + "  Skipped: " + TotalSizeToSkipH2V.ToString());
                // Check if disk is capable of storing data
                try
                {
                    // Takes the first path segment as the drive name, so E:\dst gives E:. For a
                    // path starting with two backslashes, those are trimmed and the first name
                    // after them is used.
                    string DriveName = LeftSourcePath.Replace('/', '\\').TrimStart('\\').Split('\\')[0];
                    long viewerDiskSpace = BInstance.GetDriveFreeSpace(DriveName, LeftSourcePath);
                    if (viewerDiskSpace < TotalBackupSetSize)
                    {
                        RPCFTLog.WriteLogFile("Total size recieved from host: " + TotalBackupSetSize.ToString() + "Disk Free Space : "+viewerDiskSpace.ToString());
                        BInstance.Dispatcher.Invoke(DispatcherPriority.Normal,
                        new MethodInvoker(delegate ()
                        {
                            CommonUtilityFunctions.ShowMsgBox(BInstance, ObbeZa.Properties.strings.Message_LowdiskspaceindestinationmachineFreeupspaceandtryagain, 1, "RemotePC");
                        }));

                        return false;
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("E @ GetH2VTotalTransferSize FreeSpace Check : " + ex.ToString());
                }
            }
            return true;
        }
    }
}

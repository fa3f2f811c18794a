/*
 * Turns a host download selection into local work. The selected host paths go to the host as a
 * JSON array, and the host answers with its enumerated items. Each item's host path is mapped
 * under the local destination folder. Items outside that folder or with too long a path are marked
 * as failed skips, and folders are created at once. Identical files are marked as plain skips, and
 * existing files that differ wait on the user's override answer. What remains lands in
 * H2VFileList, and skip lists, sizes, counters and the remembered override answer are shared with
 * the owning FileTransferH2V.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace ObbeZa
{
    partial class FileTransferH2V
    {
        /// <summary>
        /// The JSON enumeration of a download: sends the selected host paths, reads the host's
        /// items and does locally what the legacy receive and override popup do, leaving in
        /// H2VFileList the files to download.
        /// </summary>
        private sealed class H2VEnum
        {
            /// <summary>
            /// Measured on the URL-encoded form when the path has special characters, so a path of
            /// 248 or more characters is skipped; 247 still passes.
            /// </summary>
            private const int MaxLocalPathLength = 248;

            /// <summary>
            /// The local destination root; each host path, cut below rightPath, is appended to it.
            /// </summary>
            private readonly string leftPath;
            /// <summary>
            /// The host-side prefix: as many leading characters as it has are cut off each host
            /// path before mapping.
            /// </summary>
            private readonly string rightPath;
            private readonly int itansferindex;
            private readonly int con;
            private readonly bool bUDPtransfer;
            private readonly FileTransferMainUI BInstance;
            private readonly FileTransferH2V owner;

            public List<TransferFileDetails> H2VFileList { get; private set; }

            public H2VEnum(string leftpath, string rightpath, int itansferindex, int con, bool bUDPtransfer, FileTransferMainUI BInstance, FileTransferH2V owner)
            {
                leftPath = leftpath;
                rightPath = rightpath;
                this.itansferindex = itansferindex;
                this.con = con;
                this.bUDPtransfer = bUDPtransfer;
                this.BInstance = BInstance;
                this.owner = owner;
                H2VFileList = new List<TransferFileDetails>();
            }

            /// <summary>Sends the selected host paths as a JSON array of strings; on a stop, -5 in place of the text.</summary>
            public bool H2VSendSelectedList(List<string> selectedPaths)
            {
                // A stop before sending skips the send and falls through to the -5 reply below.
                if (!App.GetH2VStop(itansferindex))
                {
                    // A null selection is sent as an empty JSON array.
                    string json = JsonConvert.SerializeObject(selectedPaths ?? new List<string>());
                    RPCFTLog.WriteLogFile(con + " -> H2V selected list : " + json);
                    if (CommonEnum.GetInstance.SendJsonDataChunkWise(json, itansferindex, con, bUDPtransfer, true))
                    {
                        return true;
                    }
                }
                // Reached both on a stop and when the chunked send fails, so the host gets -5 in
                // either case.
                RPCFTLog.WriteLogFile(con + " -> H2V selected list not sent, transfer stopped");
                SocketCommunication.GetInstance.SendIntValue(-5, con, bUDPtransfer);
                return false;
            }

            /// <summary>
            /// Reads the host's items (List of TransferFileDetails) and sorts them: folders and empty
            /// files are made here, files outside the destination or with too long a path are
            /// skipped, same files are left, differing ones are overwritten only if the user agrees.
            /// The host's total size follows on the wire and is read by the caller. A stop ends the
            /// sorting with nothing to download, still returning true so that the caller reads
            /// that total before DoDownload sees the stop.
            /// </summary>
            public bool ReceiveEnumeratedItemJsonListFromHost()
            {
                // Reset first, so every early return leaves nothing to download.
                H2VFileList = new List<TransferFileDetails>();
                string json = string.Empty;
                List<TransferFileDetails> hostItems = null;
                // When the chunked read fails, hostItems stays null and the no-items branch below
                // decides the result.
                if (CommonEnum.GetInstance.ReadJsonDataChuckWise(ref json, itansferindex, con, bUDPtransfer))
                {
                    try
                    {
                        hostItems = JsonConvert.DeserializeObject<List<TransferFileDetails>>(json);
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ ReceiveEnumeratedItemJsonListFromHost : " + ex.ToString());
                        return false;
                    }
                }
                // Also reached when the host's JSON is the literal null.
                if (hostItems == null)
                {
                    RPCFTLog.WriteLogFile(con + " -> H2V enumeration : no items from host");
                    // With no items, the result is false only if the H2V stop flag is set.
                    return !App.GetH2VStop(itansferindex);
                }

                // The channel that the skip and override messages are shown on.
                int channelnumber = BInstance.GetChannelWithIndex(itansferindex);
                bool bIliigalFolder = false;
                // Only paths added to H2VFileList enter this set, so a repeated folder or skipped
                // path is handled again.
                HashSet<string> listed = new HashSet<string>();
                foreach (TransferFileDetails hostItem in hostItems)
                {
                    if (App.GetstopFT(itansferindex) || App.GetabortFT(itansferindex) || App.GetH2VStop(itansferindex))
                    {
                        RPCFTLog.WriteLogFile(con + " -> H2V enumeration stopped");
                        H2VFileList.Clear();
                        break;
                    }
                    if (hostItem == null || string.IsNullOrEmpty(hostItem.filepath))
                    {
                        continue;
                    }
                    string strPath = BInstance.WindowsPath(hostItem.filepath);
                    // A path ending in a backslash counts as a folder even if the host typed it as
                    // a plain file.
                    bool isFolder = hostItem.type != (int)SharedConstant.NodeType.PLAIN_FILE || strPath.EndsWith("\\");
                    if (listed.Contains(strPath))
                    {
                        continue;
                    }

                    // A host path shorter than rightPath gives null and is skipped below. Worked
                    // example: rightPath "C:\Data" and host path "C:\Data\a\b.txt" leave
                    // "\a\b.txt", trimmed to "a\b.txt"; with leftPath "D:\Down" that maps to
                    // "D:\Down\a\b.txt".
                    string clipped = strPath.Length >= rightPath.Length ? strPath.Substring(rightPath.Length).TrimStart(':').TrimStart('\\') : null;
                    string strNewPath = clipped == null ? null : owner.ValidateFilePath(leftPath.EndsWith("\\") ? leftPath + clipped : leftPath + "\\" + clipped);
                    // A path that cannot be mapped, or that maps outside the destination, is
                    // recorded as a failed skip.
                    if (strNewPath == null || !owner.IsWithinLeftSourcePath(strNewPath))
                    {
                        SkipItem(strPath, true);
                        BInstance.UpdateMultipleTransferLogsUI(strPath + " skipped transfer to local computer");
                        RPCFTLog.WriteLogFile("Skip the particular File : " + (strNewPath ?? strPath));
                        bIliigalFolder = true;
                        continue;
                    }

                    string strNewPathEncode = strNewPath;
                    bool IsSpecialCharacter = false;
                    if (BInstance.IsSpecialCharacter(strNewPath, ref IsSpecialCharacter))
                    {
                        // URL encoding lengthens the path: a space becomes "+", and each byte of a
                        // non-ASCII character becomes three characters such as "%c3".
                        strNewPathEncode = System.Web.HttpUtility.UrlEncode(strNewPath);
                    }
                    if (strNewPathEncode.Length >= MaxLocalPathLength)
                    {
                        SkipItem(strPath, true);
                        BInstance.UpdateProgress((isFolder ? "Skip the Folder  " : "Skip the File ") + clipped, channelnumber);
                        BInstance.UpdateMultipleTransferLogsUI(strPath + " skipped transfer to local computer due to long path");
                        RPCFTLog.WriteLogFile("Skip the particular " + (isFolder ? "Folder : " : "File : ") + strNewPath);
                        bIliigalFolder = true;
                        continue;
                    }

                    // Folders are created here and never enter H2VFileList. One that already
                    // exists is still counted; one that fails to be created is only logged.
                    if (isFolder)
                    {
                        try
                        {
                            if (!Directory.Exists(strNewPath))
                            {
                                Directory.CreateDirectory(strNewPath);
                            }
                            owner.nFolders++;
                        }
                        catch (Exception ex)
                        {
                            RPCFTLog.WriteLogFile("failed to create folder : " + strNewPath + ", exception: " + ex.ToString());
                        }
                        continue;
                    }

                    if (File.Exists(strNewPath))
                    {
                        FileInfo fileInfo = new FileInfo(strNewPath);
                        string fileTimeStamp = fileInfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                        // The timestamps are compared as text against the local time in this exact
                        // format, so a host value written any other way counts as a change and
                        // leads to the override question.
                        if (fileInfo.Length == hostItem.size && (hostItem.lmd ?? "").Trim() == fileTimeStamp)
                        {
                            // The size is added before SkipItem records the path, so a path met
                            // twice adds its bytes only once.
                            owner.TotalSizeToSkipH2V += owner.skipFileListH2V.ContainsKey(strPath) ? 0 : fileInfo.Length;
                            SkipItem(strPath, false);
                            continue;
                        }
                        // Recorded before asking, so these entries remain even when the user
                        // declines.
                        owner.ExistingItemDictionary[strPath] = true;
                        owner.FileSizeArray[strPath] = hostItem.size;
                        if (!AskOverride(strPath, channelnumber))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        owner.FileSizeArray[strPath] = hostItem.size;
                        // An empty file is created locally at once and is still listed for
                        // download below.
                        if (hostItem.size == 0)
                        {
                            CreateEmptyFile(strNewPath, hostItem.lmd);
                        }
                    }

                    listed.Add(strPath);
                    H2VFileList.Add(new TransferFileDetails { filepath = strPath, lmd = hostItem.lmd, size = hostItem.size, type = hostItem.type });
                }

                // True when anything was skipped as a failure (outside the destination or too
                // long), kept per transfer index.
                App.H2VSkippedFilesDic[itansferindex] = bIliigalFolder;
                RPCFTLog.WriteLogFile(con + " -> H2V enumeration : " + hostItems.Count + " items from host, " + H2VFileList.Count + " files to download");
                return true;
            }

            /// <summary>
            /// bFailed is true for paths that could not be placed and false for identical files;
            /// the first entry for a path wins.
            /// </summary>
            private void SkipItem(string strPath, bool bFailed)
            {
                if (!owner.skipFileListH2V.ContainsKey(strPath))
                {
                    owner.skipFileListH2V.Add(strPath, bFailed);
                }
            }

            // As ShowLegayOverridePopup: asked on the UI thread, "apply to all" repeats the answer.
            private bool AskOverride(string strPath, int channelnumber)
            {
                bool bOverride = true;
                // Once "apply to all" is checked, the stored answer is reused without asking.
                if (!owner.isRemAllChkdForOvrride)
                {
                    // Invoke blocks this thread until the user answers on the UI thread, and the
                    // dialog may set the shared "apply to all" flag through ref.
                    BInstance.Dispatcher.Invoke(DispatcherPriority.Normal,
                    new MethodInvoker(delegate ()
                    {
                        bOverride = CommonUtilityFunctions.ShowMsgBoxWithRemAll(null, strPath + " " + ObbeZa.Properties.strings.Message_existsinthisComputerDoyouwanttooverridetheexistingfile, ref owner.isRemAllChkdForOvrride, 3, "RemotePC");
                    }));
                    // Stored so that later files can reuse this answer after "apply to all".
                    owner.remDlgResultForOvrride = bOverride;
                }
                else
                {
                    bOverride = owner.remDlgResultForOvrride;
                }
                // Reflects the latest file's answer only.
                owner.bOverrideCancelled = !bOverride;
                if (!bOverride)
                {
                    BInstance.UpdateProgress(ObbeZa.Properties.strings.Text_Skipped + " : " + strPath, channelnumber);
                }
                return bOverride;
            }

            private void CreateEmptyFile(string strNewPath, string strlmd)
            {
                try
                {
                    // The parent folders are created first, since the empty file may sit in a
                    // folder that came later in the host's list or not at all.
                    Directory.CreateDirectory(Path.GetDirectoryName(strNewPath));
                    // The handle is closed at once so that SetLastWriteTime can open the file.
                    using (File.Create(strNewPath)) { }
                    DateTime lmd;
                    // The "M/d/yyyy H:m:s" pattern accepts one- or two-digit parts. Anything else
                    // falls back to the current culture's parsing, and if neither parses, the file
                    // keeps its creation time.
                    if (DateTime.TryParseExact(strlmd, "M/d/yyyy H:m:s", CultureInfo.InvariantCulture, DateTimeStyles.None, out lmd) || DateTime.TryParse(strlmd, out lmd))
                    {
                        File.SetLastWriteTime(strNewPath, lmd);
                    }
                    // Counted only when creation succeeded.
                    owner.nFiles++;
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("failed to create empty file for path: " + strNewPath + ", exception: " + ex.ToString());
                }
            }
        }
    }
}

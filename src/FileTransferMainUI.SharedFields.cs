/*
 * Holds static state shared by the file-transfer window: lock objects, icon and listing caches, a
 * close flag and a paging counter. Two members settle and update entries in MultipleFTList, the
 * observable list of transfers, by their TransferIndex. The lookup runs on the calling thread, and
 * the UI changes are queued on the dispatcher. The shell-icon structs below are laid out for Win32
 * calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Borgstrup.EditableTextBlock;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spire.Pdf;
using WebSocketSharp.Server;

namespace ObbeZa
{
    public partial class FileTransferMainUI : System.Windows.Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// These lock objects are static, so a single instance of each is shared by all windows of
        /// this type.
        /// </summary>
        public static readonly object _lockXMLObject = new object();
        /// <summary>
        /// Static icon caches keyed by string; plain Dictionary instances with no lock of their
        /// own.
        /// </summary>
        private static Dictionary<string, ImageSource> SpecialIconCollection = new Dictionary<string, ImageSource>();
        private static Dictionary<string, ImageSource> LocalSpecialIconCollection = new Dictionary<string, ImageSource>();
        private static Dictionary<string, string> LocaltoRemoteSpecialIconPathsMapping = new Dictionary<string, string>();
        /// <summary>
        /// Public and static, mapping a string key to a list of strings for any caller.
        /// </summary>
        public static Dictionary<string, List<string>> RightListingCache = new Dictionary<string, List<string>>();
        private static Dictionary<string, ImageSource> RemoteSpecialIconCollection = new Dictionary<string, ImageSource>();
        /// <summary>
        /// A public static path string that starts out empty.
        /// </summary>
        public static string CurentPath = string.Empty;

        #region streaming


        public static readonly object _lockObject_throttle = new object();
        private static object _lockReconnectionObject = new object();


        #endregion
        #region FT performance
        /// <summary>
        /// A public static flag that starts out false.
        /// </summary>
        public static bool bCloseFT = false;
        static readonly object _ResumeTransferDictLock = new object();
        #endregion

        #region Total Transfer file Size

        public static readonly object _lockObject_size = new object();

        #endregion

        #region total files count

        public static readonly object _lockObject_filecount = new object();

        #endregion

        #region send75 lock
        public static object _lockSend75Object = new object();
        public static object _lockLanSecondSendObject = new object();
        /// <summary>
        /// A single Random created once for the type and shared by all its users.
        /// </summary>
        private static System.Random rand9 = new System.Random();


        #endregion

        /// <summary>
        /// Runs on a worker thread: it sleeps, then settles one transfer's list entry. Only stopped
        /// transfers are removed here; completed and failed entries stay in the list and are
        /// updated, and a completed one is removed by RemoveCompletedItemFromListAfter30Secs.
        /// </summary>
        private void SettleCompletedItemInList(int itransferindex, bool bStopped)
        {
            // The setting is in seconds, so 5 gives a 5000 ms sleep; this blocks the worker
            // thread, not the UI.
            int timer = ToolPlatform.Instance.GetRemoveGuiCompletedTimerPeriod() * 1000;
            Thread.Sleep(timer);
            // The entry is found after the sleep, so an entry removed during the wait is skipped.
            ProgressBarViewModel currentpgv = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();

            if (currentpgv != null)
            {

                // The list and view model are bound to the UI, so the changes are queued on the
                // application dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (bStopped)
                    {

                        // A stopped entry is removed and taken off the job total, and the return
                        // skips the display path update below.
                        MultipleFTList.Remove(currentpgv);
                        RemovefromTotalNumberOfJobs(itransferindex);
                        return;
                    }
                    else
                    {
                        // Success sets status, full value and colour, adds to the completed count
                        // and pushes the final progress.
                        if (!currentpgv.IsError)
                        {
                            currentpgv.ProgressBarDisplayStatus = "Completed";
                            currentpgv.ProgressBarValue = 100;
                            currentpgv.ProgressBarDisplayColor = "#1F8AEE";
                            AddtoTotalNumberOfJobsCompleted(itransferindex);
                            PushProgressBarOnComplete(itransferindex);


                            // A successful entry schedules its removal from the list, after
                            // another 30 seconds, on a fresh STA thread.
                            Thread RemoveItemFromList = new Thread(() => RemoveCompletedItemFromListAfter30Secs(itransferindex));
                            RemoveItemFromList.SetApartmentState(ApartmentState.STA);
                            RemoveItemFromList.Start();
                        }
                        else
                        {
                            // A failed entry shows its error text at full value and counts as
                            // failed; it is not scheduled for removal.
                            currentpgv.ProgressBarDisplayStatus = currentpgv.DisplayError;
                            currentpgv.ProgressBarValue = 100;
                            AddtoTotalNumberOfJobsFailed(itransferindex);
                        }
                    }

                    // Runs for completed and failed entries, but not for stopped ones, which have
                    // already returned.
                    currentpgv.ProgressBarDisplayFilePath = currentpgv.DisplayName;

                }));


            }

        }




        public void UpdateMultipleTransferProgress(int itransferindex, string filepath, string DisplayString, long progress)

        {
            // Takes the first entry with this index; progress for an unknown index is ignored.
            var item = MultipleFTList.Where(x => x.TransferIndex == itransferindex).FirstOrDefault();
            if (item != null)
            {
                // Updates arrive only while the entry is marked as transferring; later ones are
                // dropped.
                if (item.IsTransferGoingOn)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Convert.ToInt32 throws OverflowException for a progress above
                        // int.MaxValue.
                        UpdateMultipleTransferProgressSetUI(itransferindex, filepath, DisplayString, Convert.ToInt32(progress));

                        UpdateMultipleTransferTimeLeft();



                    }));
                }
            }
        }

        public static readonly object FTLogAPICall_lockObject = new object();


        private static int currentPage = 0;

        /// <summary>
        /// Carries ping and server flags, a port and an IP string.
        /// </summary>
        public class LanRequestStruct
        {
            public bool ping;
            public bool server;
            public int port;
            public string IP;
        }

        private delegate void NoArgDelegate();

        /// <summary>
        /// Mirrors the Win32 SHFILEINFO layout, with fixed 260- and 80-character buffers for the
        /// display and type names.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Mirrors Win32 SHSTOCKICONINFO as Unicode; Win32 expects cbSize to hold the struct's size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysIconIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }
    }
}

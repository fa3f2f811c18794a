/*
 * Runs the file transfer window's lifecycle: startup, load, retry, stop, close and a locked resume
 * map. The constructor branches on App.ViewerModule. File transfer sets up named pipes, the local
 * listing and long-running helper threads, printing starts remote print, and the command line
 * utility prepares its own UI. The Loaded handler fills titles and labels and starts a thread
 * whose BackgroundWorker calls InitializeSocket. Stop methods set per-transfer flags in App
 * dictionaries and send StopAllFT over the LAN string socket or the web socket. Close methods
 * notify the peer, close sockets, abort transfer threads and end the process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using WebSocketSharp;
using System.Linq;
using System.Management;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using ObbeZa.Properties;
using System.Printing;
using Spire.Pdf;
using System.Xml.Linq;
using System.Windows.Shapes;
using System.Windows.Media.Converters;
using System.Web;
using System.Windows.Threading;
using Path = System.IO.Path;
using ListViewItem = System.Windows.Controls.ListViewItem;
using TextBox = System.Windows.Controls.TextBox;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window,
        INotifyPropertyChanged,
        IDropTarget
    {

        #region :: Variables,Objects ::

        public string allow_deny = "1";
        public string unicodesupport = "0";
        public string OwnerTopicID = string.Empty;
        private bool bFirstConnection = true;
        private List<int> ConnectedLanPorts = new List<int>();
        public string DynamicServerHostIPAdd = string.Empty;

        #region :: LEFT WINDOW ::

        public FolderItem LeftCurrentContextItem = new FolderItem();
        Dictionary<string, ImageSource> localIconCollection = new Dictionary<string, ImageSource>();
        public Dictionary<string, string> localDropDownDict = new Dictionary<string, string>();
        public ObservableCollection<FolderItem> localDropDownList = new ObservableCollection<FolderItem>();
        public ObservableCollection<FolderItem> _folderList = new ObservableCollection<FolderItem>();
        public ImageSource _leftComboBoxImage = new BitmapImage(new Uri(@"/Images/MultipleFT/local-computer.png",
            UriKind.Relative));
        public string _itemsCount = string.Empty;

        /// <summary>
        /// Kept as a stack, so the most recently pushed local path is the first one popped back.
        /// </summary>
        private Stack<string> PreviousLocalFolderPaths = new Stack<string>();
        private string sPreviousLocalQueuePath = string.Empty;

        #endregion

        #region :: RIGHT WINDOW ::
        Dictionary<string, ImageSource> RemoteIconCollection = new Dictionary<string, ImageSource>();
        public ObservableCollection<FolderItem> _RfolderList = new ObservableCollection<FolderItem>();
        public ImageSource _rightComboBoxImage = new BitmapImage(new Uri(@"/Images/MultipleFT/remote-computer.png",
            UriKind.Relative));
        public Dictionary<string, string> RemoteDropDownDict = new Dictionary<string, string>();
        public Dictionary<string, bool> RemoteDropDownDrivesDict = new Dictionary<string, bool>();
        public ObservableCollection<FolderItem> remoteDropDownList = new ObservableCollection<FolderItem>();
        public FolderItem RightCurrentContextItem = new FolderItem();

        private Stack<string> PreviousRemoteFolderPaths = new Stack<string>();
        private string sPreviousRemoteQueuePath = string.Empty;

        #endregion

        private string searchtext = string.Empty;
        private DebounceDispatcher debounceTimer = new DebounceDispatcher();
        private DebounceDispatcher debounceTimerTextReset = new DebounceDispatcher();

        private DispatcherTimer printTimer = new DispatcherTimer();

        private bool bIsChannel1Free = true;
        private bool bIsChannel2Free = true;
        private bool bIsChannel3Free = true;
        public string strUrl2 = string.Empty;
        /// <summary>
        /// These maps use int keys; the methods below pass the same kind of int transfer index to
        /// the Get/Set helpers and to the App stop and abort maps.
        /// </summary>
        public Dictionary<int, bool> Flag_NeedWebSockDic = new Dictionary<int, bool>();
        private Dictionary<int, bool> TotalNumberOfJobsDic = new Dictionary<int, bool>();
        private Dictionary<int, bool> TotalNumberOfJobsCompletedDic = new Dictionary<int, bool>();
        private Dictionary<int, bool> TotalNumberOfJobsFailedDic = new Dictionary<int, bool>();
        private Dictionary<int, ThrottleDispatcher> throttleDispatcherTimerForProgressSetUIUpdateDic = new Dictionary<int, ThrottleDispatcher>();
        public Dictionary<int, bool> ViewerToHostDic = new Dictionary<int, bool>();
        public Dictionary<int, bool> HostToViewerDic = new Dictionary<int, bool>();
        public Dictionary<int, bool> ViewerToHostDualDic = new Dictionary<int, bool>();
        public Dictionary<int, bool> HostToViewerDualDic = new Dictionary<int, bool>();
        /// <summary>
        /// UserClose and OnClose copy the keys of this map and of HostToViewerThreadDic, then abort
        /// each thread that is still alive.
        /// </summary>
        public Dictionary<int, Thread> ViewerTohostThreadDic = new Dictionary<int, Thread>();
        public Dictionary<int, Thread> HostToViewerThreadDic = new Dictionary<int, Thread>();
        public Dictionary<int, long> TotalBackupSetSizeDic = new Dictionary<int, long>();
        public Dictionary<int, long> CurrentBackedUpSizeDic = new Dictionary<int, long>();
        public Dictionary<int, long> TotalBackupFileCountDic = new Dictionary<int, long>();
        public Dictionary<int, long> CurrentBackupFileCountDic = new Dictionary<int, long>();
        public Dictionary<int, long> RemainingTimeDic = new Dictionary<int, long>();
        public string prevbackupPath = string.Empty;
        private string previousmsg = string.Empty;
        public int JALVERA_FT_V_OSTYPE = 1;
        private int m_iLeftListIndex = -1;
        private int m_iRightListIndex = -1;
        private string previouspath = string.Empty;
        private List<string> SystemDrivers = new List<string>();
        /// <summary>
        /// CloseExistingWebSockets empties this map through ClearViewerMainClassDic once both web
        /// sockets have been handled.
        /// </summary>
        public Dictionary<int, ViewerMainClass> ViewerMainClassDic = new Dictionary<int, ViewerMainClass>();
        /// <summary>
        /// The Tick handler stops this timer and clears ReconnectionMessage, so the message stays
        /// visible for one interval.
        /// </summary>
        private DispatcherTimer backupTimer = new DispatcherTimer();

        /// <summary>
        /// Reset to false in the constructor before any listing is populated.
        /// </summary>
        private bool _isFolderInRename { get; set; }
        private double previousleftColumnWidth { get; set; }
        private double previousRightColumnWidth { get; set; }

        #endregion

        #region :: Public methods ::

        
        /// <summary>
        /// Closes the two web sockets in order, webSock and then webSock2, and then clears the
        /// viewer map. Each close has its own try/catch, so a throw from the first socket never
        /// stops the second from closing or the map from being cleared.
        /// </summary>
        public void CloseExistingWebSockets()
        {
            try
            {
                // A null or disconnected socket is skipped, so calling this twice only closes each
                // connected socket once.
                if (webSock != null && webSock.isConnected)
                {
                    try
                    {
                        webSock.CloseConnection();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (webSock2 != null && webSock2.isConnected)
                {
                    try
                    {
                        webSock2.CloseConnection();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            ClearViewerMainClassDic();
        }

        #endregion

        #region :: Window Events ::

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread between the
        /// null check and the call cannot turn the call into a null dereference.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Replacing the collection raises PropertyChanged so bindings pick up the new instance.
        /// The constructor also sets MultipleFTListView.ItemsSource directly to whatever instance
        /// is held at that moment.
        /// </summary>
        public ObservableCollection<ProgressBarViewModel> MultipleFTList
        {
            get { return _multipleFTList; }
            set
            {
                _multipleFTList = value;
                NotifyPropertyChanged("MultipleFTList");
            }
        }
        ObservableCollection<ProgressBarViewModel> _multipleFTList = new ObservableCollection<ProgressBarViewModel>();


        public FileTransferMainUI()
        {
            try
            {
                InitializeComponent();
                // This setting is process-wide, so every later ServicePointManager-based
                // connection in the process may negotiate TLS 1.0, 1.1 or 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Only one of the three module branches runs. The Helpdesk branding and the
                // foreground step after the chain run for every module.
                if (App.ViewerModule == ModuleType.FileTransfer)
                {
                    RPCFTLog.WriteLogFile("File Transfer :: Start");
                    StateChanged += new EventHandler(MainWindowStateChangeRaised);
                    // The dots are stripped before parsing, so "1.2.3" becomes "123" and then the
                    // integer 123. A version with any non-digit left over makes Int32.Parse throw,
                    // and the outer catch then skips the rest of the constructor.
                    iJALVERAVersionNo = Int32.Parse(App.hostVersion.Replace(".", ""));
                    RPCFTLog.WriteLogFile("FT-Initiator : Host RemotePC Version No : " + iJALVERAVersionNo);

                    // Text longer than 41 characters is cut to its first 32 characters plus "...",
                    // and the full text moves to the tooltip. A 50-character message shows 35
                    // characters. Text of 41 characters or fewer is left as it is.
                    if (CancelConfirmation.Text.Length > 41)
                    {
                        CancelConfirmation.ToolTip = CancelConfirmation.Text;
                        CancelConfirmation.Text = CancelConfirmation.Text.Substring(0, 32) + "...";
                    }
                    else
                    {
                        CancelConfirmation.Text = CancelConfirmation.Text;
                    }

                    _isFolderInRename = false;

                    if (App.strProductname == "Helpdesk")
                    {
                        Title = Properties.strings.Title_FileTransfer + " - Helpdesk";
                    }

                    // Pipes are set up before the listing and the helper threads, and only for the
                    // connection types the method checks.
                    CreatePipeWithCoreViewer();

                    // The same image is used for both combo boxes.
                    LocalRemotePCImage = GetLocalAndRemotePCIcon();
                    this.LeftComboBoxImage = LocalRemotePCImage;
                    this.RightComboBoxImage = LocalRemotePCImage;

                    // SystemDrivers is filled before PopulateLocalListing runs.
                    SystemDrivers = GetSystemDrives();
                    PopulateLocalListing();

                    // Each of these background threads is started without IsBackground, so each
                    // one keeps the process alive until it returns. Shutdown therefore goes
                    // through Environment.Exit or Process.Kill.
                    // Index 0 is the main transfer slot. ExecuteWithDelay also treats index 0
                    // as the transfer that owns the LAN main socket and the window. 3, 5 and 7 are
                    // the channels whose rows' cancel buttons set their own stop events.
                    foreach (int channel in new[] { 0, 3, 5, 7 })
                    {
                        // Since C# 5 each foreach iteration has its own channel variable, so each
                        // lambda gets 0, 3, 5 or 7 and not the last value.
                        Thread abortThread = new Thread(() => StopFileTransferEvent(channel));
                        // SetApartmentState only works before Start, which is why every helper
                        // thread here is configured first.
                        abortThread.SetApartmentState(ApartmentState.STA);
                        abortThread.Start();
                    }

                    // These two readers are started after the four stop-event threads and, like
                    // them, are never joined here.
                    Thread readThread = new Thread(ReadTransferMessages);
                    readThread.SetApartmentState(ApartmentState.STA);
                    readThread.Start();

                    Thread waitReadThread = new Thread(ReadTransferWaitMessages);
                    waitReadThread.SetApartmentState(ApartmentState.STA);
                    waitReadThread.Start();

                    // The list view is bound to the collection instance held at this point.
                    MultipleFTListView.ItemsSource = MultipleFTList;
                }
                else if (App.ViewerModule == ModuleType.Printer)
                {
                    // The printer path hides the chrome grid and starts remote printing. It
                    // creates no pipes, threads or listing.
                    Title = "RemotePC";
                    RPCFTLog.WriteLogFile("Remote printing FT");
                    ChromeWindowGrid.Visibility = Visibility.Hidden;
                    StartRemotePrint();
                }

                else if (App.ViewerModule == ModuleType.CommandLine)
                {
                    RPCFTLog.WriteLogFile("Command Line Utility Viewer :: Start");
                    // Parsed the same way as in the file transfer branch, with the same exposure
                    // to a FormatException.
                    iJALVERAVersionNo = Int32.Parse(App.hostVersion.Replace(".", ""));
                    RPCFTLog.WriteLogFile("Command Line-Initiator : Host RemotePC Version No : " + iJALVERAVersionNo);
                   UpdateCommandLineUIOnStart();
                }

                #region Change Icon Logo and screen logo as Helpdesk

                // Branding failures have their own try, so a missing image is logged without
                // skipping the foreground step.
                if (App.strProductname == "Helpdesk")
                {
                    try
                    {
                        RemotePrintLogo.Source = new BitmapImage(new Uri(@"/Images/Helpdesk/Helpdesk-logo.png",
                            UriKind.Relative));

                        // The window icon is built from the embedded resource stream, not from a
                        // URI-bound BitmapImage.
                        this.Icon = BitmapFrame.Create(System.Windows.Application
                            .GetResourceStream(new Uri("/Images/Helpdesk/Helpdesk-logo.png", UriKind.RelativeOrAbsolute))
                            .Stream);

                        RemoteComputer.Source = new BitmapImage(new Uri(@"/Images/MultipleFT/remote-computer-HD.png",
                            UriKind.Relative));

                        FTHeaderLogo.Source = new BitmapImage(new Uri(@"/Images/MultipleFT/FTHeaderhelpdeskLogo.png",
                            UriKind.Relative));

                        // The Helpdesk header logo is forced to 18 by 18.
                        FTHeaderLogo.Width = 18;
                        FTHeaderLogo.Height = 18;
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile(ex.ToString());
                    }

                }

                #endregion Change Icon Logo and screen logo as Helpdesk
                try
                {
                    // Skipped when App.connType is 5. A failure here is logged under its own
                    // message and does not reach the outer catch.
                    if (App.connType != 5)
                    {
                        IntPtr thisPtr = Process.GetCurrentProcess().MainWindowHandle;
                        FileTransferMainUI.SetForegroundWindow(thisPtr);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("E @ SetForegroundWindow : " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                // A throw at any earlier step lands here. The window object still exists, but
                // every step after the failing one is skipped.
                RPCFTLog.WriteLogFile("E @ FileTransferMainUI : " + ex.ToString());
            }
        }

        /// <summary>
        /// Pipes are created only for connection types 1 and 2. The pipe name depends on the
        /// product name, and a product name other than "Helpdesk" or "JALVERA" leaves PipeName
        /// unassigned before Start is called. This method only logs failures; it never rethrows
        /// them.
        /// </summary>
        private void CreatePipeWithCoreViewer()
        {
            try
            {
                if (App.connType == (int)ConnectionType.JALVERAPrivateLan || App.connType == (int)ConnectionType.JALVERAPrivateDirect)
                {
                    //Server Pipe
                    this.ServerPipe = new NamedPipeServer(this);
                    if (App.strProductname == "Helpdesk")
                    {
                        this.ServerPipe.PipeName = @"\\.\pipe\RPCHDFTViewerServerPipe";
                    }
                    else if (App.strProductname == "JALVERA")
                    {
                        this.ServerPipe.PipeName = @"\\.\pipe\ObbeZaServerPipe";
                    }
                    this.ServerPipe.Start();

                    //Client Pipe
                    this.ClientPipe = new NamedPipeClient();
                    if (App.strProductname == "Helpdesk")
                    {
                        this.ClientPipe.PipeName = @"\\.\pipe\RPCHDFTViewerClientPipe";
                    }
                    else if (App.strProductname == "JALVERA")
                    {
                        this.ClientPipe.PipeName = @"\\.\pipe\ObbeZaClientPipe";
                    }

                    this.ClientPipe.Start();

                    RPCFTLog.WriteLogFile("Pipes Created");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CreateMutex : " + ex.ToString());
            }
        }

        /// <summary>
        /// Printer mode does nothing on load. File transfer fills the UI and checks
        /// multiple-transfer support, and both file transfer and command line start the socket
        /// launcher thread.
        /// </summary>
        private void ObbeZa_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.ViewerModule == ModuleType.FileTransfer
                    || App.ViewerModule == ModuleType.CommandLine)
                {
                    if (App.ViewerModule == ModuleType.FileTransfer)
                    {
                        PopulateUIOnLoad();

                        // App.bSupportMultipleFT is assigned before CheckForMultipleFTGrid runs,
                        // so the grid check sees the current version result.
                        App.bSupportMultipleFT = VersionCheckForMultipleTransferSupport();
                        CheckForMultipleFTGrid();

                        // Old logs are cleared on a separate thread, and only when
                        // TestingLogEnable is set.
                        if (App.TestingLogEnable)
                        {
                            Thread oldFTLogClearThread = new Thread(ClearOlderFTLogs);
                            oldFTLogClearThread.SetApartmentState(ApartmentState.STA);
                            oldFTLogClearThread.Start();
                        }
                    }

                    // LaunchUI takes an object parameter, so this is a ParameterizedThreadStart,
                    // and Start() with no argument passes null.
                    Thread initializeUI = new Thread(LaunchUI);
                    initializeUI.SetApartmentState(ApartmentState.STA);
                    initializeUI.Start();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ObbeZa_Loaded : " + ex.ToString());
            }
        }

        /// <summary>
        /// Sets the window title from the localized resource, while the header text is built with a
        /// literal "File transfer: " prefix.
        /// </summary>
        private void PopulateUIOnLoad()
        {
            try
            {
                Title = Properties.strings.Title_FileTransfer + " : " + App.hostdesc;

                try
                {
                    // An empty viewer description falls back to the machine name. The inner try
                    // lets the labels below still update if that lookup throws.
                    if (string.IsNullOrEmpty(App.Viewerdesc))
                    {
                        App.Viewerdesc = System.Environment.MachineName;
                    }
                }
                catch (Exception)
                {
                }

                FileTransferTitle.Text = "File transfer: " + App.hostdesc;
                LocalComputerName.Text = App.Viewerdesc;
                RemoteComputerName.Text = App.hostdesc;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PopulateUIOnLoad : " + ex.ToString());
            }
        }

        /// <summary>
        /// This thread only hands work to a BackgroundWorker and then ends. DoWork runs
        /// InitializeSocket on a thread-pool thread.
        /// </summary>
        private void LaunchUI(object obj)
        {
            try
            {
                RPCFTLog.WriteLogFile("Launching InitializeSocketThread");
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += worker_DoWork;
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in Launching UI : " + ex.ToString());
            }
        }

        /// <summary>
        /// Exceptions from InitializeSocket are caught and logged here. No RunWorkerCompleted
        /// handler is attached, so nothing else hears of a failure.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                InitializeSocket();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in worker_DoWork : " + ex.ToString());
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, yielding a matching parent before its
        /// descendants and siblings in child-index order. For a Grid holding a Border that holds a
        /// TextBox, FindVisualChildren&lt;TextBox&gt;(grid) passes through the Border and yields
        /// the TextBox. A null root yields nothing. Each step calls VisualTreeHelper, so the
        /// enumeration has to run on the element's UI thread.
        /// </summary>
        public IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    // The is T test is already false for null, so a null child is never yielded.
                    // The recursion below then yields nothing for it.
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        #endregion

        #region :: Web Socket ::

        /// <summary>
        /// The two checks are independent, so a suite launch on a private direct connection runs
        /// both the general flow and StartConnection.
        /// </summary>
        public void StartSuiteReconnection()
        {
            try
            {
                if (App.suiteLaunch)
                {
                    RPCFTLog.WriteLogFile("SuiteReconnect: true");
                    App.SuiteReconnect = true;
                    RPCFTLog.WriteLogFile("initializeGeneralFlow 2");
                    this.InitializeGeneralFlow(reconection: true);
                }

                // connType is switched to the suite direct type before StartConnection, so the
                // reconnection runs under the suite type.
                if (App.connType == (int)ConnectionType.JALVERAPrivateDirect)
                {
                    App.connType = (int)ConnectionType.JALVERASuiteDirect;
                    RPCFTLog.WriteLogFile("StartConnection 1");
                    this.StartConnection(isReconnection: true);
                }

                // Reached only when neither call throws. Otherwise the catch logs and
                // SuiteReconnectionThread keeps its value.
                SuiteReconnectionThread = null;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ StartSuiteReconnection : " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns false to mean "wait and try again" and true to mean "give up". Each false return
        /// blocks the calling thread for 5 seconds. Starting from 0, the count goes to 100 over 100
        /// false returns, and the 101st call aborts. A transfer can wait about 500 seconds before
        /// it is abandoned.
        /// </summary>
        private bool ExecuteWithDelay(ref bool Retry, ref int nRetryCount, int itansferindex)
        {
            if (nRetryCount < 100)
            {
                nRetryCount = nRetryCount + 1;
                Retry = true;

                // For index 0 the LAN main socket is closed before every wait, so the next attempt
                // reconnects it.
                if (itansferindex == 0)
                {
                    CloseLanMainSocketIfRunning();
                }

                Thread.Sleep(5000);
                return false;
            }
            else
            {
                Retry = false;
                // The indexer adds the key if absent, marking this index as aborted either way.
                App.abortFTDic[itansferindex] = true;
                if (itansferindex == 0)
                {

                    CloseLanMainSocketIfRunning();

                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                    RPCFTLog.WriteLogFile("File transfer aborted due to network disconnection");
                    UpdateProgress(Properties.strings.Error_UnabletotransferfileTryagain, 0);
                    // Giving up on index 0 ends the process through OnClose. Any other index is
                    // only logged, and the window stays open.
                    OnClose();
                }
                else
                {
                    RPCFTLog.WriteLogFile("File transfer aborted @ ExecuteWithDelay : " + itansferindex);
                }
                return true;
            }
        }

        #endregion

        #region :: Events ::

        private void backupTimer_Tick(object sender, EventArgs e)
        {
            // One tick clears the message; the timer is started again by the next click.
            backupTimer.Stop();
            ReconnectionMessage.Text = string.Empty;
        }

        #endregion

        #region :: Close ::

        /// <summary>
        /// Sets the host-to-viewer stop flag if that direction is active, otherwise the
        /// viewer-to-host flag. If neither is active, no flag is set, but the panels below are
        /// still re-enabled.
        /// </summary>
        private void StopFileTransfer(int itansferindex)
        {
            if (GetHostToViewer(itansferindex))
            {
                App.H2VStopDic[itansferindex] = true;
            }
            else if (GetViewerToHost(itansferindex))
            {
                App.stopFTDic[itansferindex] = true;
            }

            // Dispatcher.Invoke is synchronous, so a background caller waits until the UI thread
            // has re-enabled the controls. A caller already on the UI thread runs the delegate
            // directly.
            this.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                (System.Windows.Forms.MethodInvoker)
                delegate()
                {
                    LeftTopPanel.IsHitTestVisible = true;
                    RightTopPanel.IsHitTestVisible = true;
                    LocalRefresh.IsHitTestVisible = true;
                    RemoteRefresh.IsHitTestVisible = true;
                    RightFolderListing.IsHitTestVisible = true;
                    LeftFolderListing.IsHitTestVisible = true;
                }
            );
        }


        /// <summary>
        /// Acts only when neither stop flag is already set for this index. A repeat request gets a
        /// 100 ms wait cursor instead. It touches controls without the Dispatcher, so it must be
        /// called on the UI thread.
        /// </summary>
        private void StopFileTransferProgressbar(int itansferindex)
        {
            if (!(App.GetstopFT(itansferindex)) && !(App.GetH2VStop(itansferindex)))
            {
                try
                {
                    LeftTopPanel.IsHitTestVisible = true;
                    RightTopPanel.IsHitTestVisible = true;
                    LocalRefresh.IsHitTestVisible = true;
                    RemoteRefresh.IsHitTestVisible = true;
                    RightFolderListing.IsHitTestVisible = true;
                    LeftFolderListing.IsHitTestVisible = true;

                    RPCFTLog.WriteLogFile("FileTransfer aborted by user");

                    if (GetHostToViewer(itansferindex))
                    {
                        if (App.connType == (int)ConnectionType.JALVERAPrivateLan || App.connType == (int)ConnectionType.JALVERASuiteLan) //LAN
                        {
                            if (LANStringSocket != null && LANStringSocket.Connected)
                            {
                                // In this branch the flag is set only when the LAN socket is
                                // connected, and the 100 ms pause comes between setting it and
                                // sending the stop.
                                App.H2VStopDic[itansferindex] = true;

                                Thread.Sleep(100);

                                byte[] message = new byte[1];
                                // On LAN the stop is one raw byte holding the enum value. The web
                                // socket path sends the same number as decimal text.
                                message[0] = (byte)FTStringMsgType.StopAllFT;
                                LANStringSocket.Send(message, 1, SocketFlags.None);
                                RPCFTLog.WriteLogFile("LAN: H2V FileTransfer aborted by user");

                            }
                        }
                        else if (App.connType == (int)ConnectionType.JALVERAPrivateDirect || App.connType == (int)ConnectionType.JALVERASuiteDirect) //WEB
                        {
                            if (webSock != null && webSock.isConnected)
                            {
                                App.H2VStopDic[itansferindex] = true;

                                Thread.Sleep(100);

                                webSock.SendData(((int)FTStringMsgType.StopAllFT).ToString());
                                RPCFTLog.WriteLogFile("WS: H2V FileTransfer aborted by user");
                            }
                            // Logged whenever the web branch is taken, even if nothing was sent.
                            RPCFTLog.WriteLogFile("websock connection");
                        }
                    }
                    else if (GetViewerToHost(itansferindex))
                    {

                        RPCFTLog.WriteLogFile("V2H FileTransfer aborted by user");
                        // In the viewer-to-host branch the flag is set before any connection
                        // check, so the local side stops even if no stop message can be sent.
                        App.stopFTDic[itansferindex] = true;

                        Thread.Sleep(100);
                        if (App.connType == (int)ConnectionType.JALVERAPrivateLan || App.connType == (int)ConnectionType.JALVERASuiteLan) //LAN
                        {
                            if (LANStringSocket != null && LANStringSocket.Connected)
                            {
                                byte[] message = new byte[1];
                                message[0] = (byte)FTStringMsgType.StopAllFT;
                                LANStringSocket.Send(message, 1, SocketFlags.None);
                                RPCFTLog.WriteLogFile("LAN: V2H FileTransfer aborted by user");

                            }
                        }
                        else if (App.connType == (int)ConnectionType.JALVERAPrivateDirect || App.connType == (int)ConnectionType.JALVERASuiteDirect) //WEB
                        {
                            if (webSock != null && webSock.isConnected)
                            {
                                webSock.SendData(((int)FTStringMsgType.StopAllFT).ToString());
                                RPCFTLog.WriteLogFile("WS: V2H FileTransfer aborted by user");
                            }
                        }

                    }
                    else
                    {
                        // Neither direction is active for this index, so nothing is flagged or
                        // sent.
                        RPCFTLog.WriteLogFile("UNKNOWN Stop.");
                    }

                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception in Stop_Click " + ex.ToString());
                }
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Wait;
                System.Threading.Thread.Sleep(100);
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        #endregion
        #region Cancel from Overlay

        /// <summary>
        /// Teardown order: a one-byte 47 message to the peer, a 100 ms pause, the pipe notice, then
        /// the close flag, LAN socket, web socket, suite LAN thread and transfer threads. The send
        /// and the pipe write each swallow their own errors. A throw later jumps to the log and
        /// skips the remaining steps.
        /// </summary>
        public void UserClose(bool exit = true)
        {
            try
            {
                RPCFTLog.WriteLogFile("UserClose Send 47");
                byte[] message = new byte[1];
                message[0] = 47;

                try
                {
                    SocketCommunication.GetInstance.Send(message, 1, 0, false);
                    Thread.Sleep(100);
                }
                catch (Exception) { }

                try
                {
                    if (!App.suiteLaunch && ClientPipe != null)
                    {
                        ClientPipe.WriteMessage("106|FT Closed");
                    }
                }
                catch (Exception) { }

                bCloseFT = true;
                CloseLanMainSocketIfRunning();

                if (webSock != null)
                {
                    webSock.CloseConnection();
                }

                AbortSuiteFTLanThread();

                // The keys are copied into a new list first, so changes to the dictionary during
                // the loop cannot invalidate the enumeration.
                foreach (int key in new List<int>(ViewerTohostThreadDic.Keys))
                {
                    Thread V2H = GetViewerTohostThread(key);
                    if (V2H != null && V2H.IsAlive)
                    {
                        V2H.Abort();
                    }
                }

                foreach (int key in new List<int>(HostToViewerThreadDic.Keys))
                {
                    Thread H2V = GetHostToViewerThread(key);
                    if (H2V != null && H2V.IsAlive)
                    {
                        H2V.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UserClose : " + ex.ToString());
            }

            RPCFTLog.WriteLogFile("End User Closing : " + exit);

            // Environment.Exit ends the process even though the constructor's helper threads are
            // foreground threads. With exit false the method returns and the window stays up.
            if (exit)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Unless the close comes from the host-to-viewer side, a one-byte 37 message goes to the
        /// peer first, with send errors ignored. Both paths then end in OnClose.
        /// </summary>
        public void CloseFTWindow(bool bH2VClose = false)
        {
            if (!bH2VClose)
            {
                byte[] message = new byte[1];
                message[0] = 37;

                try
                {
                    SocketCommunication.GetInstance.Send(message, message.Length, 0, false);
                }
                catch (Exception)
                {
                }
            }

            OnClose();
        }

        /// <summary>
        /// Runs the same teardown as UserClose without the one-byte 47 notice, and always ends the
        /// process. If a teardown step throws, the catch shuts down and kills the process itself,
        /// so the final Invoke is never reached.
        /// </summary>
        public void OnClose()
        {
            try
            {
                // The pipe notice is skipped for suite launches.
                if (!App.suiteLaunch)
                {
                    ClientPipe.WriteMessage("106|FT Closed");
                }

                bCloseFT = true;
                CloseLanMainSocketIfRunning();

                if (webSock != null)
                {
                    webSock.CloseConnection();
                }

                AbortSuiteFTLanThread();

                foreach (int key in new List<int>(ViewerTohostThreadDic.Keys))
                {
                    Thread V2H = GetViewerTohostThread(key);
                    if (V2H != null && V2H.IsAlive)
                    {
                        V2H.Abort();
                    }
                }

                foreach (int key in new List<int>(HostToViewerThreadDic.Keys))
                {
                    Thread H2V = GetHostToViewerThread(key);
                    if (H2V != null && H2V.IsAlive)
                    {
                        H2V.Abort();
                    }
                }
            }
            catch (Exception) {
                this.Dispatcher.Invoke(
                 DispatcherPriority.Normal,
                 (System.Windows.Forms.MethodInvoker)
                 delegate ()
                 {
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                 }
            );
            }
            // Shutdown is requested on the UI thread and the process is killed right after,
            // without waiting for any shutdown work. A background caller blocks in Invoke until
            // this happens.
            this.Dispatcher.Invoke(
                 DispatcherPriority.Normal,
                 (System.Windows.Forms.MethodInvoker)
                 delegate ()
                 {
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                 }
            );
        }

        #endregion

        /// <summary>
        /// Queues an empty delegate at ApplicationIdle priority on the object's dispatcher.
        /// BeginInvoke returns at once, so the caller does not wait for the queue to drain.
        /// </summary>
        public static void Refresh(DependencyObject obj)
        {
            obj.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                (FileTransferMainUI.NoArgDelegate)
                delegate ()
                {
                }
            );
        }

        #region Resume Transfer Dictionary 

        /// <summary>
        /// Reads and writes go through GetResumeTransfer and SetResumeTransfer, which hold
        /// _ResumeTransferDictLock.
        /// </summary>
        public Dictionary<int, bool> ResumeTransferDic = new Dictionary<int, bool>();

        /// <summary>
        /// A missing index reads as false. This read takes the same lock as SetResumeTransfer.
        /// </summary>
        public bool GetResumeTransfer(int index)
        {
            lock (_ResumeTransferDictLock)
            {
                // The && stops before the indexer when the key is absent, so no
                // KeyNotFoundException can occur.
                return ResumeTransferDic.ContainsKey(index) && ResumeTransferDic[index];
            }
        }

        /// <summary>
        /// Overwrites any existing value for the index. Set(2, true) followed by Set(2, false)
        /// leaves one entry, false.
        /// </summary>
        public void SetResumeTransfer(int index, bool value)
        {
            // Remove and Add happen under one lock, so a concurrent GetResumeTransfer never sees
            // the key missing between the two steps.
            lock (_ResumeTransferDictLock)
            {
                if (ResumeTransferDic.ContainsKey(index))
                {
                    ResumeTransferDic.Remove(index);
                }
                ResumeTransferDic.Add(index, value);
            }
        }
        #endregion
    }
}

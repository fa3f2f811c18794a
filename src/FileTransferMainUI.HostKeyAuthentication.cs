/*
 * Runs the viewer side of the connection handshake over the shared SocketCommunication channel. It
 * has two exchanges: a protocol exchange (command byte 223, then a 4-byte version) and a
 * personal-key exchange (command byte 222, then a length-prefixed UTF-8 key). The host answers
 * each with a 4-byte code. Authentication drives both, calling HostKeyAuthentication first unless
 * reconnecting, then the protocol exchange in the FileTransfer module;
 * AuthenticationForViewerLaunch runs the protocol exchange alone. Each exchange is a fixed order
 * of sends followed by a receive, which the host must mirror, and most prompts, message boxes and
 * shutdowns are run through the window's Dispatcher with Invoke. Results land in shared App state
 * (AuthFailed, ISHostMAC, hostkey, CheckForInsufficientSpace), while a remembered key goes to an
 * INI file, the host description XML and, for one product name, a codec JSON.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using ObbeZa.Properties;
using WebSocketClient;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using IDropTarget = GongSolutions.Wpf.DragDrop.IDropTarget;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MessageBox = System.Windows.MessageBox;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using Thread = System.Threading.Thread;
using Timer = System.Threading.Timer;

namespace ObbeZa
{
    /// <summary>
    /// Kinds of connection the window can be in; the lanConnectionType field below starts at LAN.
    /// </summary>
    public enum LanConnectionType
    {
        LAN,
        TCP,
        VPN,
        none,
        server,
        dynamicserver,
        dynamicclient
    }

    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        #region local variables

        /// <summary>
        /// Remote user's answer to a connection request; true lets HostKeyAuthentication succeed,
        /// false ends the process.
        /// </summary>
        private bool IsAllowedUser;

        private Thread ReceiveCommandLineDataThread;
        FileSystemWatcher LocalWatcher;

        public bool IsHostLogOffState = false;

        private JALVERAWebSocketClient newWebSockBroker = null;

        Thread tlogoff = null;

        public bool IsLanConnectionFailedSwitchtoTCP = false;
        bool IsFirstConnectionShiftToSuiteFT;
        bool IsViewerFTReconnection = false;
        int proxyretrycount;

        Socket LANMainSocket;
        internal Socket LANServerSocket;
        public Socket LANStringSocket;
        public Socket LANDualSocket;

        Thread SuiteFTLanThread;
        Thread MainChannelStringThread;
        Thread LanSockDummyThread;
        public bool IsLanConnSuccess = false;
        public bool LANFailed = false;
        public bool WSFailed = false;
        public LanConnectionType lanConnectionType = LanConnectionType.LAN;

        // To retrieve Icons and Images
        private const uint SHGFI_ICON = 0x100;

        // get large icon
        private const uint SHGFI_LARGEICON = 0x0;

        // get 16x16 small icons
        private const uint SHGFI_SMALLICON = 0x1;

        // //This is what we use to get the folder icon since we will always be using it.
        private const uint SHSIID_FOLDER = 0x3;

        //Desktop (empty document) icon
        private const uint SIID_DESKTOPPC = 0x5E;

        /// <summary>
        /// Flags for SHGetStockIconInfo: SHGSI_ICON asks for an icon handle, and the large (0) or
        /// small (1) flag picks its size; combine them with a bitwise OR.
        /// </summary>
        private const uint SHGSI_ICON = 0x000000100;
        private const uint SHGSI_LARGEICON = 0x000000000;
        private const uint SHGSI_SMALLICON = 0x000000001;

        public ImageSource LocalRemotePCImage;

        bool bLocalHeaderChangeFromListing = false;
        public bool LeftEdit = false;
        bool ignoreEnter = false;
        bool anyWhereClick = false;

        public bool IsRemoteLoadedFirstTime = false;
        /// <summary>
        /// The remote listing keeps files and folders in two separate observable collections;
        /// ObservableCollection raises change notifications, so any WPF view bound to them updates
        /// when items are added or removed.
        /// </summary>
        private ObservableCollection<FolderItem> RFilesList = new ObservableCollection<FolderItem>();
        private ObservableCollection<FolderItem> RFoldersList = new ObservableCollection<FolderItem>();
        bool bRemoteHeaderChangeFromListing = false;
        public bool RightEdit = false;
        bool rightRemoteRename = false;
        string RemotefolderNewName = string.Empty;
        bool IsRightClickOnheader = false;

        public bool waitBeforeClose;

        private RPCUDPSocket udpsocket;
        private RPCUDPSocket udpsocket2;

        private Thread SendUDPLocalPairInfoThread;
        private Thread ConnectUDPThread;
        private Thread ConnectUDPThread2;
        private Thread UDPDummyThread;
        private Thread UDPDummyThread2;
        private Thread CheckUDPHostResponseThread;

        private bool bRecievedUDPResposnseFromHost = false;
        private int updconnectionretry;
        private int updsecondconnectionretry;

        public JALVERAWebSocketClient webSock;
        public JALVERAWebSocketClient webSock2;
        public bool Flag_NeedWebSock2 = false;
        public bool IsWSConnSuccess = false;

        Timer timerws;
        Thread WebSockDummyThread;
        Thread WebSockDummyThread2;
        public int count;

        public bool IsStartSession = false;
        Thread UpdateSessionStartTimeThread;
        Thread UpdateSessionTimeToWebThread;

        public bool bSessionSwitchedToUDP = false;
        private bool SessionEndUpdated = false;

        public bool IsFolderAndFileInEditMode = false;
        bool IsManualKeyBoardFocus;
        bool IsRenameCallMultipletime=false;
        public bool IsCtlPressed = false;

        public Thread SuiteReconnectionThread;

        public NamedPipeServer ServerPipe;
        public NamedPipeClient ClientPipe;

        public long TotalSizeToSkipH2V;
        public bool Connectionestablished;

        #region WIN32 Methods

        /// <summary>
        /// Win32 GetDiskFreeSpaceEx fills the three byte counts for the volume holding
        /// lpDirectoryName and returns nonzero on success; the first count is what the calling user
        /// may use and can be below the total free bytes when quotas apply.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetDiskFreeSpaceEx(string lpDirectoryName,
                                                    ref long lpFreeBytesAvailable,
                                                    ref long lpTotalNumberOfBytes,
                                                    ref long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Converts a 32-bit value from host to network (big-endian) byte order; on little-endian
        /// Windows this reverses the four bytes, so 1 becomes 0x01000000. The length prefixes sent
        /// in this file use BitConverter's machine order instead.
        /// </summary>
        [DllImport("ws2_32.dll")]
        private static extern Int32 htonl(Int32 hostLong);

        /// <summary>
        /// FindFirstFileW returns a search handle, or INVALID_HANDLE_VALUE (-1) on failure, with
        /// SetLastError so Marshal.GetLastWin32Error reports why; call FindNextFile until it
        /// returns false, then release the handle with FindClose.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW", SetLastError = true)]
        public static extern IntPtr FindFirstFileW(String lpFileName, out WIN32_FIND_DATAW lpFindFileData);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindNextFile")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData);

        [DllImport("kernel32.dll", EntryPoint = "FindClose")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern Boolean FindClose(IntPtr hFindFile);

        /// <summary>
        /// Fills psii with the stock icon chosen by siid, such as SHSIID_FOLDER or SIID_DESKTOPPC
        /// above, and returns an HRESULT (0 on success). The struct's size field has to be set
        /// before the call, and an icon handle asked for with SHGSI_ICON has to be freed with
        /// DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = false)]
        public static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// With SHGFI_ICON plus SHGFI_LARGEICON or SHGFI_SMALLICON, this puts an icon handle for
        /// pszPath into psfi; the caller owns that handle and releases it with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        /// <summary>
        /// DocumentProperties reads or edits a printer's DEVMODE: with null buffers and fMode 0 it
        /// returns the size needed, and with buffers it copies settings in or out. GlobalLock,
        /// GlobalUnlock and GlobalFree below pin, unpin and release a global memory block.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPStr)] string pDeviceName, IntPtr
          pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDefaultPrinter(String printerName);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        #endregion

        bool m_bIsDragSingle = false;

        private int TransferIndex;

        private bool bIsFTStuckPopupOpen;

        public static bool isInsideSpecialFolder;

        #endregion

        #region  Main Methods

        /// <summary>
        /// Sends command byte 223 and protocol value 1, then reads a 4-byte value from the host. A
        /// 0 means the host rejects the protocol: AuthFailed is set, the user is told, and the
        /// process is shut down and killed. A 2 flags the host as Mac, and any other value, such as
        /// 3, counts as a match and returns true. Integers travel in BitConverter's machine byte
        /// order, so a 2 arrives as 02 00 00 00 on little-endian Windows.
        /// </summary>
        bool AuthenticationForViewerLaunch()
        {
            bool ReturnValue = true;

            //Send FT Viewer command type as 223
            byte[] methodtype = new byte[1];
            methodtype[0] = 223;
            SocketCommunication.GetInstance.Send(methodtype, 1, 0, false);
            // This local shadows the iJALVERAVersionNo field, so the value sent is 1.
            int iJALVERAVersionNo = 1;
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iJALVERAVersionNo), 4, 0, false);
            RPCFTLog.WriteLogFile("FT-Initiator : Protocol Value [" + iJALVERAVersionNo + "]");

            //Receive protocol from Host
            var versionnumberarray = new byte[4];
            SocketCommunication.GetInstance.Receive(ref versionnumberarray, 4, 0, 0, false);
            int JALVERAVersionNo = BitConverter.ToInt32(versionnumberarray, 0);

            RPCFTLog.WriteLogFile("FT-Initiator : AuthenticationForViewerLaunch : Host Protocol Value : " +
                                  JALVERAVersionNo.ToString());
             if (JALVERAVersionNo == 0)
            {
                App.AuthFailed = true;
                RPCFTLog.WriteLogFile("Protocol Mismatch");
                // This message box is shown on the calling thread, not inside the Dispatcher call
                // as in Authentication.
                System.Windows.MessageBox.Show(global::ObbeZa.Properties.strings.Message_AnerroroccurredTryagain);
                // Dispatcher.Invoke runs the delegate synchronously on the UI thread; Kill follows
                // Shutdown so the process ends even if other foreground threads are still running.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker) delegate
                {
                    Application.Current.Shutdown();
                    Process.GetCurrentProcess().Kill();
                });
                ReturnValue = false;
            }
            else
            {
                if (JALVERAVersionNo == 2)
                {
                    App.ISHostMAC = true;
                    RPCFTLog.WriteLogFile("MAC Host");
                }
                RPCFTLog.WriteLogFile("FT-Initiator : Protocol Matched");
            }
            return ReturnValue;
        }

        private int iJALVERAVersionNo = 4;
        public int JALVERA_FT_H_OSTYPE;

        /// <summary>
        /// With reconnection true, the personal-key step is skipped and only the protocol exchange
        /// runs. Outside the FileTransfer module the protocol exchange is skipped, so a
        /// reconnection there returns true without touching the socket. After the key step,
        /// ReturnValue is only lowered to false, so a failed key step stays false even when the
        /// protocol then matches.
        /// </summary>
        bool Authentication(bool reconnection = false)
        {
            bool ReturnValue = true;
            if (!reconnection)
            {
                if (App.ViewerModule == ModuleType.FileTransfer)
                {
                    UpdateMultipleTransferLogsUI("Authenticating");
                }

                // Passes true as the fallback result, which HostKeyAuthentication returns
                // unchanged if no reply code settles the loop.
                ReturnValue = HostKeyAuthentication(ReturnValue);

                if (App.ViewerModule == ModuleType.FileTransfer)
                {
                    if (ReturnValue)
                    {
                        UpdateMultipleTransferLogsUI("Authenticated");
                    }
                    else
                    {
                        UpdateMultipleTransferLogsUI("Authenication failed");
                    }
                }
            }
            


            

            // This is the same 223 exchange as AuthenticationForViewerLaunch, but it runs after
            // the key exchange on the same stream, so the host sees the key frames first and then
            // 223.
            if (App.ViewerModule == ModuleType.FileTransfer)
            {
                //Send FT Viewer command type as 223
                byte[] methodtype = new byte[1];
                methodtype[0] = 223;
                SocketCommunication.GetInstance.Send(methodtype, 1, 0, false);
                int iJALVERAVersionNo = 1;
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(iJALVERAVersionNo), 4, 0, false);
                RPCFTLog.WriteLogFile("FT-Initiator : Authentication : Viewer Protocol Value [" + iJALVERAVersionNo + "]");

                //Receive protocol from Host
                var versionnumberarray = new byte[4];
                SocketCommunication.GetInstance.Receive(ref versionnumberarray, 4, 0, 0, false);
                int JALVERAVersionNo = BitConverter.ToInt32(versionnumberarray, 0);


                RPCFTLog.WriteLogFile("FT-Initiator : Authentication : Host Protocol Value : " + JALVERAVersionNo.ToString());

                if (JALVERAVersionNo == 0)
                {
                    App.AuthFailed = true;
                    RPCFTLog.WriteLogFile("Protocol Mismatch");
                    // The error box is raised inside the UI-thread call with this window passed
                    // in, and Shutdown runs only after it returns.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                    {
                        CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_AnerroroccurredTryagain, 1, "CalvaBex");
                        Application.Current.Shutdown();
                        Process.GetCurrentProcess().Kill();
                    });
                    ReturnValue = false;
                }
                else
                {
                    // Values 2 and 4 both mark the host as Mac, but only 2 also turns off the
                    // insufficient-space check; a 4 leaves CheckForInsufficientSpace as it was.
                    // Any other nonzero value, such as 1 or 3, is accepted with no flag changed.
                    if (JALVERAVersionNo == 2 || JALVERAVersionNo == 4)
                    {
                        if(JALVERAVersionNo == 2)
                        App.CheckForInsufficientSpace = false;

                        App.ISHostMAC = true;
                        RPCFTLog.WriteLogFile("MAC Host");
                    }

                    RPCFTLog.WriteLogFile("FT-Initiator : Protocol Matched");
                }
            }
            return ReturnValue;
        }

        /// <summary>
        /// Sends the personal key with command byte 222 and acts on the host's 4-byte reply, for up
        /// to totalAttempts tries. Newer hosts reply 0 for a match and 1 for a wrong key with a
        /// message; older hosts swap those two codes and get one try. A match or an allowed
        /// connection request breaks out with true. A block, a refusal, a wrong key on the final
        /// try, wrong OS credentials or a user cancel ends the process. If no reply is recognised,
        /// the loop runs out and returns returnValue as passed in.
        /// </summary>
        private bool HostKeyAuthentication(bool returnValue)
        {
            // Settings file read for ispkdefault and RememberKey and written with the per-host
            // FTOSCred Valid flag; reads take (key, section) and writes take (key, value,
            // section), with App.hostMacID as the section name.
            IniFile objIni = new IniFile("JALVERASettings.ini");
            // The dotted version is compared part by part with 4.4.9 (MAC_AUTH), so "4.5.0" and
            // "10.0" are above it and "4.4.9" is not.
            string sHostVersion = App.hostVersion.Trim();
            // 450 is the fallback when the version text can't be parsed, which puts the host on
            // the newer-host path below.
            int iHostVersion = 450;
            int MAC_AUTH = 449;
            int State = 0;

            // A null hostMacID makes Trim throw here; that is only logged, and the version check
            // below still runs.
            try
            {
                if (!string.IsNullOrEmpty(App.hostMacID.Trim()))
                {
                    if (App.hostMacID.Contains(":"))
                        MAC_AUTH = 449;
                }
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Couldn't check if mac before auth");
            }

            try
            {
                // Empty or malformed text such as "" or "abc" makes the Version constructor throw,
                // and iHostVersion stays at 450.
                iHostVersion = new Version(sHostVersion) > new Version("4.4.9") ? MAC_AUTH + 1 : MAC_AUTH;
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Couldn't get host version. Assuming latest host...");
            }


            // Set through ref by EnterHostKey when the user dismisses the key prompt; it is
            // checked before anything is sent for that try.
            bool cancel = false;
            int totalAttempts = 3;
            // Reply codes for a newer host; BLOCK, CANCEL_MSG, PK_WRONG and OS_WRONG keep these
            // values for every host, while PK_MATCHED and PK_WRONG_MSG may be swapped below.
            int PK_MATCHED = 0;
            int PK_WRONG_MSG = 1;
            int PK_WRONG = 2;
            int OS_WRONG = 3;
            int BLOCK = 4;
            int CANCEL_MSG = 5;


            // Older host (iHostVersion 449): one try, and replies 0 and 1 swap meaning, so 1 means
            // the key matched and 0 means it was wrong.
            if (iHostVersion < (MAC_AUTH + 1))
            {
                totalAttempts = 1;
                PK_MATCHED = 1;
                PK_WRONG_MSG = 0;
            }

            // OS type "4" restores the newer-host codes and three tries whatever the version; a
            // 4.4.9 host of type "4" still gets three tries, with 0 meaning matched.
            if (App.hostOsType == "4")
            {
                totalAttempts = 3;
                PK_MATCHED = 0;
                PK_WRONG_MSG = 1;
            }


            // Try 0 reuses the stored key without asking when the host is newer or of OS type "6"
            // or "4"; every later try, and try 0 on other older hosts, asks the user. A newer host
            // gets one silent try then two prompts, while an older host of type "6" gets one
            // silent try and no prompt.
            for (int i = 0; i < totalAttempts; i++)
            {
                if ((iHostVersion > MAC_AUTH || App.hostOsType == "6" || App.hostOsType =="4") && i == 0)
                {
                    if (string.IsNullOrEmpty(App.hostkey))
                    {
                        // The default key is the first four characters of the username, or all of
                        // a shorter username.
                        App.hostkey = App.username.Substring(0, Math.Min(4, App.username.Length));
                    }
                    else
                    {
                        // A stored key of "0000" is replaced by the username default only when
                        // this host's ispkdefault setting reads "true"; otherwise "0000" is sent
                        // as it is.
                        if (App.hostkey == "0000")
                        {
                            if (objIni.Read("ispkdefault",App.hostMacID) == "true")
                            {
                                App.hostkey = App.username.Substring(0, Math.Min(4, App.username.Length));
                            }
                        }
                    }
                }
                else
                {
                    // State holds the previous reply: 1, after PK_WRONG_MSG, puts the invalid-key
                    // text in the prompt, while 0 and 2 show an empty message.
                    if (State == 1)
                    {
                        // Invoke is synchronous, so App.hostkey and cancel hold the prompt's
                        // result before the cancel check below runs.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                        {
                            App.hostkey = EnterHostKey(App.hostdesc, global::ObbeZa.Properties.strings.Error_EntervalidPersonalKey, ref cancel);
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)delegate
                        {
                            App.hostkey = EnterHostKey(App.hostdesc, "", ref cancel);
                        });
                    }
                }

                if (!cancel)
                {

                    // Marks this host's OS credentials as valid before each try; only an OS_WRONG
                    // reply rewrites the flag to 1.
                    objIni.Write("FTOSCred Valid", "0", App.hostMacID);
                    //Send Hostkey
                    byte[] methodtype = new byte[1];
                    methodtype[0] = 222;

                    // Copy of the key taken before the Base64 step below.
                    string Hostkey = App.hostkey;

                    SocketCommunication.GetInstance.Send(methodtype, 1, 0, false);

                    
                    // When VersionCheckForUnicodeSupport returns 0 or more and the key has special
                    // characters, App.hostkey is replaced by its Base64 form, and that form goes
                    // on the wire.
                    if (VersionCheckForUnicodeSupport() >= 0)
                    {
                        if (IsSpecialCharacterForPK(App.hostkey))
                        {
                            App.hostkey = ConvertToBase64(App.hostkey);
                        }
                    }

                    // Frame: the command byte already sent, then a 4-byte length in BitConverter's
                    // machine order, then the UTF-8 bytes. The length counts bytes, not
                    // characters, so a four-letter ASCII key sends 4, but each letter such as é
                    // counts 2.
                    var hostkeyarray = Encoding.UTF8.GetBytes(App.hostkey);
                    //Send the length of string
                    int lengthhostkey = hostkeyarray.Length;
                    var hostkeylengtharray = BitConverter.GetBytes(lengthhostkey);
                    SocketCommunication.GetInstance.Send(hostkeylengtharray, 4, 0, false);
                    //Send the string of host key
                    SocketCommunication.GetInstance.Send(hostkeyarray, lengthhostkey, 0, false);

                    //Receive acknowledgement from host
                    var hostKeyReplyArray = new byte[4];
                    // Reads the host's 4-byte reply code; the branches below compare it against
                    // the code variables set above, not fixed literals, which is what makes the
                    // older-host swap work.
                    SocketCommunication.GetInstance.Receive(ref hostKeyReplyArray, 4, 0, 0, false);
                    int hostKeyReply = BitConverter.ToInt32(hostKeyReplyArray, 0);
                    RPCFTLog.WriteLogFile("PK ACk : " + hostKeyReply);
                    // A block clears the stored key in the host description XML and, for one
                    // product name, in the codec JSON, then ends the process.
                    if (hostKeyReply == BLOCK)
                    {
                        AddToHostDescriptionXML(App.decodedhostdesc, "");//Clearing Personal Key in XML if it pk correct and host give block respose.
                        if (App.strProductname == "JALVERA")
                        {
                            UpdateHostKeyAtCodecJson(App.hostMacID, string.Empty);
                        }
                        UpdateMultipleTransferLogsUI(global::ObbeZa.Properties.strings.Message_RemoteconnectiontothiscomputerisblockedforthiscontactorIPaddress);
                        this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                (System.Windows.Forms.MethodInvoker)delegate
                                                {
                                                    CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_RemoteconnectiontothiscomputerisblockedforthiscontactorIPaddress, 1, "CalvaBex");
                                                    Application.Current.Shutdown();
                                                    Process.GetCurrentProcess().Kill();
                                                });
                    }
                    else if (hostKeyReply == CANCEL_MSG)
                    {

                        // The host is asking its user to allow the connection, so the connecting
                        // grid is swapped for the request grid while commandforallowdeny waits for
                        // the answer.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                             (System.Windows.Forms.MethodInvoker)delegate
                                             {
                                                 ConnectingGrid.Visibility = Visibility.Collapsed;
                                                 ConnectingGridRequest.Visibility = Visibility.Visible;
                                             });

                        UpdateMultipleTransferLogsUI("Waiting for the remote user to respond to the connection request");

                        // IsAllowedUser is read right after this returns, so the answer has to be
                        // in it by then.
                        commandforallowdeny();

                        if (IsAllowedUser)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                 (System.Windows.Forms.MethodInvoker)delegate
                                                 {
                                                     ConnectingGridRequest.Visibility = Visibility.Collapsed;
                                                 });

                            // An allowed request counts as success without any key match.
                            returnValue = true;
                            break;
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("The remote user has refused the connection");
                            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                (System.Windows.Forms.MethodInvoker)delegate
                                                {
                                                    ConnectingGridRequest.Visibility = Visibility.Collapsed;
                                                    CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_Connectionfailedheremoteuserhasrefusedtheconnection, 1, "CalvaBex");
                                                    Application.Current.Shutdown();
                                                    Process.GetCurrentProcess().Kill();
                                                });
                        }


                    }
                    else if (hostKeyReply == PK_WRONG_MSG)
                    {
                        // State 1 makes the next prompt show the invalid-key text.
                        State = 1;
                        // On the last attempt, a wrong key ends the session, also on the single
                        // attempt of an older host.
                        if (i == (totalAttempts - 1))
                        {
                            AddToHostDescriptionXML(App.decodedhostdesc, "");//Clearing Personal Key in XML if it pk wrong 
                            if (App.strProductname == "JALVERA")
                            {
                                UpdateHostKeyAtCodecJson(App.hostMacID, string.Empty);
                            }

                            //Send exit message
                            byte[] methodtype2 = new byte[1];
                            methodtype2[0] = 222;
                            SocketCommunication.GetInstance.Send(methodtype2, 1, 0, false);

                            // "EXIT" goes in the same 222 length-prefixed frame as a key (length
                            // 4), so the host reads it where it would expect the next key.
                            string message2 = "EXIT";
                            var imessagearray2 = Encoding.UTF8.GetBytes(message2);

                            //Send the length of string
                            int LengthSizeOfMessage2 = imessagearray2.Length;
                            var SizeOfMessage2 = BitConverter.GetBytes(LengthSizeOfMessage2);
                            SocketCommunication.GetInstance.Send(SizeOfMessage2, 4, 0, false);

                            //Send the string
                            SocketCommunication.GetInstance.Send(imessagearray2, LengthSizeOfMessage2, 0, false);

                            App.AuthFailed = true;
                            RPCFTLog.WriteLogFile("HostKey Mismatch");
                            UpdateMultipleTransferLogsUI("Enter a valid personal key/Personal key provided is invalid");
                            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                    (System.Windows.Forms.MethodInvoker)delegate
                                                    {

                                                        CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_InvalidPersonalKey, 0, "CalvaBex");
                                                        Application.Current.Shutdown();
                                                        Process.GetCurrentProcess().Kill();
                                                    });
                            returnValue = false;
                        }
                    }
                    else if (hostKeyReply == PK_MATCHED)
                    {
                        // State resets to 0; the key is remembered only when no OS username and
                        // password are set and the RememberKey setting is "1".
                        State = 0;
                        if (string.IsNullOrEmpty(App.hostOSUser) && string.IsNullOrEmpty(App.hostOSPass))
                            RPCFTLog.WriteLogFile("Credentials Matched");
                        else
                            RPCFTLog.WriteLogFile("HostKey Matched");

                        if (string.IsNullOrEmpty(App.hostOSUser) && string.IsNullOrEmpty(App.hostOSPass))
                        {
                            if (objIni.Read("RememberKey", "Advanced Settings") == "1")
                            {
                                // Hostkey, not App.hostkey, is stored, so a key sent in Base64 is
                                // remembered in its original form.
                                AddToHostDescriptionXML(App.decodedhostdesc, Hostkey);//Adding Personal Key to XML if it pk is correct.
                                if (App.strProductname == "JALVERA")
                                {
                                    UpdateHostKeyAtCodecJson(App.hostMacID, Hostkey);
                                }
                            }
                            }

                        returnValue = true;
                        break;
                    }
                    else if (hostKeyReply == PK_WRONG)
                    {
                        // State 2 differs from PK_WRONG_MSG in that the next prompt opens with no
                        // error text; on the final try the key is cleared, EXIT is sent and the
                        // process ends as for PK_WRONG_MSG.
                        State = 2;

                        if (i == (totalAttempts - 1))
                        {
                            AddToHostDescriptionXML(App.decodedhostdesc, "");//Clearing Personal Key in XML if it pk wrong 
                            if (App.strProductname == "JALVERA")
                            {
                                UpdateHostKeyAtCodecJson(App.hostMacID, string.Empty);
                            }



                            //Send exit message
                            byte[] methodtype2 = new byte[1];
                            methodtype2[0] = 222;
                            SocketCommunication.GetInstance.Send(methodtype2, 1, 0, false);

                            string message2 = "EXIT";
                            var imessagearray2 = Encoding.UTF8.GetBytes(message2);

                            //Send the length of string
                            int LengthSizeOfMessage2 = imessagearray2.Length;
                            var SizeOfMessage2 = BitConverter.GetBytes(LengthSizeOfMessage2);
                            SocketCommunication.GetInstance.Send(SizeOfMessage2, 4, 0, false);

                            //Send the string
                            SocketCommunication.GetInstance.Send(imessagearray2, LengthSizeOfMessage2, 0, false);

                            App.AuthFailed = true;
                            RPCFTLog.WriteLogFile("HostKey Mismatch");
                            UpdateMultipleTransferLogsUI("Enter a valid personal key/Personal key provided is invalid");
                            this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                    (System.Windows.Forms.MethodInvoker)delegate
                                                    {

                                                        CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_InvalidPersonalKey, 0, "CalvaBex");
                                                        Application.Current.Shutdown();
                                                        Process.GetCurrentProcess().Kill();
                                                    });
                            returnValue = false;
                        }
                    }
                    else if (hostKeyReply == OS_WRONG)
                    {
                        // Wrong OS credentials end the session on any try, not only the last, and
                        // the per-host FTOSCred Valid flag is rewritten from 0 to 1.
                        objIni.Write("FTOSCred Valid", "1", App.hostMacID);
                        AddToHostDescriptionXML(App.decodedhostdesc, "");//Clearing Personal Key in XML if it pk wrong 
                        if (App.strProductname == "JALVERA")
                        {
                            UpdateHostKeyAtCodecJson(App.hostMacID, string.Empty);
                        }


                        //Send exit message
                        byte[] methodtype2 = new byte[1];
                        methodtype2[0] = 222;
                        SocketCommunication.GetInstance.Send(methodtype2, 1, 0, false);

                        string message2 = "EXIT";
                        var imessagearray2 = Encoding.UTF8.GetBytes(message2);

                        //Send the length of string
                        int LengthSizeOfMessage2 = imessagearray2.Length;
                        var SizeOfMessage2 = BitConverter.GetBytes(LengthSizeOfMessage2);
                        SocketCommunication.GetInstance.Send(SizeOfMessage2, 4, 0, false);

                        //Send the string
                        SocketCommunication.GetInstance.Send(imessagearray2, LengthSizeOfMessage2, 0, false);

                        App.AuthFailed = true;
                        RPCFTLog.WriteLogFile("OSCred Mismatch");
                        UpdateMultipleTransferLogsUI("Enter a valid username or password/ Username or password is invalid");
                        this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                (System.Windows.Forms.MethodInvoker)delegate
                                                {

                                                    CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Message_Invalidusernameorpassword, 1, "CalvaBex");
                                                    Application.Current.Shutdown();
                                                    Process.GetCurrentProcess().Kill();
                                                });
                        returnValue = false;
                    }
                    else
                    {
                        // An unrecognised reply changes nothing and moves on to the next try;
                        // after the final one the loop ends and the incoming returnValue is
                        // returned, which is true when called from Authentication.
                        RPCFTLog.WriteLogFile("Unknown acknowledgement for Personal Key autentication");
                    }
                   
                }
                else
                {
                    // The host still gets the EXIT frame on a user cancel, though no key was sent
                    // on this try; then the process ends.
                    App.AuthFailed = true;
                    RPCFTLog.WriteLogFile("User cancelled");
                    //Send exit message
                    byte[] methodtype2 = new byte[1];
                    methodtype2[0] = 222;
                    SocketCommunication.GetInstance.Send(methodtype2, 1, 0, false);

                    string message2 = "EXIT";
                    var imessagearray2 = Encoding.UTF8.GetBytes(message2);

                    //Send the length of string
                    int LengthSizeOfMessage2 = imessagearray2.Length;
                    var SizeOfMessage2 = BitConverter.GetBytes(LengthSizeOfMessage2);
                    SocketCommunication.GetInstance.Send(SizeOfMessage2, 4, 0, false);

                    //Send the string
                    SocketCommunication.GetInstance.Send(imessagearray2, LengthSizeOfMessage2, 0, false);

                    this.Dispatcher.Invoke(DispatcherPriority.Normal,
                                           (System.Windows.Forms.MethodInvoker)delegate
                                           {
                                               Application.Current.Shutdown();
                                               Process.GetCurrentProcess().Kill();
                                           });
                    returnValue = false;
                    break;
                }
            }
            return returnValue;
        }

        
        #endregion
    }
}

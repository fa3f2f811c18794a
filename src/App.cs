/*
 * Holds the program's launch values, session state and transfer flags as static fields that the
 * rest of the window reads and writes, and starts the WPF window. Main first parses the positional
 * command-line arguments into the launch fields, then runs FileTransferMainUI, so the window finds
 * them filled. Flags live in concurrent dictionaries keyed by an int: transfer flags by transfer
 * index, UDP and socket flags by connection number. The Get wrappers return a default for keys
 * never written. ClearAllValuesFromDicAfterTransfer drops a finished transfer's flags, and
 * UpdateSocketFreeDic marks a connection's sockets free again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace ObbeZa
{
    /// <summary>
    /// The modules that the window can be launched in.
    /// </summary>
    public enum ModuleType
    {
        FileTransfer = 0,
        // The viewer's own file-transfer window: the same module as FileTransfer.
        Viewer = FileTransfer,
        Printer = 1,
        CommandLine = 2
    }

    /// <summary>
    /// The program's start and the state that every part of the window reads and writes.
    /// A static class, not an Application, so that the classes that read it load without WPF.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// These are the codes the third launch argument can hold. connType stays a plain int, so a
        /// missing or unparsable argument leaves 0, which no member here has.
        /// </summary>
        public enum ConnectionType
        {
            PeerToPeer = 1,
            PMPWebSocket = 2,
            PeerToProxyToTcpTun = 3,
            WebEnv = 4,
            PMPTCPTUNTCP = 5
        }

        #region launch values
        public static int NoOfArguements;
        public static string strProductname = string.Empty;
        public static ModuleType ViewerModule = ModuleType.FileTransfer;
        public static int connType;
        public static string hostdesc = string.Empty;
        public static string encodinghostdesc = string.Empty;
        public static string decodedhostdesc = string.Empty;
        public static string hostMacID = string.Empty;
        public static string hostVersion = string.Empty;
        public static string hostOsType = string.Empty;
        public static string WebSocketBroker = string.Empty;
        public static string token = string.Empty;
        public static string proxy = string.Empty;
        public static string proxyTopic = string.Empty;
        public static string username = string.Empty;
        public static string MACID = string.Empty;
        public static string uniqueid = string.Empty;
        public static string viewermacid = string.Empty;
        public static string hostkey = string.Empty;
        public static string hostOSUser = string.Empty;
        public static string hostOSPass = string.Empty;
        public static string IP = string.Empty;
        public static int port;
        public static string Viewerdesc = string.Empty;
        public static string ViewerHostDec = string.Empty;
        public static string HostPublicIP = string.Empty;
        public static string ViewerPublicIP = string.Empty;
        public static bool suiteLaunch;
        public static bool TestingLogEnable;
        /// <summary>
        /// Ends in a backslash so that file names can be appended directly; a 26th launch argument
        /// replaces it.
        /// </summary>
        public static string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\JALVERA\\";
        #endregion

        #region session state
        public static string ViewerLocalIP = string.Empty;
        public static string connFromMacIdOrHostdesc = string.Empty;
        public static string BestViewerAndHostProxy = string.Empty;
        public static string CurrentPath = string.Empty;
        public static string DefaultPrinter = string.Empty;
        public static string SelectedPrinter = string.Empty;
        public static string previousFile1 = string.Empty;
        public static string previousFile2 = string.Empty;
        public static int m_iFTHostVersion;
        public static bool AuthFailed;
        public static bool CMDLaunch;
        public static bool CheckForInsufficientSpace = true;
        public static bool ISHostMAC;
        public static bool IsFTUIOpen = true;
        public static bool P2D;
        public static bool P2LP;
        public static bool SuiteReconnect;
        public static bool bCancel;
        public static bool bContinue;
        public static bool bSupportMultipleFT;
        // Set from the window's WindowState; kept as object so that App loads without WPF.
        public static object FTMainWindowState;
        public static List<string> JsonArray = new List<string>();
        #endregion

        #region per-transfer and per-connection flags
        /// <summary>
        /// The dictionaries down to V2HSkippedFilesDic are keyed by transfer index, and those from
        /// H2VSwitchToUdpDic on by connection number. Only the transfer-keyed ones are dropped by
        /// ClearAllValuesFromDicAfterTransfer.
        /// </summary>
        public static ConcurrentDictionary<int, bool> stopFTDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> abortFTDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> abortInsufficientSpaceDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> H2VStopDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> H2VPartialTransferFailureDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> H2VSkippedFilesDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> H2VSourcePerIssueDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> V2HDestPerIssueDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> V2HPartialTransferFailureDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> V2HReadFailureDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> V2HSkippedFilesDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> H2VSwitchToUdpDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> V2HSwitchToUdpDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> IsEnableUdpConnectionDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> IsUdpConnectionDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> IsUdpSocketFreeDic = new ConcurrentDictionary<int, bool>();
        public static ConcurrentDictionary<int, bool> IsWebSocketFreeDic = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// A key that was never written reads as whenMissing, so callers need not add a flag before
        /// reading it.
        /// </summary>
        private static bool Get(ConcurrentDictionary<int, bool> dic, int key, bool whenMissing = false)
        {
            bool value;
            return dic.TryGetValue(key, out value) ? value : whenMissing;
        }

        public static bool GetstopFT(int index) { return Get(stopFTDic, index); }
        public static bool GetabortFT(int index) { return Get(abortFTDic, index); }
        public static bool GetabortInsufficientSpace(int index) { return Get(abortInsufficientSpaceDic, index); }
        public static bool GetH2VStop(int index) { return Get(H2VStopDic, index); }
        public static bool GetH2VPartialTransferFailure(int index) { return Get(H2VPartialTransferFailureDic, index); }
        public static bool GetH2VSkippedFiles(int index) { return Get(H2VSkippedFilesDic, index); }
        public static bool GetH2VSourcePerIssueDic(int index) { return Get(H2VSourcePerIssueDic, index); }
        public static bool GetV2HDestPerIssue(int index) { return Get(V2HDestPerIssueDic, index); }
        public static bool GetV2HPartialTransferFailure(int index) { return Get(V2HPartialTransferFailureDic, index); }
        public static bool GetV2HReadFailure(int index) { return Get(V2HReadFailureDic, index); }
        public static bool GetV2HSkippedFiles(int index) { return Get(V2HSkippedFilesDic, index); }
        public static bool GetH2VSwitchToUdp(int con) { return Get(H2VSwitchToUdpDic, con); }
        public static bool GetV2HSwitchToUdp(int con) { return Get(V2HSwitchToUdpDic, con); }
        public static bool GetIsEnableUdpConnection(int con) { return Get(IsEnableUdpConnectionDic, con); }
        public static bool GetIsUdpConnection(int con) { return Get(IsUdpConnectionDic, con); }
        // A socket that no transfer has claimed yet is free.
        public static bool GetIsUdpSocketFree(int con) { return Get(IsUdpSocketFreeDic, con, true); }
        public static bool GetIsWebSocketFree(int con) { return Get(IsWebSocketFreeDic, con, true); }

        // The Check methods make sure that a connection has its flag before a transfer reads it.
        public static void CheckH2VSwitchToUdp(int con) { H2VSwitchToUdpDic.TryAdd(con, false); }
        public static void CheckV2HSwitchToUdp(int con) { V2HSwitchToUdpDic.TryAdd(con, false); }
        public static void CheckIsEnableUdpConnection(int con) { IsEnableUdpConnectionDic.TryAdd(con, false); }
        public static void CheckIsUdpConnection(int con) { IsUdpConnectionDic.TryAdd(con, false); }

        /// <summary>Both sockets of a connection are free again once its transfer thread ends.</summary>
        public static void UpdateSocketFreeDic(int con)
        {
            // The indexer overwrites, unlike TryAdd, so both flags become true whatever a transfer
            // set them to.
            IsWebSocketFreeDic[con] = true;
            IsUdpSocketFreeDic[con] = true;
        }

        /// <summary>Drops every per-transfer flag of a finished transfer.</summary>
        public static void ClearAllValuesFromDicAfterTransfer(int index)
        {
            bool removed;
            // Only the eleven transfer-keyed dictionaries are listed; the six connection-keyed
            // ones keep their entries. TryRemove on a missing index does nothing, so a second call
            // has no further effect.
            foreach (var dic in new[] { stopFTDic, abortFTDic, abortInsufficientSpaceDic, H2VStopDic, H2VPartialTransferFailureDic,
                H2VSkippedFilesDic, H2VSourcePerIssueDic, V2HDestPerIssueDic, V2HPartialTransferFailureDic, V2HReadFailureDic, V2HSkippedFilesDic })
            {
                dic.TryRemove(index, out removed);
            }
        }
        #endregion

        #region helpers
        public static bool IsSpecialCharacter(string text)
        {
            // True when any character falls outside ASCII letters, digits, space, underscore, dot
            // and hyphen. "my file.txt" gives false, while "a/b" and "é" give true; null and empty
            // give false without running the regex.
            return !string.IsNullOrEmpty(text) && Regex.IsMatch(text, @"[^a-zA-Z0-9 _.\-]");
        }

        public static bool PingHost(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // Waits at most 3000 ms for the reply; a timeout or an unreachable host gives
                    // a status other than Success, and so false.
                    return ping.Send(host, 3000).Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Failures that throw instead of returning a status, such as a name that cannot be
                // resolved, are logged and count as unreachable.
                RPCFTLog.WriteLogFile("E @ PingHost [" + host + "] : " + ex.Message);
                return false;
            }
        }

        public static bool IsWindows8andAbove()
        {
            // NT version 6.2 is what Windows 8 reports, and the Version comparison also passes
            // every later major or minor number.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2);
        }
        #endregion

        #region start
        /// <summary>
        /// Reads the launch arguments, in the order the README gives, into App's values.
        /// </summary>
        public static void ReadLaunchArguments(string[] args)
        {
            // Records the real count, while every field below reads through arg and gets an empty
            // string for a position past the end instead of an exception.
            NoOfArguements = args.Length;
            Func<int, string> arg = i => i < args.Length ? args[i] : string.Empty;

            strProductname = arg(0);
            ModuleType module;
            // Parsing ignores case, and "Viewer" maps to FileTransfer because both share 0.
            // TryParse also accepts numeric text such as "7", which IsDefined rejects, so such
            // input keeps the default module.
            if (Enum.TryParse(arg(1), true, out module) && Enum.IsDefined(typeof(ModuleType), module))
                ViewerModule = module;
            // TryParse writes 0 into connType on failure, so an empty or non-numeric argument
            // gives 0 rather than keeping an earlier value.
            int.TryParse(arg(2), out connType);
            hostdesc = arg(3);
            // The description may arrive percent-encoded or not. Unescaping and then escaping
            // yields one encoded form either way: "a%20b" and "a b" both give decoded "a b" and
            // encoded "a%20b".
            decodedhostdesc = Uri.UnescapeDataString(hostdesc);
            encodinghostdesc = Uri.EscapeDataString(decodedhostdesc);
            hostMacID = arg(4);
            hostVersion = arg(5);
            hostOsType = arg(6);
            WebSocketBroker = arg(7);
            token = arg(8);
            proxy = arg(9);
            proxyTopic = arg(10);
            username = arg(11);
            MACID = arg(12);
            uniqueid = arg(13);
            viewermacid = arg(14);
            hostkey = arg(15);
            hostOSUser = arg(16);
            hostOSPass = arg(17);
            IP = arg(18);
            // As with connType, a missing or non-numeric port becomes 0.
            int.TryParse(arg(19), out port);
            Viewerdesc = arg(20);
            ViewerHostDec = Viewerdesc;
            HostPublicIP = arg(21);
            ViewerPublicIP = arg(22);
            // bool.TryParse accepts "true" or "false" in any case; anything else, including empty,
            // sets the flag false.
            bool.TryParse(arg(23), out suiteLaunch);
            bool.TryParse(arg(24), out TestingLogEnable);
            // An empty argument keeps the default folder. Otherwise trailing backslashes are
            // trimmed and exactly one is added, so "D:\Data\\" and "D:\Data" both become
            // "D:\Data\".
            if (arg(25) != string.Empty)
                dataPath = arg(25).TrimEnd('\\') + "\\";
        }

        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, which this attribute gives the
        /// main thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Arguments are read before the log line, so it reports the parsed module and
            // connection type. They are also read before the window is built, because the window
            // reads App's fields.
            ReadLaunchArguments(args);
            RPCFTLog.WriteLogFile("Start : module " + ViewerModule + ", connection type " + connType + ", " + NoOfArguements + " arguments");
            // Run blocks until the application shuts down, so Main lasts as long as the window.
            new System.Windows.Application().Run(new FileTransferMainUI());
        }
        #endregion
    }
}

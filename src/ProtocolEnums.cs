namespace ObbeZa
{
    // One-byte commands of the main channel with no literal anywhere in the code: chosen from
    // 120 up, a range that no literal command (1 to 113, 171, 172, 222, 223, 231) uses.

    public static class ArenaFileTransferConstants
    {
        public enum ArenaFTRequests
        {
            JALVERA_HFT_CMD_RENAMEDIR = 120,
            JALVERA_HFT_CMD_RENAMEFILE = 121,
            JALVERA_HFT_CMD_PRINT = 122,
            JALVERA_HFT_CMD_CLOSECONNECTION = 123
        }
    }

    public static class SharedConstant
    {
        public enum ClientCommands
        {
            GetJsonDirList = 124,
            DeleteFileFolder = 125
        }

        /// <summary>nType of a listed entry: 0 files, 4 drives (GetHostFileImage in FileTransferMainUI.RemoteBrowsing.cs).</summary>
        public enum NodeType
        {
            PLAIN_FILE = 0,
            DRIVE = 4
        }
    }

    public enum AllCommands
    {
        ViewerName = 126,
        GetHostInternetSpeed = 127,
        CheckLanConnection = 128
    }

    /// <summary>The session-start commands; FtInitialPathAck is the host's 4-byte answer to FtInitialPath.</summary>
    public enum DatachannelByteType
    {
        FtViewerVersionRequest = 129,
        FtViewerHostos = 130,
        FtSessionId = 131,
        FtInitialPath = 132,
        FtInitialPathAck = 133,
        FtDualengineviewerConfirmation = 134
    }

    /// <summary>The host's answer to a delete: 9, as the delete commands 4 and 5 get (FileTransferMainUI.RemoteListAndDelete.cs).</summary>
    public enum Status
    {
        FILE_SUCCESS = 9
    }

    /// <summary>
    /// The host's messages on the web socket's text channel. StopFT and StopAllFT are 44 and 45,
    /// the LAN string channel's bytes for the same stops (ReceiveForStringChannel); the window
    /// sends a stop as the text "45" too. The UDP pair-info answer and its stop are chosen beside
    /// 139, which the window sends once it connects over UDP.
    /// </summary>
    public enum FTStringMsgType
    {
        StopFT = 44,
        StopAllFT = 45,
        StartUDPTransfer = 138,
        StopUDPTransfer = 140
    }

    /// <summary>The viewer's JSON messages on the web socket; the host answers SEND_UDP_PAIRINFO with StartUDPTransfer.</summary>
    public enum eWebSockMessageType
    {
        SEND_UDP_PAIRINFO = 138
    }

    /// <summary>The connection index whose free flag the LAN keep-alive reads: 0, the main connection.</summary>
    public enum WebSocketType
    {
        LANSocket1 = 0
    }

    /// <summary>
    /// App.connType by route: 1 and 3 are LAN, 2 and 4 the web socket (ReceiveForStringChannel,
    /// UpdateElementsPostLanConnection, and the web connect that sets 2, or 4 for a suite launch).
    /// </summary>
    public enum ConnectionType
    {
        JALVERAPrivateLan = 1,
        JALVERAPrivateDirect = 2,
        JALVERASuiteLan = 3,
        JALVERASuiteDirect = 4
    }

    /// <summary>
    /// App.connType as StartConnection reads it: LAN and SuiteFT read the LAN string socket, TCP and
    /// AllSession the web socket; the three others are chosen after them.
    /// </summary>
    public enum ConnectionMode
    {
        LAN = 1,
        TCP = 2,
        SuiteFT = 3,
        AllSession = 4,
        LANTCPWS = 5,
        JALVERAPrint = 6,
        ConfigureExe = 7
    }

    /// <summary>
    /// App.connType as the channel connections read it: LAN_ONLY and LOCAL_PROXY open LAN sockets,
    /// the others web sockets; the values follow App.ConnectionType (PeerToPeer 1 ... PMPTCPTUNTCP 5).
    /// </summary>
    public enum eRemoteHostConnectionType
    {
        LAN_ONLY = 1,
        TCP_ONLY = 2,
        LOCAL_PROXY = 3,
        BEST_PROXY = 4,
        HTTP_ONLY = 5
    }

    /// <summary>
    /// The connection indexes whose transfers resume after a reconnection: 0 and 1, and with
    /// multiple transfers the channels 3 to 8 (a channel and its partner).
    /// </summary>
    public enum TransferKeys
    {
        ViewerToHost = 0,
        HostToViewer = 1,
        ViewerToHost2 = 3,
        HostToViewer2 = 4,
        ViewerToHost3 = 5,
        HostToViewer3 = 6,
        ViewerToHost4 = 7,
        HostToViewer4 = 8
    }

    public static class CommonInfo
    {
        /// <summary>The kind of viewer in a LAN connection request (HostDiscovery.m_ViewerType); chosen.</summary>
        public enum LanConnectionType
        {
            FileTransferAdhoc = 1
        }
    }
}

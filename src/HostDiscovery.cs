using System.Runtime.InteropServices;

namespace ObbeZa
{
    /// <summary>
    /// The LAN connection request that the viewer sends to the host's UDP port 5960, as the
    /// bytes of this structure (Marshal.StructureToPtr). Fields in the order the window fills them,
    /// the later versions' fields last; the text sizes are chosen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HostDiscovery
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_hostDesc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string m_hostIP;
        public int m_msgType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_userName;
        // Network byte order (htonl).
        public int m_port;
        public int m_ViewerType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_firstName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_hostOsname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_hostOspass;
        public int m_allowDenySupport;
        public int m_reconnect;
        public int m_WinAutoLogin;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string m_LocalIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_EmailID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_proxyTopic;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string m_viewerToken;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_viewer_u_desc;
    }

    /// <summary>A JSON message on the web socket's text channel: its protocol, connection index and text.</summary>
    public class WebSockDataString
    {
        public int protocol { get; set; }
        public int con { get; set; }
        public string information { get; set; }
    }
}

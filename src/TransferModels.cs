using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace ObbeZa
{
    /// <summary>A transfer request waiting in the queue: what is selected, from where to where.</summary>
    public class MultipleSelectedJson
    {
        /// <summary>"v2h" (local to remote) or "h2v" (remote to local).</summary>
        public string TransferType { get; set; }
        public int tansferindex { get; set; }
        public List<FolderItem> SelectedInputList { get; set; }
        public string LeftPath { get; set; }
        public string RightPath { get; set; }
        public bool DragnDrop { get; set; }
    }

    /// <summary>A file as the host reports it in JSON when it is asked which files it already has.</summary>
    public class TransferFileDetails
    {
        public string filepath { get; set; }
        public string lmd { get; set; }
        public long size { get; set; }
        public int type { get; set; }
    }

    /// <summary>A local file of an interrupted upload; lmd is MM/dd/yyyy HH:mm:ss.</summary>
    public class LatestFileDetails
    {
        public string filepath { get; set; }
        public long size { get; set; }
        public string lmd { get; set; }
    }

    /// <summary>One entry of the transfer log sent to the web as JSON.</summary>
    public class FileDetails
    {
        public string file_name { get; set; }
        public string file_size { get; set; }
        public string transferred_size { get; set; }
        public string transfer_type { get; set; }
        public string transfer_status { get; set; }
        public string viewer_type { get; set; }
        public string viewer_name { get; set; }
        public string viewer_ip { get; set; }
        public string host_name { get; set; }
        public string host_ip { get; set; }
        public string machine_id { get; set; }
    }

    /// <summary>
    /// One 792-byte record of a legacy remote listing: the type at 0, the name at 4, the size text
    /// at 260, the modified date at 280 and the full path at 536 (the offsets that DeSerialize reads).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HtoVStruct
    {
        public int nType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_name;
        // Of the 276 bytes between the size text at 260 and the path at 536, the size text takes
        // 20 (a 64-bit number and its end) and the date 256.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string lsize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_lmd;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string m_FullPath;
    }

    /// <summary>One entry of a remote listing sent as JSON.</summary>
    public class HostFileDetails
    {
        public int nType { get; set; }
        public string m_name { get; set; }
        public string m_FullPath { get; set; }
        public string lsize { get; set; }
        public string m_lmd { get; set; }
    }

    public class V2HEnumItemsInfo
    {
        public string filepath { get; set; }
        public int type { get; set; }
    }

    /// <summary>The paths of an interrupted upload whose existence the host is asked to check.</summary>
    public class V2HEnumItemsInfoWithStatus
    {
        public string status { get; set; }
        public List<V2HEnumItemsInfo> v2h_items_details_for_existence_check { get; set; }
    }

    /// <summary>The find data of FindFirstFileW/FindNextFileW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATAW
    {
        public FileAttributes dwFileAttributes;
        public FILETIME ftCreationTime;
        public FILETIME ftLastAccessTime;
        public FILETIME ftLastWriteTime;
        public int nFileSizeHigh;
        public int nFileSizeLow;
        public int dwReserved0;
        public int dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }
}

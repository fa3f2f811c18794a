using System;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// Wire codes and values of the transfers. Where the code sends or compares a literal
    /// elsewhere, the value is that literal (the place is named); the others are chosen, and say so.
    /// </summary>
    public static class JALVERAConstants
    {
        // transfer_type and transfer_status of the transfer log: the direction names that
        // UploadTransferLogsToWeb is called with, and the status that it sends (FileTransferMainUI.8.xaml.cs).
        public const string FT_DOWNLOAD = "DOWNLOAD";
        public const string FT_UPLOAD = "UPLOAD";
        public const string FT_SUCCESS = "SUCCESS";
        public const string FT_ABORTED = "ABORTED";

        // Extensions of files that are compressed already, each followed by '|', the form that the
        // upload looks an extension up in: these go without compression.
        public const string EXCLUDE_EXTN = ".zip|.rar|.7z|.gz|.tgz|.bz2|.xz|.cab|.jpg|.jpeg|.png|.gif|.mp3|.mp4|.m4a|.avi|.mkv|.mov|.wmv|.docx|.xlsx|.pptx|";

        // The folders the local (left) and remote (right) lists show.
        public static string LeftSourcePath = string.Empty;
        public static string RightSourcePath = string.Empty;

        private static readonly Random random = new Random();

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder text = new StringBuilder(length);
            lock (random)
            {
                for (int i = 0; i < length; i++)
                    text.Append(chars[random.Next(chars.Length)]);
            }
            return text.ToString();
        }

        /// <summary>The LAN values of App.connType: 1 and 3 read the viewer's local IP (FileTransferV2H.cs GetFileDetailsForWebJson).</summary>
        public enum CONN
        {
            LAN = 1,
            P2P = 3
        }

        /// <summary>The channels of multiple transfers: 3, 5, 7 and their partners 4, 6, 8 (IsAnyChannelFree, GetIndexWithChannel).</summary>
        public enum ConFTChannels
        {
            FTChannel1 = 3,
            FTChannel12 = 4,
            ShareFilesBetweenColleaguesChannel = 5,
            ShareFilesBetweenColleaguesChannel2 = 6,
            ExchangeUserDetailsChannel = 7,
            ExchangeUserDetailsChannel2 = 8
        }

        /// <summary>Values in place of a chunk length that end a download.</summary>
        public enum COMMAND
        {
            // Byte 52 is sent as FT_H2V_END (FileTransferH2V.cs SendAndWaitForH2VAck).
            END_OF_FT_H2V = 52,
            // -50 is the switch to UDP, in both directions (FileTransferH2V.cs log, FileTransferV2H.cs CheckForUDPSwitch).
            H2V_UDP_SWITCH = -50,
            // -5 is the stop marker of a file (nStopFlag in FileTransferV2H.cs, "recieved -5" in FileTransferH2V.2.cs).
            H2V_STARTRESUME_FAILURE = -5,
            // -8 is the host's answer for missing permissions (FileTransferMainUI.RemoteListAndDelete.cs delete).
            H2V_HOST_PERMISSION_ERROR = -8
        }

        /// <summary>
        /// A download's exchange. FILE_UPLOAD_FILE_CMD is 17, the upload-file command
        /// (FileTransferV2H.cs InitiateV2HNormalTransfer); the rest are chosen after 21, the
        /// download request (FileTransferH2V.2.cs).
        /// </summary>
        public enum H2V_FTP
        {
            FILE_UPLOAD_FILE_CMD = 17,
            FT_PIPE_H_TO_V_START_H = 22,
            FT_PIPE_H_TO_V_RESUME_H = 23,
            HOST_TO_VIEWER_DIRECT = 24,
            HOST_TO_VIEWER_ASK_RESUME = 25,
            HOST_TO_VIEWER_RESUME = 26,
            HOST_TO_VIEWER_CREATE_FOLDER = 27,
            HOST_TO_VIEWER_ACK_CREATE_FOLDER_OK = 28,
            HOST_TO_VIEWER_ACK_CREATE_FOLDER_UNSUCCESSFULL = 29,
            FILE_MISSING_EXCEP = 30
        }

        /// <summary>The viewer's answer when the host asks whether to overwrite (chosen).</summary>
        public enum V2H_FTP
        {
            VIEWER_TO_HOST_RESUME_YES = 31,
            VIEWER_TO_HOST_RESUME_NO = 32
        }
    }
}

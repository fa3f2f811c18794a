using System.Windows;

namespace ObbeZa
{
    /// <summary>One row of the transfer queue list; the row template binds to these properties.</summary>
    public class ProgressBarViewModel : BindableModel
    {
        private int transferIndex;
        private int channelNumber;
        private string transferType;
        private string displayName;
        private int numberOfSelectedItems;
        private bool isSingleSelectedItemFolder;
        private string progressBarDisplayFilePath;
        private string progressBarDisplayStatus;
        private string progressBarDisplayColor = "#1F8AEE";
        private double progressBarValue;
        private bool isTransferGoingOn;
        private bool isTransferCompleted;
        private bool isError;
        private string displayError;
        private string progressBarCancelToolTip = "Cancel";
        private Visibility showProgressBarCanceBorder = Visibility.Visible;
        private Visibility showProgressText = Visibility.Visible;
        private string closingAt30SecText;

        /// <summary>The transfer's index in the queue.</summary>
        public int TransferIndex
        {
            get { return transferIndex; }
            set { Set(ref transferIndex, value); }
        }

        /// <summary>The channel (socket pair) the transfer runs on.</summary>
        public int ChannelNumber
        {
            get { return channelNumber; }
            set { Set(ref channelNumber, value); }
        }

        /// <summary>"v2h" (local to remote) or "h2v" (remote to local).</summary>
        public string TransferType
        {
            get { return transferType; }
            set { Set(ref transferType, value); }
        }

        /// <summary>The name of the selection, or its folder and file counts.</summary>
        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value); }
        }

        public int NumberOfSelectedItems
        {
            get { return numberOfSelectedItems; }
            set { Set(ref numberOfSelectedItems, value); }
        }

        public bool IsSingleSelectedItemFolder
        {
            get { return isSingleSelectedItemFolder; }
            set { Set(ref isSingleSelectedItemFolder, value); }
        }

        /// <summary>The file being sent, or the display name once the transfer ends.</summary>
        public string ProgressBarDisplayFilePath
        {
            get { return progressBarDisplayFilePath; }
            set { Set(ref progressBarDisplayFilePath, value); }
        }

        public string ProgressBarDisplayStatus
        {
            get { return progressBarDisplayStatus; }
            set { Set(ref progressBarDisplayStatus, value); }
        }

        /// <summary>The bar's colour: blue, or red (#ff0000) on an error.</summary>
        public string ProgressBarDisplayColor
        {
            get { return progressBarDisplayColor; }
            set { Set(ref progressBarDisplayColor, value); }
        }

        /// <summary>0 to 100.</summary>
        public double ProgressBarValue
        {
            get { return progressBarValue; }
            set { Set(ref progressBarValue, value); }
        }

        public bool IsTransferGoingOn
        {
            get { return isTransferGoingOn; }
            set { Set(ref isTransferGoingOn, value); }
        }

        public bool IsTransferCompleted
        {
            get { return isTransferCompleted; }
            set { Set(ref isTransferCompleted, value); }
        }

        public bool IsError
        {
            get { return isError; }
            set { Set(ref isError, value); }
        }

        public string DisplayError
        {
            get { return displayError; }
            set { Set(ref displayError, value); }
        }

        /// <summary>"Cancel" while the transfer runs, "Close" once it ended.</summary>
        public string ProgressBarCancelToolTip
        {
            get { return progressBarCancelToolTip; }
            set { Set(ref progressBarCancelToolTip, value); }
        }

        public Visibility ShowProgressBarCanceBorder
        {
            get { return showProgressBarCanceBorder; }
            set { Set(ref showProgressBarCanceBorder, value); }
        }

        public Visibility ShowProgressText
        {
            get { return showProgressText; }
            set { Set(ref showProgressText, value); }
        }

        /// <summary>The time left before a completed row leaves the list, e.g. "30s".</summary>
        public string ClosingAt30SecText
        {
            get { return closingAt30SecText; }
            set { Set(ref closingAt30SecText, value); }
        }
    }
}

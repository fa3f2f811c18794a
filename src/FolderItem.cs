using System.Windows.Media;
using Newtonsoft.Json;

namespace ObbeZa
{
    /// <summary>The host's record type (nType) of a drive; folders are 1 and files 0.</summary>
    public enum imgItemType
    {
        Drive = 4
    }

    /// <summary>One entry of the local or remote folder list.</summary>
    public class FolderItem : BindableModel
    {
        private string folder;
        private string displayNameSort;
        private string path;
        private string size;
        private long sizeInBytes;
        private string modifiedDate;
        private ImageSource image;
        private bool folderFlag;
        private int type;
        private bool hostIsLinux;

        /// <summary>The entry's name as listed.</summary>
        public string Folder
        {
            get { return folder; }
            set
            {
                Set(ref folder, value);
                Raise(nameof(DisplayName));
            }
        }

        public string DisplayName
        {
            get { return folder; }
        }

        /// <summary>The sort key that the remote listing sets for drives ("2" + name).</summary>
        public string DisplayNameSort
        {
            get { return displayNameSort; }
            set { Set(ref displayNameSort, value); }
        }

        public string Path
        {
            get { return path; }
            set { Set(ref path, value); }
        }

        /// <summary>The size in bytes as shown in the size column.</summary>
        public string Size
        {
            get { return size; }
            set { Set(ref size, value); }
        }

        public long SizeInBytes
        {
            get { return sizeInBytes; }
            set { Set(ref sizeInBytes, value); }
        }

        public string ModifiedDate
        {
            get { return modifiedDate; }
            set { Set(ref modifiedDate, value); }
        }

        [JsonIgnore]
        public ImageSource Image
        {
            get { return image; }
            set { Set(ref image, value); }
        }

        public bool isFolder
        {
            get { return folderFlag; }
            set { Set(ref folderFlag, value); }
        }

        public int nType
        {
            get { return type; }
            set { Set(ref type, value); }
        }

        public bool bishostLinux
        {
            get { return hostIsLinux; }
            set { Set(ref hostIsLinux, value); }
        }
    }
}

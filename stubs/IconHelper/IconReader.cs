// Stand-in for the Etier.IconHelper library, which no registry here serves: reads the shell's
// icons for folders, drives and file extensions through SHGetFileInfo (shell32). Each icon is
// copied and the shell's icon handle freed with DestroyIcon (user32).

using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Etier.IconHelper
{
    public static class IconReader
    {
        public enum IconSize
        {
            Large,
            Small,
        }

        public enum FolderType
        {
            Closed,
        }

        /// <summary>The shell's icon for a folder, without looking at any real folder.</summary>
        public static Icon GetDefaultFolderIcon(IconSize size)
        {
            return ReadIcon("folder", FileAttributeDirectory, Flags(size) | ShgfiUseFileAttributes) ?? Fallback();
        }

        /// <summary>The shell's icon for a drive (that of the system drive).</summary>
        public static Icon GetDefaultDriveIcon(IconSize size)
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
            {
                root = "C:\\";
            }
            return ReadIcon(root, 0, Flags(size))
                ?? ReadIcon(root, FileAttributeDirectory, Flags(size) | ShgfiUseFileAttributes)
                ?? Fallback();
        }

        /// <summary>The shell's icon for files with the given extension (".txt" or "txt").</summary>
        public static Icon IconFromExtension(string extension, IconSize size)
        {
            string name = (extension ?? string.Empty).StartsWith(".") ? extension : "." + extension;
            return ReadIcon(name, FileAttributeNormal, Flags(size) | ShgfiUseFileAttributes) ?? Fallback();
        }

        /// <summary>The shell's closed folder icon for the folder at path, as a frozen WPF image.</summary>
        public static BitmapSource GetFolderIcon(string path, IconSize size, FolderType folderType)
        {
            using (Icon icon = ReadIcon(path, FileAttributeDirectory, Flags(size) | ShgfiUseFileAttributes) ?? Fallback())
            {
                BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
        }

        // Returns a copy of the shell's icon (owned by the caller), or null if the shell gave none.
        private static Icon ReadIcon(string path, uint fileAttributes, uint flags)
        {
            var info = new ShFileInfo();
            IntPtr result = SHGetFileInfo(path, fileAttributes, ref info, (uint)Marshal.SizeOf(info), flags | ShgfiIcon);
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return (Icon)Icon.FromHandle(info.hIcon).Clone();
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }

        // Used when the shell gives no icon, so that callers always get one.
        private static Icon Fallback() => (Icon)SystemIcons.Application.Clone();

        private static uint Flags(IconSize size) => size == IconSize.Small ? ShgfiSmallIcon : ShgfiLargeIcon;

        private const uint ShgfiIcon = 0x000000100;
        private const uint ShgfiLargeIcon = 0x000000000;
        private const uint ShgfiSmallIcon = 0x000000001;
        private const uint ShgfiUseFileAttributes = 0x000000010;
        private const uint FileAttributeDirectory = 0x00000010;
        private const uint FileAttributeNormal = 0x00000080;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShFileInfo
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}

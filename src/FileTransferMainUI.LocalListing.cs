/*
 * Builds and refreshes the left pane, which lists the local machine: either a "Computer" view of
 * special folders and drives, or the contents of one folder. PopulateLocalListing restores the
 * path saved in HostDesc.ini and hands it to LocalFilesFolderListing, the central routine. That
 * routine enumerates entries, counts folders and files, and replaces LeftFolderList and the header
 * on the dispatcher. It then updates the folder watcher and saves the path back to the ini file,
 * so the next start opens the same place. Icons are cached in dictionaries keyed by "Folder",
 * "Drive", a file extension or a special-folder name. localDropDownDict, filled from the Computer
 * view, is read later to choose the header combo box icon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        #region LeftPanel

        /// <summary>
        /// A right-button press clears LeftEdit, the same flag the double-click path clears before
        /// it navigates.
        /// </summary>
        private void LeftFolderListing_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            LeftEdit = false;
        }
        /// <summary>
        /// Sets which context menu entries appear. Rename shows only for exactly one selected item;
        /// Delete and its separator show for one or more. The checks that set Handled do not return
        /// early, so the visibility updates below still run even when the menu is cancelled.
        /// </summary>
        private void LeftFolderListing_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                // The Computer view holds only special folders and drives, so setting Handled
                // stops the menu from opening there.
                if (LeftHeader.Text.ToString() == "Computer")
                {
                    e.Handled = true;
                }

                // When IsRightClickOnheader is set, the menu is cancelled, RightNewFolder is
                // collapsed and LeftRename keeps whatever visibility it had before.
                if (IsRightClickOnheader)
                {
                    RightNewFolder.Visibility = System.Windows.Visibility.Collapsed;
                    e.Handled = true;
                }
                else
                {
                    if (LeftFolderListing.SelectedItems.Count != 1) //only one item is allowed to rename
                        LeftRename.Visibility = System.Windows.Visibility.Collapsed;
                    else
                        LeftRename.Visibility = System.Windows.Visibility.Visible;
                }

                // With nothing selected, Delete and the separator are hidden; any selection of one
                // or more items shows both.
                if (LeftFolderListing.SelectedItems.Count < 1)
                {
                    LeftDelete.Visibility = System.Windows.Visibility.Collapsed;
                    LeftSeparator.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    LeftDelete.Visibility = System.Windows.Visibility.Visible;
                    LeftSeparator.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_ContextMenuOpening : " + ex.ToString());
            }
        }

        private void viewerToHost_MouseLeave(object sender, MouseEventArgs e)
        {
            // The cursor is not overridden while the wait cursor is set, so the busy cursor stays
            // visible.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Shows the hand cursor on entry, but never replaces a wait cursor that a listing has set.
        /// </summary>
        private void viewerToHost_MouseEnter_1(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        private void viewerToHost_MouseLeave_1(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// The Computer-view items offered in the drop-down. PopulateComputerLocalPath clears and
        /// refills this same instance, so the collection's own change events reach the view. The
        /// setter's notification matters only when a new collection is assigned.
        /// </summary>
        public ObservableCollection<FolderItem> LocalDropDownList
        {
            get { return localDropDownList; }
            set
            {
                localDropDownList = value;
                NotifyPropertyChanged("LocalDropDownList");
            }
        }

        /// <summary>
        /// The items shown in the left list. LocalFilesFolderListing assigns a new collection on
        /// every listing, so this setter's PropertyChanged is what rebinds the view.
        /// </summary>
        public ObservableCollection<FolderItem> LeftFolderList
        {
            get { return _folderList; }

            set
            {
                _folderList = value;
                NotifyPropertyChanged("LeftFolderList");
            }
        }

        /// <summary>
        /// Icon shown beside the left header. UpdateLeftComboboxIcon sets it on the dispatcher
        /// after each header change.
        /// </summary>
        public ImageSource LeftComboBoxImage
        {
            get { return _leftComboBoxImage; }
            set
            {
                _leftComboBoxImage = value;
                NotifyPropertyChanged("LeftComboBoxImage");
            }
        }

        /// <summary>
        /// Status text with the folder and file counts of the current listing. It is built at the
        /// end of LocalFilesFolderListing from resource strings.
        /// </summary>
        public string ItemsCountMessage
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                NotifyPropertyChanged("ItemsCountMessage");
            }
        }

        /// <summary>
        /// Restores the left pane at start-up from the FTLocalPath value stored in HostDesc.ini for
        /// App.hostMacID. A stored "\\" is read as the Computer view. Any exception is only logged,
        /// which leaves the pane unpopulated.
        /// </summary>
        private void PopulateLocalListing()
        {
            try
            {
                IniFileForUnicode iniFileForUnicode = new IniFileForUnicode("HostDesc.ini");
                string lastLocalPath = iniFileForUnicode.ReadUnicodeData("FTLocalPath", App.hostMacID);
                if (lastLocalPath == "\\")
                    lastLocalPath = "Computer";
                bool runtimeDirValid = false;
                // Walks up from a saved folder that no longer exists until an existing ancestor is
                // found. Example: "D:\Data\Old\Gone" with Gone deleted becomes "D:\Data\Old". If
                // trimming reaches a bare "D:" (no backslash left), the path is treated as invalid
                // and the Computer view is shown instead. A saved root such as "C:\" exists and
                // still contains a backslash, so it stays valid.
                if (!lastLocalPath.Equals("Computer") && !string.IsNullOrEmpty(lastLocalPath))
                {
                    while ((!Directory.Exists(lastLocalPath)) && lastLocalPath.Contains('\\'))
                        lastLocalPath = lastLocalPath.Substring(0, lastLocalPath.LastIndexOf('\\'));

                    if (lastLocalPath.Contains('\\'))
                    {
                        runtimeDirValid = true;
                    }
                }
                // The Computer view is built first, even when a folder will be shown, because that
                // call fills localDropDownDict and the drop-down. It passes false so the Computer
                // view is not pushed into the back history. The folder listing that follows then
                // replaces the list, the header and the saved path.
                if (runtimeDirValid)
                {
                    PopulateComputerLocalPath(false);
                    LocalFilesFolderListing(lastLocalPath);
                }
                else
                {
                    PopulateComputerLocalPath();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PopulateLocalListing : " + ex.ToString());
            }
        }

        /// <summary>
        /// Lists the Computer view, then copies each resulting item into LocalDropDownList and
        /// localDropDownDict, mapping DisplayName to Path. The listing's Dispatcher.Invoke calls
        /// are synchronous, so LeftFolderList already holds the new items when the loop reads it. A
        /// duplicate DisplayName makes Dictionary.Add throw; the catch logs it and the remaining
        /// items are not added.
        /// </summary>
        private void PopulateComputerLocalPath(bool bUpdatePreviousPath = true)
        {
            try
            {
                LocalFilesFolderListing("Computer", true, bUpdatePreviousPath);
                LocalDropDownList.Clear();
                localDropDownDict.Clear();
                foreach (var item in LeftFolderList.ToList())
                {
                    localDropDownDict.Add(item.DisplayName, item.Path);
                    LocalDropDownList.Add(item);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PopulateComputerLocalPath : " + ex.ToString());
            }
        }

        /// <summary>
        /// Lists a path into the left pane. "Computer" gives special folders followed by drives;
        /// any other path gives its folders followed by its files. The routine sets the wait
        /// cursor, toggles the toolbar buttons, replaces LeftFolderList, writes the counts message
        /// and optionally records history. It then watches the folder and saves the path to
        /// HostDesc.ini. UI changes go through Dispatcher.Invoke, so each step is finished before
        /// the next one starts.
        /// </summary>
        private void LocalFilesFolderListing(string path, bool bUpdateHeader = true, bool bUpdatePreviousPath = true)
        {
            try
            {
                RPCFTLog.WriteLogFile("LocalListing path : " + path);
                //this will provide the spinner to user
                Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                }));

                //this is written bcx during multiple single click on the rename item, focus is kept by the last item which is causing the issue
                if (IsManualKeyBoardFocus)
                {
                    IsRenameCallMultipletime = true;
                    IsManualKeyBoardFocus = false;
                }
                List<FolderItem> LocalFileFoldersDetails = new List<FolderItem>();
                int Foldercount = 0;
                int FileCount = 0;
                // LeftSourcePath receives the path before a trailing backslash is added, so
                // "D:\Docs" is stored as given while the steps below use "D:\Docs\".
                JALVERAConstants.LeftSourcePath = path;
                if (path == "Computer")
                {
                    // In the Computer view there is no parent folder, and creating or deleting
                    // items is not possible. Home, Up, New Folder and Delete are therefore
                    // disabled and dimmed to half opacity, and the bottom status text is cleared.
                    this.Dispatcher.Invoke(() =>
                    {                        
                        LocalHome.IsEnabled = false;
                        LocalHome.Opacity = 0.5;
                        LocalFolderUp.IsEnabled = false;
                        LocalFolderUp.Opacity = 0.5;
                        LeftTopPanelCreateNewFolderBtn.Opacity = 0.5;
                        LeftTopPanelDeleteBtn.Opacity = 0.5;
                        LeftTopPanelCreateNewFolderBtn.IsEnabled = false;
                        LeftTopPanelDeleteBtn.IsEnabled = false;
                        //Clean the Bottom status as we are loading the computer path
                        UpdateProgress("",0);
                    });
                    List<FolderItem> localDrivers = new List<FolderItem>();
                    List<FolderItem> localShortcuts = new List<FolderItem>();
                    EnumerateLocalDrives(ref localDrivers);
                    EnumerateLocalShortcuts(ref localShortcuts);
                    // Special folders are added ahead of drives, which fixes their order in the
                    // list and in the drop-down built from it.
                    LocalFileFoldersDetails.AddRange(localShortcuts);
                    LocalFileFoldersDetails.AddRange(localDrivers);
                }
                else
                {
                    if (!path.EndsWith("\\"))
                    {
                        path += "\\"; //adding trailing slash for local path to support enumerate local drives method
                    }
                    EnumerateLocalFolder(path, ref LocalFileFoldersDetails);

                    // In a folder view, Home, Up and New Folder are enabled, but Delete stays
                    // disabled. This matches the selection, which is reset to null when the list
                    // is replaced below.
                    this.Dispatcher.Invoke(() =>
                    {                       
                        LocalHome.IsEnabled = true;
                        LocalHome.Opacity = 1.0;
                        LocalFolderUp.IsEnabled = true;
                        LocalFolderUp.Opacity = 1.0;
                        LeftTopPanelCreateNewFolderBtn.IsEnabled = true;
                        LeftTopPanelCreateNewFolderBtn.Opacity = 1.0;
                        LeftTopPanelDeleteBtn.IsEnabled = false;
                        LeftTopPanelDeleteBtn.Opacity = 0.5;
                    });
                }
                // The counts come from the isFolder flag set during enumeration. In the Computer
                // view, drives and special folders are all flagged as folders, so only the folder
                // count is non-zero there.
                Foldercount = LocalFileFoldersDetails.Where(x => x.isFolder).Count();
                FileCount = LocalFileFoldersDetails.Where(x => !x.isFolder).Count();

                this.Dispatcher.Invoke(DispatcherPriority.DataBind, (System.Windows.Forms.MethodInvoker)(() =>
                { 
                    // The header shows the path without its trailing backslash unless the trimmed
                    // form is in SystemDrivers. Example: "D:\Docs\" shows as "D:\Docs". "C:\"
                    // trims to "C:", and if SystemDrivers contains "C:" the header keeps "C:\".
                    if (bUpdateHeader)
                    {
                        string displaypath = path;
                        if (displaypath != "Computer")
                            if (displaypath.EndsWith("\\"))
                            {
                                displaypath = displaypath.TrimEnd('\\');
                                if (SystemDrivers.Contains(displaypath))
                                {
                                    displaypath = path;
                                }
                            }

                        bLocalHeaderChangeFromListing = true; //this is used while selection seturce from header by editablebox multiple event were firing due dc and losefocus  
                        LeftHeader.Text = displaypath;
                        UpdateLeftComboboxIcon(displaypath);
                        bLocalHeaderChangeFromListing = false;
                    }
                    // The list is cleared and then replaced by a new collection built from the
                    // gathered items. The property setter then notifies the view, and the
                    // selection is reset so no stale item stays selected.
                    LeftFolderList.Clear();
                    LeftFolderList = new ObservableCollection<FolderItem>(LocalFileFoldersDetails);
                    LeftFolderListing.SelectedItem = null;
                    // Only a wait cursor is reset here, so a hand or arrow cursor set by the hover
                    // handlers is left alone.
                    if (Mouse.OverrideCursor == Cursors.Wait)
                    {
                        Mouse.OverrideCursor = Cursors.Arrow;
                    }
                }));
                this.Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                {
                    // Builds the counts message, leaving out a zero part. Example: 3 folders and 5
                    // files give "3 Text_Folders, 5 Text_Files"; 0 and 2 give "2 Text_Files"; 0
                    // and 0 give Text_NoFilesorFolders.
                    if (Foldercount > 0)
                    {
                        if (FileCount > 0)
                        {
                            ItemsCountMessage = Foldercount.ToString() + " " + ObbeZa.Properties.strings.Text_Folders + ", " + FileCount.ToString() + " " + ObbeZa.Properties.strings.Text_Files;
                        }
                        else
                            ItemsCountMessage = Foldercount.ToString() + " " + ObbeZa.Properties.strings.Text_Folders;
                    }
                    else
                    {
                        if (FileCount > 0)
                        {
                            ItemsCountMessage = FileCount.ToString() + " " + ObbeZa.Properties.strings.Text_Files;
                        }
                        else
                            ItemsCountMessage = ObbeZa.Properties.strings.Text_NoFilesorFolders;
                    }
                }));
                // The rename flag raised at the start is lowered once the new listing is in place.
                IsRenameCallMultipletime = false;
                // Callers pass false when they must not add this path to the back history, as
                // start-up restore does for the Computer view.
                if (bUpdatePreviousPath)
                    UpdatePreviousPathToLocalQueue(path);

                // The listed folder is watched for changes made outside; the Computer view is not.
                if (path == "Computer" && LocalWatcher != null)
                {
                    LocalWatcher.Dispose();
                    LocalWatcher = null;
                }
                else if (path != "Computer" && (LocalWatcher == null || LocalWatcher.Path != path))
                {
                    // A new watcher is set up only when none exists or the watched path differs,
                    // so relisting the same folder keeps the current watcher.
                    AddWatcherToLocalListing(path);
                }

                // Saved on every successful listing, including "Computer" and folder paths with
                // their trailing backslash. PopulateLocalListing reads this value back on the next
                // start.
                SaveLocalDirectory(path);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LocalFilesFolderListing : " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds one folder item per drive except CD-ROM drives, using the drive's root name (for
        /// example "C:\") as both Folder and Path. Every drive gets the single cached drive icon.
        /// If GetDrives throws, the drives added so far are kept and the error is logged.
        /// </summary>
        private void EnumerateLocalDrives(ref List<FolderItem> LocalDrivers)
        {
            try
            {
                foreach (System.IO.DriveInfo driveInfo in System.IO.DriveInfo.GetDrives())
                {
                    if (driveInfo.DriveType != System.IO.DriveType.CDRom)
                    {
                        string Name = driveInfo.Name;
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = Name;
                        Drive.Path = Name;
                        Drive.isFolder = true;
                        Drive.Image = GetLocalFileImage(Drive.DisplayName, (int)SharedConstant.NodeType.DRIVE);
                        LocalDrivers.Add(Drive);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EnumerateLocalDrives : " + ex.ToString());
            }
        }

        /// <summary>
        /// Adds Desktop, Documents, Downloads, Music, Pictures and Videos in that order, each only
        /// if its directory exists. Each one sits in its own try, so a failure skips only that
        /// entry.
        /// </summary>
        private void EnumerateLocalShortcuts(ref List<FolderItem> LocalShortcuts)
        {
            try
            {
                string foldername = string.Empty;
                string folderpath = string.Empty;
                try
                {
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                    // The display name is the last path segment. Example: "C:\Users\name\Desktop"
                    // gives "\Desktop" from Substring and then "Desktop" after Trim. An empty
                    // folder path makes LastIndexOf return -1, Substring throws, and that entry is
                    // skipped.
                    foldername = folderpath.TrimEnd('\\').Substring(folderpath.TrimEnd('\\').LastIndexOf('\\')).Trim('\\');
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Desktop Shortcut exception: " + ex.Message);
                }
                try
                {
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    foldername = folderpath.TrimEnd('\\').Substring(folderpath.TrimEnd('\\').LastIndexOf('\\')).Trim('\\');
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Documents Shortcut exception: " + ex.Message);
                }
                try
                {                    
                    // SpecialFolder has no Downloads member, so the path is built as the user
                    // profile plus "Downloads" and the name is fixed to "Downloads" rather than
                    // taken from the path.
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                    folderpath = System.IO.Path.Combine(folderpath, "Downloads");
                    foldername = "Downloads";
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Downloads Shortcut exception: " + ex.Message);
                }
                try
                {
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic);
                    foldername = folderpath.TrimEnd('\\').Substring(folderpath.TrimEnd('\\').LastIndexOf('\\')).Trim('\\');
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Music Shortcut exception: " + ex.Message);
                }
                
                try
                {
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
                    foldername = folderpath.TrimEnd('\\').Substring(folderpath.TrimEnd('\\').LastIndexOf('\\')).Trim('\\');
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Pictures Shortcut exception: " + ex.Message);
                }
                
                try
                {
                    folderpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos);
                    foldername = folderpath.TrimEnd('\\').Substring(folderpath.TrimEnd('\\').LastIndexOf('\\')).Trim('\\');
                    if (Directory.Exists(folderpath))
                    {
                        FolderItem Drive = new FolderItem();
                        Drive.Folder = foldername;
                        Drive.isFolder = true;
                        Drive.Path = folderpath;
                        Drive.Image = GetLocalSpecialFolderIcon(foldername, folderpath);
                        Drive.ModifiedDate = System.IO.File.GetLastWriteTime(Drive.Path).ToString();
                        LocalShortcuts.Add(Drive);
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Shortcut name: " + foldername + " Path: " + folderpath);
                    RPCFTLog.WriteLogFile("Videos Shortcut exception: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EnumerateLocalShortcuts : " + ex.ToString());
            }
        }

        /// <summary>
        /// Enumerates one folder with FindFirstFileW and FindNextFile. Folders and files are
        /// gathered separately so folders come first, each group in the order the file system
        /// returns it. The list parameter is passed by ref because the last step replaces it with a
        /// filtered list, and the caller must receive that new list.
        /// </summary>
        private void EnumerateLocalFolder(string path, ref List<FolderItem> LocalFileFoldersDetails)
        {
            List<FolderItem> Files = new List<FolderItem>();
            List<FolderItem> Folders = new List<FolderItem>();
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            WIN32_FIND_DATAW findData;
            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                // The search pattern appends "\\*" to the path, which callers pass with a trailing
                // backslash.
                findHandle = FindFirstFileW(path + "\\*", out findData);
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // The "." and ".." entries returned by FindFirstFileW are skipped.
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;
                        string fullpath = path + (path.EndsWith("\\") ? "" : "\\") + findData.cFileName;
                        FolderItem fileitem = new FolderItem();
                        if ((findData.dwFileAttributes & System.IO.FileAttributes.Directory) != 0)
                        {
                            fileitem.Folder = findData.cFileName;
                            fileitem.Path = fullpath;
                            fileitem.isFolder = true;
                            fileitem.Image = GetLocalFileImage(fileitem.DisplayName, 1);
                            // FILETIME is split into two 32-bit halves. The low half is cast to
                            // uint so a negative int is not sign-extended. Example: high 1, low -1
                            // gives 4294967296 + 4294967295 = 8589934591 ticks.
                            long highbits = findData.ftLastWriteTime.dwHighDateTime;
                            highbits = highbits << 32;
                            fileitem.ModifiedDate = DateTime.FromFileTime(highbits + (uint)findData.ftLastWriteTime.dwLowDateTime).ToString();
                            Folders.Add(fileitem);
                        }
                        else
                        {
                            fileitem.Folder = findData.cFileName;
                            fileitem.Path = fullpath;
                            fileitem.isFolder = false;
                            fileitem.Image = GetLocalFileImage(findData.cFileName, (int)SharedConstant.NodeType.PLAIN_FILE);
                            // nFileSizeLow is read as signed, so a value of 2^31 bytes or more
                            // arrives negative and 2^32 is added back. Example: low -2147483648
                            // becomes 2147483648. Each unit of nFileSizeHigh adds 2^32 bytes, so
                            // high 1 with low 0 gives 4294967296.
                            long filesize = findData.nFileSizeLow;
                            if (findData.nFileSizeLow < 0)
                                filesize += 4294967296;
                            if (findData.nFileSizeHigh > 0)
                                filesize += (findData.nFileSizeHigh * 4294967296);
                            fileitem.Size = filesize.ToString();
                            fileitem.SizeInBytes = filesize;
                            long highbits = findData.ftLastWriteTime.dwHighDateTime;
                            highbits = highbits << 32;
                            fileitem.ModifiedDate = DateTime.FromFileTime(highbits + (uint)findData.ftLastWriteTime.dwLowDateTime).ToString();
                            Files.Add(fileitem);
                        }
                    }
                    while (FindNextFile((findHandle), out findData));
                }
                else //Donothavepermissiontoaccess
                {
                    // When no search handle can be opened, nothing is listed; the status line and
                    // the transfer log report that access is denied for the path.
                    UpdateProgress(ObbeZa.Properties.strings.String_Donothavepermissiontoaccess + " : " + path, 0);
                    UpdateMultipleTransferLogsUI("Access denied for folder path " + path);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EnumerateLocalFolder : " + ex.ToString());
            }
            finally
            {
                // The handle is closed only when FindFirstFileW returned a valid one, including
                // after an exception partway through enumeration.
                if (findHandle != INVALID_HANDLE_VALUE)
                    FindClose(findHandle);
            }
            
            // Entries gathered before an exception are still added, so a failed enumeration can
            // show a partial list.
            LocalFileFoldersDetails.AddRange(Folders);
            LocalFileFoldersDetails.AddRange(Files);

            // filter out temp files rpctemp
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"\.rpctemp",
                                   System.Text.RegularExpressions.RegexOptions.Compiled);

            // Removes every entry whose name contains ".rpctemp" anywhere, matched
            // case-sensitively. For example "a.rpctemp" and "a.rpctemp.txt" are both hidden.
            LocalFileFoldersDetails = LocalFileFoldersDetails.Where(x => IsFileJALVERATemp(x.Folder, rx) == false).ToList();
        }

        /// <summary>
        /// Returns whether the name matches the given temp-file pattern.
        /// </summary>
        private bool IsFileJALVERATemp(string filename,System.Text.RegularExpressions.Regex rx)
        {
            if (rx.IsMatch(filename))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the current local path as FTLocalPath for App.hostMacID in HostDesc.ini; a write
        /// failure is only logged.
        /// </summary>
        private void SaveLocalDirectory(string sLocalPath)
        {
            try
            {
                IniFileForUnicode iniFileForUnicode = new IniFileForUnicode("HostDesc.ini");
                iniFileForUnicode.WriteUnicode("FTLocalPath", sLocalPath, App.hostMacID);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ SaveLocalDirectory : " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns a small icon for a list entry, based on the type code passed in. Type 1 is a
        /// folder, NodeType.DRIVE a drive and NodeType.PLAIN_FILE a file, picked by extension. Each
        /// image is cached in localIconCollection and frozen, so one frozen image is shared by
        /// every entry of that kind. Any other type code, or any exception, returns the rpcfile.png
        /// resource, loaded anew each time and not cached.
        /// </summary>
        private ImageSource GetLocalFileImage(string m_name, int nType)
        {
            ImageSource ImgSource;
            try
            {

                if (nType == 1)//"Directory")
                {
                    if (localIconCollection.ContainsKey("Folder"))
                    {
                        ImgSource = localIconCollection["Folder"];
                    }
                    else
                    {
                        ImgSource = BitmapSourceFromIcon(Etier.IconHelper.IconReader.GetDefaultFolderIcon(Etier.IconHelper.IconReader.IconSize.Small));
                        localIconCollection.Add("Folder", ImgSource);
                    }
                    // Freezing makes the bitmap immutable, so the cached instance can be reused by
                    // many list items and read from any thread.
                    ImgSource.Freeze();
                    return ImgSource;
                }
                else if (nType == (int)SharedConstant.NodeType.DRIVE)//"systemDirectory")
                {
                    if (localIconCollection.ContainsKey("Drive"))
                    {
                        ImgSource = localIconCollection["Drive"];
                    }
                    else
                    {
                        ImgSource = BitmapSourceFromIcon(Etier.IconHelper.IconReader.GetDefaultDriveIcon(Etier.IconHelper.IconReader.IconSize.Small));
                        localIconCollection.Add("Drive", ImgSource);
                    }
                    ImgSource.Freeze();
                    return ImgSource;
                }
                else if (nType == (int)SharedConstant.NodeType.PLAIN_FILE)//"files")
                {
                    // The extension runs from the last dot, so "a.tar.gz" gives ".gz" and
                    // shares an icon cache entry with every name of that extension. A name with
                    // no dot makes LastIndexOf return -1, Substring throws, and the fallback image is
                    // returned.
                    string extension = m_name.Substring(m_name.LastIndexOf("."));

                    if (localIconCollection.ContainsKey(extension))
                    {
                        ImgSource = localIconCollection[extension];
                    }
                    else
                    {
                        ImgSource = BitmapSourceFromIcon(Etier.IconHelper.IconReader.IconFromExtension(extension, Etier.IconHelper.IconReader.IconSize.Small));
                        localIconCollection.Add(extension, ImgSource);
                    }
                    ImgSource.Freeze();
                    return ImgSource;
                }
            }
            catch (Exception)
            {                
            }
            ImgSource = BitmapFrame.Create(System.Windows.Application.GetResourceStream(new Uri("/Images/rpcfile.png", UriKind.RelativeOrAbsolute)).Stream);
            ImgSource.Freeze();
            return ImgSource;
        }

        /// <summary>
        /// Filters double-clicks before navigating. A right-button double-click is marked handled
        /// only in the Computer view and never navigates. A click on empty space clears keyboard
        /// focus and the selection; a click on a column header only clears focus. During edit mode
        /// the click is ignored. Otherwise a pending rename is ended and the click is passed to
        /// LeftFolderListing_MouseDoubleClick.
        /// </summary>
        private void LeftList_MoseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    if (LeftHeader.Text.ToString() == "Computer")
                    {
                        e.Handled = true;
                    }
                    return;
                }
                // Hit testing at the click position finds whether the click fell on a list item, a
                // column header or neither.
                System.Windows.Point position = e.GetPosition((IInputElement)sender);
                HitTestResult hit = VisualTreeHelper.HitTest(LeftFolderListing, position);
                ListBoxItem item = VisualHelperClass.GetParentOfType<ListBoxItem>(hit.VisualHit);
                GridViewColumnHeader header = VisualHelperClass.GetParentOfType<GridViewColumnHeader>(hit.VisualHit);
                if ((item == null) && (header == null))
                {
                    IsManualKeyBoardFocus = true;
                    // As the MouseMove over the ListBox isn't be rised if there isn't 
                    // any ListBoxItem under the mouse pointer, we clear the 
                    // manual Keyboard focus (in case it previously had it)
                    Keyboard.ClearFocus();
                    LeftFolderListing.SelectedItem = null;
                    return;
                }
                else if ((item == null) && (header != null))
                {
                    IsManualKeyBoardFocus = true;
                    // IsManualKeyboard focus is set to true bcx it will clear the keyboard foucs it will get removed from rename control.
                    Keyboard.ClearFocus();
                    return;
                }
                else if (IsFolderAndFileInEditMode)
                {
                    return;
                }
                // Leaving rename restores the Name column to the width saved when the rename
                // began.
                if (_isFolderInRename)
                {
                    LeftName.Width = previousleftColumnWidth;
                    _isFolderInRename = false;
                }
                LeftFolderListing_MouseDoubleClick(sender, e);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftList_MoseDoubleClick : " + ex.ToString());
            }
        }

        /// <summary>
        /// Opens the selected entry. Its attributes are read again from disk, so an item that
        /// changed or vanished since the listing is handled correctly. A folder is listed; a file
        /// is started with Process.Start. A path that no longer exists is logged and the pane
        /// returns to the Computer view. Nothing happens when no item is selected.
        /// </summary>
        private void LeftFolderListing_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                LeftEdit = false;
                Mouse.OverrideCursor = Cursors.Wait;
                if (LeftFolderListing.SelectedItem != null)
                {
                    FolderItem item = new FolderItem();
                    item = LeftFolderListing.SelectedItem as FolderItem;
                    bool bIsValidPath = false;
                    try
                    {
                        // GetAttributes throws for a missing path, which leaves bIsValidPath
                        // false. The item's isFolder flag is updated from the current attributes.
                        FileAttributes attr = System.IO.File.GetAttributes((item.Path));
                        bIsValidPath = true;
                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                            item.isFolder = true;
                        else
                            item.isFolder = false;
                    }
                    catch (Exception)
                    {                        
                    }
                    if (bIsValidPath)
                    {
                        if (item.isFolder)
                        {
                            string sPath = (LeftFolderListing.SelectedItem as FolderItem).Path;
                            JALVERAConstants.LeftSourcePath = sPath;
                            LocalFilesFolderListing(sPath);
                        }
                        else
                        {
                            try
                            {
                                string sPath = (LeftFolderListing.SelectedItem as FolderItem).Path;
                                // A failure to start the file is swallowed, so the "is a file" log
                                // line below is still written.
                                Process.Start(sPath);
                                UpdateMultipleTransferLogsUI("Opened file path " + sPath);
                            }
                            catch (Exception)
                            {
                            }
                            RPCFTLog.WriteLogFile(item.Path + " is a file");
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile(item.Path + " : doesn't exists so navigating to Home");
                        if(item != null)
                        {
                            if (item.isFolder)
                            {
                                UpdateMultipleTransferLogsUI("Folder path " + item.Path + " does not exist");
                            }
                            else
                            {
                                UpdateMultipleTransferLogsUI("File path " + item.Path + " does not exist");
                            }
                        }
                        // This navigation records history and saves "Computer" as the last path,
                        // like any other listing.
                        LocalFilesFolderListing("Computer");
                    }
                }
                Mouse.OverrideCursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftFolderListing_MouseDoubleClick : " + ex.ToString());
            }
        }

        //this method is called while left or right pane is in smartphone or tablet directory it reall loads the icons from local hard drive with help of mapping of foldername
        public ImageSource GetSpecialFolderIcon(string foldername, string folderpath,bool Local=true)
        {
            // Icons are cached by folder name alone, so the first path seen for a name decides its
            // icon. Only local lookups add to the cache; remote ones return a fresh, uncached
            // default folder icon.
            if (SpecialIconCollection.ContainsKey(foldername))
            {
                return SpecialIconCollection[foldername];
            }
            if (Local)
            {
                ImageSource imageSource = BitmapSourceFromIcon(ExtractIconsFromPath(folderpath));
                SpecialIconCollection.Add(foldername, imageSource);
                imageSource.Freeze();
                return imageSource;
            }
            return GetDefaulrFolderImageSourceIcon();
        }

        //this method is called during the start where we are ectracting the foldericon icon from local drives and storing it in the Dictionary
        public ImageSource GetLocalSpecialFolderIcon(string foldername, string folderpath)
        {
            // On the first request for a name, the name-to-path pair is also recorded in
            // LocaltoRemoteSpecialIconPathsMapping. The shell icon read from that path is then
            // cached and frozen; later calls return it from the cache.
            if (LocalSpecialIconCollection.ContainsKey(foldername))
            {
                return LocalSpecialIconCollection[foldername];
            }
            //saving local foldername as key and folderpath as Value used while sending data in loaddirectory command
            if (!LocaltoRemoteSpecialIconPathsMapping.ContainsKey(foldername))
                LocaltoRemoteSpecialIconPathsMapping.Add(foldername, folderpath);
            ImageSource imageSource = BitmapSourceFromIcon(ExtractIconsFromPath(folderpath));
            LocalSpecialIconCollection.Add(foldername, imageSource);
            imageSource.Freeze();
            return imageSource;
        }

        /// <summary>
        /// Asks the shell for the small icon of a file-system path and returns it as a managed
        /// Icon.
        /// </summary>
        public Icon ExtractIconsFromPath(string path)
        {
            SHFILEINFO shellFileInfo = new SHFILEINFO();
            SHGetFileInfo(path, 0, ref shellFileInfo, (uint)Marshal.SizeOf(shellFileInfo), 0x101u); // SHGFI_ICON | SHGFI_SMALLICON
            // The caller gets a copy that owns its handle, so the shell's handle is destroyed here.
            System.Drawing.Icon icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shellFileInfo.hIcon).Clone();
            DestroyIcon(shellFileInfo.hIcon);
            return icon;
        }

        /// <summary>
        /// Picks the header icon. The Computer view, in any of its spellings, gets
        /// LocalRemotePCImage. A path matching a drop-down entry, with or without a trailing
        /// backslash, gets that entry's special-folder icon; any other path gets the default folder
        /// icon.
        /// </summary>
        private void UpdateLeftComboboxIcon(string sFolderPath)
        {
            try
            {
                ImageSource ImgForComboBox = null;
                if (sFolderPath == "Computer" || sFolderPath == ObbeZa.Properties.strings.Header_Computer || sFolderPath == "\\")
                {
                    ImgForComboBox = LocalRemotePCImage;
                }
                else
                {
                    //Checking whether the path is in local drop down if So then choosing special foldericons other wise choosing
                    //default folder image icon
                   string Key = localDropDownDict.Where(x => x.Value == sFolderPath || x.Value == sFolderPath + "\\" ||
                   (!string.IsNullOrEmpty(sFolderPath) && x.Value == sFolderPath.TrimEnd('\\'))).FirstOrDefault().Key;
                   
                    // FirstOrDefault on the dictionary yields a default pair with a null Key when
                    // nothing matches, which routes to the default folder icon. Example:
                    // "C:\Users\name\Desktop" matches the Desktop entry, whereas "D:\Docs" matches
                    // nothing.
                    if (string.IsNullOrEmpty(Key))
                    {
                        ImgForComboBox = GetDefaulrFolderImageSourceIcon();
                    }
                    else
                    {
                        ImgForComboBox = GetLocalSpecialFolderIcon(Key, sFolderPath);
                    }
                }
                if (ImgForComboBox != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        LeftComboBoxImage = ImgForComboBox;
                    });
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ UpdateLeftComboboxIcon : " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a new frozen default folder icon on each call; unlike GetLocalFileImage, it does
        /// not cache the result.
        /// </summary>
        private ImageSource GetDefaulrFolderImageSourceIcon()
        {
            System.Windows.Media.Imaging.BitmapSource imageSource = BitmapSourceFromIcon(Etier.IconHelper.IconReader.GetDefaultFolderIcon(Etier.IconHelper.IconReader.IconSize.Small));
            imageSource.Freeze();
            return imageSource;
        }
        #endregion

    }

}

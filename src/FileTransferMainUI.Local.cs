/*
 * Drives the local file pane: it moves between folders, keeps a history of visited folders,
 * creates and renames folders and files on disk, and turns a shell stock icon into a WPF image.
 * Navigation handlers all end in LocalFilesFolderListing, with LeftHeader's text and
 * JALVERAConstants.LeftSourcePath standing for the current path and "Computer" for the top view.
 * Back navigation pops PreviousLocalFolderPaths, and sPreviousLocalQueuePath holds the path most
 * recently recorded by UpdatePreviousPathToLocalQueue. Creating a folder runs CreateNewDirectory,
 * then selects and scrolls to the new item and lays out the list before SetCurrentItemInEditMode,
 * because the edit box is found in the visual tree. Committing an edit, by Return or by losing
 * focus, calls LocalRename, which relists the folder and reselects the item through the shared
 * LeftCurrentContextItem.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Borgstrup.EditableTextBlock;
using Etier.IconHelper;

namespace ObbeZa
{
    public partial class FileTransferMainUI
    {
        #region Folder Listing

        //To Find the the Local PC or Desktop icon from the o/s
        private ImageSource GetLocalAndRemotePCIcon()
        {
            // The handle in the returned Icon comes from SHGetStockIconInfo and is released by the
            // DestroyIcon call below, not by the Icon object.
            Icon icon = GetStockIcon(SIID_DESKTOPPC, 1);
            Bitmap bitmap = icon.ToBitmap();
            // GetHbitmap creates a new GDI bitmap that the caller owns, so it has to be released
            // with DeleteObject once WPF has made its own copy.
            IntPtr hBitmap = bitmap.GetHbitmap();
            ImageSource wpfBitmap =
                Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            // WPF has copied the pixels, so the HBITMAP, the Bitmap and the shell's icon handle
            // (which Icon.FromHandle does not own) are released here.
            DeleteObject(hBitmap);
            bitmap.Dispose();
            DestroyIcon(icon.Handle);
            // A frozen BitmapSource cannot be changed, and it can be read from any thread,
            // including outside the dispatcher that created it.
            wpfBitmap.Freeze();
            return wpfBitmap;
        }

        /// <summary>
        /// Asks the shell for one of its stock icons and wraps the handle it returns. The caller
        /// owns that handle and must release it.
        /// </summary>
        private Icon GetStockIcon(uint type, uint size)
        {
            SHSTOCKICONINFO iconInfo = new SHSTOCKICONINFO();
            // SHGetStockIconInfo checks cbSize against the structure size, so the field is set
            // before the call, using the size of the managed layout.
            iconInfo.cbSize = (UInt32)Marshal.SizeOf(iconInfo);

            // The caller's size value is ORed into the fixed flag passed to the shell. The call's
            // return code is not checked, so on failure hIcon is whatever the structure holds
            // afterwards.
            SHGetStockIconInfo(type, 256u | size, ref iconInfo);

            return System.Drawing.Icon.FromHandle(iconInfo.hIcon);
        }

        /// <summary>
        /// Frees the GDI bitmaps made by Bitmap.GetHbitmap in the two icon conversions in this
        /// file.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        // Makes a WPF image of an icon that the caller no longer needs: the icon, its Bitmap and
        // the HBITMAP made for the conversion are all released once WPF has copied the pixels.
        private static BitmapSource BitmapSourceFromIcon(Icon icon)
        {
            // Disposing the icon at the end of the using block is why callers must not use the
            // icon after passing it in.
            using (icon)
            using (Bitmap bitmap = icon.ToBitmap())
            {
                // The HBITMAP is created inside the using block and freed in the finally clause,
                // so it is released even when CreateBitmapSourceFromHBitmap throws.
                IntPtr hBitmap = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }

        //Local Refresh (to refresh the Local Folder or File)
        private void LocalRefresh_Click(object sender, RoutedEventArgs e)
        {            
            // Switching to the Wait cursor first also stops the hover handlers, which leave the
            // cursor alone while it is Wait. The reset to Arrow comes after the try/catch, so it
            // also runs after an error.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // For the Computer view only the stored path is set to a single backslash and
                // logged, and no listing call is made from here. Any other header text is taken as
                // a folder path and listed again.
                if (LeftHeader.Text.ToString() == "Computer")
                {
                    JALVERAConstants.LeftSourcePath = @"\";
                }
                else
                {
                    JALVERAConstants.LeftSourcePath = LeftHeader.Text.ToString();
                    LocalFilesFolderListing(JALVERAConstants.LeftSourcePath);
                }
                RPCFTLog.WriteLogFile("Local Refreshed...Path :[" + JALVERAConstants.LeftSourcePath + "]");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LocalRefresh_Click : " + ex.ToString());
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void LocalRefresh_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void LocalRefresh_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        //to change the mouse hover effect of Refresh button
        private void LocalRefresh_MouseEnter(object sender, MouseEventArgs e)
        {
            // This check keeps a running operation's Wait cursor from being replaced by the hand
            // cursor when the pointer moves over the button.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        //to change the mouse hover effect of Refresh button
        private void LocalRefresh_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the arrow only when no operation has set the Wait cursor, so leaving the
            // button during a listing keeps the busy cursor.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        //Home Button to show Home with Devices and dirves
        private void LocalHome_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Lists the top Computer view, with its drives and devices. Errors thrown by the
                // listing are logged here and not shown to the user.
                LocalFilesFolderListing(@"Computer");

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LocalHome_Click : " + ex.ToString());
            }
        }

        //to change the mouse hover effect of Home button
        private void LocalHome_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        //to change the mouse hover effect of Home button
        private void LocalHome_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        private void LocalHome_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void LocalHome_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }



        //Move to the Upper folder Path
        private void LocalFolderPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Clears the progress text and value before leaving the current folder.
            UpdateProgress("", 0);

            try
            {
                string sTempLocalPath = string.Empty;
                // PreviousLocalFolderPaths is a stack, so Pop returns the folder visited most
                // recently. When the stack is empty, nothing is listed and the temporary path
                // stays empty.
                if (PreviousLocalFolderPaths.Count > 0)
                {
                    sTempLocalPath = PreviousLocalFolderPaths.Pop();
                    if (!string.IsNullOrEmpty(sTempLocalPath))
                    {
                        bool isPathAvailable = false;
                        // The Computer view has no path on disk, so it is always taken as
                        // available. Any other path is checked with File.GetAttributes, which
                        // throws when neither a file nor a folder exists there.
                        if (sTempLocalPath == "Computer")
                        {
                            isPathAvailable = true;
                        }
                        else
                        {
                            try
                            {
                                var FileAttributes = File.GetAttributes(sTempLocalPath);
                                isPathAvailable = true;
                            }
                            catch (Exception) { }
                        }
                        if (isPathAvailable)
                        {
                            // Only history paths that still exist are listed. A path that no
                            // longer exists is reported and dropped, because it has already been
                            // popped from the stack.
                            LocalFilesFolderListing(sTempLocalPath, true, false);
                        }
                        else
                        {
                            UpdateMultipleTransferLogsUI("Folder path " + sTempLocalPath + " does not exist");
                            CommonUtilityFunctions.ShowMsgBox(this, "'" + sTempLocalPath + "' is unavaiable", 1, "");
                        }
                    }
                }
                // The popped path becomes the last recorded path, so a later
                // UpdatePreviousPathToLocalQueue call with that same path pushes nothing. For
                // example, with C:\A on the stack, going back sets the recorded path to C:\A, and
                // moving on to C:\D pushes C:\A again. When the stack was empty, the recorded path
                // becomes empty.
                sPreviousLocalQueuePath = sTempLocalPath;
                // The Back button is enabled or disabled again because the pop may have emptied
                // the stack.
                UpdatePreviousLocalFolderButtonUI();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in LocalFolderPrevious_Click " + ex.ToString());
            }
        }

        //To change the mouse hover effect of Previous button
        private void LocalFolderPrevious_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        //To change the mouse hover effect of Previous button
        private void LocalFolderPrevious_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        private void LocalFolderPrevious_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void LocalFolderPrevious_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        
        /// <summary>
        /// Records a visit to a folder. When the new path is not empty and differs from the last
        /// recorded path, the previous path is pushed onto the history and the new one replaces it.
        /// Repeated calls with the same path therefore add nothing, and an empty recorded path is
        /// never pushed.
        /// </summary>
        private void UpdatePreviousPathToLocalQueue(string sFolderpath)
        {
            try
            {
                if (!string.IsNullOrEmpty(sFolderpath) && (sFolderpath != sPreviousLocalQueuePath))
                {
                    if (!string.IsNullOrEmpty(sPreviousLocalQueuePath))
                        PreviousLocalFolderPaths.Push(sPreviousLocalQueuePath);

                    sPreviousLocalQueuePath = sFolderpath;
                }
                UpdatePreviousLocalFolderButtonUI();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in UpdatePreviousPathToLocalQueue " + ex.ToString());
            }
        }

        /// <summary>
        /// Enables the Back button at full opacity when there is history, and disables it at half
        /// opacity when the stack is empty. Properties are written only when the state changes.
        /// </summary>
        private void UpdatePreviousLocalFolderButtonUI()
        {
            try
            {
                // Dispatcher.Invoke runs the update on the UI thread, so this method can also be
                // called from other threads. It blocks until the update has finished.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (PreviousLocalFolderPaths.Count > 0)
                    {
                        if (LocalFolderPrevious.IsEnabled == false)
                        {
                            LocalFolderPrevious.IsEnabled = true;
                            LocalFolderPrevious.Opacity = 1;
                        }
                    }
                    else
                    {
                        if (LocalFolderPrevious.IsEnabled)
                        {
                            LocalFolderPrevious.IsEnabled = false;
                            LocalFolderPrevious.Opacity = 0.5;
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in UpdatePreviousLocalFolderButtonUI " + ex.ToString());
            }
        }

        //To go to the upper folder
        private void LocalFolderUp_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateProgress("", 0);
            try
            {
                // Nothing happens in the Computer view, because it has no parent folder.
                if (LeftHeader.Text != "Computer")
                {
                    // Trailing backslashes are trimmed first, so that LastIndexOf finds the
                    // separator before the last folder name and not the trailing one.
                    string trimmedPath = LeftHeader.Text.TrimEnd('\\');
                    string parentPath = string.Empty;
                    // A trimmed path of two characters or fewer, such as C: from C:\, is a drive
                    // root and leads to the Computer view.
                    if (trimmedPath.Length > 2)
                    {
                        // Example: C:\Data\Docs\ trims to C:\Data\Docs, and its last backslash is
                        // at index 7, giving C:\Data, which becomes C:\Data\ below. C:\Data gives
                        // C: and then C:\. Text with no backslash gives the single backslash,
                        // which means Computer.
                        if (trimmedPath.LastIndexOf(@"\") > 0)
                        {
                            parentPath = trimmedPath.Substring(0, trimmedPath.LastIndexOf(@"\"));
                        }
                        else
                        {
                            parentPath = @"\";
                        }
                    }
                    else
                    {
                        parentPath = @"\";
                    }
                    string strParentDIrectory = string.Empty;
                    // A backslash is added so the listing always gets a folder path ending in a
                    // separator. A parent that is exactly the single backslash is handled just
                    // below.
                    if (!parentPath.EndsWith(@"\"))
                        strParentDIrectory = parentPath + @"\";
                    else
                        strParentDIrectory = parentPath;

                    // A single backslash means there is no parent left, so the Computer view is
                    // shown.
                    if (strParentDIrectory == @"\")
                    {
                        LocalFilesFolderListing(@"Computer");
                    }
                    else
                    {
                        LocalFilesFolderListing(strParentDIrectory);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in LocalFolderUp_Click " + ex.ToString());
            }

            Mouse.OverrideCursor = Cursors.Arrow;
        }

        //To change the mouse hover effect of Up button
        private void LocalFolderUp_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        //To change the mouse hover effect of Up button
        private void LocalFolderUp_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        private void LocalFolderUp_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void LocalFolderUp_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        //To goto the folder path given in the textbox
        private void LeftHeader_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Only Return or Enter submits the typed path. Other keys are left to the text
                // box.
                if ((e.Key == Key.Return) || (e.Key == Key.Enter))
                {
                    // Computer is matched without regard to case or surrounding spaces, and a lone
                    // backslash is also read as a request for the Computer view.
                    if ((LeftHeader.Text.ToString().ToLower().Trim() != "computer") && (LeftHeader.Text.ToString().Trim() != @"\"))
                    {
                        // When the typed text names an existing file, nothing is done and the text
                        // stays in the header.
                        if (!File.Exists(LeftHeader.Text.ToString()))
                        {
                            if (Directory.Exists(LeftHeader.Text.ToString()))
                            {
                                LocalFilesFolderListing(LeftHeader.Text.ToString());
                            }
                            else
                            {
                                UpdateMultipleTransferLogsUI("Folder path " + LeftHeader.Text.ToString() + " does not exist");
                                CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_SpecifiedLocalPathdoesnotexist, 1, "");

                                // After a bad path, the header text and icon return to the last
                                // listed folder. When that is empty or the Computer backslash,
                                // they return to the Computer label instead.
                                if (!string.IsNullOrEmpty(JALVERAConstants.LeftSourcePath) && JALVERAConstants.LeftSourcePath != @"\")
                                {
                                    LeftHeader.Text = JALVERAConstants.LeftSourcePath;

                                    UpdateLeftComboboxIcon(JALVERAConstants.LeftSourcePath);
                                }
                                else
                                {
                                    LeftHeader.Text = global::ObbeZa.Properties.strings.Header_Computer;
                                    UpdateLeftComboboxIcon(global::ObbeZa.Properties.strings.Header_Computer);
                                }
                            }
                        }
                    }
                    else
                    {
                        LocalFilesFolderListing(@"Computer");
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftHeader_KeyDown : " + ex.ToString());
            }
        }

        //To navigate the path given by combobox
        private void LeftHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Returns at once while bLocalHeaderChangeFromListing is set, so selection changes
                // made while the flag is raised do not start another listing.
                if (bLocalHeaderChangeFromListing) return;

                FolderItem selection = (FolderItem)LeftHeader.SelectedValue;
                if (selection == null)
                    return;
                string label = selection.DisplayName;
                string strPath = string.Empty;
                // The drop-down shows display names, and localDropDownDict maps each one to its
                // real path. When the label is missing, TryGetValue leaves strPath null and that
                // null is passed on.
                localDropDownDict.TryGetValue(label, out strPath);

                LocalFilesFolderListing(strPath, false);

                UpdateLeftComboboxIcon(strPath);                
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftHeader_SelectionChanged : " + ex.ToString());
            }
        }
        //To Create a New Folder
        private void LeftNewFolder_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The selected row decides where the new folder goes, and it also becomes the
                // context item later used by LocalRename.
                LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;
                string strParentPath = string.Empty;
                if (LeftCurrentContextItem != null)
                {
                    if (LeftCurrentContextItem.isFolder)
                    {
                        // When a folder row is selected, the new folder is created beside it, not
                        // inside it. The parent is cut up to and including the last separator, so
                        // C:\Data\Logs gives C:\Data\. A selected file, or no selection, falls
                        // back to the header path.
                        strParentPath = LeftCurrentContextItem.Path.Substring(0, LeftCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    }
                    else
                    {
                        strParentPath = LeftHeader.Text.ToString();
                    }
                }
                else
                {
                    strParentPath = LeftHeader.Text.ToString();
                }

                // The early return skips the cursor reset at the end of the method, so the cursor
                // is reset here.
                if (string.IsNullOrEmpty(strParentPath))
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return;
                }

                //Create a New Folder in parent path
                FolderItem fi = CreateNewDirectory(strParentPath);

                //if new Folder created
                if (fi != null)
                {
                    //select the new Created Folder(Now the new folder is updated in LeftFolderList collection)
                    LeftFolderListing.SelectedItem = LeftCurrentContextItem = fi;

                    //Select the  newly created Folder item
                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                    // ScrollIntoView followed by UpdateLayout makes the list generate the row for
                    // the new item. SetCurrentItemInEditMode searches the visual tree and would
                    // not find a row that has not been created yet.
                    LeftFolderListing.UpdateLayout();

                    //Set the forlder in the edit mode
                    var success = SetCurrentItemInEditMode(true, sender);
                    // When no editable text block is found for the new item, the folder is listed
                    // again so the view matches the disk.
                    if (!success)
                    {
                        //Fill the Local listview contents again
                        LocalFilesFolderListing(JALVERAConstants.LeftSourcePath);
                    }
                    // Reports success once the folder exists on disk, whether or not edit mode was
                    // entered.
                    UpdateProgress(global::ObbeZa.Properties.strings.Text_Foldercreatedsuccessfully + " : " + fi.Path, 0);
                }
            }
            catch (Exception ex)
            {
                UpdateProgress(global::ObbeZa.Properties.strings.Text_Foldercreationfailed, 0);
                RPCFTLog.WriteLogFile("Exeception in LeftNewFolder_Click  " + ex.ToString());
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        //To create a new Directory inside the given parent folder
        private FolderItem CreateNewDirectory(string parentFolder)
        {
            // The default name comes from the localized resources, so the numbered names below
            // follow the language in use.
            String defaultFolder = global::ObbeZa.Properties.strings.String_NewFolder;
            String directoryName = defaultFolder;
            String newPath = directoryName;

            try
            {
                // A missing parent returns null without a message, and the callers then do nothing
                // more.
                if (!Directory.Exists(parentFolder))
                { return null; }//Check the paretn Directory is Exists

                newPath = Path.Combine(parentFolder, defaultFolder); // first try just "New Folder" as folder name
                int iDir = 1;
                // Tries the default name first, then appends 1, 2 and so on until a free name is
                // found. For example, when the default name and the default name with 1 both
                // exist, the loop stops at the default name with 2, and iDir is then 3.
                while (Directory.Exists(newPath)) // loop until unused "New Folder" name is found
                {
                    directoryName = String.Format("{0} {1}", defaultFolder, iDir); // second = "New Folder 1" and so on
                    newPath = Path.Combine(parentFolder, directoryName);
                    iDir++;
                }
                Directory.CreateDirectory(newPath); // create the new directory

                // create a new item to be shown in the treeview
                FolderItem newItem = new FolderItem();
                newItem.Folder = directoryName;
                newItem.isFolder = true;
                newItem.Path = newPath;

                //assign the folder icon
                newItem.Image = IconReader.GetFolderIcon(newItem.Path, IconReader.IconSize.Small, IconReader.FolderType.Closed);
                // The modified date is the current local time rather than a time read back from
                // the file system.
                newItem.ModifiedDate = DateTime.Now.ToString();

                //Create a New Folder in the parent path also in leftlist collection
                ObservableCollection<FolderItem> tempFolderList = new ObservableCollection<FolderItem>();
                // A new collection is built from the rows currently shown, with the new item added
                // at the end, and it replaces ItemsSource. The new folder therefore appears last
                // until the next full listing.
                foreach (var item in LeftFolderListing.Items)
                {
                    tempFolderList.Add(item as FolderItem);
                }
                tempFolderList.Add(newItem);
                LeftFolderListing.ItemsSource = tempFolderList;
                UpdateMultipleTransferLogsUI("Folder path " + newPath + " created");        
                return newItem;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exeception in CreateNewDirectory  " + ex.ToString());
                // newPath here is the last path that was tried, so the message names the folder
                // that could not be created.
                UpdateProgress(global::ObbeZa.Properties.strings.Text_Thefolder + "  \"" + newPath + "\" " + global::ObbeZa.Properties.strings.Text_couldnotbecreatedAccessisdenied, 0);
                UpdateMultipleTransferLogsUI("Folder path " + newPath + " could not be created");
                CommonUtilityFunctions.ShowSmallMsgBox(this, "Could not create the folder", 1, "");
            }
            return null;
        }
        //To Create a New Folder in Top Panel
        private void LeftTopPanelCreateNewFolderClick(object sender, RoutedEventArgs e)
        {
            // Unlike LeftNewFolder_Click, this ignores the selection and always creates the folder
            // inside the path shown in the header.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                string strParentPath = LeftHeader.Text;
                // The empty-header return skips the final cursor reset, so the cursor is reset
                // before returning.
                if (string.IsNullOrEmpty(strParentPath))
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return;
                }

                //Create a New Folder in parent path
                FolderItem fi = CreateNewDirectory(strParentPath);

                //if new Folder created
                if (fi != null)
                {
                    //select the new Created Folder(Now the new folder is updated in LeftFolderList collection)
                    LeftFolderListing.SelectedItem = fi;
           
                    //Select the  newly created Folder item
                    LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                    // The row for the new item has to exist before SetCurrentItemInEditMode looks
                    // for its text block, which is why the list is scrolled and laid out first.
                    LeftFolderListing.UpdateLayout();
                    
                    //Set the forlder in the edit mode
                    var success = SetCurrentItemInEditMode(true ,sender);
                    // When edit mode could not be entered, the current folder is listed again from
                    // the stored source path.
                    if (!success)
                    {
                        //Fill the LOcal Listview contents again 
                        LocalFilesFolderListing(JALVERAConstants.LeftSourcePath);
                    }

                    UpdateProgress(global::ObbeZa.Properties.strings.Text_Foldercreatedsuccessfully + " : " + fi.Path, 0);
                }
            }
            catch (Exception ex)
            {
                UpdateProgress(global::ObbeZa.Properties.strings.Text_Foldercreationfailed, 0);
                RPCFTLog.WriteLogFile("Exeception in new folder creation  " + ex.ToString());
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Puts the selected row's name into inline edit mode and returns true only when that
        /// succeeds. The row is found as the first EditableTextBlock in the visual tree whose text
        /// equals the item's Folder value, so two rows showing the same text resolve to the one
        /// found first.
        /// </summary>
        private bool SetCurrentItemInEditMode(bool EditMode, object sender)
        {
            var retValue = false;
            if (this.LeftFolderListing.SelectedItem is FolderItem)
            {
                LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;

                var childTxtbox = this.FindVisualChildren<EditableTextBlock>(LeftFolderListing).Where(x => x.Text == LeftCurrentContextItem.Folder);
                foreach (EditableTextBlock txtbox in childTxtbox)
                {
                    if (txtbox.Text == LeftCurrentContextItem.Folder)
                    {
                        if (txtbox.IsEditable)
                        {
                            txtbox.IsInEditMode = true;
                            retValue = true;
                            _isFolderInRename = true;
                            // The current Name column width is saved before it is widened, so that
                            // it can be restored later.
                            previousleftColumnWidth = LeftName.Width;
                            // The column is widened to 30 pixels more than the text block's
                            // rendered width when it is narrower. For example, a 150-pixel text
                            // block in a 130-pixel column sets the width to 180.
                            if (LeftName.Width <= txtbox.ActualWidth + 30)
                            {
                                LeftName.Width = txtbox.ActualWidth + 30;
                            }
                            break;
                        }
                        // The loop always stops at the first matching text. When that block is not
                        // editable, the result stays false.
                        break;
                    }
                }
            }
            return retValue;
        }

        private void LeftTopPanelCreateNewFolderBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void LeftTopPanelCreateNewFolderBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        //to change the mouse hover effect of New Folder button
        private void LeftTopPanelCreateNewFolderBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        //to change the mouse hover effect of New Folder button
        private void LeftTopPanelCreateNewFolderBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }


        /// <summary>
        /// Every key press marks the left pane as being edited. Only Return commits the name, and
        /// it clears that mark again.
        /// </summary>
        private void EditableTextBlock_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                LeftEdit = true;
                if (e.Key == Key.Return)
                {
                    LeftEdit = false;
                    LocalRename(sender);
                    // After the rename, the Name column goes back to a fixed width of 130, not to
                    // the saved previous width.
                    LeftName.Width = 130;
                    ignoreEnter = true;
                    _isFolderInRename = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EditableTextBlock_KeyDown : " + ex.ToString());
            }
        }

        private void EditableTextBlock_LostKeyboardFocus_1(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // When IsRenameCallMultipletime is set, no rename is done, but the column width is
                // still reset below.
                if (!IsRenameCallMultipletime)
                {
                    // anyWhereClick is true only for the length of this rename call, so that
                    // LocalRename does not show the empty-name message when the edit ends because
                    // focus moved away.
                    anyWhereClick = true;
                    LocalRename(sender);
                    anyWhereClick = false;
                }
                LeftName.Width = 130;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EditableTextBlock_LostKeyboardFocus_1 : " + ex.ToString());
            }
        }

        //Rename the file/folder
        private void LocalRename(object sender)
        {
            try
            {
                IsFolderAndFileInEditMode = false;
                Boolean isFolderlistUpdate = false;
                string sourceDirectory = string.Empty;
                string destinationDirectory = string.Empty;
                bool sFileRename = false;
                // The new name is the edit box's text with spaces trimmed from both ends. It is
                // compared with the context item's display name only to decide whether a success
                // message is shown.
                string fileName = (sender as EditableTextBlock).Text;
                fileName = fileName.Trim();
                if(LeftCurrentContextItem == null)
                {
                    RPCFTLog.WriteLogFile("LeftCurrentContextItem is null @ LocalRename");
                    return;
                }
                if (LeftCurrentContextItem.DisplayName != fileName)
                {
                    sFileRename = true;
                }
                // Folders and files follow the same steps, except for the existence check and the
                // folder update. The steps are: build the target path in the same parent folder,
                // move it on disk, list the folder again, and reselect the item.
                if (LeftCurrentContextItem.isFolder)
                {
                    sourceDirectory = LeftCurrentContextItem.Path;
                    sourceDirectory = sourceDirectory.Trim();

                    //get the parent directory of selected file/folder
                    string strPath = LeftCurrentContextItem.Path.Substring(0, LeftCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                    //Get the Directory Path
                    destinationDirectory = strPath + fileName; 
                    destinationDirectory = destinationDirectory.Trim();
                    try
                    {
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            // When the target path equals the source, nothing is moved and no
                            // message is shown. isFolderlistUpdate stays false, so the old path is
                            // reselected.
                            if (sourceDirectory != destinationDirectory)
                            {
                                // Only an existing folder at the target path stops the move. In
                                // that case the item is reported as already existing and its old
                                // name is kept.
                                if (!Directory.Exists(destinationDirectory))
                                {
                                    Directory.Move(sourceDirectory, destinationDirectory);
                                    isFolderlistUpdate = true;
                                    UpdateMultipleTransferLogsUI("Folder path " + sourceDirectory + " renamed to " + destinationDirectory);
                                }
                                else//if a folder exists with the same path
                                {
                                    IsFolderAndFileInEditMode = false;
                                    RPCFTLog.WriteLogFile("LocalRename Folder Exists : " + destinationDirectory);
                                    UpdateMultipleTransferLogsUI("Folder path " + destinationDirectory + " already exists");
                                    CommonUtilityFunctions.ShowMsgBox(this, "An item with this name already exists in the path \'" + destinationDirectory + "'", 1, "");
                                }
                            }
                        }
                        else
                        {
                            // An empty name is reported only when Return was pressed. When focus
                            // moved away, the edit is dropped without a message.
                            if (!anyWhereClick)
                            {
                                RPCFTLog.WriteLogFile("Local Rename Folder Name is Empty");
                                UpdateMultipleTransferLogsUI("Folder path " + sourceDirectory + " could not be renamed to " + destinationDirectory);
                                CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Couldnotrenamethefolder, 1, "");
                            }                                
                        }
                        IsFolderAndFileInEditMode = false;
                    }
                    catch (Exception ex)
                    {
                        IsFolderAndFileInEditMode = false;
                        RPCFTLog.WriteLogFile("Exception in LocalRename Folder" + ex.ToString());
                        UpdateMultipleTransferLogsUI("Folder path " + sourceDirectory + " could not be renamed to " + destinationDirectory);

                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Couldnotrenamethefolder, 1, "");
                    }
                    // The folder is listed again whatever happened above, so the view shows what
                    // is actually on disk before the item is reselected.
                    LocalFilesFolderListing(JALVERAConstants.LeftSourcePath);
                    try
                    {

                        // The item is reselected by its old path when no move happened, and by its
                        // new path after a successful move. First throws when no listed item
                        // matches, and the empty catch lets the method finish without any
                        // selection.
                        if (!isFolderlistUpdate)
                        {
                            FolderItem reselectedItem = new FolderItem();
                            reselectedItem = LeftFolderList.ToList().Where(x => x.Path == sourceDirectory).ToList().First();
                            LeftFolderListing.SelectedItem = LeftCurrentContextItem = reselectedItem;
                            LeftFolderListing.UpdateLayout();
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                        }

                        else
                        {
                            FolderItem reselectedItem = LeftFolderList.ToList().Where(x => x.Path == destinationDirectory).ToList().First();
                            LeftFolderListing.SelectedItem = LeftCurrentContextItem = reselectedItem;
                            LeftFolderListing.UpdateLayout();
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                            if (sFileRename)
                            {


                                UpdateProgress(global::ObbeZa.Properties.strings.Text_Successfullyrenamedthefilefolder, 0);
                            }
                            IsFolderAndFileInEditMode = false;
                        }
                    }
                    catch (Exception e) { }
                }
                else
                {
                    sourceDirectory = LeftCurrentContextItem.Path;
                    sourceDirectory = sourceDirectory.Trim();

                    //get the parent directory of selected file/folder
                    string strPath = LeftCurrentContextItem.Path.Substring(0, LeftCurrentContextItem.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                    //Get the Directory Path
                    destinationDirectory = strPath + fileName;
                    destinationDirectory = destinationDirectory.Trim();
                    try
                    {
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            if (sourceDirectory != destinationDirectory)
                            {                                
                                // In the file branch, the check is for an existing file at the
                                // target path, and Directory.Move is used to move the file.
                                if (!File.Exists(destinationDirectory))
                                {
                                    Directory.Move(sourceDirectory, destinationDirectory);
                                    // The item's Folder value is updated before the folder is
                                    // listed again.
                                    LeftCurrentContextItem.Folder =
                                        fileName;
                                    isFolderlistUpdate = true;
                                    UpdateMultipleTransferLogsUI("File path " + sourceDirectory + " renamed to " + destinationDirectory);
                                }
                                else//if a file exists with the same path
                                {
                                    RPCFTLog.WriteLogFile("LocalRename File Exists : " + destinationDirectory);
                                    UpdateMultipleTransferLogsUI("File path " + destinationDirectory + " already exists");
                                    CommonUtilityFunctions.ShowMsgBox(this, "An item with this name already exists in the path \'" + destinationDirectory + "'", 1, "");
                                }
                            }

                        }
                        else//if the file name is empty
                        {
                            // As with folders, the empty-name message appears only when the rename
                            // was not started by a loss of focus.
                            if (!anyWhereClick)
                            {
                                RPCFTLog.WriteLogFile("Local Rename File Name is Empty");
                                UpdateMultipleTransferLogsUI("File path " + sourceDirectory + " could not be renamed to " + destinationDirectory);
                                CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Couldnotrenamethefile, 1, "");
                            }                                
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("Exeception in LocalRename File  " + ex.ToString());
                        UpdateMultipleTransferLogsUI("File path " + sourceDirectory + " could not be renamed to " + destinationDirectory);
                        CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Couldnotrenamethefile, 1, "");
                    }
                    // Listed again from the stored source path, so the renamed file shows up with
                    // its new name before it is reselected.
                    LocalFilesFolderListing(JALVERAConstants.LeftSourcePath);
                    try
                    {

                        // Reselects by the source path when nothing was moved and by the target
                        // path after a move. A missing match throws from First, and the empty
                        // catch ignores it.
                        if (!isFolderlistUpdate)
                        {
                            FolderItem reselectedItem = LeftFolderList.ToList().Where(x => x.Path == sourceDirectory).ToList().First();
                            LeftFolderListing.SelectedItem = LeftCurrentContextItem = reselectedItem;
                            LeftFolderListing.UpdateLayout();
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                        }

                        else
                        {
                            FolderItem reselectedItem = LeftFolderList.ToList().Where(x => x.Path == destinationDirectory).ToList().First();
                            LeftFolderListing.SelectedItem = LeftCurrentContextItem = reselectedItem;
                            LeftFolderListing.UpdateLayout();
                            LeftFolderListing.ScrollIntoView(LeftFolderListing.SelectedItem);
                            if (sFileRename)
                            {
                                UpdateProgress(global::ObbeZa.Properties.strings.Text_Successfullyrenamedthefilefolder, 0);
                            }
                            IsFolderAndFileInEditMode = false;
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LocalRename : " + ex.ToString());
            }

            // The cursor is reset after all branches, but not after the early return for a null
            // context item.
            Mouse.OverrideCursor = Cursors.Arrow;
        }


        //To change the Folder/file name with the same name entered in Texbox
        private void LeftRename_Click(object sender, RoutedEventArgs e)
        {
            // Starts inline editing of the selected row, as SetCurrentItemInEditMode does, but
            // reports no result. Committing the new name is left to the text block's key and focus
            // handlers.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (LeftFolderListing.SelectedItem != null)
                {
                    LeftCurrentContextItem = LeftFolderListing.SelectedItem as FolderItem;
                    // Rows are matched by their displayed text against the item's Folder value.
                    // Only the first match is looked at, and editing begins only when that block
                    // is editable.
                    foreach (var txtbox in this.FindVisualChildren<EditableTextBlock>(LeftFolderListing).Where(x => x.Text == LeftCurrentContextItem.Folder))
                    {
                        if (txtbox.Text == LeftCurrentContextItem.Folder)
                        {
                            if (txtbox.IsEditable)
                            {
                                // The column width is saved before any widening, so that the width
                                // from before the rename is what gets kept.
                                previousleftColumnWidth = LeftName.Width;
                                txtbox.IsInEditMode = true;
                                _isFolderInRename = true;
                                // The column is widened to 30 pixels more than the text block's
                                // rendered width when it is narrower, so the whole name stays
                                // visible while it is edited.
                                if (LeftName.Width <= (txtbox.ActualWidth + 30))
                                {
                                    LeftName.Width = txtbox.ActualWidth + 30;
                                }
                                break;
                            }
                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ LeftRename_Click : " + ex.ToString());
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }


        #endregion
    }
}

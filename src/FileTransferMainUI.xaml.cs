/*
 * Code-behind for the file-transfer window. It cleans file names, lists local drives and their
 * free space, and base64-encodes host descriptions that contain characters outside a plain
 * pattern. It also runs the borderless window chrome, the tooltips, and the custom scroll-bar and
 * mouse-wheel handling. Transfer status and progress arrive from worker threads and are written to
 * the UI through the Dispatcher. They share per-transfer byte totals kept under a lock and file
 * paths held in static App fields. Closing can be vetoed while a transfer runs; Closed stops
 * running transfers, clears the saved process id in the INI file and ends the process.
 */
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using WebSocketSharp;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for FileTransferMainUI.xaml
    /// </summary>
    public partial class FileTransferMainUI : Window, INotifyPropertyChanged, IDropTarget
    {
        /// <summary>
        /// Removes control characters and the characters / * ? " &lt; &gt; | from the text and
        /// leaves everything else, including backslashes and colons, as it is. For example
        /// "a*b?.txt" becomes "ab.txt". The method cleans the text rather than rejecting it, and a
        /// null argument throws at the first Contains call.
        /// </summary>
        public string ValidateFilePath(string tempPath)
        {
            // The Contains chain only decides whether any replacing is needed; text that has none
            // of these characters is returned as the same instance.
            if (tempPath.Contains("\a") || tempPath.Contains("\b") || tempPath.Contains("\f") || tempPath.Contains("\n") || tempPath.Contains("\r") || tempPath.Contains("\t") ||  tempPath.Contains("\v") || tempPath.Contains("\0") || tempPath.Contains("/") || tempPath.Contains("*") || tempPath.Contains("?") || tempPath.Contains("\"") || tempPath.Contains("<") || tempPath.Contains(">") || tempPath.Contains("|")  )
            {
                // Each Replace removes every occurrence of its character, so the order of the
                // calls does not change the result.
                tempPath = tempPath.Replace("\a", "").Replace("\b", "").Replace("\f", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace("\v", "").Replace("\0", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("/", "");
            }
            return tempPath;

        }
        /// <summary>
        /// Builds the list of drive names without their trailing backslash, for example "C:\"
        /// becomes "C:", and leaves out optical drives.
        /// </summary>
        private List<string> GetSystemDrives()
        {
            List<string> temp = new List<string>();
            try
            {
                // If enumeration throws partway through, the catch logs the error and the method
                // returns the drives collected so far, possibly none.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.CDRom)
                    {
                        string _Name = d.Name;
                        // Only one trailing backslash is removed; a name without one is added as
                        // it is.
                        if (d.Name.EndsWith(@"\"))
                        {
                            _Name = d.Name.Remove(d.Name.Length - @"\".Length, @"\".Length);
                        }
                        temp.Add(_Name);
                    }
                }

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ EnumerateDrives : " + ex.ToString());
            }
            return temp;
        }

        /// <summary>
        /// Returns free bytes for a drive, or 0 when every attempt fails. A name found in
        /// SystemDrivers is read through DriveInfo. Any other name, or a DriveInfo failure, falls
        /// back to GetDiskFreeSpaceEx on LeftSourcePath. So sdrive chooses the method, while
        /// LeftSourcePath is the path actually measured by the fallback.
        /// </summary>
        public long GetDriveFreeSpace(string sdrive, string LeftSourcePath)
        {
            long bytes = 0;
            try
            {

                // The comparison is an exact string match, so "C:" and "C:\" are treated
                // differently; GetSystemDrives produces the form without the backslash.
                if (SystemDrivers.Contains(sdrive))
                {
                    try
                    {
                        DriveInfo dinfo = new DriveInfo(sdrive);

                        bytes = dinfo.AvailableFreeSpace;
                    }
                    catch(Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ GetDriveFreeSpace DriveInfo : " + ex.ToString());

                        // The fallback takes the last of the three values written by
                        // GetDiskFreeSpaceEx. The DriveInfo path uses AvailableFreeSpace instead,
                        // so the two routes may report different figures for the same volume.
                        long free = 0; long total = 0; long total_free = 0;
                        GetDiskFreeSpaceEx(LeftSourcePath, ref free, ref total, ref total_free);
                        bytes = total_free;
                    }
                }
                else
                {
                    // Drives not in the list, such as mapped or network paths, are measured only
                    // through the native call on the source path.
                    long free = 0; long total = 0; long total_free = 0;
                    GetDiskFreeSpaceEx(LeftSourcePath, ref free, ref total, ref total_free);
                    bytes = total_free;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ GetDriveFreeSpace : " + ex.ToString());
            }
            return bytes;
        }
        /// <summary>
        /// Returns true when a non-empty text contains anything outside ASCII letters, digits,
        /// underscore, space, apostrophe and hyphen, and copies the same result into
        /// IsUnicodeSpecialString. For example "Host-01" gives false and "Hôte" gives true. For
        /// empty text the loop never runs, so it returns false and leaves the ref flag unchanged.
        /// </summary>
        public bool IsSpecialCharacter(string hostDes,ref bool IsUnicodeSpecialString)
        {
            bool IsSpecialString = false;
            bool IsSpecialChar = false;
            // The + quantifier means an empty string fails the pattern, but the empty loop below
            // keeps that from counting.
            Regex regex = new Regex("^[a-zA-Z0-9_ '-]+$");

            if (!regex.IsMatch(hostDes))
            {
                IsSpecialString = true;
            }
            
            // Once the pattern has failed, the first character already meets the condition, so the
            // loop stops after one step. If the pattern matched, only ASCII characters are present
            // and the loop runs to the end with both flags false.
            foreach (char character in hostDes.ToCharArray())
            {
                if (((char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.OtherLetter) || IsSpecialString) || IsLetterWithDiacritics(character))
                {
                    IsSpecialChar = true;
                    IsUnicodeSpecialString = true;
                    break;
                }
                else
                {
                    IsSpecialChar = false;
                    IsUnicodeSpecialString = false;
                }
            }

            return IsSpecialChar;

        }
        /// <summary>
        /// Decomposes the character to Unicode form D and returns true when that gives a base
        /// letter followed only by non-spacing marks. For example 'é' becomes 'e' plus a combining
        /// acute accent, which gives true, while 'e' stays one character and gives false.
        /// </summary>
        private bool IsLetterWithDiacritics(char c)
        {
            var normalizedChar = c.ToString().Normalize(NormalizationForm.FormD);
            // Characters with no decomposition stay one char long and return false here.
            if (normalizedChar.Length > 1 && char.IsLetter(normalizedChar[0]))
            {
                return normalizedChar.Skip(1).All(c2 => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c2) == System.Globalization.UnicodeCategory.NonSpacingMark);
            }
            return false;
        }
        /// <summary>
        /// Encodes the host description as UTF-8 and then base64 when the private check below flags
        /// it, and otherwise returns it unchanged. For example "Hôte" is encoded, while "Host 01"
        /// (7 characters) is returned as it is.
        /// </summary>
        public string ConvertToBase64(string HostDes)
        {
            if (IsSpecialCharacter(HostDes))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(HostDes);
                return Convert.ToBase64String(bytes);
            }
            else
                return HostDes;
        }

        /// <summary>
        /// Same test as the public overload, with one more rule: any text whose trimmed length is
        /// exactly 8 counts as special even if it matches the pattern. "ABCDEFGH" is therefore
        /// flagged and base64-encoded by ConvertToBase64. Empty text still returns false because
        /// the loop never runs.
        /// </summary>
        private bool IsSpecialCharacter(string hostDes)
        {
            bool IsSpecialString = false;
            bool IsSpecialChar = false;
            Regex regex = new Regex("^[a-zA-Z0-9_ '-]+$");

            if (!regex.IsMatch(hostDes))
            {
                IsSpecialString = true;
            }

            foreach (char character in hostDes.ToCharArray())
            {
                // The length test does not depend on the character, so for an 8-character trimmed
                // text the loop stops at the first character.
                if (((char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.OtherLetter) || IsSpecialString) || IsLetterWithDiacritics(character) || hostDes.Trim().Length == 8)
                {
                    IsSpecialChar = true;
                    break;
                }
                else
                    IsSpecialChar = false;
            }

            return IsSpecialChar;

        }
        /// <summary>
        /// Lets the borderless window be dragged by pressing the left button anywhere that raises
        /// this event. DragMove throws when the left button is not down, and the catch logs that.
        /// </summary>
        private void FileTransferMainUIWindow_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton.Equals(System.Windows.Input.MouseButton.Left))
                {
                    DragMove();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception Window_MouseDown : " + ex.ToString());
            }
        }

        #region window
        private void ObbeZa_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        /// <summary>
        /// Saves the current window state in App.FTMainWindowState so that other code can read it.
        /// </summary>
        private void ObbeZa_StateChanged(object sender, EventArgs e)
        {
            try
            {
                App.FTMainWindowState = this.WindowState;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ ObbeZa_StateChanged [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Runs before the window closes. In Viewer mode it looks for any channel that is not
        /// stopped and is moving data in either direction. If one exists, it asks the user, and a
        /// false answer from the message box cancels the close. Other modes close without asking.
        /// </summary>
        private void ObbeZa_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                RPCFTLog.WriteLogFile("Start Closing");
                // The open flag is cleared before the prompt.
                App.IsFTUIOpen = false;

                if (App.ViewerModule == ModuleType.Viewer)
                {
                    bool isTransferRunning = false;
                    // The keys are copied into a list, so the loop does not enumerate stopFTDic
                    // itself while other code may change it.
                    List<int> lstkeys = new List<int>(App.stopFTDic.Keys);
                    foreach (int key in lstkeys)
                    {
                        if (!App.GetstopFT(key))
                        {
                            // A channel counts as running only if it is not marked stopped and at
                            // least one direction flag is set.
                            if (GetViewerToHost(key) || GetHostToViewer(key))
                            {
                                isTransferRunning = true;
                            }
                        }
                    }

                    if (isTransferRunning)
                    {
                        if (!CommonUtilityFunctions.ShowMsgBox(this, global::ObbeZa.Properties.strings.Messagr_FiletransferisinprogressDoyouwanttoabortFileTransfer, MsgBoxIcon.Information, ""))
                        {
                            e.Cancel = true;
                        }
                    }
                }

                RPCFTLog.WriteLogFile("End Closing");
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ ObbeZa_Closing : " + ex.ToString());
            }
        }

        /// <summary>
        /// Final shutdown. In Viewer mode it updates the session end time on a background task
        /// while stopping every running channel, clears FtPid, resets the cursor and calls
        /// UserClose. It then waits up to five more seconds for the session update. Command-line
        /// mode clears FtCMDPid instead. Both paths, and any exception, end with
        /// Environment.Exit(0), which terminates the whole process.
        /// </summary>
        private void ObbeZa_Closed(object sender, EventArgs e)
        {
            try
            {
                RPCFTLog.WriteLogFile("Start Closed");

                if (App.ViewerModule == ModuleType.Viewer)
                {
                    // The session update runs in parallel with the teardown below instead of
                    // holding it up.
                    Task updateSession1 = Task.Run(()=>
                    {
                        UpdateSessionEndTime(false);
                    });
                    List<int> lstkeys = new List<int>(App.stopFTDic.Keys);
                    foreach (int key in lstkeys)
                    {
                        if (!App.GetstopFT(key) )
                        {
                            if (GetViewerToHost(key) || GetHostToViewer(key))
                            {
                                RPCFTLog.WriteLogFile("Transfer In Progress : " + key.ToString());
                                // Only channels that pass the same running test as in Closing are
                                // stopped here.
                                StopFileTransferProgressbar(key);
                            }
                        }
                    }
                    // A short fixed pause between stopping the progress bars and clearing the
                    // process id.
                    System.Threading.Thread.Sleep(100);
                    IniFile ini = new IniFile("JALVERASettings.ini");
                    // Writes an empty FtPid value for App.hostMacID in JALVERASettings.ini.
                    ini.Write("FtPid", "", App.hostMacID);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    UserClose();
                    
                    // The wait is limited to five seconds, so a slow session update cannot hold up
                    // the exit indefinitely; if the task has not finished by then,
                    // Environment.Exit ends it.
                    if(! updateSession1.IsCompleted)
                        updateSession1.Wait(TimeSpan.FromSeconds(5));
                }
                else if (App.ViewerModule == ModuleType.CommandLine)
                {
                    // Command-line mode uses a separate key, FtCMDPid, and calls UserClose with
                    // true.
                    IniFile ini = new IniFile("JALVERASettings.ini");
                    ini.Write("FtCMDPid", "", App.hostMacID);

                      UserClose(true);
                }
                RPCFTLog.WriteLogFile("End Closed");
                
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The process exits even after a failure, so a failed teardown cannot leave it
                // running.
                RPCFTLog.WriteLogFile("Exception @ ObbeZa_Closed : " + ex.ToString());
                Environment.Exit(0);
            }

        }

        /// <summary>
        /// Moves the caret to the end after every text change, so the end of a long entry stays in
        /// view. A sender that is not a TextBox causes a null dereference, which the catch logs.
        /// </summary>
        private void PART_EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PART_EditableTextBox_TextChanged : " + ex.ToString());
            }
        }

        /// <summary>
        /// Shows the tooltip only when the text is wider than the control. It measures the full
        /// text with the control's own font, culture and flow direction and compares that with
        /// ActualWidth.
        /// </summary>
        private void FileTransferTextBlock_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {

                TextBlock tb = sender as TextBlock;
                Typeface typeface = new Typeface(
                    tb.FontFamily,
                    tb.FontStyle,
                    tb.FontWeight,
                    tb.FontStretch);
                FormattedText formattedText = new FormattedText(
                    tb.Text,
                    System.Threading.Thread.CurrentThread.CurrentCulture,
                    tb.FlowDirection,
                    typeface,
                    tb.FontSize,
                    tb.Foreground);

                // Setting Handled cancels the tooltip, so text that fits, for example 120 units
                // wide in a 150-unit block, shows no tooltip.
                if (formattedText.Width <= tb.ActualWidth)
                    e.Handled = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ FileTransferTextBlock_ToolTipOpening : " + ex.ToString());
            }
        }

        /// <summary>
        /// Same width test as the TextBlock handler, applied to a TextBox.
        /// </summary>
        private void FileTransferTextBox_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            try
            {
                TextBox tb = sender as TextBox;
                Typeface typeface = new Typeface(
                    tb.FontFamily,
                    tb.FontStyle,
                    tb.FontWeight,
                    tb.FontStretch);
                FormattedText formattedText = new FormattedText(
                    tb.Text,
                    System.Threading.Thread.CurrentThread.CurrentCulture,
                    tb.FlowDirection,
                    typeface,
                    tb.FontSize,
                    tb.Foreground);

                // The measurement covers the whole text on one line and ignores padding and
                // border, so the comparison with ActualWidth is approximate.
                if (formattedText.Width <= tb.ActualWidth)
                    e.Handled = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ FileTransferTextBox_ToolTipOpening : " + ex.ToString());
            }
        }
        #endregion

        #region TitleBarFunctions
        /// <summary>
        /// Always enables the bound window commands; there is no condition to disable them.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CommandBinding_CanExecute : " + ex.ToString());
            }
        }

        private void CommandBinding_Executed_Minimize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                SystemCommands.MinimizeWindow(this);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CommandBinding_Executed_Minimize : " + ex.ToString());
            }
        }

        private void CommandBinding_Executed_Maximize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                SystemCommands.MaximizeWindow(this);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CommandBinding_Executed_Maximize : " + ex.ToString());
            }
        }

        private void CommandBinding_Executed_Restore(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                SystemCommands.RestoreWindow(this);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CommandBinding_Executed_Restore : " + ex.ToString());
            }
        }

        private void CommandBinding_Executed_Close(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            try
            {
                SystemCommands.CloseWindow(this);
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CommandBinding_Executed_Close : " + ex.ToString());
            }
        }

        /// <summary>
        /// Switches between the Restore and Maximize buttons so that only the one that fits the
        /// current state is visible. It also sets an 8-unit border while maximized and removes it
        /// otherwise.
        /// </summary>
        private void MainWindowStateChangeRaised(object sender, EventArgs e)
        {
            try
            {
                if (WindowState == WindowState.Maximized)
                {
                    MainWindowBorder.BorderThickness = new Thickness(8);
                    RestoreButton.Visibility = Visibility.Visible;
                    MaximizeButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MainWindowBorder.BorderThickness = new Thickness(0);
                    RestoreButton.Visibility = Visibility.Collapsed;
                    MaximizeButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ MainWindowStateChangeRaised : " + ex.ToString());
            }
        }
        #endregion


        #region scrollviewer_Local/Remote/Queue_List/Queue_Grid/Multiple_ListView
        /// <summary>
        /// Turns a click on the vertical track into a jump to that position instead of a page step.
        /// For example, a click at y=150 on a 300-high bar with Maximum 900 and ViewportSize 100
        /// gives 150/300 × 1000 = 500. The offset is clamped by ScrollToVerticalOffset.
        /// </summary>
        private void VerticalScrollBarRepeatButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                RepeatButton repeatButton = (RepeatButton)sender;
                if (repeatButton != null)
                {
                    // The direct casts give null for a missing templated parent, which the checks
                    // handle. A parent of another type throws InvalidCastException, which the
                    // catch logs.
                    ScrollBar scrollBar = (ScrollBar)repeatButton.TemplatedParent;
                    if (scrollBar != null)
                    {
                        ScrollViewer scrollViewer = (ScrollViewer)scrollBar.TemplatedParent;
                        if (scrollViewer != null)
                        {
                            double scrollBarHeight = scrollBar.ActualHeight;
                            if (scrollBarHeight > 0)
                            {
                                double clickPosition = e.GetPosition(scrollBar).Y;
                                // Maximum plus ViewportSize equals the full extent, so the click's
                                // fraction of the bar height maps onto the whole content.
                                double newOffset = clickPosition / scrollBarHeight * (scrollBar.Maximum + scrollBar.ViewportSize);

                                scrollViewer.ScrollToVerticalOffset(newOffset);
                            }

                            e.Handled = true; //stops the movement of the vertical scroll bar thumb after setting the new vertical scroll position
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ VerticalScrollBarRepeatButton_PreviewMouseLeftButtonDown : " + ex.ToString());
            }
        }

        /// <summary>
        /// Horizontal version of the same jump-to-click behavior, using X and the bar width.
        /// </summary>
        private void HorizontalScrollBarRepeatButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                RepeatButton repeatButton = (RepeatButton)sender;
                if (repeatButton != null)
                {
                    ScrollBar scrollBar = (ScrollBar)repeatButton.TemplatedParent;
                    if (scrollBar != null)
                    {
                        ScrollViewer scrollViewer = (ScrollViewer)scrollBar.TemplatedParent;
                        if (scrollViewer != null)
                        {
                            double scrollBarWidth = scrollBar.ActualWidth;
                            if (scrollBarWidth > 0)
                            {
                                double clickPosition = e.GetPosition(scrollBar).X;
                                // For example, a click at x=50 on a 200-wide bar with Maximum 300
                                // and ViewportSize 100 scrolls to 50/200 × 400 = 100.
                                double newOffset = clickPosition / scrollBarWidth * (scrollBar.Maximum + scrollBar.ViewportSize);

                                scrollViewer.ScrollToHorizontalOffset(newOffset);
                            }

                            e.Handled = true; //stops the movement of the horizontal scroll bar thumb after setting the new horizontal scroll position
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ HorizontalScrollBarRepeatButton_PreviewMouseLeftButtonDown : " + ex.ToString());
            }
        }

        private void HorizontalQueueScrollBarBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; //stops the movement of the horizontal scroll bar thumb after clicking on the background of the scroll bar but not on the up down buttons
        }

        /// <summary>
        /// Turns the mouse wheel into horizontal scrolling for the list. Each event moves one line,
        /// whatever the size of Delta: right for a downward turn (negative Delta) and left for an
        /// upward one.
        /// </summary>
        private void MultipleFTListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                ListView listView = sender as ListView;
                if (listView != null)
                {
                    ScrollViewer scrollViewer = FindVisualChild<ScrollViewer>(listView);

                    if (scrollViewer != null)
                    {
                        // Move the ScrollViewer horizontally based on the mouse wheel direction
                        if (e.Delta < 0)
                        {
                            // If no ScrollViewer is found in the visual tree, nothing scrolls and
                            // the event is not marked handled, so normal wheel handling continues.
                            scrollViewer.LineRight();
                        }
                        else
                        {
                            scrollViewer.LineLeft();
                        }

                        // Update the ScrollViewer layout
                        scrollViewer.UpdateLayout();


                        e.Handled = true; // Prevent the ListView from scrolling vertically
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ MultipleFTListView_PreviewMouseWheel : " + ex.ToString());
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree below obj that returns the first element of type
        /// T. obj itself is never tested. Each child is checked before its own subtree and before
        /// its later siblings. Returns null when nothing matches or when the walk throws.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            try
            {

                // The child count is read again on every pass of the loop; a tree that has not
                // been built yet has no children and gives null.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is T)
                        return (T)child;

                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            
                catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ FindVisualChild : " + ex.ToString());
            }
            return null;
        } 
        #endregion


        #region other_Functions

        /// <summary>
        /// Replaces any existing watcher with one for sFolderPath, so only one folder is watched at
        /// a time. Changes, creations and deletions of files and folders go to OnFolderChanged.
        /// Renames raise only the Renamed event, which is not subscribed here.
        /// </summary>
        private void AddWatcherToLocalListing(string sFolderPath)
        {
            try
            {
                // The old watcher is disposed first so it stops raising events for the previous
                // folder.
                if (LocalWatcher != null)
                {
                    LocalWatcher.Dispose();
                    LocalWatcher = null;
                }
                LocalWatcher = new FileSystemWatcher();
                // Setting Path throws for a folder that does not exist. The catch then logs the
                // error and leaves LocalWatcher as a new watcher that raises no events.
                LocalWatcher.Path = sFolderPath;
                LocalWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                // Handlers are attached before EnableRaisingEvents is set. FileSystemWatcher
                // raises them on thread-pool threads, not on the UI thread.
                LocalWatcher.Changed += new FileSystemEventHandler(OnFolderChanged);
                LocalWatcher.Created += new FileSystemEventHandler(OnFolderChanged);
                LocalWatcher.Deleted += new FileSystemEventHandler(OnFolderChanged);
                LocalWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ AddWatcherToLocalListing : " + ex.ToString());
            }
        }

        /// <summary>
        /// Every change, creation or deletion relists the whole folder, with no new Back entry, so a burst of changes
        /// triggers one relisting per event.
        /// </summary>
        private void OnFolderChanged(Object source, FileSystemEventArgs e)
        {
            try
            {
                FileSystemWatcher watch = source as FileSystemWatcher;
                if (watch != null)
                {
                    // Relists the folder that the raising watcher watches, not a separately stored
                    // path.
                    LocalFilesFolderListing(watch.Path, true, false);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ OnFolderChanged : " + ex.ToString());
            }
        }
        /// <summary>
        /// Status handling for single-transfer mode only; when App.bSupportMultipleFT is set, the
        /// call does nothing. It looks for localized status phrases in the text to disable or
        /// re-enable the grid and close the transfer, and it always shows the text in Comments.
        /// Dispatcher.Invoke is synchronous, so the calling worker thread waits for each UI update.
        /// </summary>
        public void UpdateProgress(string strText, int channelnumber = 0)
        {
            if (!App.bSupportMultipleFT)
            {
                // While file details are being gathered, the grid is disabled and dimmed to 30%
                // opacity.
                if (strText.Contains(global::ObbeZa.Properties.strings.Text_Acquiringfiledetails))
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                    {
                        FTGrid.IsEnabled = false;
                        FTGrid.Opacity = 0.3;

                    }));
                }

                // For aborted or error text, FTP_Close runs here on the calling thread and runs
                // again inside the block below.
                if (strText.Contains(global::ObbeZa.Properties.strings.Text_Filetransferaborted) || strText.Contains(global::ObbeZa.Properties.strings.Text_error))
                {
                    FTP_Close();
                }
                // Any final status (error, skipped, aborted or completed) closes the transfer and
                // restores the grid to enabled and fully opaque.
                if (strText.Contains(global::ObbeZa.Properties.strings.Text_error) || strText.Contains(global::ObbeZa.Properties.strings.Text_SkippedtheFiletransfer) || strText.Contains(global::ObbeZa.Properties.strings.Text_SkippedFiletransfer) || strText.Contains(global::ObbeZa.Properties.strings.Text_Filetransferaborted) || strText.Contains(global::ObbeZa.Properties.strings.Text_Filetransfercomplete) || strText.Contains(global::ObbeZa.Properties.strings.Text_Filetransfersuccessfullycompleted))
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                    {
                        FTP_Close();
                        FTGrid.IsEnabled = true;
                        FTGrid.Opacity = 1;
                    }));
                }

                Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                {
                    Comments.Text = strText;
                }));
            }
        }

        /// <summary>
        /// Records a connection message and shows it in Viewer mode. Any non-empty message first
        /// closes both web-socket connections. A message equal to the previous one then returns
        /// before the UI is touched, but the connections are still closed again.
        /// </summary>
        public void UpdateConnectionStatus(string msg)
        {
            try
            {
                // An empty string is the only value that skips closing the sockets.
                if (msg != "")
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                    if (webSock2 != null)
                    {
                        webSock2.CloseConnection();
                    }
                }

                // Comparing with previousmsg avoids repeated UI updates for the same message.
                if (previousmsg == msg)
                    return;

                // BeginInvoke queues the update without waiting, unlike the Invoke calls elsewhere
                // in this code.
                if (App.ViewerModule == ModuleType.Viewer)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>

                  {
                      ReconnectionMessage.Text = msg;
                  }));
                }

                // previousmsg is updated in every mode, including modes that never display it.
                previousmsg = msg;

            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(" Exception while updating connection status : " + ex.Message);
            }
        }
        /// <summary>
        /// Progress calculation for one transfer. currentSize is added to that transfer's running
        /// total. Speed is the total so far divided by the elapsed seconds, and the remaining time
        /// is the bytes left divided by that speed. For example, 250 MB of 1000 MB in 50 s gives 5
        /// MB/s, 150 s left and 25%. The status text lists the latest file from each of two
        /// connections. Progress is shown below 100%, a placeholder at zero elapsed time, and a
        /// fixed 100% view otherwise.
        /// </summary>
        public void UpdateComment(string path, long currentSize, long originalSize, TimeSpan time, int itansferindex, int con, Action<string, long, string, int, int> callback = null)
        {

            long rate=0;
            App.CurrentPath = path;
            string strPercentage = string.Empty;
            try
            {
                long CurrentBackedUpSize = 0;
                // The read-modify-write of the shared total runs under _lockObject_size, so
                // concurrent calls for the same index cannot lose bytes.
                lock(_lockObject_size)
                {
                    CurrentBackedUpSizeDic[itansferindex] = GetCurrentBackedUpSize(itansferindex) + currentSize;
                    CurrentBackedUpSize = GetCurrentBackedUpSize(itansferindex);
                }
                string DisplayString = string.Empty;
                double duration = time.TotalSeconds;
                long TotalsetSize = GetTotalBackupSetSize(itansferindex);
                // Three cases: some bytes left with time elapsed, zero elapsed time, and
                // everything else. The last case covers totals equal to or above the set size, and
                // an empty set once time has passed.
                if (CurrentBackedUpSize < TotalsetSize && duration != 0)
                {
                    double bytesPerSecond = CurrentBackedUpSize / duration;
                    if (prevbackupPath == string.Empty || prevbackupPath.Trim() != path.Trim())
                    {
                        prevbackupPath = path.Trim();
                    }
                    
                    long remainingTime = 0;
                    try
                    {
                        // A speed under 1 byte per second truncates to 0, so the division throws.
                        // The catch leaves remainingTime at 0, and this call then shows nothing.
                        remainingTime = (TotalsetSize - CurrentBackedUpSize) / (long)bytesPerSecond;
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("Exception during calculating remainingTime: " + ex.Message);
                    }
                    if (remainingTime > 0)
                    {
                        // Integer percentage, rounded down: 250 × 100 / 1000 = 25.
                        rate = (CurrentBackedUpSize * 100) / TotalsetSize;
                        string remaining = ConvertTime(remainingTime);
                        string size = ConvertSize(CurrentBackedUpSize, TotalsetSize);
                        DisplayString = global::ObbeZa.Properties.strings.String_Transferring + "….." + rate + "%     " + global::ObbeZa.Properties.strings.Text_Size + ":" + size + Environment.NewLine;
                        // Connection 0 updates previousFile1 and other connections update
                        // previousFile2. The text always lists connection 0's file first, and each
                        // file appears only if it is known.
                        if (con == 0)
                        {
                            App.previousFile1 = path;
                            DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + path + Environment.NewLine;
                            if (App.previousFile2 != string.Empty)
                                DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + App.previousFile2 + Environment.NewLine;
                        }
                        else
                        {
                            App.previousFile2 = path;
                            if (App.previousFile1 != string.Empty)
                                DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + App.previousFile1 + Environment.NewLine;
                            DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + path + Environment.NewLine;
                        }
                        DisplayString += global::ObbeZa.Properties.strings.Text_Timeremaining + ": " + remaining;
                        strPercentage = size + " " + remaining + " " + global::ObbeZa.Properties.strings.Text_remaining;
                        try
                        {
                            // ApplicationIdle priority makes the worker thread wait until the UI
                            // thread has no more pressing work before the progress bar is updated.
                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (System.Windows.Forms.MethodInvoker)(() => { OnProgressBarStatusChanged(path, rate, strPercentage, con); }));
                        }
                        catch (Exception ex)
                        {
                            RPCFTLog.WriteLogFile("Call to progressbar status change" + ex.ToString());
                        }
                    }
                }
                else if (duration == 0)
                {
                    // With no elapsed time no speed can be computed, so only a generic
                    // "transferring" message is shown.
                    DisplayString = global::ObbeZa.Properties.strings.Text_Transferringfile_s;
                }
                else
                {
                    // Completion view: the remaining time is fixed at 1 second, the rate at 100%,
                    // and the size is shown as the full set size over itself.
                    long remainingTime = 1;
                    if (remainingTime > 0)
                    {
                        rate = 100;
                        string remaining = ConvertTime(remainingTime);
                        string size = ConvertSize(TotalsetSize, TotalsetSize);
                        DisplayString = global::ObbeZa.Properties.strings.String_Transferring + "….." + rate + "%     " + global::ObbeZa.Properties.strings.Text_Size + ":" + size + Environment.NewLine;
                        if (con == 0)
                        {
                            App.previousFile1 = path;
                            DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + path + Environment.NewLine;
                            if (App.previousFile2 != string.Empty)
                                DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + App.previousFile2 + Environment.NewLine;
                        }
                        else
                        {
                            App.previousFile2 = path;
                            if (App.previousFile1 != string.Empty)
                                DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + App.previousFile1 + Environment.NewLine;
                            DisplayString += global::ObbeZa.Properties.strings.Text_Filepath + " : " + path + Environment.NewLine;
                        }
                        strPercentage = size + "  " + remaining + " " + global::ObbeZa.Properties.strings.Text_remaining;
                        try
                        {
                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (System.Windows.Forms.MethodInvoker)(() => { OnProgressBarStatusChanged(path, rate, strPercentage, con); }));
                        }
                        catch (Exception ex)
                        {
                            RPCFTLog.WriteLogFile("Call to progressbar status change" + ex.ToString());
                        }
                    }
                    // This branch is logged on every call that reaches it.
                    RPCFTLog.WriteLogFile("File(s) Transferred");

                }
                try
                {
                    // When the first branch computed no remaining time, DisplayString stays empty
                    // and Comments keeps its previous text.
                    if (!string.IsNullOrEmpty(DisplayString))
                    {
                        Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                        {

                            Comments.Text = DisplayString;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("exception while writing comments text : " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("exception while updating comments : " + ex.Message);
            }

        }

        /// <summary>
        /// Updates the progress panel on the UI thread. A rate of zero or less resets the file
        /// labels and bar and shows the acquiring message. Otherwise it updates the label for the
        /// connection, shortening long paths, and sets the bar value and the size and
        /// remaining-time text.
        /// </summary>
        public void OnProgressBarStatusChanged(string currentpath, long rate, string strPercentage, int con)
        {
            try
            {
                try
                {
                    // rate is an integer, so comparing it with 0.05 amounts to rate <= 0.
                    if (rate <= 0.05)
                    {
                        Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                        {
                            TransferredFilename.Text = "";
                            TransferredFilename2.Text = "";
                            Refresh(TransferredRate);

                            ProgressBarValue.Value = 0;
                            Refresh(ProgressBarValue);
                            TransferredRate.Text = global::ObbeZa.Properties.strings.Text_Acquiringfiledetails + "...";
                            Refresh(TransferredRate);

                        }));
                    }
                    else
                    {
                        if (con == 0)
                        {
                            string showtext = currentpath;
                            // Paths of 63 characters or more are cut to their first 60 characters
                            // plus "...". The full path is put in the label's tooltip.
                            if (showtext.Length >= 63)
                            {
                                showtext = showtext.Substring(0, 60);
                                showtext += "...";
                                Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                                {
                                    TransferredFilename.ToolTip = currentpath;
                                }));
                            }
                            Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                           {
                               TransferredFilename.Text = showtext;
                               Refresh(TransferredFilename);
                           }));
                        }
                        else
                        {
                            string showtext = currentpath;
                            if (showtext.Length >= 63)
                            {
                                showtext = showtext.Substring(0, 60);
                                showtext += "...";
                                Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                                {
                                    TransferredFilename2.ToolTip = currentpath;
                                }));
                            }
                            Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                            {
                                TransferredFilename2.Text = showtext;
                                Refresh(TransferredFilename2);
                            }));
                        }
                        // The bar value is the integer percentage passed in, such as 25 for a
                        // quarter done.
                        Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
                        {
                            ProgressBarValue.Value = Convert.ToInt32(rate);
                            Refresh(ProgressBarValue);
                            TransferredRate.Text = strPercentage;
                            Refresh(TransferredRate);
                        }));

                    }
                }
                catch(Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception @ OnProgressBarChanged inner : "+ex.ToString());
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception @ OnProgressBarChanged Outer : " + ex.ToString());
            }
        }

        /// <summary>
        /// Formats a number of seconds with localized unit words. For example 45 gives seconds
        /// only, 150 gives 2 minutes 30 seconds, and 3725 gives 1 hour 2 minutes, leaving out the 5
        /// seconds. Negative values fall into the seconds branch unchanged.
        /// </summary>
        public string ConvertTime(long timeValue)
        {
            string val = string.Empty;
            if (timeValue < 60)
            {
                val = timeValue.ToString() + " " + global::ObbeZa.Properties.strings.String_Seconds;
            }
            else
            {
                // The leftover seconds are kept only for the minutes form; the hours form shows
                // hours and minutes.
                long second = timeValue % 60;
                timeValue = timeValue / 60;
                if (timeValue < 60)
                {
                    val = timeValue.ToString() + " " + global::ObbeZa.Properties.strings.String_Minutes + " " + second.ToString() + " " + global::ObbeZa.Properties.strings.String_Seconds;
                }
                else
                {
                    // The hour count is not limited, so 90000 seconds gives 25 hours 0 minutes.
                    long minutes = timeValue % 60;
                    timeValue = timeValue / 60;
                    val = timeValue.ToString() + " " + global::ObbeZa.Properties.strings.String_Hours + " " + minutes.ToString() + " " + global::ObbeZa.Properties.strings.String_Minutes;
                }
            }
            return val;
        }

        #endregion
    }
}

/*
 * Runs a remote command console inside a WPF control. Commands typed into the input box are echoed
 * into the console text, recorded in a history that Up and Down walk, and sent to the host on a
 * background thread. Text to display arrives through WriteOutput, which skips text matching the
 * last command and stray blank lines after cls. Ctrl+C sends a one-byte cancel, and LoadWelcome
 * sends a one-byte start. Every send takes sendLock so that frames stay whole.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ObbeZa.Constants;

namespace ObbeZa
{
    /// <summary>
    /// Interaction logic for ConsoleControl.xaml
    /// </summary>
    public partial class ConsoleControl : UserControl
    {
        /// <summary>
        /// The last command sent, set by WriteInput on the worker thread; WriteOutput compares
        /// incoming text against it.
        /// </summary>
        private string lastInput = null;
        /// <summary>
        /// Filled by GetCurrentDirectory from the console text just before the input offset.
        /// </summary>
        private string strCurrentDir = null;
        /// <summary>
        /// Offset in the console text where the user's input begins; WriteOutput and cls set it
        /// back to 0, and PasteText and GetCurrentDirectory read it.
        /// </summary>
        private int inputStart = 0;
        /// <summary>
        /// Each command starts a new thread and overwrites this reference with it.
        /// </summary>
        Thread Inputthread = null;
        Thread Cancelthread;
        // Held for each whole frame sent to the host, so frames from the UI and worker threads
        // do not interleave.
        private readonly object sendLock = new object();
        public bool bMarkEnabled = false;
        public bool bIsTextSelected = false;
        public int Counter { get; private set; }
        public bool CancelThread { get; private set; } = false;

        /// <summary>
        ///     Command line history
        /// </summary>
        private CommandHistory commandHistory = new CommandHistory();

        /// <summary>
        ///     Constructor
        /// </summary>
        public ConsoleControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// CR characters are removed before splitting on LF, so "a\r\nb" gives "b", and text ending
        /// in a newline gives an empty string.
        /// </summary>
        private string GetLastLine(string text)
        {
            var lines = text.Replace("\r", "").Split('\n');
            return lines[lines.Length - 1];
        }

        public void CopyText()
        {
            if (richTextBoxConsole.SelectionLength > 0)
            {
                richTextBoxConsole.Copy();
            }
        }

        public void PasteText()
        {
            // Pasting only happens when the caret is at or past the input start, so the text
            // before it is not edited.
            if (inputStart <= richTextBoxConsole.CaretIndex)
            {
                richTextBoxConsole.Paste();
            }
        }

        /// <summary>
        ///     Get Current Directory
        /// </summary>
        private void GetCurrentDirectory()
        {
            // The path is taken from one character before the last colon, to include the drive
            // letter, up to the input offset: for "C:\dir>" with lastColon 1 and inputStart 7,
            // Substring(0, 6) gives "C:\dir".
            var lastColon = richTextBoxConsole.Text.LastIndexOf(":");
            if (lastColon > -1)
            {
                if (inputStart > lastColon)
                {
                    strCurrentDir = richTextBoxConsole.Text.Substring(lastColon - 1, inputStart - lastColon);
                }
            }
        }

        /// <summary>
        ///     Run method on UI Thread
        /// </summary>
        /// <param name="action"></param>
        private void RunOnUIDispatcher(Action action)
        {
            // On the UI thread the action runs now; otherwise it is queued without waiting, so the
            // caller returns before the text is appended.
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        #region Public Methods : called by Dispatcher
        /// <summary>
        ///     Write Output Text
        /// </summary>
        /// <param name="Output"></param>
        public void WriteOutput(string Output, Color color)
        {
            // Reset before the filters, so it is 0 even when this output is then dropped.
            inputStart = 0;
            if (!(string.IsNullOrEmpty(lastInput)))
            {
                // Drops text equal to the last command, as is or with every CRLF removed; for
                // example "dir\r\n" is skipped when lastInput is "dir".
                if (Output == lastInput || Output.Replace("\r\n", "") == lastInput)
                {
                    return;
                }
            }
            // Only these two casings count. Since lastInput keeps "cls" until the next command,
            // every lone CRLF or form feed is dropped until then.
            if (lastInput == "cls" || lastInput == "CLS")
            {
                if (Output == "\r\n" || Output == "\f")
                {
                    return;
                }
            }
            RunOnUIDispatcher(() =>
            {
                richTextBoxConsole.AppendText(Output);
                richTextBoxConsole.ScrollToEnd();
            });
        }

        /// <summary>
        ///     Write input
        /// </summary>
        /// <param name="input"></param>
        public void WriteInput(string input, Color color, bool echo, string WholeLine)
        {
            try
            {

                #region 
                App.CMDLaunch = false;
                // Set before sending, so a reply that echoes the command is already filtered.
                this.lastInput = input;
                // The frame sent to the host is one command byte, a 4-byte length, then the UTF-8
                // payload. These go out in three sends whose order must be kept, under sendLock.
                byte[] commandByte = new byte[1] { 101 };
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                // For "dir" the frame is 101, then 03 00 00 00 in the machine's byte order
                // (little-endian on x86/x64), then the bytes 'd' 'i' 'r'; an empty command sends a
                // zero length and no payload bytes.
                int DataLength = inputBytes.Length;
                lock (sendLock)
                {
                    SocketCommunication.GetInstance.Send(commandByte, 1, 0, false);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(DataLength), 4, 0, false);
                    SocketCommunication.GetInstance.Send(inputBytes, DataLength, 0, false);
                }

                #endregion
            }


            catch (Exception e)
            {
                // Failures are logged and shown in the console. The command still goes into
                // history and the console echo stays.
                RPCFTLog.WriteLogFile("Error While writing the command -WriteInput " + e);
                // The localized failure text is appended in red through the same output path.
                WriteOutput(global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain + "\r\n", Colors.Red);
            }
        }
        #endregion

        private void CancelHostProcess()
        {

        }

        /// <summary>
        ///     Get next command
        /// </summary>
        /// <returns></returns>
        public string GetNextCommand()
        {
            // Reading the next and previous entries is left to CommandHistory.
            return commandHistory.GetNext();
        }

        /// <summary>
        ///     Get previous command
        /// </summary>
        /// <returns></returns>
        public string GetPreviousCommand()
        {
            return commandHistory.GetPrevious();
        }

        internal void LoadWelcome()
        {
            // A bare command byte with no length or payload. Unlike CancelProcess, a send failure
            // is not caught here.
            byte[] commandByte = new byte[1] { 111 };
            lock (sendLock)
            {
                SocketCommunication.GetInstance.Send(commandByte, 1, 0, false);
            }
            RPCFTLog.WriteLogFile("Load Welcome : Sent Start command");
        }

        internal void CancelProcess()
        {
            // Sent bare, under the same lock as command frames, so it never lands inside one of
            // them.
            byte[] commandByte = new byte[1] { 104 };
            try
            {
                lock (sendLock)
                {
                    SocketCommunication.GetInstance.Send(commandByte, 1, 0, false);
                }
            }
            catch (Exception e)
            {
                RPCFTLog.WriteLogFile("Error While sending the cancel command -CancelProcess " + e);
                WriteOutput(global::ObbeZa.Properties.strings.Text_Connectionfailedtryagain + "\r\n", Colors.Red);
            }
        }


        #region Event Handling
        #region Window Events
        #endregion
        #region FTPTabControl Events
        private void InputCommandTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The Tag is cleared on focus and set back to "Command" only when focus leaves an
            // empty box.
            InputCommandTextBox.Tag = string.Empty;
        }
        private void InputCommandTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (InputCommandTextBox.Text == "")
            {
                InputCommandTextBox.Tag = "Command";
            }
        }
        private void InputCommandTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C here also sends the cancel byte.
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CancelProcess();
            }
        }

        private void InputCommandTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press in the box clears the flag.
            CancelThread = false;
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CancelProcess();
            }

            // Up and Down walk the command history into the input box.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up fetches the previous command and Down the next. The caret moves to the end,
                // and the key is marked handled so the box does not move it.
                InputCommandTextBox.Text = e.Key == Key.Up ? GetPreviousCommand() : GetNextCommand();
                InputCommandTextBox.CaretIndex = InputCommandTextBox.Text.Length;
                e.Handled = true;
            }

            if (e.Key == Key.Return)
            {
                // All CR and LF characters are removed, not only those at the ends.
                InputCommandTextBox.Text = InputCommandTextBox.Text.Replace("\r", "");
                InputCommandTextBox.Text = InputCommandTextBox.Text.Replace("\n", "");
                // Get the input command
                String input = InputCommandTextBox.Text;
                // Read before the echo is appended, so it holds the line the prompt is on.
                String WholeLine = GetLastLine(richTextBoxConsole.Text);
                // The echo comes before the cls check, so on cls the console is cleared along with
                // it.
                richTextBoxConsole.AppendText(input + "\n");
                // Matching here ignores case, so "Cls" also clears.
                if (string.Compare(input, "cls", true) == 0)
                {
                    richTextBoxConsole.Clear();
                    inputStart = 0;
                }
                // The send runs on its own STA thread so the UI is not blocked; input and
                // WholeLine are captured as locals for it.
                Inputthread = new Thread(() =>
                {
                    // Write input
                    WriteInput(input, Colors.White, false, WholeLine);

                });
                Inputthread.SetApartmentState(ApartmentState.STA);
                Inputthread.Start();
                // Add command to command history
                commandHistory.AddCommandHistory(input);
                // After the command is added, the browse position is reset, so the next Up starts
                // again from the newest entry.
                commandHistory.CurrentIndex = -1;
                commandHistory.CurrentCommand = string.Empty;


                // Get Current Directory
                GetCurrentDirectory();

                // Clear the input box
                InputCommandTextBox.Clear();

                // Set the input focus
                InputCommandTextBox.Focus();
                // Marked handled so Return does not insert a newline into the input box.
                e.Handled = true;
            }
        }

        private void InputCommandTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {

        }

        private void InputCommandbutton_Click(object sender, RoutedEventArgs e)
        {
            // Only leading and trailing CR and LF are trimmed here, unlike the Return path, which
            // removes them everywhere.
            InputCommandTextBox.Text = InputCommandTextBox.Text.Trim('\r', '\n');
            // Get the input command
            String input = InputCommandTextBox.Text;
            String WholeLine = GetLastLine(richTextBoxConsole.Text);

            // Only "cls" and "CLS" match here. The console is cleared before the echo, so the
            // "cls" line stays visible, unlike the Return path.
            if (input == "cls" || input == "CLS")
            {
                richTextBoxConsole.Clear();
                inputStart = 0;
            }
            richTextBoxConsole.AppendText(input + "\n");


            Inputthread = new Thread(() =>
            {
                // Write input
                WriteInput(input, Colors.White, false, WholeLine);

            });
            Inputthread.SetApartmentState(ApartmentState.STA);
            Inputthread.Start();
            // Add command to command history
            commandHistory.AddCommandHistory(input);
            commandHistory.CurrentIndex = -1;
            commandHistory.CurrentCommand = string.Empty;


            // Get Current Directory
            GetCurrentDirectory();

            // Clear the input box
            InputCommandTextBox.Clear();

            // Set the input focus
            InputCommandTextBox.Focus();


        }
        #endregion
        #region ListBox Events
        #endregion
        #region Data Grid Events
        #endregion
        #region ContextMenu - CMD
        private void MenuItemCopy_Click(object sender, RoutedEventArgs e)
        {
            if (richTextBoxConsole.SelectionLength > 0)
            {
                richTextBoxConsole.Copy();
            }
        }

        private void MenuItemSelectAll_Click(object sender, RoutedEventArgs e)
        {
            richTextBoxConsole.SelectAll();
        }
        #endregion
        #region Text Box Events
        private void richTextBoxConsole_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When the text box already holds keyboard focus, the right-click is marked handled so
            // the box's own handling is skipped, and focus is set on it again.
            if (sender is TextBox tb && tb.IsKeyboardFocusWithin == true)
            {
                e.Handled = true;
                tb.Focus();
            }
        }
        #endregion
        #endregion
    }
}

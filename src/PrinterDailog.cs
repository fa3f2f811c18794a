/*
 * The constructor clears App.bContinue, builds the choice as a stack of controls, fills the
 * printer list and preselects a printer and an option from the saved settings. Ok_Click turns the
 * choice into the App flags and the settings file, then closes the dialog. OnClosed runs on every
 * way out and derives App.bCancel from App.bContinue, so only a completed OK counts as a decision.
 */
using System;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;

namespace ObbeZa
{
    /// <summary>
    /// Asks what to do with a document printed on the remote computer: print it on a printer of
    /// this computer or open it. OK sets App.SelectedPrinter, App.P2LP / App.P2D and
    /// App.bContinue, and writes the choice to section "JALVERAPrinter" of JALVERASettings.ini
    /// (DefaultPrinter, PrintDocument_, OpenDocument_ and DontShowPrintDailoge_ per host), where
    /// the print code reads it. Cancel or the close button leave App.bContinue false, and closing
    /// sets App.bCancel to match, so the print code reports the printing as cancelled.
    /// </summary>
    public class PrinterDailog : Window
    {
        private const string Section = "JALVERAPrinter";

        private readonly RadioButton printOption;
        private readonly RadioButton openOption;
        private readonly ComboBox printerList;
        private readonly CheckBox dontShowAgain;

        public PrinterDailog()
        {
            // This is cleared first so that a true left from an earlier dialog cannot make a
            // cancelled one look accepted.
            App.bContinue = false;
            Title = "Print";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            IniFile ini = new IniFile("JALVERASettings.ini");
            StackPanel body = new StackPanel { Margin = new Thickness(16) };

            body.Children.Add(new TextBlock
            {
                Text = "A document was printed on the remote computer. Choose what to do with it.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            printOption = new RadioButton { Content = "Print it on this printer:", GroupName = "PrintChoice" };
            body.Children.Add(printOption);

            printerList = new ComboBox { Margin = new Thickness(20, 4, 0, 8) };
            try
            {
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    printerList.Items.Add(printer);
                }
                // The preselected printer is a saved DefaultPrinter that is still installed, else
                // the system default, else the first printer. For example, if the saved "Office"
                // is no longer installed and the default "Laser" is installed, "Laser" is
                // selected. With no printers at all, nothing is selected.
                string preferred = ini.Read("DefaultPrinter", Section);
                if (string.IsNullOrEmpty(preferred) || !printerList.Items.Contains(preferred))
                {
                    preferred = new PrinterSettings().PrinterName;
                }
                printerList.SelectedItem = printerList.Items.Contains(preferred) ? preferred : null;
                if (printerList.SelectedItem == null && printerList.Items.Count > 0)
                {
                    printerList.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the list partial or empty; with no items, both print
                // controls are disabled below.
                RPCFTLog.WriteLogFile("E @ PrinterDailog InstalledPrinters : " + ex.ToString());
            }
            body.Children.Add(printerList);

            openOption = new RadioButton { Content = "Open it with the default program", GroupName = "PrintChoice" };
            body.Children.Add(openOption);

            dontShowAgain = new CheckBox
            {
                Content = "Don't ask again for this remote computer",
                Margin = new Thickness(0, 12, 0, 0)
            };
            body.Children.Add(dontShowAgain);

            bool hasPrinters = printerList.Items.Count > 0;
            printOption.IsEnabled = hasPrinters;
            printerList.IsEnabled = hasPrinters;
            // Printing is preselected unless no printer is listed or this host's OpenDocument_
            // value is "1", the value an earlier OK with open wrote.
            if (hasPrinters && ini.Read("OpenDocument_" + App.hostMacID, Section) != "1")
            {
                printOption.IsChecked = true;
            }
            else
            {
                openOption.IsChecked = true;
            }

            body.Children.Add(PromptForHostKey.OkCancelRow(Ok_Click));

            Content = body;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Printing needs both the radio button and a selected printer; otherwise the
                // choice falls back to opening, with P2D true.
                bool print = printOption.IsChecked == true && printerList.SelectedItem != null;
                App.P2LP = print;
                App.P2D = !print;
                App.SelectedPrinter = print ? (string)printerList.SelectedItem : string.Empty;

                IniFile ini = new IniFile("JALVERASettings.ini");
                if (print)
                {
                    // DefaultPrinter is shared by all hosts and is written only when printing, so
                    // choosing open keeps the earlier preference.
                    ini.Write("DefaultPrinter", App.SelectedPrinter, Section);
                }
                // The two per-host keys are always written as opposites, "1"/"0" or "0"/"1".
                ini.Write("PrintDocument_" + App.hostMacID, print ? "1" : "0", Section);
                ini.Write("OpenDocument_" + App.hostMacID, print ? "0" : "1", Section);
                ini.Write("DontShowPrintDailoge_" + App.hostMacID, dontShowAgain.IsChecked == true ? "1" : "0", Section);
                // This is set last: if a settings write throws, App.bContinue stays false and the
                // close is reported as a cancel, although P2LP, P2D and SelectedPrinter were
                // already set.
                App.bContinue = true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ PrinterDailog OK : " + ex.ToString());
            }
            // Setting DialogResult closes a window opened with ShowDialog, which leads to
            // OnClosed. It is reached after a logged failure too.
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            App.bCancel = !App.bContinue;
            base.OnClosed(e);
        }
    }
}

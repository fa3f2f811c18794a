/*
 * Builds a modal key-entry window in code: a prompt line, a masked key box, a red error line and
 * an OK/Cancel row, stacked in one panel. The constructor shows any error the caller passes in.
 * Ok_Click refuses an empty box with its own error and keeps the window open. Otherwise it stores
 * the typed key in NewHostKey and sets DialogResult. OkCancelRow is static, so other dialogs can
 * build the same button row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObbeZa
{
    /// <summary>
    /// Asks for the personal key of the remote computer. OK with a key closes it with
    /// DialogResult true and the key in NewHostKey; Cancel or the close button give false.
    /// </summary>
    public class PromptForHostKey : Window
    {
        private readonly PasswordBox keyBox;
        private readonly TextBlock errorText;

        public string NewHostKey { get; private set; }

        public PromptForHostKey(string hostDesc, string error, Window parent)
        {
            // Starts empty, so a caller that reads it after Cancel gets an empty string rather
            // than null.
            NewHostKey = string.Empty;
            Title = "Personal key";
            Width = 380;
            // Only the height follows the content, so showing or collapsing the error line resizes
            // the window vertically.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // A null parent is allowed; only its icon is taken here, and Owner is not set.
            if (parent != null)
            {
                Icon = parent.Icon;
            }

            StackPanel body = new StackPanel { Margin = new Thickness(16) };

            body.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(hostDesc)
                    ? "Enter the personal key of the remote computer."
                    : "Enter the personal key of \"" + hostDesc + "\".",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            keyBox = new PasswordBox { Padding = new Thickness(2) };
            body.Children.Add(keyBox);

            errorText = new TextBlock
            {
                Foreground = Brushes.Red,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // Must run after errorText is built, since ShowError writes to it; a null or empty
            // error leaves the line collapsed.
            ShowError(error);
            body.Children.Add(errorText);

            body.Children.Add(OkCancelRow(Ok_Click));

            Content = body;
            // Focus waits for Loaded, when the box is in a shown window, so typing can start at
            // once.
            Loaded += (sender, e) => keyBox.Focus();
        }

        /// <summary>The OK and Cancel buttons at the foot of the small dialogs.</summary>
        internal static StackPanel OkCancelRow(RoutedEventHandler onOk)
        {
            StackPanel buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // IsDefault makes Enter press OK; IsCancel lets Esc or a click on Cancel end a
            // ShowDialog window without any handler.
            Button ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Padding = new Thickness(8, 2, 8, 2) };
            ok.Click += onOk;
            Button cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
            buttonRow.Children.Add(ok);
            buttonRow.Children.Add(cancel);
            return buttonRow;
        }

        private void ShowError(string error)
        {
            errorText.Text = error ?? string.Empty;
            errorText.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(keyBox.Password))
            {
                ShowError("Enter the personal key.");
                keyBox.Focus();
                return;
            }
            NewHostKey = keyBox.Password;
            DialogResult = true;
        }
    }
}

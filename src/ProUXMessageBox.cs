/*
 * The constructor lays out a two-column grid: the icon in an auto-width column, the text beside
 * it, and a bottom row spanning both, with the optional check box docked left and the buttons
 * docked right. The Buttons value picks which buttons are added. Each button stores its positive
 * flag in Result and closes the window, and the first one added is the default for Enter. Escape
 * closes without touching Result. The public constructor fixes the width at 420; the protected one
 * lets a subclass choose, as JALVERASmallMessageBox does with 320.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObbeZa
{
    /// <summary>
    /// The message box: an icon, the text, an optional "Apply to all" box and a row of buttons.
    /// Result is true when the user pressed OK, Yes or Retry; No, Cancel, Escape and the close
    /// button leave it false.
    /// </summary>
    public class ProUXMessageBox : Window
    {
        // The values are the display codes that callers pass as int: the code passes Excl where
        // it otherwise passes 1, and Info where it otherwise passes 0; 3 asks a yes/no question.
        public new enum Icon
        {
            /// <summary>
            /// new hides Window.Icon. There is no member for 2: JALVERASmallMessageBox casts its
            /// int directly, so 2 or any other unknown code draws the information icon through the
            /// default case of IconImage.
            /// </summary>
            Info = 0,
            Excl = 1,
            Question = 3
        }

        public enum Buttons
        {
            /// <summary>
            /// None adds no buttons; such a box is closed only by Escape, the close button or its
            /// caller, and Result stays false.
            /// </summary>
            None,
            OK,
            OKCancel,
            YesNo,
            /// <summary>
            /// OK and Retry are both positive, so Result cannot tell them apart; OKRetry and
            /// RetryOK differ only in button order and in which one is the default.
            /// </summary>
            OKRetry,
            RetryOK
        }

        private readonly CheckBox applyToAllBox;

        public bool Result { get; private set; }

        public bool ApplyToAll
        {
            // This is false when the box was built without the check box.
            get { return applyToAllBox != null && applyToAllBox.IsChecked == true; }
        }

        public ProUXMessageBox(string text, Icon icon, Buttons buttons, string header, bool showApplyToAll, bool applyToAll)
            : this(text, icon, buttons, header, showApplyToAll, applyToAll, 420)
        {
        }

        protected ProUXMessageBox(string text, Icon icon, Buttons buttons, string header, bool showApplyToAll, bool applyToAll, double width)
        {
            Title = header ?? string.Empty;
            Width = width;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Grid body = new Grid { Margin = new Thickness(16) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.RowDefinitions.Add(new RowDefinition());
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Image image = new Image
            {
                Source = IconImage(icon),
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            body.Children.Add(image);

            TextBlock message = new TextBlock
            {
                Text = text ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(message, 1);
            body.Children.Add(message);

            // Without LastChildFill set to false, the last child, the button row, would stretch to
            // fill the space instead of keeping to the right.
            DockPanel bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
            Grid.SetRow(bottom, 1);
            Grid.SetColumnSpan(bottom, 2);
            body.Children.Add(bottom);

            // applyToAll only sets the box's starting state; the user's final choice is read
            // through ApplyToAll.
            if (showApplyToAll)
            {
                applyToAllBox = new CheckBox
                {
                    Content = "Apply to all",
                    IsChecked = applyToAll,
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(applyToAllBox, Dock.Left);
                bottom.Children.Add(applyToAllBox);
            }

            StackPanel buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttonRow, Dock.Right);
            bottom.Children.Add(buttonRow);

            switch (buttons)
            {
                case Buttons.OK:
                    AddButton(buttonRow, "OK", true);
                    break;
                case Buttons.OKCancel:
                    AddButton(buttonRow, "OK", true);
                    AddButton(buttonRow, "Cancel", false);
                    break;
                case Buttons.YesNo:
                    AddButton(buttonRow, "Yes", true);
                    AddButton(buttonRow, "No", false);
                    break;
                case Buttons.OKRetry:
                    AddButton(buttonRow, "OK", true);
                    AddButton(buttonRow, "Retry", true);
                    break;
                case Buttons.RetryOK:
                    AddButton(buttonRow, "Retry", true);
                    AddButton(buttonRow, "OK", true);
                    break;
            }

            Content = body;
            // This is handled on the window's preview pass, so Escape closes the box whichever
            // control has focus.
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };
        }

        private void AddButton(Panel row, string label, bool positive)
        {
            Button button = new Button
            {
                Content = label,
                MinWidth = 75,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(8, 2, 8, 2),
                IsDefault = row.Children.Count == 0
            };
            button.Click += (sender, e) =>
            {
                // Result is set before Close so that it is in place when ShowDialog returns.
                Result = positive;
                Close();
            };
            row.Children.Add(button);
        }

        private static ImageSource IconImage(Icon icon)
        {
            try
            {
                System.Drawing.Icon systemIcon;
                switch (icon)
                {
                    case Icon.Excl:
                        systemIcon = System.Drawing.SystemIcons.Exclamation;
                        break;
                    case Icon.Question:
                        systemIcon = System.Drawing.SystemIcons.Question;
                        break;
                    default:
                        systemIcon = System.Drawing.SystemIcons.Information;
                        break;
                }
                // Int32Rect.Empty converts the whole icon.
                return Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ ProUXMessageBox IconImage : " + ex.ToString());
                // A null source leaves the image empty; the box still opens with its text and
                // buttons.
                return null;
            }
        }
    }
}

// Stand-in for the Borgstrup.EditableTextBlock library, which no registry here serves:
// a text block that turns into a text box while IsInEditMode is true. Built in code, without
// a XAML file. The inner text box is named PART_EditableTextBox.

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Borgstrup.EditableTextBlock
{
    /// <summary>
    /// Shows Text in a TextBlock; while IsInEditMode is true it shows a TextBox instead, focused
    /// with its text selected. Enter commits and Escape restores the text from before the edit;
    /// both, and a loss of keyboard focus, end edit mode. Text is bound one way: the typed text
    /// becomes its current value without reaching the bound item, so KeyDown and
    /// LostKeyboardFocus handlers on this control read it; edit mode ends only after those
    /// handlers have run, and Text is then read again from its binding.
    /// </summary>
    public class EditableTextBlock : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(EditableTextBlock), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            nameof(IsEditable), typeof(bool), typeof(EditableTextBlock),
            new PropertyMetadata(true, OnIsEditableChanged));

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(
            nameof(IsInEditMode), typeof(bool), typeof(EditableTextBlock),
            new PropertyMetadata(false, OnIsInEditModeChanged, CoerceIsInEditMode));

        private readonly TextBlock textBlock;
        private string textBeforeEdit;

        public EditableTextBlock()
        {
            textBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            textBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(Text)) { Source = this, Mode = BindingMode.OneWay });

            EditableTextBox = new TextBox { Name = "PART_EditableTextBox", Visibility = Visibility.Collapsed };
            // SetCurrentValue keeps Text's binding, where SetValue would replace it.
            EditableTextBox.TextChanged += (s, e) =>
            {
                if (IsInEditMode)
                    SetCurrentValue(TextProperty, EditableTextBox.Text);
            };
            EditableTextBox.KeyDown += OnTextBoxKeyDown;
            EditableTextBox.LostKeyboardFocus += OnTextBoxLostKeyboardFocus;

            var panel = new Grid();
            panel.Children.Add(textBlock);
            panel.Children.Add(EditableTextBox);
            Content = panel;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public bool IsInEditMode
        {
            get => (bool)GetValue(IsInEditModeProperty);
            set => SetValue(IsInEditModeProperty, value);
        }

        /// <summary>The text box shown in edit mode (named PART_EditableTextBox).</summary>
        public TextBox EditableTextBox { get; }

        private static object CoerceIsInEditMode(DependencyObject d, object value)
        {
            // Only an editable block can enter edit mode.
            return (bool)value && ((EditableTextBlock)d).IsEditable;
        }

        private static void OnIsEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(IsInEditModeProperty);
        }

        private static void OnIsInEditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var block = (EditableTextBlock)d;
            if ((bool)e.NewValue)
            {
                block.textBeforeEdit = block.Text;
                block.EditableTextBox.Text = block.Text;
                block.textBlock.Visibility = Visibility.Collapsed;
                block.EditableTextBox.Visibility = Visibility.Visible;
                // The box can take focus only once it has been laid out as visible.
                block.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (block.IsInEditMode)
                    {
                        block.EditableTextBox.Focus();
                        block.EditableTextBox.SelectAll();
                    }
                }));
            }
            else
            {
                block.GetBindingExpression(TextProperty)?.UpdateTarget();
                block.EditableTextBox.Visibility = Visibility.Collapsed;
                block.textBlock.Visibility = Visibility.Visible;
            }
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                SetCurrentValue(TextProperty, textBeforeEdit);
            }
            else if (e.Key != Key.Return)
            {
                return;
            }

            // The key is not marked handled: KeyDown handlers on this control see it first, with
            // Text already up to date, and edit mode ends afterwards.
            EndEditModeLater();
        }

        private void OnTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            EndEditModeLater();
        }

        private void EndEditModeLater()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => IsInEditMode = false));
        }
    }
}

// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// the attached properties IsDragSource, IsDropTarget and DropHandler. A drag source starts a
// WPF drag (System.Windows.DragDrop.DoDragDrop) carrying a DragInfo, with its selected items kept;
// a drop target turns DragEnter/DragOver/Drop into calls on its IDropTarget handler.

using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        // The data format under which a DragInfo travels in the DataObject.
        private static readonly string DragInfoFormat = typeof(DragInfo).FullName;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        // There is one mouse, so at most one press can turn into a drag at a time.
        private static UIElement pressedSource;
        private static Point pressedPoint;
        private static object pressedItem;
        private static IList selectionAtPress;
        private static bool dragging;

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
            {
                return;
            }
            element.PreviewMouseLeftButtonDown -= OnSourceMouseDown;
            element.PreviewMouseMove -= OnSourceMouseMove;
            element.PreviewMouseLeftButtonUp -= OnSourceMouseUp;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnSourceMouseDown;
                element.PreviewMouseMove += OnSourceMouseMove;
                element.PreviewMouseLeftButtonUp += OnSourceMouseUp;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
            {
                return;
            }
            element.PreviewDragEnter -= OnTargetDragOver;
            element.PreviewDragOver -= OnTargetDragOver;
            element.PreviewDrop -= OnTargetDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += OnTargetDragOver;
                element.PreviewDragOver += OnTargetDragOver;
                element.PreviewDrop += OnTargetDrop;
            }
        }

        private static void OnSourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            var source = (UIElement)sender;
            pressedSource = null;
            pressedItem = null;
            selectionAtPress = null;

            // Presses in an edit box or on a scroll bar never start a drag.
            if (!(e.OriginalSource is DependencyObject hit)
                || VisualTreeWalker.FindAncestor<TextBoxBase>(hit) != null
                || VisualTreeWalker.FindAncestor<ScrollBar>(hit) != null)
            {
                return;
            }

            if (source is ItemsControl itemsControl)
            {
                // Only a press on an item starts a drag, not one on a column header or empty space.
                pressedItem = ItemUnder(itemsControl, hit);
                if (pressedItem == null)
                {
                    return;
                }

                // A plain press on one of several selected items collapses the selection to that
                // item; keep the selection so that the drag can carry all of them.
                if (itemsControl is ListBox listBox && listBox.SelectedItems.Count > 1
                    && Keyboard.Modifiers == ModifierKeys.None && listBox.SelectedItems.Contains(pressedItem))
                {
                    selectionAtPress = new ArrayList(listBox.SelectedItems);
                }
            }
            else
            {
                pressedItem = (source as FrameworkElement)?.DataContext;
            }

            pressedSource = source;
            pressedPoint = e.GetPosition(source);
        }

        private static void OnSourceMouseMove(object sender, MouseEventArgs e)
        {
            var source = (UIElement)sender;
            if (dragging || pressedSource != source)
            {
                return;
            }
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                pressedSource = null;
                return;
            }

            Vector moved = e.GetPosition(source) - pressedPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            pressedSource = null;
            IList items = DraggedItems(source);
            if (items.Count == 0)
            {
                return;
            }

            var data = new DataObject(DragInfoFormat, new DragInfo(source));
            dragging = true;
            try
            {
                global::System.Windows.DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                dragging = false;
            }
        }

        private static void OnSourceMouseUp(object sender, MouseButtonEventArgs e)
        {
            pressedSource = null;
        }

        // The selected items of a list (with the selection the press collapsed put back), or else
        // the pressed item.
        private static IList DraggedItems(UIElement source)
        {
            if (source is ListBox listBox)
            {
                if (selectionAtPress != null && listBox.SelectionMode != SelectionMode.Single)
                {
                    listBox.SelectedItems.Clear();
                    foreach (object item in selectionAtPress)
                    {
                        listBox.SelectedItems.Add(item);
                    }
                }
                if (listBox.SelectedItems.Count > 0)
                {
                    return new ArrayList(listBox.SelectedItems);
                }
            }
            return pressedItem != null ? new ArrayList { pressedItem } : new ArrayList();
        }

        private static void OnTargetDragOver(object sender, DragEventArgs e)
        {
            HandToTarget(sender, e, false);
        }

        private static void OnTargetDrop(object sender, DragEventArgs e)
        {
            HandToTarget(sender, e, true);
        }

        private static void HandToTarget(object sender, DragEventArgs e, bool drop)
        {
            var target = (UIElement)sender;
            DropInfo dropInfo = CreateDropInfo(target, e);
            IDropTarget handler = GetDropHandler(target);
            if (handler != null)
            {
                if (drop)
                    handler.Drop(dropInfo);
                else
                    handler.DragOver(dropInfo);
            }
            e.Effects = dropInfo.Effects & e.AllowedEffects;
            e.Handled = true;
        }

        private static DropInfo CreateDropInfo(UIElement target, DragEventArgs e)
        {
            // A drag from outside this program's drag sources carries no DragInfo.
            DragInfo dragInfo = e.Data.GetDataPresent(DragInfoFormat) ? e.Data.GetData(DragInfoFormat) as DragInfo : null;
            return new DropInfo(dragInfo, target);
        }

        // The item of the list whose container holds the given element, or null.
        private static object ItemUnder(ItemsControl itemsControl, DependencyObject element)
        {
            DependencyObject container = ItemsControl.ContainerFromElement(itemsControl, element);
            if (container == null)
            {
                return null;
            }
            object item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            return item == DependencyProperty.UnsetValue ? null : item;
        }
    }
}

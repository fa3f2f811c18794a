// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// what is known about a drag that a DragDrop.IsDragSource element started.

using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Describes a drag started from an element marked with DragDrop.IsDragSource.
    /// </summary>
    public class DragInfo
    {
        public DragInfo(UIElement visualSource, IList sourceItems)
        {
            VisualSource = visualSource;
            SourceItems = sourceItems;
            Data = sourceItems.Count == 1 ? sourceItems[0] : sourceItems;
        }

        /// <summary>The element the drag started from.</summary>
        public UIElement VisualSource { get; }

        /// <summary>The dragged items (the selected items of the source list).</summary>
        public IList SourceItems { get; }

        /// <summary>The single dragged item, or SourceItems when there are several.</summary>
        public object Data { get; }
    }
}

// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// what is known about a drag that a DragDrop.IsDragSource element started.

using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Describes a drag started from an element marked with DragDrop.IsDragSource.
    /// </summary>
    public class DragInfo
    {
        public DragInfo(UIElement visualSource)
        {
            VisualSource = visualSource;
        }

        /// <summary>The element the drag started from.</summary>
        public UIElement VisualSource { get; }
    }
}

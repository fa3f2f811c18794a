// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// the drop information handed to IDropTarget.DragOver and IDropTarget.Drop.

using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// A drag-over or drop on a drop target. DragInfo is null when the drag did not come from a
    /// DragDrop.IsDragSource element of this program (for example files dragged from the shell).
    /// </summary>
    public class DropInfo : IDropInfo
    {
        public DropInfo(DragInfo dragInfo, UIElement visualTarget)
        {
            DragInfo = dragInfo;
            VisualTarget = visualTarget;
            Effects = DragDropEffects.None;
        }

        /// <summary>The drag this drop belongs to, or null for a drag from elsewhere.</summary>
        public DragInfo DragInfo { get; }

        /// <summary>The element the DragDrop.IsDropTarget property is set on.</summary>
        public UIElement VisualTarget { get; }

        public DragDropEffects Effects { get; set; }
    }
}

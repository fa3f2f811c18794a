// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// what a drop handler is told about a drag-over or drop.

using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Describes a drag-over or drop on a drop target.
    /// </summary>
    public interface IDropInfo
    {
        /// <summary>The effect the handler allows; it is passed back to the drag-and-drop operation.</summary>
        DragDropEffects Effects { get; set; }
    }
}

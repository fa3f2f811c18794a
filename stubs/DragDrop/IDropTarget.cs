// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// the interface a drop handler (set with the DragDrop.DropHandler attached property) implements.

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Receives drag-over and drop notifications for an element marked with DragDrop.IsDropTarget.
    /// </summary>
    public interface IDropTarget
    {
        /// <summary>Called while something is dragged over the target; set dropInfo.Effects to allow a drop.</summary>
        void DragOver(IDropInfo dropInfo);

        /// <summary>Called when something is dropped on the target.</summary>
        void Drop(IDropInfo dropInfo);
    }
}

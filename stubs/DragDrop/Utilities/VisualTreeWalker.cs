// Stand-in for the GongSolutions.Wpf.DragDrop library, which no registry here serves:
// the one tree helper the stand-in's drag code needs, in the library's Utilities namespace.

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class VisualTreeWalker
    {
        /// <summary>
        /// Returns the element itself or its nearest ancestor of type T, or null. Content elements
        /// (such as a Run inside a TextBlock) are walked up through the logical tree.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T found)
                {
                    return found;
                }
                element = element is Visual || element is Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}

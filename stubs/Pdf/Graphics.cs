// Stand-in for the Spire.Pdf library, which no registry here serves: the program imports the
// Spire.Pdf.Graphics namespace but uses nothing from it, so it holds only this empty placeholder
// to make the namespace exist.

namespace Spire.Pdf.Graphics
{
    internal static class NamespacePlaceholder
    {
    }
}

// Stand-in for the Spire.Pdf library, which no registry here serves. It renders nothing: a PDF
// renderer is not rebuilt here. LoadFromFile only remembers the path and SaveToFile always throws
// NotSupportedException, so the program's print code falls back to opening the PDF with the
// default viewer.

using System;

namespace Spire.Pdf
{
    /// <summary>The formats SaveToFile is asked for.</summary>
    public enum FileFormat
    {
        XPS,
    }

    /// <summary>A PDF document that can be loaded but not converted (see the note at the top).</summary>
    public class PdfDocument
    {
        private string path;

        public void LoadFromFile(string fileName)
        {
            path = fileName;
        }

        /// <summary>Always throws NotSupportedException: no PDF conversion is available.</summary>
        public void SaveToFile(string fileName, FileFormat fileFormat)
        {
            throw new NotSupportedException(
                "PDF conversion to " + fileFormat + " is not available; '" + path + "' was not converted to '" + fileName + "'.");
        }

        public void Close()
        {
            path = null;
        }
    }
}

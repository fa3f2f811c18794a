/*
 * Print state for the window: static fields hold the chosen printer settings, shared by all
 * instances, while instance fields hold a temp path, a page counter and an image with its frame
 * dimension.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using ObbeZa.Properties;

namespace ObbeZa
{
    public partial class FileTransferMainUI
    {
        #region local variables

        public static bool Landscape;

        public static System.Drawing.Printing.PaperSize Papersize;

        public static System.Drawing.RectangleF bounds;

        public static bool color;

        public static int hardMarginX;
        public static int hardMarginY;

        public static bool duplex;

        /// <summary>
        /// System.Printing.PageOrientation is the WPF printing enum, kept separately from the
        /// System.Drawing Landscape flag.
        /// </summary>
        public static System.Printing.PageOrientation Orientation;

        public static string paper_size_name;

        public static int paper_count;

        public static int pages_PerSheet;

        public static bool isCollate;

        string temppath;

        private int intPage = 0;

        private System.Drawing.Image objPrintImage;

        private System.Drawing.Imaging.FrameDimension objDimension;

        #endregion
    }
}

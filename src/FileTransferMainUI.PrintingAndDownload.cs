/*
 * Receives a document sent over the socket as length-prefixed chunks and stores it in the RemotePC
 * subfolder of the data path. It then prints the document or opens it in the default viewer,
 * depending on per-host INI settings. TIFF files are printed frame by frame through a
 * System.Drawing PrintDocument. PDF files are converted to XPS with Spire.Pdf and sent, like XPS
 * files, to a print queue with a PrintTicket built from the fields that Read_from_INI fills. The
 * second half queues host-to-viewer transfer requests on MultipleTransferQue. Two endless loops,
 * each blocking on its own semaphore, dequeue those requests, pick a free channel and start the
 * transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using GongSolutions.Wpf.DragDrop;
using System.Printing;
using System.Timers;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using IDataObject = System.Windows.IDataObject;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.Forms.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using IDropTarget = GongSolutions.Wpf.DragDrop.IDropTarget;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.ExceptionServices;
using System.Windows.Xps.Packaging;
using PageOrientation = System.Printing.PageOrientation;
using Collation = System.Printing.Collation;
using System.Windows.Xps;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using System.Threading;

namespace ObbeZa
{
    public partial class FileTransferMainUI : Window, System.ComponentModel.INotifyPropertyChanged, IDropTarget
    {
        #region Print
        /// <summary>
        /// Runs one receive-then-print cycle in order. It builds the target path and removes any
        /// earlier file there. It appends chunks until a length below 1 arrives, then closes the
        /// stream. Finally it hands the file to PrintImage and writes the outcome to Progress
        /// through the dispatcher. If the receive loop throws, the exception is rethrown after the
        /// file is closed, and nothing is printed.
        /// </summary>
        private void StartPrintEngine(string ext, string name)
        {
            // Path.GetFileName keeps only the last path segment of the trimmed extension, so
            // "a\\pdf" becomes "pdf". The extension is expected without a leading dot, because it
            // is appended after "jalvera." below; ".pdf" would give "jalvera..pdf".
            ext = Path.GetFileName(ext.Trim());
            if (!string.IsNullOrEmpty(name))
            {
                // The name gets the same last-segment treatment. "." and ".." survive GetFileName
                // and would point at the folder itself or its parent, so they are cleared and the
                // default base name is used instead.
                name = Path.GetFileName(name);
                if (name == "." || name == "..")
                {
                    name = string.Empty;
                }
            }
            string filePath = string.Empty;
            RPCFTLog.WriteLogFile("datapath " + App.dataPath);
            // Trailing backslashes are removed so the concatenations below produce one separator,
            // e.g. "C:\\Data\\" gives "C:\\Data\\RemotePC".
            string DataPath = App.dataPath.TrimEnd('\\');
            if (!Directory.Exists(DataPath + "\\RemotePC"))
            {
                Directory.CreateDirectory(DataPath + "\\RemotePC");
            }

            // Naming rule: a non-empty name is used as it is, whatever the extension. Without a
            // name, the base "jalvera" takes the received extension, or ".tif" when that is empty.
            // Example: ext "pdf" and name "" give ...\\RemotePC\\jalvera.pdf, while name
            // "report.docx" gives ...\\RemotePC\\report.docx.
            if (string.IsNullOrEmpty(ext))
            {
                if (string.IsNullOrEmpty(name))
                {
                    filePath = DataPath + "\\RemotePC\\jalvera.tif";
                }
                else
                {
                    filePath = DataPath + "\\RemotePC\\" + name;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(name))
                {
                    filePath = DataPath + "\\RemotePC\\jalvera." + ext;
                }
                else
                {
                    filePath = DataPath + "\\RemotePC\\" + name;
                }
            }
            RPCFTLog.WriteLogFile("FilePath: " + filePath);

            FileStream fs = null;
            // The old file has to go because the stream below opens in Append mode, so leftover
            // bytes would otherwise sit in front of the new document. If deletion fails, for
            // example because a viewer still holds the file, a 10-character random base name with
            // the same extension is used instead.
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while deleting the file " + filePath + ex.ToString());
                filePath = DataPath + "\\RemotePC\\" + GenerateRandomName() + Path.GetExtension(filePath);
                RPCFTLog.WriteLogFile("FilePath: " + filePath);
            }
            fs = new FileStream(filePath, FileMode.Append, FileAccess.Write);
            try
            {
                // Wire format: each chunk is a 4-byte Int32 length, decoded by BitConverter in
                // machine byte order (little-endian on Windows), followed by that many bytes. A
                // length of 0 or less ends the file. Example: the bytes 00 10 00 00 announce 4096
                // data bytes.
                while (true)
                {
                    byte[] initialDataLength = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref initialDataLength, 4, 0, 0, false);

                    int initialLen = BitConverter.ToInt32(initialDataLength, 0);
                    if (initialLen < 1)
                    {
                        RPCFTLog.WriteLogFile("initialLen < 1 :" + initialLen);
                        break;
                    }

                    byte[] NormalData = new byte[initialLen];

                    SocketCommunication.GetInstance.Receive(ref NormalData, initialLen, 0, 0, false);

                    if (NormalData == null)
                    {
                        RPCFTLog.WriteLogFile("NormalData is null");
                    }
                    // A failed write is only logged, and the loop goes on reading. This keeps the
                    // socket aligned with the sender's chunk boundaries, but the file on disk is
                    // then incomplete.
                    if (NormalData.Length != 0)
                    {
                        try
                        {
                        fs.Write(NormalData, 0, NormalData.Length);
                        }
                        catch (Exception es)
                        {
                            RPCFTLog.WriteLogFile("Couldnot write the file at " + filePath + "\n e: " + es.Message);
                        }
                    }
                }
            }
            catch (Exception ed)
            {
                // On a receive failure the partial file is flushed and closed so its handle is
                // released. The exception is then rethrown to the caller.
                if (fs != null)
                {
                    fs.Flush(true);

                    fs.Close();
                    fs = null;
                    RPCFTLog.WriteLogFile("Exception StartPrintEngine" + ed.ToString());
                }
                throw;
            }
            // Flush(true) pushes the bytes through to disk before PrintImage or a viewer opens the
            // same path.
            if (fs != null)
            {
                fs.Flush(true);
                fs.Close();
                fs = null;
            }

            RPCFTLog.WriteLogFile("Yet to print ");
        
            try
            {

                if (!string.IsNullOrEmpty(filePath))
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new MethodInvoker(delegate { Progress.Text = global::ObbeZa.Properties.strings.Text_Printing; }));
                        PrintImage(filePath);
                        // App.bCancel is read only after PrintImage returns and selects between
                        // the cancelled and the completed status text; it is set outside this
                        // method.
                        if (App.bCancel)
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new MethodInvoker(delegate { Progress.Text = global::ObbeZa.Properties.strings.Text_RemotePCprintingcancelled; }));
                        }
                        else
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new MethodInvoker(delegate { Progress.Text = global::ObbeZa.Properties.strings.Text_RemotePCprintingcompleted; }));
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile(filePath + " - file not found");
                    }
                }
                else
                {
                    RPCFTLog.WriteLogFile("RemoteFile not transffered, no printing.");
                }

            }
            catch (Exception e1)
            {
                // Any exception from the print step ends up here, whatever its cause, despite the
                // log wording. The file is then offered to the default viewer, and
                // OpenPrintedDocument still filters it by extension.
                RPCFTLog.WriteLogFile("Could not load file or assembly 'Spire.Pdf, Opening pdf file with default viewer [" + e1.ToString() + "]");

                OpenPrintedDocument(filePath);
            }
            


        }

        // The file name comes from the remote computer, so only the document kinds this print path
        // handles (PDF, XPS and TIFF) are opened with their default viewer.
        private static readonly string[] OpenableDocumentExtensions = { ".pdf", ".xps", ".tif", ".tiff" };

        /// <summary>
        /// Starts the file with the program associated with its extension, but only for the
        /// extensions in OpenableDocumentExtensions. The check is case-insensitive after trimming:
        /// "Report.PDF" is opened, while "setup.exe" or "notes.docx" is only logged.
        /// </summary>
        private void OpenPrintedDocument(string strFilePath)
        {
            if (OpenableDocumentExtensions.Contains(Path.GetExtension(strFilePath.Trim()).ToLower()))
            {
                new Process { StartInfo = { FileName = strFilePath.Trim() } }.Start();
            }
            else
            {
                RPCFTLog.WriteLogFile("Not opening the printed file, not a PDF, XPS or TIFF document [" + strFilePath.Trim() + "]");
            }
        }

        /// <summary>
        /// Takes the first 10 of the 32 hex digits of a new GUID after removing the hyphens. It
        /// serves as a fallback base file name when the usual target cannot be deleted.
        /// </summary>
        public string GenerateRandomName()
        {
            return Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 10);
        }
        /// <summary>
        /// Decides two things in turn. First, whether to show PrinterDailog or to take the stored
        /// defaults. Then, whether to print to a printer (App.P2LP) or open the file (App.P2D).
        /// Every failure path, including the outer catch, ends in OpenPrintedDocument.
        /// </summary>
        public void PrintImage(string strFilePath)
        {
            RPCFTLog.WriteLogFile("PrintImage = [" + strFilePath + "]");
            RPCFTLog.WriteLogFile("Printed File extension  [" + Path.GetExtension(strFilePath) + "]");
            try
            {
                // An empty or "0" value for this per-host key shows PrinterDailog. After it
                // closes, App.SelectedPrinter and App.bContinue are read below. In this branch
                // Read_from_INI is not called here, so the ticket fields hold whatever values were
                // last loaded.
                string dontShowPrinterDialog = new IniFile("JALVERASettings.ini").Read("DontShowPrintDailoge_" + App.hostMacID, "JALVERAPrinter");

                RPCFTLog.WriteLogFile("PrinterDailogValue : " + dontShowPrinterDialog);
                if (string.IsNullOrEmpty(dontShowPrinterDialog) || dontShowPrinterDialog == "0")
                {
                    PrinterDailog printerDialog = new PrinterDailog();
                    printerDialog.ShowDialog();

                    RPCFTLog.WriteLogFile("Selected printer : With Dailog [" + App.SelectedPrinter + "]");

                }
                else
                {
                    try
                    {
                        // Without the dialog, the "Printer Preference" values are loaded into
                        // fields and continuing is forced. The printer comes from the
                        // DefaultPrinter key of the JALVERAPrinter section, which is a different
                        // key from the Default_Printer_Name value that Read_from_INI stores in
                        // App.DefaultPrinter.
                        Read_from_INI();
                        App.bContinue = true;

                        App.SelectedPrinter = new IniFile("JALVERASettings.ini").Read("DefaultPrinter", "JALVERAPrinter");
                        RPCFTLog.WriteLogFile("Default printer : Without Dailog [" + App.SelectedPrinter + "]");
                    }
                    catch (Exception e)
                    {
                        RPCFTLog.WriteLogFile("Exception in GetDefaultPrinter  [" + e.ToString() + "]");
                    }

                }
                if (App.bContinue == true)
                {
                    // Printing wins when both options are "1". When neither is "1", App.P2LP and
                    // App.P2D keep whatever values they already had.
                    string printingoption = new IniFile("JALVERASettings.ini").Read("PrintDocument_" + App.hostMacID, "JALVERAPrinter");
                    string openingoption = new IniFile("JALVERASettings.ini").Read("OpenDocument_" + App.hostMacID, "JALVERAPrinter");
                    if (printingoption == "1")
                    {
                        App.P2LP = true;
                        App.P2D = false;
                    }
                    else if (openingoption == "1")
                    {
                        App.P2D = true;
                        App.P2LP = false;
                    }



                    if (App.P2LP == true)
                    {
                        if (!string.IsNullOrEmpty(App.SelectedPrinter))
                        {
                            // Extensions are compared in lower case, so ".TIF" and ".Tiff" also
                            // take the System.Drawing path. Every other extension goes to the XPS
                            // path.
                            if (Path.GetExtension(strFilePath).ToLower() == ".tif" || Path.GetExtension(strFilePath).ToLower() == ".tiff")
                            {
                                try
                                {
                                    // objPrintImage and intPage are shared with
                                    // objPrintDoc_PrintPage, which advances intPage once per
                                    // printed page. The reset to 0 starts a multi-frame TIFF at
                                    // its first frame. The finally block disposes the image after
                                    // Print returns, which releases the lock on the file.
                                    objPrintImage = System.Drawing.Image.FromFile(strFilePath);
                                    intPage = 0;
                                    objDimension = new System.Drawing.Imaging.FrameDimension(default(Guid));
                                    PrintDocument pd = new PrintDocument();
                                    pd.PrinterSettings.PrinterName = App.SelectedPrinter;
                                    pd.PrintPage += new PrintPageEventHandler(objPrintDoc_PrintPage);
                                    // If no installed printer has the stored name, IsValid is
                                    // false and printing is silently skipped.
                                    if (pd.PrinterSettings.IsValid)
                                    {
                                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new MethodInvoker(delegate { Progress.Text = global::ObbeZa.Properties.strings.Text_Startedthedocumentsprintingprocess; }));
                                        pd.Print();
                                        RPCFTLog.WriteLogFile("[Jalvera-Printing] Actual print started.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RPCFTLog.WriteLogFile("[Jalvera-Printing] Unable to print TIF: " + ex.ToString());
                                    OpenPrintedDocument(strFilePath);
                                }
                                finally
                                {
                                    objPrintImage?.Dispose();
                                    objPrintImage = null;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // On Windows 8 and later, a PDF is converted to XPS at the
                                    // fixed path RemotePC\\jalvera.xps, overwriting any earlier
                                    // conversion. Other files are used directly. Either way the
                                    // path is stored in the shared temppath field, which
                                    // PrintPageHandler also reads. A file that does not open as
                                    // XPS throws, and the catch below falls back to the viewer.
                                    if (App.IsWindows8andAbove() == true)
                                    {

                                        if (Path.GetExtension(strFilePath).ToLower() == ".pdf")
                                        {
                                            Spire.Pdf.PdfDocument pdfdocument = new Spire.Pdf.PdfDocument();
                                            pdfdocument.LoadFromFile(strFilePath.Trim());
                                            pdfdocument.SaveToFile((App.dataPath.TrimEnd('\\') + "\\RemotePC\\jalvera.xps"), Spire.Pdf.FileFormat.XPS);
                                            pdfdocument.Close();

                                            byte[] p = System.IO.File.ReadAllBytes(App.dataPath.TrimEnd('\\') + "\\RemotePC\\jalvera.xps");
                                            temppath = (App.dataPath.TrimEnd('\\') + "\\RemotePC\\jalvera.xps");
                                        }
                                        else
                                        {
                                            byte[] p = System.IO.File.ReadAllBytes(strFilePath.Trim());
                                            temppath = strFilePath.Trim();
                                        }

                                        RPCFTLog.WriteLogFile("jalvera xps path [" + strFilePath.Trim() + "]");
                                        // The queue is looked up by name on the local print
                                        // server. UserPrintTicket starts from that queue's user
                                        // defaults, and only the preference fields below override
                                        // it.
                                        PrintServer ps = new PrintServer();
                                        PrintQueue pq = new PrintQueue(ps, App.SelectedPrinter);

                                        //set page orientation, size etc
                                        PrintTicket ticket = pq.UserPrintTicket;

                                        using (XpsDocument xpsDoc = new XpsDocument(temppath, FileAccess.Read))
                                        {
                                            FixedDocumentSequence fixedDocSeq = xpsDoc.GetFixedDocumentSequence();
                                            if (fixedDocSeq != null)
                                            {
                                                RPCFTLog.WriteLogFile("Paper size name: " + paper_size_name);

                                                // Orientation, colour and collation come straight
                                                // from the fields filled by Read_from_INI. A false
                                                // flag selects Monochrome or Uncollated.
                                                ticket.PageOrientation = Orientation;
                                                ticket.OutputColor = color ? OutputColor.Color : OutputColor.Monochrome;
                                                ticket.Collation = isCollate ? Collation.Collated : Collation.Uncollated;

                        
                                                string selectedPageSizeName = paper_size_name;
                                                PageMediaSizeName pageMediaName = PageMediaSizeName.Unknown;

                                                // Only these nine exact-case names map to a media
                                                // size. Anything else, such as "a4" or "B5", keeps
                                                // the queue's default size and is only logged.
                                                switch (selectedPageSizeName)
                                                {
                                                    case "Letter":
                                                        pageMediaName = PageMediaSizeName.NorthAmericaLetter;
                                                        break;
                                                    case "A4":
                                                        pageMediaName = PageMediaSizeName.ISOA4;
                                                        break;
                                                    case "A5":
                                                        pageMediaName = PageMediaSizeName.ISOA5;
                                                        break;
                                                    case "Legal":
                                                        pageMediaName = PageMediaSizeName.NorthAmericaLegal;
                                                        break;
                                                    case "Statement":
                                                        pageMediaName = PageMediaSizeName.NorthAmericaStatement;
                                                        break;
                                                    case "Executive":
                                                        pageMediaName = PageMediaSizeName.NorthAmericaExecutive;
                                                        break;
                                                    case "Tabloid":
                                                        pageMediaName = PageMediaSizeName.NorthAmericaTabloid;
                                                        break;
                                                    case "A6":
                                                        pageMediaName = PageMediaSizeName.ISOA6;
                                                        break;
                                                    case "B4":
                                                        pageMediaName = PageMediaSizeName.ISOB4;
                                                        break;
                                                    default:
                                                        RPCFTLog.WriteLogFile("Unsupported paper size selected.");
                                                        break;
                                                }

                                                if (pageMediaName != PageMediaSizeName.Unknown)
                                                {
                                                    ticket.PageMediaSize = new PageMediaSize(pageMediaName);
                                                    RPCFTLog.WriteLogFile("Paper size modified successfully to: " + pageMediaName);
                                                }
                                                // A true duplex flag means long-edge binding. Copy
                                                // count and pages per sheet override the ticket only
                                                // when they are above 0. A value of 0, which comes
                                                // from a missing or unparsable INI entry, keeps the
                                                // queue default.
                                                ticket.Duplexing = duplex ? Duplexing.TwoSidedLongEdge : Duplexing.OneSided;
                                                ticket.CopyCount = paper_count > 0 ? paper_count : ticket.CopyCount;
                                                ticket.PagesPerSheet = pages_PerSheet > 0 ? pages_PerSheet : ticket.PagesPerSheet;
                                                RPCFTLog.WriteLogFile("printTicket.PageOrientation: " + ticket.PageOrientation);
                                                RPCFTLog.WriteLogFile("printTicket.OutputColor: " + ticket.OutputColor);
                                                RPCFTLog.WriteLogFile("printTicket.Duplexing: " + ticket.Duplexing);
                                                RPCFTLog.WriteLogFile("printTicket.CopyCount: " + ticket.CopyCount);
                                                RPCFTLog.WriteLogFile("printTicket.Collation: " + ticket.Collation);

                                                // The whole fixed document sequence is written to
                                                // the queue together with the adjusted ticket.
                                                XpsDocumentWriter xpsDocWriter = PrintQueue.CreateXpsDocumentWriter(pq);
                                                xpsDocWriter.Write(fixedDocSeq,ticket);
                                            }
                                        }

                                        RPCFTLog.WriteLogFile("Before open the printed pdf file with default viewer" + strFilePath.Trim());
                                    }
                                    else
                                    {
                                        // Before Windows 8 no printing is attempted; the file is
                                        // handed to the viewer instead.
                                        RPCFTLog.WriteLogFile("Opening the printed file since current OS is Windows 7 and below [" + strFilePath.Trim() + "]");
                                        OpenPrintedDocument(strFilePath);
                                    }




                                }
                                catch (Exception e)
                                {
                                    RPCFTLog.WriteLogFile("[Jalvera-Printing] Unable to print: " + e.ToString() + Environment.NewLine + "Opening file to be printed...");
                                    OpenPrintedDocument(strFilePath);
                                }
                            }

                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("No Printer Selected");
                        }


                    }
                    else if (App.P2D == true)
                    {
                        RPCFTLog.WriteLogFile("User selected Open Document Option, printed file opened with default viewer");
                        OpenPrintedDocument(strFilePath);
                    }

                }
                else
                {
                    RPCFTLog.WriteLogFile("User closed printerDailog without selecting any option");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in PrintImage: " + ex.ToString());
                OpenPrintedDocument(strFilePath);
            }
        }

        /// <summary>
        /// Loads the "Printer Preference" section into the fields the XPS ticket uses. Boolean keys
        /// count as true only for the exact strings "true", "TRUE" or "True"; "tRUE", "1" or an
        /// empty value all give false. The ticket's orientation comes from the separate Orientation
        /// key, not from the Landscape flag.
        /// </summary>
        public void Read_from_INI()
        {
            IniFile Myini = new IniFile("JALVERASettings.ini");
            RPCFTLog.WriteLogFile("Inside read ini func()");
            App.DefaultPrinter = Myini.Read("Default_Printer_Name", "Printer Preference");
            string Landscape_value = Myini.Read("Landscape", "Printer Preference");

            if (Landscape_value == "true" || Landscape_value == "TRUE" || Landscape_value == "True")
            {
                Landscape = true;
            }
            else
            {
                Landscape = false;
            }

            // Enum.TryParse here is case-sensitive, so "Landscape" parses and "landscape" does
            // not. A failed parse leaves the enum's default value in Orientation.
            Enum.TryParse(Myini.Read("Orientation", "Printer Preference"), out Orientation);

            string colour = Myini.Read("Color", "Printer Preference");
            if (colour == "true" || colour == "TRUE" || colour == "True")
            {
                color = true;
            }
            else
            {
                color = false;
            }

            string Collate = Myini.Read("Collate", "Printer Preference");
            if (Collate == "true" || Collate == "TRUE" || Collate == "True")
            {
                isCollate = true;
            }
            else
            {
                isCollate = false;
            }
            paper_size_name = Myini.Read("Paper Size Name", "Printer Preference");

            string Duplex = Myini.Read("Duplex", "Printer Preference");
            if (Duplex == "true" || Duplex == "TRUE" || Duplex == "True")
            {
                duplex = true;
            }
            else
            {
                duplex = false;
            }

            // A missing or non-numeric value makes TryParse store 0, which the ticket code treats
            // as "keep the queue default".
            int.TryParse(Myini.Read("Paper Count", "Printer Preference"), out paper_count);
            int.TryParse(Myini.Read("Pages Per Sheet", "Printer Preference"), out pages_PerSheet);

            RPCFTLog.WriteLogFile("All values read from ini");
        }

        /// <summary>
        /// Resets the shared page counter at the start of a print job so that PrintPageHandler
        /// begins at the first XPS page.
        /// </summary>
        static void BeginPrintHandler(object sender, PrintEventArgs e)
        {
            currentPage = 0;
        }
        /// <summary>
        /// Each call rasterises one page of the XPS file at temppath and stretches it onto the
        /// printer page bounds. It then advances currentPage and requests another call while pages
        /// remain. Example: for a 3-page document, calls run with currentPage 0, 1 and 2, and the
        /// third sets HasMorePages to false.
        /// </summary>
        void PrintPageHandler(object sender, PrintPageEventArgs e)
        {
            XpsDocument doc = new XpsDocument(temppath, FileAccess.Read);
            FixedDocumentSequence fds = doc.GetFixedDocumentSequence();

            if (currentPage < fds.DocumentPaginator.PageCount)
            {
                DocumentPage documentPage = fds.DocumentPaginator.GetPage(currentPage);
                // At 96 DPI one WPF unit equals one pixel, so an A4 page of about 794 x 1123 units
                // becomes a 794 x 1123 bitmap. The casts truncate the fractional size.
                RenderTargetBitmap target = new RenderTargetBitmap((int)documentPage.Size.Width, (int)documentPage.Size.Height, 96, 96, System.Windows.Media.PixelFormats.Default);
                target.Render(documentPage.Visual);
                using (System.Drawing.Bitmap bmp = BitmapFromSource(target))
                using (System.Drawing.Graphics g = e.Graphics)
                {
                    g.DrawImage(bmp, e.PageBounds);
                }
                currentPage++;
                e.HasMorePages = currentPage < fds.DocumentPaginator.PageCount;
            }
        }
        /// <summary>
        /// Converts a WPF BitmapSource to a System.Drawing.Bitmap by encoding it as a single-frame
        /// BMP into a memory stream and decoding that stream with GDI+.
        /// </summary>
        private static System.Drawing.Bitmap BitmapFromSource(BitmapSource bitmapsource)
        {
            System.Drawing.Bitmap bitmap;
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                enc.Save(outStream);
                bitmap = new System.Drawing.Bitmap(outStream);
            }
            return bitmap;
        }
        /// <summary>
        /// Called once per printed page by PrintDocument. Each call prints frame intPage at the
        /// image's own size from the top-left corner. Example: for a 3-frame TIFF the calls use
        /// frames 0, 1 and 2; after the third, intPage is 3, which equals the frame count, so
        /// printing stops.
        /// </summary>
        private void objPrintDoc_PrintPage(object sender, PrintPageEventArgs ev)
        {
            //each page of the image can be selected
            //by using the SelectActiveFrame method
            //to print multiple pages, we need to increment intPage
            objPrintImage.SelectActiveFrame(
              System.Drawing.Imaging.FrameDimension.Page, intPage);
            //next page
            intPage += 1;
            //draw the image 
            ev.Graphics.DrawImage(objPrintImage, 0, 0);

            //check if there are more pages we want to print
            //this is the number of frames in the actively set dimension...We just set the dimension of the image to page above, so this will be the total number of pages we have.
            if (intPage < objPrintImage.GetFrameCount(
               System.Drawing.Imaging.FrameDimension.Page))
            {
                //if we have more pages, set this to true, it will trigger this function to be run again
                ev.HasMorePages = true;
            }
            else
            {
                ev.HasMorePages = false;
                RPCFTLog.WriteLogFile("[Jalvera-Printing] Tiff Image last page executed.");
            }
        }

        #endregion
        /// <summary>
        /// Sends the items selected in the right-hand listing to the left-hand path. Both paths
        /// must be something other than empty, "\\" or "Computer" (trailing backslashes ignored). A
        /// null sender marks the request as coming from drag and drop. Exceptions are logged and
        /// swallowed.
        /// </summary>
        private void HostToViewer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((JALVERAConstants.RightSourcePath != "") && (JALVERAConstants.RightSourcePath.TrimEnd('\\') != "Computer") && (JALVERAConstants.RightSourcePath != "\\"))
                {
                    // TransferIndex grows on every call that passes the right-path check, even if
                    // the request is rejected later. In single-transfer mode the message carries
                    // index 0 instead.
                    TransferIndex++;
                    RPCFTLog.WriteLogFile("HostToViewer_Click : " + TransferIndex);

                    int ItansferIndex = 0;
                    if (App.bSupportMultipleFT == true)
                    {
                        ItansferIndex = TransferIndex;
                    }

                    if ((JALVERAConstants.LeftSourcePath != "\\") && (JALVERAConstants.LeftSourcePath.TrimEnd('\\') != "Computer") && (JALVERAConstants.LeftSourcePath != ""))
                    {
                        // The destination is probed for write access only in single-transfer mode;
                        // in multiple-transfer mode no probe is made here.
                        if (App.bSupportMultipleFT == false)
                        {
                            string sError = string.Empty;
                            if (IsDirectoryWritable(JALVERAConstants.LeftSourcePath.TrimEnd('\\') + "\\", ref sError) == false)
                            {
                                UpdateProgress(global::ObbeZa.Properties.strings.Error_Anerroroccurredwhiletransferringfilesasthedestinationdoesnothavewritepermission + " : " + JALVERAConstants.LeftSourcePath, 0);
                                return;
                            }
                        }
                        if (RightFolderListing.SelectedItems.Count != 0)
                        {
                            List<FolderItem> finallist = new List<FolderItem>();
                            // When a drag started on a single row (m_bIsDragSingle with a stored
                            // index, and one selected item), only that row is sent. Otherwise
                            // every selected item is sent. Both fields are then reset so the next
                            // click does not reuse the dragged row.
                            if (m_bIsDragSingle && m_iRightListIndex >= 0 && RightFolderListing.SelectedItems.Count == 1)
                            {
                                try
                                {
                                    FolderItem fileItem = RightFolderListing.Items[m_iRightListIndex] as FolderItem;
                                    finallist.Add(fileItem);
                                }
                                catch (Exception ex)
                                {
                                    RPCFTLog.WriteLogFile("Exception : HostToViewer_Click : " + ex?.ToString());
                                }
                            }
                            else
                            {
                                finallist = RightFolderListing.SelectedItems.Cast<FolderItem>().ToList();
                            }
                            m_bIsDragSingle = false;
                            m_iRightListIndex = -1;

                            // The message records the direction ("h2v"), the index, the item list
                            // and both paths. It is the only hand-off to the queue worker loops.
                            MultipleSelectedJson messagetopush = new MultipleSelectedJson();
                            messagetopush.TransferType = "h2v";
                            messagetopush.tansferindex = ItansferIndex;
                            messagetopush.SelectedInputList = finallist;
                            messagetopush.LeftPath = JALVERAConstants.LeftSourcePath;
                            messagetopush.RightPath = JALVERAConstants.RightSourcePath;
                            if (sender == null)
                            {
                                messagetopush.DragnDrop = true;
                            }
                            // In multiple-transfer mode, the job totals and the progress list are
                            // updated for this index right after it is queued.
                            MultipleTransferQue.GetInstance.EnqueMessage(messagetopush);
                            if (App.bSupportMultipleFT == true)
                            {
                                AddtoTotalNumberOfJobs(ItansferIndex);
                                UpdateMultipleTransferJobs();
                            }

                            RPCFTLog.WriteLogFile("HostToViewer_Click EnqueMessage : " + ItansferIndex);
                        }
                        else
                        {
                            // With nothing selected, a hint is shown and backupTimer is restarted
                            // for 3 seconds. Removing the Tick handler before adding it keeps
                            // exactly one subscription, however often the button is clicked.
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(delegate
                            {
                                ReconnectionMessage.Text = global::ObbeZa.Properties.strings.Message_Selectfiles_folderstotransfer;

                                if (backupTimer != null)
                                {
                                   
                                    backupTimer.Interval = TimeSpan.FromMilliseconds(3000);
                                    backupTimer.IsEnabled = true;
                                    backupTimer.Tick -= backupTimer_Tick;
                                    backupTimer.Tick += backupTimer_Tick;
                                }

                            }));
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(delegate
                        {
                            CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Selectvaliddestinationpath, 1, "");
                        }));
                    }
                }
                else
                {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(delegate
                        {
                            CommonUtilityFunctions.ShowSmallMsgBox(this, global::ObbeZa.Properties.strings.Message_Selectvalidsourcepaths, 1, "");
                        }));
                }
            }
            catch (Exception es)
            {
                RPCFTLog.WriteLogFile("E @ HostToViewer_Click : " + es.ToString());
            }
        }

        /// <summary>
        /// Probes the folder by creating a randomly named file with a 1-byte buffer and
        /// DeleteOnClose, so disposing it removes the file again. serror is written only on
        /// failure: "accessdeneid" for UnauthorizedAccessException, and "unknown" for anything
        /// else, such as a missing folder.
        /// </summary>
        public bool IsDirectoryWritable(string dirPath, ref string serror)
        {
            try
            {
                using (FileStream fs = System.IO.File.Create(
                    Path.Combine(
                        dirPath,
                        Path.GetRandomFileName()
                    ),
                    1,
                    FileOptions.DeleteOnClose)
                )
                {
                    RPCFTLog.WriteLogFile("Dir: " + dirPath + " is writable");
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                RPCFTLog.WriteLogFile("Dir: " + dirPath + " doesn't have write permissions");
                serror = "accessdeneid";
                return false;
            }
            catch (Exception)
            {
                RPCFTLog.WriteLogFile("Dir: " + dirPath + " unknown exception");
                serror = "unknown";
                return false;
            }
        }

        /// <summary>
        /// Endless worker loop. Each release of the semaphore handles at most one queued message. A
        /// free channel comes from IsAnyChannelFree. Channel 0 runs the transfer on this thread
        /// after the UI is locked; any other channel gets a progress entry and a new STA thread.
        /// With no free channel, an entry is created as not started, and the message is not put
        /// back on either queue here.
        /// </summary>
        private void ReadTransferMessages()
        {
            RPCFTLog.WriteLogFile("ReadTransferMessages Started");
            while (true)
            {
                try
                {
                    try
                    {
                        MultipleTransferQue.GetInstance.multipletransfermsgssemaphore.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ ReadTransferMessages WaitOne : " + ex.ToString());
                        // If WaitOne throws, the loop waits 1.5 seconds and still checks the queue
                        // once before waiting again.
                        Thread.Sleep(1500);
                    }

                    int channelnumber = 0;
                    int con1 = 0, con2 = 1;

                    if (MultipleTransferQue.GetInstance.IsQueContainsMsgs())
                    {
                        RPCFTLog.WriteLogFile("IsQueContainsMsgs : true");
                        MultipleSelectedJson sTransferMsg = MultipleTransferQue.GetInstance.DequeMessage();
                        if (sTransferMsg != null)
                        {
                            int itansferindex = sTransferMsg.tansferindex;
                            RPCFTLog.WriteLogFile("itansferindex : " + itansferindex);

                            if (IsAnyChannelFree(ref channelnumber))
                            {
                                RPCFTLog.WriteLogFile("IsAnyChannelFree true itansferindex : " + itansferindex + ", channelnumber : " + channelnumber);

                                // Invoke blocks until the UI thread has run the delegate, so the
                                // panels and buttons are disabled before the channel 0 transfer
                                // starts.
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(delegate
                                {
                                    if (channelnumber == 0)
                                    {
                                        LeftTopPanel.IsHitTestVisible = false;
                                        RightTopPanel.IsHitTestVisible = false;
                                        LocalRefresh.IsHitTestVisible = false;
                                        RemoteRefresh.IsHitTestVisible = false;
                                        RightFolderListing.IsHitTestVisible = false;
                                        LeftFolderListing.IsHitTestVisible = false;
                                        viewerToHost.IsEnabled = false;
                                        hostToViewer.IsEnabled = false;
                                    }
                                }));

                                bool bUDPtransfer = false;
                                // Connection numbers follow the channel: channel 2 uses 2 and 3,
                                // while channel 0 keeps the initial 0 and 1.
                                if (channelnumber != 0)
                                {
                                    con1 = channelnumber;
                                    con2 = channelnumber + 1;
                                    bUDPtransfer = true;
                                    PopulateNewProgressBarViewModel(channelnumber, sTransferMsg, itansferindex, true);

                                    // channelnumber, con1, con2 and sTransferMsg are declared
                                    // inside the loop body. Each thread therefore captures its own
                                    // copies, and later iterations cannot change them.
                                    Thread thread1 = new Thread(() => {
                                        CheckForSocketConnectionAndStartTransfer(channelnumber, con1, con2, sTransferMsg, itansferindex, bUDPtransfer);
                                    });
                                    thread1.SetApartmentState(ApartmentState.STA);
                                    thread1.Start();
                                }
                                else
                                {
                                    StartV2HOrH2VTransfer(channelnumber, con1, con2, sTransferMsg, itansferindex, bUDPtransfer);
                                }
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("IsAnyChannelFree false : " + itansferindex);

                                PopulateNewProgressBarViewModel(channelnumber, sTransferMsg, itansferindex, false);
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("ReadTransferMessages sTransferMsg is NULL");
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("IsQueContainsMsgs : false");
                    }
                }
                catch (Exception es)
                {
                    RPCFTLog.WriteLogFile("E @ ReadTransferMessages : " + es.ToString());
                }
            }
        }

        /// <summary>
        /// Counterpart loop for the wait queue, driven by its own semaphore. Only a nonzero free
        /// channel starts a transfer here. When no channel is free, the message has already been
        /// dequeued and this loop only logs it.
        /// </summary>
        private void ReadTransferWaitMessages()
        {
            RPCFTLog.WriteLogFile("ReadTransferWaitMessages Started");
            while (true)
            {
                try
                {
                    try
                    {
                        MultipleTransferQue.GetInstance.multipletransfermsgswaitsemaphore.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("E @ ReadTransferWaitMessages WaitOne : " + ex.ToString());
                        Thread.Sleep(1500);
                    }
                    
                    int channelnumber = 0;
                    int con1 = 0, con2 = 1;

                    if (MultipleTransferQue.GetInstance.IsWaitQueContainsMsgs())
                    {
                        RPCFTLog.WriteLogFile("IsWaitQueContainsMsgs : true");
                        MultipleSelectedJson sTransferMsg = MultipleTransferQue.GetInstance.DequeWaitMessage();
                        if (sTransferMsg != null)
                        {
                            int itansferindex = sTransferMsg.tansferindex;
                            RPCFTLog.WriteLogFile("itansferindex : " + itansferindex);

                            if (IsAnyChannelFree(ref channelnumber))
                            {
                                RPCFTLog.WriteLogFile("ReadTransferWaitMessages IsAnyChannelFree true itansferindex : " + itansferindex + ", channelnumber : " + channelnumber);

                                if (channelnumber != 0)
                                {
                                    con1 = channelnumber;
                                    con2 = channelnumber + 1;

                                    // The waiting entry is found by TransferIndex, marked as
                                    // running and given the channel. StartV2HOrH2VTransfer is then
                                    // called directly on this loop's thread, unlike the new thread
                                    // used in ReadTransferMessages.
                                    ProgressBarViewModel SelectedProgressBarViewModel = MultipleFTList.Where(x => x.TransferIndex == itansferindex).FirstOrDefault();
                                    if (SelectedProgressBarViewModel != null)
                                    {
                                        SelectedProgressBarViewModel.IsTransferGoingOn = true;
                                        SelectedProgressBarViewModel.ProgressBarCancelToolTip = "Cancel";
                                        SelectedProgressBarViewModel.ChannelNumber = channelnumber;

                                        RPCFTLog.WriteLogFile("ReadTransferWaitMessages SelectedProgressBarViewModel path : " + SelectedProgressBarViewModel.ProgressBarDisplayFilePath);

                                        StartV2HOrH2VTransfer(channelnumber, con1, con2, sTransferMsg, itansferindex, true);
                                    }
                                    else
                                    {
                                        // Without a matching progress entry, no transfer starts,
                                        // and the channel number is passed to
                                        // UpdateMultipleTransferChannel instead.
                                        UpdateMultipleTransferChannel(channelnumber);

                                        RPCFTLog.WriteLogFile("ReadTransferWaitMessages SelectedProgressBarViewModel is null");
                                    }
                                }
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("ReadTransferWaitMessages IsAnyChannelFree false : " + itansferindex);
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("ReadTransferWaitMessages sTransferMsg is NULL");
                        }
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("IsWaitQueContainsMsgs : false");
                    }
                }
                catch (Exception es)
                {
                    RPCFTLog.WriteLogFile("E @ ReadTransferWaitMessages : " + es.ToString());
                }
            }
        }

        /// <summary>
        /// Thread entry for channel transfers. It checks the channel's socket connection (with
        /// false) before starting the transfer, and logs any exception instead of letting it
        /// escape, because an unhandled exception on a plain Thread ends the process.
        /// </summary>
        public void CheckForSocketConnectionAndStartTransfer(int channelnumber, int con1, int con2, MultipleSelectedJson sTransferMsg, int itansferindex, bool bUDPtransfer)
        {
            try
            {
                CheckForSocketConnection(channelnumber, false);

                StartV2HOrH2VTransfer(channelnumber, con1, con2, sTransferMsg, itansferindex, bUDPtransfer);
            }
            catch (Exception es)
            {
                RPCFTLog.WriteLogFile("E @ CheckForSocketConnectionAndStartTransfer : " + es.ToString());
            }
        }
    }
}

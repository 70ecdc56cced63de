/*
 * Prints every page of a PDF docket on a named printer and returns null on success or the error
 * text on failure. PdfiumViewer loads the file and builds a PrintDocument, and a PrintDialog
 * object carries the printer settings but is never shown, so printing needs no user input.
 */
using System;
using System.Drawing.Printing;
using System.IO;

using System.Windows.Forms;

using GenLib.Utils;
using PdfiumViewer;

namespace WeighbridgeModule.JasperPrinting
{
    internal static class DocketPrinter
    {
        static readonly string LogSource = "DocketPrinter";

        /// <summary>
        /// Print all pages of the docket PDF on the given printer.
        /// </summary>
        /// <param name="pdfFilename">The file to print</param>
        /// <param name="printerName">Printer's name</param>
        /// <returns>Error message, or NULL for successful printing</returns>
        public static string Print(string pdfFilename, string printerName)
        {
            Logger.Info(LogSource, $"Printing docket \"{Path.GetFileName(pdfFilename)}\" on printer \"{printerName}\"....");

            try
            {
                // The nested using blocks dispose the print document, the dialog and the PDF, even
                // when loading or printing throws.
                using (PdfDocument pdf = PdfDocument.Load(pdfFilename))
                using (PrintDialog printDialog = new PrintDialog())
                using (PrintDocument document = pdf.CreatePrintDocument())
                {
                    // Assigning Document first ties the dialog's PrinterSettings to the document's
                    // own settings, so the printer name set next is the one Print uses.
                    printDialog.Document = document;
                    // A null or empty name leaves the default printer in place.
                    if (!string.IsNullOrEmpty(printerName))
                        printDialog.PrinterSettings.PrinterName = printerName;
                    printDialog.AllowSomePages = true;
                    printDialog.UseEXDialog = true;
                    printDialog.Document.PrinterSettings.FromPage = 1;
                    // Page range is 1 to PageCount, for example pages 1 to 3 for a three-page
                    // docket.
                    printDialog.Document.PrinterSettings.ToPage = pdf.PageCount;
                    printDialog.Document.Print();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file, is logged and returned as text rather
                // than thrown.
                string str = $"Error occured when printing docket: {ex.Message}";
                Logger.Error(LogSource, str);
                return str;
            }

            Logger.Info(LogSource, $"Printing docket done.");
            return null;
        }
    }
}

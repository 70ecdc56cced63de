// Replacement of the PdfiumViewer package (not served here), with the members the program calls.
// It hands the PDF work on to Debian's poppler-utils: pdfinfo counts the pages, pdftoppm renders
// each page to an image that the print document draws on its printed page.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        const int PrintDpi = 150;
        readonly string m_path;
        readonly string m_pageFolder = Path.Combine(Path.GetTempPath(), "pdfpages-" + Guid.NewGuid().ToString("N"));

        PdfDocument(string path)
        {
            // A copy of its own, read through managed IO, so the tools get a plain path.
            Directory.CreateDirectory(m_pageFolder);
            m_path = Path.Combine(m_pageFolder, "document.pdf");
            File.Copy(path, m_path);
            var pages = Regex.Match(Run("pdfinfo", $"\"{m_path}\""), @"^Pages:\s*(\d+)", RegexOptions.Multiline);
            if (!pages.Success)
                throw new InvalidDataException($"No page count in \"{path}\".");
            PageCount = int.Parse(pages.Groups[1].Value);
        }

        public static PdfDocument Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("PDF file not found.", path);
            return new PdfDocument(path);
        }

        public int PageCount { get; private set; }

        /// <summary>A print document that prints every page of the PDF.</summary>
        public PrintDocument CreatePrintDocument()
        {
            return new PdfPrintDocument(this);
        }

        /// <summary>The page (from 1) as an image.</summary>
        internal Image RenderPage(int page)
        {
            var prefix = Path.Combine(m_pageFolder, "page" + page);
            Run("pdftoppm", $"-f {page} -l {page} -r {PrintDpi} -png -singlefile \"{m_path}\" \"{prefix}\"");
            using (var stream = new MemoryStream(File.ReadAllBytes(prefix + ".png")))
                return new Bitmap(stream);
        }

        static string Run(string tool, string arguments)
        {
            var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{tool} failed: {errors.Trim()}");
                return output;
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(m_pageFolder))
                Directory.Delete(m_pageFolder, true);
        }

        class PdfPrintDocument : PrintDocument
        {
            readonly PdfDocument m_document;
            int m_page;

            public PdfPrintDocument(PdfDocument document)
            {
                m_document = document;
            }

            protected override void OnBeginPrint(PrintEventArgs e)
            {
                m_page = 1;
                base.OnBeginPrint(e);
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                using (var image = m_document.RenderPage(m_page))
                    e.Graphics.DrawImage(image, e.PageBounds);
                m_page++;
                e.HasMorePages = m_page <= m_document.PageCount;
                base.OnPrintPage(e);
            }
        }
    }
}

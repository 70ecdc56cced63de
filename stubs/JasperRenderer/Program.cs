// Stand-in for the Jasper report renderer that GeneratePdf.bat runs. It lays out nothing of the
// report: it writes a plain PDF whose heading is the report file's title and whose lines are
// every field of input.xml, one "name: value" line each, 60 lines a page.
// Usage: JasperRenderer.exe REPORT_FILE INPUT_XML OUTPUT_PDF
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JasperRenderer
{
    static class Program
    {
        const int LinesPerPage = 60;

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: JasperRenderer.exe REPORT_FILE INPUT_XML OUTPUT_PDF");
                return 1;
            }
            var title = XDocument.Load(args[0]).Root.Element("title")?.Value.Trim() ?? Path.GetFileNameWithoutExtension(args[0]);
            var lines = XDocument.Load(args[1]).Root.Descendants()
                .Where(e => !e.HasElements)
                .Select(e => $"{e.Name.LocalName}: {e.Value}")
                .ToList();
            File.WriteAllBytes(args[2], Encoding.GetEncoding("iso-8859-1").GetBytes(Pdf(title, lines)));
            return 0;
        }

        static string Pdf(string title, List<string> lines)
        {
            int pageCount = Math.Max(1, (lines.Count + LinesPerPage - 1) / LinesPerPage);
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            for (int page = 0; page < pageCount; page++)
            {
                var text = new StringBuilder($"BT /F1 14 Tf 50 800 Td ({Escape(title)} - page {page + 1} of {pageCount}) Tj /F1 9 Tf 12 TL T* T*");
                foreach (var line in lines.Skip(page * LinesPerPage).Take(LinesPerPage))
                    text.Append($" ({Escape(line)}) Tj T*");
                text.Append(" ET");
                objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pageCount} >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return pdf.ToString();
        }

        static string Escape(string text)
        {
            var latin1 = new string(text.Select(c => c < 256 ? c : '?').ToArray());
            return latin1.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}

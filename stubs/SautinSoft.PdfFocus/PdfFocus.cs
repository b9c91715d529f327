// Stand-in for SautinSoft.PdfFocus (PDF to Word and Excel). No served package converts PDF layouts, so this
// does the simplest real conversion: PdfPig reads the words of each page, grouped into lines by their
// baseline, and DocumentFormat.OpenXml writes them as paragraphs of a .docx, or as rows of an .xlsx
// (one sheet per page, a new cell where a wide gap parts the words).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using W = DocumentFormat.OpenXml.Wordprocessing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace SautinSoft
{
    public class PdfFocus
    {
        private byte[] pdf;

        public enum ePropertyState { Disabled, Enabled, Auto }

        public class CWordOptions
        {
            public enum eRenderMode { Flowing, Exact, EditableFlowing }
            public eRenderMode RenderMode { get; set; } = eRenderMode.Flowing;
            public bool KeepCharScaleAndSpacing { get; set; }
        }

        /// <summary>The key is kept; this stand-in converts the same with or without one.</summary>
        public static void SetLicense(string key) { }

        public ePropertyState PreserveEmbeddedFonts { get; set; } = ePropertyState.Auto;
        public CWordOptions WordOptions { get; } = new CWordOptions();

        public int PageCount
        {
            get
            {
                if (pdf == null)
                    return 0;
                using (var document = PdfDocument.Open(pdf))
                    return document.NumberOfPages;
            }
        }

        public void OpenPdf(string path) => pdf = File.ReadAllBytes(path);

        public void OpenPdf(byte[] data) => pdf = data;

        public void ClosePdf() => pdf = null;

        /// <summary>Writes the text as a Word document, one paragraph a line, a page break between pages. Returns 0 on success.</summary>
        public int ToWord(string path)
        {
            using (var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = word.AddMainDocumentPart();
                var body = new W.Body();
                var pages = Pages();
                for (int p = 0; p < pages.Count; p++)
                {
                    foreach (var line in pages[p])
                    {
                        var size = line.Max(w => w.Letters.Count > 0 ? w.Letters[0].PointSize : 10);
                        var props = new W.RunProperties(new W.FontSize { Val = ((int)Math.Round(size * 2)).ToString() });
                        if (line.Any(w => w.FontName != null && w.FontName.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0))
                            props.Append(new W.Bold());
                        body.Append(new W.Paragraph(
                            new W.ParagraphProperties(new W.SpacingBetweenLines { After = "0" }),
                            new W.Run(props, new W.Text(string.Join(" ", line.Select(w => w.Text))) { Space = SpaceProcessingModeValues.Preserve })));
                    }
                    if (p < pages.Count - 1)
                        body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                }
                main.Document = new W.Document(body);
                main.Document.Save();
            }
            return 0;
        }

        /// <summary>Writes the text as a workbook, one sheet a page, one row a line. Returns 0 on success.</summary>
        public int ToExcel(string path)
        {
            using (var excel = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbook = excel.AddWorkbookPart();
                workbook.Workbook = new S.Workbook();
                var sheets = workbook.Workbook.AppendChild(new S.Sheets());
                var pages = Pages();
                if (pages.Count == 0)
                    pages.Add(new List<List<Word>>());
                for (int p = 0; p < pages.Count; p++)
                {
                    var part = workbook.AddNewPart<WorksheetPart>();
                    var data = new S.SheetData();
                    uint rowIndex = 1;
                    foreach (var line in pages[p])
                    {
                        var row = new S.Row { RowIndex = rowIndex };
                        int column = 0;
                        foreach (var cell in Cells(line))
                        {
                            bool number = decimal.TryParse(cell, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _);
                            row.Append(new S.Cell
                            {
                                CellReference = ColumnName(column++) + rowIndex,
                                DataType = number ? S.CellValues.Number : S.CellValues.String,
                                CellValue = new S.CellValue(cell)
                            });
                        }
                        data.Append(row);
                        rowIndex++;
                    }
                    part.Worksheet = new S.Worksheet(data);
                    sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(part), SheetId = (uint)(p + 1), Name = "Page " + (p + 1) });
                }
                workbook.Workbook.Save();
            }
            return 0;
        }

        /// <summary>The words of each page, grouped into lines from the top down, each line from the left.</summary>
        private List<List<List<Word>>> Pages()
        {
            var result = new List<List<List<Word>>>();
            if (pdf == null)
                return result;
            using (var document = PdfDocument.Open(pdf))
            {
                foreach (var page in document.GetPages())
                {
                    var lines = new List<List<Word>>();
                    foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
                    {
                        var height = Math.Max(1, word.BoundingBox.Height);
                        var line = lines.LastOrDefault();
                        if (line != null && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < height / 2)
                            line.Add(word);
                        else
                            lines.Add(new List<Word> { word });
                    }
                    foreach (var line in lines)
                        line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
                    result.Add(lines);
                }
            }
            return result;
        }

        /// <summary>Words closer than about two spaces stay in one cell.</summary>
        private static IEnumerable<string> Cells(List<Word> line)
        {
            var cell = new List<string>();
            Word previous = null;
            foreach (var word in line)
            {
                var gap = previous == null ? 0 : word.BoundingBox.Left - previous.BoundingBox.Right;
                var space = Math.Max(1, word.BoundingBox.Height) * 0.6;
                if (previous != null && gap > space)
                {
                    yield return string.Join(" ", cell);
                    cell.Clear();
                }
                cell.Add(word.Text);
                previous = word;
            }
            if (cell.Count > 0)
                yield return string.Join(" ", cell);
        }

        private static string ColumnName(int index)
        {
            var name = string.Empty;
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }
    }
}

using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DevExpress.Pdf;

namespace AlveZa
{
    public partial class Report
    {
        public partial class AlveZaPrinterSettings
        {
            /// <summary>The number of the page being printed, as the last NewPage gave it.</summary>
            internal int CurrentPage;

            /// <summary>The copy being printed when the stream is replayed once per copy; 1 for the first.</summary>
            internal int CopyNumber;

            /// <summary>Dates are written in the short-year form of their format.</summary>
            internal bool LocalizeDates;

            /// <summary>How the BC service wants the result delivered (for example FILE_PDF or FILE_ZIP).</summary>
            internal string RenderMode;

            internal bool AlwaysFormat;
            internal bool MixedFormatting;

            /// <summary>Values for the form fields the report inserts into a PDF, by field name.</summary>
            internal Dictionary<string, string> FieldValues;

            /// <summary>The report's base font, which rich text starts from.</summary>
            internal Font GetRichTextDefaults()
            {
                return fontHelper.CreateFont(FontName, FontSize, GetFontStyle(), GraphicsUnit.Point);
            }

            /// <summary>Links collected by an earlier print are dropped before printing again.</summary>
            private void UndoFonts()
            {
                PageLinks?.Clear();
            }

            /// <summary>
            /// ExcelReport reads and writes files, so the rendered text and the workbook pass through
            /// temporary ones.
            /// </summary>
            private static void ConvertToExcel(ExcelReport report, Stream input, Stream output)
            {
                report.InputFileName = Path.GetTempFileName();
                report.ExcelFileName = Path.GetTempFileName();
                try
                {
                    using (var file = File.Create(report.InputFileName))
                        input.CopyTo(file);
                    report.Convert();
                    using (var file = File.OpenRead(report.ExcelFileName))
                        file.CopyTo(output);
                }
                finally
                {
                    IO.FileHelper.TryDelete(report.InputFileName);
                    IO.FileHelper.TryDelete(report.ExcelFileName);
                }
            }

            /// <summary>
            /// A PDF printer driver drops the links the report drew, so they are put back into the file
            /// it wrote, each on the page (counted from 0) it was drawn on.
            /// </summary>
            private static void UndoFonts(string fileName, List<ReportImageInfo> links)
            {
                if (links == null || links.Count == 0 || !File.Exists(fileName))
                    return;
                using (var processor = new PdfDocumentProcessor())
                {
                    processor.LoadDocument(fileName, true);
                    foreach (var link in links)
                    {
                        if (link.GetIndex() < 0 || link.GetIndex() >= processor.Document.Pages.Count)
                            continue;
                        var bounds = link.GetPageBounds();
                        using (PdfGraphics graphics = processor.CreateGraphics())
                        {
                            graphics.AddLinkToUri(new RectangleF(bounds.Left * 96f, bounds.Top * 96f, bounds.Width * 96f, bounds.Height * 96f), link.GetSourceUri());
                            graphics.AddToPageForeground(processor.Document.Pages[link.GetIndex()], 96, 96);
                        }
                    }
                    processor.SaveDocument(fileName);
                }
            }
        }
    }
}

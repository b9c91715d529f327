// Stand-in for DevExpress.Spreadsheet export: each worksheet's used range as an HTML table, or drawn as a
// grid of cell texts (and pictures) on PDF pages through the PDF stand-in.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DevExpress.Pdf;

namespace DevExpress.Spreadsheet
{
    internal static class WorkbookExport
    {
        internal static void Html(Workbook workbook, Stream stream, DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions options)
        {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode(workbook.DocumentProperties.Title ?? string.Empty)).Append("</title></head><body>\n");
            var sheets = options != null && options.SheetIndex >= 0 ? new[] { workbook.Worksheets[options.SheetIndex] } : workbook.Worksheets.ToArray();
            foreach (var sheet in sheets)
            {
                var range = sheet.GetDataRange();
                int lastRow = Math.Max(range.BottomRowIndex, sheet.Pictures.Select(p => p.Row).DefaultIfEmpty(0).Max());
                int lastColumn = Math.Max(range.RightColumnIndex, sheet.Pictures.Select(p => p.Column).DefaultIfEmpty(0).Max());
                html.Append("<table style=\"border-collapse:collapse;font-family:Calibri,Arial,sans-serif;font-size:11pt\">\n");
                for (int r = 0; r <= lastRow; r++)
                {
                    html.AppendFormat("<tr style=\"height:{0}pt\">", sheet.RowHeight(r));
                    for (int c = 0; c <= lastColumn; c++)
                    {
                        var cell = sheet.Cells[r, c];
                        var data = sheet.Data(r, c, false);
                        bool number = data?.Value is double || data?.Value is DateTime;
                        html.AppendFormat("<td style=\"width:{0}pt;border:1px solid #d4d4d4;padding:1pt 3pt;{1}{2}\">", sheet.ColumnWidth(c),
                            number ? "text-align:right;" : string.Empty, options != null && !options.ClipCellContent ? string.Empty : "overflow:hidden;white-space:nowrap;");
                        var text = WebUtility.HtmlEncode(cell.DisplayText);
                        html.Append(data?.Hyperlink != null ? "<a href=\"" + WebUtility.HtmlEncode(data.Hyperlink) + "\">" + text + "</a>" : text);
                        if (options == null || options.ExportImages)
                            foreach (var picture in sheet.Pictures.Where(p => p.Row == r && p.Column == c))
                            {
                                using (var png = new MemoryStream())
                                {
                                    picture.Image.NativeImage.Save(png, ImageFormat.Png);
                                    html.AppendFormat("<img style=\"width:{0}pt;height:{1}pt\" src=\"data:image/png;base64,{2}\"/>", picture.Width, picture.Height, Convert.ToBase64String(png.ToArray()));
                                }
                            }
                        html.Append("</td>");
                    }
                    html.Append("</tr>\n");
                }
                html.Append("</table>\n");
            }
            html.Append("</body></html>\n");
            var bytes = Encoding.UTF8.GetBytes(html.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A4 pages, 0.5 inch margins; columns that do not fit the page width are left off.</summary>
        internal static void Pdf(Workbook workbook, Stream stream)
        {
            const float pageWidth = 595f, pageHeight = 842f, margin = 36f;
            using (var processor = new PdfDocumentProcessor())
            using (var font = new Font("Arial", 9f))
            using (var pen = new Pen(Color.FromArgb(212, 212, 212), 0.5f))
            {
                processor.CreateEmptyDocument();
                var format = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                var rightFormat = new StringFormat(format) { Alignment = StringAlignment.Far };
                foreach (var sheet in workbook.Worksheets)
                {
                    var range = sheet.GetDataRange();
                    int lastRow = Math.Max(range.BottomRowIndex, sheet.Pictures.Select(p => p.Row).DefaultIfEmpty(0).Max());
                    int lastColumn = Math.Max(range.RightColumnIndex, sheet.Pictures.Select(p => p.Column).DefaultIfEmpty(0).Max());
                    var graphics = processor.CreateGraphics();
                    float y = margin;
                    for (int r = 0; r <= lastRow; r++)
                    {
                        float height = (float)Math.Max(12, sheet.RowHeight(r));
                        var pictures = sheet.Pictures.Where(p => p.Row == r).ToList();
                        if (y + height > pageHeight - margin)
                        {
                            processor.RenderNewPage(new PdfRectangle(0, 0, pageWidth, pageHeight), graphics, 72, 72);
                            graphics = processor.CreateGraphics();
                            y = margin;
                        }
                        float x = margin;
                        for (int c = 0; c <= lastColumn; c++)
                        {
                            float width = (float)sheet.ColumnWidth(c);
                            if (x + width > pageWidth - margin)
                                break;
                            var rect = new RectangleF(x, y, width, height);
                            graphics.DrawRectangle(pen, rect);
                            var data = sheet.Data(r, c, false);
                            var text = sheet.Cells[r, c].DisplayText;
                            if (text.Length > 0)
                                graphics.DrawString(text, font, Brushes.Black, RectangleF.Inflate(rect, -2, 0), data?.Value is double || data?.Value is DateTime ? rightFormat : format);
                            foreach (var picture in pictures.Where(p => p.Column == c))
                                graphics.DrawImage(picture.Image.NativeImage, new RectangleF(x, y, picture.Width, picture.Height));
                            x += width;
                        }
                        y += height;
                    }
                    processor.RenderNewPage(new PdfRectangle(0, 0, pageWidth, pageHeight), graphics, 72, 72);
                }
                processor.Document.Title = workbook.DocumentProperties.Title;
                processor.Document.Author = workbook.DocumentProperties.Author;
                processor.SaveDocument(stream);
            }
        }
    }
}

// Stand-in for DevExpress.Spreadsheet file handling: writes the in-memory workbook as .xlsx (values, number
// formats, column widths, row heights, hyperlinks, pictures, tables and their styles) and reads the values of
// an .xlsx back, both through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Packaging = DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using OpenXml = DocumentFormat.OpenXml;

namespace DevExpress.Spreadsheet
{
    internal static class XlsxFile
    {
        private const long EmuPerPoint = 12700;

        internal static void Save(Workbook workbook, Stream stream)
        {
            var buffer = new MemoryStream();
            using (var document = Packaging.SpreadsheetDocument.Create(buffer, OpenXml.SpreadsheetDocumentType.Workbook))
            {
                document.PackageProperties.Title = workbook.DocumentProperties.Title;
                document.PackageProperties.Creator = workbook.DocumentProperties.Author;
                document.PackageProperties.Description = workbook.DocumentProperties.Description;
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new X.Workbook();
                var styles = new Styles(workbook);
                var sheets = new X.Sheets();
                uint sheetId = 1, tableId = 1;
                foreach (var sheet in workbook.Worksheets)
                {
                    var part = workbookPart.AddNewPart<Packaging.WorksheetPart>();
                    part.Worksheet = WriteSheet(sheet, part, styles, ref tableId);
                    sheets.Append(new X.Sheet { Id = workbookPart.GetIdOfPart(part), SheetId = sheetId++, Name = sheet.Name });
                }
                workbookPart.Workbook.Append(sheets);
                var stylesPart = workbookPart.AddNewPart<Packaging.WorkbookStylesPart>();
                stylesPart.Stylesheet = styles.Build();
                workbookPart.Workbook.Save();
            }
            var bytes = buffer.ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        private static X.Worksheet WriteSheet(Worksheet sheet, Packaging.WorksheetPart part, Styles styles, ref uint tableId)
        {
            var worksheet = new X.Worksheet();
            if (sheet.ColumnWidths.Count > 0)
            {
                var cols = new X.Columns();
                foreach (var w in sheet.ColumnWidths.OrderBy(w => w.Key))
                    cols.Append(new X.Column { Min = (uint)w.Key + 1, Max = (uint)w.Key + 1, Width = Math.Max(1, (w.Value * 96 / 72 - 5) / 7), CustomWidth = true });
                worksheet.Append(cols);
            }
            var data = new X.SheetData();
            var hyperlinks = new X.Hyperlinks();
            var rowNumbers = sheet.CellMap.Keys.Select(k => (int)(k >> 20)).Concat(sheet.RowHeights.Keys).Distinct().OrderBy(r => r);
            foreach (var r in rowNumbers)
            {
                var row = new X.Row { RowIndex = (uint)r + 1 };
                if (sheet.RowHeights.TryGetValue(r, out var height))
                {
                    row.Height = height;
                    row.CustomHeight = true;
                }
                foreach (var entry in sheet.CellMap.Where(c => (int)(c.Key >> 20) == r).OrderBy(c => c.Key & 0xFFFFF))
                {
                    int c = (int)(entry.Key & 0xFFFFF);
                    var reference = CellRange.Reference(r, c);
                    var cell = new X.Cell { CellReference = reference };
                    var format = string.IsNullOrEmpty(entry.Value.NumberFormat) ? (sheet.ColumnFormats.TryGetValue(c, out var cf) ? cf : null) : entry.Value.NumberFormat;
                    switch (entry.Value.Value)
                    {
                        case null:
                            break;
                        case double d:
                            cell.CellValue = new X.CellValue(d.ToString("R", CultureInfo.InvariantCulture));
                            cell.DataType = X.CellValues.Number;
                            break;
                        case bool b:
                            cell.CellValue = new X.CellValue(b ? "1" : "0");
                            cell.DataType = X.CellValues.Boolean;
                            break;
                        case DateTime t:
                            cell.CellValue = new X.CellValue(t.ToOADate().ToString("R", CultureInfo.InvariantCulture));
                            format = string.IsNullOrEmpty(format) ? "yyyy-mm-dd" : format;
                            break;
                        default:
                            cell.DataType = X.CellValues.InlineString;
                            cell.InlineString = new X.InlineString(new X.Text(entry.Value.Value.ToString()) { Space = OpenXml.SpaceProcessingModeValues.Preserve });
                            break;
                    }
                    if (!string.IsNullOrEmpty(format))
                        cell.StyleIndex = styles.FormatIndex(format);
                    row.Append(cell);
                    if (entry.Value.Hyperlink != null && Uri.TryCreate(entry.Value.Hyperlink, UriKind.RelativeOrAbsolute, out var uri))
                    {
                        var rel = part.AddHyperlinkRelationship(uri, uri.IsAbsoluteUri);
                        hyperlinks.Append(new X.Hyperlink { Reference = reference, Id = rel.Id });
                    }
                }
                data.Append(row);
            }
            worksheet.Append(data);
            if (hyperlinks.HasChildren)
                worksheet.Append(hyperlinks);
            if (sheet.Pictures.Count > 0)
                worksheet.Append(WritePictures(sheet, part));
            if (sheet.Tables.Count > 0)
            {
                var parts = new X.TableParts { Count = (uint)sheet.Tables.Count };
                foreach (var table in sheet.Tables)
                {
                    var tablePart = part.AddNewPart<Packaging.TableDefinitionPart>();
                    var reference = table.Range.GetReferenceA1();
                    var columns = new X.TableColumns { Count = (uint)table.Range.ColumnCount };
                    uint columnId = 1;
                    foreach (var column in table.Columns)
                        columns.Append(new X.TableColumn { Id = columnId++, Name = column.Name });
                    var styleName = table.Style?.Name ?? "TableStyleMedium2";
                    tablePart.Table = new X.Table(
                        new X.AutoFilter { Reference = reference },
                        columns,
                        new X.TableStyleInfo
                        {
                            Name = styleName,
                            ShowRowStripes = table.ShowTableStyleRowStripes,
                            ShowColumnStripes = table.ShowTableStyleColumnStripes,
                            ShowFirstColumn = table.ShowTableStyleFirstColumn,
                            ShowLastColumn = table.ShowTableStyleLastColumn
                        })
                    {
                        Id = tableId,
                        Name = table.Name,
                        DisplayName = table.Name,
                        Reference = reference,
                        HeaderRowCount = table.ShowHeaders ? 1U : 0U,
                        TotalsRowShown = false,
                        Comment = table.Comment
                    };
                    if (!table.ShowHeaders)
                        tablePart.Table.RemoveAllChildren<X.AutoFilter>();
                    tableId++;
                    parts.Append(new X.TablePart { Id = part.GetIdOfPart(tablePart) });
                }
                worksheet.Append(parts);
            }
            return worksheet;
        }

        private static X.Drawing WritePictures(Worksheet sheet, Packaging.WorksheetPart part)
        {
            var drawingPart = part.AddNewPart<Packaging.DrawingsPart>();
            var drawing = new Xdr.WorksheetDrawing();
            uint id = 1;
            foreach (var picture in sheet.Pictures)
            {
                var imagePart = drawingPart.AddImagePart(Packaging.ImagePartType.Png);
                using (var png = new MemoryStream())
                {
                    picture.Image.NativeImage.Save(png, ImageFormat.Png);
                    png.Position = 0;
                    imagePart.FeedData(png);
                }
                var name = "Picture " + id;
                drawing.Append(new Xdr.OneCellAnchor(
                    new Xdr.FromMarker(new Xdr.ColumnId(picture.Column.ToString()), new Xdr.ColumnOffset("0"), new Xdr.RowId(picture.Row.ToString()), new Xdr.RowOffset("0")),
                    new Xdr.Extent { Cx = (long)(picture.Width * EmuPerPoint), Cy = (long)(picture.Height * EmuPerPoint) },
                    new Xdr.Picture(
                        new Xdr.NonVisualPictureProperties(new Xdr.NonVisualDrawingProperties { Id = id, Name = name }, new Xdr.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true })),
                        new Xdr.BlipFill(new A.Blip { Embed = drawingPart.GetIdOfPart(imagePart) }, new A.Stretch(new A.FillRectangle())),
                        new Xdr.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = (long)(picture.Width * EmuPerPoint), Cy = (long)(picture.Height * EmuPerPoint) }),
                            new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })),
                    new Xdr.ClientData()));
                id++;
            }
            drawingPart.WorksheetDrawing = drawing;
            return new X.Drawing { Id = part.GetIdOfPart(drawingPart) };
        }

        /// <summary>The style sheet: one cell format per number format, and the workbook's own table styles.</summary>
        private sealed class Styles
        {
            private readonly Workbook workbook;
            private readonly List<string> formats = new List<string>();

            public Styles(Workbook workbook) { this.workbook = workbook; }

            public uint FormatIndex(string format)
            {
                int i = formats.IndexOf(format);
                if (i < 0)
                {
                    formats.Add(format);
                    i = formats.Count - 1;
                }
                return (uint)i + 1;
            }

            public X.Stylesheet Build()
            {
                var numberFormats = new X.NumberingFormats();
                var cellFormats = new X.CellFormats(new X.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 });
                for (int i = 0; i < formats.Count; i++)
                {
                    numberFormats.Append(new X.NumberingFormat { NumberFormatId = (uint)(164 + i), FormatCode = formats[i] });
                    cellFormats.Append(new X.CellFormat { NumberFormatId = (uint)(164 + i), FontId = 0, FillId = 0, BorderId = 0, ApplyNumberFormat = true });
                }
                numberFormats.Count = (uint)formats.Count;
                cellFormats.Count = (uint)cellFormats.ChildElements.Count;
                var dxfs = new X.DifferentialFormats();
                var tableStyles = new X.TableStyles();
                foreach (var style in workbook.TableStyles)
                {
                    var tableStyle = new X.TableStyle { Name = style.Name, Pivot = false };
                    foreach (var element in style.TableStyleElements.All)
                    {
                        var dxf = new X.DifferentialFormat();
                        var font = new X.Font();
                        if (element.Value.Font.Bold)
                            font.Append(new X.Bold());
                        if (!element.Value.Font.Color.IsEmpty)
                            font.Append(new X.Color { Rgb = Argb(element.Value.Font.Color) });
                        if (font.HasChildren)
                            dxf.Append(font);
                        if (!element.Value.Fill.BackgroundColor.IsEmpty)
                            dxf.Append(new X.Fill(new X.PatternFill(new X.BackgroundColor { Rgb = Argb(element.Value.Fill.BackgroundColor) }) { PatternType = X.PatternValues.Solid }));
                        dxfs.Append(dxf);
                        var xmlElement = new X.TableStyleElement { Type = (X.TableStyleValues)Enum.Parse(typeof(X.TableStyleValues), element.Key.ToString()), FormatId = (uint)(dxfs.ChildElements.Count - 1) };
                        if (element.Key == TableStyleElementType.FirstRowStripe || element.Key == TableStyleElementType.SecondRowStripe)
                            xmlElement.Size = (uint)element.Value.StripeSize;
                        tableStyle.Append(xmlElement);
                    }
                    tableStyle.Count = (uint)tableStyle.ChildElements.Count;
                    tableStyles.Append(tableStyle);
                }
                dxfs.Count = (uint)dxfs.ChildElements.Count;
                tableStyles.Count = (uint)tableStyles.ChildElements.Count;
                tableStyles.DefaultTableStyle = "TableStyleMedium2";
                tableStyles.DefaultPivotStyle = "PivotStyleLight16";
                var stylesheet = new X.Stylesheet();
                if (formats.Count > 0)
                    stylesheet.Append(numberFormats);
                stylesheet.Append(new X.Fonts(new X.Font(new X.FontSize { Val = 11 }, new X.FontName { Val = "Calibri" })) { Count = 1 });
                stylesheet.Append(new X.Fills(new X.Fill(new X.PatternFill { PatternType = X.PatternValues.None }), new X.Fill(new X.PatternFill { PatternType = X.PatternValues.Gray125 })) { Count = 2 });
                stylesheet.Append(new X.Borders(new X.Border(new X.LeftBorder(), new X.RightBorder(), new X.TopBorder(), new X.BottomBorder(), new X.DiagonalBorder())) { Count = 1 });
                stylesheet.Append(cellFormats);
                stylesheet.Append(dxfs);
                stylesheet.Append(tableStyles);
                return stylesheet;
            }

            private static OpenXml.HexBinaryValue Argb(System.Drawing.Color c) => new OpenXml.HexBinaryValue(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B));
        }

        /// <summary>Reads sheet names and cell values (text, numbers, truth values; numbers in date formats as dates).</summary>
        internal static void Load(Workbook workbook, Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            using (var document = Packaging.SpreadsheetDocument.Open(copy, false))
            {
                var workbookPart = document.WorkbookPart;
                var shared = workbookPart.SharedStringTablePart?.SharedStringTable.Elements<X.SharedStringItem>().Select(s => s.InnerText).ToList() ?? new List<string>();
                var cellFormats = workbookPart.WorkbookStylesPart?.Stylesheet?.CellFormats?.Elements<X.CellFormat>().ToList() ?? new List<X.CellFormat>();
                var numberFormats = workbookPart.WorkbookStylesPart?.Stylesheet?.NumberingFormats?.Elements<X.NumberingFormat>()
                    .ToDictionary(f => f.NumberFormatId.Value, f => f.FormatCode.Value) ?? new Dictionary<uint, string>();
                workbook.Worksheets.Clear();
                workbook.DocumentProperties.Title = document.PackageProperties.Title;
                workbook.DocumentProperties.Author = document.PackageProperties.Creator;
                workbook.DocumentProperties.Description = document.PackageProperties.Description;
                foreach (var s in workbookPart.Workbook.Sheets.Elements<X.Sheet>())
                {
                    var sheet = workbook.Worksheets.Add(s.Name);
                    var part = (Packaging.WorksheetPart)workbookPart.GetPartById(s.Id);
                    foreach (var cell in part.Worksheet.Descendants<X.Cell>())
                    {
                        if (cell.CellReference == null)
                            continue;
                        CellRange.Parse(cell.CellReference.Value, out int r, out int c);
                        var text = cell.CellValue?.Text;
                        object value = null;
                        var type = cell.DataType?.Value;
                        string format = null;
                        if (cell.StyleIndex != null && cell.StyleIndex.Value < cellFormats.Count)
                        {
                            var id = cellFormats[(int)cell.StyleIndex.Value].NumberFormatId?.Value ?? 0;
                            format = numberFormats.TryGetValue(id, out var f) ? f : id >= 14 && id <= 22 ? "yyyy-mm-dd" : null;
                        }
                        if (type == X.CellValues.SharedString)
                            value = int.TryParse(text, out int i) && i < shared.Count ? shared[i] : text;
                        else if (type == X.CellValues.InlineString)
                            value = cell.InlineString?.InnerText;
                        else if (type == X.CellValues.Boolean)
                            value = text == "1";
                        else if (type == X.CellValues.String)
                            value = text;
                        else if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            value = format != null && format.IndexOfAny(new[] { 'y', 'd' }) >= 0 && format.IndexOf('0') < 0 ? (object)DateTime.FromOADate(d) : d;
                        else
                            value = text;
                        if (value == null)
                            continue;
                        var data = sheet.Data(r, c, true);
                        data.Value = value;
                        data.NumberFormat = format;
                    }
                }
                if (workbook.Worksheets.Count == 0)
                    workbook.Worksheets.Add();
            }
        }
    }
}

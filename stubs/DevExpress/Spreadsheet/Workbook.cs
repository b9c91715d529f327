// Stand-in for DevExpress.Spreadsheet: a workbook held in memory (sheets, cells with values and number
// formats, tables, pictures, hyperlinks and a pivot summary), saved as and read from .xlsx with
// DocumentFormat.OpenXml, and exported to HTML and PDF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, OpenXml, Xls, Xlsm, Csv, Text }

    public class SpreadsheetInvalidFormatExceptionEventArgs : EventArgs
    {
        public SpreadsheetInvalidFormatExceptionEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    public delegate void SpreadsheetInvalidFormatExceptionEventHandler(object sender, SpreadsheetInvalidFormatExceptionEventArgs e);

    public class WorkbookOptions
    {
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    }

    public class DocumentProperties
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public class Workbook : IDisposable
    {
        public Workbook()
        {
            Worksheets = new WorksheetCollection(this);
            Worksheets.Add();
            Functions = new WorkbookFunctions();
        }

        public WorksheetCollection Worksheets { get; }
        public WorkbookOptions Options { get; } = new WorkbookOptions();
        public DocumentProperties DocumentProperties { get; } = new DocumentProperties();
        public TableStyleCollection TableStyles { get; } = new TableStyleCollection();
        public WorkbookFunctions Functions { get; }
        public DevExpress.Office.DocumentUnit Unit { get; set; } = DevExpress.Office.DocumentUnit.Document;

        public event SpreadsheetInvalidFormatExceptionEventHandler InvalidFormatException;

        public void BeginUpdate() { }
        public void EndUpdate() { }

        /// <summary>Cells hold values, not formulas, here; nothing needs calculating.</summary>
        public void CalculateFullRebuild() { }

        public void LoadDocument(byte[] data) => LoadDocument(new MemoryStream(data), DocumentFormat.OpenXml);

        public void LoadDocument(string path) => LoadDocument(path, DocumentFormat.OpenXml);

        /// <summary>Reads an .xlsx workbook (whatever format is named, the file is read as Open XML).</summary>
        public void LoadDocument(string path, DocumentFormat format)
        {
            using (var file = File.OpenRead(path))
                LoadDocument(file, format);
        }

        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            try
            {
                XlsxFile.Load(this, stream);
            }
            catch (Exception e) when (InvalidFormatException != null)
            {
                InvalidFormatException(this, new SpreadsheetInvalidFormatExceptionEventArgs(e));
            }
        }

        public void SaveDocument(Stream stream, DocumentFormat format) => XlsxFile.Save(this, stream);

        public void SaveDocument(string path, DocumentFormat format)
        {
            using (var file = File.Create(path))
                SaveDocument(file, format);
        }

        public void ExportToHtml(Stream stream, DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions options) => WorkbookExport.Html(this, stream, options);

        public void ExportToHtml(string path, DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions options)
        {
            using (var file = File.Create(path))
                ExportToHtml(file, options);
        }

        public void ExportToPdf(Stream stream) => WorkbookExport.Pdf(this, stream);

        public void ExportToPdf(string path)
        {
            using (var file = File.Create(path))
                ExportToPdf(file);
        }

        public void Dispose() { }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook workbook;
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        private Worksheet active;

        internal WorksheetCollection(Workbook workbook) { this.workbook = workbook; }

        public int Count => sheets.Count;
        public Worksheet this[int index] => sheets[index];
        public Worksheet this[string name] => sheets.First(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Worksheet ActiveWorksheet
        {
            get => active ?? sheets.FirstOrDefault();
            set => active = value;
        }

        public Worksheet Add() => Add(NewName());

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(workbook, name);
            sheets.Add(sheet);
            return sheet;
        }

        public bool Contains(string name) => sheets.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Remove(Worksheet sheet)
        {
            sheets.Remove(sheet);
            if (active == sheet)
                active = null;
        }

        public void RemoveAt(int index) => Remove(sheets[index]);

        internal void Clear()
        {
            sheets.Clear();
            active = null;
        }

        private string NewName()
        {
            int n = sheets.Count + 1;
            while (Contains("Sheet" + n))
                n++;
            return "Sheet" + n;
        }

        public IEnumerator<Worksheet> GetEnumerator() => sheets.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal class CellData
    {
        public object Value;
        public string NumberFormat;
        public string Hyperlink;
    }

    public class Worksheet
    {
        internal readonly Dictionary<long, CellData> CellMap = new Dictionary<long, CellData>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal readonly Dictionary<int, string> ColumnFormats = new Dictionary<int, string>();

        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook;
            Name = name;
            Cells = new CellCollection(this);
            Columns = new ColumnCollection(this);
            Pictures = new PictureCollection(this);
            Hyperlinks = new HyperlinkCollection(this);
            Tables = new TableCollection(this);
            PivotTables = new PivotTableCollection(this);
        }

        public Workbook Workbook { get; }
        public string Name { get; set; }
        public CellCollection Cells { get; }
        public ColumnCollection Columns { get; }
        public PictureCollection Pictures { get; }
        public HyperlinkCollection Hyperlinks { get; }
        public TableCollection Tables { get; }
        public PivotTableCollection PivotTables { get; }

        /// <summary>A range by reference, as "A1" or "B2:D5".</summary>
        public CellRange this[string reference]
        {
            get
            {
                var parts = reference.Split(':');
                CellRange.Parse(parts[0], out int r1, out int c1);
                int r2 = r1, c2 = c1;
                if (parts.Length > 1)
                    CellRange.Parse(parts[1], out r2, out c2);
                return new CellRange(this, r1, c1, r2, c2);
            }
        }

        /// <summary>From A1 to the last cell that holds a value.</summary>
        public CellRange GetDataRange()
        {
            var used = CellMap.Where(c => c.Value.Value != null).Select(c => c.Key).ToList();
            if (used.Count == 0)
                return new CellRange(this, 0, 0, 0, 0);
            return new CellRange(this, 0, 0, used.Max(k => (int)(k >> 20)), used.Max(k => (int)(k & 0xFFFFF)));
        }

        internal static long Key(int row, int column) => ((long)row << 20) | (uint)column;

        internal CellData Data(int row, int column, bool create)
        {
            if (!CellMap.TryGetValue(Key(row, column), out var data) && create)
                CellMap[Key(row, column)] = data = new CellData();
            return data;
        }

        internal double ColumnWidth(int column) => ColumnWidths.TryGetValue(column, out var w) ? w : 48.0;

        internal double RowHeight(int row) => RowHeights.TryGetValue(row, out var h) ? h : 15.0;
    }

    public class CellCollection
    {
        private readonly Worksheet sheet;
        internal CellCollection(Worksheet sheet) { this.sheet = sheet; }
        public Cell this[int row, int column] => new Cell(sheet, row, column);
        public Cell this[string reference] { get { CellRange.Parse(reference, out int r, out int c); return new Cell(sheet, r, c); } }
    }

    public class Column
    {
        private readonly Worksheet sheet;
        private readonly int index;
        internal Column(Worksheet sheet, int index) { this.sheet = sheet; this.index = index; }

        public string NumberFormat
        {
            get => sheet.ColumnFormats.TryGetValue(index, out var f) ? f : string.Empty;
            set => sheet.ColumnFormats[index] = value;
        }

        public double Width
        {
            get => sheet.ColumnWidth(index);
            set => sheet.ColumnWidths[index] = value;
        }
    }

    public class ColumnCollection
    {
        private readonly Worksheet sheet;
        internal ColumnCollection(Worksheet sheet) { this.sheet = sheet; }
        public Column this[int index] => new Column(sheet, index);
    }

    /// <summary>A block of cells, rows and columns counted from 0.</summary>
    public class CellRange
    {
        internal CellRange(Worksheet sheet, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            Worksheet = sheet;
            TopRowIndex = Math.Min(topRow, bottomRow);
            BottomRowIndex = Math.Max(topRow, bottomRow);
            LeftColumnIndex = Math.Min(leftColumn, rightColumn);
            RightColumnIndex = Math.Max(leftColumn, rightColumn);
        }

        public Worksheet Worksheet { get; }
        public int TopRowIndex { get; }
        public int BottomRowIndex { get; }
        public int LeftColumnIndex { get; }
        public int RightColumnIndex { get; }
        public int RowCount => BottomRowIndex - TopRowIndex + 1;
        public int ColumnCount => RightColumnIndex - LeftColumnIndex + 1;

        public bool HasData
        {
            get
            {
                for (int r = TopRowIndex; r <= BottomRowIndex; r++)
                    for (int c = LeftColumnIndex; c <= RightColumnIndex; c++)
                        if (Worksheet.Data(r, c, false)?.Value != null)
                            return true;
                return false;
            }
        }

        /// <summary>The cell at the row and column within the range.</summary>
        public Cell this[int row, int column] => new Cell(Worksheet, TopRowIndex + row, LeftColumnIndex + column);

        public CellRange Offset(int rows, int columns) => new CellRange(Worksheet, TopRowIndex + rows, LeftColumnIndex + columns, BottomRowIndex + rows, RightColumnIndex + columns);

        public string GetReferenceA1() => Reference(TopRowIndex, LeftColumnIndex) + (RowCount > 1 || ColumnCount > 1 ? ":" + Reference(BottomRowIndex, RightColumnIndex) : "");

        internal static string Reference(int row, int column) => ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);

        internal static string ColumnName(int index)
        {
            var name = string.Empty;
            for (index++; index > 0; index = (index - 1) / 26)
                name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        internal static void Parse(string reference, out int row, out int column)
        {
            column = 0;
            int i = 0;
            reference = reference.Trim().Replace("$", "").ToUpperInvariant();
            for (; i < reference.Length && char.IsLetter(reference[i]); i++)
                column = column * 26 + (reference[i] - 'A' + 1);
            column--;
            row = i < reference.Length ? int.Parse(reference.Substring(i), CultureInfo.InvariantCulture) - 1 : 0;
        }
    }

    public class Cell : CellRange
    {
        internal Cell(Worksheet sheet, int row, int column) : base(sheet, row, column, row, column) { }

        public int RowIndex => TopRowIndex;
        public int ColumnIndex => LeftColumnIndex;

        public CellValue Value
        {
            get => CellValue.FromObject(Worksheet.Data(RowIndex, ColumnIndex, false)?.Value);
            set => Worksheet.Data(RowIndex, ColumnIndex, true).Value = value?.Raw;
        }

        public void SetValue(object value) => Worksheet.Data(RowIndex, ColumnIndex, true).Value = CellValue.FromObject(value).Raw;

        public string NumberFormat
        {
            get => Worksheet.Data(RowIndex, ColumnIndex, false)?.NumberFormat ?? string.Empty;
            set => Worksheet.Data(RowIndex, ColumnIndex, true).NumberFormat = value;
        }

        public double ColumnWidth
        {
            get => Worksheet.ColumnWidth(ColumnIndex);
            set => Worksheet.ColumnWidths[ColumnIndex] = value;
        }

        public double RowHeight
        {
            get => Worksheet.RowHeight(RowIndex);
            set => Worksheet.RowHeights[RowIndex] = value;
        }

        /// <summary>The value as the sheet shows it, formatted by the cell's or the column's number format.</summary>
        internal string DisplayText => CellValue.FromObject(Worksheet.Data(RowIndex, ColumnIndex, false)?.Value).Format(
            Worksheet.Data(RowIndex, ColumnIndex, false)?.NumberFormat is string f && f.Length > 0 ? f : Worksheet.ColumnFormats.TryGetValue(ColumnIndex, out var cf) ? cf : null,
            Worksheet.Workbook.Options.Culture);
    }

    /// <summary>A cell value: empty, a number, text, a truth value or a date (kept as .NET values).</summary>
    public class CellValue
    {
        private CellValue(object raw) { Raw = raw; }

        internal object Raw { get; }

        public static readonly CellValue Empty = new CellValue(null);

        public bool IsEmpty => Raw == null;
        public bool IsNumeric => Raw is double;
        public bool IsText => Raw is string;
        public bool IsBoolean => Raw is bool;
        public bool IsDateTime => Raw is DateTime;
        public double NumericValue => Raw is double d ? d : Raw is DateTime t ? t.ToOADate() : 0;
        public string TextValue => Raw as string;
        public bool BooleanValue => Raw is bool b && b;
        public DateTime DateTimeValue => Raw is DateTime t ? t : Raw is double d ? DateTime.FromOADate(d) : DateTime.MinValue;

        internal static CellValue FromObject(object value)
        {
            switch (value)
            {
                case null: return Empty;
                case CellValue cv: return cv;
                case string s: return new CellValue(s);
                case bool b: return new CellValue(b);
                case DateTime t: return new CellValue(t);
                case char c: return new CellValue(c.ToString());
                case Guid g: return new CellValue(g.ToString());
                case IConvertible n when value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal:
                    return new CellValue(n.ToDouble(CultureInfo.InvariantCulture));
                default: return new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        public static implicit operator CellValue(DateTime value) => new CellValue(value);
        public static implicit operator CellValue(double value) => new CellValue(value);
        public static implicit operator CellValue(string value) => value == null ? Empty : new CellValue(value);
        public static implicit operator CellValue(bool value) => new CellValue(value);

        /// <summary>The value shown with an Excel number format (the common codes: 0, #, ',', '.', %, and date parts).</summary>
        internal string Format(string numberFormat, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            if (Raw == null)
                return string.Empty;
            if (Raw is bool b)
                return b ? "TRUE" : "FALSE";
            if (Raw is string s)
                return s;
            var format = string.IsNullOrEmpty(numberFormat) || numberFormat == "General" ? null : numberFormat.Split(';')[0].Replace("\"", "").Replace("\\", "");
            if (Raw is DateTime t)
                return t.ToString(format == null ? "d" : DateFormat(format), culture);
            var d = (double)Raw;
            if (format != null && IsDateFormat(format))
                return DateTime.FromOADate(d).ToString(DateFormat(format), culture);
            return d.ToString(format ?? "G15", culture);
        }

        private static bool IsDateFormat(string format) => format.IndexOfAny(new[] { 'y', 'd', 'h' }) >= 0 && format.IndexOf('#') < 0 && format.IndexOf('0') < 0;

        /// <summary>Excel writes months as m; .NET reads m as minutes unless it follows an hour.</summary>
        private static string DateFormat(string format)
        {
            var result = new System.Text.StringBuilder();
            bool afterHour = false;
            foreach (var ch in format)
            {
                if (ch == 'h' || ch == 'H') afterHour = true;
                else if (ch == 'd' || ch == 'y') afterHour = false;
                result.Append(ch == 'm' && !afterHour ? 'M' : ch);
            }
            return result.ToString();
        }

        public override string ToString() => Format(null, CultureInfo.CurrentCulture);
    }

    public class WorkbookFunctions
    {
        public DateAndTimeFunctions DateAndTime { get; } = new DateAndTimeFunctions();
    }

    public class DateAndTimeFunctions
    {
        public DateFunction Date { get; } = new DateFunction();
    }

    /// <summary>DATE(year, month, day), months and days past their end carried over as the sheet function does.</summary>
    public class DateFunction
    {
        public CellValue Evaluate(int year, int month, int day) => new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1);
    }

    public class SpreadsheetImage
    {
        internal SpreadsheetImage(Image image) { NativeImage = image; }
        public Image NativeImage { get; }
        public Size SizeInPixels => NativeImage.Size;
    }

    public class Picture
    {
        internal Picture(Image image, int row, int column)
        {
            Image = new SpreadsheetImage(image);
            Row = row;
            Column = column;
            Width = image.Width * 72f / 96f;
            Height = image.Height * 72f / 96f;
        }

        public SpreadsheetImage Image { get; }
        internal int Row { get; }
        internal int Column { get; }
        /// <summary>Size in points.</summary>
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class PictureCollection : IEnumerable<Picture>
    {
        private readonly List<Picture> pictures = new List<Picture>();
        internal PictureCollection(Worksheet sheet) { }

        /// <summary>Puts the picture with its top left corner at the range's top left cell.</summary>
        public Picture AddPicture(Image image, CellRange topLeft, bool lockAspectRatio)
        {
            var picture = new Picture((Image)image.Clone(), topLeft.TopRowIndex, topLeft.LeftColumnIndex);
            pictures.Add(picture);
            return picture;
        }

        public int Count => pictures.Count;
        public IEnumerator<Picture> GetEnumerator() => pictures.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HyperlinkCollection
    {
        private readonly Worksheet sheet;
        internal HyperlinkCollection(Worksheet sheet) { this.sheet = sheet; }

        public void Add(CellRange range, string uri, bool isExternal)
        {
            for (int r = range.TopRowIndex; r <= range.BottomRowIndex; r++)
                for (int c = range.LeftColumnIndex; c <= range.RightColumnIndex; c++)
                    sheet.Data(r, c, true).Hyperlink = uri;
        }
    }
}

namespace DevExpress.Office
{
    public enum DocumentUnit { Document, Inch, Millimeter, Centimeter, Point }
}

// Stand-in for DevExpress.Spreadsheet tables, table styles and pivot tables. A pivot table here is a plain
// summary written into its sheet: one row per combination of the row and column fields' values, with
// the sums of the data fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DevExpress.Spreadsheet
{
    public enum TableStyleElementType
    {
        WholeTable, HeaderRow, TotalRow, FirstColumn, LastColumn, FirstRowStripe, SecondRowStripe,
        FirstColumnStripe, SecondColumnStripe, FirstHeaderCell, LastHeaderCell, FirstTotalCell, LastTotalCell
    }

    public class StyleFont
    {
        public Color Color { get; set; } = Color.Empty;
        public bool Bold { get; set; }
    }

    public class StyleFill
    {
        public Color BackgroundColor { get; set; } = Color.Empty;
    }

    public class TableStyleElement
    {
        public StyleFont Font { get; } = new StyleFont();
        public StyleFill Fill { get; } = new StyleFill();
        public int StripeSize { get; set; } = 1;
    }

    public class TableStyleElementCollection
    {
        private readonly Dictionary<TableStyleElementType, TableStyleElement> elements = new Dictionary<TableStyleElementType, TableStyleElement>();

        public TableStyleElement this[TableStyleElementType type]
        {
            get
            {
                if (!elements.TryGetValue(type, out var element))
                    elements[type] = element = new TableStyleElement();
                return element;
            }
        }

        internal IEnumerable<KeyValuePair<TableStyleElementType, TableStyleElement>> All => elements;
    }

    public class TableStyle
    {
        internal TableStyle(string name) { Name = name; }
        public string Name { get; }
        public TableStyleElementCollection TableStyleElements { get; } = new TableStyleElementCollection();
        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    public class TableStyleCollection : IEnumerable<TableStyle>
    {
        private readonly List<TableStyle> styles = new List<TableStyle>();

        public TableStyle this[string name] => styles.FirstOrDefault(s => s.Name == name);

        public bool Contains(string name) => styles.Any(s => s.Name == name);

        public TableStyle Add(string name)
        {
            var style = new TableStyle(name);
            styles.Add(style);
            return style;
        }

        public IEnumerator<TableStyle> GetEnumerator() => styles.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TableColumn
    {
        internal TableColumn(string name, CellRange range)
        {
            Name = name;
            Range = range;
        }

        public string Name { get; }
        public CellRange Range { get; }
    }

    public class TableColumnCollection : IEnumerable<TableColumn>
    {
        private readonly List<TableColumn> columns;
        internal TableColumnCollection(List<TableColumn> columns) { this.columns = columns; }
        public int Count => columns.Count;
        public TableColumn this[int index] => columns[index];
        public IEnumerator<TableColumn> GetEnumerator() => columns.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Table
    {
        internal Table(CellRange range, bool hasHeaders)
        {
            Range = range;
            ShowHeaders = hasHeaders;
            Name = "Table1";
        }

        public string Name { get; set; }
        public string Comment { get; set; }
        public CellRange Range { get; }
        public bool ShowHeaders { get; set; }
        public bool ShowTotals { get; set; }
        public bool ShowTableStyleRowStripes { get; set; } = true;
        public bool ShowTableStyleColumnStripes { get; set; }
        public bool ShowTableStyleFirstColumn { get; set; }
        public bool ShowTableStyleLastColumn { get; set; }
        public TableStyle Style { get; set; }

        public CellRange HeaderRowRange => new CellRange(Range.Worksheet, Range.TopRowIndex, Range.LeftColumnIndex, Range.TopRowIndex, Range.RightColumnIndex);

        public CellRange DataRange => new CellRange(Range.Worksheet, Range.TopRowIndex + (ShowHeaders ? 1 : 0), Range.LeftColumnIndex,
            Math.Max(Range.TopRowIndex + (ShowHeaders ? 1 : 0), Range.BottomRowIndex - (ShowTotals ? 1 : 0)), Range.RightColumnIndex);

        /// <summary>Named by the header cells (Column1, Column2... where a header is empty or missing).</summary>
        public TableColumnCollection Columns
        {
            get
            {
                var list = new List<TableColumn>();
                for (int c = Range.LeftColumnIndex; c <= Range.RightColumnIndex; c++)
                {
                    var header = ShowHeaders ? Range.Worksheet.Cells[Range.TopRowIndex, c].Value.ToString() : string.Empty;
                    var name = string.IsNullOrEmpty(header) || list.Any(l => l.Name == header) ? "Column" + (c - Range.LeftColumnIndex + 1) : header;
                    list.Add(new TableColumn(name, new CellRange(Range.Worksheet, Range.TopRowIndex, c, Range.BottomRowIndex, c)));
                }
                return new TableColumnCollection(list);
            }
        }
    }

    public class TableCollection : IEnumerable<Table>
    {
        private readonly List<Table> tables = new List<Table>();
        internal TableCollection(Worksheet sheet) { }
        public int Count => tables.Count;
        public Table this[int index] => tables[index];

        public Table Add(CellRange range, bool hasHeaders)
        {
            var table = new Table(range, hasHeaders);
            tables.Add(table);
            return table;
        }

        public IEnumerator<Table> GetEnumerator() => tables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PivotItem
    {
        internal PivotItem(CellValue value) { Value = value; }
        public CellValue Value { get; }
    }

    public class PivotItemCollection
    {
        private readonly List<PivotItem> items;
        internal PivotItemCollection(List<PivotItem> items) { this.items = items; }
        public int Count => items.Count;
        public PivotItem this[int index] => items[index];
    }

    public class PivotField
    {
        private readonly PivotTable pivot;
        internal PivotField(PivotTable pivot, string name, int column)
        {
            this.pivot = pivot;
            Name = name;
            Column = column;
        }

        public string Name { get; }
        internal int Column { get; }
        public string NumberFormat { get; set; }

        /// <summary>The field's distinct values in the source, in first-seen order.</summary>
        public PivotItemCollection Items => new PivotItemCollection(pivot.SourceValues(Column).GroupBy(v => v.Raw).Select(g => new PivotItem(g.First())).ToList());
    }

    public class PivotFieldCollection
    {
        private readonly List<PivotField> fields;
        internal PivotFieldCollection(List<PivotField> fields) { this.fields = fields; }
        public int Count => fields.Count;
        public PivotField this[string name] => fields.First(f => f.Name == name);
        public PivotField this[int index] => fields[index];
    }

    public class PivotFieldReference
    {
        internal PivotFieldReference(PivotField field) { Field = field; }
        public PivotField Field { get; }
    }

    public class PivotFieldReferenceCollection : IEnumerable<PivotFieldReference>
    {
        private readonly PivotTable pivot;
        private readonly List<PivotFieldReference> references = new List<PivotFieldReference>();
        internal PivotFieldReferenceCollection(PivotTable pivot) { this.pivot = pivot; }

        public PivotFieldReference Add(PivotField field)
        {
            var reference = new PivotFieldReference(field);
            references.Add(reference);
            pivot.Refresh();
            return reference;
        }

        public void Remove(PivotFieldReference reference)
        {
            references.Remove(reference);
            pivot.Refresh();
        }

        public int Count => references.Count;
        public IEnumerator<PivotFieldReference> GetEnumerator() => references.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PivotDataField
    {
        private readonly PivotTable pivot;
        private string numberFormat;
        internal PivotDataField(PivotTable pivot, PivotField field) { this.pivot = pivot; Field = field; }
        public PivotField Field { get; }
        public string NumberFormat { get => numberFormat; set { numberFormat = value; pivot.Refresh(); } }
    }

    public class PivotDataFieldCollection : IEnumerable<PivotDataField>
    {
        private readonly PivotTable pivot;
        private readonly List<PivotDataField> fields = new List<PivotDataField>();
        internal PivotDataFieldCollection(PivotTable pivot) { this.pivot = pivot; }

        public PivotDataField Add(PivotField field)
        {
            var dataField = new PivotDataField(pivot, field);
            fields.Add(dataField);
            pivot.Refresh();
            return dataField;
        }

        public int Count => fields.Count;
        public IEnumerator<PivotDataField> GetEnumerator() => fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PivotTable
    {
        private readonly CellRange source;
        private readonly CellRange location;
        private int writtenRows, writtenColumns;

        internal PivotTable(CellRange source, CellRange location)
        {
            this.source = source;
            this.location = location;
            var fields = new List<PivotField>();
            for (int c = source.LeftColumnIndex; c <= source.RightColumnIndex; c++)
                fields.Add(new PivotField(this, source.Worksheet.Cells[source.TopRowIndex, c].Value.ToString(), c));
            Fields = new PivotFieldCollection(fields);
            RowFields = new PivotFieldReferenceCollection(this);
            ColumnFields = new PivotFieldReferenceCollection(this);
            DataFields = new PivotDataFieldCollection(this);
        }

        public PivotFieldCollection Fields { get; }
        public PivotFieldReferenceCollection RowFields { get; }
        public PivotFieldReferenceCollection ColumnFields { get; }
        public PivotDataFieldCollection DataFields { get; }
        public TableStyle Style { get; set; }
        public CellRange Location => location;

        internal IEnumerable<CellValue> SourceValues(int column)
        {
            for (int r = source.TopRowIndex + 1; r <= source.BottomRowIndex; r++)
                yield return source.Worksheet.Cells[r, column].Value;
        }

        /// <summary>Writes the summary anew: a header row, then one row per group of the row and column fields with the data fields' sums.</summary>
        internal void Refresh()
        {
            var sheet = location.Worksheet;
            for (int r = 0; r < writtenRows; r++)
                for (int c = 0; c < writtenColumns; c++)
                    sheet.CellMap.Remove(Worksheet.Key(location.TopRowIndex + r, location.LeftColumnIndex + c));
            var groupFields = RowFields.Concat(ColumnFields).Select(f => f.Field).ToList();
            var dataFields = DataFields.ToList();
            int top = location.TopRowIndex, left = location.LeftColumnIndex, col = 0;
            foreach (var f in groupFields)
                sheet.Cells[top, left + col++].SetValue(f.Name);
            foreach (var d in dataFields)
                sheet.Cells[top, left + col++].SetValue("Sum of " + d.Field.Name);
            var rows = new List<int>();
            for (int r = source.TopRowIndex + 1; r <= source.BottomRowIndex; r++)
                rows.Add(r);
            var groups = rows.GroupBy(r => string.Join("\u0001", groupFields.Select(f => source.Worksheet.Cells[r, f.Column].Value.ToString()))).ToList();
            int row = top + 1;
            foreach (var group in groups)
            {
                col = 0;
                var first = group.First();
                foreach (var f in groupFields)
                {
                    var cell = sheet.Cells[row, left + col++];
                    cell.Value = source.Worksheet.Cells[first, f.Column].Value;
                    if (!string.IsNullOrEmpty(f.NumberFormat))
                        cell.NumberFormat = f.NumberFormat;
                }
                foreach (var d in dataFields)
                {
                    var cell = sheet.Cells[row, left + col++];
                    cell.SetValue(group.Sum(r => source.Worksheet.Cells[r, d.Field.Column].Value.NumericValue));
                    if (!string.IsNullOrEmpty(d.NumberFormat))
                        cell.NumberFormat = d.NumberFormat;
                }
                row++;
            }
            writtenRows = row - top;
            writtenColumns = groupFields.Count + dataFields.Count;
        }
    }

    public class PivotTableCollection : IEnumerable<PivotTable>
    {
        private readonly List<PivotTable> pivots = new List<PivotTable>();
        internal PivotTableCollection(Worksheet sheet) { }

        public PivotTable Add(CellRange source, CellRange location)
        {
            var pivot = new PivotTable(source, location);
            pivots.Add(pivot);
            return pivot;
        }

        public int Count => pivots.Count;
        public IEnumerator<PivotTable> GetEnumerator() => pivots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace DevExpress.XtraSpreadsheet.Export
{
    public class HtmlDocumentExporterOptions
    {
        public bool EmbedImages { get; set; }
        public bool ExportImages { get; set; } = true;
        public bool ClipCellContent { get; set; } = true;
        public Html.CssPropertiesExportType CssPropertiesExportType { get; set; } = Html.CssPropertiesExportType.Style;
        public Html.HtmlFontUnit FontUnit { get; set; } = Html.HtmlFontUnit.Point;
        public int SheetIndex { get; set; } = -1;
    }
}

namespace DevExpress.XtraSpreadsheet.Export.Html
{
    public enum CssPropertiesExportType { Style, Link, Inline }
    public enum HtmlFontUnit { Point, Pixel }
}

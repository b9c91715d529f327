/*
 * Writes values into a worksheet one cell at a time, tracking the row, the column and a level that
 * counts logical fields within the row. Levels registered with a ".." prefix are hidden: they
 * still consume a level but never a column. RegisterMapping records header captions and writes
 * them, and NextRow starts a new row. FormatAsTable then turns the data into a styled table, or
 * removes the sheet if it is empty. CreatePivotSheet builds a pivot from that table, using the
 * recorded captions to choose its fields.
 */
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Functions;
using AlveZa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#region TableComparer
/// <summary>
/// Helper internal class for comparison of anonymous types
/// </summary>
internal sealed class ValueHolder<T0>
{
    public T0 Layout { get; }
    public override bool Equals(object obj)
    {
        var anonymous = obj as ValueHolder<T0>;
        // Equality and hashing both use the default comparer for T0, so equal Layout values give
        // equal hash codes.
        return ReferenceEquals(this, anonymous) || (anonymous != null && EqualityComparer<T0>.Default.Equals(Layout, anonymous.Layout));
    }
    public override int GetHashCode()
    {
        return -1019243194 + EqualityComparer<T0>.Default.GetHashCode(Layout);
    }
}
#endregion

internal sealed partial class WorksheetExporter
{
    #region Members
    /// <summary>
    /// _rows and _columns are the zero-based indices of the next cell to write, and _level is the
    /// index of the next logical field in the current row.
    /// </summary>
    private Worksheet _worksheet;
    private int _rows;
    private int _columns;
    private string _sheetName;
    private int _level;

    /// <summary>
    /// Maps a field key to the header caption written for it. The pivot code uses these captions to
    /// find its fields.
    /// </summary>
    private Dictionary<string, string> m_visibleColumns;

    /// <summary>
    /// Keyed by the cleaned table name that FormatAsTable computes.
    /// </summary>
    private Dictionary<string, TableSettings> m_tables;
    /// <summary>
    /// Holds levels, not sheet columns. It is never cleared by NextRow, so a level hidden once
    /// stays hidden in every row.
    /// </summary>
    private HashSet<int> m_hiddenColumns;
    #endregion

    #region Utils

    private string cleanSheetName(string name)
    {
        if (name != null)
        {
            for (int i = 0; i < name.Length; ++i)
            {
                // These replacements follow the worksheet-name character rules. For example, Q1/Q2
                // [EU] becomes Q1 Q2 (EU).
                if (name[i] == '\\' || name[i] == '/' || name[i] == '?' || name[i] == ':' || name[i] == '*')
                {
                    name = name.Replace(name[i], ' ');
                }
                else if (name[i] == '[')
                {
                    name = name.Replace(name[i], '(');
                }
                else if (name[i] == ']')
                {
                    name = name.Replace(name[i], ')');
                }
            }
            // Worksheet names are limited to 31 characters. A null name is returned unchanged.
            name = name.Substring(0, Math.Min(name.Length, 31));
        }
        return name;
    }
    private string cleanTableName(string name)
    {
        if (name != null)
        {
            for (int i = 0; i < name.Length; ++i)
            {
                // The first character must be a letter or underscore; later ones may also be
                // digits or dots. Replace rewrites all copies of the offending character,
                // including in the first position.
                if (!(i == 0 ? char.IsLetter(name[0]) || (name[0] == '_') : char.IsLetterOrDigit(name[i]) || (name[i] == '_') || (name[i] == '.')))
                {
                    // For example, 3D Sales becomes _D Sales at i = 0 and then _D_Sales at the
                    // space.
                    name = name.Replace(name[i], '_');
                }
            }
        }
        return name;
    }
    #endregion

    #region Properties
    internal void RegisterMapping(string column, string allow)
    {
        // A hidden field writes nothing, but it advances the level just as the visible branch does
        // through WriteCell.
        if (allow.StartsWith(".."))
        {
            m_hiddenColumns.Add(_level);
            _level++;
        }
        else
        {
            m_visibleColumns[column] = allow;
            WriteCell(allow, null);
        }
    }
    internal void WriteCell(object value, string link)
    {
        // Hidden levels leave _columns unchanged, so the visible values pack into adjacent cells.
        if (!m_hiddenColumns.Contains(_level))
        {
            if (value is ImageBytes)
            {
                Cell cell = (_worksheet.Cells[_rows, _columns]);
                // The picture is anchored to the cell and resized to the cell's width and height.
                Picture picture = _worksheet.Pictures.AddPicture((value as ImageBytes).ToImage(), cell, true);
                picture.Width = (float)cell.ColumnWidth;
                picture.Height = (float)cell.RowHeight;
            }
            else if ((!(value is string)) || !string.IsNullOrEmpty(value as string))
            {
                Cell cell = (_worksheet.Cells[_rows, _columns]);
                if ((value is decimal))
                {
                    cell.NumberFormat = "#,##0.00";

                    // A hyperlink is attached only for decimal values. A link passed with any
                    // other type is ignored.
                    if (link != null)
                    {
                        _worksheet.Hyperlinks.Add(cell, link, true);
                    }
                }

                cell.SetValue(value);
            }
            // Empty strings also land here, leaving a blank cell while still moving to the next
            // column.
            ++_columns;
        }
        ++_level;
    }
    internal void NextRow()
    {
        _level = 0;
        _columns = 0;
        ++_rows;
    }

    internal void FormatAsTable(Workbook workbook)
    {
        if (_worksheet.GetDataRange().HasData)
        {
            // The rename is skipped if another sheet already has that name, and the table name is
            // then taken from the existing name.
            if (_sheetName != null && !workbook.Worksheets.Contains(_sheetName))
            {
                _worksheet.Name = _sheetName;
            }

            Table table = _worksheet.Tables.Add(_worksheet.GetDataRange(), true);
            table.Name = cleanTableName(_worksheet.Name);
            table.Comment = "AlveZa";

            TableSettings layout;
            if (m_tables.TryGetValue(table.Name, out layout))
            {
                // apply custom number formats
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    ColumnFormat column;
                    // Applies the format to the entire sheet column under the matching table
                    // column, not just to the table cells.
                    if (layout.GetColumns().TryGetValue(table.Columns[i].Name, out column))
                    {
                        _worksheet.Columns[table.Columns[i].Range.LeftColumnIndex].NumberFormat = column.numberFormat;
                    }
                }

                // modify table properties
                table.ShowHeaders = layout.GetShowHeaders();
                table.ShowTableStyleRowStripes = layout.GetShowRowStripes();
                table.ShowTableStyleColumnStripes = layout.GetShowColumnStripes();
                table.ShowTotals = layout.GetShowTotals();
                table.ShowTableStyleFirstColumn = layout.GetShowFirstColumn();
                table.ShowTableStyleLastColumn = layout.GetShowLastColumn();
                table.Style = layout.GetStyle();
            }
            else
            {
                // Set default style for tables without layout
                table.Style = workbook.TableStyles["TableStyleLight9_alveza_orange"];
            }
        }
        else
        {
            // A sheet with no data gets no table and is deleted from the workbook.
            workbook.Worksheets.Remove(_worksheet);
        }
    }
    #endregion

    #region Pivot
    void AddRowField(PivotTable table, int index)
    {
        string value;
        // For example, index 3 looks up the caption stored under AUX3_Name.
        if (m_visibleColumns.TryGetValue("AUX" + index + "_Name", out value))
        {
            PivotFieldReference field = table.RowFields.Add(table.Fields[value]);
            // A field whose only item is an empty value adds nothing to the grouping, so it is
            // removed again.
            if (field.Field.Items.Count == 1 && field.Field.Items[0].Value.IsEmpty)
            {
                table.RowFields.Remove(field);
            }
        }
    }
    void AddDataField(PivotTable pivotTable, string name)
    {
        string value;
        if (m_visibleColumns.TryGetValue(name, out value))
        {
            PivotDataField field;
            field = pivotTable.DataFields.Add(pivotTable.Fields[value]);
            field.NumberFormat = "#,##0.00";
        }
    }

    /// <summary>
    /// Requires a table on this sheet, because Tables[0] is read, so FormatAsTable must already
    /// have run on a sheet with data.
    /// </summary>
    internal void CreatePivotSheet()
    {
        IWorkbook workbook = _worksheet.Workbook;
        Worksheet pivotWorksheet = workbook.Worksheets.Add();
        workbook.Worksheets.ActiveWorksheet = pivotWorksheet;
        // The new sheet is named Pivot only if that name is free. Otherwise it keeps its default
        // name.
        if ((!workbook.Worksheets.Contains("Pivot")))
        {
            pivotWorksheet.Name = "Pivot";
        }
        Table table = _worksheet.Tables[0];
        string headerName = null;
        if (m_visibleColumns.TryGetValue("Show_Name", out headerName))
        {
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if ((((CellRange)table.HeaderRowRange[0, i]).Value?.ToString()) == headerName)
                {
                    for (int j = 0; j < table.DataRange.RowCount; j++)
                    {
                        CellRange range = table.DataRange[j, i];
                        if (range.Value != null && range.Value.IsNumeric)
                        {
                            // Converts a numeric cell n into DATE(2020, n, 1), with the fraction
                            // cut off by the int cast. For example, 3 or 3.7 becomes 2020-03-01,
                            // and 13 rolls over to 2021-01-01.
                            DateTime dateTime = workbook.Functions.DateAndTime.Date.Evaluate(new ParameterValue[] { 2020, (int)range.Value.NumericValue, 1 }).DateTimeValue;
                            range.Value = dateTime;
                            range.NumberFormat = "yyyy-mm-dd";
                        }
                    }
                    // Only the first header column matching the caption is converted.
                    break;
                }
            }
        }
        else
        {
            headerName = null;
        }
        // The pivot covers the whole table range, headers included, and is placed at A3 of the new
        // sheet.
        PivotTable pivotTable = pivotWorksheet.PivotTables.Add(table.Range, pivotWorksheet["A3"]);

        string name;
        if (m_visibleColumns.TryGetValue("AccountTypeName", out name))
        {
            pivotTable.RowFields.Add(pivotTable.Fields[name]);
        }
        if (m_visibleColumns.TryGetValue("Grouping_Name", out name))
        {
            pivotTable.RowFields.Add(pivotTable.Fields[name]);
        }
        if (m_visibleColumns.TryGetValue("SubGrouping_Name", out name))
        {
            pivotTable.RowFields.Add(pivotTable.Fields[name]);
        }
        // Adds the row fields AUX1_Name through AUX8_Name in order, after the account, grouping
        // and subgrouping fields.
        for (int i = 1; i <= 8; ++i)
        {
            AddRowField(pivotTable, i);
        }

        if (m_visibleColumns.TryGetValue("PostingDate", out name))
        {
            pivotTable.ColumnFields.Add(pivotTable.Fields[name]);
        }
        // The converted date column becomes a second column field after PostingDate.
        if (headerName != null)
        {
            pivotTable.ColumnFields.Add(pivotTable.Fields[headerName]);
            pivotTable.Fields[headerName].NumberFormat = "yyyy-mm-dd";
        }

        // Each key is added as a data field only if it was mapped. Keys such as
        // Amount_x0020__Foreign use _x0020_ for a space and _x002E_ for a dot.
        AddDataField(pivotTable, "Amount");
        AddDataField(pivotTable, "DebitAmount");
        AddDataField(pivotTable, "CreditAmount");
        AddDataField(pivotTable, "Amount_x0020__Foreign");
        AddDataField(pivotTable, "VATAmount");
        AddDataField(pivotTable, "Qty_x0020_to_x0020_Invoice");
        AddDataField(pivotTable, "Cost_x0020_per_x0020_Qty_x002E_");
        AddDataField(pivotTable, "Amount_x0020__Foreign_x0020__LCY_x0020_");
        AddDataField(pivotTable, "Revenue");
        AddDataField(pivotTable, "Cost");
        AddDataField(pivotTable, "VAT");
        AddDataField(pivotTable, "VATBase");
        pivotTable.Style = workbook.TableStyles["TableStyleLight9_alveza_orange"];
    }
    #endregion

    private sealed class ColumnFormat
    {
        /// <summary>
        /// The format string is applied to a whole worksheet column in FormatAsTable.
        /// </summary>
        internal string numberFormat;
    }

    private sealed partial class TableSettings
    {
        /// <summary>
        /// These flags and the style are copied onto the table by FormatAsTable when a layout
        /// exists for the table's name.
        /// </summary>
        private bool showHeaders;
        private bool showTableStyleRowStripes;
        private bool showTableStyleColumnStripes;
        private bool showTableStyleFirstColumn;
        private bool showTableStyleLastColumn;
        private bool showTotals;
        private TableStyle style;
        private Dictionary<string, ColumnFormat> m_configuration;
    }
}

/*
 * Converts a comma-separated layout export into an .xlsx workbook, with one worksheet for each
 * document in the input. Convert reads the records in order. PageSettings, NewDocument and NewPage
 * records change the layout state, and every other 21-field record is one positioned text control.
 * Each control's left and right edges become column boundaries and its top and bottom edges become
 * row boundaries. CreateDocumentSheet then turns those sorted boundaries into sized columns and
 * rows, writes the cell values, merges each control's area, and adds margins, paper size and page
 * breaks. The state that NewDocument resets carries one document's boundaries, controls and
 * breaks. The style dictionary is shared by all sheets, and its stylesheet is stored once at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Drawing.Text;
using System.Diagnostics;
using System.Drawing.Printing;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.VisualBasic.FileIO;

namespace AlveZa
{
    public class ExcelReport
    {          
        /// <summary>
        /// Holds one control's position in layout units after scaling and page offsetting. These
        /// positions are the keys used to look up the control's row and column numbers once
        /// CreateDocumentSheet has numbered the boundaries.
        /// </summary>
        private class ReportControl
        {
            public decimal Left { get; set; }
            public decimal Top { get; set; }
            public decimal Right { get; set; }
            public decimal Bottom { get; set; }
            public string value { get; set; }
            public string type { get; set; }
            public string NumberFormat { get; set; }
            /// <summary>
            /// Key into the shared style dictionary; CreateDocumentSheet turns it into the cell's
            /// style index.
            /// </summary>
            public string FontKey { get; set; }
        }

        public string InputFileName { get; set; }  // source data file
        public string ExcelFileName { get; set; }  // excel file to save to

        /// <summary>
        /// Return the paper size whose PaperKind name matches the paper name of the reportPageSetup,
        /// or Letter/A4 depending on the current region when there is no match
        /// </summary>
        private ReportPaperSize GetReportPaperSize(ReportHelper.ReportPageSetup reportPageSetup)
        {
            foreach (PaperKind kind in Enum.GetValues(typeof(PaperKind)))
            {
                // Only enum members whose numeric value is 68 or less are compared by name. The
                // comparison ignores case, so a paper name of "a4" matches PaperKind.A4, and the
                // enum value itself becomes the spreadsheet paper size id.
                if ((int)kind > 68) break;
                if (string.Compare(reportPageSetup.PaperName, kind.ToString(), ignoreCase: true) == 0)
                    return new ReportPaperSize { Name = kind.ToString(), OpenXmlId = (uint)kind };
            }
            // When no name matches, the current culture's region decides the default: Letter for
            // Canada and the United States, A4 everywhere else.
            var regionInfo = new RegionInfo(CultureInfo.CurrentCulture.LCID);
            return regionInfo.ThreeLetterISORegionName == "CAN" || regionInfo.ThreeLetterISORegionName == "USA" 
                ? new ReportPaperSize { Name = "Letter", OpenXmlId = (uint)PaperKind.Letter }
                : new ReportPaperSize { Name = "A4", OpenXmlId = (uint)PaperKind.A4 };
        }

        private struct ReportPaperSize
        {
            public string Name;
            public uint OpenXmlId;
        }

        private void Trace(string output)
        {
        }

        /// <summary>
        /// Resets the per-document layout state. It runs once before the first record and again
        /// after each NewDocument record, so each sheet only sees its own boundaries, controls and
        /// page breaks.
        /// </summary>
        private void NewDocument(out int pageno, out decimal pageOffsetY, out decimal maxY, out SortedDictionary<decimal, uint> cols, out SortedDictionary<decimal, uint> rows, out List<ReportControl> reportControls, out List<decimal> pageBreaks)
        {
            pageno = 1;
            pageOffsetY = 0;
            maxY = 0;

            cols = new SortedDictionary<decimal, uint>();
            rows = new SortedDictionary<decimal, uint>();
            reportControls = new List<ReportControl>();
            pageBreaks = new List<decimal>();

            // Seeding both maps with 0 puts a boundary at the origin. Space to the left of or
            // above the first control therefore becomes its own column or row rather than being
            // dropped.
            cols.Add(0, 0);
            rows.Add(0, 0);
        }

        public void Convert()
        {
            try
            {
                if (!File.Exists(InputFileName))
                    throw new FileNotFoundException(String.Format("XML export cannot find the input file '{0}'.", InputFileName));

                if (ReportsUtil.DebugMode)
                {
                    // in debug mode keep a copy of the input file
                    ReportsUtil.SaveDebugCopy(InputFileName, "ExcelExport.txt");
                }

                ReportHelper.ReportPageSetup reportPageSetup = null;
                ReportHelper.ReportFormatInfo reportFormatInfo = new ReportHelper.ReportFormatInfo();

                // Raw coordinates are multiplied by 0.01 and rounded to 4 decimals, so an input
                // left of 1500 becomes 15. The rounding keeps nearly equal edges on the same
                // dictionary key.
                decimal ptsPerWidthUnit = (decimal)0.01;
                decimal ptsPerHeightUnit = (decimal)0.01;
                int roundingPrecision = 4;
                int pageno; decimal pageOffsetY; decimal maxY;
                decimal printableHeight = 0;
                SortedDictionary<decimal, uint> cols; SortedDictionary<decimal, uint> rows;
                List<ReportControl> reportControls;
                List<decimal> pageBreaks;
                StyleHelpers.FontHelper.ReportStyleDictionary reportStyles = new StyleHelpers.FontHelper.ReportStyleDictionary();

                // Styles can only be written after every sheet has been built, because each sheet
                // can add styles. The stylesheet is therefore assigned just before the workbook is
                // saved.
                SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(this.ExcelFileName, SpreadsheetDocumentType.Workbook);
                WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
                workbookpart.Workbook = new Workbook();
                WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();
                Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());
                TextFieldParser tfparser = new TextFieldParser(this.InputFileName);  // comma separated input file
                tfparser.TextFieldType = FieldType.Delimited;

                tfparser.SetDelimiters(new string[] { "," });
                tfparser.CommentTokens = new string[] { "#" };
                int rowcount = 0;
                UInt32 documentCount = 0;

                NewDocument(out pageno, out pageOffsetY, out maxY, out cols, out rows, out reportControls, out pageBreaks);
                // Record codes are checked in a fixed order. A record whose first field is a known
                // code is handled before any field-count check, so these records may have any
                // length.
                while (!tfparser.EndOfData)
                {
                    rowcount++;
                    int fieldcount = 0;

                    string[] fields = tfparser.ReadFields();
                    if (fields.Length == 0)
                        continue;

                    string reccode = fields[0];

                    if (reccode == "PageSettings")
                    {
                        // Until this record arrives, reportPageSetup is null and printableHeight
                        // is zero. CreateDocumentSheet reads the page setup for margins and paper
                        // size.
                        reportPageSetup = ReportHelper.ReportPageSetup.Parse(fields, roundingPrecision);
                        printableHeight = Math.Max(0, reportPageSetup.PageHeight - reportPageSetup.TopMargin - reportPageSetup.BottomMargin);
                        continue;
                    }

                    if (reccode == "FormatInfo")
                    {
                        continue; 
                    }

                    if (reccode == "NewDocument")
                    {
                        CreateDocumentSheet(reportPageSetup, reportFormatInfo, cols, rows, reportControls, reportStyles, spreadsheetDocument, workbookpart, ref documentCount, sheets, pageBreaks);
                        NewDocument(out pageno, out pageOffsetY, out maxY, out cols, out rows, out reportControls, out pageBreaks);
                        continue;
                    }

                    if (reccode == "NewPage")
                    {
                        Trace(String.Format("Printing page {0}...", pageno));
                        // printableHeight stays zero until a PageSettings record arrives, so pages
                        // before it share one offset. An endless page (the engine writes the height
                        // int.MaxValue) ends where its content ends.
                        if (printableHeight > 1000000)
                            pageOffsetY = Math.Max(pageOffsetY, maxY);
                        else
                            pageOffsetY += printableHeight;
                        // Adds a row boundary every 0.2 units, stepping from the new page start
                        // back up to the lowest content edge. This way the empty space at the
                        // bottom of a page is split into rows instead of one tall row.
                        for (decimal rowpos = pageOffsetY; rowpos > maxY; rowpos -= (decimal)0.2)
                            if (!rows.ContainsKey(rowpos)) rows.Add(rowpos, 0);
                        if (!rows.ContainsKey(pageOffsetY)) rows.Add(pageOffsetY, 0);
                        maxY = pageOffsetY;
                        // The break is recorded by its Y coordinate. CreateDocumentSheet later
                        // looks up that coordinate in rows, so it must also exist as a row key,
                        // which the lines above make sure of.
                        pageBreaks.Add(pageOffsetY);
                        pageno++;
                        continue;
                    }

                    if (fields.Length == 1)
                        continue;

                    // A control record has 7 leading fields, 4 coordinates, 8 font and layout
                    // fields, a value and a type: 21 in all. Any other length stops the whole
                    // conversion.
                    if (fields.Length != 21)
                        throw new Exception(string.Format("Error parsing line {0}. Incorrect field count {1}.", tfparser.LineNumber, fields.Length));

                    fieldcount += 7;  // the leading fields are not used by the Excel export

                    decimal lx = Math.Round((decimal)float.Parse(fields[fieldcount++], System.Globalization.CultureInfo.InvariantCulture) * ptsPerWidthUnit, roundingPrecision);   // left
                    // Only the vertical edges add the page offset. Later pages therefore stack
                    // below earlier ones on a single sheet, while the horizontal edges share the
                    // same columns.
                    decimal ty = Math.Round((decimal)float.Parse(fields[fieldcount++], System.Globalization.CultureInfo.InvariantCulture) * ptsPerHeightUnit, roundingPrecision) + pageOffsetY;   // top
                    decimal rx = lx + Math.Round((decimal)float.Parse(fields[fieldcount++], System.Globalization.CultureInfo.InvariantCulture) * ptsPerWidthUnit, roundingPrecision);   // right = left + width
                    decimal by = ty + Math.Round((decimal)float.Parse(fields[fieldcount++], System.Globalization.CultureInfo.InvariantCulture) * ptsPerHeightUnit, roundingPrecision);   // bottom = top + height
                    string fontname = fields[fieldcount++];
                    // The font size is reduced by one point and never goes below 1, so a size of
                    // 1.5 becomes 1.
                    float fontsize = Math.Max(1, float.Parse(fields[fieldcount++], System.Globalization.CultureInfo.InvariantCulture) - 1);  // subtract 1 to get closer to classic 
                    string fontsty = fields[fieldcount++];
                    string fontcolor = fields[fieldcount++];
                    string backcolor = fields[fieldcount++];
                    string halign = fields[fieldcount++];
                    string valign = fields[fieldcount++];
                    string wrapping = fields[fieldcount++];
                    string value = fields[fieldcount++];
                    string type = fields[fieldcount++];

                    // Each new edge value becomes a boundary key whose row or column number is
                    // left at 0 until CreateDocumentSheet numbers them in sorted order.
                    if (!cols.ContainsKey(lx)) cols.Add(lx, 0);
                    if (!rows.ContainsKey(ty)) rows.Add(ty, 0);
                    if (!cols.ContainsKey(rx)) cols.Add(rx, 0);
                    if (!rows.ContainsKey(by)) 
                    {
                        rows.Add(by, 0);
                        // maxY follows the lowest new bottom edge on the current page. NewPage
                        // uses it to fill row boundaries and, for endless pages, to choose where
                        // the next page starts.
                        maxY = Math.Max(by, maxY);
                    }
                    string valueFormat = reportFormatInfo.GetNumberFormat(value, type);
                    uint fontcolorid = 0;
                    if (!UInt32.TryParse(fontcolor, NumberStyles.Integer, CultureInfo.InvariantCulture, out fontcolorid))
                        fontcolorid = 0;
                    uint backcolorid = 0xffffffff;
                    // If the background color cannot be parsed, it stays at 0xffffffff, while a
                    // bad font color falls back to 0.
                    if (!UInt32.TryParse(backcolor, out backcolorid))
                        backcolorid = 0xffffffff;

                    StyleHelpers.FontHelper.ReportStyle fontStyleRecord = new StyleHelpers.FontHelper.ReportStyle
                    {
                        Name = fontname,
                        Bold = fontsty.Contains("Bold"),
                        Italic = fontsty.Contains("Italic"),
                        Size = fontsize,
                        ForeColor = fontcolorid,
                        BackColor = backcolorid
                    };

                    fontStyleRecord.HorizontalAlignment = StyleHelpers.FontHelper.ReportStyle.ParseHorizontalAlignment(halign);
                    fontStyleRecord.VerticalAlignment = StyleHelpers.FontHelper.ReportStyle.ParseVerticalAlignment(valign);
                    fontStyleRecord.WrapText = wrapping == "True";
                    fontStyleRecord.NumberFormat = valueFormat;

                    // Controls that share font, colors, alignment, wrapping and number format
                    // share one style entry, so the stylesheet grows only with distinct
                    // combinations.
                    if (!reportStyles.ContainsKey(fontStyleRecord.Key))
                        reportStyles.Add(fontStyleRecord);

                    reportControls.Add(new ReportControl {
                        Left = lx, Top = ty,
                        Right = rx, Bottom = by,
                        value = value,
                        type = type,
                        NumberFormat = valueFormat,
                        FontKey = fontStyleRecord.Key
                    });
                }
                // The last document has no NewDocument record after it, so its sheet is created
                // here. If it has no controls, no sheet is added.
                CreateDocumentSheet(reportPageSetup, reportFormatInfo, cols, rows, reportControls, reportStyles, spreadsheetDocument, workbookpart, ref documentCount, sheets, pageBreaks);
                tfparser.Close();
                stylesPart.Stylesheet = reportStyles.StyleSheet;
                Trace("Save file...");
                workbookpart.Workbook.Save();
                spreadsheetDocument.Close();
            }
            catch (Exception ex)
            {
                // Any failure is reported as a new exception that carries the input file name and
                // the original message text.
                throw new Exception(string.Format("Problem creating Excel file. The temporary file on the NAV Service Tier '{0}' may hold information about the problem. Please copy the file for support use before you continue.\n\nOriginal Error:\n{1}", this.InputFileName, ex.Message));
            }
        }

        /// <summary>
        /// Builds one worksheet from the collected boundaries and controls. It first turns each
        /// boundary key into a 1-based index, then collapses very thin gaps by lowering the indices
        /// of every later key. Because cell placement and merging read those indices from cols and
        /// rows afterwards, the collapsing must happen first.
        /// </summary>
        private void CreateDocumentSheet(
            ReportHelper.ReportPageSetup reportPageSetup,
            ReportHelper.ReportFormatInfo reportFormatInfo,
            SortedDictionary<decimal, uint> cols, SortedDictionary<decimal, uint> rows, List<ReportControl> reportControls, 
            StyleHelpers.FontHelper.ReportStyleDictionary reportStyles,
            SpreadsheetDocument spreadsheetDocument, WorkbookPart workbookpart, ref UInt32 documentCount, Sheets sheets, 
            List<decimal> pageBreaks)
        {
            if (reportControls.Count == 0) return;
            // documentCount only advances when a sheet is actually created, so the sheet ids and
            // names "#1", "#2" stay consecutive even when empty documents are skipped.
            documentCount++;

            decimal POINTS_TO_SPREADSHEET_WIDTH = (decimal)144 / (decimal)10;  // scale from layout units to spreadsheet column width
            decimal POINTS_TO_SPREADSHEET_HEIGHT = (decimal)78;  // close to 1:1 target 96 but 78 matches better in some cases

            decimal[] columnKeys = new decimal[cols.Count];
            cols.Keys.CopyTo(columnKeys, 0);
            // Sorted keys get consecutive numbers starting at 1, so the seeded 0 boundary becomes
            // column A and row 1.
            for (UInt32 col = 0; col < columnKeys.Length; col++)
                cols[columnKeys[col]] = col + 1;
            decimal[] rowKeys = new decimal[rows.Count];
            rows.Keys.CopyTo(rowKeys, 0);
            for (UInt32 row = 0; row < rowKeys.Length; row++)
                rows[rowKeys[row]] = row + 1;

            WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
            Worksheet worksheet = new Worksheet();
            worksheetPart.Worksheet = worksheet;

            SheetViews worksheetSheetViews1 = new SheetViews();
            // The sheet opens in page layout view at 120 percent zoom with gridlines hidden, so it
            // looks like a printed page.
            SheetView worksheetSheetView1 = new SheetView() { WorkbookViewId = (UInt32Value)0U, View = SheetViewValues.PageLayout, ShowGridLines = false, ZoomScale = 120U };
            worksheetSheetViews1.Append(worksheetSheetView1);
            worksheet.Append(worksheetSheetViews1);

            Columns worksheetColumns = new Columns { };
            {
                uint colcount = 0;
                decimal colpos = 0;
                decimal collen = 0;
                for (uint c = 0; c < columnKeys.Length - 1; c++)
                {
                    // Each column's width runs from the last emitted position to the next key,
                    // plus any width held over from collapsed gaps. With the scale of 14.4, a
                    // 10-unit gap becomes width 144.
                    decimal collenext = (columnKeys[c + 1] - colpos + collen);
                    // A gap narrower than 0.1 spreadsheet units does not become a column. Every
                    // later key moves down one index, so the key after a tiny gap shares the
                    // column index of the key before it. For keys 10 and 10.001 (0.0144 wide),
                    // both map to the same column.
                    if (collenext * POINTS_TO_SPREADSHEET_WIDTH < 0.1m)
                    {
                        for (uint c1 = c + 1; c1 < columnKeys.Length; c1++)
                            cols[columnKeys[c1]]--;
                        collen = collenext;
                        continue;
                    }

                    colcount++;
                    worksheetColumns.Append(new Column() { Min = colcount, Max = colcount, Width = Math.Round((float)(collenext * POINTS_TO_SPREADSHEET_WIDTH), 7), CustomWidth = true });
                    collen = 0;
                    colpos += collenext;
                }
                worksheet.Append(worksheetColumns);
            }

            SheetData sheetData = new SheetData();
            worksheet.Append(sheetData);
            {
                uint rowcount = 0;
                decimal rowpos = 0;
                decimal rowlen = 0;
                for (uint r = 0; r < rowKeys.Length - 1; r++)
                {
                    // Rows follow the same scheme as columns, using a factor of 78 and a lower
                    // threshold of 0.01. A 0.2-unit filler row becomes 15.6 points high.
                    decimal rowlenext = (rowKeys[r + 1] - rowpos + rowlen);
                    if (rowlenext * POINTS_TO_SPREADSHEET_HEIGHT < 0.01m)
                    {
                        for (uint r1 = r + 1; r1 < rowKeys.Length; r1++)
                            rows[rowKeys[r1]]--;
                        rowlen = rowlenext;
                        continue;
                    }

                    rowcount++;
                    // Rows are created here in index order with custom heights, so
                    // InsertCellInWorksheet usually finds an existing row and appends cells to it.
                    sheetData.Append(new Row() { RowIndex = rowcount, CustomHeight = true, Height = Math.Round((float)(rowlenext * POINTS_TO_SPREADSHEET_HEIGHT), 2) });
                    rowlen = 0;
                    rowpos += rowlenext;
                }
            }

            Sheet sheet = new Sheet() { Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = documentCount, Name = "#" + documentCount.ToString() };
            sheets.Append(sheet);

            Trace("Adding cells...");
            foreach (ReportControl c in reportControls)
            {
                // These lookups rely on Top and Left being exact keys. They are, because every
                // control edge was added to cols and rows as it was read.
                uint rowIdx = rows[c.Top];
                uint colIdx = cols[c.Left];

                DocumentFormat.OpenXml.Spreadsheet.Cell cell = InsertCellInWorksheet(SpreadsheetHelpers.ColumnName(colIdx), rowIdx, worksheetPart);

                switch (c.type)
                {
                    case "Date":
                    case "DateTime":
                        DateTime dateTime;
                        string dateTimeSource = c.value;
                        if (ReportHelper.ReportFormatInfo.TryParseDate(dateTimeSource, "DateTime", out dateTime))
                        {
                            // If the date text parses but is shorter than 20 characters, the cell
                            // is given an empty string. Only longer texts are written as
                            // spreadsheet date serial numbers.
                            if (dateTimeSource.Length < 20)
                            {
                                cell.DataType = new EnumValue<CellValues>(CellValues.String);
                                cell.CellValue = new CellValue("");
                            }
                            else
                            {
                                try
                                {
                                    cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                                    // Converts the date to an OLE Automation serial number and
                                    // formats it with the invariant culture, so the decimal
                                    // separator is always a dot.
                                    cell.CellValue = new CellValue(dateTime.ToOADate().ToString(CultureInfo.InvariantCulture));
                                }
                                catch
                                {
                                    cell.DataType = new EnumValue<CellValues>(CellValues.String);
                                    cell.CellValue = new CellValue(c.value); // put string anyway as a fallback
                                }
                            }
                        }
                        else
                        {
                            cell.DataType = new EnumValue<CellValues>(CellValues.String);
                            cell.CellValue = new CellValue(c.value); // put string anyway as a fallback
                        }
                        break;

                    case "Boolean":
                    case "Integer":
                    case "Decimal":
                    case "Option":
                    case "Text":
                    case "":
                    case "DateFormula":
                    case "Code":
                        decimal decimalvalue;
                        if (reportFormatInfo.TryParseDecimal(c.value, c.type, out decimalvalue))
                        {
                            cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                            // The .NET format string is the cell's number format with commas
                            // removed. For example, "#,##0.00" would become "##0.00", and 1234.5
                            // would be written as 1234.50.
                            cell.CellValue = new CellValue(decimalvalue.ToString(c.NumberFormat.Replace(",", ""), CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            cell.DataType = new EnumValue<CellValues>(CellValues.String);
                            cell.CellValue = new CellValue(c.value); // put string anyway as a fallback
                        }
                        break;

                    default:
                        // Any type outside the listed names aborts the conversion through
                        // Convert's handler.
                        throw new Exception(string.Format("Unknown datatype for report control: {0}", c.type));
                }
                // The index is the key's position in the shared reportStyles plus one, and
                // reportStyles is what produces the workbook stylesheet at the end of Convert.
                cell.StyleIndex = (uint)reportStyles.IndexOfKey(c.FontKey) + 1;
            }

            Trace("Merging cells...");
            // Records every cell already covered by a merged control. A control whose area touches
            // any recorded cell is skipped entirely, so where controls overlap, the one listed
            // first keeps its merge.
            var processedCells = new Dictionary<string, int>();
            MergeCells mergeCells = new MergeCells();
            foreach (ReportControl c in reportControls)
            {
                bool mergecell = true;
                string cellReference;
                // A control covers columns from cols[Left] up to but not including cols[Right],
                // and rows in the same half-open way.
                for (uint colidx = cols[c.Left]; colidx < cols[c.Right]; colidx++)
                {
                    for (uint rowidx = rows[c.Top]; rowidx < rows[c.Bottom]; rowidx++)
                    {
                        cellReference = SpreadsheetHelpers.ColumnName(colidx) + rowidx.ToString();
                        mergecell = !processedCells.ContainsKey(cellReference);
                        if (!mergecell) break;
                    }
                    if (!mergecell) break;
                }
                if (!mergecell) continue;

                // Builds the inclusive range from the half-open bounds. Column indices 2 to 4 and
                // row indices 3 to 5 give "B3:C4".
                var mergedRange = SpreadsheetHelpers.ColumnName(cols[c.Left]) + rows[c.Top] + ":" + SpreadsheetHelpers.ColumnName(cols[c.Right] - 1) + (rows[c.Bottom] - 1);
                // A range whose two ends are the same cell describes no merge, so it is not
                // written.
                if (mergedRange.Split(':').First() != mergedRange.Split(':').Last())
                {
                    MergeCell mergeCell = new MergeCell() { Reference = new StringValue(mergedRange) };
                    mergeCells.Append(mergeCell);
                }

                for (uint colidx = cols[c.Left]; colidx < cols[c.Right]; colidx++)
                    for (uint rowidx = rows[c.Top]; rowidx < rows[c.Bottom]; rowidx++)
                    {
                        cellReference = SpreadsheetHelpers.ColumnName(colidx) + rowidx.ToString();
                        // Cells are recorded even when no merge was written, so a single-cell
                        // control still blocks later overlapping controls.
                        processedCells.Add(cellReference, 0);
                    }
            }
            mergeCells.Count = (uint)mergeCells.ChildElements.Count;
            // An empty MergeCells element is left out of the worksheet.
            if (mergeCells.Count() > 0) worksheet.Append(mergeCells);

            Trace("Page margins...");
            PageMargins pageMargins = new PageMargins();
            pageMargins.Left = (float)reportPageSetup.LeftMargin;
            pageMargins.Right = (float)reportPageSetup.RightMargin;
            // Top and bottom margins are reduced by 0.05 and never go below zero. Header and
            // footer space is set to zero.
            pageMargins.Top = Math.Max(0, (float)(reportPageSetup.TopMargin - (decimal)0.05));
            pageMargins.Bottom = Math.Max(0, (float)(reportPageSetup.BottomMargin - (decimal)0.05));
            pageMargins.Header = 0;
            pageMargins.Footer = 0;
            worksheet.Append(pageMargins);

            // Set paper size
            Trace("Page setup...");
            PageSetup pageSetup = new PageSetup();
            var paperSize = GetReportPaperSize(reportPageSetup);
            pageSetup.PaperSize = paperSize.OpenXmlId;
            pageSetup.Orientation = reportPageSetup.Landscape ? OrientationValues.Landscape : OrientationValues.Portrait;
            worksheet.Append(pageSetup);

            // Set page breaks
            Trace("Page breaks...");
            RowBreaks rowbreaks = new RowBreaks();
            foreach (var pageBreakYCoordinate in pageBreaks)
            {
                var aRowBreak = new Break();
                // The break goes after the row just before the page start row. This needs
                // pageOffsetY to still be a row key after collapsing; the key always exists, even
                // when its index was lowered.
                aRowBreak.Id = rows[pageBreakYCoordinate] - 1;
                aRowBreak.ManualPageBreak = true;
                // Each manual break spans the full column range of a sheet.
                aRowBreak.Max = 16383;
                rowbreaks.Append(aRowBreak);
            }
            rowbreaks.Count = (uint)rowbreaks.ChildElements.Count;
            rowbreaks.ManualBreakCount = rowbreaks.Count;
            worksheet.Append(rowbreaks);
        }

        /// <summary>
        /// Returns the cell at the given column and row, creating the row and the cell when they
        /// are missing. Existing rows and cells are found by linear scans of the sheet data.
        /// </summary>
        private Cell InsertCellInWorksheet(string columnName, uint rowIndex, WorksheetPart worksheetPart)
        {
            SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            string cellReference = columnName + rowIndex;

            Row row;
            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new Row { RowIndex = rowIndex };
                sheetData.Append(row);
            }

            // If the cell you need already exists, return it. 
            // If there is not a cell with the specified column name, insert one.  
            if (row.Elements<Cell>().Where(c => c.CellReference.Value == columnName + rowIndex).Count() > 0)
            {
                return row.Elements<Cell>().Where(c => c.CellReference.Value == cellReference).First();
            }
            else
            {
                // Cells must be in sequential order according to CellReference.
                Cell refCell = null;
                // New cells are kept in column order by inserting before the first cell that
                // CompareColumns ranks after the new reference. When there is no such cell,
                // refCell stays null and the new cell is added at the end of the row.
                foreach (Cell cell in row.Elements<Cell>())
                {
                    if (CompareColumns(cell.CellReference.Value, cellReference) > 0)
                    {
                        refCell = cell;
                        break;
                    }
                }
                Cell newCell = new Cell() { CellReference = cellReference };
                row.InsertBefore(newCell, refCell);
                return newCell;
            }
        }

        //https://social.msdn.microsoft.com/Forums/office/en-US/542806e9-8d05-4386-a118-6917fa969dd0/cell-reference-sorting-in-c?forum=oxmlsdk
        private int CompareColumns(string cellReference1, string cellReference2)
        {
            string col1 = cellReference1;
            string col2 = cellReference2;

            //remove all digits
            col1 = Regex.Replace(col1, @"([A-Za-z]+)([0-9]+)", "$1");
            // Comparing lengths first puts "Z" before "AA". Names of equal length are then
            // compared without regard to case. For example, "AA3" against "B3" compares "AA" with
            // "B" and returns 1.
            col2 = Regex.Replace(col2, @"([A-Za-z]+)([0-9]+)", "$1");
            if (col1.Length < col2.Length) return -1;
            if (col1.Length > col2.Length) return 1;
            return string.Compare(col1, col2, true, CultureInfo.InvariantCulture);

        }
    }
}

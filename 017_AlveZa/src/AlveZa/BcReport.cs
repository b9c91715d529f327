/*
 * Turns a JSON dataset into a rendered report or into a related service response. RunMore parses
 * the JSON into BCData through BCDataConverter. It then dispatches on the requested ReportAction2
 * to PDF utilities, invoice conversions, license and layout queries, a spreadsheet export, or full
 * report execution. For execution, the BcReport constructor configures printer settings and lets
 * BCData.Initialize sort, reorder and flatten the raw DataSet into the rows list. Execute2 then
 * walks those rows and opens and closes data items in nesting order, with indentLevel as a depth
 * count that each close must match. BCData.ScratchRow is the shared store of current column values
 * that formatting, totals, export and the FieldValuesType script objects read and write.
 */
using DevExpress.Pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using s2industries.ZUGFeRD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlveZa
{
    public partial class BcReport : Report
    {
        /// <summary>
        /// Depth of currently open data items. OpenDataItem raises it and CloseDataItem2 lowers it.
        /// A close arriving at depth zero throws, so opens and closes must pair up exactly.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// Id of the top-level data item whose rows are being processed. Execute2 seeds it with the
        /// first row's item. ProcessRow replaces it with a parentless row's own item when that item
        /// differs.
        /// </summary>
        private string pendingRootId;
        /// <summary>
        /// Data item that owns the current FormatRegion. BeginRow lets an item claim it only when
        /// no item owns it, and only the owner's close in CloseDataItem2 clears it, so a nested
        /// item cannot replace an outer item's region.
        /// </summary>
        private string formatRegionItemId;
        /// <summary>
        /// Parsed dataset shared by every execution step; its ScratchRow holds the current column
        /// values.
        /// </summary>
        private BCData bcData;
        /// <summary>
        /// Set when Execute2 starts and compared on every row to abort runs that exceed five
        /// minutes.
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Builds the report around a PageRows host, then applies dataset-driven settings in a
        /// fixed order: invoice XML, layout, background, layout name, extra per-item PDF pages, and
        /// finally BCData.Initialize with this report's DataItems, Columns and
        /// DuplicateSourceColumns. Section and totals handlers are attached last, once the rows
        /// list exists.
        /// </summary>
        internal BcReport(string reportName, int version, string serialNumber, string userId, string companyName,
            BCData root,
            Stream outStream,
            string licenseList,
            string serverSerialNumber,
            int serverMaxNoOfUsers
            )
            : base(reportName, version, serialNumber, userId, companyName, new PageRows(version, root, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers))
        {
            bcData = root;
            Printer.avi.InitializeFonts();

            // Invoice XML is prepared only for the default action and only when Json is present.
            // ZugFeRDXml throws unless JsonDocumentType names the ZugFeRD type, so a Json payload
            // with another document type makes construction fail here.
            if (root.CurrReport.reportAction == ReportAction2.Default && root.CurrReport.Json != null)
            {
                PrinterSettings.ZugFeRD.Version = root.CurrReport.JsonVersion;
                PrinterSettings.ZugFeRD.Profile = root.CurrReport.JsonProfile;
                PrinterSettings.ZugFeRD.Document = root.CurrReport.ZugFeRDXml();
            }

            // ReportLayout may already have been overridden from the settings string in RunMore
            // before this constructor runs.
            PrinterSettings.auy = root.ReportLayout;
            // Null when the report row has no background column; otherwise base64-decoded bytes
            // that may hold a PDF or an image.
            var watermark = root.GetPdfBytes();
            // The visibility flag comes from the report row's default-printer column, which counts
            // as false when absent.
            SetWatermarkVisible(root.GetUseDefaultPrinter());
            if (watermark != null)
            {
                // The background is skipped when printing with the visibility flag set, and for
                // HTML and Word output; every other action installs it.
                if (root.CurrReport.reportAction != ReportAction2.Print || !IsWatermarkVisible())
                {
                    if (root.CurrReport.reportAction != ReportAction2.SaveAsHtml && root.CurrReport.reportAction != ReportAction2.SaveAsWord)
                    {
                        // FileSignatures.jr classifies the bytes: a PDF becomes a page background
                        // through PrinterSettings.aur, anything else is loaded as an image through
                        // ImageFactory.bcw.
                        if (FileSignatures.jr(watermark) == FileSignatures.ap.Pdf)
                        {
                            PrinterSettings.aur = watermark;
                        }
                        else
                        {
                            Watermark.Image.Image = (ImageBytes)ImageFactory.bcw(watermark);
                        }
                    }
                }
            }
            Definition = root.GetLayoutName();

            // Each entry has the form item id, '$', payload. ImageBytes.xz turns the payload into
            // ImageBytes, which are appended to that data item's PDF pages. An entry without '$'
            // makes parts[1] throw IndexOutOfRangeException.
            var jsonAppends = root.GetDataItemAttachments();
            if (jsonAppends != null)
            {
                foreach (string append in jsonAppends)
                {
                    string[] parts = append.Split('$');
                    GetDataItem(parts[0]).Pdf.Append(ImageBytes.xz(parts[1]));
                }
            }
            // Same entry format as the list above, but these pages are prepended to the item's PDF
            // instead of appended.
            var jsonPrepends = root.GetDataItemRemovals();
            if (jsonPrepends != null)
            {
                foreach (string prepend in jsonPrepends)
                {
                    string[] parts = prepend.Split('$');
                    GetDataItem(parts[0]).Pdf.Prepend(ImageBytes.xz(parts[1]));
                }
            }
            // Must run before Execute2 or WriteDocument: it rewrites DataSet and builds
            // bcData.rows, which every later step walks. Backend.IsEnabled decides whether
            // link-parent settings columns are copied up into parent rows.
            root.Initialize(DataItems, Columns, DuplicateSourceColumns, Backend.IsEnabled);

            // The base report raises these events around sections. CloseDataItem2 and OpenDataItem
            // keep indentLevel balanced, so they must stay paired.
            OnPreSection += CloseDataItem2;
            OnPostSection += OpenDataItem;
            OnTotals += ApplyTotals;
        }

        /// <summary>
        /// Guards the process-wide drawing-engine switch that server-side PDF printing in RunMore
        /// performs.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Maps save actions to output formats. Any action without a case, including Default, Print
        /// and Preview, renders as PDF. For example, SaveAsWord gives OutputFormat.Word, while
        /// PrintPdfOnServer falls to the default and gives OutputFormat.PDF.
        /// </summary>
        private static OutputFormat ToReportType(ReportAction2 reportAction)
        {
            switch (reportAction)
            {
                case ReportAction2.SaveAsExcel:
                    return OutputFormat.Excel;
                case ReportAction2.SaveAsHtml:
                    return OutputFormat.Html;
                case ReportAction2.SaveAsWord:
                    return OutputFormat.Word;
                case ReportAction2.SaveAsExcelDataset:
                    return OutputFormat.ExcelDataset;
                case ReportAction2.PrintOnServer:
                    return OutputFormat.PrintOnServer;
                default:
                    return OutputFormat.PDF;
            }
        }

        #region Overrides
        /// <summary>
        /// Outside a custom format region, numbers are written with the separators CurrReport
        /// derives in GetNumberFormat. Inside a region the base report's formatting applies.
        /// </summary>
        internal override string FormatDecimal(decimal value)
        {
            if (!UsesCustomRegion())
            {
                return bcData.CurrReport.FormatDecimal(value);
            }
            return base.FormatDecimal(value);
        }

        /// <summary>
        /// Same split as the overload above; a null format lets FormatDecimalWith fall back to its
        /// default StringTable.gp format.
        /// </summary>
        internal override string FormatDecimal(decimal value, string format)
        {
            if (!UsesCustomRegion())
            {
                return bcData.CurrReport.FormatDecimalWith(value, format);
            }
            return base.FormatDecimal(value, format);
        }
        #endregion

        #region Functions
        /// <summary>
        /// Extracts the sort field list from a data item's FilterText. It finds the first
        /// StringTable.gp marker ignoring case, starts eight characters after the match, and ends
        /// before the first of two terminators, trimming spaces and line breaks in front of it. It
        /// returns (null, true) when the marker is absent. Otherwise the flag is true unless
        /// FilterText contains another StringTable.gp string, and SortSiblingRows hands the flag to
        /// RowComparer.
        /// </summary>
        internal static (FieldList, bool) ParseRegionFields(DataItem dataItem)
        {
            var filterText = dataItem.FilterText;
            int index = filterText.IndexOf(StringTable.gp(1812798479), 0, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                index += 8;
                // The second terminator is searched only when the first is missing, so the first
                // one wins even if the second appears earlier in the text.
                int termIndex = filterText.IndexOf(StringTable.gp(1812798520), index, filterText.Length - index, StringComparison.OrdinalIgnoreCase);
                if (termIndex == -1)
                {
                    termIndex = filterText.IndexOf(StringTable.gp(1812798507), index, filterText.Length - index, StringComparison.OrdinalIgnoreCase);
                }
                if (termIndex != -1)
                {
                    // Walks termIndex back over blanks and line breaks so the extracted list does
                    // not end in whitespace.
                    while (filterText[termIndex - 1] == ' ' || filterText[termIndex - 1] == '\r' || filterText[termIndex - 1] == '\n')
                    {
                        termIndex--;
                    }
                }

                // With no terminator, the list runs up to the last occurrence of another
                // StringTable.gp string. Otherwise it stops one character before the trimmed
                // terminator position.
                var fieldList = new FieldList(filterText.Substring(index, (termIndex == -1 ? filterText.LastIndexOf(StringTable.gp(1812798550)) : termIndex - 1) - index), true, '\0');
                return (fieldList, !filterText.Contains(StringTable.gp(1812798558)));
            }
            return (null, true);
        }

        /// <summary>
        /// Closes one data item level. It lowers indentLevel, lets the base report close the item
        /// and flush its pending page, releases the format region if this item owned it, and drops
        /// the item's pending prepend and append pages so they cannot reach a later record. It is
        /// subscribed to OnPreSection and is also called directly from ProcessRow,
        /// CloseChildrenUntil and ProcessChildren.
        /// </summary>
        private void CloseDataItem2(string key)
        {
            if (indentLevel == 0)
            {
                // A close with no open level left means opens and closes are out of step, and the
                // run is aborted.
                throw new Exception("PostSection LEVEL MISSED");
            }
            else
            {
                // The indent is taken after the decrement, so a close lines up with the open that
                // produced it.
                Trace(new string(' ', --indentLevel) + "▲" + key);
                CloseDataItem(key);
                FlushPendingPage(key);

                // Only the owning item resets the region, so closing a nested item leaves an outer
                // item's region in force.
                if (formatRegionItemId == key)
                {
                    formatRegionItemId = null;
                    FormatRegion = null;
                }

                // BeginRow set these pages for this item's records; clearing them here means the
                // next open of the item starts with none.
                var dataItemPdf = DataItems[key].Pdf;
                dataItemPdf.PendingPrependImage = null;
                dataItemPdf.PendingAppendImage = null;
            }
        }

        private static void Trace(string t)
        {
        }

        /// <summary>
        /// Opens one data item level and starts its record. When StartDataItemRecord returns false,
        /// or the record raises Break, TrackNextRow counts the rest of that item's subtree into
        /// skipCount so Execute2 passes over those rows. indentLevel is raised before the start, so
        /// it stays raised even if the start throws. Any other ReportException is rethrown.
        /// </summary>
        private void OpenDataItem(string key)
        {
            Trace(new string(' ', indentLevel++) + "▼" + key);
            try
            {
                if (!StartDataItemRecord(key))
                {
                    bcData.TrackNextRow(DataItems[key]);
                }
            }
            catch (ReportException ne)
            {
                if (ne.Error == LoopAction.Break)
                {
                    bcData.TrackNextRow(DataItems[key]);
                }
                else throw ne;
            }
        }

        /// <summary>
        /// Follows the LinkedDataItem chain of siblings placed after key. Each sibling gets an
        /// empty open-and-close pair until toDataItemId or the end of the chain is reached, and
        /// passing null closes every following sibling. Example: with siblings B, C, D, calling it
        /// for B with D as the stop opens and closes only C.
        /// </summary>
        private void CloseChildrenUntil(string key, string toDataItemId, DataItem parent)
        {
            for (DataItem c = DataItems[key].LinkedDataItem; c != null && c.DataItemId != toDataItemId; c = c.LinkedDataItem)
            {
                OpenDataItem(c.DataItemId);
                CloseDataItem2(c.DataItemId);
            }
        }

        /// <summary>
        /// Moves the open/close state from the current row's item to the next row's item. With no
        /// next row, everything still open is closed. Otherwise the current item is closed unless
        /// the next item is its child, ancestors are closed up to the common level, and the next
        /// item is opened unless it is an already open ancestor.
        /// </summary>
        private void ProcessRow(BCData.Row row)
        {
            DataItem dataItem = GetDataItem(row.DataItemId).Parent;
            if (row.nextDataItemId != null)
            {
                // The next row is a new record of the parent. The current item and its following
                // siblings close, and the parent stays open and is not reopened below.
                if (dataItem?.DataItemId == row.nextDataItemId)
                {
                    CloseDataItem2(row.DataItemId);
                    CloseChildrenUntil(row.DataItemId, row.nextDataItemId, dataItem);
                }
                else if (row.DataItemId != GetDataItem(row.nextDataItemId).Parent?.DataItemId)
                {
                    CloseDataItem2(row.DataItemId);
                    CloseChildrenUntil(row.DataItemId, row.nextDataItemId, dataItem);
                    for (; dataItem != null
                        && dataItem.DataItemId != row.nextDataItemId
                        && GetDataItem(row.nextDataItemId).Parent != dataItem;
                        dataItem = dataItem.Parent)
                    {
                        CloseDataItem2(dataItem.DataItemId);
                        CloseChildrenUntil(dataItem.DataItemId, row.nextDataItemId, dataItem);
                    }
                }
                // The next item is opened unless dataItem ended on it, which happens when the next
                // row belongs to the parent or to an ancestor reached while climbing.
                if (dataItem == null || dataItem.DataItemId != row.nextDataItemId)
                {
                    OpenDataItem(row.nextDataItemId);
                    // dataItem is null only for a top-level row; pendingRootId then switches to
                    // that row's own item.
                    if (dataItem == null && row.DataItemId != pendingRootId)
                    {
                        pendingRootId = row.DataItemId;
                    }
                }
            }
            else
            {
                // End of data: every open level is closed bottom up. Following siblings that never
                // received a row each get their empty open-and-close pair on the way.
                CloseDataItem2(row.DataItemId);
                CloseChildrenUntil(row.DataItemId, null, dataItem);
                for (; dataItem != null; dataItem = dataItem.Parent)
                {
                    CloseDataItem2(dataItem.DataItemId);
                    CloseChildrenUntil(dataItem.DataItemId, null, dataItem.Parent);
                }
            }
        }

        /// <summary>
        /// Gives each direct child listed in ColumnLabels an empty open-and-close pair, so children
        /// without rows of their own are still opened and closed once for this parent record.
        /// </summary>
        private void ProcessChildren(DataItem row)
        {
            foreach (string childDataItem in row.ColumnLabels)
            {
                OpenDataItem(childDataItem);
                CloseDataItem2(childDataItem);
            }
        }

        /// <summary>
        /// Prints one record. It applies any page break the row asked for, prepares the item,
        /// captures a format region, shifts the item's pending PDF pages, and prints; afterwards it
        /// hands children without an upcoming row to ProcessChildren.
        /// </summary>
        private void BeginRow(BCData.Row row)
        {
            Trace(new string(' ', indentLevel) + "▼" + row.DataItemId);
            // NewPageWithoutTransportTotals takes precedence when AddRow set both flags on the
            // same row.
            if (row.NewPageWithoutTransportTotals)
            {
                NewPageWithoutTransportTotals();
            }
            else if (row.NewPage)
            {
                NewPage();
            }
            PrepareDataItem(row.DataItemId);
            try
            {
                // A region is claimed only when none is active or this item already owns it. The
                // region text is read from the column named by the item id plus a StringTable.gp
                // suffix and must be a string.
                if (formatRegionItemId == null || formatRegionItemId == row.DataItemId)
                {
                    if (row.Columns.TryGetValue(row.DataItemId + StringTable.gp(1812799241), out var obj1)
                        && obj1 is string)
                    {
                        formatRegionItemId = row.DataItemId;
                        FormatRegion = obj1 as string;
                    }
                }
                // The append page from the previous record becomes this record's prepend page, and
                // a fresh append page may be loaded below. Example: record 1 carries page P1 and
                // record 2 carries none. While record 1 prints, the pending prepend is empty and
                // the pending append is P1; while record 2 prints, P1 is the pending prepend and
                // the pending append is empty.
                var dataItemPdf = DataItems[row.DataItemId].Pdf;
                dataItemPdf.PendingPrependImage = dataItemPdf.PendingAppendImage;
                dataItemPdf.PendingAppendImage = null;
                // The column holds base64 PDF data and is removed after reading, so this row does
                // not load it again. An empty or non-string value leaves the append page cleared
                // without loading anything.
                if (row.Columns.TryGetValue(row.DataItemId + StringTable.gp(1812799293), out var JSONScale))
                {
                    if (!string.IsNullOrEmpty(JSONScale as string))
                    {
                        byte[] scaleBinary = Convert.FromBase64String(JSONScale as string);
                        dataItemPdf.PendingAppendImage = new ImageBytes(FileSignatures.ap.Pdf, scaleBinary);
                    }
                    row.Columns.Remove(row.DataItemId + StringTable.gp(1812799293));
                }

                PrintDataItem(row.DataItemId);
            }
            catch (ReportException ne)
            {
                switch (ne.Error)
                {
                    case LoopAction.Skip:
                        EndDataItemGroup(row.DataItemId);
                        break;
                    case LoopAction.Quit:
                        throw ne;
                    case LoopAction.Break:
                        bcData.TrackNextRow(DataItems[row.DataItemId]);
                        break;
                }
            }
            var dataItem = GetDataItem(row.DataItemId);

            // Children are left alone only when the next row is one of this item's direct
            // children, because ProcessRow then opens that child with real data. A following
            // record of the same item always runs ProcessChildren.
            if (row.nextDataItemId != row.DataItemId)
            {
                if (!dataItem.ColumnLabels.Contains(row.nextDataItemId))
                {
                    ProcessChildren(dataItem);
                }
            }
            else
            {
                ProcessChildren(dataItem);
            }
        }

        /// <summary>
        /// Sets ShowOutput from a dataset value or label converted to bool. When the key is found
        /// nowhere, ShowOutput keeps its previous value.
        /// </summary>
        private void EvaluateLabel(string key)
        {
            object value = bcData.GetValue(key, out bool found, Language, Labels);
            if (found)
            {
                ShowOutput = Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Evaluates the visibility value for an item's totals. When that leaves output on and a
        /// cause is recorded, a second key can override it; that key is built with string.Format
        /// from the item, the postfix and TotalsCausedBy. A TotalsCausedBy of zero skips the second
        /// check.
        /// </summary>
        private void BeginTotals(string key, string colPostfix)
        {
            EvaluateLabel(key + StringTable.gp(1812795451) + colPostfix + StringTable.gp(1812799313));
            var causedBy = GetDataItem(key).TotalsCausedBy;
            if (ShowOutput && causedBy != 0)
            {
                EvaluateLabel(string.Format(StringTable.gp(1812799326), key, colPostfix, causedBy));
            }
        }

        /// <summary>
        /// Same two-step visibility check as BeginTotals, with the group-totals keys.
        /// </summary>
        private void BeginGroupTotals(string key, string colPostfix)
        {
            EvaluateLabel(key + StringTable.gp(1812795451) + colPostfix + StringTable.gp(1812799344));
            var causedBy = GetDataItem(key).TotalsCausedBy;
            if (ShowOutput && causedBy != 0)
            {
                EvaluateLabel(string.Format(StringTable.gp(1812799356), key, colPostfix, causedBy));
            }
        }

        /// <summary>
        /// OnTotals handler. For one postfix, each total column's current decimal value is added to
        /// the running total at index i. For another, the restored total is written back into
        /// ScratchRow and copied to the duplicate columns of that source. Any other postfix does
        /// nothing. The index is the position in ColumnNames, so accumulation and restore rely on
        /// the same column order.
        /// </summary>
        private void ApplyTotals(string key, string colPostfix, int causedBy)
        {
            var dataItem = GetDataItem(key);
            if (dataItem.ColumnNames != null)
            {
                var totals = dataItem.ColumnNames;
                for (int i = 0; i < totals.Length; i++)
                {
                    if (colPostfix == StringTable.gp(1812799125))
                    {
                        AddTotal(key, i, bcData.GetDecimalValue(totals[i]));
                        continue;
                    }
                    if (colPostfix != StringTable.gp(1812799107))
                    {
                        continue;
                    }
                    bcData.SetDecimalColumn(totals[i], RestoreTotal(key, i, causedBy));
                    // Only names without '$' are looked up as duplicate sources. Each duplicate
                    // receives the value just written, read back through GetDecimalValue.
                    if (!totals[i].Contains('$') && DuplicateSourceColumns.TryGetValue(totals[i], out var list))
                    {
                        var val = bcData.GetDecimalValue(totals[i]);
                        foreach (var s in list)
                        {
                            bcData.SetDecimalColumn(s, val);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a (column, caption) pair for each column that ScratchRow holds under the item's
        /// value key. The caption comes from the item's caption key and falls back to the column
        /// name. A prefix, such as a child item's caption, is joined in front with a StringTable.gp
        /// separator. It tests the same keys as CollectFieldValues, so the caption list and the
        /// value list stay aligned.
        /// </summary>
        private void CollectFieldCaptions(List<KeyValuePair<string, string>> outputVars, string dataItemId, string prefix, List<string> cols)
        {
            foreach (var col in cols)
            {
                bcData.ScratchRow.GetValue(dataItemId + StringTable.gp(1812795451) + col, bcData.CurrReport, out var found);
                if (found)
                {
                    var caption = (string)bcData.ScratchRow.GetValue(dataItemId + StringTable.gp(1812799117) + col, bcData.CurrReport, out found);
                    if (!found)
                    {
                        caption = col;
                    }
                    if (prefix != null)
                    {
                        caption = prefix + StringTable.gp(1812819748) + caption;
                    }
                    outputVars.Add(new KeyValuePair<string, string>(col, caption));
                }
            }
        }

        /// <summary>
        /// Adds the value of each column present in ScratchRow. Columns whose option equals the
        /// kind that GetValue parses as a time are copied raw, so the sheet gets the stored string
        /// rather than a DateTime on today's date. All other columns go through GetValue, which
        /// turns dates into DateTime and images into image objects.
        /// </summary>
        private void CollectFieldValues(List<object> data, string key, List<string> cols)
        {
            foreach (var col in cols)
            {
                if (bcData.ScratchRow.Columns.TryGetValue(key + StringTable.gp(1812795451) + col + StringTable.gp(1812795409), out var option) && option as string == StringTable.gp(1812795556))
                {
                    if (bcData.ScratchRow.Columns.TryGetValue(key + StringTable.gp(1812795451) + col, out var columnValue))
                    {
                        data.Add(columnValue);
                    }
                }
                else
                {
                    var columnValue = bcData.ScratchRow.GetValue(key + StringTable.gp(1812795451) + col, bcData.CurrReport, out var found);
                    if (found)
                    {
                        data.Add(columnValue);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no override is stored, so callers can fall back with ??.
        /// </summary>
        private string GetCaptionOverride(string dataItemId)
        {
            var caption = (string)bcData.ScratchRow.GetValue(dataItemId + StringTable.gp(1812799143), bcData.CurrReport, out var found);
            if (!found)
            {
                return null;
            }
            return caption;
        }

        /// <summary>
        /// Appends the item's columns to one flat row, then does the same recursively for each yz
        /// entry whose Subject is this item. Captions are collected only when withCaptions is true,
        /// each prefixed with the item's caption override or its id. The item needs an entry in
        /// Sections, because a missing entry leaves cols null and the foreach loops in the
        /// collectors then throw.
        /// </summary>
        private void WriteDataItemTree(SheetBuilder sheetBuilder, List<object> data, List<KeyValuePair<string, string>> captions, string dataItemId, bool withCaptions)
        {
            sheetBuilder.Sections.TryGetValue(dataItemId, out List<string> cols);
            if (withCaptions)
            {
                CollectFieldCaptions(captions, dataItemId, GetCaptionOverride(dataItemId) ?? dataItemId, cols);
            }
            CollectFieldValues(data, dataItemId, cols);
            foreach (DocumentInfo child in yz.FindAll(d => d.Subject == dataItemId))
            {
                WriteDataItemTree(sheetBuilder, data, captions, child.Title, withCaptions);
            }
        }

        /// <summary>
        /// Exports the dataset as spreadsheet rows instead of a rendered layout. Entries of yz are
        /// first grouped under the data item or parent entry named by their Subject. Each dataset
        /// row is then written to a sheet per data item, with its child entries' columns appended
        /// to the same row. Finally, each entry without a Subject that has a Sections entry gets a
        /// sheet with one header row and one value row.
        /// </summary>
        private void WriteDocument(Stream outStream, License license, string error)
        {
            var sheetBuilder = new SheetBuilder(outStream, null);
            sheetBuilder.Initialize(Caption, UserId, PrinterSettings.avr, PrinterSettings.auo, GetCurrentReportId(), DataItems, license, error);
            sheetBuilder.AddAll(bcData.Attachments);

            // Keys are data item ids or parent entry titles. An entry whose Subject matches
            // neither a data item nor any entry's Title is left out of the export.
            var childDocuments = new Dictionary<string, List<DocumentInfo>>();
            foreach (DocumentInfo document in yz)
            {
                if (document.Subject != null)
                {
                    if (DataItems.TryGetValue(document.Subject, out DataItem dataItem))
                    {
                        if (!childDocuments.TryGetValue(dataItem.DataItemId, out var list))
                        {
                            list = new List<DocumentInfo>();
                            childDocuments.Add(dataItem.DataItemId, list);
                        }
                        list.Add(document);
                    }
                    else
                    {
                        // When Subject is not a data item id, it is resolved as another entry's
                        // Title; if titles repeat, FirstOrDefault takes the first match.
                        DocumentInfo parent = yz.FirstOrDefault(d => d.Title == document.Subject);
                        if (parent != null)
                        {
                            if (!childDocuments.TryGetValue(parent.Title, out var list))
                            {
                                list = new List<DocumentInfo>();
                                childDocuments.Add(parent.Title, list);
                            }
                            list.Add(document);
                        }
                    }
                }
            }

            var exporters = new Dictionary<string, WorksheetExporter>();
            // A sheet is created the first time a data item's row appears. Captions are gathered
            // only for that row, so the header mappings come from the first record of each item.
            foreach (BCData.Row row in bcData.EnumerateRows())
            {
                var data = new List<object>();
                var captions = new List<KeyValuePair<string, string>>();
                bool isNewSheet = false;
                if (!exporters.TryGetValue(row.DataItemId, out var exporter))
                {
                    exporter = sheetBuilder.CreateSheet(row.DataItemId, GetCaptionOverride(row.DataItemId));
                    exporters.Add(row.DataItemId, exporter);
                    isNewSheet = true;
                }
                // Sections is tested on every row; a null value aborts the export with an
                // exception.
                if (sheetBuilder.Sections == null)
                {
                    throw new Exception(StringTable.gp(1812799188));
                }
                if (sheetBuilder.Sections.TryGetValue(row.DataItemId, out var cols))
                {
                    if (isNewSheet)
                    {
                        CollectFieldCaptions(captions, row.DataItemId, null, cols);
                    }
                    CollectFieldValues(data, row.DataItemId, cols);
                }
                if (DataItems.TryGetValue(row.DataItemId, out DataItem rowDataItem))
                {
                    if (childDocuments.TryGetValue(row.DataItemId, out var children))
                    {
                        foreach (DocumentInfo child in children)
                        {
                            WriteDataItemTree(sheetBuilder, data, captions, child.Title, isNewSheet);
                        }
                    }
                    // TextValues names are used as full column keys, not prefixed with the item
                    // id. Their captions are the name behind a StringTable.gp prefix.
                    foreach (string name in rowDataItem.TextValues)
                    {
                        var value = bcData.ScratchRow.GetValue(name, bcData.CurrReport, out bool found);
                        if (found)
                        {
                            if (isNewSheet)
                            {
                                captions.Add(new KeyValuePair<string, string>(name, StringTable.gp(1812799206) + name));
                            }
                            data.Add(value);
                        }
                    }
                }
                // Rows that yielded no values are not written. On a new sheet, the header mappings
                // are registered and NextRow is called before the first data row.
                if (data.Count != 0)
                {
                    if (isNewSheet)
                    {
                        foreach (var caption in captions)
                        {
                            exporter.RegisterMapping(caption.Key, caption.Value);
                        }
                        exporter.NextRow();
                    }
                    // All cells of the row share one format: the item's format column, extended
                    // with a separator and the item's format-extension column when both exist.
                    // Without a format column the extension is ignored.
                    string format = bcData.ScratchRow.GetValue(row.DataItemId + StringTable.gp(1812798992), bcData.CurrReport, out bool formatFound) as string;
                    if (format != null)
                    {
                        string formatExtension = bcData.ScratchRow.GetValue(row.DataItemId + StringTable.gp(1812798977), bcData.CurrReport, out formatFound) as string;
                        if (formatExtension != null)
                        {
                            format = format + StringTable.gp(1812799031) + formatExtension;
                        }
                    }
                    foreach (object value in data)
                    {
                        exporter.WriteCell(value, format);
                    }
                    exporter.NextRow();
                }
            }

            // Standalone entries read captions and values directly, without the raw-time special
            // case of CollectFieldValues. Each child entry's columns are then appended with its
            // caption override or title as prefix.
            foreach (DocumentInfo document in yz)
            {
                if (document.Subject == null && sheetBuilder.Sections.TryGetValue(document.Title, out var cols))
                {
                    var captions = new List<KeyValuePair<string, string>>();
                    var data = new List<object>();
                    var exporter = sheetBuilder.CreateSheet(document.Title, GetCaptionOverride(document.Title));
                    foreach (string col in cols)
                    {
                        var value = bcData.ScratchRow.GetValue(document.Title + StringTable.gp(1812795451) + col, bcData.CurrReport, out bool found);
                        if (found)
                        {
                            var caption = (string)bcData.ScratchRow.GetValue(document.Title + StringTable.gp(1812799117) + col, bcData.CurrReport, out found);
                            if (!found)
                            {
                                caption = col;
                            }
                            captions.Add(new KeyValuePair<string, string>(col, caption));
                            data.Add(value);
                        }
                    }
                    if (childDocuments.TryGetValue(document.Title, out var children))
                    {
                        foreach (DocumentInfo child in children)
                        {
                            sheetBuilder.Sections.TryGetValue(child.Title, out var childCols);
                            CollectFieldCaptions(captions, child.Title, GetCaptionOverride(child.Title) ?? child.Title, childCols);
                            CollectFieldValues(data, child.Title, childCols);
                        }
                    }
                    if (data.Count != 0)
                    {
                        foreach (var caption in captions)
                        {
                            exporter.RegisterMapping(caption.Key, caption.Value);
                        }
                        exporter.NextRow();
                        foreach (object value in data)
                        {
                            exporter.WriteCell(value, null);
                        }
                        exporter.NextRow();
                    }
                }
            }
            // Runs once, after every sheet has been filled.
            sheetBuilder.Finish(0);
        }

        /// <summary>
        /// Runs the report over bcData.rows. It first marks as resolved each yz entry whose Subject
        /// chain ends in an entry without a Subject, copies the report row's columns for resolved
        /// items into ScratchRow, and calls Pre. It then opens the first row's item and, row by
        /// row, prints each record or uses up one pending skip and moves the nesting to the next
        /// row's item. Post runs whether or not the dataset had rows.
        /// </summary>
        internal void Execute2()
        {
            startTime = DateTime.Now;
            foreach (DocumentInfo entry in yz)
            {
                // An entry with an empty Subject is resolved at once. Otherwise the loop follows
                // Subject to the entry with that Title, and resolved ends true only when the last
                // entry reached has a null Subject. Example: with A (no Subject), B (Subject A)
                // and C (Subject B), C's walk visits B then A and ends resolved. A Subject naming
                // no existing Title leaves the entry unresolved.
                bool resolved = string.IsNullOrEmpty(entry.Subject);
                DocumentInfo parent = entry.Subject == null ? null : yz.FirstOrDefault(d => d.Title == entry.Subject);
                while (parent != null && parent != entry)
                {
                    resolved = parent.Subject == null;
                    parent = parent.Subject == null ? null : yz.FirstOrDefault(d => d.Title == parent.Subject);
                }
                if (resolved)
                {
                    bcData.ResolvedItems.Add(entry.Title);
                }
            }
            // Must follow the resolution loop, because only columns whose part before the first
            // '$' is a resolved item are copied into ScratchRow.
            bcData.PrepareScratchColumns();
            Pre();
            if (!bcData.HasNoRows())
            {
                // DataSet is non-empty but Initialize added no rows, meaning no row named a known
                // data item. The run is aborted because GetFirstItemId needs rows[0].
                if (bcData.rows.Count == 0)
                {
                    throw new Exception(StringTable.gp(1812799008));
                }
                // Rounding and year-shortening flags are copied from the printer before any value
                // is formatted.
                bcData.RoundDecimals = Printer.awy;
                bcData.UseDateFormat = Printer.awz;
                // The first item is opened before the loop because ProcessRow only opens the item
                // of the row after the current one.
                OpenDataItem(bcData.GetFirstItemId());
                pendingRootId = bcData.GetFirstItemId();
                foreach (BCData.Row row in bcData.EnumerateRows())
                {
                    // Wall-clock limit: the run is aborted at the first row reached more than five
                    // minutes after startTime.
                    if (DateTime.Now - startTime > TimeSpan.FromMinutes(5d))
                    {
                        throw new Exception(StringTable.gp(1812791710));
                    }
                    // While skipCount is positive, the row is not printed but counts the skip
                    // down. ProcessRow still runs for it, so the open/close nesting follows every
                    // row, skipped or not.
                    if (bcData.skipCount == 0)
                    {
                        BeginRow(row);
                    }
                    else
                    {
                        bcData.skipCount--;
                    }
                    // Consecutive rows of the same item stay inside the open item; only a change
                    // of item moves the nesting.
                    if (row.nextDataItemId != row.DataItemId)
                    {
                        ProcessRow(row);
                    }
                }
            }
            Post();
        }

        public static void KeepAlive()
        {
        }

        public static void Warmup()
        {
        }
        #endregion

        /// <summary>
        /// Wrapper over RunMore that returns only the output length and drops the page count.
        /// </summary>
        public static long Run(string jsonDataset, Stream outStream, string licenseList, string tempPath, string endpoint, string instance, string settings, string requestId, string failover, out JObject requestContent,
          string serverSerialNumber = null, int serverMaxNoOfUsers = 0)
        {
            return RunMore(jsonDataset, outStream, licenseList, tempPath, endpoint, instance, settings, requestId, failover, out requestContent, serverSerialNumber, serverMaxNoOfUsers).Item1;
        }

        /// <summary>
        /// Handles one request end to end. It parses the dataset, applies the layout type from
        /// settings, logs the request, then dispatches on CurrReport's action; each branch writes
        /// its result to outStream and logs a summary. A Quit ReportException returns (0, 0), any
        /// other ReportException returns the length written so far, and any other exception is
        /// logged and rethrown. requestContent is the first log object, filled before dispatch.
        /// </summary>
        public static (long, int) RunMore(string jsonDataset, Stream outStream, string licenseList, string tempPath, string endpoint, string instance, string settings, string requestId, string failover, out JObject requestContent,
          string serverSerialNumber = null, int serverMaxNoOfUsers = 0)
        {
            DateTime started = DateTime.Now;
            JObject ret = new JObject();
            int pages = 0;
            requestContent = ret;
            try
            {
                RenderEnvironment.Instance.TempPath = tempPath;
                BCData recordValues = BCData.ParseBCData(jsonDataset);
                if (settings != null)
                {
                    // The layout type is found by a text search on the settings string with spaces
                    // removed and lowercased, not by parsing JSON. Example: settings holding
                    // "LayoutType" : "Image" become "layouttype":"image" and set ReportLayout to
                    // Image. If both values occur, the later Image check wins.
                    if (settings.Replace(" ", string.Empty).ToLower().Contains("\"layouttype\":\"pdf\""))
                    {
                        recordValues.ReportLayout = "PDF";
                    }
                    if (settings.Replace(" ", string.Empty).ToLower().Contains("\"layouttype\":\"image\""))
                    {
                        recordValues.ReportLayout = "Image";
                    }
                }

                // The first log object records request, license, environment and report identity.
                // requestContent keeps referring to it after ret is replaced below.
                ret[StringTable.gp(1812791605)] = requestId;
                ret[StringTable.gp(1812791589)] = endpoint;
                ret[StringTable.gp(1812791638)] = instance;
                ret[StringTable.gp(1812791623)] = failover;
                ret[StringTable.gp(1812819001)] = AssemblyInfo.ParseFullNameSecond().ToString();
                if (recordValues.CurrReport.License != null)
                {
                    ret[StringTable.gp(1812791664)] = recordValues.CurrReport.License.BcTenantId;
                    ret[StringTable.gp(1812791649)] = recordValues.CurrReport.License.AadTenantId;
                    ret[StringTable.gp(1812791661)] = recordValues.CurrReport.License.AadTenantDomain;
                    ret[StringTable.gp(1812791453)] = JArray.Parse(JsonConvert.SerializeObject(recordValues.CurrReport.License.Skus));
                }
                ret[StringTable.gp(1812791434)] = recordValues.GetEnvironmentName();
                ret[StringTable.gp(1812791484)] = recordValues.GetIsProduction() ? 1 : 0;
                ret[StringTable.gp(1812791505)] = recordValues.GetCompanyName();
                ret[StringTable.gp(1812791491)] = recordValues.CurrReport.UserId;
                ret[StringTable.gp(1812791496)] = recordValues.CurrReport.No;
                ret[StringTable.gp(1812791545)] = recordValues.CurrReport.Name;
                // The dataset's length and a ten-character hash prefix are logged instead of its
                // content.
                ret[StringTable.gp(1812791528)] = jsonDataset.Length;
                ret[StringTable.gp(1812791326)] = ComputeShortHash(ref jsonDataset);
                ret[StringTable.gp(1812791308)] = settings;
                ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;

                if (!string.IsNullOrEmpty(recordValues.CurrReport.AppVersion))
                {
                    ret[StringTable.gp(1812791336)] = recordValues.CurrReport.AppVersion;
                }
                if (!string.IsNullOrEmpty(recordValues.CurrReport.BCVersion))
                {
                    ret[StringTable.gp(1812791391)] = recordValues.CurrReport.BCVersion;
                }
                LogRequest(ret);
                // These two actions work on a finished PDF passed in the top-level Pdf field and
                // never build a report.
                if (recordValues.CurrReport.reportAction == ReportAction2.EncodePdf || recordValues.CurrReport.reportAction == ReportAction2.PrintPdfOnServer)
                {
                    if (string.IsNullOrEmpty(recordValues.Pdf))
                    {
                        throw new Exception("Missing Pdf parameter in JSON dataset");
                    }
                    PageRows streamer = new PageRows(recordValues.GetLanguage(), recordValues, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                    byte[] contents = Convert.FromBase64String(recordValues.Pdf);
                    // RequestLicense returning null means no license. An unlicensed request goes
                    // through EncodePdf even when it asked to print, and EncodePdf receives the
                    // unlicensed flag.
                    bool unlicensed = streamer.RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out string error) == null;
                    using (var inputStream = new MemoryStream(contents))
                    {
                        // A licensed print request copies the input unchanged; EncodePdf is used
                        // for encode requests and for every unlicensed request.
                        if (recordValues.CurrReport.reportAction == ReportAction2.EncodePdf || unlicensed)
                        {
                            EncodePdf(outStream, inputStream, recordValues.CurrReport.PrinterName, JsonConvert.SerializeObject(recordValues.CurrReport.LocalPrinterSettings), unlicensed);
                        }
                        else
                        {
                            inputStream.CopyTo(outStream);
                        }
                        // After printing, the PDF in outStream is replaced by a JSON success flag,
                        // so a server-print caller receives only that result, not the document.
                        if (recordValues.CurrReport.reportAction == ReportAction2.PrintPdfOnServer)
                        {
                            bool success;
                            PdfPrinterSettings printerSettings = new PdfPrinterSettings();
                            printerSettings.Settings.PrinterName = recordValues.CurrReport.PrinterName;
                            // An invalid printer name skips printing, and the result reports
                            // false.
                            if (printerSettings.Settings.IsValid)
                            {
                                success = true;
                                var document = new PdfDocumentProcessor();
                                document.LoadDocument(outStream);
                                pages = document.Document.Pages.Count + 1;
                                document.Document.Title = recordValues.CurrReport.Caption;
                                // The drawing engine is a global setting. Switching it, printing
                                // and switching back all happen under lockObject, so concurrent
                                // requests do not interleave these steps.
                                lock (lockObject)
                                {
                                    DevExpress.Drawing.Settings.DrawingEngine = DevExpress.Drawing.DrawingEngine.GdiPlus;
                                    document.Print(printerSettings);
                                    DevExpress.Drawing.Settings.DrawingEngine = DevExpress.Drawing.DrawingEngine.Skia;
                                }
                                document.CloseDocument();
                            }
                            else
                            {
                                success = false;
                            }
                            outStream.SetLength(0);
                            string responseString = JsonConvert.SerializeObject(new ServerPrinterHolder<bool>(success));
                            byte[] response = Encoding.UTF8.GetBytes(responseString);
                            outStream.Write(response, 0, response.Length);
                        }
                    }
                    // A new summary replaces ret, so the closing log holds only id, output size,
                    // status, duration and action.
                    ret = new JObject
                    {
                        [StringTable.gp(1812791605)] = requestId,
                        [StringTable.gp(1812792222)] = outStream.Length,
                        [StringTable.gp(1812792243)] = StringTable.gp(1812792224),
                        [StringTable.gp(1812792238)] = (DateTime.Now - started).TotalMilliseconds,
                        [StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction
                    };
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.LicenseCheck)
                {
                    // The response serializes whether a license was found, the error text, and the
                    // license itself.
                    License result = new PageRows(recordValues.GetLanguage(), recordValues, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers).RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out string error);
                    string responseString = JsonConvert.SerializeObject(new ba<bool, string, License>(result != null, error, result));
                    byte[] response = Encoding.UTF8.GetBytes(responseString);
                    outStream.Write(response, 0, response.Length);
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.GetLayout)
                {
                    // Returns the layout name wrapped in a JSON value holder.
                    string jstring2 = JsonConvert.SerializeObject(new ValueHolder<string>(recordValues.GetLayoutName()));
                    byte[] layout = Encoding.UTF8.GetBytes(jstring2);
                    outStream.Write(layout, 0, layout.Length);
                    ret = new JObject
                    {
                        [StringTable.gp(1812791605)] = requestId,
                        [StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction
                    };
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.IsServerPrinter)
                {
                    // Only reports whether the named printer is valid on this server; nothing is
                    // printed.
                    string jstring2 = JsonConvert.SerializeObject(new ServerPrinterHolder<bool>(PrinterHelper.IsPrinterValid(recordValues.CurrReport.PrinterName)));
                    byte[] layout = Encoding.UTF8.GetBytes(jstring2);
                    outStream.Write(layout, 0, layout.Length);
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.Json2Xml)
                {
                    // Converts CurrReport.Json into CII invoice XML and returns it in a JSON
                    // holder.
                    string jstring2 = JsonConvert.SerializeObject(new XmlHolder<string>(recordValues.CurrReport.ZugFeRDXml()));
                    byte[] layout = Encoding.UTF8.GetBytes(jstring2);
                    outStream.Write(layout, 0, layout.Length);
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.Pdf2Json)
                {
                    // Reads the PDF's metadata and attachments into PdfJson, with the creation
                    // date converted to UTC. Attachments whose file name equals one of the invoice
                    // XML names, ignoring case, are also parsed into Invoice. A parse failure is
                    // stored in Error instead of failing the request.
                    using (var inputStream = new MemoryStream(Convert.FromBase64String(recordValues.CurrReport.Pdf)))
                    using (var pdfProcessor = new PdfDocumentProcessor())
                    {
                        pdfProcessor.LoadDocument(inputStream, false);
                        var invoiceJson = new PdfJson();
                        invoiceJson.Author = pdfProcessor.Document.Author;
                        invoiceJson.Producer = pdfProcessor.Document.Producer;
                        invoiceJson.Subject = pdfProcessor.Document.Subject;
                        invoiceJson.Title = pdfProcessor.Document.Title;
                        if (pdfProcessor.Document.CreationDate.HasValue)
                            invoiceJson.CreationDate = pdfProcessor.Document.CreationDate.Value.UtcDateTime;

                        foreach (PdfFileAttachment attachment in pdfProcessor.Document.FileAttachments)
                        {
                            if (string.Compare(attachment.FileName, "zugferd-invoice.xml", true) == 0 || string.Compare(attachment.FileName, "factur-x.xml", true) == 0 || string.Compare(attachment.FileName, "ZUGFeRD-invoice.xml", true) == 0)
                            {
                                invoiceJson.DocumentType = PdfJson.JsonDocumentTypeEnum.ZugFeRD;
                                using (var loadStream = new MemoryStream(attachment.Data))
                                {
                                    try
                                    {
                                        var invoiceDescriptor = InvoiceDescriptor.Load(loadStream);
                                        invoiceJson.Invoice = invoiceDescriptor;
                                    }
                                    catch (Exception ex)
                                    {
                                        invoiceJson.Error = "ZugFeRD message error in: " + attachment.FileName + ": " + ex.Message;
                                    }
                                }
                            }
                            // Every attachment, invoice or not, is also returned as base64 keyed
                            // by file name; a repeated file name keeps the last one.
                            invoiceJson.Attachements[attachment.FileName] = Convert.ToBase64String(attachment.Data);
                        }
                        // Null members are omitted rather than written as null.
                        string jstring = JsonConvert.SerializeObject(invoiceJson, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                        byte[] data = Encoding.UTF8.GetBytes(jstring);
                        outStream.Write(data, 0, data.Length);
                        pdfProcessor.CloseDocument();
                    }
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.Xml2Json)
                {
                    // Any parse error, including one caused by a null Xml string, is returned in
                    // Error instead of being thrown.
                    InvoiceJson invoiceJson = new InvoiceJson();
                    try
                    {
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(recordValues.CurrReport.Xml)))
                        {
                            var invoiceDescriptor = InvoiceDescriptor.Load(stream);
                            invoiceJson.Invoice = invoiceDescriptor;
                        }
                    }
                    catch (Exception e)
                    {
                        invoiceJson.Error = "Xml parsing error: " + e.Message;
                    }
                    string jstring = JsonConvert.SerializeObject(invoiceJson, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    byte[] data = Encoding.UTF8.GetBytes(jstring);
                    outStream.Write(data, 0, data.Length);
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else if (recordValues.CurrReport.reportAction == ReportAction2.AddAttachment2Pdf)
                {
                    // Converts the input PDF to PDF/A and calls AddWatermarkToPages when no
                    // license is found. It then attaches invoice XML built from CurrReport.Json
                    // with the requested profile and version, and returns the saved PDF as base64
                    // inside a JSON holder.
                    using (var inputStream = new MemoryStream(Convert.FromBase64String(recordValues.CurrReport.Pdf)))
                    using (var outputStream = new MemoryStream())
                    {
                        Report.ConvertToPdfA(outputStream, inputStream, null);
                        using (var document = new PdfDocumentProcessor())
                        {
                            document.LoadDocument(outputStream, false);
                            if (new PageRows(recordValues.GetLanguage(), recordValues, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers).RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out string error) == null)
                            {
                                Report.AddWatermarkToPages(document);
                            }
                            string zugferdXml = recordValues.CurrReport.ZugFeRDXml();
                            ZugferdProfileHelper.ZugferdProfile profile = ZugferdProfileHelper.bcf(recordValues.CurrReport.JsonProfile);
                            PdfZugferdVersion zugferdVersion = ZugferdProfileHelper.fs(ZugferdProfileHelper.fs(recordValues.CurrReport.JsonVersion));
                            Report.AttachZugferdData(document, profile, zugferdVersion, zugferdXml);
                            pages = document.Document.Pages.Count + 1;
                            using (var savedStream = new MemoryStream())
                            {
                                document.SaveDocument(savedStream, true);
                                string jstring = JsonConvert.SerializeObject(new PdfHolder<string>(Convert.ToBase64String(savedStream.ToArray())));
                                byte[] data = Encoding.UTF8.GetBytes(jstring);
                                outStream.Write(data, 0, data.Length);
                            }
                        }
                    }
                    ret = new JObject();
                    ret[StringTable.gp(1812791605)] = requestId;
                    ret[StringTable.gp(1812791357)] = recordValues.CurrReport.ReportAction;
                    LogRequest(ret);
                }
                else
                {
                    // Full report path: the report name falls back to Caption when Name is null,
                    // and the constructor runs BCData.Initialize.
                    BcReport thisReport = new BcReport(recordValues.CurrReport.Name ?? recordValues.CurrReport.Caption,
                      recordValues.GetLanguage(), recordValues.CurrReport.SerialNumber, recordValues.GetUserId(), recordValues.GetCompanyName(),
                      recordValues, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                    // Version 1 datasets identify rows by DataSetId. Each row is relabeled with
                    // the DataItemId of the item that has the same nonzero DataSetId, and rows
                    // with an unmatched id keep their label. Two items sharing a nonzero DataSetId
                    // make Dictionary.Add throw.
                    if (recordValues.CurrReport.Version < 2)
                    {
                        var reportDefinition = new Dictionary<int, string>();
                        foreach (var definition in thisReport.DataItems.Values)
                        {
                            if (definition.DataSetId != 0)
                                reportDefinition.Add(definition.DataSetId, definition.DataItemId);
                        }

                        foreach (var row in recordValues.DataSet)
                        {
                            if (reportDefinition.TryGetValue(row.DataSetId, out string dataItemId))
                                row.DataItemId = dataItemId;
                        }
                    }
                    thisReport.IsAzure = true;
                    // Excel dataset requests, and layouts of Excel type, are exported as sheets
                    // through WriteDocument with the license result. Every other request is
                    // rendered by Execute2.
                    if (recordValues.CurrReport.reportAction == ReportAction2.SaveAsExcelDataset || thisReport.PrinterSettings.aun == LayoutTypeEnum.Excel)
                    {
                        PageRows streamer = new PageRows(recordValues.GetLanguage(), recordValues, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);

                        thisReport.PrinterSettings.avr = ToReportType(recordValues.CurrReport.reportAction);
                        thisReport.WriteDocument(outStream, streamer.RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out string error), error);
                    }
                    else
                    {
                        thisReport.Execute2();
                    }
                    TimeSpan interval = DateTime.Now - started;
                    // The page count is Printer.aut less one when that value is nonzero, else
                    // PageNo less one.
                    pages = thisReport.Printer.aut == 0 ? thisReport.PageNo - 1 : thisReport.Printer.aut - 1;
                    ret = new JObject
                    {
                        [StringTable.gp(1812791605)] = requestId,
                        [StringTable.gp(1812792222)] = outStream.Length,
                        [StringTable.gp(1812792182)] = thisReport.Interactive,
                        [StringTable.gp(1812792243)] = StringTable.gp(1812792224),
                        [StringTable.gp(1812792160)] = pages,
                        [StringTable.gp(1812792238)] = interval.TotalMilliseconds
                    };
                    LogRequest(ret);
                }
            }
            catch (ReportException ne)
            {
                // A Quit raised inside the report ends the request with (0, 0) and no closing log.
                // Other ReportExceptions fall through to the final return.
                if (ne.Error == LoopAction.Quit)
                {
                    return (0, 0);
                }
            }
            catch (Exception e)
            {
                // The failure is logged with the extracted message, an error flag and the elapsed
                // time, then rethrown.
                TimeSpan interval = DateTime.Now - started;
                ret = new JObject
                {
                    [StringTable.gp(1812791605)] = requestId,
                    [StringTable.gp(1812792172)] = ExceptionHelper.ExtractMessage(e, true),
                    [StringTable.gp(1812791966)] = 1,
                    [StringTable.gp(1812792238)] = interval.TotalMilliseconds
                };
                LogRequest(ret);
                throw e;
            }
            return (outStream.Length, pages);
        }

        /// <summary>
        /// Hex-encodes the SHA-256 of the UTF-8 bytes in lowercase and keeps the first 10
        /// characters, which is 40 bits of the digest. It serves as a log fingerprint of the
        /// dataset.
        /// </summary>
        private static string ComputeShortHash(ref string data)
        {
            using (var hash = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant().Substring(0, 10);
            }
        }

        /// <summary>
        /// Stamps the caller's object with a UTC time in milliseconds, dropping trailing zero
        /// digits, and writes it as indented JSON. Because the stamp goes into the caller's object,
        /// the requestContent returned by RunMore carries it too.
        /// </summary>
        private static void LogRequest(JObject jObject)
        {
            jObject["time"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.FFF");
            LogHelper.Instance.Log(jObject.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Report host built per request. RunMore also creates standalone instances only to call
        /// RequestLicense. The constructor stores its arguments and fills two fixed key sets.
        /// </summary>
        internal sealed class PageRows : ReportHost
        {
            private readonly int _language;

            private readonly BCData _recordValues;

            private readonly Stream _outStream;

            private readonly string _licenseList;

            private readonly string _serverSerialNumber;

            private readonly int _serverMaxNoOfUsers;

            private readonly HashSet<string> _knownKeys;

            private readonly HashSet<string> _extraKeys;

            internal PageRows(int language, BCData recordValues, Stream outStream, string licenseList, string serverSerialNumber, int serverMaxNoOfUsers)
            {
                _knownKeys = new HashSet<string>
                {
                    StringTable.gp(1812796450),
                    StringTable.gp(1812795597),
                    StringTable.gp(1812796461),
                    StringTable.gp(1812796504),
                    StringTable.gp(1812819686),
                    StringTable.gp(1812796485),
                    StringTable.gp(1812796528)
                };
                _extraKeys = new HashSet<string>
                {
                    StringTable.gp(1812796515),
                    StringTable.gp(1812797342)
                };
                this._outStream = outStream;
                this._language = language;
                this._recordValues = recordValues;
                this._licenseList = licenseList;
                this._serverSerialNumber = serverSerialNumber;
                this._serverMaxNoOfUsers = serverMaxNoOfUsers;
            }
        }

        public partial class BCData : Address
        {
            /// <summary>
            /// Layout type name, possibly set from settings in RunMore and handed to
            /// PrinterSettings.auy by the report constructor.
            /// </summary>
            internal string ReportLayout;
            /// <summary>
            /// Data item definitions keyed by id, set by Initialize and needed by every
            /// row-ordering step.
            /// </summary>
            internal Dictionary<string, DataItem> DataItems;
            internal Dictionary<string, bool> Columns2;
            internal bool RoundDecimals;
            internal bool UseDateFormat;
            /// <summary>
            /// Maps a source column to its duplicate columns; Initialize stores null instead of an
            /// empty map.
            /// </summary>
            internal Dictionary<string, List<string>> DuplicateSourceColumns;
            /// <summary>
            /// Attachment sources gathered by BCDataConverter during parsing and passed to the
            /// sheet export.
            /// </summary>
            internal List<SheetBuilder.JsonSource> Attachments;
            /// <summary>
            /// When true, AddRow copies link-parent settings columns into earlier parent rows.
            /// </summary>
            private bool LinkParentColumns;
            /// <summary>
            /// Columns that the carry-forward pass in SortSiblingRows never copies, including the
            /// nested-rows column that AddNestedRows reads.
            /// </summary>
            private static HashSet<string> ExcludedColumnNames = new HashSet<string>
            {
                StringTable.gp(1812795427),
                StringTable.gp(1812795481),
                StringTable.gp(1812795504),
                StringTable.gp(1812796290)
            };
            public CurrReportValues CurrReport;
            public string Pdf;
            /// <summary>
            /// Rows as parsed, in input order; sorting and reordering rewrite this array in place
            /// before rows is built from it.
            /// </summary>
            public Row[] DataSet;
            /// <summary>
            /// First DataSet row; it carries report-level columns such as layout name, background,
            /// default-printer flag and attachment lists.
            /// </summary>
            public Row ReportRow;
            public string Children;
            /// <summary>
            /// Rows actually executed, in order, built by Initialize from DataSet plus any expanded
            /// nested rows.
            /// </summary>
            public List<Row> rows;
            /// <summary>
            /// Number of upcoming rows Execute2 passes over without printing; TrackNextRow raises
            /// it and each passed row lowers it by one.
            /// </summary>
            internal int skipCount;
            /// <summary>
            /// Field list per item id; the first list registered for an item is kept.
            /// </summary>
            internal Dictionary<string, FieldList> FieldListsByItem = new Dictionary<string, FieldList>();
            internal HashSet<string> ProcessedItems = new HashSet<string>();
            /// <summary>
            /// Items whose Subject chain resolved in Execute2; their report-row columns are copied
            /// into ScratchRow.
            /// </summary>
            internal HashSet<string> ResolvedItems = new HashSet<string>();
            /// <summary>
            /// Current column values shared by formatting, totals, export and script objects.
            /// </summary>
            internal Row ScratchRow = new Row();
            /// <summary>
            /// Position of the current row in rows; -1 means before the first row.
            /// </summary>
            private int currentRowIndex = -1;

            public BCData()
            {
            }

            /// <summary>
            /// Decides whether the item's current run of rows has ended. It finds the item's latest
            /// row at or before currentRowIndex and scans forward from it: another row of the same
            /// item first gives false, and a parent row first or the end of rows gives true. With
            /// no earlier row, the same scan starts after currentRowIndex. Example: rows A, B, B, A
            /// with B under A give false when the first B is current and true when the second is.
            /// </summary>
            internal bool HasRowsAhead(string dataItemId)
            {
                string parentId = DataItems[dataItemId].Parent?.DataItemId;
                for (int i = currentRowIndex; i >= 0; i--)
                {
                    if (rows[i].DataItemId == dataItemId)
                    {
                        for (int j = i + 1; j < rows.Count; j++)
                        {
                            if (rows[j].DataItemId == dataItemId)
                            {
                                return false;
                            }
                            if (rows[j].DataItemId == parentId)
                            {
                                return true;
                            }
                        }
                        return true;
                    }
                }
                for (int i = currentRowIndex + 1; i < rows.Count; i++)
                {
                    if (rows[i].DataItemId == dataItemId)
                    {
                        return false;
                    }
                    if (rows[i].DataItemId == parentId)
                    {
                        return true;
                    }
                }
                return true;
            }

            /// <summary>
            /// True when dataItemId is the item itself or any item below it, searching the
            /// ColumnLabels child lists recursively.
            /// </summary>
            private bool ContainsDescendant(DataItem dataItem, string dataItemId)
            {
                if (dataItem.DataItemId == dataItemId || dataItem.ColumnLabels.Contains(dataItemId))
                {
                    return true;
                }
                foreach (string child in dataItem.ColumnLabels)
                {
                    if (ContainsDescendant(DataItems[child], dataItemId))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// True only for strict ancestors; the item itself does not count.
            /// </summary>
            private bool HasAncestor(DataItem dataItem, string dataItemId)
            {
                for (; dataItem.Parent != null; dataItem = dataItem.Parent)
                {
                    if (dataItem.Parent.DataItemId == dataItemId)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Parses nested row JSON, a map from item id to an array of column maps. Numbers are
            /// read as decimal so amounts keep exact values.
            /// </summary>
            private Dictionary<string, Dictionary<string, object>[]> ParseDataSetJson(string json)
            {
                var settings = new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal };
                return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>[]>>(json, settings);
            }

            /// <summary>
            /// Flattens one nested record depth first: the record's own row comes first, then the
            /// rows of any nested JSON it carries. Column names starting with '$' get the item id
            /// in front, so under item Line the key $Amount becomes Line$Amount.
            /// </summary>
            private void AddNestedRows(List<Row> target, Dictionary<string, object> values, string dataItemId)
            {
                var columns = new Dictionary<string, object>();
                string nested = null;
                foreach (var column in values)
                {
                    // The nested-rows column is held back and expanded after the row is added, so
                    // children follow their parent.
                    if (column.Key == StringTable.gp(1812795481))
                    {
                        nested = (string)column.Value;
                    }
                    else
                    {
                        columns.Add(column.Key[0] == '$' ? dataItemId + column.Key : column.Key, column.Value);
                    }
                }
                // Nested rows carry DataSetId 0.
                var row = new Row(dataItemId, 0, columns);
                target.Add(row);
                if (nested != null)
                {
                    foreach (var item in ParseDataSetJson(nested))
                    {
                        foreach (var child in item.Value)
                        {
                            AddNestedRows(target, child, item.Key);
                        }
                    }
                }
            }

            /// <summary>
            /// Inserts rows from a nested-JSON settings column into rows. Upcoming DataSet rows
            /// that belong to siblings ordered before the nested item, with their descendants, are
            /// added first. pos is advanced past them so Initialize does not add them again.
            /// </summary>
            private void ExpandNestedRows(ref int pos, string json, bool insertFirst)
            {
                foreach (var item in ParseDataSetJson(json))
                {
                    var nestedRows = new List<Row>();
                    foreach (var values in item.Value)
                    {
                        AddNestedRows(nestedRows, values, item.Key);
                    }
                    if (pos < DataSet.Length - 1)
                    {
                        DataItem dataItem = DataItems[item.Key];
                        // The sibling walk starts at the first child of the nested item's parent,
                        // or at the first data item for a top-level item. It stops on reaching the
                        // nested item, so only siblings ordered before it are pulled forward.
                        for (DataItem sibling = dataItem.Parent == null ? DataItems.First().Value : DataItems[dataItem.Parent.ColumnLabels[0]];
                            sibling != null && sibling.DataItemId != item.Key;
                            sibling = sibling.LinkedDataItem)
                        {
                            // Pulls in the sibling's consecutive rows and their descendant rows
                            // through AddRow, so their own settings columns are applied too.
                            if (sibling.DataItemId == DataSet[pos + 1].DataItemId)
                            {
                                do
                                {
                                    pos = pos + 1;
                                    AddRow(ref pos, DataSet[pos]);
                                } while (pos < DataSet.Length - 1 && ContainsDescendant(sibling, DataSet[pos + 1].DataItemId));
                            }
                            if (pos >= DataSet.Length - 1)
                            {
                                break;
                            }
                        }
                    }
                    // Example: at pos 0, rows holds only the first row R. With nested rows N1 and
                    // N2, insertFirst gives N1, N2, R, and otherwise the result is R, N1, N2.
                    if (pos == 0 && insertFirst)
                    {
                        var first = rows[0];
                        rows.Clear();
                        rows.AddRange(nestedRows);
                        rows.Add(first);
                    }
                    else
                    {
                        rows.AddRange(nestedRows);
                    }
                }
            }

            /// <summary>
            /// Adds the row, then applies its settings columns to the item or to the row. Keys
            /// starting with a StringTable.gp prefix are split on '$': the second part names a data
            /// item and the third the setting. pos is shared by reference with Initialize, so
            /// nested expansion can consume later DataSet rows.
            /// </summary>
            private void AddRow(ref int pos, Row row)
            {
                rows.Add(row);
                foreach (var column in row.Columns)
                {
                    if (column.Key.StartsWith(StringTable.gp(1812796346)))
                    {
                        string[] parts = column.Key.Split('$');
                        string setting = parts[2];
                        if (setting == StringTable.gp(1812796330) || setting == StringTable.gp(1812796358))
                        {
                            // The first field list for an item wins; later ones are ignored.
                            if (!FieldListsByItem.ContainsKey(parts[1]))
                            {
                                FieldListsByItem.Add(parts[1], new FieldList((string)column.Value, true, '\0'));
                            }
                        }
                        else if (setting == StringTable.gp(1812796405))
                        {
                            // Settings aimed at a data item abort the run when the item id is
                            // unknown.
                            if (!DataItems.ContainsKey(parts[1]))
                            {
                                throw new Exception(StringTable.gp(1812796277) + parts[1] + StringTable.gp(1812796038));
                            }
                            // The value must be a boxed bool because of the cast, while Copies
                            // below accepts anything Convert.ToInt32 can read.
                            DataItems[parts[1]].NewPagePerRecord = (bool)column.Value;
                        }
                        else if (setting == StringTable.gp(1812796398))
                        {
                            if (!DataItems.ContainsKey(parts[1]))
                            {
                                throw new Exception(StringTable.gp(1812796104) + parts[1] + StringTable.gp(1812796038));
                            }
                            DataItems[parts[1]].Copies = Convert.ToInt32(column.Value);
                        }
                        else if (setting == StringTable.gp(1812796185))
                        {
                            ExpandNestedRows(ref pos, (string)column.Value, true);
                        }
                        else if (setting == StringTable.gp(1812796169))
                        {
                            ExpandNestedRows(ref pos, (string)column.Value, false);
                        }
                        else if (setting == StringTable.gp(1812796218))
                        {
                            row.NewPageWithoutTransportTotals = true;
                        }
                        else if (setting == StringTable.gp(1812796372))
                        {
                            row.NewPage = true;
                        }
                        else if (setting == StringTable.gp(1812796254))
                        {
                            // Copies the column into the nearest earlier row of the item's parent,
                            // then into the row of that parent's parent, and so on. It stops at
                            // the first ancestor row that already has the column. Example: for a
                            // row of C under B under A, the value lands in the last B row and then
                            // in the A row before it.
                            if (LinkParentColumns)
                            {
                                DataItem dataItem = DataItems[row.DataItemId];
                                for (int i = pos - 1; i >= 0 && dataItem.Parent != null; i--)
                                {
                                    if (rows[i].DataItemId == dataItem.Parent.DataItemId)
                                    {
                                        if (rows[i].Columns.ContainsKey(column.Key))
                                        {
                                            break;
                                        }
                                        rows[i].Columns.Add(column.Key, column.Value);
                                        if (dataItem.Parent == null)
                                        {
                                            break;
                                        }
                                        dataItem = dataItem.Parent;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Makes two passes over DataSet. First, each row inherits from the row before it every
            /// column it lacks, except ExcludedColumnNames; the pass runs forward, so a column only
            /// in row 0 reaches row 2 through row 1. Then, for each item whose LabelText contains
            /// the sort marker, each run of its rows is sorted by the region's field list, and
            /// every row moves with its descendant rows.
            /// </summary>
            private void SortSiblingRows()
            {
                string currentId = null;
                DataItem dataItem = null;
                var sortedRows = new HashSet<Row>();
                for (int i = 1; i < DataSet.Length; i++)
                {
                    foreach (var column in DataSet[i - 1].Columns)
                    {
                        if (!ExcludedColumnNames.Contains(column.Key) && !DataSet[i].Columns.ContainsKey(column.Key))
                        {
                            DataSet[i].Columns.Add(column.Key, column.Value);
                        }
                    }
                }
                for (int pos = 0; pos < DataSet.Length; pos++)
                {
                    // A row starts a new run only when its item differs from the previous run's
                    // and a sort has not already placed it. sortedRows stops rows of an already
                    // sorted run from being sorted again.
                    if (DataSet[pos].DataItemId != currentId && !sortedRows.Contains(DataSet[pos]))
                    {
                        currentId = DataSet[pos].DataItemId;
                        if (!DataItems.TryGetValue(currentId, out dataItem))
                        {
                            throw new Exception(StringTable.gp(1812795923) + currentId + StringTable.gp(1812795907));
                        }
                        if (dataItem.LabelText != null && dataItem.LabelText.Contains(StringTable.gp(1812819702)))
                        {
                            var regionFields = BcReport.ParseRegionFields(dataItem);
                            if (regionFields.Item1 != null)
                            {
                                if (!FieldListsByItem.ContainsKey(currentId))
                                {
                                    FieldListsByItem.Add(currentId, regionFields.Item1);
                                }
                                string[] sortFields = regionFields.Item1.ExternalFieldNames;
                                var sortRows = new List<SortRow>();
                                if (sortFields != null)
                                {
                                    var sortRow = new SortRow(DataSet[pos]);
                                    sortRows.Add(sortRow);
                                    // The run ends at the first row that is neither this item nor
                                    // below it. Descendant rows attach to the item row before
                                    // them.
                                    for (int j = pos + 1; j < DataSet.Length && ContainsDescendant(dataItem, DataSet[j].DataItemId); j++)
                                    {
                                        if (DataSet[j].DataItemId == currentId)
                                        {
                                            sortRow = new SortRow(DataSet[j]);
                                            sortRows.Add(sortRow);
                                        }
                                        else
                                        {
                                            sortRow.children.Add(DataSet[j]);
                                        }
                                    }
                                    // Array.Sort is not stable, so records equal on every sort
                                    // field may change their relative order.
                                    if (sortRows.Count > 1)
                                    {
                                        SortRow[] sorted = sortRows.ToArray();
                                        Array.Sort(sorted, 0, sorted.Length, new RowComparer(sortFields, regionFields.Item2));
                                        // Sorted records and their children are written back over
                                        // the same span starting at pos, which keeps its length.
                                        int target = pos;
                                        foreach (SortRow item in sorted)
                                        {
                                            DataSet[target++] = item.Row;
                                            sortedRows.Add(item.Row);
                                            foreach (Row child in item.children)
                                            {
                                                DataSet[target++] = child;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Moves blocks of rows for items with a DisplayFormat, which is compared here with
            /// item ids. Each such row, with the descendant rows after it, goes in front of the
            /// nearest earlier row of that item or of its own parent. Example: with C under P,
            /// DataSet P, X, Q, C, where C's DisplayFormat is X, becomes P, C, X, Q.
            /// </summary>
            private void ReorderChildRows()
            {
                for (int pos = 0; pos < DataSet.Length; pos++)
                {
                    string dataItemId = DataSet[pos].DataItemId;
                    if (!DataItems.TryGetValue(dataItemId, out DataItem dataItem))
                    {
                        throw new Exception(StringTable.gp(1812795923) + dataItemId + StringTable.gp(1812795907));
                    }
                    if (dataItem.DisplayFormat != null)
                    {
                        int end = pos + 1;
                        while (end < DataSet.Length && ContainsDescendant(dataItem, DataSet[end].DataItemId))
                        {
                            end++;
                        }
                        int count = end - pos;
                        Row[] block = new Row[count];
                        Array.Copy(DataSet, pos, block, 0, count);
                        int target = pos - 1;
                        while (target >= 0 && DataSet[target].DataItemId != dataItem.DisplayFormat && DataSet[target].DataItemId != dataItem.Parent.DataItemId)
                        {
                            target--;
                        }
                        // No suitable earlier row is a fatal error, reported with the parent's id.
                        if (target < 0)
                        {
                            throw new Exception(StringTable.gp(1812795923) + dataItem.Parent.DataItemId + StringTable.gp(1812795969));
                        }
                        // Shifts the rows from target up to pos right by count, so the block can be
                        // written in front of them.
                        Array.Copy(DataSet, target, DataSet, target + count, pos - target);
                        block.CopyTo(DataSet, target);
                    }
                }
            }

            /// <summary>
            /// Prepares rows in a fixed order: sibling sorting and then DisplayFormat reordering,
            /// both on DataSet, then AddRow for each row whose item is known. The first two steps
            /// run only when some item needs them. Rows that name unknown items are left out of
            /// rows.
            /// </summary>
            internal void Initialize(Dictionary<string, DataItem> dataItems, Dictionary<string, bool> columns, Dictionary<string, List<string>> duplicateSourceColumns, bool linkParentColumns)
            {
                LinkParentColumns = linkParentColumns;
                rows = new List<Row>();
                Columns2 = columns;
                DataItems = dataItems;
                DuplicateSourceColumns = duplicateSourceColumns?.Values.Count > 0 ? duplicateSourceColumns : null;
                if (dataItems.Values.Any(d => d.LabelText != null && d.LabelText.Contains(StringTable.gp(1812819702))))
                {
                    SortSiblingRows();
                }
                if (dataItems.Values.Any(d => d.DisplayFormat != null))
                {
                    ReorderChildRows();
                }
                // i is passed by reference so nested expansion inside AddRow can move past rows it
                // has already added.
                for (int i = 0; i < DataSet.Length; i++)
                {
                    if (dataItems.ContainsKey(DataSet[i].DataItemId))
                    {
                        AddRow(ref i, DataSet[i]);
                    }
                }
            }

            /// <summary>
            /// Looks up a translated text column whose name is built by formatting the language id
            /// and key with a StringTable.gp pattern. The language comes from ScratchRow's language
            /// column or the global language. A missing column gives null, and so does a non-string
            /// value.
            /// </summary>
            internal string GetLocalizedText(string key)
            {
                int languageId = ScratchRow.Columns.TryGetValue(StringTable.gp(1812796818), out object language) ? Convert.ToInt32(language) : CurrReport.GlobalLanguage;
                string columnName = string.Format(StringTable.gp(1812796808), languageId, key);
                if (!ScratchRow.Columns.ContainsKey(columnName))
                {
                    return null;
                }
                return ScratchRow.Columns[columnName] as string;
            }

            /// <summary>
            /// Builds address format info for key. A key with any character outside ASCII letters
            /// and digits is escaped first: each such character becomes a StringTable.gp separator
            /// plus its code formatted with another StringTable.gp format. A stored format value is
            /// split on '£' into word order, count state, format text and optional custom fields in
            /// JSON. Without a stored value, Address.ParsedFormat.oq(formatId) supplies the result.
            /// </summary>
            internal override Address.ParsedFormat ResolveFormatInfo(int formatId, int languageId, string key)
            {
                if (!key.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')))
                {
                    var builder = new StringBuilder();
                    for (int i = 0; i < key.Length; i++)
                    {
                        char ch = key[i];
                        if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                        {
                            builder.Append(ch.ToString());
                        }
                        else
                        {
                            builder.Append(StringTable.gp(1812795451) + ((uint)ch).ToString(StringTable.gp(1812796838)));
                        }
                    }
                    key = builder.ToString();
                }
                if (ScratchRow.Columns.TryGetValue(StringTable.gp(1812796882) + key, out object formatValue))
                {
                    // The limit of four parts keeps any '£' inside the custom-field JSON within
                    // the last part.
                    string[] parts = ((string)formatValue).Split(new char[] { '£' }, 4);
                    Address.CustomFormatField[] customFields;
                    if (parts.Count() >= 4 && !string.IsNullOrEmpty(parts[3]))
                    {
                        customFields = JsonConvert.DeserializeObject<Address.CustomFormatField[]>(parts[3]);
                    }
                    else
                    {
                        customFields = null;
                    }
                    return new Address.ParsedFormat(parts[2], (Address.WordOrder)int.Parse(parts[0]), (Address.CountState)int.Parse(parts[1]), customFields);
                }
                return Address.ParsedFormat.oq(formatId);
            }

            /// <summary>
            /// A present key gives its value as a string, or null when the value is not a string;
            /// an absent key gives defaultValue.
            /// </summary>
            internal override string LookupValue(string key, string defaultValue = null)
            {
                if (ScratchRow.Columns.ContainsKey(key))
                {
                    return ScratchRow.Columns[key] as string;
                }
                return defaultValue;
            }

            /// <summary>
            /// Tests the raw DataSet, not rows; Execute2 checks rows separately.
            /// </summary>
            internal bool HasNoRows()
            {
                return DataSet.Length == 0;
            }

            /// <summary>
            /// Precondition: rows is non-empty, otherwise the index throws.
            /// </summary>
            internal string GetFirstItemId()
            {
                return rows[0].DataItemId;
            }

            /// <summary>
            /// True when key ends with one of two StringTable.gp suffixes and contains one of two
            /// other StringTable.gp strings.
            /// </summary>
            private static bool IsDateColumnKey(string key)
            {
                return (key.EndsWith(StringTable.gp(1812796869)) || key.EndsWith(StringTable.gp(1812796921))) && (key.Contains(StringTable.gp(1812796908)) || key.Contains(StringTable.gp(1812796702)));
            }

            /// <summary>
            /// Runs when an item's record is refused or breaks, but only if the scratch row's next
            /// item is this item and no skip is pending. It counts the rows after currentRowIndex
            /// up to the first row of a following sibling, an ancestor, or an ancestor's following
            /// sibling, and adds that count to skipCount. Example: rows B, C, C, B, D, with C under
            /// B and D following B, give 3 from the first B.
            /// </summary>
            internal void TrackNextRow(DataItem dataItem)
            {
                if (ScratchRow.nextDataItemId == dataItem.DataItemId && skipCount == 0)
                {
                    var stopIds = new HashSet<string>();
                    for (DataItem sibling = dataItem.LinkedDataItem; sibling != null; sibling = sibling.LinkedDataItem)
                    {
                        stopIds.Add(sibling.DataItemId);
                    }
                    for (DataItem parent = dataItem.Parent; parent != null; parent = parent.Parent)
                    {
                        stopIds.Add(parent.DataItemId);
                        for (DataItem sibling = parent.LinkedDataItem; sibling != null; sibling = sibling.LinkedDataItem)
                        {
                            stopIds.Add(sibling.DataItemId);
                        }
                    }
                    for (int i = currentRowIndex + 1; i < rows.Count && !stopIds.Contains(rows[i].DataItemId); i++)
                    {
                        skipCount++;
                    }
                }
            }

            /// <summary>
            /// Seeds ScratchRow from the report row. One StringTable.gp item is always marked
            /// resolved, and only columns with a '$' whose prefix is a resolved item are copied.
            /// Nothing happens when DataSet is empty.
            /// </summary>
            internal void PrepareScratchColumns()
            {
                if (!HasNoRows())
                {
                    ResolvedItems.Add(StringTable.gp(1812796723));
                    foreach (var column in ReportRow.Columns)
                    {
                        int index = column.Key.IndexOf('$');
                        if (index != -1 && ResolvedItems.Contains(column.Key.Substring(0, index)))
                        {
                            ScratchRow.SetColumnValue(column.Key, column.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Decides whether a group total for column must be emitted after the current row. The
            /// scan runs forward to the item's next row. Meeting a row of the item's next sibling
            /// or of an ancestor first ends the group and gives true. If the item's next row is
            /// found, the result is true when its value differs from ScratchRow's; if none is
            /// found, the result is true.
            /// </summary>
            internal bool HasChangedTotal(string column, string dataItemId)
            {
                int i = currentRowIndex + 1;
                for (; i < rows.Count && rows[i].DataItemId != dataItemId; i++)
                {
                    Row row = rows[i];
                    if (row.DataItemId == DataItems[dataItemId].LinkedDataItem?.DataItemId || HasAncestor(DataItems[dataItemId], row.DataItemId))
                    {
                        return true;
                    }
                }
                if (i < rows.Count)
                {
                    Row nextRow = rows[i];
                    if (!ScratchRow.Columns.TryGetValue(dataItemId + StringTable.gp(1812795451) + column, out object current))
                    {
                        current = null;
                    }
                    if (!nextRow.Columns.TryGetValue(dataItemId + StringTable.gp(1812795451) + column, out object next))
                    {
                        next = null;
                    }
                    // A missing next value counts as no change. Decimals and longs compare
                    // numerically; any other mix, such as a decimal against a long with the same
                    // number, goes through Equals, which reports them different. Example: 5
                    // against 5 gives false, and 5 against 7 gives true.
                    if (next != null)
                    {
                        if (current is decimal && next is decimal)
                        {
                            return (decimal)current != (decimal)next;
                        }
                        if (current is long && next is long)
                        {
                            return (long)current != (long)next;
                        }
                        return !Equals(current, next);
                    }
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Indexes the report row directly, so a missing layout column throws
            /// KeyNotFoundException instead of returning null; the report constructor and GetLayout
            /// both depend on it.
            /// </summary>
            internal string GetLayoutName()
            {
                return ReportRow.Columns[StringTable.gp(1812796706)] as string;
            }

            /// <summary>
            /// Null when the column is absent; otherwise the value is decoded from base64.
            /// </summary>
            internal byte[] GetPdfBytes()
            {
                if (ReportRow.Columns.TryGetValue(StringTable.gp(1812796766), out object value))
                {
                    return Convert.FromBase64String(value as string);
                }
                return null;
            }

            /// <summary>
            /// False when absent; a present value must be a boxed bool.
            /// </summary>
            internal bool GetUseDefaultPrinter()
            {
                if (!ReportRow.Columns.TryGetValue(StringTable.gp(1812796798), out object value))
                {
                    return false;
                }
                return (bool)value;
            }

            /// <summary>
            /// Comma-separated list with empty entries dropped; null when the column is absent.
            /// </summary>
            internal string[] GetDataItemAttachments()
            {
                if (!ReportRow.Columns.TryGetValue(StringTable.gp(1812796546), out object value))
                {
                    return null;
                }
                return ((string)value).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            internal string[] GetDataItemRemovals()
            {
                if (!ReportRow.Columns.TryGetValue(StringTable.gp(1812796606), out object value))
                {
                    return null;
                }
                return ((string)value).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            internal int GetLanguage()
            {
                return CurrReport.GlobalLanguage;
            }

            internal string GetCompanyName()
            {
                return CurrReport.CompanyName;
            }

            internal string GetEnvironmentName()
            {
                return CurrReport.EnvironmentName;
            }

            internal bool GetIsProduction()
            {
                return CurrReport.IsProduction;
            }

            internal string GetUserId()
            {
                return CurrReport.UserId;
            }

            /// <summary>
            /// Formats a ScratchRow value for display and reports its kind through type. Values
            /// whose runtime type name matches the first StringTable.gp name are converted to
            /// decimal and formatted. Booleans go through booleanFormatter. Other values follow the
            /// option column stored under key plus a suffix (date, time or image), or else use
            /// ToString. Keys missing from ScratchRow fall back to multi-language labels, and found
            /// is false only when both miss.
            /// </summary>
            internal object FormatColumnValue(string key, out string type, string format, out bool found, ValueFormatter booleanFormatter, string customFormat, CultureInfo culture, int languageId, Dictionary<string, string> labels)
            {
                if (ScratchRow.Columns.TryGetValue(key, out object value))
                {
                    found = true;
                    string typeName = value.GetType().ToString();
                    if (typeName == StringTable.gp(1812796633))
                    {
                        type = StringTable.gp(1812795587);
                        decimal decimalValue = Convert.ToDecimal(value);
                        // When the caller gives no format, a stored decimal option supplies it,
                        // minus the option's first seven characters.
                        if (format == null && ScratchRow.Columns.TryGetValue(key + StringTable.gp(1812795409), out object decimalFormat))
                        {
                            format = ((string)decimalFormat).Substring(7);
                        }
                        // Rounding mode or a custom format uses .NET formatting with the given
                        // culture; otherwise the dataset's own separators from CurrReport apply.
                        if (RoundDecimals || customFormat != null)
                        {
                            return decimalValue.ToString(format ?? StringTable.gp(1812819546), culture);
                        }
                        return CurrReport.FormatDecimalWith(decimalValue, format);
                    }
                    if (typeName == StringTable.gp(1812796620))
                    {
                        type = StringTable.gp(1812795597);
                        return booleanFormatter((bool)value);
                    }
                    type = StringTable.gp(1812795570);
                    if (ScratchRow.Columns.TryGetValue(key + StringTable.gp(1812795409), out object formatType))
                    {
                        // A caller format, rounding mode or a custom format each count as explicit
                        // formatting.
                        bool explicitFormat = format != null || RoundDecimals || customFormat != null;
                        string kind = (string)formatType;
                        if (kind == StringTable.gp(1812795583))
                        {
                            // A value equal to a StringTable.gp constant prints as empty text.
                            if (value as string == StringTable.gp(1812795823))
                            {
                                return string.Empty;
                            }
                            string text;
                            if (!explicitFormat)
                            {
                                text = CurrReport.FormatDate((string)value);
                            }
                            else
                            {
                                text = CurrReport.ParseDate((string)value).ToString(format ?? StringTable.gp(1812819521), culture);
                            }
                            // Report.ShortenYear runs when UseDateFormat is set, or when
                            // formatting counts as explicit only because of rounding mode or a
                            // custom format; otherwise the text is returned as is. Example: with
                            // UseDateFormat off, no format and RoundDecimals on, explicit is true
                            // and format is null, so ShortenYear runs.
                            if (!UseDateFormat && (!explicitFormat || format != null))
                            {
                                return text;
                            }
                            return Report.ShortenYear(CurrReport.ParseDate((string)value), text);
                        }
                        if (kind == StringTable.gp(1812795556))
                        {
                            if (!explicitFormat)
                            {
                                return CurrReport.FormatTime((string)value);
                            }
                            return CurrReport.ParseTime((string)value).ToString(format ?? StringTable.gp(1812796647), culture);
                        }
                        // Image columns hold base64 data; an empty value gives empty text instead
                        // of an image.
                        if (kind == StringTable.gp(1812795421))
                        {
                            type = StringTable.gp(1812795421);
                            if (!string.IsNullOrEmpty((string)value))
                            {
                                return ImageFactory.bcw(Convert.FromBase64String((string)value));
                            }
                            return string.Empty;
                        }
                    }
                    if (value != null)
                    {
                        return value.ToString();
                    }
                    return string.Empty;
                }
                // Labels are consulted only for keys absent from ScratchRow, so a column wins over
                // a label with the same key.
                if (labels.TryGetValue(key, out string mlPattern))
                {
                    type = StringTable.gp(1812795570);
                    found = true;
                    return TalraRen.MultiLanguageString.GetResourceML(mlPattern, languageId, GetLanguage(), true);
                }
                found = false;
                type = StringTable.gp(1812795570);
                return null;
            }

            /// <summary>
            /// Like the overload with found, but a missing key gives an empty string instead of
            /// null.
            /// </summary>
            internal object FormatColumnValue(string key, out string type, string format, ValueFormatter booleanFormatter, string customFormat, CultureInfo culture, int languageId, Dictionary<string, string> labels)
            {
                object value = FormatColumnValue(key, out type, format, out bool found, booleanFormatter, customFormat, culture, languageId, labels);
                if (found)
                {
                    return value;
                }
                return string.Empty;
            }

            /// <summary>
            /// Parses the value's text with the current thread culture, which
            /// CurrReportValues.FormatLanguage may have set. Absent keys and unparsable text both
            /// give zero.
            /// </summary>
            internal decimal GetDecimalValue(string key)
            {
                if (ScratchRow.Columns.TryGetValue(key, out object value))
                {
                    if (!decimal.TryParse(value.ToString(), out decimal result))
                    {
                        return decimal.Zero;
                    }
                    return result;
                }
                return decimal.Zero;
            }

            internal object GetValue(string key, out bool found, int languageId, Dictionary<string, string> labels)
            {
                return ScratchRow.GetValue(key, CurrReport, out found, languageId, labels);
            }

            /// <summary>
            /// Acts only after the first row (currentRowIndex above zero) and only when ScratchRow
            /// has the key. Before the key is removed, its value is written back into the current
            /// row, unless that row already has it or is the last row.
            /// </summary>
            internal void RemoveScratchColumn(string key)
            {
                if (currentRowIndex > 0 && ScratchRow.Columns.ContainsKey(key))
                {
                    if (currentRowIndex < rows.Count - 1 && !rows[currentRowIndex].Columns.ContainsKey(key))
                    {
                        rows[currentRowIndex].Columns[key] = ScratchRow.Columns[key];
                    }
                    ScratchRow.Columns.Remove(key);
                }
            }

            /// <summary>
            /// Overwrites or adds; ApplyTotals writes totals here and reads them back through
            /// GetDecimalValue.
            /// </summary>
            internal void SetDecimalColumn(string key, decimal value)
            {
                ScratchRow.Columns[key] = value;
            }

            /// <summary>
            /// Parses the whole dataset with BCDataConverter, which builds CurrReport and each Row
            /// and collects attachments. The first DataSet row becomes ReportRow, and with no rows
            /// ReportRow stays null. An empty string is rejected before parsing.
            /// </summary>
            internal static BCData ParseBCData(string json)
            {
                var converter = new BCDataConverter();
                var settings = new JsonSerializerSettings();
                settings.Converters = new JsonConverter[] { converter };
                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception(StringTable.gp(1812796655));
                }
                BCData data = JsonConvert.DeserializeObject<BCData>(json, settings);
                data.Attachments = converter.Attachments;
                if (data.DataSet != null && data.DataSet.Count() > 0)
                {
                    data.ReportRow = data.DataSet[0];
                }
                return data;
            }

            /// <summary>
            /// Custom reader for CurrReportValues and Row objects that keeps state across calls:
            /// the CurrReport values read so far, the data version, and for version 1 data the last
            /// row number seen per item. Rows depend on that state, so CurrReport must come before
            /// any row in the JSON.
            /// </summary>
            internal sealed class BCDataConverter : JsonConverter
            {
                private CurrReportValues currReportValues;
                internal List<SheetBuilder.JsonSource> Attachments = new List<SheetBuilder.JsonSource>();
                private Dictionary<string, int> versionRowIds = new Dictionary<string, int>();
                private int dataVersion = 1;

                public BCDataConverter()
                {
                }

                public override bool CanConvert(Type objectType)
                {
                    return objectType == typeof(CurrReportValues) || objectType == typeof(Row);
                }

                /// <summary>
                /// CurrReportValues is read with a fresh serializer, so this converter is not
                /// re-entered. A row object's first property name becomes its DataItemId. The value
                /// tokens that follow are stored under the latest property name until the first
                /// EndObject. Tokens without a case, such as Null and StartObject, are skipped, so
                /// null columns are simply absent.
                /// </summary>
                public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                {
                    int num = 0;
                    if (objectType == typeof(CurrReportValues))
                    {
                        JsonSerializer serializer2 = new JsonSerializer();
                        currReportValues = serializer2.Deserialize<CurrReportValues>(reader);
                        dataVersion = currReportValues.Version;
                        return currReportValues;
                    }
                    // Floating-point numbers in rows are read as decimal so amounts stay exact.
                    reader.FloatParseHandling = FloatParseHandling.Decimal;
                    reader.Read();
                    string dataItemId = reader.Value.ToString();
                    if (dataVersion < 2 && versionRowIds.TryGetValue(dataItemId, out int val))
                    {
                        num = val;
                    }

                    string o = null;
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    while (reader.Read())
                    {
                        switch (reader.TokenType)
                        {
                            case JsonToken.PropertyName:
                                {
                                    o = reader.Value.ToString();
                                    // Attachment properties are handed with the reader to a new
                                    // SheetBuilder.JsonSource and collected. For the date, decimal
                                    // and time format properties, the value token is read here and
                                    // passed to CurrReport, so it is not stored as a column.
                                    if (o.StartsWith(StringTable.gp(1812795700)) || o == StringTable.gp(1812795694))
                                    {
                                        var attachment = new SheetBuilder.JsonSource(reader);
                                        Attachments.Add(attachment);
                                    }
                                    else if (o == StringTable.gp(1812795716))
                                    {
                                        reader.Read();
                                        currReportValues.DateFormat = reader.Value.ToString();
                                    }
                                    else if (o == StringTable.gp(1812795771))
                                    {
                                        reader.Read();
                                        currReportValues.DecimalFormat = reader.Value.ToString();
                                    }
                                    else if (o == StringTable.gp(1812795759))
                                    {
                                        reader.Read();
                                        currReportValues.TimeFormat = reader.Value.ToString();
                                    }
                                    // Version 1 only: a property named by a StringTable.gp prefix
                                    // plus the current item id carries a JSON string of columns.
                                    // The item id switches to the property name after its first 13
                                    // characters. Each embedded key loses a type suffix after its
                                    // last '$', and values are coerced to decimal or bool by that
                                    // suffix; for example, an integer under the decimal suffix is
                                    // stored as a decimal.
                                    if (dataVersion < 2 && o.StartsWith(StringTable.gp(1812795550) + dataItemId))
                                    {
                                        dataItemId = o.Substring(13);

                                        reader.Read();
                                        foreach (KeyValuePair<string, object> item in JsonConvert.DeserializeObject<Dictionary<string, object>>(reader.Value as string))
                                        {
                                            object val2 = item.Value;
                                            string key = item.Key;
                                            int num2 = key.LastIndexOf('$');
                                            if (num2 != -1)
                                            {
                                                string text = key.Substring(num2 + 1);
                                                string text2 = key.Substring(0, num2);
                                                if (text == StringTable.gp(1812795570) || text == StringTable.gp(1812795583) || text == StringTable.gp(1812795556))
                                                {
                                                    key = text2;
                                                }
                                                else if (text == StringTable.gp(1812795601))
                                                {
                                                    key = text2;
                                                }
                                                else if (text == StringTable.gp(1812795587))
                                                {
                                                    key = text2;
                                                    if (!(val2 is decimal))
                                                    {
                                                        val2 = Convert.ToDecimal(val2);
                                                    }
                                                }
                                                else if (text == StringTable.gp(1812795597))
                                                {
                                                    key = text2;
                                                    if (val2 is string)
                                                    {
                                                        val2 = Convert.ToBoolean(val2);
                                                    }
                                                }
                                            }
                                            se(dictionary, dataItemId, key, val2);
                                        }
                                    }
                                    break;
                                }
                            case JsonToken.Date:
                                {
                                    var dt = (DateTime)reader.Value;
                                    // Local-kind dates are stored as strings, while other dates
                                    // are converted from UTC into CurrReport's zone.
                                    // ConvertTimeFromUtc rejects Local-kind values, which is why
                                    // those take the other branch.
                                    if (dt.Kind == DateTimeKind.Local)
                                        se(dictionary, dataItemId, o, dt.ToString());
                                    else
                                        se(dictionary, dataItemId, o, currReportValues.SetTimeZone((DateTime)reader.Value));
                                }
                                break;
                            case JsonToken.Integer:
                            case JsonToken.Float:
                            case JsonToken.Boolean:
                                se(dictionary, dataItemId, o, reader.Value);
                                break;
                            case JsonToken.String:
                                se(dictionary, dataItemId, o, reader.Value);
                                // Version 1 only: a string under a StringTable.gp-prefixed name
                                // that parses as an integer becomes the row's number and is
                                // remembered for later rows of the same item.
                                if (dataVersion < 2 && o.StartsWith(StringTable.gp(1812795647)) && int.TryParse(reader.Value as string, out var result))
                                {
                                    num = result;
                                    versionRowIds[dataItemId] = result;
                                }
                                break;
                            // Reads one token past the row's end so the reader rests on the
                            // closing token of the enclosing object.
                            case JsonToken.EndObject:
                                reader.Read();
                                return new Row(dataItemId, num, dictionary);
                        }
                    }
                    // Reached only when the input ends before the row closes; the partial row is
                    // returned.
                    return new Row(dataItemId, num, dictionary);
                }

                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                {
                    // The converter only reads; serializing through it throws.
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Report-level settings from the dataset's CurrReport object: request action, invoice
            /// payloads, license, locale and formatting rules. Several setters turn the incoming
            /// format strings into .NET patterns as they are read.
            /// </summary>
            public class CurrReportValues
            {
                public string Json;

                public string JsonVersion;

                public string JsonProfile;

                public string Pdf;

                public string Xml;

                public int Version;

                public BcLicense License;

                public string CompanyName;

                public string EnvironmentName;

                public bool IsProduction;

                public string UserId;

                public int GlobalLanguage;

                private int formatLanguage;

                internal ReportAction2 reportAction;

                public string PrinterName;

                public Report.LocalPrinterSettings LocalPrinterSettings;

                public string SerialNumber;

                public string Caption;

                public string Name;

                public int No;

                public string AppVersion;

                public string BCVersion;

                /// <summary>
                /// System time zones keyed by id, built on the first TimeZone set.
                /// </summary>
                private Dictionary<string, TimeZoneInfo> timeZones;

                /// <summary>
                /// Group and decimal separators taken from DecimalFormat; '\0' means none was
                /// found.
                /// </summary>
                private char decimalGroupChar;

                private char decimalSeparatorChar;

                private string dateFormat;

                private string timeFormat;

                public string JsonDocumentType;

                public string Localization;

                /// <summary>
                /// Zone used by SetTimeZone; null until TimeZone is set.
                /// </summary>
                public TimeZoneInfo timeZoneInfo;

                /// <summary>
                /// Builds CII invoice XML from Json, which must be a serialized InvoiceDescriptor.
                /// The resolver lets private setters be filled, and non-public constructors are
                /// allowed. JsonVersion and JsonProfile select the ZUGFeRD version and profile, and
                /// the method throws when JsonDocumentType does not parse to ZugFeRD.
                /// </summary>
                public string ZugFeRDXml()
                {
                    if (!Enum.TryParse(JsonDocumentType, out PdfJson.JsonDocumentTypeEnum zugFeRd) || zugFeRd != PdfJson.JsonDocumentTypeEnum.ZugFeRD)
                    {
                        throw new Exception("Wrong usage: ZugFeRdXml() requires 'ZugFeRD' BC document type and was " + JsonDocumentType);
                    }
                    var invoiceDescriptorConfig = new JsonSerializerSettings
                    {
                        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                        DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                        ContractResolver = new BcContractResolver()
                    };

                    var loadedInvoiceDescriptor = JsonConvert.DeserializeObject<InvoiceDescriptor>(Json, invoiceDescriptorConfig);

                    var zugferdVersion = ZugferdProfileHelper.bcg(ZugferdProfileHelper.fs(JsonVersion));
                    var profile = ZugferdProfileHelper.bch(ZugferdProfileHelper.bcf(JsonProfile));
                    using (var stream = new MemoryStream())
                    {
                        loadedInvoiceDescriptor.Save(stream, zugferdVersion, profile, ZUGFeRDFormats.CII);

                        return Encoding.UTF8.GetString(stream.ToArray());
                    }
                }

                /// <summary>
                /// Unknown names fall back to Default. This Enum.TryParse overload is
                /// case-sensitive and also accepts numeric strings, including numbers that match no
                /// member.
                /// </summary>
                public string ReportAction
                {
                    set
                    {
                        if (!Enum.TryParse(value, out reportAction))
                        {
                            reportAction = ReportAction2.Default;
                        }
                    }
                    get => reportAction.ToString();
                }

                /// <summary>
                /// Setting it also switches the current thread's culture. An LCID that CultureInfo
                /// rejects is ignored for the culture, but the value is still stored.
                /// </summary>
                public int FormatLanguage
                {
                    get => formatLanguage;
                    set
                    {
                        try
                        {
                            Thread.CurrentThread.CurrentCulture = new CultureInfo(value);
                        }
                        catch
                        {
                        }
                        formatLanguage = value;
                    }
                }

                /// <summary>
                /// Write-only. An id that is not found selects UTC.
                /// </summary>
                public string TimeZone
                {
                    set
                    {
                        if (timeZones == null)
                        {
                            timeZones = new Dictionary<string, TimeZoneInfo>();
                            foreach (var tz in TimeZoneInfo.GetSystemTimeZones())
                                timeZones.Add(tz.Id, tz);
                        }
                        if (!timeZones.TryGetValue(value, out timeZoneInfo))
                            timeZoneInfo = TimeZoneInfo.Utc;
                    }
                }

                /// <summary>
                /// Converts a UTC or unspecified-kind time into the zone chosen through TimeZone.
                /// TimeZone must be set first, because ConvertTimeFromUtc rejects a null zone.
                /// </summary>
                public DateTime SetTimeZone(DateTime dateTime)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(dateTime, timeZoneInfo);
                }

                /// <summary>
                /// Reads the separators from a sample number written with the digit 1. Scanning
                /// from the end and skipping '1's, the first other character is the decimal
                /// separator and the next is the group separator. Example: 1,111.11 gives '.' and
                /// ','; 1111,11 gives ',' and no group separator.
                /// </summary>
                public string DecimalFormat
                {
                    set
                    {
                        decimalGroupChar = '\0';
                        decimalSeparatorChar = '\0';
                        for (int i = value.Length - 1; i >= 0; i--)
                        {
                            if (value[i] == '1') continue;
                            if (decimalSeparatorChar == '\0') decimalSeparatorChar = value[i];
                            else
                            {
                                decimalGroupChar = value[i];
                                break;
                            }
                        }
                    }
                }

                /// <summary>
                /// For one StringTable.gp AppVersion, the number format of the GlobalLanguage
                /// culture is used. Otherwise separators come from DecimalFormat and only the
                /// currency symbol from that culture; a missing group separator becomes an empty
                /// string.
                /// </summary>
                internal NumberFormatInfo GetNumberFormat()
                {
                    if (AppVersion == StringTable.gp(1812819488))
                    {
                        return CultureInfo.GetCultureInfo(GlobalLanguage).NumberFormat;
                    }
                    return new NumberFormatInfo()
                    {
                        NumberDecimalSeparator = decimalSeparatorChar.ToString(),
                        NumberGroupSeparator = decimalGroupChar != '\0' ? decimalGroupChar.ToString() : string.Empty,
                        CurrencySymbol = CultureInfo.GetCultureInfo(GlobalLanguage).NumberFormat.CurrencySymbol
                    };
                }

                /// <summary>
                /// Uses a default StringTable.gp format with the dataset's separators.
                /// </summary>
                internal string FormatDecimal(decimal value)
                {
                    return value.ToString(StringTable.gp(1812819538), GetNumberFormat());
                }

                internal string FormatDecimalWith(decimal value, string format)
                {
                    return value.ToString(format ?? StringTable.gp(1812819546), GetNumberFormat());
                }

                /// <summary>
                /// Turns the dataset's date pattern into a .NET pattern through a chain of
                /// StringTable.gp replacements applied in order, so later ones see the output of
                /// earlier ones. For one AppVersion, the pattern is first rebuilt from the
                /// GlobalLanguage culture, so GlobalLanguage must already be set.
                /// </summary>
                public string DateFormat
                {
                    set
                    {
                        if (AppVersion == StringTable.gp(1812819488))
                        {
                            DateTime sampleDate = new DateTime(1980, 5, 6);
                            var cultureInfo = CultureInfo.GetCultureInfo(GlobalLanguage);
                            var pattern = sampleDate.ToString(StringTable.gp(1812819521), cultureInfo);
                            value = value.Contains(StringTable.gp(1812819529)) ? pattern : pattern.Replace(StringTable.gp(1812819568), StringTable.gp(1812819581));
                        }
                        var jsonDateFormatBuilder = new StringBuilder(value);
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812819581), StringTable.gp(1812819556));
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812819529), StringTable.gp(1812819556));
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812795795), StringTable.gp(1812795802));
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812795777), StringTable.gp(1812795785));
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812795825), StringTable.gp(1812795832));
                        jsonDateFormatBuilder = jsonDateFormatBuilder.Replace(StringTable.gp(1812795815), StringTable.gp(1812819521));

                        dateFormat = jsonDateFormatBuilder.ToString();
                    }

                    get => dateFormat;
                }

                /// <summary>
                /// Reads a fixed layout: year from characters 0 to 3, month from 5 and 6, day from
                /// 8 and 9. The characters in between are not checked, and shorter strings throw.
                /// </summary>
                internal DateTime ParseDate(string formatString)
                {
                    var year = int.Parse(formatString.Substring(0, 4));
                    var month = int.Parse(formatString.Substring(5, 2));
                    var day = int.Parse(formatString.Substring(8, 2));
                    return new DateTime(year, month, day);
                }

                /// <summary>
                /// A value equal to a StringTable.gp constant gives empty text; any other value is
                /// parsed and written with DateFormat.
                /// </summary>
                internal string FormatDate(string formatString)
                {
                    return formatString != StringTable.gp(1812795823) ? ParseDate(formatString).ToString(DateFormat) : string.Empty;
                }

                /// <summary>
                /// For one AppVersion, the culture's long time pattern replaces the given value.
                /// Otherwise the value is converted through a chain of StringTable.gp replacements
                /// applied in order.
                /// </summary>
                public string TimeFormat
                {
                    set
                    {
                        if (AppVersion == StringTable.gp(1812819488))
                        {
                            timeFormat = CultureInfo.GetCultureInfo(GlobalLanguage).DateTimeFormat.LongTimePattern;
                        }
                        else
                        {
                            var jsonTimeFormatBuilder = new StringBuilder(value);
                            jsonTimeFormatBuilder = jsonTimeFormatBuilder.Replace(StringTable.gp(1812795870), StringTable.gp(1812795845));
                            jsonTimeFormatBuilder = jsonTimeFormatBuilder.Replace(StringTable.gp(1812795852), StringTable.gp(1812795899));
                            jsonTimeFormatBuilder = jsonTimeFormatBuilder.Replace(StringTable.gp(1812795874), StringTable.gp(1812795881));
                            jsonTimeFormatBuilder = jsonTimeFormatBuilder.Replace(StringTable.gp(1812795664), StringTable.gp(1812795679));
                            jsonTimeFormatBuilder = jsonTimeFormatBuilder.Replace(StringTable.gp(1812795654), StringTable.gp(1812795661));
                            timeFormat = jsonTimeFormatBuilder.ToString();
                        }
                    }
                    get => timeFormat;
                }

                /// <summary>
                /// Reads hours from characters 0 and 1, minutes from 3 and 4, and seconds from 6
                /// and 7, placed on today's date. Example: 14:05:09 gives 14, 5 and 9.
                /// </summary>
                internal DateTime ParseTime(string formatString)
                {
                    var hour = int.Parse(formatString.Substring(0, 2));
                    var minute = int.Parse(formatString.Substring(3, 2));
                    var second = int.Parse(formatString.Substring(6, 2));
                    return new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, hour, minute, second);
                }

                internal string FormatTime(string jsonDateString)
                {
                    return ParseTime(jsonDateString).ToString(TimeFormat);
                }

                /// <summary>
                /// Makes properties with a non-public setter writable during deserialization, so
                /// InvoiceDescriptor members with private setters get filled.
                /// </summary>
                internal sealed class BcContractResolver : DefaultContractResolver
                {
                    public BcContractResolver()
                    {
                    }

                    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
                    {
                        JsonProperty property = base.CreateProperty(member, memberSerialization);
                        if (!property.Writable)
                        {
                            if (member is PropertyInfo propertyInfo)
                            {
                                property.Writable = propertyInfo.GetSetMethod(true) != null;
                            }
                        }
                        return property;
                    }
                }

                /// <summary>
                /// License details from the dataset; RunMore logs the tenant ids, domain and SKUs.
                /// </summary>
                public class BcLicense
                {
                    public string BcTenantId;
                    public string AadTenantId;
                    public string AadTenantDomain;
                    public Sku[] Skus;
                    public bool Licensed;
                    public string PerUserOfferPlan;
                }

                public class Sku
                {
                    public string SkuPartNumber;
                    public int ConsumedUnits;
                }
            }

            public partial class Row
            {
                public string DataItemId;
                public int DataSetId;
                public string nextDataItemId;
                public bool NewPageWithoutTransportTotals;
                public bool NewPage;
                public Dictionary<string, object> Columns;

                /// <summary>
                /// Boolean merge: once a column is true it stays true. Example: existing false with
                /// new true gives true, and existing true with new false stays true. A value typed
                /// as object picks the other overload.
                /// </summary>
                internal void SetColumnValue(string key, bool value)
                {
                    if (Columns.ContainsKey(key))
                    {
                        Columns[key] = Convert.ToBoolean(Columns[key]) | value;
                    }
                    else
                    {
                        Columns.Add(key, value);
                    }
                }

                internal void SetColumnValue(string key, object value)
                {
                    if (Columns.ContainsKey(key))
                    {
                        Columns[key] = value;
                    }
                    else
                    {
                        Columns.Add(key, value);
                    }
                }

                /// <summary>
                /// Returns the stored value converted by its option column. Dates and times become
                /// DateTime, empty or StringTable.gp marker values become null, and images become
                /// image objects. found reports only whether the key exists, so a found value can
                /// still be null.
                /// </summary>
                internal object GetValue(string key, CurrReportValues currReport, out bool found)
                {
                    if (found = Columns.TryGetValue(key, out var value))
                    {
                        if (Columns.TryGetValue(key + StringTable.gp(1812795409), out var postfix))
                        {
                            string kind = (string)postfix;
                            if (kind == StringTable.gp(1812795583))
                            {
                                value = (string)value == string.Empty || (string)value == StringTable.gp(1812795823)
                                  ? null
                                  : (object)currReport.ParseDate((string)value);
                            }
                            else if (kind == StringTable.gp(1812795556))
                            {
                                value = (string)value == string.Empty || (string)value == StringTable.gp(1812795402)
                                  ? null
                                  : (object)currReport.ParseTime((string)value);
                            }
                            else if (kind == StringTable.gp(1812795421))
                            {
                                if (!string.IsNullOrEmpty((string)value))
                                {
                                    return ImageFactory.bcw(Convert.FromBase64String((string)value));
                                }
                                return string.Empty;
                            }
                        }
                        return value;
                    }
                    return null;
                }

                /// <summary>
                /// When the column is missing, falls back to a multi-language label resolved with
                /// lcid and the global language.
                /// </summary>
                internal object GetValue(string key, CurrReportValues currReport, out bool found, int lcid, Dictionary<string, string> labels)
                {
                    object baseValue = GetValue(key, currReport, out found);
                    if (!found && labels.TryGetValue(key, out string mlPattern))
                    {
                        found = true;
                        return TalraRen.MultiLanguageString.GetResourceML(mlPattern, lcid, currReport.GlobalLanguage, true);
                    }
                    return baseValue;
                }
            }

            public partial class RowComparer : IComparer<SortRow>
            {
                private string[] sortCols;
                private bool ascending;

                /// <summary>
                /// Compares two records field by field in sortCols order, and the first field that
                /// differs decides; ascending false reverses the result. A field missing from
                /// either row is skipped. The comparison follows the type of x's value, and types
                /// other than string, decimal, int, long and DateTime count as equal.
                /// </summary>
                public int Compare(SortRow x, SortRow y)
                {
                    foreach (var col in sortCols)
                    {
                        if (x.Row.Columns.TryGetValue(x.Row.DataItemId + StringTable.gp(1812795451) + col, out var objColX))
                        {
                            if (y.Row.Columns.TryGetValue(y.Row.DataItemId + StringTable.gp(1812795451) + col, out var objColY))
                            {
                                int comp = 0;
                                if (objColX is string)
                                {
                                    comp = string.Compare(objColX as string, objColY as string);
                                }
                                else if (objColX is decimal)
                                {
                                    comp = ((decimal)objColX > (decimal)objColY) ? 1 : ((decimal)objColX < (decimal)objColY) ? -1 : 0;
                                }
                                else if (objColX is int)
                                {
                                    comp = ((int)objColX) - ((int)objColY);
                                }
                                else if (objColX is long)
                                {
                                    comp = ((long)objColX > (long)objColY) ? 1 : ((long)objColX < (long)objColY) ? -1 : 0;
                                }
                                else if (objColX is DateTime)
                                {
                                    comp = DateTime.Compare((DateTime)objColX, (DateTime)objColY);
                                }

                                if (comp != 0)
                                {
                                    return ascending ? comp : -comp;
                                }
                            }
                        }
                    }
                    return 0;
                }
            }

            public partial class SortRow
            {
                /// <summary>
                /// A record row and the descendant rows that move with it during sorting.
                /// </summary>
                internal Row Row;
                internal List<Row> children;
            }

            internal delegate string ValueFormatter(bool value);
        }

        public partial class FieldValuesType : ScriptValues
        {
            private readonly FieldCaptionsType fieldCaptions;

            private readonly FieldExtensionsType fieldExtensions;

            private readonly FieldLookupsType fieldLookups;

            private readonly FieldGroupsType fieldGroups;

            private readonly FieldOptionsType fieldOptions;

            private readonly FieldFilter lastRecordCheck;

            /// <summary>
            /// Script-facing view of one data item's columns, addressed by prefix. It builds the
            /// caption, lookup, group, extension and option views over the same root and prefix. It
            /// records the item, without its trailing '$', in ProcessedItems. tableFilter is the
            /// callback that IsLastRecord uses.
            /// </summary>
            internal FieldValuesType(BCData root, string prefix, Address utils, FieldValueGetter format, FieldFilter tableFilter = null)
                : base(root, prefix, null)
            {
                lastRecordCheck = tableFilter;
                fieldGroups = new FieldGroupsType(root, prefix, utils);
                fieldCaptions = new FieldCaptionsType(root, prefix);
                fieldLookups = new FieldLookupsType(root, prefix);
                fieldExtensions = new FieldExtensionsType(root, prefix, format);
                fieldOptions = new FieldOptionsType(root, prefix);
                root.ProcessedItems.Add(prefix.TrimEnd('$'));
            }

            public override object this[string key] => base[key];

            public FieldCaptionsType FieldCaptions => fieldCaptions;
            public FieldGroupsType FieldGroups => fieldGroups;
            public FieldLookupsType FieldLookups => fieldLookups;
            public FieldExtensionsType FieldExtensions => fieldExtensions;
            public FieldOptionsType FieldOptions => fieldOptions;

            /// <summary>
            /// A missing caption gives empty text.
            /// </summary>
            public string GetCaption()
            {
                return (string)this[StringTable.gp(1812798608)] ?? string.Empty;
            }

            /// <summary>
            /// Convert.ToInt32 turns a missing value into 0.
            /// </summary>
            public int GetOptionValue(string ExternalFieldName)
            {
                return Convert.ToInt32(this[ExternalFieldName + StringTable.gp(1812798598)]);
            }

            public string GetFilter(string externalFieldName)
            {
                return (string)this[externalFieldName + StringTable.gp(1812798640)] ?? string.Empty;
            }

            public string GetFilters()
            {
                return (string)this[StringTable.gp(1812798630)] ?? string.Empty;
            }

            /// <summary>
            /// Dots in each name become '$'. The value stored under that column plus a
            /// StringTable.gp suffix is copied into the plain column when present. Example:
            /// Customer.Balance copies from itemPrefix + Customer$Balance plus the suffix into
            /// itemPrefix + Customer$Balance.
            /// </summary>
            public void CalcFields(params string[] ExternalFieldNames)
            {
                foreach (string name in ExternalFieldNames)
                {
                    var columnName = itemPrefix + name.Replace('.', '$');
                    var value = currentRow.GetValue(columnName + StringTable.gp(1812798676), currentReportValues, out bool found);
                    if (found)
                    {
                        currentRow.Columns[columnName] = value;
                    }
                }
            }

            public void SetAutoCalcFields(params string[] ExternalFieldNames)
            {
                CalcFields(ExternalFieldNames);
            }

            public string GetSalutation()
            {
                return (string)this[StringTable.gp(1812798666)] ?? string.Empty;
            }

            /// <summary>
            /// Delegates to the tableFilter callback; RecordType passes null for it and overrides
            /// this method.
            /// </summary>
            public virtual bool IsLastRecord()
            {
                return lastRecordCheck(itemPrefix.TrimEnd('$'));
            }

            public class FieldCaptionsType : ScriptValues
            {
                /// <summary>
                /// Keys get a StringTable.gp suffix after the prefix, and string captions are
                /// word-wrapped for the row's language column or the global language.
                /// </summary>
                internal FieldCaptionsType(BCData root, string prefix) : base(root, prefix + StringTable.gp(1812798850), null) { }

                public override object this[string key]
                {
                    get
                    {
                        var value = base[key];
                        if (!(value is string))
                        {
                            return value;
                        }
                        return WordWrap.WrapText(value as string, currentRow.Columns.TryGetValue(StringTable.gp(1812796818), out var languageId)
                          ? Convert.ToInt32(languageId) : currentReportValues.GlobalLanguage);
                    }
                }
            }

            public partial class FieldExtension
            {
                /// <summary>
                /// Formatting callback passed down from FieldExtensionsType.
                /// </summary>
                internal FieldValueGetter extensionGetter;
                protected ScriptValues This;
                protected string ExternalFieldName;
                private Address addressFormatter;

                public bool HasValue
                {
                    get
                    {
                        // True unless the getter returns an empty string; a non-string result
                        // counts as a value.
                        return extensionGetter(This.itemPrefix + ExternalFieldName, out var type, null) as string != string.Empty;
                    }
                }

                /// <summary>
                /// Returns caption, delimiter and value, or empty text when the value is empty. The
                /// caption is word-wrapped for languageId and falls back to the field name.
                /// Example: caption Amount, delimiter ': ' and value 10 give Amount: 10.
                /// </summary>
                public string Format(string delimter, string formatString, int languageId)
                {
                    string value = extensionGetter(This.itemPrefix + ExternalFieldName, out var source, formatString) as string;
                    if (string.IsNullOrEmpty(value))
                    {
                        return string.Empty;
                    }
                    string name = This.GetFieldValue(StringTable.gp(1812798850) + ExternalFieldName) as string;
                    if (name != null)
                    {
                        name = WordWrap.WrapText(name, languageId);
                    }
                    else
                    {
                        name = ExternalFieldName;
                    }
                    return name + delimter + value;
                }

                private int GetLanguageId()
                {
                    return This.currentRow.Columns.TryGetValue(StringTable.gp(1812796818), out var val) ? Convert.ToInt32(val) : This.currentReportValues.GlobalLanguage;
                }

                public string Format(string delimter, string formatString)
                {
                    return Format(delimter, formatString, GetLanguageId());
                }

                public string Format(string delimter)
                {
                    return Format(delimter, null);
                }

                public string Format()
                {
                    return Format(StringTable.gp(1812798901), null);
                }

                public string FormatAddress()
                {
                    // The address overloads pass 1033 for both language arguments unless an lcid
                    // is supplied, which replaces only the first.
                    return addressFormatter.BuildSuffixedFormat(This.itemPrefix + ExternalFieldName, StringTable.gp(1812798908), 1033, 1033);
                }

                public string FormatAddress(string delimiter)
                {
                    return addressFormatter.BuildSuffixedFormat(This.itemPrefix + ExternalFieldName, delimiter, 1033, 1033);
                }

                public string FormatAddress(string delimiter, int lcid)
                {
                    return addressFormatter.BuildSuffixedFormat(This.itemPrefix + ExternalFieldName, delimiter, lcid, 1033);
                }

                public decimal Sum
                {
                    // An absent sum gives zero, a decimal passes through, and other values are
                    // converted.
                    get
                    {
                        var sum = This.GetFieldValue(ExternalFieldName + StringTable.gp(1812798884));
                        if (sum == null)
                        {
                            return decimal.Zero;
                        }

                        if (sum is decimal decimalSum)
                        {
                            return decimalSum;
                        }
                        return Convert.ToDecimal(sum);
                    }
                }

                public object Thumbnail
                {
                    // A string value is treated as base64 image data; any other value gives null.
                    get
                    {
                        object value = This.GetFieldValue(ExternalFieldName + StringTable.gp(1812798929));
                        return value is string stringValue ? ImageFactory.bcw(Convert.FromBase64String(stringValue)) : null;
                    }
                }

                public override string ToString()
                {
                    return Format();
                }
            }

            public class FieldExtensionsType : ScriptValues
            {
                private readonly FieldValueGetter extensionGetter;
                private readonly Address addressFormatter;

                internal FieldExtensionsType(BCData root, string prefix, FieldValueGetter format) : base(root, prefix, null)
                {
                    extensionGetter = format;
                    addressFormatter = root;
                }

                public override object this[string key]
                {
                    // Each key access builds a new FieldExtension over this view's prefix.
                    get => new FieldExtension(this, key, extensionGetter, addressFormatter);
                }
            }

            public class FieldGroup
            {
                private Address addressFormatter;
                private string groupName;

                public override string ToString()
                {
                    return addressFormatter.BuildSuffixedFormat(groupName, StringTable.gp(1812798908), 1033, 1033);
                }

                public string Format(string Delimiter)
                {
                    return addressFormatter.BuildSuffixedFormat(groupName, Delimiter, 1033, 1033);
                }

                public string Format(string Delimiter, int LanguageId)
                {
                    return addressFormatter.BuildSuffixedFormat(groupName, Delimiter, LanguageId, 1033);
                }
            }

            public class FieldGroupsType : ScriptValues
            {
                private Address addressFormatter;

                internal FieldGroupsType(BCData root, string prefix, Address address) : base(root, prefix, null)
                {
                    addressFormatter = address;
                }

                public override object this[string key]
                {
                    // Formats the prefixed group with a StringTable.gp default delimiter.
                    get => addressFormatter.BuildSuffixedFormat(itemPrefix + key, StringTable.gp(1812798908), 1033, 1033);
                }
            }

            public class FieldLookupsType : ScriptValues
            {
                /// <summary>
                /// Only string values under keys ending with a StringTable.gp suffix are
                /// word-wrapped; others pass through.
                /// </summary>
                internal FieldLookupsType(BCData root, string prefix) : base(root, prefix + StringTable.gp(1812798912), null) { }

                public override object this[string key]
                {
                    get
                    {
                        var value = base[key];
                        if (!(value is string) || !key.EndsWith(StringTable.gp(1812798435)))
                        {
                            return value;
                        }
                        return WordWrap.WrapText(value as string, currentRow.Columns.TryGetValue(StringTable.gp(1812796818), out var languageId)
                          ? Convert.ToInt32(languageId) : currentReportValues.GlobalLanguage);
                    }
                }
            }

            public class FieldOptionType : FieldOptionTypeInternal
            {
                internal FieldOptionType(ScriptValues scriptValues, string prefix) : base(scriptValues, prefix)
                {
                }

                public object Item => this[StringTable.gp(1812798964)];

                public override string ToString() => (string)GetFieldValue(StringTable.gp(1812798945));
            }

            public class FieldOptionTypeInternal : ScriptValues
            {
                internal FieldOptionTypeInternal(ScriptValues scriptValues, string prefix) : base(scriptValues, prefix)
                {
                }

                /// <summary>
                /// Option names and values are parallel comma-separated lists. The value at the
                /// index whose name, made a valid id, equals key is returned. Example: names A,B
                /// and values 1,2, with key equal to B's valid id, give 2. One StringTable.gp key
                /// is first mapped to another that must match a name exactly. No match, or a
                /// missing list, throws.
                /// </summary>
                public override object this[string key]
                {
                    get
                    {
                        var optionNamesString = (string)currentRow.GetValue(itemPrefix + StringTable.gp(1812798740), currentReportValues, out bool exists);
                        var optionValuesString = (string)currentRow.GetValue(itemPrefix + StringTable.gp(1812798945), currentReportValues, out bool exists1);
                        if (exists && exists1)
                        {
                            var optionNames = optionNamesString.Split(',');
                            if (key == StringTable.gp(1812798728)) key = StringTable.gp(1812819748);

                            for (int i = 0; i < optionNames.Length; i++)
                            {
                                if (key == StringTable.gp(1812819748) ? optionNames[i] == StringTable.gp(1812819748) : Utils.CreateValidId(optionNames[i]) == key)
                                {
                                    var optionValues = optionValuesString.Split(',');
                                    if (i < optionValues.Length)
                                    {
                                        return optionValues[i];
                                    }
                                }
                            }
                        }
                        throw new Exception(StringTable.gp(1812798772) + key + StringTable.gp(1812798757) + optionNamesString + StringTable.gp(1812798785));
                    }
                }
            }

            public class FieldOptionsType : ScriptValues
            {
                internal FieldOptionsType(BCData root, string prefix) : base(root, prefix + StringTable.gp(1812798792), null) { }

                public override object this[string key]
                {
                    // The new option's prefix is itemPrefix cut just after the first character of
                    // the first StringTable.gp match, plus key. With no match the cut is empty and
                    // the prefix is key alone.
                    get => new FieldOptionType(this, itemPrefix.Substring(0, itemPrefix.IndexOf(StringTable.gp(1812798844)) + 1) + key);
                }
            }

            internal delegate object FieldValueGetter(string key, out string type, string format);

            internal delegate bool FieldFilter(string dataItemId);
        }

        public class InvoiceJson
        {
            private InvoiceDescriptor invoice;

            private string error;

            public InvoiceDescriptor Invoice { get => invoice; set => invoice = value; }

            public string Error { get => error; set => error = value; }
        }

        /// <summary>
        /// Response for PDF inspection; attachments are keyed by file name and hold base64 content.
        /// </summary>
        public class PdfJson : InvoiceJson
        {
            public enum JsonDocumentTypeEnum
            {
                Pdf = 0,
                ZugFeRD = 1
            }

            private JsonDocumentTypeEnum documentType;

            private Dictionary<string, string> attachments = new Dictionary<string, string>();

            private string subject;

            private string producer;

            private string author;

            private string title;

            private DateTime? creationDate;

            public PdfJson()
            {
            }

            public JsonDocumentTypeEnum DocumentType { get => documentType; set => documentType = value; }

            public Dictionary<string, string> Attachements { get => attachments; set => attachments = value; }

            public string Subject { get => subject; set => subject = value; }

            public string Producer { get => producer; set => producer = value; }

            public string Author { get => author; set => author = value; }

            public string Title { get => title; set => title = value; }

            public DateTime? CreationDate { get => creationDate; set => creationDate = value; }
        }

        /// <summary>
        /// Record cursor for scripts over a JSON array held in the item's filter column. Next walks
        /// the array and copies each record's fields, unprefixed, into the current row. A changed
        /// filter text restarts the walk.
        /// </summary>
        public class RecordType : FieldValuesType
        {
            private dynamic currentRecord;
            private string lastFilter;
            private int recordIndex = -1;

            internal RecordType(BCData root, string prefix, Address utils, FieldValueGetter format) : base(root, prefix, utils, format, null)
            {
            }

            public bool Get(params object[] parameters)
            {
                return Convert.ToBoolean(this[StringTable.gp(1812798717)]);
            }

            /// <summary>
            /// Example: with filter text [{"a":1},{"a":2}], the first call sets a to 1, the second
            /// sets it to 2, and the third returns false. The count is read by reflection from the
            /// parsed value's Count property. With no filter text the method returns false.
            /// </summary>
            public bool Next()
            {
                if (lastFilter != null && (string)this[StringTable.gp(1812798701)] != lastFilter)
                {
                    currentRecord = null;
                    recordIndex = -1;
                }
                if (currentRecord == null && recordIndex == -1)
                {
                    lastFilter = (string)this[StringTable.gp(1812798701)];
                    if (lastFilter != null)
                    {
                        currentRecord = JsonConvert.DeserializeObject(lastFilter);
                        recordIndex = 0;
                    }
                }
                if (recordIndex >= 0)
                {
                    dynamic recordCount = ((object)currentRecord).GetType().GetProperty(StringTable.gp(1812798467)).GetValue(currentRecord);
                    if (recordIndex < recordCount)
                    {
                        foreach (KeyValuePair<string, JToken> field in (JObject)currentRecord[recordIndex])
                        {
                            currentRow.Columns[field.Key] = field.Value.ToObject<object>();
                        }
                        recordIndex++;
                        return true;
                    }
                }
                return false;
            }

            public bool First()
            {
                return Get();
            }

            public void SetFilter(string ExternalFieldName, string Filter)
            {
            }

            public void Reset()
            {
                Get();
            }

            public void SetRange(string ExternalFieldName, object from, object to)
            {
            }

            public void SetRange(string ExternalFieldName, object value)
            {
            }

            /// <summary>
            /// Before Next has parsed anything, true only when there is no filter text; afterwards,
            /// true once every record has been read.
            /// </summary>
            public override bool IsLastRecord()
            {
                if (currentRecord == null)
                {
                    return this[StringTable.gp(1812798701)] == null;
                }
                dynamic recordCount = ((object)currentRecord).GetType().GetProperty(StringTable.gp(1812798467)).GetValue(currentRecord);
                return (bool)(recordIndex >= recordCount);
            }
        }

        public partial class ScriptValues
        {
            /// <summary>
            /// Row the script reads; RecordType.Next writes record fields into it.
            /// </summary>
            internal BCData.Row currentRow;
            internal BCData.CurrReportValues currentReportValues;
            internal PageRows reportExecution;
            internal string itemPrefix;

            /// <summary>
            /// Prefixes key with itemPrefix and reads it from currentRow. With a reportExecution,
            /// the overload with label fallback is used, given GetTotalPages() and Options. Missing
            /// keys give null.
            /// </summary>
            internal object GetFieldValue(string key)
            {
                key = itemPrefix + key;
                bool found;
                object value = reportExecution == null
                    ? currentRow.GetValue(key, currentReportValues, out found)
                    : currentRow.GetValue(key, currentReportValues, out found, reportExecution.GetTotalPages(), reportExecution.Options);
                if (found)
                {
                    return value;
                }
                return null;
            }

            public virtual object this[string key]
            {
                get
                {
                    return GetFieldValue(key);
                }
                set
                {
                }
            }
        }

        /// <summary>
        /// Request actions, parsed by name or number from CurrReport.ReportAction; ToReportType
        /// maps the save actions to output formats.
        /// </summary>
        internal enum ReportAction2
        {
            Default = 0,
            EncodePdf = 1,
            PrintPdfOnServer = 2,
            SaveAsHtml = 3,
            SaveAsWord = 4,
            LicenseCheck = 5,
            SaveAsExcelDataset = 6,
            Preview = 7,
            SaveAsExcel = 8,
            PrintOnServer = 9,
            IsServerPrinter = 10,
            Print = 11,
            Json2Xml = 12,
            Pdf2Json = 13,
            AddAttachment2Pdf = 14,
            Xml2Json = 15,
            GetLayout = 16,
        }
    }
}

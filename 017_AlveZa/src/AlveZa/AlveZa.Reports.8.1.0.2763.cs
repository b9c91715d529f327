/*
 * Turns data-item field lists, table key fields and row columns into ordered sequences of column
 * indexes, field numbers and values for report rendering, beside plain enums, interfaces,
 * delegates and field holders. PageRows reads the FieldListsByItem, DataItems and HasChangedTotal
 * of its pn object to decide which column indexes to emit. BCData.Iterate refills one shared
 * ScratchRow per stored row. NavRecordSource compares the current record's key fields with the
 * following record through a reused secondary record. Every sequence method is an iterator, so
 * none of its work runs until the caller enumerates it.
 */
using AlveZa;
using AlveZa.ClientHelpers;
using AlveZa.Controls;
using AlveZa.PrinterSettings;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal sealed class InvoiceFormats
{
    internal enum InvoiceProfile
    {
        None,
        Minimum,
        Basic,
        Comfort,
        Extended,
        BasicWL,
        EN16931,
        XRechnung,
        XRechnung1
    }
    internal enum InvoiceVersion { Version1, Version2, Version21, Version23 };
}

internal enum LoopAction
{
    Skip,
    Break,
    Quit
}

internal interface IRecordSource
{
    ICursor OpenCursor();
}

internal static class ValueNodes
{
    internal sealed partial class ContainedNode : ValueNode<int>, IRecordSource, IValueContainer<int>, IFlushable, ICursor
    {
        private int start;
        private int end;
        private int step;
        private int count;
        public int Total;
        private int index;
        private int limit;
        private IValueContainer<int> inner;
        private int innerIndex;
    }
    internal sealed partial class SimpleNode : ValueNode<int>, IRecordSource, IValueContainer<int>, IFlushable, ICursor
    {
        private int first;
        private int last;
        private int index;
        private int value;
    }
    internal sealed partial class IndexedNode : ValueNode<int>, IRecordSource, IValueContainer<int>, IFlushable, ICursor
    {
        private int start;
        private int end;
        private int index;
        private int value;
        public int Precision;
        private int scale;
        private IValueContainer<int> inner;
    }
}

internal interface ICursor
{
    bool Advance();
    object CurrentValue();
    void Reset();
}

internal interface IFlushable
{
    void Flush();
}

internal delegate void FieldWriter(AlveZa.Report.AddressRecord record, string fieldName, object value);

internal sealed class DocumentInfo
{
    internal int Copies;
    internal int Width;
    internal string Title;
    internal string Author;
    internal string Subject;
    internal string Keywords;
    internal string Creator;
    internal string Producer;
    internal bool IsEnabled;
}

internal delegate object FieldReader(AlveZa.Report.AddressRecord record, string fieldName);

namespace AlveZa
{
    /// <summary>
    /// Class ImageOrPdf.
    /// </summary>
    public class ImageOrPdf
    {
        /// <summary>
        /// The image included in the report
        /// </summary>
        public System.Drawing.Image Image;
        /// <summary>
        /// The pdf included in the report
        /// </summary>
        public byte[] Pdf;
    }
    /// <summary>
    /// Enum ZoomMode
    /// </summary>
    public enum ZoomMode
    {
        ActualSize,
        FullPage,
        PageWidth,
        TwoPages,
        Custom
    }
}
namespace AlveZa
{
    public partial class BcReport : Report
    {
        internal sealed partial class PageRows : Report.ReportHost
        {
            /// <summary>
            /// Yields the requested indexes whose columns belong to the first field, in list order,
            /// whose total changed, or to any later field. Example: with fields [A,B,C] and a
            /// changed total first found on B, it yields C's matching indexes, then B's. It yields
            /// nothing when no total changed or ColumnIndexes is null.
            /// </summary>
            internal IEnumerable<int> SelectChangedIndexes(string dataItemId, int[] indexes)
            {
                // An empty request yields nothing, even for a data item that has no field list.
                if (indexes.Length == 0)
                {
                    yield break;
                }
                if (this.pn.FieldListsByItem.TryGetValue(dataItemId, out var fields))
                {
                    var item = this.pn.DataItems[dataItemId];
                    if (item.ColumnIndexes != null)
                    {
                        // The scan stops at the first field that passes HasChangedTotal; fields
                        // before it are never emitted.
                        for (int i = 0; i < fields.Fields.Length; i++)
                        {
                            if (!this.pn.HasChangedTotal(Utils.CreateValidId(fields.Fields[i]), dataItemId))
                            {
                                continue;
                            }
                            // Walks from the last field back down to the changed one, so deeper
                            // fields come first in the output.
                            for (int j = fields.Fields.Length - 1; j >= i; j--)
                            {
                                // Every column is scanned for each field, and only indexes that
                                // occur in both the column map and the request are yielded;
                                // duplicates in indexes are yielded more than once.
                                foreach (var column in item.ColumnIndexes)
                                {
                                    if (fields.Fields[j] != column.Key)
                                    {
                                        continue;
                                    }
                                    foreach (int index in indexes)
                                    {
                                        if (column.Value == index)
                                        {
                                            yield return index;
                                        }
                                    }
                                }
                            }
                            // Only the first changed field drives the output; later changed fields
                            // add nothing more.
                            break;
                        }
                    }
                }
                else
                {
                    // A data item with no field list passes every requested index through
                    // unchanged and in order.
                    foreach (int index in indexes)
                    {
                        yield return index;
                    }
                }
            }
            /// <summary>
            /// Yields the column index of each field in the data item's field list, from last field
            /// to first, skipping fields that have no column. The requested indexes are only
            /// returned as they stand when no field list can be found or parsed.
            /// </summary>
            internal IEnumerable<int> SelectFieldIndexes(string dataItemId, int[] indexes)
            {
                var item = this.pn.DataItems[dataItemId];
                if (item.ColumnIndexes == null)
                {
                    yield break;
                }
                // A missing field list is parsed from the data item once and cached in
                // FieldListsByItem, so later calls skip the parse. When FilterText is null, fields
                // stays null and the pass-through branch runs.
                if (!this.pn.FieldListsByItem.TryGetValue(dataItemId, out var fields) && item.FilterText != null)
                {
                    fields = BcReport.ParseRegionFields(item).Item1;
                    if (fields != null)
                    {
                        this.pn.FieldListsByItem.Add(item.DataItemId, fields);
                    }
                }
                if (fields != null)
                {
                    // In this branch the indexes argument is ignored entirely.
                    for (int i = fields.Fields.Length - 1; i >= 0; i--)
                    {
                        if (item.ColumnIndexes.TryGetValue(fields.Fields[i], out int columnIndex))
                        {
                            yield return columnIndex;
                        }
                    }
                }
                else
                {
                    foreach (int index in indexes)
                    {
                        yield return index;
                    }
                }
            }
        }
        public partial class BCData : Address
        {
            /// <summary>
            /// Yields the same ScratchRow object once per stored row, overwriting it each time, so
            /// a caller must read or copy it before moving on.
            /// </summary>
            public override IEnumerable<BCData.Row> Iterate()
            {
                // Resetting here lets each new enumeration count rows from zero again.
                this.currentRowIndex = -1;
                foreach (var row in this.rows)
                {
                    this.ScratchRow.NewPage = row.NewPage;
                    this.ScratchRow.NewPageWithoutTransportTotals = row.NewPageWithoutTransportTotals;
                    this.ScratchRow.DataItemId = row.DataItemId;
                    this.currentRowIndex++;
                    // Gives each row a look-ahead at the next row's data item, or null on the last
                    // row. Example: with three rows, rows 0 and 1 get the DataItemId of rows 1 and
                    // 2, and row 2 gets null.
                    this.ScratchRow.nextDataItemId = (this.currentRowIndex >= this.rows.Count - 1) ? null : this.rows[this.currentRowIndex + 1].DataItemId;
                    foreach (var item in row.Columns)
                    {
                        if (this.currentRowIndex == 0)
                        {
                            // On the first row only, a key such as "Item$Name" is not passed to ta
                            // when ResolvedItems contains "Item". Keys without '$' always are.
                            int dollarIx = item.Key.IndexOf('$');
                            if (dollarIx == -1 || !this.ResolvedItems.Contains(item.Key.Substring(0, dollarIx)))
                            {
                                this.ScratchRow.ta(item.Key, item.Value);
                            }
                        }
                        else
                        {
                            this.ScratchRow.ta(item.Key, item.Value);
                        }
                        // Each column can be fanned out to extra column names listed for it. This
                        // runs even for a first-row key that was skipped above.
                        if (this.DuplicateSourceColumns != null)
                        {
                            List<string> srcItem;
                            if (this.DuplicateSourceColumns.TryGetValue(item.Key, out srcItem))
                            {
                                foreach (var colName in srcItem)
                                {
                                    this.ScratchRow.ta(colName, item.Value);
                                }
                            }
                        }
                    }
                    yield return this.ScratchRow;
                }
                yield break;
            }
        }
    }
}
namespace AlveZa
{
    public partial class Report
    {
        internal partial class NavRecordSource : AddressRecord
        {
            /// <summary>
            /// Yields key fields that are also in fieldNumbers, from the last key field down to the
            /// first one whose value differs from the following record. With key [1,2,3],
            /// fieldNumbers [2,3] and a difference first at field 2, it yields 3 then 2. It yields
            /// nothing when every key field matches.
            /// </summary>
            internal IEnumerable<int> GetChangedKeyFields(int[] fieldNumbers, bool skipComparison)
            {
                if (fieldNumbers == null)
                {
                    yield break;
                }
                // It stays false when skipComparison is set or no following record exists, so the
                // loop then treats the first key field as changed.
                bool first = false;
                if (!skipComparison)
                {
                    // The secondary record is created once, matching the temporary or
                    // non-temporary kind of Record, and reused on later calls.
                    if (this.secondaryRecord == null)
                    {
                        this.secondaryRecord = this.Record.IsTemporary
                            ? new Microsoft.Dynamics.Nav.Runtime.NavRecord(this.Record.Parent, this.Record.ObjectId.ObjectNumber, this.Record.MetaTable, this.Record.IsTemporary, this.Record, this.Record.CompanyName, default(Microsoft.Dynamics.Nav.Runtime.SecurityFiltering))
                            : new Microsoft.Dynamics.Nav.Runtime.NavRecord(this.Record.Parent, this.Record.ObjectId.ObjectNumber, default(Microsoft.Dynamics.Nav.Runtime.SecurityFiltering));
                    }
                    // The copy is refreshed from Record on every call and then advanced with
                    // NextRecord, so the values compared below belong to the record that follows.
                    this.secondaryRecord.ALCopy(this.Record, this.Record.IsTemporary);
                    first = this.secondaryRecord.NextRecord();
                }
                int[] c = this.GetKeyFieldNumbers();
                for (int i = 0; i < c.Length; i++)
                {
                    if (first && this.Record.GetFieldValue(c[i]).CompareTo(this.secondaryRecord.GetFieldValue(c[i])) == 0)
                        continue;

                    // Emits from the last key field back down to the first differing one, keeping
                    // only fields listed in fieldNumbers.
                    for (int j = (c.Length - 1); j >= i; j--)
                    {
                        if (Array.IndexOf(fieldNumbers, c[j]) < 0)
                        {
                            continue;
                        }
                        yield return c[j];
                    }
                    // Stops after the first differing key field, so later differences never widen
                    // the result.
                    yield break;
                }
                yield break;
            }
            /// <summary>
            /// Yields the key fields that also appear in fieldNumbers, in reverse key order. A null
            /// array yields nothing.
            /// </summary>
            internal IEnumerable<int> GetKeyFields(int[] fieldNumbers)
            {
                if (fieldNumbers == null)
                {
                    yield break;
                }
                this.Record.GetTableView().GetType().GetProperties();
                var tableView = this.Record.GetTableView();
                int[] c = this.GetKeyFieldNumbers();
                for (int i = (c.Length - 1); i >= 0; i--)
                {
                    if (Array.IndexOf(fieldNumbers, c[i]) < 0)
                    {
                        continue;
                    }
                    yield return c[i];
                }
                yield break;
            }
        }
        internal sealed partial class DesignerHost : ReportHost
        {
            /// <summary>
            /// Pairs each column name of the data item with the text form of the value ReadSetting
            /// returns for that name. It yields nothing when bhy gives a source that is not a
            /// DataItemHandler.
            /// </summary>
            internal IEnumerable<KeyValuePair<string, string>> GetColumnValues(string dataItemName)
            {
                NavRecordSource source = this.bhy(dataItemName);
                if (!(source is DataItemHandler))
                {
                    yield break;
                }
                foreach (Microsoft.Dynamics.Nav.Types.Metadata.MetaDataItemColumn col
                    in ((DataItemHandler)source).ColumnList)
                {
                    object val = this.ReadSetting(col.Name, out string str, null);
                    yield return new KeyValuePair<string, string>(col.Name, val.ToString());
                }
                yield break;
            }
            /// <summary>
            /// Enumerates every index tuple below counts, with the last position changing fastest.
            /// counts [2,3] yields [0,0], [0,1], [0,2], [1,0] and so on up to [1,2]. Any zero count
            /// yields nothing, and an empty counts with level 0 yields current once.
            /// </summary>
            internal IEnumerable<int[]> GetIndexCombinations(int[] current, int[] counts, int level)
            {
                if (level == counts.Length)
                {
                    // The same current array is yielded every time and is changed by later steps,
                    // so a caller keeping combinations must copy them.
                    yield return current;
                    yield break;
                }
                for (int index = 0; index < counts[level]; index++)
                {
                    // Fixes this position before recursing, so deeper levels cycle through all
                    // their values for each value here.
                    current[level] = index;
                    foreach (int[] combination in this.GetIndexCombinations(current, counts, level + 1))
                    {
                        yield return combination;
                    }
                }
                yield break;
            }
        }
    }
}

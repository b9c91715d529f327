using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Exceptions;

namespace AlveZa
{
    public partial class BcReport : Report
    {
        internal sealed partial class LookupCollection : Report.GroupDataProvider
        {
            /// <summary>
            /// Yields the indexes from the given list whose fields sit at or after the first
            /// changed field of the field list, walked from last field to first. With no field
            /// list, every given index is returned.
            /// </summary>
            internal IEnumerable<int> GetChangedIndexes(string dataItemId, int[] indexes)
            {
                // An empty index list can match nothing, so no lookup is done.
                if (indexes.Length == 0)
                {
                    yield break;
                }
                if (bcData.fieldLists.TryGetValue(dataItemId, out var fieldList))
                {
                    DataItem dataItem = bcData.dataItemsById[dataItemId];
                    if (dataItem.FieldIndexes == null)
                    {
                        yield break;
                    }
                    for (int first = 0; first < fieldList.Fields.Length; first++)
                    {
                        if (!bcData.HasChangedValue(Utils.CreateValidId(fieldList.Fields[first]), dataItemId))
                        {
                            continue;
                        }
                        // From the last field back to the first changed one, so inner groups come
                        // before outer ones.
                        for (int fieldPos = fieldList.Fields.Length - 1; fieldPos >= first; fieldPos--)
                        {
                            foreach (KeyValuePair<string, int> fieldIndex in dataItem.FieldIndexes)
                            {
                                if (fieldList.Fields[fieldPos] != fieldIndex.Key)
                                {
                                    continue;
                                }
                                foreach (int index in indexes)
                                {
                                    if (fieldIndex.Value == index)
                                    {
                                        yield return index;
                                    }
                                }
                            }
                        }
                        // Only the first changed field sets the break level, so the scan stops
                        // after it. If no field changed, nothing is yielded.
                        yield break;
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

            /// <summary>
            /// Yields the field indexes of the item's key fields, from last to first. Falls back to
            /// the given defaults only when no field list can be found or parsed.
            /// </summary>
            internal IEnumerable<int> GetKeyIndexes(string dataItemId, int[] defaultIndexes)
            {
                DataItem dataItem = bcData.dataItemsById[dataItemId];
                if (dataItem.FieldIndexes == null)
                {
                    yield break;
                }
                // The field list is parsed from the link key on first use and cached so later
                // calls skip the parse.
                if (!bcData.fieldLists.TryGetValue(dataItemId, out var fieldList) && dataItem.LinkKey != null)
                {
                    fieldList = BcReport.ParseFieldList(dataItem).Item1;
                    if (fieldList != null)
                    {
                        bcData.fieldLists.Add(dataItem.DataItemId, fieldList);
                    }
                }
                if (fieldList != null)
                {
                    for (int fieldPos = fieldList.Fields.Length - 1; fieldPos >= 0; fieldPos--)
                    {
                        int index;
                        if (dataItem.FieldIndexes.TryGetValue(fieldList.Fields[fieldPos], out index))
                        {
                            yield return index;
                        }
                    }
                }
                else
                {
                    foreach (int index in defaultIndexes)
                    {
                        yield return index;
                    }
                }
            }
        }

#if BCDATA_COLUMN_ENUMERATOR // older EnumerateRows; BcReport.cs holds the one its callers use (skipCount)
        public partial class BCData : Address
        {
            /// <summary>
            /// One shared settings row is reused and yielded for every row, so its values are only
            /// good until the next step of the loop.
            /// </summary>
            internal IEnumerable<Row> EnumerateRows()
            {
                currentRowIndex = -1;
                foreach (Row current in rows)
                {
                    settingsRow.NewPage = current.NewPage;
                    settingsRow.NewPageWithoutTransportTotals = current.NewPageWithoutTransportTotals;
                    settingsRow.DataItemId = current.DataItemId;
                    currentRowIndex++;
                    // The id of the next data item is kept so a caller can tell when the current
                    // item ends. It is null on the last row.
                    settingsRow.nextDataItemId = ((currentRowIndex < rows.Count - 1) ? rows[currentRowIndex + 1].DataItemId : null);
                    foreach (KeyValuePair<string, object> column in current.Columns)
                    {
                        if (currentRowIndex != 0)
                        {
                            settingsRow.SetColumn(column.Key, column.Value);
                        }
                        else
                        {
                            // On the first row, columns named "id$..." whose id is already
                            // processed are not set. Columns without '$' are always set.
                            int separator = column.Key.IndexOf('$');
                            if (separator == -1 || !processedIds.Contains(column.Key.Substring(0, separator)))
                            {
                                settingsRow.SetColumn(column.Key, column.Value);
                            }
                        }
                        List<string> targets;
                        if (duplicateSourceColumns != null && duplicateSourceColumns.TryGetValue(column.Key, out targets))
                        {
                            foreach (string target in targets)
                            {
                                // A copy goes to a duplicate target only when the row has no
                                // column of that name itself, so its own value is not overwritten.
                                if (!current.Columns.ContainsKey(target))
                                {
                                    settingsRow.SetColumn(target, column.Value);
                                }
                            }
                        }
                    }
                    yield return settingsRow;
                }
            }
        }
#endif
    }
}

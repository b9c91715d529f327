/*
 * Lazy sequences that support group-break and sort handling in reports. NavKeyAccessor works out,
 * from the record's key fields, which of a given set of field numbers start a new group or make up
 * the sort order. NavReportContext enumerates every index combination under a set of limits and
 * yields a data item's column values as text. Each method is an iterator, so nothing runs until
 * the result is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Exceptions;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
	public partial class Report
	{
		internal partial class NavKeyAccessor : AlveZa.Report.NavRecordBase
		{
			internal IEnumerable<int> GetChangedKeyFields(int[] fieldNos, bool isFirst)
			{
				if (fieldNos == null)
				{
					yield break;
				}
				// With no next record to compare against, every key field counts as changed, so
				// the first key field starts the break.
				bool hasNext;
				if (isFirst)
				{
					hasNext = false;
				}
				else
				{
					// The peek record is created once and reused. A temporary source gets a
					// temporary copy built from its own table metadata and company.
					if (nextRecord == null)
					{
						nextRecord = (record.IsTemporary ? new NavRecord(record.Parent, ((NavApplicationObjectBase)record).ObjectId.ObjectNumber, record.MetaTable, record.IsTemporary, record, record.CompanyName, SecurityFiltering.Validated) : new NavRecord(record.Parent, ((NavApplicationObjectBase)record).ObjectId.ObjectNumber, SecurityFiltering.Validated));
					}
					// The current record is copied into the peek record and moved forward one row,
					// so the current record's position is left as it was.
					nextRecord.ALCopy(record, record.IsTemporary);
					hasNext = nextRecord.NextRecord();
				}
				int[] keyFields = GetKeyFields();
				// Finds the first key field whose value differs from the next record's. Then it
				// yields the requested fields from the last key field back to that one. Example:
				// key fields [1,2,3] where field 1 matches and field 2 differs, with fieldNos
				// [1,3]. The scan covers positions 2 and 1 and yields only 3.
				for (int first = 0; first < keyFields.Length; first++)
				{
					if (hasNext && record.GetFieldValue(keyFields[first]).CompareTo(nextRecord.GetFieldValue(keyFields[first])) == 0)
					{
						continue;
					}
					for (int fieldPos = keyFields.Length - 1; fieldPos >= first; fieldPos--)
					{
						if (Array.IndexOf<int>(fieldNos, keyFields[fieldPos]) >= 0)
						{
							yield return keyFields[fieldPos];
						}
					}
					// Only the outermost changed field counts. If every key field matches the next
					// record, nothing is yielded.
					yield break;
				}
			}

			internal IEnumerable<int> GetSortKeyFields(int[] fieldNos)
			{
				if (fieldNos == null)
				{
					yield break;
				}
				record.GetTableView().GetType().GetProperties();
				record.GetTableView();
				// Key fields are walked from last to first, and only those found in fieldNos are
				// yielded.
				int[] keyFields = GetKeyFields();
				for (int fieldPos = keyFields.Length - 1; fieldPos >= 0; fieldPos--)
				{
					if (Array.IndexOf<int>(fieldNos, keyFields[fieldPos]) >= 0)
					{
						yield return keyFields[fieldPos];
					}
				}
			}
		}

		internal sealed partial class NavReportContext : Report.GroupDataProvider
		{
			internal IEnumerable<int[]> GetIndexCombinations(int[] current, int[] limits, int position)
			{
				// The same array is yielded for every combination and overwritten afterwards, so a
				// caller that keeps results must copy them.
				if (position == limits.Length)
				{
					yield return current;
					yield break;
				}
				// Works like an odometer, with the last position moving fastest. Example: limits
				// [2,3] yields [0,0], [0,1], [0,2], [1,0], [1,1], [1,2]. Empty limits yield
				// current once, and any zero limit yields nothing.
				for (int value = 0; value < limits[position]; value++)
				{
					current[position] = value;
					foreach (int[] combination in GetIndexCombinations(current, limits, position + 1))
					{
						yield return combination;
					}
				}
			}

			internal IEnumerable<KeyValuePair<string, string>> GetColumnValues(string dataItemId)
			{
				AlveZa.Report.NavKeyAccessor accessor = GetKeyAccessor(dataItemId);
				// Only a column-based accessor has columns to read. Any other accessor yields an
				// empty sequence.
				if (accessor is AlveZa.Report.ColumnKeyAccessor)
				{
					foreach (MetaDataItemColumn column in (accessor as AlveZa.Report.ColumnKeyAccessor).Columns)
					{
						string format;
						object value = ReadFieldValue(column.Name, out format, null);
						yield return new KeyValuePair<string, string>(column.Name, value.ToString());
					}
				}
			}
		}
	}
}

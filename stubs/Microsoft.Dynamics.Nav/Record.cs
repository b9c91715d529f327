// Stand-in for the ERP server runtime's records (NavRecord, NavRecordRef): records are held in memory, one
// row list per table (shared by all records of the table, or private to a temporary record), which a host
// fills through the same calls (SetFieldValue, ALInsert). Filters, keys, views and the find/next walk work
// on those rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Dynamics.Nav.Types;

namespace Microsoft.Dynamics.Nav.Runtime
{
    public enum SecurityFiltering { Validated, Filtered, Ignored, Disallowed }

    public class NavObjectId
    {
        public NavObjectId(int objectNumber) { ObjectNumber = objectNumber; }
        public int ObjectNumber { get; }
    }

    /// <summary>The table view: here only which key (from 1) the record is sorted by.</summary>
    public class NavTableView
    {
        public int CurrentKeyIndex { get; internal set; } = 1;
        public int[] CurrentKey { get; internal set; }
    }

    public class NavRecord : NavApplicationObjectBase, IDisposable
    {
        private static readonly Dictionary<string, List<Dictionary<int, NavValue>>> Database = new Dictionary<string, List<Dictionary<int, NavValue>>>();

        private List<Dictionary<int, NavValue>> rows;
        private Dictionary<int, NavValue> values = new Dictionary<int, NavValue>();
        private readonly Dictionary<int, Dictionary<int, Filter>> filters = new Dictionary<int, Dictionary<int, Filter>>();
        private int[] currentKey;
        private bool ascending = true;
        private List<Dictionary<int, NavValue>> found;
        private int position = -1;

        public NavRecord(object parent, int tableId, SecurityFiltering securityFiltering)
            : this(parent, tableId, NCLMetaTable.Get(tableId), false, null, null, securityFiltering)
        {
        }

        /// <summary>A record of the table; a temporary one made from another temporary record shares its rows.</summary>
        public NavRecord(object parent, int tableId, NCLMetaTable metaTable, bool isTemporary, NavRecord source, string companyName, SecurityFiltering securityFiltering)
            : base(tableId)
        {
            Parent = parent;
            MetaTable = metaTable ?? NCLMetaTable.Get(tableId);
            IsTemporary = isTemporary;
            CompanyName = companyName ?? string.Empty;
            if (isTemporary)
                rows = source != null && source.IsTemporary ? source.rows : new List<Dictionary<int, NavValue>>();
            else
                rows = Rows(CompanyName, tableId);
            SecurityFiltering = securityFiltering;
        }

        private static List<Dictionary<int, NavValue>> Rows(string company, int tableId)
        {
            lock (Database)
            {
                var key = company + "\u0001" + tableId;
                if (!Database.TryGetValue(key, out var list))
                    Database[key] = list = new List<Dictionary<int, NavValue>>();
                return list;
            }
        }

        public override NavType NavType => NavType.Record;
        public object Parent { get; }
        public NCLMetaTable MetaTable { get; }
        public int TableID => MetaTable.TableId;
        public bool IsTemporary { get; }
        public string CompanyName { get; }
        public SecurityFiltering SecurityFiltering { get; }
        public int ALFilterGroup { get; set; }
        public string ALTableCaption => MetaTable.Caption;
        public int ALCount => View().Count;

        public NavRecordId ALRecordId
        {
            get
            {
                var key = MetaTable.GetKeyByIndex(0).KeyFieldsList.Select(f => GetFieldValue(f.FieldNo).ToString());
                return new NavRecordId(MetaTable.TableName + ": " + string.Join(",", key));
            }
        }

        // ---- fields ------------------------------------------------------------------------------------

        public NavValue GetFieldValue(int fieldNo)
        {
            if (values.TryGetValue(fieldNo, out var value))
                return value;
            var field = MetaTable.GetFieldByNo(fieldNo);
            return NavValue.Create(field?.FieldNavType ?? NavType.Text, null, field?.FieldLength ?? 250);
        }

        public NavValue GetFieldValue(NCLMetaField field) => GetFieldValue(field.FieldNo);

        public void SetFieldValue(int fieldNo, NavValue value)
        {
            var field = MetaTable.GetFieldByNo(fieldNo);
            values[fieldNo] = field != null && value != null && value.NavType != field.FieldNavType ? NavValue.Create(field.FieldNavType, value.ClientObject, field.FieldLength) : value;
        }

        public void SetFieldValueSafe(int fieldNo, NavType navType, NavValue value) => values[fieldNo] = NavValue.Create(navType, value?.ClientObject, MetaTable.GetFieldByNo(fieldNo)?.FieldLength ?? 250);

        public void ClearFieldValue(int fieldNo) => values.Remove(fieldNo);

        public string ALFieldName(int fieldNo) => MetaTable.GetFieldByNo(fieldNo)?.FieldName ?? fieldNo.ToString();

        public string ALFieldCaption(int fieldNo) => MetaTable.GetFieldByNo(fieldNo)?.Caption ?? fieldNo.ToString();

        /// <summary>Every field back to its empty value, the primary key kept.</summary>
        public void ALInit()
        {
            var key = MetaTable.GetKeyByIndex(0).KeyFieldsList.Select(f => f.FieldNo).ToList();
            values = values.Where(v => key.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        }

        public override void Clear()
        {
            values.Clear();
            ALReset();
        }

        // ---- filters -----------------------------------------------------------------------------------

        private Dictionary<int, Filter> Group
        {
            get
            {
                if (!filters.TryGetValue(ALFilterGroup, out var group))
                    filters[ALFilterGroup] = group = new Dictionary<int, Filter>();
                return group;
            }
        }

        private void SetFilterOn(int fieldNo, Filter filter)
        {
            if (filter == null)
                Group.Remove(fieldNo);
            else
                Group[fieldNo] = filter;
            found = null;
        }

        public void ALSetRange(int fieldNo) => SetFilterOn(fieldNo, null);

        public void ALSetRange(int fieldNo, NavValue value) => SetFilterOn(fieldNo, Filter.Range(value, value));

        public void ALSetRange(int fieldNo, NavValue from, NavValue to) => SetFilterOn(fieldNo, Filter.Range(from, to));

        public void SetRange(NCLMetaField field, NavValue from, NavValue to) => SetFilterOn(field.FieldNo, Filter.Range(from, to));

        /// <summary>A filter "field op value" with op one of =, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=.</summary>
        public void SetFilter(NCLMetaField field, string op, NavValue value) => SetFilterOn(field.FieldNo, Filter.Compare(op, value));

        public void SetFilter(NCLMetaField field, string expression) => ALSetFilter(field.FieldNo, expression);

        /// <summary>A filter in the ERP's filter syntax (a|b, a..b, &lt;&gt;a, *part*, '').</summary>
        public void ALSetFilter(int fieldNo, string expression)
        {
            var field = MetaTable.GetFieldByNo(fieldNo);
            SetFilterOn(fieldNo, string.IsNullOrEmpty(expression) ? null : Filter.Parse(expression, field?.FieldNavType ?? NavType.Text));
        }

        public string ALGetFilter(int fieldNo) => Group.TryGetValue(fieldNo, out var f) ? f.Text : string.Empty;

        public string ALGetFilters => string.Join(", ", filters.Values.SelectMany(g => g).Select(f => ALFieldName(f.Key) + ": " + f.Value.Text));

        /// <summary>Filters every primary key field to the current record's value.</summary>
        public void ALSetRecFilter()
        {
            foreach (var field in MetaTable.GetKeyByIndex(0).KeyFieldsList)
                ALSetRange(field.FieldNo, GetFieldValue(field.FieldNo));
        }

        public void ALSetCurrentKey(int[] fields)
        {
            currentKey = fields;
            found = null;
        }

        public void ALReset()
        {
            filters.Clear();
            currentKey = null;
            ascending = true;
            found = null;
        }

        public NavTableView GetTableView()
        {
            int index = 1;
            if (currentKey != null)
                for (int i = 0; i < MetaTable.KeyCount; i++)
                    if (MetaTable.GetKeyByIndex(i).KeyFieldsList.Select(f => f.FieldNo).Take(currentKey.Length).SequenceEqual(currentKey))
                    {
                        index = i + 1;
                        break;
                    }
            return new NavTableView { CurrentKeyIndex = index, CurrentKey = currentKey };
        }

        /// <summary>The view as text: SORTING(fields) ORDER(Ascending|Descending) WHERE(field=FILTER(expression),...).</summary>
        public string ALGetView()
        {
            var text = new StringBuilder();
            if (currentKey != null)
                text.Append("SORTING(").Append(string.Join(",", currentKey.Select(ALFieldName))).Append(") ");
            text.Append("ORDER(").Append(ascending ? "Ascending" : "Descending").Append(')');
            var where = Group.Select(f => ALFieldName(f.Key) + "=FILTER(" + f.Value.Text + ")").ToList();
            if (where.Count > 0)
                text.Append(" WHERE(").Append(string.Join(",", where)).Append(')');
            return text.ToString();
        }

        public void ALSetView(string view)
        {
            Group.Clear();
            found = null;
            if (string.IsNullOrWhiteSpace(view))
                return;
            var sorting = Regex.Match(view, @"SORTING\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
            if (sorting.Success)
                currentKey = sorting.Groups[1].Value.Split(',').Select(n => FieldNoOf(n.Trim())).Where(n => n > 0).ToArray();
            var order = Regex.Match(view, @"ORDER\s*\((\w+)\)", RegexOptions.IgnoreCase);
            if (order.Success)
                ascending = !order.Groups[1].Value.StartsWith("Desc", StringComparison.OrdinalIgnoreCase);
            var where = Regex.Match(view, @"WHERE\s*\((.*)\)\s*$", RegexOptions.IgnoreCase);
            if (!where.Success)
                return;
            foreach (Match m in Regex.Matches(where.Groups[1].Value, @"\s*([^=,]+?)\s*=\s*(FILTER|CONST)\s*\(((?:[^()]|\([^()]*\))*)\)", RegexOptions.IgnoreCase))
            {
                int fieldNo = FieldNoOf(m.Groups[1].Value.Trim().Trim('"'));
                if (fieldNo > 0)
                    ALSetFilter(fieldNo, m.Groups[3].Value);
            }
        }

        private int FieldNoOf(string nameOrNumber)
        {
            if (MetaTable.TryGetFieldByName(nameOrNumber, out var field))
                return field.FieldNo;
            var m = Regex.Match(nameOrNumber, @"^Field(\d+)$", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : int.TryParse(nameOrNumber, out int n) ? n : 0;
        }

        /// <summary>Filters this record by the link's fields to the parent's current values.</summary>
        public void SetRecordDataItemLink(NavRecord parent, RecordDataItemLink link)
        {
            foreach (var pair in link.Fields)
                ALSetRange(pair.Key, parent.GetFieldValue(pair.Value));
        }

        // ---- finding -----------------------------------------------------------------------------------

        private List<Dictionary<int, NavValue>> View()
        {
            var all = filters.Values.SelectMany(g => g).ToList();
            var result = rows.Where(r => all.All(f => f.Value.Matches(r.TryGetValue(f.Key, out var v) ? v : GetDefault(f.Key)))).ToList();
            var key = currentKey ?? MetaTable.GetKeyByIndex(0).KeyFieldsList.Select(f => f.FieldNo).ToArray();
            result.Sort((a, b) =>
            {
                foreach (var k in key)
                {
                    int c = (a.TryGetValue(k, out var x) ? x : GetDefault(k)).CompareTo(b.TryGetValue(k, out var y) ? y : GetDefault(k));
                    if (c != 0)
                        return ascending ? c : -c;
                }
                return 0;
            });
            return result;
        }

        private NavValue GetDefault(int fieldNo)
        {
            var field = MetaTable.GetFieldByNo(fieldNo);
            return NavValue.Create(field?.FieldNavType ?? NavType.Text, null, field?.FieldLength ?? 250);
        }

        private bool Fail(DataError dataError, string what)
        {
            if (dataError == DataError.ThrowError)
                throw new InvalidOperationException(string.Format("The {0} does not exist. {1}", MetaTable.Caption, what));
            return false;
        }

        public bool ALFindFirst() => ALFindFirst(DataError.ThrowError);

        public bool ALFindFirst(DataError dataError)
        {
            found = View();
            position = 0;
            if (found.Count == 0)
                return Fail(dataError, ALGetFilters);
            values = new Dictionary<int, NavValue>(found[0]);
            return true;
        }

        public bool ALFindSet() => ALFindFirst(DataError.ThrowError);

        public bool ALFindSet(DataError dataError) => ALFindFirst(dataError);

        public bool ALFindLast(DataError dataError)
        {
            found = View();
            position = found.Count - 1;
            if (found.Count == 0)
                return Fail(dataError, ALGetFilters);
            values = new Dictionary<int, NavValue>(found[position]);
            return true;
        }

        /// <summary>Moves by steps records; returns how many it moved (0 at the end).</summary>
        public int ALNext() => ALNext(1);

        public int ALNext(int steps)
        {
            if (found == null)
                return 0;
            int target = Math.Max(0, Math.Min(found.Count - 1, position + steps));
            int moved = target - position;
            if (moved == 0)
                return 0;
            position = target;
            values = new Dictionary<int, NavValue>(found[position]);
            return moved;
        }

        public bool NextRecord() => ALNext() != 0;

        /// <summary>Finds the record by its primary key values (filters do not apply).</summary>
        public bool ALGet(params NavValue[] key) => ALGet(DataError.ThrowError, key);

        public bool ALGet(DataError dataError, params NavValue[] key)
        {
            var keyFields = MetaTable.GetKeyByIndex(0).KeyFieldsList;
            var match = rows.FirstOrDefault(r => keyFields.Select((f, i) => i >= key.Length || (r.TryGetValue(f.FieldNo, out var v) ? v : GetDefault(f.FieldNo)).CompareTo(key[i]) == 0).All(b => b));
            if (match == null)
                return Fail(dataError, string.Join(", ", key.Select(k => k?.ToString())));
            values = new Dictionary<int, NavValue>(match);
            return true;
        }

        public bool ALInsert() => ALInsert(DataError.ThrowError);

        public bool ALInsert(DataError dataError)
        {
            var keyFields = MetaTable.GetKeyByIndex(0).KeyFieldsList;
            bool exists = keyFields.Count > 0 && rows.Any(r => keyFields.All(f => (r.TryGetValue(f.FieldNo, out var v) ? v : GetDefault(f.FieldNo)).CompareTo(GetFieldValue(f.FieldNo)) == 0));
            if (exists)
            {
                if (dataError == DataError.ThrowError)
                    throw new InvalidOperationException(string.Format("The {0} already exists. {1}", MetaTable.Caption, ALRecordId));
                return false;
            }
            rows.Add(new Dictionary<int, NavValue>(values));
            found = null;
            return true;
        }

        public void ALDeleteAll()
        {
            var doomed = new HashSet<Dictionary<int, NavValue>>(View());
            rows.RemoveAll(doomed.Contains);
            found = null;
        }

        /// <summary>Takes the other record's values and filters; with shareTable a temporary record also takes its rows.</summary>
        public void ALCopy(NavRecord source, bool shareTable)
        {
            values = new Dictionary<int, NavValue>(source.values);
            filters.Clear();
            foreach (var group in source.filters)
                filters[group.Key] = new Dictionary<int, Filter>(group.Value);
            currentKey = source.currentKey;
            ascending = source.ascending;
            if (shareTable && IsTemporary)
                rows = source.rows;
            found = null;
        }

        public void ALCopy(NavRecord source) => ALCopy(source, false);

        /// <summary>FlowFields hold the values stored with the row here, so there is nothing to calculate.</summary>
        public bool CalcFields(DataError dataError, params int[] fieldNos) => true;

        public bool ALCalcFields(params int[] fieldNos) => true;

        public void SetAutoCalcFields(DataError dataError, int[] fieldNos, bool set) { }

        /// <summary>Sums the decimal fields over the records within the filters into the current record.</summary>
        public bool ALCalcSums(params int[] fieldNos)
        {
            var view = View();
            foreach (var fieldNo in fieldNos)
                SetFieldValue(fieldNo, new NavDecimal(view.Sum(r => r.TryGetValue(fieldNo, out var v) ? v.ToDecimal() : 0m)));
            return true;
        }

        /// <summary>Copies the current values into another record.</summary>
        internal void CopyValuesTo(NavRecord target) => target.values = new Dictionary<int, NavValue>(values);

        public void Dispose() { }

        // ---- filter expressions ------------------------------------------------------------------------

        private sealed class Filter
        {
            private readonly Func<NavValue, bool> test;

            private Filter(string text, Func<NavValue, bool> test)
            {
                Text = text;
                this.test = test;
            }

            public string Text { get; }

            public bool Matches(NavValue value) => test(value);

            public static Filter Range(NavValue from, NavValue to)
            {
                if (from != null && to != null && from.CompareTo(to) == 0)
                    return new Filter(from.ToString(), v => v.CompareTo(from) == 0);
                return new Filter((from?.ToString() ?? "") + ".." + (to?.ToString() ?? ""), v => (from == null || v.CompareTo(from) >= 0) && (to == null || v.CompareTo(to) <= 0));
            }

            public static Filter Compare(string op, NavValue value)
            {
                Func<int, bool> ok;
                switch (op.Trim())
                {
                    case "<>": ok = c => c != 0; break;
                    case "<": ok = c => c < 0; break;
                    case ">": ok = c => c > 0; break;
                    case "<=": ok = c => c <= 0; break;
                    case ">=": ok = c => c >= 0; break;
                    default: ok = c => c == 0; op = ""; break;
                }
                var shown = value.ToString();
                return new Filter(op + (shown.Length == 0 ? "''" : shown), v => ok(v.CompareTo(value)));
            }

            public static Filter Parse(string expression, NavType type)
            {
                var parts = expression.Split('|').Select(p => Part(p.Trim(), type)).ToList();
                return new Filter(expression, v => parts.Any(p => p(v)));
            }

            private static Func<NavValue, bool> Part(string part, NavType type)
            {
                NavValue Value(string s) => s == "''" ? NavValue.Create(type, null) : NavValue.Create(type, type == NavType.Date || type == NavType.DateTime ? (object)DateTime.Parse(s, CultureInfo.CurrentCulture) : s.Trim('\''));
                int range = part.IndexOf("..", StringComparison.Ordinal);
                if (range >= 0)
                {
                    var from = part.Substring(0, range).Trim();
                    var to = part.Substring(range + 2).Trim();
                    var a = from.Length > 0 ? Value(from) : null;
                    var b = to.Length > 0 ? Value(to) : null;
                    return v => (a == null || v.CompareTo(a) >= 0) && (b == null || v.CompareTo(b) <= 0);
                }
                foreach (var op in new[] { "<>", "<=", ">=", "<", ">", "=" })
                    if (part.StartsWith(op, StringComparison.Ordinal))
                    {
                        var f = Compare(op, Value(part.Substring(op.Length).Trim()));
                        return f.Matches;
                    }
                var text = part.TrimStart('@');
                if (text.IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    var regex = new Regex("^" + Regex.Escape(text).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
                    return v => regex.IsMatch(v.ToString());
                }
                var value = Value(text);
                return v => v.CompareTo(value) == 0;
            }
        }
    }

    /// <summary>A record reference: a copy of a record that can be walked and written back into a record.</summary>
    public class NavRecordRef
    {
        private readonly NavRecord record;

        public NavRecordRef(object owner, NavRecord record)
        {
            this.record = new NavRecord(record.Parent, record.TableID, record.MetaTable, record.IsTemporary, record, record.CompanyName, record.SecurityFiltering);
            this.record.ALCopy(record, true);
        }

        public bool ALFindFirst(DataError dataError) => record.ALFindFirst(dataError);

        public int ALNext() => record.ALNext();

        public void ALSetView(string view) => record.ALSetView(view);

        public string ALGetView() => record.ALGetView();

        /// <summary>Puts the current values into the record.</summary>
        public void ALSetTable(NavRecord target) => record.CopyValuesTo(target);
    }

    /// <summary>A data item link, "Field=FIELD(ParentField),...", with fields named or numbered.</summary>
    public class RecordDataItemLink
    {
        public RecordDataItemLink(NCLMetaTable parentTable, NCLMetaTable childTable, string linkFields)
        {
            Fields = new Dictionary<int, int>();
            foreach (Match m in Regex.Matches(linkFields ?? string.Empty, @"\s*([^=,]+?)\s*=\s*FIELD\s*\(([^)]*)\)", RegexOptions.IgnoreCase))
            {
                int child = FieldNo(childTable, m.Groups[1].Value.Trim()), parent = FieldNo(parentTable, m.Groups[2].Value.Trim());
                if (child > 0 && parent > 0)
                    Fields[child] = parent;
            }
        }

        /// <summary>Child field number to parent field number.</summary>
        public Dictionary<int, int> Fields { get; }

        private static int FieldNo(NCLMetaTable table, string name)
        {
            if (table.TryGetFieldByName(name.Trim('"'), out var field))
                return field.FieldNo;
            var m = Regex.Match(name, @"(\d+)$");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}

/*
 * Routes a report data item's runtime triggers through the report's own grouping and printing, and
 * provides the helper types that produce the report's output. DataItemHandler replaces the runtime
 * data item's pre-data-item, after-get-record and post-data-item triggers with its own handlers.
 * Each handler calls the saved original trigger and drives the owning Report's
 * Start/Prepare/Print/Close calls. Data items that the runtime does not step through are walked by
 * hand in ProcessDataItem, along parent links, child lists and LinkedDataItem chains. Records can
 * also be filled from a codeunit. PageWriter streams report records to memory or a temp file,
 * OutputHandler writes a text description of elements, and ControlProperties resolves fonts and
 * visibility for controls.
 */
using AlveZa.ClientHelpers;
using AlveZa.LogHelper;
using AlveZa.ReportExport;
using TalraRen;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class DataItemHandler : NavRecordSource
        {
            /// <summary>
            /// Captures the runtime data item and its columns, swaps in a detached metadata item,
            /// and redirects all three triggers to this handler. The backend is cast to
            /// DesignerHost for the base constructor, so a different backend type fails there. The
            /// base id is built from DataItemVarName through Utils.CreateValidId.
            /// </summary>
            internal DataItemHandler(MetaDataItem item, Microsoft.Dynamics.Nav.Runtime.DataItem dataItem, Dictionary<string, MetaDataItemColumn> columnMap, Report r, NavRecord record)
                : base((DesignerHost)r.Backend, record, Utils.CreateValidId(item.DataItemVarName))
            {
                this.DataItemBinding = dataItem;
                this.DataItemIndex = item.Id;
                this.Owner = r;
                // The runtime DataItem's MetaDataItem property is looked up by reflection,
                // including non-public members, because it is written at the end of the
                // constructor.
                var mfield = typeof(Microsoft.Dynamics.Nav.Runtime.DataItem).GetProperty("MetaDataItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                // Columns is read by reflection and cast directly, so the property must hold a
                // List<MetaDataItemColumn>; other types throw InvalidCastException.
                var columns = (List<MetaDataItemColumn>)typeof(MetaDataItem).GetProperty("Columns", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).GetValue(item);
                foreach (var c in columns)
                {
                    // A column whose name begins with "$SubRecord#" carries a sub-record id,
                    // parsed from the text after the prefix, which replaces the item Id as DataItemIndex
                    // and is kept out of columnMap. A name whose remaining text does not parse as an
                    // int falls through to the else
                    // branch and lands in columnMap.
                    if (c.Name.ToString().StartsWith("$SubRecord#") && int.TryParse(c.Name.ToString().Substring("$SubRecord#".Length), out int id))
                    {
                        // When several sub-record columns are present, each one overwrites
                        // DataItemIndex, so the last one in column order wins.
                        this.DataItemIndex = id;
                    }
                    else
                    {
                        // Dictionary.Add throws ArgumentException if the caller's map already
                        // holds a column with the same name.
                        columnMap.Add(c.Name, c);
                    }
                }
                // ColumnList keeps the full list, including any sub-record columns that were left
                // out of columnMap.
                this.ColumnList = columns;

                // Temporarily set another MetaItem for this dataItem to avoid destroying the event subscribers in MetaItem
                var tempMetaItem = new MetaDataItem();
                // Every field of MetaDataItem, public or not, is copied by reflection except one
                // named Columns. Reference-typed fields end up pointing at the same objects as the
                // original item, so only the Columns field differs.
                foreach (var field in typeof(MetaDataItem).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
                {
                    if (field.Name != "Columns")
                    {
                        field.SetValue(tempMetaItem, field.GetValue(item));
                    }
                }
                mfield.SetValue(dataItem, tempMetaItem); // set a dummy metadataitem for dataitems
                // Each original trigger is saved before it is replaced; the new handlers invoke
                // the saved ones, so the data item's own code still runs.
                this.PreDataItemTrigger = dataItem.OnPreDataItem;
                dataItem.OnPreDataItem = new NavTrigger(RunPreDataItem);
                this.AfterGetRecordTrigger = dataItem.OnAfterGetRecord;
                dataItem.OnAfterGetRecord = new NavTrigger(HandleAfterGetRecord);
                this.ItemTrigger = dataItem.OnPostDataItem;
                dataItem.OnPostDataItem = new NavTrigger(HandlePostDataItem);
            }

            /// <summary>
            /// Runs when the runtime starts this data item. On the first call while
            /// extendLabelMetadata is set, it processes the leading header data items. It then
            /// applies definition-driven filtering, totalling and codeunit filling, and runs the
            /// original trigger. Finally it opens this data item's record group in the owner,
            /// whether or not the earlier steps threw.
            /// </summary>
            internal void RunPreDataItem()
            {
                if (this.Owner.extendLabelMetadata)
                {
                    // The flag is cleared before the loop, so the header pass is done once until
                    // something sets the flag again.
                    this.Owner.extendLabelMetadata = false;
                    foreach (DataItem dataItem in Owner.DataItems.Values)
                    {
                        if (!dataItem.ShowHeader)
                        {
                            // break, not continue: the pass stops at the first data item without
                            // ShowHeader, and any header data items after it are not processed
                            // here.
                            break;
                        }
                        ProcessDataItem(dataItem);
                    }
                }

                try
                {
                    if (this.DataItemDefinition != null && this.DataItemDefinition.LabelText != null)
                    {
                        if (this.DataItemDefinition.LabelText.Contains(StringTable.Get(1812819702)) && this.DataItemDefinition.FilterText != null) // add filter to set
                        {
                            // The filter group is switched to 2 only while the view is applied and
                            // then restored, so the definition's filter lands in group 2 and the
                            // record's current group is left as it was.
                            var oldValue = Record.ALFilterGroup;
                            Record.ALFilterGroup = 2;
                            Owner.SetRecordView(Record, this.DataItemDefinition.FilterText);
                            Record.ALFilterGroup = oldValue;
                        }
                        if (this.DataItemDefinition.LabelText.Contains(StringTable.Get(1812845426))) // totalling
                        {
                            // Each matching call replaces any totals delegate already stored on
                            // the owner with the host's HandleTotals.
                            this.Owner.totalsDelegate = new Report.OnTotalsEventHandler((this.Owner.Backend as DesignerHost).HandleTotals);
                        }
                    }

                    if (this.DataItemDefinition != null && this.DataItemDefinition.ShowFooter)
                    {
                        // Fills the record through the codeunit before the original trigger runs.
                        // GetParentDataItem throws if the definition names a parent id that is not
                        // in DataItems.
                        ExecuteCodeunitRecords(Record, this.DataItemDefinition, GetParentDataItem(this.DataItemDefinition));
                    }
                    // The original trigger runs last, so it sees the filters and records set up by
                    // the steps above.
                    PreDataItemTrigger?.Invoke();
                }
                finally
                {
                    // Runs in finally, so the owner's record group is started even when the
                    // trigger or the steps before it threw; such an exception still propagates
                    // after this block.
                    try
                    {
                        // When StartDataItemRecord returns false, Context.HandleFlow is given the
                        // runtime data item to act on the flow.
                        if (!this.Owner.StartDataItemRecord(GetSortKey()))
                        {
                            Context.HandleFlow(this.DataItemBinding);
                        }
                    }
                    catch (ReportException value)
                    {
                        // A ReportException raised while starting the group is passed to
                        // HandleFlow instead of escaping from the finally block.
                        Context.HandleFlow(value, this.DataItemBinding);
                    }
                }
            }

            /// <summary>
            /// Fills record l from the output of a codeunit's lazyGetER method. The codeunit's
            /// metadata is fetched by reflection, and any failure there is swallowed so the method
            /// does nothing. Otherwise l is emptied, and the codeunit gets the data item count, the
            /// data item id as text, a record ref to the parent's record (or null), and a by-ref
            /// holder with a record ref over l. If l is still empty afterwards, every record the
            /// codeunit returns is copied into l.
            /// </summary>
            private void ExecuteCodeunitRecords(NavRecord l, DataItem di, DataItem parent)
            {
                NavRecordRef v;
                NavCodeunit script;
                NCLMetaCodeunit c = null;
                try
                {
                    NCLMetadata metadata = (this.Owner.Backend as DesignerHost).Metadata;
                    // GetCodeunitMetadata(int, int, bool) is found and invoked by reflection. The
                    // last two arguments are Type.Missing with OptionalParamBinding, so their
                    // defaults apply.
                    c = (NCLMetaCodeunit)metadata.GetType().GetMethod("GetCodeunitMetadata", new[] { typeof(int), typeof(int), typeof(bool) }).Invoke(metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, new object[] { 6188517, global::System.Type.Missing, global::System.Type.Missing }, global::System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                if (c != null)
                {
                    // The instance is disposed in the finally below, whether or not the reflected
                    // call throws.
                    script = c.CreateObjectInstance();
                    try
                    {
                        DesignerHost.ByRefHolder<NavRecordRef> tmpList;
                        MethodInfo m = script.GetType().GetMethod("lazyGetER");
                        // v wraps l and takes l's current view, so the codeunit starts from the
                        // same filters and key as the data item.
                        v = new NavRecordRef(l, l);
                        v.ALSetView(l.ALGetView());

                        // With no explicit parent, the first data item whose LinkedDataItem is di
                        // is used as its parent.
                        if (parent == null)
                        {
                            foreach (var d in Owner.DataItems.Values)
                            {
                                if (d.LinkedDataItem == di)
                                {
                                    parent = d;
                                    break;
                                }
                            }
                        }

                        // When no parent is found, dataset2 stays null and so does the parent reference.
                        AddressRecord dataset2 = parent == null ? null : (this.Owner.Backend as DesignerHost).TableViewCache[parent.DataSetId];
                        // w is null when there is no parent, and that null is passed to the
                        // codeunit as its parent record ref.
                        NavRecordRef w = dataset2 == null ? null : new NavRecordRef(l, dataset2.Record);
                        // The holder lets the codeunit replace the record ref; the possibly new
                        // ref is read back after the call.
                        tmpList = new DesignerHost.ByRefHolder<NavRecordRef>(v);
                        // l is emptied before the codeunit runs, so the ALCount check afterwards
                        // sees only rows the codeunit itself inserted into l.
                        l.ALDeleteAll();
                        object[] tmpParameters = new object[] { (this.Owner.Backend as DesignerHost).GetDataItemCount(), NavText.Create(di.DataItemId), w, tmpList };
                        m.Invoke(script, tmpParameters); // run the target function
                        v = tmpList.Value;
                        // Copying happens only when l is still empty after the call. Each step
                        // copies v's current record into l and inserts it, and stops when ALNext
                        // no longer moves exactly one record.
                        if (l.ALCount == 0 && v.ALFindFirst(DataError.ThrowError))
                        {
                            do
                            {
                                v.ALSetTable(l);
                                l.ALInsert();
                            } while (v.ALNext() == 1);
                        }
                    }
                    finally
                    {
                        if (script != null)
                        {
                            ((IDisposable)script).Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Resolves the parent of a data item. A non-null SortKey names the parent's key in
            /// Owner.DataItems, and an unknown key throws. Otherwise the Parent property is
            /// returned, which may be null.
            /// </summary>
            private DataItem GetParentDataItem(DataItem _this)
            {
                DataItem result;

                if (_this.SortKey != null)
                {
                    if (!Owner.DataItems.TryGetValue(_this.SortKey, out result))
                    {
                        throw new Exception("DataItem id: " + _this.SortKey + " is not defined. Can't set link!");
                    }
                }
                else
                {
                    result = _this.Parent;
                }

                return result;
            }

            /// <summary>
            /// Walks a data item by hand. It applies its filter, links it to its parent's record
            /// when FilterKey is set, fills it from the codeunit when IsRepeated is set, and opens
            /// its group. For each record it calculates fields, prepares, reads the record types,
            /// prints, and recurses into each child named in ColumnLabels. CloseDataItem is reached
            /// even when the group does not start or no record is found.
            /// </summary>
            private void ProcessDataItem(DataItem _this)
            {
                NavRecord recordVar;
                // The data item's record comes from the host's TableViewCache under DataSetId, not
                // from the runtime binding, so each data item walked here uses its cached dataset
                // record.
                AddressRecord dataset = (this.Owner.Backend as DesignerHost).TableViewCache[_this.DataSetId];
                recordVar = dataset.Record;

                if (_this.FilterText != null)
                {
                    this.Owner.SetRecordView(recordVar, _this.FilterText);
                }

                DataItem parent = GetParentDataItem(_this);

                int it;
                int[] clearFieldNos;
                bool terminateIt;
                // FilterKey ties this record to the parent's cached record through a
                // RecordDataItemLink; the parent must be in TableViewCache or an exception is
                // thrown.
                if (_this.FilterKey != null)
                {
                    NavRecordSource linkedParentDataItem;
                    if (!(this.Owner.Backend as DesignerHost).TableViewCache.TryGetValue(parent.DataSetId, out linkedParentDataItem))
                    {
                        throw new Exception("DataItem id: " + _this.SortKey + " is not defined. Can't fetch links!");
                    }
                    recordVar.SetRecordDataItemLink(linkedParentDataItem.Record, new RecordDataItemLink(linkedParentDataItem.Record.MetaTable, recordVar.MetaTable, _this.FilterKey));
                }
                if (_this.IsRepeated)
                {
                    ExecuteCodeunitRecords(recordVar, _this, parent);
                }
                // When StartDataItemRecord returns false, no records are read, but the data item
                // is still closed below.
                if (this.Owner.StartDataItemRecord(_this.DataItemId))
                {
                    it = 0;
                    // Field numbers are resolved once per call and reused for CalcFields on every
                    // record; TrapError is passed so a CalcFields error does not throw.
                    clearFieldNos = _this.SourceColumns == null ? null : dataset.ResolveFieldNos(_this.SourceColumns);
                    terminateIt = false;
                    if (recordVar.ALFindSet(DataError.ThrowError))
                    {
                        do
                        {
                            if (clearFieldNos != null)
                            {
                                recordVar.CalcFields(DataError.TrapError, clearFieldNos);
                            }
                            Owner.PrepareDataItem(_this.DataItemId);
                            if (_this.RecordTypes != null)
                            {
                                foreach (RecordType b in _this.RecordTypes)
                                {
                                    b.Get(Owner, recordVar);
                                }
                            }
                            try
                            {
                                Owner.PrintDataItem(_this.DataItemId);
                                foreach (string childDataItem in _this.ColumnLabels)
                                {
                                    // Each child named in ColumnLabels is processed in full for
                                    // every record of this data item, after this record has been
                                    // printed.
                                    ProcessDataItem(this.Owner.DataItems[childDataItem]);
                                }
                            }
                            catch (ReportException ex)
                            {
                                // Break sets terminateIt so the loop stops after this record.
                                // Skip, and any error value not listed, go on to the next record.
                                // Quit calls Context.Quit.
                                switch (ex.Error)
                                {
                                    case LoopAction.Quit:
                                        Context.Quit();
                                        break;
                                    case LoopAction.Break:
                                        terminateIt = true;
                                        break;
                                    case LoopAction.Skip:
                                        break;
                                }
                            }

                            if (terminateIt)
                            {
                                break;
                            }
                            it++;
                        } while (it < _this.PageBreakLevel && recordVar.ALNext() == 1);
                    }
                }
                Owner.CloseDataItem(_this.DataItemId);
            }

            /// <summary>
            /// Runs for each record the runtime fetches. It prepares the group, runs the original
            /// trigger, reads the record types, and records export ids for the first data item.
            /// When the label matches, it calculates the configured fields. It then prints and
            /// walks the chain that starts at the first child.
            /// </summary>
            internal void HandleAfterGetRecord()
            {
                // The group is prepared before the original trigger runs, so values the trigger
                // sets belong to this record's group.
                this.Owner.PrepareDataItem(GetSortKey());
                DataItem d;
                PropertyInfo p;
                if (this.AfterGetRecordTrigger != null)
                {
                    try
                    {
                        this.AfterGetRecordTrigger();
                    }
                    catch (Exception e)
                    {
                        // The exception kind is read by reflection, so any exception type that
                        // exposes a AlveZaExceptionKind member is recognised. A "FetchRecordData"
                        // kind closes the open group before the exception is rethrown.
                        p = e.GetType().GetProperty("AlveZaExceptionKind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                        if (p != null && p.GetValue(e).ToString() == "FetchRecordData")
                        {
                            this.Owner.EndDataItemGroup(GetSortKey());
                        }
                        throw e;
                    }
                }
                // Indexing DataItems by GetSortKey throws KeyNotFoundException when the key is
                // absent.
                d = Owner.DataItems[GetSortKey()];
                string recordId;
                int[] nos;
                if (d.RecordTypes != null)
                {
                    foreach (RecordType rt in d.RecordTypes)
                    {
                        rt.Get(Owner, Record);
                    }
                }
                // Only the first entry enumerated from DataItems appends record ids, and only when
                // an export callback is set. Each id is the text from two characters after the
                // first ':' in the record id. Example: "Customer: 10000" has ':' at index 8, so
                // the substring starts at 10 and "10000," is appended to PrinterPort.
                if (d == Owner.DataItems.First().Value && Owner.PrinterSettings.ExportCallback != null)
                {
                    recordId = Record.ALRecordId.ToString();
                    Owner.PrinterSettings.PrinterPort += recordId.Substring(recordId.IndexOf(':') + 2) + ",";
                    // ExportIndex is overwritten with this data item's Copies on every record.
                    Owner.PrinterSettings.ExportIndex = d.Copies;
                }
                if (d.LabelText != null && d.LabelText.Contains(StringTable.Get(1812845095)))
                {
                    // Unlike ProcessDataItem, the field numbers here are resolved against this
                    // handler's own record source, and only when SourceColumns is set.
                    nos = d.SourceColumns == null ? null : this.ResolveFieldNos(d.SourceColumns);
                    if (nos != null)
                    {
                        Record.CalcFields(DataError.TrapError, nos);
                    }
                }

                try
                {
                    this.Owner.PrintDataItem(GetSortKey());
                }
                catch (ReportException ex2)
                {
                    // Only a ReportException from printing is passed to HandleFlow; any other
                    // exception leaves the handler.
                    Context.HandleFlow(ex2, this.DataItemBinding);
                }
                // Only the first child is entered directly. From there the LinkedDataItem chain is
                // followed while each entry has ShowHeader, so an entry without it ends the walk.
                if (d.ColumnLabels.Count > 0) // go to next DataItem
                {
                    d = Owner.DataItems[d.ColumnLabels[0]];
                    for (; d != null && d.ShowHeader; d = d.LinkedDataItem)
                    {
                        ProcessDataItem(d);
                    }
                }
            }

            /// <summary>
            /// Closes this data item's group before running the original post trigger. A pending
            /// page is flushed only when such a trigger exists. It then processes the chain of
            /// linked data items after this one, stopping at the first without ShowHeader.
            /// </summary>
            internal void HandlePostDataItem()
            {
                this.Owner.CloseDataItem(GetSortKey());
                if (this.ItemTrigger != null)
                {
                    this.ItemTrigger();
                    this.Owner.FlushPendingPage(GetSortKey());
                }

                for (var d = Owner.DataItems[GetSortKey()]; d.LinkedDataItem != null && d.LinkedDataItem.ShowHeader; d = d.LinkedDataItem)
                {
                    ProcessDataItem(d.LinkedDataItem);
                }
            }

            internal delegate void TriggerAction();
        }

        /// <summary>
        /// Abstract services that a report calls on its host: settings and lookups, formatting,
        /// measuring, licensing, printer setup, page and item counts, and script binding. Concrete
        /// hosts supply every member.
        /// </summary>
        internal abstract class ReportHost
        {
            internal bool IsEnabled;
            private string title;
            internal string OutputFile;
            internal bool IsPreview;
            internal bool IsCopy;
            public Dictionary<string, string> Options;
            private bool isBusy;

            internal abstract string GetSetting(string key);
            internal abstract int CountItems(string name);
            internal abstract License RequestLicense(bool renew, DateTime date, string product, out string message);
            internal abstract string DescribeFlag(bool flag);
            internal abstract string FormatValue(string value, int index);
            internal abstract string FormatIndex(ref int index);
            internal abstract int MeasureText(string text);
            internal abstract XmlDocument LoadXml(string name);
            internal abstract object ReadSetting(string name, out string value, string defaultValue);
            internal abstract object ReadFlaggedSetting(string name, out string value, out bool flag, string defaultValue);
            internal abstract object LookupValue(string table, string key);
            internal abstract object LookupWithFallback(string table, string key, out string value, string fallback);
            internal abstract bool IsKnownKey(string key);
            internal abstract object ResolveName(string name);
            internal abstract object ResolvePair(string first, string second);
            internal abstract int GetCopyCount();
            internal abstract string GetIdentifier();
            internal abstract object ReadBoolSetting(string name, out bool value);
            public abstract int GetPageCount();
            /// <summary>
            /// Most printer choices are passed by ref so the host can change them. The bool result
            /// reports the outcome, and error receives a message.
            /// </summary>
            internal abstract bool ConfigurePrinter(ref string printerName, ref string fileName, ref OutputFormat format, ref Stream stream, ref bool preview, ref bool showDialog, ref bool collate, ref int copies, ref string paperSource, bool landscape, ref PaperSize paperSize, ref string duplex, ref LocalPrinterSettings localSettings, ref DataSourceMode callback, out string error, ref string caption);
            internal abstract int GetDataItemCount();
            internal abstract int GetSectionCount();
            internal abstract int GetTotalPages();
            internal abstract void SetCurrentPage(int page);
            internal abstract void AttachReport(Report report);
            internal abstract string FormatRange(string format, string value, int from, int to);
            internal abstract string GetCaption3(string name);
            internal abstract string GetLabel(string name);
            internal abstract void BindScriptHost(ScriptHost host, Dictionary<string, string> values);
            internal abstract string BuildKey(string first, string second, bool flag);
            internal abstract IEnumerable<int> SelectIndexes(string name, int[] indexes);
            internal abstract int[] MapNames(string table, string[] names);
            internal abstract IEnumerable<int> FilterIndexes(string name, int[] indexes);
            internal abstract object EvaluateFilter(DocumentInfo document, Report report);
            internal abstract string FormatDecimal(decimal value, string format, int decimals);

            /// <summary>
            /// Signature of the callback passed by ref to ConfigurePrinter, receiving an output
            /// format, a stream, an index and a name.
            /// </summary>
            internal delegate void DataSourceMode(OutputFormat format, Stream stream, int index, string name);
        }

        /// <summary>
        /// Holds an item name so that MatchesItem can act as a predicate; a match needs the Title
        /// to be equal to ItemName under ordinal, case-sensitive string equality.
        /// </summary>
        private sealed class ItemNameFilter
        {
            public string ItemName;

            internal bool MatchesItem(DocumentInfo item)
            {
                return item.Title == ItemName;
            }
        }

        private sealed class ColumnDefinition
        {
            public ReportElement Box;
            public string LeftValue;
            public string TopValue;
            public PointF Origin;
            public PointF Extent;

            /// <summary>
            /// Splits text on commas, parses the first part as X and the second as Y with the given
            /// unit, and ignores any further parts. Example: "10,20" parses "10" into X and "20"
            /// into Y. Text with no comma makes parts[1] throw IndexOutOfRangeException.
            /// </summary>
            private PointF ParsePoint(string text, Utils.Unit unit)
            {
                PointF point = default(PointF);
                string[] parts = text.Split(new char[] { ',' });
                point.X = Utils.ParseUnit(StringTable.Get(1812805834), parts[0], unit, string.Empty);
                point.Y = Utils.ParseUnit(StringTable.Get(1812805874), parts[1], unit, string.Empty);
                return point;
            }
        }

        /// <summary>
        /// A string-to-string dictionary with a defaulting lookup and an add that wraps failures in
        /// a descriptive message.
        /// </summary>
        internal sealed class ParameterMap : Dictionary<string, string>
        {
            public ParameterMap()
            {
            }

            public ParameterMap(Dictionary<string, string> values) : base(values)
            {
            }

            /// <summary>
            /// The default is returned only when the key is absent; a key stored with a null value
            /// returns null.
            /// </summary>
            public string GetOrDefault(string key, string defaultValue)
            {
                if (base.ContainsKey(key))
                {
                    return base[key];
                }
                return defaultValue;
            }

            /// <summary>
            /// Any failure of Add, such as a duplicate key or a null key, is rethrown as an
            /// Exception formatted with the key and value, with the original exception kept as the
            /// inner exception.
            /// </summary>
            public void AddUnique(string key, string value)
            {
                try
                {
                    base.Add(key, value);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(StringTable.Get(1812855118), key, value), e);
                }
            }
        }

        /// <summary>
        /// Base contract for writers of report records. WriteNote does nothing unless a subclass
        /// overrides it.
        /// </summary>
        internal abstract class ReportWriterBase
        {
            internal abstract void WriteItem(tBase item);
            internal abstract void Finish();
            internal virtual void WriteNote(string note)
            {
            }
        }

        internal sealed class ColumnData
        {
            internal string FirstName;
            internal string SecondName;
            public Type ValueType;
            internal List<object> Values;

            /// <summary>
            /// If adding the value throws, 0.0 is added in its place.
            /// </summary>
            internal void AddValue(object value)
            {
                try
                {
                    Values.Add(value);
                }
                catch
                {
                    Values.Add(0d);
                }
            }
        }

        private sealed class FontProperty
        {
            internal string Label;
            internal string Kind;

            /// <summary>
            /// Kind must equal the table string exactly (ordinal, case-sensitive) for this to
            /// return true.
            /// </summary>
            public bool IsMarked()
            {
                return Kind == StringTable.Get(1812854928);
            }
        }

        /// <summary>
        /// Writes report records to a binary stream held in memory or in a temp file. It keeps the
        /// byte range of the most recent page record so TrimTail can cut it out, gives repeated
        /// images a reference to their first copy, and can rebuild the stream with paper-source
        /// records and a last-page flag. Finish or the finalizer closes the stream and deletes the
        /// temp file.
        /// </summary>
        internal sealed class PageWriter : ReportWriterBase
        {
            public string FilePath;
            private BinaryWriter writer;
            private bool skipHeader;
            private long pageStart = -1L;
            private long pageEnd = -1L;
            private long lastPageMark = -1L;
            private bool canTrim = true;
            internal bool IsWriting = true;
            public bool ReachedEnd;
            private Dictionary<uint, int> imageHashes = new Dictionary<uint, int>();
            private PageWriter nestedWriter;
            private int pageIndex;

            /// <summary>
            /// A header record is written straight away, so every stream starts with it. Enum.Parse
            /// throws when settings.Duplex is not a Duplex member name.
            /// </summary>
            public PageWriter(bool inMemory, AlveZaPrinterSettings settings, string name, bool skipFirstPage = true, string extra = "")
            {
                skipHeader = skipFirstPage;
                if (inMemory)
                {
                    FilePath = null;
                    MemoryStream stream = new MemoryStream();
                    writer = new BinaryWriter(stream);
                }
                else
                {
                    FilePath = BuildTempFilePath(StringTable.Get(1812803852), string.Empty, StringTable.Get(1812803873));
                    writer = new BinaryWriter(File.Create(FilePath));
                }
                WriteItem(new tHeader(settings.Landscape, settings.Copies, (Duplex)Enum.Parse(typeof(Duplex), settings.Duplex), settings.ValidatePaperSource, name, extra));
            }

            /// <summary>
            /// NewPage records are handled and written inside their case and return early. Every
            /// other kind falls through to the shared write at the end, possibly after being
            /// replaced.
            /// </summary>
            internal override void WriteItem(tBase item)
            {
                ItemKind kind = item.GetRecordType();
                switch (kind)
                {
                    case ItemKind.NewPage:
                        // With skipFirstPage set, the first NewPage is dropped entirely, and later
                        // ones are written.
                        if (skipHeader)
                        {
                            skipHeader = false;
                            return;
                        }
                        // Offsets before and after the page record are kept so TrimTail can cut
                        // out exactly this record.
                        pageStart = writer.BaseStream.Position;
                        canTrim = true;
                        item.WriteRecord(writer);
                        pageEnd = writer.BaseStream.Position;
                        return;
                    case ItemKind.LastPage:
                        canTrim = false;
                        // lastPageMark is the start of the most recent page record, which
                        // BuildFinalStream uses to flag that page. Trimming is turned off from
                        // here on.
                        lastPageMark = pageStart;
                        IsWriting = false;
                        break;
                    case ItemKind.Image:
                        {
                            tImage image = (tImage)item;
                            uint hash = image.Image2.Hash;
                            int index;
                            // A repeated hash turns the image into a reference to the index of its
                            // first copy.
                            if (imageHashes.TryGetValue(hash, out index))
                            {
                                item = new tImageRef(image.ControlId, index, image.RealHeight);
                                break;
                            }
                            // Only new hashes are indexed while at most five are stored. Example:
                            // the sixth distinct image gets index 5, and a seventh finds Count 6 >
                            // 5, so it is written with caching off and is not remembered.
                            if (imageHashes.Count > 5)
                            {
                                image.Cache = false;
                                break;
                            }
                            image.CanBeDisposed = false;
                            imageHashes.Add(hash, imageHashes.Count);
                            break;
                        }
                    case ItemKind.End:
                        ReachedEnd = true;
                        break;
                    case ItemKind.PageReset:
                        // Clearing both marks makes TrimTail do nothing until a new page record is
                        // written.
                        pageStart = -1L;
                        pageEnd = -1L;
                        break;
                }
                item.WriteRecord(writer);
            }

            internal void WriteRecordBlock(tBase item)
            {
                item.WriteRecord(writer);
            }

            /// <summary>
            /// Counts the PDF's pages before writing it. The returned index comes from pageIndex,
            /// which grows by one per call, not by the page count.
            /// </summary>
            internal PageOffset2 WriteImage(ImageBytes image)
            {
                int pages = ReportElement.CountPdfPages(image.Data);
                WriteItem(new tPdf(image));
                return new PageOffset2(pageIndex++, pages);
            }

            /// <summary>
            /// Removes the last written page record but keeps all bytes written after it. Example:
            /// pageStart 100, pageEnd 120 and length 150 move the 30 tail bytes to offset 100,
            /// giving length 130. Setting pageStart to 0 then blocks another trim until a new page
            /// record is written.
            /// </summary>
            internal void TrimTail()
            {
                if (pageStart > 0L && canTrim)
                {
                    if (writer.BaseStream.Length - pageEnd > 0L)
                    {
                        byte[] tail = new byte[writer.BaseStream.Length - pageEnd];
                        writer.BaseStream.Position = pageEnd;
                        writer.BaseStream.Read(tail, 0, tail.Length);
                        writer.BaseStream.SetLength(pageStart);
                        writer.BaseStream.Write(tail, 0, tail.Length);
                    }
                    else
                    {
                        writer.BaseStream.SetLength(pageStart);
                    }
                    pageStart = 0L;
                }
            }

            /// <summary>
            /// Without a FontMap, the stream is returned rewound to the start. With one, every
            /// record is read back and copied into a nested writer. The nested writer has its own
            /// header and one paper-source record per map entry, then the copied records. A NewPage
            /// read right where the last page began is flagged LastPage. The stream returned is
            /// owned by the writer and is closed by Finish.
            /// </summary>
            internal Stream BuildFinalStream(AlveZaPrinterSettings settings, string name, string extra)
            {
                if (settings.FontMap != null)
                {
                    tBase item;
                    bool lastPage;
                    RecordReader reader = new RecordReader(writer.BaseStream, settings);
                    // The nested writer keeps the same storage choice (memory when there is no
                    // temp file) and passes false so it keeps the first page record.
                    nestedWriter = new PageWriter(FilePath == null, settings, name, false, extra);
                    if (settings.FontMap != null)
                    {
                        foreach (int key in settings.FontMap.Keys)
                        {
                            nestedWriter.WriteItem(new tPaperSource(settings.FontMap[key], key));
                        }
                    }
                    lastPage = false;
                    while ((item = (tBase)reader.ReadNextRecord()) != null)
                    {
                        if (item.GetRecordType() == ItemKind.NewPage && lastPage)
                        {
                            ((tNewPage)item).LastPage = true;
                        }
                        // WriteRecordBlock skips WriteItem's page, image and end handling, so
                        // records are copied as read.
                        nestedWriter.WriteRecordBlock(item);
                        // The reader reads from this writer's stream, so its position after a
                        // record tells where the next one starts; equality with lastPageMark marks
                        // the next record as the last page's start.
                        lastPage = writer.BaseStream.Position == lastPageMark;
                    }
                    nestedWriter.writer.BaseStream.Seek(0L, SeekOrigin.Begin);
                    return nestedWriter.writer.BaseStream;
                }
                writer.BaseStream.Seek(0L, SeekOrigin.Begin);
                return writer.BaseStream;
            }

            internal Stream GetStream()
            {
                return writer.BaseStream;
            }

            /// <summary>
            /// Closes this writer, deletes its temp file, and finishes the nested writer. A second
            /// call does nothing for this writer because writer is already null.
            /// </summary>
            internal override void Finish()
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                    if (FilePath != null)
                    {
                        File.Delete(FilePath);
                        FilePath = null;
                    }
                }
                if (nestedWriter != null)
                {
                    nestedWriter.Finish();
                }
            }

            /// <summary>
            /// Calls Finish if the object is collected without being finished, and ignores any
            /// exception so finalization cannot throw.
            /// </summary>
            ~PageWriter()
            {
                try
                {
                    Finish();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes one text line per element or event, prefixed with the group, label, section and
        /// style set by BeginText. Every write method does nothing while writer is null.
        /// </summary>
        internal sealed class OutputHandler
        {
            private TextWriter writer;
            private string currentGroup;
            private string currentSection;
            private string currentLabel;
            private ReportSection.SectionType currentStyle;

            /// <summary>
            /// Joins styles with a comma and no space; two styles give "first,second".
            /// </summary>
            private static void AppendStyle(StringBuilder builder, string style)
            {
                if (builder.Length != 0)
                {
                    builder.Append(',');
                }
                builder.Append(style);
            }

            /// <summary>
            /// Writes one formatted line describing a text element. Numbers use the invariant
            /// culture, and the top position has the offset added. Text is wrapped in the table's
            /// quote string, with embedded quotes replaced and two other strings removed. A null
            /// font gives an empty name and a table fallback for the size, and two specific formats
            /// are mapped to a third.
            /// </summary>
            internal void WriteTextBox(ReportElement element, string text, string format, StringFormat stringFormat, double offset, Font font, Color foreColor, Color backColor)
            {
                if (writer != null)
                {
                    if (stringFormat == null)
                    {
                        // A default StringFormat supplies alignment and wrap values when none is
                        // given.
                        stringFormat = new StringFormat();
                    }
                    StringBuilder styles = new StringBuilder();
                    if (font?.Bold == true)
                    {
                        AppendStyle(styles, StringTable.Get(1812806976));
                    }
                    if (font?.Strikeout == true)
                    {
                        AppendStyle(styles, StringTable.Get(1812806989));
                    }
                    if (font?.Underline == true)
                    {
                        AppendStyle(styles, StringTable.Get(1812807038));
                    }
                    if (font?.Italic == true)
                    {
                        AppendStyle(styles, StringTable.Get(1812807022));
                    }
                    string quote = StringTable.Get(1812797183);
                    writer.WriteLine(StringTable.Get(1812806809), new object[]
                    {
                        currentGroup,
                        currentLabel,
                        currentSection,
                        currentStyle,
                        element.Id,
                        element.ChartKind,
                        element.Left2.ToString(CultureInfo.InvariantCulture),
                        (element.Top2 + offset).ToString(CultureInfo.InvariantCulture),
                        element.Width2.ToString(CultureInfo.InvariantCulture),
                        element.Height2.ToString(CultureInfo.InvariantCulture),
                        quote + font?.Name + quote,
                        font?.Size.ToString(CultureInfo.InvariantCulture) ?? StringTable.Get(1812797409),
                        quote + styles.ToString() + quote,
                        ColorHelper.GetIntColor(foreColor).ToString(CultureInfo.InvariantCulture),
                        ColorHelper.GetIntColor(backColor).ToString(CultureInfo.InvariantCulture),
                        stringFormat.Alignment,
                        stringFormat.LineAlignment,
                        (stringFormat.FormatFlags & StringFormatFlags.NoWrap) != 0,
                        quote + text.Replace(quote, StringTable.Get(1812806881)).Replace(StringTable.Get(1812806044), string.Empty).Replace(StringTable.Get(1812806020), string.Empty) + quote,
                        format == StringTable.Get(1812795556) || format == StringTable.Get(1812795421) ? StringTable.Get(1812795570) : format
                    });
                }
            }

            internal void BeginText(string group, string label, string section, ReportSection.SectionType style)
            {
                currentGroup = group;
                currentSection = section;
                // A null label is stored as empty text; group and section are stored unchanged.
                currentLabel = label == null ? string.Empty : label;
                currentStyle = style;
            }

            internal void ResetContext()
            {
                // Only group and section are cleared; label and style keep their last values.
                currentGroup = string.Empty;
                currentSection = string.Empty;
            }

            internal void WriteSectionEnd(string name, bool newLine)
            {
                // The optional newline line is written before the section end line.
                if (newLine)
                {
                    WriteNewLine();
                }
                if (writer != null)
                {
                    writer.WriteLine(StringTable.Get(1812806888));
                }
            }

            internal void WriteBreak()
            {
                if (writer != null)
                {
                    writer.WriteLine(StringTable.Get(1812796372));
                }
            }

            internal void WriteNewLine()
            {
                if (writer != null)
                {
                    writer.WriteLine(StringTable.Get(1812806994));
                }
            }

            internal void WriteLine2(string text)
            {
                if (writer != null)
                {
                    // The table prefix is put directly in front of the text with nothing added
                    // between them.
                    writer.WriteLine(StringTable.Get(1812806686) + text);
                }
            }
        }

        public class Contract
        {
            #region Types

            public partial class DataContractClass
            {
                #region Properties

                /// <summary>
                /// Backing store for DataItems; it starts as null until a list is assigned.
                /// </summary>
                private List<DataItemContract> dataItems;

                public List<DataItemContract> DataItems
                {
                    get { return this.dataItems; }
                    set { this.dataItems = value; }
                }

                #endregion
            }

            #endregion

            #region Properties

            /// <summary>
            /// Holds the contract's data section; the accessor and mutator have default private
            /// access.
            /// </summary>
            private DataContractClass dataContract;
            DataContractClass GetDataContract()
            {
                return this.dataContract;
            }

            void SetDataContract(DataContractClass value)
            {
                this.dataContract = value;
            }

            #endregion
        }

        public class ControlProperties : PropertiesBase
        {
            #region Types

            public class FontType
            {
                #region Methods

                /// <summary>
                /// Applies the nullable flags to an inherited style. A Regular that is set, true or
                /// false, first resets the style to Regular. Each other flag that is set adds or
                /// clears its bit, and a null flag keeps the inherited bit. Example: Bold|Italic
                /// with Regular=true and Underline=true gives Underline only.
                /// </summary>
                internal System.Drawing.FontStyle GetStyle(System.Drawing.FontStyle style)
                {
                    if (Regular != null) style = FontStyle.Regular;
                    if (Bold != null)
                    {
                        if ((bool)Bold) style |= FontStyle.Bold;
                        else style &= ~FontStyle.Bold;
                    }
                    if (Italic != null)
                    {
                        if ((bool)Italic) style |= FontStyle.Italic;
                        else style &= ~FontStyle.Italic;
                    }
                    if (Strikeout != null)
                    {
                        if ((bool)Strikeout) style |= FontStyle.Strikeout;
                        else style &= ~FontStyle.Strikeout;
                    }
                    if (Underline != null)
                    {
                        if ((bool)Underline) style |= FontStyle.Underline;
                        else style &= ~FontStyle.Underline;
                    }
                    return style;
                }

                #endregion

                #region Properties

                public bool? Regular
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// Used to set Bold style to the font.
                /// </summary>
                public bool? Bold
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// Used to set Italic style to the font.
                /// </summary>
                public bool? Italic
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// Used to set Strikeout style to the font.
                /// </summary>
                public bool? Strikeout
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// Used to set Underline style to the font.
                /// </summary>
                public bool? Underline
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// Used to set point size of the font.
                /// </summary>
                public float? Size { internal get; set; }
                /// <summary>
                /// Used to specify the font family or font name.
                /// </summary>
                public string Name { internal get; set; }
                /// <summary>
                /// Used to specify all styles for the font at once.
                /// Multiple styles are combined with commas and no extra space.
                /// 
                /// Valid values are combinations of, including empty string. 
                /// For example: Regular,Bold,Italic
                /// 
                /// (empty)
                /// Regular
                /// Bold
                /// Italic
                /// Strikeout
                /// Underline
                /// </summary>
                /// <example>
                /// Arial.Style = "Regular,Bold";
                /// </example>
                public string Style
                {
                    // Splits on commas without trimming and compares case-insensitively, so "bold"
                    // matches but " Bold" does not. Unknown parts and null are ignored. Flags are
                    // only ever set to true here, and earlier values are never cleared.
                    set
                    {
                        if (value != null)
                        {
                            foreach (string style in value.Split(new char[] { ',' }))
                            {
                                switch (style.ToUpper())
                                {
                                    case "REGULAR": Regular = true; break;
                                    case "BOLD": Bold = true; break;
                                    case "ITALIC": Italic = true; break;
                                    case "STRIKEOUT": Strikeout = true; break;
                                    case "UNDERLINE": Underline = true; break;
                                    default: break;
                                }
                            }
                        }
                    }
                }
                #endregion
            }

            #endregion

            #region Constructors

            public ControlProperties()
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// An unset Visible counts as visible.
            /// </summary>
            internal bool GetVisible()
            {
                if (Visible.HasValue) return Visible.Value;
                return true;
            }

            /// <summary>
            /// Overwrites the ref DeviceFont only when this control has its own. The font's name
            /// and size fall back to the arguments when unset, and the style is the argument
            /// adjusted by Font.GetStyle. The font is created in points by the font helper.
            /// </summary>
            internal System.Drawing.Font GetFont(string FontName, float FontSize, System.Drawing.FontStyle Style, ref string DeviceFont, FontHelper fontHelper)
            {
                if (!string.IsNullOrEmpty(this.DeviceFont)) DeviceFont = this.DeviceFont;
                return (System.Drawing.Font)fontHelper.CreateFont(Font.Name ?? FontName, Font.Size == null ? FontSize : (float)Font.Size, Font.GetStyle(Style), GraphicsUnit.Point);
            }

            #endregion

            #region Properties
            /// <summary>
            /// Returns this object itself through the base class's This member.
            /// </summary>
            internal override object This { get { return this; } }
            
            /// <summary>
            /// Used to define whether to show the control in print.
            /// </summary>
            public bool? Visible
            {
                internal get;
                set;
            }
            public string BackColor
            {
                internal get;
                set;
            }
            public string ForeColor
            {
                internal get;
                set;
            }
            public string DeviceFont
            {
                internal get;
                set;
            }
            /// <summary>
            /// Used to define properties for the font.
            /// </summary>
            public FontType Font = new FontType();
            public string FormatString
            {
                internal get;
                set;
            }
            
            public string Hyperlink
            {
                internal get;
                set;
            }

            #endregion
        }

        public partial class CurrReportStandardCaptions
        {
            #region Variables

            /// <summary>
            /// Every caption reads from this report, so it must be set before any property is used.
            /// </summary>
            private AlveZa.Report report;

            #endregion

            #region Properties

            public string Page { get { return report.PageCaption; } }
            public string Copy { get { return report.CopyCaption; } }
            /// <summary>
            /// A host setting under a fixed key wins; when Backend is null or returns null, a
            /// localized resource string is used instead.
            /// </summary>
            public string Continued { get { return report.Backend?.GetSetting("Report_CurrReport_Continued") ?? report.GetResourceText(Resources2.LocalizedString01(), true); } }
            public string Total { get { return report.Backend?.GetSetting("Report_CurrReport_Total") ?? report.GetResourceText(Resources2.LocalizedString13(), true); } }
            public string SubTotal { get { return report.Backend?.GetSetting("Report_CurrReport_Sub_Total") ?? report.GetResourceText(Resources2.LocalizedString11(), true); } }

            #endregion
        }
    }
}

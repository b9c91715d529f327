/*
 * Connects a report engine to the Dynamics NAV / Business Central runtime and writes the rendered
 * output. NavReportContext's constructor uses reflection on the first loaded assembly with a given
 * name prefix to find runtime types, the current session objects, report metadata and a metadata
 * method stored in Handler. DataItemBinding wraps one runtime data item. It registers the item's
 * columns, replaces its metadata with a field-by-field copy, and chains the item's pre-data-item,
 * after-get-record and post-data-item triggers to handlers that call the owning Report's
 * StartDataItem, PrintDataItem and EndDataItem and recurse into child data items that have totals.
 * GroupDataProvider declares the environment the report queries. DataSource serializes layout
 * elements to a memory or temp-file stream, replaces repeated images with references and can cut
 * out the last page marker.
 */
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types.Metadata;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DataError = Microsoft.Dynamics.Nav.Types.DataError;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class NavReportContext : GroupDataProvider
        {
            /// <summary>
            /// Arguments for invoking Handler. It starts with one slot. When the chosen overload
            /// has optional parameters it is resized to the parameter count, and every slot from
            /// index 1 on holds Type.Missing, the reflection marker for an omitted optional
            /// argument. Slot 0 is not set here.
            /// </summary>
            internal object[] RunArguments;
            private Dictionary<string, MetaDataItemColumn> ColumnsByName;
            /// <summary>
            /// Keyed by DataItem.DataSetId. ProcessDataItem and CopyRecordsToSubDataSet use the
            /// indexer, which throws KeyNotFoundException for an unknown id. Only the parent lookup
            /// in ProcessDataItem goes through TryGetValue.
            /// </summary>
            internal Dictionary<int, NavKeyAccessor> DataSetsById;
            internal List<DataItemBinding> DataItemBindings;
            internal Dictionary<string, NavKeyAccessor> DataSetsByName;
            internal Dictionary<string, NavRecordBase> DataSetEntriesByName;
            private List<byte[]> ImageData;
            private bool IsInitialRun;
            private Dictionary<string, SheetExporter> ControlBindings;
            /// <summary>
            /// Static, so one cache is shared by every context in the application domain.
            /// </summary>
            private static Dictionary<int, object> ValueCache = new Dictionary<int, object>();
            private static bool CacheEnabled = true;
            private static string[] ReportNames = new string[6]
            {
                "Sales Template 1306 App,Sales-Get App URLs", "Sales Template 1306 App,Sales-Get App URLs", "AlveZa.Get_URLs12,SubscribeToApp", "AlveZa.AlveZaAppUrls12,App.SalesTemplate_1306",
                "AlveZa.Get_URLs11,SubscribeToApp", "AlveZa.AlveZaAppUrls11,App.SalesTemplate_1306"
            };
            private static string[] ReportAliases = new string[6]
            {
                "8f24fe0f-df37-4512-aae0-bb7c6f76a24d,Sales Template 1306 App,", "8f24fe0f-df37-4512-aae0-bb7c6f76a24d,Sales Template 1306 App,", "AlveZa.Get_URLs12", "AlveZa.AlveZaAppUrls12,App.SalesTemplate_1306",
                "AlveZa.Get_URLs11", "AlveZa.AlveZaAppUrls11,App.SalesTemplate_1306"
            };
            private static string[] PageNames = new string[2]
            {
                "DocumentTemplate", "DocumentFooter"
            };
            private static string[] PageAliases = new string[2]
            {
                "Placement", "Placement"
            };
            /// <summary>
            /// ItemNames and ItemSizeNames both hold four entries. The first two are dot-separated
            /// and the last two comma-separated.
            /// </summary>
            private static string[] ItemNames = new string[4]
            {
                "Width", "Font.Name", "Width", "Font,Name"
            };
            private static string[] ItemSizeNames = new string[4]
            {
                "Height", "Font.Size", "Height", "Font,Size"
            };
            private static MethodInfo CachedMethod = null;
            /// <summary>
            /// Resolved once, at type initialization, by exact method name among the public methods
            /// of NCLCaptionStrings. FirstOrDefault leaves it null when no method has that name.
            /// </summary>
            private static MethodInfo CaptionMethod = typeof(NCLCaptionStrings).GetMethods().FirstOrDefault((MethodInfo method) => method.Name == "bm24cef9a384855da386d8ebd7");

            internal NavReportContext()
            {
                // All collections are created before the reflection probe. The probe's exceptions
                // are swallowed, so these fields are usable even when the probe fails halfway.
                RunArguments = new object[1];
                ColumnsByName = new Dictionary<string, MetaDataItemColumn>();
                DataSetsById = new Dictionary<int, NavKeyAccessor>();
                DataItemBindings = new List<DataItemBinding>();
                DataSetsByName = new Dictionary<string, NavKeyAccessor>();
                DataSetEntriesByName = new Dictionary<string, NavRecordBase>();
                ImageData = new List<byte[]>();
                IsInitialRun = true;
                ControlBindings = new Dictionary<string, SheetExporter>();
                // Every exception from the probe is absorbed by the empty catch. A failed probe
                // leaves every later field at whatever value it already had, and the constructor
                // still completes normally.
                try
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                    // Each path through the loop body after the name check ends in break or
                    // return. Only the first assembly whose full name has the prefix is ever
                    // examined, even when it lacks the needed types.
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (!assembly.FullName.StartsWith(StringLookup.gp(1335214250)))
                        {
                            continue;
                        }
                        Type sessionType = assembly.GetType(StringLookup.gp(1335214217));
                        Type ownerType = assembly.GetType(StringLookup.gp(1335214275));
                        Type requiredType = assembly.GetType(StringLookup.gp(1335214103));
                        NavHostType = assembly.GetType(StringLookup.gp(1335214161));
                        MetadataType = assembly.GetType(StringLookup.gp(1335216038));
                        DataSetType = assembly.GetType(StringLookup.gp(1335216118));
                        DataItemType = assembly.GetType(StringLookup.gp(1335216071));
                        SectionType = assembly.GetType(StringLookup.gp(1335215901));
                        ColumnType = assembly.GetType(StringLookup.gp(1335215963));
                        TriggerType = assembly.GetType(StringLookup.gp(1335215791));
                        EventType = assembly.GetType(StringLookup.gp(1335215854));
                        PrinterType = assembly.GetType(StringLookup.gp(1335215657));
                        SettingsType = assembly.GetType(StringLookup.gp(1335215718));
                        LabelType = assembly.GetType(StringLookup.gp(1335215551));
                        FilterType = assembly.GetType(StringLookup.gp(1335215587));
                        ReportRecordType = assembly.GetType(StringLookup.gp(1335215413));
                        HeaderType = assembly.GetType(StringLookup.gp(1335215366));
                        FooterType = assembly.GetType(StringLookup.gp(1335215446));
                        ImageType = assembly.GetType(StringLookup.gp(1335215279));
                        TextType = assembly.GetType(StringLookup.gp(1335215330));
                        // The session, owner, required, data set, data item, column and label
                        // types must all exist. At least one of the metadata and host types must
                        // exist, and at least one of the trigger and event types. The remaining
                        // types may stay null.
                        if (sessionType == null || (MetadataType == null && NavHostType == null) || DataSetType == null || requiredType == null || DataItemType == null || ColumnType == null || (TriggerType == null && EventType == null) || LabelType == null || ownerType == null)
                        {
                            break;
                        }
                        // Two alternative property names are tried. The property is read as a
                        // static property with a null target.
                        PropertyInfo sessionProperty = sessionType.GetProperty(StringLookup.gp(1335215154), flags) ?? sessionType.GetProperty(StringLookup.gp(1335215164), flags);
                        if (sessionProperty == null)
                        {
                            break;
                        }
                        Target = sessionProperty.GetValue(null, null);
                        // GetProperty is called without binding flags here, so only a public
                        // property is found. When it is missing, ServerSession becomes null
                        // instead of ending the probe.
                        ServerSession = Target.GetType().GetProperty(StringLookup.gp(1335215123))?.GetValue(Target, null);
                        PropertyInfo ownerHolderProperty = Target.GetType().GetProperty(StringLookup.gp(1335215110), flags);
                        if (ownerHolderProperty == null)
                        {
                            break;
                        }
                        object ownerHolder = ownerHolderProperty.GetValue(Target, null);
                        PropertyInfo ownerProperty = ownerType.GetProperty(StringLookup.gp(1335215229), flags);
                        if (ownerProperty == null)
                        {
                            break;
                        }
                        Owner = ownerProperty.GetValue(ownerHolder, null);
                        PropertyInfo contextProperty = Target.GetType().GetProperty(StringLookup.gp(1335215189), flags);
                        if (contextProperty == null)
                        {
                            contextProperty = Target.GetType().GetProperty(StringLookup.gp(1335215179), flags);
                        }
                        if (contextProperty == null)
                        {
                            break;
                        }
                        // The two properties below are not checked for null. If either is missing,
                        // the NullReferenceException ends the probe through the outer catch, and
                        // Title or Caption3 stays unset.
                        object context = contextProperty.GetValue(Target, null);
                        PropertyInfo titleProperty = context.GetType().GetProperty(StringLookup.gp(1335217076), flags);
                        Title = (string)titleProperty.GetValue(context);
                        PropertyInfo captionProperty = context.GetType().GetProperty(StringLookup.gp(1335217067), flags);
                        Caption3 = (string)captionProperty.GetValue(context);
                        // Metadata is read from the session target first, then from the context
                        // under the same property name. If neither has it, Metadata keeps its
                        // prior value, and the GetType call below throws into the catch when that
                        // value is null.
                        PropertyInfo metadataProperty = Target.GetType().GetProperty(StringLookup.gp(1335217048), flags);
                        if (metadataProperty == null)
                        {
                            metadataProperty = context.GetType().GetProperty(StringLookup.gp(1335217048), flags);
                            if (metadataProperty != null)
                            {
                                Metadata = (NCLMetadata)metadataProperty.GetValue(context);
                            }
                        }
                        else
                        {
                            Metadata = (NCLMetadata)metadataProperty.GetValue(Target);
                        }
                        // An overload taking exactly one int is preferred. When it exists,
                        // RunArguments keeps its single slot and the probe ends.
                        Handler = Metadata.GetType().GetMethod(StringLookup.gp(1335217038), new Type[] { typeof(int) });
                        if (Handler != null)
                        {
                            break;
                        }
                        // Otherwise the first public overload with that name is accepted if it has
                        // one parameter or its second parameter is optional. For example, a method
                        // (int, bool = false, string = null) gives RunArguments of length 3, with
                        // slots 1 and 2 set to Type.Missing.
                        foreach (MethodInfo method in Metadata.GetType().GetMethods())
                        {
                            if (method.Name == StringLookup.gp(1335217038))
                            {
                                ParameterInfo[] parameters = method.GetParameters();
                                if (parameters.Length == 1 || parameters[1].IsOptional)
                                {
                                    Handler = method;
                                    if (parameters.Length > 1)
                                    {
                                        RunArguments = new object[parameters.Length];
                                        for (int index = 1; index < parameters.Length; index++)
                                        {
                                            RunArguments[index] = Type.Missing;
                                        }
                                    }
                                    // Success leaves the constructor directly. The break after
                                    // this loop covers the case where no overload qualified.
                                    return;
                                }
                            }
                        }
                        break;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// A ByRef&lt;T&gt; whose getter and setter read and write a private field.
            /// CopyRecordsToSubDataSet uses it to pass a record reference that the called codeunit
            /// may replace, then reads the result back through Value.
            /// </summary>
            internal sealed class ByRefValue<T> : ByRef<T>
            {
                private T Value2;

                public ByRefValue()
                {
                    SetGetterSetter(new GetValue(ReadValue), new SetValue(WriteValue));
                }

                /// <summary>
                /// Chains to the parameterless constructor, so the getter and setter delegates are
                /// wired before the initial value is stored.
                /// </summary>
                public ByRefValue(T value)
                    : this()
                {
                    Value2 = value;
                }

                private T ReadValue()
                {
                    return Value2;
                }

                private void WriteValue(T value)
                {
                    Value2 = value;
                }
            }

            internal static class RegexHelper
            {
                /// <summary>
                /// Group 1 captures the text between the parentheses after "while". Because '.'
                /// excludes newlines and is greedy, that capture runs to the last ')' on the line
                /// before the opening brace. The body group uses .NET balancing groups: "open" is
                /// pushed on '{' and popped on '}', and the conditional fails while any "open"
                /// capture remains.
                /// </summary>
                private static Regex Pattern = new Regex("(?:while)\\s*\\((.+)\\)\\s*(?:{){1}(\\s*(?:[^{}]+|(?<open>{)|(?<-open>}))*(?(open)(?!))\\s*)(?<-open>}){1}", RegexOptions.Compiled);

                internal static Match MatchText(string text)
                {
                    return Pattern.Match(text);
                }
            }
        }

        /// <summary>
        /// Hooks one runtime data item into the report engine. Construct it once per data item,
        /// before the runtime starts the report, because the constructor swaps the item's triggers
        /// for this object's handlers.
        /// </summary>
        internal sealed class DataItemBinding : NavKeyAccessor
        {
            internal Report OwnerReport;
            /// <summary>
            /// Starts as the metadata id but is overwritten by the number found in a position
            /// column, if there is one.
            /// </summary>
            internal int ItemId;
            /// <summary>
            /// The runtime's original triggers, saved before being replaced. Each handler calls its
            /// original trigger, which can be null.
            /// </summary>
            internal NavTrigger PreviousPreDataItemTrigger;
            internal NavTrigger PreviousAfterGetRecordTrigger;
            internal NavTrigger PreviousPostDataItemTrigger;
            internal List<MetaDataItemColumn> Columns2;
            private Microsoft.Dynamics.Nav.Runtime.DataItem NavDataItem;
            /// <summary>
            /// Can be null. Every use in the handlers checks for null first.
            /// </summary>
            internal DataItem DataItemDefinition;

            internal DataItemBinding(MetaDataItem metaDataItem, Microsoft.Dynamics.Nav.Runtime.DataItem navDataItem, Dictionary<string, MetaDataItemColumn> columns, Report report, NavRecord record)
                : base((NavReportContext)report.Env, record, Utils.CreateValidId(metaDataItem.DataItemVarName))
            {
                NavDataItem = navDataItem;
                ItemId = metaDataItem.Id;
                OwnerReport = report;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                List<MetaDataItemColumn> itemColumns = (List<MetaDataItemColumn>)typeof(MetaDataItem).GetProperty(StringLookup.gp(1335214771), flags).GetValue(metaDataItem);
                PropertyInfo metaDataItemProperty = typeof(Microsoft.Dynamics.Nav.Runtime.DataItem).GetProperty(StringLookup.gp(1335214914), flags);
                foreach (MetaDataItemColumn column in itemColumns)
                {
                    int position;
                    // Position columns are recognized by prefix. The text from index 15 on is
                    // parsed as the id: a 17-character name ending in "42" sets ItemId to 42. A
                    // prefixed name shorter than 15 characters makes Substring throw. Every other
                    // column is added to the shared dictionary with Add, which throws on a
                    // duplicate name, so column names must be unique across all items that share
                    // it.
                    if (column.Name.ToString().StartsWith("#Position") && int.TryParse(column.Name.ToString().Substring(15), out position))
                    {
                        ItemId = position;
                    }
                    else
                    {
                        columns.Add(column.Name, column);
                    }
                }
                // Keeps the full list, position columns included.
                Columns2 = itemColumns;
                // Builds a shallow copy of the metadata. Every field except one excluded name is
                // copied by reference, and the excluded field keeps its default in the copy. The
                // copy is then installed on the runtime data item.
                MetaDataItem copy = new MetaDataItem();
                foreach (FieldInfo field in typeof(MetaDataItem).GetFields(flags))
                {
                    if (field.Name != StringLookup.gp(1335214757))
                    {
                        field.SetValue(copy, field.GetValue(metaDataItem));
                    }
                }
                metaDataItemProperty.SetValue(navDataItem, copy);
                // Each original trigger must be saved before it is replaced. Reversing the order
                // would save this object's own handler, and the handler would then call itself
                // forever.
                PreviousPreDataItemTrigger = navDataItem.OnPreDataItem;
                navDataItem.OnPreDataItem = HandlePreDataItem;
                PreviousAfterGetRecordTrigger = navDataItem.OnAfterGetRecord;
                navDataItem.OnAfterGetRecord = HandleAfterGetRecord;
                PreviousPostDataItemTrigger = navDataItem.OnPostDataItem;
                navDataItem.OnPostDataItem = HandlePostDataItem;
            }

            /// <summary>
            /// Runs when the runtime starts this data item. Pending totals items are processed
            /// first. Then the link view, totals hook and sub-data-set copy are applied, and then
            /// the original trigger runs. Last, the report decides whether the runtime loop runs at
            /// all.
            /// </summary>
            internal void HandlePreDataItem()
            {
                // The dirty flag is cleared before the work, so it triggers at most once. Items
                // are visited in dictionary order, and the walk stops at the first item without
                // totals.
                if (OwnerReport.dirtyFlag)
                {
                    OwnerReport.dirtyFlag = false;
                    foreach (DataItem item in OwnerReport.DataItems.Values)
                    {
                        if (!item.HasTotals)
                        {
                            break;
                        }
                        ProcessDataItem(item);
                    }
                }
                try
                {
                    if (DataItemDefinition != null && DataItemDefinition.TableAlias != null)
                    {
                        if (DataItemDefinition.TableAlias.Contains(StringLookup.gp(1335173015)) && DataItemDefinition.LinkKey != null)
                        {
                            // The link view is applied in filter group 2, so the filters in the
                            // record's current group are not overwritten. The previous group is
                            // restored afterwards.
                            int filterGroup = CurrentRecord.ALFilterGroup;
                            CurrentRecord.ALFilterGroup = 2;
                            OwnerReport.SetRecordView(CurrentRecord, DataItemDefinition.LinkKey);
                            CurrentRecord.ALFilterGroup = filterGroup;
                        }
                        if (DataItemDefinition.TableAlias.Contains(StringLookup.gp(1335214751)))
                        {
                            // Binds the report's totals hook to this context's RunOnTotals.
                            OwnerReport.totalsHandler = new OnTotalsEventHandler((OwnerReport.Env as NavReportContext).RunOnTotals);
                        }
                    }
                    if (DataItemDefinition != null && DataItemDefinition.ShowHeader)
                    {
                        CopyRecordsToSubDataSet(CurrentRecord, DataItemDefinition, GetParentDataItem(DataItemDefinition));
                    }
                    NavTrigger trigger = PreviousPreDataItemTrigger;
                    if (trigger != null)
                    {
                        trigger();
                    }
                }
                finally
                {
                    // Runs even when the original trigger throws, so the report always decides
                    // whether to keep the runtime loop. False ends the loop. A ReportException
                    // from that decision ends the loop and carries the exception. An exception
                    // from the trigger still propagates after this block.
                    try
                    {
                        if (!OwnerReport.ProcessDataItem(GetKeyFilter()))
                        {
                            Context.EndDataItemLoop(NavDataItem);
                        }
                    }
                    catch (global::ReportException e)
                    {
                        Context.EndDataItemLoop(e, NavDataItem);
                    }
                }
            }

            /// <summary>
            /// Fills a record from a codeunit found by a fixed id in the report metadata. If the
            /// metadata lookup fails for any reason, the catch leaves metaCodeunit null and nothing
            /// is changed.
            /// </summary>
            private void CopyRecordsToSubDataSet(NavRecord record, DataItem item, DataItem parent)
            {
                NavRecordRef recordRef;
                NavCodeunit codeunit;
                NCLMetaCodeunit metaCodeunit = null;
                try
                {
                    NCLMetadata metadata = (OwnerReport.Env as NavReportContext).Metadata;
                    metaCodeunit = (NCLMetaCodeunit)metadata.GetType().GetMethod(StringLookup.gp(1335214733), new Type[3]
                    {
                        typeof(int), typeof(int), typeof(bool)
                    }).Invoke(metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, new object[3]
                    {
                        6188517, Type.Missing, Type.Missing
                    }, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
                if (metaCodeunit != null)
                {
                    codeunit = metaCodeunit.CreateObjectInstance();
                    try
                    {
                        MethodInfo runMethod = codeunit.GetType().GetMethod("Run");
                        // The record reference is built over the record itself, with the record's
                        // current view copied, so the codeunit sees the same filters.
                        recordRef = new NavRecordRef(record, record);
                        recordRef.ALSetView(record.ALGetView());
                        // Without an explicit parent, the parent is the data item whose FirstChild
                        // is this exact item, compared by reference.
                        if (parent == null)
                        {
                            foreach (DataItem candidate in OwnerReport.DataItems.Values)
                            {
                                if ((object)candidate.FirstChild == item)
                                {
                                    parent = candidate;
                                    break;
                                }
                            }
                        }
                        NavRecordBase parentDataSet = (parent == null) ? null : (OwnerReport.Env as NavReportContext).DataSetsById[parent.DataSetId];
                        NavRecordRef parentRef = (parentDataSet == null) ? null : new NavRecordRef(record, parentDataSet.CurrentRecord);
                        NavReportContext.ByRefValue<NavRecordRef> recordRefHolder = new NavReportContext.ByRefValue<NavRecordRef>(recordRef);
                        // All rows in the record are deleted before the codeunit runs. The
                        // codeunit gets the copy count, the item id as text, the parent's current
                        // record or null, and a holder for the record reference.
                        record.ALDeleteAll();
                        object[] arguments = new object[4]
                        {
                            (OwnerReport.Env as NavReportContext).GetCopyCount(),
                            NavText.Create(item.DataItemId),
                            parentRef,
                            recordRefHolder
                        };
                        runMethod.Invoke(codeunit, arguments);
                        recordRef = recordRefHolder.Value;
                        // The codeunit may hand back a different reference. Its rows are copied
                        // only if the codeunit left the record empty. TrapError makes FindFirst
                        // return false on no rows instead of throwing, and the copy loop stops
                        // when Next no longer returns 1.
                        if (record.ALCount == 0 && recordRef.ALFindFirst(DataError.TrapError))
                        {
                            do
                            {
                                recordRef.ALSetTable(record);
                                record.ALInsert();
                            }
                            while (recordRef.ALNext() == 1);
                        }
                    }
                    finally
                    {
                        // The codeunit is disposed even when Run throws. The exception still
                        // propagates.
                        if (codeunit != null)
                        {
                            ((IDisposable)codeunit).Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// DataSourceName takes precedence over the structural Parent. A name that is not a key
            /// of DataItems throws instead of falling back.
            /// </summary>
            private DataItem GetParentDataItem(DataItem item)
            {
                if (item.DataSourceName != null)
                {
                    if (!OwnerReport.DataItems.TryGetValue(item.DataSourceName, out DataItem value))
                    {
                        throw new Exception("Unable to find parent dataset definition for " + item.DataSourceName + StringLookup.gp(1335214646));
                    }
                    return value;
                }
                return item.Parent;
            }

            /// <summary>
            /// Drives a data item that the engine adds itself, not one the runtime runs. It applies
            /// the link view and parent link, optionally refills the data set, and iterates the
            /// records with recursion into child items. EndDataItem is called in every case.
            /// </summary>
            private void ProcessDataItem(DataItem item)
            {
                NavRecord record;
                NavRecordBase dataSet = (OwnerReport.Env as NavReportContext).DataSetsById[item.DataSetId];
                record = dataSet.CurrentRecord;
                if (item.LinkKey != null)
                {
                    OwnerReport.SetRecordView(record, item.LinkKey);
                }
                DataItem parent = GetParentDataItem(item);
                if (item.Caption2 != null)
                {
                    NavKeyAccessor parentDataSet;
                    if (!(OwnerReport.Env as NavReportContext).DataSetsById.TryGetValue(parent.DataSetId, out parentDataSet))
                    {
                        throw new Exception("Unable to find parent dataset definition for " + item.DataSourceName + StringLookup.gp(1335214594));
                    }
                    // Caption2 holds the field link text that ties this record to the parent data
                    // set's current record.
                    record.SetRecordDataItemLink(parentDataSet.CurrentRecord, new RecordDataItemLink(parentDataSet.CurrentRecord.MetaTable, record.MetaTable, item.Caption2));
                }

                if (item.IsLoaded)
                {
                    CopyRecordsToSubDataSet(record, item, parent);
                }
                // When this returns true, the records are iterated. The loop condition ++iCopies <
                // item.Level caps the count: with Level 3, records 1 to 3 are processed. With
                // Level 0 or 1, only the first record is processed, because the do body always
                // runs once.
                if (OwnerReport.ProcessDataItem(item.DataItemId))
                {
                    // Iterate through the dataset.
                    int iCopies = 0;
                    // FlowField numbers are resolved once, outside the loop, and then recalculated
                    // for every record.
                    int[] calcFields = item.GroupFields != null ? dataSet.FieldNumbers(item.GroupFields) : null;
                    bool breakRecord = false;
                    if (record.ALFindSet(DataError.TrapError))
                    {
                        do
                        {

                            // Calculate FlowFields
                            if (calcFields != null) record.CalcFields(DataError.ThrowError, calcFields);

                            OwnerReport.StartDataItem(item.DataItemId);

                            if (item.RecordTypes != null)
                                foreach (RecordType trigger in item.RecordTypes)
                                    trigger.Get(OwnerReport, record);

                            try
                            {
                                OwnerReport.PrintDataItem(item.DataItemId);
                                // Recursively fill out the tree structure.
                                foreach (string child in item.ContextLabels)
                                    ProcessDataItem(OwnerReport.DataItems[child]);
                            }
                            catch (global::ReportException e)
                            {
                                // Quit stops the whole report. Break stops this item's loop after
                                // the current record. Skip, and any other value, continues with
                                // the next record.
                                switch (e.Failure)
                                {
                                    case LoopAction.Quit:
                                        Context.QuitReport();
                                        break;
                                    case LoopAction.Break:
                                        breakRecord = true;
                                        break;
                                    case LoopAction.Skip:
                                        break;
                                }
                            }

                            if (breakRecord)
                                break;
                        }
                        while (++iCopies < item.Level && record.ALNext() == 1);
                    }
                }
                OwnerReport.EndDataItem(item.DataItemId);
            }

            /// <summary>
            /// Runs for each record the runtime fetches. StartDataItem is called first, then the
            /// original trigger, record types, naming, FlowFields and printing. Last, the first
            /// child chain that has totals is processed.
            /// </summary>
            internal void HandleAfterGetRecord()
            {
                OwnerReport.StartDataItem(GetKeyFilter());
                if (PreviousAfterGetRecordTrigger != null)
                {
                    try
                    {
                        PreviousAfterGetRecordTrigger.Invoke();
                    }
                    catch (Exception e)
                    {
                        // A property of the thrown exception is read by name. If its text equals a
                        // fixed value, the group is finished before the exception is rethrown.
                        PropertyInfo property = e.GetType().GetProperty(StringLookup.gp(1335214702), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        if (property != null && property.GetValue(e).ToString() == StringLookup.gp(1335214663))
                        {
                            OwnerReport.FinishDataItemGroup(GetKeyFilter());
                        }
                        throw e;
                    }
                }
                DataItem item = OwnerReport.DataItems[GetKeyFilter()];
                if (item.RecordTypes != null)
                {
                    foreach (RecordType recordType in item.RecordTypes)
                    {
                        recordType.Get(OwnerReport, CurrentRecord);
                    }
                }
                // Applies only to the first item in dictionary order, compared by reference. The
                // record id text after ": " is appended to the report name: "Sales Header:
                // Order,1001" gives "Order,1001". Because this runs for every record, the name
                // grows by one piece per record.
                if ((object)item == OwnerReport.DataItems.First().Value && OwnerReport.PrinterSettings.PostProcessor != null)
                {
                    string text = CurrentRecord.ALRecordId.ToString();
                    AlveZaPrinterSettings alveZaPrinterSettings = OwnerReport.PrinterSettings;
                    alveZaPrinterSettings.reportName += text.Substring(text.IndexOf(':') + 2) + StringLookup.gp(1335221491);
                    OwnerReport.PrinterSettings.ExportFlags = item.Copies;
                }
                if (item.TableAlias != null && item.TableAlias.Contains(StringLookup.gp(1335214668)))
                {
                    // Group fields are recalculated as FlowFields only for items whose table alias
                    // contains the marker.
                    int[] array = item.GroupFields == null ? null : FieldNumbers(item.GroupFields);
                    if (array != null)
                    {
                        CurrentRecord.CalcFields(DataError.ThrowError, array);
                    }
                }
                try
                {
                    // A ReportException from printing ends the runtime loop instead of
                    // propagating.
                    OwnerReport.PrintDataItem(GetKeyFilter());
                }
                catch (global::ReportException ex2)
                {
                    Context.EndDataItemLoop(ex2, NavDataItem);
                }
                if (item.ContextLabels.Count > 0)
                {
                    // Follows the FirstChild chain from the first child label and processes each
                    // item until one has no totals.
                    for (item = OwnerReport.DataItems[item.ContextLabels[0]]; item != null && item.HasTotals; item = item.FirstChild)
                    {
                        ProcessDataItem(item);
                    }
                }
            }

            /// <summary>
            /// EndDataItem runs before the original trigger. A pending new page is applied only
            /// when an original trigger existed. The FirstChild chain is then processed while the
            /// items have totals.
            /// </summary>
            internal void HandlePostDataItem()
            {
                OwnerReport.EndDataItem(GetKeyFilter());
                if (PreviousPostDataItemTrigger != null)
                {
                    PreviousPostDataItemTrigger.Invoke();
                    OwnerReport.ApplyPendingNewPage(GetKeyFilter());
                }
                DataItem item = OwnerReport.DataItems[GetKeyFilter()];
                while (item.FirstChild != null)
                {
                    if (!item.FirstChild.HasTotals)
                    {
                        break;
                    }
                    ProcessDataItem(item.FirstChild);
                    item = item.FirstChild;
                }
            }

            internal delegate void TriggerCallback();
        }

        /// <summary>
        /// The environment contract the report engine queries for values, formats, culture, paging
        /// and output. NavReportContext implements it.
        /// </summary>
        internal abstract class GroupDataProvider
        {
            internal bool IsLoaded;

            private string ReportVersion;

            internal string ReportFilter;

            internal bool IsPrintable;

            internal bool IsPreview;

            public Dictionary<string, string> Options;

            internal abstract string ResolveText(string text);
            internal abstract int ParseInt(string text);
            internal abstract License CreateLicense(bool trial, DateTime date, string key, out string message);
            internal abstract string FormatBoolean(bool value);
            internal abstract string PadText(string text, int length);
            internal abstract string FormatNumber(ref int value);
            internal abstract int GetTextLength(string text);
            internal abstract System.Xml.XmlDocument LoadXmlDocument(string path);
            internal abstract object ReadFieldValue(string name, out string text, string format);
            internal abstract object ReadFieldValueWithFlag(string name, out string text, out bool found, string format);
            internal abstract object GetFieldValue(string dataItemName, string fieldName);
            internal abstract object GetFieldValueAndText(string dataItemName, string fieldName, out string text, string format);
            internal abstract bool IsReservedName(string name);
            internal abstract object GetVariable(string name);
            internal abstract object GetVariableOrDefault(string name, string defaultValue);
            internal abstract int GetPageCount();
            internal abstract string GetInfoText();
            internal abstract object GetOptionalValue(string name, out bool found);
            public abstract int GetRecordCount();
            /// <summary>
            /// Implementations can change any ref argument, such as the printer, format, stream or
            /// copies. They report failure through error.
            /// </summary>
            internal abstract bool RenderPage(ref string fileName, ref string printerName, ref OutputFormat format, ref Stream stream, ref bool preview, ref bool print, ref bool showDialog, ref int copies, ref string paperTray, bool landscape, ref PaperSize paperSize, ref string duplex, ref LocalPrinterSettings localSettings, ref ExportCallback callback, out string error, ref string options);
            internal abstract int GetCopyCount();
            internal abstract int GetPageWidth();
            internal abstract int GetPageHeight();
            internal abstract void SetCopyCount(int copies);
            internal abstract void AttachReport(Report report);
            internal abstract string FormatRange(string text, string separator, int start, int length);
            internal abstract string EncodeText(string text);
            internal abstract string DecodeText(string text);
            internal abstract void BindScriptHost(ScriptHost host, Dictionary<string, string> values);
            internal abstract string JoinText(string first, string second, bool separate);
            internal abstract IEnumerable<int> SelectIndices(string name, int[] indices);
            internal abstract int[] MapIndices(string name, string[] names);
            internal abstract IEnumerable<int> FilterIndices(string name, int[] indices);
            internal abstract object ApplyMetaItem(Descriptor item, Report report);
            internal abstract string FormatDecimal(decimal value, string format, int decimals);
            internal abstract int GetLanguageId();
            internal abstract System.Globalization.CultureInfo GetCulture();
            internal abstract TimeZoneInfo GetTimeZone();
            internal abstract DateTime GetToday();
            internal abstract DateTime GetTime();
            internal abstract string GetReportName();
            internal abstract string Caption();
            internal abstract string GetCustomRegion();
            internal abstract void SetCustomRegion(string region);
            internal abstract bool GetIsWindowsClient();
            internal abstract string Client { get; }
            internal abstract bool KeepParentLinks { get; }
            internal abstract bool EmbedFonts();
            internal abstract bool OnMessageDefined();
            internal abstract bool IsOnPreDataItemDefined();
            internal abstract string GetFieldFormat(string dataItemId, string fieldName);
            internal abstract string GetGroupKey(string dataItemId, int groupIndex);
            internal abstract IEnumerable<int> GetTotalLevels(string dataItemId, int[] printOrders);
            internal abstract int GetPaperSource();
            internal abstract int GetFirstPagePaperSource();
            internal abstract int GetLastPagePaperSource();
            internal abstract (ImageBytes image, bool initWatermarkOutsideAddPage) GetWatermarkForReport(string watermarkType);
            internal abstract void SetPageData(bool showFooter);
            internal abstract void SaveAsNavReport(SpreadsheetExporter exporter, string dataItemId);
            internal abstract void CompleteExport(string exportTarget, Stream output);

            private bool IsCanceled;

            /// <summary>
            /// Receives the finished output: its format, stream, page count and file name.
            /// </summary>
            internal delegate void ExportCallback(OutputFormat format, Stream stream, int pageCount, string fileName);
        }

        private sealed class MemberNameFilter
        {
            public string MemberName;

            /// <summary>
            /// Usable as a predicate for searches by name. string == compares ordinally and is
            /// case-sensitive.
            /// </summary>
            internal bool MatchesName(Descriptor item)
            {
                return item.Name == MemberName;
            }
        }

        private sealed class ReportGroup
        {
            /// <summary>
            /// A frame the layout draws across sections, built from the frame control. Its start and
            /// end sections and its corners stay unset until a layout names them.
            /// </summary>
            public ReportGroup(FieldMap page, Utils.Unit unit)
            {
                Page2 = page;
            }

            public FieldMap Page2;

            public string Text5;

            public string Alignment;

            public PointF Position;

            public PointF Size;

            /// <summary>
            /// Expects "x,y", for example "10,20", with each part parsed in the given unit. Text
            /// without a comma makes parts[1] throw IndexOutOfRangeException.
            /// </summary>
            private PointF ParsePoint(string text, Utils.Unit unit)
            {
                PointF result = default(PointF);
                string[] parts = text.Split(new char[]
                {
                    ','
                });
                result.X = Utils.ParseUnit(StringLookup.gp(1335174408), parts[0], unit, string.Empty);
                result.Y = Utils.ParseUnit(StringLookup.gp(1335174512), parts[1], unit, string.Empty);
                return result;
            }
        }

        internal sealed class PrinterDevice : Dictionary<string, string>
        {
            public PrinterDevice()
            {
            }

            public PrinterDevice(Dictionary<string, string> values)
                : base(values)
            {
            }

            public string GetOrDefault(string key, string defaultValue)
            {
                // A missing key returns defaultValue instead of throwing.
                if (ContainsKey(key))
                {
                    return base[key];
                }
                return defaultValue;
            }

            public void AddOrThrow(string key, string value)
            {
                // A duplicate or null key fails in Add. The failure is rethrown with a formatted
                // message that names the key and value, and the original exception is kept as the
                // inner exception.
                try
                {
                    Add(key, value);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(StringLookup.gp(1335223451), key, value), e);
                }
            }
        }

        internal abstract class ReportWriterBase
        {
            internal abstract void RenderItem(tBase item);

            internal abstract void Dispose2();

            /// <summary>
            /// Does nothing by default, so writers that ignore text don't need to override it.
            /// </summary>
            internal virtual void RenderText(string text)
            {
            }
        }

        internal sealed class EventSink
        {
            /// <summary>An event entry of the layout: its name, its value type ("Decimal", "System.String") and its expression.</summary>
            internal EventSink(string fieldName, string typeName, string fieldCaption)
            {
                FieldName = fieldName;
                FieldCaption = fieldCaption;
                // The name is tried as given, then with "System." prefixed, matching
                // case-insensitively and without throwing. So "string" resolves to System.String.
                // An unknown name falls back to string.
                FieldType = typeName == null ? typeof(string) : Type.GetType(typeName) ?? Type.GetType("System." + typeName, false, true) ?? typeof(string);
                Values = new List<object>();
            }

            internal string FieldName;

            internal string FieldCaption;

            public Type FieldType;

            internal List<object> Values;

            /// <summary>
            /// Values are stored as given, with no conversion to FieldType. If Add throws, a double
            /// zero is stored instead, so each call still adds one entry.
            /// </summary>
            internal void AddValue(object value)
            {
                try
                {
                    Values.Add(value);
                }
                catch
                {
                    Values.Add(0.0);
                }
            }
        }

        private sealed class StyleProperty
        {
            internal StyleProperty(string token, string tokenText)
            {
                Token = token;
                TokenText = tokenText;
            }

            /// <summary>"name:text" (or "name=text"); text without a separator is its own token.</summary>
            internal StyleProperty(string text)
            {
                // Splits at the first ':' or '='. "color = red" gives Token "color" and TokenText
                // "red". Text without a separator, such as " bold ", gives Token "bold" and the
                // untrimmed TokenText " bold ".
                var separator = text.IndexOfAny(new[] { ':', '=' });
                Token = separator < 0 ? text.Trim() : text.Substring(0, separator).Trim();
                TokenText = separator < 0 ? text : text.Substring(separator + 1).Trim();
            }

            internal string Token;

            internal string TokenText;

            public bool IsSeparator()
            {
                // Exact, case-sensitive comparison with a fixed token text.
                return TokenText == StringLookup.gp(1335223549);
            }
        }

        internal sealed partial class DataSource : ReportWriterBase
        {
            /// <summary>
            /// Null for an in-memory writer. Otherwise it is the path of the temp file the output
            /// goes to.
            /// </summary>
            public string OutputPath;

            private BinaryWriter outputWriter;

            /// <summary>
            /// When set, the first StreamReset item is dropped and not written at all.
            /// </summary>
            private bool SkipFirst;

            /// <summary>
            /// Start and end of the last written page marker. -1 means there is no marker to trim.
            /// </summary>
            private long PageStartOffset;

            private long PageEndOffset;

            private long RewriteOffset;

            private bool IsWritingPage;

            internal bool IsCacheable;

            public bool IsEndReached;

            /// <summary>
            /// Maps an image hash to the index of its first occurrence. At most six hashes are
            /// kept, because entries are added only while Count is five or less.
            /// </summary>
            private Dictionary<uint, int> ImageHashes;

            private DataSource chainedWriter;

            private int ImageCounter;

            /// <summary>
            /// The header is written at once through RenderItem, so it comes first in the stream.
            /// Enum.Parse throws when settings.Duplex is not a Duplex member name.
            /// </summary>
            public DataSource(bool inMemory, AlveZaPrinterSettings settings, string documentName, bool skipFirst = true, string userData = "")
            {
                PageStartOffset = -1L;
                PageEndOffset = -1L;
                RewriteOffset = -1L;
                IsWritingPage = true;
                IsCacheable = true;

                ImageHashes = new Dictionary<uint, int>();

                SkipFirst = skipFirst;
                if (inMemory)
                {
                    OutputPath = null;
                    MemoryStream memoryStream = new MemoryStream();
                    outputWriter = new BinaryWriter(memoryStream);
                }
                else
                {
                    OutputPath = Report.CreateTempFilePath(StringLookup.gp(1335180853), string.Empty, StringLookup.gp(1335180842));
                    FileStream fileStream = File.Create(OutputPath);
                    outputWriter = new BinaryWriter(fileStream);
                }
                RenderItem(new tHeader(settings.Landscape, settings.Copies, (Duplex)Enum.Parse(typeof(Duplex), settings.Duplex), settings.ValidatePaperSource, documentName, userData));
            }

            /// <summary>
            /// Each item is written exactly once, after the switch. The StreamReset branch writes
            /// and returns early to record the byte range of its marker.
            /// </summary>
            internal override void RenderItem(tBase item)
            {
                var key = item.GetKind();
                switch (key)
                {
                    case ElementKind.StreamReset:
                        if (SkipFirst)
                        {
                            SkipFirst = false;
                            return;
                        }
                        // Records the page marker's start and end offsets, which TrimPendingOutput
                        // later uses to cut it out.
                        PageStartOffset = outputWriter.BaseStream.Position;
                        IsWritingPage = true;
                        item.WriteTo2(outputWriter);
                        PageEndOffset = outputWriter.BaseStream.Position;
                        return;
                    case ElementKind.Reset:
                        // Later output is marked as a rewrite from the last page start, and the
                        // stream is no longer cacheable.
                        IsWritingPage = false;
                        RewriteOffset = PageStartOffset;
                        IsCacheable = false;
                        break;
                    case ElementKind.Image:
                        {
                            var image = (tImage)item;
                            uint num = image.Image2.Hash;
                            // A repeated hash is written as a tImageRef to the first copy. A new
                            // hash is registered while fewer than six are held. After that, for
                            // example at the seventh distinct image, the image is written in full
                            // with caching off.
                            if (ImageHashes.TryGetValue(num, out int num2))
                            {
                                item = new tImageRef(image.ControlId, num2, image.RealHeight);
                            }
                            else if (ImageHashes.Count > 5)
                            {
                                image.Cache = false;
                            }
                            else
                            {
                                image.CanBeDisposed = false;
                                ImageHashes.Add(num, ImageHashes.Count);
                            }
                            break;
                        }
                    case ElementKind.EndStream:
                        // Marks the end of the stream. The item is still written.
                        IsEndReached = true;
                        break;
                    case ElementKind.PaperSource:
                        // Clears the marker offsets, so TrimPendingOutput does nothing until the
                        // next StreamReset.
                        PageStartOffset = -1L;
                        PageEndOffset = -1L;
                        break;
                }
                item.WriteTo2(outputWriter);
            }

            internal void WriteRecord(tBase item)
            {
                // Writes directly, bypassing the skip, image deduplication and offset tracking in
                // RenderItem.
                item.WriteTo2(outputWriter);
            }

            internal ImageRef AddImage(ImageBytes image)
            {
                // The page count is read from the image bytes. The PDF is written through
                // RenderItem. The returned index comes from a post-increment counter, so the first
                // image gets 0.
                int num = FieldMap.GetPageCount(image.ImageData);
                RenderItem(new tPdf(image));
                return new ImageRef(ImageCounter++, num);
            }

            internal void TrimPendingOutput()
            {
                // Removes the last page marker's bytes and keeps whatever followed it. With start
                // 100, end 120 and length 200, the 80 bytes from 120 are read, the stream is cut
                // to 100 and those bytes are written back, leaving length 180. Start is then set
                // to 0, so a second call does nothing.
                if (PageStartOffset > 0L && IsWritingPage)
                {
                    if (outputWriter.BaseStream.Length - PageEndOffset > 0L)
                    {
                        byte[] array = new byte[outputWriter.BaseStream.Length - PageEndOffset];
                        outputWriter.BaseStream.Position = PageEndOffset;
                        outputWriter.BaseStream.Read(array, 0, array.Length);
                        outputWriter.BaseStream.SetLength(PageStartOffset);
                        outputWriter.BaseStream.Write(array, 0, array.Length);
                    }
                    else
                    {
                        outputWriter.BaseStream.SetLength(PageStartOffset);
                    }
                    PageStartOffset = 0L;
                }
            }
        }
    }
}

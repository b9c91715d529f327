/*
 * Turns an encoded report definition into live report state and supplies the callbacks that a data
 * provider calls while records are printed. Assigning Definition decodes the XML, replaces
 * include-object placeholders with controls from other layouts, re-encodes the result and copies
 * the parsed settings into Printer, the session key, labels and Env. The per-data-item callbacks
 * share currentDataItem, hasTotals, isRendering, exitCode, PageNo and each DataItem's Counter and
 * group-break flag. They run in the order ProcessDataItem, StartDataItem, PrintDataItem per record
 * and EndDataItem, and queue records such as tStartDataItem, tNewPage and tEndDataItem through
 * QueueRecord. Progress, error and totals notifications go out through the message and totals
 * handlers, and Init and Pre wrap loading and preparation with event-log reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// The encoded definition is stored in errorText. Reading the property when nothing is
        /// loaded yet fetches the payload and sends it through the setter, so the value returned is
        /// the stored form, re-encoded if includes were substituted.
        /// </summary>
        public string Definition
        {
            get
            {
                if (errorText == string.Empty)
                    Definition = ReadReportPayload();

                return errorText;
            }
            set
            {
                try
                {
                    // Assigning null is ignored: nothing is cleared and the earlier definition
                    // stays in place.
                    if (value != null)
                    {
                        // When a definition is replaced, the data items and session key built from
                        // the old one are dropped, so parsing starts from an empty DataItems and
                        // sessionKey can be taken from the new DisplayName further down.
                        if (errorText != string.Empty)
                        {
                            DataItems.Clear();
                            sessionKey = null;
                        }

                        errorText = value;
                        // This cache is keyed by layout file name and is shared by include
                        // objects, the master margins layout and the master script layout, so each
                        // referenced file is loaded at most once during this assignment.
                        XmlDocument xmldoc = EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(errorText);
                        Dictionary<string, XmlDocument> existingIncludeXmlDocuments = new Dictionary<string, XmlDocument>();

                        // Search and replace all IncludeObjects
                        if (Env != null)
                        {
                            // XPath selects every element anywhere in the tree that carries an
                            // IncludeObject attribute. Substitution runs only when Env is set.
                            var xmlIncludes = xmldoc.SelectNodes("//*[@IncludeObject]");
                            if (xmlIncludes.Count > 0)
                            {
                                foreach (XmlNode include in xmlIncludes)
                                {
                                    XmlNode includeValue = include.Attributes.GetNamedItem("IncludeObject");
                                    XmlNode controlNameValue = include.Attributes.GetNamedItem("Name");
                                    // The attribute must have the form "file,control". For example
                                    // "LayoutA,Header1" splits into two parts; text with no comma
                                    // or with extra commas throws, and the outer handler logs and
                                    // rethrows the exception.
                                    string[] value2 = includeValue.Value.Split(',');
                                    if (value2.Length != 2)
                                        throw new Exception(String.Format("Wrong format of include object specification: {0}", includeValue));
                                    XmlDocument includeXmlDocument;
                                    // The first reference to a file loads it and merges its
                                    // IncludeName and IncludeFile nodes into the main document
                                    // once; later references reuse the cached document without
                                    // merging again. A load that returns null is not cached, so
                                    // the next reference to that file tries again.
                                    if (!existingIncludeXmlDocuments.TryGetValue(value2[0], out includeXmlDocument))
                                    {
                                        includeXmlDocument = LoadReportXml(value2[0], "!ncludeObject=" + value2[1], OpenDesigner);
                                        if (includeXmlDocument != null)
                                        {
                                            existingIncludeXmlDocuments.Add(value2[0], includeXmlDocument);
                                            MergeNodes(xmldoc, includeXmlDocument, "IncludeName", null);
                                            MergeNodes(xmldoc, includeXmlDocument, "IncludeFile", value2[0]);
                                        }
                                    }
                                    if (includeXmlDocument == null)
                                        continue;

                                    // Controls marked IsArchived "Removed" are treated like
                                    // missing ones. Outside the designer a missing control throws;
                                    // in the designer the placeholder is left as it is.
                                    XmlNode includeNode = includeXmlDocument.SelectSingleNode(string.Format("//Control[@Name='{0}']", value2[1]));
                                    if (includeNode != null && includeNode.Attributes["IsArchived"].Value != "Removed")
                                    {
                                        // The placeholder takes the included control's content and
                                        // attributes, except IncludeObject and Name, which are put
                                        // back from the placeholder below.
                                        include.InnerXml = includeNode.InnerXml;
                                        include.Attributes.RemoveAll();
                                        foreach (XmlNode attribute in includeNode.Attributes)
                                        {
                                            if (attribute.Name != "IncludeObject" && attribute.Name != "Name")
                                            {
                                                XmlAttribute includeAttribute = (XmlAttribute)include.Attributes.SetNamedItem(include.OwnerDocument.ImportNode(attribute, true));
                                                if (includeAttribute.Name == "DataItemLinkReference")
                                                {
                                                    // The include file name is appended to the link,
                                                    // e.g. "Lines" from file "LayoutA" becomes
                                                    // "LinesLayoutA".
                                                    includeAttribute.Value = includeAttribute.Value + value2[0];
                                                }
                                            }
                                        }

                                        if (include.HasChildNodes)
                                            StripIdAttributes(include.ChildNodes);

                                        // The placeholder keeps its own Name. If the imported
                                        // attributes contained OriginalName, it is overwritten
                                        // with that name so the two match.
                                        include.Attributes.SetNamedItem(controlNameValue);
                                        var controlNameAttribute = include.Attributes.GetNamedItem("OriginalName");
                                        if (controlNameAttribute != null)
                                            controlNameAttribute.Value = controlNameValue.Value;

                                        // IncludeObject is put back, so the element stays marked
                                        // as an include in the stored definition.
                                        include.Attributes.SetNamedItem(includeValue);

                                        // When a Checksum was imported, it is recomputed as a
                                        // SHA-1 hash over the first PlainTextControl child's outer
                                        // XML plus a fixed lookup string, so it matches the
                                        // substituted content.
                                        if (GetXmlAttribute(include, "Checksum") != null)
                                        {
                                            foreach (XmlNode c in include.ChildNodes)
                                            {
                                                if (c.Name == "PlainTextControl")
                                                {
                                                    string checksum = Utils.CalculateSha1Hash(c.OuterXml + StringLookup.gp(1335204823));
                                                    ((XmlAttribute)include.Attributes["Checksum"]).Value = checksum;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else if (!OpenDesigner)
                                        throw new Exception("Could not find include with name " + value2[1] + " and checksum " + controlNameValue.Value + " in " + value2[0] + " the include will not apply this should be fixed in layout report ID ");
                                }

                                // The expanded document replaces the stored definition only when
                                // at least one include element exists; the getter then returns the
                                // expanded, re-encoded form.
                                using (StringWriter sw = new StringWriter())
                                using (XmlWriter xw = XmlWriter.Create(sw))
                                {
                                    xmldoc.WriteTo(xw);
                                    xw.Flush();
                                    string xmlString = sw.GetStringBuilder().ToString();
                                    errorText = EncodedReportDefinition.Encode(xmlString).Base64Value;
                                }
                            }
                        }

                        // Get the variables/general properties

                        ReportDefinition variables = new ReportDefinition(Columns);
                        // Any parse or section failure is wrapped in a generic message with the
                        // original as inner exception. The outer catch rethrows that inner
                        // exception, so callers see the original error.
                        try
                        {
                            // Get the data item structure and the global parameters from the definition
                            ParseReportNodes(variables, xmldoc.ChildNodes);

                            foreach (ReportGroup group in variables.Groups)
                                RenderSections(group, null);

                            captionSource = variables.DefaultOptions;
                            fallbackDevice = variables.CurrentOptions;
                            hasErrors = variables.ShowHeader;

                            // Each column in a same-named list group with more than one entry is
                            // mapped to all the others. For example the group [A, B, C] yields
                            // A→[B, C], B→[A, C] and C→[A, B].
                            if (IsAzure)
                            {
                                foreach (List<string> group in variables.ListsByName.Values)
                                {
                                    if (group.Count > 1)
                                    {
                                        for (int item = 0; item < group.Count; item++)
                                        {
                                            List<string> otherValues = new List<string>();
                                            for (int currIdx = 0; currIdx < group.Count; currIdx++)
                                            {
                                                if (item != currIdx)
                                                    otherValues.Add(group[currIdx]);
                                            }

                                            if (otherValues.Count > 0)
                                            {
                                                DuplicateSourceColumns.Add(group[item], new List<string>(otherValues));
                                            }
                                        }
                                    }
                                }
                            }
                            Labels = variables.ValuesByName;
                        }
                        catch (Exception exception)
                        {
                            throw new Exception("Internal error. Contact your service partner/help desk.", exception);
                        }

                        // Setup
                        Printer.IsLandscape = variables.Landscape == "Yes";
                        // Enum.Parse needs an exact LayoutTypeEnum member name; any other text
                        // throws, and the exception is logged and rethrown by the outer handler.
                        if (variables.LayoutType != null)
                            Printer.layoutType = (LayoutTypeEnum)Enum.Parse(typeof(LayoutTypeEnum), variables.LayoutType);
                        Printer.reportLayout = variables.ExcelTemplate;

                        // A paper size is created only when PaperKind is given; otherwise Printer
                        // keeps its earlier default.
                        if (variables.PaperKind != null)
                            Printer.defaultPaperSize = AlveZaPrinterSettings.CreatePaperSize(variables.PaperKind, (double)variables.PageWidth, (double)variables.PageHeight);

                        // Master margins come from another layout through the shared cache. A null
                        // load is cached here too, so it is not retried. Margins are parsed only
                        // when that layout's first child node has both TopMargin and Unit, and
                        // Unit must name a Utils.Unit member.
                        if (variables.MasterMarginsLayout != null)
                        {
                            if (Env != null)
                            {
                                if (!existingIncludeXmlDocuments.TryGetValue(variables.MasterMarginsLayout, out var xmlMargin))
                                {
                                    xmlMargin = LoadReportXml(variables.MasterMarginsLayout, MasterLayout, OpenDesigner);
                                    existingIncludeXmlDocuments.Add(variables.MasterMarginsLayout, xmlMargin);
                                }
                                if (xmlMargin != null)
                                {
                                    var externalMargins = xmlMargin.ChildNodes[0];
                                    var mtopAttr = externalMargins.Attributes["TopMargin"];
                                    var mUnitAttr = externalMargins.Attributes["Unit"];
                                    var unitValue = mUnitAttr?.Value;

                                    if (mtopAttr != null && unitValue != null)
                                        ParseMargins(variables, mtopAttr, (Utils.Unit)Enum.Parse(typeof(Utils.Unit), unitValue));
                                }
                            }
                        }

                        // The master layout's Script attribute is placed in front of the report's
                        // own pre-report script. Without Env, without a master reference or when
                        // the master layout does not load, only the report's script is used.
                        if (variables.OnPreReportMasterScript != null && Env != null)
                        {
                            if (!existingIncludeXmlDocuments.TryGetValue(variables.OnPreReportMasterScript, out var xmlMasterScripts))
                            {
                                xmlMasterScripts = LoadReportXml(variables.OnPreReportMasterScript, MasterScript, OpenDesigner);
                                existingIncludeXmlDocuments.Add(variables.OnPreReportMasterScript, xmlMasterScripts);
                            }
                            if (xmlMasterScripts != null)
                            {
                                var rootNode = xmlMasterScripts.ChildNodes[0];
                                var scriptAttribute = rootNode.Attributes["Script"];

                                string masterScript = scriptAttribute?.Value;
                                // A missing Script attribute gives null, and string concatenation
                                // treats null as empty, so the result is then just the report's
                                // script.
                                layoutName = masterScript + variables.OnPreReportScript;
                            }
                            else
                                layoutName = variables.OnPreReportScript;
                        }
                        else
                            layoutName = variables.OnPreReportScript;

                        // Margins are copied only after the master-margins step, which receives
                        // variables, so whatever that step stored is carried into Printer.
                        Printer.topMarginValue = variables.TopMargin;
                        Printer.bottomMarginValue = variables.BottomMargin;
                        Printer.leftMarginValue = variables.LeftMargin;
                        Printer.rightMarginValue = variables.RightMargin;

                        Debug.WriteReportElement(errorText, sessionKey, GetRowCount(), Printer);

                        // DisplayName becomes the session key when no key is set yet, or when
                        // previewing through a client link. Otherwise an existing key is kept.
                        if (variables.DisplayName != null)
                        {
                            if ((clientLink != null && PreviewMode) ||
                                sessionKey == null)
                            {
                                sessionKey = variables.DisplayName;
                            }
                        }

                        if (Env != null)
                        {
                            Env.SetPageData(variables.ShowFooter);
                            Env.IsLoaded = variables.IsDirty;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged with event id 4. Then the inner exception, if any, is
                    // thrown, which unwraps the "Internal error" wrapper from the parsing block;
                    // otherwise the exception itself is thrown.
                    WriteEventLog(e.Message, EventLogEntryType.Error, 4);
                    throw e.InnerException ?? e;
                }
            }
        }

        public void LoadRdlc(Stream inStream) { }

        public void LoadRdlc() { }

        /// <summary>
        /// OnCrossReferences event.
        /// </summary>
        public event OnCrossReferencesHandler OnCrossReferences
        {
            add { crossReferenceHandler += value; }
            remove { crossReferenceHandler -= value; }
        }

        /// <summary>
        /// OnTotals event.
        /// </summary>
        public event OnTotalsEventHandler OnTotals
        {
            add { totalsHandler += value; }
            remove { totalsHandler -= value; }
        }

        /// <summary>
        /// OnMessage event.
        /// </summary>
        public event OnMessageEventHandler OnMessage
        {
            // Handlers receive a command, a text and a number. The commands sent in this class are
            // "Open", "ProgressMessage", "Close" and "Error".
            add { messageHandler += value; }
            remove { messageHandler -= value; }
        }

        // Helpers for the OnMessage event. A tool based on a stack trace.
        private bool StackContainsCaller()
        {
            // Only the method name is compared, so a frame of any type whose method is named
            // DevPreDataItem counts. SendMessage uses this to hold back progress text while that
            // call is on the stack.
            var stackTrace = new StackTrace();           // get call stack
            var stackFrames = stackTrace.GetFrames();  // get method calls (frames)

            // write call stack method names
            foreach (StackFrame stackFrame in stackFrames)
            {
                if (stackFrame.GetMethod().Name == "DevPreDataItem")
                    return true;   // return true if the method has been called from OnPreDataItem
            }
            return false;
        }

        /// <summary>
        /// Messages go out only when all four hold: Env reports an OnMessage trigger, output is not
        /// suppressed, rendering is not skipped and a handler is attached. Env must be non-null for
        /// this check.
        /// </summary>
        private bool CanSendMessages()
        {
            return
                Env.OnMessageDefined() &&
                !Printer.suppressOutput &&
                !ShouldSkipRender() &&
                messageHandler != null;               // OnMessage handler is defined and assigned
        }

        private void ShowMessageResource(int i)
        {
            // Formats the localized progress text with the current page counter and sends it as a
            // progress message.
            SendMessage(String.Format(TalraRen.MultiLanguageString.GetResourceML(ReportMessages.GetLocalizedString06(), sessionNo, GetRowCount(), true), pageCounter.ToString()));
        }

        private void SendMessage(string v)
        {
            // Progress text is sent only after OpenMessageWindow has set MessageOpen.
            if (CanSendMessages() && MessageOpen && !StackContainsCaller())
            {
                messageHandler.Invoke("ProgressMessage", v, 1);
            }
        }

        private void OpenMessageWindow()
        {
            // Opening twice has no effect. MessageOpen is set only after the handler returns, so
            // if "Open" throws, the window stays marked closed.
            if (CanSendMessages() && !MessageOpen)
            {
                messageHandler.Invoke("Open", "Preparing print..", 0);
                MessageOpen = true;
            }
        }

        private void CloseMessageWindow()
        {
            if (CanSendMessages() && messageHandler != null && MessageOpen)
            {
                // The flag is cleared before "Close" is sent, so a handler that throws still
                // leaves the window marked closed.
                MessageOpen = false;
                messageHandler.Invoke("Close", string.Empty, 0);
            }
        }

        private void SendErrorMessage(string v)
        {
            // When messages cannot be delivered, the error becomes an exception. Callers that
            // catch and call this method therefore either report and continue, or stop.
            if (CanSendMessages())
            {
                messageHandler.Invoke("Error", v, 0);
            }
            else
            {
                throw new Exception(v);
            }
        }

        // Helper for the OnTotal event.
        private void RaiseTotalsEvent(DataItem item, int n)
        {
            // A count of 0 sends "Reset" and then "Add" 0; any other value sends only "Add". For
            // example WriteGroupTotal for field 5 sends "Add" 5 before the footer and "Add" -1
            // after it.
            if (totalsHandler != null)
            {
                if (n == 0)
                {
                    totalsHandler.Invoke(item.DataItemId, "Reset", 0);
                }
                totalsHandler.Invoke(item.DataItemId, "Add", n);
            }
        }

        /// <summary>
        /// Each group total field is started once per data item run, tracked in TotalsCausedByList
        /// with the newest field first. currentGroupIndex and outputPath hold the field and its
        /// padded text while the group footer renders, and currentGroupIndex goes back to 0
        /// afterwards. Errors are logged with event id 2 and rethrown with their stack intact.
        /// </summary>
        public void WriteGroupTotal(DataItem Item, int GroupTotalFieldNo)
        {
            try
            {
                // Check to see if we already have started that group total,if we don't we need to set up the otals.
                if (!Item.TotalsCausedByList.Contains(GroupTotalFieldNo))
                {
                    Debug.WriteGroupTotal2(Item.DataItemId, GroupTotalFieldNo);
                    Item.TotalsCausedByList.Insert(0, GroupTotalFieldNo); // Backwards order normal.

                    currentGroupIndex = GroupTotalFieldNo;
                    outputPath = Env.PadText(Item.DataItemId, GroupTotalFieldNo);

                    RaiseTotalsEvent(Item, GroupTotalFieldNo);

                    // Write total footer
                    RenderSectionsOfType(Item, DataSection.SectionKind.GroupFooter, WhereEnum.Default);
                    RaiseTotalsEvent(Item, -1);

                    currentGroupIndex = 0;
                }
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 2);
                throw;
            }
        }

        /// <summary>
        /// Runs before a data item's records. It resets per-run flags and counters, builds print
        /// order and total fields the first time, and runs OnPreDataItem. It returns false only
        /// when the item's group condition evaluates false, which tells the caller to skip the
        /// item. A non-report error is sent through SendErrorMessage and then true is returned.
        /// </summary>
        internal bool ProcessDataItem(string DataItemId)
        {
            try
            {
                EnsureLoaded("DevPreDataItem event: ");
                Debug.WriteDataItem(DataItemId);
                DataItem dataItem = GetDataItem(DataItemId);
                currentDataItem = dataItem;
                dataItem.ShowDetail = false;
                dataItem.SetGroupBreak(false);
                dataItem.HasActiveChild = false;
                dataItem.Counter = 0;

                // HasDetail makes this setup happen once per data item; later runs of the same
                // item reuse its PrintOrders and total fields. Totals are created only if a totals
                // handler is attached at that moment.
                if (!dataItem.HasDetail)
                {
                    dataItem.PrintOrders = Env.MapIndices(DataItemId, dataItem.ColumnNames);

                    foreach (int fieldId in Env.FilterIndices(DataItemId, dataItem.PrintOrders))
                        dataItem.AddTotalField(fieldId);

                    if (totalsHandler != null)
                        dataItem.CreateTotals();
                    dataItem.HasDetail = true;
                }
                dataItem.AllowsTotals = true;
                dataItem.TotalFieldIds = null;
                dataItem.ResetTotals();

                totalsHandler?.Invoke(dataItem.DataItemId, "Add", 0);

                dataItem.ClearEvents();
                // If OnPreDataItem left a new page pending (hasTotals), the page header is printed
                // for the parent, or a new page is started for a top-level item, and the flag is
                // cleared.
                RunDataItemStep("OnPreDataItem", ref dataItem.SortKey, dataItem);
                if (hasTotals)
                {
                    if (dataItem.Parent != null)
                        PrintPageHeader(dataItem.Parent, false);
                    else
                        StartNewPage(dataItem, false);
                    hasTotals = false;
                }
                if (dataItem.GroupName != null && !EvaluateBoolean(ref dataItem.GroupName, dataItem.DataItemId, string.Empty, false, null))
                {
                    return false;
                }
            }
            catch (ReportException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                SendErrorMessage(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Resets totals for every ancestor up to the root and restarts page numbering at 1 for
        /// items with a dataset. Items printed only when they have detail truncate the pending
        /// output back to this data item.
        /// </summary>
        internal void StartDataItem(string id)
        {
            DataItem first = GetDataItem(id);
            currentDataItem = first;

            if (totalsHandler != null)
            {
                DataItem parent = first.Parent;
                while (parent != null)
                {
                    totalsHandler.Invoke(parent.DataItemId, "Reset", 0);
                    parent = parent.Parent;
                }
            }

            if (first.hasDataSet)
                PageNo = 1;

            if (first.PrintOnlyIfDetail)
                TruncateToDataItem(id);
        }

        /// <summary>
        /// Acts only when at least one record was printed. A detail-only item with no group total
        /// started restores its held-back group list before the group totals are completed.
        /// </summary>
        internal void FinishDataItemGroup(string DataItemId)
        {
            DataItem dataItem = GetDataItem(DataItemId);

            if (dataItem.Counter != 0)
            {
                if (dataItem.PrintOnlyIfDetail && dataItem.TotalsCausedByList.Count == 0)
                    RestoreGroupList(dataItem);

                CompleteGroupTotals(dataItem, true);
            }
        }

        /// <summary>
        /// Each reference queues StartPage records numbered from 0. For example StartPage 3 queues
        /// three tPdfRef records with i = 0, 1 and 2, all with the same EndPage. When
        /// increasePageNo is set, PageNo advances after each record, so they carry consecutive page
        /// numbers.
        /// </summary>
        private void WritePdfReferences(List<ImageRef> PdfRefList, bool increasePageNo)
        {
            if (PdfRefList != null)
            {
                foreach (ImageRef q in PdfRefList)
                {
                    for (int i = 0; i < q.StartPage; i++)
                    {
                        QueueRecord(new tPdfRef(q.EndPage, i, PageNo));
                        if (increasePageNo)
                            PageNo++;
                    }
                }
            }
        }

        /// <summary>
        /// Post selects the append lists (after a record) or the prepend lists (before one).
        /// Nothing is written unless one of the lists exists or, when Post is set, a first image is
        /// present. exitCode works as a page counter here: it is saved first, incremented for a
        /// normal post break, and restored for data items with a dataset that have no first image.
        /// </summary>
        private void WritePageBreak(DataItem dataItem, bool Post, bool isForceEndOfReport)
        {
            List<ImageRef> pdfListBefore = Post ? dataItem.Pdf.appendRefs : dataItem.Pdf.prependRefs;
            List<ImageRef> pdfListAfter = Post ? dataItem.Pdf.appendFromStoreRefs : dataItem.Pdf.prependFromStoreRefs;
            if (pdfListBefore != null || pdfListAfter != null || (Post && dataItem.Pdf.firstImage != null))
            {
                int currentPageNo = exitCode; // temporarily store

                EndGroup(dataItem, false);

                WriteWatermark(true);

                if (Post && !isForceEndOfReport)
                    exitCode++;

                QueueRecord(new tNewPage(dataItem.DataItemId, exitCode, Printer.Landscape, false));

                WritePdfReferences(pdfListBefore, dataItem.Pdf.IncreasePageNo);
                WritePdfReferences(pdfListAfter, dataItem.Pdf.IncreasePageNo);

                if (Post && dataItem.Pdf.firstImage != null)
                {
                    QueueRecord(new tSubPdf(dataItem.Pdf.firstImage));
                    if (dataItem.Pdf.IncreasePageNo)
                        PageNo++;
                }
                else if (isForceEndOfReport)
                {
                    // At forced end of report a second page record is queued with the previous
                    // page number and its final flag set.
                    QueueRecord(new tNewPage(dataItem.DataItemId, exitCode - 1, Printer.Landscape, true));
                }
                else if (Post && dataItem.hasDataSet)
                {
                    exitCode = currentPageNo;
                }
            }
        }

        /// <summary>
        /// The trial or warning record is queued only when one of the conditions holds. The
        /// end-of-data-item record is always queued after it.
        /// </summary>
        private void WriteTrialTrailer(string DataItemId)
        {
            if (TrialMode || IsVersionWarned() || IsExpiringSoonFlag())
                QueueRecord(
                    new tTrialMode(TrialMode,
                        IsVersionWarned(),
                        GetVersionWarningText(),
                        IsExpiringSoonFlag(),
                        GetExpiryWarningText(),
                        GetExpiryActionText(),
                        GetExpiryNoteText()));

            QueueRecord(new tEndDataItem(DataItemId));
        }

        /// <summary>
        /// Runs once per record. It evaluates OnAfterGetRecord, closes the previous record's group,
        /// emits page breaks and start records, renders headers on the first record, renders the
        /// body and then counts the record.
        /// </summary>
        internal void PrintDataItem(string DataItemId)
        {
            try
            {
                Debug.WriteDataItem2(DataItemId, Env, GetPageCount());
                DataItem dataItem = GetDataItem(DataItemId);
                dataItem.Pdf.ResetAppend();

                // Counter > 0 means an earlier record of this run was printed, so PDF buffers are
                // swapped only from the second record onwards.
                RunDataItemStep("OnAfterGetRecord", ref dataItem.FilterText, dataItem);
                if (dataItem.Counter > 0)
                    dataItem.Pdf.SwapBuffers();

                // Excel dataset output only saves the record through Env and skips all rendering
                // below.
                if (Printer.IsExcelDataset())
                {
                    Env.SaveAsNavReport(printContext, DataItemId);
                    return;
                }

                if (dataItem.Events != null)
                {
                    foreach (EventSink pageStartEvent in dataItem.Events)
                    {
                        pageStartEvent.AddValue(
                            EvaluateOrDefault(DataItemId, "OnPageStart", pageStartEvent.FieldName, ref pageStartEvent.FieldCaption, pageStartEvent.FieldType));
                    }
                }

                // ProcessDataItem clears the group break, and it is set again after each record.
                // So for every record after the first, an item with copies closes the previous
                // group, writes its post break and queues the trailer; an item without copies only
                // writes the post break.
                if (dataItem.GetGroupBreak() && dataItem.Copies > 0)
                {
                    EndGroup(dataItem, false);
                    if (dataItem.Counter > 0)
                        WritePageBreak(dataItem, true, false);

                    WriteTrialTrailer(DataItemId);
                }
                else if (dataItem.Counter > 0)
                    WritePageBreak(dataItem, true, false);

                dataItem.SetGroupBreak(true);

                // isRendering is a one-shot flag: it copies isLoaded into NewPagePerRecord once
                // and is then cleared.
                if (isRendering)
                {
                    dataItem.NewPagePerRecord = isLoaded;
                    isRendering = false;
                }

                dataItem.CheckTotalsAllowed(dataItem.DataItemId, "OnPostDataItem");

                // Detail-only items keep their start record in baseItems so it can be dropped if
                // no detail follows. Other items flush pending elements and queue the start record
                // at once.
                if (dataItem.PrintOnlyIfDetail)
                {
                    RestoreGroupList(dataItem);
                    baseItems.Add(new tStartDataItem(dataItem.DataItemId, dataItem.Parent == null ? null : dataItem.Parent.DataItemId, currentY, PageNo, dataItem.Copies));
                }
                else
                {
                    FlushPendingElements(dataItem);
                    QueueRecord(new tStartDataItem(dataItem.DataItemId, dataItem.Parent == null ? null : dataItem.Parent.DataItemId, currentY, PageNo, dataItem.Copies));
                }

                // Pre-record break, using the prepend lists.
                WritePageBreak(dataItem, false, false);

                if (hasTotals)
                {
                    hasTotals = false;
                    PrintPageHeader(dataItem, false);
                }

                if (dataItem.NewPagePerRecord && dataItem.Counter > 0)
                    PrintPageHeader(dataItem, true);

                if (dataItem.Counter > 0)
                    dataItem.Pdf.SwapBuffers();

                // Only the first entry in DataItems gets the hidden archive record, and it gets
                // one for every record. A key or value that does not resolve to a string is
                // written as empty.
                if (ArchiveKey != null)
                {
                    object firstDataItem = DataItems.First().Value;
                    if (firstDataItem == dataItem)
                    {
                        string columnName;
                        string key = ResolveName(ArchiveKey, out columnName, null) as string ?? string.Empty;
                        string value = (ArchiveValue == null) ? string.Empty : ResolveName(ArchiveValue, out columnName, null) as string ?? string.Empty;
                        QueueRecord(new tHiddenInk(key, value));
                    }
                }

                // Counter is still 0 on the first record. If output is at the top of a page under
                // a parent that has printed, the parent's headers are repeated first; TransHeader
                // is skipped on the first such repeat, and isFirstPass is cleared after it.
                if (dataItem.Counter == 0)
                {
                    if (currentY == 0d && dataItem.Parent != null && dataItem.Parent.Counter > 0)
                    {
                        RenderSectionWithParents(dataItem.Parent, DataSection.SectionKind.Header, WhereEnum.Middle, true);
                        if (!isFirstPass)
                            RenderSectionWithParents(dataItem.Parent, DataSection.SectionKind.TransHeader, WhereEnum.Middle, true);

                        isFirstPass = false;
                    }
                    RenderSectionsOfType(dataItem, DataSection.SectionKind.Header, WhereEnum.First);
                }

                if (dataItem.TotalsCausedByList.Count > 0)
                    ProcessGroupHeaders(dataItem.DataItemId);

                RenderSectionsOfType(dataItem, DataSection.SectionKind.Body, WhereEnum.Default);
                // Incremented after the body is rendered, so every Counter == 0 check above means
                // "first record of this run".
                dataItem.Counter++;

                // Items with a linked item complete their group totals later through
                // ResolveDetailItem in EndDataItem.
                if (dataItem.LinkedItem == null)
                {
                    CompleteGroupTotals(dataItem, false);
                }
            }
            catch (ReportException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                SendErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// Runs after a data item's last record. AllowsTotals is set in ProcessDataItem and cleared
        /// at the end of this block, so the closing work runs once per run. Errors go through
        /// SendErrorMessage.
        /// </summary>
        internal void EndDataItem(string id)
        {
            try
            {
                DataItem dataItem = GetDataItem(id);

                if (dataItem.AllowsTotals)
                {
                    // Group totals are completed only when some, but not all, total fields have
                    // started.
                    if (dataItem.TotalsCausedByList.Count != 0 && dataItem.TotalsCausedByList.Count != dataItem.TotalFieldNos.Count)
                        CompleteGroupTotals(dataItem, false);

                    if (isRendering)
                        dataItem.NewPagePerRecord = isLoaded;

                    if (dataItem.AllowsTotals)
                        Debug.EndDataItem(id);

                    RaiseTotalsEvent(dataItem, 0);

                    if (dataItem.PrintOnlyIfDetail)
                        TruncateToDataItem(id);

                    // The group break is set only after a record has printed. A header is rendered
                    // first if Counter is still 0. The group ends with a page when output is not a
                    // spreadsheet and the item prints a new page per record, has a footer page, or
                    // is a top-level item without children; otherwise the footer is rendered if
                    // one exists or the page already has content.
                    if (dataItem.GetGroupBreak())
                    {
                        if (!dataItem.PrintOnlyIfDetail || dataItem.Counter != 0)
                        {
                            if (dataItem.Counter == 0)
                                RenderSectionsOfType(dataItem, DataSection.SectionKind.Header, WhereEnum.First);

                            if (!Printer.IsSpreadsheetOutput() &&
                                (dataItem.NewPagePerRecord || dataItem.HasFooterPage || dataItem.Parent == null && dataItem.FirstChild == null))
                                EndGroup(dataItem, true);
                            else if (dataItem.HasFooter || currentY != 0d)
                                RenderSectionsOfType(dataItem, DataSection.SectionKind.Footer, WhereEnum.Last);

                            FlushPendingElements(dataItem);
                        }
                    }

                    // The forced end break does not advance exitCode, and it queues the closing
                    // page record with exitCode - 1.
                    WritePageBreak(dataItem, true, true);

                    if (dataItem.Copies > 0)
                        WriteTrialTrailer(id);

                    dataItem.AllowsTotals = false;
                }

                isRendering = false;

                // When this item is its parent's linked item, the parent's detail is resolved with
                // this item's group break state. A parent that prints a new page per record and
                // has no footer is closed here.
                if (dataItem.Parent != null && dataItem.Parent.LinkedItem == dataItem)
                {
                    ResolveDetailItem(dataItem.Parent, dataItem.GetGroupBreak());

                    if (dataItem.Parent.NewPagePerRecord && !dataItem.Parent.HasFooter)
                    {
                        EndGroup(dataItem.Parent, true);
                    }
                }

            }
            catch (Exception e)
            {
                SendErrorMessage(e.Message);
            }
        }

        internal void ApplyPendingNewPage(string DataItemId)
        {
            if (hasTotals)
            {
                try
                {
                    // The pending flag is cleared before printing, so a failed header is not tried
                    // again on the next call.
                    hasTotals = false;
                    PrintPageHeader(GetDataItem(DataItemId), false);
                }
                catch (Exception e)
                {
                    SendErrorMessage(e.Message);
                }
            }
        }

        /// <summary>
        /// OnLoadRdlc event.
        /// For rdlc reports this is where we can load the DataSet with rdlc-data.
        /// </summary>
        public event OnLoadRdlcEventHandler OnLoadRdlc
        {
            add { loadRdlcHandler += value; }
            remove { loadRdlcHandler -= value; }
        }

        /// <summary>
        /// Rdlc reports require a handler; without one this throws.
        /// </summary>
        private void RaiseLoadRdlcEvent(int id)
        {
            if (loadRdlcHandler != null)
                loadRdlcHandler.Invoke(id);
            else
                throw new Exception("You must use the Report.OnLoadRdlc event in a Rdlc report.");
        }

        public event OnInitEventHandler OnInit
        {
            add { initHandler += value; }
            remove { initHandler -= value; }
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[81920];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        /// <summary>
        /// The resource holds raw Deflate data. It is decompressed into memory and the bytes are
        /// loaded as an assembly.
        /// </summary>
        private static void LoadCompressedAssembly(Assembly assembly, string resource)
        {
            using (Stream res = assembly.GetManifestResourceStream(resource))
            using (var def = new System.IO.Compression.DeflateStream(res, System.IO.Compression.CompressionMode.Decompress))
            {
                MemoryStream o = new MemoryStream();
                CopyStream(def, o);
                o.Position = 0;
                Assembly.Load(o.ToArray());
            }
        }

        /// <summary>
        /// Reads the record count into ReportID, then assigns Definition, which runs the full
        /// parse, from the client preview layout when one exists, else from the stored payload. An
        /// init handler is built from a NavReportContext only when none is attached and the context
        /// defines OnInit. Errors are logged with event id 1 and rethrown.
        /// </summary>
        public void Init()
        {
            try
            {
                ReportID = Env.GetRecordCount();
                Definition = this.clientLink?.PreviewLayout == null ? ReadReportPayload() : this.clientLink.PreviewLayout;

                if (initHandler == null && (Env is NavReportContext) && (Env as NavReportContext).OnInitDefined())
                    initHandler = (Env as NavReportContext).buildInitMethod();

                initHandler?.Invoke();

                if (Env is NavReportContext)
                {
                    NavReportContext report = Env as NavReportContext;
                    if (!((GroupDataProvider)report).IsOnPreDataItemDefined())
                    {
                        // When no OnPreDataItem trigger is defined and a frame whose method is
                        // named "Run" is on the stack, the report member debuggingPreReportFilter
                        // is invoked with true, at most once.
                        var stackTrace = new StackTrace(true);           // get call stack
                        var stackFrames = stackTrace.GetFrames();  // get method calls (frames)

                        // write call stack method names
                        foreach (StackFrame stackFrame in stackFrames)
                        {
                            if (stackFrame.GetMethod().Name == "Run")
                            {
                                report.InvokeMemberReport<bool>("debuggingPreReportFilter", true);
                                break;
                            }
                        }
                    }
                }
                Printer.previewEnabled = HasPrintPreviewHandler();
                CheckLicense();
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 1);
                throw;
            }
        }

        public bool LaunchDesigner(bool ReportAlveZaOpenDesigner)
        {
            // The designer is invoked only when the flag is true and Env is a NavReportContext;
            // its result is returned.
            return ReportAlveZaOpenDesigner && Env is NavReportContext && (Env as NavReportContext).InvokeControllerDesigner();
        }

        public void CheckClientAddIn()
        { }

        public event OnSelectPrinterEventHandler OnSelectPrinter
        {
            add { selectPrinterHandler += value; }
            remove { selectPrinterHandler -= value; }
        }

        public object Result
        {
            get { return syncObject; }
            set { syncObject = value; }
        }

        /// <summary>
        /// Report exceptions pass through unchanged. Any other error is flattened into one message
        /// with up to two inner levels, and the second level is added only if its message differs
        /// from the first. For example A caused by B caused by C gives "A", "Caused by: ***B" and
        /// "And that error was caused by: ***C" on separate lines. The message is logged with event
        /// id 9 and thrown as a new exception.
        /// </summary>
        public bool Pre()
        {
            try
            {
                return PrepareReport();
            }
            catch (ReportException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                var message = e.Message;
                if (e.InnerException != null)
                {
                    message += Environment.NewLine + "Caused by: ***" + e.InnerException.Message;
                    if (e.InnerException.InnerException != null &&
                        e.InnerException.Message != e.InnerException.InnerException.Message)
                    {
                        message = message + Environment.NewLine + "And that error was caused by: ***" + e.InnerException.InnerException.Message + "";
                    }

                }
                WriteEventLog(message, EventLogEntryType.Error, 9);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Acts only when a watermark is pending and this is not a forced end. A record is queued
        /// only when the text or image settings differ from the last ones queued, which are kept in
        /// rdlcPath and rdlcName. The pending flag is cleared even if PrintLogo returns false.
        /// </summary>
        private void WriteWatermark(bool forceEndOfReport)
        {
            if (usesWatermark && !forceEndOfReport)
            {
                if (PrintLogo(IsWatermarkLoaded()))
                {
                    string wml = Watermark?.TextSettings?.ToString() ?? string.Empty;
                    string endBodyWML = Watermark?.ImageSettings?.ToString() ?? string.Empty;
                    if (rdlcName != endBodyWML || rdlcPath != wml)
                    {
                        rdlcName = endBodyWML;
                        rdlcPath = wml;
                        QueueRecord(new tWatermark(wml, endBodyWML));
                    }
                }
                usesWatermark = false;
            }
        }

        internal bool IsWatermarkLoaded()
        {
            return imagesLoaded;
        }

        internal void SetWatermarkLoaded(bool newPage)
        {
            this.imagesLoaded = newPage;
        }

        /// <summary>
        /// Env returns the image together with the loaded flag that WriteWatermark later passes to
        /// PrintLogo.
        /// </summary>
        public void LoadWatermarkFromSetup(string WatermarkType)
        {
            (ImageBytes image, bool initWatermarkOutsideAddPage) = Env.GetWatermarkForReport(WatermarkType);
            Watermark.Image.Image = image;
            SetWatermarkLoaded(initWatermarkOutsideAddPage);
        }

        /// <summary>
        /// Reads from the current position to the end, so the stream must report its Length. With a
        /// Windows client and a data source, the page watermark is rendered at once. Otherwise it
        /// is stored per page in a lazily created dictionary, where a later load for the same page
        /// replaces the earlier one.
        /// </summary>
        public void LoadWatermark(int pageNo, Stream stream)
        {
            byte[] image = new BinaryReader(stream).ReadBytes((int)(stream.Length - stream.Position));

            if (dataSource != null && IsWindowsClient)
            {
                dataSource.RenderItem(new tPageWatermark(pageNo, (ImageBytes)FileSignatures.FromByteArray(image)));
            }
            else
            {
                if (PageImages == null)
                {
                    PageImages = new Dictionary<int, ImageBytes>();
                }
                PageImages[pageNo] = (ImageBytes)FileSignatures.FromByteArray(image);
            }
        }
    }
}

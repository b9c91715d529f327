/*
 * Turns an encoded report layout into the report's runtime state, then produces output record by
 * record through handler callbacks. Setting Definition decodes the layout and, when a backend
 * exists, merges table relationships from linked extension files. It then reads the layout into a
 * ReportContext and copies the results into sections, labels, printer settings and the pre-report
 * script. The data-item methods share currentDataItem, currentY, the page counters and the
 * newPageRequested/newPagePending flags, and they emit page, section and marker items through
 * QueueItem. Errors go to the message handler when debug messaging is possible and are thrown
 * otherwise. Watermarks are queued once per change, or kept per page.
 */
using AlveZa.ClientHelpers;
using AlveZa.PrinterSettings;
using AlveZa.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Definition of report layout in Base64 format
        /// eg. same as <see cref="EncodedReportDefinition.Base64Value"/>
        /// </summary>
        public string Definition
        {
            get
            {
                // An empty definition is replaced by GetNextName() through the setter, so the
                // first read parses that layout as a side effect.
                if (m_Definition == string.Empty)
                {
                    // Going through the property runs the full setter, including decoding and
                    // layout parsing.
                    this.Definition = GetNextName();
                }

                return m_Definition;
            }
            set
            {
                try
                {
                    // A null value is ignored and leaves the current layout and all derived state
                    // unchanged.
                    if (value != null)
                    {
                        // Replacing an existing layout drops the data items and display name built
                        // from the previous one. On the first assignment there is nothing to
                        // clear.
                        if (m_Definition != string.Empty)
                        {
                            DataItems.Clear();
                            displayName = null;
                        }

                        m_Definition = value;

                        // Caches each linked extension document by the file part of
                        // ExtensionFileAndTable, so the relationship loop and the margins and
                        // master-script lookups below load each file at most once per assignment.
                        var RDLCFileCache = new Dictionary<string, XmlDocument>();
                        var r = EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(m_Definition);
                        XmlDocument ModelChangesDocument;

                        // Model changes can only be merged when a backend is attached; without one
                        // the layout is used as decoded.
                        if (Backend != null)
                        {
                            var iModels = r.SelectNodes("Model/TableRelationship");
                            if (iModels.Count > 0)
                            {
                                foreach (XmlNode relationship in iModels)
                                {
                                    var ExtensionFileAndTable = relationship.Attributes.GetNamedItem("ExtensionFileAndTable");
                                    var ExtensionIndex = relationship.Attributes.GetNamedItem("ExtensionIndex");
                                    // The attribute must hold exactly two comma-separated parts, a
                                    // file and a linked id: "Ext1,42" gives Split[0] = "Ext1" and
                                    // Split[1] = "42". Anything else aborts the whole assignment.
                                    var Split = ExtensionFileAndTable.Value.Split(new[] { ',' });
                                    if (Split.Length != 2)
                                        throw new Exception(string.Format("Invalid 'TableRelationship' attribute encountered: \"{0}\"", ExtensionFileAndTable));
                                    else
                                    {
                                        if (!RDLCFileCache.TryGetValue(Split[0], out ModelChangesDocument))
                                        {
                                            // The second argument appends ".xml" to the linked
                                            // id, so a part of "42" becomes "42.xml". A
                                            // null result skips this relationship without caching
                                            // it, so the same file is tried again for the next
                                            // relationship.
                                            ModelChangesDocument = LoadReportXml(Split[0], string.Concat(Split[1], ".xml"), OpenDesigner);
                                            if (ModelChangesDocument == null)
                                                continue;

                                            RDLCFileCache.Add(Split[0], ModelChangesDocument);

                                            // insert dynamically generated table reference to the model
                                            MergeNode(r, ModelChangesDocument, "TableDefinition", null);
                                            MergeNode(r, ModelChangesDocument, "TableRelationship", Split[0]);
                                        }

                                        // Looks up the changed relationship in the extension
                                        // document by the linked id from the second part of the
                                        // attribute.
                                        XmlNode relationshipInModelChanges = ModelChangesDocument.SelectSingleNode(string.Format("Model/TableRelationship[@LinkedObjectId = \"{0}\"]", Split[1]));

                                        // A relationship marked "Delete", or one that cannot be
                                        // found, keeps its original content. A missing one is only
                                        // an error when the designer is not being opened.
                                        if (relationshipInModelChanges != null && relationshipInModelChanges.Attributes["ChangeType"].Value != "Delete")
                                        {
                                            // The relationship takes the extension's content and
                                            // attributes, but the two extension attributes are
                                            // skipped so that the originals can be put back
                                            // afterwards.
                                            relationship.InnerXml = relationshipInModelChanges.InnerXml;
                                            relationship.Attributes.RemoveAll();
                                            foreach (XmlAttribute a in relationshipInModelChanges.Attributes)
                                            {
                                                if (a.Name != "ExtensionIndex" && a.Name != "ExtensionFileAndTable")
                                                {
                                                    var addedAttribute = (XmlAttribute)(relationship.Attributes.SetNamedItem(relationship.OwnerDocument.ImportNode(a, true)));
                                                    // The file part is appended to LinkedObjectId so
                                                    // that equal ids coming from different extension
                                                    // files stay distinct: "42" from "Ext1" becomes
                                                    // "42Ext1".
                                                    if (addedAttribute.Name == "LinkedObjectId")
                                                        addedAttribute.Value += Split[0];
                                                }
                                            }

                                            // RemoveNamedAttributes is applied to the imported
                                            // child nodes before the original attributes are
                                            // restored.
                                            if (relationship.HasChildNodes)
                                                RemoveNamedAttributes(relationship.ChildNodes);

                                            relationship.Attributes.SetNamedItem(ExtensionIndex); // restore ExtensionIndex used by other code

                                            XmlNode changedAttributeInModelChanges = relationship.Attributes.GetNamedItem("ChangedAttributeName"); // points to name of changed attribute
                                            // When the imported relationship names a changed
                                            // attribute, its value is replaced by this
                                            // relationship's ExtensionIndex.
                                            if (changedAttributeInModelChanges != null)
                                                changedAttributeInModelChanges.Value = ExtensionIndex.Value;

                                            relationship.Attributes.SetNamedItem(ExtensionFileAndTable);

                                            // remove old calculated source
                                            if (GetAttributeValue(relationship, "TableCalculatedSource") != null)
                                            {
                                                foreach (XmlNode ModelChange in relationship.ChildNodes)
                                                {
                                                    if (ModelChange.Name == "TableCalculatedSource")
                                                    {
                                                        string Hash = Utils.CalculateSha1Hash(ModelChange.OuterXml + "DeletedCalc");
                                                        ((XmlNode)relationship.Attributes["TableCalculatedSource"]).Value = Hash;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (!OpenDesigner)
                                            throw new Exception(string.Concat("Could not locate 'TableRelationship' node ModelChanges with ID = \"", Split[1], "\" and attribute ExtensionIndex = \"", ExtensionIndex.Value, "\" from RDLC \"", Split[0], "\""));
                                    }
                                }

                                // replace the report definition with the one that includes model changes
                                using (var sw = new StringWriter())
                                {
                                    // The merged document is written back and re-encoded, so the
                                    // stored Definition already contains the model changes. This
                                    // only happens when at least one TableRelationship existed.
                                    using (var xw = XmlWriter.Create(sw))
                                    {
                                        r.WriteTo(xw);
                                        xw.Flush();
                                        string InMemory = sw.GetStringBuilder().ToString();
                                        m_Definition = EncodedReportDefinition.Encode(InMemory).Base64Value;
                                    }
                                }
                            }
                        }


                        // Parsing fills a temporary context, and its results are only copied onto
                        // the report after ReadReportBody and RenderSection have succeeded.
                        var TempColumns = new ReportContext(Columns);


                        try
                        {
                            this.ReadReportBody(TempColumns, r.ChildNodes);

                            // RenderSection runs once for every column definition found while
                            // reading the report body.
                            foreach (ColumnDefinition column in TempColumns.ColumnDefinitions)
                                this.RenderSection(column, null);

                            headerSections = TempColumns.PrimaryControls;
                            footerSections = TempColumns.SecondaryControls;
                            m_clipApplication = TempColumns.IsPrintable;

                            // For every name used by more than one source column, each column is
                            // mapped to all the others. For example, ["A","B","C"] gives A→[B,C],
                            // B→[A,C] and C→[A,B].
                            if (IsAzure)
                            {
                                // add source columns defined more than once to x-ref so we can get crossreferences and calculated column references resolved
                                foreach (List<string> AllSourceIndexes in TempColumns.ListsByName.Values)
                                {
                                    if (AllSourceIndexes.Count > 1)
                                    {
                                        for (int i = 0; i < AllSourceIndexes.Count; i++)
                                        {
                                            var CrossReferences = new List<string>();
                                            for (int j = 0; j < AllSourceIndexes.Count; j++)
                                            {
                                                if (i != j)
                                                    CrossReferences.Add(AllSourceIndexes[j]);
                                            }

                                            DuplicateSourceColumns.Add(AllSourceIndexes[i], CrossReferences);
                                        }
                                    }
                                }
                            }

                            Labels = TempColumns.TextByName;
                        }
                        catch (Exception e)
                        {
                            // The wrapper is only seen by the outer handler. That handler logs the
                            // wrapper's message and rethrows the inner exception, so callers get
                            // the original error.
                            throw new Exception("Error while initializing report layout", e);
                        }

                        // Landscape is only set when the layout value is exactly "Yes". Any other
                        // value or null means portrait.
                        Printer.IsLandscape = TempColumns.Landscape == "Yes";
                        if (TempColumns.LayoutType != null)
                            Printer.LayoutType = (LayoutTypeEnum)Enum.Parse(typeof(LayoutTypeEnum), TempColumns.LayoutType);
                        Printer.LogoBytes = TempColumns.ExcelTemplate;
                        if (TempColumns.PaperKind != null)
                            Printer.DefaultPaperSize = AlveZaPrinterSettings.CreatePaperSize(TempColumns.PaperKind, TempColumns.PageWidth, TempColumns.PageHeight);

                        if (TempColumns.MasterMarginsLayout != null && Backend != null)
                        {
                            if (!RDLCFileCache.TryGetValue(TempColumns.MasterMarginsLayout, out ModelChangesDocument))
                            {
                                // Unlike the relationship loop, a null result is cached here too,
                                // so a missing margins file is not reloaded for the master script.
                                ModelChangesDocument = LoadReportXml(TempColumns.MasterMarginsLayout, "Margins.xml", OpenDesigner);
                                RDLCFileCache.Add(TempColumns.MasterMarginsLayout, ModelChangesDocument);
                            }

                            if (ModelChangesDocument != null)
                            {
                                // Margins come from attributes on the first child of the margins
                                // document. They are only read when both TopMargin and Unit are
                                // present, and Unit must name a Utils.Unit value.
                                var page = ModelChangesDocument.ChildNodes[0];
                                var pageTopAttr = page.Attributes["TopMargin"];
                                var pageUnitAttr = page.Attributes["Unit"]?.Value;

                                if (pageTopAttr != null && pageUnitAttr != null)
                                {
                                    this.ReadMargins(TempColumns, pageTopAttr, (Utils.Unit)Enum.Parse(typeof(Utils.Unit), pageUnitAttr));
                                }
                            }
                        }

                        if (TempColumns.OnPreReportMasterScript != null && Backend != null)
                        {
                            // The master script file is loaded and cached in the same way as the
                            // margins file, under the same key space.
                            if (!RDLCFileCache.TryGetValue(TempColumns.OnPreReportMasterScript, out ModelChangesDocument))
                            {
                                ModelChangesDocument = LoadReportXml(TempColumns.OnPreReportMasterScript, "Master.xml", OpenDesigner);
                                RDLCFileCache.Add(TempColumns.OnPreReportMasterScript, ModelChangesDocument);
                            }

                            if (ModelChangesDocument != null)
                            {
                                // The master's OnPreReport script is placed in front of the
                                // report's own script. A missing attribute yields null, which
                                // concatenates as empty, leaving only the report's script.
                                var node = ModelChangesDocument.ChildNodes[0].Attributes["OnPreReport"]?.Value;
                                preReportScript = node + TempColumns.OnPreReportScript;
                            }
                            else
                                preReportScript = TempColumns.OnPreReportScript;
                        }
                        else
                        {
                            this.preReportScript = TempColumns.OnPreReportScript;
                        }

                        // Copies the four margins from the context into the Printer properties as
                        // assigned here.
                        this.Printer.OffsetX = TempColumns.TopMargin;
                        this.Printer.PageWidth2 = TempColumns.BottomMargin;
                        this.Printer.PageHeight2 = TempColumns.LeftMargin;
                        this.Printer.RightMarginValue = TempColumns.RightMargin;

                        // Logged before the display name below is applied, so after a layout
                        // change the display name passed here is still null.
                        Debug.WriteReportStart(m_Definition, displayName, GetCurrentPageCount(), Printer);

                        if (TempColumns.DisplayName != null)
                        {
                            // The layout's display name only overrides an existing one when a
                            // communicator is present in preview mode; otherwise it just fills an
                            // empty name.
                            if ((communicator != null && PreviewMode) || displayName == null)
                                displayName = TempColumns.DisplayName;
                        }

                        // Passes the layout's exportable flag and page-break flag on to the
                        // backend.
                        if (Backend != null)
                        {
                            Backend.RunUpdateObjectOptions(TempColumns.IsExportable);
                            Backend.IsEnabled = TempColumns.HasPageBreak;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure of the setter is logged with event id 4. The inner exception
                    // is rethrown when one exists, which unwraps the layout-initialization wrapper
                    // thrown above.
                    WriteEventLog(ex.Message, EventLogEntryType.Error, 4);
                    throw (ex.InnerException != null) ? ex.InnerException : ex;
                }
            }
        }


        #region Load RDLC

        public void LoadRdlc(Stream inStream)
        {
            
        }

        public void LoadRdlc()
        {
        }

        #endregion

        #region Events
        #region OnCrossReferences
        /// <summary>
        /// Implements event that retrieve data row cross-reference data from the data target/Job Queue Entry.
        /// </summary>
        public event OnCrossReferencesHandler OnCrossReferences
        {
            // Handlers are stored in crossReferencesDelegate.
            add { crossReferencesDelegate += value; }
            remove { crossReferencesDelegate -= value; }
        }

        #endregion
        #region OnTotals
        /// <summary>
        /// Implements event that processes OnTotals events.
        /// </summary>
        public event OnTotalsEventHandler OnTotals
        {
            // Handlers are stored in totalsDelegate, which RaiseTotalsEvent, StartDataItemRecord
            // and PrepareDataItem call.
            add { totalsDelegate += value; }
            remove { totalsDelegate -= value; }
        }
        #endregion
        #region OnMessage
        /// <summary>
        /// Implements event that provides information about the processed data.
        /// </summary>
        public event OnMessageEventHandler OnMessage
        {
            // Handlers are stored in messageDelegate, the single target for debug, UI and error
            // messages.
            add { messageDelegate += value; }
            remove { messageDelegate -= value; }
        }

        /// <summary>
        /// Returns true when any frame on the current call stack belongs to a method named
        /// "GetTrace". SendMessage uses this to stay silent during such calls.
        /// </summary>
        bool IsCalledFromReportRun()
        {
            StackTrace m_trace = new StackTrace();

            foreach (StackFrame m_frame in m_trace.GetFrames())
                if (m_frame.GetMethod().Name.Equals("GetTrace"))
                {
                    return true;
                }

            return false;
        }
        private bool CanSendMessages()
        {
            // Messages are only possible when the backend is in debug mode, the printer is not
            // right-to-left, printing is not disabled and a message handler is attached. When any
            // of these fails, ReportError throws instead.
            return Backend.DebugMode() && !Printer.IsRightToLeft && !IsPrintingDisabled() && messageDelegate != null;
        }
        private void ShowResourceMessage(int messageNo)
        {
            // Formats the localized resource string with the running total m_totalNo and sends it
            // through SendMessage.
            SendMessage(string.Format(TalraRen.MultiLanguageString.GetResourceML(Resources2.LocalizedString06(), DefaultValue, GetCurrentPageCount(), true), m_totalNo.ToString()));
        }
        private void SendMessage(string message)
        {
            // Debug text is only sent while the message window is open, which requires an earlier
            // OpenMessageWindow call.
            if (CanSendMessages() && MessageOpen && !IsCalledFromReportRun())
            {
                messageDelegate("AlveZa.Debugging", message, 1);
            }
        }
        private void OpenMessageWindow()
        {
            if (CanSendMessages() && !MessageOpen)
            {
                // Sends the "Data lookup" window request with code 0, and sets MessageOpen so that
                // later calls do not reopen the window.
                messageDelegate("AlveZa.UI", "Data lookup", 0);
                MessageOpen = true;
            }
        }
        private void CloseMessageWindow()
        {
            if (CanSendMessages() && messageDelegate != null && MessageOpen)
            {
                // The flag is cleared before the close message is sent.
                MessageOpen = false;
                messageDelegate("AlveZa.Undefined", string.Empty, 0);
            }
        }
        /// <summary>
        /// Either delivers the error to the message handler or throws it. Catch blocks that call
        /// this therefore only continue past an error when messaging is possible.
        /// </summary>
        private void ReportError(string message)
        {
            if (CanSendMessages())
            {
                messageDelegate("AlveZa.Error", message, 0);
            }
            else
            {
                throw new Exception(message);
            }
        }
        #endregion

        #endregion
        #region CallbackHandlers
        #region Totals
        /// <summary>
        /// With ActionF 0 the handler is called twice with 0; any other value causes a single call
        /// with that value. WriteGroupTotal uses a field number before the footer and -1 after it.
        /// </summary>
        private void RaiseTotalsEvent(DataItem Item, int ActionF)
        {
            if (totalsDelegate != null)
            {
                if (ActionF == 0)
                {
                    totalsDelegate(Item.DataItemId, "AlveZa.ComputeTotals", 0);
                }

                totalsDelegate(Item.DataItemId, "AlveZa.ComputeTotals", ActionF);
            }
        }

        public void WriteGroupTotal(DataItem Item, int GroupTotalFieldNo)
        {
            try
            {
                // Each group-total field writes its footer only once while it stays in
                // TotalsCausers. It is inserted at the front, so the most recent field comes
                // first.
                if (!Item.TotalsCausers.Contains(GroupTotalFieldNo))
                {
                    Debug.WriteGroupTotal3(Item.DataItemId, GroupTotalFieldNo);
                    Item.TotalsCausers.Insert(0, GroupTotalFieldNo);
                    // activeGroupTotalField and the formatted footer status stay set while the
                    // GroupFooter sections are written, and the field is reset to 0 afterwards.
                    activeGroupTotalField = GroupTotalFieldNo;
                    m_alveZaGroupFooterStatus = Backend.FormatValue(Item.DataItemId, GroupTotalFieldNo);
                    RaiseTotalsEvent(Item, GroupTotalFieldNo);
                    WriteSectionsOfType(Item, ReportSection.SectionType.GroupFooter, WhereEnum.Default);
                    RaiseTotalsEvent(Item, -1);
                    activeGroupTotalField = 0;
                }
            }
            catch (Exception e)
            {
                // Logged with event id 2 and rethrown unchanged.
                WriteEventLog(e.Message, EventLogEntryType.Error, 2);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Resets a data item's per-run state before its records arrive. It returns false when the
        /// item's SourceTableName evaluates to false, and true in all other cases, including errors
        /// that ReportError reports without throwing.
        /// </summary>
        internal bool StartDataItemRecord(string dataItemID)
        {
            try
            {
                EnsureOpen(StringTable.Get(1812829352));
                Debug.WriteDataItemStart(dataItemID);
                DataItem dataitem = GetDataItem(dataItemID);
                currentDataItem = dataitem;
                // Visibility, the printing flag, the subtotal flag and the record counter
                // ColumnCount start at their empty values. PrintDataItem increments ColumnCount
                // once per record.
                dataitem.IsVisible = false;
                dataitem.SetPrinting(false);
                dataitem.HasSubtotal = false;
                dataitem.ColumnCount = 0;
                // Key field numbers and total fields are resolved only on the first start.
                // IsTotalled keeps later starts from adding the total fields again.
                if (!dataitem.IsTotalled)
                {
                    dataitem.KeyFieldNos = Backend.MapNames(dataItemID, dataitem.KeyFieldNames);

                    foreach (int fieldNo in Backend.FilterIndexes(dataItemID, dataitem.KeyFieldNos))
                    {
                        dataitem.AddTotalField(fieldNo);
                    }
                    // The totals storage is only initialised when a totals handler is attached.
                    if (totalsDelegate != null)
                        dataitem.InitTotals();
                    dataitem.IsTotalled = true;
                }
                dataitem.IsInitialized = true;
                dataitem.TotalFieldNos = null;
                dataitem.ResetTotals();
                totalsDelegate?.Invoke(dataitem.DataItemId, "AlveZa.ComputeTotals", 0);

                dataitem.ClearRows();

                this.ReportDataItemError("UnBlockMultithread", ref dataitem.DataSetName, dataitem);

                // A page requested earlier is started here, under the parent data item, or for a
                // top-level item by finishing the current page.
                if (newPageRequested)
                {
                    if (dataitem.Parent != null)
                    {
                        BeginPage(dataitem.Parent, false);
                    }
                    else
                    {
                        FinishPage(dataitem, false);
                    }
                    newPageRequested = false;
                }

                if (dataitem.SourceTableName != null)
                {
                    // SourceTableName is evaluated as a boolean expression; false makes the caller
                    // skip this data item.
                    if (!this.TryEvaluateBoolean(ref dataitem.SourceTableName, dataitem.DataItemId, string.Empty, false, null))
                    {
                        return false;
                    }
                }
            }
            catch (ReportException ree)
            {
                // Report exceptions propagate as they are. Anything else goes through ReportError.
                throw ree;
            }
            catch (Exception e)
            {
                ReportError(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Makes this data item current and tells the totals handler, with action 0, about every
        /// ancestor from the direct parent up to the root.
        /// </summary>
        internal void PrepareDataItem(string dataItemID)
        {
            DataItem dataitem = GetDataItem(dataItemID);
            currentDataItem = dataitem;
            if (totalsDelegate != null)
            {
                DataItem tmpParent = dataitem.Parent;
                while (tmpParent != null)
                {
                    totalsDelegate(tmpParent.DataItemId, "AlveZa.ComputeTotals", 0);
                    tmpParent = tmpParent.Parent;
                }
            }
            // A data item with a data set restarts page numbering at 1.
            if (dataitem.HasDataSet)
            {
                PageNo = 1;
            }

            if (dataitem.PrintOnlyIfDetail)
            {
                RewindToDataItem(dataItemID);
            }
        }

        /// <summary>
        /// Closes the current group only when at least one record has been printed. A
        /// print-only-if-detail item with no group totals triggered is synchronised first.
        /// </summary>
        internal void EndDataItemGroup(string dataItemID)
        {
            DataItem dataitem = GetDataItem(dataItemID);
            if (dataitem.ColumnCount != 0)
            {
                if (dataitem.PrintOnlyIfDetail
                    && dataitem.TotalsCausers.Count == 0)
                {
                    SyncDataItemState(dataitem);
                }
                EndGroup(dataitem, true);
            }
        }

        /// <summary>
        /// Queues one PDF page reference for each page of each group. With OnlyPages the page
        /// number advances per page: 3 pages starting at PageNo 5 are numbered 5, 6 and 7, leaving
        /// PageNo at 8. Without it, all three get 5.
        /// </summary>
        private void PrintPdfPages(List<PageOffset2> sectionGroups, bool OnlyPages)
        {
            if (sectionGroups != null)
            {
                foreach (PageOffset2 sectionGroup in sectionGroups)
                {
                    for (int i = 0; i < sectionGroup.numberOfPages; i++)
                    {
                        this.QueueItem(new tPdfRef(sectionGroup.pdfPath, i, PageNo));
                        if (OnlyPages)
                        {
                            PageNo++;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// OnTransHeader selects the append lists, and otherwise the prepend lists. Nothing is
        /// emitted unless one of the lists exists or, for the append side, an embedded image is
        /// pending.
        /// </summary>
        private void EmitPageBreak(DataItem dataitem, bool OnTransHeader, bool NoNewPage)
        {
            List<PageOffset2> TransLayouts = OnTransHeader ? dataitem.Pdf.AppendStoredList : dataitem.Pdf.PrependStoredList;
            List<PageOffset2> TransLayoutFooters = OnTransHeader ? dataitem.Pdf.AppendFromStoreList : dataitem.Pdf.PrependFromStoreList;

            if (TransLayouts != null || TransLayoutFooters != null || (OnTransHeader && dataitem.Pdf.PendingAppendImage != null))
            {
                // The page number from before the break is kept so it can be restored below for
                // data-set items.
                int oldpagenr = currentPageNo;
                FinishGroup(dataitem, false);
                // With closePage true, FlushWatermark does nothing; see its condition.
                FlushWatermark(true);
                if (OnTransHeader && !NoNewPage)
                {
                    // Only an append break that starts a real new page advances the page counter.
                    currentPageNo++;
                }
                QueueItem(new tNewPage(dataitem.DataItemId, currentPageNo, Printer.Landscape, false));

                PrintPdfPages(TransLayouts, dataitem.Pdf.IncreasePageNo);
                PrintPdfPages(TransLayoutFooters, dataitem.Pdf.IncreasePageNo);

                // Add embedded report page
                if (OnTransHeader && dataitem.Pdf.PendingAppendImage != null)
                {
                    // An embedded report page takes precedence over the other endings, and it only
                    // advances PageNo when the item's page numbers increase.
                    QueueItem(new tSubPdf(dataitem.Pdf.PendingAppendImage));
                    if (dataitem.Pdf.IncreasePageNo)
                    {
                        PageNo++;
                    }
                }
                else if(NoNewPage)
                {
                    // With NoNewPage, a second page item flagged true is queued for the previous
                    // page number.
                    QueueItem(new tNewPage(dataitem.DataItemId, currentPageNo - 1, Printer.Landscape, true));
                }
                else if(OnTransHeader && dataitem.HasDataSet)
                {
                    // An appended break for an item with a data set does not change the page
                    // counter; the page number from before the break is restored.
                    currentPageNo = oldpagenr;
                }
            }
        }

        private void EmitTrialModeAndEnd(string dataItemID)
        {
            // The trial, OS and expiry notice is queued only when one of those conditions applies.
            // The end marker is always queued.
            if (TrialMode || IsOsUnsupported() || HasExpiryWarning())
            {
                this.QueueItem(new tTrialMode(TrialMode, IsOsUnsupported(), GetOsMessage(), HasExpiryWarning(), GetExpiryMessage(), GetExpiryCaption(), GetExpiryDetail()));
            }
            this.QueueItem(new tEndDataItem(dataItemID));
        }


        /// <summary>
        /// Handles one record of a data item: it closes the previous record's output, queues the
        /// start marker, writes the item's first-record headers, then the group headers and body
        /// sections, and counts the record.
        /// </summary>
        internal void PrintDataItem(string dataitem)
        {
            try
            {
                Debug.WriteDataItemFields(dataitem, Backend, GetCurrentReportId());

                DataItem currentDataItem = GetDataItem(dataitem);
                // Resets the pending PDF lists. From the second record on, the lists are swapped
                // here and again below.
                currentDataItem.Pdf.ResetPendingLists();
                ReportDataItemError("AddTransHeaderStatus", ref currentDataItem.DataSetAlias, currentDataItem);
                if (currentDataItem.ColumnCount > 0)
                {
                    currentDataItem.Pdf.SwapPendingLists();
                }
                // In Excel output the record is exported through the backend and no sections,
                // markers or page breaks are produced for it.
                if (Printer.IsExcelFormat())
                {
                    Backend.ExportDataItem(exportResults, dataitem);
                    return;
                }

                // Every row buffer column gets the evaluated value of this record appended.
                if (currentDataItem.RowBuffers != null)
                {
                    foreach (ColumnData column in currentDataItem.RowBuffers)
                    {
                        column.AddValue(EvaluateValue(dataitem, StringTable.Get(1812851197), column.FirstName, ref column.SecondName, column.ValueType));
                    }
                }

                // When the item is already printing, which is the case from the second record on,
                // the previous record's group is finished, appended pages are emitted and an end
                // marker is queued, as long as copies are requested.
                if (currentDataItem.IsPrinting() && currentDataItem.Copies > 0)
                {
                    FinishGroup(currentDataItem, false);
                    if (currentDataItem.ColumnCount > 0)
                    {
                        EmitPageBreak(currentDataItem, true, false);
                    }
                    EmitTrialModeAndEnd(dataitem);
                }
                else if (currentDataItem.ColumnCount > 0)
                {
                    EmitPageBreak(currentDataItem, true, false);
                }

                currentDataItem.SetPrinting(true);
                // A pending new-page request restores the default new-page-per-record setting once
                // and is then cleared.
                if (newPagePending)
                {
                    currentDataItem.NewPagePerRecord = newPagePerRecordDefault;
                    this.newPagePending = false;
                }
                currentDataItem.CheckAllowed(currentDataItem.DataItemId, StringTable.Get(1812829426));

                // Print-only-if-detail items add their start marker straight to queuedItems,
                // holding it back until detail output exists. Other items flush earlier queued
                // items and queue the marker normally.
                if (currentDataItem.PrintOnlyIfDetail)
                {
                    SyncDataItemState(currentDataItem);
                    queuedItems.Add(new tStartDataItem(currentDataItem.DataItemId, currentDataItem.Parent == null ? null : currentDataItem.Parent.DataItemId, currentY,
                        this.PageNo, currentDataItem.Copies));
                }
                else
                {
                    FlushQueuedItems(currentDataItem);
                    this.QueueItem(new tStartDataItem(currentDataItem.DataItemId, currentDataItem.Parent == null ? null : currentDataItem.Parent.DataItemId, currentY,
                        this.PageNo, currentDataItem.Copies));
                }
                EmitPageBreak(currentDataItem, false, false);

                if (newPageRequested)
                {
                    newPageRequested = false;
                    BeginPage(currentDataItem, false);
                }
                

                // Forced new pages per record only start from the second record, so the first
                // record stays on the current page.
                if (currentDataItem.NewPagePerRecord && currentDataItem.ColumnCount > 0)
                    BeginPage(currentDataItem, true);
                if (currentDataItem.ColumnCount > 0)
                {
                    currentDataItem.Pdf.SwapPendingLists();
                }

                // The archive key and value are only emitted for the first data item in DataItems.
                // Results that are not strings become empty strings.
                if(ArchiveKey != null)
                {
                    if ((object)DataItems.First().Value == currentDataItem)
                    {
                        string unused;
                        string ArchiveKeyV = EvaluateExpression(ArchiveKey, out unused, null) as string ?? string.Empty;
                        string ArchiveValueV = ArchiveValue != null ? EvaluateExpression(ArchiveValue, out unused, null) as string ?? string.Empty : string.Empty;
                        this.QueueItem(new tHiddenInk(ArchiveKeyV, ArchiveValueV));
                    }
                }

                
                // Runs on the first record. When output is at the top of a page and the parent has
                // printed records, the parent's Header is repeated, and its TransHeader too unless
                // suppressTransportTotals is set. The flag only affects this one repetition.
                if (currentDataItem.ColumnCount == 0)
                {
                    if(currentY == 0d && currentDataItem.Parent != null && currentDataItem.Parent.ColumnCount > 0)
                    {
                        this.WriteSectionIfAny(currentDataItem.Parent, ReportSection.SectionType.Header, WhereEnum.Middle, true);
                        if (!this.suppressTransportTotals)
                        {
                            this.WriteSectionIfAny(currentDataItem.Parent, ReportSection.SectionType.TransHeader, WhereEnum.Middle, true);
                        }
                        this.suppressTransportTotals = false;
                    }

                    WriteSectionsOfType(currentDataItem, ReportSection.SectionType.Header, WhereEnum.First);
                }

                // Group headers are only written when some total field has already triggered a
                // group footer for this item.
                if (currentDataItem.TotalsCausers.Count > 0)
                {
                    WriteGroupHeaders(currentDataItem.DataItemId);
                }
                WriteSectionsOfType(currentDataItem, ReportSection.SectionType.Body, WhereEnum.Default);
                // The counter is incremented after the body, so ColumnCount is 0 only while the
                // first record is being handled.
                currentDataItem.ColumnCount++;

                // An item without an owner ends its group after each record.
                if (currentDataItem.Owner == null)
                {
                    EndGroup(currentDataItem, false);
                }
            }
            catch (ReportException ree)
            {
                throw ree;
            }
            catch (Exception e)
            {
                ReportError(e.Message);
            }
        }

        /// <summary>
        /// Finishes a data item that was started: it closes open groups, writes the final header,
        /// footer and trailing pages, queues the end marker and then, when this item is its
        /// parent's owner, finishes the parent. Every exception here, including ReportException,
        /// goes through ReportError.
        /// </summary>
        internal void CloseDataItem(string dataItemID)
        {
            try
            {
                DataItem currentDataItem = GetDataItem(dataItemID);
                if (currentDataItem.IsInitialized)
                {
                    // The group is only ended when some, but not all, of the total fields have
                    // triggered a footer.
                    if (currentDataItem.TotalsCausers.Count != 0
                       && currentDataItem.TotalsCausers.Count != currentDataItem.TotalFieldList.Count)
                    {
                        EndGroup(currentDataItem, false);
                    }

                    if (this.newPagePending)
                    {
                        currentDataItem.NewPagePerRecord = newPagePerRecordDefault;
                    }
                    if (currentDataItem.IsInitialized)
                    {
                        Debug.WriteDataItemEnd(dataItemID);
                    }

                    // Raises the totals event with action 0, which calls the handler twice; see
                    // RaiseTotalsEvent.
                    RaiseTotalsEvent(currentDataItem, 0);

                    if (currentDataItem.PrintOnlyIfDetail)
                    {
                        RewindToDataItem(dataItemID);
                    }
                    if (currentDataItem.IsPrinting())
                    {
                        // A print-only-if-detail item with no records produces no header or
                        // footer. Any other printing item with no records still gets its Header
                        // before the footer logic.
                        if (!currentDataItem.PrintOnlyIfDetail || currentDataItem.ColumnCount != 0)
                        {
                            if (currentDataItem.ColumnCount == 0)
                            {
                                WriteSectionsOfType(currentDataItem, ReportSection.SectionType.Header, WhereEnum.First);
                            }
                            // Outside tabular output, the group is finished with the page-closing
                            // flag when the item breaks pages per record, has a footer
                            // calculation, or is a top-level item without a linked item. Otherwise
                            // the Footer is written only when there are footer totals or output is
                            // not at the top of a page.
                            if (!Printer.IsTabularOutput()
                                && (currentDataItem.NewPagePerRecord || currentDataItem.HasFooterCalc
                                    || (currentDataItem.Parent == null && currentDataItem.LinkedDataItem == null)))
                            {
                                this.FinishGroup(currentDataItem, true);
                            }
                            else if (currentDataItem.HasFooterTotal || currentY != 0d)
                            {
                                this.WriteSectionsOfType(currentDataItem, ReportSection.SectionType.Footer, WhereEnum.Last);
                            }
                            FlushQueuedItems(currentDataItem);
                        }
                    }

                    // Appended pages are emitted with NoNewPage, so the closing break does not
                    // advance the page counter.
                    this.EmitPageBreak(currentDataItem, true, true);
                    if (currentDataItem.Copies > 0)
                    {
                        EmitTrialModeAndEnd(dataItemID);
                    }
                    // Clearing IsInitialized makes a repeated close of the same item skip all of
                    // this until StartDataItemRecord runs again.
                    currentDataItem.IsInitialized = false;
                }
                this.newPagePending = false;

                // The parent is finished with this item's printing state only when the parent's
                // Owner is this item. Its group is also closed when it breaks pages per record and
                // has no footer totals.
                if (currentDataItem.Parent != null && (object)currentDataItem.Parent.Owner == currentDataItem)
                {
                    this.FinishDataItem(currentDataItem.Parent, currentDataItem.IsPrinting());
                    if (currentDataItem.Parent.NewPagePerRecord && !currentDataItem.Parent.HasFooterTotal)
                    {
                        this.FinishGroup(currentDataItem.Parent, true);
                    }
                }
            }
            catch (Exception e)
            {
                ReportError(e.Message);
            }
        }

        internal void FlushPendingPage(string dataItemId)
        {
            if (this.newPageRequested)
            {
                try
                {
                    // The request flag is cleared before BeginPage, so a failing page start does
                    // not leave the request pending.
                    newPageRequested = false;
                    BeginPage(GetDataItem(dataItemId), false);
                }
                catch (Exception e)
                {
                    ReportError(e.Message);
                }
            }
        }
        #endregion
        #region OnLoadRdlc
        /// <summary>
        /// Implements event that uses data calculated by AlveZa.Reports. 
        /// Requirements: Must be always implemented if <see cref="Report"/> is created with constructor 
        /// that does not accept <see cref="ClientCommunicator"/> as parameter
        /// </summary>
        public event OnLoadRdlcEventHandler OnLoadRdlc
        {
            add { loadRdlcDelegate += value; }
            remove { loadRdlcDelegate -= value; }
        }
        /// <summary>
        /// Raising this without a handler is an error, because layout loading then has no other
        /// source.
        /// </summary>
        private void RaiseLoadRdlc(int reportId)
        {
            if (loadRdlcDelegate != null)
                loadRdlcDelegate(reportId);
            else
                throw new Exception("OnLoadRdlc must be implemented");
        }
        #endregion
        #region OnInit
        /// <summary>
        /// Implements event that initializes base settings like printer settings for the report. 
        /// </summary>
        public event OnInitEventHandler OnInit
        {
            add { initDelegate += value; }
            remove { initDelegate -= value; }
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0. Neither stream is closed or rewound.
        /// </summary>
        private static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// The resource is raw Deflate data. It is fully decompressed into memory and loaded as an
        /// assembly from the resulting bytes.
        /// </summary>
        private static void LoadEmbeddedAssembly(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            using (var cs = new DeflateStream(stream, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                CopyStream(cs, ms);
                ms.Position = 0;
                var bytes = ms.ToArray();

                System.Reflection.Assembly.Load(bytes);
            }
        }

        /// <summary>
        /// Sets up the report before running: it takes the report id, loads the preview layout or
        /// the next name as Definition, which runs the full layout parsing, calls the init handler,
        /// adjusts designer settings and checks the license last. Failures are logged with event id
        /// 1 and rethrown.
        /// </summary>
        public void Init()
        {
            try
            {
                ReportID = Backend.GetPageCount();
                Definition = communicator.PreviewLayout == null ? this.GetNextName() : communicator.PreviewLayout;



                // Library forms are only added by the backend when no init handler is attached.
                if (initDelegate == null && Backend is DesignerHost && (Backend as DesignerHost).NeedsLibraryForms())
                {
                    (Backend as DesignerHost).AddLibraryForms();
                }

                initDelegate?.Invoke();

                if (Backend is DesignerHost)
                {
                    DesignerHost reporting = Backend as DesignerHost;
                    // Outside emulation, the backend's setShrinkInNST is switched on when any
                    // frame on the call stack belongs to a method named "RunRdlcReport".
                    if (!reporting.isEmulation())
                    {
                        StackTrace st = new StackTrace(true);
                        StackFrame[] sf = st.GetFrames();

                        foreach (StackFrame item in sf)
                        {
                            if (item.GetMethod().Name.Equals("RunRdlcReport"))
                            {
                                reporting.InvokeMethodWithReturn<bool>("setShrinkInNST", true);
                                break;
                            }
                        }
                    }
                }
                // The colour flag takes the result of CanPreviewInline.
                Printer.IsColor = this.CanPreviewInline();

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
            // The designer is only launched when requested and the backend is a DesignerHost.
            // Otherwise it returns false without calling it.
            return ReportAlveZaOpenDesigner && Backend is DesignerHost && (Backend as DesignerHost).LaunchDesigner();
        }
        public void CheckClientAddIn()
        {
        }
        #endregion
        #region OnSelectPrinter
        /// <summary>
        /// Implements event to let system provide additional printers that can be selected in addition to client printers.
        /// </summary>
        public event OnSelectPrinterEventHandler OnSelectPrinter
        {
            add { selectPrinterDelegate += value; }
            remove { selectPrinterDelegate -= value; }
        }
        #endregion
        #region Result
        public object Result
        {
            get
            {
                return resultValue;
            }
            set
            {
                resultValue = value;
            }
        }
        #endregion
        #region Pre
        /// <summary>
        /// Runs PrepareReport. Report exceptions pass through unchanged, while other exceptions are
        /// flattened into one message, logged with event id 9 and rethrown as a new exception.
        /// </summary>
        public Boolean Pre()
        {
            try
            {
                return PrepareReport();
            }
            catch (ReportException ree)
            {
                throw ree;
            }
            catch (System.Exception ex)
            {
                // Up to two inner levels are appended: outer "A", inner "B" and innermost "C" give
                // "A", "Error in B" and "Pre: C" on separate lines. The last part is dropped when
                // C equals B.
                string message = ex.Message;
                if (ex.InnerException != null)
                {
                    message += System.Environment.NewLine + "Error in ";
                    message += ex.InnerException.Message;
                    if (ex.InnerException.InnerException != null && ex.InnerException.Message != ex.InnerException.InnerException.Message)
                    {
                        message += System.Environment.NewLine + "Pre: ";
                        message += ex.InnerException.InnerException.Message;
                    }
                }
                WriteEventLog(message, EventLogEntryType.Error, 9);
                throw new System.Exception(message);
            }
        }
        #endregion

        /// <summary>
        /// Acts only when a watermark is pending and the page is not being closed. A tWatermark is
        /// queued only when its text or image differs from the last one queued, so identical
        /// watermarks are not repeated. The pending flag is cleared even when PrintLogo returns
        /// false.
        /// </summary>
        private void FlushWatermark(bool closePage)
        {
            if (watermarkPending && !closePage)
            {
                if (PrintLogo(IsWatermarkVisible()))
                {
                    string imageText = Watermark?.textWatermark?.ToString() ?? string.Empty;
                    string imageParameter = Watermark?.imageWatermark?.ToString() ?? string.Empty;

                    if (lastWatermarkImageName != imageParameter || lastWatermarkText != imageText)
                    {
                        lastWatermarkImageName = imageParameter;
                        lastWatermarkText = imageText;
                        this.QueueItem(new tWatermark(imageText, imageParameter));
                    }
                }

                watermarkPending = false;
            }

        }

        /// <summary>
        /// Backed by the abs field, which SetWatermarkVisible and LoadWatermarkFromSetup set.
        /// </summary>
        internal bool IsWatermarkVisible()
        {
            return abs;
        }

        internal void SetWatermarkVisible(bool value)
        {
            abs = value;
        }

        public void LoadWatermarkFromSetup(string WatermarkType)
        {
            // The backend returns the image as Item1 and the visibility as Item2.
            var values = Backend.GetWaterMarkImage(WatermarkType);
            Watermark.Image.Image = values.Item1;
            SetWatermarkVisible(values.Item2);
        }

        public void LoadWatermark(int pageNo, System.IO.Stream stream)
        {
            // The rest of the stream is read over as many reads as it takes. The stream must be
            // seekable, because its Length is read.
            byte[] bytes = new BinaryReader(stream).ReadBytes((int)(stream.Length - stream.Position));
            // On a Windows client with an open page writer, the page watermark is written at once.
            // Otherwise it is kept per page number, and a later call for the same page replaces
            // the earlier one.
            if (pageWriter != null && IsWindowsClient)
            {
                pageWriter.WriteItem(new tPageWatermark(pageNo, (ImageBytes)FileSignatures.FromByteArray(bytes)));
            }
            else
            {
                if (pageWatermarks == null)
                    pageWatermarks = new Dictionary<int, ImageBytes>();

                pageWatermarks[pageNo] = (ImageBytes)FileSignatures.FromByteArray(bytes);
            }
        }

        /// <summary>
        /// On the direct-write path, a non-ImageBytes image is passed on as null. On the stored
        /// path it is ignored, although the dictionary is still created.
        /// </summary>
        public void AddWatermark(int pageNo, object image)
        {
            if (pageWriter != null && IsWindowsClient)
            {
                pageWriter.WriteItem(new tPageWatermark(pageNo, image as ImageBytes));
            }
            else
            {
                if (pageWatermarks == null)
                    pageWatermarks=new Dictionary<int, ImageBytes>();

                if (image is ImageBytes)
                    pageWatermarks[pageNo] = image as ImageBytes;
            }
        }
    }

}

/*
 * Partial class Report: turns an encoded report definition into layout and printer state, and
 * handles the callbacks a host makes while the report runs. Setting Definition decodes the XML and
 * replaces each component placeholder with the body from its referenced report, which
 * LoadReportXml loads once per report name. It merges dataset fields, re-encodes the result, and
 * then parses it into a ReportLayout that sets margins, paper, sections and the pre-report script,
 * with PrintBand splitting spanning controls over numbered total-line bands. During a run the host
 * calls BeginDataItem, PrintDataItemRecord, WriteGroupTotal, EndGroupFooter and FinishDataItem,
 * which share currentDataItem, isRunning, isTotalsPending and per-item flags such as isValidated
 * and Sequence. Progress and errors go to messageHandler with the codes "O", "P", "C" and "E".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Text;
using System.IO;
using AlveZa;
using AlveZa.ClientHelpers;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Adds copies of one control to every numbered total-line band its rows span. Top2 is the
        /// starting row and Left2 the ending row. Example: Top2=3, Left2=5 puts the upper part in
        /// band 3, a full-height slice in band 4 and the lower part in band 5, then returns. If
        /// Top2 equals Left2, the whole control with all its borders goes into that one band.
        /// </summary>
        private void PrintBand(ControlBounds bounds)
        {
            AttributeBag attributes;
            string borders;
            // Declared outside both loops, so once the start row is seen it stays set across later
            // bands and later data items. Every numbered band after that counts as a middle band
            // until the end row is met.
            bool isStarted = false;
            int row;
            string firstBorders, lastBorders, middleBorders;
            // Key of the control property that holds the border list later narrowed with
            // IntersectCsv for each part of the span.
            string bordersKey = StringDecryptor.Get(1314556330);
            foreach (DataItem dataItem in dataItems.Values)
            {
                foreach (DataBand band in dataItem.TotalLines)
                {
                    // Only bands whose Filter2 is present and parses as an integer take part;
                    // bands with text that is not a number are skipped.
                    if (band.Filter2 != null && int.TryParse(band.Filter2, out row))
                    {
                        borders = bounds.Control.Properties[bordersKey].Replace(StringDecryptor.Get(1314555825), string.Empty);
                        // A new AttributeBag is built for every matching band, so each added copy
                        // carries its own border value without touching the control's properties.
                        attributes = new AttributeBag((Dictionary<string, string>)bounds.Control.Properties);
                        attributes[StringDecryptor.Get(1314556060)] = Utils.GetMessageStr("LandscapeYes");
                        if (row == bounds.Top2)
                        {
                            isStarted = true;
                            // Single-row span: height is End2.Y - Start.Y, all borders are kept,
                            // and the return stops any further copies of this control.
                            if (row == bounds.Left2)
                            {
                                attributes[bordersKey] = borders;
                                AddToBand(dataItem.DataItemId, band.Name4, new ControlInfo(Printer, bounds.Control.GetId(), StringDecryptor.Get(1314557554), bounds.Start.X, bounds.Start.Y, bounds.End2.X - bounds.Start.X, bounds.End2.Y - bounds.Start.Y, attributes, false), true);
                                return;
                            }
                            // IntersectCsv keeps only the borders that also appear in the given
                            // list; null means none remain. The start band is then skipped, but
                            // isStarted is already true, so middle bands are still added.
                            firstBorders = IntersectCsv(borders, StringDecryptor.Get(1314571386));
                            if (firstBorders != null)
                            {
                                attributes[bordersKey] = firstBorders;
                                // Runs from the control's top to the band's bottom. Example:
                                // Start.Y=10 and Height3=40 give a height of 30.
                                AddToBand(dataItem.DataItemId, band.Name4, new ControlInfo(Printer, bounds.Control.GetId(), StringDecryptor.Get(1314557554), bounds.Start.X, bounds.Start.Y, bounds.End2.X - bounds.Start.X, band.Height3 - bounds.Start.Y, attributes, false), true);
                            }
                        }
                        else
                        {
                            // End row reached without the start row on this band.
                            if (row == bounds.Left2)
                            {
                                lastBorders = IntersectCsv(borders, StringDecryptor.Get(1314571367));
                                if (lastBorders == null)
                                {
                                    // With no borders left for the last part nothing is added. The
                                    // loop keeps scanning, so a later band with the same row
                                    // number can still match.
                                    continue;
                                }
                                attributes[bordersKey] = lastBorders;
                                // Starts at the band's top (y 0) and reaches down to the control's
                                // bottom edge End2.Y.
                                AddToBand(dataItem.DataItemId, band.Name4, new ControlInfo(Printer, bounds.Control.GetId(), StringDecryptor.Get(1314557554), bounds.Start.X, 0f, bounds.End2.X - bounds.Start.X, bounds.End2.Y, attributes, false), true);
                                return;
                            }
                            // Bands between start and end rows are filled only after the start row
                            // has been seen.
                            if (isStarted)
                            {
                                middleBorders = IntersectCsv(borders, StringDecryptor.Get(1314571343));
                                if (middleBorders != null)
                                {
                                    attributes[bordersKey] = middleBorders;
                                    // A middle slice covers the whole band, from y 0 to Height3.
                                    AddToBand(dataItem.DataItemId, band.Name4, new ControlInfo(Printer, bounds.Control.GetId(), StringDecryptor.Get(1314557554), bounds.Start.X, 0f, bounds.End2.X - bounds.Start.X, band.Height3, attributes, false), true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds once and caches a ControlInfo covering the printable area, shifted out of the
        /// margins. Example: LeftMargin 50 and OffsetX 10 give x = -40, and the width is PrintWidth
        /// minus twice OffsetX. It returns null while headerParams is null; once built, later
        /// changes to headerParams are not picked up.
        /// </summary>
        private ControlInfo BuildHeaderPlacement()
        {
            if (headerMargins == null && headerParams != null)
            {
                headerMargins = new ControlInfo(Printer, StringDecryptor.Get(1314557495), StringDecryptor.Get(1314557495), -Printer.LeftMargin + Printer.GetOffsetX(), -Printer.TopMargin + Printer.GetOffsetY(), Printer.GetPrintWidth() - 2f * Printer.GetOffsetX(), Printer.GetPrintHeight() - 2f * Printer.GetOffsetY(), headerParams, false);
            }
            return headerMargins;
        }

        /// <summary>
        /// Same lazy, cached placement as BuildHeaderPlacement, driven by footerParams and stored
        /// in footerMargins.
        /// </summary>
        private ControlInfo BuildFooterPlacement()
        {
            if (footerMargins == null && footerParams != null)
            {
                footerMargins = new ControlInfo(Printer, StringDecryptor.Get(1314557515), StringDecryptor.Get(1314557515), -Printer.LeftMargin + Printer.GetOffsetX(), -Printer.TopMargin + Printer.GetOffsetY(), Printer.GetPrintWidth() - 2f * Printer.GetOffsetX(), Printer.GetPrintHeight() - 2f * Printer.GetOffsetY(), footerParams, false);
            }
            return footerMargins;
        }

        /// <summary>
        /// Public interface to watermark properties
        /// </summary>
        public WatermarkProperties Watermark
        {
            // Reading this property has a side effect: it switches the watermark on even when the
            // caller only inspects it. The properties object is created on first access and reused
            // after that.
            get
            {
                isWatermarkEnabled = true;
                return watermark ?? (watermark = new WatermarkProperties());
            }
        }

        /// <summary>
        /// Returns null only when tryDoSilent is set and the report either has no content or is not
        /// a AlveZa report; every other failure throws. A name containing both '&lt;' and '&gt;'
        /// gets the BaseComponentValueEmpty message rather than RdlRdcDefinitionMissing.
        /// </summary>
        private XmlDocument LoadReportXml(string reportName, string errorMessagePath, bool tryDoSilent)
        {
            // Null here means the named report has no content, which leads either to the silent
            // null or to one of the exceptions below.
            var rdlRdcReport = Bridge.GetReportContent(reportName);
            if (rdlRdcReport == null)
            {
                if (tryDoSilent)
                {
                    return null;
                }
                else
                {
                    if (reportName.Contains("<") && reportName.Contains(">"))
                    {
                        throw new Exception(string.Format(Utils.GetMessageStr("BaseComponentValueEmpty"), reportName, errorMessagePath));
                    }
                    throw new Exception(string.Format(Utils.GetMessageStr("RdlRdcDefinitionMissing"), reportName, errorMessagePath));
                }
            }

            // Wraps the raw content so it can tell whether it carries an AlveZa definition.
            AlveZa.ClientHelpers.RdlReport rdlReport = new AlveZa.ClientHelpers.RdlReport(rdlRdcReport);

            XmlDocument componentReportXmlDocument;
            if (rdlReport.IsAlveZaReport)
            {
                // The embedded Base64 definition is decoded straight into an XmlDocument.
                componentReportXmlDocument = EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(rdlReport.Definition.Base64Value);
            }
            else
            {
                if (tryDoSilent)
                {
                    return null;
                }
                else
                {
                    throw new Exception(string.Format(Utils.GetMessageStr("RdlRdcDefinitionWithNoRdlRdcData"), reportName, errorMessagePath));
                }
            }
            // The version comes from the first child node's "version" attribute. When it is
            // missing or empty, the migration below is skipped; a malformed value makes the
            // Version constructor throw.
            var versionString = componentReportXmlDocument.ChildNodes[0].Attributes["version"]?.Value;
            if (!string.IsNullOrEmpty(versionString))
            {
                if (new Version(versionString) < new Version("2.2.0.0"))
                {
                    foreach (XmlNode property in componentReportXmlDocument.SelectNodes("//Body/Properties/Property"))
                    {
                        property.Attributes["name"].Value = "Component";
                    }
                }
            }
            return componentReportXmlDocument;
        }

        /// <summary>
        /// Recursively removes the isComponent attribute from every node in the list and all their
        /// descendants. The null check covers nodes such as text, which have no attribute
        /// collection.
        /// </summary>
        private void RemoveMarkerAttributes(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes != null && node.Attributes.GetNamedItem("isComponent") != null)
                    node.Attributes.RemoveNamedItem("isComponent");

                if (node.HasChildNodes)
                    RemoveMarkerAttributes(node.ChildNodes);
            }
        }

        /// <summary>
        /// Definition property. This property holds a Base 64 representation of the rdlrdc report
        /// It both decodes the definition, loads the component reports it refers to and parses the rdlrdc
        /// </summary>
        public string Definition
        {
            get
            {
                // Only the empty string triggers loading the default content through the setter;
                // the getter then returns whatever that setter stored.
                if (definitionText == string.Empty)
                {
                    Definition = Bridge.GetDefaultContent();
                }
                return definitionText;
            }
            set
            {
                try
                {
                    // A null value is ignored, and the current definition and parsed state stay as
                    // they were.
                    if (value != null)
                    {
                        // When a definition was already loaded, its data items and display name
                        // are dropped so the new one starts fresh. On the first set they are kept.
                        if (definitionText != string.Empty)
                        {
                            dataItems.Clear();
                            displayName = null;
                        }
                        // The raw value is stored first. If any component placeholders are
                        // expanded below, it is overwritten with the re-encoded, expanded
                        // document.
                        definitionText = value;

                        ReportLayout rdlrdcBuilder;

                        //Parse RdlRdc
                        XmlDocument reportXmlDocument = EncodedReportDefinition.DecodeReportDefinitionToXMLDocument(definitionText);
                        string[] splittedComponentReportNameArray;
                        XmlNode reportDataSetComponent;
                        Dictionary<string, XmlDocument> componentReports = new Dictionary<string, XmlDocument>();

                        XmlDocument tryReportParsing;
                        // Parse Report Definition: Parse Report Components (also add their datasetcomponents to the report if needed)

                        if (Bridge != null)
                        {
                            // Placeholder elements. Each must carry isComponent in the form
                            // "ReportName,ComponentName" and its own Name attribute, both of which
                            // are restored after expansion.
                            XmlNodeList reportComponentXmlNodeList = reportXmlDocument.SelectNodes("//Body/Component/Report");
                            if (reportComponentXmlNodeList.Count > 0)
                            {
                                foreach (XmlNode reportComponent in reportComponentXmlNodeList)
                                {
                                    XmlNode componentReportNameAttribute = reportComponent.Attributes.GetNamedItem("isComponent");
                                    XmlNode componentNameAttribute = reportComponent.Attributes.GetNamedItem("Name");

                                    // Find the component report (isComponent)
                                    // should be in format:   ReportName,ComponentName
                                    splittedComponentReportNameArray = componentReportNameAttribute.Value.Split(',');

                                    // validate name
                                    if (splittedComponentReportNameArray.Length != 2)
                                    {
                                        throw new Exception(string.Format(Utils.GetMessageStr("ComponentReportValueNotValid"), componentReportNameAttribute));
                                    }

                                    XmlDocument componentReportXmlDocument;
                                    // componentReports caches each referenced report by name, so a
                                    // report used by several components is loaded, and its dataset
                                    // merged, only once.
                                    if (!componentReports.TryGetValue(splittedComponentReportNameArray[0], out componentReportXmlDocument))
                                    {
                                        // get and cache report reference
                                        componentReportXmlDocument = LoadReportXml(splittedComponentReportNameArray[0], "on the Report Level behind Component of ReportRef " + splittedComponentReportNameArray[1], OpenDesigner);
                                        if(componentReportXmlDocument == null)
                                        {
                                            // A null result is not cached, so a later placeholder
                                            // naming the same report tries to load it again.
                                            continue;
                                        }
                                        componentReports.Add(splittedComponentReportNameArray[0], componentReportXmlDocument);
                                        // get dataset
                                        XmlNode componentReportDataSetMain = componentReportXmlDocument.SelectSingleNode("//DataSets/DataSet");
                                        // add DataSet from the Component Report
                                        if (componentReportDataSetMain != null)
                                        {
                                            // get the report datasets  
                                            reportDataSetComponent = reportXmlDocument.ChildNodes[0].SelectSingleNode("//DataSets/DataSet");

                                            if (reportDataSetComponent != null)
                                            {
                                                // A clone of the host's dataset is kept and the
                                                // original removed, so the component's dataset takes
                                                // its place; host fields it lacks are then added
                                                // back.
                                                XmlNode reportDataSetComponentCopy = reportDataSetComponent.Clone();
                                                reportXmlDocument.ChildNodes[0].RemoveChild(reportDataSetComponent);
                                                reportDataSetComponent = reportDataSetComponentCopy;
                                            }

                                            // ImportNode makes a deep copy that belongs to the
                                            // host document; only such a node can be appended
                                            // there.
                                            XmlNode importedComponentReportDataSetMain = reportXmlDocument.ImportNode(componentReportDataSetMain, true);

                                            reportXmlDocument.ChildNodes[0].AppendChild(importedComponentReportDataSetMain);

                                            if (reportDataSetComponent != null)
                                            {
                                                // Go through all that are in the original dataset
                                                var reportDataSet = reportXmlDocument.ChildNodes[0].SelectSingleNode("//DataSets/DataSet");
                                                // Walks the fields of the host's original dataset,
                                                // saved in the clone.
                                                foreach (XmlNode field in reportDataSetComponent)
                                                {
                                                    string fieldName = field.Attributes["Name"].Value;
                                                    //  If not added by the imported component report then add it to the imported component report Dataset
                                                    if (!componentReportDataSetMain.InnerXml.Contains($"Name=\"{fieldName}\""))
                                                    {
                                                        // The new element is named from the current child
                                                        // count. Example: with 4 children it becomes
                                                        // "Field5", then every attribute of the host field
                                                        // is cloned onto it.
                                                        XmlNode newFieldInDataSet = reportXmlDocument.CreateNode(XmlNodeType.Element, $"Field{(reportDataSet.ChildNodes.Count + 1).ToString()}", string.Empty);
                                                        // Transfer all attributes in the original field element to the imported element
                                                        foreach (XmlAttribute attribute in field.Attributes)
                                                        {
                                                            newFieldInDataSet.Attributes.Append((XmlAttribute)attribute.Clone());
                                                        }

                                                        // Insert new field into the imported component report dataset
                                                        reportDataSet.AppendChild(newFieldInDataSet);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // get body
                                    XmlNode componentReportBody = componentReportXmlDocument.SelectSingleNode($"//Component/Report[@name=\"{splittedComponentReportNameArray[1]}\"]");

                                    if (componentReportBody != null)
                                    {
                                        // replace the internal component definition with the one from the found component report
                                        reportComponent.InnerXml = componentReportBody.InnerXml;

                                        // Remove all old attributes like isComponent and keep the new attributes
                                        reportComponent.Attributes.RemoveAll();

                                        // Iterate through all the attributes in the componentReport
                                        foreach (XmlNode attribute in componentReportBody.Attributes)
                                        {
                                            // Exclude these attributes so they are overwritten later with the correct ones
                                            if (attribute.Name != "name")
                                            {
                                                if (attribute.Name != "isComponent")
                                                {
                                                    if (attribute.Name != "DataSetName")
                                                    {
                                                        reportComponent.Attributes.SetNamedItem(reportXmlDocument.ImportNode(attribute, true));
                                                    }
                                                }
                                            }
                                        }

                                        // Removed isComponent in sub objects of the reportComponent
                                        if (reportComponent.HasChildNodes)
                                        {
                                            // Nested elements copied from the component body lose
                                            // their own isComponent markers, so only this
                                            // placeholder keeps one.
                                            RemoveMarkerAttributes(reportComponent.ChildNodes);
                                        }

                                        // Update back old attributes
                                        reportComponent.Attributes.SetNamedItem(componentNameAttribute);
                                        reportComponent.Attributes.SetNamedItem(componentReportNameAttribute);

                                        // Recalculate the hash of the component body
                                        if (GetAttributeValue(reportComponent, "Hash") != null)
                                        {
                                            foreach (XmlNode node in reportComponent.ChildNodes)
                                            {
                                                if (node.Name == "Body")
                                                {
                                                    var attributeHashBody = Utils.CalculateSha1Hash(node.OuterXml + Utils.GetMessageStr("CompatibilityHashAddon"));
                                                    reportComponent.Attributes["Hash"].Value = attributeHashBody;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // In designer mode a component that cannot be found leaves
                                        // the placeholder untouched instead of failing.
                                        if (!OpenDesigner)
                                        {
                                            throw new Exception(string.Format(Utils.GetMessageStr("ComponentDefinitionMissing"), splittedComponentReportNameArray[1], componentNameAttribute.Value, splittedComponentReportNameArray[0]));
                                        }
                                    }
                                }

                                // Set Updated DataSet and Component reports into the reportXmlDocument
                                using (StringWriter reportWriter = new StringWriter())
                                {
                                    using (XmlWriter reportWriterXmlWriter = XmlWriter.Create(reportWriter))
                                    {
                                        reportXmlDocument.WriteTo(reportWriterXmlWriter);
                                        // Flushing before reading the StringWriter makes sure
                                        // buffered XML is included in the string.
                                        reportWriterXmlWriter.Flush();

                                        string definition = reportWriter.GetStringBuilder().ToString();
                                        definitionText = EncodedReportDefinition.Encode(definition).Base64Value;
                                    }
                                }

                            }
                        }

                        //Parse RdlRdc into a ReportLayout
                        rdlrdcBuilder = new ReportLayout();

                        try
                        {
                            // ParseReportRoot fills the builder from the decoded document, then
                            // every layout bound is split over the total-line bands by PrintBand.
                            ParseReportRoot(rdlrdcBuilder, reportXmlDocument.ChildNodes);

                            foreach (ControlBounds controlBounds in rdlrdcBuilder.Layouts)
                            {
                                PrintBand(controlBounds);
                            }

                            pageParams = rdlrdcBuilder.DefaultStyle;
                            bottomBox = rdlrdcBuilder.CurrentStyle;
                            forceSinglePage = rdlrdcBuilder.IsEnabled;
                        }
                        catch (System.Exception e)
                        {
                            // Any failure while parsing or splitting is rethrown with the
                            // InvalidLayoutRdlc message, carrying only the inner exception's
                            // message text.
                            throw new Exception(string.Format(Utils.GetMessageStr("InvalidLayoutRdlc"), e.Message));
                        }
                        // Landscape is on only when the layout's value equals the LandscapeYes
                        // message text, the same text PrintBand writes into each copied control.
                        Printer.isLandscape = rdlrdcBuilder.Landscape == Utils.GetMessageStr("LandscapeYes");

                        // The default paper size is replaced only when the layout names a paper
                        // kind; width and height are cast to int.
                        if (rdlrdcBuilder.PaperKind != null)
                        {
                            Printer.defaultPaperSize = AlveZaPrinterSettings.CreatePaperSize(rdlrdcBuilder.PaperKind, (int)(rdlrdcBuilder.PageWidth), (int)(rdlrdcBuilder.PageHeight));
                        }
                        //Set the pre report script
                        if (rdlrdcBuilder.OnPreReportMasterScript != null && Bridge != null)
                        {
                            // The master report is looked up in the same cache as the components.
                            // Its onPreReportScriptID attribute, or an empty string when absent,
                            // is placed in front of this report's own script. If the master cannot
                            // be loaded in designer mode, null is cached and only this report's own
                            // script is used.
                            if (!componentReports.TryGetValue(rdlrdcBuilder.OnPreReportMasterScript, out tryReportParsing))
                            {
                                // get and cache report reference
                                tryReportParsing = LoadReportXml(rdlrdcBuilder.OnPreReportMasterScript, Utils.GetMessageStr("ReportSource"), OpenDesigner);
                                componentReports.Add(rdlrdcBuilder.OnPreReportMasterScript, tryReportParsing);
                            }
                            if (tryReportParsing != null)
                            {
                                XmlNode reportBody = tryReportParsing.ChildNodes[0];
                                preReportScript = reportBody.Attributes["onPreReportScriptID"]?.Value + rdlrdcBuilder.OnPreReportScript;
                            }
                            else
                                preReportScript = rdlrdcBuilder.OnPreReportScript;
                        }
                        else
                        {
                            preReportScript = rdlrdcBuilder.OnPreReportScript;
                        }
                        Printer.topMarginInch = rdlrdcBuilder.TopMargin;
                        Printer.bottomMarginInch = rdlrdcBuilder.BottomMargin;
                        Printer.leftMarginInch = rdlrdcBuilder.LeftMargin;
                        Printer.rightMarginValue = rdlrdcBuilder.RightMargin;

                        // Sections take the parsed layout's entries for this definition.
                        Sections = rdlrdcBuilder.Entries;

                        // Logs the final, possibly expanded definition text, with the display name
                        // as it stood before this definition's name is applied.
                        Debug.WriteReportStart(definitionText, displayName, GetHeight(), Printer);
                        if (rdlrdcBuilder.DisplayName != null)
                        {
                            // && binds before ||, so this reads (clientCommunicator != null &&
                            // PreviewMode) || displayName == null. The layout's name replaces an
                            // existing one only in preview with a communicator present; otherwise
                            // it fills an empty name.
                            if (clientCommunicator != null && PreviewMode || displayName == null)
                                displayName = rdlrdcBuilder.DisplayName;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure in the setter is logged with event id 4 and rethrown
                    // unchanged.
                    WriteEventLog(e.Message, EventLogEntryType.Error, 4);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the layout - current the report layout (rdlc) as string.
        /// </summary>
        private string GetRdlcContent()
        {
            // Returns the last raw text given to SetRdlcContent, not the decoded or expanded
            // definition.
            return pageFooterText;

        }

        /// <summary>
        /// Stores the raw text, then sets Definition from the client's preview layout when one
        /// exists, or else from the content the bridge extracts from the text. clientCommunicator
        /// must be non-null here.
        /// </summary>
        private void SetRdlcContent(string value)
        {
            pageFooterText = value;
            if (clientCommunicator.PreviewLayout == null)
                Definition = Bridge.ExtractInnerContent(pageFooterText);
            else
                Definition = clientCommunicator.PreviewLayout;

        }

        /// <summary>
        /// Loads an rdlc file from input stream.
        /// </summary>
        /// <param name="inStream">the stream containing the rdlc representation</param>
        public void LoadRdlc(Stream inStream)
        {
            try
            {
                // The stream must be seekable because it is rewound to the start. It is read whole
                // as UTF-8, and disposing the StreamReader also closes the stream.
                inStream.Position = 0;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(inStream, System.Text.Encoding.UTF8))
                {
                    String value = reader.ReadToEnd();
                    SetRdlcContent(value);
                }
            }
            catch (System.Exception e)
            {
                // Any read or definition failure is rethrown with the ReadLayoutFile text as a
                // prefix to the original message. Unlike the parameterless overload, this overload
                // writes no event log entry of its own.
                throw new System.Exception(String.Format(Utils.GetMessageStr("ReadLayoutFile") + e.Message));
            }
        }

        /// <summary>
        /// Loads the rdlc layout provided by the report.
        /// </summary>
        public void LoadRdlc()
        {
            try
            {
                // The inner catch adds the ReadLayoutFile prefix; the outer catch logs that
                // wrapped message with event id 3 and rethrows it.
                try
                {
                    string value = Bridge.GetStringProperty();
                    SetRdlcContent(value);
                }
                catch (System.Exception e)
                {
                    throw new System.Exception(String.Format(Utils.GetMessageStr("ReadLayoutFile") + e.Message));
                }
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 3);
                throw;
            }
        }

        /// <summary>
        /// Event accessors keep handlers in private delegate fields. The firing methods below test
        /// those fields for null before calling them.
        /// </summary>
        public event OnTotalsEventHandler OnTotals
        {
            add { totalsHandler += value; }
            remove { totalsHandler -= value; }
        }

        public event OnMessageEventHandler OnMessage
        {
            add { messageHandler += value; }
            remove { messageHandler -= value; }
        }

        /// <summary>
        /// Returns true if the Report is being run from an OnRun method.
        /// </summary>
        private bool IsCallerOnStack()
        {
            // Walks every frame of the current call stack and returns true as soon as any method
            // is named exactly "OnRun", whatever type declares it.
            StackTrace calcStackTrace = new StackTrace();
            StackFrame[] calcFrames = calcStackTrace.GetFrames();
            foreach (StackFrame calcFrame in calcFrames)
            {
                if (calcFrame.GetMethod().Name == "OnRun") { return true; }
            }
            return false;
        }

        /// <summary>
        /// Checks if messages/dialogs to the NAV end-user are possible.
        /// </summary>
        private bool CanShowMessages()
        {
            // Messages need all four: the bridge asks for print status, the printer's dialogs are
            // not suppressed, no data export is active, and a handler is registered.
            return Bridge.ShouldShowPrintStatus() && !Printer.suppressDialog && !CanExportData() && messageHandler != null;
        }

        /// <summary>
        /// Shows the progress of the report in the open message window.
        /// </summary>
        private void ShowPageMessage(int anId)
        {
            // The page-progress caption comes from LocaleHelper, and currentPageNo is passed as
            // the format argument.
            ShowMessage(string.Format(LocaleHelper.GetText(CaptionKeys.PageProgress(), FallbackSize, GetHeight()), currentPageNo.ToString()));
        }

        private void ShowMessage(string aString)
        {
            // Progress is sent only after OpenMessage has opened a window, and never while an
            // OnRun method is on the call stack.
            if (CanShowMessages() && MessageOpen && !IsCallerOnStack())
            {
                messageHandler("P", aString, 1);
            }
        }

        private void OpenMessage()
        {
            if (CanShowMessages() && !MessageOpen)
            {
                // Opens the window once; MessageOpen makes any later call a no-op until
                // CloseMessage clears it.
                messageHandler("O", "You are not allowed to see this Information", 0);
                MessageOpen = true;
            }
        }

        /// <summary>
        /// Closes the message window if it is open
        /// </summary>
        private void CloseMessage()
        {
            if (CanShowMessages() && messageHandler != null && MessageOpen)
            {
                // The flag is cleared before the handler runs, so the window counts as closed even
                // if the handler throws.
                MessageOpen = false;
                messageHandler("C", "", 0);
            }
        }

        /// <summary>
        /// Sends a error message to the user
        /// </summary>
        /// <param name="aString"></param>
        private void ReportError(string aString)
        {
            // When messages cannot be shown, the text is thrown as an exception instead. The catch
            // blocks in the data item callbacks therefore still end the run during silent runs.
            if (CanShowMessages())
            {
                messageHandler("E", aString, 0);
            }
            else
            {
                Exception outException = new Exception(aString);
                throw outException;
            }
        }

        /// <summary>
        /// Field 0 asks for records first and then saves with field 0. Any other number, including
        /// the -1 used after a group footer, only sends SaveRecords with that number.
        /// </summary>
        private void FireTotals(DataItem aDataItem, int aFieldNo)
        {
            if (totalsHandler != null)
            {
                if (aFieldNo == 0)
                    totalsHandler(aDataItem.DataItemId, "GetRecords", 0);
                totalsHandler(aDataItem.DataItemId, "SaveRecords", aFieldNo);
            }
        }

        /// <summary>
        /// While the data item is validated, meaning it is between BeginDataItem and
        /// FinishDataItem, the group footer is printed at once. Before that, the field is only
        /// registered as a total column, unless the item's totals are already initialised.
        /// </summary>
        public void WriteGroupTotal(string DataItemId, int GroupTotalFieldNo)
        {
            try
            {
                DataItem dataItem = GetDataItem(DataItemId);
                if (dataItem.isValidated)
                {
                    Debug.WriteGroupTotal2(DataItemId, GroupTotalFieldNo);
                    // Inserted at the front, so the most recent group total field is always first
                    // in the list.
                    dataItem.TotalsCausedByIds.Insert(0, GroupTotalFieldNo);
                    currentGroup = GroupTotalFieldNo;
                    // currentGroup and dataOverride hold the group field and its text while the
                    // footer bands print; currentGroup is reset to 0 afterwards.
                    dataOverride = Bridge.GetFieldText(DataItemId, GroupTotalFieldNo);
                    FireTotals(dataItem, GroupTotalFieldNo);
                    PrintBands(dataItem, DataBand.BandArea.GroupFooter, WhereEnum.Default);
                    FireTotals(dataItem, -1);
                    currentGroup = 0;
                }
                else if (!dataItem.TotalsSuppressed)
                {
                    dataItem.AddTotalColumn(GroupTotalFieldNo);
                }
            }
            catch (System.Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 2);
                throw;
            }
        }

        //prints the pdf pages attached before or after a data item
        private void PrintPdfPages(DataItem aDataItem, bool aAppended, bool aIsFooter)
        {
            int i;
            // Each pair adds Value pages of reference Key. Example: (7, 3) adds tPdfRef(7,0),
            // (7,1) and (7,2) and raises PageNo by 3. A null list adds nothing, not even the page
            // break.
            List<KeyValuePair<int, int>> pPages = aAppended ? aDataItem.appendedIndexes : aDataItem.prependedIndexes;
            if (pPages != null)
            {
                // The open group is ended and a new page started, so the PDF pages never share a
                // page with earlier output.
                EndGroup(aDataItem, false);
                AddElement(new tNewPage(aDataItem.DataItemId, copyCount, Printer.Landscape, false));

                foreach (var kvp in pPages)
                {
                    for (i=0; i< kvp.Value; i++)
                    {
                        AddElement(new tPdfRef(kvp.Key, i));
                        PageNo++;
                    }
                }

                //Put a new page with pdfs on it in case we need to continue writing on the next page.
                if (aIsFooter)
                {
                    // Only the footer call adds a trailing page, so anything printed after the
                    // data item lands on a fresh page.
                    AddElement(new tNewPage(aDataItem.DataItemId, copyCount, Printer.Landscape, true));
                }

            }
        }

        private void EndDataItem(String dataItemId)
        {
            // Before each end marker, a trial-mode element with serial number, customer and day
            // range is added whenever trial, demo or developer licensing applies.
            if (TrialMode || IsDemoMode() || IsDevModeLicense())
            {
                AddElement(new tTrialMode(TrialMode, IsDemoMode(), GetSerialNumber(), IsDevModeLicense(), GetCustomerName(), GetStartDay(), GetEndDay()));
            }
            AddElement(new tEndDataItem(dataItemId));
        }

        /// <summary>
        /// Signals that we are starting to process a DataItem
        /// </summary>
        /// <param name="aString"></param>
        internal void BeginDataItem(String aString)
        {
            try
            {
                // A readiness failure here, like any other error in this method, goes through
                // ReportError.
                ThrowIfNotReady(StringDecryptor.Get(1314570353));
                Debug.WriteDataItemStart(aString);

                var dataItem = GetDataItem(aString);

                currentDataItem = dataItem;

                // These per-run flags are reset on every BeginDataItem, so Sequence counts records
                // only within the current pass.
                dataItem.IsPrinted = false;
                dataItem.SetPrinting(false);
                dataItem.HasActiveChild = false;
                dataItem.Sequence = 0;

                // Keep track if we have already initialized this DataItem.
                if (!dataItem.TotalsSuppressed)
                {
                    // Runs only on the first begin that finds TotalsSuppressed false. While that
                    // is the case and isValidated is false, WriteGroupTotal calls register total
                    // columns instead of printing.
                    DataItem2 dataItemSource = Bridge.GetDataItem2(aString);
                    dataItem.fieldIds = dataItemSource.ResolveFieldNos(dataItem.keyNames);
                    dataItemSource.WriteAllGroupTotals(dataItem.fieldIds);

                    if (totalsHandler != null)
                    {
                        dataItem.InitializeTotals();
                    }

                    dataItem.TotalsSuppressed = true;

                }

                // Marks the item as begun; WriteGroupTotal prints footers and FinishDataItem acts
                // only while this is true.
                dataItem.isValidated = true;
                dataItem.sortFieldIds = null;
                dataItem.ResetTotals();
                totalsHandler?.Invoke(dataItem.DataItemId, "SaveRecords", 0);
                dataItem.ClearRowBuffers();
                // The filter expression is evaluated and its result stored back into the data item
                // through the ref parameter.
                EvaluateDataItemExpression(StringDecryptor.Get(1314570339), ref dataItem.filterExpression, dataItem.DataItemId);

                // A page break left pending from earlier is applied now: a new page on the parent
                // when there is one, otherwise the page is finished on this item.
                if (isTotalsPending)
                {
                    if (dataItem.Parent != null)
                        StartNewPage(dataItem.Parent, false);
                    else
                        FinishPage(dataItem, false);
                    isTotalsPending = false;
                }


            }
            catch (System.Exception e)
            {
                ReportError(e.Message);
            }
        }

        /// <summary>
        /// Signals that a record of the data item is printed
        /// </summary>
        /// <param name="aString"></param>
        internal void PrintDataItemRecord(String aString)
        {
            try
            {
                Debug.WriteDataItemValue(aString, GetWidth());
                var dataItem = GetDataItem(aString);
                if (dataItem.ColumnBuffers != null)
                {
                    // Every buffered column receives this record's value, and its caption may be
                    // updated through the ref argument.
                    foreach (DataColumn column in dataItem.ColumnBuffers)
                    {
                        column.AddValue(GetColumnValue(aString, StringDecryptor.Get(1314586200), column.Name3, ref column.Caption2, column.ValueType));
                    }
                }
                // When a record arrives while the item is printing with copies, the previous
                // record's group is closed and an end marker written, so each record becomes its
                // own copy unit. Otherwise, from the second record on, the previous record's
                // appended PDF pages are emitted.
                if (dataItem.GetIsPrinting() && dataItem.Copies > 0)
                {
                    EndGroup(dataItem, false);
                    EndDataItem(aString);
                }
                else if (dataItem.Sequence > 0)
                {
                    PrintPdfPages(dataItem, true, false);
                }
                dataItem.SetPrinting(true);
                // isRunning is consumed by the first record that sees it: that item's
                // NewPagePerRecord is set to isDesignMode and the flag is cleared.
                if (isRunning)
                {
                    dataItem.NewPagePerRecord = isDesignMode;
                    isRunning = false;
                }
                dataItem.CheckActive(dataItem.DataItemId, StringDecryptor.Get(1314570319));

                // Print-only-if-detail output is held back and its start marker added straight to
                // elements. Other items flush held output and go through AddElement.
                if (dataItem.PrintOnlyIfDetail)
                {
                    HoldPendingOutput(dataItem);
                    elements.Add(new tStartDataItem(dataItem.DataItemId, dataItem.Parent == null ? null : dataItem.Parent.DataItemId, currentRowY, PageNo, dataItem.Copies));
                }
                else
                {
                    FlushPendingOutput(dataItem);
                    AddElement(new tStartDataItem(dataItem.DataItemId, dataItem.Parent == null ? null : dataItem.Parent.DataItemId, currentRowY, PageNo, dataItem.Copies));
                }
                PrintPdfPages(dataItem, false, false);
                if (isTotalsPending)
                {
                    isTotalsPending = false;
                    StartNewPage(dataItem, false);
                }
                // A page break per record starts only with the second record, so the first record
                // stays on the current page.
                if (dataItem.NewPagePerRecord && dataItem.Sequence > 0)
                {
                    StartNewPage(dataItem, false);
                }
                EvaluateDataItemExpression(StringDecryptor.Get(1314585435), ref dataItem.orderByExpression, dataItem.DataItemId);

                // The archive key and value are written as hidden ink on the first data item
                if (ArchiveKey != null && dataItems.First().Value == dataItem)
                {
                    string unusedCaption;
                    string archiveKey = ResolveValue(ArchiveKey, out unusedCaption, null) as string ?? string.Empty;
                    string archiveValue = ArchiveValue != null ? ResolveValue(ArchiveValue, out unusedCaption, null) as string ?? string.Empty : string.Empty;
                    AddElement(new tHiddenInk(archiveKey, archiveValue));
                }
                // Header bands marked First print only before the first record of this pass.
                if (dataItem.Sequence == 0)
                {
                    PrintBands(dataItem, DataBand.BandArea.Header, WhereEnum.First);
                }
                if (dataItem.TotalsCausedByIds.Count > 0)
                {
                    PrintGroupHeaders(dataItem.DataItemId);
                }
                PrintBands(dataItem, DataBand.BandArea.Body, WhereEnum.Default);
                dataItem.Sequence++;
                // A leaf item is closed after each record; items with a child stay open so the
                // child's records can follow.
                if (dataItem.Child == null)
                {
                    CloseDataItem(dataItem, false);
                }
            }
            catch (System.Exception e)
            {
                ReportError(e.Message);
            }
        }

        /// <summary>
        /// Signals that we are starting to process the results from a group total group
        /// </summary>
        /// <param name="aString">The DataItems ID</param>
        internal void BeginGroupHeader(String aString)
        {
            // Loop through the parents of the data item and request their totals.
            DataItem dataItem = GetDataItem(aString);
            // Asks for totals for every ancestor, starting with the parent and moving up to the
            // root.
            currentDataItem = dataItem;
            if (totalsHandler != null)
            {
                for (DataItem pCurrent = dataItem.Parent; pCurrent != null; pCurrent = pCurrent.Parent)
                {
                    totalsHandler(pCurrent.DataItemId, "GetRecords", 0);
                }
            }
            // An ascending sort resets PageNo to 1 at each group header.
            if (dataItem.sortAscending)
                PageNo = 1;
            if (dataItem.PrintOnlyIfDetail)
            {
                Prn_AfterLastDetailProcessed(aString);
            }
        }

        internal void EndGroupFooter(String aString)
        {
            var dataItem = GetDataItem(aString);
            // Closes the item only if it printed at least one record and no group total fields
            // were recorded.
            if (dataItem.Sequence != 0 && dataItem.TotalsCausedByIds.Count == 0)
            {

                if (dataItem.PrintOnlyIfDetail)
                    HoldPendingOutput(dataItem);
                CloseDataItem(dataItem, true);
            }

        }

        /// <summary>
        /// Signals that we have signaled the end of a DataItem
        /// </summary>
        /// <param name="aString"></param>
        internal void FinishDataItem(String aString)
        {
            try
            {
                // Close the data item only if it has been started
                DataItem pSave = GetDataItem(aString);
                // Everything below is skipped unless the item was begun, so a second
                // FinishDataItem for the same item only clears isRunning and updates the parent.
                if (pSave.isValidated)
                {
                    // Closes the item when group totals were recorded but not for every total
                    // column. Example: one of two columns recorded.
                    if (pSave.TotalsCausedByIds.Count != 0 && pSave.TotalsCausedByIds.Count != pSave.totalColumnIds.Count)
                        CloseDataItem(pSave, false);

                    if (isRunning)
                        pSave.NewPagePerRecord = isDesignMode;

                    if (pSave.isValidated)
                        Debug.WriteDataItemEnd(aString);

                    // Field 0 makes FireTotals ask for records and then save them.
                    FireTotals(pSave, 0);
                    if (pSave.PrintOnlyIfDetail)
                    {
                        Prn_AfterLastDetailProcessed(aString);
                    }

                    if (pSave.GetIsPrinting())
                    {
                        // A print-only-if-detail item with no records prints nothing. Any other
                        // item with no records still gets its First header before the Last footer.
                        if (!pSave.PrintOnlyIfDetail || pSave.Sequence != 0)
                        {
                            if (pSave.Sequence == 0)
                                PrintBands(pSave, DataBand.BandArea.Header, WhereEnum.First);
                            PrintBands(pSave, DataBand.BandArea.Footer, WhereEnum.Last);
                            if (pSave.NewPagePerRecord)
                                FinishPage(pSave, false);
                            FlushPendingOutput(pSave);
                        }
                    }
                    // Appended PDF pages are emitted as footer pages, so a fresh page follows
                    // them.
                    PrintPdfPages(pSave, true, true);

                    // Output Copies of the latest DataItem
                    if (pSave.Copies > 0)
                    {
                        EndDataItem(aString);
                    }

                    // Clearing the flag makes later WriteGroupTotal calls for this item register
                    // columns instead of printing footers.
                    pSave.isValidated = false;
                }

                isRunning = false;

                // If it is the active child data item then set the NewPage values back on the parent
                if (pSave.Parent != null && pSave.Parent.Child == pSave)
                    SetNewPagePerRecord(pSave.Parent, pSave.GetIsPrinting());
            }
            catch (Exception e)
            {
                ReportError(e.Message);
            }
        }

        /// <summary>
        /// Starts the new page that is still pending for the data item
        /// </summary>
        /// <param name="aString"></param>
        internal void ApplyPendingPageBreak(String aString)
        {
            // The flag is cleared before the page starts, so a failure in StartNewPage is reported
            // once and not retried on the next call.
            if (isTotalsPending) 
            {
                try
                {
                    isTotalsPending = false;
                    StartNewPage(GetDataItem(aString), false);
                }
                catch (System.Exception e)
                {
                    ReportError(e.Message);
                }
            }
        }

        /// <summary>
        /// Event triggered by the report to question the layout (rdlc) of the current report
        /// </summary>
        public event OnLoadRdlcEventHandler OnLoadRdlc
        {
            add { loadRdlcHandler += value; }
            remove { loadRdlcHandler -= value; }
        }

        /// <summary>
        /// Invokes the OnLoadRdlc event
        /// </summary>
        private void FireLoadRdlc(int reportId)
        {
            // Requesting a layout with no registered handler is an error, not a silent skip.
            if (loadRdlcHandler != null)
            {
                loadRdlcHandler(reportId);
            }
            else
            {
                throw new Exception("OnLoadRdlc method is not registered.");
            }
        }

        public event OnInitEventHandler OnInit
        {
            add { initHandler += value; }
            remove { initHandler -= value; }
        }

        public void Init()
        {
            try
            {
                // ReportID is read from the bridge before the init handler runs, so handlers can
                // use it.
                ReportID = Bridge.ReadNestedInt();

                if (initHandler != null)
                {
                    initHandler();
                }
                // Where to print is decided after the init handler has run. Any failure is logged
                // with event id 1 and rethrown.
                Printer.printOnClient = ShouldPrintOnClient();
                CheckSendClientOperationException();
            }
            catch (System.Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 1);
                throw;
            }
        }

        public void CheckClientAddIn()
        {

        }

        /// <summary>
        /// Event used to select the printer that will be used for printing
        /// </summary>
        public event OnSelectPrinterEventHandler OnSelectPrinter
        {
            add { selectPrinterHandler += value; }
            remove { selectPrinterHandler -= value; }
        }

        public event OnCheckAlveZaClientVersionEventHandler OnCheckAlveZaClientVersion
        {
            add { checkVersionHandler += value; }
            remove { checkVersionHandler -= value; }
        }

        public event OnClientOperationEventHandler OnClientOperation
        {
            add { clientOperationHandler += value; }
            remove { clientOperationHandler -= value; }
        }

        /// <summary>
        /// Result value passed back to the caller.
        /// </summary>
        public object Result
        {
            // Holds whatever value the caller or a handler stored last; nothing in this part of
            // the class reads it.
            get { return resultValue; }
            set { resultValue = value; }
        }

    }
}

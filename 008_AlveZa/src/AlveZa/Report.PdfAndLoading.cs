/*
 * Turns a report layout's XML into a ReportDefinition, and turns finished PDFs into printed output
 * or downloads. Layout parsing walks the root node's children by name to fill style tables, label
 * captions, data item descriptors and private fonts, then hands the same children to ParseNodes.
 * PrintPdf and EncodePdf use DevExpress PDF processing to add an optional trial watermark and a
 * "print.ini" attachment, then either pass the bytes on through NavReportContext or print them
 * directly with System.Drawing printer settings. Other helpers attach ZUGFeRD or XRechnung invoice
 * XML, convert to PDF/A-3b, check licenses, look up data items, and map a control's lines onto
 * data item sections as linked field maps.
 */
using DevExpress.Pdf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using InvoiceProfile = InvoiceProfiles.InvoiceProfile;


namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Only the first node of nodeList is used as the report root, so the list must not be
        /// empty. The root's attributes are applied first. Its children are then dispatched by
        /// name, and afterwards the whole child list goes through ParseNodes, so that pass runs
        /// after the styles, labels and fonts below are in place.
        /// </summary>
        private void ParseReportNodes(ReportDefinition doc, XmlNodeList nodeList)
        {
            XmlNode parentNode = nodeList[0];

            ParseReportAttributes(doc, parentNode.Attributes);

            foreach (XmlNode node in parentNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "ReportStructure":
                        ReadDataItemEntries(node.ChildNodes);
                        break;

                    case "CustomLabels":
                        // A fresh dictionary replaces any earlier one, so a second CustomLabels
                        // node drops the captions read from the first.
                        scriptVariables = new Dictionary<string, string>();
                        ReadNameMap(node.ChildNodes);
                        break;

                    case "Lines":
                        // Attributes are split between two tables by prefix. Example: "_lcolor"
                        // goes only into table, "_ecolor" only into table2, and an unprefixed
                        // "color" goes into both.
                        PrinterDevice table = new PrinterDevice();
                        PrinterDevice table2 = new PrinterDevice();

                        foreach (XmlAttribute att in node.Attributes)
                        {
                            if (!att.Name.StartsWith("_e"))
                            {
                                AddStyleAttribute(table, att, string.Empty, doc.ReportUnit, "_l");
                            }
                            if (!att.Name.StartsWith("_l"))
                            {
                                AddStyleAttribute(table2, att, string.Empty, doc.ReportUnit, "_e");
                            }

                            // enabled="false" turns the header off, but the attribute is still
                            // passed to AddStyleAttribute for both tables above.
                            if (att.Name == "enabled" && att.Value == "false")
                            {
                                doc.ShowHeader = false;
                            }
                        }
                        // The existing DefaultOptions and CurrentOptions are replaced only when at
                        // least one attribute reached the matching table.
                        if (table.Count > 0)
                        {
                            doc.DefaultOptions = table;
                        }
                        if (table2.Count > 0)
                        {
                            doc.CurrentOptions = table2;
                        }
                        break;

                    case "Format":
                        LoadItems(doc, node.ChildNodes, null, null, null);
                        break;

                    case "CellStyles":
                        foreach (XmlNode cellstyle in node.ChildNodes)
                        {
                            // ID stays empty when the style has no caption. Two uncaptioned
                            // styles, or two with the same caption, reach OptionsByName.Add with
                            // the same key.
                            string ID = string.Empty;
                            PrinterDevice attrTable = new PrinterDevice();
                            foreach (XmlAttribute att in cellstyle.Attributes)
                            {
                                switch (att.Name)
                                {
                                    case "caption":
                                        ID = att.Value;
                                        break;
                                    // Documentation and description attributes are dropped and do
                                    // not become style entries.
                                    case "documentation":
                                    case "description":
                                        break;
                                    default:
                                        AddStyleAttribute(attrTable, att, string.Empty, doc.ReportUnit, null);
                                        break;
                                }
                            }
                            doc.OptionsByName.Add(ID, attrTable);
                        }
                        break;

                    case "FontSetups":
                        // The lock is held for the whole loop, so all fonts of this node are
                        // registered without other users of _FontSystemLock in between.
                        lock (FontHelper._FontSystemLock)
                        {
                            foreach (XmlNode fontdef in node.ChildNodes)
                            {
                                // Each font node must carry a base64 Data attribute. If it is
                                // missing, .Value is read from null, and if it is not valid
                                // base64, Convert throws a FormatException.
                                byte[] data = Convert.FromBase64String(fontdef.Attributes["Data"].Value);
                                // Without a FamilyName child element, the literal "DisplayName" is
                                // used as the family name.
                                String FamilyName = fontdef.SelectSingleNode("FamilyName")?.InnerText ?? "DisplayName";
                                Printer.fontHelper.AddPrivateFont(data, FamilyName);
                            }
                        }
                        break;

                    default:
                        break;
                }
            }
            ParseNodes(doc, parentNode.ChildNodes);
        }

        /// <summary>
        /// Replaces every invalid file name character in name with '_', one character value per
        /// pass; database is inserted unchanged. Example: name "a/b", database "DB", extension
        /// ".pdf" gives the temp folder plus "report-a_b-DB-" + a new GUID + ".pdf". The extension
        /// must include its own dot.
        /// </summary>
        private static string CreateTempFilePath(string database, string name, string extension)
        {
            int pos;
            while ((pos = name.IndexOfAny(Path.GetInvalidFileNameChars())) >= 0)
            {
                name = name.Replace(name[pos], '_');
            }
            return Path.GetTempPath() + string.Format("report-{0}-{1}-", name, database) + Guid.NewGuid().ToString() + extension;
        }


        /// <summary>
        /// Only the exact lowercase "true" yields true. "True", "1" or "yes" give false, and only
        /// null falls back to defaultValue.
        /// </summary>
        private static bool ParseBoolOrDefault(string value, bool defaultValue)
        {
            if (value == null) return defaultValue;

            return value == "true";
        }

        /// <summary>
        /// Input is always split on commas; separator is only handed to Utils.ParseInt. A part
        /// written "n=value" moves the running position to n, and a plain part takes the running
        /// position; the last part at idx wins, and null means none matched. Example: "a,5=b,c"
        /// puts a at 0, b at 5 and c at 6, so idx 6 returns "c" and idx 1 returns null.
        /// </summary>
        static string GetSplitValueAt(string input, int idx, string separator)
        {
            string[] splits = input.Split(',');
            int pos = 0;
            string found = null;

            foreach (string part in splits)
            {
                string[] segments = part.Split('=');
                string result;
                if (segments.Length > 1)
                {
                    // Only the text between the first and second '=' is kept, so "3=x=y" yields
                    // "x".
                    result = segments[1];
                    pos = Utils.ParseInt("project part", segments[0], separator);
                }
                else
                {
                    result = part;
                }

                if (pos == idx)
                {
                    found = result;
                }
                pos++;
            }

            return found;
        }


        /// <summary>
        /// stage records how far the method got, so a failure can be reported with its step. The
        /// payload decides the printer. If CheckIsLocalPrinter accepts it, the encoded PDF is
        /// handed to NavReportContext; otherwise DevExpress prints it directly. It returns false
        /// only when the built printer settings are not valid. Every exception is rethrown wrapped
        /// with the printer names and stage.
        /// </summary>
        public Boolean PrintPdf(int reportId, string ObjectPayload, System.IO.Stream DocumentStream)
        {
            int stage = 1;
            Payload payload = null;
            string PrinterName = null;
            try
            {

                NavReportContext dsgnr = new NavReportContext();
                stage = 2;
                payload = Newtonsoft.Json.JsonConvert.DeserializeObject<Payload>(ObjectPayload);
                stage = 3;
                LocalPrinterSettings localPrinterSettings = null;
                string failMsg;
                if (dsgnr.CheckIsLocalPrinter(payload.printername, ref PrinterName, ref localPrinterSettings, ref stage))
                {
                    using (System.IO.MemoryStream outstream = new MemoryStream())   // I/O stream
                    {
                        stage = 100;
                        string localPrinterSettingsString = Newtonsoft.Json.JsonConvert.SerializeObject(localPrinterSettings);
                        stage = 101;
                        // The last argument is the trial flag: it is true when CreateLicense
                        // returns null, and then every page gets the watermark.
                        EncodePdf(outstream, DocumentStream, PrinterName, localPrinterSettingsString, dsgnr.CreateLicense(false, System.DateTime.Now, Properties.Resources.Blacklist, out failMsg) == null);

                        // Printer-service targets get the report id, both printer names and the
                        // settings JSON. Otherwise the PDF is sent on under the object's file name
                        // plus ".pdf".
                        if (localPrinterSettings.IsPrinterService)
                        {
                            stage = 102;
                            dsgnr.DownloadOrPipe(reportId, payload.printername, PrinterName, outstream, Newtonsoft.Json.JsonConvert.SerializeObject(localPrinterSettings));
                        }
                        else
                        {
                            stage = 103;
                            dsgnr.DownloadOrPipe(Path.GetFileName(payload.objectname) + ".pdf", outstream);
                        }
                    }
                    return true;
                }
                else
                {
                    using (System.IO.MemoryStream outstream = new MemoryStream())   // I/O stream
                    {
                        stage = 110;
                        EncodePdf(outstream, DocumentStream, PrinterName, Newtonsoft.Json.JsonConvert.SerializeObject(localPrinterSettings), dsgnr.CreateLicense(false, System.DateTime.Now, Properties.Resources.Blacklist, out failMsg) == null);

                        stage = 111;
                        // The encoded PDF, with its watermark and print.ini attachment, is loaded
                        // again here so it can be printed through the system printer.
                        PdfDocumentProcessor devExpressPdfEngine = new PdfDocumentProcessor();
                        devExpressPdfEngine.LoadDocument(outstream, true);

                        stage = 112;
                        if (payload.objectname != null)
                        {
                            devExpressPdfEngine.Document.Title = payload.objectname;
                        }

                        var printSettings = new PdfPrinterSettings();
                        printSettings.Settings.PrinterName = payload.printername;
                        // A true duplex flag maps to Duplex.Horizontal; false maps to Simplex.
                        printSettings.Settings.Duplex = payload.duplex ? Duplex.Horizontal : Duplex.Simplex;
                        printSettings.Settings.Copies = (short)payload.defaultcopies;
                        printSettings.Settings.DefaultPageSettings.Color = payload.color;
                        printSettings.Settings.DefaultPageSettings.Landscape = payload.papertray.landscape;
                        // The first paper source whose RawKind equals the payload's
                        // papersourcekind is used. If none match, the printer's default source
                        // stays.
                        foreach (PaperSource papersource in printSettings.Settings.PaperSources)
                        {
                            if (papersource.RawKind == payload.papertray.papersourcekind)
                            {
                                printSettings.Settings.DefaultPageSettings.PaperSource = papersource;
                                break;
                            }
                        }
                        foreach (PaperSize papersize in printSettings.Settings.PaperSizes)
                        {
                            if (papersize.RawKind == payload.papertray.paperkind)
                            {
                                // For a custom paper kind, a new PaperSize is built from the
                                // payload width and height, which System.Drawing reads in
                                // hundredths of an inch, instead of using the printer's own entry.
                                if (papersize.Kind == PaperKind.Custom)
                                {
                                    printSettings.Settings.DefaultPageSettings.PaperSize = new PaperSize("Custom", payload.papertray.width, payload.papertray.height);

                                }
                                else
                                {
                                    printSettings.Settings.DefaultPageSettings.PaperSize = papersize;
                                }
                                break;
                            }
                        }
                        stage = 200;
                        // PrinterSettings.IsValid checks that PrinterName names an installed
                        // printer. If it does not, nothing prints and the method falls through to
                        // return false.
                        if (printSettings.Settings.IsValid)
                        {
                            stage = 201;
                            devExpressPdfEngine.Print(printSettings);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // payload is null in the message when deserialization had not finished, and stage
                // shows the last step reached (for example 111 while loading the encoded PDF).
                throw new Exception(string.Format("Printing fails on local printer: {0}, {1}, {2}, {3}", payload != null ? payload.printername : null, PrinterName, stage, ex.Message), ex);
            }
        }

        /// <summary>
        /// Nothing is appended to the document. Each existing page gets red "AlveZa trial license"
        /// text drawn rotated onto its foreground, with MixedGraphics measuring in inches over a
        /// PdfGraphics created per page.
        /// </summary>
        static internal void AddWatermarkPage(PdfDocumentProcessor devExpressPdfEngine)
        {
            StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic);
            using (Font font = new Font("Arial", 20.0f))
            {
                foreach (PdfPage page in devExpressPdfEngine.Document.Pages)
                {
                    using (PdfGraphics graphics = devExpressPdfEngine.CreateGraphics())
                    {
                        var mg = new MixedGraphics(null, graphics, MixedGraphics.RenderModes.Pdf, false);
                        mg.PageUnit = GraphicsUnit.Inch;

                        string s = "AlveZa trial license";
                        // Rotate the watermark text by -90 degrees.
                        SizeF size = mg.MeasureString(s, font, int.MaxValue, stringFormat);
                        mg.RotateTranslate(new RectangleF(0, 0, size.Width, size.Height), -90f, stringFormat);

                        // Fill the text characters with red color. 
                        mg.DrawString(s, font, Brushes.Red, new PointF(0.1f, 0), stringFormat);

                        // Append the content to the foreground. 
                        graphics.AddToPageForeground(page, 72, 72);
                    }
                }
            }
        }

        /// <summary>
        /// Loads inStream, optionally watermarks every page, attaches a "print.ini" supplement, and
        /// saves the result to outStream. The attachment is three text lines: the constant 2, the
        /// printer name, and the settings text or an empty line when it is null.
        /// </summary>
        protected static void EncodePdf(Stream outStream, System.IO.Stream inStream, string localPrinterName, string localPrinterSettings, Boolean trialMode)
        {
            using (PdfDocumentProcessor devExpressPdfEngine = new PdfDocumentProcessor())
            {
                devExpressPdfEngine.LoadDocument(inStream, true);

                if (trialMode) // trialMode
                {
                    AddWatermarkPage(devExpressPdfEngine);
                }

                using (MemoryStream stream = new MemoryStream())
                {
                    // StreamWriter's default encoding is UTF-8 without a byte order mark, and each
                    // WriteLine ends with Environment.NewLine.
                    TextWriter tw = new StreamWriter(stream);

                    tw.WriteLine(2);
                    tw.WriteLine(localPrinterName);
                    tw.WriteLine(localPrinterSettings == null ? string.Empty : localPrinterSettings);
                    // Flush must come before ToArray, because otherwise text still buffered in the
                    // writer would be left out of the attachment bytes.
                    tw.Flush();
                    devExpressPdfEngine.AttachFile(new PdfFileAttachment
                    {
                        CreationDate = System.DateTime.Now,
                        Description = string.Empty,
                        FileName = "print.ini",
                        Data = stream.ToArray(),
                        Relationship = PdfAssociatedFileRelationship.Supplement
                    });
                }
                devExpressPdfEngine.SaveDocument(outStream, true);
            }
        }

        /// <summary>
        /// Trial mode is decided from Env.CreateLicense with the ready flag and the build date. A
        /// null license means the watermark is added.
        /// </summary>
        public void EncodePdf(System.IO.Stream outStream, System.IO.Stream inStream, string localPrinterName, string localPrinterSettings)
        {
            string failMsg;
            EncodePdf(outStream, inStream, localPrinterName, localPrinterSettings, Env.CreateLicense(ready, GetBuildDate(), Properties.Resources.Blacklist, out failMsg) == null);
        }


        /// <summary>
        /// The invoice XML is written as UTF-8 without a BOM. XRechnung, XRechnung1 and None are
        /// attached as plain files named xrechnung.xml, or ublinvoice.xml for None. Every other
        /// profile is mapped to a ZUGFeRD conformance level and attached through DevExpress's
        /// ZUGFeRD support.
        /// </summary>
        internal static void AttachZugferdData(PdfDocumentProcessor document, InvoiceProfile profile, PdfZugferdVersion zugferdVersion, string xml)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    // A leading U+FEFF character is removed, so the attached bytes do not start
                    // with an encoded byte order mark. An empty string is written as is.
                    writer.Write(xml.Length > 0 && xml[0] == 0xfeff ? xml.Substring(1) : xml);
                    writer.Flush();
                    stream.Position = 0;

                    if (profile == InvoiceProfile.XRechnung || profile == InvoiceProfile.XRechnung1 || profile == InvoiceProfile.None)
                    {
                        var attachment = new PdfFileAttachment();
                        attachment.Data = stream.ToArray();
                        attachment.FileName = profile == InvoiceProfile.None ? "ublinvoice.xml" : "xrechnung.xml";
                        document.AttachFile(attachment);
                    }
                    else
                    {
                        PdfZugferdConformanceLevel profileEx = InvoiceProfiles.toZugferProfile(profile);

                        document.Document.AttachZugferdInvoice(stream.ToArray(), zugferdVersion, profileEx);
                    }
                }
            }
        }

        /// <summary>
        /// inStream is rewound first, because a caller that has just written it leaves the position
        /// at the end. The document is converted to PDF/A-3b before it is saved to outStream.
        /// </summary>
        internal static void ConvertToPdfA3(Stream outStream, Stream inStream, string name)
        {
            inStream.Position = 0;
            PdfDocumentConverter devExpressPdfEngine = new PdfDocumentConverter(inStream, null, true);
            devExpressPdfEngine.Convert(PdfCompatibility.PdfA3b);
            devExpressPdfEngine.SaveDocument(outStream);
        }


        /// <summary>
        /// Checks if there is a valid license
        /// </summary>
        /// <returns>
        /// Empty string if a license is valid.
        /// String with error message if license is missing or expired.
        /// </returns>
        public static string CheckForValidLicense()
        {
            // Item1 is the user id, and a null id means no session. Item2 is the retry count
            // passed on to the license search.
            var usr = NavReportContext.GetCurrentUser();
            if (usr.Item1 == null)
            {
                return "No valid session found";
            }

            string userId = usr.Item1;
            int retries = usr.Item2;
            string failMsg;
            // failMsg is returned as is when no license is found, so the caller gets the search's
            // own reason.
            License l = License.FindValidLicense(userId, string.Empty, retries, false, System.DateTime.Now, Properties.Resources.Blacklist, out failMsg);
            if (l != null)
            {
                return string.Empty;
            }
            return failMsg;
        }

        /// <summary>
        /// Without an Env, sessionNo is returned; with one, the value comes from Env.GetPageHeight.
        /// </summary>
        internal int GetPageCount()
        {
            if (this.Env == null)
            {
                return this.sessionNo;
            }
            return this.Env.GetPageHeight();
        }

        /// <summary>
        /// Without an Env, sessionNo is returned; with one, the value comes from Env.GetPageWidth.
        /// </summary>
        internal int GetRowCount()
        {
            if (this.Env == null)
            {
                return this.sessionNo;
            }
            return this.Env.GetPageWidth();
        }

        public ReportDataItems DataItems
        {
            get
            {
                return dataItemStore;
            }
        }

        /// <summary>
        /// Throws unless groupBreak is set, naming the calling method in the message.
        /// </summary>
        void EnsureLoaded(string methodName)
        {
            if (!groupBreak)
            {
                throw new Exception(string.Format("Not supported by AlveZa.Report.{0}. Only AlveZa designer can run that.", methodName));
            }
        }
        /// <summary>
        /// ReportID reads and writes the columnIndex field.
        /// </summary>
        public int ReportID { get => columnIndex; set => columnIndex = value; }

        /// <summary>
        /// With no Env attached, a Windows client is assumed.
        /// </summary>
        public bool IsWindowsClient
        {
            get
            {
                if (this.Env == null)
                {
                    return true;
                }
                return this.Env.GetIsWindowsClient();
            }
        }


        /// <summary>
        /// Env must be a NavReportContext. Otherwise the as-cast yields null and the call throws a
        /// NullReferenceException.
        /// </summary>
        public void DownloadDesignNewReportPackage()
        {
            NavReportContext context = Env as NavReportContext;
            context.DownloadPackage();
        }

        public void DownloadDesignerDefaultSettings()
        {
            NavReportContext context = Env as NavReportContext;
            context.DownloadDefaultSettings();
        }
        /// <summary>
        /// An unknown id throws. The catch writes the message to the event log with id 6 and
        /// rethrows with the original stack, and this also covers failures inside TryGetValue.
        /// </summary>
        public DataItem GetDataItem(string DataItemId)
        {
            try
            {
                DataItem dataitem;
                if (DataItems.TryGetValue(DataItemId, out dataitem))
                {
                    return dataitem;
                }
                throw new Exception(string.Format("AlveZa.Report.GetDataItem called for unknow DataItem: {0}", DataItemId));
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.Message, EventLogEntryType.Error, 6);
                throw;
            }
        }

        /// <summary>
        /// Returns a new list of every data item accepted by TextHolder.Matches for Name; the list
        /// is empty when none match.
        /// </summary>
        internal List<DataItem> FindDataItems(string Name)
        {
            TextHolder holder = new TextHolder();
            holder.Text2 = Name;
            return DataItems.Values.Where(new Func<DataItem, bool>(holder.Matches)).ToList();
        }


        /// <summary>
        /// Throws through GetDataItem when the data item id is unknown.
        /// </summary>
        DataSection GetDataItemSection(string dataItem, string line)
        {
            return GetDataItem(dataItem).FindSection(line);
        }

        /// <summary>
        /// Returns the field map for fieldname in the given data item section, and throws with the
        /// data item and line in the message when the field is absent.
        /// </summary>
        FieldMap FindSection(string dataItem, string line, string fieldname)
        {
            FieldMap properties;
            if (GetDataItemSection(dataItem, line).Properties.TryGetValue(fieldname, out properties))
            {
                return properties;
            }
            throw new Exception(string.Format("Report field {0} doesn't exist in {1}/{2}", fieldname, dataItem, line));
        }
        #region Specific report operations that run locally

        /// <summary>
        /// A failure is logged with event id 5 and rethrown.
        /// </summary>
        public void AddTotal(string DataItemId, int TotalNo, decimal Number)
        {
            try
            {
                GetDataItem(DataItemId).AddTotal(TotalNo, Number);
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.Message, EventLogEntryType.Error, 5);
                throw;
            }
        }

        bool ShouldSkipRender()
        {
            return false;
        }

        /// <summary>
        /// Starts the recursive walk with no data item filter and a fresh start flag.
        /// </summary>
        void RenderSections(ReportGroup rpl, FieldMap fieldProperties)
        {
            bool wasSetNewDataItem = false;

            RenderSectionsForItem(rpl, fieldProperties, null, ref wasSetNewDataItem);
        }


        /// <summary>
        /// Walks the data items accepted by the filter (all top-level items when dataItemFilter is
        /// null) and cuts the control into per-section pieces. A section whose Tooltip equals
        /// rpl.Text5 is where the control starts, and one equal to rpl.Alignment is where it ends.
        /// Returns true once a single-line or end piece is linked, and each recursion level returns
        /// at once on true. wasSetNewDataItem is passed by ref so a start found at one level lets
        /// later sections at any level add "Mid" pieces.
        /// </summary>
        bool RenderSectionsForItem(ReportGroup rpl, FieldMap fieldProperties, DataItem dataItemFilter, ref bool wasSetNewDataItem)
        {
            DataItemFilter filter = new DataItemFilter();
            filter.DataItem2 = dataItemFilter;
            foreach (DataItem dataItem in DataItems.Values.Where(new Func<DataItem, bool>(filter.Matches)))
            {
                bool isMatchedItem = false;

                // First check if there is a footer that matched
                foreach (DataSection dataItemLine in dataItem.Sections)
                {
                    // Only the first footer, transfooter or group footer section of an item
                    // triggers the recursion into that item's children. isMatchedItem stops a
                    // second footer from repeating it, and it also skips the recursion after the
                    // loop.
                    if (!isMatchedItem && (dataItemLine.Kind == DataSection.SectionKind.Footer || dataItemLine.Kind == DataSection.SectionKind.TransFooter || dataItemLine.Kind == DataSection.SectionKind.GroupFooter))
                    {
                        isMatchedItem = true;

                        // Found a footer.  Check each footer  for underlying body lines
                        if (RenderSectionsForItem(rpl, fieldProperties, dataItem, ref wasSetNewDataItem))
                        {
                            return true;
                        }
                    }
                    if (dataItemLine.Tooltip != null)
                    {
                        // The control name comes from the page options with em.TextfieldItem text
                        // removed. Begin, End and Mid pieces are renamed through
                        // IntersectFieldNames.
                        String ExtrFieldName = rpl.Page2.Options[allTokens.DataItemControlNameProperty].Replace(em.TextfieldItem, string.Empty);
                        PrinterDevice lineProperties = new PrinterDevice(rpl.Page2.Options);
                        // Each linked piece gets its own property table with the invisible
                        // property set to "true".
                        lineProperties[allTokens.InvisibleProperty] = "true";

                        if (dataItemLine.Tooltip == rpl.Text5)
                        {
                            wasSetNewDataItem = true;
                            if (dataItemLine.Tooltip == rpl.Alignment)
                            {
                                // Control defined on a single line
                                lineProperties[allTokens.DataItemControlNameProperty] = ExtrFieldName;
                                // The size is derived as Size minus Position. Example: Position
                                // (1,2) and Size (5,6) give a piece 4 wide and 4 high, starting at
                                // (1,2).
                                LinkItems(dataItem.DataItemId, dataItemLine.Caption5, fieldProperties, new FieldMap(Printer, rpl.Page2.GetIdString(), "Line", rpl.Position.X, rpl.Position.Y, rpl.Size.X - rpl.Position.X, rpl.Size.Y - rpl.Position.Y, lineProperties, false), true);
                                return true;
                            }
                            else
                            {
                                // Control starts on this line
                                String value = IntersectFieldNames(ExtrFieldName, "Begin");
                                if (value != null)
                                {
                                    lineProperties[allTokens.DataItemControlNameProperty] = value;
                                    // The first piece runs from the control's top down to this
                                    // section's TopMargin2, so its height is TopMargin2 -
                                    // Position.Y.
                                    LinkItems(dataItem.DataItemId, dataItemLine.Caption5, fieldProperties, new FieldMap(Printer, rpl.Page2.GetIdString(), "Line", rpl.Position.X, rpl.Position.Y, rpl.Size.X - rpl.Position.X, dataItemLine.TopMargin2 - rpl.Position.Y, lineProperties, false), true);
                                }
                            }
                        }
                        else
                        {
                            if (dataItemLine.Tooltip == rpl.Alignment)
                            {
                                // Control ends on this line
                                String value = IntersectFieldNames(ExtrFieldName, "End");
                                if (value == null)
                                {
                                    // Without an "End" name, nothing is linked for this section
                                    // and the walk moves to the next one.
                                    continue;
                                }
                                lineProperties[allTokens.DataItemControlNameProperty] = value;
                                // The last piece starts at y 0 of its section and keeps the
                                // control's full Size.Y.
                                LinkItems(dataItem.DataItemId, dataItemLine.Caption5, fieldProperties, new FieldMap(Printer, rpl.Page2.GetIdString(), "Line", rpl.Position.X, 0f, rpl.Size.X - rpl.Position.X, rpl.Size.Y, lineProperties, false), true);
                                return true;
                            }
                            else
                            {
                                // Middle pieces are linked only after a start has been seen, and
                                // each covers from y 0 to the section's TopMargin2.
                                if (wasSetNewDataItem)
                                {
                                    // Control goes through this line
                                    String value = IntersectFieldNames(ExtrFieldName, "Mid");
                                    if (value != null)
                                    {
                                        lineProperties[allTokens.DataItemControlNameProperty] = value;
                                        LinkItems(dataItem.DataItemId, dataItemLine.Caption5, fieldProperties, new FieldMap(Printer, rpl.Page2.GetIdString(), "Line", rpl.Position.X, 0f, rpl.Size.X - rpl.Position.X, dataItemLine.TopMargin2, lineProperties, false), true);
                                    }
                                }
                            }
                        }
                    }
                }
                // Items without any footer section are still searched, with the item itself as the
                // filter.
                if (!isMatchedItem)
                {
                    if (RenderSectionsForItem(rpl, fieldProperties, dataItem, ref wasSetNewDataItem))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Created once and then reused. It is built only when captionMap is set, so it returns
        /// null until then. The band covers the page inside the device origin. Example: LeftMargin
        /// 1 and OriginX 0.25 give x = -0.75 and width = oriented width - 0.5.
        /// </summary>
        FieldMap CreateHeaderBand()
        {
            if (this.fieldMap == null && this.captionMap != null)
            {
                this.fieldMap = new FieldMap(Printer, "Header", "Header", -Printer.LeftMargin + Printer.GetOriginX(), -Printer.TopMargin + Printer.GetOriginY(), Printer.GetOrientedWidth() - 2f * Printer.GetOriginX(), Printer.GetOrientedHeight() - 2f * Printer.GetOriginY(), this.captionMap, false);
            }
            return this.fieldMap;
        }

        FieldMap CreateFooterBand()
        {
            // Built once from exportDevice with the same page-wide geometry as the header. It
            // stays null while exportDevice is null.
            if (this.footerRenderer == null && this.exportDevice != null)
            {
                this.footerRenderer = new FieldMap(Printer, "Footer", "Footer", -Printer.LeftMargin + Printer.GetOriginX(), -Printer.TopMargin + Printer.GetOriginY(), Printer.GetOrientedWidth() - 2f * Printer.GetOriginX(), Printer.GetOrientedHeight() - 2f * Printer.GetOriginY(), this.exportDevice, false);
            }
            return this.footerRenderer;
        }

        FieldMap CreateBackgroundBand()
        {
            // Always built on first use, with an empty PrinterDevice, so it never returns null.
            if (this.pageRenderer == null)
            {
                this.pageRenderer = new FieldMap(Printer, "Background", "Background", -Printer.LeftMargin + Printer.GetOriginX(), -Printer.TopMargin + Printer.GetOriginY(), Printer.GetOrientedWidth() - 2f * Printer.GetOriginX(), Printer.GetOrientedHeight() - 2f * Printer.GetOriginY(), new PrinterDevice(), false);
            }
            return this.pageRenderer;
        }

        public WatermarkProperties Watermark
        {
            get
            {
                // Reading the property marks the report as using a watermark, even if no values
                // are then set.
                usesWatermark = true;
                return this.watermarkProps ?? (this.watermarkProps = new WatermarkProperties());
            }
        }

        /// <summary>
        /// Write-only; the value is read back only through GetWordLayout.
        /// </summary>
        public string WordLayout
        {
            set
            {
                layoutPath = value;
            }
        }

        string GetWordLayout()
        {
            return layoutPath;
        }

        #endregion

        #region Load Layout

        /// <summary>
        /// Removes the "ld" attribute from every node in the lists and in all their descendants,
        /// depth first.
        /// </summary>
        private void StripIdAttributes(XmlNodeList nodeList)
        {
            foreach (XmlNode node in nodeList)
            {
                if (node.Attributes != null && node.Attributes.GetNamedItem("ld") != null)
                {
                    node.Attributes.RemoveNamedItem("ld");
                }
                if (node.HasChildNodes)
                {
                    StripIdAttributes(node.ChildNodes);
                }
            }
        }
        /// <summary>
        /// A missing document throws unless it was requested from a memory stream, and in that case
        /// the method returns null. Names containing both ".html" and "_htm" get a message pointing
        /// to GetHtml. Only the first ReportStructure node under the first child is read for data
        /// item entries.
        /// </summary>
        private XmlDocument LoadReportXml(string name, string database, bool fromMemoryStream)
        {
            XmlDocument outerDoc;
            outerDoc = Env.LoadXmlDocument(name);

            if (outerDoc == null && !fromMemoryStream)
            {
                if (name.Contains(".html") && name.Contains("_htm"))
                {
                    throw new Exception("GetXmlFile parse error. Message: " + name + ".GetXml has been called when BodyLayout for .HTML was set in " + database + ". Please call GetHtml instead.");
                }
                throw new Exception("GetXmlFile parse error. Message: " + name + ".GetXml failed. Didn't find in " + database + " folder and in any of the extensions.");
            }
            if (outerDoc == null)
            {
                return null;
            }
            foreach (XmlNode node in outerDoc.ChildNodes[0].ChildNodes) // Load the first node of the xml file
            {
                if (node.Name == "ReportStructure")
                {
                    ReadDataItemEntries(node.ChildNodes);
                    break;
                }
            }
            return outerDoc;
        }

        /// <summary>
        /// Replaces the target root's nodeName element with a deep import of the first match in
        /// source, but keeps the old children whose captions the source lacks. "//" searches the
        /// whole document, yet removal goes through the root's RemoveChild, so the target's node
        /// must be a direct child of the root.
        /// </summary>
        private void MergeNodes(XmlDocument target, XmlDocument source, string nodeName, string suffix)
        {
            XmlNode sourceNode = source.SelectSingleNode("//" + nodeName);
            if (sourceNode != null)
            {
                XmlNode existingNode = target.ChildNodes[0].SelectSingleNode("//" + nodeName);
                if (existingNode != null)
                {
                    // The old node is cloned before removal so its children can still be read
                    // after it leaves the document.
                    XmlNode copy = existingNode.Clone();
                    target.ChildNodes[0].RemoveChild(existingNode);
                    existingNode = copy;
                }
                XmlNode importedNode = target.ImportNode(sourceNode, true);
                // A non-null suffix is added to every attribute value that begins with "$" on the
                // imported node's direct children only; deeper levels are not changed.
                if (suffix != null)
                {
                    foreach (XmlNode child in importedNode)
                    {
                        foreach (XmlAttribute att in child.Attributes)
                        {
                            if (att.Value.StartsWith("$"))
                            {
                                att.Value += suffix;
                            }
                        }
                    }
                }
                target.ChildNodes[0].AppendChild(importedNode);
                if (existingNode != null)
                {
                    XmlNode mergedNode = target.ChildNodes[0].SelectSingleNode("//" + nodeName);
                    foreach (XmlNode oldChild in existingNode)
                    {
                        string id = oldChild.Attributes["caption"].Value;
                        // Captions are looked up in the unsuffixed source XML. Each old child must
                        // have a caption attribute, or .Value is read from null.
                        if (!sourceNode.InnerXml.Contains("caption=\"" + id + "\""))
                        {
                            // New element names continue the numbering. Example: with 3 children
                            // already merged, the copy is named "item4". Only attributes are
                            // copied, and any child nodes of the old entry are dropped.
                            XmlNode newChild = target.CreateNode(XmlNodeType.Element, string.Format("item{0}", mergedNode.ChildNodes.Count + 1), string.Empty);
                            foreach (XmlAttribute att in oldChild.Attributes)
                            {
                                newChild.Attributes.Append((XmlAttribute)att.Clone());
                            }
                            mergedNode.AppendChild(newChild);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Nodes missing either "naam" or "caption" are skipped, and so is any node that
        /// filter.MatchesName finds already in scriptObjects. "naam" and "translated" go through
        /// int.Parse, so non-numeric text throws, and a missing "translated" becomes 0.
        /// </summary>
        private void ReadDataItemEntries(XmlNodeList names)
        {
            foreach (XmlNode node in names)
            {
                MemberNameFilter filter = new MemberNameFilter();
                string nameValue = GetXmlAttribute(node, "naam");

                filter.MemberName = GetXmlAttribute(node, "caption");
                string xValue = GetXmlAttribute(node, "x");
                string yValue = GetXmlAttribute(node, "y");
                string groupValue = GetXmlAttribute(node, "group");
                string wValue = GetXmlAttribute(node, "w");
                string hValue = GetXmlAttribute(node, "h");
                string dValue = GetXmlAttribute(node, "d");
                string defaultValue = GetXmlAttribute(node, "default");
                string localizedValue = GetXmlAttribute(node, "localized");
                string translatedValue = GetXmlAttribute(node, "translated");

                if (nameValue != null && filter.MemberName != null)
                {
                    if (this.scriptObjects.FindIndex(new Predicate<Descriptor>(filter.MatchesName)) == -1)
                    {
                        // Blank parts are skipped because string.Concat ignores nulls. Example: h
                        // "2", w "3" and no d give "h2iw3i". Only the exact value "true" for
                        // localized sets the flag.
                        this.scriptObjects.Add(new Descriptor(int.Parse(nameValue), filter.MemberName, xValue, yValue, groupValue, string.Concat(new string[]
                        {
                            string.IsNullOrWhiteSpace(hValue) ? null : ("h" + hValue + "i"),
                            string.IsNullOrWhiteSpace(wValue) ? null : ("w" + wValue + "i"),
                            string.IsNullOrWhiteSpace(dValue) ? null : ("d" + dValue + "t")
                        }), localizedValue == "true", defaultValue, translatedValue == null ? 0 : int.Parse(translatedValue)));
                    }
                }
            }
        }

        /// <summary>
        /// Creates a dictionary with the text values for the labels.
        /// </summary>
        private void ReadNameMap(XmlNodeList nodeList)
        {
            // The key is the caption turned into a valid id and the value is the raw caption.
            // Captions that give the same id overwrite earlier ones, so the last wins.
            foreach (XmlNode node in nodeList)
            {
                var caption = GetXmlAttribute(node, "caption");
                scriptVariables[Utils.CreateValidId(caption)] = caption;
            }
        }

        /// <summary>
        /// Fetches the report definition text through Env.FormatNumber, which advances stage by
        /// ref. A null result and any exception are rethrown as one message with the assembly
        /// version, the stage reached and the extracted original message.
        /// </summary>
        string ReadReportPayload()
        {
            int stage = 1;
            try
            {
                string data = Env.FormatNumber(ref stage);

                if (data == null)
                {
                    throw new Exception("getXml from reportdefinimit failed");
                }
                else
                {
                    return data;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to find report definition in {0} at stage {1}. Error message {2}", GetEntryAssemblyVersion(), stage, ExceptionHelper.ExtractMessage(ex)));
            }
        }

        #endregion

    }


}

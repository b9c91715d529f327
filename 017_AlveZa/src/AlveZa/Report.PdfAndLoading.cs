/*
 * Reads a report definition's XML into a ReportContext and into this report's own state: data
 * sources, an ID translation map, header and footer parameter maps, request fields and private
 * fonts. It also merges and cleans layout XML. For PDFs, EncodePdf reloads an incoming PDF,
 * optionally stamps a red vertical notice on every page, and attaches an ALVEZA.XML text holding
 * printer name and settings. PrintPdf uses it either to hand the PDF to the host's local printing
 * path or to print directly with settings from a JSON payload. The remaining members look up data
 * items, sections and fields, add totals, lazily build page-sized elements, and walk the data item
 * tree to place Watermark elements across the sections a column spans.
 */
using DevExpress.Pdf;
using AlveZa.ClientHelpers;
using AlveZa.ReportExport;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Reads the root element's attributes, then dispatches on each child element by name;
        /// children with other names are ignored here. ReadLookups runs over the same children only
        /// after the loop, so it sees the data items, request fields and fonts already loaded.
        /// rootNodes must hold at least one node, because only rootNodes[0] is read.
        /// </summary>
        private void ReadReportBody(ReportContext reportDefinition, XmlNodeList rootNodes)
        {
            string nodeName;
            var root = rootNodes[0];
            ReadReportAttributes(reportDefinition, root.Attributes);
            foreach (XmlNode node in root.ChildNodes)
            {
                nodeName = node.Name;
                if (nodeName == "PageLayout")
                {
                    LoadDataSources(node.ChildNodes);
                    continue;
                }
                if (nodeName == "Translation")
                {
                    // Each Translation element replaces IdMap with a fresh dictionary, so if
                    // several appear only the last one's entries survive.
                    IdMap = new Dictionary<string, string>();
                    LoadIdMap(node.ChildNodes);
                    continue;
                }
                if (nodeName == "Header")
                {
                    // Attributes are split by name prefix. Names starting with "Footer" go only to
                    // the footer map, names starting with "Header" only to the header map, and all
                    // others go to both. For example "HeaderHeight" lands in header only, while
                    // "Font" lands in both.
                    ParameterMap header = new ParameterMap();
                    ParameterMap footer = new ParameterMap();
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        if (!att.Name.StartsWith("Footer"))
                            ApplyAttribute(header, att, string.Empty, reportDefinition.ReportUnit, "Header");
                        if (!att.Name.StartsWith("Header"))
                            ApplyAttribute(footer, att, string.Empty, reportDefinition.ReportUnit, "Footer");
                        // Only the exact value "false" clears IsPrintable; any other value, or a
                        // missing attribute, leaves the existing flag untouched.
                        if (att.Name == "UnlimitedHeight" && att.Value == "false")
                        {
                            reportDefinition.IsPrintable = false;
                        }
                    }
                    // The maps are assigned only when non-empty, so a Header element carrying only
                    // footer attributes leaves PrimaryControls as it was.
                    if (header.Count > 0)
                    {
                        reportDefinition.PrimaryControls = header;
                    }
                    if (footer.Count > 0)
                    {
                        reportDefinition.SecondaryControls = footer;
                    }
                    continue;
                }
                if (nodeName == "DataItem")
                {
                    ParseElements(reportDefinition, node.ChildNodes,  null, null,  null);
                    continue;
                }
                if (nodeName == "RequestFields")
                {
                    // Each request field element becomes one ControlsByName entry keyed by its Id
                    // attribute, or by the empty string when no Id attribute is present.
                    foreach (XmlNode requestField in node.ChildNodes)
                    {
                        string nodeName2;
                        var attributes = new ParameterMap();
                        var target = string.Empty;
                        foreach (XmlAttribute attribute in requestField.Attributes)
                        {
                            nodeName2 = ((XmlNode)attribute).Name;
                            // Id sets the key and is not copied into the map; MinimumRows and
                            // MaximumRows are dropped. Every other attribute falls through to
                            // ApplyAttribute with a null section name.
                            if (!(nodeName2 == "Id"))
                            {
                                if (nodeName2 == "MinimumRows" || nodeName2 == "MaximumRows")
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                target = ((XmlNode)attribute).Value;
                                continue;
                            }

                            ApplyAttribute(attributes, attribute, string.Empty, reportDefinition.ReportUnit,  null);
                        }
                        reportDefinition.ControlsByName.Add(target, attributes);
                    }
                    continue;
                }
                if (nodeName == "Fonts")
                {
                    // Font registration runs under FontHelper._FontSystemLock, so concurrent
                    // reports cannot register private fonts at the same time.
                    lock (FontHelper._FontSystemLock)
                    {
                    foreach (XmlNode fontNode in node.ChildNodes)
                    {
                        // A missing Bytes attribute makes the indexer return null and throws here;
                        // text that is not valid Base64 throws a FormatException from Convert.
                        byte[] fontBytes = Convert.FromBase64String(fontNode.Attributes["Bytes"].Value);
                        // The font name comes from a Name child element, not an attribute, and
                        // falls back to "Arial" when there is no such child.
                        string fontName = fontNode.SelectSingleNode("Name")?.InnerText ?? "Arial";

                            Printer.FontHelper.AddPrivateFont(fontBytes, fontName);
                    }
                    }
                    continue;
                }
            }

            ReadLookups(reportDefinition, root.ChildNodes);
        }

        /// <summary>
        /// Builds a unique temp path of the form temp directory + "sub_obj_" + GUID + extension, so
        /// extension must include its dot. Only subObjName has characters that are invalid in file
        /// names replaced. For example, subObjName "a/b", objName "R1" and ".pdf" give
        /// "&lt;temp&gt;a_b_R1_&lt;guid&gt;.pdf".
        /// </summary>
        private static string BuildTempFilePath(string objName, string subObjName, string extension)
        {
            int invalidIndex;
            // Replace swaps every occurrence of the found character, so each pass removes one
            // distinct invalid character. The loop ends once IndexOfAny finds none.
            while ((invalidIndex = subObjName.IndexOfAny(Path.GetInvalidFileNameChars())) >= 0)
            {
                subObjName = subObjName.Replace(subObjName[invalidIndex], '_');
            }

            return Path.GetTempPath()
                + string.Format("{0}_{1}_", subObjName, objName)
                + Guid.NewGuid().ToString() + extension;
        }

        /// <summary>
        /// Null yields the default. Otherwise only the exact lowercase "true" is true, so "True" or
        /// "1" give false.
        /// </summary>
        private static bool ParseBoolOrDefault(string value, bool defaultValue)
        {
            return value == null ? defaultValue : value == "true";
        }

        /// <summary>
        /// s is a comma list whose entries are either "value" or "n=value". An entry with "n=" sets
        /// the running index to n, and a plain entry takes the next index. The last entry landing
        /// on pos wins because the loop never breaks. For example, "a,5=b,c" gives a at 0, b at 5
        /// and c at 6, so pos 6 returns "c" and pos 1 returns null.
        /// </summary>
        private static string GetValueAtIndex(string s, int pos, string context)
        {
            string[] parts = s.Split(',');
            int counter = 0;
            string found = null;

            foreach (string part in parts)
            {
                string[] nameValue = part.Split('=');
                string result;
                if (nameValue.Length > 1)
                {
                    result = nameValue[1];
                    // The index text is parsed by Utils.ParseInt with "GenerateCode" and the
                    // caller's context. With "n=v=w" only v is taken as the value.
                    counter = Utils.ParseInt("GenerateCode", nameValue[0], context);
                }
                else
                {
                    result = part;
                }

                if (counter == pos)
                {
                    found = result;
                }

                counter++;
            }

            return found;
        }

        //print PDF
        public bool PrintPdf(int reportId, string ObjectPayload, Stream DocumentStream)
        {
            // step records how far the method got and is reported in the wrapping exception. 2 is
            // deserialization, 3 the local settings lookup, the 100s the host's local path, 110 to
            // 112 re-encoding and loading, and 200 and 201 validation and printing.
            int step = 1;
            Payload Payload = null;
            string trayIdentifier = null;
            try
            {
                DesignerHost self = new DesignerHost();
                step = 2;
                Payload = JsonConvert.DeserializeObject<Payload>(ObjectPayload);
                step = 3;

                LocalPrinterSettings settings = null;
                if (self.GetLocalPrinterSettings(Payload.printername, ref trayIdentifier, ref settings, ref step))
                {
                    using (MemoryStream localPdfFileContents = new MemoryStream())
                    {
                        step = 100;
                        string printerSettingsXml = JsonConvert.SerializeObject(settings);
                        step = 101;
                        // The last argument is true, and a watermark is added, when RequestLicense
                        // returns null.
                        EncodePdf(localPdfFileContents, DocumentStream, trayIdentifier, printerSettingsXml, self.RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out _) == null);
                        if (settings.IsPrinterService)
                        {
                            step = 102;
                            self.PrintLocalPdfPrinterService(reportId, Payload.printername, trayIdentifier, localPdfFileContents, printerSettingsXml);
                        }
                        else
                        {
                            step = 103;
                            self.SaveLocalPrint(Path.GetFileName(Payload.objectname) + ".pdf", localPdfFileContents);
                        }
                    }

                    return true;
                }

                // On this path settings holds whatever GetLocalPrinterSettings left, which may be
                // null. Newtonsoft serializes a null object as the text "null", and that text is
                // what gets attached.
                using (MemoryStream localPdfFileContents = new MemoryStream())
                {
                    step = 110;
                    EncodePdf(localPdfFileContents, DocumentStream, trayIdentifier, JsonConvert.SerializeObject(settings), self.RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out _) == null);
                    step = 111;
                    PdfDocumentProcessor processor = new PdfDocumentProcessor();
                    processor.LoadDocument(localPdfFileContents, true);
                    step = 112;
                    // The document title is set only when the payload names an object; otherwise
                    // the loaded title is kept.
                    if (Payload.objectname != null)
                        processor.Document.Title = Payload.objectname;

                    // Duplex true maps to Vertical and false to Simplex. defaultcopies is narrowed
                    // to short, and color and orientation come straight from the payload and its
                    // paper tray.
                    PdfPrinterSettings printerSettings = new PdfPrinterSettings();
                    printerSettings.Settings.PrinterName = Payload.printername;
                    printerSettings.Settings.Duplex = Payload.duplex ? System.Drawing.Printing.Duplex.Vertical : System.Drawing.Printing.Duplex.Simplex;
                    printerSettings.Settings.Copies = (short)Payload.defaultcopies;
                    printerSettings.Settings.DefaultPageSettings.Color = Payload.color;
                    printerSettings.Settings.DefaultPageSettings.Landscape = Payload.papertray.landscape;

                    // The paper source is chosen by matching RawKind; if no source matches, the
                    // printer's default source stays selected.
                    foreach (System.Drawing.Printing.PaperSource source in printerSettings.Settings.PaperSources)
                    {
                        if (source.RawKind == Payload.papertray.papersourcekind)
                        {
                            printerSettings.Settings.DefaultPageSettings.PaperSource = source;
                            break;
                        }
                    }

                    // The paper size is matched by RawKind. A matched custom size is replaced by a
                    // new "custom" size built from the payload's width and height, which
                    // System.Drawing reads as hundredths of an inch. If nothing matches, the
                    // default size is kept.
                    foreach (System.Drawing.Printing.PaperSize size in printerSettings.Settings.PaperSizes)
                    {
                        if (size.RawKind == Payload.papertray.paperkind)
                        {
                            if (size.Kind == System.Drawing.Printing.PaperKind.Custom)
                            {
                                printerSettings.Settings.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("custom",
                                    Payload.papertray.width, Payload.papertray.height);
                            }
                            else
                            {
                                printerSettings.Settings.DefaultPageSettings.PaperSize = size;
                            }

                            break;
                        }
                    }

                    step = 200;
                    // Printing happens only when the settings are valid, for example when the
                    // printer name is known to the system. Otherwise the method falls through and
                    // returns false without throwing.
                    if (printerSettings.Settings.IsValid)
                    {
                        step = 201;
                        processor.Print(printerSettings);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown with printer, tray and step, keeping the original as
                // the inner exception. Payload may still be null if deserialization failed, hence
                // the null-conditional access.
                throw new Exception(string.Format(
                    "Error printing PDF on printer {0} with tray {1}, step {2}:{3}",
                    Payload?.printername, trayIdentifier, step, ex.Message), ex);
            }

            return false;
        }

        /// <summary>
        /// Stamps the text in red on every page's foreground, rotated by -90 degrees so it runs
        /// vertically. Each page gets its own graphics object, drawn in inches through
        /// MixedGraphics. The text is measured first so the rotation can be computed around its
        /// bounding rectangle.
        /// </summary>
        internal static void AddWatermarkToPages(PdfDocumentProcessor processor)
        {
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            using (var font = new System.Drawing.Font("Arial", 20))
            {
                foreach (PdfPage page in processor.Document.Pages)
                {
                    using (var gr = processor.CreateGraphics())
                    {
                        var graphics = new MixedGraphics(null, gr, MixedGraphics.RenderModes.Pdf, false);
                        graphics.PageUnit = GraphicsUnit.Inch;

                        var size = graphics.MeasureString("This PDF is generated by AlveZa", font, int.MaxValue, format);
                        graphics.RotateTranslate(new RectangleF(0, 0, size.Width, size.Height), -90, format);
                        graphics.DrawString("This PDF is generated by AlveZa", font, Brushes.Red, new PointF(0.1f, 0f), format);

                        // Passing 72 for both DPI values maps one drawing inch to 72 PDF points,
                        // matching the Inch page unit set above.
                        gr.AddToPageForeground(page, 72, 72);

                    }
                }
            }
        }

        /// <summary>
        /// Loads inStream, optionally adds the watermark, and attaches a supplement file named
        /// ALVEZA.XML. That file holds three text lines: the number 2, the printer name and the
        /// settings text, with an empty line for null settings. The whole document is then saved to
        /// outStream, and the processor is disposed in the finally block even when loading or
        /// saving fails.
        /// </summary>
        protected static void EncodePdf(System.IO.Stream outStream, System.IO.Stream inStream, string localPrinterName, string localPrinterSettings, bool trialMode)
        {
            PdfDocumentProcessor processor = new PdfDocumentProcessor();
            try
            {
                processor.LoadDocument(inStream, true);

                if (trialMode)
                    AddWatermarkToPages(processor);

                using (MemoryStream stream = new MemoryStream())
                {
                    // StreamWriter over a stream writes UTF-8 without a byte order mark.
                    // WriteLine(null) writes just a line break, so a null printer name leaves the
                    // second line empty.
                    TextWriter writer = new StreamWriter(stream);
                   
                    writer.WriteLine(2);
                    writer.WriteLine(localPrinterName);
                    writer.WriteLine(localPrinterSettings == null ? string.Empty : localPrinterSettings);
                    // Flush must run before ToArray, or the buffered lines would still sit in the
                    // writer and the attachment would be empty or cut short.
                    writer.Flush();
                    processor.AttachFile(new PdfFileAttachment()
                    {
                        CreationDate = System.DateTime.Now,
                        Description = String.Empty,
                        FileName = "ALVEZA.XML",
                        Data = stream.ToArray(),
                        Relationship = PdfAssociatedFileRelationship.Supplement
                    });
                }
                processor.SaveDocument(outStream, true);
            }
            finally
            {
                processor.Dispose();
            }


        }

        /// <summary>
        /// Decides the watermark from the backend's license request, passing the interactive flag
        /// and the build date. A null result means the watermark is added.
        /// </summary>
        public void EncodePdf(System.IO.Stream outStream, System.IO.Stream inStream, string localPrinterName, string localPrinterSettings)
        {
            EncodePdf(outStream, inStream, localPrinterName, localPrinterSettings, Backend.RequestLicense(Interactive, ParseBuildDate(), AlveZa.Properties.Resources.Blacklist, out _) == null);
        }

        /// <summary>
        /// For XRechnung, XRechnung1 and XML profiles, the XML is attached as a plain UTF-8 file:
        /// "alveza.xml" for XML and "xr3.xml" for both XRechnung profiles. The method then returns
        /// early. Any other profile is passed to ZugferdProfileHelper.fs, and that result goes to
        /// the processor's ZUGFeRD invoice attachment together with the given version.
        /// </summary>
        internal static void AttachZugferdData(PdfDocumentProcessor processor, ZugferdProfileHelper.ZugferdProfile sd, PdfZugferdVersion pdfZugferdVersion, string xml)
        {
            if (sd == ZugferdProfileHelper.ZugferdProfile.XRechnung || sd == ZugferdProfileHelper.ZugferdProfile.XRechnung1 || sd == ZugferdProfileHelper.ZugferdProfile.XML)
            {
                var attachmentFile = new PdfFileAttachment();
                attachmentFile.Data = System.Text.Encoding.UTF8.GetBytes(xml);
                attachmentFile.FileName = sd == ZugferdProfileHelper.ZugferdProfile.XML ? "alveza.xml" : "xr3.xml";
                processor.AttachFile(attachmentFile);
                return;
            }

            PdfZugferdConformanceLevel pdfZugferdConformanceLevel = ZugferdProfileHelper.fs(sd);

            processor.Document.AttachZugferdInvoice(System.Text.Encoding.UTF8.GetBytes(xml), pdfZugferdVersion, pdfZugferdConformanceLevel);
        }

        internal static void ConvertToPdfA(Stream saveToStream, Stream CachedDocument, string platformPath)
        {
            // The cached document is rewound first because earlier writes or reads may have left
            // its position at the end; the converter then produces PDF/A-3b.
            CachedDocument.Position = 0;
            PdfDocumentConverter converter = new PdfDocumentConverter(CachedDocument, null, true);
            converter.Convert(PdfCompatibility.PdfA3b);
            converter.SaveDocument(saveToStream);
        }

        /// <summary>
        /// Returns a fixed message when no company name is available, an empty string when a valid
        /// license is found, and otherwise the explanatory text that FindValidLicense passed back
        /// through data.
        /// </summary>
        public static string CheckForValidLicense()
        {
            (string, int) v = DesignerHost.GetCompanyNameAndReportObjectType();

            if (v.Item1 == null)
                return "Report addinToolKit Library object has not been imported.";

            string companyName = v.Item1;
            int reportObjectType = v.Item2;

            string data;
            var license = License.FindValidLicense(companyName, "", reportObjectType, false/*hideError*/, System.DateTime.Now, AlveZa.Properties.Resources.Blacklist, out data);


            if (license != null)
                return string.Empty;

            return data;

        }

        /// <summary>
        /// Returns Backend.GetTotalPages(), or DefaultValue when no backend is attached.
        /// </summary>
        internal int GetCurrentReportId()
        {
            if (Backend == null)
                return DefaultValue;

            return Backend.GetTotalPages();
        }

        /// <summary>
        /// Returns Backend.GetSectionCount(), or DefaultValue when no backend is attached.
        /// </summary>
        internal int GetCurrentPageCount()
        {
            if (Backend == null)
                return DefaultValue;

            return Backend.GetSectionCount();
        }

        public ReportDataItems DataItems => _DataItems;

        /// <summary>
        /// Throws until IsInitialized is set, and names the requested data item in the message.
        /// </summary>
        void EnsureOpen(string DataItemId)
        {
            if (!IsInitialized)
                throw new Exception(string.Format("Object {0} may not be accessed before LoadReportDefinition has been called.", DataItemId));
        }

        public int ReportID { get { return reportId; } set { reportId = value; } }

        /// <summary>
        /// Without a backend the report behaves as a Windows client.
        /// </summary>
        public bool IsWindowsClient
        {
            get
            {
                if (Backend == null)
                    return true;
                return Backend.IsWindowsClient();
            }
        }

        /// <summary>
        /// Requires Backend to be a DesignerHost; otherwise the as cast yields null and the call
        /// throws a NullReferenceException.
        /// </summary>
        public void DownloadDesignNewReportPackage()
        {
            (Backend as DesignerHost).DownloadDesignNewReportPackage();
        }

        /// <summary>
        /// Same precondition as above: Backend must be a DesignerHost.
        /// </summary>
        public void DownloadDesignerDefaultSettings()
        {
            (Backend as DesignerHost).DownloadDesignerDefaultSettings();
        }

        /// <summary>
        /// An unknown id throws. Any exception from the lookup is written to the event log with id
        /// 6 and rethrown by throw, which keeps the original stack trace.
        /// </summary>
        public DataItem GetDataItem(string DataItemId)
        {
            try
            {
                DataItem data;
                if (DataItems.TryGetValue(DataItemId, out data))
                    return data;

                throw new Exception(string.Format("DataItem {0} not found in the problem known.", DataItemId));
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 6);
                throw;
            }

        }

        /// <summary>
        /// Returns a new list of the data items whose AllowShowDataItems contains id; it is empty
        /// when none match.
        /// </summary>
        internal List<DataItem> GetDataItemsByGroup(string id)
        {
            return DataItems.Values.Where(x => x.AllowShowDataItems.Contains(id)).ToList();
        }

        ReportSection FindDataItemElement(string DataItemId, string SegmentId)
        {
            // GetDataItem throws for an unknown data item, so only the section lookup is left to
            // FindSection.
            var DI = GetDataItem(DataItemId);
            return DI.FindSection(SegmentId);
        }

        /// <summary>
        /// Resolves data item, then section, then field; a missing field raises its own exception
        /// after the data item lookup has succeeded.
        /// </summary>
        ReportElement FindDataItemField(string DataItemId, string SegmentId, string Field)
        {
            var s = FindDataItemElement(DataItemId, SegmentId);
            ReportElement r;
            if (s.dataFields.TryGetValue(Field, out r))
                return r;
            throw new Exception(string.Format("The layout was not found for field {0} on segment {1} of data item {2}", Field, DataItemId, SegmentId));
        }

        /// <summary>
        /// Failures from the lookup or from AddTotal2 are logged with event id 5 and rethrown
        /// unchanged.
        /// </summary>
        public void AddTotal(string DataItemId, int TotalNo, decimal Number)
        {
            try
            {
                DataItem data = GetDataItem(DataItemId);
                data.AddTotal2(TotalNo, Number);
            }
            catch (Exception ex)
            {
                WriteEventLog(ex.Message, EventLogEntryType.Error, 5);
                throw;
            }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        bool IsPrintingDisabled()
        {
            return false;
        }

        /// <summary>
        /// Starts the section walk at the top-level data items, those whose Parent is null, with no
        /// start section seen yet.
        /// </summary>
        private void RenderSection(ColumnDefinition column, ReportElement element)
        {
            bool moved = false;
            RenderSectionItems(column, element, null, ref moved);
        }

        /// <summary>
        /// Walks the data item tree depth first. Children of an item are visited when its first
        /// Footer, TransFooter or GroupFooter section is reached, so their sections fall between
        /// the parent's body and its footer. Without such a footer, children are visited after all
        /// the item's sections. moved is shared by reference across the recursion and records that
        /// the column's start section (LeftValue) has been passed. A true result means the end
        /// section (TopValue) was handled, and the whole walk stops.
        /// </summary>
        private bool RenderSectionItems(ColumnDefinition column, ReportElement element, DataItem parent, ref bool moved)
        {
            ParameterMap attributes;
            string languageCodes;

            foreach (DataItem dataItem in DataItems.Values.Where(x => x.Parent == parent))
            {
                bool footerSeen = false;
                foreach (ReportSection section in dataItem.Sections)
                {
                    if (!footerSeen)
                    {
                        if (section.SectionKind == ReportSection.SectionType.Footer ||
                            section.SectionKind == ReportSection.SectionType.TransFooter ||
                            section.SectionKind == ReportSection.SectionType.GroupFooter)
                        {
                            footerSeen = true;
                            if (RenderSectionItems(column, element, dataItem, ref moved))
                                return true;
                        }
                    }

                    if (section.sectionKey != null)
                    {
                        // The box must carry a LanguageCode attribute. Its single quotes are
                        // stripped before IntersectCommaList is matched against "First", "Middle"
                        // or "Last".
                        languageCodes = column.Box.Attributes["LanguageCode"].Replace("'", string.Empty);
                        attributes = new ParameterMap((Dictionary<string, string>)column.Box.Attributes);
                        // Every Watermark element built below is marked with TmpPrintPage set to
                        // "true".
                        attributes["TmpPrintPage"] = "true";
                        if (section.sectionKey == column.LeftValue)
                        {
                            moved = true;
                            // When start and end fall in the same section, one element covers the
                            // full box from Origin to Extent with the codes unchanged, and the
                            // walk ends.
                            if (section.sectionKey == column.TopValue)
                            {
                                attributes["LanguageCode"] = languageCodes;
                                ConnectBlocks(dataItem.DataItemId, section.SectionName, element,
                                    new ReportElement(Printer, column.Box.GetFormattedValue(), "Watermark",
                                        column.Origin.X, column.Origin.Y,
                                        column.Extent.X - column.Origin.X,
                                        column.Extent.Y - column.Origin.Y,
                                        attributes, false),
                                    true);
                                return true;
                            }

                            // In the start section, the element covers from the box's top
                            // (Origin.Y) down to the section's leftOffset. For example, Origin.Y 2
                            // and leftOffset 5 give height 3. It is added only when
                            // IntersectCommaList returns non-null for "First".
                            string firstCodes = IntersectCommaList(languageCodes, "First");
                            if (firstCodes != null)
                            {
                                attributes["LanguageCode"] = firstCodes;
                                ConnectBlocks(dataItem.DataItemId, section.SectionName, element,
                                    new ReportElement(Printer, column.Box.GetFormattedValue(), "Watermark",
                                        column.Origin.X, column.Origin.Y,
                                        column.Extent.X - column.Origin.X,
                                        section.leftOffset - column.Origin.Y,
                                        attributes, false),
                                    true);
                            }
                        }
                        else
                        {
                            if (section.sectionKey == column.TopValue)
                            {
                                // In the end section, the element runs from y 0 down to Extent.Y,
                                // and the walk stops. If IntersectCommaList returns null for
                                // "Last", the section is skipped and the walk goes on.
                                string lastCodes = IntersectCommaList(languageCodes, "Last");
                                if (lastCodes == null)
                                    continue;

                                attributes["LanguageCode"] = lastCodes;
                                ConnectBlocks(dataItem.DataItemId, section.SectionName, element,
                                    new ReportElement(Printer, column.Box.GetFormattedValue(), "Watermark",
                                        column.Origin.X, 0f, column.Extent.X - column.Origin.X,
                                        column.Extent.Y, attributes, false),
                                    true);
                                return true;
                            }

                            // Sections between start and end get an element from y 0 with height
                            // leftOffset, but only when IntersectCommaList returns non-null for
                            // "Middle".
                            if (moved)
                            {
                                string middleCodes = IntersectCommaList(languageCodes, "Middle");
                                if (middleCodes != null)
                                {
                                    attributes["LanguageCode"] = middleCodes;
                                    ConnectBlocks(dataItem.DataItemId, section.SectionName, element,
                                        new ReportElement(Printer, column.Box.GetFormattedValue(), "Watermark",
                                            column.Origin.X, 0f, column.Extent.X - column.Origin.X,
                                            section.leftOffset, attributes, false),
                                        true);
                                }
                            }
                        }
                    }
                }

                if (!footerSeen && RenderSectionItems(column, element, dataItem, ref moved))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the header element once, from currentValues, and caches it in headerItem. It
        /// returns null while currentValues is null, and keeps the first instance even if
        /// currentValues changes later. The box is inset by the printer offset on every side. For
        /// example, LeftMargin 1 and OffsetX 0.25 put x at -0.75 and make the width EffectiveWidth
        /// - 0.5.
        /// </summary>
        private ReportElement GetHeaderItem()
        {
            if (headerItem == null && currentValues != null)
            {
                headerItem = new ReportElement(Printer, "ResultHeader", "ResultHeader",
                    -Printer.LeftMargin + Printer.GetOffsetX(), -Printer.TopMargin + Printer.GetOffsetY(),
                                  Printer.GetEffectiveWidth() - 2 * Printer.GetOffsetX(), Printer.GetEffectiveHeight() - 2 * Printer.GetOffsetY(),
                                  currentValues, false);
            }
            return headerItem;
        }

        /// <summary>
        /// Same lazy, cached construction as the header, built from currentCaptions and stored in
        /// bodyRenderer.
        /// </summary>
        private ReportElement GetFooterItem()
        {
            if (bodyRenderer == null && currentCaptions != null)
            {
                bodyRenderer = new ReportElement(Printer, "ResultFooter", "ResultFooter",
                    -Printer.LeftMargin + Printer.GetOffsetX(), -Printer.TopMargin + Printer.GetOffsetY(),
                                  Printer.GetEffectiveWidth() - 2 * Printer.GetOffsetX(), Printer.GetEffectiveHeight() - 2 * Printer.GetOffsetY(),
                                  currentCaptions, false);
            }
            return bodyRenderer;
        }

        /// <summary>
        /// Created once with an empty parameter map, so unlike the header and footer it never
        /// returns null.
        /// </summary>
        private ReportElement GetBackgroundItem()
        {
            if (backgroundItem == null)
            {
                backgroundItem = new ReportElement(Printer, "VariableInfoHeader", "VariableInfoHeader",
                    -Printer.LeftMargin + Printer.GetOffsetX(), -Printer.TopMargin + Printer.GetOffsetY(),
                                  Printer.GetEffectiveWidth() - 2 * Printer.GetOffsetX(), Printer.GetEffectiveHeight() - 2 * Printer.GetOffsetY(),
                                  new ParameterMap(), false);
            }
            return backgroundItem;
        }

        /// <summary>
        /// Every read of this property sets watermarkPending, even one that changes nothing, and
        /// creates the properties object on first use.
        /// </summary>
        public Report.WatermarkProperties Watermark
        {
            get
            {
                watermarkPending = true;
                return watermark ?? (watermark = new WatermarkProperties());
            }
        }

        /// <summary>
        /// The value is write-only from outside and is read back only through GetWordLayout.
        /// </summary>
        public string WordLayout { set { wordLayout = value; } }

        string GetWordLayout()
        {
            return wordLayout;
        }

        /// <summary>
        /// Loads the layout through the backend. When nothing is returned, it throws unless
        /// ignoreErrors is set, in which case it returns null. On success, only the first
        /// PageLayout child of the root is passed to LoadDataSources.
        /// </summary>
        XmlDocument LoadReportXml(string path, string mediaIdentifier, bool ignoreErrors)
        {

            var template = Backend.LoadXml(path);

            if (template == null)
            {
                if (!ignoreErrors)
                {
                    // Paths containing "_GB_" get a message that leads with the media identifier;
                    // all others get the general wording.
                    if (path.Contains("_") && path.Contains("_GB_"))
                        throw new Exception("Report layout file \"" + path + "\" was not found for media " + mediaIdentifier + ". Has the layout been imported?");

                    throw new Exception("Report layout file \"" + path + "\" was not found. Has the layout been imported for media " + mediaIdentifier + "?");
                }
                return template;
            }

            foreach (XmlNode node in template.ChildNodes[0].ChildNodes)
            {
                if (node.Name == "PageLayout")
                {
                    LoadDataSources(node.ChildNodes);
                    break;
                }
            }
            return template;
        }

        /// <summary>
        /// Recursively removes the DesignerTag attribute from every node in the subtree. Nodes such
        /// as text have null Attributes, which is why that check comes first.
        /// </summary>
        private void RemoveNamedAttributes(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes != null && node.Attributes.GetNamedItem("DesignerTag") != null)
                {
                    node.Attributes.RemoveNamedItem("DesignerTag");
                }

                if (node.HasChildNodes)
                {
                    RemoveNamedAttributes(node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Replaces the template's nodeName element with the client's version, appended as the last
        /// child of the template root. The "//" queries search the whole document, and the old node
        /// must be a direct child of the root for RemoveChild to succeed. Template children whose
        /// Id is not found in the client node are then re-added as new elements.
        /// </summary>
        private void MergeNode(XmlDocument template, XmlDocument clientReportDefinition, string nodeName, string suffix)
        {
            XmlNode clientReportDefinitionNode = clientReportDefinition.SelectSingleNode("//" + nodeName);

            if (clientReportDefinitionNode != null)
            {
                XmlNode templateNode = template.ChildNodes[0].SelectSingleNode("//" + nodeName);
                if (templateNode != null)
                {
                    XmlNode templateNode2 = templateNode.Clone();
                    template.ChildNodes[0].RemoveChild(templateNode);
                    templateNode = templateNode2;
                }

                XmlNode importNode = template.ImportNode(clientReportDefinitionNode, true);

                // With a suffix, attribute values of imported children that start with "DataItem"
                // are extended. For example, "DataItem1" with suffix "_2" becomes "DataItem1_2".
                if (suffix != null)
                {
                    foreach (XmlNode childNode in importNode)
                    {
                        foreach (XmlAttribute attr in childNode.Attributes)
                        {
                            if (suffix != null)
                            {
                                if (attr.Value.StartsWith("DataItem"))
                                    attr.Value += suffix;
                            }
                        }
                    }
                }
                template.ChildNodes[0].AppendChild(importNode);

                if (templateNode != null)
                {
                    // The old node was removed, so this finds the imported one. Each template
                    // child must have an Id attribute, or reading it throws.
                    var newNodeInTemplate = template.ChildNodes[0].SelectSingleNode("//" + nodeName);
                    foreach (XmlNode node in templateNode)
                    {
                        string id = node.Attributes["Id"].Value;

                        if (!clientReportDefinitionNode.InnerXml.Contains("<Id>" + id + "</Id>"))
                        {
                            // Re-added nodes are named from the current child count. If the merged
                            // node has 3 children, the first one added is Section4, the next
                            // Section5.
                            XmlNode newNode = template.CreateNode(XmlNodeType.Element, string.Format("Section{0}", newNodeInTemplate.ChildNodes.Count + 1), string.Empty);
                            foreach (XmlAttribute a in node.Attributes)
                            {
                                newNode.Attributes.Append((XmlAttribute)a.Clone());
                            }
                            newNodeInTemplate.AppendChild(newNode);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Turns each node that has both TableNo and Id into a PrintQueueEntry, unless
        /// printQueueEntries already holds an entry that filter.MatchesItem accepts. Reloading the
        /// same layout therefore adds nothing twice.
        /// </summary>
        private void LoadDataSources(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                ItemNameFilter filter = new ItemNameFilter();
                string tableNo = GetAttributeValue(node, "TableNo");
                filter.ItemName = GetAttributeValue(node, "Id");
                string caption = GetAttributeValue(node, "Caption");
                string description = GetAttributeValue(node, "Description");
                string category = GetAttributeValue(node, "Category");
                string order = GetAttributeValue(node, "Order");
                string sorting = GetAttributeValue(node, "Sorting");
                string where = GetAttributeValue(node, "Where");
                string filterText = GetAttributeValue(node, "Filter");
                string isDefault = GetAttributeValue(node, "Default");
                string copies = GetAttributeValue(node, "Copies");

                if (tableNo != null && filter.ItemName != null && printQueueEntries.FindIndex(filter.MatchesItem) == -1)
                {
                    // Only non-blank parts are joined, because a null part concatenates as empty
                    // text. For example, sorting "No." and where "Type=1" give "SORTING(No.)
                    // WHERE(Type=1)".
                    string tableView =
                        (string.IsNullOrWhiteSpace(sorting) ? null : "SORTING(" + sorting + ") ") +
                        (string.IsNullOrWhiteSpace(order) ? null : "ORDER(" + order + ") ") +
                        (string.IsNullOrWhiteSpace(where) ? null : "WHERE(" + where + ")");

                    // TableNo and Copies are parsed with int.Parse, so non-numeric text throws a
                    // FormatException. A missing Copies becomes 0, and only "true" marks the entry
                    // as default.
                    printQueueEntries.Add(new PrintQueueEntry(int.Parse(tableNo), filter.ItemName, caption, description, category,
                        tableView, isDefault == "true", filterText, copies == null ? 0 : int.Parse(copies)));
                }
            }
        }

        /// <summary>
        /// Maps each id's Utils.CreateValidId form back to the raw id. Two ids with the same valid
        /// form keep the later one, and IdMap must already have been created by the caller.
        /// </summary>
        private void LoadIdMap(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                string id = GetAttributeValue(node, "Id");
                IdMap[Utils.CreateValidId(id)] = id;
            }
        }

        private string GetNextName()
        {
            // step is passed by reference so the backend can report its progress, which then
            // appears in the error message.
            int step = 1;
            try
            {
                string name = Backend.FormatIndex(ref step);
                if (name == null)
                    throw new Exception("The report host did not return a name.");

                return name;
            }
            catch (Exception ex)
            {
                // The original exception is not kept as the inner exception; only its message,
                // extracted by ExceptionHelper, is carried, along with the assembly version and
                // step.
                throw new Exception(string.Format("Could not get the next name (version {0}, step {1}): {2}", GetAssemblyVersion(), step, ExceptionHelper.ExtractMessage(ex)));
            }
        }
    }
}

/*
 * Records an XML trace of a report run and holds the page, paper-source and output settings used
 * to print or export that report. Setting Debugger.OutputFileName opens the trace file with a root
 * element. The Write* methods then add elements for the report, data items, sections and controls,
 * and Close or FinishAndClose ends the file. While no file is open, every write is skipped. In
 * AlveZaPrinterSettings, PrintFor and PrintByFileExtension choose an output type and call
 * PrintDocument, which either records pages for XML or Excel conversion or runs a System.Drawing
 * PrintDocument. AppendPageInfo then post-processes the produced file, converting PostScript to
 * PDF when the Microsoft Print to PDF printer was used.
 */
namespace AlveZa
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    public partial class Report
    {
        public partial class Debugger
        {
            /// <summary>
            /// Assigning a name always starts a new trace file. Reading the property only returns
            /// the path last assigned, even after Close has ended the file.
            /// </summary>
            public string OutputFileName
            {
                get
                {
                    return outputPath;
                }
                set
                {
                    // A writer that is still open gets its document ended and is closed first, so
                    // the previous trace is left as a finished XML file before the field is
                    // replaced below.
                    if (xmlWriter != null)
                    {
                        xmlWriter.WriteEndDocument();
                        xmlWriter.Close();
                    }

                    outputPath = value;
                    // Any existing file at the new path is removed, so each assignment starts an
                    // empty trace.
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    XmlWriterSettings Settings = new XmlWriterSettings();
                    Settings.Indent = true;
                    // Entitize writes newline characters in text and attribute values as character
                    // references, so line breaks in control text survive when the XML is read back
                    // and normalized.
                    Settings.NewLineHandling = NewLineHandling.Entitize;

                    xmlWriter = XmlWriter.Create(outputPath, Settings);
                    xmlWriter.WriteStartDocument();
                    // The root element stays open, so every later element written by this class is
                    // nested inside it until the document is ended.
                    xmlWriter.WriteStartElement(Element.AlveZaReports.ToString());
                }
            }
            /// <summary>
            /// Each member's ToString name is used as an element or attribute name in the trace, so
            /// renaming a member changes the XML that is produced.
            /// </summary>
            public enum Element
            {
                AlveZaReports,
                Report,
                ObjectId,
                LanguageId,
                Definition,
                Pre,
                Post,
                DataItem,
                PreDataItem,
                WriteDataItem,
                PostDataItem,
                DataItemId,
                WriteGroupTotal,
                GroupTotalFieldNo,
                WriteSection,
                OutputSection,
                SectionId,
                Output,
                WriteControl,
                ControlId,
                Text,
                Paper,
                Height,
                Width,
                Top,
                Bottom,
                Left,
                Right,
                PageOffset,
                Debug,
                DataType,
                AddGroupTotalField,
            }
            /// <summary>
            /// Write parameter to debugger output.
            /// </summary>
            /// <param name="Name">String value containing name of parameter.</param>
            /// <param name="Value">String value containing value of parameter.</param>
            public void Write(string Name, string Value)
            {
                // Name must be a valid XML name. The element is written as a child of whichever
                // element is currently open, for example inside an open DataItem or WriteSection.
                if (xmlWriter != null)
                {
                    xmlWriter.WriteElementString(Name, Value);
                }
            }
            /// <summary>
            /// Writes a complete Report element, holding a nested Paper element with the page size
            /// and margins, and closes both before returning. Elements written afterwards, such as
            /// data items, therefore become siblings of Report under the root and not its children.
            /// Numbers are formatted with the current culture's ToString.
            /// </summary>
            internal void WriteReportStart(string Definition, string ObjectId, int LanguageId, AlveZaPrinterSettings PrinterSettings)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.Report.ToString());
                    xmlWriter.WriteAttributeString(Element.ObjectId.ToString(), ObjectId);
                    xmlWriter.WriteAttributeString(Element.LanguageId.ToString(), LanguageId.ToString());
                    xmlWriter.WriteAttributeString(Element.Definition.ToString(), Definition);


                    xmlWriter.WriteStartElement(Element.Paper.ToString());
                    xmlWriter.WriteAttributeString(Element.Width.ToString(), PrinterSettings.PageWidth.ToString());
                    xmlWriter.WriteAttributeString(Element.Height.ToString(), PrinterSettings.PageHeight.ToString());
                    xmlWriter.WriteAttributeString(Element.Top.ToString(), PrinterSettings.TopMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Bottom.ToString(), PrinterSettings.BottomMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Left.ToString(), PrinterSettings.LeftMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Right.ToString(), PrinterSettings.RightMargin.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                }

            }
            /// <summary>
            /// Writes an empty marker element, such as Pre, Post, PreDataItem or PostDataItem, at
            /// the current nesting level.
            /// </summary>
            private void WriteElement(Element Value)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Value.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            /// <summary>
            /// Writes an empty AddGroupTotalField element that records which data item and which
            /// group-total field number were registered.
            /// </summary>
            internal void WriteGroupTotalField(string DataItemId, int GroupTotalFieldNo)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.AddGroupTotalField.ToString());
                    xmlWriter.WriteAttributeString(Element.DataItemId.ToString(), DataItemId);
                    xmlWriter.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), GroupTotalFieldNo.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            internal void WritePreElement()
            {
                WriteElement(Element.Pre);
            }
            /// <summary>
            /// Writes the Post marker and then closes the writer. After this, every write method
            /// does nothing until OutputFileName is assigned again.
            /// </summary>
            internal void FinishAndClose()
            {
                WriteElement(Element.Post);
                Close();
            }
            /// <summary>
            /// Close debugger log-file so it can be opened in other applications.
            /// </summary>
            public void Close()
            {
                // Setting the field to null is what turns later write calls into no-ops. It also
                // lets a later OutputFileName assignment skip ending a document that is already
                // finished.
                if (xmlWriter != null)
                {
                    xmlWriter.Flush();
                    xmlWriter.Close();
                    xmlWriter = null;
                }
            }
            /// <summary>
            /// Opens a DataItem element and leaves it open, writing a PreDataItem marker inside it.
            /// It must be paired with WriteDataItemEnd so that the element nesting stays balanced.
            /// Anything written in between, such as group totals and sections, ends up inside this
            /// DataItem.
            /// </summary>
            internal void WriteDataItemStart(string DataItemId)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.DataItem.ToString());
                    xmlWriter.WriteAttributeString(Element.DataItemId.ToString(), DataItemId);
                    WriteElement(Element.PreDataItem);
                }
            }
            /// <summary>
            /// Writes an empty WriteDataItem element whose only attribute is the language id passed
            /// in.
            /// </summary>
            internal void WriteDataItemValue(string DataItemId, int NextLanguageId)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteDataItem.ToString());
                    xmlWriter.WriteAttributeString(Element.LanguageId.ToString(), NextLanguageId.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            /// <summary>
            /// Writes the PostDataItem marker and then closes the DataItem element that
            /// WriteDataItemStart opened.
            /// </summary>
            internal void WriteDataItemEnd(string DataItemId)
            {
                if (xmlWriter != null)
                {
                    WriteElement(Element.PostDataItem);
                    xmlWriter.WriteEndElement();
                }
            }

            /// <summary>
            /// Writes an empty WriteGroupTotal element carrying only the group-total field number.
            /// </summary>
            internal void WriteGroupTotal2(string DataItemId, int GroupTotalFieldNo)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteGroupTotal.ToString());
                    xmlWriter.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), GroupTotalFieldNo.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            /// <summary>
            /// Records a group total with field number 0.
            /// </summary>
            internal void WriteGroupTotalDefault(string DataItemId)
            {
                WriteGroupTotal2(DataItemId, 0);
            }
            /// <summary>
            /// Opens a WriteSection element and leaves it open. Controls written afterwards nest
            /// inside it. WriteOutputSection later closes it with its second WriteEndElement, so
            /// these two calls must be paired.
            /// </summary>
            internal void WriteSectionStart(string DataItemId, string SectionID)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteSection.ToString());
                    xmlWriter.WriteAttributeString(Element.SectionId.ToString(), SectionID);
                }
            }
            internal void WriteOutputSection(bool Output, float PageOffset)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.OutputSection.ToString());
                    // A bool's ToString gives "True" or "False". Lowercasing turns it into the XML
                    // boolean form, for example "true".
                    xmlWriter.WriteAttributeString(Element.Output.ToString(), Output.ToString().ToLower());
                    xmlWriter.WriteAttributeString(Element.PageOffset.ToString(), PageOffset.ToString());
                    xmlWriter.WriteEndElement();
                    // This second end tag closes the WriteSection element opened by
                    // WriteSectionStart.
                    xmlWriter.WriteEndElement();
                }
            }
            /// <summary>
            /// Text must not be null, because its Length is read. A null DataType leaves out the
            /// DataType attribute.
            /// </summary>
            internal void WriteControl2(string ControlId, string Text, string DataType)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteControl.ToString());
                    xmlWriter.WriteAttributeString(Element.ControlId.ToString(), ControlId);
                    // Each character below code 32 causes every occurrence of that character to be
                    // replaced with '?'. For example, "a\tb\tc" becomes "a?b?c" at the first tab,
                    // and the later tab no longer matches. Most such control characters are not
                    // allowed in XML 1.0 text.
                    for (int i = 0; i < Text.Length; i++)
                    {
                        if (Text[i] < 32) Text = Text.Replace(Text[i], '?');
                    }

                    xmlWriter.WriteAttributeString(Element.Text.ToString(), Text);
                    if (DataType != null)
                    {
                        xmlWriter.WriteAttributeString(Element.DataType.ToString(), DataType);
                    }

                    xmlWriter.WriteEndElement();
                }
            }
        }

        public partial class AlveZaPrinterSettings
        {
            internal bool printOnClient;
            internal int currentPage;
            internal int legacyCount;
            /// <summary>
            /// Filled from the printer on the first OnQueryPageSettings call and reused for every
            /// later page.
            /// </summary>
            internal PrinterSettings.PaperSourceCollection paperSources;
            internal PaperSize paperSize;
            internal PaperSize defaultPaperSize;
            internal bool isLandscape;
            internal List<PageInfo> pageInfos;
            /// <summary>
            /// Built by ApplyLayout, ApplyLayoutForPreview, SetPrinterName and LoadPageSettings.
            /// GetPageLayout throws while it is still null.
            /// </summary>
            private PageLayout pageLayout;
            private string resolvedOutputFile;
            /// <summary>
            /// When non-null, output goes to this path. Several methods then return null instead of
            /// a temporary file name.
            /// </summary>
            private string serverOutputFile;
            internal ExportFormat outputType;
            /// <summary>
            /// Once true, every setter that calls EnsureNotPreCalled throws.
            /// </summary>
            private bool isPreCalled;
            internal float rightMarginValue;
            private string reportObjectId;
            internal bool writesToStream;
            private Stream outputStream;
            /// <summary>
            /// Created by PrintDocument for XML and Excel output. While it is set, AppendPageInfo
            /// skips PDF processing.
            /// </summary>
            internal ReportRecorder reportRecorder;
            internal bool suppressDialog;
            internal bool printerDialogRequested;
            internal string extraOptions;
            private DataProvider lastRequest;
            internal string targetPrinter;
            private FontStyle fontStyle;
            /// <summary>
            /// Maps a page key to a paper bin RawKind. Key 0 is the default, 1 is the first page,
            /// -1 is the last page, and other keys are specific page numbers.
            /// </summary>
            internal Dictionary<int, int> paperSourceByPage;
            private bool requirePaperSource;
            private bool hasCustomValues;
            private DisplayMode pageFormat;
            private string pageFormatName;
            private CopiesMode copiesMode;
            /// <summary>
            /// These static caches are shared by every instance in the process and are filled on
            /// first use.
            /// </summary>
            private static bool? pdfDriverAvailable;
            private static bool? pdfPrinterAvailable;
            /// <summary>
            /// The page's original paper source, captured once, is restored on pages that have no
            /// usable forced source.
            /// </summary>
            private int savedPaperSourceRawKind;
            private PaperSource savedPaperSource;
            /// <summary>
            /// While duplexSetting equals ReportSettings.NotSetValue, PrintDocument leaves the
            /// driver's duplex setting unchanged.
            /// </summary>
            internal string duplexSetting = ReportSettings.NotSetValue;
            internal int copyCount = 1;
            internal float bottomMarginInch = Utils.hInch(2000f);
            internal float leftMarginInch = Utils.hInch(2100f);
            internal float topMarginInch = Utils.hInch(2000f);
            private Bullzip.PdfWriter.PdfSettings pdfSettings = new Bullzip.PdfWriter.PdfSettings();
            /// <summary>
            /// Passed by reference to DataProvider.TryLoadPrintSettings, which may replace it.
            /// </summary>
            internal int pdfFormatCode = 2015;
            private string pageSettingsValue = string.Empty;
            /// <summary>
            /// Kept in step by the PrinterName setter. When true, the getter returns an empty
            /// string whatever targetPrinter holds.
            /// </summary>
            private bool printerNameEmpty = true;
            internal string fontFamilyName = Printing.DefaultFontName;
            private float fontPointSize = Printing.DefaultFontSize;
            /// <summary>
            /// -1 means no paper source is forced for the next page.
            /// </summary>
            private int forcedPaperSource = -1;

            /// <summary>
            /// Assigning null through PrinterName leaves targetPrinter null and marks the name as
            /// empty.
            /// </summary>
            protected internal AlveZaPrinterSettings(string ObjectId)
            {
                reportObjectId = ObjectId;
                PrinterName = null;
            }

            private static Dictionary<string, PrinterCacheEntry> printerCache = new Dictionary<string, PrinterCacheEntry>();

            /// <summary>
            /// Concatenates the printer name, the duplex text, "True" or "False" for landscape, and
            /// the default paper size text. For example, "Office", "Vertical", landscape and no
            /// default size give "OfficeVerticalTrue", because a null paper size adds nothing.
            /// </summary>
            internal string BuildCacheKey(String PrinterName)
            {
                return PrinterName + Duplex + Landscape.ToString() + defaultPaperSize?.ToString();
            }

            /// <summary>
            /// Compares the name with every PaperKind name, ignoring case, and takes the first
            /// match as RawKind. For example, "a4" matches PaperKind.A4. A name with no match keeps
            /// the kind that the PaperSize constructor set.
            /// </summary>
            internal static PaperSize CreatePaperSize(string Name, int Width, int Height)
            {
                PaperSize CustomerPaperSize = new PaperSize(Name, Width, Height);
                foreach (PaperKind paper in Enum.GetValues(typeof(PaperKind)))
                {
                    if (String.Compare(Name, paper.ToString(), true) == 0)
                    {
                        CustomerPaperSize.RawKind = (int)paper;
                        return CustomerPaperSize;
                    }
                }
                return CustomerPaperSize;
            }
            /// <summary>
            /// Returns true if PrinterResolution is not 0,0
            /// </summary>
            private static bool TryGetResolution(PrinterResolution r, out int X, out int Y)
            {
                // A missing or non-positive axis takes the other axis's value. For example, (0,
                // 600) becomes (600, 600) and returns true, while (0, 0) stays zero and returns
                // false.
                X = r.X;
                Y = r.Y;

                if (X <= 0) X = Y;
                if (Y <= 0) Y = X;

                return (X > 0);
            }
            /// <summary>
            /// Uses the document's default resolution when that is usable. Otherwise it tries each
            /// resolution the printer reports.
            /// </summary>
            internal static void GetResolution(PrintDocument Pd, out int X, out int Y)
            {
                if (TryGetResolution(Pd.DefaultPageSettings.PrinterResolution, out X, out Y))
                {
                    return; // Not missing
                }

                foreach (PrinterResolution r in Pd.PrinterSettings.PrinterResolutions)
                {
                    // Each candidate is stored on the document before it is tested. On success,
                    // the default page settings hold the resolution that was chosen. On failure,
                    // they hold the last one tried, and that is the value the exception message
                    // reports.
                    Pd.DefaultPageSettings.PrinterResolution = r;
                    if (TryGetResolution(r, out X, out Y))
                    {
                        return;
                    }
                }

                // No resolution was found to be valid
                throw new Exception(StringLookup.GetString(StringLookup.StringId.PROMISSING_RESOLUTION, Pd.DefaultPageSettings.PrinterResolution.X, Pd.DefaultPageSettings.PrinterResolution.Y));
            }

            private PageLayout GetPageLayout()
            {
                // Every offset, printable-size and page-range read depends on one of the
                // layout-building methods having run first.
                if (pageLayout == null) throw new Exception(StringLookup.GetString(StringLookup.StringId.PCALCMARGINSFAIL));
                return pageLayout;
            }
            private void SetPageLayout(PageLayout s)
            {
                pageLayout = s;
            }
            internal void ApplyLayout()
            {
                // paperSize is passed by reference, so the PageLayout constructor may replace it.
                // The final argument is false here and true in the preview variant below.
                SetPageLayout(new PageLayout(PrinterName, outputType, ref paperSize, defaultPaperSize, leftMarginInch, topMarginInch, false));
            }
            internal void ApplyLayoutForPreview()
            {
                SetPageLayout(new PageLayout(PrinterName, outputType, ref paperSize, defaultPaperSize, leftMarginInch, topMarginInch, true));
            }
            /// <summary>
            /// Calculate and cache margins for specified printer and printer options
            /// </summary>
            /// <param name="PrinterName"></param>
            internal void SetPrinterName(string PrinterName)
            {
                // The property is set first, but the layout below receives the argument itself. A
                // null argument therefore reaches PageLayout as null, even though the property
                // then reads as an empty string.
                this.PrinterName = PrinterName;

                SetPageLayout(new PageLayout(PrinterName, outputType, ref paperSize, defaultPaperSize, leftMarginInch, topMarginInch, false));
            }
            /// <summary>
            /// Expects tab-separated Name=Value pairs. For example,
            /// "Landscape=true\tLeftMargin=12.5" sets isLandscape to true and leftMarginInch to
            /// 12.5. Numbers are parsed with the invariant culture, so "12.5" works under any
            /// locale. Unknown names are ignored. A known name without '=' throws on v[1]. Margins
            /// are written straight to the fields, which bypasses the PreCalled guard.
            /// </summary>
            internal void ParseSettings(string optionString)
            {
                foreach (string Option in optionString.Split('\t'))
                {
                    string[] v = Option.Split('=');
                    switch (v[0])
                    {
                        case ("Landscape"): Landscape = Boolean.Parse(v[1]); break;
                        case ("Duplex"): Duplex = v[1]; break;
                        case ("RightMargin"): rightMarginValue = Single.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture); break;
                        case ("LeftMargin"): leftMarginInch = Single.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture); break;
                        case ("TopMargin"): topMarginInch = Single.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture); break;
                        case ("BottomMargin"): bottomMarginInch = Single.Parse(v[1], System.Globalization.CultureInfo.InvariantCulture); break;

                    }
                }
            }

            /// <summary>
            /// Builds the layout from the PageSettings string. The PageLayout constructor may
            /// change landscape, duplex, copies and paper size through its ref arguments, and it
            /// fills printerResolution.
            /// </summary>
            internal void LoadPageSettings()
            {
                int printerResolution = 0;
                SetPageLayout(new PageLayout(PrinterName, ref isLandscape, ref duplexSetting, ref copyCount, ref paperSize, ref printerResolution, PageSettings, false));
                // A non-zero value from the layout becomes the default paper source, under page
                // key 0.
                if (printerResolution != 0)
                {
                    DefaultPaperSource = printerResolution;
                }
                // From here on, guarded setters throw. Calling LoadPageSettings a second time also
                // throws, because the PreCalled setter checks the flag before setting it.
                PreCalled = true;
            }
            /// <summary>
            /// Name of printer or one of the special destinations: Excel, Word, PDF or Xml
            /// </summary>
            public string PrintTo
            {
                // For Excel, Word, PDF and Xml, this returns the enum name, for example "PDF".
                // Stream output returns the application server id. Otherwise it returns the
                // printer name, or an empty string when none is set.
                get
                {
                    if (outputType == ExportFormat.Excel ||
                        outputType == ExportFormat.Word ||
                        outputType == ExportFormat.PDF ||
                        outputType == ExportFormat.Xml)
                    {
                        return outputType.ToString();
                    }
                    else
                    {
                        if (writesToStream)
                        {
                            return CommunicationService.AppServerId;
                        }
                        else
                        {
                            return targetPrinter ?? string.Empty;
                        }
                    }
                }
            }

            /// <summary>
            /// Height of page in hundredths of an inch.
            /// </summary>
            public float PageHeight
            {
                get
                {
                    // Reads paperSize directly and ignores Landscape. GetPrintHeight and
                    // GetPrintWidth swap the dimensions for landscape pages.
                    return paperSize.Height;
                }
            }
            /// <summary>
            /// Width of page in hundredths of an inch.
            /// </summary>
            public float PageWidth
            {
                get
                {
                    return paperSize.Width;
                }
            }
            /// <summary>
            /// Is it a landscape or portrait printer.
            /// </summary>
            public bool Landscape
            {
                get
                {
                    return this.isLandscape;
                }
                set
                {
                    this.isLandscape = value;
                }
            }
            /// <summary>
            /// Description of the duplex values can be found at MSDN at http://msdn2.microsoft.com/en-us/library/system.drawing.printing.duplex.aspx.
            /// </summary>
            public string Duplex
            {
                get
                {
                    return this.duplexSetting;
                }
                set
                {
                    // A null value keeps the previous setting. Any other value must be NotSetValue
                    // or a System.Drawing.Printing.Duplex name, because PrintDocument parses it
                    // with Enum.Parse.
                    if (value != null) this.duplexSetting = value;
                }
            }
            /// <summary>
            /// Number of copies that should be printed.
            /// </summary>
            public int Copies
            {
                get
                {
                    return this.copyCount;
                }
                set
                {
                    // The value is not checked here. PrintDocument passes it to the driver as a
                    // short, and only for the Default and UseDriver copies modes.
                    this.copyCount = value;
                }
            }

            /// <summary>
            /// This and the three getters below read from the current PageLayout, so each of them
            /// throws while no layout has been built.
            /// </summary>
            internal float GetOffsetX()
            {
                return GetPageLayout().OffsetX;
            }

            internal float GetOffsetY()
            {
                return GetPageLayout().OffsetY;
            }

            internal float GetPrintableWidth()
            {
                return GetPageLayout().abm;
            }
            internal float GetPrintableHeight()
            {
                return GetPageLayout().abn;
            }

            public bool ShowPrinterDialog
            {
                get
                {
                    return printerDialogRequested;
                }
            }

            /// <summary>
            /// Returns true only when there is no export format, the dialog is not suppressed, and
            /// output either does not go to a stream or is printed on the client. For example,
            /// stream output with printOnClient false always returns false.
            /// </summary>
            internal bool CanPrintDirectly()
            {
                if (outputType == ExportFormat.None)
                {
                    if (!writesToStream || writesToStream && printOnClient)
                    {
                        return !suppressDialog;
                    }
                }
                return false;
            }

            internal bool LoadRequest(DataProvider mgr)
            {
                // The request is kept. DataProvider.TryLoadPrintSettings fills output file, output
                // type, stream, flags, PDF format code and options through ref arguments.
                lastRequest = mgr;
                string PrinterName = null;
                if (mgr.TryLoadPrintSettings(ref PrinterName, ref serverOutputFile, ref outputType, ref outputStream, ref writesToStream, ref suppressDialog, ref printerDialogRequested, ref pdfFormatCode, ref extraOptions, printOnClient))
                {
                    // The printer name is replaced only when the request supplies one. Otherwise
                    // the current name is kept.
                    if (PrinterName != null)
                        this.PrinterName = PrinterName;
                    return true;
                }
                else
                {
                    return false;
                }
            }


            private void EnsureNotPreCalled(string Name)
            {
                // Throws ILLEGALSETTING with the setting's name once PreCalled has been set.
                if (isPreCalled) throw new Exception(StringLookup.GetString(StringLookup.StringId.ILLEGALSETTING, Name));
            }
            protected internal bool PreCalled
            {
                set
                {
                    EnsureNotPreCalled("PreCalled");
                    isPreCalled = value;
                }
            }
            /// <summary>
            /// This setter is not guarded. LoadPageSettings reads the value when it builds the
            /// layout.
            /// </summary>
            public string PageSettings
            {
                get
                {
                    return pageSettingsValue;
                }
                set
                {
                    pageSettingsValue = value;
                }
            }
            /// <summary>
            /// Name of the printer it should be printed to - empty if no printer is set.
            /// </summary>
            public string PrinterName
            {
                get
                {
                    // Never returns null: an unset name, whether null or empty, reads as an empty
                    // string.
                    if (!printerNameEmpty)
                    {
                        return targetPrinter;
                    }
                    return string.Empty;
                }
                set
                {
                    // An empty string is stored as null, and both null and empty mark the name as
                    // empty.
                    targetPrinter = value == string.Empty ? null : value;
                    printerNameEmpty = string.IsNullOrEmpty(value);
                }
            }
            public string PrintToServerFileName
            {
                get
                {
                    // A null server file reads as an empty string, while the field itself stays
                    // null. Other methods test the field for null to choose file or temporary
                    // output.
                    return (serverOutputFile == null) ? string.Empty : serverOutputFile;
                }
                set
                {
                    EnsureNotPreCalled("FileName");
                    serverOutputFile = value;
                }
            }

            internal string GetResolvedOutputFile()
            {
                return resolvedOutputFile;
            }

            /// <summary>
            /// Sets font family.
            /// </summary>
            public string FontName
            {
                get
                {
                    return fontFamilyName;
                }
                set
                {
                    EnsureNotPreCalled("FontName");
                    fontFamilyName = value;
                }
            }
            /// <summary>
            /// Sets font size.
            /// </summary>
            public float FontSize
            {
                get
                {
                    return fontPointSize;
                }
                set
                {
                    EnsureNotPreCalled("FontSize");
                    fontPointSize = value;
                }
            }

            internal FontStyle GetFontStyle()
            {
                return fontStyle;
            }

            internal void SetFontStyle(FontStyle value)
            {
                fontStyle = value;
            }


            /// <summary>
            /// Source the printer should use for the first page.
            /// </summary>
            public int FirstPagePaperSource
            {
                // Key 1 in the per-page map. Reading it falls back to the default key 0 and then
                // to -1, as described in GetPaperSource.
                get { return GetPaperSource(1); }
                set { PaperSource(value, 1); }
            }
            /// <summary>
            /// Default source the printer should use.
            /// </summary>
            public int DefaultPaperSource
            {
                // Key 0 is the fallback source for every page that has no entry of its own.
                get { return GetPaperSource(0); }
                set { PaperSource(value, 0); }
            }

            /// <summary>
            /// Source the printer should use for the last page.
            /// </summary>
            public int LastPagePaperSource
            {
                // Key -1. Reading it through this property finds the -1 entry directly, because
                // GetPaperSource looks up the page number itself second.
                get { return GetPaperSource(-1); }
                set { PaperSource(value, -1); }
            }
            /// <summary>
            /// PaperSource the specified page in the report should be printed from.
            /// </summary>
            /// <param name="PaperBinNo"></param>
            /// <param name="PageNo"></param>
            public void PaperSource(int PaperBinNo, int PageNo)
            {
                // Bin numbers of 0 or below are ignored, so an entry can be replaced but never
                // removed. The map is created on the first valid call. While it is null,
                // ApplyPaperSource and OnQueryPageSettings do nothing.
                if (PaperBinNo > 0)
                {
                    if (paperSourceByPage == null)
                    {
                        paperSourceByPage = new Dictionary<int, int>();
                    }
                    int PageNo1;
                    if (paperSourceByPage.TryGetValue(PageNo, out PageNo1))
                    {
                        paperSourceByPage[PageNo] = PaperBinNo;
                    }
                    else
                    {
                        paperSourceByPage.Add(PageNo, PaperBinNo);
                    }
                }
            }
            /// <summary>
            /// PaperSource specified page should be printed from
            /// </summary>
            /// <param name="PaperBinNo"></param>
            public void PaperSource(int PaperBinNo)
            {
                PaperSource(PaperBinNo, 0);
            }
            /// <summary>
            /// Lookup order: the last-page key -1 when LastPage is true, then the exact page
            /// number, then the default key 0, and otherwise -1. For example, with {0:7, 1:15,
            /// -1:4}, page 1 gives 15, page 3 gives 7, page 3 as the last page gives 4, and an
            /// empty map gives -1.
            /// </summary>
            public int GetPaperSource(int PageNo, bool LastPage = false)
            {
                if (paperSourceByPage != null)
                {
                    int result = -1;
                    if (LastPage && paperSourceByPage.TryGetValue(-1, out result))
                    { return result; }
                    else if (paperSourceByPage.TryGetValue(PageNo, out result))
                    { return result; }
                    else if (paperSourceByPage.TryGetValue(0, out result))
                    { return result; }
                }
                return -1;
            }
            internal void ApplyPaperSource(int PageNo, bool LastPage)
            {
                if (paperSourceByPage != null)
                {
                    // Stores the source for the page as the forced source, which the next
                    // QueryPageSettings event applies to the printer page settings.
                    SetForcedPaperSource(GetPaperSource(PageNo, LastPage));
                }
            }

            public bool ValidatePaperSource
            {
                get
                {
                    // When true, a forced source that the printer lacks throws on printer output.
                    // XML, Excel and PDF output types are exempt.
                    return requirePaperSource;
                }
                set
                {
                    requirePaperSource = value;
                }
            }
            /// <summary>
            /// PaperSource that should be used when printing the current page
            /// </summary>
            internal int GetForcedPaperSource()
            {
                return forcedPaperSource;
            }

            internal void SetForcedPaperSource(int value)
            {
                forcedPaperSource = value;
            }

            /// <summary>
            /// Sets a value in the PDF writer settings.
            /// </summary>
            /// <param name="Name"></param>
            /// <param name="Value"></param>
            public void SetValue(string Name, string Value)
            {
                // Any call marks custom values as present. ResolvePrinterName then requires the
                // Microsoft Print to PDF printer, because pdfSettings is used only in
                // AppendPageInfo's conversion for that printer.
                hasCustomValues = true;
                pdfSettings.SetValue(Name, Value);
            }


            protected internal float Inch(float hInch)
            {
                // Converts hundredths of an inch to inches. For example, 250 becomes 2.5.
                return hInch / 100f;
            }

            /// <summary>
            /// Bottom margin.
            /// </summary>
            public float BottomMargin
            {
                get
                {
                    return bottomMarginInch;
                }
                set
                {
                    // This and the other margin setters below throw once PreCalled is set. Values
                    // are stored in the same units in which the caller gives them.
                    EnsureNotPreCalled("BottomMargin");
                    bottomMarginInch = value;
                }
            }
            /// <summary>
            /// Top margin.
            /// </summary>
            public float TopMargin
            {
                get
                {
                    return topMarginInch;
                }
                set
                {
                    EnsureNotPreCalled("TopMargin");
                    topMarginInch = value;
                }
            }
            /// <summary>
            /// Left margin.
            /// </summary>
            public float LeftMargin
            {
                get
                {
                    return leftMarginInch;
                }
                set
                {
                    EnsureNotPreCalled("LeftMargin");
                    leftMarginInch = value;
                }
            }
            /// <summary>
            /// Right margin.
            /// </summary>
            public float RightMargin
            {
                get
                {
                    return rightMarginValue;
                }
                set
                {
                    EnsureNotPreCalled("RightMargin");
                    rightMarginValue = value;
                }
            }

            internal float GetPrintHeight()
            {
                // For a landscape page the paper dimensions swap. For example, 850 by 1100 paper
                // gives a print height of 850 and a print width of 1100.
                if (!Landscape)
                {
                    return PageHeight;
                }
                else
                {
                    return PageWidth;
                }
            }

            internal float GetPrintWidth()
            {
                if (!Landscape)
                {
                    return PageWidth;
                }
                else
                {
                    return PageHeight;
                }
            }

            internal DisplayMode GetPageFormat()
            {
                return pageFormat;
            }

            internal void SetPageFormat(DisplayMode value)
            {
                EnsureNotPreCalled("PageFormat");
                pageFormat = value;
            }

            internal string GetPageFormatName()
            {
                return pageFormatName;
            }

            internal void SetPageFormatName(string value)
            {
                this.pageFormatName = value;
            }

            internal CopiesMode GetCopiesMode()
            {
                return copiesMode;
            }

            internal void SetCopiesMode(CopiesMode value)
            {
                EnsureNotPreCalled("CopiesMode");
                copiesMode = value;
            }

            protected internal System.Drawing.RectangleF BoxF(float x, float y, float w, float h)
            {
                // Shifts by the margin minus the layout's printer offset, then scales to inches.
                // For example, x 100, left margin 50 and OffsetX 25 give 125, which becomes 1.25.
                // Width and height are only scaled.
                return new System.Drawing.RectangleF(Inch(x + leftMarginInch - GetPageLayout().OffsetX), Inch(y + topMarginInch - GetPageLayout().OffsetY), Inch(w), Inch(h));
            }

            /// <summary>
            /// Bottom of printable part of paper.
            /// </summary>
            protected internal float End()
            {
                // For example, a print height of 1100 with top margin 50 and bottom margin 60
                // gives 990.
                return GetPrintHeight() - topMarginInch - bottomMarginInch;
            }

            /// <summary>
            /// Space left from specified offset to bottom of printable part of paper
            /// </summary>
            /// <param name="Offset"></param>
            /// <returns></returns>
            protected internal float SpaceLeft(float Offset)
            {
                // For example, a print height of 1100, an offset of 300 and margins of 50 and 60
                // leave 690.
                return GetPrintHeight() - Offset - topMarginInch - bottomMarginInch;
            }

            protected internal bool UsePfdPrinter()
            {
                // True for PDF and Word output, and for stream output that is rendered on the
                // server and not the client.
                return (outputType == ExportFormat.PDF
                    || outputType == ExportFormat.Word
                    || (writesToStream && !printOnClient));
            }

            protected internal string PdfFileName(string ObjectId)
            {
                // Word output gets ".docx" and every other type ".pdf".
                return Report.BuildTempFilePath(String.Empty, ObjectId, outputType == ExportFormat.Word ? ".docx" : ".pdf");
            }

            /// <summary>
            /// Converts the printed file and copies it to the output stream when one is set.
            /// </summary>
            /// <param name="PrintedToFileName"></param>
            protected internal string Print(string PrintedToFileName, string ObjectId)
            {
                // When a stream is set, the finished file is copied into it and deleted, and null
                // is returned, so the caller gets no path. Without a stream, the path from
                // AppendPageInfo is returned.
                string result = AppendPageInfo(PrintedToFileName, ObjectId);
                if (outputStream != null && result != null)
                {
                    Stream Stream = File.OpenRead(result);
                    Stream.CopyTo(outputStream);
                    Stream.Close();
                    File.Delete(result);
                    return null;
                }
                return result;
            }

            internal string PrintFor(ExportFormat OutputType, string PrintedToFileName, PrintPageEventHandler PrintPageHandler, PrintEventHandler PrintEventHandler)
            {
                // The output type is switched only for this call and restored at the end. If any
                // step throws, the restore is skipped and the temporary type stays in place.
                ExportFormat SaveOutputType = outputType;
                if (OutputType == ExportFormat.Excel)
                {
                    // Excel output does not need a PDF printer, so only the layout is rebuilt for
                    // the current name.
                    SetPrinterName(PrinterName);
                    outputType = OutputType;
                }
                else
                {
                    outputType = OutputType;
                    // For other types, a PDF printer is chosen first, which throws when none is
                    // installed, and the layout is rebuilt for it.
                    ResolvePrinterName();
                    SetPrinterName(PrinterName);
                }

                string ProcessedFileName = PrintDocument(PrintedToFileName, PrintPageHandler, PrintEventHandler);
                string DotNetPrinterDLLFileName = AppendPageInfo(ProcessedFileName, PrintedToFileName);

                outputType = SaveOutputType;
                return DotNetPrinterDLLFileName;
            }

            private int GetTimeoutMilliseconds()
            {
                // Defaults to 3,600,000 ms, which is one hour. A value named PdfPrintTimeout under
                // the machine registry key overrides it, and a value that cannot be converted
                // leaves the default in place.
                int TimeoutMilliseconds = 3600000;
                object o = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\AlveZa\Reports", "PdfPrintTimeout", null);
                if (o != null)
                {
                    try
                    {
                        TimeoutMilliseconds = Convert.ToInt32(o);
                    }
                    catch { }
                }

                return TimeoutMilliseconds;
            }
            /// <summary>
            /// Converts the printed PostScript file to PDF when the Microsoft Print to PDF printer is used.
            /// </summary>
            private string AppendPageInfo(string PrintedToFileName, string ObjectId)
            {
                // When a recorder exists, as after XML or Excel output from PrintDocument,
                // conversion is skipped. It returns null when the output went to a server file and
                // the given file otherwise.
                if (this.reportRecorder != null)
                {
                    if (serverOutputFile != null) return null;
                    return PrintedToFileName;
                }
                if (UsePfdPrinter())
                {
                    // Only the Microsoft Print to PDF printer produces an intermediate file that
                    // needs converting here. Other PDF printers already wrote their final file.
                    if (PrinterName == "Microsoft Print to PDF")
                    {
                        FileVersionInfo pdfVerInfo = Bullzip.PdfWriter.PdfUtil.GetPrinterVersionInfo(this.PrinterName);
                        // Versions below 10.23 are rejected. For example, 10.22 and 9.x throw,
                        // while 10.23 and 11.0 pass.
                        if (pdfVerInfo.FileMajorPart < 10 || (pdfVerInfo.FileMajorPart == 10 && pdfVerInfo.FileMinorPart < 23))
                        {
                            throw new Exception(string.Format(
                                "The installed Microsoft Print To PDF printer (v{0}.{1}) does not have the required version (PDF API version {2} minor build version {3} or higher), which is included in version 10.0.15063." +
                                "Try this patch from Microsoft: https://support.microsoft.com/en-us/kb/4018558", pdfVerInfo.FileMajorPart, pdfVerInfo.FileMinorPart, 10, 23));
                        }
                        var pdfc = new Bullzip.PdfWriter.PdfInternal.PostScriptConverter();
                        
                        pdfc.PostScriptFile = PrintedToFileName;
                        // Without a server file, the output goes to a temporary path built from
                        // ObjectId.
                        pdfc.OutputFile = serverOutputFile == null ? Report.BuildTempFilePath(String.Empty, ObjectId, Report.PrintziOutputFile) : serverOutputFile;

                        // The output folder must already exist. If it does not, a
                        // DirectoryNotFoundException is thrown before any conversion.
                        if(!Directory.Exists(Path.GetDirectoryName(pdfc.OutputFile)))
                        {
                            throw new DirectoryNotFoundException(string.Format("Invalid setting AlveZa.Reports\\PdfPrintTimeout registry setting '{0}'", Path.GetDirectoryName(pdfc.OutputFile)));

                        }
                        pdfc.PrinterName = this.PrinterName;
                        pdfc.TimeoutMilliseconds = GetTimeoutMilliseconds();
                        // The setting named "fape" is set before conversion and cleared only after
                        // a successful Convert.
                        pdfSettings.SetValue("fape", "true");
                        switch (this.outputType)
                        {
                            case ExportFormat.Word:
                                // Word output adds one more setting to the shared pdfSettings,
                                // which stays on it for later calls, and then continues with the
                                // same conversion code as PDF.
                                pdfSettings.SetValue("optimizeforlargestdocument", "prodocx");
                                goto case ExportFormat.None;
                            case ExportFormat.None:
                            case ExportFormat.PDF:
                                pdfc.PdfSettings = pdfSettings;
                                pdfc.Convert();
                                pdfc.PdfSettings.SetValue("fape", string.Empty);
                                // The intermediate input file is deleted once it has been
                                // converted. The caller gets the output path, or null when the
                                // output went to the server file.
                                File.Delete(PrintedToFileName);
                                return serverOutputFile == null ? pdfc.OutputFile : null;
                            default:
                                throw new Exception("Internal error");
                        }
                    }
                    else
                    {
                        // A PDF file written by a different PDF printer is returned as it is, or
                        // null when it was written to the server file.
                        return serverOutputFile == null ? PrintedToFileName : null;
                    }
                }
                // Output that is not PDF, Word or server-side stream output passes through
                // unchanged.
                return PrintedToFileName;
            }

            internal string BuildOutputFileName(string FileName)
            {
                string Extension;
                // None and PDF both map to ".pdf". Any type not listed, such as PrintOnServer,
                // takes Report.PrintziOutputFile as its extension.
                switch (outputType)
                {
                    case ExportFormat.Excel: Extension = ".xlsx"; break;
                    case ExportFormat.Word: Extension = ".docx"; break;
                    case ExportFormat.Xml: Extension = ".xml"; break;
                    case ExportFormat.None:
                    case ExportFormat.PDF: Extension = ".pdf"; break;
                    default: Extension = Report.PrintziOutputFile; break;
                }

                // A null name gives the report object id plus the extension. Any other name keeps
                // its folder and base name but gets the new extension. For example,
                // "C:\out\sales.txt" with Excel becomes "C:\out\sales.xlsx", and "report" with PDF
                // becomes "report.pdf".
                if (FileName == null)
                {
                    FileName = reportObjectId + Extension;
                }
                else
                {
                    FileName = (Path.GetDirectoryName(FileName) == String.Empty ? String.Empty : Path.GetDirectoryName(FileName) + @"\") + Path.GetFileNameWithoutExtension(FileName) + Extension;
                }

                return FileName;
            }

            internal void ResolveOutputFile()
            {
                // resolvedOutputFile starts as null, so the first call gives the object id plus
                // the extension. Later calls re-apply the extension for whatever the output type
                // is then.
                resolvedOutputFile = BuildOutputFileName(resolvedOutputFile);
            }

            private static bool HasPdfDriver()
            {
                // Report.agl is called once per process with the preview PDF printer id, and its
                // answer, true or false, is cached.
                if (!pdfDriverAvailable.HasValue)
                {
                    pdfDriverAvailable = Report.agl(PreviewPdfPrinterId);
                }
                return pdfDriverAvailable.Value;
            }

            private static bool HasPdfPrinter()
            {
                // Only a positive answer is cached. While the answer is false, each call checks
                // again, so a printer installed later is found.
                if (!pdfPrinterAvailable.HasValue || !pdfPrinterAvailable.Value)
                {
                    pdfPrinterAvailable = Report.agl("Microsoft Print to PDF");
                }
                return pdfPrinterAvailable.Value;
            }

            /// <summary>
            /// Returns the PDF printer to use for the output type, or null if none is available.
            /// </summary>
            internal static string ResolvePrinterFor(ExportFormat d, bool RequireMicrosoftPrinter)
            {
                string name;
                // Word output, or any call that requires the Microsoft printer, accepts only
                // Microsoft Print to PDF. Otherwise the preview PDF printer is preferred and
                // Microsoft Print to PDF is used as a fallback. For example, PDF output with both
                // installed gets the preview printer.
                if (d == ExportFormat.Word || RequireMicrosoftPrinter)
                {
                    name = HasPdfPrinter() ? "Microsoft Print to PDF" : null;
                }
                else if (HasPdfDriver())
                {
                    name = PreviewPdfPrinterId;
                }
                else if (HasPdfPrinter())
                {
                    name = "Microsoft Print to PDF";
                }
                else
                {
                    name = null;
                }

                return name;
            }

            internal static string RequirePrinterFor(ExportFormat d, bool RequireMicrosoftPrinter)
            {
                string name = ResolvePrinterFor(d, RequireMicrosoftPrinter);
                if (name != null)
                {
                    return name;
                }
                // The message depends on which printers were acceptable: only the Microsoft
                // printer, or either of the two.
                if (d == ExportFormat.Word || RequireMicrosoftPrinter)
                {
                    throw new Exception(StringLookup.GetString(StringLookup.StringId.MISSINGXPSPRINTER, "Microsoft Print to PDF"));
                }
                throw new Exception(StringLookup.GetString(StringLookup.StringId.MISSINGPDFWRITER, PreviewPdfPrinterId, "Microsoft Print to PDF"));
            }

            internal static void ApplyPrinterFor(PrintDocument Pd, ExportFormat d, bool RequireMicrosoftPrinter)
            {
                Pd.PrinterSettings.PrinterName = RequirePrinterFor(d, RequireMicrosoftPrinter);
            }

            /// <summary>
            /// Selects the PDF printer for the current output type.
            /// </summary>
            internal void ResolvePrinterName()
            {
                // hasCustomValues becomes true after any SetValue call, and it then forces the
                // Microsoft printer.
                PrinterName = RequirePrinterFor(outputType, hasCustomValues);
            }

            /// <summary>
            /// Check whether a printer is available for the output type.
            /// </summary>
            /// <param name="d"></param>
            /// <returns></returns>
            internal static bool HasPrinterFor(ExportFormat d)
            {
                // Always uses the rule without the Microsoft-only requirement, so for types other
                // than Word, either PDF printer counts as available.
                return ResolvePrinterFor(d, false) != null;
            }
            /// <summary>
            /// Handler to query settings and change paper source for each page.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void OnQueryPageSettings(object sender, QueryPageSettingsEventArgs e)
            {
                // Does nothing unless per-page paper sources were set.
                if (paperSourceByPage != null)
                {
                    // Reading the printer's paper sources is slow, so they are cached on the first
                    // page together with the page's original source.
                    if (paperSources == null)
                    {
                        //slow first time call
                        paperSources = e.PageSettings.PrinterSettings.PaperSources;
                        savedPaperSourceRawKind = e.PageSettings.PaperSource.RawKind;
                        savedPaperSource = e.PageSettings.PaperSource;
                    }

                    if (GetForcedPaperSource() != -1)
                    {
                        // Sources are matched by RawKind. The first match is applied and handling
                        // ends for this page.
                        foreach (PaperSource ps in paperSources)
                        {
                            if (ps.RawKind == GetForcedPaperSource())
                            {
                                e.PageSettings.PaperSource = ps;
                                return;
                            }
                        }

                        // No matching bin: when validation is on and the output goes to a printer,
                        // this throws with a list of every bin the printer offers. Otherwise it
                        // falls through and the original source is restored.
                        if (ValidatePaperSource && outputType != ExportFormat.Xml && outputType != ExportFormat.Excel && outputType != ExportFormat.PDF)
                        {
                            string s = null;
                            foreach (PaperSource ps in paperSources)
                            {
                                if (s == null) s = StringLookup.GetString(StringLookup.StringId.AVAILABLEPAPERSOURCES);
                                s += StringLookup.GetString(StringLookup.StringId.AVAILABLEPAPERSOURCE, ps.SourceName, ps.RawKind);
                            }
                            throw new Exception(StringLookup.GetString(StringLookup.StringId.MISSINGPAPERSOURCE, GetForcedPaperSource(), PrinterName, s));
                        }
                    }

                    //restore earlier set
                    SetForcedPaperSource(savedPaperSourceRawKind);
                    e.PageSettings.PaperSource = savedPaperSource;
                }
            }

            /// <summary>
            /// Prints the report, or records it for XML and Excel output, and returns the name of the produced file.
            /// </summary>
            /// <param name="PrintedToFileName"></param>
            /// <param name="PrintPageHandler"></param>
            /// <param name="PrintEventHandler"></param>
            internal string PrintDocument(string PrintedToFileName, PrintPageEventHandler PrintPageHandler, PrintEventHandler PrintEventHandler)
            {
                // Page counting starts again for every print run.
                currentPage = 0;

                // XML and Excel output are recorded without a printer, and the recorded file is
                // then converted.
                if (outputType == ExportFormat.Xml || outputType == ExportFormat.Excel)
                {
                    ResolveOutputFile();
                    // The recorder stays assigned after this run, which makes a later
                    // AppendPageInfo call return the converted file without PDF handling.
                    reportRecorder = new ReportRecorder(this, null);
                    // The begin handler and the page handler both receive null senders. The page
                    // event args carry no Graphics and empty rectangles, so both handlers must
                    // tolerate these values.
                    PrintEventHandler.Invoke(null, null);
                    var Pp = new PrintPageEventArgs(null, new Rectangle(0, 0, 0, 0), new Rectangle(0, 0, 0, 0), null);
                    Pp.HasMorePages = true;
                    // The page handler must set HasMorePages to false to end the loop. Otherwise
                    // it is called indefinitely.
                    while (Pp.HasMorePages)
                    {
                        PrintPageHandler.Invoke(null, Pp);
                    }

                    string InputPath = reportRecorder.Finish();
                    if (InputPath != null)
                    {
                        if (outputType == ExportFormat.Xml)
                        {
                            XmlReport XmlOut = new XmlReport();
                            XmlOut.InputFileName = InputPath;
                            // Without a server file the XML goes to a new temporary file, and with
                            // one it goes to that path unchanged.
                            XmlOut.XmlFileName = serverOutputFile == null ? Path.GetTempFileName() : serverOutputFile;
                            XmlOut.Convert();
                            File.Delete(InputPath);
                            return XmlOut.XmlFileName;
                        }
                        else
                        {
                            ExcelReport ExcelOut = new ExcelReport();
                            ExcelOut.InputFileName = InputPath;
                            // Unlike XML output, a given server file name gets its extension
                            // replaced with ".xlsx".
                            ExcelOut.ExcelFileName = serverOutputFile == null ? Path.GetTempFileName() : BuildOutputFileName(serverOutputFile);
                            ExcelOut.Convert();
                            File.Delete(InputPath);
                            return ExcelOut.ExcelFileName;
                        }
                    }
                    // A null path from the recorder means no file is produced.
                    return null;
                }

                if (PrinterName != null || UsePfdPrinter())
                {
                    using (PrintDocument Pd = new PrintDocument())
                    {
                        if (UsePfdPrinter())
                        {
                            // A PDF printer is chosen, which throws if none is installed.
                            ResolvePrinterName();
                            // The Microsoft printer always writes an intermediate file for
                            // AppendPageInfo to convert, so it prints to a temporary file. Other
                            // PDF printers write to the server file with the correct extension, or
                            // to a temporary file when there is no server file.
                            if (PrinterName == "Microsoft Print to PDF" || serverOutputFile == null)
                            {
                                Pd.PrinterSettings.PrintFileName = System.IO.Path.GetTempFileName();
                            }
                            else
                            {
                                Pd.PrinterSettings.PrintFileName = BuildOutputFileName(serverOutputFile);
                            }
                            ResolveOutputFile();
                        }
                        else if (serverOutputFile != null)
                        {
                            Pd.PrinterSettings.PrintFileName = serverOutputFile;
                        }

                        // An empty name selects the default printer, and an invalid printer throws
                        // MISSINGPRINTER.
                        Pd.PrinterSettings.PrinterName = PrinterName == string.Empty ? PrinterHelper.DefaultPrinter : PrinterName;
                        if (!Pd.PrinterSettings.IsValid) throw new Exception(StringLookup.GetString(StringLookup.StringId.MISSINGPRINTER, PrinterName));

                        // Page margins are set to zero, so placement comes only from the layout
                        // offsets and margins that BoxF applies.
                        Pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        Pd.PrinterSettings.PrintToFile = Pd.PrinterSettings.PrintFileName != null;
                        // The page handler is wrapped in a new delegate, and that same instance is
                        // unsubscribed below.
                        PrintPageEventHandler PrintPageEventHandler1 = new PrintPageEventHandler(PrintPageHandler.Invoke);
                        Pd.PrinterSettings.PrintRange = GetPageLayout().PageRange;
                        Pd.DefaultPageSettings.PaperSize = paperSize;
                        Pd.DefaultPageSettings.Landscape = isLandscape;
                        // The duplex text is parsed as a System.Drawing.Printing.Duplex name, so
                        // it must match one exactly.
                        if (duplexSetting != ReportSettings.NotSetValue)
                        {
                            Pd.PrinterSettings.Duplex = (System.Drawing.Printing.Duplex)Enum.Parse(typeof(System.Drawing.Printing.Duplex), duplexSetting);
                        }
                        // The driver prints copyCount copies only in the Default and UseDriver
                        // copies modes. In any other mode it is asked for one copy.
                        Pd.PrinterSettings.Copies = (short)(GetCopiesMode() == CopiesMode.Default || GetCopiesMode() == CopiesMode.UseDriver ? copyCount : 1);
                        // A partial page range copies FromPage and the layout's abq field into the
                        // printer settings.
                        if (GetPageLayout().PageRange == PrintRange.SomePages)
                        {
                            Pd.PrinterSettings.FromPage = GetPageLayout().FromPage;
                            Pd.PrinterSettings.ToPage = GetPageLayout().abq;
                        }
                        Pd.PrintPage += PrintPageEventHandler1;
                        Pd.BeginPrint += PrintEventHandler;
                        Pd.QueryPageSettings += OnQueryPageSettings;
                        Pd.DocumentName = PrintedToFileName;
                        Pd.Print();
                        Pd.Dispose();

                        Pd.PrintPage -= PrintPageEventHandler1;
                        Pd.QueryPageSettings -= OnQueryPageSettings;
                        Pd.BeginPrint -= PrintEventHandler;

                        // Returns the temporary file, the server file, or whatever PrintFileName
                        // holds for plain printer output.
                        return Pd.PrinterSettings.PrintFileName;
                    }
                }
                return null;
            }

            /// <summary>
            /// Appends one text block for each PageInfo, but only when the file already exists.
            /// Only the PageHeight line carries a value, c.gz(), formatted with the invariant
            /// culture.
            /// </summary>
            private void AppendPageInfoFile(string filename, List<PageInfo> s)
            {
                if (File.Exists(filename))
                {
                    StringBuilder text = new StringBuilder();
                    foreach (PageInfo c in s)
                    {
                        text.AppendLine("Printer: ");
                        text.AppendLine("Name: ");
                        text.AppendLine("Kind: ");
                        text.AppendLine("PageHeight: " + c.gz().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        text.AppendLine("Width: ");
                        text.AppendLine("AvailableHeight: ");
                        text.AppendLine("AvailableWidth: ");
                        text.AppendLine("AvailableTop: ");
                        text.AppendLine();
                    }
                    File.AppendAllText(filename, text.ToString());
                }
            }

            /// <summary>
            /// Prints the report to a file whose type is chosen by its extension; other names are used as printer names.
            /// </summary>
            /// <param name="FileName"></param>
            /// <param name="ObjectId"></param>
            /// <param name="PrintPageHandler"></param>
            /// <param name="PrintEventHandler"></param>
            internal void PrintByFileExtension(string FileName, string ObjectId, PrintPageEventHandler PrintPageHandler, PrintEventHandler PrintEventHandler)
            {
                // The lowercased extension chooses the output type. For example, "Sales.XLSX"
                // gives Excel and stores the name as the server file. An unknown extension, or
                // none, as in "Office Printer", gives PrintOnServer and uses the whole string as
                // the printer name.
                string Extension = Path.GetExtension(FileName).ToLower();
                outputType = Extension == ".pdf" ? ExportFormat.PDF :
                    Extension == ".docx" || Extension == ".doc" ? ExportFormat.Word :
                    Extension == ".xml" ? ExportFormat.Xml :
                    Extension == ".xls" || Extension == ".xlsx" ? ExportFormat.Excel : ExportFormat.PrintOnServer;
                if (outputType == ExportFormat.PrintOnServer)
                {
                    PrinterName = FileName;
                }
                else
                    serverOutputFile = FileName;

                // ObjectId becomes the print job's document name, and the produced file then goes
                // through the same post-processing as other output.
                string PrintedToFileName = PrintDocument(ObjectId, PrintPageHandler, PrintEventHandler);
                AppendPageInfo(PrintedToFileName, ObjectId);
            }

            internal sealed partial class PageLayout
            {
                /// <summary>
                /// BoxF subtracts these offsets from positions. PageRange and FromPage are copied
                /// into the printer settings by PrintDocument.
                /// </summary>
                public float OffsetX;
                public float OffsetY;
                public PrintRange PageRange;
                public int FromPage;
            }
        }
    }
}

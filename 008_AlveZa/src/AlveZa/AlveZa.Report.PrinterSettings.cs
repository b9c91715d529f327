/*
 * Holds the print and export settings of one report run and turns them into page geometry, paper
 * bin choices, output file names and a final file or stream. LoadFromRequest fills the output
 * target from a GroupDataProvider. ApplyPageSetup, ApplyPageSetupForPreview, ChangePrinter or
 * ApplyDefaultPageSetup then build the PageSetup that the origin, printable-size and BoxF helpers
 * read; those helpers throw until one has run. ApplyDefaultPageSetup marks the settings as laid
 * out, after which setters guarded by ThrowIfPreCalled throw. After rendering, Print and
 * ConvertPrintOutput convert the output and pass it on as a path or through OutputStream, while
 * static members choose and cache the PDF printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using Bullzip.PdfWriter;
using Bullzip.PdfWriter.PdfInternal;
using DevExpress.Pdf;
using AlveZa.PdfUaTagging;
using AlveZa.Properties;

namespace AlveZa
{
    public partial class Report
    {
        public partial class AlveZaPrinterSettings
        {
            internal LayoutTypeEnum layoutType;
            internal byte[] reportLayout;
            internal string CompatibilityName;
            internal string DocumentLanguage;
            internal string DevModeData;
            internal byte[] TemplateBytes;
            internal bool previewEnabled;
            internal int PageCount2;
            internal int maxPages;
            internal System.Drawing.Printing.PrinterSettings.PaperSourceCollection PaperSources;
            internal System.Drawing.Printing.PaperSize PaperSize;
            internal System.Drawing.Printing.PaperSize defaultPaperSize;
            internal string ConverterArguments;
            internal bool IsLandscape;
            internal PdfGraphics CurrentGraphics;
            internal string ExportFormat;
            internal bool RemoveLastPage;
            internal List<ReportImageInfo> PageLinks;
            internal List<PdfUaTagRegion> TagRegions;
            internal SizeF PageSizeOverride;
            internal int PageRotation;
            private PageSetup pageSetup;
            private string clientFileName;
            private string OutputPath;
            /// <summary>
            /// Type of the physical output: MS Excel, MS Word, PDF file, any version of printer - local or shared
            /// </summary>
            internal OutputFormat OutputType;
            private ZugferdOptions ZugferdSettings;
            private PdfEncryptionOptions EncryptionSettings;
            private Signature SignatureSettings;
            /// <summary>
            /// Set only through the PreCalled setter; once true, every setter guarded by
            /// ThrowIfPreCalled throws.
            /// </summary>
            private bool preCalled;
            internal float rightMarginValue;
            private string DocumentTitle;
            private bool previewMode;
            internal Stream OutputStream;
            internal ReportRenderer RenderContext;
            internal double MaxPaperHeight;
            internal bool suppressOutput;
            internal bool printerDialogRequested;
            internal string sourceName;
            internal GroupDataProvider FontOptions;
            internal string printerNameValue;
            private System.Drawing.FontStyle fontStyle;
            /// <summary>
            /// Maps a page key to a paper bin: 1 for the first page, 0 for the default, -1 for the
            /// last page. It stays null until a positive bin is set.
            /// </summary>
            internal Dictionary<int, int> PaperSourceMap;
            private bool paperSourceValidation;
            private bool PrintAfterExport;
            private RenderTarget layoutTemplate;
            internal bool useNativeLayout;
            internal bool allowOverflow;
            private string documentKey;
            private CopiesSource printOptions;
            /// <summary>
            /// Cached results of printer-installed checks, shared by all instances; null means not
            /// checked yet.
            /// </summary>
            private static bool? devExpressAvailable;
            private static bool? bullzipAvailable;
            private int DefaultPaperSourceKind;
            private System.Drawing.Printing.PaperSource defaultPaperSource;
            internal string ReportName;
            private LocalPrinterSettings LocalSettings;
            internal GroupDataProvider.ExportCallback PostProcessor;
            internal int ExportFlags;

            public PdfDocumentProperties PdfDocument;

            internal Dictionary<string, int> columnIndexByName;
            internal string duplexValue;
            internal int copyCount;
            internal bool isPreviewOnly;
            /// <summary>
            /// Maps a section number to the distinct paper bins registered for it, in
            /// first-registration order. RegisterPageBin expects the dictionary to exist already.
            /// </summary>
            internal Dictionary<int, List<int>> pageBinsBySection;
            internal List<object> pendingObjects;
            internal FontHelper fontHelper;
            /// <summary>
            /// GetResolution reads the registry only while this is negative, and afterwards keeps
            /// whatever it computed.
            /// </summary>
            private float resolutionDpi;
            internal float bottomMarginValue;
            internal float leftMarginValue;
            internal float topMarginValue;
            private Bullzip.PdfWriter.PdfSettings pdfSettings;
            public Commands NativeCommands;
            internal int collationMode;
            internal string exportTarget;
            private string pageSettingsValue;
            /// <summary>
            /// True after PrinterName is set to null or empty; the getter then returns an empty
            /// string instead of the stored value.
            /// </summary>
            private bool printerNameCleared;
            internal string fontNameValue;
            private float fontSizeValue;
            private int paperBinNo;
            private int pageLimit;
            internal float scaleFactor;
            internal string reportName;

            private static Dictionary<string, PaperLayout> printerCache = new Dictionary<string, PaperLayout>();

            private static long PrintJobCounter = 0;

            internal bool HasDefaultPrinter()
            {
                // A null or empty DocumentLanguage, or one equal to the string from StringLookup,
                // counts as having no default printer.
                return !string.IsNullOrEmpty(DocumentLanguage) && DocumentLanguage != StringLookup.Get(1335180765);
            }

            internal float GetResolution()
            {
                if (resolutionDpi < 0f)
                {
                    // Starting at 150 means a missing registry key leaves 150. Passing -1 as the
                    // default turns a missing value under an existing key into -1, which also ends
                    // at 150.
                    resolutionDpi = 150f;
                    object value = Microsoft.Win32.Registry.GetValue(StringLookup.Get(1335176971), StringLookup.Get(1335177027), -1);
                    int dpi;
                    if (value != null && int.TryParse(value.ToString(), out dpi))
                    {
                        if (dpi < 0)
                        {
                            resolutionDpi = 150f;
                        }
                        else if (dpi == 0)
                        {
                            resolutionDpi = 0f;
                        }
                        else
                        {
                            // Positive values are clamped to 10..1200: 300 stays 300, 5 becomes 10
                            // and 5000 becomes 1200. A value of 0 is kept as 0 and cached like any
                            // other.
                            resolutionDpi = Math.Min(Math.Max(dpi, 10), 1200);
                        }
                    }
                }
                return resolutionDpi;
            }

            internal void RegisterPageBin(int section, int paperBin, bool removeLastPage)
            {
                // Bins are stored once per section even when registered repeatedly. A true
                // removeLastPage sets RemoveLastPage, and a later false never clears it.
                if (!pageBinsBySection.ContainsKey(section))
                {
                    pageBinsBySection.Add(section, new List<int>());
                }
                if (!pageBinsBySection[section].Contains(paperBin))
                {
                    pageBinsBySection[section].Add(paperBin);
                }
                if (removeLastPage)
                {
                    RemoveLastPage = true;
                }
            }

            internal string BuildPrinterKey(string replaceCacheKeyBy)
            {
                // Null Duplex or defaultPaperSize adds nothing, so a key "HP", duplex "None",
                // portrait and no default paper size give "HPNoneFalse".
                return string.Concat(replaceCacheKeyBy, Duplex, Landscape.ToString(), defaultPaperSize?.ToString());
            }

            internal static System.Drawing.Printing.PaperSize CreatePaperSize(string Name, double width, double height)
            {
                // The constructor takes whole numbers, so width and height are truncated there and
                // then passed unrounded to SetExactWidth and SetExactHeight.
                System.Drawing.Printing.PaperSize ps = new System.Drawing.Printing.PaperSize(Name, (int)width, (int)height);
                ps.SetExactWidth(width);
                ps.SetExactHeight(height);

                // Metric size created by NAV, See if it maches a standard size
                var cultureDefaultPaperKindName = Name.Split(',')[0];
                // The text before the first comma is compared case-insensitively with every
                // PaperKind name. The first match sets RawKind, so "a4, custom" matches
                // PaperKind.A4; with no match, RawKind stays as the constructor left it.
                foreach (System.Drawing.Printing.PaperKind kind in Enum.GetValues(typeof(System.Drawing.Printing.PaperKind)))
                {
                    if (String.Compare(cultureDefaultPaperKindName, kind.ToString(), true) == 0)
                    {
                        ps.RawKind = (int)kind;
                        return ps;
                    }
                }
                return ps;
            }


            static bool TryGetResolution(System.Drawing.Printing.PrinterResolution resolution, out int x, out int y)
            {
                x = resolution.X;
                y = resolution.Y;

                // A missing axis borrows the other one: X 0 and Y 300 give 300 by 300. When both
                // are zero or negative, the method returns false.
                if (x <= 0)
                {
                    x = y;
                }
                if (y <= 0)
                {
                    y = x;
                }

                return (x > 0);
            }
            /// <summary>
            /// Gets the printer resolution - may be slow with some printers - consider caching the value
            /// </summary>
            /// <param name="doc"></param>
            /// <param name="x">Resolution in X direction in dots per inch</param>
            /// <param name="y">Resolution in Y direction in dots per inch</param>
            internal static void ResolveResolution(System.Drawing.Printing.PrintDocument doc, out int x, out int y)
            {
                // First one gets it from the driver and the other ways get it from the printer - slow
                if (TryGetResolution(doc.DefaultPageSettings.PrinterResolution, out x, out y))
                {
                    return;
                }
                foreach (System.Drawing.Printing.PrinterResolution res in doc.PrinterSettings.PrinterResolutions)
                {
                    // The first usable resolution is also stored as the default, so later calls
                    // succeed at the first check without querying the printer again.
                    if (TryGetResolution(res, out x, out y))
                    {
                        doc.DefaultPageSettings.PrinterResolution = res;
                        return;
                    }
                }
                // Fail - set reasonable value
                x = 600;
                y = 600;
            }

            private PageSetup GetPageSetup()
            {
                if (pageSetup == null)
                {
                    // GetOriginX, GetOriginY, GetPrintableWidth, GetPrintableHeight and BoxF all
                    // come through here, so they throw until a PageSetup has been built.
                    throw new Exception("Paper attributes has not been retrieved (CurrReport.PreviewMode().PrintLayout)");
                }
                return pageSetup;
            }

            private void SetPageSetup(PageSetup Attributes)
            {
                pageSetup = Attributes;
            }

            internal void ApplyPageSetup()
            {
                // PaperSize is passed by reference, so the PageSetup constructor may replace it;
                // the preview variant differs only by passing true as the last argument.
                SetPageSetup(new PageSetup(PrinterName, OutputType, ref PaperSize, defaultPaperSize, leftMarginValue, topMarginValue, false));
            }

            internal void ApplyPageSetupForPreview()
            {
                SetPageSetup(new PageSetup(PrinterName, OutputType, ref PaperSize, defaultPaperSize, leftMarginValue, topMarginValue, true));
            }
            /// <summary>
            /// Must be called when the printer name is changed in any way: from NAV or from the PRN file
            /// </summary>
            /// <param name="printerName"></param>
            internal void ChangePrinter(string printerName)
            {
                // Assigning through the PrinterName setter turns an empty name into a cleared
                // printer, while PageSetup is still built from the name exactly as passed.
                this.PrinterName = printerName;
                SetPageSetup(new PageSetup(printerName, OutputType, ref PaperSize, defaultPaperSize, leftMarginValue, topMarginValue, false));
            }

            internal void ParseSettings(string cacheKey)
            {
                // Entries are tab-separated Name=Value pairs. For example,
                // "Orientation=True\tLeftMargin=1.5\tColor=x" sets Landscape and a left margin of
                // 1.5 and ignores Color. Margins parse with the invariant culture, so the dot is
                // the decimal separator on any server culture. A recognized name without '='
                // throws IndexOutOfRangeException. Text after a second '=' is dropped.
                // Boolean.Parse accepts only "true" or "false", in any letter case.
                foreach (var param in cacheKey.Split('\t'))
                {
                    String[] tmp = param.Split('=');
                    switch (tmp[0])
                    {
                        case "Orientation":
                            this.Landscape = Boolean.Parse(tmp[1]);
                            break;
                        case "Duplex":
                            this.Duplex = tmp[1];
                            break;
                        case "RightMargin":
                            this.rightMarginValue = float.Parse(tmp[1], CultureInfo.InvariantCulture);
                            break;
                        case "LeftMargin":
                            this.leftMarginValue = float.Parse(tmp[1], CultureInfo.InvariantCulture);
                            break;
                        case "TopMargin":
                            this.topMarginValue = float.Parse(tmp[1], CultureInfo.InvariantCulture);
                            break;
                        case "BottomMargin":
                            this.bottomMarginValue = float.Parse(tmp[1], CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }

            internal void ApplyDefaultPageSetup()
            {
                int ps = 0;
                // The PageSetup constructor fills orientation, duplex, copies, paper size, paper
                // source and DevModeData through its by-reference arguments.
                SetPageSetup(new PageSetup(PrinterName, ref IsLandscape, ref duplexValue, ref copyCount, ref PaperSize, ref ps, PageSettings, false, ref DevModeData));

                // A paper source of 0 leaves the map untouched. Any other value goes through
                // DefaultPaperSource, which stores it only when it is positive.
                if (ps != 0)
                {
                    this.DefaultPaperSource = ps;
                }
                // Setting PreCalled runs ThrowIfPreCalled itself, so a second call to this method
                // throws, and from here on the guarded setters throw too.
                PreCalled = true;
            }

            internal bool IsSpreadsheetOutput()
            {
                return IsTabularOutput(OutputType);
            }

            internal bool IsExcelDataset()
            {
                return OutputType == OutputFormat.ExcelDataset || layoutType == LayoutTypeEnum.Excel;
            }

            internal SpreadsheetExporter CreateReportWriter(string Path, string FolderName, ReportDataItems Caller, int languageId)
            {
                var reportEngine = new SpreadsheetExporter(OutputStream, OutputPath);
                string blacklistReason;
                // The printer name "localexcel.exe" forces Excel output regardless of OutputType.
                // FontOptions is assigned by LoadFromRequest, which must therefore run first. The
                // blacklist reason from CreateLicense is handed on to Initialize.
                reportEngine.Initialize(Path, FolderName, PrinterName == "localexcel.exe" ? OutputFormat.Excel : OutputType, reportLayout, languageId, Caller, FontOptions.CreateLicense(false, DateTime.Now, Resources.Blacklist, out blacklistReason), blacklistReason);
                return reportEngine;
            }

            internal static bool IsTabularOutput(OutputFormat ReportEngine)
            {
                return ReportEngine == OutputFormat.Excel || ReportEngine == OutputFormat.Html;
            }

            internal static string GetFileExtension(OutputFormat ReportEngine)
            {
                // ExcelDataset shares .xlsx with Excel, and every format not listed, the default
                // value included, maps to .pdf.
                switch (ReportEngine)
                {
                    case OutputFormat.Excel:
                    case OutputFormat.ExcelDataset:
                        return ".xlsx";
                    case OutputFormat.Word:
                        return ".docx";
                    case OutputFormat.Xml:
                        return ".xml";
                    case OutputFormat.Html:
                        return ".html";
                    default:
                        return ".pdf";
                }
            }

            public string PrintTo
            {
                get
                {
                    // The checks run in priority order: an explicit ReportName wins, then "exl"
                    // when the printer dialog was requested, then "prw" for preview, then the name
                    // of a file output type, and last the raw printer name. Example: Word output
                    // with no ReportName, dialog or preview gives "Word".
                    if (ReportName != null)
                    {
                        return ReportName;
                    }
                    else if (printerDialogRequested)
                    {
                        return "exl";
                    }
                    else if (Preview)
                    {
                        return "prw";
                    }

                    if (OutputType == OutputFormat.Excel || OutputType == OutputFormat.Word || OutputType == OutputFormat.PDF || OutputType == OutputFormat.Xml || OutputType == OutputFormat.Html)
                    {
                        return OutputType.ToString();
                    }
                    return printerNameValue ?? string.Empty;
                }
            }

            public ZugferdOptions ZugFeRD
            {
                get
                {
                    // The object is created on first read and kept, so callers can set options on
                    // it without a null check; PdfEncryption and Sign work the same way.
                    if (ZugferdSettings == null)
                    {
                        ZugferdSettings = new ZugferdOptions();
                    }
                    return ZugferdSettings;
                }
            }

            public PdfEncryptionOptions PdfEncryption
            {
                get
                {
                    if (EncryptionSettings == null)
                    {
                        EncryptionSettings = new PdfEncryptionOptions();
                    }
                    return EncryptionSettings;
                }
            }

            public Signature Sign
            {
                get
                {
                    if (SignatureSettings == null)
                    {
                        SignatureSettings = new Signature();
                    }
                    return SignatureSettings;
                }
            }

            /// <summary>
            /// Actual page height of the current paper size
            /// </summary>
            public float PageHeight
            {
                get
                {
                    // PaperSize must be set before this is read. System.Drawing paper sizes hold
                    // whole hundredths of an inch, and they are returned here as float.
                    return PaperSize.Height;
                }
            }
            /// <summary>
            /// Actual page width of the current paper size
            /// </summary>
            public float PageWidth
            {
                get
                {
                    return PaperSize.Width;
                }
            }

            /// <summary>
            /// Page orientation: either Portrait or Landscape
            /// </summary>
            public bool Landscape
            {
                get { return IsLandscape; }
                set { IsLandscape = value; }
            }

            public bool Preview { get { return previewMode; } }

            internal void SetPreview(bool value)
            {
                previewMode = value;
            }

            /// <summary>
            /// Duplex
            /// possible: None / Vertical / Horisontal
            /// </summary>
            /// <example>
            /// Duplex("Vertical")
            /// Duplex("Horisontal")
            /// Duplex("None")
            /// </example>
            public string Duplex
            {
                get { return duplexValue; }
                set
                {
                    // A null assignment is ignored and keeps the previous value; any other string,
                    // empty included, is stored unchecked.
                    if (value != null)
                        duplexValue = value;
                }
            }

            public int Copies
            {
                get { return copyCount; }
                set { copyCount = value; }
            }

            internal float GetOriginX()
            {
                return GetPageSetup().MarginLeft;
            }

            internal float GetOriginY()
            {
                return GetPageSetup().MarginTop;
            }

            internal float GetPrintableWidth()
            {
                return GetPageSetup().FromPage;
            }

            internal float GetPrintableHeight()
            {
                return GetPageSetup().ToPage;
            }

            public bool ShowPrinterDialog
            {
                get { return printerDialogRequested; }
            }

            internal bool IsDirectPrint()
            {
                if (OutputType == default(OutputFormat))
                {
                    // Under the default OutputFormat, this reduces to not previewing, or
                    // previewing with previewEnabled. Example: preview on and previewEnabled off
                    // gives false. When suppressOutput is set, the result is false in every case.
                    if (!Preview || Preview && previewEnabled)
                    {
                        return !suppressOutput;
                    }
                }
                return false;
            }

            internal bool LoadFromRequest(GroupDataProvider Caller, out string BlackListReason)
            {
                this.FontOptions = Caller;
                string tmp = null;
                bool previewPdfInBrowser = false;
                // RenderPage fills the output path, type, stream, flags, default paper size,
                // report name, local settings, post processor and export target through its
                // by-reference arguments.
                if (Caller.RenderPage(ref tmp, ref OutputPath, ref OutputType, ref OutputStream, ref previewPdfInBrowser, ref suppressOutput, ref printerDialogRequested, ref collationMode, ref sourceName, previewEnabled, ref defaultPaperSize, ref ReportName, ref LocalSettings, ref PostProcessor, out BlackListReason, ref exportTarget))
                {
                    // On success the preview flag is taken from the browser-preview result. The
                    // printer name is replaced only when RenderPage supplied one.
                    this.SetPreview(previewPdfInBrowser);

                    if (tmp != null)
                    {
                        PrinterName = tmp;
                    }

                    return true;
                }
                return false;
            }

            private void ThrowIfPreCalled(string attributeName)
            {
                // This guards the PrintToServerFileName, FontName, FontSize and margin setters,
                // SetPageLayout, SetPageLimit, SetPrintOptions and the PreCalled setter. Because
                // the PreCalled setter is guarded too, preCalled cannot be switched back off
                // through it.
                if (preCalled)
                {
                    throw new Exception(string.Format("You must set '{0}' before CurrReport.Prelayout", attributeName));
                }
            }

            protected internal bool PreCalled
            {
                set
                {
                    ThrowIfPreCalled("PreCalled");

                    this.preCalled = value;
                }
            }

            public String PageSettings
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
            /// Name of the printer used for printing
            /// </summary>
            public String PrinterName
            {
                get
                {
                    // Examples: setting "HP" reads back "HP", while setting "" or null stores
                    // null, marks the name cleared and reads back "".
                    if (!printerNameCleared)
                    {
                        return printerNameValue;
                    }
                    return string.Empty;
                }

                set
                {
                    printerNameValue = value == string.Empty ? null : value;
                    printerNameCleared = string.IsNullOrEmpty(value);
                }
            }
            /// <summary>
            /// Path and filename where to print the output
            /// </summary>
            public String PrintToServerFileName
            {
                get
                {
                    // A null path reads back as "". ConvertPrintOutput treats a non-null
                    // OutputPath as the final destination and then returns null instead of a file
                    // name.
                    return OutputPath ?? string.Empty;
                }
                set
                {
                    ThrowIfPreCalled(nameof(PrintToServerFileName));
                    OutputPath = value;
                }
            }

            public string PrintToClientFileName
            {
                get
                {
                    return clientFileName ?? string.Empty;
                }

                set
                {
                    clientFileName = value;
                }
            }

            /// <summary>
            /// Name of font to use when printing Web report.
            /// </summary>
            public String FontName
            {
                get { return fontNameValue; }
                set
                {
                    ThrowIfPreCalled(nameof(FontName));
                    fontNameValue = value;
                }
            }
            /// <summary>
            /// Base font size
            /// </summary>
            public float FontSize
            {
                get { return fontSizeValue; }
                set
                {
                    ThrowIfPreCalled(nameof(FontSize));
                    fontSizeValue = value;
                }
            }

            internal System.Drawing.FontStyle GetFontStyle()
            {
                return fontStyle;
            }

            internal void SetFontStyle(System.Drawing.FontStyle value)
            {
                fontStyle = value;
            }


            /// <summary>
            /// Paper Source for the first page. Can be changed using PaperSource function.
            /// </summary>
            public int FirstPagePaperSource
            {
                get
                {
                    // Reads through the GetPaperSource fallback, so with no first-page bin it
                    // returns the default bin, or -1 when neither is set.
                    return GetPaperSource(1, false);
                }
                set
                {
                    PaperSource(value, 1);
                }
            }
            /// <summary>
            /// Paper Source for report body. Can be changed using PaperSource function.
            /// </summary>
            public int DefaultPaperSource
            {
                get
                {
                    return GetPaperSource(0, false);
                }
                set
                {
                    // set default
                    PaperSource(value, 0);
                }
            }
            /// <summary>
            /// Paper Source for report footer. Can be changed using PaperSource function.
            /// </summary>
            public int LastPagePaperSource
            {
                get
                {
                    // Key -1 holds the last-page bin; without it the default bin comes back, or -1
                    // when neither is set.
                    return GetPaperSource(-1, false);
                }
                set
                {
                    PaperSource(value, -1);
                }
            }

            /// <summary>
            /// Sets the Paperbin overwrite for the PageNo
            /// </summary>
            /// <param name="PaperBinNo"></param>
            /// <param name="PageNo">0 - default paperbin, -1 footer paperbin, 1 first page paperbin</param>
            public void PaperSource(int PaperBinNo, int PageNo)
            {
                // Bins of zero or less are ignored, so an override can be replaced but not
                // removed; a later call for the same page key wins.
                if (PaperBinNo > 0)
                {
                    if (PaperSourceMap == null)
                    {
                        PaperSourceMap = new Dictionary<int, int>();
                    }

                    if (PaperSourceMap.ContainsKey(PageNo))
                    {
                        PaperSourceMap[PageNo] = PaperBinNo;
                    }
                    else
                    {
                        PaperSourceMap.Add(PageNo, PaperBinNo);
                    }
                }
            }
            /// <summary>
            /// Sets the default Paperbin
            /// </summary>
            /// <param name="PaperBinNo"></param>
            public void PaperSource(int PaperBinNo)
            {
                PaperSource(PaperBinNo, 0);
            }

            /// <summary>
            /// Retrieve the report paperbin for the given page or -1 if the value is not overwritten
            /// </summary>
            /// <param name="PageNo">0 - default paper bin</param>
            /// <returns></returns>
            public int GetPaperSource(int PageNo, bool LastPage = false)
            {
                // The lookup order is the last-page bin when LastPage is true, then the exact page
                // key, then default key 0, then -1 for no override. Example: with map {0: 2, 1:
                // 4}, page 1 gives 4, page 5 gives 2, and LastPage true also gives 2 because key
                // -1 is absent. A returned -1 means no override, not the last-page key.
                if (PaperSourceMap != null)
                {
                    //Choose the paperbin for the last page instead of using the layout or default
                    if (LastPage && PaperSourceMap.TryGetValue(-1, out var paperBinNo))
                    {
                        return paperBinNo;
                    }

                    if (PaperSourceMap.TryGetValue(PageNo, out paperBinNo))
                    {
                        return paperBinNo;
                    }
                    if (PaperSourceMap.TryGetValue(0, out paperBinNo))
                    {
                        return paperBinNo;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Sets the PaperBin to use for the page from the existing <see cref="PaperSourceMap"/>
            /// </summary>
            /// <param name="pageNo"></param>
            internal void ApplyPaperSource(int pageNo, bool isLastPage)
            {
                if (PaperSourceMap != null)
                {
                    // When the map exists but nothing applies to this page, -1 is passed on and
                    // recorded like any other bin.
                    AddPaperBin(GetPaperSource(pageNo, isLastPage));
                }
            }
            /// <summary>
            /// Paper Source validation setting
            /// </summary>
            public Boolean ValidatePaperSource
            {
                get { return paperSourceValidation; }
                set { paperSourceValidation = value; }
            }

            internal int GetPaperBinNo()
            {
                return paperBinNo;
            }

            internal void AddPaperBin(int value)
            {
                // paperBinNo keeps only the latest bin, while LocalSettings.PaperBins gets one
                // entry per call, in call order and with duplicates.
                paperBinNo = value;
                if (LocalSettings != null)
                {
                    if (LocalSettings.PaperBins == null)
                    {
                        LocalSettings.PaperBins = new List<int>();
                    }
                    LocalSettings.PaperBins.Add(paperBinNo);
                }
            }

            public void SetValue(string Name, string Value)
            {
                // PrintAfterExport makes SelectDefaultPrinter resolve the printer as for a remote
                // run. pdfSettings must already exist when this is called.
                PrintAfterExport = true;
                pdfSettings.SetValue(Name, Value);
            }

            protected internal float Inch(float hInch)
            {
                // Divides by 100, so 250 becomes 2.5.
                return hInch / 100f;
            }

            /// <summary>
            /// Page margins
            /// </summary>
            public float BottomMargin
            {
                get { return this.bottomMarginValue; }
                set
                {
                    ThrowIfPreCalled("BottomMargin");
                    this.bottomMarginValue = value;
                }
            }

            /// <summary>
            /// Page margins
            /// </summary>
            /// <returns></returns>
            public float TopMargin
            {
                get { return this.topMarginValue; }
                set
                {
                    ThrowIfPreCalled("TopMargin");
                    this.topMarginValue = value;
                }
            }

            /// <summary>
            /// Page margins
            /// </summary>
            /// <returns></returns>
            public float LeftMargin
            {
                get { return this.leftMarginValue; }
                set
                {
                    ThrowIfPreCalled("LeftMargin");
                    this.leftMarginValue = value;
                }
            }

            /// <summary>
            /// Page margins
            /// </summary>
            /// <returns></returns>
            public float RightMargin
            {
                get { return this.rightMarginValue; }
                set
                {
                    ThrowIfPreCalled("RightMargin");
                    this.rightMarginValue = value;
                }
            }

            internal float GetOrientedHeight()
            {
                // Example: a paper size 850 wide and 1100 high gives an oriented height of 850 in
                // landscape and 1100 in portrait.
                return Landscape ? PageWidth : PageHeight;
            }

            internal float GetOrientedWidth()
            {
                return Landscape ? PageHeight : PageWidth;
            }

            internal RenderTarget GetPageLayout()
            {
                return layoutTemplate;
            }

            internal void SetPageLayout(RenderTarget value)
            {
                ThrowIfPreCalled(StringLookup.Get(1335174006));
                layoutTemplate = value;
            }

            internal int GetPageLimit()
            {
                return pageLimit;
            }

            internal void SetPageLimit(int value)
            {
                ThrowIfPreCalled(StringLookup.Get(1335176604));
                pageLimit = value;
            }

            internal string GetDocumentKey()
            {
                return documentKey;
            }

            internal void SetDocumentKey(string value)
            {
                documentKey = value;
            }

            internal CopiesSource GetPrintOptions()
            {
                return printOptions;
            }

            internal void SetPrintOptions(CopiesSource value)
            {
                ThrowIfPreCalled(StringLookup.Get(1335176694));
                printOptions = value;
            }

            /// <summary>
            /// Calculate box by help of setteings
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="w"></param>
            /// <param name="h"></param>
            /// <returns></returns>
            protected internal RectangleF BoxF(float x, float y, float w, float h)
            {
                // x and y are shifted by the report margins less the margins of the built
                // PageSetup, and then all four values are divided by 100. Example: x 100, left
                // margin 50 and PageSetup MarginLeft 25 give a left edge of Inch(125) = 1.25.
                return new RectangleF(
                        Inch(x + this.leftMarginValue - GetPageSetup().MarginLeft),
                        Inch(y + this.topMarginValue - GetPageSetup().MarginTop),
                        Inch(w),
                        Inch(h));
            }

            /// <summary>
            /// Returns the lower end of the printable area. i.e. where a footer should be printed
            /// </summary>
            /// <returns></returns>
            protected internal float End()
            {
                // Example: a portrait page 1100 high with top and bottom margins of 50 ends at
                // 1000, and SpaceLeft(300) on the same page gives 700.
                return GetOrientedHeight() - topMarginValue - bottomMarginValue;
            }
            /// <summary>
            /// Returns the height of the printable area minus the given offset
            /// </summary>
            /// <param name="Offset"></param>
            /// <returns></returns>
            protected internal double SpaceLeft(double Offset)
            {
                return GetOrientedHeight() - Offset - topMarginValue - bottomMarginValue;
            }

            protected internal bool UsePfdPrinter()
            {
                // True for PDF, Word and Html output, and for preview while previewEnabled is off;
                // these are the cases in which ConvertPrintOutput considers PDF conversion.
                return OutputType == OutputFormat.PDF || OutputType == OutputFormat.Word || OutputType == OutputFormat.Html || Preview && !previewEnabled;
            }

            /// <summary>
            /// Converts the printed output and copies it to the output stream when one is set
            /// </summary>
            /// <param name="PrintedToFileName">printed file name</param>
            /// <param name="ObjectId">used to get the physical file name</param>
            /// <returns>physical file name, or null if the output went to the stream or the server file</returns>
            protected internal string Print(string PrintedToFileName, string ObjectId)
            {
                var returnValue = ConvertPrintOutput(PrintedToFileName, ObjectId);

                // A null result means the output already went to OutputPath. Otherwise the file is
                // copied into OutputStream, closed and deleted, and null is returned so callers
                // don't look for the deleted file.
                if (OutputStream != null && returnValue != null)
                {
                    Stream pdfFile = File.OpenRead(returnValue);

                    pdfFile.CopyTo(OutputStream);
                    pdfFile.Close();

                    File.Delete(returnValue);
                    return null;
                }

                return returnValue;
            }

            internal string PrintWithOutputType(OutputFormat engine, string ObjectId, PrintPageEventHandler printPage, PrintEventHandler endPage)
            {
                OutputFormat tempReportEngine = OutputType;
                // Tabular output keeps the current printer and only rebuilds the page setup before
                // switching type. Other types switch first, so SelectDefaultPrinter picks a
                // printer for the new type, and the page setup is then rebuilt for that printer.
                if (IsTabularOutput(engine))
                {
                    ChangePrinter(PrinterName);
                    OutputType = engine;
                }
                else
                {
                    OutputType = engine;
                    SelectDefaultPrinter();
                    ChangePrinter(PrinterName);
                }
                var lastPrintedToFileName = RenderReport(ObjectId, printPage, endPage);

                string printedTofileName = ConvertPrintOutput(lastPrintedToFileName, ObjectId);

                // Only the caller's OutputType is restored; the printer name and page setup chosen
                // above stay in place.
                OutputType = tempReportEngine;
                return printedTofileName;
            }

            private int GetTimeoutMilliseconds()
            {
                // The default is 3600000 ms, one hour. A registry value replaces it, and one that
                // Convert.ToInt32 cannot convert is swallowed, keeping the default.
                int nTimeoutMilliseconds = 3600000;
                var nTimeout = Microsoft.Win32.Registry.GetValue(StringLookup.Get(1335176686), StringLookup.Get(1335176494), null);
                if (nTimeout != null)
                {
                    try
                    {
                        nTimeoutMilliseconds = Convert.ToInt32(nTimeout);
                    }
                    catch
                    {
                    }
                }
                return nTimeoutMilliseconds;
            }



            private string ConvertPrintOutput(string printedToFileName, string ObjectId)
            {
                if (RenderContext != null)
                {
                    // With a RenderContext, the rendered file is returned unconverted, or null
                    // when OutputPath is set.
                    return OutputPath != null ? null : printedToFileName;
                }
                if (UsePfdPrinter())
                {
                    // Conversion happens only when PrinterName equals the printer name from
                    // StringLookup; other printers on this path reach the return after this block
                    // with their file unconverted.
                    if (PrinterName == StringLookup.Get(1335175236))
                    {
                        var printerVersion = PdfUtil.GetPrinterVersionInfo(PrinterName);
                        // Anything below 10.23 is rejected: 9.x and 10.22 throw, while 10.23 and
                        // 11.0 pass.
                        if (printerVersion.FileMajorPart <= 10 && (printerVersion.FileMajorPart != 10 || printerVersion.FileMinorPart < 23))
                        {
                            throw new Exception(
                                string.Format(
                                    "The Bullzip PDF Printer {0}.{1} is not supported, install a newer version. Version 10.23 is the earliest supported version.",
                                    printerVersion.FileMajorPart, printerVersion.FileMinorPart, 10, 23));
                        }

                        var converter = new PostScriptConverter();
                        converter.PostScriptFile = printedToFileName;
                        // The converter writes to OutputPath when it is set, otherwise to a new
                        // temporary PDF. A missing target directory throws before any conversion
                        // starts.
                        converter.OutputFile = OutputPath ?? CreateTempFilePath(string.Empty, ObjectId, ".pdf");
                        if (!Directory.Exists(Path.GetDirectoryName(converter.OutputFile)))
                        {
                            throw new DirectoryNotFoundException("Could not convert to file in"
                                + Path.GetDirectoryName(converter.OutputFile) +"!");
                        }
                        converter.PrinterName = PrinterName;
                        converter.TimeoutMilliseconds = GetTimeoutMilliseconds();
                        // The header setting is given a one-character value for this conversion
                        // and cleared again once the conversion has returned.
                        pdfSettings.SetValue("header", ((char)1).ToString());
                        switch (OutputType)
                        {
                            case OutputFormat.Word:
                                pdfSettings.SetValue("stretchtopandbottom", StringLookup.Get(1335220077));
                                // Word adds one setting and then continues into the PDF case; any
                                // output type that reaches default throws.
                                goto case OutputFormat.PDF;
                            case OutputFormat.PDF:
                            case OutputFormat.None:
                                converter.PdfSettings = pdfSettings;
                                converter.Convert();
                                converter.PdfSettings.SetValue("header", string.Empty);

                                // The source print file is deleted once converted. The result is
                                // null when the PDF went to OutputPath, otherwise the temporary
                                // PDF's path.
                                File.Delete(printedToFileName);
                                return OutputPath != null ? null : converter.OutputFile;
                            default:
                                throw new Exception("Error in print routine.");
                        }
                    }
                    return OutputPath != null ? null : printedToFileName;
                }

                // Outputs outside the PDF path return the print file unchanged, even when
                // OutputPath is set.
                return printedToFileName;
            }

            internal String BuildOutputFileName(string printFile)
            {
                String ext;
                // Unlike GetFileExtension, any format not listed here gets .prn.
                switch (OutputType)
                {
                    case OutputFormat.Excel:
                        ext = ".xlsx";
                        break;
                    case OutputFormat.Word:
                        ext = ".docx";
                        break;
                    case OutputFormat.Xml:
                        ext = ".xml";
                        break;
                    case OutputFormat.Html:
                        ext = ".html";
                        break;
                    case OutputFormat.None:
                    case OutputFormat.PDF:
                        ext = ".pdf";
                        break;
                    default:
                        ext = ".prn";
                        break;
                }

                // A null name uses DocumentTitle plus the extension.
                if (printFile == null)
                {
                    printFile = DocumentTitle + ext;
                }
                else
                {
                    // The directory is kept and only the extension is swapped. Example:
                    // "C:\out\inv.tmp" for Word becomes "C:\out\inv.docx", and "inv" becomes
                    // "inv.docx" because its directory is empty.
                    var dir = Path.GetDirectoryName(printFile);
                    printFile = (dir == string.Empty ? string.Empty : (dir + Path.DirectorySeparatorChar))
                        + Path.GetFileNameWithoutExtension(printFile) + ext;
                }
                return printFile;
            }
            /// <summary>
            /// Makes the app choose the proper output name
            /// </summary>
            internal void UpdateClientFileName()
            {
                this.clientFileName = BuildOutputFileName(clientFileName);
            }

            private static bool HasDevExpress()
            {
                // The result of checking for "Bullzip PDF Printer" is cached after the first check
                // and never rechecked.
                if (!devExpressAvailable.HasValue)
                {
                    devExpressAvailable = IsInstalledPrinter("Bullzip PDF Printer");
                }
                return devExpressAvailable.Value;
            }

            private static bool HasBullzip()
            {
                // A false result is not kept, so the check runs again on each call until the
                // printer is found; only a true result sticks.
                if (!bullzipAvailable.HasValue || !bullzipAvailable.Value)
                {
                    bullzipAvailable = IsInstalledPrinter(StringLookup.Get(1335175236));
                }
                return bullzipAvailable.Value;
            }

            internal static string ResolvePrinterName(OutputFormat reportEngine, bool remote)
            {
                string printerName;
                // Remote runs use only the printer named from StringLookup. Local runs prefer
                // "Bullzip PDF Printer" when HasDevExpress finds it, then fall back to the
                // StringLookup printer. Null means no usable printer is installed.
                if (remote)
                {
                    printerName = HasBullzip() ? StringLookup.Get(1335175236) : null;
                }
                else
                {
                    if (HasDevExpress())
                    {
                        printerName = "Bullzip PDF Printer";
                    }
                    else
                    {
                        printerName = HasBullzip() ? StringLookup.Get(1335175236) : null;
                    }
                }
                return printerName;
            }

            internal static string RequirePrinterName(OutputFormat reportEngine, bool remote)
            {
                var printerName = ResolvePrinterName(reportEngine, remote);
                if (printerName != null)
                {
                    return printerName;
                }

                // The message names only the StringLookup printer for Word or remote runs, and
                // both printers otherwise.
                if (reportEngine == OutputFormat.Word || remote)
                {
                    throw new Exception(string.Format("'{0}' printer is not installed on the server.", StringLookup.Get(1335175236)));
                }
                throw new Exception(string.Format("'{0}' or '{1}' printer is not installed on the server.", "Bullzip PDF Printer", StringLookup.Get(1335175236)));
            }

            internal static void ApplyPrinterName(PrintDocument pd, OutputFormat reportEngine, bool remote)
            {
                // When no printer can be resolved, this throws before the document's printer name
                // is changed.
                pd.PrinterSettings.PrinterName = RequirePrinterName(reportEngine, remote);
            }

            internal void SelectDefaultPrinter()
            {
                // PrintAfterExport is passed as the remote flag, so once SetValue has been called
                // only the StringLookup printer qualifies.
                if (!UseDevExpress)
                {
                    // setup the default printer
                    PrinterName = RequirePrinterName(OutputType, PrintAfterExport);
                }
            }

            internal static bool IsPrinterOutput(OutputFormat reportEngine)
            {
                // True when a printer can be resolved for a local run.
                return ResolvePrinterName(reportEngine, false) != null;
            }
        }
    }
}

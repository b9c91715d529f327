/*
 * Converts rendered PDF output to Word or HTML, rewrites SVG-like output to add image links, and
 * reads page and printer settings from a PrintDocument. Also holds option bags for PDF metadata,
 * encryption, signing and ZUGFeRD, a Jint-based script host, and a parser for total-variable
 * expressions. PropertiesBase turns a settings object into comma-separated path=value text and
 * back: ToString writes it, while ApplyAssignments and ParseInto read it. The tBase records are
 * written by WriteTo2 as a kind byte followed by WriteBody's fields. Each BinaryReader constructor
 * reads those fields in the same order, so the caller must consume the kind byte first to pick the
 * right type.
 */
namespace AlveZa {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing.Printing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    public partial class Report {
        public partial class AlveZaPrinterSettings {
            /// <summary>
            /// Opens sourcePath and writes targetPath as a Word document or as HTML, depending on
            /// ft. When both paths name the same file, the result goes to a temp file and is copied
            /// over the target only after the PDF is closed. A PDF with no pages yields an empty
            /// target file. Any ConversionKind value other than Word or Html throws.
            /// </summary>
            static void ConvertPdf(string sourcePath, string targetPath, ConversionKind ft, string convertTextMode) {
                // Registers the library license before the converter instance is created.
                SautinSoft.PdfFocus.SetLicense("<PDF_FOCUS_LICENSE_KEY>");
                SautinSoft.PdfFocus pdf = new SautinSoft.PdfFocus();
                pdf.OpenPdf(sourcePath);
                if (pdf.PageCount > 0) {
                    string tempFile = null;
                    // The comparison ignores case, so "C:\R.pdf" and "c:\r.pdf" count as the same
                    // file and the conversion does not write into the file it is still reading.
                    if (string.Compare(sourcePath, targetPath, true) == 0) {
                        // The name is the kind name plus 32 hex digits, e.g. "Word-3f2a….pdf". The
                        // extension is .pdf for both kinds.
                        tempFile = Path.Combine(Path.GetTempPath(), string.Format("{0}-{1}.pdf", ft, System.Guid.NewGuid().ToString("N")));
                    }
                    try {
                        switch (ft) {
                            case ConversionKind.Word:
                                // Word defaults are flowing layout with character scale and
                                // spacing kept. These stay in force when convertTextMode is null,
                                // empty or an unknown value.
                                pdf.PreserveEmbeddedFonts = SautinSoft.PdfFocus.ePropertyState.Enabled;
                                pdf.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                                pdf.WordOptions.KeepCharScaleAndSpacing = true;
                                if (!string.IsNullOrEmpty(convertTextMode)) {
                                    // "AsImages" sets the same values as the defaults. Only
                                    // "BestScaled" changes anything, switching the layout to
                                    // Exact.
                                    if (convertTextMode == "AsImages") {
                                        pdf.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Flowing;
                                        pdf.WordOptions.KeepCharScaleAndSpacing = true;
                                    } else if (convertTextMode == "BestScaled") {
                                        pdf.WordOptions.RenderMode = SautinSoft.PdfFocus.CWordOptions.eRenderMode.Exact;
                                        pdf.WordOptions.KeepCharScaleAndSpacing = true;
                                    }
                                }
                                pdf.ToWord(tempFile ?? targetPath);
                                break;
                            case ConversionKind.Html:
                                // HTML is produced in two hops: the PDF is converted to an .xlsx
                                // temp file, and that workbook is then exported as HTML.
                                var tempFile2 = Path.Combine(Path.GetTempPath(), "HtmlTemp" + System.Guid.NewGuid().ToString("N") + ".xlsx");
                                var outputHtmlFile = tempFile ?? targetPath;
                                // The finally block removes the intermediate .xlsx even when
                                // loading or exporting fails.
                                try {
                                    pdf.ToExcel(tempFile2);
                                    using (var wb = new DevExpress.Spreadsheet.Workbook()) {
                                        // Images are embedded in the HTML, cell text is not
                                        // clipped, CSS is written inline and font sizes are given
                                        // in points.
                                        DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions op = new DevExpress.XtraSpreadsheet.Export.HtmlDocumentExporterOptions();
                                        op.EmbedImages = true;
                                        op.ExportImages = true;
                                        op.ClipCellContent = false;
                                        op.CssPropertiesExportType = DevExpress.XtraSpreadsheet.Export.Html.CssPropertiesExportType.Inline;
                                        op.FontUnit = DevExpress.XtraSpreadsheet.Export.Html.HtmlFontUnit.Point;
                                        // Subscribes OnInvalidFormat, whose body is empty, before
                                        // the workbook is loaded.
                                        wb.InvalidFormatException += OnInvalidFormat;
                                        wb.LoadDocument(tempFile2, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
                                        wb.ExportToHtml(outputHtmlFile, op);
                                    }
                                } finally {
                                    IO.FileHelper.TryDelete(tempFile2);
                                }
                                break;
                            default:
                                throw new Exception(string.Format("File type {0} is not supported.", ft));
                        }
                        // Closes the PDF before the copy, because in the same-path case targetPath
                        // is the source file itself.
                        pdf.ClosePdf();
                        if (tempFile != null) {
                            // Overwrites the existing target with the converted temp file.
                            File.Copy(tempFile, targetPath, true);
                        }
                    } catch {
                        throw;
                    } finally {
                        // The temp file exists only in the same-path case and is removed whether
                        // the conversion succeeded or threw.
                        if (tempFile != null) {
                            IO.FileHelper.TryDelete(tempFile);
                        }
                    }
                } else {
                    // A zero-page PDF produces a zero-byte target, and no conversion is attempted.
                    File.WriteAllBytes(targetPath, new byte[0]);
                }
            }
            /// <summary>
            /// Handler for the workbook's invalid-format event. It does nothing with the event.
            /// </summary>
            private static void OnInvalidFormat(object sender, DevExpress.Spreadsheet.SpreadsheetInvalidFormatExceptionEventArgs e) {
            }
            /// <summary>
            /// Escapes &amp;, &lt; and &gt; as doubly escaped entities and wraps the result in
            /// &amp;amp;quot;. For example, "a&amp;b" becomes
            /// "&amp;amp;quot;a&amp;amp;amp;b&amp;amp;quot;". &amp; is replaced first so that the
            /// &amp; characters introduced by the later replacements are not escaped again. Null or
            /// empty input returns a fixed, already-escaped string.
            /// </summary>
            private string EncodeUriPath(string text) {
                if (string.IsNullOrEmpty(text)) {
                    return "&amp;quot;&lt;claim&gt;&lt;title&gt;Title&lt;/title&gt;&lt;field&gt;x&lt;/field&gt;&lt;/claim&gt;&amp;quot;";
                }
                var res = text.Replace("&", "&amp;amp;").Replace("<", "&amp;lt;").Replace(">", "&amp;gt;");
                res = "&amp;quot;" + res + "&amp;quot;";
                return res;
            }
            /// <summary>
            /// Copies targetPath line by line into a temp file, inserting an anchor and image frame
            /// before each matching &lt;rect line, then swaps the temp file in.
            /// </summary>
            void InjectImageMaps(string targetPath, List<ReportImageInfo> list) {
                // With no image entries, or no target file, the file is left untouched.
                if (list.Count == 0) {
                    return;
                }
                if (!File.Exists(targetPath)) {
                    return;
                }
                var tempFile = Path.GetTempFileName();
                using (var writer = new StreamWriter(tempFile)) {
                    using (var sr = new StreamReader(targetPath)) {
                        string line;
                        while ((line = sr.ReadLine()) != null) {
                            // Only lines whose first characters are "<rect" are examined, so an
                            // indented rect line is copied unchanged.
                            if (line.StartsWith(@"<rect")) {
                                var m = System.Text.RegularExpressions.Regex.Match(line, @"id=""flink_(\d+)""");
                                int id;
                                // The number after flink_ is one-based. id="flink_3" matches the
                                // entries whose GetIndex() is 2. If several entries share that
                                // index, each one gets its own anchor.
                                if (m.Success && int.TryParse(m.Groups[1].Value, out id)) {
                                    foreach (var l in list) {
                                        if (id == l.GetIndex() + 1) {
                                            // The href holds the clip rectangle as left, top,
                                            // right, bottom, followed by 100. For example, X=10,
                                            // Y=20, Width=30, Height=40 gives "10,20,40,60,100".
                                            writer.WriteLine(string.Format(@"<a xlink:href=""{0},{1},{2},{3},100"">", l.GetClipBounds().X, l.GetClipBounds().Y, l.GetClipBounds().X + l.GetClipBounds().Width, l.GetClipBounds().Y + l.GetClipBounds().Height));
                                            writer.WriteLine(@"<draw:frame>");
                                            writer.WriteLine(@"<draw:image xlink:href=""" + EncodeUriPath(l.GetSourceUri().AbsoluteUri) + @""" xlink:show=""new""/>");
                                            writer.WriteLine(@"</draw:frame>");
                                            writer.WriteLine(@"</a>");
                                        }
                                    }
                                }
                            }
                            // The original line is always kept, after any anchors that were
                            // inserted for it.
                            writer.WriteLine(line);
                        }
                        sr.Close();
                        writer.Close();
                    }
                }
                // The target is deleted first because File.Move does not overwrite an existing
                // file.
                File.Delete(targetPath);
                File.Move(tempFile, targetPath);
            }
            /// <summary>
            /// source is either an output file path or a printer name, chosen by its lower-cased
            /// extension. .pdf selects PDF; .xps or the looked-up extension selects Xps; .bmp
            /// selects Bitmap; .htm or .html selects Html. Anything else, e.g. "Office Printer"
            /// with no extension, selects PrintOnServer and is stored as PrinterName. RenderReport
            /// then produces a file that ConvertPrintOutput turns into target.
            /// </summary>
            internal void PrintFile(string source, string target, System.Drawing.Printing.PrintPageEventHandler printPageHandler, System.Drawing.Printing.PrintEventHandler beforePrintHandler) {
                string extension = Path.GetExtension(source).ToLower();
                OutputType = (extension == ".pdf") ? OutputFormat.PDF : ((extension == ".xps" || extension == StringLookup.Get(1335176756)) ? OutputFormat.Xps : ((extension == ".bmp") ? OutputFormat.Bitmap : (extension == ".htm" || extension == ".html") ? OutputFormat.Html : OutputFormat.PrintOnServer));
                if (OutputType == OutputFormat.PrintOnServer) {
                    PrinterName = source;
                } else {
                    OutputPath = source;
                }
                string sourceFile = RenderReport(target, printPageHandler, beforePrintHandler);
                ConvertPrintOutput(sourceFile, target);
            }
            internal delegate void StreamWriterAction(System.IO.Stream reportStream);
            /// <summary>
            /// ConvertPdf handles both values and throws for any other value cast to this type.
            /// </summary>
            internal enum ConversionKind {
                Word = 0,
                Html = 1
            }
            /// <summary>
            /// Holds the margins, copies, collate flag and the two values that ResolveResolution
            /// writes into FromPage and ToPage.
            /// </summary>
            internal sealed class PageSetup {
                /// <summary>
                /// Printer output takes the printer's hard margins (never more than the report's) and
                /// resolution; other output and the preview start at the page edge at 600 dpi. A
                /// missing paper size takes the default one, then the printer's.
                /// </summary>
                internal PageSetup(string printerName, OutputFormat outputType, ref PaperSize paperSize, PaperSize defaultPaperSize,
                    float leftMargin, float topMargin, bool preview) {
                    // paperSize is a ref parameter, so the caller sees the fallback choice.
                    paperSize = paperSize ?? defaultPaperSize;
                    // These defaults are set before any early return, so preview and non-printer
                    // output keep them, with MarginLeft and MarginTop left at zero.
                    FromPage = ToPage = 600;
                    Copies2 = 1;
                    if (preview || !IsPrinterOutput(outputType))
                        return;
                    using (var document = new PrintDocument()) {
                        // An empty printerName leaves the system's default printer selected.
                        if (!string.IsNullOrEmpty(printerName))
                            document.PrinterSettings.PrinterName = printerName;
                        // For an invalid printer everything stays at the defaults, and paperSize
                        // remains null if both given sizes were null.
                        if (!document.PrinterSettings.IsValid)
                            return;
                        paperSize = paperSize ?? document.DefaultPageSettings.PaperSize;
                        // The smaller of the two values wins. A hard margin of 16 with a report
                        // margin of 25 gives 16.
                        MarginLeft = Math.Min(document.DefaultPageSettings.HardMarginX, leftMargin);
                        MarginTop = Math.Min(document.DefaultPageSettings.HardMarginY, topMargin);
                        ResolveResolution(document, out FromPage, out ToPage);
                    }
                }

                /// <summary>
                /// Reads the printer's own defaults into the settings: orientation, duplex, copies,
                /// paper size and source, and DevMode, with its hard margins and resolution.
                /// </summary>
                internal PageSetup(string printerName, ref bool landscape, ref string duplex, ref int copies, ref PaperSize paperSize,
                    ref int paperSource, string pageSettings, bool preview, ref string devModeData) {
                    // Set before the validity check, so an invalid printer leaves every ref
                    // argument unchanged and these defaults in place.
                    FromPage = ToPage = 600;
                    Copies2 = 1;
                    using (var document = new PrintDocument()) {
                        if (!string.IsNullOrEmpty(printerName))
                            document.PrinterSettings.PrinterName = printerName;
                        if (!document.PrinterSettings.IsValid)
                            return;
                        PageSettings page = document.DefaultPageSettings;
                        landscape = page.Landscape;
                        // Stored as the enum name, such as "Simplex", not as a number.
                        duplex = document.PrinterSettings.Duplex.ToString();
                        copies = Copies2 = document.PrinterSettings.Copies;
                        // Collate is kept as 1 or 0 rather than as a bool.
                        Collate = document.PrinterSettings.Collate ? 1 : 0;
                        paperSize = page.PaperSize;
                        // The paper source is passed back as its raw driver value.
                        paperSource = page.PaperSource.RawKind;
                        devModeData = document.PrinterSettings.GetDevModeData();
                        // In preview the printer's settings are still read back, but margins stay
                        // at zero and the resolution keeps its default.
                        if (preview)
                            return;
                        MarginLeft = page.HardMarginX;
                        MarginTop = page.HardMarginY;
                        ResolveResolution(document, out FromPage, out ToPage);
                    }
                }

                public float MarginLeft;
                public float MarginTop;
                public System.Drawing.Printing.PrintRange PageRange;
                public int Copies2;
                public int FromPage;
                public int ToPage;
                public int Collate;
            }
            internal sealed class PaperLayout {
                public float PageWidth2;
                public float PageHeight2;
                public int OffsetX;
                public int OffsetY;
                public System.Drawing.Printing.PaperSize PaperSize;
            }
            public class Commands {
                private string beforeJobValue;
                private string afterJobValue;
                public string BeforePrintJob {
                    get { return beforeJobValue; }
                    set { beforeJobValue = value; }
                }
                public string AfterPrintJob {
                    get { return afterJobValue; }
                    set { afterJobValue = value; }
                }
            }
            public class PdfDocumentProperties {
                public string Author;
                public string Creator;
                public string Subject;
                public string Keywords;
                public string Title;
                /// <summary>
                /// Copies metadata into pdf. Title falls back to the title argument, and Producer
                /// always comes from the settings class. Keywords are joined with the extra text,
                /// after ": " is removed from it and newlines are turned into spaces.
                /// </summary>
                internal void ApplyTo(DevExpress.Pdf.PdfDocument pdf, string title, string extra) {
                    pdf.Author = Author;
                    pdf.Creator = Creator;
                    pdf.Subject = Subject;
                    // Producer always comes from AlveZaPrinterSettings.Producer, whatever this
                    // object holds.
                    pdf.Producer = AlveZaPrinterSettings.Producer;
                    pdf.Title = Title ?? title;
                    // With Keywords null and extra "Customer: 42\nOrder: 7" this gives ";
                    // Customer42 Order7". A null extra adds nothing after "; ".
                    pdf.Keywords = Keywords + "; " + extra?.Replace(": ", string.Empty).Replace('\n', ' ');
                    // Removes leading and trailing spaces and semicolons. The example becomes
                    // "Customer42 Order7", and when both inputs are null the result is an empty
                    // string.
                    pdf.Keywords = pdf.Keywords.Trim(' ', ';');
                }
            }
            /// <summary>
            /// Wraps the library's encryption options. Passwords are write-only, and each bool maps
            /// to Allowed or NotAllowed. A getter reports true only for Allowed.
            /// </summary>
            public class PdfEncryptionOptions {
                internal DevExpress.Pdf.PdfEncryptionOptions Options = new DevExpress.Pdf.PdfEncryptionOptions();
                public string OwnerPassword {
                    set { Options.OwnerPasswordString = value; }
                }
                public string UserPassword {
                    set { Options.UserPasswordString = value; }
                }
                public bool PrintingAllowed {
                    get { return Options.PrintingPermissions == DevExpress.Pdf.PdfDocumentPrintingPermissions.Allowed; }
                    set { Options.PrintingPermissions = value ? DevExpress.Pdf.PdfDocumentPrintingPermissions.Allowed : DevExpress.Pdf.PdfDocumentPrintingPermissions.NotAllowed; }
                }
                public bool DataExtractionAllowed {
                    get { return Options.DataExtractionPermissions == DevExpress.Pdf.PdfDocumentDataExtractionPermissions.Allowed; }
                    set {
                        Options.DataExtractionPermissions =
                            value ? DevExpress.Pdf.PdfDocumentDataExtractionPermissions.Allowed
                            : DevExpress.Pdf.PdfDocumentDataExtractionPermissions.NotAllowed;
                    }
                }
                public bool ModificationAllowed {
                    get { return Options.ModificationPermissions == DevExpress.Pdf.PdfDocumentModificationPermissions.Allowed; }
                    set { Options.ModificationPermissions = value ? DevExpress.Pdf.PdfDocumentModificationPermissions.Allowed : DevExpress.Pdf.PdfDocumentModificationPermissions.NotAllowed; }
                }
                public bool InteractivityAllowed {
                    get { return Options.InteractivityPermissions == DevExpress.Pdf.PdfDocumentInteractivityPermissions.Allowed; }
                    set { Options.InteractivityPermissions = value ? DevExpress.Pdf.PdfDocumentInteractivityPermissions.Allowed : DevExpress.Pdf.PdfDocumentInteractivityPermissions.NotAllowed; }
                }
            }
            public class Signature {
                private string passwordValue;
                private object certificateValue;
                public string Password {
                    get { return passwordValue; }
                    set { passwordValue = value; }
                }
                public object Certificate {
                    get { return certificateValue; }
                    set { certificateValue = value; }
                }
            }
            public class ZugferdOptions {
                private string documentValue;
                private string versionValue;
                private string profileValue;
                public string Document {
                    get { return documentValue; }
                    set { documentValue = value; }
                }
                public string Version {
                    get { return versionValue; }
                    set { versionValue = value; }
                }
                public string Profile {
                    get { return profileValue; }
                    set { profileValue = value; }
                }
            }
        }
        public class ReportDataItems : Dictionary<string, DataItem> {
            /// <summary>
            /// Built from an empty dictionary, so it starts empty and uses the default,
            /// case-sensitive string comparer.
            /// </summary>
            public ReportDataItems() : base(new Dictionary<string, DataItem>()) { }
            /// <summary>
            /// Hides the base indexer for reads, so a missing key throws an Exception that names
            /// the field instead of KeyNotFoundException.
            /// </summary>
            public new DataItem this[string key] {
                get {
                    DataItem i;
                    if (this.TryGetValue(key, out i)) {
                        return i;
                    } else {
                        throw new Exception("Data item for field " + key + " does not exist");
                    }
                }
            }
        }
        /// <summary>
        /// Accumulates JavaScript source text that ScriptHost.AddHostObject later executes.
        /// </summary>
        public class ScriptBuilder {
            private string indent;
            private bool hasAlternateClass;
            private StringBuilder builder;
            public void EmitSubClass(string subClass) {
                // Writes one line of the form indent + ":{ " + subClass + " },".
                builder.AppendLine(indent + ":{ " + subClass + " },");
            }
            void AppendPropertyLine(string def, string subClass, string fieldName, string getter) {
                builder.AppendLine("get " + def + subClass + StringLookup.Get(1335223412) + fieldName + StringLookup.Get(1335223394) + getter + StringLookup.Get(1335223365) + def + StringLookup.Get(1335223372) + fieldName + StringLookup.Get(1335225273));
            }
            /// <summary>
            /// A given subClass is prefixed with a dot, e.g. "Lines" becomes ".Lines", and null
            /// becomes empty. The line is emitted once with indent as its prefix, and a second time
            /// with "businessObject" when hasAlternateClass is set.
            /// </summary>
            public void EmitProperty(string fieldName, string getter = "NavHelperFunction.GetFieldValue", string subClass = null) {
                subClass = subClass == null ? string.Empty : "." + subClass;
                AppendPropertyLine(indent, subClass, fieldName, getter);
                if (hasAlternateClass) {
                    AppendPropertyLine("businessObject", subClass, fieldName, getter);
                }
            }
            public void EmitClass(Report.ScriptBuilder script) {
                // Append(object) uses the other builder's ToString, so its whole accumulated text
                // is appended.
                builder.Append(script);
            }
            public override string ToString() {
                return builder.ToString();
            }
        }
        public class ScriptHost {
            private Jint.Engine engine;
            /// <summary>A script engine that formats dates and numbers in the report's culture and time zone.</summary>
            public ScriptHost(System.Globalization.CultureInfo culture, TimeZoneInfo timeZone) {
                // A null time zone falls back to the local time zone.
                engine = new Jint.Engine(options => { options.Culture = culture; options.TimeZone = timeZone ?? TimeZoneInfo.Local; });
            }
            private List<String> pendingReferences;
            /// <summary>
            /// Runs the builder's generated script so that its definitions are in place for later
            /// Execute and Evaluate calls.
            /// </summary>
            public void AddHostObject(Report.ScriptBuilder Builder) {
                engine.Execute(Builder.ToString());
                engine.Constraints.Reset();
            }
            public void AddHostObject(object Object, string Name, bool Global = false) {
                // Binds the object under Name in the engine's global scope.
                engine.SetValue(Name, Object);
            }
            /// <summary>
            /// Queues a path to be substituted into the result of the next evaluation. The queue is
            /// emptied by that evaluation, whether it succeeds or fails.
            /// </summary>
            internal void RegisterReference(string path) {
                if (pendingReferences == null) {
                    pendingReferences = new List<string>();
                }
                pendingReferences.Add(path);
            }
            /// <summary>
            /// Evaluates code and converts the result to a CLR object. If references are pending
            /// and the result is a string, "$[...]" is stripped and each "net2add" + path + "}" is
            /// replaced by the string result of evaluating that path. For example, "Sum:
            /// net2addorder.total}" becomes "Sum: " followed by order.total's value.
            /// </summary>
            private object EvaluateScript(string code) {
                object res;
                try {
                    // Constraints are reset before every evaluation, including nested ones.
                    engine.Constraints.Reset();
                    Jint.Native.JsValue v = engine.Evaluate(code);
                    if (pendingReferences != null) {
                        var paths = pendingReferences;
                        // The queue is detached before the nested evaluations, so those start with
                        // no pending references.
                        pendingReferences = null;
                        string r = v.ToObject() as string;
                        if (r != null) {
                            var sb = new StringBuilder(r.Replace("$[...]", string.Empty));
                            foreach (var path in paths) {
                                // A non-string result becomes null, and StringBuilder.Replace with
                                // null removes the placeholder.
                                sb.Replace("net2add" + path + "}", (EvaluateScript(path) as string));
                            }
                            res = sb.ToString();
                            return res;
                        }
                    }
                    res = v.ToObject();
                } catch (global::ReportException ex) {
                    throw ex;
                } catch (Jint.Runtime.JavaScriptException jsException) {
                    // These two exact statements get a fallback on a script error: only their
                    // right-hand expression is evaluated instead.
                    if (code == "imageHelper:: previousImageSrc=imageHelper.lastImage") {
                        res = EvaluateScript("imageHelper.lastImage");
                    } else if (code == "imageHelper:: lastImageHeight=imageHelper.lastImageHeight") {
                        res = EvaluateScript("imageHelper.lastImageHeight");
                    } else {
                        // Any other script error is rethrown with the engine's error value and its
                        // starting line and column.
                        throw new Exception(string.Format("JavaScript {0}, at Line:{1} Column:{2}", jsException.Error, jsException.Location.Start.Line, jsException.Location.Start.Column));
                    }
                } catch (Exception ex) {
                    // Other exceptions are rethrown as their inner exception when they have one,
                    // removing one level of wrapping.
                    throw (ex.InnerException ?? ex);
                } finally {
                    pendingReferences = null;
                }
                return res;
            }
            public void Execute(string Code) {
                EvaluateScript(Code);
            }
            public object Evaluate(string Expression) {
                return EvaluateScript(Expression);
            }
            public void DisposeScriptHost() {
            }
        }
        /// <summary>
        /// Note that Item is 1 here but 2 in LineTypeOption, and GlAccount is 4 here but 1 there.
        /// </summary>
        public class ServiceLineTypeOption {
            public static int Item { get {return 1;} }
            public static int Resource { get {return 2;} }
            public static int Cost { get {return 3;} }
            public static int GlAccount { get {return 4;} }
        }
        public partial class TotalVar {
            /// <summary>
            /// Matches "overallTotals" or "pageTotals", a space and digits, then brackets holding
            /// at least two comma-separated numbers. "pageTotals 1[3,5]" matches with groups
            /// "pageTotals" and "3,5". "pageTotals 1[3]" does not match, because at least one comma
            /// is required.
            /// </summary>
            static Regex TotalPattern = new Regex(@"(overallTotals|pageTotals) \d+\[(\d+(,\d+)+)]", RegexOptions.Compiled);
            internal string Name2;
            internal string Label;
            internal int[] ColumnIndexes;
            internal int[] RowIndexes;
            /// <summary>One match of TotalPattern: its kind ("pageTotals"), the whole text and its column list.</summary>
            internal TotalVar(Match match) {
                Name2 = match.Groups[1].Value;
                Label = match.Value;
                // Label is set first so that a parse error message can quote the whole matched
                // text.
                ColumnIndexes = ParseIndexes(match.Groups[2].Value, Name2);
            }
            int[] ParseIndexes(string indices, string totalVarType) {
                if (string.IsNullOrEmpty(indices)) {
                    return null;
                }
                // Brackets are stripped and dots are treated as commas, so "3.5" parses like
                // "3,5".
                indices = indices.TrimStart('[').TrimEnd(']').Replace(".", ",");
                string[] arrayIndices = indices.Split(',');
                int[] res = new int[arrayIndices.Length];
                for (int i = 0; i < res.Length; i++) {
                    int number;
                    // The pattern allows only digits here, but a run too long for int, such as
                    // "99999999999", still fails TryParse and throws.
                    if (!int.TryParse(arrayIndices[i], out number)) {
                        throw new Exception(string.Format("Non-numeric value {1} in totalvar {0}", Label, arrayIndices[i]));
                    }
                    // Converts the one-based positions to zero-based ones: "3,5" gives {2, 4}.
                    res[i] = number - 1;
                }
                return res;
            }
            /// <summary>
            /// Returns one TotalVar per match, in text order. Text with no match gives an empty
            /// array.
            /// </summary>
            internal static TotalVar[] FindTotals(string totalVarsExpression) {
                var matches = TotalPattern.Matches(totalVarsExpression);
                var res = new TotalVar[matches.Count];
                int i = 0;
                foreach (Match m in matches) {
                    res[i++] = new TotalVar(m);
                }
                return res;
            }
        }
        public class WatermarkProperties {
            internal Report.TextWatermarkProperties TextSettings;
            internal Report.ImageWatermarkProperties ImageSettings;
            /// <summary>
            /// Each settings object is created on first access and then reused.
            /// </summary>
            public Report.TextWatermarkProperties Text {
                get { return TextSettings ?? (TextSettings = new Report.TextWatermarkProperties()); }
            }
            public Report.ImageWatermarkProperties Image {
                get { return ImageSettings ?? (ImageSettings = new Report.ImageWatermarkProperties()); }
            }
        }
        public class ImageWatermarkProperties : PropertiesBase {
            internal override object This {
                get { return this; }
            }
            public string BackColor {
                internal get;
                set;
            }
            public string ForeColor {
                internal get;
                set;
            }
            public bool Visible {
                internal get;
                set;
            } = true;
            public ImageBytes Image {
                internal get;
                set;
            }
            public void Load(Stream blobStream) {
                // Reads everything from the stream's current position to its end, which requires a
                // stream that reports its Length.
                byte[] bytes = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                this.Image = (ImageBytes)FileSignatures.FromByteArray(bytes);
            }
        }
        /// <summary>
        /// Numbering differs from ServiceLineTypeOption for the same names.
        /// </summary>
        public class LineTypeOption {
            public static int GlAccount { get {return 1;} }
            public static int Item { get {return 2;} }
            public static int Resource { get {return 3;} }
            public static int FixedAsset { get {return 4;} }
            public static int ChargeItem { get {return 5;} }
        }
        public abstract class PropertiesBase {
            internal abstract object This { get; }
            private static bool IsSimpleType(Type type) {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                    return IsSimpleType(type.GetGenericArguments()[0]);
                }
                return type.IsPrimitive || type.IsEnum || type.Equals(typeof(string)) || type.Equals(typeof(decimal));
            }
            /// <summary>
            /// Escapes &amp; before = and the comma, so "a=b&amp;c" becomes "a&amp;eq;b&amp;amp;c"
            /// and = and , then appear only as the name/value and entry separators.
            /// </summary>
            internal static string EscapeValue(string s) {
                // Applying & first keeps the &eq; and &comma; escapes themselves from being
                // escaped again.
                return s.Replace("&", "&amp;").Replace("=", "&eq;").Replace(",", "&comma;");
            }
            /// <summary>
            /// Undoes EscapeValue in the reverse order: &amp;eq; and &amp;comma; are replaced
            /// before &amp;amp;, so a literal "&amp;eq;" that was escaped to "&amp;amp;eq;" comes
            /// back as "&amp;eq;" rather than "=".
            /// </summary>
            internal static string UnescapeValue(string s) {
                return s.Replace("&comma;", ",").Replace("&eq;", "=").Replace("&amp;", "&");
            }
            /// <summary>
            /// Walks obj's public properties and writes "path + name = value" entries. System types
            /// are formatted in the invariant culture, ImageBytes values are serialized and
            /// escaped, and any other non-null value is walked recursively with "Name." appended to
            /// the path. Public fields are then walked the same way. For example, a nested Size of
            /// 12 under Font is written as "Font.Size=12".
            /// </summary>
            void AppendProperties(StringBuilder b, object obj, string path) {
                foreach (var prop in obj.GetType().GetProperties()) {
                    // Null values and write-only properties produce no entry at all.
                    object val = prop.CanRead ? prop.GetValue(obj, null) : null;
                    if (val != null) {
                        Type type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        // Separates every entry after the first in the whole builder, including
                        // entries from nested calls, which write their own separators.
                        if (b.Length != 0 && (type.FullName.StartsWith("System.") || type.Name == "ImageBytes")) {
                            b.Append(',');
                        }
                        if (type.FullName.StartsWith("System.")) {
                            string valStr;
                            if (val is string) {
                                valStr = EscapeValue(val as string);
                            } else {
                                var toStringMethod = val.GetType().GetMethod("ToString", new Type[] { typeof(System.IFormatProvider) });
                                // Formats values through ToString(IFormatProvider) where it
                                // exists, so 1.5 is written as "1.5" whatever the current culture.
                                valStr = toStringMethod == default(MethodInfo) ? val.ToString() : (string)toStringMethod.Invoke(val, new object[] { CultureInfo.InvariantCulture });
                                if (val is bool) {
                                    // Booleans come out as "true" or "false" rather than "True" or
                                    // "False".
                                    valStr = valStr.ToLower();
                                }
                            }
                            b.Append($"{path}{prop.Name}={valStr}");
                        } else if (type.Name == "ImageBytes") {
                            var emb = EscapeValue((val as ImageBytes).Serialize());
                            b.Append($"{path}{prop.Name}={emb}");
                        } else {
                            AppendProperties(b, val, $"{path}{prop.Name}.");
                        }
                    }
                }
                foreach (var field in obj.GetType().GetFields()) {
                    object fieldVal = field.GetValue(obj);
                    if (fieldVal != null) {
                        AppendProperties(b, fieldVal, $"{path}{field.Name}.");
                    }
                }
            }
            /// <summary>
            /// Follows the dotted path, taking a public field when one exists and a property
            /// otherwise, then sets the final property from the text. Path ["Font", "Size"] with
            /// value "12" sets Font.Size to 12.
            /// </summary>
            private void SetPropertyByPath(object obj, string[] path, string value) {
                PropertyInfo propertyInfo;
                for (int i = 0; i < path.Length - 1; i++) {
                    var fieldInfo = obj.GetType().GetField(path[i]);
                    if (fieldInfo != null) {
                        obj = fieldInfo.GetValue(obj);
                    } else {
                        obj = obj.GetType().GetProperty(path[i]).GetValue(obj);
                    }
                }
                propertyInfo = obj.GetType().GetProperty(path[path.Length - 1]);
                if (obj is string) {
                    propertyInfo.SetValue(obj, UnescapeValue(value));
                    return;
                }
                // Images are unescaped before deserialization, mirroring the escape applied in
                // AppendProperties.
                if (propertyInfo.PropertyType == typeof(ImageBytes)) {
                    propertyInfo.SetValue(obj, ImageBytes.Deserialize(UnescapeValue(value)));
                    return;
                }
                Type type = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                // Parses with the invariant culture, so "1.5" and "true" convert the same way as
                // AppendProperties wrote them.
                object val = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                if (val is string) {
                    val = UnescapeValue(val as string);
                }
                propertyInfo.SetValue(obj, val, null);
            }
            /// <summary>
            /// Sets every public property to null and clears the objects held in public fields
            /// recursively.
            /// </summary>
            private void ClearProperties(object obj) {
                foreach (var prop in obj.GetType().GetProperties()) {
                    prop.SetValue(obj, null);
                }
                foreach (var field in obj.GetType().GetFields()) {
                    ClearProperties(field.GetValue(obj));
                }
            }
            internal void Clear() {
                ClearProperties(this.This);
            }
            public override string ToString() {
                StringBuilder b = new StringBuilder();
                // Starts with a null path, so top-level names are written without a prefix.
                AppendProperties(b, this.This, null);
                return b.ToString();
            }
            /// <summary>
            /// Loads each name=value entry into hash with dots removed from the name, so
            /// "Font.Size=12" is stored under "FontSize". A later duplicate replaces the earlier
            /// one, and blank entries are skipped. An entry without '=' throws
            /// IndexOutOfRangeException.
            /// </summary>
            internal static void ParseInto(PrinterDevice hash, string str) {
                foreach (var kvp in str.Split(',')) {
                    if (!string.IsNullOrWhiteSpace(kvp)) {
                        var fieldValue = kvp.Split('=');
                        var field = fieldValue[0].Replace(".", string.Empty);
                        if (hash.ContainsKey(field)) {
                            hash.Remove(field);
                        }
                        hash.AddOrThrow(field, UnescapeValue(fieldValue[1]));
                    }
                }
            }
            /// <summary>
            /// Reverses ToString by splitting on ',' and '=' and assigning each dotted path.
            /// Escaped values keep literal commas and equals signs out of the split. Unlike
            /// ParseInto, blank entries are not skipped.
            /// </summary>
            internal virtual void ApplyAssignments(string propertiesString) {
                foreach (string kvp in propertiesString.Split(',')) {
                    string[] dataParts = kvp.Split('=');
                    SetPropertyByPath(This, dataParts[0].Split('.'), dataParts[1]);
                }
            }
        }
        public class TextWatermarkProperties : ControlProperties {
            internal override object This {
                get { return this; }
            }
            public string Text {
                internal get;
                set;
            }
        }
        /// <summary>
        /// Body is only the control id, written by WriteBody and read back by the reader
        /// constructor.
        /// </summary>
        [Serializable]
        internal sealed class tAutoFit : tBase {
            public string ControlId;
            public tAutoFit(string controlId) { this.ControlId = controlId; }
            public tAutoFit(BinaryReader reader) {
                this.ControlId = reader.ReadString();
            }
            public override ElementKind GetKind() {
                return ElementKind.AutoFit;
            }
            override protected void WriteBody(BinaryWriter writer) {
                writer.Write(ControlId);
            }
        }
        [Serializable]
        internal abstract class tBase {
            public abstract ElementKind GetKind();
            abstract protected void WriteBody(BinaryWriter writer);
            public void WriteTo2(BinaryWriter writer) {
                // The kind is narrowed to a byte, so ElementKind values must fit in 0–255.
                writer.Write((byte)GetKind());
                WriteBody(writer);
            }
        }
        [Serializable]
        internal sealed class tDataSet : tBase {
            public string ControlId;
            public string XmlSchema;
            public string XmlDataSet;
            /// <summary>
            /// Captures the DataSet as two XML strings, its schema and its data, which are written
            /// in that order.
            /// </summary>
            public tDataSet(string controlId, DataSet obj) {
                this.ControlId = controlId;
                this.XmlSchema = obj.GetXmlSchema();
                this.XmlDataSet = obj.GetXml();
            }
            public tDataSet(BinaryReader reader) {
                this.ControlId = reader.ReadString();
                this.XmlSchema = reader.ReadString();
                this.XmlDataSet = reader.ReadString();
            }
            public override ElementKind GetKind() {
                return ElementKind.DataSet;
            }
            override protected void WriteBody(BinaryWriter writer) {
                writer.Write(ControlId);
                writer.Write(XmlSchema);
                writer.Write(XmlDataSet);
            }
        }
        [Serializable]
        internal sealed class tEmbeddedImage : tBase {
            public string ControlId;
            public float RealHeight;
            public tEmbeddedImage(string controlId, float realHeight) {
                ControlId = controlId;
                RealHeight = realHeight;
            }
            /// <summary>
            /// RealHeight is stored as a 4-byte single, matching WriteBody.
            /// </summary>
            public tEmbeddedImage(BinaryReader reader) {
                ControlId = reader.ReadString();
                RealHeight = reader.ReadSingle();
            }
            public override ElementKind GetKind() {
                return ElementKind.EmbeddedImage;
            }
            protected override void WriteBody(BinaryWriter writer) {
                writer.Write(ControlId);
                writer.Write(RealHeight);
            }
        }
        [Serializable]
        internal sealed class tEndDataItem : tBase {
            public string DataItemId;
            internal tEndDataItem(string dataItemId) { this.DataItemId = dataItemId; }
            public tEndDataItem(BinaryReader reader) {
                this.DataItemId = reader.ReadString();
            }
            public override ElementKind GetKind() {
                return ElementKind.EndDataItem;
            }
            override protected void WriteBody(BinaryWriter writer) {
                writer.Write(DataItemId);
            }
        }
        [Serializable]
        internal sealed class tEndSection : tBase {
            /// <summary>
            /// Stored and read back as an 8-byte double.
            /// </summary>
            public double PageOffset;
            public tEndSection(double pageOffset) { this.PageOffset = pageOffset; }
            public tEndSection(BinaryReader reader) {
                this.PageOffset = reader.ReadDouble();
            }
            public override ElementKind GetKind() {
                return ElementKind.EndSection;
            }
            override protected void WriteBody(BinaryWriter writer) {
                writer.Write(PageOffset);
            }
        }
        [Serializable]
        internal sealed class tError : tBase {
            public string SectionId;
            public string DataItemId;
            public string ControlId;
            public string Property;
            public string Value;
            public string Error;
            public tError(string dataItemId, string sectionId, string controlId, string property, string value, string error) {
                this.DataItemId = dataItemId;
                this.SectionId = sectionId;
                this.ControlId = controlId;
                this.Property = property;
                this.Value = value;
                this.Error = error;
            }
            /// <summary>
            /// Fields are read in WriteBody's order, data item before section. Only ControlId maps
            /// an empty string back to null; the other fields stay empty strings.
            /// </summary>
            public tError(BinaryReader reader) {
                this.DataItemId = reader.ReadString();
                this.SectionId = reader.ReadString();
                this.ControlId = reader.ReadString();
                if (ControlId == String.Empty) ControlId = null;
                this.Property = reader.ReadString();
                this.Value = reader.ReadString();
                this.Error = reader.ReadString();
            }
            public override ElementKind GetKind() {
                return ElementKind.Error;
            }
            override protected void WriteBody(BinaryWriter writer) {
                // Nulls are written as empty strings because BinaryWriter.Write(string) rejects
                // null.
                writer.Write(DataItemId ?? string.Empty);
                writer.Write(SectionId ?? string.Empty);
                writer.Write(ControlId ?? string.Empty);
                writer.Write(Property ?? string.Empty);
                writer.Write(Value ?? string.Empty);
                writer.Write(Error ?? string.Empty);
            }
        }
        [Serializable]
        internal sealed class tHeader : tBase {
            public bool Landscape;
            public string ServerVersion;
            public int Copies = 1;
            public Duplex Duplex;
            public bool ValidatePaperSource;
            public string Caption;
            public string TrialMessage;
            public tHeader(bool landscape, int numberOfCopies, Duplex duplex, bool validatePaperSource, string caption, string trialMessage) {
                // The version is empty when UsesEmbededDll is set, and otherwise is the executing
                // assembly's file version.
                ServerVersion = UsesEmbededDll ? string.Empty : FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                Landscape = landscape;
                this.Copies = numberOfCopies;
                this.Duplex = duplex;
                this.ValidatePaperSource = validatePaperSource;
                this.Caption = caption;
                this.TrialMessage = trialMessage;
            }
            public tHeader(BinaryReader reader) {
                ServerVersion = reader.ReadString();
                string sversion = UsesEmbededDll ? string.Empty : FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                if (ServerVersion != sversion) {
                    throw new Exception($"Invalid dll version {sversion}, expected version {ServerVersion}");
                }
                Landscape = reader.ReadBoolean();
                Copies = reader.ReadInt32();
                // Duplex is carried as an Int32 and cast back to the enum without a range check.
                Duplex = (Duplex)reader.ReadInt32();
                ValidatePaperSource = reader.ReadBoolean();
                Caption = reader.ReadString();
                TrialMessage = reader.ReadString();
            }
            public override ElementKind GetKind() {
                return ElementKind.Header;
            }
            override protected void WriteBody(BinaryWriter writer) {
                writer.Write(ServerVersion);
                writer.Write(Landscape);
                writer.Write(Copies);
                writer.Write((Int32)Duplex);
                writer.Write(ValidatePaperSource);
                // Unlike tError, Caption and TrialMessage are written as they are, so they must
                // not be null.
                writer.Write(Caption);
                writer.Write(TrialMessage);
            }
        }
        [Serializable]
        internal sealed partial class tHiddenInk : tBase {
            public string Key; public string Value;
            public tHiddenInk(string key, string value) { this.Key = key; this.Value = value; }
            /// <summary>
            /// Reads Key, then Value.
            /// </summary>
            public tHiddenInk(BinaryReader reader) { Key = reader.ReadString(); Value = reader.ReadString(); }
        }
    }
}

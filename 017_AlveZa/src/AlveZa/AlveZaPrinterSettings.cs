/*
 * Holds a report's page, paper-bin, margin and output-format settings, and routes a printed job to
 * a file, a stream or an export callback. Settings arrive through ApplyOptions, ApplyRenderContext
 * and the properties. ApplyPageSetup finishes by setting PreCalled, and after that every setter
 * that calls EnsureNotPreCalled throws. PrintForFormat prints to a temporary file. Both it and
 * Print pass that file through ConvertPostScriptToPdf, which converts it with PostScriptConverter
 * for PDF-style layouts on one named printer, using the shared pdfSettings. Per-page bins live in
 * FontMap and OnQueryPageSettings applies them, while the export helpers write to temporary files
 * and hand the open stream to ExportCallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using Bullzip.PdfWriter;
using Bullzip.PdfWriter.PdfInternal;
using Microsoft.Win32;

namespace AlveZa
{
    public partial class Report
    {
        public partial class AlveZaPrinterSettings
        {
            /// <summary>
            /// Parses tab-separated key=value pairs, such as two entries joined by a tab, splitting
            /// each one at '='. A key that equals one of the six resource keys sets landscape,
            /// duplex or one margin field, and any other key is skipped. Fields are written
            /// directly, so the PreCalled guard of the margin setters does not apply here. A
            /// matching key with no '=' throws IndexOutOfRangeException, and only the text between
            /// the first and second '=' is used as the value.
            /// </summary>
            internal void ApplyOptions(string PdfSettingsValue)
            {
                var values = PdfSettingsValue.Split('\t');

                foreach (var value in values)
                {
                    var parts = value.Split('=');
                    // The margin keys here are the same resource keys that the matching margin
                    // setters pass to EnsureNotPreCalled; for example, the right-margin key is the
                    // one RightMargin uses.
                    switch (parts[0])
                    {
                        case var key when key == ResourceStrings.gp(1812806782):
                            // bool.Parse accepts only true or false text in any letter case;
                            // anything else throws FormatException.
                            Landscape = bool.Parse(parts[1]);
                            break;
                        case var key when key == ResourceStrings.gp(1812806766):
                            Duplex = parts[1];
                            break;
                        case var key when key == ResourceStrings.gp(1812807531):
                            // Numbers are parsed with the invariant culture, so a value such as
                            // 12.5 must use a dot whatever the machine culture is.
                            RightMarginValue = Single.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case var key when key == ResourceStrings.gp(1812807321):
                            PageHeight2 = Single.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case var key when key == ResourceStrings.gp(1812807304):
                            OffsetX = Single.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case var key when key == ResourceStrings.gp(1812807352):
                            PageWidth2 = Single.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }

            /// <summary>
            /// Lets PrintRangeSettings update orientation, duplex, copies, paper size, the
            /// DevModeData buffer and a paper bin through its ref arguments, then passes the result
            /// to SetSettings. A returned bin of 0 means none was reported, and a positive one
            /// becomes the default bin. Setting PreCalled last locks the guarded setters, so a
            /// second call throws once it reaches that line.
            /// </summary>
            internal void ApplyPageSetup()
            {
                int paperBin = 0;
                SetSettings(new PrintRangeSettings(PrinterName, ref IsLandscape, ref duplexSetting, ref RowCount, ref PaperSize, ref paperBin, PageSettings, false, ref DevModeData));
                if (paperBin != 0)
                    DefaultPaperSource = paperBin;
                PreCalled = true;
            }

            internal bool IsTabularOutput()
            {
                return IsTabularFormat(Layout);
            }

            /// <summary>
            /// True for the ExcelDataset layout or an Excel layout type, so a plain Excel Layout
            /// alone does not count here unless LayoutType is Excel.
            /// </summary>
            internal bool IsExcelFormat()
            {
                return Layout == OutputFormat.ExcelDataset || LayoutType == LayoutTypeEnum.Excel;
            }

            /// <summary>
            /// Builds a SheetBuilder bound to the current output stream and server file name. When
            /// PrinterName equals one specific resource name the sheet is forced to Excel;
            /// otherwise the current Layout is used. The license result and its info text come from
            /// CurrentContext, so ApplyRenderContext must have set CurrentContext before this is
            /// called.
            /// </summary>
            internal SheetBuilder CreateReportWriter(string name, string caption, ReportDataItems dataItems, int index)
            {
                var builder = new SheetBuilder(OutputStream, OutputFileName2);
                string licenseInfo;
                builder.Initialize(name, caption, PrinterName == ResourceStrings.gp(1812807341) ? OutputFormat.Excel : Layout, LogoBytes, index, dataItems,
                    CurrentContext.RequestLicense(false, DateTime.Now, AlveZa.Properties.Resources.Blacklist, out licenseInfo), licenseInfo);
                return builder;
            }

            /// <summary>
            /// Only Excel and Html count as tabular and ExcelDataset does not, which decides the
            /// branch in PrintForFormat and skips paper-bin validation in OnQueryPageSettings.
            /// </summary>
            internal static bool IsTabularFormat(OutputFormat format)
            {
                return format == OutputFormat.Excel || format == OutputFormat.Html;
            }

            /// <summary>
            /// Excel and ExcelDataset share one extension, while PDF, None and any unlisted format
            /// fall to the default. BuildOutputFileName picks the same strings, except that there
            /// ExcelDataset and other unlisted formats get a different extension.
            /// </summary>
            internal static string GetFormatExtension(OutputFormat format)
            {
                switch (format)
                {
                    case OutputFormat.Excel:
                    case OutputFormat.ExcelDataset:
                        return ResourceStrings.gp(1812793130);
                    case OutputFormat.Word:
                        return ResourceStrings.gp(1812807360);
                    case OutputFormat.Xml:
                        return ResourceStrings.gp(1812806928);
                    case OutputFormat.Html:
                        return ResourceStrings.gp(1812807372);
                    default:
                        return ResourceStrings.gp(1812807416);
                }
            }

            /// <summary>
            /// Resolves the destination by priority: an explicit DeviceName, then the marker for
            /// IsSorted, then the preview marker, then the name of a file layout, and last the
            /// stored printer name. For example, with no device, IsSorted false, no preview and
            /// Layout Word, the result is "Word".
            /// </summary>
            public string PrintTo
            {
                get
                {
                    if (DeviceName != null)
                        return DeviceName;
                    if (IsSorted)
                        return ResourceStrings.gp(1812807397);
                    if (Preview)
                        return ResourceStrings.gp(1812806034);
                    if (Layout == OutputFormat.Excel ||
                        Layout == OutputFormat.Word ||
                        Layout == OutputFormat.PDF ||
                        Layout == OutputFormat.Xml ||
                        Layout == OutputFormat.Html)
                        return Layout.ToString();
                    return ReportTitle ?? String.Empty;
                }
            }
            public AlveZaPrinterSettings.Zugferd ZugFeRD
            {
                get
                {
                    // Created on first access and kept, so every later read returns the same
                    // non-null instance.
                    return ZugferdInfo ?? (ZugferdInfo = new AlveZaPrinterSettings.Zugferd());
                }
            }
            public AlveZaPrinterSettings.PdfEncryptionOptions PdfEncryption
            {
                get
                {
                    return EncryptionSettings ?? (EncryptionSettings = new AlveZaPrinterSettings.PdfEncryptionOptions());
                }
            }

            public AlveZaPrinterSettings.Signature Sign
            {
                get
                {
                    return SignatureSettings ?? (SignatureSettings = new AlveZaPrinterSettings.Signature());
                }
            }

            /// <summary>
            /// Reads the stored PaperSize, whose values are in hundredths of an inch, without
            /// swapping for landscape; GetEffectiveHeight and GetEffectiveWidth give the oriented
            /// values.
            /// </summary>
            public float PageHeight
            {
                get { return PaperSize.Height; }
            }

            public float PageWidth
            {
                get { return PaperSize.Width; }
            }

            public bool Landscape
            {
                get { return IsLandscape; }
                set { IsLandscape = value; }
            }

            public bool Preview
            {
                get { return previewMode; }
            }

            /// <summary>
            /// ApplyRenderContext sets this from the dialog flag that ConfigurePrinter returns.
            /// </summary>
            internal void SetPreview(bool preview)
            {
                previewMode = preview;
            }

            public string Duplex
            {
                get { return duplexSetting; }
                // A null assignment is ignored, so the current duplex text, which ApplyPageSetup
                // may also update through PrintRangeSettings, is kept.
                set
                {
                    if (value != null)
                        duplexSetting = value;
                }
            }

            /// <summary>
            /// Stored in RowCount, which ApplyPageSetup passes by ref to PrintRangeSettings, so the
            /// count may change there.
            /// </summary>
            public int Copies
            {
                get { return RowCount; }
                set
                {
                    RowCount = value;
                }
            }

            /// <summary>
            /// These read from the object GetSettings returns; BoxF subtracts the same OffsetX and
            /// OffsetY when placing rectangles.
            /// </summary>
            internal float GetOffsetX()
            {
                return GetSettings().OffsetX;
            }

            internal float GetOffsetY()
            {
                return GetSettings().OffsetY;
            }

            internal float GetWidthOffset()
            {
                return GetSettings().PageStart;
            }

            internal float GetHeightOffset()
            {
                return GetSettings().PageEnd;
            }

            /// <summary>
            /// Exposes the IsSorted flag that ConfigurePrinter fills in; PrintTo checks the same
            /// flag before the preview marker.
            /// </summary>
            public bool ShowPrinterDialog
            {
                get { return IsSorted; }
            }


            /// <summary>
            /// Direct printing needs Layout None, no right-to-left flag, and either no preview or a
            /// preview with IsColor set. For example, Layout None with Preview true and IsColor
            /// false returns false, and UsePfdPrinter returns true for that same case.
            /// </summary>
            internal bool ShouldPrintDirectly()
            {
                if (Layout == OutputFormat.None
                    && (!Preview || (Preview && IsColor))
                    && !IsRightToLeft)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Stores the host, then lets ConfigurePrinter fill the output file, layout, stream,
            /// flags, device, local printer, callback and title through its ref arguments. Only on
            /// success does the dialog flag become preview mode and a non-null printer name replace
            /// the stored one. On false, the ref fields may already hold values written by the
            /// host.
            /// </summary>
            internal bool ApplyRenderContext(ReportHost reportHost, out string Warnings)
            {
                CurrentContext = reportHost;
                String printerName = null;
                var showDialog = false;
                if (reportHost.ConfigurePrinter(
                    ref printerName,
                    ref OutputFileName2,
                    ref Layout,
                    ref OutputStream,
                    ref showDialog,
                    ref IsRightToLeft,
                    ref IsSorted,
                    ref FirstPage,
                    ref PrinterDescription,
                    IsColor,
                    ref DefaultPaperSize,
                    ref DeviceName,
                    ref LocalPrinter,
                    ref ExportCallback,
                    out Warnings, ref DocumentTitle))
                {
                    SetPreview(showDialog);
                    if (printerName != null)
                        PrinterName = printerName;
                    return true;
                }

                return false;
            }
            /// <summary>
            /// Throws, with the given setting name formatted into the message, once isSigned is
            /// true; guarded setters call this before they write.
            /// </summary>
            private void EnsureNotPreCalled(string XmlPart)
            {
                if (isSigned)
                    throw new Exception(string.Format(ResourceStrings.gp(1812807185), XmlPart));

            }

            /// <summary>
            /// Write-only. Setting it runs the guard first, so once it is true it cannot be set
            /// again, not even back to false.
            /// </summary>
            protected internal bool PreCalled
            {
                set
                {
                    EnsureNotPreCalled(ResourceStrings.gp(1812807257));
                    isSigned = value;
                }
            }
            /// <summary>
            /// Backed by authorName and passed to PrintRangeSettings by ApplyPageSetup.
            /// </summary>
            public string PageSettings
            {
                get { return authorName; }
                set { authorName = value; }
            }

            /// <summary>
            /// A null or empty value clears the stored name and sets isPdfOutput, so the getter
            /// then returns an empty string rather than null. Any other value is kept in
            /// ReportTitle and returned unchanged.
            /// </summary>
            public string PrinterName
            {
                get
                {
                    return !isPdfOutput ? ReportTitle : String.Empty;
                }
                set
                {
                    ReportTitle = value == String.Empty ? null : value;
                    isPdfOutput = String.IsNullOrEmpty(value);
                }
            }

            /// <summary>
            /// Backed by OutputFileName2, which ConfigurePrinter may also set. When it is non-null,
            /// ConvertPostScriptToPdf writes to it and returns null instead of a path.
            /// </summary>
            public string PrintToServerFileName
            {
                get
                {
                    return OutputFileName2 ?? String.Empty;
                }
                set
                {
                    EnsureNotPreCalled(ResourceStrings.gp(1812807241));
                    OutputFileName2 = value;
                }
            }

            /// <summary>
            /// Not guarded by PreCalled; UpdateClientFileName rewrites it with the current layout's
            /// extension.
            /// </summary>
            public string PrintToClientFileName
            {
                get
                {
                    return clientFileName ?? String.Empty;
                }
                set
                {
                    clientFileName = value;
                }
            }


            /// <summary>
            /// Stored in Subject2 and guarded, so it is fixed once PreCalled is set.
            /// </summary>
            public string FontName
            {
                get { return Subject2; }
                set
                {
                    EnsureNotPreCalled(ResourceStrings.gp(1812807267));
                    Subject2 = value;
                }
            }

            /// <summary>
            /// Stored in zoomFactor and guarded like FontName.
            /// </summary>
            public float FontSize
            {
                get { return zoomFactor; }
                set
                {
                    EnsureNotPreCalled(ResourceStrings.gp(1812804469));
                    zoomFactor = value;
                }
            }

            internal FontStyle GetFontStyle()
            {
                return fontStyle;
            }

            internal void SetFontStyle(FontStyle style)
            {
                fontStyle = style;
            }

            /// <summary>
            /// Bins are kept in FontMap under page keys: 1 for the first page, 0 for the default
            /// and -1 for the last page. A read falls back to the default bin, and then to -1 when
            /// no bin is set.
            /// </summary>
            public int FirstPagePaperSource
            {
                get { return GetPaperSource(1, false); }
                set { PaperSource(value, 1); }
            }

            public int DefaultPaperSource
            {
                get { return GetPaperSource(0, false); }
                set { PaperSource(value, 0); }
            }

            public int LastPagePaperSource
            {
                get { return GetPaperSource(-1, false); }
                set { PaperSource(value, -1); }
            }

            /// <summary>
            /// Bin numbers of 0 or below are ignored, so a bin cannot be cleared this way. An
            /// existing entry is overwritten: PaperSource(4, 1) followed by PaperSource(7, 1)
            /// leaves page 1 on bin 7. The map is created on first use, and its existence is what
            /// activates ApplyPaperSourceForPage and OnQueryPageSettings.
            /// </summary>
            public void PaperSource(int PaperBinNo, int PageNo)
            {
                if (PaperBinNo > 0)
                {
                    if (FontMap == null)
                        FontMap = new Dictionary<int, int>();
                    int paperBinNo;
                    if (FontMap.TryGetValue(PageNo, out paperBinNo))
                    {
                        FontMap[PageNo] = PaperBinNo;
                    }
                    else
                    {
                        FontMap.Add(PageNo, PaperBinNo);
                    }
                }
            }

            /// <summary>
            /// Sets the default bin, which is used for every page that has no entry of its own.
            /// </summary>
            public void PaperSource(int PaperBinNo)
            {
                PaperSource(PaperBinNo, 0);
            }

            /// <summary>
            /// Looks up the last-page entry when LastPage is true, then the page's own entry, then
            /// the default under key 0, and returns -1 if none is found. For a map {0: 7, 1: 15},
            /// page 1 gives 15 and page 3 gives 7. Page 3 with LastPage also gives 7 because there
            /// is no -1 entry. Without a map the result is -1.
            /// </summary>
            public int GetPaperSource(int PageNo, bool LastPage = false)
            {
                if (FontMap != null)
                {
                    int paperBinNo = -1;
                    if (LastPage && FontMap.TryGetValue(-1, out paperBinNo))
                        return paperBinNo;

                    if (FontMap.TryGetValue(PageNo, out paperBinNo))
                        return paperBinNo;

                    if (FontMap.TryGetValue(0, out paperBinNo))
                        return paperBinNo;
                }

                return -1;
            }

            /// <summary>
            /// Does nothing until some bin has been set. Otherwise it stores the resolved bin,
            /// possibly -1, for OnQueryPageSettings to apply to the next page.
            /// </summary>
            internal void ApplyPaperSourceForPage(int PageNo, bool LastPage)
            {
                if (FontMap != null)
                    SetPaperBin(GetPaperSource(PageNo, LastPage));

            }

            /// <summary>
            /// When true, OnQueryPageSettings throws for a requested bin the printer lacks, except
            /// for Xml, tabular and PDF layouts; the value is backed by isFontEmbedded.
            /// </summary>
            public bool ValidatePaperSource
            {
                get { return isFontEmbedded; }
                set { isFontEmbedded = value; }
            }

            internal int GetPaperBin()
            {
                return FontSize2;
            }

            /// <summary>
            /// Besides storing the bin, appends it to LocalPrinter.PaperBins, creating the list
            /// first. The list therefore grows by one entry per call, including the fallback
            /// default bin that OnQueryPageSettings records.
            /// </summary>
            internal void SetPaperBin(int PaperBinNo)
            {
                FontSize2 = PaperBinNo;
                if (LocalPrinter != null)
                {
                    if (LocalPrinter.PaperBins == null)
                        LocalPrinter.PaperBins = new List<int>();
                    LocalPrinter.PaperBins.Add(FontSize2);
                }
            }

            /// <summary>
            /// Forwards the setting to pdfSettings and sets PrintAfterExport. That flag makes
            /// UseDevExpress false for PDF and makes EnsurePrinterName take the text-printer path.
            /// </summary>
            public void SetValue(String Name, String Value)
            {
                PrintAfterExport = true;
                pdfSettings.SetValue(Name, Value);
            }

            /// <summary>
            /// Converts hundredths of an inch to inches; for example, 150 becomes 1.5.
            /// </summary>
            protected internal float Inch(float hInch)
            {
                return hInch / 100;
            }

            /// <summary>
            /// Backed by PageWidth2, which ApplyOptions also sets. End and SpaceLeft subtract it
            /// directly from the page height, so it uses the page size's units.
            /// </summary>
            public float BottomMargin
            {
                get { return PageWidth2; }
                set { EnsureNotPreCalled(ResourceStrings.gp(1812807352)); PageWidth2 = value; }
            }

            /// <summary>
            /// Backed by the OffsetX field, which is separate from the device offset that
            /// GetSettings().OffsetX returns.
            /// </summary>
            public float TopMargin
            {
                get { return OffsetX; }
                set { EnsureNotPreCalled(ResourceStrings.gp(1812807304)); OffsetX = value; }
            }

            /// <summary>
            /// Backed by PageHeight2, which BoxF adds to every X coordinate.
            /// </summary>
            public float LeftMargin
            {
                get { return PageHeight2; }
                set { EnsureNotPreCalled(ResourceStrings.gp(1812807321)); PageHeight2 = value; }
            }

            public float RightMargin
            {
                get { return RightMarginValue; }
                set { EnsureNotPreCalled(ResourceStrings.gp(1812807531)); RightMarginValue = value; }
            }

            /// <summary>
            /// Swaps the paper dimensions in landscape; for example, 850 x 1100 paper gives a
            /// height of 850 when Landscape is true.
            /// </summary>
            internal float GetEffectiveHeight()
            {
                return Landscape ? PageWidth : PageHeight;
            }
            internal float GetEffectiveWidth()
            {
                return Landscape ? PageHeight : PageWidth;
            }

            internal RenderEngine GetPrintJob()
            {
                return pageStyle;
            }

            /// <summary>
            /// Guarded, so the render engine cannot be replaced after PreCalled; it is stored in
            /// pageStyle.
            /// </summary>
            internal void SetPrintJob(RenderEngine printJob)
            {
                EnsureNotPreCalled(ResourceStrings.gp(1812804183));
                pageStyle = printJob;
            }

            internal int GetPageCount()
            {
                return RowHeight;
            }

            /// <summary>
            /// Guarded, and stored in RowHeight.
            /// </summary>
            internal void SetPageCount(int pageCount)
            {
                EnsureNotPreCalled(ResourceStrings.gp(1812807272));
                RowHeight = pageCount;
            }

            internal string GetTempDirectory()
            {
                return fontFamily;
            }

            /// <summary>
            /// Not guarded, so the directory kept in fontFamily can still change after PreCalled.
            /// </summary>
            internal void SetTempDirectory(string directory)
            {
                fontFamily = directory;
            }

            internal CopiesMode GetExportOptions()
            {
                return exportOptions;
            }

            /// <summary>
            /// Guarded like the other job-shaping setters.
            /// </summary>
            internal void SetExportOptions(CopiesMode options)
            {
                EnsureNotPreCalled(ResourceStrings.gp(1812799874));
                exportOptions = options;
            }

            /// <summary>
            /// Shifts X by the left margin minus the device X offset and Y by the top margin minus
            /// the device Y offset, then converts all four values to inches. For example, x=50 with
            /// a left margin of 100 and a device offset of 25 gives X = 1.25. Width and height are
            /// converted without any shift.
            /// </summary>
            protected internal RectangleF BoxF(float x, float y, float w, float h)
            {
                RectangleF test = new RectangleF(Inch(x + PageHeight2 - GetSettings().OffsetX), Inch(y + OffsetX - GetSettings().OffsetY), Inch(w), Inch(h));
                return test;
            }


            /// <summary>
            /// Gives the usable height inside the top and bottom margins; for example, a portrait
            /// height of 1100 with margins of 50 and 50 gives 1000.
            /// </summary>
            protected internal float End()
            {
                return GetEffectiveHeight() - TopMargin - BottomMargin;
            }


            /// <summary>
            /// Equals End minus Offset; with an End of 1000 and an Offset of 400 it gives 600. A
            /// negative result means the offset already runs past the bottom margin.
            /// </summary>
            protected internal double SpaceLeft(double Offset)
            {
                return GetEffectiveHeight() - Offset - TopMargin - BottomMargin;
            }
            /// <summary>
            /// True for PDF, Word and Html layouts, and for a preview without IsColor;
            /// ConvertPostScriptToPdf converts only when this holds.
            /// </summary>
            protected internal bool UsePfdPrinter()
            {
                return Layout == OutputFormat.PDF ||
                       Layout == OutputFormat.Word ||
                       Layout == OutputFormat.Html ||
                       (Preview && !IsColor);
            }

            /// <summary>
            /// Runs the conversion. When the caller supplied an OutputStream and a file came back,
            /// it copies that file into the stream, deletes it and returns null. Otherwise it
            /// returns the path, or null when the output went to the server file name.
            /// </summary>
            protected internal string Print(String PrintedToFileName, string ObjectId)
            {
                var toFileName = ConvertPostScriptToPdf(PrintedToFileName, ObjectId);
                if (OutputStream != null && toFileName != null)
                {
                    Stream fs = File.OpenRead(toFileName);
                    fs.CopyTo(OutputStream);
                    fs.Close();
                    File.Delete(toFileName);
                    return null;
                }
                return toFileName;
            }

            /// <summary>
            /// Switches Layout to the requested format, prints to a temporary file through the page
            /// handlers, converts that file and restores the earlier Layout. For Excel and Html the
            /// current printer name is applied before the layout changes. For other formats the
            /// layout changes first, so EnsurePrinterName picks a printer suited to it.
            /// PrintedToFileName is passed to the conversion as its ObjectId.
            /// </summary>
            internal string PrintForFormat(OutputFormat documentOutput, String PrintedToFileName, PrintPageEventHandler printPage, PrintEventHandler printEventHandler)
            {

                var dt = Layout;

                if (IsTabularFormat(documentOutput))
                {
                    SetPrinterName(PrinterName);
                    Layout = documentOutput;
                }
                else
                {
                    Layout = documentOutput;
                    EnsurePrinterName();
                    SetPrinterName(PrinterName);
                }

                var tmpfile = PrintPageWithHandlers(PrintedToFileName, printPage, printEventHandler);

                var printedfile = ConvertPostScriptToPdf(tmpfile, PrintedToFileName);

                Layout = dt;
                return printedfile;

            }

            /// <summary>
            /// Defaults to one hour, 3600000 ms. A registry value that converts to int replaces it,
            /// so 600000 gives ten minutes, while a missing value or one that fails conversion
            /// keeps the default.
            /// </summary>
            private int GetTimeoutMilliseconds()
            {
                var PrintingTimeout_Miliseconds = 3600000; //one hour
                var regValue = Registry
                    .GetValue(ResourceStrings.gp(1812799930)
                        , ResourceStrings.gp(1812799994), null);
                if (regValue != null)
                    try
                    {
                        PrintingTimeout_Miliseconds = Convert.ToInt32(regValue);
                    }
                    catch
                    {
                        //IGNORE
                    }
                return PrintingTimeout_Miliseconds;
            }

            /// <summary>
            /// Returns the finished file's path, or null when the result went to OutputFileName2.
            /// With Context set, nothing is converted. Conversion happens only for UsePfdPrinter
            /// layouts printed to one specific named printer, and any other printer gets its file
            /// back unchanged.
            /// </summary>
            private string ConvertPostScriptToPdf(String tmpfile, string ObjectId)
            {
                if (Context != null)
                {
                    if (OutputFileName2 != null)
                        return null;
                    return tmpfile;
                }

                if (UsePfdPrinter())
                {
                    if (PrinterName == ResourceStrings.gp(1812806736))
                    {
                        var printerVersion = PdfUtil.GetPrinterVersionInfo(PrinterName);
                        // Accepts printer versions from 10.23 upward: 10.22 or any 9.x throws,
                        // while 10.23 and 11.0 pass.
                        if ((printerVersion.FileMajorPart <= 10))
                        {
                            if (!(printerVersion.FileMajorPart == 10 && printerVersion.FileMinorPart >= 23))
                            {
                                throw new Exception(String.Format(ResourceStrings.gp(1812799770), printerVersion.FileMajorPart, printerVersion.FileMinorPart, 10, 23));
                            }
                        }
                        var converter = new PostScriptConverter();
                        converter.PostScriptFile = tmpfile;
                        // Without a server file name, the PDF goes to a temporary path built from
                        // ObjectId. Its directory must exist, or DirectoryNotFoundException is
                        // thrown before any conversion starts.
                        converter.OutputFile = OutputFileName2 == null ? Report.BuildTempFilePath(String.Empty, ObjectId, ResourceStrings.gp(1812803873)) : OutputFileName2;
                        if (!Directory.Exists(Path.GetDirectoryName(converter.OutputFile)))
                        {
                            throw new DirectoryNotFoundException(String.Format(ResourceStrings.gp(1812799648), Path.GetDirectoryName(converter.OutputFile)));
                        }
                        converter.PrinterName = PrinterName;

                        converter.TimeoutMilliseconds = GetTimeoutMilliseconds();

                        // This value is written into pdfSettings only for the conversion and is
                        // cleared again after Convert returns.
                        pdfSettings.SetValue(ResourceStrings.gp(1812799694), ResourceStrings.gp(1812799740));
                        // Word adds one more setting, and None and PDF need nothing. Any other
                        // layout, such as Html, throws. The default label standing before the last
                        // cases does not change how C# matches them.
                        switch (Layout)
                        {
                            case OutputFormat.Word:
                                pdfSettings.SetValue(ResourceStrings.gp(1812794445), ResourceStrings.gp(1812801337));
                                break;
                            default:
                                throw new Exception(ResourceStrings.gp(1812801322));
                            case OutputFormat.None:
                            case OutputFormat.PDF:
                                //no action needed
                                break;
                        }

                        converter.PdfSettings = pdfSettings;
                        converter.Convert();
                        converter.PdfSettings.SetValue(ResourceStrings.gp(1812799694), String.Empty);
                        // The PostScript input is removed only after a successful conversion; if
                        // Convert throws, this line and the reset above are not reached.
                        File.Delete(tmpfile);
                        if (OutputFileName2 != null)
                            return null;
                        return converter.OutputFile;
                    }
                    // For any other printer the temporary file is the result, unless the output
                    // was meant for the server file name.
                    if (OutputFileName2 != null)
                        return null;
                    return tmpfile;
                }
                return tmpfile;

            }

            /// <summary>
            /// Gives Prefix the extension of the current layout. A null Prefix becomes
            /// defaultFilePrefix plus the extension. Otherwise the result is the directory, if any,
            /// plus a separator resource, then the name without its old extension, then the new
            /// extension. For example, reports\q1.tmp with Layout Word becomes reports, the
            /// separator, q1 and the Word extension.
            /// </summary>
            internal string BuildOutputFileName(string Prefix)
            {
                string stringValue;
                switch (Layout)
                {
                    case OutputFormat.Excel:
                        stringValue = ResourceStrings.gp(1812793130);
                        break;
                    case OutputFormat.Word:
                        stringValue = ResourceStrings.gp(1812807360);
                        break;
                    case OutputFormat.Xml:
                        stringValue = ResourceStrings.gp(1812806928);
                        break;
                    case OutputFormat.Html:
                        stringValue = ResourceStrings.gp(1812807372);
                        break;
                    case OutputFormat.None:
                    case OutputFormat.PDF:
                        stringValue = ResourceStrings.gp(1812807416);
                        break;
                    default:
                        stringValue = ResourceStrings.gp(1812803873);
                        break;
                }

                if (Prefix == null)
                    Prefix = defaultFilePrefix + stringValue;
                else
                    Prefix = (Path.GetDirectoryName(Prefix) == String.Empty ? string.Empty : Path.GetDirectoryName(Prefix) + ResourceStrings.gp(1812801388))
                        + Path.GetFileNameWithoutExtension(Prefix) + stringValue;
                return Prefix;
            }

            /// <summary>
            /// Re-extends clientFileName for the current Layout; a null name becomes
            /// defaultFilePrefix with that extension.
            /// </summary>
            internal void UpdateClientFileName()
            {
                clientFileName = BuildOutputFileName(clientFileName);
            }

            /// <summary>
            /// Checks once per process and caches the result, true or false, in a static nullable.
            /// </summary>
            private static bool HasLocalPrinter()
            {
                return localPrinterFound ?? (localPrinterFound = Report.IsPrinterInstalled(ResourceStrings.gp(1812801172))).Value;
            }

            /// <summary>
            /// Caches only a positive result, so while the printer is missing every call checks
            /// again and a later install is noticed.
            /// </summary>
            private static bool HasBullzipPrinter()
            {
                if (bullzipInstalled != null && bullzipInstalled == true)
                    return bullzipInstalled.Value;
                return (bullzipInstalled = Report.IsPrinterInstalled(ResourceStrings.gp(1812806736))).Value;
            }

            /// <summary>
            /// For text output, only the printer checked by HasBullzipPrinter qualifies. Otherwise
            /// the printer checked by HasLocalPrinter is preferred and the other one is the
            /// fallback. The result is null when neither is installed.
            /// </summary>
            internal static String GetPrinterName(OutputFormat asFileType, bool isText)
            {
                if (isText)
                {
                    if (HasBullzipPrinter())
                        return ResourceStrings.gp(1812806736);
                    else
                        return null;
                }

                if (HasLocalPrinter())
                    return ResourceStrings.gp(1812801172);

                if (HasBullzipPrinter())
                    return ResourceStrings.gp(1812806736);

                return null;
            }

            /// <summary>
            /// Works like GetPrinterName but throws instead of returning null. For Word or text
            /// output the message names only the second printer, and for other formats it names
            /// both.
            /// </summary>
            internal static String GetRequiredPrinterName(OutputFormat asFileType, bool isText)
            {
                var printer = GetPrinterName(asFileType, isText);
                if (printer != null)
                    return printer;
                if (asFileType == OutputFormat.Word || isText)
                {
                    throw new Exception(String.Format(ResourceStrings.gp(1812801207), ResourceStrings.gp(1812806736)));
                }
                throw new Exception(String.Format(ResourceStrings.gp(1812801055), ResourceStrings.gp(1812801172), ResourceStrings.gp(1812806736)));
            }

            internal static void AssignPrinterName(PrintDocument printDocument, OutputFormat AsFileType, bool isText)
            {
                printDocument.PrinterSettings.PrinterName = GetRequiredPrinterName(AsFileType, isText);
            }

            /// <summary>
            /// Skipped when UseDevExpress is true. PrintAfterExport, which SetValue sets, selects
            /// the text-printer rule.
            /// </summary>
            internal void EnsurePrinterName()
            {
                if (!UseDevExpress)
                    PrinterName = GetRequiredPrinterName(Layout, PrintAfterExport);
            }

            internal static bool HasPrinterForFormat(OutputFormat documentOutput)
            {
                return GetPrinterName(documentOutput, false) != null;
            }

            /// <summary>
            /// Has the signature of a QueryPageSettings handler and acts only once a bin map
            /// exists. On the first call it caches the printer's paper sources and the original
            /// source, so later pages can be reset to it. A bin that matches a source's RawKind is
            /// applied and the handler returns. Otherwise, unless validation throws, the page
            /// reverts to the original source and the default raw kind is recorded through
            /// SetPaperBin.
            /// </summary>
            private void OnQueryPageSettings(object sender, QueryPageSettingsEventArgs e)
            {
                if (FontMap != null)
                {
                    if (PaperSources == null)
                    {
                        PaperSources = e.PageSettings.PrinterSettings.PaperSources;
                        defaultPaperRawKind = e.PageSettings.PaperSource.RawKind;
                        originalPaperSource = e.PageSettings.PaperSource;
                    }

                    // A bin of -1 means nothing was resolved for this page, so the page goes
                    // straight to the fallback below.
                    if (GetPaperBin() != -1)
                    {
                        foreach (System.Drawing.Printing.PaperSource paperSource in PaperSources)
                        {
                            if (paperSource.RawKind == GetPaperBin())
                            {
                                e.PageSettings.PaperSource = paperSource;
                                return;
                            }
                        }
                        if (ValidatePaperSource &&
                            Layout != OutputFormat.Xml &&
                            !IsTabularOutput() &&
                            Layout != OutputFormat.PDF)
                        {
                            // The list of available sources is built only for the error message;
                            // with no sources at all it stays null.
                            string available = null;

                            foreach (System.Drawing.Printing.PaperSource paperSource in PaperSources)
                            {
                                if (available == null)
                                    available = ResourceStrings.gp(1812801093);
                                available += String.Format(ResourceStrings.gp(1812801125), paperSource.SourceName, paperSource.RawKind);
                            }
                            throw new Exception(String.Format(ResourceStrings.gp(1812801947), GetPaperBin(), PrinterName, available));
                        }
                    }
                    SetPaperBin(defaultPaperRawKind);
                    e.PageSettings.PaperSource = originalPaperSource;
                }
            }

            /// <summary>
            /// True for Word and Html. For PDF it is true unless PrintAfterExport is set or
            /// FontFileName, compared in lower case, equals one resource value; a null FontFileName
            /// counts as not equal.
            /// </summary>
            public bool UseDevExpress
            {
                get
                {
                    return ((
                                (Layout == OutputFormat.PDF && !PrintAfterExport && (FontFileName?.ToLower() != ResourceStrings.gp(1812802003)))
                                || Layout == OutputFormat.Word
                                || Layout == OutputFormat.Html
                            ));
                }
            }

            /// <summary>
            /// Needs all three: a device name, a LocalPrinter and that printer's IsPrinterService
            /// flag.
            /// </summary>
            internal bool IsPrinterServiceConfigured()
            {
                return DeviceName != null && LocalPrinter != null && LocalPrinter.IsPrinterService;
            }

            /// <summary>
            /// Throws for any kind missing from StandardPaperSizes instead of returning a default.
            /// </summary>
            public static PaperSize GetPaperSize(System.Drawing.Printing.PaperKind paperKind)
            {
                PaperSize paperSize;
                if (Printing.StandardPaperSizes.TryGetValue(paperKind, out paperSize))
                    return paperSize;
                throw new Exception(String.Format(ResourceStrings.gp(1812802013), paperKind));
            }

            /// <summary>
            /// Starts from the stored paper size and orientation. When LocalPrinter is set, its
            /// orientation and paper kind override these, and the result is written back to
            /// IsLandscape and PaperSize. Custom sizes are converted to hundredths of an inch, the
            /// unit PaperSize uses, and a custom kind with zero width keeps the stored size. Other
            /// kinds come from GetPaperSize, which throws for unknown kinds.
            /// </summary>
            private PageSettings BuildPageSettings()
            {
                var pageSettings = new PageSettings();

                pageSettings.PaperSize = PaperSize;
                pageSettings.Landscape = IsLandscape;
                if (LocalPrinter != null)
                {
                    // Any orientation value other than these two keeps the stored IsLandscape.
                    switch (LocalPrinter.Landscape)
                    {
                        case LandscapeEnum.Portrait:
                            pageSettings.Landscape = false;
                            break;
                        case LandscapeEnum.Landscape:
                        {
                            pageSettings.Landscape = true;
                            break;
                        }
                    }

                    if (LocalPrinter.PaperKind == System.Drawing.Printing.PaperKind.Custom)
                    {
                        if (LocalPrinter.Width != 0)
                        {
                            int width = LocalPrinter.Width;
                            int height = LocalPrinter.Height;
                            // For example, 21 CM gives 21*100/2.54 = 826 after truncation, and 210
                            // MM gives the same 826. 612 PT gives 850 and 51 PC gives 850 by
                            // integer division, while HI values are used unchanged.
                            switch (LocalPrinter.Unit)
                            {
                                case UnitEnum.CM:
                                    width = (int)(width * 100.0 / 2.54);
                                    height = (int)(height * 100.0 / 2.54);
                                    break;
                                case UnitEnum.IN:
                                    width = width * 100;
                                    height = height * 100;
                                    break;
                                case UnitEnum.MM:
                                    width = (int)(width * 10.0 / 2.54);
                                    height = (int)(height * 10.0 / 2.54);
                                    break;
                                case UnitEnum.PC:
                                    width = width * 100 / 6;
                                    height = height * 100 / 6;
                                    break;
                                case UnitEnum.PT:
                                    width = width * 100 / 72;
                                    height = height * 100 / 72;
                                    break;
                                case UnitEnum.TI:
                                    width = width / 10;
                                    height = height / 10;
                                    break;
                                case UnitEnum.HI:
                                    break;
                            }

                            // A RawKind of 0 is PaperKind.Custom, so the size is treated as a
                            // custom one.
                            pageSettings.PaperSize = new PaperSize(ResourceStrings.gp(1812802040), (int)width, (int)height)
                            {
                                RawKind = 0
                            };
                        }
                    }
                    else
                    {
                        pageSettings.PaperSize = GetPaperSize(LocalPrinter.PaperKind);
                    }

                    IsLandscape = pageSettings.Landscape;
                    PaperSize = pageSettings.PaperSize;
                }

                return pageSettings;
            }

            /// <summary>
            /// Delegates to PrintPdf2 with no extra argument; in PrintForFormat its result is the
            /// input file for ConvertPostScriptToPdf.
            /// </summary>
            internal string PrintPageWithHandlers(String PrintedToFileName, PrintPageEventHandler printPage, PrintEventHandler printEventHandler)
            {
                return PrintPdf2(PrintedToFileName, printPage, printEventHandler, null);

            }
            /// <summary>
            /// Does nothing without ExportCallback. The document is written to a uniquely named
            /// temporary file, and the still-open stream goes to the callback, tagged PdfPreview
            /// when previewing, so the callback must use it before returning. The file is deleted
            /// afterwards even if either step throws.
            /// </summary>
            private void ExportViaTempFile(PdfSaveDelegate CreateDocument)
            {
                if (ExportCallback != null)
                {
                    var docfile = Path.Combine(Path.GetTempPath(), ResourceStrings.gp(1812802027) + Guid.NewGuid().ToString(ResourceStrings.gp(1812819538)) + ResourceStrings.gp(1812803873));
                    try
                    {
                        using (var sw = File.Create(docfile))
                        {
                            CreateDocument(sw);
                            ExportCallback(Preview ? OutputFormat.PdfPreview : Layout, sw, ExportIndex,
                                PrinterPort
                            );
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        if (File.Exists(docfile))
                            File.Delete(docfile);
                    }
                }
            }

            /// <summary>
            /// Performs replacements inside the pdf stream
            /// </summary>
            /// <param name="pdfStream"></param>
            private void ProcessStream(Stream pdfStream)
            {
                // Word layouts convert as Word and every other layout as Excel, with
                // AdditionalArguments as the replacement argument.
                ProcessStreamWithTempFile(pdfStream, Layout == OutputFormat.Word ? ConversionFormat.Word : ConversionFormat.Excel
                    , AdditionalArguments);
            }

            /// <summary>
            /// Round-trips the stream through a temporary file. It rewinds the stream and copies it
            /// out, lets ConvertPdfFile rewrite the file in place, then truncates the stream and
            /// copies the result back. The stream must support seeking, SetLength and writing, and
            /// it ends positioned at its end. The temporary file is removed in every case.
            /// </summary>
            internal static void ProcessStreamWithTempFile(Stream pdfStream, ConversionFormat htmlFileType
                , string Replace)
            {
                var file = Path.Combine(Path.GetTempPath(), string.Format(ResourceStrings.gp(1812801821), htmlFileType, Guid.NewGuid().ToString(ResourceStrings.gp(1812819538))));
                try
                {
                    pdfStream.Position = 0;

                    using (var ff = File.Create(file))
                    {
                        pdfStream.CopyTo(ff);
                    }

                    ConvertPdfFile(file, file, htmlFileType, Replace);

                    using (var ff = File.Open(file, FileMode.Open))
                    {
                        pdfStream.Position = 0;
                        pdfStream.SetLength(0);
                        ff.CopyTo(pdfStream);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
            }


            /// <summary>
            /// Builds the producer text from the assembly's description attribute, or a fallback
            /// resource when there is none, followed by the assembly version between two resource
            /// strings.
            /// </summary>
            public static string Producer
            {
                get
                {
                    object[] att =
                        System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(
                            typeof(System.Reflection.AssemblyDescriptionAttribute), false);


                    var description = att.Length == 0
                        ? ResourceStrings.gp(1812801848)
                        : ((System.Reflection.AssemblyDescriptionAttribute)att[0]).Description;
                    return description + ResourceStrings.gp(1812801875) + Assembly.GetExecutingAssembly().GetName().Version + ResourceStrings.gp(1812798550);
                }
            }

            /// <summary>
            /// Works like ExportViaTempFile, but it saves the processor's document and runs
            /// ProcessStream on the same open stream, so the converted bytes replace it before the
            /// callback. It always reports the current Layout rather than PdfPreview.
            /// </summary>
            private void ExportPdfDocument(DevExpress.Pdf.PdfDocumentProcessor pdfDoc)
            {
                if (ExportCallback != null)
                {
                    var docfile = Path.Combine(Path.GetTempPath(), ResourceStrings.gp(1812802027) + Guid.NewGuid().ToString(ResourceStrings.gp(1812819538)) + ResourceStrings.gp(1812803873));
                    try
                    {
                        using (var sw = File.Create(docfile))
                        {
                            pdfDoc.SaveDocument(sw);
                            ProcessStream(sw);
                            ExportCallback(Layout, sw, ExportIndex, PrinterPort);
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        if (File.Exists(docfile))
                            File.Delete(docfile);
                    }
                }
            }
        }
    }
}

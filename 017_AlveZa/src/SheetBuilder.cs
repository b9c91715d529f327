/*
 * Builds a spreadsheet workbook from report data and writes it to an output stream in a chosen
 * format. Initialize must run first: it creates the workbook, empty with the language's culture or
 * loaded from a template, opens a batch update that Finish closes, and adds the named table style.
 * CreateSheet registers exporters by name, while AddJson, AddAll and AddDocument gather each data
 * item's column names into Sections. Finish formats every exporter as a table, drops an empty
 * first sheet, may add a pivot and a trial picture, recalculates, exports, disposes the workbook,
 * and does this work only once because of the finished flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using DevExpress.Spreadsheet;
using DevExpress.XtraSpreadsheet.Export;
using AlveZa.Properties;
using AlveZa.Report;
using Newtonsoft.Json;

internal sealed partial class SheetBuilder
{
    /// <summary>
    /// Maps each data item key to its column names in first-seen order; created on the first
    /// AddDocument call and kept across later calls, so several documents merge their columns under
    /// the same key.
    /// </summary>
    public Dictionary<string, List<string>> Sections;
    private Workbook workbook;
    private Stream outputStream;
    private string fileName;
    /// <summary>
    /// When true, Finish closes outputStream after exporting; otherwise the caller keeps it open.
    /// </summary>
    private bool ownsStream;
    /// <summary>
    /// Set at the end of Finish so a second call skips the export and only returns the extension
    /// and file name.
    /// </summary>
    private bool finished;
    /// <summary>
    /// True when there is no template or the format is ExcelDataset; it decides whether the culture
    /// is set in Initialize and whether Finish may add a pivot sheet.
    /// </summary>
    private bool buildFromScratch;
    private string mainDataItemId;
    private OutputFormat outputFormat;
    private int languageId;
    /// <summary>
    /// True when Initialize received no license; Finish then adds the trial picture to each sheet
    /// that lacks it.
    /// </summary>
    private bool isTrial;
    private static HashSet<int> reservedIds = new HashSet<int>
    {
        6188500,
        6188501,
        6188502,
        6188504,
        6188505
    };
    /// <summary>
    /// Keyed by sheet name; Finish formats each exporter and looks up the main data item here for
    /// the pivot.
    /// </summary>
    private Dictionary<string, WorksheetExporter> exporters;

    /// <summary>
    /// Returns early when the style name already exists, for example in a loaded template, so the
    /// style is added once; the try/finally makes sure EndUpdate runs even if a setting throws.
    /// </summary>
    private void CreateTableStyle()
    {
        if (workbook.TableStyles.Contains(StringTable.Get(1812792585)))
        {
            return;
        }
        TableStyle style = workbook.TableStyles.Add(StringTable.Get(1812792585));
        style.BeginUpdate();
        try
        {
            style.TableStyleElements[TableStyleElementType.WholeTable].Font.Color = Color.FromArgb(107, 107, 107);
            TableStyleElement header = style.TableStyleElements[TableStyleElementType.HeaderRow];
            header.Fill.BackgroundColor = Color.FromArgb(79, 129, 189);
            header.Font.Color = Color.White;
            header.Font.Bold = true;
            TableStyleElement total = style.TableStyleElements[TableStyleElementType.TotalRow];
            total.Fill.BackgroundColor = Color.White;
            total.Font.Color = Color.Black;
            total.Font.Bold = true;
            TableStyleElement stripe = style.TableStyleElements[TableStyleElementType.SecondRowStripe];
            stripe.Fill.BackgroundColor = Color.FromArgb(220, 230, 241);
            // A stripe size of one shades every other single row.
            stripe.StripeSize = 1;
        }
        finally
        {
            style.EndUpdate();
        }
    }

    /// <summary>
    /// A repeated name replaces the earlier exporter in the map, so only the last exporter with
    /// that name is formatted in Finish.
    /// </summary>
    internal WorksheetExporter CreateSheet(string name, string caption)
    {
        WorksheetExporter exporter = new WorksheetExporter(workbook, name, caption, null);
        exporters[name] = exporter;
        return exporter;
    }

    internal void Initialize(string title, string author, OutputFormat format, byte[] template, int language, ReportDataItems dataItems, AlveZa.License license, string description)
    {
        workbook = new Workbook();
        outputFormat = format;
        languageId = language;
        isTrial = license == null;
        DataItem mainDataItem = dataItems.Values.FirstOrDefault(IsMainDataItem);
        mainDataItemId = mainDataItem == null ? null : mainDataItem.DataItemId;
        // ExcelDataset always starts from an empty workbook, even when a template is supplied.
        buildFromScratch = template == null || format == OutputFormat.ExcelDataset;
        if (buildFromScratch)
        {
            // The culture comes from the language identifier only for a new workbook; a loaded
            // template keeps its own settings.
            workbook.Options.Culture = new CultureInfo(language);
        }
        else
        {
            workbook.LoadDocument(template);
        }
        // This update is left open on purpose and is closed by EndUpdate in Finish, so Initialize
        // must run before Finish.
        workbook.BeginUpdate();
        workbook.Unit = DevExpress.Office.DocumentUnit.Point;
        workbook.DocumentProperties.Title = title;
        workbook.DocumentProperties.Author = author;
        // A null description keeps whatever the template already holds.
        if (description != null)
        {
            workbook.DocumentProperties.Description = description;
        }
        CreateTableStyle();
    }

    public (string, string) Finish(int code)
    {
        if (!finished)
        {
            foreach (WorksheetExporter exporter in exporters.Values)
            {
                exporter.FormatAsTable(workbook);
            }
            // Removes the first sheet only when it has no data and other sheets exist; for
            // example, a blank first sheet followed by two data sheets leaves two sheets, and the
            // first of those becomes active.
            if (workbook.Worksheets.Count > 1 && !workbook.Worksheets[0].GetDataRange().HasData)
            {
                workbook.Worksheets.RemoveAt(0);
            }
            workbook.Worksheets.ActiveWorksheet = workbook.Worksheets[0];
            WorksheetExporter mainExporter;
            // The pivot is built only for a workbook built from scratch whose main data item has
            // an exporter.
            if (buildFromScratch && mainDataItemId != null && exporters.TryGetValue(mainDataItemId, out mainExporter))
            {
                mainExporter.CreatePivotSheet();
            }
            if (isTrial)
            {
                foreach (Worksheet sheet in workbook.Worksheets)
                {
                    bool hasWatermark = false;
                    foreach (Picture picture in sheet.Pictures)
                    {
                        // A picture with the same pixel size and raw format GUID as the trial
                        // image counts as the watermark, so a template that already carries it
                        // does not get a second copy.
                        if (picture.Image.SizeInPixels == Resources.Trial.Size && picture.Image.NativeImage.RawFormat.Guid == Resources.Trial.RawFormat.Guid)
                        {
                            hasWatermark = true;
                            break;
                        }
                    }
                    if (!hasWatermark)
                    {
                        // The picture is anchored at the sheet's data range shifted down five
                        // rows.
                        sheet.Pictures.AddPicture(Resources.Trial, sheet.GetDataRange().Offset(5, 0), true);
                    }
                }
            }
            // EndUpdate comes before the full recalculation so that formulas are computed before
            // anything is exported.
            workbook.EndUpdate();
            workbook.CalculateFullRebuild();
            switch (outputFormat)
            {
                case OutputFormat.Html:
                    workbook.ExportToHtml(outputStream, new HtmlDocumentExporterOptions());
                    break;
                // Word output is first written as PDF into the stream, which is then passed to
                // AlveZaPrinterSettings with the Word conversion format.
                case OutputFormat.Word:
                    workbook.ExportToPdf(outputStream);
                    AlveZaPrinterSettings.ProcessStreamWithTempFile(outputStream, AlveZaPrinterSettings.ConversionFormat.Word, null);
                    break;
                case OutputFormat.Excel:
                // PdfPreview is saved as an OpenXml workbook, which is why the returned extension
                // treats it as Excel.
                case OutputFormat.PdfPreview:
                case OutputFormat.ExcelDataset:
                    workbook.SaveDocument(outputStream, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
                    break;
                // Any other format is exported as PDF.
                default:
                    workbook.ExportToPdf(outputStream);
                    break;
            }
            workbook.Dispose();
            if (ownsStream)
            {
                outputStream.Close();
            }
            finished = true;
        }
        // Returns a tuple of the extension and the file name; when fileName is null both items are
        // null, and PdfPreview reports the Excel extension.
        return (fileName == null ? null : AlveZaPrinterSettings.GetFormatExtension(outputFormat == OutputFormat.PdfPreview ? OutputFormat.Excel : outputFormat), fileName);
    }

    /// <summary>
    /// Wraps the JSON text in a JsonSource and adds it like any other document.
    /// </summary>
    public void AddJson(string json)
    {
        JsonSource source = new JsonSource(json);
        AddDocument(source);
    }

    /// <summary>
    /// Adds the sources in list order, so earlier sources set the column order for shared keys.
    /// </summary>
    public void AddAll(List<JsonSource> sources)
    {
        foreach (JsonSource source in sources)
        {
            AddDocument(source);
        }
    }

    /// <summary>
    /// Gets or creates the column list for the entry key. If the value has the list key, every item
    /// except the two excluded names is appended without checking for names already present.
    /// Otherwise, keys from the fields dictionary are appended only if they are new and not
    /// excluded. A value that is not a dictionary makes the as-cast yield null, and the TryGetValue
    /// call then throws NullReferenceException.
    /// </summary>
    private void AddSection(KeyValuePair<string, object> entry)
    {
        List<string> columns;
        if (!Sections.TryGetValue(entry.Key, out columns))
        {
            columns = new List<string>();
            Sections.Add(entry.Key, columns);
        }
        object values;
        if ((entry.Value as Dictionary<string, object>).TryGetValue(StringTable.Get(1812793174), out values))
        {
            foreach (object item in values as List<object>)
            {
                // A non-string item becomes null under the as-cast, which differs from both
                // excluded names, so null is appended.
                if (item as string != StringTable.Get(1812793157) && item as string != StringTable.Get(1812793207))
                {
                    columns.Add(item as string);
                }
            }
        }
        else
        {
            object fields;
            if ((entry.Value as Dictionary<string, object>).TryGetValue(StringTable.Get(1812793190), out fields))
            {
                foreach (KeyValuePair<string, object> field in fields as Dictionary<string, object>)
                {
                    if (!columns.Contains(field.Key) && field.Key != StringTable.Get(1812793157) && field.Key != StringTable.Get(1812793207))
                    {
                        columns.Add(field.Key);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up the report object and its data items by key; a missing key throws
    /// KeyNotFoundException and a wrong type throws InvalidCastException. The extra section is
    /// optional, and its entries are added after the data items, so their columns follow.
    /// </summary>
    public void AddDocument(JsonSource source)
    {
        Dictionary<string, object> report = (Dictionary<string, object>)source.root[StringTable.Get(1812792977)];
        Dictionary<string, object> dataItems = (Dictionary<string, object>)report[StringTable.Get(1812792966)];
        object extra;
        if (!report.TryGetValue(StringTable.Get(1812793014), out extra))
        {
            extra = null;
        }
        if (Sections == null)
        {
            Sections = new Dictionary<string, List<string>>();
        }
        foreach (KeyValuePair<string, object> entry in dataItems)
        {
            AddSection(entry);
        }
        if (extra != null)
        {
            foreach (KeyValuePair<string, object> entry in (Dictionary<string, object>)extra)
            {
                AddSection(entry);
            }
        }
    }

    public sealed partial class JsonSource
    {
        private JsonReader reader;
        /// <summary>
        /// Parsed top-level object that AddDocument indexes to reach the report.
        /// </summary>
        public Dictionary<string, object> root;
    }
}

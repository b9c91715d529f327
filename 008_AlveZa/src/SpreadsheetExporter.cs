/*
 * Builds a spreadsheet from report data and writes it out as a workbook or HTML, or as PDF that
 * can be passed on for Word conversion. Calls must come in order: the constructor picks the output
 * stream, Initialize creates or loads the workbook and opens a batch update, CreateSheetWriter
 * registers one SheetExporter per table name on that workbook, and Finish applies the tables,
 * closes the update, exports and disposes the workbook. ReadDocument and the AddJson methods
 * separately collect per-table column names from JSON into FieldNames.
 */
using DevExpress.Spreadsheet;
using DevExpress.Utils;
using DevExpress.XtraSpreadsheet.Export;
using AlveZa;
using AlveZa.Properties;
using static AlveZa.Report;
using Jint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

internal sealed partial class SpreadsheetExporter
{
    /// <summary>
    /// Null until the first ReadDocument call. Each column list keeps the order in which names were
    /// added.
    /// </summary>
    public Dictionary<string, List<string>> FieldNames; // Dictionary of table name and column list
    static HashSet<int> reportIds = new HashSet<int> { 6188500, 6188501, 6188502, 6188504, 6188505 };
    Workbook workbook;
    System.IO.Stream output;
    string filename;
    bool closeOutput;
    bool finalized;
    bool isTemplate;
    string ActiveDataItemId;
    OutputFormat reportLayout;
    int languageId;
    bool printTrailerOnWorksheet;
    /// <summary>
    /// Keyed by table name, so registering the same name again replaces the earlier exporter.
    /// </summary>
    Dictionary<string, SheetExporter> sheetExporters = new Dictionary<string, SheetExporter>();

    /// <summary>
    /// Writes to the stream, or without one to a file (the given one, else a temporary one) that
    /// Finish closes and names.
    /// </summary>
    internal SpreadsheetExporter(System.IO.Stream output, string filename)
    {
        // The exporter owns, and Finish later closes, the stream only when the exporter opened the
        // file itself. A stream passed in by the caller stays open after Finish.
        if (output == null)
        {
            filename = filename ?? System.IO.Path.GetTempFileName();
            output = System.IO.File.Create(filename);
            closeOutput = true;
        }
        this.output = output;
        this.filename = filename;
    }
    internal SheetExporter CreateSheetWriter(string tableName, string workSheetName)
    {
        // Uses the workbook created by Initialize, so Initialize must run first.
        SheetExporter worksheet = new SheetExporter(workbook, tableName, workSheetName, null);
        sheetExporters[tableName] = worksheet;
        return worksheet;
    }

    internal void Initialize(string title, string author, OutputFormat reportFormatType, byte[] Template, int languageId, ReportDataItems ReportDataItems, License License, string description = null)
    {
        this.workbook = new Workbook();
        this.reportLayout = reportFormatType;
        this.languageId = languageId;
        // Without a license, Finish puts the trial picture on every worksheet.
        this.printTrailerOnWorksheet = License == null;
        // The first data item with a table alias, in dictionary order, becomes the one Finish may
        // build a pivot sheet from.
        DataItem ActiveDataItem = ReportDataItems.Values.FirstOrDefault(i => i.TableAlias != null);
        this.ActiveDataItemId = ActiveDataItem == null ? null : ActiveDataItem.DataItemId;
        // When this is true, the workbook starts empty with the culture given by languageId as an
        // LCID. Otherwise the template bytes are loaded instead.
        this.isTemplate = Template == null || reportFormatType == OutputFormat.ExcelDataset;
        if (isTemplate)
        {
            this.workbook.Options.Culture = new System.Globalization.CultureInfo(languageId);
        }
        else
        {
            this.workbook.LoadDocument(Template);
        }
        // The update opened here stays open while sheets are filled; Finish closes it.
        this.workbook.BeginUpdate();
        this.workbook.Unit = DevExpress.Office.DocumentUnit.Point;

        this.workbook.DocumentProperties.Title = title;
        this.workbook.DocumentProperties.Author = author;
        if (description != null)
        {
            this.workbook.DocumentProperties.Description = description;
        }
        CreateTableStyle();
    }

    private void CreateTableStyle()
    {
        // A loaded template may already define this style, and the name check keeps Add from
        // running for a name that is already present.
        if (this.workbook.TableStyles.Contains(StringLookup.Get(1335177761)))
            return;
        TableStyle style = this.workbook.TableStyles.Add(StringLookup.Get(1335177761));
        style.BeginUpdate();
        try
        {
            TableStyleElement element = style.TableStyleElements[TableStyleElementType.WholeTable];
            element.Font.Color = Color.FromArgb(107, 107, 107);

            element = style.TableStyleElements[TableStyleElementType.HeaderRow];
            element.Fill.BackgroundColor = Color.FromArgb(79, 129, 189);
            element.Font.Color = Color.White;
            element.Font.Bold = true;

            element = style.TableStyleElements[TableStyleElementType.TotalRow];
            element.Fill.BackgroundColor = Color.White;
            element.Font.Color = Color.Black;
            element.Font.Bold = true;

            element = style.TableStyleElements[TableStyleElementType.SecondRowStripe];
            element.Fill.BackgroundColor = Color.FromArgb(220, 230, 241);
            element.StripeSize = 1;
        }
        finally
        {
            style.EndUpdate();
        }
    }

    public (string ContentType, string filename) Finish(int index)
    {
        // The work runs only once, and later calls go straight to returning the names.
        if (!finalized)
        {
            foreach (var item in sheetExporters.Values)
                item.ApplyTable(workbook);

            // An empty first sheet in front of filled ones is dropped, so three sheets with
            // nothing on the first leave two. A lone sheet is kept even when it is empty.
            if (workbook.Worksheets.Count > 1 && !workbook.Worksheets[0].GetDataRange().HasData)
                workbook.Worksheets.RemoveAt(0);

            workbook.Worksheets.ActiveWorksheet = workbook.Worksheets[0];

            if (isTemplate)
            {
                // Runs only on the no-template path, and only when the active table has a
                // registered exporter.
                if (ActiveDataItemId != null && sheetExporters.TryGetValue(ActiveDataItemId, out SheetExporter ActiveTableInfo))
                    ActiveTableInfo.BuildPivotSheet();
            }
            // This if governs the whole loop below, which has no braces.
            if (printTrailerOnWorksheet)

                // Add Trial picture to each worksheet where it is missing
                foreach (var worksheet in workbook.Worksheets)
                {
                    Boolean trialImage_found = false;
                    foreach (var picture in worksheet.Pictures)
                    {
                        // A picture counts as the trial image when its pixel size matches and it
                        // has either no native image or one with the same raw format.
                        if (picture.Image.SizeInPixels == Resources.Trial.Size)
                        {
                            if (picture.Image.NativeImage == null ||
                                picture.Image.NativeImage.RawFormat.Guid == Resources.Trial.RawFormat.Guid)
                            {
                                trialImage_found = true;
                                break;
                            }
                        }
                    }
                    if (!trialImage_found)
                        worksheet.Pictures.AddPicture(Resources.Trial, worksheet.GetDataRange().Offset(5, 0), true);
                }

            // Ends the update opened in Initialize before the full recalculation, so formulas are
            // rebuilt over the filled cells ahead of export.
            workbook.EndUpdate();
            workbook.CalculateFullRebuild();
            switch (reportLayout)
            {
                case OutputFormat.Html:
                    workbook.ExportToHtml(output, new HtmlDocumentExporterOptions());
                    break;
                case OutputFormat.Word:
                    workbook.ExportToPdf(output);
                    // The PDF written just above is handed to the converter with the Word kind.
                    AlveZaPrinterSettings.ConvertStreamWithTemp(output, AlveZaPrinterSettings.ConversionKind.Word, null);
                    break;
                case OutputFormat.Excel:
                case OutputFormat.PdfPreview:
                case OutputFormat.ExcelDataset:
                    // PdfPreview is also saved as a workbook, which is why the returned extension
                    // maps it to Excel.
                    workbook.SaveDocument(output, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
                    break;
                default:
                    workbook.ExportToPdf(output);
                    break;
            }
            workbook.Dispose();
            if (closeOutput)
                output.Close();

            finalized = true;
        }

        string filename = this.filename;
        // The first item is null when no file name is known, which happens when a caller's stream
        // was given without a name.
        return (filename == null ? null : AlveZaPrinterSettings.GetFileExtension(reportLayout == OutputFormat.PdfPreview ? OutputFormat.Excel : reportLayout), this.filename);
    }

    public void AddJsonText(string aReportData)
    {
        var o = new JsonDocument(aReportData);
        ReadDocument(o);
    }
    public void AddJsonDocuments(List<JsonDocument> Values)
    {
        foreach (var p in Values)
            ReadDocument(p);
    }

    void AddTableInfo(KeyValuePair<string, Object> p)
    {
        List<string> columnList;
        if (!FieldNames.TryGetValue(p.Key, out columnList))
        {
            columnList = new List<string>();
            FieldNames.Add(p.Key, columnList);
        }
        // Values must be dictionaries. Any other type makes the as-cast null, and this call then
        // throws.
        if ((p.Value as Dictionary<string, Object>).TryGetValue("Fields", out var fields))
        {
            foreach (var item in (fields as List<Object>))
            {
                // A Fields list is copied in order without the two system columns and without a
                // duplicate check. For example, Fields of No, SystemId, Name adds No and Name, and
                // a name already in the list is added again.
                if ((item as string) != "SystemId" && (item as string) != "SystemModifiedAt")
                    columnList.Add(item as string);
            }
        }
        else
        {
            // Without Fields, the keys of RecRef are used, skipping names already listed and the
            // two system columns.
            if ((p.Value as Dictionary<string, Object>).TryGetValue("RecRef", out var recRef))
            {
                foreach (var field in recRef as Dictionary<string, Object>)
                {
                    if (!columnList.Contains(field.Key) && field.Key != "SystemId" && field.Key != "SystemModifiedAt")
                        columnList.Add(field.Key);
                }
            }
        }
    }
    public void ReadDocument(JsonDocument rd)
    {
        // The first two keys are required and throw if missing. The third, which holds line
        // counts, is optional, and its entries are read the same way as data items.
        var _jObject = (Dictionary<string, Object>)rd.Root[StringLookup.Get(1335177289)];
        var _jDataItemsToExport = (Dictionary<string, object>)_jObject[StringLookup.Get(1335179198)];
        _jObject.TryGetValue(StringLookup.Get(1335179182), out var lineCounts);

        if (FieldNames == null)
            FieldNames = new Dictionary<string, List<string>>();

        foreach (var p in _jDataItemsToExport)
            AddTableInfo(p);

        if (lineCounts != null)
        {
            foreach (var p in lineCounts as Dictionary<string, Object>)
                AddTableInfo(p);
        }
    }
}

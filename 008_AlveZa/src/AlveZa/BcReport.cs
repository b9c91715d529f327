/*
 * Turns one JSON request into a report or a related PDF, invoice or check result, written to an
 * output stream. RunMore parses the request into BCData through RowJsonConverter and logs request
 * metadata. Utility actions such as PDF encoding and printing, license and printer checks, and
 * invoice JSON, XML and PDF conversions are answered directly; every other action builds a
 * BcReport. The BcReport constructor flattens the dataset rows into processing order with
 * Initialize. Render then walks those rows through EnumerateRows, opening and closing data item
 * sections, while WriteDocument exports the same rows to spreadsheet sheets instead. One shared
 * settingsRow carries the current row state that the script value views and resolvers read, and
 * CurrReportValues supplies the date, time and number formats they apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Globalization;

using DevExpress.Pdf;

using s2industries.ZUGFeRD;
using System.Security.Cryptography;
using System.Threading;
using TalraRen;

namespace AlveZa
{
    public partial class BcReport : Report
    {
        /// <summary>
        /// The request's action, set through CurrReportValues.ReportAction; a text that names no
        /// member falls back to Default. RunMore answers several kinds itself and sends every other
        /// kind down the BcReport rendering path, where GetOutputFormat maps some of them to an
        /// output format.
        /// </summary>
        internal enum ReportKind
        {
            Default,
            EncodePdf,
            PrintPdfOnServer,
            SaveAsHtml,
            SaveAsWord,
            LicenseCheck,
            SaveAsExcelDataset,
            Preview,
            SaveAsExcel,
            PrintOnServer,
            IsServerPrinter,
            Print,
            Json2Xml,
            Pdf2Json,
            AddAttachment2Pdf,
            Xml2Json,
            GetLayout
        }
        /// <summary>
        /// Shared by all instances; it serialises server-side PDF printing in RunMore, because that
        /// block switches the process-wide DevExpress drawing engine and switches it back
        /// afterwards.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Nesting depth of open data item sections; BeginDataItem raises it and EndDataItem lowers
        /// it, refusing to go below zero.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// Root data item id that ProcessRow compares against when a row without a parent moves on
        /// to another item; Render seeds it with the first row's item.
        /// </summary>
        private string pendingRootId;
        /// <summary>
        /// Id of the data item whose FieldView column set FormatRegion; only that item may replace
        /// the region, and EndDataItem for that item clears both.
        /// </summary>
        private string formatOwnerId;
        /// <summary>
        /// The parsed request; the constructor stores it before anything calls HasPrinter, which
        /// reads it.
        /// </summary>
        private BCData reportData;
        /// <summary>
        /// Set when Render starts; the row loop throws once more than five minutes have passed
        /// since this moment.
        /// </summary>
        private DateTime startedAt;

        /// <summary>The printer the BC request names is installed here.</summary>
        private bool HasPrinter()
        {
            return PrinterHelper.IsPrinterValid(reportData.CurrReport.PrinterName);
        }

        /// <summary>
        /// Builds the report from the parsed request in a fixed order: output settings first, then
        /// the layout definition, then the extra PDF pages, and finally the row flattening in
        /// data.Initialize, which receives the report's DataItems and column settings. The three
        /// event handlers are attached at the end.
        /// </summary>
        internal BcReport(string caption, int languageId, string serialNumber, string userId, string companyName, BCData data, Stream outStream, string licenseList, string serverSerialNumber, int serverMaxNoOfUsers)
            : base(caption, languageId, serialNumber, userId, companyName, new LookupCollection(languageId, data, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers))
        {
            this.reportData = data;
            Printer.fontHelper.InitializeFonts();
            // An embedded invoice is prepared only for a plain rendering request that carries
            // invoice JSON; ZugFeRDXml runs here, so an unsupported JsonDocumentType makes
            // construction throw.
            if (data.CurrReport.reportKind == ReportKind.Default && data.CurrReport.Json != null)
            {
                PrinterSettings.ZugFeRD.Version = data.CurrReport.JsonVersion;
                PrinterSettings.ZugFeRD.Profile = data.CurrReport.JsonProfile;
                PrinterSettings.ZugFeRD.Document = data.CurrReport.ZugFeRDXml();
            }
            PrinterSettings.RenderMode = data.renderMode;
            // GetPdfBytes decodes the request's Pdf column from Base64, or returns null when that
            // column is absent.
            byte[] pdf = data.GetPdfBytes();
            this.ShowOutput = data.GetPrintFlag();
            if (pdf != null)
            {
                // The PDF bytes are ignored for a Print request naming a printer installed here,
                // and for HTML and Word output. Otherwise a file detected as PDF becomes the page
                // template and any other content becomes the watermark image.
                if (data.CurrReport.reportKind != ReportKind.Print || !HasPrinter())
                {
                    if (data.CurrReport.reportKind != ReportKind.SaveAsHtml && data.CurrReport.reportKind != ReportKind.SaveAsWord)
                    {
                        if (FileSignatures.Detect(pdf) == FileSignatures.ContentKind.Pdf)
                            PrinterSettings.TemplateBytes = pdf;
                        else
                            Watermark.Image.Image = (ImageBytes)FileSignatures.FromByteArray(pdf);
                    }
                }
            }
            // GetDefinition reads the AppLayout column through the dictionary indexer, so a
            // request without that column throws here.
            Definition = data.GetDefinition();
            // Each entry has the form dataItemId$base64; Header$<base64> appends the decoded image
            // to the Pdf collection of the Header data item, so every entry needs a '$'.
            string[] appended = data.GetAppendedImages();
            if (appended != null)
            {
                foreach (string entry in appended)
                {
                    string[] parts = entry.Split('$');
                    GetDataItem(parts[0]).Pdf.Append(ImageBytes.Deserialize(parts[1]));
                }
            }
            // Same entry format as the appended list, but the decoded image goes in front of the
            // data item's existing pages.
            string[] prepended = data.GetPrependedImages();
            if (prepended != null)
            {
                foreach (string entry in prepended)
                {
                    string[] parts = entry.Split('$');
                    GetDataItem(parts[0]).Pdf.Prepend(ImageBytes.Deserialize(parts[1]));
                }
            }
            // DataItems is cast to Dictionary<string, DataItem>, so Initialize and the report work
            // on the same instance.
            data.Initialize((Dictionary<string, DataItem>)DataItems, Columns, DuplicateSourceColumns, this.Env.KeepParentLinks);
            // WriteTotal before a section and WriteTotalFooter after it decide ShowOutput from
            // columns, and ApplyTotals saves or restores group totals.
            OnPreSection += WriteTotal;
            OnPostSection += WriteTotalFooter;
            OnTotals += ApplyTotals;
        }

        public partial class BCData : Address
        {
            /// <summary>
            /// The request's report-level settings, filled by a plain JsonSerializer inside
            /// RowJsonConverter; its DateFormat, DecimalFormat and TimeFormat setters are also
            /// driven by properties met while rows are read. It turns external date, time and
            /// number texts into .NET values and formatted strings for the resolvers.
            /// </summary>
            public class CurrReportValues
            {
                /// <summary>
                /// Invoice payload: invoice JSON for the ZugFeRD document type, or Base64 XML for
                /// the Xml type; see ZugFeRDXml.
                /// </summary>
                public string Json;
                public string JsonVersion;
                public string JsonProfile;
                public string Pdf;
                public string Xml;
                /// <summary>
                /// Format version of the request; values below 2 make RowJsonConverter and RunMore
                /// use the older row format, which links rows to data items by DataSetId.
                /// </summary>
                public int Version;

                /// <summary>
                /// License details that RunMore copies into the request log; Skus is serialised to
                /// a JSON array there.
                /// </summary>
                public class BcLicense
                {
                    public string BcTenantId;
                    public string AadTenantId;
                    public string AadTenantDomain;
                    public Sku[] Skus;
                    public bool Licensed;
                    public string PerUserOfferPlan;
                }
                public class Sku
                {
                    public string SkuPartNumber;
                    public int ConsumedUnits;
                }
                public BcLicense License;
                public string CompanyName;
                public string EnvironmentName;
                public bool IsProduction;

                public string UserId;
                public int GlobalLanguage;

                /// <summary>
                /// Backing field only; the setter also changes the thread culture.
                /// </summary>
                private int formatLanguage;
                /// <summary>
                /// Parsed action; internal code reads the enum directly while ReportAction exposes
                /// it as text.
                /// </summary>
                internal ReportKind reportKind;
                public string PrinterName;
                /// <summary>
                /// Serialised to JSON and passed to Report.EncodePdf for EncodePdf requests and
                /// unlicensed PrintPdfOnServer requests.
                /// </summary>
                public Report.LocalPrinterSettings LocalPrinterSettings;

                public string SerialNumber;
                public string Caption;
                public string Name;
                public int No;
                public string AppVersion;
                public string BCVersion;

                /// <summary>
                /// Lazy cache of the system time zones by id, built on the first TimeZone
                /// assignment.
                /// </summary>
                Dictionary<string, TimeZoneInfo> timeZones;

                /// <summary>
                /// Name of a PdfJson.JsonDocumentTypeEnum member; ZugFeRDXml accepts only ZugFeRD
                /// or Xml.
                /// </summary>
                public string JsonDocumentType;
                public string Localization;
                /// <summary>
                /// Zone resolved by the TimeZone setter; SetTimeZone converts into it, so TimeZone
                /// must be assigned before any UTC or unspecified time is converted.
                /// </summary>
                public TimeZoneInfo timeZoneInfo;

                /// <summary>
                /// Returns the invoice XML text. The type check comes first, so an unknown type or
                /// the Pdf type throws with the type text as message before any parsing.
                /// </summary>
                public string ZugFeRDXml()
                {

                    if (!Enum.TryParse(JsonDocumentType, out PdfJson.JsonDocumentTypeEnum documentType) ||
                        (documentType != PdfJson.JsonDocumentTypeEnum.ZugFeRD && documentType != PdfJson.JsonDocumentTypeEnum.Xml)
                        )
                    {
                        throw new Exception("" + JsonDocumentType);
                    }
                    // Deserialisation settings: non-public default constructors may be used, date
                    // kinds are kept as written, and WritablePropertyResolver lets properties with
                    // private setters be filled.
                    var settings = new JsonSerializerSettings
                    {
                        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                        DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                        ContractResolver = new WritablePropertyResolver()
                    };
                    if (documentType == PdfJson.JsonDocumentTypeEnum.ZugFeRD)
                    {
                        // The invoice JSON becomes an InvoiceDescriptor, which is then saved as
                        // CII XML with the version and profile parsed from JsonVersion and
                        // JsonProfile.
                        var invoice = JsonConvert.DeserializeObject<InvoiceDescriptor>(Json, settings);
                        ZUGFeRDVersion versionToUse = InvoiceProfiles.ToVersion(InvoiceProfiles.ParseVersion(JsonVersion));
                        Profile profileToUse = InvoiceProfiles.ToProfile(InvoiceProfiles.ParseProfile(JsonProfile));
                        using (var stream = new MemoryStream())
                        {
                            invoice.Save(stream, versionToUse, profileToUse, ZUGFeRDFormats.CII);
                            // The saved bytes are UTF-8, so they are decoded with the same
                            // encoding.
                            var xml = Encoding.UTF8.GetString(stream.ToArray());
                            return xml;
                        }
                    }
                    else
                    {
                        // For the Xml type, Json holds the XML as Base64 of UTF-8 bytes.
                        return Encoding.UTF8.GetString(Convert.FromBase64String(Json));
                    }

                }

                /// <summary>
                /// Text view of reportKind. Enum.TryParse is case-sensitive here, so encodepdf does
                /// not match EncodePdf and yields Default, while a numeric text such as 1 is taken
                /// as the member with that value.
                /// </summary>
                public string ReportAction
                {
                    set
                    {
                        if (!(Enum.TryParse(value, out reportKind)))
                            reportKind = ReportKind.Default;
                    }
                    get
                    {
                        return reportKind.ToString();
                    }
                }
                /// <summary>
                /// Also sets the current thread's culture to the given LCID, which later affects
                /// culture-dependent parsing such as GetDecimalValue. An id that CultureInfo
                /// rejects leaves the culture unchanged but is still stored.
                /// </summary>
                public int FormatLanguage
                {
                    get
                    {
                        return formatLanguage;
                    }
                    set
                    {
                        try
                        {
                            Thread.CurrentThread.CurrentCulture = new CultureInfo(value);
                        }
                        catch { }
                        formatLanguage = value;
                    }
                }
                /// <summary>
                /// Write-only. Looks the id up among the system time zones; an unknown id falls
                /// back to UTC.
                /// </summary>
                public string TimeZone
                {
                    set
                    {
                        if (timeZones == null)
                        {
                            timeZones = new Dictionary<string, TimeZoneInfo>();
                            foreach (TimeZoneInfo t in TimeZoneInfo.GetSystemTimeZones())
                            {
                                timeZones.Add(t.Id, t);
                            }
                        }
                        if (!(timeZones.TryGetValue(value, out timeZoneInfo)))
                            timeZoneInfo = TimeZoneInfo.Utc;
                    }
                }
                /// <summary>
                /// Converts a UTC or unspecified time into the request's zone. Callers in this
                /// document pass only values whose Kind is not Local, since ConvertTimeFromUtc
                /// rejects local times.
                /// </summary>
                public DateTime SetTimeZone(DateTime dateTime)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(dateTime, timeZoneInfo);
                }
                /// <summary>
                /// Write-only sample of a formatted number whose digits are written as '1'.
                /// Scanning from the end, the first non-'1' character becomes the decimal separator
                /// and the next one the group separator: "1,111.11" gives '.' and ','. A sample
                /// with a single separator sets only the decimal separator and leaves the group
                /// separator as char 0, which BuildNumberFormat turns into no grouping.
                /// </summary>
                public string DecimalFormat
                {
                    set
                    {
                        groupSeparator = (char)0;
                        decimalSeparator = (char)0;
                        for (int i = value.Length - 1; i >= 0; i--)
                        {
                            if (value[i] != '1')
                            {
                                if (decimalSeparator == (char)0)
                                    decimalSeparator = value[i];
                                else
                                {
                                    groupSeparator = value[i];
                                    return;
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Builds a fresh NumberFormatInfo on each call. For the one AppVersion checked
                /// here, the culture of GlobalLanguage supplies the whole format; otherwise the
                /// separators come from DecimalFormat and only the currency symbol from that
                /// culture. The other members keep NumberFormatInfo defaults, so "N" gives two
                /// decimals and groups of three.
                /// </summary>
                internal NumberFormatInfo BuildNumberFormat()
                {
                    if (AppVersion == "1.0.4.0")
                    {
                        return CultureInfo.GetCultureInfo(GlobalLanguage).NumberFormat;
                    }
                    return new NumberFormatInfo
                    {
                        NumberDecimalSeparator = decimalSeparator.ToString(),
                        NumberGroupSeparator = (groupSeparator == (char)0) ? string.Empty : groupSeparator.ToString(),
                        CurrencySymbol = CultureInfo.GetCultureInfo(GlobalLanguage).NumberFormat.CurrencySymbol
                    };
                }

                /// <summary>
                /// Example: with DecimalFormat "1.111,11", 1234.5 becomes "1.234,50".
                /// </summary>
                internal string FormatNumber(decimal dec)
                {
                    return dec.ToString("N", BuildNumberFormat());
                }
                /// <summary>
                /// A null format falls back to "N".
                /// </summary>
                internal string FormatNumberWith(decimal dec, string formatString)
                {
                    return dec.ToString(formatString ?? "N", BuildNumberFormat());
                }

                /// <summary>
                /// Converted .NET date pattern produced by the DateFormat setter.
                /// </summary>
                string dateFormatValue;
                /// <summary>
                /// Writing converts the external pattern, where mm means month, into a .NET
                /// pattern, where MM means month; reading returns the converted pattern, which
                /// FormatDate applies.
                /// </summary>
                public string DateFormat
                {
                    set
                    {
                        if (AppVersion == "1.0.4.0")
                        {
                            var date = new DateTime(1980, 5, 6);
                            CultureInfo culture = CultureInfo.GetCultureInfo(GlobalLanguage);
                            var format = date.ToString("d", culture);
                            value = value.Contains("yyyy") ? format : format.Replace("yyyy", "yy");
                        }
                        // Year tokens become .NET year tokens and stay out of the swap. The
                        // replacements then run through the temporary token "kk" so that "dd" and
                        // "MM" can swap places without one overwriting the other. The order of the
                        // steps matters. Example: "mm/dd/yyyy" becomes "MM/dd/yyyy", then
                        // "MM/kk/yyyy", then "dd/kk/yyyy", and finally "dd/MM/yyyy".
                        var sb = new StringBuilder(value);
                        sb = sb.Replace("YYYY", "yyyy");
                        sb = sb.Replace("YY", "yy");
                        sb = sb.Replace("mm", "MM");
                        sb = sb.Replace("dd", "kk");
                        sb = sb.Replace("MM", "dd");
                        sb = sb.Replace("kk", "MM");

                        dateFormatValue = sb.ToString();
                    }
                    get
                    {
                        return dateFormatValue;
                    }
                }

                /// <summary>
                /// Reads fixed positions of a yyyy-MM-dd text: characters 0 to 3 give the year, 5
                /// to 6 the month and 8 to 9 the day; the separators are not checked. A shorter
                /// text or an impossible date throws.
                /// </summary>
                internal DateTime ParseDate(string externalDate)
                {
                    int year = Int32.Parse(externalDate.Substring(0, 4));
                    int month = Int32.Parse(externalDate.Substring(5, 2));
                    int day = Int32.Parse(externalDate.Substring(8, 2));
                    return new DateTime(year, month, day);
                }

                /// <summary>
                /// The zero-date sentinel compared here becomes an empty string instead of a
                /// formatted date in year 1.
                /// </summary>
                internal string FormatDate(string formattedExternalDate)
                {
                    if (formattedExternalDate == "0001-01-01")
                        return string.Empty;
                    return ParseDate(formattedExternalDate).ToString(DateFormat);
                }

                /// <summary>
                /// Converted .NET time pattern produced by the TimeFormat setter.
                /// </summary>
                string timeFormatValue;
                /// <summary>
                /// For the AppVersion checked here, the long time pattern of GlobalLanguage
                /// replaces the incoming pattern; otherwise the text is rewritten token by token
                /// through the temporary token kk, with AM/PM becoming the .NET designator tt.
                /// </summary>
                public string TimeFormat
                {
                    set
                    {
                        if (AppVersion == "1.0.4.0")
                        {
                            var culture = CultureInfo.GetCultureInfo(GlobalLanguage);
                            timeFormatValue = culture.DateTimeFormat.LongTimePattern;
                        }
                        else
                        {
                            var sb = new StringBuilder(value);
                            sb = sb.Replace("hh", "mm");
                            sb = sb.Replace("AM/PM", "tt");
                            sb = sb.Replace("ss", "kk");
                            sb = sb.Replace("mm", "ss");
                            sb = sb.Replace("kk", "mm");

                            timeFormatValue = sb.ToString();
                        }
                    }
                    get
                    {
                        return timeFormatValue;
                    }

                }
                /// <summary>
                /// Reads HH:mm:ss at fixed positions 0 to 1, 3 to 4 and 6 to 7 and places it on
                /// today's local date; "14:05:30" gives 14, 5 and 30.
                /// </summary>
                internal DateTime ParseTime(string externalTime)
                {
                    int hr = Int32.Parse(externalTime.Substring(0, 2));
                    int min = Int32.Parse(externalTime.Substring(3, 2));
                    int sec = Int32.Parse(externalTime.Substring(6, 2));
                    return new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, hr, min, sec);
                }
                /// <summary>
                /// Formats with TimeFormat; when TimeFormat was never set the format is null, which
                /// DateTime.ToString treats as the general pattern.
                /// </summary>
                internal string FormatTime(string formattedTime)
                {
                    return ParseTime(formattedTime).ToString(TimeFormat);
                }

                /// <summary>
                /// Separators derived by the DecimalFormat setter; char 0 means none was found.
                /// </summary>
                char groupSeparator;
                char decimalSeparator;

                /// <summary>
                /// Marks a property as writable when it has a setter of any visibility, so the
                /// invoice JSON can fill properties whose setters are private.
                /// </summary>
                internal sealed class WritablePropertyResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
                {
                    public WritablePropertyResolver() : base() { }
                    protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
                    {
                        var prop = base.CreateProperty(member, memberSerialization);
                        if (!prop.Writable)
                        {
                            var property = member as System.Reflection.PropertyInfo;
                            if (property != null)
                            {
                                var hasPrivateSetter = property.GetSetMethod(true) != null;
                                prop.Writable = hasPrivateSetter;
                            }
                        }
                        return prop;
                    }
                }
            }

            /// <summary>The column that holds a caption in a language: language id, then the name.</summary>
            private const string FieldCaptionFormat = "NavMLC{0}${1}";

            /// <summary>
            /// Returns the caption stored for name in the view language: the FieldViewLanguageId
            /// column when present, else GlobalLanguage. With language 1031 and name Total the key
            /// is NavMLC1031$Total. A missing key, or a value that is not a string, gives null.
            /// </summary>
            internal string GetTranslation(string name)
            {
                int languageId;
                object value;
                if (!settingsRow.Columns.TryGetValue(FieldViewLanguageId, out value))
                    languageId = CurrReport.GlobalLanguage;
                else
                    languageId = Convert.ToInt32(value);

                string caption = string.Format(FieldCaptionFormat, languageId, name);
                if (!settingsRow.Columns.ContainsKey(caption))
                    return null;
                return settingsRow.Columns[caption] as string;
            }

            public partial class Row
            {
                /// <summary>
                /// Used by deserialisation and for settingsRow: no data item, DataSetId 0 and an
                /// empty column set.
                /// </summary>
                public Row() : this(null, 0, new Dictionary<string, object>())
                {
                }

                internal Row(string dataItemId, int dataSetId, Dictionary<string, object> columns)
                {
                    DataItemId = dataItemId;
                    DataSetId = dataSetId;
                    Columns = columns;
                }

                public string DataItemId;
                public int DataSetId;
                /// <summary>
                /// Data item of the row that follows in processing order; Render, ProcessRow and
                /// BeginRow compare it with DataItemId to decide which sections to close and open.
                /// </summary>
                public string nextDataItemId;
                /// <summary>
                /// Page-break flags set by AddRowAndSubRows from NAV columns; BeginRow applies
                /// NewPageWithoutTransportTotals in preference to NewPage when both are set.
                /// </summary>
                public bool NewPageWithoutTransportTotals;
                public bool NewPage;

                /// <summary>
                /// Column values by key; keys usually have the form dataItemId$field, with
                /// companion keys such as field$Type describing a value.
                /// </summary>
                public Dictionary<string, object> Columns;

                /// <summary>
                /// Sticky OR: once the flag is true it stays true; an existing value is converted
                /// with Convert.ToBoolean first.
                /// </summary>
                internal void SetFlag(string column, bool value)
                {
                    if (Columns.ContainsKey(column))
                        Columns[column] = Convert.ToBoolean(Columns[column]) || value;
                    else
                        Columns.Add(column, value);
                }
                internal void SetColumn(string column, object value)
                {
                    if (Columns.ContainsKey(column))
                        Columns[column] = value;
                    else
                        Columns.Add(column, value);
                }
                /// <summary>
                /// Returns the column value converted by its companion column$Type: Date becomes a
                /// DateTime, or null for empty text or the zero-date sentinel; Time becomes a
                /// DateTime on today's date, or null; Image is decoded from Base64 into an image
                /// object, or an empty string. found tells whether the column exists, so a present
                /// column holding null still counts as found.
                /// </summary>
                internal object ReadColumn(string column, CurrReportValues rv, out bool found)
                {
                    if (found = Columns.TryGetValue(column, out var val))
                    {
                        if (Columns.TryGetValue(column + "$Type", out var type))
                        {
                            switch ((string)type)
                            {
                                case "Date":
                                    val = (string)val == string.Empty || (string)val == "0001-01-01" ? null : (object)rv.ParseDate((string)val);
                                    break;
                                case "Time":
                                    val = (string)val == string.Empty || (string)val == null ? null : (object)rv.ParseTime((string)val);
                                    break;
                                case "Image":
                                    if (!string.IsNullOrEmpty((string)val))
                                        return FileSignatures.FromByteArray(Convert.FromBase64String((string)val));
                                    return string.Empty;
                            }
                        }
                        return val;
                    }
                    return null;
                }

                /// <summary>
                /// Falls back to the multi-language variables only when the column itself is
                /// missing; such a name resolves through MultiLanguageString.GetResourceML with the
                /// given language and GlobalLanguage and is reported as found.
                /// </summary>
                internal object ReadColumnTranslated(string name, CurrReportValues restOfTheArgs, out bool found, int LanguageId, Dictionary<string, string> MultiLanguageStringVariables)
                {
                    var val = ReadColumn(name, restOfTheArgs, out found);
                    if (!found && MultiLanguageStringVariables.TryGetValue(name, out var nameString))
                    {
                        found = true;
                        return TalraRen.MultiLanguageString.GetResourceML(nameString, LanguageId, restOfTheArgs.GlobalLanguage, true);
                    }
                    return val;
                }
            }

            public partial class RowComparer : IComparer<SortRow>
            {
                /// <summary>
                /// Sort fields in priority order; each is looked up as dataItemId$field in the
                /// row's own columns.
                /// </summary>
                private string[] fieldNames;
                /// <summary>
                /// False reverses every comparison; ParseFieldList supplies this flag.
                /// </summary>
                private bool ascending;

                internal RowComparer(string[] fieldNames, bool ascending)
                {
                    this.fieldNames = fieldNames;
                    this.ascending = ascending;
                }

                /// <summary>
                /// Compares field by field and returns the first non-zero result. A field missing
                /// in either row is skipped, and so is a value of a type not handled below, so two
                /// rows differing only there compare as equal. Example with fields Date and No:
                /// equal dates move on to No, where 10 against 20 gives -1 ascending or 1
                /// descending.
                /// </summary>
                public int Compare(SortRow x, SortRow y)
                {
                    foreach (var f in fieldNames)
                    {
                        if (x.row.Columns.TryGetValue(x.row.DataItemId + "$" + f, out var xVal) &&
                           (y.row.Columns.TryGetValue(y.row.DataItemId + "$" + f, out var yVal)))
                        {
                            var rc = 0;
                            if (xVal is string)
                                rc = string.Compare(xVal as string, yVal as string);
                            else if (xVal is decimal)
                                rc = (((decimal)xVal) > ((decimal)yVal)) ? 1 : (((decimal)xVal) < ((decimal)yVal)) ? -1 : 0;
                            else if (xVal is int)
                                rc = (int)xVal - (int)yVal;
                            else if (xVal is Int64)
                                rc = (((Int64)xVal) > ((Int64)yVal)) ? 1 : (((Int64)xVal) < ((Int64)yVal)) ? -1 : 0;
                            else if (xVal is DateTime)
                                rc = DateTime.Compare((DateTime)xVal, (DateTime)yVal);
                            if (rc != 0)
                                return ascending ? rc : -rc;
                        }
                    }
                    return 0;
                }
            }

            public partial class SortRow
            {
                /// <summary>A row to sort, with the rows of its children that move with it.</summary>
                internal SortRow(Row row)
                {
                    this.row = row;
                    rest = new List<Row>();
                }

                internal Row row;
                /// <summary>
                /// Rows of other data items that followed row in DataSet; SortDataSet writes them
                /// back right after row, in their original order.
                /// </summary>
                internal List<Row> rest;
            }

            /// <summary>
            /// Report-level settings of the request.
            /// </summary>
            public CurrReportValues CurrReport;

            /// <summary>
            /// Base64 PDF used by the EncodePdf and PrintPdfOnServer actions; the other PDF actions
            /// read CurrReport.Pdf instead.
            /// </summary>
            public string Pdf;

            /// <summary>
            /// Rows as read from the request; Initialize may reorder them before building rows.
            /// </summary>
            public Row[] DataSet;
            /// <summary>
            /// First row of DataSet, set by ParseDataSet; holds request-level columns such as
            /// AppLayout, Pdf, ShowOutput, badd and baddb.
            /// </summary>
            public Row ReportRow;
            public string Children;
            /// <summary>
            /// Flattened processing order built by Initialize; EnumerateRows walks it with
            /// currentRowIndex.
            /// </summary>
            public List<Row> rows;

            /// <summary>
            /// Field lists per data item, from CalcFormula and CalcFields columns and from sorting
            /// keys; the first list registered for an item is kept.
            /// </summary>
            internal Dictionary<string, FieldList> fieldLists = new Dictionary<string, FieldList>();
            /// <summary>
            /// Set by RunMore from the settings text and handed to PrinterSettings.RenderMode by
            /// the constructor.
            /// </summary>
            internal string renderMode;

            /// <summary>
            /// The report's data items by id; Initialize stores the dictionary it receives, so
            /// changes such as Copies or NewPagePerRecord reach the report.
            /// </summary>
            internal Dictionary<string, Report.DataItem> dataItemsById;
            /// <summary>
            /// Ids of data items that have a FieldValuesType view, added by its constructor.
            /// </summary>
            internal HashSet<string> fieldValueOwners = new HashSet<string>();
            /// <summary>
            /// Prefixes whose ReportRow columns CopyReportRowValues copies into settingsRow; Render
            /// fills it with the names of top-level script objects.
            /// </summary>
            internal HashSet<string> processedIds = new HashSet<string>();
            internal Dictionary<string, bool> columnFlags;
            internal bool alwaysFormat, mixedFormatting;
            /// <summary>
            /// Maps a key field to other columns that must receive the same restored total; null
            /// when the dictionary given to Initialize is empty or null.
            /// </summary>
            internal Dictionary<string, List<string>> duplicateSourceColumns;
            /// <summary>
            /// Spreadsheet parts collected by RowJsonConverter from Section and baddz properties;
            /// WriteDocument hands them to the exporter.
            /// </summary>
            internal List<SpreadsheetExporter.JsonDocument> documentParts;

            /// <summary>
            /// The single current-row object. EnumerateRows overwrites its id and flag members for
            /// each row and yields this same instance, so code reading values through it must
            /// finish before the enumerator moves on.
            /// </summary>
            internal Row settingsRow = new Row();
            /// <summary>
            /// Index into rows of the row being processed; starts at -1 because EnumerateRows
            /// increments before reading.
            /// </summary>
            int currentRowIndex = -1;
            /// <summary>
            /// Number of upcoming rows Render must pass without calling BeginRow; TrackSkipCount
            /// and EnumerateRows add to it, and Render subtracts one for each row it passes.
            /// </summary>
            internal int skipCount;
            /// <summary>
            /// Copied from the report's KeepParentLinks; enables the Filter handling in
            /// AddRowAndSubRows.
            /// </summary>
            bool keepParentLinks;
            #region One
            /// <summary>
            /// Returns true when the current record is the last one of its run. It finds the latest
            /// row of the item at or before currentRowIndex and scans forward: another row of the
            /// same item before a row of its parent gives false, while a parent row first, or the
            /// end of rows, gives true. With rows Header, Line, Line, Header: at index 1 the next
            /// Line gives false, at index 2 the Header gives true.
            /// </summary>
            internal bool HasMoreRowsForItem(string dataItemId)
            {
                string parent = dataItemsById[dataItemId].Parent?.DataItemId;
                for (int iR = currentRowIndex; iR >= 0; iR -= 1)
                {
                    if (rows[iR].DataItemId == dataItemId)
                    {
                        for (int iR2 = iR + 1; iR2 < rows.Count; iR2++)
                        {
                            if (rows[iR2].DataItemId == dataItemId)
                                // no repetitions
                                return false;
                            if (rows[iR2].DataItemId == parent)
                                // handle repetitions
                                return true;
                        }
                        // handle last and only repetitions
                        return true;
                    }
                }
                // No row of the item up to the current index: the same scan starts right after the
                // current row.
                for (int iR = currentRowIndex + 1; iR < rows.Count; iR++)
                {
                    if (rows[iR].DataItemId == dataItemId)
                        // no repetitions
                        return false;
                    if (rows[iR].DataItemId == parent)
                        // handle repetitions
                        return true;
                }
                // handle last and only repetitions
                return true;
            }

            /// <summary>
            /// True when dataItemId is master itself or appears anywhere below it, following
            /// ContextLabels recursively; used to decide which DataSet rows belong to a master's
            /// block.
            /// </summary>
            private bool ContainsItem(Report.DataItem master, string dataItemId)
            {
                if (master.DataItemId == dataItemId || master.ContextLabels.Contains(dataItemId))
                    return true;
                foreach (string childId in master.ContextLabels)
                {
                    if (ContainsItem(dataItemsById[childId], dataItemId))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Walks up from master's parent; true when any ancestor has the id, while master
            /// itself does not count.
            /// </summary>
            private bool IsAncestor(Report.DataItem master, string dataItemId)
            {
                for (; master.Parent != null; master = master.Parent)
                {
                    if (master.Parent.DataItemId == dataItemId)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Parses a Children value: a JSON object mapping a data item id to an array of column
            /// objects. Non-integer numbers are read as decimal so amounts keep their exact digits.
            /// </summary>
            private Dictionary<string, Dictionary<string, object>[]> DeserializeChildren(string children)
            {
                var settings = new JsonSerializerSettings
                {
                    FloatParseHandling = FloatParseHandling.Decimal
                };
                return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>[]>>(children, settings);
            }

            /// <summary>
            /// Adds one row for sourceRow and then, depth first, the rows of its nested Children,
            /// so each child row follows its parent. Keys starting with '$' get the data item id in
            /// front: "$Amount" under Line becomes "Line$Amount". Dates whose Kind is not Local are
            /// shifted into the request's time zone, everything else is stored as read, and the
            /// Children entry itself is not stored as a column.
            /// </summary>
            private void AddChildRows(List<Row> rows, Dictionary<string, object> sourceRow, string dataItemId)
            {
                var data = new Dictionary<string, object>();
                string nextDataItemId = null;
                foreach (var col in sourceRow)
                {
                    if (col.Key == "Children")
                    {
                        nextDataItemId = (string)col.Value;
                    }
                    else
                    {
                        if (col.Value is DateTime && ((DateTime)col.Value).Kind != DateTimeKind.Local)
                            data.Add(col.Key[0] == '$' ? dataItemId + col.Key : col.Key, CurrReport.SetTimeZone((DateTime)col.Value));
                        else
                            data.Add(col.Key[0] == '$' ? dataItemId + col.Key : col.Key, col.Value);
                    }
                }
                var row = new Row(dataItemId, 0, data);
                rows.Add(row);
                if (nextDataItemId != null)
                {
                    foreach (var c in DeserializeChildren(nextDataItemId))
                    {
                        foreach (var childRow in c.Value)
                            AddChildRows(rows, childRow, c.Key);
                    }
                }
            }
            /// <summary>
            /// Merges inline child rows with the DataSet rows that must come before them. For each
            /// child item it builds the child rows, then walks the FirstChild chain from the first
            /// context label of the child's parent, or from the first data item, down to the child.
            /// Whenever the next DataSet row belongs to an item on that chain, that row and the
            /// rest of its block are added first. iV advances through ref, so Initialize never adds
            /// those rows twice.
            /// </summary>
            private void AppendDataSetRows(ref int iV, string children, bool isChildrenMarker)
            {
                foreach (var childsRow in DeserializeChildren(children))
                {
                    var rows = new List<Row>();
                    foreach (var childRow in childsRow.Value)
                        AddChildRows(rows, childRow, childsRow.Key);
                    if (iV < this.DataSet.Length - 1)
                    {
                        var childDataItem = this.dataItemsById[childsRow.Key];
                        for (Report.DataItem dataItem = childDataItem.Parent == null ? this.dataItemsById.First().Value : this.dataItemsById[childDataItem.Parent.ContextLabels[0]]; dataItem != null && dataItem.DataItemId != childsRow.Key; dataItem = dataItem.FirstChild)
                        {
                            if (dataItem.DataItemId == DataSet[iV + 1].DataItemId)
                            {
                                do
                                {
                                    iV++;
                                    AddRowAndSubRows(ref iV, DataSet[iV]);
                                } while (iV < this.DataSet.Length - 1 && ContainsItem(dataItem, DataSet[iV + 1].DataItemId));
                            }
                            if (iV >= this.DataSet.Length - 1)
                                break;
                        }
                    }
                    // A Children marker met while the first DataSet row is processed puts the
                    // child rows in front of that row; every other case appends them.
                    if (iV == 0 && isChildrenMarker)
                    {
                        var first = this.rows[0];
                        this.rows.Clear();
                        this.rows.AddRange(rows);
                        this.rows.Add(first);
                    }
                    else
                        this.rows.AddRange(rows);
                }
            }

            /// <summary>
            /// Appends row to rows and applies its NAV-prefixed directive columns. Each key is
            /// split on '$': part 1 names the data item and part 2 the directive, so
            /// NAV$Customer$Copies with value 2 sets Copies of Customer to 2. Children and
            /// NextChildren columns splice further rows in right after this one through
            /// AppendDataSetRows.
            /// </summary>
            private void AddRowAndSubRows(ref int iV, Row row)
            {
                this.rows.Add(row);
                foreach (KeyValuePair<string, object> kv in row.Columns)
                {
                    if (kv.Key.StartsWith("NAV"))
                    {
                        var fieldname = kv.Key.Split('$');
                        switch (fieldname[2])
                        {
                            case "CalcFormula":
                            case "CalcFields":
                                // Only the first field list for an item is kept.
                                if (!fieldLists.ContainsKey(fieldname[1]))
                                    fieldLists.Add(fieldname[1], new FieldList((string)kv.Value, true, '\0'));
                                break;
                            case "NewPagePerRecord":
                                // A directive for a data item absent from the layout throws
                                // instead of being ignored.
                                if (!dataItemsById.ContainsKey(fieldname[1]))
                                    throw new Exception($"DataItem '{fieldname[1]}' not defined in ReportLayout");
                                this.dataItemsById[fieldname[1]].NewPagePerRecord = (bool)kv.Value;
                                break;
                            case "Copies":
                                if (!dataItemsById.ContainsKey(fieldname[1]))
                                    throw new Exception($"DataItem '{fieldname[1]}' not defined in ReportLayout");
                                this.dataItemsById[fieldname[1]].Copies = Convert.ToInt32(kv.Value);
                                break;
                            case "Children":
                                AppendDataSetRows(ref iV, (string)kv.Value, true);
                                break;
                            case "NextChildren":
                                AppendDataSetRows(ref iV, (string)kv.Value, false);
                                break;
                            case "NewPageWithoutTransportTotals":
                                row.NewPageWithoutTransportTotals = true;
                                break;
                            case "NewPage":
                                row.NewPage = true;
                                break;
                            case "Filter":
                                // Store in parent dataItem
                                if (keepParentLinks)
                                {
                                    // Walks back over earlier rows and copies the filter column
                                    // onto the nearest row of the parent, then of the parent's
                                    // parent, and so on; the walk ends at a row that already holds
                                    // the column, so an ancestor keeps the first filter it
                                    // received.
                                    var childRes = this.dataItemsById[row.DataItemId];
                                    for (var iR = iV - 1; iR >= 0 && childRes.Parent != null; iR--)
                                    {
                                        if (this.rows[iR].DataItemId == childRes.Parent.DataItemId)
                                        {
                                            if (this.rows[iR].Columns.ContainsKey(kv.Key))
                                                break;
                                            this.rows[iR].Columns.Add(kv.Key, kv.Value);
                                            childRes = childRes.Parent;
                                        }
                                    }
                                }
                                break;
                        }

                    }
                }
            }
            /// <summary>
            /// Prepares DataSet for grouping in two passes. First each row receives every column of
            /// the previous row that it lacks, except nonCopiedColumns; because this runs top to
            /// bottom, values carry down across many rows. Then, at the first row of each run of a
            /// data item whose TableAlias contains "sorting", that item's records are sorted by the
            /// fields of its LinkKey, each record moving together with the rows of its subtree.
            /// </summary>
            private void SortDataSet()
            {
                int iR;
                string dataItemId = null;
                for (int iR2 = 1; iR2 < this.DataSet.Length; iR2++)
                {
                    foreach (KeyValuePair<string, object> kv in this.DataSet[iR2 - 1].Columns)
                    {
                        if (nonCopiedColumns.Contains(kv.Key))
                            continue;
                        else if (!this.DataSet[iR2].Columns.ContainsKey(kv.Key))
                            this.DataSet[iR2].Columns.Add(kv.Key, kv.Value);
                    }
                }
                // Rows already written back by a sort; without this set, a later record of the
                // same item met after one of its child rows would start a second sort of the same
                // block.
                HashSet<Row> setOfProcessedRows = new HashSet<Row>();
                for (iR = 0; iR < this.DataSet.Length; iR++)
                {
                    if (this.DataSet[iR].DataItemId != dataItemId && !(setOfProcessedRows.Contains(DataSet[iR])))
                    {
                        dataItemId = this.DataSet[iR].DataItemId;
                        Report.DataItem master;
                        if (!dataItemsById.TryGetValue(dataItemId, out master))
                            throw new Exception($"Dataset dataitem: {dataItemId} not defined in DataItems");
                        if (master.TableAlias != null && master.TableAlias.Contains("sorting"))
                        {
                            var parentgroup = BcReport.ParseFieldList(master);
                            if (parentgroup.Item1 != null)
                            {
                                if (!this.fieldLists.ContainsKey(dataItemId))
                                    this.fieldLists.Add(dataItemId, parentgroup.Item1);
                                var fields = parentgroup.Item1.ExternalFieldNames;

                                List<SortRow> RowsCollection = new List<SortRow>();

                                // Collects the block: each row of the item starts a new SortRow
                                // and rows of descendant items attach to the SortRow before them.
                                // The block ends at the first row outside the item's subtree.
                                if (fields != null)
                                {
                                    var newRow = new SortRow(this.DataSet[iR]);
                                    RowsCollection.Add(newRow);
                                    int iR2;
                                    for (iR2 = iR + 1; iR2 < this.DataSet.Length && ContainsItem(master, this.DataSet[iR2].DataItemId); iR2++)
                                    {
                                        if (this.DataSet[iR2].DataItemId == dataItemId)
                                        {
                                            newRow = new SortRow(this.DataSet[iR2]);
                                            RowsCollection.Add(newRow);
                                        }
                                        else
                                            newRow.rest.Add(this.DataSet[iR2]);
                                    }
                                    // Writes the sorted records back from the block's first index,
                                    // each followed by its own rest, so the block keeps its length
                                    // and position.
                                    if (RowsCollection.Count > 1)
                                    {
                                        var newresult = RowsCollection.ToArray();
                                        Array.Sort(newresult, 0, newresult.Length, new RowComparer(fields, parentgroup.Item2));
                                        int iR3 = iR;
                                        foreach (SortRow iR4 in newresult)
                                        {
                                            DataSet[iR3] = iR4.row;
                                            setOfProcessedRows.Add(iR4.row);
                                            ++iR3;
                                            foreach (Row row in iR4.rest)
                                            {
                                                DataSet[iR3] = row;
                                                ++iR3;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }

            /// <summary>
            /// For each row whose data item has a SourceExpression, moves that row and the rows of
            /// its subtree up in front of the nearest earlier row of the SourceExpression item or
            /// of the item's parent, shifting the rows in between down. Example: DataSet P, X, Y,
            /// G, g with G sourced from P; the block G, g of length 2 goes to index 0, giving G, g,
            /// P, X, Y. No such earlier row throws.
            /// </summary>
            private void MoveGroupedRows()
            {
                int iV, iV2;
                Report.DataItem dataItem;
                int iV3, iV4;
                string dataItemId = null;
                dataItem = null;
                for (iV2 = 0; iV2 < this.DataSet.Length; iV2++)
                {
                    dataItemId = this.DataSet[iV2].DataItemId;
                    if (!this.dataItemsById.TryGetValue(dataItemId, out dataItem))
                        throw new Exception($"Dataset dataitem: {dataItemId} not defined in DataItems");
                    if (dataItem.SourceExpression != null)
                    {
                        for (iV3 = iV2 + 1; iV3 < DataSet.Length && ContainsItem(dataItem, DataSet[iV3].DataItemId); iV3++) { }
                        iV4 = iV3 - iV2;
                        var rows = new Row[iV4];
                        Array.Copy(DataSet, iV2, rows, 0, iV4);
                        for (iV = iV2 - 1; iV >= 0 && DataSet[iV].DataItemId != dataItem.SourceExpression && DataSet[iV].DataItemId != dataItem.Parent.DataItemId; iV--) ;
                        if (iV < 0)
                            throw new Exception($"Dataset dataitem: {dataItem.Parent.DataItemId} not applicable");
                        Array.Copy(DataSet, iV, DataSet, iV + iV4, iV2 - iV);
                        rows.CopyTo(DataSet, iV);
                    }

                }
            }
            /// <summary>
            /// Builds rows from DataSet. Sorting and regrouping run only when at least one data
            /// item has a SourceExpression. Then every DataSet row of a known data item is added
            /// with its inline child rows, and rows of unknown data items are dropped. iV is passed
            /// by ref because AppendDataSetRows may consume following DataSet rows.
            /// </summary>
            internal void Initialize(Dictionary<string, Report.DataItem> dataItems, Dictionary<string, bool> processOnly, Dictionary<string, List<string>> lines, bool keepLinks)
            {
                keepParentLinks = keepLinks;
                rows = new List<Row>();
                columnFlags = processOnly;
                dataItemsById = dataItems;
                duplicateSourceColumns = lines?.Values.Count > 0 ? lines : null;

                if (dataItems.Values.Any(x => !string.IsNullOrEmpty(x.SourceExpression)))
                    SortDataSet();
                if (dataItems.Values.Any(x => !string.IsNullOrEmpty(x.SourceExpression)))
                    MoveGroupedRows();
                for (var iV = 0; iV < this.DataSet.Length; iV++)
                {
                    if (dataItems.ContainsKey(DataSet[iV].DataItemId))
                        AddRowAndSubRows(ref iV, DataSet[iV]);
                }

            }

            /// <summary>
            /// Looks up a stored format for name. A name with any character that
            /// char.IsLetterOrDigit rejects is escaped: each character outside ASCII letters and
            /// digits becomes x plus its four-digit hex code, so Bill-to becomes Billx002Dto. The
            /// FormatTypeIndicator column is split on '£' into at most four parts: parts 0 and 1
            /// are integers cast to cd and ca, part 2 is passed as text, and a non-empty part 3
            /// holds a JSON array of custom format fields. Without that column the format comes
            /// from DocType.
            /// </summary>
            internal override Address.ParsedFormat ResolveFormat(
                int DocType,
                int AddressID,
                string name)
            {
                var typeIndicator = name;
                if (!typeIndicator.All(c => char.IsLetterOrDigit(c)))
                {
                    var sb = new StringBuilder();
                    foreach (char c in name)
                    {
                        sb.Append(
                            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c.ToString() : "x" + ((uint)c).ToString("X4"));
                    }
                    name = sb.ToString();
                }
                if (settingsRow.Columns.TryGetValue("FormatTypeIndicator" + name, out var indicator))
                {
                    var section = ((string)indicator).Split(new[] { '£' }, 4);
                    Address.CustomFormatField[] customFormatFields =
                        section.Count() >= 4 && !String.IsNullOrEmpty(section[3]) ?
                        JsonConvert.DeserializeObject<Address.CustomFormatField[]>(section[3]) :
                        null;
                    return new Address.ParsedFormat(section[2], (cd)int.Parse(section[0]), (ca)int.Parse(section[1]), customFormatFields);
                }
                return Address.ParsedFormat.FromDocType(DocType);
            }

            /// <summary>
            /// Reads a settingsRow column as text; a value that is not a string gives null, while a
            /// missing column gives defaultValue.
            /// </summary>
            internal override string GetFieldValue(string name, string defaultValue = null)
            {
                string key = name;
                if (settingsRow.Columns.ContainsKey(key))
                    return settingsRow.Columns[key] as string;
                return defaultValue;
            }

            #endregion
            #region Two
            internal bool IsDataSetEmpty()
            {
                return (DataSet.Length == 0);
            }
            /// <summary>
            /// Throws when rows is empty; Render checks the count before calling it.
            /// </summary>
            internal string GetFirstItemId()
            {
                return this.rows[0].DataItemId;
            }

            /// <summary>
            /// True for names ending in PICTURE or PDF that also contain FIELD, such as
            /// CUSTOMERFIELDPICTURE.
            /// </summary>
            private static bool IsExcludedName(string name)
            {
                return (name.EndsWith("PICTURE") || name.EndsWith("PDF")) && (name.Contains("FIELD") || name.Contains("FIELDS"));
            }
            /// <summary>
            /// Control columns that SortDataSet does not carry down from one DataSet row to the
            /// next, so each row keeps only its own values for them.
            /// </summary>
            static HashSet<string> nonCopiedColumns = new HashSet<string>
            {
                 "DsId$ChildrenRun",
                 "DsId$CalcFormula",
                 "DsId$ExcelSheetPart",
                 "DsId$ExcelSheetId"
            };
            /// <summary>
            /// When the current row's next item is dataItem and no skip is pending, counts the
            /// following rows that belong to none of: the items down dataItem's FirstChild chain,
            /// its ancestors, and each ancestor's FirstChild chain. Render then passes that many
            /// rows without BeginRow, skipping records of an item that was left early because
            /// ProcessDataItem returned false or a Break was raised.
            /// </summary>
            internal void TrackSkipCount(Report.DataItem dataItem)
            {

                if (settingsRow.nextDataItemId == dataItem.DataItemId && skipCount == 0)
                {
                    var ids = new HashSet<string>();
                    for (var x = dataItem.FirstChild; x != null; x = x.FirstChild)
                        ids.Add(x.DataItemId);
                    for (var x = dataItem.Parent; x != null; x = x.Parent)
                    {
                        ids.Add(x.DataItemId);
                        for (var y = x.FirstChild; y != null; y = y.FirstChild)
                            ids.Add(y.DataItemId);
                    }

                    for (var iI = currentRowIndex + 1; iI < rows.Count && !ids.Contains(rows[iI].DataItemId); iI++)
                        skipCount++;
                }
            }

            /// <summary>
            /// Lazily walks rows from currentRowIndex + 1, so a second enumeration continues where
            /// the first stopped. Each step copies only the row's id, next id, DataSetId and
            /// page-break flags into settingsRow and yields that same object. With an empty DataSet
            /// the index just runs to the end and nothing is yielded.
            /// </summary>
            internal IEnumerable<Row> EnumerateRows()
            {
                while (true)
                {
                    if (++currentRowIndex >= this.rows.Count)
                        break;
                    if (IsDataSetEmpty())
                        continue;
                    settingsRow.DataItemId = rows[currentRowIndex].DataItemId;
                    settingsRow.nextDataItemId = rows[currentRowIndex].nextDataItemId;
                    settingsRow.DataSetId = rows[currentRowIndex].DataSetId;
                    settingsRow.NewPage = rows[currentRowIndex].NewPage;
                    settingsRow.NewPageWithoutTransportTotals = rows[currentRowIndex].NewPageWithoutTransportTotals;
                    yield return settingsRow;
                    // Runs when the consumer asks for the next row, so ReportRow values are
                    // refreshed after each row was processed.
                    CopyReportRowValues();

                    // When the next row repeats the same data item, the same skip count as in
                    // TrackSkipCount is added, here without the check for a pending skip.
                    if (settingsRow.nextDataItemId == rows[currentRowIndex].DataItemId)
                    {
                        var ids = new HashSet<string>();
                        for (var x = dataItemsById[rows[currentRowIndex].DataItemId].FirstChild; x != null; x = x.FirstChild)
                            ids.Add(x.DataItemId);
                        for (var x = dataItemsById[rows[currentRowIndex].DataItemId].Parent; x != null; x = x.Parent)
                        {
                            ids.Add(x.DataItemId);
                            for (var y = x.FirstChild; y != null; y = y.FirstChild)
                                ids.Add(y.DataItemId);
                        }

                        for (var iI = currentRowIndex + 1; iI < rows.Count && !ids.Contains(rows[iI].DataItemId); iI++)
                            skipCount++;
                    }

                }
            }

            /// <summary>
            /// Copies into settingsRow each ReportRow column whose part before the first '$' is in
            /// processedIds, overwriting what settingsRow holds. With Header in processedIds,
            /// Header$No is copied, while Line$Amount and keys without '$' are not.
            /// </summary>
            internal void CopyReportRowValues()
            {
                if (!IsDataSetEmpty())
                {
                    this.processedIds.Add("NAV$RecordStored$BOOLEAN");
                    foreach (var kvp in this.ReportRow.Columns)
                    {
                        var idx = kvp.Key.IndexOf('$');
                        if (idx != -1 && this.processedIds.Contains(kvp.Key.Substring(0, idx)))
                            this.settingsRow.SetColumn(kvp.Key, kvp.Value);
                    }
                }
            }
            /// <summary>
            /// Tells whether a group break follows for fieldName of dataItemId. Scanning forward to
            /// the next row of the same item, meeting a row of its first child or of any ancestor
            /// first gives true. If such a next row exists, the settingsRow value is compared with
            /// its value: decimals and longs by value, other values with Equals, and a missing next
            /// value gives false. No later row of the item gives true. Example: current Line$Group
            /// A with next Line row A gives false, B gives true.
            /// </summary>
            internal bool HasChangedValue(string fieldName, string dataItemId)
            {
                int iV2 = currentRowIndex + 1;
                for (; iV2 < rows.Count && rows[iV2].DataItemId != dataItemId; iV2++)
                {
                    Row row = this.rows[iV2];
                    if (row.DataItemId == this.dataItemsById[dataItemId].FirstChild?.DataItemId || this.IsAncestor(this.dataItemsById[dataItemId], row.DataItemId))
                        return true;
                }
                if (iV2 < rows.Count)
                {
                    Row next = this.rows[iV2];
                    object currentValue;
                    if (!settingsRow.Columns.TryGetValue(dataItemId + "$" + fieldName, out currentValue))
                        currentValue = null;
                    object nextValue;
                    if (!next.Columns.TryGetValue(dataItemId + "$" + fieldName, out nextValue))
                        nextValue = null;
                    if (nextValue != null)
                    {
                        if ((currentValue is decimal) && (nextValue is decimal))
                            return ((decimal)currentValue != (decimal)nextValue);
                        if ((currentValue is Int64) && (nextValue is Int64))
                            return ((Int64)currentValue != (Int64)nextValue);
                        return !Equals(currentValue, nextValue);
                    }
                    return false;
                }
                return true;
            }

            internal string GetDefinition()
            {
                return this.ReportRow.Columns["AppLayout"] as string;
            }

            internal byte[] GetPdfBytes()
            {
                object Pdf;
                if (this.ReportRow.Columns.TryGetValue("Pdf", out Pdf))
                    return Convert.FromBase64String(Pdf as string);
                return null;
            }

            /// <summary>
            /// A missing ShowOutput column gives false; a present one must hold a bool.
            /// </summary>
            internal bool GetPrintFlag()
            {
                object b;
                if (!this.ReportRow.Columns.TryGetValue("ShowOutput", out b))
                    return false;
                return (bool)b;
            }

            /// <summary>
            /// The badd column lists entries appended to data item PDFs, comma-separated with empty
            /// entries dropped; null when absent.
            /// </summary>
            internal string[] GetAppendedImages()
            {
                object a;
                if (!this.ReportRow.Columns.TryGetValue("badd", out a))
                    return null;
                return ((string)a).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            /// <summary>
            /// Same as GetAppendedImages for the baddb column, whose entries are prepended.
            /// </summary>
            internal string[] GetPrependedImages()
            {
                object a;
                if (!this.ReportRow.Columns.TryGetValue("baddb", out a))
                    return null;
                return ((string)a).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            internal int GetLanguage()
            {
                return this.CurrReport.GlobalLanguage;
            }

            internal string GetCompanyName()
            {
                return this.CurrReport.CompanyName;
            }

            internal string GetEnvironmentName()
            {
                return this.CurrReport.EnvironmentName;
            }

            internal bool IsProductionEnv()
            {
                return this.CurrReport.IsProduction;
            }

            internal string GetUserId()
            {
                return this.CurrReport.UserId;
            }

            #endregion

            /// <summary>
            /// Resolves a settingsRow column to display form and reports its kind in type. Decimals
            /// use BuildNumberFormat unless alwaysFormat or a formatString asks for the culture ci;
            /// Booleans go through navBoolean; other values check the companion $Type column for
            /// Date, Time and Image handling. When the column is missing, a multi-language variable
            /// of that name is tried; failing that, valueFound is false and null is returned.
            /// </summary>
            internal object ResolveValue(string name, out string type, string argument, out bool valueFound, BooleanFormatter navBoolean, string formatString, CultureInfo ci, int LanguageId, Dictionary<string, string> MultiLanguageStringVariables)
            {
                if (settingsRow.Columns.TryGetValue(name, out object value))
                {
                    valueFound = true;
                    switch (value?.GetType().ToString())
                    {
                        case "System.Decimal":
                            type = "Decimal";
                            var dVal = Convert.ToDecimal(value);

                            // Without an explicit argument, the $Type column may carry a format:
                            // its first seven characters, the length of Decimal, are dropped, so
                            // DecimalN2 yields N2.
                            if (argument == null)
                                if (settingsRow.Columns.TryGetValue(name + "$Type", out var decimalType))
                                    argument = ((String)decimalType).Substring(7);
                            if (alwaysFormat || formatString != null)
                                return dVal.ToString(argument ?? "N", ci);
                            else
                                return this.CurrReport.FormatNumberWith(dVal, argument);
                        case "System.Boolean":
                            type = "Boolean";
                            return navBoolean((bool)value);
                        default:
                            type = "Text";
                            if (settingsRow.Columns.TryGetValue(name + "$Type", out object t))
                            {
                                // Culture formatting applies when an argument, alwaysFormat or a
                                // formatString is present; otherwise the request's DateFormat or
                                // TimeFormat is used.
                                var bNavFormat = argument != null || alwaysFormat || formatString != null;
                                switch ((string)t)
                                {
                                    case "Date":
                                        if (value as string == "0001-01-01")
                                            return string.Empty;
                                        string val = !bNavFormat ? CurrReport.FormatDate((string)value) : CurrReport.ParseDate((string)value).ToString(argument ?? "d", ci);
                                        // The text is returned as is unless mixedFormatting is on,
                                        // or culture formatting came from alwaysFormat or
                                        // formatString without an explicit argument; those cases
                                        // go through Report.ToShortYearFormat.
                                        if (!mixedFormatting && (!bNavFormat || argument != null))
                                            return val;
                                        return Report.ToShortYearFormat(CurrReport.ParseDate((string)value), val);
                                    case "Time":
                                        return !bNavFormat ? CurrReport.FormatTime((string)value) : CurrReport.ParseTime((string)value).ToString(argument ?? "T", ci);
                                    case "Image":
                                        type = "Image";
                                        if (!string.IsNullOrEmpty((string)value))
                                            return FileSignatures.FromByteArray(Convert.FromBase64String((string)value));
                                        return string.Empty;
                                }
                            }
                            if (value != null)
                                return value.ToString();
                            return string.Empty;
                    }
                }
                // Variables that are not columns resolve as translated text in LanguageId, with
                // the request's GlobalLanguage passed along.
                string nameString;
                if (MultiLanguageStringVariables.TryGetValue(name, out nameString))
                {
                    type = "Text";
                    valueFound = true;
                    return TalraRen.MultiLanguageString.GetResourceML(nameString, LanguageId, GetLanguage(), true);
                }
                else
                {
                    valueFound = false;
                    type = "Text";
                    return null;
                }
            }

            /// <summary>
            /// Same as ResolveValue but returns an empty string when nothing was found.
            /// </summary>
            internal object ResolveValueOnly(string name, out string type, string argument, BooleanFormatter navBoolean, string formatString, CultureInfo ci, int LanguageId, Dictionary<string, string> MultiLanguageStringVariables)
            {
                var value = ResolveValue(name, out type, argument, out bool valueFound, navBoolean, formatString, ci, LanguageId, MultiLanguageStringVariables);
                if (valueFound)
                    return value;
                else
                    return string.Empty;

            }

            /// <summary>
            /// Round-trips the value through text: ToString and Decimal.TryParse both use the
            /// current thread culture, which FormatLanguage may have set. A missing column or
            /// unparsable text gives 0.
            /// </summary>
            internal decimal GetDecimalValue(string columnName)
            {
                object value;
                if (this.settingsRow.Columns.TryGetValue(columnName, out value))
                {
                    decimal result;
                    if (Decimal.TryParse(value.ToString(), out result))
                        return result;
                    return 0;
                }
                return 0;
            }

            /// <summary>
            /// Reads the current row with the conversions of ReadColumn, falling back to
            /// multi-language variables.
            /// </summary>
            internal object ReadValue(string name, out bool valueFound, int LanguageId, Dictionary<string, string> MultiLanguageStringVariables)
            {
                return this.settingsRow.ReadColumnTranslated(name, this.CurrReport, out valueFound, LanguageId, MultiLanguageStringVariables);
            }
            #region One

            /// <summary>
            /// Removes a column from settingsRow, but first, when the current row is neither the
            /// first nor the last and lacks the column, stores the value on that row in rows.
            /// Nothing happens before the second row or when settingsRow lacks the column.
            /// </summary>
            internal void RemoveColumn(string columnName)
            {
                if (currentRowIndex > 0 && this.settingsRow.Columns.ContainsKey(columnName))
                {
                    if (currentRowIndex < rows.Count - 1 && !rows[currentRowIndex].Columns.ContainsKey(columnName))
                        rows[currentRowIndex].Columns[columnName] = this.settingsRow.Columns[columnName];
                    this.settingsRow.Columns.Remove(columnName);
                }
            }

            /// <summary>
            /// Inserts or overwrites a decimal in settingsRow; ApplyTotals uses it to write
            /// restored totals back.
            /// </summary>
            internal void SetDecimal(string Name, decimal val)
            {
                this.settingsRow.Columns[Name] = val;
            }

            /// <summary>
            /// Deserialises the whole request with one RowJsonConverter, which handles
            /// CurrReportValues and every Row and collects spreadsheet parts on the way. The first
            /// DataSet row becomes ReportRow; with no rows ReportRow stays null. Empty or null
            /// input throws before any parsing.
            /// </summary>
            static internal BCData ParseDataSet(string data)
            {
                var converter = new RowJsonConverter();
                var settings = new JsonSerializerSettings
                {
                    Converters = new JsonConverter[] { converter },
                };
                if (string.IsNullOrEmpty(data))
                {
                    throw new Exception("NAFNP Layout is missing");
                }
                var retVal = JsonConvert.DeserializeObject<BCData>(data, settings);
                retVal.documentParts = converter.collectedParts;
                if (retVal.DataSet != null && retVal.DataSet.Count() > 0)
                    retVal.ReportRow = retVal.DataSet[0];
                return retVal;

            }

            #endregion

            internal sealed partial class RowJsonConverter : JsonConverter
            {
                /// <summary>
                /// Set when the CurrReportValues object is read; rows use it for format settings
                /// and time-zone conversion, so it must come before any row that needs it in the
                /// JSON.
                /// </summary>
                CurrReportValues currReportValues;
                /// <summary>
                /// Spreadsheet document parts found inside rows, in reading order.
                /// </summary>
                internal List<SpreadsheetExporter.JsonDocument> collectedParts = new List<SpreadsheetExporter.JsonDocument>();
                /// <summary>
                /// For format versions below 2: the last DataSetId seen per data item, so later
                /// rows of the same item inherit it.
                /// </summary>
                Dictionary<string, int> rowIdsByKey = new Dictionary<string, int>();
                /// <summary>
                /// Version from CurrReportValues; stays 1 until that object has been read.
                /// </summary>
                int formatVersion = 1;

                /// <summary>
                /// Limits the converter to CurrReportValues and Row; all other types get default
                /// handling.
                /// </summary>
                public override bool CanConvert(Type o)
                {
                    return (o == typeof(CurrReportValues) || o == typeof(Row));
                }

                /// <summary>
                /// A row is read as an object whose first property name is the data item id and
                /// whose value holds the columns. Each value token is stored under the last
                /// property name; the first EndObject ends the row, and the extra Read moves past
                /// the outer closing brace. Some names are handled instead of stored:
                /// Section-prefixed names and baddz become document parts, and DateFormat,
                /// DecimalFormat and TimeFormat set the report formats.
                /// </summary>
                public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
                {

                    if (t == typeof(CurrReportValues))
                    {
                        // A plain serializer without this converter reads the settings object, so
                        // its members get default handling.
                        JsonSerializer sz = new JsonSerializer();
                        this.currReportValues = sz.Deserialize<CurrReportValues>(reader);
                        this.formatVersion = this.currReportValues.Version;
                        return this.currReportValues;
                    }
                    // Non-integer numbers are read as decimal, matching DeserializeChildren.
                    reader.FloatParseHandling = FloatParseHandling.Decimal;
                    reader.Read();
                    string DataItem = reader.Value.ToString();
                    int dataSetId = 0;
                    string d = null;
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    // Older format: a row inherits the DataSetId last recorded for its data item.
                    if (formatVersion < 2)
                    {
                        if (rowIdsByKey.TryGetValue(DataItem, out int i))
                            dataSetId = i;
                    }
                    while (reader.Read())
                    {
                        switch (reader.TokenType)
                        {
                            case JsonToken.PropertyName:
                                d = reader.Value.ToString();
                                if (d.StartsWith("Section") || d == "baddz")
                                {
                                    var area = new SpreadsheetExporter.JsonDocument(reader);
                                    this.collectedParts.Add(area);
                                }
                                else if (d == "DateFormat")
                                {
                                    reader.Read();
                                    this.currReportValues.DateFormat = reader.Value.ToString();
                                }
                                else if (d == "DecimalFormat")
                                {
                                    reader.Read();
                                    this.currReportValues.DecimalFormat = reader.Value.ToString();
                                }
                                else if (d == "TimeFormat")
                                {
                                    reader.Read();
                                    this.currReportValues.TimeFormat = reader.Value.ToString();
                                }
                                if (formatVersion < 2)
                                {
                                    // Older format: a property starting with TAB plus the data
                                    // item id switches DataItem to the name from character 13 on,
                                    // and its string value is a JSON object of columns whose names
                                    // may end in a $Type suffix. Text, Date, Time and Code
                                    // suffixes are just dropped; Decimal and Boolean values are
                                    // also converted, so Amount$Decimal holding 12.5 becomes
                                    // column Amount with decimal 12.5.
                                    if (d.StartsWith("TAB" + DataItem))
                                    {
                                        DataItem = d.Substring(13);
                                        reader.Read();
                                        var columns = JsonConvert.DeserializeObject<Dictionary<string, object>>(reader.Value as string);
                                        foreach (var column in columns)
                                        {
                                            object value = column.Value;
                                            string name = column.Key;
                                            var index = name.LastIndexOf('$');
                                            if (index != -1)
                                            {
                                                var typeName = name.Substring(index + 1);
                                                var realName = name.Substring(0, index);
                                                switch (typeName)
                                                {
                                                    case "Text":
                                                    case "Date":
                                                    case "Time":
                                                    case "Code":
                                                        name = realName;
                                                        break;
                                                    case "Decimal":
                                                        name = realName;
                                                        if (!(value is decimal))
                                                            value = Convert.ToDecimal(value);
                                                        break;
                                                    case "Boolean":
                                                        name = realName;
                                                        if (value is string)
                                                            value = Convert.ToBoolean(value);
                                                        break;

                                                }
                                            }
                                            AddValue(dict, DataItem, name, value);
                                        }
                                    }
                                }
                                break;
                            // A date token whose Kind is Local is stored as text; any other is
                            // shifted into the request's time zone.
                            case JsonToken.Date:
                                if (((DateTime)reader.Value).Kind == DateTimeKind.Local)
                                    AddValue(dict, DataItem, d, ((DateTime)reader.Value).ToString());
                                else
                                    AddValue(dict, DataItem, d, this.currReportValues.SetTimeZone((DateTime)reader.Value));
                                break;
                            case JsonToken.Integer:
                            case JsonToken.Float:
                            case JsonToken.Boolean:
                                AddValue(dict, DataItem, d, reader.Value);
                                break;
                            case JsonToken.String:
                                AddValue(dict, DataItem, d, reader.Value);
                                // Older format: a Children-prefixed string that parses as an
                                // integer becomes this row's DataSetId and is remembered for the
                                // item.
                                if (formatVersion < 2)
                                {
                                    if (d.StartsWith("Children") && int.TryParse(reader.Value as string, out int i))
                                    {
                                        dataSetId = i;
                                        rowIdsByKey[DataItem] = i;
                                    }
                                }
                                break;
                            case JsonToken.EndObject:
                                reader.Read();
                                return new Row(DataItem, dataSetId, dict);
                        }
                    }
                    return new Row(DataItem, dataSetId, dict);
                }
                /// <summary>
                /// Writing is not supported; the converter is used for reading only.
                /// </summary>
                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                {
                    throw new NotSupportedException();
                }

                /// <summary>A column of the row; a name given twice keeps its last value.</summary>
                private static void AddValue(Dictionary<string, object> columns, string dataItemId, string name, object value)
                {
                    columns[name] = value;
                }
            }

            /// <summary>
            /// Turns a Boolean into the text ResolveValue returns.
            /// </summary>
            internal delegate string BooleanFormatter(bool Value);
        }

        public partial class ScriptValues
        {
            /// <summary>Reads the current row's columns whose names start with prefix.</summary>
            internal ScriptValues(BCData data, string prefix, LookupCollection session)
            {
                dataRow = data.settingsRow;
                currReport = data.CurrReport;
                this.session = session;
                this.prefix = prefix;
            }

            /// <summary>The columns of one field of the values that page reads.</summary>
            internal ScriptValues(ScriptValues page, string fieldName)
            {
                dataRow = page.dataRow;
                currReport = page.currReport;
                session = page.session;
                // Prefix Customer$ with field Address gives Customer$Address$.
                prefix = page.prefix + fieldName + "$";
            }

            /// <summary>
            /// The shared settingsRow of the request, so every view reads the current row.
            /// </summary>
            internal BCData.Row dataRow;
            internal BCData.CurrReportValues currReport;
            internal LookupCollection session;
            internal string prefix;
            /// <summary>
            /// Reads prefix + key from the current row; assignments are ignored.
            /// </summary>
            public virtual object this[string key]
            {
                get
                {
                    return GetScriptValue(key);
                }
                set
                {
                }
            }
            /// <summary>
            /// Without a session, reads the column with type conversion only; with a session, a
            /// missing column may also resolve through the session's Options as a translated
            /// variable in the session language. Anything not found gives null.
            /// </summary>
            internal object GetScriptValue(string name)
            {
                name = this.prefix + name;
                bool found;
                var val = this.session == null ? this.dataRow.ReadColumn(name, this.currReport, out found) : this.dataRow.ReadColumnTranslated(name, this.currReport, out found, this.session.GetLanguageId(), this.session.Options);
                if (found)
                    return val;
                return null;
            }
        }
        /// <summary>
        /// Script view of one data item's values. Its constructor builds the caption, group,
        /// lookup, extension and option views over the same BCData with prefixes derived from
        /// parent, and records the item id, parent without its trailing '$', in fieldValueOwners.
        /// </summary>
        public class FieldValuesType : ScriptValues
        {
            internal FieldValuesType(BCData dataSetRow, string parent, Address page, FieldValueGetter valueGetter, LastRecordPredicate lastRecordTest = null)
                : base(dataSetRow, parent, null)
            {
                this.lastRecordTest = lastRecordTest;
                this.groupsValues = new FieldGroupsType(dataSetRow, parent, page);
                this.captionsValues = new FieldCaptionsType(dataSetRow, parent);
                this.lookupsValues = new FieldLookupsType(dataSetRow, parent);
                this.extensionsValues = new FieldExtensionsType(dataSetRow, parent, valueGetter);
                this.optionsValues = new FieldOptionsType(dataSetRow, parent);
                dataSetRow.fieldValueOwners.Add(parent.TrimEnd('$'));
            }

            public override object this[string key]
            {
                get
                {
                    return base[key];
                }
            }

            FieldCaptionsType captionsValues;
            public FieldCaptionsType FieldCaptions
            {
                get
                {
                    return this.captionsValues;
                }
            }
            FieldGroupsType groupsValues;
            public FieldGroupsType FieldGroups
            {
                get
                {
                    return this.groupsValues;
                }
            }

            FieldLookupsType lookupsValues;
            public FieldLookupsType FieldLookups
            {
                get
                {
                    return this.lookupsValues;
                }
            }

            FieldExtensionsType extensionsValues;
            public FieldExtensionsType FieldExtensions
            {
                get
                {
                    return this.extensionsValues;
                }
            }

            FieldOptionsType optionsValues;
            public FieldOptionsType FieldOptions
            {
                get
                {
                    return this.optionsValues;
                }
            }

            /// <summary>
            /// A missing caption gives an empty string.
            /// </summary>
            public string GetCaption()
            {
                return (string)this["Caption"] ?? string.Empty;
            }
            /// <summary>
            /// Reads field$OptionValue; a missing value converts to 0.
            /// </summary>
            public int GetOptionValue(string ExternalFieldName)
            {
                return Convert.ToInt32(this[ExternalFieldName + "$OptionValue"]);
            }
            public string GetFilter(string externalFieldName)
            {
                return (string)this[externalFieldName + "$Filter"] ?? string.Empty;
            }
            public string GetFilters()
            {
                return (string)this["Filters"] ?? string.Empty;
            }

            /// <summary>
            /// For each name, dots become '$', and the field's $ReportCalculate column, when
            /// present, overwrites the field column itself: with prefix Customer$ and Balance, the
            /// value of Customer$Balance$ReportCalculate replaces Customer$Balance. Fields without
            /// that column keep their value.
            /// </summary>
            public void CalcFields(params string[] ExternalFieldNames)
            {
                foreach (string name in ExternalFieldNames)
                {
                    var name2 = this.prefix + name.Replace('.', '$');
                    var val = this.dataRow.ReadColumn(name2 + "$ReportCalculate", this.currReport, out var found);
                    if (found)
                        this.dataRow.Columns[name2] = val;
                }
            }
            /// <summary>
            /// Calculates immediately, exactly as CalcFields does.
            /// </summary>
            public void SetAutoCalcFields(params string[] ExternalFieldNames)
            {
                CalcFields(ExternalFieldNames);
            }

            public string GetSalutation()
            {
                return (string)this["Salutation"] ?? string.Empty;
            }

            /// <summary>
            /// Resolves a full column name to a formatted value and its kind; FieldExtension uses
            /// it.
            /// </summary>
            internal delegate object FieldValueGetter(string name, out string type, string argument);
            internal delegate bool LastRecordPredicate(string dataItemId);
            internal LastRecordPredicate lastRecordTest;
            /// <summary>
            /// Asks lastRecordTest about this view's data item id, its prefix without the trailing
            /// '$'.
            /// </summary>
            public virtual bool IsLastRecord()
            {
                return this.lastRecordTest(this.prefix.TrimEnd('$'));
            }
            /// <summary>
            /// Captions view: keys are read under the item's NavMLC$ prefix, and string results are
            /// wrapped for the view language, taken from FieldViewLanguageId or else
            /// GlobalLanguage.
            /// </summary>
            public class FieldCaptionsType : ScriptValues
            {
                internal FieldCaptionsType(BCData parentDataItem, string dataItem) : base(parentDataItem, dataItem + "NavMLC$", null)
                {

                }
                public override object this[string key]
                {
                    get
                    {
                        var res = base[key];
                        if (res is string)
                        {
                            int languageId;
                            if (!this.dataRow.Columns.TryGetValue(FieldViewLanguageId, out object value))
                                languageId = this.currReport.GlobalLanguage;
                            else
                                languageId = Convert.ToInt32(value);
                            return WordWrap.WrapText(res as string, languageId);
                        }
                        return res;

                    }
                }

            }

            public partial class FieldExtension
            {
                internal FieldValueGetter valueGetter;
                protected ScriptValues This;
                protected string ExternalFieldName;

                internal FieldExtension(ScriptValues values, string externalFieldName, FieldValueGetter valueGetter, Address addressFormatter)
                {
                    This = values;
                    ExternalFieldName = externalFieldName;
                    this.valueGetter = valueGetter;
                    this.addressFormatter = addressFormatter;
                }

                public bool HasValue
                {
                    get
                    {
                        return this.valueGetter(this.This.prefix + this.ExternalFieldName, out string rc, null) as string != string.Empty;
                    }
                }

                private Address addressFormatter;

                /// <summary>
                /// Builds label, delimiter and value. The value comes from the getter with
                /// formatString, and an empty or missing value gives an empty result. The label is
                /// the Caption&lt;field&gt; value wrapped for languageId, or else the field name,
                /// so field Qty with value 3, no caption and the default two-space delimiter gives
                /// "Qty  3".
                /// </summary>
                public string Format(string delimter, string formatString, int languageId)
                {
                    string text = this.valueGetter(this.This.prefix + this.ExternalFieldName, out string type, formatString) as string;
                    if (string.IsNullOrEmpty(text))
                    {
                        return string.Empty;
                    }
                    string label =
                        this.This.GetScriptValue("Caption" + this.ExternalFieldName) as string;
                    if (label != null)
                    {
                        label = WordWrap.WrapText(label, languageId);
                    }
                    else
                    {
                        label = this.ExternalFieldName;
                    }
                    return label + delimter + text;
                }

                /// <summary>
                /// View language: the row's FieldViewLanguageId column if present, else
                /// GlobalLanguage.
                /// </summary>
                private int ResolveLanguage()
                {
                    if (!this.This.dataRow.Columns.TryGetValue(Report.FieldViewLanguageId, out var value))
                        return this.This.currReport.GlobalLanguage;
                    else
                        return Convert.ToInt32(value);
                }

                public string Format(string delimter, string formatString)
                {
                    return Format(delimter, formatString, ResolveLanguage());
                }
                public string Format(string delimter)
                {
                    return Format(delimter, null);
                }
                public override string ToString()
                {
                    return Format();
                }
                public string Format()
                {
                    return Format("  ", null);
                }
                /// <summary>
                /// The address overloads format the full field column through the address
                /// formatter; without an lcid both language arguments are 1033.
                /// </summary>
                public string FormatAddress()
                {
                    return this.addressFormatter.FormatAddress2(this.This.prefix + this.ExternalFieldName, " ", 1033, 1033);
                }
                public string FormatAddress(string delimiter)
                {
                    return this.addressFormatter.FormatAddress2(this.This.prefix + this.ExternalFieldName, delimiter, 1033, 1033);
                }
                public string FormatAddress(string delimiter, int lcid)
                {
                    return this.addressFormatter.FormatAddress2(this.This.prefix + this.ExternalFieldName, delimiter, lcid, 1033);
                }

                /// <summary>
                /// Reads field$Sum relative to the view's prefix; missing gives 0, and other types
                /// are converted to decimal.
                /// </summary>
                public decimal Sum
                {
                    get
                    {
                        var val = this.This.GetScriptValue(this.ExternalFieldName + "$Sum");
                        if (val == null)
                            return 0;
                        if (val is decimal)
                            return (decimal)val;
                        return Convert.ToDecimal(val);
                    }
                }

                /// <summary>
                /// A missing field$DateFormula column throws rather than giving an empty value.
                /// </summary>
                public string DateFormula
                {
                    get
                    {
                        var date = this.This.GetScriptValue(this.ExternalFieldName + "$DateFormula");
                        if (date == null)
                            throw new Exception(this.ExternalFieldName + " no DateFormula defined");
                        return date as string;
                    }
                }

                /// <summary>
                /// A Base64 text becomes an image object; anything else gives null.
                /// </summary>
                public object Thumbnail
                {
                    get
                    {
                        var thumbnail = this.This.GetScriptValue(this.ExternalFieldName + "$Thumbnail");
                        if (thumbnail is string)
                            return FileSignatures.FromByteArray(Convert.FromBase64String(thumbnail as string));
                        return null;
                    }
                }
            }
            /// <summary>
            /// Each index access creates a new FieldExtension for the key, sharing the view's
            /// prefix and getter and using the request as address formatter.
            /// </summary>
            public class FieldExtensionsType : ScriptValues
            {
                FieldValueGetter valueGetter;
                Address addressFormatter;
                internal FieldExtensionsType(BCData dataSetRow, string dataItem, FieldValueGetter valueGetter)
                    : base(dataSetRow, dataItem, null)
                {
                    this.valueGetter = valueGetter;
                    this.addressFormatter = dataSetRow;
                }
                public override object this[string key]
                {
                    get
                    {
                        return new FieldExtension(this, key, this.valueGetter, this.addressFormatter);
                    }
                }
            }
            /// <summary>
            /// Formats the named field group as an address through the formatter; ToString uses a
            /// space as delimiter.
            /// </summary>
            public class FieldGroup
            {
                private Address addressFormatter;
                private string groupFieldName;

                public override string ToString()
                {
                    return this.addressFormatter.FormatAddress2(groupFieldName, " ", 1033, 1033);
                }
                public string Format(string Delimiter)
                {
                    return this.addressFormatter.FormatAddress2(this.groupFieldName, Delimiter, 1033, 1033);
                }
                public string Format(string Delimiter, int LanguageId)
                {
                    return this.addressFormatter.FormatAddress2(this.groupFieldName, Delimiter, LanguageId, 1033);
                }
            }
            /// <summary>
            /// Indexing formats prefix + key as an address joined by spaces, through the page
            /// passed in.
            /// </summary>
            public class FieldGroupsType : ScriptValues
            {
                Address addressFormatter;
                internal FieldGroupsType(BCData dataSetRow, string dataItem, Address page)
                    : base(dataSetRow, dataItem, null)
                {
                    this.addressFormatter = page;
                }
                public override object this[string key]
                {
                    get
                    {
                        return this.addressFormatter.FormatAddress2(this.prefix + key, " ", 1033, 1033);
                    }
                }
            }

            /// <summary>
            /// Lookup view under the item's Lookup$ prefix; only keys ending in $LOOKUPTABLEDESC
            /// are wrapped for the view language, other values come back unchanged.
            /// </summary>
            public class FieldLookupsType : ScriptValues
            {
                internal FieldLookupsType(BCData dataSetRow, string dataItem) : base(dataSetRow, dataItem + "Lookup$", null)
                {
                }
                public override object this[string key]
                {
                    get
                    {
                        var res = base[key];
                        if (res is string && key.EndsWith("$LOOKUPTABLEDESC"))
                        {
                            int languageId;
                            if (!this.dataRow.Columns.TryGetValue(FieldViewLanguageId, out object value))
                                languageId = this.currReport.GlobalLanguage;
                            else
                                languageId = Convert.ToInt32(value);
                            return WordWrap.WrapText(res as string, languageId);
                        }
                        return res;

                    }
                }
            }
            /// <summary>
            /// One option field: ToString returns its OptionString column, and Item returns the
            /// entry whose caption id is string.
            /// </summary>
            public class FieldOptionType : FieldOptionTypeInternal
            {
                internal FieldOptionType(ScriptValues page, string FieldName) : base(page, FieldName)
                {

                }
                public object Item
                {
                    get
                    {
                        return this["string"];
                    }
                }

                public override string ToString()
                {
                    return (string)this.GetScriptValue("OptionString");
                }
            }
            /// <summary>
            /// Maps an option key to its stored value. The OptionCaption and OptionString columns
            /// are comma lists matched by position, and the key is compared with
            /// Utils.CreateValidId of each caption, while the key blank matches an empty caption.
            /// Example: captions ",Open" with key blank match position 0, so the first OptionString
            /// entry is returned. A key without a match, or absent columns, throws.
            /// </summary>
            public class FieldOptionTypeInternal : ScriptValues
            {
                internal FieldOptionTypeInternal(ScriptValues page, string FieldName) : base(page, FieldName)
                {

                }
                public override object this[string key]
                {
                    get
                    {
                        var str = (string)this.dataRow.ReadColumn(this.prefix + "$OptionCaption", this.currReport, out bool found1);
                        var optionStr = (string)this.dataRow.ReadColumn(this.prefix + "$OptionString", this.currReport, out bool found2);
                        if (found1 && found2)
                        {
                            var optionCaptionList = str.Split(',');
                            if (key == "blank")
                                key = "";
                            for (int iI = 0; iI < optionCaptionList.Length; iI++)
                            {
                                if (key == "" ? optionCaptionList[iI] == "" : (Utils.CreateValidId(optionCaptionList[iI]) == key))
                                {
                                    var optionStrList = optionStr.Split(',');
                                    if (iI < optionStrList.Length)
                                        return optionStrList[iI];
                                }
                            }
                        }
                        throw new Exception($"Option {key} not part of {str}.");
                    }
                }
            }

            /// <summary>
            /// Indexing cuts the prefix back to the part before $Option$ and appends the key:
            /// prefix Customer$Option$ with key Status gives field name Customer$Status.
            /// </summary>
            public class FieldOptionsType : ScriptValues
            {
                internal FieldOptionsType(BCData dataSetRow, string parent) : base(dataSetRow, parent + "Option$", null)
                {
                }
                public override object this[string key]
                {
                    get
                    {
                        return new FieldOptionType(this, this.prefix.Substring(0, this.prefix.IndexOf("$Option$") + 1) + key);
                    }
                }
            }
        }

        /// <summary>
        /// Result of Xml2Json and base of PdfJson: the parsed invoice, or the parse error text when
        /// loading failed.
        /// </summary>
        public class InvoiceJson
        {
            private InvoiceDescriptor invoiceValue;
            public InvoiceDescriptor Invoice
            {
                get
                {
                    return invoiceValue;
                }
                set
                {
                    this.invoiceValue = value;
                }
            }

            private string errorValue;
            public string Error
            {
                get
                {
                    return errorValue;
                }
                set { errorValue = value; }
            }
        }

        /// <summary>
        /// Pdf2Json result: document metadata, every file attachment as Base64 by file name, and
        /// the invoice when a known invoice attachment was found.
        /// </summary>
        public class PdfJson : InvoiceJson
        {
            /// <summary>
            /// Also names the document types ZugFeRDXml checks; it accepts only ZugFeRD and Xml.
            /// </summary>
            public enum JsonDocumentTypeEnum
            {
                Pdf,
                ZugFeRD,
                Xml
            }

            private JsonDocumentTypeEnum documentTypeValue;

            public JsonDocumentTypeEnum DocumentType
            {
                get
                {
                    return documentTypeValue;
                }
                set
                {
                    this.documentTypeValue = value;
                }
            }

            private Dictionary<string, string> attachmentValues = new Dictionary<string, string>();

            public Dictionary<string, string> Attachements
            {
                get
                {
                    return attachmentValues;
                }
                set
                {
                    this.attachmentValues = value;
                }
            }
            private string subjectValue;

            public string Subject
            {
                get
                {
                    return subjectValue;
                }
                set
                {
                    this.subjectValue = value;
                }
            }

            private string producerValue;

            public string Producer
            {
                get
                {
                    return producerValue;
                }
                set
                {
                    this.producerValue = value;
                }
            }
            private string authorValue;

            public string Author
            {
                get
                {
                    return authorValue;
                }
                set
                {
                    this.authorValue = value;
                }
            }
            private string titleValue;

            public string Title
            {
                get
                {
                    return titleValue;
                }
                set
                {
                    this.titleValue = value;
                }
            }
            /// <summary>
            /// Creation date in UTC when the PDF has one.
            /// </summary>
            private DateTime? creationDateValue;

            public DateTime? CreationDate
            {
                get
                {
                    return creationDateValue;
                }
                set
                {
                    this.creationDateValue = value;
                }
            }
        }

        /// <summary>
        /// What RunMore returns: the final output stream length and a page count.
        /// </summary>
        public class ReportResult
        {
            private long length;
            private int noOfPages;
            public long Length
            {
                get
                {
                    return length;
                }
                set
                {
                    this.length = value;
                }
            }
            public int NoOfPages
            {
                get { return noOfPages; }
                set { this.noOfPages = value; }
            }
        }

        /// <summary>
        /// A record view whose records come from a JSON array in the RecordID column, stepped
        /// through by Next.
        /// </summary>
        public class RecordType : FieldValuesType
        {
            internal RecordType(BCData dataSetRow, string parent, Address page, FieldValueGetter valueGetter)
                : base(dataSetRow, parent, page, valueGetter, null)
            {

            }

            /// <summary>
            /// Parsed RecordID array; null before the first Next and after RecordID changed.
            /// </summary>
            dynamic currentValue;
            /// <summary>
            /// RecordID text the array was parsed from; a different value on a later call restarts
            /// iteration.
            /// </summary>
            string currentFilter;

            /// <summary>
            /// Position of the next array element; -1 means not started.
            /// </summary>
            int recordIndex = -1;
            /// <summary>
            /// Ignores its parameters and reports the ReportFound column; a missing value converts
            /// to false.
            /// </summary>
            public bool Get(params object[] parameters)
            {
                return Convert.ToBoolean(this["ReportFound"]);
            }
            /// <summary>
            /// Each call copies the properties of the next array element into the current row's
            /// columns under their plain names and returns true; past the end it returns false. A
            /// RecordID array of two objects gives true, true, false. A changed RecordID resets the
            /// position and parses the new array.
            /// </summary>
            public bool Next()
            {
                if (currentFilter != null && (string)this["RecordID"] != currentFilter)
                {
                    currentValue = null;
                    recordIndex = -1;
                }
                if (currentValue == null && recordIndex == -1)
                {
                    currentFilter = (string)this["RecordID"];
                    if (currentFilter != null)
                    {
                        currentValue = JsonConvert.DeserializeObject(currentFilter);
                        recordIndex = 0;
                    }

                }
                if (recordIndex >= 0)
                {
                    if (recordIndex < currentValue.Count)
                    {
                        foreach (var item in ((JObject)currentValue[recordIndex]))
                        {
                            this.dataRow.Columns[item.Key] = item.Value.ToObject<object>();
                        }
                        recordIndex++;
                        return true;
                    }
                }
                return false;
            }

            public bool First()
            {
                return Get();
            }

            public void SetFilter(string ExternalFieldName, string Filter)
            {
            }

            public void Reset()
            {
                Get();
            }

            public void SetRange(string ExternalFieldName, object from, object to)
            {

            }

            public void SetRange(string ExternalFieldName, object value)
            {

            }

            /// <summary>
            /// With a parsed array, true once Next has consumed the last element; before parsing,
            /// true only when RecordID is missing.
            /// </summary>
            public override bool IsLastRecord()
            {
                return currentValue != null ? recordIndex >= currentValue.Count : this["RecordID"] == null;
            }
        }

        internal sealed partial class LookupCollection : Report.GroupDataProvider
        {
            /// <summary>
            /// Callers in this document pass the language id here.
            /// </summary>
            private int sessionId;
            private BCData bcData;
            private Stream outputStream;
            private string licenseList;
            private string serverSerialNumber;
            private int maxUsers;
            private HashSet<string> ignoredNames = new HashSet<string>
            {
                "NAV$Page",
                "NAV$NoPages",
                "NAV$PageNo",
                "NAV$OnLastPage",
                "NAV$OnFirstPage",
                "NAV$TotalsCausedBy",
                "NAV$TotalsCausedByPage"
            };
            private HashSet<string> protectedNames = new HashSet<string>
            {
                "NAV$CurrReport$ExcelSheetId",
                "NAV$CurrReport$ExcelSheetName"
            };
            internal LookupCollection(int sessionId, BCData bcData, Stream outputStream, string licenseList, string serverSerialNumber, int maxUsers)
            {
                this.outputStream = outputStream;
                this.sessionId = sessionId;
                this.bcData = bcData;
                this.licenseList = licenseList;
                this.serverSerialNumber = serverSerialNumber;
                this.maxUsers = maxUsers;
            }

            internal sealed class SessionTag
            {
                public string Tag;
            }
        }

        /// <summary>
        /// Maps the request kind to the exporter's output format; every kind not listed, including
        /// Default and Print, becomes PDF.
        /// </summary>
        private static Report.OutputFormat GetOutputFormat(ReportKind PrinterName)
        {
            switch (PrinterName)
            {
                case ReportKind.SaveAsExcel:
                    return Report.OutputFormat.Excel;
                case ReportKind.SaveAsHtml:
                    return Report.OutputFormat.Html;
                case ReportKind.SaveAsWord:
                    return Report.OutputFormat.Word;
                case ReportKind.SaveAsExcelDataset:
                    return Report.OutputFormat.ExcelDataset;
                case ReportKind.PrintOnServer:
                    return Report.OutputFormat.PrintOnServer;
                default:
                    return Report.OutputFormat.PDF;
            }
        }

        /// <summary>
        /// Outside native layout, numbers follow the request's DecimalFormat separators.
        /// </summary>
        internal override string FormatDecimal(decimal arg)
        {
            if (!Printer.useNativeLayout)
                return reportData.CurrReport.FormatNumber(arg);
            else
                return base.FormatDecimal(arg);
        }
        internal override string FormatDecimalWithFormat(decimal arg, string formatString)
        {
            if (!Printer.useNativeLayout)
                return reportData.CurrReport.FormatNumberWith(arg, formatString);
            else
                return base.FormatDecimalWithFormat(arg, formatString);
        }

        /// <summary>
        /// Extracts sort fields from a data item's LinkKey text: the content of the Field element
        /// with that number, cut before an XmlPart or XmlParts element, with whitespace before it
        /// stepped over, or else at the last closing Field tag. The second value is false when
        /// LinkKey contains &lt;FieldGroup&gt;true&lt;/FieldGroup&gt;; SortDataSet uses it as the
        /// ascending flag, so that marker sorts descending. No such Field element gives (null,
        /// true).
        /// </summary>
        internal static ValueTuple<FieldList, bool> ParseFieldList(Report.DataItem dataItem)
        {
            var fieldNo = dataItem.LinkKey.IndexOf("<Field No=\"2000000026\">", 0, StringComparison.OrdinalIgnoreCase);
            if (fieldNo >= 0)
            {
                fieldNo += "<Field No=\"2000000026\">".Length;
                var startOfXmlPart = dataItem.LinkKey.IndexOf("<XmlPart>", fieldNo, dataItem.LinkKey.Length - fieldNo, StringComparison.OrdinalIgnoreCase);
                if (startOfXmlPart == -1)
                    startOfXmlPart = dataItem.LinkKey.IndexOf("<XmlParts>", fieldNo, dataItem.LinkKey.Length - fieldNo, StringComparison.OrdinalIgnoreCase);
                if (startOfXmlPart != -1)
                {
                    //skip unnecessary line breaks or empty space in the beginning
                    for (; (dataItem.LinkKey[startOfXmlPart - 1] == ' ' || dataItem.LinkKey[startOfXmlPart - 1] == '\r' || dataItem.LinkKey[startOfXmlPart - 1] == '\n'); startOfXmlPart--) { }
                }
                var expression = new FieldList(dataItem.LinkKey.Substring(fieldNo, (startOfXmlPart == -1 ? dataItem.LinkKey.LastIndexOf("</Field>") : startOfXmlPart - 1) - fieldNo), true, '\0');
                var first = !(dataItem.LinkKey.Contains("<FieldGroup>true</FieldGroup>"));
                return new ValueTuple<FieldList, bool>(expression, first);
            }
            return new ValueTuple<FieldList, bool>(null, true);
        }

        /// <summary>
        /// Closes a data item section: lowers indentLevel, refusing to go below zero, lets the base
        /// class end the item and apply a pending page break, releases FormatRegion when this item
        /// owns it, and clears the item's first and last PDF images so they do not carry into its
        /// next record.
        /// </summary>
        private void EndDataItem(string dataItemId)
        {
            if (this.indentLevel == 0)
                throw new Exception("Recursion detected");
            TraceLine(new string(' ', --this.indentLevel) + "Post Section: " + dataItemId);
            base.EndDataItem(dataItemId);
            ApplyPendingNewPage(dataItemId);

            if (this.formatOwnerId == dataItemId)
            {
                this.formatOwnerId = null;
                FormatRegion = null;
            }
            var x = DataItems[dataItemId].Pdf;
            x.lastImage = null;
            x.firstImage = null;
        }

        private static void TraceLine(string message)
        {
        }

        /// <summary>
        /// Opens a section. When ProcessDataItem returns false, or a Break ReportException is
        /// raised, TrackSkipCount arranges for the item's leftover rows to be passed over; other
        /// ReportExceptions propagate. indentLevel is raised in every case, so each BeginDataItem
        /// still needs its EndDataItem.
        /// </summary>
        private void BeginDataItem(string dataItemId)
        {
            TraceLine(new string(' ', this.indentLevel++) + "Pre Section: " + dataItemId);
            try
            {
                if (!ProcessDataItem(dataItemId))
                    this.reportData.TrackSkipCount(DataItems[dataItemId]);
            }
            catch (ReportException ex)
            {
                if (ex.Failure == LoopAction.Break)
                    this.reportData.TrackSkipCount(DataItems[dataItemId]);
                else
                    throw ex;
            }
        }
        /// <summary>
        /// Opens and closes each item down dataItemId's FirstChild chain until nextDataItemId is
        /// reached, so child sections without rows still run their pre and post sections.
        /// </summary>
        private void ProcessChildren(string dataItemId, string nextDataItemId, DataItem parent)
        {
            for (DataItem child = DataItems[dataItemId].FirstChild; child != null && child.DataItemId != nextDataItemId; child = child.FirstChild)
            {
                this.BeginDataItem(child.DataItemId);
                this.EndDataItem(child.DataItemId);
            }
        }
        /// <summary>
        /// Called when the next row belongs to another data item. If next is the parent, the
        /// current item and its remaining child chain close. If next is neither parent nor child,
        /// the current item closes and then each ancestor closes until reaching the next item or
        /// the level of its parent. Unless next is the parent, its section then opens. For the last
        /// row, with no next item, the item, its children and every ancestor close.
        /// </summary>
        private void ProcessRow(BCData.Row row)
        {
            DataItem parent = GetDataItem(row.DataItemId).Parent;
            if (row.nextDataItemId != null)
            {
                if (parent?.DataItemId == row.nextDataItemId)
                {
                    this.EndDataItem(row.DataItemId);
                    this.ProcessChildren(row.DataItemId, row.nextDataItemId, parent);
                }
                else if (row.DataItemId != GetDataItem(row.nextDataItemId).Parent?.DataItemId)
                {
                    this.EndDataItem(row.DataItemId);
                    this.ProcessChildren(row.DataItemId, row.nextDataItemId, parent);
                    for (; parent != null && parent.DataItemId != row.nextDataItemId && GetDataItem(row.nextDataItemId).Parent != parent; parent = parent.Parent)
                    {
                        this.EndDataItem(parent.DataItemId);
                        this.ProcessChildren(parent.DataItemId, row.nextDataItemId, parent);
                    }
                }
                if (parent == null || parent.DataItemId != row.nextDataItemId)
                {
                    this.BeginDataItem(row.nextDataItemId);
                    // A row without parent that belongs to a new root item is recorded in
                    // pendingRootId.
                    if (parent == null && row.DataItemId != this.pendingRootId)
                    {
                        this.pendingRootId = row.DataItemId;
                        return;
                    }
                }
            }
            else
            {
                this.EndDataItem(row.DataItemId);
                this.ProcessChildren(row.DataItemId, null, parent);
                for (; parent != null; parent = parent.Parent)
                {
                    this.EndDataItem(parent.DataItemId);
                    this.ProcessChildren(parent.DataItemId, null, parent.Parent);
                }
            }
        }
        /// <summary>
        /// Opens and closes every context label of dataItem in turn, for children that have no rows
        /// of their own at this point.
        /// </summary>
        private void ProcessSubItems(DataItem dataItem)
        {
            foreach (var son in dataItem.ContextLabels)
            {
                this.BeginDataItem(son);
                this.EndDataItem(son);
            }
        }
        /// <summary>
        /// Processes one record: applies its page break, starts the item, claims FormatRegion from
        /// the item's FieldView column when no other item owns it, moves the previous front-page
        /// PDF to lastImage, and prints. A FrontPage column is removed once read so it is not used
        /// again. Skip ends the group, Break schedules skipping, Quit propagates. Afterwards sub
        /// items run when the next row repeats this item or is not one of its context labels.
        /// </summary>
        private void BeginRow(BCData.Row row)
        {
            TraceLine(new string(' ', this.indentLevel) + "Process: " + row.DataItemId);
            if (row.NewPageWithoutTransportTotals)
                NewPageWithoutTransportTotals();
            else if (row.NewPage)
                NewPage();
            StartDataItem(row.DataItemId);
            try
            {
                if (this.formatOwnerId == null || this.formatOwnerId == row.DataItemId)
                {
                    if (row.Columns.TryGetValue(row.DataItemId + "$FieldView", out var val) && val is string)
                    {
                        this.formatOwnerId = row.DataItemId;
                        FormatRegion = val as string;
                    }
                }
                DataItems[row.DataItemId].Pdf.lastImage = DataItems[row.DataItemId].Pdf.firstImage;
                DataItems[row.DataItemId].Pdf.firstImage = null;
                if (row.Columns.TryGetValue(row.DataItemId + "$FrontPage", out var val2))
                {
                    if (!String.IsNullOrEmpty(val2 as string))
                    {
                        var bytes = Convert.FromBase64String(val2 as string);
                        DataItems[row.DataItemId].Pdf.firstImage = new ImageBytes(FileSignatures.ContentKind.Pdf, bytes);
                    }
                    row.Columns.Remove(row.DataItemId + "$FrontPage");
                }
                PrintDataItem(row.DataItemId);
            }
            catch (ReportException k)
            {
                switch (k.Failure)
                {
                    case LoopAction.Skip:
                        FinishDataItemGroup(row.DataItemId);
                        break;
                    case LoopAction.Quit:
                        throw k;
                    case LoopAction.Break:
                        this.reportData.TrackSkipCount(DataItems[row.DataItemId]);
                        break;
                }
            }
            DataItem
                dataItem = GetDataItem(row.DataItemId);
            if (row.nextDataItemId != row.DataItemId)
            {
                if (!dataItem.ContextLabels.Contains(row.nextDataItemId))
                {
                    ProcessSubItems(dataItem);
                    return;
                }
            }
            else
                ProcessSubItems(dataItem);
        }
        /// <summary>
        /// Changes ShowOutput only when the column exists, so a missing column keeps the earlier
        /// decision.
        /// </summary>
        private void SetShowOutput(string columnName)
        {
            var o = this.reportData.ReadValue(columnName, out bool found, Language, Labels);
            if (found)
                ShowOutput = Convert.ToBoolean(o);
        }
        /// <summary>
        /// Decides whether a section prints. For item Line, section Footer and TotalsCausedBy 3,
        /// Line$Footer$Option is read first and, if that leaves output on, Line$Footer#3$Totals.
        /// </summary>
        private void WriteTotal(string dataItemId, string sectionId)
        {
            this.SetShowOutput(dataItemId + "$" + sectionId + "$Option");
            var totalsCausedBy = GetDataItem(dataItemId).TotalsCausedBy;
            if (ShowOutput && (totalsCausedBy != 0))
                this.SetShowOutput($"{dataItemId}${sectionId}#{totalsCausedBy}$Totals");
        }
        /// <summary>
        /// Same as WriteTotal with Total columns: Line$Footer$Total, then Line$Footer#3$Total.
        /// </summary>
        private void WriteTotalFooter(string dataItemId, string sectionId)
        {
            this.SetShowOutput(dataItemId + "$" + sectionId + "$Total");
            var totalsCausedBy = GetDataItem(dataItemId).TotalsCausedBy;
            if (ShowOutput && (totalsCausedBy != 0))
                this.SetShowOutput($"{dataItemId}${sectionId}#{totalsCausedBy}$Total");
        }
        /// <summary>
        /// At Start, adds each key field's current value to the item's totals; at Restore, writes
        /// each restored total back into settingsRow and copies it into the duplicate columns
        /// listed for that key field. Only key fields without '$' have duplicates looked up, and
        /// other values of extra do nothing.
        /// </summary>
        private void ApplyTotals(string dataItem, string extra, int groupTotalFieldNo)
        {
            DataItem item = GetDataItem(dataItem);
            if (item.KeyFields != null)
            {
                for (int iR = 0; iR < item.KeyFields.Length; iR++)
                {
                    if (extra == "Start")
                    {
                        AddTotal(dataItem, iR, reportData.GetDecimalValue(item.KeyFields[iR]));
                    }
                    else if (extra == "Restore")
                    {
                        reportData.SetDecimal(item.KeyFields[iR], RestoreTotal(dataItem, iR, groupTotalFieldNo));
                        List<string> dupl;
                        if (!item.KeyFields[iR].Contains('$') && DuplicateSourceColumns.TryGetValue(item.KeyFields[iR], out dupl))
                        {
                            var value = reportData.GetDecimalValue(item.KeyFields[iR]);
                            foreach (string s in dupl)
                            {
                                reportData.SetDecimal(s, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a header for each line present as group$line; the caption is group#line or else the
        /// line name, with prefix_ in front. Group Totals, line Net, no caption and prefix Sum give
        /// Sum_Net.
        /// </summary>
        private void CollectCaptions(List<KeyValuePair<string, string>> captions, string groupName, string prefix, List<string> lineNames)
        {
            foreach (var lineName in lineNames)
            {
                reportData.settingsRow.ReadColumn(groupName + "$" + lineName, reportData.CurrReport, out bool found);
                if (found)
                {
                    var caption = (string)reportData.settingsRow.ReadColumn(groupName + "#" + lineName, reportData.CurrReport, out found);
                    if (!found)
                        caption = lineName;
                    if (prefix != null)
                        caption = prefix + "_" + caption;
                    captions.Add(new KeyValuePair<string, string>(lineName, caption));
                }
            }
        }

        /// <summary>
        /// Takes each present group$line value; when group$line$ExtraTableMulitple is ND the raw
        /// column is used, otherwise ReadColumn converts dates, times and images.
        /// </summary>
        private void CollectValues(List<object> values, string groupName, List<string> lineNames)
        {
            foreach (var lineName in lineNames)
            {
                if (reportData.settingsRow.Columns.TryGetValue(groupName + "$" + lineName + "$ExtraTableMulitple", out var value1) && value1 as string == "ND")
                {
                    if (reportData.settingsRow.Columns.TryGetValue(groupName + "$" + lineName, out var value))
                        values.Add(value);
                }
                else
                {
                    var val = reportData.settingsRow.ReadColumn(groupName + "$" + lineName, reportData.CurrReport, out bool found);
                    if (found)
                        values.Add(val);
                }
            }
        }

        /// <summary>
        /// The name#Caption column, or null when absent.
        /// </summary>
        private string LookupCaption(string name)
        {
            var val = (string)reportData.settingsRow.ReadColumn(name + "#Caption", reportData.CurrReport, out bool found);
            if (!found)
                return null;
            return val;
        }

        /// <summary>
        /// Adds a group's values, and its captions when first is set, then recurses into script
        /// objects whose Description names this group.
        /// </summary>
        private void WriteFieldGroup(SpreadsheetExporter exporter, List<object> values, List<KeyValuePair<string, string>> captions, string groupName, bool first)
        {
            exporter.FieldNames.TryGetValue(groupName, out var lines);
            if (first)
                CollectCaptions(captions, groupName, LookupCaption(groupName) ?? groupName, lines);
            CollectValues(values, groupName, lines);
            foreach (var child in scriptObjects.FindAll(x => x.Description == groupName))
            {
                WriteFieldGroup(exporter, values, captions, child.Name, first);
            }
        }
        /// <summary>
        /// Writes the rows as spreadsheet sheets instead of rendering pages. Script objects are
        /// first grouped under the data item or parent object named in their Description. Each row
        /// then writes to the sheet of its data item, created on that item's first row, which also
        /// writes the header row. Top-level script objects with field names get one sheet each
        /// after all rows.
        /// </summary>
        private void WriteDocument(Stream stream, License aeo, string version)
        {
            var exporter = new SpreadsheetExporter(stream, null);
            exporter.Initialize(Caption, UserId, PrinterSettings.OutputType, PrinterSettings.reportLayout, reportData.GetLanguage(), DataItems, aeo, version);
            exporter.AddJsonDocuments(reportData.documentParts);
            var descriptorsByOwner = new Dictionary<string, List<Descriptor>>();
            foreach (var descriptor in scriptObjects)
            {
                if (descriptor.Description != null)
                {
                    if (DataItems.TryGetValue(descriptor.Description, out var dataItem))
                    {
                        if (!descriptorsByOwner.TryGetValue(dataItem.DataItemId, out var lines))
                        {
                            lines = new List<Descriptor>();
                            descriptorsByOwner.Add(dataItem.DataItemId, lines);
                        }
                        lines.Add(descriptor);
                    }
                    else
                    {
                        var parent = scriptObjects.FirstOrDefault(x => x.Name == descriptor.Description);
                        if (parent != null)
                        {
                            if (!descriptorsByOwner.TryGetValue(parent.Name, out var extra))
                            {
                                extra = new List<Descriptor>();
                                descriptorsByOwner.Add(parent.Name, extra);
                            }
                            extra.Add(descriptor);
                        }
                    }
                }
            }
            // Sheet per data item; the first row of an item creates it and marks the header to be
            // written.
            var dictionary = new Dictionary<string, SheetExporter>();
            foreach (var row in reportData.EnumerateRows())
            {
                var data = new List<object>();
                var titles = new List<KeyValuePair<string, string>>();
                bool first = false;
                if (!dictionary.TryGetValue(row.DataItemId, out var sheet))
                {
                    sheet = exporter.CreateSheetWriter(row.DataItemId, LookupCaption(row.DataItemId));
                    dictionary.Add(row.DataItemId, sheet);
                    first = true;
                }
                if (exporter.FieldNames == null)
                    throw new Exception("Extra added before lineFilter");

                if (exporter.FieldNames.TryGetValue(row.DataItemId, out var lines))
                {
                    if (first)
                        CollectCaptions(titles, row.DataItemId, null, lines);
                    CollectValues(data, row.DataItemId, lines);
                }
                if (DataItems.TryGetValue(row.DataItemId, out var dataItem))
                {
                    if (descriptorsByOwner.TryGetValue(row.DataItemId, out var children))
                    {
                        foreach (var child in children)
                        {
                            WriteFieldGroup(exporter, data, titles, child.Name, first);
                        }
                    }
                    // Extra fields listed in Labels2 get titles of the form Mitte_<field>.
                    foreach (var field in dataItem.Labels2)
                    {
                        var column = reportData.settingsRow.ReadColumn(field, reportData.CurrReport, out bool found);
                        if (found)
                        {
                            if (first)
                                titles.Add(new KeyValuePair<string, string>(field, "Mitte_" + field));
                            data.Add(column);
                        }
                    }
                }
                if (data.Count() != 0)
                {
                    if (first)
                    {
                        foreach (var kv in titles)
                            sheet.MapField(kv.Key, kv.Value);
                        sheet.NextRow();
                    }
                    {
                        // A description text from #ZDescription, extended by #ZDescription_ENU
                        // when both exist, is written with every cell of the row.
                        var p = reportData.settingsRow.ReadColumn(row.DataItemId + "#ZDescription", reportData.CurrReport, out bool found) as string;
                        if (p != null)
                        {
                            var dp = reportData.settingsRow.ReadColumn(row.DataItemId + "#ZDescription_ENU", reportData.CurrReport, out found) as string;
                            if (dp != null)
                                p += " " + dp;
                        }
                        foreach (var data1 in data)
                            sheet.WriteCell(data1, p);
                        sheet.NextRow();
                    }
                }
            }
            // Top-level script objects: one header row and one value row per sheet, including
            // their child groups.
            foreach (var descriptor in scriptObjects)
            {
                if (descriptor.Description == null && exporter.FieldNames.TryGetValue(descriptor.Name, out var lines))
                {
                    var titles = new List<KeyValuePair<string, string>>();
                    var data = new List<object>();
                    var sheet = exporter.CreateSheetWriter(descriptor.Name, LookupCaption(descriptor.Name));
                    foreach (var lineName in lines)
                    {
                        var val = reportData.settingsRow.ReadColumn(descriptor.Name + "$" + lineName, reportData.CurrReport, out bool found);
                        if (found)
                        {
                            var caption = (string)reportData.settingsRow.ReadColumn(descriptor.Name + "#" + lineName, reportData.CurrReport, out found);
                            if (!found)
                                caption = lineName;
                            titles.Add(new KeyValuePair<string, string>(lineName, caption));
                            data.Add(val);
                        }

                    }
                    if (descriptorsByOwner.TryGetValue(descriptor.Name, out var children))
                    {
                        foreach (var child in children)
                        {
                            exporter.FieldNames.TryGetValue(child.Name, out var childLines);
                            CollectCaptions(titles, child.Name, LookupCaption(child.Name) ?? child.Name, childLines);
                            CollectValues(data, child.Name, childLines);
                        }
                    }
                    if (data.Count != 0)
                    {
                        foreach (var kv in titles)
                            sheet.MapField(kv.Key, kv.Value);
                        sheet.NextRow();
                        foreach (var data1 in data)
                            sheet.WriteCell(data1, null);
                        sheet.NextRow();
                    }
                }
            }
            exporter.Finish(0);
        }

        /// <summary>
        /// Renders pages. It first marks as processed every script object without Description and
        /// every object whose Description chain ends at one, so their ReportRow values are copied;
        /// the climb stops when an object points back to the one it started from. Then the first
        /// row's item opens and each row is processed, started unless a skip is pending, with
        /// ProcessRow handling item changes. Pre and Post run even for an empty DataSet.
        /// </summary>
        internal void Render()
        {
            startedAt = DateTime.Now;
            foreach (var descriptor in scriptObjects)
            {
                var master = string.IsNullOrEmpty(descriptor.Description);
                var parent = descriptor.Description == null ? null : scriptObjects.FirstOrDefault(x => x.Name == descriptor.Description);
                while (parent != null && parent != descriptor)
                {
                    master = parent.Description == null;
                    parent = parent.Description == null ? null : scriptObjects.FirstOrDefault(x => x.Name == parent.Description);
                }
                if (master)
                {
                    this.reportData.processedIds.Add(descriptor.Name);
                }
            }
            this.reportData.CopyReportRowValues();

            Pre();
            if (!this.reportData.IsDataSetEmpty())
            {
                // DataSet had rows but none survived Initialize, for instance because none matched
                // a layout data item.
                if (this.reportData.rows.Count() == 0)
                    throw new Exception("No data found");
                // Formatting flags are copied before the rows are processed so ResolveValue sees
                // them.
                this.reportData.alwaysFormat = Printer.AlwaysFormat;
                this.reportData.mixedFormatting = Printer.MixedFormatting;
                this.BeginDataItem(this.reportData.GetFirstItemId());
                this.pendingRootId = this.reportData.GetFirstItemId();
                foreach (var row in this.reportData.EnumerateRows())
                {
                    // Wall-clock guard: processing longer than five minutes after startedAt
                    // throws.
                    if (DateTime.Now - startedAt > TimeSpan.FromMinutes(5))
                        throw new Exception("Current report processing timed out, maybe out of memory");
                    if (this.reportData.skipCount == 0)
                        this.BeginRow(row);
                    else
                        this.reportData.skipCount--;
                    if (row.nextDataItemId != row.DataItemId)
                        this.ProcessRow(row);
                }
            }
            Post();
        }

        public static void KeepAlive()
        {

        }
        public static void Warmup()
        {
        }

        /// <summary>
        /// Returns only the output length from RunMore.
        /// </summary>
        public static long Run(string jsonDataset,
                Stream outStream, string licenseList, string tempPath,
                string endpoint, string instance, string settings, string requestId, string failover,
                out Newtonsoft.Json.Linq.JObject requestContent, string serverSerialNumber = null, int serverMaxNoOfUsers = 0)
        {
            return RunMore(jsonDataset, outStream, licenseList, tempPath,
                endpoint, instance, settings, requestId, failover,
                out requestContent, serverSerialNumber, serverMaxNoOfUsers).Length;
        }

        /// <summary>
        /// Handles one request end to end and logs a start entry plus a final or error entry.
        /// Utility actions write their result, usually a JSON object, straight to outStream and
        /// return; all other kinds build a BcReport. A ReportException with Quit returns length 0,
        /// any other ReportException ends with the stream length so far, and any other exception is
        /// logged and rethrown.
        /// </summary>
        public static ReportResult RunMore(string jsonDataset,
                    Stream outStream, string licenseList, string tempPath,
                    string endpoint, string instance, string settings, string requestId, string failover,
                    out Newtonsoft.Json.Linq.JObject requestContent, string serverSerialNumber = null, int serverMaxNoOfUsers = 0)
        {
            var time = DateTime.Now;

            var content = new JObject();
            requestContent = content;
            int noOfPages = 0;
            try
            {
                RenderEnvironment.Instance.TempPath = tempPath;
                var ts = BCData.ParseDataSet(jsonDataset);
                if (settings != null)
                {
                    // Settings are matched after removing ", " and lowercasing, so JOB:FILE_AS_PDF
                    // matches too; when both options occur, FILE_PDF wins because it is set last.
                    if (settings.Replace(", ", string.Empty).ToLower().Contains("job:file_as_zip"))
                    {
                        ts.renderMode = "FILE_ZIP";
                    }
                    if (settings.Replace(", ", string.Empty).ToLower().Contains("job:file_as_pdf"))
                    {
                        ts.renderMode = "FILE_PDF";
                    }
                }

                content["requestId"] = requestId;
                content["endpoint"] = endpoint;
                content["instance"] = instance;
                content["failover"] = failover;
                content["machine"] = AppInfo.GetAssemblyToken().ToString();
                if (ts.CurrReport.License != null)
                {
                    content["bcTenantId"] = ts.CurrReport.License.BcTenantId;
                    content["aadTenantId"] = ts.CurrReport.License.AadTenantId;
                    content["aadTenantDomain"] = ts.CurrReport.License.AadTenantDomain;
                    content["skus"] = JArray.Parse(JsonConvert.SerializeObject(ts.CurrReport.License.Skus));
                }
                content["env"] = ts.GetEnvironmentName();
                content["isProd"] = ts.IsProductionEnv() ? 1 : 0;
                content["company"] = ts.GetCompanyName();
                content["userId"] = ts.CurrReport.UserId;
                content["no"] = ts.CurrReport.No;
                content["name"] = ts.CurrReport.Name;
                content["jsonDatasetLength"] = jsonDataset.Length;
                // Logged in place of the data: the first ten hex characters of the SHA-256 of the
                // request.
                content["jsonDatasetHash"] = ComputeShortHash(ref jsonDataset);
                content["settings"] = settings;
                content["reportAction"] = ts.CurrReport.ReportAction;
                if (!string.IsNullOrEmpty(ts.CurrReport.AppVersion))
                    content["appVersion"] = ts.CurrReport.AppVersion;
                if (!string.IsNullOrEmpty(ts.CurrReport.BCVersion))
                    content["bcVersion"] = ts.CurrReport.BCVersion;

                LogRequest(content);

                // EncodePdf and PrintPdfOnServer work on the already rendered PDF in ts.Pdf.
                if (ts.CurrReport.reportKind == ReportKind.EncodePdf || ts.CurrReport.reportKind == ReportKind.PrintPdfOnServer)
                {
                    if (string.IsNullOrEmpty(ts.Pdf))
                        throw new Exception("EncodePdf/PrintPdfOnServer failed (empty PDF)");

                    var r = new LookupCollection(ts.GetLanguage(), ts, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                    var bytes = Convert.FromBase64String(ts.Pdf);
                    // A null license marks the request as unlicensed, which also sends
                    // PrintPdfOnServer down the encoding path.
                    bool unlicensed = r.CreateLicense(false, DateTime.Now, Properties.Resources.Blacklist, out string licenseVersion) == null;

                    using (var stream = new MemoryStream(bytes))
                    {
                        if (ts.CurrReport.reportKind == ReportKind.EncodePdf | unlicensed)
                        {
                            Report.EncodePdf(outStream, stream, ts.CurrReport.PrinterName, JsonConvert.SerializeObject(ts.CurrReport.LocalPrinterSettings), unlicensed);
                        }
                        else
                        {
                            stream.CopyTo(outStream);
                        }

                        // After printing, the output stream is replaced by a JSON success flag; a
                        // printer not found here gives false without printing.
                        if (ts.CurrReport.reportKind == ReportKind.PrintPdfOnServer)
                        {
                            bool success;
                            var settings1 = new PdfPrinterSettings();
                            settings1.Settings.PrinterName = ts.CurrReport.PrinterName;
                            if (settings1.Settings.IsValid)
                            {
                                success = true;
                                var document = new PdfDocumentProcessor();
                                document.LoadDocument(outStream);
                                noOfPages = document.Document.Pages.Count + 1;
                                document.Document.Title = ts.CurrReport.Caption;

                                lock (syncLock)
                                {
                                    // The drawing engine is a global setting; it is switched to
                                    // GDI+ only for the print call and back to Skia, inside the
                                    // lock so concurrent requests do not interleave.
                                    DevExpress.Drawing.Settings.DrawingEngine = DevExpress.Drawing.DrawingEngine.GdiPlus;
                                    document.Print(settings1);
                                    DevExpress.Drawing.Settings.DrawingEngine = DevExpress.Drawing.DrawingEngine.Skia;
                                }
                                document.CloseDocument();
                            }
                            else
                            {
                                success = false;
                            }
                            outStream.SetLength(0);
                            var r1 = JsonConvert.SerializeObject(new ServerPrinterWrapper<bool>(success));
                            var bytes2 = Encoding.UTF8.GetBytes(r1);
                            outStream.Write(bytes2, 0, bytes2.Length);

                        }
                    }

                    var delta = DateTime.Now - time;
                    content = new JObject
                    {
                        ["requestId"] = requestId,
                        ["length"] = outStream.Length,
                        ["isFinal"] = "1",
                        ["time"] = delta.TotalMilliseconds,
                        ["reportAction"] = ts.CurrReport.ReportAction
                    };
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.LicenseCheck)
                {
                    var r = new LookupCollection(ts.GetLanguage(), ts, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                    // License check result: whether a license was found, its version and the
                    // license data.
                    var licenseData = r.CreateLicense(false, DateTime.Now, Properties.Resources.Blacklist, out string version);
                    var r1 = JsonConvert.SerializeObject(new LicenseCheckResult<bool, string, License>((object)licenseData != null, version, licenseData));
                    var bytes = Encoding.UTF8.GetBytes(r1);
                    outStream.Write(bytes, 0, bytes.Length);

                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);
                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };

                }
                else if (ts.CurrReport.reportKind == ReportKind.GetLayout)
                {
                    var r1 = JsonConvert.SerializeObject(new LayoutHolder<string>(ts.GetDefinition()));
                    var bytes = Encoding.UTF8.GetBytes(r1);
                    outStream.Write(bytes, 0, bytes.Length);

                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.IsServerPrinter)
                {
                    var r1 = JsonConvert.SerializeObject(new ServerPrinterWrapper<bool>(PrinterHelper.IsPrinterValid(ts.CurrReport.PrinterName)));
                    var bytes = Encoding.UTF8.GetBytes(r1);
                    outStream.Write(bytes, 0, bytes.Length);

                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.Json2Xml)
                {
                    var r1 = JsonConvert.SerializeObject(new XmlWrapper<string>(ts.CurrReport.ZugFeRDXml()));
                    var bytes = Encoding.UTF8.GetBytes(r1);
                    outStream.Write(bytes, 0, bytes.Length);

                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.Pdf2Json)
                {
                    // Pdf2Json reads CurrReport.Pdf, not ts.Pdf.
                    using (var stream = new MemoryStream(Convert.FromBase64String(ts.CurrReport.Pdf)))
                    using (var document = new PdfDocumentProcessor())
                    {
                        document.LoadDocument(stream, false);
                        var pdfJson = new PdfJson();
                        pdfJson.Author = document.Document.Author;
                        pdfJson.Producer = document.Document.Producer;
                        pdfJson.Subject = document.Document.Subject;
                        pdfJson.Title = document.Document.Title;
                        if (document.Document.CreationDate.HasValue)
                            pdfJson.CreationDate = document.Document.CreationDate.Value.UtcDateTime;
                        foreach (var attachment in document.Document.FileAttachments)
                        {
                            // Attachments named like the standard invoice files, compared without
                            // case, are parsed as invoices; a parse failure is reported in Error.
                            if (string.Compare(attachment.FileName, "ZUGFeRD-invoice.xml", true) == 0 ||
                                string.Compare(attachment.FileName, "xrechnung.xml", true) == 0 ||
                                string.Compare(attachment.FileName, "factur-x.xml", true) == 0)
                            {
                                pdfJson.DocumentType = PdfJson.JsonDocumentTypeEnum.ZugFeRD;
                                using (var stream2 = new MemoryStream(attachment.Data))
                                {
                                    try
                                    {
                                        var invoice = InvoiceDescriptor.Load(stream2);
                                        pdfJson.Invoice = invoice;
                                    }
                                    catch (Exception ex)
                                    {
                                        pdfJson.Error = "Error while parsing file " + attachment.FileName + ": " + ex.Message;
                                    }
                                }
                            }
                            // Every attachment, invoice or not, is returned in Base64; a repeated
                            // file name keeps the last one.
                            pdfJson.Attachements[attachment.FileName] = Convert.ToBase64String(attachment.Data);
                        }

                        // Null members are left out of the JSON.
                        var r1 = JsonConvert.SerializeObject(pdfJson, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                        var bytes = Encoding.UTF8.GetBytes(r1);
                        outStream.Write(bytes, 0, bytes.Length);
                        document.CloseDocument();

                    }
                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.Xml2Json)
                {
                    // Parses CurrReport.Xml as UTF-8; a failure is returned as Error text rather
                    // than thrown.
                    var invoice = new InvoiceJson();
                    try
                    {
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(ts.CurrReport.Xml)))
                        {
                            var invoiceDescriptor = InvoiceDescriptor.Load(stream);
                            invoice.Invoice = invoiceDescriptor;
                        }
                    }
                    catch (Exception ex)
                    {
                        invoice.Error = "Error while parsing XML: " + ex.Message;
                    }
                    var r1 = JsonConvert.SerializeObject(invoice, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    var bytes = Encoding.UTF8.GetBytes(r1);
                    outStream.Write(bytes, 0, bytes.Length);

                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else if (ts.CurrReport.reportKind == ReportKind.AddAttachment2Pdf)
                {
                    using (var inputStream = new MemoryStream(Convert.FromBase64String(ts.CurrReport.Pdf)))
                    using (var temporaryStream = new MemoryStream())
                    {
                        // The PDF is converted to PDF/A-3 before the invoice XML is attached.
                        Report.ConvertToPdfA3(temporaryStream, inputStream, null);
                        using (var document = new PdfDocumentProcessor())
                        {
                            document.LoadDocument(temporaryStream, false);
                            var fc = new LookupCollection(ts.GetLanguage(), ts, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                            var k = fc.CreateLicense(false, DateTime.Now, Properties.Resources.Blacklist, out string version);
                            // An unlicensed request gets a watermark page added.
                            if (k == null)
                            {
                                Report.AddWatermarkPage(document);
                            }
                            {
                                // The invoice XML comes from ZugFeRDXml and is attached with the
                                // request's profile and PDF version.
                                var invoice = ts.CurrReport.ZugFeRDXml();
                                var profile = InvoiceProfiles.ParseProfile(ts.CurrReport.JsonProfile);
                                var version2 = InvoiceProfiles.ToPdfVersion(InvoiceProfiles.ParseVersion(ts.CurrReport.JsonVersion));
                                Report.AttachZugferdData(document, profile, version2, invoice);
                            }

                            noOfPages = document.Document.Pages.Count + 1;

                            using (var outputStream = new MemoryStream())
                            {
                                document.SaveDocument(outputStream, true);
                                var r = JsonConvert.SerializeObject(new PdfWrapper<string>(Convert.ToBase64String(outputStream.ToArray())));
                                var bytes = Encoding.UTF8.GetBytes(r);
                                outStream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                    content = new JObject();
                    content["requestId"] = requestId;
                    content["reportAction"] = ts.CurrReport.ReportAction;
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
                else
                {
                    var report = new BcReport(ts.CurrReport.Name ?? ts.CurrReport.Caption, ts.GetLanguage(), ts.CurrReport.SerialNumber, ts.GetUserId(), ts.GetCompanyName(), ts, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                    // Older requests link rows to data items only by DataSetId: each row takes the
                    // id of the data item with the same non-zero DataSetId, and rows without a
                    // match keep theirs. Two data items with the same DataSetId make Add throw.
                    if (ts.CurrReport.Version < 2)
                    {
                        var old = new Dictionary<int, string>();
                        foreach (var d1 in report.DataItems.Values)
                        {
                            if (d1.DataSetId != 0)
                            {
                                old.Add(d1.DataSetId, d1.DataItemId);
                            }
                        }
                        foreach (var d in ts.DataSet)
                        {
                            if (old.TryGetValue(d.DataSetId, out var id))
                                d.DataItemId = id;
                        }
                    }

                    report.IsAzure = true;

                    // Dataset export requests and Excel-type layouts go to WriteDocument with a
                    // freshly checked license; everything else renders pages.
                    if (ts.CurrReport.reportKind == ReportKind.SaveAsExcelDataset || report.PrinterSettings.layoutType == Report.LayoutTypeEnum.Excel)
                    {
                        var cloudConnectorReport = new LookupCollection(ts.GetLanguage(), ts, outStream, licenseList, serverSerialNumber, serverMaxNoOfUsers);
                        report.PrinterSettings.OutputType = GetOutputFormat(ts.CurrReport.reportKind);
                        report.WriteDocument(outStream, cloudConnectorReport.CreateLicense(false, DateTime.Now, Properties.Resources.Blacklist, out string ams), ams);
                    }
                    else
                    {
                        report.Render();
                    }
                    var delta = DateTime.Now - time;
                    noOfPages = report.Printer.maxPages == 0 ? report.PageNo - 1 : report.Printer.maxPages - 1;
                    content = new JObject
                    {
                        ["requestId"] = requestId,
                        ["length"] = outStream.Length,
                        ["execTime"] = report.ready,
                        ["isFinal"] = "1",
                        ["noOfPages"] = noOfPages,
                        ["time"] = delta.TotalMilliseconds
                    };
                    LogRequest(content);

                    return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
                }
            }
            catch (ReportException ex)
            {
                // Quit yields an empty result; any other ReportException falls through to the
                // final return.
                if (ex.Failure == LoopAction.Quit)
                    return new ReportResult { Length = 0, NoOfPages = 0 };
            }
            catch (Exception ex)
            {
                var delta = DateTime.Now - time;
                content = new JObject
                {
                    ["requestId"] = requestId,
                    ["errorText"] = ExceptionHelper.ExtractMessage(ex, true),
                    ["isError"] = 1,
                    ["time"] = delta.TotalMilliseconds
                };
                LogRequest(content);
                throw ex;
            }

            return new ReportResult { Length = outStream.Length, NoOfPages = noOfPages };
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as lowercase hex, cut to the first ten characters.
        /// </summary>
        private static string ComputeShortHash(ref string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant().Substring(0, 10);
            }
        }

        /// <summary>
        /// Adds a UTC timestamp in round-trip format, then logs the entry as indented JSON.
        /// </summary>
        private static void LogRequest(JObject content)
        {
            content["timestamp"] = DateTime.UtcNow.ToString("o");
            LogHelper.Instance.Log(content.ToString(Formatting.Indented));
        }
    }
}

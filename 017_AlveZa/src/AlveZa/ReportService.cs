/*
 * These are members of the partial Report class that give report scripts licensing state,
 * environment checks, value formatting, captions and payment-slip helpers, plus two nested
 * classes. CheckLicense calls Backend.RequestLicense, sets the trial flag and the expiry warning
 * fields, and then runs the Windows and assembly version checks that set the unsupported flag and
 * its message. LicenseText runs that check lazily on its first read. RecordReader walks a binary
 * stream of typed records and tracks page numbers so that page tokens in text can be expanded;
 * StartPrint must run first to rewind the stream and apply the header. AddressRecord wraps a
 * NavRecord and maps sanitized field names to metadata, so script code can read, write and caption
 * fields by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Common;
using Microsoft.Dynamics.Nav.Client.Framework;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Returns true when the file exists and is not empty.
        /// </summary>
        public bool IsValidPdf(string fileName)
        {
            // A missing file returns false before any FileInfo is built. Only existence and a
            // nonzero length are checked; the file's bytes are never read.
            if (!System.IO.File.Exists(fileName))
                return false;
            System.IO.FileInfo info = new System.IO.FileInfo(fileName);
            // A zero-byte file counts as invalid, for example one that was created but never
            // written.
            if (info.Length == 0)
                return false;
            return true;
        }

        private DateTime ParseBuildDate()
        {
            DateTime buildDate;
            // The build date is a resource string parsed with the current culture. If it cannot be
            // parsed, the current UTC time is used instead, so the value handed to the license
            // request is never left at its default.
            if (!DateTime.TryParse(AlveZa.Properties.Resources.BuildDate, out buildDate))
                buildDate = DateTime.UtcNow;
            return buildDate;
        }

        private static Version GetAssemblyVersion()
        {
            string location = Assembly.GetEntryAssembly()?.Location;
            if (location != null)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(location);
                // All four file version parts are copied, but CheckAssemblyVersion and
                // CaptionClassTranslate look only at Major and Minor.
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            return new Version(11, 0, 0, 0);
        }

        private string GetOsMessage()
        {
            // This getter and the expiry getters below return an empty string instead of null, so
            // callers can concatenate or display the result without checks. The fields are filled
            // by CheckLicense, CheckWindowsVersion and CheckAssemblyVersion.
            return osMessage ?? string.Empty;
        }

        private bool IsOsUnsupported()
        {
            return osUnsupported;
        }

        private string GetExpiryMessage()
        {
            return expiryMessage ?? string.Empty;
        }

        private string GetExpiryCaption()
        {
            return expiryCaption ?? string.Empty;
        }

        private string GetExpiryDetail()
        {
            return expiryDetail ?? string.Empty;
        }

        private bool HasExpiryWarning()
        {
            return expiryWarning;
        }

        internal void SetTrialText(string text)
        {
            // This writes the same field that CheckLicense fills with the license request's
            // message, so a later CheckLicense call replaces this text.
            act = text;
        }

        public string TrialMessage
        {
            get
            {
                return act ?? string.Empty;
            }
        }

        public bool TrialMode
        {
            get
            {
                // TrialMode reflects appendOutputName. CheckLicense sets it to true when no
                // license object came back, and it keeps its default until CheckLicense has run.
                return appendOutputName;
            }
        }

        public string LicenseText
        {
            get
            {
                try
                {
                    // The license is requested lazily on the first read. If the request fails,
                    // license stays null, and every later read calls Backend.RequestLicense again.
                    if (license == null)
                        CheckLicense();
                    if (license == null)
                        return string.Empty;
                    string text = license.Licensee;
                    // The user count is appended only when it is positive, and a singular or
                    // plural word is chosen by whether it equals 1. For example, Users = 5 takes
                    // the plural branch and Users = 0 adds nothing.
                    if (license.Product.Users > 0)
                        text = text + ResourceStrings.gp(1812819617) + license.Product.Users.ToString() + ResourceStrings.gp(1812819748) + (license.Product.Users == 1 ? ResourceStrings.gp(1812830849) : ResourceStrings.gp(1812797949));
                    // DateTime.MinValue marks a license without an end date, so no validity text
                    // is appended for it.
                    if (license.ValidTo != DateTime.MinValue)
                        text = text + ResourceStrings.gp(1812830862) + license.ValidTo.ToString(ResourceStrings.gp(1812797805));
                    return text;
                }
                catch (Exception ex)
                {
                    // The error is logged with event id 16 and then rethrown with its original
                    // stack, so callers still see the failure.
                    WriteEventLog(ex.Message, EventLogEntryType.Error, 16);
                    throw;
                }
            }
        }

        private void CheckLicense()
        {
            // Clearing the license first means a failed request leaves it null instead of keeping
            // an earlier license.
            license = null;
            int days;
            string remaining;
            try
            {
                // The out argument fills act with the backend's message. If the call throws, act
                // gets a resource prefix plus the exception message instead.
                license = Backend.RequestLicense(Interactive, ParseBuildDate(), AlveZa.Properties.Resources.Blacklist, out act);
            }
            catch (Exception ex)
            {
                act = string.Concat(ResourceStrings.gp(1812830881), ex.Message);
            }
            // appendOutputName is true exactly when no license is held, whether the request
            // returned null or threw.
            appendOutputName = license == null;
            // Both version checks run whatever the license outcome. They can only set
            // osUnsupported to true and never clear it.
            CheckWindowsVersion();
            CheckAssemblyVersion();
            if (!appendOutputName)
            {
                if (license.ValidTo != DateTime.MinValue)
                {
                    // Days are truncated toward zero: a ValidTo 3.5 days ahead gives 3. A license
                    // that expired 2.3 days ago gives -2, which also falls under the 21-day
                    // threshold.
                    days = (int)(license.ValidTo - DateTime.Now).TotalDays;
                    if (days < 21)
                    {
                        // days == 0 uses its own text. Otherwise days + 1 is formatted, so days =
                        // 3 shows 4 and days = -2 shows -1.
                        if (days == 0)
                            remaining = ResourceStrings.gp(1812830949);
                        else
                            remaining = string.Format(ResourceStrings.gp(1812830742), days + 1);
                        // The warning fields are set only inside the 21-day window, and nothing
                        // here resets them, so a warning from an earlier check survives a later
                        // check with more days left.
                        expiryWarning = true;
                        expiryMessage = string.Format(ResourceStrings.gp(1812830724), remaining);
                        expiryCaption = ResourceStrings.gp(1812830805);
                        expiryDetail = ResourceStrings.gp(1812849239);
                    }
                }
            }
            else
            {
                // A missing license is logged as a warning with event id 18, together with the
                // backend's message.
                WriteEventLog(string.Concat(ResourceStrings.gp(1812830792), act), EventLogEntryType.Warning, 18);
            }
        }

        private void CheckWindowsVersion()
        {
            Version version = WindowsHelper.OSVersion;
            // Only Major.Minor is compared, because a two-part Version drops Build and Revision.
            // So 10.0 is equal and passes, while 10.1 or 11.0 is greater and gets flagged.
            if (new Version(version.Major, version.Minor).CompareTo(new Version(10, 0)) > 0)
            {
                osUnsupported = true;
                osMessage = string.Format(ResourceStrings.gp(1812830845), version.Major, version.Minor);
            }
        }

        private void CheckAssemblyVersion()
        {
            Version version = GetAssemblyVersion();
            if (new Version(version.Major, version.Minor).CompareTo(new Version(21, 0)) > 0)
            {
                osUnsupported = true;
                osMessage = string.Format(ResourceStrings.gp(1812831695), version.Major, version.Minor);
            }
        }

        internal static void WriteEventLog(string message, EventLogEntryType type, int eventId)
        {
            try
            {
                string source = ResourceStrings.gp(1812801848);
                // The event source is created on first use. Any exception from SourceExists,
                // CreateEventSource or WriteEntry is swallowed, so a logging failure never reaches
                // the caller.
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, ResourceStrings.gp(1812831580));
                EventLog.WriteEntry(source, message, type, eventId);
            }
            catch
            {
            }
        }

        public string Lookup(string DataItemPeriodExternalFieldName, string LookupExternalFieldName = "Name")
        {
            // Passes both names straight to Backend.BuildKey with false as the third argument; the
            // lookup name defaults to "Name".
            return Backend.BuildKey(DataItemPeriodExternalFieldName, LookupExternalFieldName, false);
        }

        public string vCard(string DataItemPeriodExternalFieldName)
        {
            return Backend.GetCaption3(DataItemPeriodExternalFieldName);
        }

        public string Page
        {
            get
            {
                // Builds the caption, a separator, the current page number, a second separator and
                // PageCount, all by string concatenation.
                return PageCaption + ResourceStrings.gp(1812819748) + PageNo.ToString() + ResourceStrings.gp(1812849066) + PageCount;
            }
        }

        private string GetResourceText(string name, bool fallback)
        {
            // The values from GetCurrentReportId and GetCurrentPageCount are passed as the id
            // arguments of GetResourceML, together with the fallback flag.
            return TalraRen.MultiLanguageString.GetResourceML(name, GetCurrentReportId(), GetCurrentPageCount(), fallback);
        }

        public bool HasScriptErrors
        {
            get
            {
                // True whenever the errors field holds any object, even an empty one.
                return errors != null;
            }
        }

        public string OutputName
        {
            get
            {
                return outputPath;
            }
            set
            {
                outputPath = value;
            }
        }

        public bool IsAzure
        {
            get
            {
                // IsAzure is a direct alias for Printer.IsPrintable in both directions.
                return Printer.IsPrintable;
            }
            set
            {
                Printer.IsPrintable = value;
            }
        }

        public string PdfMode
        {
            get
            {
                // PdfMode is a direct alias for Printer.FontFileName in both directions.
                return Printer.FontFileName;
            }
            set
            {
                Printer.FontFileName = value;
            }
        }

        public string CaptionClassTranslate(string CaptionExpression)
        {
            if (GetAssemblyVersion().Major >= 13)
                throw new Exception(ResourceStrings.gp(1812831602));
            return Backend.GetLabel(CaptionExpression);
        }

        public LineTypeOption LineType
        {
            get
            {
                // Each read returns a new instance, so callers never share one.
                return new LineTypeOption();
            }
        }

        public ServiceLineTypeOption ServiceLineType
        {
            get
            {
                return new ServiceLineTypeOption();
            }
        }

        public int GetLanguageID(string LanguageCode)
        {
            // The language code goes straight to Backend.CountItems, and its result is returned
            // unchanged.
            return Backend.CountItems(LanguageCode);
        }

        public string AutoFormat(decimal Decimal, string AutoFormatExpr, int AutoFormatType)
        {
            return Backend.FormatDecimal(Decimal, AutoFormatExpr, AutoFormatType);
        }

        public int Language
        {
            get
            {
                // This is the same value that FormatRegion uses as a culture id when no region
                // override is set.
                return GetCurrentReportId();
            }
        }

        public int GlobalLanguage
        {
            get
            {
                return GetCurrentPageCount();
            }
        }

        public string FormatRegion
        {
            get
            {
                // A non-null region from Backend.aoi takes precedence. Otherwise the culture name
                // comes from the id that GetCurrentReportId returns; for example, 1033 yields
                // "en-US".
                if (Backend.aoi() != null)
                    return Backend.aoi();
                return CultureInfo.GetCultureInfo(GetCurrentReportId()).Name;
            }
            set
            {
                // The value goes straight to the backend, so it affects DotNetFormat and
                // UsesCustomRegion from then on.
                Backend.aoh(value);
            }
        }

        internal bool UsesCustomRegion()
        {
            // True when margins are shown or a region override exists.
            return Printer.ShowMargins || Backend.aoi() != null;
        }

        /// <summary>
        /// Calculates the modulo-10 check digit for a Payment Slip account number
        /// </summary>
        /// <param name="IKCardType"> Card type (1 = ES, 4 = BV short, 15 = BVR, 16 = BVR+, 41 = V15, 45 = BBS Postgirot short 71 = BBS G3 73 = BBS G4 75 = BBS G48
        /// </param>
        /// <param name="Number">Account number</param>
        /// <returns>Full Payment Slip account number including modulo-10 check digit</returns>
        public string PaymentId(int IKCardType, string Number)
        {
            int length;
            // The card type picks the full target length. Types 1 and 73, and any type not listed
            // (16 and 45 included), get 0, which makes the method return an empty string.
            switch (IKCardType)
            {
                case 1: length = 0; break;//ES
                case 4: length = 16; break;//BV
                case 15: length = 16; break;//BVR
                case 41: length = 10; break;//V15
                case 71: length = 15; break;//BBS
                case 73: length = 0; break;//BBS
                case 75: length = 16; break;//BBS G4
                default: length = 0; break;
            }
            if (length > 0)
            {
                //steg 1, expandera serienumret till standardlängd - 15 siffror för BBS (G3/G4), 10 för V15 och 16 för BV/BVR
                var s = Number.PadLeft(length - 1, '0');
                //steg 2, multiplicera med 2:1
                var multi = "2";
                var s2 = string.Empty;
                // Weights alternate 2, 1, 2, ... starting from the rightmost digit. The decimal
                // text of each product is appended, so a product of 14 contributes the two digits
                // 1 and 4.
                for (var i = s.Length - 1; i >= 0; i--)
                {
                    s2 += ((s[i] - 48) * int.Parse(multi, System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    multi = multi == "2" ? "1" : "2";
                }
                //steg 3, addera ihop siffrorna
                int s3 = 0;
                // Summing the characters of s2 adds the digits of every product, not the products
                // themselves.
                for (var i = 0; i < s2.Length; i++)
                    s3 = s3 + s2[i] - 48;
                //Modulo 10 bildningen
                s3 = (10 - (s3 % 10));
                // A remainder of 0 would give 10, so it is mapped to "0" to keep the check digit a
                // single digit.
                string res = (s3 == 10) ? "0" : s3.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return s + res;
            }
            return string.Empty;
        }

        /// <summary>
        /// Creates the readable FIK information for a Payment Slip
        /// </summary>
        /// <param name="IKCardType"> Card type (1 = ES, 4 = BV short, 15 = BVR, 16 = BVR+, 41 = V15, 45 = BBS Postgirot short 71 = BBS G3 73 = BBS G4 75 = BBS G48
        /// </param>
        /// <param name="Number">Account number</param>
        /// <param name="Account">Account number</param>
        /// <returns>Human readable FIK payment data</returns>
        public string FIK(int IKCardType, string Number, string Account)
        {
            // The card type and the account are wrapped in angle brackets around the check-digit
            // number. For a zero-length type the middle part is empty, so FIK(1, "5", "99") gives
            // "<1><99>".
            return "<" + IKCardType.ToString() + ">" + PaymentId(IKCardType, Number) + "<" + Account + ">";
        }

        /// <summary>
        ///    Returns a translated version of Caption.
        /// </summary>
        public string Translate(string name)
        {
            // Falls back to the given name when Backend is null or GetSetting returns null.
            return this.Backend?.GetSetting(name) ?? name;
        }

        /// <summary>
        /// Registers the named parameters found in the caption with the script host and returns the caption.
        /// </summary>
        public string ExpressionFormat(string caption, params object[] values)
        {
            // "%%" sequences are removed before matching, so they are never registered. Each
            // captionPattern match is registered with Host, and the caption itself is returned
            // unchanged.
            foreach (System.Text.RegularExpressions.Match m in captionPattern.Matches(caption.Replace("%%", string.Empty)))
            {
                Host.RegisterReference(m.Value);
            }
            return caption;
        }

        /// <summary>
        /// Allows you to save the output format used in a PrinterSettings directly to a file
        /// </summary>
        /// <param name="path"></param>
        public void SaveAs(string path)
        {
            // Only the PDF, Word, Excel and Html layouts are redirected to a file; for any other
            // layout the call does nothing.
            if (PrinterSettings.Layout == OutputFormat.PDF || PrinterSettings.Layout == OutputFormat.Word || PrinterSettings.Layout == OutputFormat.Excel || PrinterSettings.Layout == OutputFormat.Html)
            {
                // An existing file is refused with an exception instead of being overwritten.
                if (System.IO.File.Exists(path))
                    throw new System.Exception("File " + path + " already exists");
                PrinterSettings.PrintToServerFileName = path;
                // The stream is cleared so that the output goes to PrintToServerFileName.
                PrinterSettings.OutputStream = null;
            }
        }

        private string FormatValue(object value, string format, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return string.Empty;
            if (value is System.DateTime)
            {
                System.DateTime dateTime = (System.DateTime)value;
                // DateTime values are converted to local time before formatting. ToLocalTime
                // treats an Unspecified Kind as UTC and leaves a Local value unchanged.
                dateTime = dateTime.ToLocalTime();
                return dateTime.ToString(format, culture);
            }
            if (value is decimal)
                return ((decimal)value).ToString(format, culture);
            if (value is int)
                return ((int)value).ToString(format, culture);
            if (value is double || value is float)
                return Convert.ToDouble(value).ToString(format, culture);
            if (value is long)
                return ((long)value).ToString(format, culture);
            // Any other type uses its parameterless ToString, which ignores both the format and
            // the culture.
            return value.ToString();

        }

        /// <summary>
        /// Returns a value formatted with a .NET format string in the given language.
        /// </summary>
        public string DotNetFormat(object value, string formatString, int languageId)
        {
            // languageId is treated as a culture id. GetCultureInfo throws
            // CultureNotFoundException for an id it does not know.
            return FormatValue(value, formatString, System.Globalization.CultureInfo.GetCultureInfo(languageId));
        }

        /// <summary>
        /// Returns a value formatted with a .NET format string in the report's format region.
        /// </summary>
        public string DotNetFormat(object value, string formatString)
        {
            // Without a region override, the culture is built from Backend.GetTotalPages's value
            // used as a culture id; otherwise it is built from the region name that Backend.aoi
            // returns.
            return this.FormatValue(value, formatString, this.Backend.aoi() == null ? System.Globalization.CultureInfo.GetCultureInfo(this.Backend.GetTotalPages()) : System.Globalization.CultureInfo.GetCultureInfo(this.Backend.aoi()));
        }

        /// <summary>
        /// Returns whether the logo should be printed.
        /// </summary>
        public bool PrintLogo(bool UsePreprintedPaper)
        {
            // The logo prints whenever preprinted paper is not used. With preprinted paper, it
            // still prints for the two RDLC PrintTo targets named here.
            return UsePreprintedPaper == false || PrinterSettings.PrintTo == "RDLC PDF" || PrinterSettings.PrintTo == "RDLC (preview)";
        }

        public void Skip()
        {
            // Skip, Quit and Break end the calling code by throwing. Each carries its own
            // LoopAction, so whatever catches ReportAbortException can tell the three apart.
            throw new ReportAbortException(LoopAction.Skip);
        }

        public void Quit()
        {
            throw new ReportAbortException(LoopAction.Quit);
        }

        public void Break()
        {
            throw new ReportAbortException(LoopAction.Break);
        }

        internal static string ShortenYear(DateTime date, string text)
        {
            // The year is formatted with a resource format string, and every occurrence of that
            // text in the input is replaced by the text minus its first two characters.
            string year = date.Year.ToString(ResourceStrings.gp(1812831249));
            return text.Replace(year, year.Substring(2));
        }

        internal sealed class RecordReader
        {
            BinaryReader reader;
            /// <summary>
            /// This is the index of the copy being printed. ExpandTokens uses it to choose among
            /// comma-separated alternatives.
            /// </summary>
            public int CopyNo;
            /// <summary>
            /// Holds the offset just past the last record that ReadNextRecord returned, or the
            /// offset last given to SetPosition.
            /// </summary>
            long position;
            int pageNo;
            /// <summary>
            /// lastPosition marks the furthest offset ComputePageNumber has scanned to, and
            /// cachedPage holds that scan's result.
            /// </summary>
            long lastPosition;
            int cachedPage;

            /// <summary>
            /// Returns the underlying stream.
            /// </summary>
            /// <returns></returns>
            public System.IO.Stream GetStream()
            {
                return this.reader.BaseStream;
            }

            /// <summary>
            /// Returns the offset of the last object read.
            /// </summary>
            /// <returns></returns>
            public long GetPosition()
            {
                return this.position;
            }

            /// <summary>
            /// Sets the indexing offset.
            /// </summary>
            /// <param name="offset"></param>
            public void SetPosition(long offset)
            {
                // Both the stream and the tracked position are moved, so GetPosition agrees with
                // the stream.
                this.reader.BaseStream.Position = offset;
                this.position = offset;
            }
            (string, string) ApplyHeader(AlveZaPrinterSettings bhf)
            {
                // The first record must be a header. Any other record type makes this cast throw,
                // and an empty stream gives null, so the next line fails.
                tHeader a = (tHeader)ReadNextRecord();

                bhf.Landscape = a.Landscape;
                bhf.Duplex = a.Duplex.ToString();
                bhf.Copies = a.Copies;
                bhf.ValidatePaperSource = a.ValidatePaperSource;
                // StartPrint ignores these returned values; only the settings written to bhf are
                // kept.
                return (a.Caption, a.TrialMessage);
            }

            /// <summary>
            /// Move to the start of the stream/file and copy the header to the printer settings.
            /// </summary>
            /// <param name="bhf"></param>
            public void StartPrint(AlveZaPrinterSettings bhf)
            {
                // Every piece of reading state is reset, so a second pass starts cleanly. CopyNo
                // goes back to 0, so callers must set it after StartPrint.
                this.SetPosition(0);
                this.pageNo = 1;
                this.CopyNo = 0;
                this.lastPosition = 0;
                this.cachedPage = 0;
                this.ApplyHeader(bhf);
            }
            ///<summary>
            /// Returns the next object in the file, or null if no more objects can be found.
            /// </summary>
            /// <returns></returns>
            public object ReadNextRecord()
            {
                // At the end of the stream the method returns null instead of throwing.
                if (this.reader.BaseStream.Length > this.reader.BaseStream.Position)
                {
                    // One kind byte is read first, then the record class reads its own payload
                    // from the same reader. The stream stays aligned only if each constructor
                    // consumes exactly its own record.
                    ItemKind type = (ItemKind)this.reader.ReadByte();
                    tBase b = null;

                    switch (type)
                    {
                        case ItemKind.hdr:
                            b = new tHeader(this.reader);
                            break;
                        case ItemKind.t:
                            b = new tText(this.reader);
                            break;
                        case ItemKind.i:
                            b = new tImage(this.reader);
                            break;
                        case ItemKind.ss:
                            b = new tStartSection(this.reader);
                            break;
                        case ItemKind.es:
                            b = new tEndSection(this.reader);
                            break;
                        case ItemKind.di:
                            b = new tStartDataItem(this.reader);
                            break;
                        case ItemKind.ddi:
                            b = new tEndDataItem(this.reader);
                            break;
                        case ItemKind.np:
                            b = new tNewPage(this.reader);
                            // Only new-page records change pageNo, so it follows the latest page
                            // break read, including those read during ComputePageNumber's scan.
                            this.pageNo = ((tNewPage)b).PageNo;
                            break;
                        case ItemKind.ps:
                            b = new tPaperSource(this.reader);
                            break;
                        case ItemKind.s:
                            b = new tShape(this.reader);
                            break;
                        case ItemKind.ro:
                            b = new tRowOffset(this.reader);
                            break;
                        case ItemKind.e:
                            b = new tError(this.reader);
                            break;
                        case ItemKind.ir:
                            b = new tImageRef(this.reader);
                            break;
                        case ItemKind.ds:
                            b = new tDataSet(this.reader);
                            break;
                        case ItemKind.tm:
                            b = new tTrialMode(this.reader);
                            break;
                        case ItemKind.wm:
                            b = new tWatermark(this.reader);
                            break;
                        case ItemKind.ei:
                            b = new tEmbeddedImage(this.reader);
                            break;
                        case ItemKind.pdf:
                            b = new tPdf(this.reader);
                            break;
                        case ItemKind.spdf:
                            b = new tSubPdf(this.reader);
                            break;
                        case ItemKind.pdfr:
                            b = new tPdfRef(this.reader);
                            break;
                        case ItemKind.af:
                            b = new tAutoFit(this.reader);
                            break;
                        case ItemKind.hi:
                            b = new tHiddenInk(this.reader);
                            break;
                        case ItemKind.hg:
                            b = new tPageWatermark(this.reader);
                            break;
                        default:
                            // An unknown kind byte throws and leaves the stream just past that
                            // byte, with position unchanged.
                            throw new System.Exception(ResourceStrings.gp(1812803886));
                    }
                    // position advances only after a record has been fully read.
                    this.position = this.reader.BaseStream.Position;
                    return b;
                }
                return null;
            }

            internal string ExpandTokens(string expression, bool now)
            {
                string result = expression;

                // Only expressions that contain "%%" are processed; all others come back
                // unchanged.
                if (result.Contains("%%"))
                {
                    if (result.Contains(ResourceStrings.gp(1812803730)))
                    {
                        // With now set, the first token is replaced by a fixed resource text,
                        // which skips the forward scan that ComputePageNumber would do.
                        string replace = now ? ResourceStrings.gp(1812803763) : this.ComputePageNumber().ToString();
                        result = result.Replace(ResourceStrings.gp(1812803730), replace);
                    }
                    if (result.Contains(ResourceStrings.gp(1812803771)))
                        result = result.Replace(ResourceStrings.gp(1812803771), this.pageNo.ToString());
                    int num;
                    // Each "<<" opens a copy-dependent block. 26 characters are removed at its
                    // start, and the text up to the closing marker is captured. That text plus 27
                    // characters from the marker's start are then removed, and the chosen text is
                    // inserted in their place.
                    while ((num = result.IndexOf("<<", 0)) >= 0)
                    {
                        result = result.Remove(num, 26);
                        int num2 = result.IndexOf(ResourceStrings.gp(1812803799), num);
                        string text = result.Substring(num, num2 - num);
                        result = result.Remove(num, num2 + 27 - num);
                        // With commas, the entry at index CopyNo is inserted: for "A,B,C", CopyNo
                        // 1 inserts "B" and CopyNo 3 inserts nothing. Text without commas appears
                        // only on copies after the first.
                        if (text.Contains(','))
                        {
                            string[] array = text.Split(new char[]
                            {
                        ','
                            });
                            text = ((this.CopyNo >= array.Length) ? string.Empty : array[this.CopyNo]);
                            result = result.Insert(num, text);
                        }
                        else if (this.CopyNo > 0)
                            result = result.Insert(num, text);
                    }
                }
                return result;
            }

            /// <summary>
            /// Get the last page number of the current section
            /// </summary>
            /// <returns></returns>
            int ComputePageNumber()
            {
                int num = 0;
                // The start offset is saved so the stream can be returned there after the
                // look-ahead.
                long position = this.reader.BaseStream.Position;
                // A scan runs only when the stream has moved past the furthest point already
                // scanned; otherwise the cached result from the previous scan is reused.
                if (position > this.lastPosition)
                {
                    int savedPageNo = this.pageNo;
                    object o;
                    while ((o = this.ReadNextRecord()) != null)
                    {
                        if (((tBase)o).GetRecordType() == ItemKind.np)
                        {
                            // The first page break sets num to at least 1, so the comparison below
                            // has a baseline.
                            if (num == 0)
                                num = 1;
                            // The scan stops when page numbers restart or repeat. Pages 2, 3, 4
                            // followed by 1: num goes 1, then 2, 3, 4, and then 1 < 5 ends the
                            // scan at 4. A second 4 would also end it.
                            if (((tNewPage)o).PageNo < num + 1)
                                break;
                            num = ((tNewPage)o).PageNo;
                        }
                        else if (((tBase)o).GetRecordType() == ItemKind.pdfr)
                        {
                            // A PDF reference record ends the scan only when its page is below
                            // num; an equal number continues.
                            if (((tPdfRef)o).PageNo < num)
                                break;
                            num = ((tPdfRef)o).PageNo;
                        }

                        // lastPosition advances past each record that did not end the scan.
                        this.lastPosition = this.reader.BaseStream.Position;
                    }
                    // Seeks back by a relative offset to where the scan started, so the caller's
                    // next ReadNextRecord continues from the same record. The pageNo moved by the
                    // scan through ReadNextRecord is restored as well.
                    this.reader.BaseStream.Seek(position - this.reader.BaseStream.Position, System.IO.SeekOrigin.Current);
                    this.pageNo = savedPageNo;
                    // The result is cached for calls made before the stream moves past
                    // lastPosition.
                    this.cachedPage = num;
                }
                else
                {
                    num = this.cachedPage;
                }
                // When no page records were found, the current page number is used instead.
                if (num == 0)
                    return this.pageNo;
                return num;
            }

            /// <summary>
            /// Close the underlying stream.
            /// </summary>
            internal void Close2()
            {
                this.reader.Close();
            }
        }

        internal partial class AddressRecord : Address
        {

            internal string TypeName;
            internal DesignerHost Context;
            internal NavRecord Record;
            internal NavRecord secondaryRecord;

            /// <summary>
            /// Keys are identifiers built from field names. When two fields produce the same
            /// identifier, a numeric suffix keeps each key unique.
            /// </summary>
            internal Dictionary<string, NCLMetaField> FieldsByName = new Dictionary<string, NCLMetaField>();

            /// <summary>
            /// Fast lookup of field number into option caption
            /// </summary>
            System.Collections.Generic.Dictionary<int, string> textCache = new System.Collections.Generic.Dictionary<int, string>();

            private Dictionary<string, ParsedFormat> addressCache = new Dictionary<string, ParsedFormat>();

            internal NavRecordId RecordId;

            /// <summary>
            /// Filled once by GetRelationNames and reused on every later call.
            /// </summary>
            internal Dictionary<string, string> validNames;
            internal string tableAlias;
            internal RecordType RecordKind;

            internal Dictionary<string, string> FieldValueCache;
            internal AddressRecord(DesignerHost b, NavRecord c, string e)
            {
                this.Record = c;
                this.TypeName = e;
                this.Context = b;
                // Timestamp fields are left out. If "Name" is already taken, "Name2" is tried,
                // then "Name3", and so on.
                foreach (NCLMetaField current in this.Record.MetaTable.Fields)
                {
                    string text = Utils.CreateValidId(current.FieldName);
                    if (!current.FieldIsTimestamp)
                    {
                        string text2 = text;
                        int num = 2;
                        while (this.FieldsByName.ContainsKey(text2))
                        {
                            text2 = text + num.ToString();
                            num++;
                        }
                        this.FieldsByName.Add(text2, current);
                    }
                }
            }

            private static WordOrder defaultFormatKind = WordOrder.Caption;
            private static CountState defaultSeparatorKind = CountState.TableCaption;

            static Dictionary<int, int> tableIdMap = new Dictionary<int, int>()
            {
                [3] = 462,
                [9] = 11,
                [10] = 463,
                [27] = 30,
                [204] = 5402,
                [289] = 466,
                [292] = 1052,
                [318] = 316,
                [320] = 327,
                [348] = 388,
                [560] = 561,
                [7500] = 7502,
                [7501] = 7503
            };

            /// <summary>
            /// Each entry may be a field number or a field name. Numbers are checked against the
            /// table metadata and names are resolved to their numbers; an unknown entry throws with
            /// the table id and name. Null or empty input returns null, and the output keeps the
            /// input order.
            /// </summary>
            internal int[] ResolveFieldNos(string[] columns)
            {
                if (columns == null || columns.Length == 0)
                    return null;
                int[] array = new int[columns.Length];
                int num = 0;
                foreach (string text in columns)
                {
                    int fieldNo;
                    if (StringHelper.IsNumber(text))
                    {
                        fieldNo = int.Parse(text);
                        NCLMetaField NCLMetaField;
                        if (!this.Record.MetaTable.TryGetFieldByNo(fieldNo, out NCLMetaField))
                        {
                            throw new Exception(String.Format(ResourceStrings.gp(1812803340), fieldNo, this.Record.MetaTable.TableId, this.Record.MetaTable.TableName));
                        }
                    }
                    else
                    {
                        NCLMetaField NCLMetaField;
                        if (!this.Record.MetaTable.TryGetFieldByName(text, out NCLMetaField))
                        {
                            throw new Exception(String.Format(ResourceStrings.gp(1812803233), text, this.Record.MetaTable.TableId, this.Record.MetaTable.TableName));
                        }
                        fieldNo = NCLMetaField.FieldNo;
                    }
                    array[num++] = fieldNo;
                }
                return array;
            }
            internal string GetFieldCaption(NavRecord customRecord, int fieldId)
            {
                // A caption from the context's alj lookup wins. When that returns null, the
                // record's own field caption is used.
                return this.Context.alj(customRecord.ALFieldName(fieldId), customRecord.TableID, fieldId) ?? customRecord.ALFieldCaption(fieldId);
            }
            private string GetTableCaption(NavRecord customRecord)
            {
                // Looks up the table caption the same way, using TypeName and field id 0, and
                // falls back to the record's table caption.
                return this.Context.alj(this.TypeName, customRecord.TableID, 0) ?? customRecord.ALTableCaption;
            }



            internal Dictionary<string, string> GetRelationNames()
            {
                // The map is built once. When RecordAccessor is null, it stays empty for the life
                // of this object.
                if (this.validNames == null)
                {
                    this.validNames = new Dictionary<string, string>();
                    if (this.Context.RecordAccessor != null)
                    {
                        string text;
                        foreach (NCLMetaField current in this.Record.MetaTable.Fields)
                        {
                            text = Utils.CreateValidId(current.FieldName);
                            if (!current.FieldIsTimestamp && current.FieldRelations != null)
                            {
                                foreach (NCLMetaFieldRelation current2 in current.FieldRelations)
                                {
                                    // Only relations that point to a whole table, with no specific
                                    // source field, are considered.
                                    if (current2.SourceTableId != 0 && current2.SourceFieldId == 0)
                                    {
                                        foreach (string key in Utils.FieldRelationsFilter)
                                        {
                                            // ArgumentBuffer is a shared array, so slot 0 is set
                                            // before each reflective call that loads the related
                                            // table's metadata.
                                            this.Context.ArgumentBuffer[0] = current2.SourceTableId;
                                            NCLMetaTable NCLMetaTable = (NCLMetaTable)this.Context.RecordAccessor.Invoke(this.Context.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, this.Context.ArgumentBuffer, CultureInfo.InvariantCulture);
                                            NCLMetaField NCLMetaField;
                                            // For each filter name that exists in the related
                                            // table, the short external name plus the filter name
                                            // maps back to this field's identifier. The first
                                            // mapping for a key wins.
                                            if (NCLMetaTable.TryGetFieldByName(key, out NCLMetaField) && !this.validNames.ContainsKey(Utils.ShortExternalName(text) + key))
                                                this.validNames.Add(Utils.ShortExternalName(text) + key, text);
                                            // The related table's identifier plus a resource
                                            // suffix maps to the table id as text. GetValue2
                                            // recognizes such keys by that suffix.
                                            string text2 = Utils.CreateValidId(NCLMetaTable.TableName) + ResourceStrings.gp(1812798435);
                                            if (!this.validNames.ContainsKey(text2))
                                                this.validNames.Add(text2, NCLMetaTable.TableId.ToString(CultureInfo.InvariantCulture));
                                        }
                                        // For relations to table 4, three specific field
                                        // identifiers are also added, each mapping to itself.
                                        if (current2.SourceTableId == 4)
                                            if (text == ResourceStrings.gp(1812803198) || text == ResourceStrings.gp(1812844947) || text == ResourceStrings.gp(1812844934))
                                                this.validNames.Add(text, text);
                                    }
                                }
                            }
                        }
                    }
                }
                return this.validNames;
            }

            /// <summary>
            /// Returns the value of a related field or the caption of a related table.
            /// </summary>
            public object GetValue2(string b, bool c)
            {
                object obj;
                // Three reserved names bypass the relation map. With c set, the wrapped caption is
                // returned. Otherwise the field value is returned, or Context.bii's result when
                // that value's text is empty.
                if (b == ResourceStrings.gp(1812803198) || b == ResourceStrings.gp(1812844947) || b == ResourceStrings.gp(1812844989))
                {
                    if (c)
                        return this.GetWrappedText(b);
                    obj = this.GetFieldObject(b, false);
                    if (!(obj.ToString() == string.Empty))
                        return obj;
                    return this.Context.bii(b);
                }
                string text;
                // Any other name must be a key of the relation map, or the method throws.
                if (!this.GetRelationNames().TryGetValue(b, out text))
                    throw new System.Exception(ResourceStrings.gp(1812845019) + b);
                // Keys with the table suffix return the related table's caption. alj is tried
                // first, then a caption property found by reflection, whose text is wrapped; if
                // neither gives a result, the key itself is returned.
                if (b.EndsWith(ResourceStrings.gp(1812798435)))
                {
                    this.Context.ArgumentBuffer[0] = int.Parse(text);
                    NCLMetaTable NCLMetaTable = (NCLMetaTable)this.Context.RecordAccessor.Invoke(this.Context.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, this.Context.ArgumentBuffer, CultureInfo.InvariantCulture);
                    string text3 = this.Context.alj(NCLMetaTable.TableName, NCLMetaTable.TableId, 0);
                    if (text3 != null)
                    {
                        return text3;
                    }
                    PropertyInfo property = NCLMetaTable.GetType().GetProperty(ResourceStrings.gp(1812845004), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    if (property != null)
                        return WordWrap.WrapText(DesignerHost.alj((NCLCaptionStrings)property.GetValue(NCLMetaTable), this.Context.GetTotalPages()), this.Context.GetTotalPages());
                    return b;
                }
                // Otherwise the map gives the local field identifier. The rest of b after its
                // short external name is the related field name, which is passed on to
                // GetFieldText.
                string externalName = Utils.ShortExternalName(text);
                return this.GetFieldText(text, b.Substring(externalName.Length), c);
            }

            /// <summary>
            /// When c is true a missing field returns null; otherwise the method throws with the
            /// name and TypeName.
            /// </summary>
            internal NCLMetaField GetMetaField(string b, bool c)
            {
                NCLMetaField result;
                if (this.FieldsByName.TryGetValue(b, out result))
                    return result;
                if (c)
                    return null;
                throw new System.Exception(string.Format(ResourceStrings.gp(1812845024), b, TypeName));
            }

            internal NavValue GetNavValue(string b, bool c)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, c);
                if (nCLMetaField != null)
                    return this.Record.GetFieldValue(nCLMetaField.FieldNo);
                return null;
            }


            internal NavValue GetFieldValue(int b)
            {
                // For this table id and fields 70 or 80, the value comes from elsewhere. A record
                // in table 8 is filtered on field 6 equal to the GetTotalPages value, and its
                // field 1 is used as the key into the table chosen by the field number. Field 80
                // of that record is returned, and only when Context.bil allows that table.
                if (Record.TableID == 6188471)
                {
                    if (b == 70 || b == 80)
                    {
                        int userSetupid = b == 80 ? 6188472 : 6188476;
                        if (Context.bil(userSetupid))
                        {
                            // using disposes both temporary records, including on early return.
                            // Any step that finds nothing falls through to the record's own value.
                            using (NavRecord nr = new NavRecord((NavReport)Context.CurrentView, 8, default(SecurityFiltering)))
                            {
                                nr.ALSetRange(6, NavInteger.Create(Context.GetTotalPages()));
                                if (nr.ALFindFirst(default(DataError)))
                                {
                                    using (NavRecord nr2 = new NavRecord((NavReport)Context.CurrentView, userSetupid, default(SecurityFiltering)))
                                    {
                                        if (nr2.ALGet(default(DataError), nr.GetFieldValue(1)))
                                        {
                                            return (nr2.GetFieldValue(80));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return Record.GetFieldValue(b);
            }

            internal NavValue GetOptionText(object b, string c, out string e)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(c, false);
                // The reflective caption lookup runs once per field number. An empty or missing
                // result is cached as null, and the text goes out through e.
                if (!this.textCache.TryGetValue(nCLMetaField.FieldNo, out e))
                {

                    object[] parameters = new object[] { Record, nCLMetaField.FieldNo, -1 };

                    // The method is found by name and exact signature among the non-public
                    // instance methods of b's runtime type. If there is no match, res is null.
                    MethodInfo moDataObjects = b.GetType().GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy).FirstOrDefault(m => m.Name == "ALGetFieldCaptionAsStringAndOptionValue" && m.IsStatic == false && m.ReturnType == typeof(string) && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(INavObject) && m.GetParameters()[1].ParameterType == typeof(int) && m.GetParameters()[2].ParameterType == typeof(int));

                    var res = moDataObjects?.Invoke(b, parameters) as string;

                    e = String.IsNullOrEmpty(res) ? null : res;

                    this.textCache.Add(nCLMetaField.FieldNo, e);
                }
                // Goes through GetFieldValue, so the table-specific redirect above applies here
                // too.
                return this.GetFieldValue(nCLMetaField.FieldNo);
            }

            internal object GetFieldExtension(string b)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, false);
                if (nCLMetaField != null)
                {
                    // Wraps this record, the field metadata and the requested name together.
                    return new FieldExtension(this, nCLMetaField, b);
                }
                return null;
            }

            internal object GetFieldObject(string b, bool c)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, c);
                if (nCLMetaField == null)
                    return null;
                NavValue navValue = this.GetFieldValue(nCLMetaField.FieldNo);
                if (navValue == null)
                    return null;
                // Values of this NavType are replaced by the caption at their index in the field's
                // option metadata, so scripts receive text.
                if ((int)navValue.NavType == 0x8B00)
                    navValue = NavText.Create(nCLMetaField.FieldOptionMetadata.GetCaptionFromIndex(navValue.ToInt32()));
                Type type;
                // The context converts the NavValue into a .NET object; the resulting type is
                // discarded.
                return this.Context.alj(navValue, out type);
            }

            internal void SetFieldValue(string b, object c)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, false);
                if (nCLMetaField != null)
                {
                    // A NavValue is built from c using the field metadata and written with the
                    // field's declared type.
                    this.Record.SetFieldValueSafe(nCLMetaField.FieldNo, nCLMetaField.FieldNavType, NavValue.CreateNavValueFromObject(nCLMetaField, c));
                }
            }

            /// <summary>
            /// Returns the word-wrapped caption of a field in the current record.
            /// </summary>
            /// <param name="b"></param>
            /// <returns></returns>
            internal string GetWrappedText(string b)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, false);
                if (nCLMetaField == null)
                    throw new System.Exception(ResourceStrings.gp(1812845019) + b);
                // The caption, taken from alj or else the record, is wrapped using the
                // GetTotalPages value as the second argument.
                return WordWrap.WrapText(GetFieldCaption(Record, nCLMetaField.FieldNo), Context.GetTotalPages());
            }
            /// <summary>
            /// Returns the number of a field given its external name, or 0.
            /// </summary>
            /// <param name="b"></param>
            /// <returns></returns>
            internal int GetFieldNo(string b)
            {
                NCLMetaField nCLMetaField = this.GetMetaField(b, false);
                if (nCLMetaField != null)
                    return nCLMetaField.FieldNo;
                return 0;
            }


            internal override string LookupValue(string b, string c = null)
            {
                // Unlike the other lookups, a missing field returns the fallback c instead of
                // throwing. A value that converts to null gives null.
                NavValue navValue = this.GetNavValue(b, true);
                if (navValue != null)
                {
                    Type type;
                    return this.Context.alj(navValue, out type)?.ToString();
                }
                return c;
            }

            private bool AppendField(StringBuilder b, string c, string e, ref bool h)
            {
                string value;
                // Returns true whenever the field exists, even when its value is empty. The
                // separator e is prepended unless h is set, and h is then cleared. Empty values
                // append nothing and leave h as it was. With h true, e = ", " and values "A", "",
                // "B", the result is "A, B".
                if ((value = this.LookupValue(c, null)) != null)
                {
                    if (value != string.Empty)
                    {
                        b.Append((h ? string.Empty : e) + value);
                        h = false;
                    }
                    return true;
                }
                return false;
            }
            internal string GetFieldName(int b)
            {
                // A linear search over the mapped fields. It returns the sanitized field name
                // without any duplicate suffix, and throws with TypeName and the number when no
                // field matches.
                foreach (NCLMetaField current in this.FieldsByName.Values)
                {
                    if (current.FieldNo == b)
                        return Utils.CreateValidId(current.FieldName);
                }
                throw new System.Exception(string.Format(ResourceStrings.gp(1812844828), this.TypeName, b));
            }
        }
    }
}

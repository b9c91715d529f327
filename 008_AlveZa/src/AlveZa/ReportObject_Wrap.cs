/*
 * Gives report scripts access to the report's caption, version, license and trial state, plus
 * formatting, translation, payment-id and loop-control helpers. CheckLicense, which LicenseText
 * runs on demand, fills the private fields that the warning and trial accessors return, so those
 * accessors hold their defaults until it has run. DataEngine reads a binary page stream one typed
 * block at a time: a header block at offset zero sets the printer settings, and later page blocks
 * drive the page-number placeholders. NavRecordBase gives each record field a unique script-safe
 * name and reads values, captions and related-table captions through those names.
 */
namespace AlveZa
{
   using System;
   using System.IO;
   using System.Collections.Generic;
   using System.Windows.Forms;
   using System.Diagnostics;
   using System.Text.RegularExpressions;
   using System.Linq;
   using System.Reflection;
   using System.Linq.Expressions;
   using System.Resources;
   using System.Globalization;
   using System.Text;
   using System.Dynamic;
   using TalraRen;
   using AlveZa;
   using Jint;
   using Jint.Runtime;
   using Jint.Native;
   using Jint.Native.Object;
   using Jint.Runtime.Descriptors;
   using Jint.Native.Function;
   using Microsoft.Dynamics.Nav.Runtime;
   using Microsoft.Dynamics.Nav.Types;

   #region AlveZa - Report
    public partial class Report
    {
        /// <summary>
        /// An override set through SetCaptionOverride wins. Otherwise the environment's caption is
        /// used, and an empty string when Env is null or returns null.
        /// </summary>
        public string Caption => localeCode ?? Env?.Caption() ?? String.Empty;
        internal void SetCaptionOverride(string caption) => localeCode = caption;
        public string MyFileVersion => AppInfo.GetFileVersion();
        public string MyAssemblyVersion => AppInfo.GetAssemblyToken();
        public string MyAssemblyName => AppInfo.GetAssemblyShortName();
        public string MyFileName => AppInfo.GetAssemblyLocation();
        /// <summary>
        /// Checks only that the file exists and has a nonzero length. The content is not inspected,
        /// so any non-empty file passes.
        /// </summary>
        public bool IsValidPdf(string fileName)
        {
             if (!File.Exists(fileName))
                return false;
             FileInfo info = new FileInfo(fileName);
             if (info.Length == 0)
                return false;

             return true;
        }

        /// <summary>
        /// When the embedded BuildDate resource does not parse as a date, the current UTC time is
        /// used instead. The result goes to the license factory in CheckLicense.
        /// </summary>
        private DateTime GetBuildDate()
        {
            DateTime date;
            if (!DateTime.TryParse(AlveZa.Properties.Resources.BuildDate, out date))
                date = DateTime.UtcNow;
            return date;
        }

        private static Version GetEntryAssemblyVersion()
        {
            var currentLocation = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (currentLocation != null)
            {
                var info = FileVersionInfo.GetVersionInfo(currentLocation);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            return new Version(11, 0, 0, 0);
        }

        /// <summary>
        /// This accessor and the five below return fields that CheckLicense, CheckOsVersion and
        /// CheckAssemblyVersion fill in. Each returns its default until those checks have run.
        /// </summary>
        private string GetVersionWarningText() => timeZoneId ?? string.Empty;
        private bool IsVersionWarned() => isDirty;
        private string GetExpiryWarningText() => formatName ?? string.Empty;
        private string GetExpiryActionText() => currencyCode ?? string.Empty;
        private string GetExpiryNoteText() => numberFormat ?? string.Empty;
        private bool IsExpiringSoonFlag() => hasCaptions;
        internal void SetTrialMessage(string trialMessage) => sessionUser = trialMessage;
        public string TrialMessage => sessionUser ?? string.Empty;
        /// <summary>
        /// True when CheckLicense produced no license object, because it sets isLicensed to license
        /// == null.
        /// </summary>
        public bool TrialMode => isLicensed;
        public string LicenseText
        {
            get
            {
                // A missing license triggers CheckLicense. If no license is created, every later
                // read retries the check and returns an empty string.
                try 
                {
                    if (license == null)
                        CheckLicense();
                    if (license == null)
                        return string.Empty;
                    var product = license.Licensee;
                    // The suffix showing the user count is added only for a positive count. The
                    // last lookup string is chosen by whether the count is exactly 1.
                    if (license.Product.Users > 0)
                        product = product + StringLookup.gp(1335171138) + license.Product.Users.ToString() + StringLookup.gp(1335171269) + (license.Product.Users == 1 ? StringLookup.gp(1335200401) : StringLookup.gp(1335166622));
                    // DateTime.MinValue marks a license with no end date, so no validity suffix is
                    // added for it.
                    if (license.ValidTo != DateTime.MinValue)
                        product = product + StringLookup.gp(1335200414) + license.ValidTo.ToString(StringLookup.gp(1335166478));
                    return product;
                } 
                catch(Exception e)
                {
                    // The error goes to the event log with id 16 and is rethrown, so callers still
                    // see the original exception.
                    WriteEventLog(e.Message, EventLogEntryType.Error, 16);
                    throw;
                }
            }
        }
        /// <summary>
        /// Runs the license check and stores its results in fields that the warning and trial
        /// accessors read later.
        /// </summary>
        private void CheckLicense()
        {
            // Cleared first so that a failed CreateLicense leaves license null rather than a value
            // from an earlier check.
            license = null; 
            try
            {
               // The factory also returns, through its out parameter, the text that TrialMessage
               // exposes.
               license =  this.Env.CreateLicense(ready, GetBuildDate(), AlveZa.Properties.Resources.Blacklist, out sessionUser);
            } catch(Exception e) 
            {
               // When the factory throws, the exception message, with a lookup prefix, becomes the
               // trial message.
               sessionUser = StringLookup.gp(1335200497) + e.Message;
            }
            isLicensed = license == null;  
            // Both environment checks run whether or not a license exists. CheckAssemblyVersion
            // runs second, so its text replaces the OS text when both apply.
            CheckOsVersion();
            CheckAssemblyVersion();
            if (!isLicensed)
            {
                if (license.ValidTo != DateTime.MinValue)
                {
                    // The cast truncates toward zero. For example, 5.6 days remaining gives 5, and
                    // part of a day, past or future, gives 0.
                    var daysLeft = (int)(license.ValidTo - DateTime.Now).TotalDays;
                    // Fewer than 21 whole days left turns on the expiry warning: hasCaptions is
                    // set and the three expiry texts are filled.
                    if (daysLeft < 21)
                    {
                        string dayCountText;
                        if (daysLeft == 0)
                            dayCountText = StringLookup.gp(1335200309);
                        else
                            dayCountText =  String.Format(StringLookup.gp(1335200294), daysLeft+1);
                        hasCaptions = true;
                        formatName = String.Format(StringLookup.gp(1335200276), dayCountText);
                        currencyCode = StringLookup.gp(1335200357);
                        numberFormat = StringLookup.gp(1335202236);
                    }
                }
            }
            else 
            {
                // With no license, a warning with event id 18 records the trial message.
                WriteEventLog(StringLookup.gp(1335200344) + sessionUser, EventLogEntryType.Warning, 18);
            }
        }   
     
        /// <summary>
        /// Only major.minor is compared, so 10.0 with any build number passes and 10.1 or 11.0 sets
        /// the version warning.
        /// </summary>
        private void CheckOsVersion()
        {
            var osVersion = WindowsHelper.OSVersion;
            if (new Version(osVersion.Major, osVersion.Minor).CompareTo(new Version(10, 0)) > 0)
            {
                isDirty = true;
                timeZoneId = String.Format(StringLookup.gp(1335200333), osVersion.Major, osVersion.Minor);
            }
        }
        private void CheckAssemblyVersion()
        {
            var bcVersion = GetEntryAssemblyVersion();
            // Any entry assembly whose major.minor is above 21.0 sets the version warning and
            // replaces an earlier OS warning text.
            if (new Version(bcVersion.Major, bcVersion.Minor).CompareTo(new Version(21, 0)) > 0)
            {
                isDirty = true;
                timeZoneId = String.Format(StringLookup.gp(1335200223), bcVersion.Major, bcVersion.Minor);
            }
        }

        /// <summary>
        /// Registers the event source on first use, then writes the entry.
        /// </summary>
        internal static void WriteEventLog(string text, EventLogEntryType entryType, int eventId)
        {
            try
            {
                string sSource = StringLookup.gp(1335219384);
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, StringLookup.gp(1335200108));
                EventLog.WriteEntry(sSource, text, entryType, eventId);
            }
            catch (Exception)
            {
            }
        }
        public string Lookup(string DataItemPeriodExternalFieldName, string LookupExternalFieldName = "Name") =>
          Env.JoinText(DataItemPeriodExternalFieldName, LookupExternalFieldName, false);  
        public string vCard(string DataItemPeriodExternalFieldName) => Env.EncodeText(DataItemPeriodExternalFieldName);
       
        /// <summary>
        /// Joins PageCaption, PageNo and PageCount with two lookup separators.
        /// </summary>
        public string Page => PageCaption + StringLookup.gp(1335171269) + PageNo.ToString() + StringLookup.gp(1335225655) + PageCount;

        #region ML
        private string GetMultiLanguageCaption(string id, bool globalLanguage) => MultiLanguageString.GetResourceML(id, Language, GlobalLanguage, globalLanguage);
        #endregion


        #region Error Handling
        /// <summary>
        /// True whenever an error list exists, even an empty one.
        /// </summary>
        public bool HasScriptErrors => errorList != null;
        #endregion

        public string OutputName
        {
            get { return dateFormat; }
            set { dateFormat = value; }
        }
        /// <summary>
        /// Reads and writes the printer's preview-only flag, not a separate field.
        /// </summary>
        public bool IsAzure{ 
            get 
            { 
                return Printer.isPreviewOnly;
            }
            set{ Printer.isPreviewOnly = value;}
        }
        public string PdfMode
        {
            get
            { 
                return Printer.ExportFormat;
            }
            set 
            {    
                Printer.ExportFormat = value;
            }
        }

        /// <summary>
        /// Throws when the entry assembly's major version is 13 or higher. An unknown entry
        /// assembly reports 11, which passes.
        /// </summary>
        public string CaptionClassTranslate(string CaptionExpression)
        {
            var majorVersion = GetEntryAssemblyVersion().Major;
            if (majorVersion >=13)
                throw new Exception(StringLookup.gp(1335200066));
            return this.Env.DecodeText(CaptionExpression);
        }

        /// <summary>
        /// Each access returns a new instance.
        /// </summary>
        public LineTypeOption LineType => new LineTypeOption();
        public ServiceLineTypeOption ServiceLineType => new ServiceLineTypeOption();

        #region Compatibility
        public int GetLanguageID(string LanguageCode) => this.Env.ParseInt(LanguageCode);
        public string AutoFormat(Decimal Decimal, string AutoFormatExpr, int AutoFormatType) => this.Env.FormatDecimal(Decimal, AutoFormatExpr, AutoFormatType);
        /// <summary>
        /// Language and GlobalLanguage simply forward to GetPageCount and GetRowCount. FormatRegion
        /// and GetMultiLanguageCaption use their values as language ids.
        /// </summary>
        public int Language => GetPageCount();
        public int GlobalLanguage => GetRowCount();
        /// <summary>
        /// A custom region set through the setter takes precedence. Otherwise the culture name
        /// comes from GetPageCount() used as an LCID, and CultureInfo.GetCultureInfo throws for an
        /// unknown id.
        /// </summary>
        public string FormatRegion { get { return (Env.GetCustomRegion() != null) ? Env.GetCustomRegion() : System.Globalization.CultureInfo.GetCultureInfo(GetPageCount()).Name; } set { Env.SetCustomRegion(value); } }
        internal bool DecimalCommaNumberFormatting() => Printer.useNativeLayout || this.Env.GetCustomRegion() != null;
        /// <summary>
        /// Builds a check-digit-suffixed id. The card type sets the total length r, and types not
        /// listed, or listed with 0, give an empty string.
        /// </summary>
        public string PaymentId(int IKCardType, string Number)
        {
            int r;
            switch(IKCardType)
            {
                case 1: r = 0; break;
                case 4: r = 16; break;
                case 15: r = 16;break;
                case 41: r = 10; break;
                case 71: r = 15;break;
                case 73: r = 0; break;
                case 75: r = 16; break;
                default : r = 0; break;
            }
            if (r > 0)
            {
                // Pads to r-1 digits, so the check digit makes r. A longer Number is kept whole.
                var num = Number.PadLeft(r-1,'0');
                var m = 2;
                var modBase = string.Empty;
                // Walks from the rightmost digit with weights alternating 2,1,2... and appends
                // each product's decimal text. Summing the characters afterwards therefore adds
                // the digits of two-digit products.
                for (int i = num.Length-1;i >= 0; i--)
                {
                    var x = (num[i]-48)*m;
                    modBase += x.ToString(CultureInfo.InvariantCulture);  // -48 is ascii number offset
                    m = m == 1 ? 2 : 1;
                }
                var modSum = 0;
                for (int i=0; i <modBase.Length; i++)
                    modSum = modSum + modBase[i]-48;
                // Worked example: type 71 (r = 15) with Number "124" pads to 14 characters. The
                // products are 8, 2 and 2, so the sum is 12 and the check digit is 10 - 2 = 8,
                // giving "00000000000124" + "8". A sum ending in 0 gives 10, which is replaced by
                // a lookup string.
                modSum = 10 - modSum % 10;
                string modulus = modSum == 10 ? StringLookup.gp(1335165058) : modSum.ToString(CultureInfo.InvariantCulture);
                return num + modulus;
            }
            else
                return string.Empty;
        }
        /// <summary>
        /// Wraps the card type, the result of PaymentId and the account in alternating lookup
        /// delimiters.
        /// </summary>
        public string FIK(int IKCardType, string Number, string Account) => StringLookup.gp(1335199875) + IKCardType.ToString() + StringLookup.gp(1335199883) + PaymentId(IKCardType, Number) + StringLookup.gp(1335199875) + Account + StringLookup.gp(1335199883);
        #endregion
        #region Custom Defined

        /// <summary>
        /// Falls back to the given name when Env is null or ResolveText returns null.
        /// </summary>
        public string Translate(string name) => this.Env?.ResolveText(name) ?? name;

        /// <summary>
        /// Strips one lookup string and registers every tokenRegex match with the script. The
        /// caption is returned as given, so the registration is the method's effect.
        /// </summary>
        public string ExpressionFormat(string caption, params object[] values)
        {
            var parameters = tokenRegex.Matches(caption.Replace(StringLookup.gp(1335174784), ""));
            foreach (Match p in parameters)
                this.Script.RegisterReference(p.Value);
            return caption;
        }

        /// <summary>
        /// Applies only to PDF, Word, Excel and HTML output; for other output types this does
        /// nothing.
        /// </summary>
        public void SaveAs(string path)
        {
            if (PrinterSettings.OutputType == OutputFormat.PDF || PrinterSettings.OutputType == OutputFormat.Word || PrinterSettings.OutputType == OutputFormat.Excel || PrinterSettings.OutputType == OutputFormat.Html )
            {
                // Refuses to overwrite an existing file and throws with the path in the message.
                if (File.Exists(path))
                    throw new Exception(StringLookup.gp(1335199987) + path + StringLookup.gp(1335199941));
                PrinterSettings.PrintToServerFileName = path;
                // Clearing the stream sends output to the server file name just set.
                PrinterSettings.OutputStream = null;
            }
        }

        // Calculates the date with the specified formula in relation to the specified date.
        public DateTime CalcDate(string formula, DateTime date) => DateFormula.CalcDate(formula, date);

        /// <summary>
        /// Formats DateTime, decimal, int, double, float and Int64 values with the given format and
        /// culture. Any other type uses plain ToString and ignores both.
        /// </summary>
        private string FormatValue(object value, string formatString, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;
            if (value is System.DateTime)
            {
                var date  = (System.DateTime)value;
                // ToLocalTime treats a value of Unspecified kind as UTC, so such dates are shifted
                // by the local offset before formatting.
                date = date.ToLocalTime();
                
                return date.ToString(formatString, culture);
            }
            if (value is decimal)
                 return ((decimal)value).ToString(formatString, culture);
            if (value is int)
                return ((int)value).ToString(formatString, culture);
            if (value is double || value is float)
                 return ((IFormattable)value).ToString(formatString, culture);
            if (value is Int64)
                 return ((Int64)value).ToString(formatString, culture);
            return value.ToString();
        }

        public string DotNetFormat(object value, string formatString, int languageId) => FormatValue(value, formatString, CultureInfo.GetCultureInfo(languageId) );
        /// <summary>
        /// Uses the custom region when one is set, otherwise the culture whose LCID is
        /// Env.GetPageHeight().
        /// </summary>
        public string DotNetFormat(object value, string formatString) =>  FormatValue(value, formatString, this.Env.GetCustomRegion() == null ? CultureInfo.GetCultureInfo(this.Env.GetPageHeight()) : CultureInfo.GetCultureInfo(this.Env.GetCustomRegion()) );
        /// <summary>
        /// The logo prints unless preprinted paper is used, except when PrintTo matches one of two
        /// lookup values.
        /// </summary>
        public bool PrintLogo(bool UsePreprintedPaper) => !UsePreprintedPaper || PrinterSettings.PrintTo == StringLookup.gp(1335178593) || PrinterSettings.PrintTo == StringLookup.gp(1335174830);
        #endregion Custom Defined
        #region Control Flow
        /// <summary>
        /// These three never return normally. Each throws a ReportException carrying its
        /// LoopAction, which the enclosing loop has to catch.
        /// </summary>
        public void Skip() => throw new ReportException(LoopAction.Skip);
        public void Quit() => throw new ReportException(LoopAction.Quit);
        public void Break() => throw new ReportException(LoopAction.Break);
        #endregion

        #region Internal Classes
        /// <summary>
        /// Formats the date's year with a lookup format and replaces that text in dateFormatString
        /// with the same text minus its first two characters.
        /// </summary>
        internal static string ToShortYearFormat(DateTime date, string dateFormatString)
        {
            var fullYearString = date.Year.ToString(StringLookup.gp(1335199777));
            return dateFormatString.Replace(fullYearString, fullYearString.Substring(2));
        }

        /// <summary>
        /// Sequential reader over a block-encoded page stream. The page counter is updated as
        /// NewPage blocks pass, and a forward scan with a cache supplies the total page number.
        /// </summary>
        internal sealed class DataEngine
        {
            private System.IO.BinaryReader reader;

            /// <summary>Opens a page stream at its start and applies its header to the settings.</summary>
            public DataEngine(System.IO.Stream stream, AlveZaPrinterSettings root)
                : this(stream, root, out _, out _)
            {
            }

            /// <summary>
            /// The stream must start with a header block, because ApplyHeader casts the first block
            /// to tHeader. The header's caption and trial message are passed out to the caller.
            /// </summary>
            public DataEngine(System.IO.Stream stream, AlveZaPrinterSettings root, out string caption, out string trialMessage)
            {
                reader = new System.IO.BinaryReader(stream);
                SeekTo(0);
                currentPage = 1;
                (caption, trialMessage) = ApplyHeader(root);
            }

            public System.IO.Stream GetStream() => reader.BaseStream;

            public long GetBlockEndPosition() => blockEndPosition;

            /// <summary>
            /// Also resets blockEndPosition, so GetBlockEndPosition matches the new position until
            /// the next ReadBlock.
            /// </summary>
            public void SeekTo(long value)
            {
                reader.BaseStream.Position = value;
                blockEndPosition = value;
            }

            /// <summary>
            /// Selects which comma-separated alternative ExpandPlaceholders inserts. Only Begin
            /// resets it to 0.
            /// </summary>
            public int copyIndex;

            private long blockEndPosition;

            /// <summary>
            /// Starts at 1 and then follows the PageNo of each NewPage block read.
            /// </summary>
            private int currentPage;
              
            /// <summary>
            /// Copies orientation, duplex, copies and paper-source validation from the first block
            /// into the settings.
            /// </summary>
            private (string,string) ApplyHeader(AlveZaPrinterSettings root)
            {
                var header = (tHeader)ReadBlock();
                root.Landscape = header.Landscape;
                root.Duplex = header.Duplex.ToString();
                root.Copies = header.Copies;
                root.ValidatePaperSource = header.ValidatePaperSource;
                return (header.Caption, header.TrialMessage);
            }

            /// <summary>
            /// Rewinds for another pass and clears the copy index and the page-scan cache before
            /// the header is applied again. The header's caption and trial message are discarded
            /// here.
            /// </summary>
            public void Begin(AlveZaPrinterSettings root)
            {
                SeekTo(0);
                currentPage = 1;
                copyIndex = 0;
                pageScanEnd = 0;
                lastPage = 0;
                ApplyHeader(root);
            }

            /// <summary>
            /// Returns null at the end of the stream. Otherwise it reads one kind byte, lets the
            /// matching block type read its own payload, and records where that block ended.
            /// </summary>
            public object ReadBlock()
            {
                if (reader.BaseStream.Length <= reader.BaseStream.Position)
                    return null;

                var recordType = (ElementKind)reader.ReadByte();
                tBase newObject = null;
                switch (recordType)
                {
                    case ElementKind.Header: newObject = new tHeader(reader); break;
                    case ElementKind.Text: newObject = new tText(reader); break;
                    case ElementKind.Image: newObject = new tImage(reader); break;
                    case ElementKind.StartSection: newObject = new tStartSection(reader); break;
                    case ElementKind.EndSection: newObject = new tEndSection(reader); break;
                    case ElementKind.StartDataItem: newObject = new tStartDataItem(reader); break;
                    case ElementKind.EndDataItem: newObject = new tEndDataItem(reader); break;
                    case ElementKind.NewPage:
                        newObject = new tNewPage(reader);
                        // Reading a NewPage block is what advances currentPage, including during
                        // the look-ahead scan, which is why GetPageNumber saves and restores it.
                        currentPage = ((tNewPage)newObject).PageNo; break;
                    case ElementKind.PaperSource: newObject = new tPaperSource(reader); break;
                    case ElementKind.Shape: newObject = new tShape(reader); break;
                    case ElementKind.RowOffset: newObject = new tRowOffset(reader); break;
                    case ElementKind.Error: newObject = new tError(reader); break;
                    case ElementKind.ImageRef: newObject = new tImageRef(reader); break;
                    case ElementKind.DataSet: newObject = new tDataSet(reader); break;
                    case ElementKind.TrialMode: newObject = new tTrialMode(reader); break;
                    case ElementKind.Watermark: newObject = new tWatermark(reader); break;
                    case ElementKind.EmbeddedImage: newObject = new tEmbeddedImage(reader); break;
                    case ElementKind.Pdf: newObject = new tPdf(reader); break;
                    case ElementKind.SubPdf: newObject = new tSubPdf(reader); break;
                    case ElementKind.PdfRef: newObject = new tPdfRef(reader); break;
                    case ElementKind.AutoFit: newObject = new tAutoFit(reader); break;
                    case ElementKind.HiddenInk: newObject = new tHiddenInk(reader); break;
                    case ElementKind.PageWatermark: newObject = new tPageWatermark(reader); break;
                    default:
                        // An unknown kind byte stops reading with an exception, because the length
                        // of the payload that follows is unknown.
                        throw new Exception(StringLookup.gp(1335180823));
                }
                blockEndPosition = reader.BaseStream.Position;
                return newObject;
            }

            /// <summary>
            /// Lines without the outer lookup marker are returned untouched. Otherwise the
            /// total-page token, the current-page token and the copy-dependent segments are
            /// replaced in that order.
            /// </summary>
            internal string ExpandPlaceholders(string line, bool isLastPage)
            {
                var result = line;
                if (result.Contains(StringLookup.gp(1335180896)))
                {
                    int ipos;
                   if (result.Contains(StringLookup.gp(1335180891)))
                   {
                       // On the last page a fixed lookup string replaces the total, so no
                       // look-ahead scan runs there.
                       var dataitemCount = isLastPage ? StringLookup.gp(1335180724) : GetPageNumber().ToString();
                       result = result.Replace(StringLookup.gp(1335180891), dataitemCount);
                   }
                   if(  result.Contains(StringLookup.gp(1335180732)))
                       result = result.Replace(StringLookup.gp(1335180732), currentPage.ToString());
                   // Each pass cuts a fixed 26 characters at the match position and takes the text
                   // up to the next closing lookup string as the attribute. It then removes the
                   // attribute plus 27 more characters and inserts the chosen value.
                   while ((ipos = result.IndexOf(StringLookup.gp(1335180798))) >= 0)
                   {
                       result = result.Remove(ipos, 26);
                       var endPos = result.IndexOf(StringLookup.gp(1335180696), ipos);
                       var attribute = result.Substring(ipos, endPos - ipos);
                       result = result.Remove(ipos, endPos + 27 - ipos);
                       if (attribute.Contains(","))
                       {
                           var splitValues = attribute.Split(',');
                           // For example, "a,b,c" gives "b" when copyIndex is 1 and an empty
                           // string when copyIndex is 3 or more.
                           attribute = copyIndex >= splitValues.Length ? string.Empty :splitValues[copyIndex];
                           result = result.Insert(ipos, attribute);
                       } else if (copyIndex > 0)
                           result = result.Insert(ipos, attribute);
                   }
                }
                return result;
            }

            /// <summary>
            /// Finds the highest page number ahead of the current position, stopping where page
            /// numbers stop increasing. For example, NewPage 2, 3, then 1 yields 3.
            /// </summary>
            private int GetPageNumber()
            {
               var maxPage = 0;
               var savePosition = reader.BaseStream.Position;
               // Positions at or before pageScanEnd reuse the cached lastPage, so the stream is
               // scanned past any point only once per pass.
               if (savePosition > pageScanEnd)
               {
                    var saveCurrentPage = currentPage;
                    var saveBlockEndPosition = blockEndPosition;
                    object currentObject;
                    while ((currentObject = ReadBlock()) != null)
                    {
                        if (((tBase)currentObject).GetKind() == ElementKind.NewPage)
                        {
                            if (maxPage == 0)
                                maxPage = 1;
                            if(((tNewPage)currentObject).PageNo < maxPage + 1)
                                break;
                            maxPage = ((tNewPage)currentObject).PageNo;
                        }
                        else if (((tBase)currentObject).GetKind() == ElementKind.PdfRef)
                        {
                            if (((tPdfRef)currentObject).PageNo < maxPage)
                                break;
                            maxPage = ((tPdfRef)currentObject).PageNo;
                        }
                        // Updated only for blocks that did not end the scan, so the block that
                        // broke the run is rescanned next time.
                        pageScanEnd = reader.BaseStream.Position;
                    }
                    // Seeks back by the distance read, restoring the saved position; the page and
                    // block-end fields that ReadBlock changed are restored with it.
                    reader.BaseStream.Seek(savePosition - reader.BaseStream.Position, SeekOrigin.Current);
                    currentPage = saveCurrentPage;
                    blockEndPosition = saveBlockEndPosition;
                    lastPage = maxPage;
                }
                else
                    maxPage = lastPage;

               // When the scan found no page blocks, the current page is returned.
               return maxPage != 0 ? maxPage : currentPage ;
            }
            private long pageScanEnd;
            private int lastPage;

            internal void Close2()
            {
                // BinaryReader.Close also closes the underlying stream.
                reader.Close();
            }
        }

        internal partial class NavRecordBase : Address
        {
            internal string ObjectName;
            internal NavReportContext Context;
            internal NavRecord CurrentRecord;
            internal NavRecord sourceRecord;
            internal NavRecordId recordId;
            internal Dictionary<string, string> relatedTables;
            internal string tableCaptionName;
            internal RecordType recordType;
            internal Dictionary<string, string> ValueCache;
            internal Dictionary<string, NCLMetaField> FieldsByName = new Dictionary<string, NCLMetaField>();
            private Dictionary<int, string> fieldTextCache = new Dictionary<int, string>();
            private Dictionary<string, Address.ParsedFormat> SettingsCache = new Dictionary<string, Address.ParsedFormat>();

            /// <summary>
            /// Indexes every non-timestamp field under a script-safe id. Clashing ids get suffixes
            /// 2, 3 and so on, so two fields both mapping to "Amount" become "Amount" and
            /// "Amount2", in metadata order.
            /// </summary>
            internal NavRecordBase(NavReportContext tContext, NavRecord tRecord, string sCaptionID)
            {
                CurrentRecord = tRecord;
                ObjectName = sCaptionID;
                Context = tContext;

                foreach (var recordField in CurrentRecord.MetaTable.Fields)
                {
                    var validId = Utils.CreateValidId(recordField.FieldName);
                    if (recordField.FieldIsTimestamp)
                        continue;
                    var safeValidId = validId;
                    var suffix = 2;
                    while (FieldsByName.ContainsKey(safeValidId))
                    {
                        safeValidId = validId + suffix.ToString();
                        ++suffix;
                    }
                    FieldsByName.Add(safeValidId, recordField);
                }
            }

            private static cd DefaultKindValue = default(cd);
            private static ca DefaultAlignValue = default(ca);

            private static Dictionary<int, int> RelatedTableIds = new Dictionary<int, int>()
            {
                {3, 462},
                {9, 11},
                {10, 463},
                {27, 30},
                {204, 5402},
                {289, 466},
                {292, 1052},
                {318, 316},
                {320, 327},
                {348, 388},
                {560, 561},
                {7500, 7502},
                {7501, 7503}
            };



            /// <summary>
            /// Returns null for null or empty input. Otherwise it maps each entry, in order, to a
            /// field number, accepting numeric strings or field names, and throws naming the table
            /// when a number or name does not exist.
            /// </summary>
            internal int[] FieldNumbers(string[] fieldNameOrNos)
            {
                if (fieldNameOrNos == null || fieldNameOrNos.Length == 0)
                    return null;
                int tField;
                var result = new int[fieldNameOrNos.Length];
                var index = 0;
                foreach (var fieldNameOrNo in fieldNameOrNos)
                {
                    if (StringHelper.IsNumber(fieldNameOrNo))
                    {
                        tField = int.Parse(fieldNameOrNo);
                        NCLMetaField meta;
                        if (!CurrentRecord.MetaTable.TryGetFieldByNo(tField, out meta))
                            throw new Exception(String.Format(StringLookup.gp(1335222105), tField, CurrentRecord.MetaTable.TableId, CurrentRecord.MetaTable.TableName));
                    } else
                    {
                        NCLMetaField meta;
                        if (!CurrentRecord.MetaTable.TryGetFieldByName(fieldNameOrNo, out meta))
                            throw new Exception(String.Format(StringLookup.gp(1335221966), fieldNameOrNo, CurrentRecord.MetaTable.TableId, CurrentRecord.MetaTable.TableName)); 
                        tField = meta.FieldNo;
                    }
                    result[index++] = tField;

                }
                return result;
            }

            internal string FieldCaption(NavRecord record, int fieldNo) => Context.getCaptionClassTranslate(record.ALFieldName(fieldNo), record.TableID, fieldNo) ?? record.ALFieldCaption(fieldNo);

            private string TableCaption(NavRecord record) => Context.getCaptionClassTranslate(ObjectName, record.TableID, 0) ?? record.ALTableCaption;

            /// <summary>
            /// Built once and cached. It stays empty when Context.Handler is null, and keys are
            /// only added for relations to a whole table, with a source table and no source field.
            /// </summary>
            internal Dictionary<string, string> RelatedTableMap()
            {
                if (relatedTables == null)
                {
                    relatedTables = new Dictionary<string, string>();
                    if (Context.Handler != null)
                    {
                        foreach (var recordField in CurrentRecord.MetaTable.Fields)
                        {
                            var fieldName = Utils.CreateValidId(recordField.FieldName);
                            if (recordField.FieldIsTimestamp || recordField.FieldRelations == null)
                                continue;
                            foreach (var fieldRelation in recordField.FieldRelations)
                            {
                                if (fieldRelation.SourceTableId == 0 || fieldRelation.SourceFieldId != 0)
                                    continue;
                                foreach (var captionClass in Utils.FieldRelationsFilter)
                                {
                                    // RunArguments is a shared array; its first slot is
                                    // overwritten with the related table id before each metadata
                                    // lookup through Handler.
                                    Context.RunArguments[0] = fieldRelation.SourceTableId;
                                    var tabRef = (NCLMetaTable)Context.Handler.Invoke(Context.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, Context.RunArguments, CultureInfo.InvariantCulture);
                                    // Key = short external field name + caption-class field name,
                                    // value = the local field name. ReadValue later strips the
                                    // short-name prefix to get the caption class back.
                                    if (tabRef.TryGetFieldByName(captionClass, out NCLMetaField captionField))
                                        if (!relatedTables.ContainsKey(Utils.ShortExternalName(fieldName) + captionClass))
                                            relatedTables.Add(Utils.ShortExternalName(fieldName) + captionClass, fieldName);
                                    // Key = table id + lookup suffix, value = the related table id
                                    // as invariant text. ReadValue recognizes this key by the
                                    // suffix.
                                    var externalTableName = Utils.CreateValidId(tabRef.TableName) + StringLookup.gp(1335166108);
                                    if (!relatedTables.ContainsKey(externalTableName))
                                        relatedTables.Add(externalTableName, tabRef.TableId.ToString(CultureInfo.InvariantCulture));
                                }
                                // For relations to table 4, three specific field names map to
                                // themselves. Dictionary.Add throws ArgumentException if the same
                                // name was already added.
                                if (fieldRelation.SourceTableId == 4)
                                    if (fieldName == StringLookup.gp(1335221643) || fieldName == StringLookup.gp(1335221752) || fieldName == StringLookup.gp(1335221715))
                                        relatedTables.Add(fieldName, fieldName);
                            }
                        }
                    }
                }
                return relatedTables;
            }

            /// <summary>
            /// For three special names, captionClassResult selects the wrapped caption. Otherwise
            /// the value of the first special field is returned, and when it is empty,
            /// Context.record_caption.
            /// </summary>
            public object ReadValue(string fieldName, bool captionClassResult)
            {
                object callResult;
                if (fieldName == StringLookup.gp(1335221643) || fieldName == StringLookup.gp(1335221752) || fieldName == StringLookup.gp(1335221706)) {
                     if (captionClassResult)
                        return GetWrappedCaption(fieldName);
                     callResult =  ReadFormattedValue(StringLookup.gp(1335221643), false);
                     if (callResult.ToString() != string.Empty )
                        return callResult;
                    return Context.record_caption(fieldName);
                }
                // Any other name must be a key of RelatedTableMap, or an exception names it.
                if (!RelatedTableMap().TryGetValue(fieldName, out var fieldValue))
                    throw new Exception(StringLookup.gp(1335221536) + fieldName);
                if (fieldName.EndsWith(StringLookup.gp(1335166108)))
                {
                    // Keys with the table suffix carry a table id. Its caption comes from
                    // caption-class translation, and otherwise from a caption-strings property
                    // read by reflection; the name itself is returned if that property is missing.
                    Context.RunArguments[0] = int.Parse(fieldValue);
                    var tabRef = (NCLMetaTable)Context.Handler.Invoke(Context.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, Context.RunArguments, CultureInfo.InvariantCulture);
                    var caption = Context.getCaptionClassTranslate(tabRef.TableName, tabRef.TableId, 0);
                    if (caption != null)
                        return caption;
                    var pi = tabRef.GetType().GetProperty(StringLookup.gp(1335221529), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    return pi != null ? WordWrap.WrapText(NavReportContext.getCaptionClassTranslate((NCLCaptionStrings)pi.GetValue(tabRef), Context.GetTranslationRoot()), Context.GetTranslationRoot()) : fieldName;
                }
                {
                    // The stored value is the local field name. Removing the length of its short
                    // external name from the key leaves the caption-class suffix that
                    // RelatedTableMap appended.
                    var fieldNo = Utils.ShortExternalName(fieldValue);
                    return GetFieldText(fieldValue, fieldName.Substring(fieldNo.Length), captionClassResult);
                }
            }

            /// <summary>
            /// With safe set, an unknown name returns null; otherwise it throws naming the field
            /// and the object.
            /// </summary>
            internal NCLMetaField FindField(string fieldName, bool safe)
            {
                if (FieldsByName.TryGetValue(fieldName, out var tRecordField))
                    return tRecordField;
                if (safe)
                    return null;
                throw new Exception(string.Format(StringLookup.gp(1335221517), fieldName, ObjectName));
            }

            internal NavValue FindFieldValue(string fieldName, bool safe)
            {
                var tRecordField = FindField(fieldName, safe);
                return tRecordField != null ? CurrentRecord.GetFieldValue(tRecordField.FieldNo) : null;
            }

            internal NavValue ReadNavValue(int fieldNo)
            {
                // For this table and fields 70 and 80 only, the value may be taken from another
                // table when Context reports it installed. Table 8 is filtered on field 6 =
                // translation root, and its first record's field 1 is used as the key.
                if (CurrentRecord.TableID == 6188471 && (fieldNo == 70 || fieldNo == 80) )
                {
                    var reportSelection = (fieldNo == 80? 6188472 : 6188476);
                    if (Context.isNpfExtensionObjectInstalled(reportSelection))
                    {
                        using (var reportSelectionBaseRecord = new NavRecord((NavReport)Context.Owner, 8, default(SecurityFiltering)))
                        {
                            reportSelectionBaseRecord.ALSetRange(6, NavInteger.Create(Context.GetTranslationRoot()));
                            if (reportSelectionBaseRecord.ALFindFirst(default(DataError)))
                            {
                                using (var reportSelectionInstalledRecord = new NavRecord((NavReport)Context.Owner, reportSelection, default(SecurityFiltering)))
                                    if (reportSelectionInstalledRecord.ALGet(default(DataError), new NavValue[] { reportSelectionBaseRecord.GetFieldValue(1) }))
                                        return reportSelectionInstalledRecord.GetFieldValue(80);
                            }
                        }
                    }
                }
                return CurrentRecord.GetFieldValue(fieldNo);
            }

            /// <summary>
            /// The text from the non-public FieldSaveOptionString method is cached per field
            /// number, null included when it is missing or empty. The method is therefore resolved
            /// by reflection at most once per field.
            /// </summary>
            internal NavValue ReadFieldText(object recordFunction, string fieldName, out string existingName)
            {
                var fieldRef = FindField(fieldName, false);
                if (!fieldTextCache.TryGetValue(fieldRef.FieldNo, out existingName))
                {
                    var parameters = new object[] { CurrentRecord, fieldRef.FieldNo, -1 };
                    var foundMethod = recordFunction.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).FirstOrDefault(m => m.Name == "FieldSaveOptionString");
                    var tValue = foundMethod?.Invoke(recordFunction, parameters) as string;
                    existingName = string.IsNullOrEmpty(tValue) ? null : tValue;
                    fieldTextCache.Add(fieldRef.FieldNo, existingName);
                }
                return ReadNavValue(fieldRef.FieldNo);
            }

            internal object GetFieldExtension(string fieldName)
            {
                var fieldRef = FindField(fieldName, false);
                return fieldRef != null ? new FieldExtension(this, fieldRef, fieldName) : null;
            }

            internal object ReadFormattedValue(string fieldName, bool safe)
            {
                var tRecordField = FindField(fieldName, safe);
                if (tRecordField == null)
                    return null;
                var value = ReadNavValue(tRecordField.FieldNo);
                if (value == null)
                    return null;
                // Option values are replaced by their caption text from the field's option
                // metadata before the report conversion.
                if (value.NavType == NavTypeKind.Option)
                    value = NavText.Create(tRecordField.FieldOptionMetadata.GetCaptionFromIndex(value.ToInt32()));
                return Context.ReportFieldValue(value, out Type valueType);
            }

            /// <summary>
            /// Unknown names throw in FindField; otherwise the object is converted to the field's
            /// Nav type and stored on the current record.
            /// </summary>
            internal void WriteFieldValue(string fieldName, object value)
            {
                var tRecordField = FindField(fieldName, false);
                if (tRecordField != null)
                {
                    CurrentRecord.SetFieldValueSafe(tRecordField.FieldNo, tRecordField.FieldNavType,
                       NavValue.CreateNavValueFromObject(tRecordField, value));
                }
            }

            internal string GetWrappedCaption(string fieldName)
            {
                var tRecordField = FindField(fieldName, false);
                if (tRecordField == null)
                    throw new Exception(StringLookup.gp(1335221536) + fieldName);
                var fieldValue = FieldCaption(CurrentRecord, tRecordField.FieldNo);
                return WordWrap.WrapText(fieldValue, Context.GetTranslationRoot());
            }

            internal int GetFieldNo(string fieldName)
            {
                var tRecordField = FindField(fieldName, false);
                return tRecordField?.FieldNo ?? 0;
            }

            /// <summary>
            /// Unknown fields return Default instead of throwing. Known fields return the text of
            /// the report-converted value.
            /// </summary>
            internal override string GetFieldValue(string FieldName, string Default=null)
            {
                var result = FindFieldValue(FieldName, true);
                if (result != null)
                    return Context.ReportFieldValue(result, out Type valueType)?.ToString();
                return Default;
            }
            /// <summary>
            /// Returns true whenever the field exists, even when its value is empty. The delimiter
            /// is written only when skip is already false, and skip is cleared after the first
            /// non-empty value; for example, fields "A", "" and "B" with ", " give "A, B".
            /// </summary>
            private bool AppendField(StringBuilder sb, string sFieldName, string delim, ref bool skip)
            {
                string result;
                if ((result = GetFieldValue(sFieldName, null)) != null)
                {
                    if (result != string.Empty)
                    {
                        sb.Append((skip ? string.Empty : delim) + result);
                        skip = false;
                    }
                    return true;
                }
                return false;
            }
        }
        #endregion

    }
}
#endregion

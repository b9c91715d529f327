/*
 * Connects a report to an external layout designer, finds the newest installed report assembly
 * version for late-bound creation, resolves field and built-in values, and hosts a script engine.
 * Designer traffic goes through a ClientCommunicator created in InitClient, and ConnectDesigner
 * forwards its events to the public OnDesign, OnParameters, OnPreview and OnSave events. The
 * static members keep a process-wide latestVersion, found by scanning two folders for versioned
 * DLLs and refreshed by file watchers, and GetLatest builds a type and assembly name from it.
 * Value lookups dispatch on the source name to built-in report values, Env lookups or script
 * expressions, and the script host is created lazily on first script use.
 */
using DevExpress.Pdf.Drawing;
using AlveZa.ClientHelpers;
using AlveZa.Controls;
using AlveZa.DesignerClientCommunication;
using Microsoft.Dynamics.Nav.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlveZa
{
    // Summary:
    //     Represents a report
    public partial class Report
    {
        #region Private Fields
        private bool designerOpenFlag;
        private string oDataText;
        /// <summary>
        /// Channel to the designer, assigned in InitClient; the members that forward to it need
        /// InitClient to have run first, or they dereference null.
        /// </summary>
        private ClientCommunicator clientLink;
        #endregion

        #region Attributes

        /// <summary>
        /// Created together with the report and exposed read-only through Debug.
        /// </summary>
        internal Debugger debugHost = new Debugger();

        public Debugger Debug => debugHost;

        #endregion

        #region Public Properties

        public bool OpenDesigner
        {
            get => designerOpenFlag;
            set => designerOpenFlag = value;
        }

        /// <summary>
        /// Sent to the designer by ConnectDesigner together with the report definition.
        /// </summary>
        public string OData { get => oDataText; set => oDataText = value; }

        public bool IsCustomLayout
        {
            // False whenever Env is null or is any provider other than a NavReportContext;
            // otherwise the context decides through HasCustomLayout.
            get => Env is NavReportContext context && context.HasCustomLayout();
            set
            {
            }
        }

        /// <summary>
        /// Creates the communicator that allows communication between designer and server
        /// </summary>
        private void InitClient()
        {
            // A new communicator replaces any earlier one, and the event subscriptions
            // ConnectDesigner added to the old instance go with it.
            clientLink = new ClientCommunicator();
        }

        /// <summary>
        /// Returns true if the report id of being modified in designe
        /// </summary>
        public bool PreviewMode => clientLink.PreviewLayout != null;

        /// <summary>
        /// Returns true if the report id asking for paramters in the designer
        /// </summary>
        public bool ParameterMode => clientLink.ParameterMode;

        /// <summary>
        /// Returns true both after connecting and when Env is not a NavReportContext, where there
        /// is nothing to connect to. It returns false only when the context disables the designer
        /// or debugging is off. The four communicator events are wired to the Raise methods before
        /// ConnectedDesign is called, so events raised once the connection exists reach the public
        /// events.
        /// </summary>
        private bool ConnectDesigner()
        {
            var reportImplementation = Env as NavReportContext;
            if (reportImplementation == null) return true;
            if (reportImplementation.IsDesignerDisabled() || !reportImplementation.IsDebugEnabled()) return false; // ignore designer connection

            clientLink.OnDesign += RaiseDesign;
            clientLink.OnParameters += RaiseParameters;
            clientLink.OnPreview += RaisePreview;
            clientLink.OnSave += RaiseSave;

            string computer = reportImplementation.Title;
            // A title starting with "-" is a suffix for the local machine name: on a machine named
            // PC7, the title "-:2" becomes "PC7:2". An empty title passes through unchanged.
            if (computer.Length > 0 && computer.StartsWith("-"))
            {
                computer = Environment.MachineName + computer.Substring(1);
            }
            clientLink.ConnectedDesign(
                reportImplementation.GetDebugGeneration(), reportImplementation.GetDebugPort(), Definition, computer, reportImplementation.Caption3, OData,
                IsCustomLayout, reportImplementation.IsDesignerDisabled());

            return true;
        }

        /// <summary>
        /// The Raise methods check for subscribers first, so a designer message that nobody listens
        /// to is dropped instead of throwing NullReferenceException.
        /// </summary>
        private void RaiseDesign(string request)
        {
            if (OnDesign != null)
                OnDesign(request);
        }

        private void RaiseParameters(string request)
        {
            if (OnParameters != null)
                OnParameters(request);
        }

        private void RaisePreview(string request, string clientId)
        {
            if (OnPreview != null)
            {
                request = request.Replace(@"<Columns>", @"<Columns>");
                OnPreview(request, clientId);
            }
        }

        private void RaiseSave(string request)
        {
            if (OnSave != null)
                OnSave(request);
        }

        /// <summary>
        /// Raised from the communicator's events once ConnectDesigner has subscribed the Raise
        /// methods.
        /// </summary>
        public event DesignEventHandler OnDesign;

        public event ParametersEventHandler OnParameters;

        public event PreviewEventHandler OnPreview;

        public event SaveEventHandler OnSave;

        /// <summary>
        /// Used for local designer communication.
        /// Receives notifications as requests.
        /// </summary>
        /// <param name="request"></param>
        public void HandleRequest(string request)
        {
            clientLink.HandleRequest(request);
        }

        /// <summary>
        /// Used for local designer communication.
        /// Returns latest request.
        /// </summary>
        /// <returns></returns>
        public string GetRequest()
        {
            return clientLink.GetRequest();
        }

        /// <summary>
        /// Used for local designer communication.
        /// Tells if designer is in use so that
        /// XML layout can be used instead of RDLC one.
        /// </summary>
        public bool DesignReport
        {
            get
            {
                // Throws rather than returning false, so callers must test HasDesigner first; that
                // test repeats its file and user checks on every read.
                if (!HasDesigner)
                    throw new Exception("Tried getting designer flag without having designer in AlveZa bin directory");

                return clientLink.DesignReport;
            }
        }

        /// <summary>
        /// Used for local designer communication.
        /// Report parameters as XML string.
        /// </summary>
        public string Parameters
        {
            get => clientLink.Parameters;
            set => clientLink.Parameters = value;
        }

        /// <summary>
        /// Used for local designer communication.
        /// Last bits of generated data as XML string.
        /// </summary>
        public string Data
        {
            get => clientLink.Data;
            set => clientLink.Data = value;
        }

        /// <summary>
        /// Used for local designer communication.
        /// Shows designer.
        /// </summary>
        public void ShowDesigner()
        {
            clientLink.ShowDesigner();
        }

        /// <summary>
        /// Returns true if Designer exists in AlveZa bin directory
        /// </summary>
        public bool HasDesigner
        {
            get
            {
                // Each read repeats every check, so the result can change between reads as the
                // file, its lock or the user list changes.
                var path = DesignerHelper.GetRealDesignerPath();

                // No configured path, or a path with no file behind it, means there is no
                // designer.
                if (string.IsNullOrEmpty(path)) return false;
                if (!File.Exists(path)) return false;

                // A file that another process holds open fails the exclusive open below and counts
                // as absent.
                if (!IsFileAccessible(path))
                    return false;

                // An empty user list admits everyone. Otherwise the current user name must appear
                // in the comma-separated list; entries are trimmed and compared in lower case, so
                // " Admin , user2" admits a user named "admin".
                var designerUsers = DesignerHelper.GetDesignerUsers();
                if (!string.IsNullOrEmpty(designerUsers))
                {
                    var isListed = false;
                    var currentUser = Environment.UserName.ToLower();
                    foreach (var entry in designerUsers.Split(','))
                    {
                        if (currentUser == entry.Trim().ToLower())
                        {
                            isListed = true;
                            break;
                        }
                    }
                    if (!isListed)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Opens the file for reading with FileShare.None and closes it at once. An IOException,
        /// such as a sharing violation while another process has the file open, maps to false;
        /// other exception types thrown by File.Open are not caught here.
        /// </summary>
        private bool IsFileAccessible(string path)
        {
            try
            {
                using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                return true;
            }
            //File is inaccessible.
            catch (IOException)
            {
                return false;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Handed to Env.BindScriptHost when InitScriptHost creates the script engine.
        /// </summary>
        internal Dictionary<string, string> scriptVariables;
        /// <summary>
        /// Null until InitScriptHost runs; HasScriptHost tests it, and ResolveName, Evaluate and
        /// both field resolvers take different paths depending on it.
        /// </summary>
        internal ScriptHost Script;
        /// <summary>
        /// Data provider behind the field and variable lookups below; the designer connection and
        /// custom-layout detection act only when it is a NavReportContext.
        /// </summary>
        internal GroupDataProvider Env;
        private string companyCode;
        private bool isPrinting;
        private bool hasPendingOutput;
        private float drawY;
        private double rowOffsetTotal;
        private DataSection currentSection;
        private bool isClosed;
        private bool isInitialized;
        private int copiesRemaining;
        private tWatermark activeWatermark;
        private PdfDocumentState pdfState;
        private byte[] pdfBytes;
        private int copyCount;
        public AlveZaPrinterSettings Printer;
        private bool suppressEmptyText;
        private OnWriteEventHandler writeHandler;
        private OnWriteEventHandler preSectionHandlers;
        private OnWriteEventHandler postSectionHandlers;
        private bool isPrintingHeader;
        internal bool ready;
        internal int sessionNo;
        internal string sessionKey;
        private bool isLoaded;
        private bool isRendering;
        private DataSource dataSource;
        private DataEngine cursor;
        private bool skipPageIncrement;
        private double currentY;
        private DataItem currentDataItem;
        private bool groupBreak;
        private int currentGroupIndex;
        private bool hasTotals;
        private bool isFirstPass;
        private string lastValue;
        private int columnIndex;
        private SpreadsheetExporter printContext;
        private PrinterDevice captionMap;
        private PrinterDevice captionSource;
        private PrinterDevice exportDevice;
        private PrinterDevice fallbackDevice;

        public Dictionary<string, string> Labels;

        private FieldMap fieldMap;
        private FieldMap footerRenderer;
        private FieldMap pageRenderer;
        private WatermarkProperties watermarkProps;
        private bool usesWatermark;
        private string rdlcPath;
        private string rdlcName;
        private string layoutName;
        private string layoutPath;

        private OnCrossReferencesHandler crossReferenceHandler;
        private OnTotalsEventHandler totalsHandler;
        private OnMessageEventHandler messageHandler;
        public bool MessageOpen = true;
        private OnLoadRdlcEventHandler loadRdlcHandler;
        private OnInitEventHandler initHandler;
        private OnSelectPrinterEventHandler selectPrinterHandler;
        private object syncObject;
        private Dictionary<int, ImageBytes> PageImages;
        private bool imagesLoaded;
        private OnViewEventHandler viewHandler;
        private OnPrintEventHandler printHandler;
        private OnPrintPreviewEventHandler printPreviewHandler;
        private AlveZaPrintPreviewDialog previewDialog;
        private Stream outputStream;
        private List<tError> errorList;
        private List<string> messageList;
        private string firstMessage;
        private string lastMessage;
        private OnPostEventHandler postHandler;
        private bool postInProgress;
        private bool isBusy;
        private Dictionary<int, string> pageNames;
        private string reportKey;
        private string reportLabel;
        private string localeCode;
        private string timeZoneId;
        private bool isDirty;
        private string formatName;
        private string currencyCode;
        private string numberFormat;
        private bool hasCaptions;
        private bool isLicensed;
        private string sessionUser;
        private License license;

        /// <summary>
        /// Standard captions contains standard report labels like Totals, Page No. etc. in correct language
        /// </summary>
        public CurrReportStandardCaptions StandardCaptions;
        private string dateFormat;

        /// <summary>
        /// During InitScriptHost each descriptor becomes a host object through RenderRequest and is
        /// added under its Name; entries added after the host exists are not registered.
        /// </summary>
        internal List<Descriptor> scriptObjects = new List<Descriptor>();

        private bool dirtyFlag;

        /// <summary>
        /// 
        /// </summary>
        protected bool Output = false;

        /// <summary>
        /// Renderinformation of all output
        /// </summary>
        private List<ImageOrPdf> pages = new List<ImageOrPdf>();

        private Dictionary<string, DataItemState> namedSources = new Dictionary<string, DataItemState>();

        private List<tBase> baseItems = new List<tBase>();

        private SynchronizationContext syncContext;

        private readonly ReportDataItems dataItemStore;

        private int pageCounter;

        public Dictionary<string, bool> Columns;
        public Dictionary<string, List<string>> DuplicateSourceColumns;

        private bool hasErrors;
        private string errorText;
        private string outputPath;
        private int exitCode;

        #endregion

        #region Static Fields

        /// <summary>
        /// Newest version found so far; null until the first CreateNavObject or GetVersionString
        /// call, which also starts the folder watchers.
        /// </summary>
        static Version latestVersion = null;
        /// <summary>
        /// Cached on first use together with the version current at that moment, so it keeps
        /// pointing at that version's folder afterward.
        /// </summary>
        static string tempFolderPath = null;
        static string assemblyFolderPath;
        private static object syncLock = new object();

        public static bool UsesEmbededDll = false;

        private static readonly HashSet<string> reservedNames = new HashSet<string>{
            "xlsx",
            "csv",
            "xlsm",
            "docx",
            "docm",
            "docm",
            "pptm",
            };

        private static Dictionary<string, string> sharedLabels = new Dictionary<string, string>();
        private static HashSet<string> sharedNames = new HashSet<string>();
        /// <summary>
        /// Matches one line break of any style; \r\n is listed first, so a CRLF pair counts as a
        /// single break rather than two.
        /// </summary>
        private static Regex tokenRegex = new Regex(@"(?:\r\n|\n|\r)", RegexOptions.Multiline | RegexOptions.Compiled);

        #endregion

        /// <summary>
        /// Construction of the report
        /// </summary>
        /// <param name="ObjectId">Report UD</param>
        /// <param name="LanguageId">LCID number that represents output language</param>
        /// <param name="SerialNumber">Current serial number</param>
        /// <param name="UserId">Person that is currently logged in NAV</param>
        /// <param name="CompanyName">Company that is open in the NAV</param>
        public Report(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName)
            : this(ObjectId, LanguageId, SerialNumber, UserId, CompanyName, new NavReportContext(ObjectId, LanguageId, SerialNumber))
        {
            ((NavReportContext)Env).host = this;
        }

        /// <summary>
        /// Runs once before the type is first used. Embedded resources whose names start with one
        /// of four looked-up prefixes, and end with one looked-up suffix but not another, are
        /// loaded through LoadCompressedAssembly. Any failure is rethrown with a looked-up prefix
        /// and the extracted message; from a static constructor it surfaces as
        /// TypeInitializationException, and the type stays unusable for the rest of the process.
        /// </summary>
        static Report()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                foreach (string resourceName in assembly.GetManifestResourceNames())
                {
                    if (resourceName.StartsWith(StringLookup.Get(1335224323)) || resourceName.StartsWith(StringLookup.Get(1335224441)) ||
                        resourceName.StartsWith(StringLookup.Get(1335224407)) || resourceName.StartsWith(StringLookup.Get(1335224395)))
                    {
                        if (resourceName.EndsWith(StringLookup.Get(1335171928)) && !resourceName.EndsWith(StringLookup.Get(1335226301)))
                        {
                            LoadCompressedAssembly(assembly, resourceName);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new Exception(StringLookup.Get(1335226263) + ExceptionHelper.ExtractMessage(exception));
            }
        }

        #region Version handling

        /// <summary>
        /// Each overload packs its arguments and lets CreateNavObject build the object from the
        /// newest version, so the argument list must match a constructor of that versioned type.
        /// </summary>
        public static object GetLatest(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName)
        {
            object[] args = { ObjectId, LanguageId, SerialNumber, UserId, CompanyName };
            return CreateNavObject(args);
        }

        public static object GetLatest(string reportDefinition)
        {
            object[] args = { reportDefinition };
            return CreateNavObject(args);
        }

        public static object GetLatest()
        {
            object[] args = { };
            return CreateNavObject(args);
        }

        /// <summary>
        /// This method is for checking if we need to use reflection to call AlveZa
        /// code and use the latest version.
        /// NOTE: The result is cached, so the latest version is only found the first
        /// time. So if we are using old version, then we need to restart C/AL code.
        /// </summary>
        private static object CreateNavObject(object[] args)
        {
            // Lazy first-time setup shared with GetVersionString: scan for versions, then watch
            // both folders so later DLL changes update latestVersion.
            if (latestVersion == null)
            {
                RefreshVersion();

                if (GetTempFolder() != null)
                    WatchFolder(GetTempFolder());

                if (GetAssemblyFolder() != null)
                    WatchFolder(GetAssemblyFolder());
            }
            return NavAutomationHelper.CreateDotNetObject(GetVersionString(), "AlveZa.Report_4_2_0_" + latestVersion.ToString().Replace('.', '_'), args);
        }

        /// <summary>
        /// Scans the folder and all of its subfolders and only ever raises latestVersion, which is
        /// why RefreshVersion resets it before scanning.
        /// </summary>
        private static void ReadVersionsFrom(DirectoryInfo folder)
        {
            foreach (var file in folder.GetFiles("AlveZaReport_*.dll", SearchOption.AllDirectories))
            {
                // The file name is "AlveZaReport_" (15 characters) + version + ".dll" (4
                // characters), so the middle part is parsed. Example: "AlveZaReport_4.2.1.0.dll"
                // yields 4.2.1.0. Names that do not parse as a Version are skipped.
                if (Version.TryParse(file.Name.Substring(15, file.Name.Length - 15 - 4), out Version version))
                {
                    if (version > latestVersion)
                    {
                        latestVersion = version;
                    }
                }
            }
        }

        private static string GetTempFolder()
        {
            if (tempFolderPath == null)
            {
                tempFolderPath = Path.GetTempPath() + "AlveZa\\CurrentVersion\\" + latestVersion?.ToString();
            }
            return tempFolderPath;
        }

        private static string GetAssemblyFolder()
        {
            if (assemblyFolderPath == null)
            {
                // GetEntryAssembly can be null, for example when called from unmanaged code, and
                // then no bin folder is used. A null result is not cached, so later calls try
                // again.
                var mainPath = Assembly.GetEntryAssembly()?.Location;
                assemblyFolderPath = mainPath != null ? Path.GetDirectoryName(mainPath) + "\\bin" : null;
            }
            return assemblyFolderPath;
        }

        private static void RefreshVersion()
        {
            // Starts from the running assembly's own version, so a newer DLL that has since been
            // deleted no longer counts after the next refresh.
            latestVersion = Assembly.GetExecutingAssembly().GetName().Version;

            string tempRoot = GetTempFolder();
            DirectoryInfo tempDir = new DirectoryInfo(tempRoot);

            if (tempDir.Exists)
            {
                ReadVersionsFrom(tempDir);
            }

            string mainRoot = GetAssemblyFolder();

            if (mainRoot != null)
            {
                // GetDirectoryName strips the \bin that GetAssemblyFolder appended, and it is
                // appended again here, so this scans the same bin folder.
                var mainDir = new DirectoryInfo(Path.GetDirectoryName(mainRoot) + "\\bin");
                ReadVersionsFrom(mainDir);
            }
        }

        /// <summary>
        /// Events are triggered, when something is happening in folder DLL
        /// tempRoot | mainRoot
        /// </summary>
        private static void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            // Any create, delete or rename of a matching DLL triggers a full rescan of both
            // folders.
            RefreshVersion();
        }

        /// <summary>
        /// Creates a new File Watcher with defined paramters
        /// It checks if we have new file in folder
        /// </summary>
        private static void WatchFolder(string path)
        {
            // A folder that does not exist at this point is never watched, even if it is created
            // later. Only file-name changes of AlveZaReport_*.dll, in the folder or below it,
            // raise events.
            DirectoryInfo dirInfo = new DirectoryInfo(path);

            if (dirInfo.Exists)
            {
                FileSystemWatcher fileSysWatch = new FileSystemWatcher(path)
                {
                    NotifyFilter = System.IO.NotifyFilters.FileName,
                };

                fileSysWatch.Created += OnFolderChanged;
                fileSysWatch.Deleted += OnFolderChanged;
                fileSysWatch.Renamed += OnFolderChanged;

                fileSysWatch.Filter = "AlveZaReport_*.dll";

                fileSysWatch.IncludeSubdirectories = true;
                fileSysWatch.EnableRaisingEvents = true;
            }
        }

        internal static string GetVersionString()
        {
            if (latestVersion == null)
            {
                RefreshVersion();

                if (GetTempFolder() != null)
                    WatchFolder(GetTempFolder());

                if (GetAssemblyFolder() != null)
                    WatchFolder(GetAssemblyFolder());
            }
            return string.Format("AlveZa.PrintingSolution,version={0},culture=neutral,publickeytoken=2623771ef7e05085", latestVersion);
        }

        #endregion

        #region Value resolving

        /// <summary>
        /// Returns display text and a format code for a source and name pair. Source and built-in
        /// field names are upper-cased and compared with looked-up constants, so matching ignores
        /// case. The first source selects built-in report values and the second goes to
        /// Env.ReadFieldValue. Any other source goes to the script engine when a host exists and
        /// Env does not reserve the name; otherwise it goes to Env field lookup. A null result from
        /// any branch throws.
        /// </summary>
        internal object ResolveField(string source, string name, out string format, string formatString)
        {
            object value;
            string upperSource = source.ToUpper();
            if (upperSource == StringLookup.Get(1335226092))
            {
                string field = name.ToUpper();
                if (field == StringLookup.Get(1335225914))
                {
                    format = StringLookup.Get(1335172530);
                    value = PageNo.ToString();
                }
                else if (field == StringLookup.Get(1335225872))
                {
                    format = StringLookup.Get(1335172691);
                    value = PageCaption;
                }
                else if (field == StringLookup.Get(1335225893))
                {
                    format = StringLookup.Get(1335172691);
                    value = UserId;
                }
                else if (field == StringLookup.Get(1335225862))
                {
                    format = StringLookup.Get(1335172691);
                    value = CompanyName;
                }
                else if (field == StringLookup.Get(1335225962))
                {
                    format = StringLookup.Get(1335172696);
                    DateTime today = Env.GetToday();
                    // formatString overrides the default date pattern, and Env's culture formats
                    // the text; with Printer.LocalizeDates set, the text then goes through
                    // ToShortYearFormat.
                    value = today.ToString(formatString ?? StringLookup.Get(1335225807), Env.GetCulture());
                    if (Printer.LocalizeDates)
                        value = ToShortYearFormat(today, (string)value);
                }
                else if (field == StringLookup.Get(1335225942))
                {
                    format = StringLookup.Get(1335172677);
                    DateTime time = Env.GetTime();
                    value = time.ToString(formatString ?? StringLookup.Get(1335165312), Env.GetCulture());
                }
                else if (field == StringLookup.Get(1335225781))
                {
                    format = StringLookup.Get(1335172691);
                    value = PageCount;
                }
                else if (field == StringLookup.Get(1335225765))
                {
                    format = StringLookup.Get(1335172530);
                    value = TotalsCausedBy().ToString();
                }
                else if (field == StringLookup.Get(1335225752))
                {
                    format = StringLookup.Get(1335172691);
                    value = GroupTotalFieldName;
                }
                else if (field == StringLookup.Get(1335225846))
                {
                    format = StringLookup.Get(1335172526);
                    value = ShowOutput.ToString();
                }
                else if (field == StringLookup.Get(1335225923))
                {
                    format = StringLookup.Get(1335172691);
                    value = Name;
                }
                else if (field == StringLookup.Get(1335225829))
                {
                    format = StringLookup.Get(1335172530);
                    value = No.ToString();
                }
                else if (field == StringLookup.Get(1335225836))
                {
                    format = StringLookup.Get(1335172691);
                    value = Caption;
                }
                else if (field == StringLookup.Get(1335225972))
                {
                    format = StringLookup.Get(1335172691);
                    value = CopyCaption;
                }
                else if (field == StringLookup.Get(1335225928))
                {
                    format = StringLookup.Get(1335172691);
                    // Caption, page number and page count joined by two looked-up separators into
                    // one string.
                    value = PageCaption + StringLookup.Get(1335171269) + PageNo.ToString() + StringLookup.Get(1335225655) + PageCount;
                }
                else if (field == StringLookup.Get(1335225822))
                {
                    format = StringLookup.Get(1335172530);
                    value = Printer.CopyNumber.ToString();
                }
                else
                {
                    // An unknown built-in name leaves value null, which triggers the exception
                    // below.
                    format = null;
                    value = null;
                }
            }
            else if (upperSource == StringLookup.Get(1335226051))
            {
                value = Env.ReadFieldValue(name, out format, formatString);
            }
            else if (HasScriptHost() && !Env.IsReservedName(source))
            {
                // Script keys join source and name with a hyphen: source Cust and name No become
                // Cust-No.
                value = FormatValue(source + "-" + name, out format, formatString);
            }
            else
            {
                value = Env.GetFieldValueAndText(source, name, out format, formatString);
            }

            if (value == null)
                throw new Exception(string.Format(StringLookup.Get(1335225661), source, name));

            return value;
        }

        /// <summary>
        /// Typed counterpart of ResolveField with the same dispatch and built-in names, but it
        /// returns raw values such as numbers, DateTime and bool, with no formatting. An unknown
        /// built-in name throws immediately; the other branches may hand null back to the caller.
        /// </summary>
        internal object ResolveHostValue(string source, string name)
        {
            string upperSource = source.ToUpper();
            if (upperSource == StringLookup.Get(1335226092))
            {
                string field = name.ToUpper();
                if (field == StringLookup.Get(1335225914))
                    return PageNo;
                if (field == StringLookup.Get(1335225872))
                    return PageCaption;
                if (field == StringLookup.Get(1335225893))
                    return UserId;
                if (field == StringLookup.Get(1335225862))
                    return CompanyName;
                if (field == StringLookup.Get(1335225962))
                    return Env.GetToday();
                if (field == StringLookup.Get(1335225942))
                    return Env.GetTime();
                if (field == StringLookup.Get(1335225781))
                    return PageCount;
                if (field == StringLookup.Get(1335225765))
                    return TotalsCausedBy();
                if (field == StringLookup.Get(1335225752))
                    return GroupTotalFieldName;
                if (field == StringLookup.Get(1335225846))
                    return ShowOutput;
                if (field == StringLookup.Get(1335225923))
                    return Name;
                if (field == StringLookup.Get(1335225829))
                    return No;
                if (field == StringLookup.Get(1335225836))
                    return Caption;
                if (field == StringLookup.Get(1335225972))
                    return CopyCaption;
                if (field == StringLookup.Get(1335225928))
                    return PageCaption + StringLookup.Get(1335171269) + PageNo.ToString() + StringLookup.Get(1335225655) + PageCount;
                if (field == StringLookup.Get(1335225822))
                    return Printer.CopyNumber;

                throw new Exception(string.Format(StringLookup.Get(1335225661), source, name));
            }

            if (upperSource == StringLookup.Get(1335226051))
                return Env.GetVariable(name);

            // HasScriptHost is already true here, so EvaluateScript reuses the existing host.
            if (HasScriptHost() && !Env.IsReservedName(source))
                return EvaluateScript(source + "-" + name);

            return Env.GetFieldValue(source, name);
        }

        /// <summary>
        /// Returns true when the text is not a plain name: the first character is not a letter, or
        /// some character fails Utils.IsValid. One dot after the first character is allowed and
        /// reported through hasDot; a leading dot or any later dot is checked like other
        /// characters. An empty string returns false with hasDot false.
        /// </summary>
        private bool IsSimpleName(string name, out bool hasDot)
        {
            hasDot = false;
            bool first = true;
            foreach (char character in name)
            {
                if (!first && character == '.' && !hasDot)
                {
                    hasDot = true;
                }
                else if ((first && !Utils.IsLetter(character)) || !Utils.IsValid(character))
                {
                    return true;
                }
                first = false;
            }
            return false;
        }

        /// <summary>
        /// Produces formatted text for a name. Non-plain text, or any call that supplies a format
        /// string, goes to FormatValue. A dotted name is split into source and field for
        /// ResolveField. A bare name first tries Env when a script host exists and falls back to
        /// FormatValue if Env does not find it; without a host it is read only through
        /// Env.ReadFieldValue.
        /// </summary>
        private object ResolveName(string name, out string format, string formatString)
        {
            object value = null;
            format = null;
            if (IsSimpleName(name, out bool hasDot) || formatString != null)
            {
                value = FormatValue(name, out format, formatString);
            }
            else if (hasDot)
            {
                // Only the first two parts are used: Cust.No gives source Cust and field No.
                string[] parts = name.Split('.');
                value = ResolveField(parts[0], parts[1], out format, formatString);
            }
            else if (HasScriptHost())
            {
                // found separates a missing name from a null value, so only a missing name falls
                // through to the script engine.
                value = Env.ReadFieldValueWithFlag(name, out format, out bool found, formatString);
                if (!found)
                    value = FormatValue(name, out format, formatString);
            }
            else
            {
                value = Env.ReadFieldValue(name, out format, formatString);
            }
            return value;
        }

        /// <summary>
        /// Typed counterpart of ResolveName that returns raw values, and a null expression throws.
        /// Its first branch calls EvaluateScript, which creates the script host on demand. After
        /// the first non-plain expression, bare names are therefore tried with Env.GetOptionalValue
        /// before the script engine.
        /// </summary>
        internal object Evaluate(string expression)
        {
            if (expression == null)
                throw new Exception(StringLookup.Get(1335225628));

            object value = null;
            if (IsSimpleName(expression, out bool hasDot))
            {
                value = EvaluateScript(expression);
            }
            else if (hasDot)
            {
                string[] parts = expression.Split('.');
                value = ResolveHostValue(parts[0], parts[1]);
            }
            else if (HasScriptHost())
            {
                value = Env.GetOptionalValue(expression, out bool found);
                if (!found)
                    value = EvaluateScript(expression);
            }
            else
            {
                value = Env.GetVariable(expression);
            }
            return value;
        }

        #endregion

        #region Script handling

        /// <summary>
        /// Builds the script engine once, guarded by Script being null. Script is assigned before
        /// the host objects and setup scripts are added, so a lookup triggered during setup does
        /// not start a second initialization. Culture and time zone come from the report passed in,
        /// and the callers here pass this.
        /// </summary>
        internal void InitScriptHost(Report report)
        {
            if (Script == null)
            {
                Script = new ScriptHost(new CultureInfo(report.GlobalLanguage), report.Env.GetTimeZone());
                // Registers the helper functions and this report under looked-up names, then runs
                // two looked-up setup scripts before Env binds its variables.
                Script.AddHostObject(new ScriptHelperFunctions(report), StringLookup.Get(1335225725), false);
                Script.AddHostObject(this, StringLookup.Get(1335165676), false);
                Script.Execute(StringLookup.Get(1335225685));
                Script.Execute(StringLookup.Get(1335225590));
                Env.BindScriptHost(Script, report.scriptVariables);
                foreach (Descriptor descriptor in scriptObjects)
                {
                    // A descriptor that fails to render is reported through AddError under its
                    // name and skipped, and the remaining descriptors are still registered.
                    try
                    {
                        object hostObject = RenderRequest(descriptor);
                        Script.AddHostObject(hostObject, descriptor.Name, false);
                    }
                    catch (Exception exception)
                    {
                        report.AddError(string.Empty, string.Empty, string.Empty, string.Empty, descriptor.Name, exception.Message);
                    }
                }
            }
        }

        internal bool HasScriptHost()
        {
            return Script != null;
        }

        /// <summary>
        /// Both script entry points initialize the host on demand, so callers need not check
        /// HasScriptHost first.
        /// </summary>
        internal object EvaluateScript(string expression)
        {
            InitScriptHost(this);
            return Script.Evaluate(expression);
        }

        internal void ExecuteScript(string script, string name)
        {
            InitScriptHost(this);
            Script.Execute(script);
        }

        #endregion
    }
}

/*
 * Holds the state and wiring for one report run. The constructors create a DataProvider bridge,
 * printer settings and a ClientCommunicator, and the designer members pass requests to the
 * communicator and relay its design, parameter, preview and save callbacks to subscribers. Each
 * control's source text is routed to one of three places: built-in report values, the Bridge, or a
 * ScriptHost. The ScriptHost is built lazily and loaded with helper objects plus a record object
 * for each section that binds. Script results become formatted strings with a type tag, and
 * helpers decode blobs, compare bitmaps and draw error rows on a page.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace AlveZa
{
    public partial class Report
    {
        #region Fields

        private bool openDesignerFlag;
        private string odataText;
        private bool isCustomLayoutFlag;
        /// <summary>
        /// Set by CreateCommunicator in both parameterized constructors; the parameterless
        /// constructor leaves it null, so members that forward to it need one of the other two
        /// constructors.
        /// </summary>
        private ClientCommunicator clientCommunicator;
        /// <summary>
        /// These four delegates back the public OnDesign, OnParameters, OnPreview and OnSave
        /// events; each is null until something subscribes.
        /// </summary>
        private DesignEventHandler designHandler;
        private ParametersEventHandler parametersHandler;
        private PreviewEventHandler previewHandler;
        private SaveEventHandler saveHandler;
        /// <summary>
        /// Read only when the script host is first built; each descriptor then becomes a named host
        /// object, so later changes are seen only after ReleaseScriptHost.
        /// </summary>
        internal List<DataItemDescriptor> Sections;
        /// <summary>
        /// Null means no script host exists yet; HasScriptHost checks this, and that changes how
        /// ResolveValue and ResolveExpression route bare names.
        /// </summary>
        internal ScriptHost scriptHost;
        /// <summary>
        /// Records whether controlProperties is registered with the current scriptHost; it is
        /// cleared together with the host so a rebuilt host gets the registration again.
        /// </summary>
        private bool hostObjectAdded;
        internal DataProvider Bridge;
        /// <summary>
        /// Cache for CompanyCountryCode; null means the value has not been fetched from the Bridge
        /// yet.
        /// </summary>
        private string companyCountryCodeValue;
        private bool isInitialized;
        /// <summary>
        /// Vertical position for the next error row; zero means the error title and header row have
        /// not been drawn yet.
        /// </summary>
        private float errorRowY;
        private float headerHeight;
        private DataBand layoutInfo;
        private bool isPrinting;
        private bool isPreviewing;
        private int pageNumberOffset;
        public AlveZaPrinterSettings Printer;
        private bool isPrinterReady;
        private OnWriteEventHandler writeHandlerOne;
        private OnWriteEventHandler preSectionHandlers;
        private OnWriteEventHandler postSectionHandlers;
        private bool isLocked;
        internal bool IsUnchecked;
        /// <summary>
        /// Holds the LanguageId argument of the first constructor.
        /// </summary>
        internal int FallbackSize;
        private string displayName;
        private bool isDesignMode;
        private bool isRunning;
        private PrintState printState;
        private BoxState boxState;
        private bool isOutputEnabled;
        private float currentRowY;
        private DataItem currentDataItem;
        private bool isGrouped;
        private int currentGroup;
        private bool isTotalsPending;
        private bool isFirstPage;
        private string serialNumber;
        private int currentPage;
        private AttributeBag headerParams;
        private AttributeBag pageParams;
        private AttributeBag footerParams;
        private AttributeBag bottomBox;
        private ControlInfo headerMargins;
        private ControlInfo footerMargins;
        private WatermarkProperties watermark;
        private bool isWatermarkEnabled;
        private string preReportScript;
        private OnTotalsEventHandler totalsHandler;
        private OnMessageEventHandler messageHandler;
        public bool MessageOpen;
        private OnLoadRdlcEventHandler loadRdlcHandler;
        private OnInitEventHandler initHandler;
        private OnSelectPrinterEventHandler selectPrinterHandler;
        private OnCheckAlveZaClientVersionEventHandler checkVersionHandler;
        private OnClientOperationEventHandler clientOperationHandler;
        private object resultValue;
        private OnViewEventHandler viewHandler;
        private OnPrintEventHandler printHandler;
        private OnPrintPreviewEventHandler printPreviewHandler;
        private AlveZaPrintPreviewDialog printPreviewDialog;
        private Stream dataStream;
        private List<tError> errorList;
        private List<string> warningList;
        private string requestBody;
        private string definitionCache;
        private OnPostEventHandler postHandler;
        private string pageFooterText;
        private bool isDisposed;
        private Dictionary<int, string> stringCache;
        private string ownerName;
        private string reportPath;
        private string printerName;
        private string pageFormat;
        private bool isDirty;
        private string separator;
        private string footerText;
        private string headerText;
        private bool isTrialMode;
        private bool isBatchMode;
        private string exportFormat;
        private License licenseInfo;
        public CurrReportStandardCaptions StandardCaptions;

        internal Debugger debugger = new Debugger();
        /// <summary>
        /// A single instance is reused by every RunControlScript call and reset between runs, so
        /// its values are only valid until the next call.
        /// </summary>
        private ControlProperties controlProperties = new ControlProperties();
        protected bool Output = true;
        private List<Image> images = new List<Image>();
        private List<object> objects = new List<object>();
        private Dictionary<string, PageMetrics> sections = new Dictionary<string, PageMetrics>();
        private List<tBase> elements = new List<tBase>();
        private Dictionary<string, DataItem> dataItems = new Dictionary<string, DataItem>();
        private int currentPageNo = 1;
        private CultureInfo culture = CultureInfo.CurrentCulture;
        private bool forceSinglePage = true;
        /// <summary>
        /// Starts empty, which the definition constructor checks before assigning Definition.
        /// </summary>
        private string definitionText = string.Empty;
        private string dataOverride = string.Empty;
        private int copyCount = 1;

        /// <summary>
        /// Static fields are shared by every Report instance in the process.
        /// </summary>
        private static float cachedDpi = 0f;
        private static Dictionary<string, string> sharedStrings = new Dictionary<string, string>();
        private static HashSet<string> knownNames = new HashSet<string>();

        /// <summary>
        /// Declares the Windows API call that returns the system default locale identifier.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultLCID")]
        internal static extern int GetSystemDefaultLCID();

        #endregion

        #region Constructor

        /// <summary>
        /// Bridge is created first, then the display name, user and company, printer settings,
        /// captions and communicator. Any exception is written to the event log and rethrown, so
        /// the caller still sees the failure.
        /// </summary>
        public Report(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName)
        {
            try
            {
                Bridge = new DataProvider();
                // Strips a leading "Report " prefix: "Report 50000" gives "50000". A value of
                // exactly "Report " is not longer than 7 characters, so it is kept whole.
                if (ObjectId.Length > 7 && ObjectId.Substring(0, 7) == "Report ")
                {
                    displayName = ObjectId.Substring(7);
                }
                else
                {
                    displayName = ObjectId;
                }
                FallbackSize = LanguageId;
                serialNumber = SerialNumber;
                SetUserId(UserId);
                SetCompanyName(CompanyName);
                Printer = new AlveZaPrinterSettings(ObjectId);
                StandardCaptions = new CurrReportStandardCaptions(this);
                CreateCommunicator();
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 8);
                throw;
            }
        }

        /// <summary>
        /// Builds a report from definition text; this constructor sets only Printer (with an empty
        /// id), the definition and the communicator, and leaves Bridge, displayName and
        /// StandardCaptions unset.
        /// </summary>
        public Report(string reportDefinition)
        {
            try
            {
                Printer = new AlveZaPrinterSettings(String.Empty);
                // definitionText is empty from its initializer at this point, so Definition is
                // assigned from the argument.
                if (String.IsNullOrEmpty(definitionText))
                {
                    Definition = reportDefinition;
                }
                CreateCommunicator();
            }
            catch (Exception e)
            {
                WriteEventLog(e.Message, EventLogEntryType.Error, 7);
                throw;
            }
        }

        /// <summary>
        /// Only field initializers run here: no Bridge, Printer or communicator is created.
        /// </summary>
        public Report() { }

        #endregion 
    
		#region Public Properties
        public Debugger Debug { get { return debugger; } }

        public bool OpenDesigner
        {
            get { return openDesignerFlag; }
            set { openDesignerFlag = value; }
        }

        public string OData
        {
            get { return odataText; }
            set { odataText = value; }
        }

        public bool IsCustomLayout
        {
            get { return isCustomLayoutFlag; }
            set { isCustomLayoutFlag = value; }
        }
        #endregion

        #region Debugger Integration
        private void CreateCommunicator()
        {
            clientCommunicator = new ClientCommunicator();
        }

        /// <summary>
        /// True when the communicator holds a preview layout.
        /// </summary>
        public bool PreviewMode { get { return clientCommunicator.PreviewLayout != null; } }

        public bool ParameterMode { get { return clientCommunicator.ParameterMode; } }

        /// <summary>
        /// Subscribes before calling ConnectedDesign so that any callback raised during the
        /// connection is already relayed; calling this twice adds each handler twice and relays
        /// every event twice.
        /// </summary>
        private void ConnectDesignEvents()
        {
            clientCommunicator.OnDesign += RaiseDesignEvent;
            clientCommunicator.OnParameters += RaiseParametersEvent;
            clientCommunicator.OnPreview += RaisePreviewEvent;
            clientCommunicator.OnSave += RaiseSaveEvent;

            // Sends the report's identity, definition, OData text and custom-layout flag from
            // Bridge and this object to the communicator.
            clientCommunicator.ConnectedDesign(Bridge.ReportNo, displayName, Definition, Bridge.ReportId, Bridge.ReportName, OData, IsCustomLayout);
        }

        /// <summary>
        /// Each Raise method forwards a communicator callback only when a subscriber exists, since
        /// invoking a null delegate would throw.
        /// </summary>
        private void RaiseDesignEvent(string xml)
        {
            if (designHandler != null)
            {
                designHandler(xml);
            }
        }

        private void RaiseParametersEvent(string xml)
        {
            if (parametersHandler != null)
            {
                parametersHandler(xml);
            }
        }

        private void RaisePreviewEvent(string filePath, string xml)
        {
            if (previewHandler != null)
            {
                filePath = filePath.Replace("file:///", String.Empty);
                previewHandler(filePath, xml);
            }
        }

        private void RaiseSaveEvent(string xml)
        {
            if (saveHandler != null)
            {
                saveHandler(xml);
            }
        }

        /// <summary>
        /// Custom accessors store subscribers in the private delegates so the Raise methods can
        /// invoke them.
        /// </summary>
        public event DesignEventHandler OnDesign
        {
            add { designHandler += value; }
            remove { designHandler -= value; }
        }

        public event ParametersEventHandler OnParameters
        {
            add { parametersHandler += value; }
            remove { parametersHandler -= value; }
        }

        public event PreviewEventHandler OnPreview
        {
            add { previewHandler += value; }
            remove { previewHandler -= value; }
        }

        public event SaveEventHandler OnSave
        {
            add { saveHandler += value; }
            remove { saveHandler -= value; }
        }

        public void HandleRequest(string request)
        {
            clientCommunicator.HandleRequest(request);
        }

        public string GetRequest()
        {
            return clientCommunicator.GetRequest();
        }

        public bool DesignReport { get { return clientCommunicator.DesignReport; } }

        public string Parameters
        {
            get { return clientCommunicator.Parameters; }
            set { clientCommunicator.Parameters = value; }
        }

        public string Data
        {
            get { return clientCommunicator.Data; }
            set { clientCommunicator.Data = value; }
        }

        public void ShowDesigner()
        {
            clientCommunicator.ShowDesigner();
        }

        /// <summary>
        /// An empty or null resolved path returns false without touching the disk; otherwise the
        /// result depends on whether the file exists.
        /// </summary>
        public bool HasDesigner
        {
            get
            {
                string designerPath = ClientHelpers.DesignerHelper.GetRealDesignerPath();
                if (String.IsNullOrEmpty(designerPath))
                {
                    return false;
                }
                if (!File.Exists(designerPath))
                {
                    return false;
                }                
                return true;                                
            }
        }

        /// <summary>
        /// Opens the file for reading and closes it at once. An IOException, including
        /// file-not-found and sharing conflicts, gives false, while other exceptions such as access
        /// denied propagate to the caller.
        /// </summary>
        private bool CanOpenFileForRead(string filename)
        {
            try
            {
                using (File.Open(filename, FileMode.Open, FileAccess.Read))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        #endregion


        #region ReportBuilder_Base
       
        /// <summary>
        /// Returns a display-ready value and its type tag. The upper-cased data item name picks one
        /// of four routes: built-in report values, a Bridge lookup that throws on failure, the
        /// script host for names the Bridge does not know, or Bridge field conversion. A null
        /// result from any route becomes an exception naming both the item and the expression.
        /// </summary>
        internal object GetFieldValue(string DataItemName, string ControlSourceExpr, out string returnType, string FormatExpr)
        {
            object o;

            string scope = DataItemName.ToUpper();
            if (scope == "<unreadable-01>")
            {
                // Keywords are matched case-insensitively; each gives a string form plus a tag,
                // for example PAGENO gives PageNo.ToString() tagged "number", and an unknown
                // keyword leaves o null so the reference error below is thrown.
                switch (ControlSourceExpr.ToUpper())
                {
                    case "PAGENO":
                        returnType = "number";
                        o = PageNo.ToString();
                        break;
                    case "PAGECAPTION":
                        returnType = "string";
                        o = PageCaption;
                        break;
                    case "USERID":
                        returnType = "string";
                        o = UserId;
                        break;
                    case "COMPANYNAME":
                        returnType = "string";
                        o = CompanyName;
                        break;
                    case "TODAY":
                        returnType = "date";
                        // Without a format expression, "d" gives the short date pattern of the
                        // current culture.
                        o = Bridge.GetClientNow().ToString(FormatExpr ?? "d");
                        break;
                    case "TIME":
                        returnType = "time";
                        o = Bridge.GetClientTimeOnly().ToString(FormatExpr ?? "t");
                        break;
                    case "PAGETOTAL":
                        returnType = "string";
                        o = PageCount;
                        break;
                    case "TOTALSCAUSEDBY":
                        returnType = "number";
                        o = TotalsCausedBy().ToString();
                        break;
                    case "GROUPTOTALFIELDNAME":
                        returnType = "string";
                        o = GroupTotalFieldName;
                        break;
                    case "SHOWOUTPUT":
                        returnType = "boolean";
                        o = ShowOutput.ToString();
                        break;
                    case "NAME":
                        returnType = "string";
                        o = Name;
                        break;
                    case "CAPTION":
                        returnType = "string";
                        o = Caption;
                        break;
                    case "COPYTXT":
                        returnType = "string";
                        o = CopyCaption;
                        break;
                    case "DATAITEMTABLEVIEW":
                        returnType = "string";
                        // Builds text such as "Sales: Page 2 of 5" from the page caption, number
                        // and count.
                        o = PageCaption + ": Page " + PageNo + " of " + PageCount;
                        break;
                    default:
                        returnType = null;
                        o = null;
                        break;
                }
            }
            else if (scope == "<unreadable-02>")
            {
                o = Bridge.GetValueOrThrow(ControlSourceExpr, out returnType, FormatExpr);
            }
            else if (HasScriptHost() && !Bridge.HasDataItemOrElement(DataItemName))
            {
                o = FormatScriptResult(DataItemName + "<unreadable-03>" + ControlSourceExpr, out returnType, FormatExpr);
            }
            else
            {
                o = Bridge.ConvertFieldValue(DataItemName, ControlSourceExpr, out returnType, FormatExpr);
            }
            if (o == null)
            {
                throw new Exception(String.Format(Localized.InvalidReferenceToReportField, DataItemName, ControlSourceExpr));
            }

            return o;
        }

        /// <summary>
        /// Mirrors GetFieldValue with the same routing and the same null check, but it returns raw
        /// values such as int PageNo, DateTime and bool ShowOutput, with no formatting or type tag.
        /// </summary>
        internal object EvaluateFieldValue(string DataItemName, string ControlSourceExpr)
        {
            object o;

            string scope = DataItemName.ToUpper();
            if (scope == "<unreadable-01>")
            {
                switch (ControlSourceExpr.ToUpper())
                {
                    case "PAGENO":
                        o = PageNo;
                        break;
                    case "PAGECAPTION":
                        o = PageCaption;
                        break;
                    case "USERID":
                        o = UserId;
                        break;
                    case "COMPANYNAME":
                        o = CompanyName;
                        break;
                    case "TODAY":
                        o = Bridge.GetClientNow();
                        break;
                    case "TIME":
                        o = Bridge.GetClientTimeOnly();
                        break;
                    case "PAGETOTAL":
                        o = PageCount;
                        break;
                    case "TOTALSCAUSEDBY":
                        o = TotalsCausedBy();
                        break;
                    case "GROUPTOTALFIELDNAME":
                        o = GroupTotalFieldName;
                        break;
                    case "SHOWOUTPUT":
                        o = ShowOutput;
                        break;
                    case "NAME":
                        o = Name;
                        break;
                    case "CAPTION":
                        o = Caption;
                        break;
                    case "COPYTXT":
                        o = CopyCaption;
                        break;
                    case "DATAITEMTABLEVIEW":
                        o = PageCaption + ": Page " + PageNo + " of " + PageCount;
                        break;
                    default:
                        o = null;
                        break;
                }
            }
            else if (scope == "<unreadable-02>")
            {
                o = Bridge.GetRequiredValue(ControlSourceExpr);
            }
            else if (HasScriptHost() && !Bridge.HasDataItemOrElement(DataItemName))
            {
                o = EvaluateScript(DataItemName + "<unreadable-03>" + ControlSourceExpr);
            }
            else
            {
                o = Bridge.ReadFieldValue(DataItemName, ControlSourceExpr);
            }

            if (o == null)
            {
                throw new Exception(String.Format(Localized.InvalidReferenceToReportField, DataItemName, ControlSourceExpr));
            }

            return o;
        } 
        #endregion

        
        #region Controls

        /// <summary>
        /// Returns true as soon as a character fails the checks: a first character that is not a
        /// letter, or any character that Utils.IsValid rejects. By operator precedence, the IsValid
        /// test applies at every position. The first dot after the first character only sets
        /// HasDot, so "Cust.Name" returns false with HasDot true. A second dot, or a leading dot,
        /// falls through to the character tests. An empty string returns false.
        /// </summary>
        private bool IsSimpleIdentifier(string PropertyText, out bool HasDot)
        {
            HasDot = false;
            bool IsFirstLetter = true;
            foreach (char c in PropertyText)
            {
                if (!IsFirstLetter && c == '.' && !HasDot)
                {
                    HasDot = true;
                }
                else if (IsFirstLetter && !Utils.IsLetter(c) || !Utils.IsValid(c))
                {
                    return true;
                }
                IsFirstLetter = false;
            }
            return false;
        }

        /// <summary>
        /// Chooses a route in order: script when the text fails IsSimpleIdentifier or a format is
        /// given; then field lookup for "Item.Field"; then the Bridge first with script as fallback
        /// when a host exists; otherwise a Bridge lookup that throws. A host exists only after some
        /// script has run, so the route for a bare name can change during a run.
        /// </summary>
        private object ResolveValue(string strReportScript, out string returnType, string formatExpr)
        {
            object val = null;
            returnType = null;

            bool hasDot;
            if (IsSimpleIdentifier(strReportScript, out hasDot) || formatExpr != null)
            {
                val = FormatScriptResult(strReportScript, out returnType, formatExpr);
            }
            else if (hasDot)
            {
                // Only the first two parts of the split are used, as data item and field.
                string[] strArrays = strReportScript.Split(new char[] { '.' });
                val = GetFieldValue(strArrays[0], strArrays[1], out returnType, formatExpr);
            }
            else if (HasScriptHost())
            {
                bool value;
                // value reports whether the Bridge found the name; if it did not, the text is
                // evaluated as script.
                val = Bridge.TryConvertFieldValue(strReportScript, out returnType, out value, formatExpr);
                if (!value)
                {
                    val = FormatScriptResult(strReportScript, out returnType, formatExpr);
                }
            }
            else
            {
                val = Bridge.GetValueOrThrow(strReportScript, out returnType, formatExpr);
            }
            return val;
        }

        /// <summary>
        /// Expression counterpart of ResolveValue: same routing without a format, returning raw
        /// values through EvaluateFieldValue and EvaluateScript; null input throws
        /// UnknownControlSourceExpr.
        /// </summary>
        internal object ResolveExpression(string controlSourceExpr)
        {
            if (controlSourceExpr == null)
            {
                throw new Exception(Localized.UnknownControlSourceExpr);
            }
            object o = null;

            bool hasDot;
            if (IsSimpleIdentifier(controlSourceExpr, out hasDot))
            {
                o = EvaluateScript(controlSourceExpr);
            }
            else if (hasDot)
            {
                string[] strArrays = controlSourceExpr.Split(new char[] { '.' });
                o = EvaluateFieldValue(strArrays[0], strArrays[1]);
            }
            else if (HasScriptHost())
            {
                bool found;
                // found is false when the Bridge has no such name, and the text is then run as
                // script.
                o = Bridge.TryReadValue(controlSourceExpr, out found);
                if (!found)
                {
                    o = EvaluateScript(controlSourceExpr);
                }
            }
            else
            {
                o = Bridge.GetRequiredValue(controlSourceExpr);
            }
            return o;
        }

        #endregion

        #region Scripting

        /// <summary>
        /// Builds the host once and keeps it until ReleaseScriptHost. It registers helper functions
        /// bound to the report argument, then this object, then script from the Bridge, then one
        /// record object per section. A section that fails to bind is logged through AddError with
        /// its name and message, and the remaining sections still load.
        /// </summary>
        internal void EnsureScriptHost(Report report)
        {
            if (scriptHost == null)
            {
                scriptHost = new ScriptHost(false);
                scriptHost.AddHostObject(new ScriptHelperFunctions(report), "<unreadable-04>", false);
                scriptHost.AddHostObject(this, "<unreadable-05>", false);
                Bridge.EmitScript(scriptHost);
                if (Sections != null)
                {
                    foreach (DataItemDescriptor item in Sections)
                    {
                        try
                        {
                            RecordType record = CreateRecordType(item);
                            scriptHost.AddHostObject(record, item.Name, false);
                        }
                        catch (Exception ex)
                        {
                            report.AddError(string.Empty, string.Empty, string.Empty, string.Empty, item.Name, ex.Message);
                        }
                    }
                }
            }
        }

        internal bool HasScriptHost()
        {
            return scriptHost != null;
        }

        /// <summary>
        /// Both script entry points create the host on demand before running.
        /// </summary>
        internal object EvaluateScript(string script)
        {
            EnsureScriptHost(this);
            return scriptHost.Evaluate(script);
        }

        internal void ExecuteScript(string script, string name)
        {
            EnsureScriptHost(this);
            scriptHost.Execute(script);
        }

        /// <summary>
        /// Evaluates the script and turns the result into a string plus a type tag. Null gives an
        /// empty string tagged "string". Numbers are formatted with the current culture, for
        /// example 3.14159 as a double gives "3.14" and an int 42 with no format gives "42". Two
        /// special type names keep the value unchanged with their own tag, and any other type falls
        /// back to ToString with "string".
        /// </summary>
        internal object FormatScriptResult(string strReportScript, out string returnType, string formatExpr)
        {
            object value = EvaluateScript(strReportScript);
            if (value == null)
            {
                returnType = "string";
                return string.Empty;
            }

            string type = value.GetType().ToString();
            switch (type)
            {
                case "System.Int32":
                    value = ((int)value).ToString(formatExpr ?? String.Empty);
                    returnType = "number";
                    break;

                case "System.Decimal":
                    value = ((decimal)value).ToString(formatExpr ?? "0.00");
                    returnType = "decimal";
                    break;

                case "System.Double":
                    value = ((double)value).ToString(formatExpr ?? "0.00");
                    returnType = "decimal";
                    break;

                case "System.Single":
                    value = ((float)value).ToString(formatExpr ?? "0.00");
                    returnType = "decimal";
                    break;

                case "System.Int64":
                    value = ((long)value).ToString(formatExpr ?? String.Empty);
                    returnType = "number";
                    break;

                case "System.DateTime":
                    // Without a format, the script texts "Date" and "Time" get the short date and
                    // short time patterns, and any other DateTime uses the general pattern.
                    value = ((DateTime)value).ToString(formatExpr ?? (strReportScript == "Date" ? "d" : strReportScript == "Time" ? "t" : String.Empty));
                    returnType = "date";
                    break;

                case "<unreadable-06>":
                case "<unreadable-07>":
                    returnType = "<unreadable-08>";
                    break;

                default:
                    value = value.ToString();
                    returnType = "string";
                    break;
            }
            return value;            
        }

        /// <summary>
        /// On the first run for a host, the shared controlProperties object is registered; on later
        /// runs it is reset so values from the previous script do not carry over. Callers get the
        /// same instance each time and must read it before the next call.
        /// </summary>
        internal ControlProperties RunControlScript(string script)
        {
            EnsureScriptHost(this);
            if (!hostObjectAdded)
            {
                scriptHost.AddHostObject(controlProperties, "<unreadable-09>", false);
                hostObjectAdded = true;
            }
            else
            {
                controlProperties.Reset();
            }
            scriptHost.Execute(script);
            return controlProperties;
        }

        /// <summary>
        /// Disposes the host and clears both fields, so HasScriptHost turns false and the next
        /// script call rebuilds the host with the current Sections.
        /// </summary>
        internal void ReleaseScriptHost()
        {
            if (scriptHost != null)
            {
                scriptHost.DisposeScriptHost();
                scriptHost = null;
                hostObjectAdded = false;
            }
        }

        #endregion

        #region Dataset

        /// <summary>
        /// Fetched lazily from the Bridge; with no Bridge the cache stays null and is retried on
        /// the next read, and callers get an empty string instead of null. Setting null forces a
        /// new fetch.
        /// </summary>
        public string CompanyCountryCode
        {
            get
            {
                if (companyCountryCodeValue == null)
                {
                    companyCountryCodeValue = Bridge?.GetNavCodeField();
                }
                return companyCountryCodeValue ?? string.Empty;
            }
            set { companyCountryCodeValue = value; }
        }

        /// <summary>
        /// Both request-page texts come from the same Bridge builder, with true for captions and
        /// false for values; each is null when there is no Bridge.
        /// </summary>
        public string RequestPageCaptions
        {
            get { return Bridge?.BuildRequestFormText(true); }
        }

        public string RequestPageValues
        {
            get { return Bridge?.BuildRequestFormText(false); }
        }

        /// <summary>
        /// A null blob gives an empty string. Otherwise the detected format picks the result: a
        /// Bitmap for images, a rendered page for PDF, UTF-16 or code page 1252 text, and UTF-8 for
        /// anything else.
        /// </summary>
        private static object DecodeBlob(byte[] blob)
        {
            if (blob == null)
            {
                return string.Empty;
            }
            MemoryStream stream = new MemoryStream(blob);
            switch (Utils.GetBlobFormat(stream))
            {
                case Utils.BlobFormat.Image:
                    return new Bitmap(stream);
                case Utils.BlobFormat.Pdf:
                    return Utils.PdfImage(blob);
                case Utils.BlobFormat.UTF16:
                    return Encoding.Unicode.GetString(blob);
                case Utils.BlobFormat.Text:
                    return Encoding.GetEncoding(1252).GetString(blob);
                default:
                    return Encoding.UTF8.GetString(blob);
            }
        }

        /// <summary>
        /// Registers a binding for the section on the Bridge with this report and wraps it for the
        /// script host.
        /// </summary>
        internal RecordType CreateRecordType(DataItemDescriptor item)
        {
            return new RecordType(Bridge.RegisterRecordBinding(item, this));
        }

        /// <summary>
        /// Only bitmaps are compared, so any non-bitmap input returns false. A size or pixel format
        /// mismatch returns false before any locking, and the same reference returns true.
        /// </summary>
        private static bool ImagesAreEqual(Image first, Image second)
        {
            Bitmap bitmap1 = first as Bitmap;
            Bitmap bitmap2 = second as Bitmap;
            if (bitmap1 == null || bitmap2 == null)
            {
                return false;
            }
            if (!bitmap1.Size.Equals(bitmap2.Size) || !bitmap1.PixelFormat.Equals(bitmap2.PixelFormat))
            {
                return false;
            }
            if (bitmap1 == bitmap2)
            {
                return true;
            }

            // Bytes to compare are width times height times bits per pixel over 8, for example
            // 10x10 at 32 bits gives 400.
            int byteCount = (int)(bitmap1.Width * bitmap1.Height * Image.GetPixelFormatSize(bitmap1.PixelFormat) / 8f);
            bool equal = true;
            byte[] bytes1 = new byte[byteCount];
            byte[] bytes2 = new byte[byteCount];

            BitmapData data1 = bitmap1.LockBits(new Rectangle(0, 0, bitmap1.Width, bitmap1.Height), ImageLockMode.ReadOnly, bitmap1.PixelFormat);
            BitmapData data2 = bitmap2.LockBits(new Rectangle(0, 0, bitmap2.Width, bitmap2.Height), ImageLockMode.ReadOnly, bitmap2.PixelFormat);
            Marshal.Copy(data1.Scan0, bytes1, 0, byteCount);
            Marshal.Copy(data2.Scan0, bytes2, 0, byteCount);

            // Stops at the first differing byte; both bitmaps are unlocked after the loop whether
            // or not a difference was found.
            for (int i = 0; i < byteCount; i++)
            {
                if (bytes1[i] != bytes2[i])
                {
                    equal = false;
                    break;
                }
            }

            bitmap1.UnlockBits(data1);
            bitmap2.UnlockBits(data2);
            return equal;
        }

        /// <summary>
        /// Draws one error as a row of six text columns, moving right across the row by advancing
        /// rect.X. Null fields print as empty text, and the last column stretches to 8 minus its
        /// starting X. Each row moves errorRowY down by 38.
        /// </summary>
        private void DrawErrorRow(tError error, Graphics graphics, bool bold)
        {
            Brush brush = new SolidBrush(Color.Black);
            // While errorRowY is zero, the title is drawn and the position moves to 40. A bold
            // header row is then drawn by recursion, which does not repeat the title because the
            // position is no longer zero.
            if (errorRowY == 0f)
            {
                graphics.DrawString("<unreadable-10>", new Font("<unreadable-11>", 10f), brush, Printer.BoxF(240f, 0f, 225f, 25f));
                errorRowY = 40f;
                DrawErrorRow(new tError("<unreadable-12>", "<unreadable-13>", "<unreadable-14>", "<unreadable-15>", "<unreadable-16>", "<unreadable-17>"), graphics, true);
            }
            using (Font font = new Font("<unreadable-11>", 6f, bold ? FontStyle.Bold : FontStyle.Regular))
            {
                RectangleF rect = Printer.BoxF(0f, errorRowY, 59f, 38f);
                graphics.DrawString(error.DataItemId == null ? string.Empty : error.DataItemId, font, brush, rect);
                rect.X += 0.6f;
                graphics.DrawString(error.SectionId == null ? string.Empty : error.SectionId, font, brush, rect);
                rect.X += 0.6f;
                rect.Width = 0.69f;
                graphics.DrawString(error.ControlId == null ? string.Empty : error.ControlId, font, brush, rect);
                rect.X += 0.7f;
                // One fixed property label is shown under a different fixed label; any other
                // property is printed unchanged.
                graphics.DrawString(error.Property == null ? string.Empty : error.Property == "<unreadable-18>" ? "<unreadable-19>" : error.Property, font, brush, rect);
                rect.X += 0.7f;
                rect.Width = 2.49f;
                graphics.DrawString(error.Value == null ? string.Empty : error.Value, font, brush, rect);
                rect.X += 2.5f;
                rect.Width = 8f - rect.X;
                graphics.DrawString(error.Error == null ? string.Empty : error.Error, font, brush, rect);
                errorRowY += 38f;
            }
        }

        #endregion
    }
}

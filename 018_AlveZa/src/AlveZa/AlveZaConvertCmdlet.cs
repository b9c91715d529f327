/*
 * Converts the report objects in a NAV/Business Central text or AL object file into new report
 * layouts and writes the changed objects back out, as a PowerShell cmdlet. Binding
 * TableDefinitions loads the shared field table, which every later conversion and symbol step
 * reads. The static constructor must install the FieldTable hooks before that load happens.
 * ProcessRecord parses the input, can inline master report controls, import or export captions,
 * and apply patch or diff files, then generates each layout. For Business Central targets with
 * non-AL input it also runs the text-to-AL conversion and a second layout pass before saving. The
 * thread culture is switched to invariant for the run and restored when saving.
 */
namespace AlveZa
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using static NavReportConvert;
    using static TableUtils;

    /// <summary>
    /// AlveZaConvertCmdlet converts RDL, CLASSIC, NAV3.1 reports to XtraReport format
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "ReportsAlveZaConvert")]
    public class AlveZaConvertCmdlet : PSCmdlet
    {
        /// <summary>
        /// NAV version and convert to specific datalayer
        /// </summary>
        public enum NavCompatibilitySelection
        {
            /// <summary>
            /// Several selections share one underlying value, so they compare equal and cast to the
            /// same Utils.NavCompatibility. For example, Nav2016 equals Nav2015, and Nav2018 and
            /// BCTxt both pass NAV2017 to Generate.
            /// </summary>
            Nav2013 = (int)Utils.NavCompatibility.NAV2013,
            Nav2015 = (int)Utils.NavCompatibility.Nav2015,
            Nav2016 = (int)Utils.NavCompatibility.Nav2015,
            Nav2017 = (int)Utils.NavCompatibility.NAV2017,
            Nav2018 = (int)Utils.NavCompatibility.NAV2017,
            BCTxt = (int)Utils.NavCompatibility.NAV2017,
            BCCloud = (int)Utils.NavCompatibility.BCCloud,
            BCOnPrem = (int)Utils.NavCompatibility.BCOnPrem,
        }

        /// <summary>
        /// A type initializer runs once, before the first instance is created, so every cmdlet
        /// instance in the process uses the same hooks.
        /// </summary>
        static AlveZaConvertCmdlet()
        {
            // These hooks must be set before any FieldTable work (the TableDefinitions setter
            // loads the field table while PowerShell binds the parameter) so that loading and
            // decoding go through the NewFieldTable and AppFile implementations.
            TableUtils.FieldTable.GetInstance = NewFieldTable.NewFieldTableFactory;
            TableUtils.FieldTable.DeserializeJson = NewFieldTable.DeserializeJson;
            TableUtils.FieldTable.DecodeAppFile = AppFile.Decode;
        }

        /// <summary>
        /// Filled through the out parameter of the TableDefinitions setter; every Generate call and
        /// the AppSymbolsReference used by symbol loading, Txt2Al and WithRemover read it.
        /// </summary>
        private FieldTable fieldTable;

        /// <summary>
        /// Stays null until the TableDefinitions setter runs; ProcessRecord returns early without
        /// output while it is null.
        /// </summary>
        private string tableDefinitions = null;

        /// <summary>
        /// Properties
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to txt file with table definitions or url to the Fields webservice exposing page 7702")]
        public string TableDefinitions
        {
            get { return this.tableDefinitions; }
            set
            {
                // A non-null result signals a problem. The value is still stored afterwards, so
                // the cmdlet only warns and conversion proceeds with whatever field table was
                // produced. The warning depends on a case-insensitive "http" check: a web service
                // address gets the generic failure warning, while a path such as
                // C:\defs\Fields.txt gets the returned error text.
                var results = TableUtils.SetAndTestFieldWebServiceUrls(value, out this.fieldTable, out var errors, false, null);
                if (results != null)
                {
                    if (value.ToLower().Contains("http"))
                    {
                        WriteWarning(string.Format("The webservice {0}, failed to return a valid response, the conversion will most likely fail!", value));
                    }
                    else
                    {
                        WriteWarning(string.Format("An error occured: {0}!", results));
                    }
                }

                this.tableDefinitions = value;
            }
        }

        /// <summary>
        /// When false, the report loop in ProcessRecord skips RDL reports; processing-only RDL
        /// reports are skipped either way.
        /// </summary>
        private bool convertRdlcReports = true;

        /// <summary>
        /// Control if RDLC reports should be converted
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool ConvertRdlcReports
        {
            get { return this.convertRdlcReports; }
            set { this.convertRdlcReports = value; }
        }

        /// <summary>
        /// Passed to every Generate call as the caption for the request page option tab.
        /// </summary>
        private string requestPageOptionCaptionML = "Options";
        /// <summary>
        /// Control the default caption for the RequestPage option tab if missing in Classic ReqReport/Nav2013/BC
        /// </summary>
        [Parameter(Mandatory = false)]
        public string RequestPageOptionCaptionML
        {
            get { return this.requestPageOptionCaptionML; }
            set { this.requestPageOptionCaptionML = value; }
        }

        private bool useBCNamedParametersInDataSetFiller = false;
        /// <summary>
        /// Control if named parameters DataSetFiller generation.
        /// </summary>
        [Parameter(Mandatory = false)]
        bool UseBCNamedParametersInDataSetFiller
        {
            get { return this.useBCNamedParametersInDataSetFiller; }
            set { this.useBCNamedParametersInDataSetFiller = value; }
        }

        /// <summary>
        /// Forwarded to Txt2Al and to the final Save call.
        /// </summary>
        private int objectIdDelta = 0;
        /// <summary>
        /// Control the object id range for new report ids
        /// </summary>
        [Parameter(Mandatory = false)]
        public int ObjectIdDelta
        {
            get { return this.objectIdDelta; }
            set { this.objectIdDelta = value; }
        }

        /// <summary>
        /// Only forwarded to Save, which decides how it affects conflicting names.
        /// </summary>
        private bool appendOldId = true;
        /// <summary>
        /// Control if the id of a report should be added to the name of the new Report object in case of id conflicts
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool AppendOldId
        {
            get { return this.appendOldId; }
            set { this.appendOldId = value; }
        }

        /// <summary>
        /// Read only in the second generation pass, which runs only when text input is converted to
        /// AL for a Business Central target.
        /// </summary>
        private bool createCrossReferenceInformation = false;
        /// <summary>
        /// Control if cross reference information should be created for master reports functionality to work
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool CreateCrossReferenceInformation
        {
            get { return this.createCrossReferenceInformation; }
            set { this.createCrossReferenceInformation = value; }
        }


        /// <summary>
        /// Forwarded unchanged to Save.
        /// </summary>
        private string comment;
        /// <summary>
        /// Comment added to new/changed objects. Use # as alias for the object being changed ex. add new table width comment "AlveZa.Reports - #"
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Comment
        {
            get { return this.comment; }
            set { this.comment = value; }
        }

        /// <summary>
        /// When set, each converted report gets its own ConversionHelper built from this file name.
        /// </summary>
        private string findReplace;
        /// <summary>
        /// XmlReplace file name used to replace Expressions after conversion has finished
        /// </summary>
        [Parameter(Mandatory = false)]
        public string FindReplace
        {
            get { return this.findReplace; }
            set { this.findReplace = value; }
        }

        /// <summary>
        /// A path to a report object file that is parsed into the master report lookup. A non-empty
        /// value also forces the edited Controls XML to be serialized back into the layout.
        /// </summary>
        private string masterReports = null;
        /// <summary>
        /// Get/Set the definitions of master reports if processing reports with master reports
        /// </summary>
        [Parameter(Mandatory = false)]
        public string MasterReports
        {
            get { return this.masterReports; }
            set { this.masterReports = value; }
        }

        /// <summary>
        /// Has two effects: it strips HasMasterReport from the first ReportUsage node of each
        /// AlveZa report, and it strips MasterReport from every node that was inlined from a
        /// master.
        /// </summary>
        private bool removeMasterReference = false;
        /// <summary>
        /// Get/Set the flag to remove master reference after inlining the report definition with the one from classic report
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool RemoveMasterReference
        {
            get { return this.removeMasterReference; }
            set { this.removeMasterReference = value; }
        }

        /// <summary>
        /// Applied only to ClassicReport objects; every other report type is generated with the
        /// request page enabled.
        /// </summary>
        private bool useRequestPage = false;
        /// <summary>
        /// Control if the request page is used when converting classic reports
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool UseRequestPage
        {
            get { return this.useRequestPage; }
            set { this.useRequestPage = value; }
        }

        /// <summary>
        /// The default only matters if neither NavCompatibility nor Nav2013Compatible is bound.
        /// </summary>
        private AlveZaConvertCmdlet.NavCompatibilitySelection dataLayer = AlveZaConvertCmdlet.NavCompatibilitySelection.BCOnPrem;

        /// <summary>
        ///  What NAV/Business Central version should the new report layout datalayer be compatible with
        /// </summary>
        [Parameter(Mandatory = true)]
        public AlveZaConvertCmdlet.NavCompatibilitySelection NavCompatibility
        {
            get { return this.dataLayer; }
            set { this.dataLayer = value; }
        }

        /// <summary>
        ///  What NAV/Business Central version should the new report layout datalayer be compatible with
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool Nav2013Compatible
        {
            // Reads true only for Nav2013. Setting it false selects Nav2016, which has the same
            // underlying value as Nav2015.
            get { return this.NavCompatibility == NavCompatibilitySelection.Nav2013; }
            set { this.NavCompatibility = value ? NavCompatibilitySelection.Nav2013 : NavCompatibilitySelection.Nav2016; }
        }

        /// <summary>
        /// Input file path
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Path to source file")]
        public string Path { get; set; }

        /// <summary>
        /// Destination file path
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Path to destination file")]
        public string Destination { get; set; }

        /// <summary>
        /// Captions destination file path
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Path to captions destination file")]
        public string ExportCaptions { get; set; }

        /// <summary>
        /// Captions source file path
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Path to captions source file")]
        public string ImportCaptions { get; set; }

        /// <summary>
        /// Generate one file pr. converted source text object
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool SeparateDestinationFiles { get; set; } = false;

        /// <summary>
        /// Control whether to compare pdf of input report file ex. RDLC with converted file
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool ComparePdf { get; set; } = false;

        private string targetDllVersion = null;
        /// <summary>
        /// Control what compiler version to target when debugging report files
        /// </summary>
        [Parameter(Mandatory = false)]
        public string TargetDllVersion
        {
            get { return this.targetDllVersion; }
            set { this.targetDllVersion = value; }
        }

        /// <summary>
        /// When set, a second dictionary is parsed from this file and used as the comparison source
        /// for Diff; the path is also forwarded to Txt2Al.
        /// </summary>
        private string baseline = null;
        /// <summary>
        /// Control what TXT file is the baseline for changed files in a AL extension (TXT2AL)
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Baseline
        {
            get { return this.baseline; }
            set { this.baseline = value; }
        }

        /// <summary>
        /// Forwarded only to Txt2Al.
        /// </summary>
        private bool useAlveZaControlNames = false;
        /// <summary>
        /// Control that we use changes in control/label name (AlveZaReport only), Warning this will create duplicate id's in the output. Use only if you plan to wipe the destination folder before build
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool UseAlveZaControlNames
        {
            get { return this.useAlveZaControlNames; }
            set { this.useAlveZaControlNames = value; }
        }

        /// <summary>
        /// Forwarded only to Txt2Al.
        /// </summary>
        private bool createTranslationFiles = true;
        /// <summary>
        /// Control if we should create XLIFF translation files instead of translateable labels in the generated AL commands
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool CreateTranslationFiles
        {
            get { return this.createTranslationFiles; }
            set { this.createTranslationFiles = value; }
        }
        /// <summary>
        /// Changes in the output wrt. the diff file in the passed directory
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Diff { get; set; }

        /// <summary>
        /// Changes in the input wrt. the patch file in the passed directory
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Patch { get; set; }

        /// <summary>
        /// The default start value forwarded to Txt2Al, which uses it for generated TableExtension
        /// ids.
        /// </summary>
        private int nextExtensionObjectId = 70000000;
        /// <summary>
        /// Used to generate new extension object id's for the generated TableExtension objects from pages
        /// </summary>
        [Parameter(Mandatory = false)]
        public int NextExtensionObjectId
        {
            get { return this.nextExtensionObjectId; }
            set { this.nextExtensionObjectId = value; }
        }

        /// <summary>
        /// Requires TableDefinitions to end in ".app". When every input object is AL, the compiled
        /// state is checked first, and WithRemover runs after all layouts are generated.
        /// </summary>
        private bool removeWith = false;
        /// <summary>
        /// Get/Set whether to convert With-statement/THIS to actual parameter
        /// </summary>
        [Parameter(Mandatory = false)]
        public bool RemoveWith
        {
            get { return this.removeWith; }
            set { this.removeWith = value; }
        }
        
        /// <summary>
        /// Walks the subtree depth first and removes a plain "xmlns" attribute from each element.
        /// It is used after inlining master controls so that copied children do not keep the
        /// namespace declaration attribute of the master document.
        /// </summary>
        private void ClearAttributesIn(XmlNodeList nodeList)
        {
            foreach (XmlNode node in nodeList)
            {
                // Text and other nodes without attributes have a null Attributes collection and
                // are skipped here.
                if (node.Attributes?.GetNamedItem("xmlns") != null)
                {
                    node.Attributes.RemoveNamedItem("xmlns");
                }
                if (node.HasChildNodes)
                {
                    this.ClearAttributesIn(node.ChildNodes);
                }
            }
        }
        
        /// <summary>
        /// Inlines master report controls into the ReportUsage nodes. A MasterReport value of the
        /// form "key,control", such as "50000,Lines", selects the master by number or name and then
        /// the Control whose ControlName is "Lines". That control's children and attributes replace
        /// the node's own, and the node's type and MasterReport attributes are kept.
        /// </summary>
        private void ImportReportUsagesIn(XmlDocument controlsDefinition, Dictionary<string, XmlDocument> masterReports)
        {
            // local-name() matches the element whatever namespace prefix it carries, for example
            // Raptor:ReportUsage.
            var nodes = controlsDefinition.SelectNodes("//*[local-name()='ReportUsage'][@MasterReport]");

            string[] ids;
            
            if (nodes.Count > 0)
            {
                foreach (XmlNode node in nodes)
                {
                    XmlNode masterReportAttribute = node.Attributes.GetNamedItem("MasterReport");
                    XmlNode typeAttribute = node.Attributes.GetNamedItem("type");

                    // Splitting on commas must give exactly two parts: "50000,Lines" passes, while
                    // "50000" or "a,b,c" throw and the whole report fails.
                    ids = masterReportAttribute.Value.Split(new char[] { ',' });
                    if (ids.Length != 2)
                    {
                        throw new Exception(string.Format("The Raptor:ReportUsage element contains an invalid MasterReport attribute: {0}",masterReportAttribute));
                    }

                    // An unknown key leaves the node untouched and raises no error; the
                    // RemoveMasterReference step below is skipped as well.
                    if (masterReports.TryGetValue(ids[0],out XmlDocument masterReport))
                    {
                        var detailReport = masterReport.SelectSingleNode(string.Format("//Control[@ControlName=\"{0}\"]", ids[1]));
                        if (detailReport != null)
                        {
                            // Replacing InnerXml and then calling RemoveAll also detaches type and
                            // MasterReport. The references captured before the loop keep those
                            // attribute nodes so they can be re-added.
                            node.InnerXml = detailReport.InnerXml;
                            node.Attributes.RemoveAll();
                            foreach (XmlNode attr in detailReport.Attributes)
                            {
                                if (attr.Name != "type"  && attr.Name != "MasterReport" && attr.Name != "xmlns")
                                {
                                    // ImportNode is required because the attribute belongs to the
                                    // master's XmlDocument; SetNamedItem rejects nodes from
                                    // another document.
                                    node.Attributes.SetNamedItem(node.OwnerDocument.ImportNode(attr, true));
                                }
                            }
                            if (node.HasChildNodes)
                            {
                                this.ClearAttributesIn(node.ChildNodes);
                            }
                            // Re-adding the original attribute nodes restores the usage's own type
                            // and MasterReport, which the copy loop deliberately left out.
                            node.Attributes.SetNamedItem(typeAttribute);
                            node.Attributes.SetNamedItem(masterReportAttribute);
                        }
                        else
                        {
                            throw new Exception(string.Format("The DETAIL REPORT {1} specified in the REPORT USAGE {0} is missing", ids[1], typeAttribute.Value, ids[0]));
                        }

                        // This runs after the restore, so with the flag set the node ends up
                        // without MasterReport.
                        if (this.removeMasterReference)
                        {
                            node.Attributes.RemoveNamedItem("MasterReport");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ProcessRequest runs the convert
        /// </summary>
        protected override void ProcessRecord()
        {
            LoadNavAssembly.Register();

            // The extension check ignores case, so "Out.AL" gives ".al" and is accepted; any other
            // extension throws before any work is done.
            if (this.Destination != null)
            {
                string extn = System.IO.Path.GetExtension(this.Destination).ToLower();
                if (extn != ".txt" && extn != ".al")
                {
                    throw new Exception("Destination file type should be text (.txt) or AL (.al)");
                }

                if (this.Destination.ToLower().EndsWith(".xml") && this.Path.ToLower().EndsWith(".txt"))
                {
                    throw new Exception("Xml Spreadsheet (.xml) is not a valid dest type when converting from text");
                }
            }

            // Ends the run silently, without a warning, when no table definitions were bound, for
            // example when RunCmdLet is called on an instance that never set them.
            if (this.tableDefinitions == null)
            {
                return;
            }

            // Each master is stored twice, under its number formatted with the invariant culture
            // and under its name, both pointing to one XmlDocument. Dictionary.Add throws on a
            // repeated key, which ends the run before any conversion.
            var masterReports = new Dictionary<string, XmlDocument>();
            if (this.MasterReports != null)
            {
                var masterReportDictionary = new TextObjectDictionary(this.MasterReports, null, "Report", false);
                foreach (var master in masterReportDictionary.Values)
                {
                    // Master objects without an encoded report definition are skipped.
                    var masterDefn = master.GetReportDefinitionBase64();
                    if (masterDefn != null)
                    {
                        string masterReportXml = EncodedReportDefinition.Decode(masterDefn);

                        var doc = new XmlDocument();
                        doc.LoadXml(masterReportXml);
                        masterReports.Add(master.No.ToString(CultureInfo.InvariantCulture), doc);
                        masterReports.Add(master.Name, doc);
                    }
                }
            }

            Version curVer = typeof(AlveZaConvertCmdlet).Assembly.GetName().Version;
            // The user's culture is saved in the static NavReportConvert.CurrentCulture before
            // switching to invariant, so number formatting during conversion does not vary by
            // locale. It is restored from there in the save step's finally block.
            NavReportConvert.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            Version defaultTargetVersion = TalraRen.AddIns.GetTargetDllVersion(null, curVer.ToString());
            Version targetVersion = defaultTargetVersion;
            if (this.TargetDllVersion != null)
            {
                if (this.TargetDllVersion == string.Empty)
                {
                    targetVersion = new Version(0, 0, 0, 0);
                }
                else if (!Version.TryParse(this.TargetDllVersion, out targetVersion))
                {
                    targetVersion = defaultTargetVersion;
                }
            }

            var textDefinition = new TextObjectDictionary(this.Path, targetVersion, "Report", false);
            this.WriteVerbose("AlveZa - Convert Generator version: " + curVer.ToString());
            this.WriteVerbose(string.Format("CodePage {0}", Utils.GetSystemDefaultCodePage()));

            bool createError = false;

            // Directory.Exists returns false for null, so this check passes when ExportCaptions is
            // not given.
            if (Directory.Exists(this.ExportCaptions))
            {
                throw new Exception("Export captions cannot be directory");
            }

            var dictionary = new Dictionary<string, string>();
            // File.Create truncates an existing file, and it is created before any report is
            // converted, so it exists even if every conversion fails.
            var captionFileStream = this.ExportCaptions == null ? null : File.Create(this.ExportCaptions);
            var captionStreamWriter = captionFileStream == null ? null : new StreamWriter(captionFileStream, Encoding.UTF8);

            // Each line is trimmed of spaces and split at its first space into key and caption.
            // For example "50000#Title Sales Invoice" maps "50000#Title" to "Sales Invoice". Lines
            // without a space are ignored, and a repeated key makes Add throw.
            if (this.ImportCaptions != null)
            {
                FileStream captionFileStreamRead = File.OpenRead(this.ImportCaptions);
                StreamReader captionReader = new StreamReader(captionFileStreamRead, Encoding.UTF8);
                while (!captionReader.EndOfStream)
                {
                    string cline = captionReader.ReadLine().Trim(' ');
                    int p = cline.IndexOf(' ');
                    if (p >= 0)
                    {
                        dictionary.Add(cline.Substring(0, p), cline.Substring(p + 1).TrimStart());
                    }
                }
                captionFileStreamRead.Close();
            }

            // Diffs and Patches are created only when their paths are given. With Diff set, the
            // final save is skipped.
            var writer = this.Diff == null ? null : new DiffPatch.Diffs(this.Diff);
            var reader = this.Patch == null ? null : new DiffPatch.Patches(this.Patch);

            TextObjectDictionary diffDictionary = this.Baseline == null ? null : new TextObjectDictionary(this.Baseline, targetVersion, "Report", false);

            // Becomes true only for Business Central targets when at least one input object is not
            // AL, so that text must go through Txt2Al.
            bool textScript = false;

            if (this.NavCompatibility == NavCompatibilitySelection.BCOnPrem || this.NavCompatibility == NavCompatibilitySelection.BCCloud)
            {
                foreach (TextObject o in textDefinition.Values)
                {
                    if (!o.IsAl)
                    {
                        textScript = true;
                        break;
                    }
                }
            }

            // The ".app" check ignores case; without an app file, neither RemoveWith nor
            // text-to-AL conversion can start.
            if ((this.RemoveWith || textScript) && !this.TableDefinitions.ToLower().EndsWith(".app"))
            {
                throw new Exception("You need to provide the BC extension app (.app file) to use option -RemoveWith or if converting to .AL and the input includes TEXT.");
            }

            if (this.RemoveWith && !textScript)
            {
                // A non-null return is an error message, which is thrown to stop the run.
                string checkCompiledState = ExtensionHelper.CheckCompiledState(TableDefinitions, Path);
                if (checkCompiledState != null)
                {
                    throw new Exception(checkCompiledState);
                }
            }

            // With a non-BC target, RemoveWith still passes this point but loads no table symbols.
            if (this.RemoveWith || textScript)
            {
                if (this.NavCompatibility == NavCompatibilitySelection.BCOnPrem || this.NavCompatibility == NavCompatibilitySelection.BCCloud)
                {
                    NavReportConvert.LoadTableSymbols(this.fieldTable.AppSymbolsReference, textDefinition);
                }
            }

            foreach (TextObject o in textDefinition.Values)
            {
                // Only report objects are converted (type compared case-insensitively). RDL
                // reports need ConvertRdlcReports, and processing-only RDL reports are never
                // converted.
                if (o.Type.ToLower() == "report" &&
                    (this.ConvertRdlcReports || o.ReportType != TextObject.ReportTypes.RDLReport) &&
                    o.ReportType != TextObject.ReportTypes.RDLProcessingOnly)
                {
                    this.WriteVerbose(o.Name);
                    // Failures are caught per report and written as non-terminating errors with
                    // the report as target, so the loop continues and only createError records
                    // them.
                    try
                    {
                        string reportXml = null;
                        // Only AlveZaReport objects get their existing layout XML preprocessed;
                        // all other types reach CreateReportDefinitionForConversion with reportXml
                        // null.
                        if (o.ReportType == TextObject.ReportTypes.AlveZaReport)
                        {
                            var encodedDefinition = NavReportConvert.ReportDefinition.GetEncodedReportDefinition(o, this.fieldTable, null);
                            if (encodedDefinition != null)
                            {
                                reportXml = encodedDefinition.XtraReportXml;
                                var ControlsDefinition = new XmlDocument();
                                // Only the text from the first "<Controls>" onward is parsed, so
                                // the document root is the Controls element. If the marker is
                                // missing, IndexOf returns -1 and Substring throws, which fails
                                // just this report.
                                ControlsDefinition.LoadXml(reportXml.Substring(reportXml.IndexOf("<Controls>")));

                                if (this.RemoveMasterReference)
                                {
                                    XmlNodeList nodesToRemoveMasterReference = ControlsDefinition.SelectNodes("//*[local-name()='ReportUsage'][@MasterReport]");

                                    if (nodesToRemoveMasterReference.Count > 0)
                                    {
                                        // Only the first matching node loses HasMasterReport.
                                        nodesToRemoveMasterReference[0].Attributes.RemoveNamedItem("HasMasterReport");
                                    }
                                }

                                this.ImportReportUsagesIn(ControlsDefinition, masterReports);

                                if (this.ImportCaptions != null || this.ExportCaptions != null)
                                {
                                    // Keys have the form "{No}#{TempName}". An imported caption
                                    // overwrites Handle before export writes it, so the exported
                                    // file shows the imported values. Because the thread culture
                                    // is invariant here, o.No is formatted the same way in both
                                    // places.
                                    foreach (XmlNode n in ControlsDefinition.SelectNodes("//*[local-name()='ClassicCaption']"))
                                    {
                                        // A ClassicCaption node without TempName or Handle throws
                                        // a NullReferenceException, which fails this report.
                                        string name = n.Attributes["TempName"].Value;
                                        XmlNode handleAttribute = n.Attributes["Handle"];

                                        if (dictionary.TryGetValue(string.Format("{0}#{1}", o.No.ToString(CultureInfo.InvariantCulture), name), out string caption))
                                        {
                                            handleAttribute.Value = caption;
                                        }

                                        if (captionStreamWriter != null)
                                        {
                                            captionStreamWriter.WriteLine(string.Format("{0}#{1} {2}", o.No, name, handleAttribute.Value));
                                        }
                                    }
                                }

                                if (this.Patch != null)
                                {
                                    // Patch returns a new document, which replaces the working
                                    // copy for all later steps.
                                    ControlsDefinition = reader.Patch(ControlsDefinition, o.Name);
                                }

                                // The layout is rebuilt only when an option could have changed the
                                // document; exporting captions alone does not. The rebuilt string
                                // holds only the parsed Controls fragment.
                                if (this.Patch != null 
                                || this.ImportCaptions != null 
                                || this.RemoveMasterReference 
                                || !string.IsNullOrEmpty(this.MasterReports))
                                {
                                    using (StringWriter sw = new StringWriter())
                                    using (XmlWriter xw = System.Xml.XmlWriter.Create(sw))
                                    {
                                        ControlsDefinition.WriteTo(xw);
                                        xw.Flush();
                                        reportXml = sw.GetStringBuilder().ToString();
                                    }
                                }

                                // With a baseline, the baseline object's generated layout is
                                // compared to the current Controls; objects missing from the
                                // baseline, or without a layout, add no diff entry.
                                if (this.Diff != null)
                                {
                                    var doc2 = new XmlDocument();

                                    if (diffDictionary != null)
                                    {
                                        if (diffDictionary.TryGetValue(o.Name, out TextObject baselineObject))
                                        {
                                            string text = NavReportConvert.ReportDefinition.GetEncodedReportDefinition(baselineObject, this.fieldTable, null)?.XtraReportXml;
                                            if (text != null)
                                            {
                                                doc2.LoadXml(text);

                                                writer.Diff(o.Name, doc2, ControlsDefinition);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // CloneNode(false) copies the root without children; with
                                        // its attributes removed as well, it gives an empty
                                        // document, so all current content shows up as new in the
                                        // diff.
                                        var elem = ControlsDefinition.DocumentElement.CloneNode(false);
                                        elem.Attributes.RemoveAll();
                                        doc2.AppendChild(doc2.ImportNode(elem, false));

                                        writer.Diff(o.Name, doc2, ControlsDefinition);
                                    }
                                }
                            }
                        }
                        // Every qualifying report reaches this call, with reportXml still null for
                        // non-AlveZa types. Cross reference generation is off in this first pass.
                        NavReportConvert.ReportDefinition.CreateReportDefinitionForConversion(o, this.fieldTable, this.findReplace != null ? new ConversionHelper(this.findReplace) : null, reportXml, true)
                        .Generate(o,
                            this.fieldTable,
                            this.RequestPageOptionCaptionML,
                            o.ReportType == TextObject.ReportTypes.ClassicReport ? this.UseRequestPage : true,
                            (Utils.NavCompatibility)this.NavCompatibility,
                            LayoutSyntaxType.Default,
                            targetVersion,
                            textScript,
                            false,
                            false);
                    }
                    catch (NavReportConvert.ReportException ex)
                    {
                        // ReportException carries the converter's own error text and line number,
                        // which are used instead of Message and Source.
                        WriteError(new ErrorRecord(ex, string.Format("Failed unable to convert the report because: {0} ({1})", ex.Error, ex.LineNo), ErrorCategory.ParserError, o));
                        createError = true;
                    }
                    catch (Exception ex)
                    {
                        WriteError(new ErrorRecord(ex, string.Format("Failed unable to convert the report because: {0} ({1})", ex.Message, ex.Source), ErrorCategory.ParserError, o));
                        createError = true;
                    }
                }
            }


            if (textScript)
            {
                // Txt2Al signals failure with a non-null result. The output folder comes from
                // Destination's directory.
                if (Txt2Al.Convert(
                    fieldTable.AppSymbolsReference, 
                    textDefinition,
                    this.ObjectIdDelta,
                    null,
                    null,
                    null,
                    System.IO.Path.GetDirectoryName(this.Destination),
                    this.UseAlveZaControlNames,
                    this.Baseline,
                    this.CreateTranslationFiles,
                    this.NextExtensionObjectId) != null)
                {
                    createError = true;
                }

                if ((this.NavCompatibility == NavCompatibilitySelection.BCOnPrem || this.NavCompatibility == NavCompatibilitySelection.BCCloud))
                {
                    foreach (TextObject o in textDefinition.Values)
                    {
                        // After AL conversion, layouts are generated again for AlveZa reports
                        // that have a text definition, this time with cross reference information
                        // when requested.
                        if (o.ReportType == TextObject.ReportTypes.AlveZaReport &&
                            o.TextDefinition != null)
                        {
                            // The second pass runs without find/replace or preprocessed XML, with
                            // the request page on and the text-script flag off, and adds cross
                            // references only when requested.
                            NavReportConvert.ReportDefinition.CreateReportDefinitionForConversion(o, this.fieldTable, null, null, true)
                            .Generate(o,
                                this.fieldTable,
                                this.RequestPageOptionCaptionML,
                                true,
                                (Utils.NavCompatibility)this.NavCompatibility,
                                LayoutSyntaxType.Default,
                                targetVersion,
                                false,
                                this.CreateCrossReferenceInformation,
                                false);
                        }
                    }
                }
            }

            // WithRemover signals failure by returning false, the opposite of Txt2Al.
            // Short-circuit evaluation means it runs only with RemoveWith.
            if (this.RemoveWith && !WithRemover.Convert(
                fieldTable.AppSymbolsReference,
                textDefinition, 
                textScript, 
                null))
            {
                createError = true;
            }

            if (writer != null)
            {
                // End is called once, after every report has added its diff.
                writer.End();
            }

            if (captionFileStream != null)
            {
                // The writer is flushed before its stream is closed, so buffered caption lines are
                // written to the file.
                captionStreamWriter.Flush();
                captionFileStream.Close();
            }

            // In Diff mode nothing is saved and this block does not run.
            if (this.Diff == null)
            {
                try
                {
                    if (Destination == null)
                    {
                        // A missing Destination is only detected here, after all conversion work;
                        // the exception becomes a write error through the catch below.
                        throw new Exception("The destination needs to be provided if converting reports");
                    }

                    // save text output
                    textDefinition.Save(this.Destination, this.Path, this.SeparateDestinationFiles, null, this.ObjectIdDelta, this.AppendOldId, this.Comment);
                }
                catch (Exception ex)
                {
                    createError = true;
                    WriteError(new ErrorRecord(ex, string.Format("{0} while converting file", ex.Message), ErrorCategory.WriteError, this));
                }
                finally
                {
                    // Puts back the culture saved before conversion, whether or not Save
                    // succeeded.
                    System.Threading.Thread.CurrentThread.CurrentCulture = NavReportConvert.CurrentCulture;
                }
            }

            // Per-report errors do not stop the cmdlet; this single warning summarizes them after
            // the run.
            if (createError)
            {
                WriteWarning("Errors have been registered while converting. See the errorlogs carefully to determine the severity. A broken output can cause compile errors.");
            }
            else
            {
                WriteVerbose("The Convert step completed");
            }
        }

        /// <summary>
        /// RunCmdLet() runs
        /// </summary>
        public void RunCmdLet()
        {
            // Runs the conversion by calling ProcessRecord directly; with ComparePdf set, it
            // throws NotImplementedException instead of converting.
            if (this.ComparePdf)
            {
                throw new System.NotImplementedException("Nothing implemented here");
            }
            else
            {
                ProcessRecord();
            }
        }
    }
}

/*
 * Converts report objects and AL source trees for the AlveZa converter, either from the Windows
 * Forms dialog or, with the Cloud2OnPrem command line, as a batch that builds several BC version
 * trees. ConvertReports resolves symbols, loads the text objects, generates a report definition
 * per object, optionally runs the txt-to-AL and WITH-removal passes, and then saves, writing
 * progress and errors into the shared static Log list through WriteMessage. Cloud2OnPrem copies a
 * repository into a BCXX tree and converts its reports with ConvertReports. It then derives BC18,
 * BC16, BC15 and BC14 trees, each copied from the previous one through DirectoryCopy, which
 * rewrites AL text per version with literal replacements, regexes and SelectDefine. Main must
 * create ConvertWin and register the field-table factories before either path runs.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Drawing;

namespace AlveZa
{
    /// <summary>
    /// Every member shown here is static, so the dialog path and the batch path share the same Log,
    /// DPI and ConvertWin state within the process.
    /// </summary>
    public class ReportConvert : NavReportConvert
    {
        /// <summary>
        /// Run log that the UI reads. WriteMessage appends entries in order. ConvertReports assigns
        /// a new list at the start of each run rather than clearing this one, so a reference taken
        /// to the old list keeps the old entries.
        /// </summary>
        public static List<LogTxt> Log = new List<LogTxt>();

        /// <summary>
        /// Kept as text. ConvertReports only checks that it parses as an integer, and a value that
        /// does not parse stops the run before the input is loaded.
        /// </summary>
        public static string DPI = "300";
        public static string OptionsGroup = "Options";
        /// <summary>
        /// Owner window for the status dialog, message boxes and status line in ConvertReports.
        /// Main assigns it before either the UI or Cloud2OnPrem runs, and ConvertReports
        /// dereferences it at once, so it must not be null when ConvertReports is called.
        /// </summary>
        public static Dialog ConvertWin = null;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        internal static extern int GetSystemDefaultLCID();
        /// <summary>
        /// Main calls this on Windows NT major version 6 or later, before any window is created, so
        /// the process is marked DPI aware from the start.
        /// </summary>
        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Appends one coloured entry to Log. The colour is the only severity marker: red for
        /// errors, black for progress and green for the success line. It is also passed as a
        /// logging callback to Txt2Al.Convert.
        /// </summary>
        public static void WriteMessage(System.Drawing.Color c, string Message)
        {
            Log.Add(new LogTxt(c, Message));
        }
        /// <summary>
        /// Opens a fresh output file: any existing file is deleted first, so old contents are never
        /// appended to. The code page is resolved by Encoding.GetEncoding, which throws for an
        /// unknown number, and the result is passed through EncodingHelper.GetSpecialEncoding. The
        /// caller owns the returned writer and must dispose it to flush and close the file.
        /// </summary>
        public static TextWriter CreateTextWriter(string OutputFileName, int CodePage)
        {
            if (File.Exists(OutputFileName)) File.Delete(OutputFileName);
            var Stream = File.Create(OutputFileName);
            return new System.IO.StreamWriter(Stream, EncodingHelper.GetSpecialEncoding(System.Text.Encoding.GetEncoding(CodePage)));
        }

        

        /// <summary>
        /// Flags constructs that the cloud rendering service cannot run: any total-variable
        /// assignment recorded in Report.AssignsTotalVariableInFooter, or the text
        /// CurrReport.PageNo anywhere in the object's definition. If either is found, it sets Error
        /// and logs one red message that lists each case. Error is passed by ref and only ever set
        /// to true here, so an error found earlier for another object is never reset.
        /// </summary>
        private static void CheckForAlErrors(ReportDefinition Report, string textDefinition, ref bool Error)
        {
            var hasCurrReportPageNo = textDefinition.Contains("CurrReport.PageNo");
            if (Report.AssignsTotalVariableInFooter.Count > 0 || hasCurrReportPageNo)
            {
                Error = true;

                var m = "On Business Central Cloud some code constructs are not supported:\r\n";
                if (Report.AssignsTotalVariableInFooter.Count > 0)
                {
                    m += "\tTotal Variables should not be assigned in Footer section - please move the code to OnAfterGetRecord\r\n\t\t";
                    // The names are joined with tabs and a line break, so two footer assignments
                    // appear on separate indented lines under the heading line.
                    m += string.Join("\t\t\r\n", Report.AssignsTotalVariableInFooter) + "\r\n";
                }
                if (hasCurrReportPageNo)
                {
                    m += "\tCurrReport.PageNo is depreciated in al-triggers. The code should be moved to JavaScript in the layout";
                }

                WriteMessage(Color.Red, m);
            }
        }

        /// <summary>
        /// Runs one conversion end to end and reports through Log and ConvertWin instead of a
        /// return value or an exception. A failure before loading shows a message box and returns.
        /// An exception in the main block is shown and ends the run without the closing log line. A
        /// per-object error only sets HasError, so the remaining objects still convert. The order
        /// is fixed: resolve symbols, load the input, generate report definitions, run the
        /// txt-to-AL and layout passes, remove WITH, then save.
        /// </summary>
        public static void ConvertReports(string InputFileName, string WebServiceUrl, string OutputFileName,  bool SeparateOutput, string RequestPageOptionCaptionML, string ReplaceFileName, int ObjectIdDelta, bool UseRequestPage, Utils.NavCompatibility navCompability, bool ConvertRdlcReports, Version targetDllVersion, string Comment = null,  bool UseAlveZaControlNames = false, string baselineFilename = null, bool CreateTranslationFiles = true, bool AppendOldId = true, bool createCrossRefInformation = false, bool convertAutoFormat = false, int nextExtensionObjectId = 70000000, bool removeWith = false, bool formatDatesWithShortYear = false, LayoutSyntaxType layoutSyntaxType = LayoutSyntaxType.Default)
        {
            // The status dialog is shown before the symbols load, so progress is visible during
            // the lookup. The finally block of the main try closes it.
            Status s = new Status(ConvertWin, "Loading symbol information");
            s.Show(ConvertWin);
            ConvertWin.ShowStatus(string.Empty);

            // WebServiceUrl can be a .txt table definition file, an .app symbol package or a web
            // service address, and the error branch below uses the same substring tests to pick
            // its message. A non-null error returns before any log entry is written.
            var error = TableUtils.SetAndTestFieldWebServiceUrls(WebServiceUrl, out var fieldTable, out var testFieldWebServiceState);
            if (error != null)
            {
                if (WebServiceUrl.Contains(".txt"))
                {
                    MessageBox.Show($"Could not open file {WebServiceUrl} containing the table definitions.\r\n\r\n{error}");
                }
                else if (WebServiceUrl.Contains(".app"))
                {
                    MessageBox.Show($"Could not open file {WebServiceUrl} containing the symbol definitions.\n\n{error}");
                }
                else
                {
                    MessageBox.Show($"Could not reach Fields WebService {error}\r\nThe page 7702 needs to be expose as a oData Webs service \"Fields\" and oData web services should be enabled in the admin console");
                }
                return;
            }

            // HasError collects failures from every stage. It only chooses the closing status text
            // and never stops a later stage from running.
            bool HasError = false;
            Log = new List<LogTxt>();

            WriteMessage(Color.Black, "# INITIALIZE");
            WriteMessage(Color.Black, String.Format("Log started {0}", DateTime.Now));
            WriteMessage(Color.Black, "Program version: " + Application.ProductVersion);
            WriteMessage(Color.Black, String.Format("Table definitions: {0}", fieldTable.Url));
            WriteMessage(Color.Black, "Input file: " + InputFileName);
            WriteMessage(Color.Black, "Output file: " + OutputFileName);
            WriteMessage(Color.Black, String.Format("Target DLL Version: {0}", targetDllVersion.ToString()));
            WriteMessage(Color.Black, String.Format("NAV Compatibility: {0}", navCompability.ToString()));
            WriteMessage(Color.Black, String.Format("Convert RDLC Reports: {0}", ConvertRdlcReports ? "Yes" : "No"));
            WriteMessage(Color.Black, String.Format("ObjectIdDelta: {0}", ObjectIdDelta));
            WriteMessage(Color.Black, String.Format("Split output: {0}", SeparateOutput ? "Yes" : "No"));
            WriteMessage(Color.Black, String.Format("RequestPageOptionCaptionML: {0}", RequestPageOptionCaptionML));
            WriteMessage(Color.Black, String.Format("ReplaceFileName: {0}", ReplaceFileName));
            WriteMessage(Color.Black, String.Format("UseRequestPage: {0}", UseRequestPage ? "Yes" : "No"));
            WriteMessage(Color.Black, "");

            WriteMessage(Color.Black, "CONVERT");

            // An empty ReplaceFileName means no replacement file. A named file must exist, and the
            // ConversionHelper built next reads it.
            if (ReplaceFileName != "" && !System.IO.File.Exists(ReplaceFileName))
            {
                MessageBox.Show(String.Format("Replace file {0} does not exist", ReplaceFileName));
                return;
            }


            // One helper instance is shared by every report definition created in both passes
            // below.
            var ch = new ConversionHelper(ReplaceFileName);

            // int.Parse is used only for its exception. The parsed value is discarded and DPI
            // stays a string.
            try
            {
                int.Parse(DPI);
            }
            catch
            {
                MessageBox.Show(String.Format("DPI '{0}' must be a number", DPI));
                return;
            }

            WriteMessage(Color.Black, "Loading text file " + InputFileName);

            try
            {
                // Loads every object from the input path; Cloud2OnPrem passes a wildcard path
                // here. The object count sets the progress range, and each object's Id is later
                // passed to UpdateProgress.
                var TextObjects = new TextObjectDictionary(InputFileName, targetDllVersion);

                s.Maximum = TextObjects.Count;
                s.Text = "Converting objects";
                WriteMessage(Color.Black, String.Format("Converting using codepage {0}", Utils.GetSystemDefaultCodePage()));

                bool hasTxtSourceFile = false;
                bool hasRDLSourceFile = false;

                // The two source-kind flags are computed only for the BC and BCOnPrem targets. For
                // any other target both stay false, which skips the cloud confirmation, the
                // symbol-package requirement for txt input, the txt-to-AL pass and the layout
                // pass.
                if (navCompability == Utils.NavCompatibility.BCOnPrem || navCompability == Utils.NavCompatibility.BC)
                {
                    foreach (var t in TextObjects.Values)
                    {
                        // True when any object is not yet AL: txt input needs a txt-to-AL
                        // conversion.
                        if (!t.IsAl) hasTxtSourceFile = true;
                        // Any object with an RDLC layout or an RDLC path marks the input as having
                        // RDL sources. This flag is used only to decide whether the cloud
                        // confirmation is shown.
                        if (t.RdlcLayout != null || t.RdlcPath != null) hasRDLSourceFile = true;
                    }
                }
                // For the cloud target with txt or RDLC input, the user must confirm the listed
                // limitations. Cancel ends the run here, and the finally block still closes the
                // status dialog.
                if ((navCompability == Utils.NavCompatibility.BC && ((hasTxtSourceFile || hasRDLSourceFile)) && MessageBox.Show(
                        "All AL - code will convert and run when it is converted to Business Central Cloud.\n\n" +
                        "However, because the AlveZa rendering engine runs as a service and not a dll, side - effects in section triggers and CurrReport.PageNo in AL - code is not supported and will give a warning when converted.These constructs can easily be reconstructed in JavaScript, which is run in the service, and the report will work as before.\n\n" +
                        "The JavaScript functions – SetRange, SetFilter, and Get – only work under some conditions for universal code. To resolve this, the best thing to do is to replace the calls with property values on the JavaScript records.\n\n" +
                        "If a report was converted from Classic, we cannot guarantee that the AL-code works without changes.If the report has AL - section triggers with logic having side - effects where the code sets values on global variables, which are used directly or indirectly in the dataset, these values might not be reflected in the dataset\n",
                        "Convertion to Universal code", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)) return;


                // Txt-to-AL conversion and WITH removal both need a symbol package. The check is a
                // case-insensitive test that the symbol source ends in .app.
                if ((removeWith || hasTxtSourceFile) && !WebServiceUrl.ToLower().EndsWith(".app"))
                {
                    MessageBox.Show("When converting from txt to al format or fixing 'with' an extension project folder needs to be used for symbol defintions.", "Conversion Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;

                }
                // For AL-only input, ExtensionHelper.CheckCompiledState must return null before
                // WITH removal can go ahead. Any text it returns is shown as a warning and ends
                // the run.
                if (removeWith && !hasTxtSourceFile)
                {
                    var e = ExtensionHelper.CheckCompiledState(WebServiceUrl, InputFileName);
                    if (e != null) { MessageBox.Show(e, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }

                // An output path ending in a backslash is treated as a directory and defaults to
                // .al. Otherwise the extension is lowercased before the comparison. For example,
                // C:\Out\ gives .al, Result.TXT gives .txt, and Result.xml is rejected below.
                string OutExtension = OutputFileName.EndsWith("\\") ? ".al" : Path.GetExtension(OutputFileName).ToLower();

                if (OutExtension != ".al" && OutExtension != ".txt")
                {
                    MessageBox.Show("Extension for the output file name must be .txt or .al. If you want to specify a directory you must add \\*.txt or \\*.al", "Conversion Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (removeWith || hasTxtSourceFile)
                {
                    // This adds the DataItems to the DataItemTableViews for the temporary entries as we cannot use this information from FieldTable
                    if (navCompability == Utils.NavCompatibility.BC || navCompability == Utils.NavCompatibility.BCOnPrem)
                    {
                        // This runs before the per-object loop, so the table views are already in
                        // place when the report definitions are generated.
                        NavReportConvert.LoadTableSymbols(fieldTable.AppSymbolsReference, TextObjects);
                    }
                }

                // First pass over all objects. Only reports are converted. Among reports, the RDL
                // processing-only and SQL kinds are always skipped, and RDL reports are included
                // only when ConvertRdlcReports is set.
                foreach (var t in TextObjects.Values)
                {
                    // Fix reports
                    if (s.Cancel) { throw new Exception("The conversion was aborted."); }
                    // Progress advances by object Id before the type filter, so skipped objects
                    // still move the progress bar.
                    s.UpdateProgress(t.Id);
                    if (t.Type.ToLower() == "report" && (ConvertRdlcReports || t.ReportType != TextObject.ReportTypes.RDLReport) &&
                        t.ReportType != TextObject.ReportTypes.RDLProcessingOnly && t.ReportType != TextObject.ReportTypes.SqlReport)
                    {
                        WriteMessage(Color.Black, $"{t.Name} ({t.No})");
                        try
                        {
                            // Creating the definition and calling Generate both sit inside a
                            // per-object try. A failure logs its message, sets HasError and moves
                            // on to the next object.
                            var r = ReportDefinition.CreateReportDefinitionForConversion(t, fieldTable, ch, null);
                            if (formatDatesWithShortYear)
                            {
                                // The short-year option is written into the report properties
                                // before Generate, so Generate already sees it.
                                r.ReportProperties.ReplaceOrAddProperty("FormatDatesWithShortYear", "Yes");
                            }
                            // UseRequestPage is honoured only for classic reports. Every other
                            // report type is generated with a request page.
                            r.Generate(t, fieldTable, RequestPageOptionCaptionML,
                                t.ReportType == TextObject.ReportTypes.ClassicReport ? UseRequestPage : true, navCompability, LayoutSyntaxType.Default, targetDllVersion, hasTxtSourceFile, createCrossRefInformation, convertAutoFormat);

                            // For the cloud target, JavaScript errors from AL report definitions
                            // are logged. The AL construct check runs here only for AL input. With
                            // txt input it runs in the layout pass below instead, and only for
                            // AlveZa reports.
                            if (navCompability == Utils.NavCompatibility.BC)
                            {
                                if (r is AlReportDefinition ard)
                                {
                                    var javaScriptError = ard.FormatScriptErrors();
                                    if (javaScriptError != null)
                                    {
                                        HasError = true;
                                        WriteMessage(Color.Red, "Error in Javascript : \r\n" + javaScriptError);
                                    }
                                }
                                if (!hasTxtSourceFile)
                                    CheckForAlErrors(r, t.TextDefinition, ref HasError);
                            }
                            // CheckTotals runs for every target. It returns null when all
                            // referenced fields exist, or text that lists the missing ones.
                            var fieldErrors = r.CheckTotals();
                            if (fieldErrors != null)
                            {
                                HasError = true;
                                WriteMessage(Color.Red, "Fields does not exist : \r\n" + fieldErrors);
                            }
                        }
                        catch (Exception e)
                        {
                            HasError = true;
                            WriteMessage(Color.Red, e.Message);
                        }
                    }
                }
                // Txt2Al.Convert returns non-null when it fails. It receives the status dialog's
                // progress callbacks and WriteMessage, so it reports through the same dialog and
                // Log, and it writes into the directory part of OutputFileName.
                if (hasTxtSourceFile)
                {
                    if (Txt2Al.Convert(fieldTable.AppSymbolsReference, TextObjects, ObjectIdDelta, s.ResetProgress, s.UpdateProgress, WriteMessage,
                            Path.GetDirectoryName(OutputFileName), UseAlveZaControlNames,
                            baselineFilename, CreateTranslationFiles, nextExtensionObjectId) != null) HasError = true;

                    // Convert layouts
                    if (navCompability == Utils.NavCompatibility.BC || navCompability == Utils.NavCompatibility.BCOnPrem)
                    {
                        // Second pass over the converted objects. Only AlveZa reports with a text
                        // definition are regenerated, this time with the requested
                        // layoutSyntaxType. This pass has no per-object try, so an exception here
                        // ends the whole run through the outer catch.
                        foreach (var t in TextObjects.Values)
                        {
                            if (t.ReportType == TextObject.ReportTypes.AlveZaReport && t.TextDefinition != null)
                            {                                
                                var r = ReportDefinition.CreateReportDefinitionForConversion(t, fieldTable, ch, null);
                                r.Generate(t, fieldTable, RequestPageOptionCaptionML,
                                    true, navCompability, layoutSyntaxType, targetDllVersion, false, false, false);
                                if (navCompability == Utils.NavCompatibility.BC)
                                {
                                    CheckForAlErrors(r, t.TextDefinition, ref HasError);
                                }
                            }
                        }
                    }
                }

                // WithRemover.Convert returns false on failure. That failure is recorded in
                // HasError, and the run still continues to the save step.
                if (removeWith)
                {
                    s.ResetProgress("Removing implict and explicit WITH");
                    if (!WithRemover.Convert(fieldTable.AppSymbolsReference, TextObjects, hasTxtSourceFile,
                            s.UpdateProgress))
                    {
                        s.ResetProgress("Please make sure that all al-files can compile before using the remove with option");
                        HasError = true;
                    }
                }
                s.ResetProgress("Saving files");
                try
                {
                    // Saving runs even when earlier stages set HasError. An exception during the
                    // save is logged together with the output path and does not end the run.
                    TextObjects.Save(OutputFileName, InputFileName, SeparateOutput, s.UpdateProgress, ObjectIdDelta, AppendOldId, Comment);
                }
                catch (Exception e)
                {
                    HasError = true;
                    WriteMessage(Color.Red, "Exception " + e.Message + " " + OutputFileName);
                }
            }
            catch (Exception e)
            {
                // Exceptions from loading, the layout pass, the txt-to-AL pass and a user cancel
                // all land here; a cancel arrives as the exception "The conversion was aborted."
                // The method then returns without writing the closing log line.
                MessageBox.Show(ConvertWin, e.Message, Application.ProductName);
                ConvertWin.ShowStatus(e.Message);
                return;
            }
            finally
            {
                // Closes the status dialog whichever way the main block exits, as long as it is
                // still visible.
                if (s.Visible == true)
                    s.Close();
            }

            // Reached only when the main block completes. HasError picks a red or a green closing
            // line, and that line is written to both Log and the status bar.
            if (HasError)
            {
                string x = "Conversion completed with error - View log";
                WriteMessage(Color.Red, x);
                ConvertWin.ShowStatus(x);
            }
            else
            {
                string x = "Conversion completed";
                WriteMessage(Color.Green, x);
                ConvertWin.ShowStatus(x);
            }
        }


        /// <summary>
        /// Recursively copies a directory tree. Every .al file is rewritten for the target
        /// bcVersion, and other files are copied unchanged. The switch has cases for 14, 15 and 16;
        /// any other value, including 18 and the int.MaxValue used by Cloud2OnPrem, takes the
        /// default branch. Files whose names end in PermissionSetExt.al, permissionsetextension.al
        /// or PermissionSet.al are neither written nor copied, so they are left out of the
        /// destination.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, string searchPattern, int bcVersion, Version targetDllVersion)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // The destination folder is created inside the file loop. A source folder with no
            // matching files, and no matching files anywhere below it, therefore produces no
            // destination folder.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = searchPattern == null ? dir.GetFiles() : dir.GetFiles(searchPattern);
            foreach (FileInfo file in files)
            {
                Directory.CreateDirectory(destDirName);
                string temppath = Path.Combine(destDirName, file.Name);
                if (file.Extension == ".al")
                {
                    if (!file.Name.EndsWith("PermissionSetExt.al") && !file.Name.EndsWith("permissionsetextension.al") && !file.Name.EndsWith("PermissionSet.al"))
                    {
                        var b = File.ReadAllText(file.FullName);
                        var interfaceFound = true;
                        // Interface stripping runs only for targets 16 and 17. Of those,
                        // Cloud2OnPrem uses only 16.
                        if (bcVersion > 15 && bcVersion < 18)
                        {
                            do
                            {
                                // Loops until no "interface \"AlveZa " text remains, which strips
                                // every such interface declaration from files aimed at versions 16
                                // and 17.
                                var s = b.IndexOf("interface \"AlveZa ");
                                interfaceFound = s >= 0;
                                if (interfaceFound)
                                {
                                    // Deletes from the interface keyword through the first closing
                                    // brace after it, so no lone "}" is left behind. If no "}"
                                    // follows, IndexOf returns -1 and the negative count makes
                                    // Remove throw.
                                    b = b.Remove(s, b.IndexOf('}', s) - s).Remove(s, 1);
                                }
                            } while (interfaceFound);
                        }

                        // Each case applies plain literal substitutions in order, so an earlier
                        // substitution can change text that a later one would otherwise have
                        // matched.
                        var sb = new StringBuilder(b);
                        switch (bcVersion)
                        {
                            // The 14 target replaces codeunits that target lacks with record-based
                            // or AlveZa-named equivalents. It also deletes declarations and calls
                            // it cannot compile, and turns environment queries into constants:
                            // IsSandbox and IsSaaS become false, and IsProduction becomes true.
                            case 14:
                                sb.Replace("EnvironmentInformation: Codeunit \"Environment Information\";", "");
                                sb.Replace("+ '&environment=' + UrlEncode(EnvironmentInformation.GetEnvironmentName())", "");
                                sb.Replace("EnvironmentInformation: Codeunit \"Environment Information\";", "");
                                sb.Replace("TempBlob : Codeunit \"Temp Blob\"", "TempBlob : Record TempBlob");
                                sb.Replace("TempBlob: Codeunit \"Temp Blob\"", "TempBlob: Record TempBlob");
                                sb.Replace("TempBlob.CreateOutStream", "TempBlob.Blob.CreateOutStream");
                                sb.Replace("TempBlob.CreateInStream", "TempBlob.Blob.CreateInStream");
                                sb.Replace("TempBlob.HasValue", "TempBlob.Blob.HasValue");
                                sb.Replace("\"Temp Blob List\"", "\"AlveZa Temp Blob List\"");
                                sb.Replace("\"Data Compression\"", "\"AlveZa Data Compression\"");
                                sb.Replace("\"Base64 Convert\"", "\"AlveZa Base64 Convert\"");
                                sb.Replace("Rec.SetRange(SystemId, Rec.SystemId);", string.Empty);
                                sb.Replace("Rec.SetRange(SystemId);", string.Empty);
                                sb.Replace("AssistedSetup: Codeunit \"Assisted Setup\";", string.Empty);
                                sb.Replace("AssistedSetup.Complete(PAGE::\"AlveZa Setup Wizard\");", string.Empty);
                                sb.Replace("Codeunit.Run(Codeunit::\"AlveZa Tenant Information\", Rec)", "false");
                                sb.Replace("Language: Codeunit Language;", string.Empty);
                                sb.Replace("Language.GetParentLanguageId(LanguageID)", "LanguageID");
                                sb.Replace("OrderLicense: Codeunit \"AlveZa Order License\";", string.Empty);
                                sb.Replace("OrderLicense.SendEmail;", string.Empty);

                                // Properties the 14 target does not accept are kept as comments
                                // instead of being deleted, and internal procedures become public
                                // procedures.
                                sb.Replace("Access = Internal;", "// Access = Internal;");
                                sb.Replace("Extensible = true;", "// Extensible = true;");
                                sb.Replace("Extensible = false;", "// Extensible = false;");
                                sb.Replace("EnvironmentInformation.GetEnvironmentName()", "''");
                                sb.Replace("internal procedure", "procedure");
                                sb.Replace("Codeunit::\"Caption Class\"", "Codeunit::\"CaptionManagement\"");
                                sb.Replace("EnvironmentInformation.IsSandbox()", "false");
                                sb.Replace("EnvironmentInformation.IsProduction()", "true");
                                sb.Replace("EnvironmentInformation.IsSaaS()", "false");
                                sb.Replace("languageCu.GetUserLanguageCode()", "language.GetUserLanguage()");
                                sb.Replace("Codeunit \"Upgrade Tag\"", "Codeunit \"Upgrade Tag Mgt\"");

                                // Removes the empty second argument from each HasUpgradeTag call.
                                sb.Replace("UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLPreUC(), '')", "UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLPreUC())");
                                sb.Replace("UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLPostUC(), '')", "UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLPostUC())");
                                sb.Replace("UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLInstalled(), '')", "UpgradeTag.HasUpgradeTag(UpgradeTags.GetUpgradeTagDLLInstalled())");
                                sb.Replace("UpgradeTag.HasUpgradeTag(Tag, '')", "UpgradeTag.HasUpgradeTag(Tag)");                               
                                sb.Replace("UpgradeHelper: Codeunit \"AlveZa Upgrade Helper\";", "");
                                // The installation-type query becomes a constant, so the 14 output
                                // always sets IsDLLVersion to true.
                                sb.Replace("IsDLLVersion := UpgradeHelper.GetInstallationType() = UpgradeHelper.GetInstallationTypeDLL();", "IsDLLVersion := true;");

                                // The regex passes run on the text produced by the literal
                                // replacements. With Multiline and without Singleline, . stops at
                                // a line break, so the Obsolete, ObsoleteReason, ObsoleteState and
                                // languageCu patterns each match only up to the end of their own
                                // line.
                                var s = sb.ToString();
                                s = Regex.Replace(s, "\\[Obsolete.*", "// BC14 : {0}", RegexOptions.Multiline);
                                s = Regex.Replace(s, "ObsoleteReason.*", "// BC14 : {0}", RegexOptions.Multiline);
                                s = Regex.Replace(s, @"ObsoleteState\s*=.*", "// BC14 : {0}", RegexOptions.Multiline);
                                s = Regex.Replace(s, @"languageCu:.*", "// BC14 : {0}", RegexOptions.Multiline);
                                // Singleline lets .*? cross line breaks, so each UCUpgrade and
                                // UCManualRestore action is removed from its name through the
                                // first closing brace after it.
                                s = Regex.Replace(s, @"action\(UCUpgrade\).*?}", "", RegexOptions.Singleline);
                                s = Regex.Replace(s, @"action\(UCManualRestore\).*?}", "", RegexOptions.Singleline);
                                // Comments out each line that contains UpgradeData and keeps its
                                // indentation. For example, "    UpgradeData();" becomes "    //
                                // BC14: UpgradeData();".
                                s = Regex.Replace(s, @"^(\s*)(.*UpgradeData)", "$1// BC14: $2", RegexOptions.Multiline);
                                // The regex results are put back into the builder because the
                                // final write reads sb, not s.
                                sb = new StringBuilder(s);
                                break;
                            // The 15 target removes the FromInteger wrappers and AsInteger calls
                            // around enum values, removes properties and event subscriptions it
                            // cannot use, and turns the Swiss QR checks into false.
                            case 15:
                                sb.Replace("\"Report Selection Usage\".FromInteger", string.Empty);
                                sb.Replace("\"Gen. Journal Account Type\".FromInteger", string.Empty);
                                sb.Replace("\"Gen. Journal Document Type\".FromInteger", string.Empty);
                                sb.Replace("\"Tax Calculation Type\".FromInteger", string.Empty);
                                sb.Replace("\"Balancing Type\" := GenJnlLn.\"Account Type\".AsInteger();", "\"Balancing Type\" := GenJnlLn.\"Account Type\";");
                                sb.Replace("AgingBuffer.\"Document Type\" := TempCustLedgEntry.\"Document Type\".AsInteger();", "AgingBuffer.\"Document Type\" := TempCustLedgEntry.\"Document Type\";");
                                sb.Replace("AgingBuffer.\"Document Type\" := TempVendorLedgerEntry.\"Document Type\".AsInteger();", "AgingBuffer.\"Document Type\" := TempVendorLedgerEntry.\"Document Type\";");
                                sb.Replace("xCat := Rec.Category.AsInteger();", "xCat := Rec.Category;");
                                sb.Replace("CustomReportLayout.Type::RDLC.AsInteger()", "CustomReportLayout.Type::RDLC");
                                sb.Replace("GenJnlLine2.\"Bank Payment Type\"::\"Computer Check\".AsInteger()", "GenJnlLine2.\"Bank Payment Type\"::\"Computer Check\"");
                                sb.Replace("TreeInitialState = ExpandAll;", string.Empty);
                                sb.Replace("DataAccessIntent = ReadOnly;", string.Empty);
                                sb.Replace("Rec.SetRange(SystemId, Rec.SystemId);", string.Empty);
                                sb.Replace("Rec.SetRange(SystemId);", string.Empty);
                                sb.Replace("AssistedSetup: Codeunit \"Assisted Setup\";", string.Empty);
                                sb.Replace("AssistedSetup.Complete(PAGE::\"AlveZa Setup Wizard\");", string.Empty);
                                sb.Replace("Codeunit.Run(Codeunit::\"AlveZa Tenant Information\", Rec)", "false");
                                sb.Replace("Language: Codeunit Language;", string.Empty);
                                sb.Replace("Language.GetParentLanguageId(LanguageID)", "LanguageID");
                                sb.Replace("OrderLicense: Codeunit \"AlveZa Order License\";", string.Empty);
                                sb.Replace("OrderLicense.SendEmail();", string.Empty);
                                sb.Replace("[EventSubscriber(ObjectType::Codeunit, Codeunit::\"Reporting Triggers\", 'OnDocumentPrintReady', '', false, false)]", string.Empty);
                                sb.Replace("[EventSubscriber(ObjectType::Codeunit, CodeUnit::ReportManagement, 'OnAfterSetupPrinters', '', false, false)]", "// [EventSubscriber(ObjectType::Codeunit, CodeUnit::ReportManagement, 'OnAfterSetupPrinters', '', false, false)]");
                                sb.Replace("SwissQRMgt: Codeunit \"AlveZa Swiss QR Mgt\";", "");
                                sb.Replace("if SwissQRMgt.SwissQREnabled() then", "");
                                sb.Replace("SwissQRMgt.SwissQREnabled()", "FALSE /* SwissQRMgt.SwissQREnabled() */");
                                sb.Replace("ObsoleteTag = ", "// BC15: ObsoleteTag = ");
                                sb.Replace("SwissQRBillMgt.SwissQREnabled()", "false");
                                sb.Replace("SwissQRMgt.ShowSwissQRReports()", "false");
                                sb.Replace("(ParentRecRef.Number = Database::\"Payment Method\") and ParentRecRef.IsTemporary", "false");
                                sb.Replace("TempItemAttributeValueSelection.PopulateItemAttributeValueSelection(TempItemAttributeValue, DATABASE::Item, Item.\"No.\");", "TempItemAttributeValueSelection.PopulateItemAttributeValueSelection(TempItemAttributeValue);");


                                s = sb.ToString();
                                // Lines that mention AlveZa Swiss are commented out with their
                                // indentation kept. The literal replacement after this pass
                                // restores the IBAN field line.
                                s = Regex.Replace(s, @"^(\s*)(.*AlveZa Swiss)", "$1// BC15: $2", RegexOptions.Multiline);
                                // Removes the second quoted argument of an Obsolete attribute and
                                // keeps the first; quotes inside an argument are doubled single
                                // quotes. For example, [Obsolete('Old', 'Tag')] becomes
                                // [Obsolete('Old')].
                                s = Regex.Replace(s, @"(\[\s*Obsolete\s*\(\s*\'(?:[^']|'')*\'\s*)(,\s*\'(?:[^']|'')*\'\s*)(\)\s*\])", "$1$3", RegexOptions.Multiline);
                                sb = new StringBuilder(s);
                                // This runs after the Swiss regex, so this one field declaration
                                // stays active in the 15 output.
                                sb.Replace("// BC15: field(6188474; \"AlveZa SwissQR IBAN\"; Code[50])", "field(6188474; \"AlveZa SwissQR IBAN\"; Code[50])");
                                break;
                            case 16:
                                var a = sb.ToString();
                                if (a.Contains("#pragma"))
                                {
                                    a = Regex.Replace(a, @"^\s*#pragma.*$", "", RegexOptions.Multiline);
                                }
                                if (a.Contains("#if"))
                                {
                                    // Keeps the first branch of each #if LE_BC_17_0_0_0 block and
                                    // the #else branch of each #if GE_BC_18_0_0_0 block. The not
                                    // forms of both get the opposite choice.
                                    a = SelectDefine(a, "LE_BC_17_0_0_0", true);
                                    a = SelectDefine(a, "GE_BC_18_0_0_0", false);
                                }
                                sb = new StringBuilder(a);
                                sb.Replace("DirPrtManagement.ValidateSettings();", "");
                                sb.Replace("DirPrtManagement: Codeunit \"AlveZa DirPrt Management\";", "");
                                sb.Replace("DirPrtManagement.EnablePrintService(PrefixLbl)", "");
                                sb.Replace("TempRecRef.Copy(VATAmountLine, true);", "");
                                sb.Replace("TempRecRef.Copy(SalesTaxBuffer, true);", "");
                                sb.Replace("DirPrtInstall: Codeunit \"AlveZa DirPrt Install\";", "");
                                sb.Replace("DirPrtInstall.EnablePrintService(PrefixLabel);", ";");
                                sb.Replace("EmailLayouts.InstallLayouts();", "// EmailLayouts.InstallLayouts();");
                                sb.Replace("[EventSubscriber(ObjectType::CodeUnit, Codeunit::\"Document Report Mgt.\", 'OnBeforeMergeDocument', '', false, false)]", string.Empty);
                                sb.Replace("ShowLicenseDetails := EnvironmentInformation.IsSaaSInfrastructure();", "");
                                sb.Replace("EnvironmentInformation.IsSaaSInfrastructure()", "false");
                                sb.Replace("AssistedSetup: Codeunit \"Guided Experience\";", "");
                                sb.Replace("AssistedSetup.CompleteAssistedSetup(ObjectType::Page, PAGE::\"AlveZa Setup Wizard\");", "");
                                sb.Replace("field(9; \"Balancing Type\"; Enum \"Gen. Journal Account Type\")", "field(9; \"Balancing Type\"; Option)");
                                sb.Replace("field(50; \"Document Type\"; Enum \"Gen. Journal Document Type\")", "field(50; \"Document Type\"; Option)");
                                sb.Replace("procedure GetCategory(): Enum \"AlveZa Report Category\"", "procedure GetCategory(): Option Other,Sales,Purchase,Finance,Template,Example,Warehouse,Inventory,Label,Service,\"My Report\",\"App Report\"");
                                sb.Replace("\"Report Selection Warehouse Usage\".FromInteger", string.Empty);
                                sb.Replace(", \"Email Scenario\"::Default", string.Empty);
                                sb.Replace("StyleExpr = NOT Rec.\"Archive Enabled\";", "StyleExpr = NOT \"Archive Enabled\";");
                                sb.Replace("StyleExpr = Rec.Indent = 1;", "StyleExpr = Indent = 1;");
                                sb.Replace("// OptionMembers =", "OptionMembers =");
                                sb.Replace("// OptionCaption =", "OptionCaption =");
                                sb.Replace("local procedure SetAction(var documentArchive: Record \"AlveZa Document Archive\"; action: Enum \"AlveZa Document History Type\")", "local procedure SetAction(var documentArchive: Record \"AlveZa Document Archive\"; action: Option Created,Viewed,Downloaded,Purged)");
                                sb.Replace("procedure ArchiveAction(var selected: Record \"AlveZa Document Archive\"; action: Enum \"AlveZa Document History Type\")", "procedure ArchiveAction(var selected: Record \"AlveZa Document Archive\"; action: Option Created,Viewed,Downloaded,Purged)");
                                sb.Replace("field(5; \"Archive Action\"; enum \"AlveZa Document History Type\")", "field(5; \"Archive Action\"; Option)");
                                sb.Replace("procedure Create(ArchiveId: Integer; What: enum \"AlveZa Document History Type\")", "procedure Create(ArchiveId: Integer; What: Option)");
                                sb.Replace("field(9; \"Balancing Type\"; Enum \"Gen.Journal Account Type\")", "field(9; \"Balancing Type\"; Option)");
                                // Where an Option value is assigned back into an enum-typed field,
                                // it is wrapped in FromInteger.
                                sb.Replace("CheckLedgEntry.\"Bal.Account Type\" := Chck.\"Balancing Type\";", "CheckLedgEntry.\"Bal.Account Type\" := \"Gen.Journal Account Type\".FromInteger(Chck.\"Balancing Type\");");
                                sb.Replace("field(50; \"Document Type\"; Enum \"Gen.Journal Document Type\")", "field(50; \"Document Type\"; Option)");
                                // AsInteger is added here, the reverse of the 15 case, because
                                // this same pass turns the target fields into Option fields.
                                sb.Replace("\"Balancing Type\" := GenJnlLn.\"Account Type\";", "\"Balancing Type\" := GenJnlLn.\"Account Type\".AsInteger();");
                                sb.Replace("AgingBuffer.\"Document Type\" := TempCustLedgEntry.\"Document Type\";", "AgingBuffer.\"Document Type\" := TempCustLedgEntry.\"Document Type\".AsInteger();");
                                sb.Replace("AgingBuffer.\"Document Type\" := TempVendorLedgerEntry.\"Document Type\";", "AgingBuffer.\"Document Type\" := TempVendorLedgerEntry.\"Document Type\".AsInteger();");
                                sb.Replace("xCat := Rec.Category.AsInteger();", "xCat := Rec.Category;");
                                sb.Replace("field(1; Category; Enum \"AlveZa Report Category\")", "field(1; Category; Option)");
                                sb.Replace("field(12; \"Layout\"; Enum \"AlveZa Layout\")", "field(12; \"Layout\"; Option)");
                                sb.Replace("field(9; \"VAT Calculation Type\"; Enum \"Tax Calculation Type\")", "field(9; \"VAT Calculation Type\"; Option)");
                                sb.Replace("VATAmountLine.\"VAT Calculation Type\" := DocLineBuffer.\"VAT Calculation Type\";", "VATAmountLine.\"VAT Calculation Type\" := \"Tax Calculation Type\".FromInteger(DocLineBuffer.\"VAT Calculation Type\");");
                                sb.Replace("enum 6188471 \"AlveZa Layout\" implements \"AlveZa Layout\"", "enum 6188471 \"AlveZa Layout\"");
                                sb.Replace("DefaultImplementation = \"AlveZa Layout\" = \"AlveZa Layout Built-in\";", "");
                                sb.Replace("Implementation = \"AlveZa Layout\" = \"AlveZa Layout Built-in\";", "");
                                sb.Replace("Implementation = \"AlveZa Layout\" = \"AlveZa Layout Created\";", "");
                                sb.Replace("Implementation = \"AlveZa Layout\" = \"AlveZa Layout Activated\";", "");
                                sb.Replace("TableType = Temporary;", "// TableType = Temporary;");
                                sb.Replace("RunObject = page \"AlveZa Local Printers\";", "// RunObject = page \"AlveZa Local Printers\";");
                                sb.Replace("ValidDateTime(CustomReportLayout.SystemModifiedAt) - ValidDateTime(CustomReportLayout.SystemCreatedAt) > 10000", "true");
                                sb.Replace("LocalPrintQueue.Create(ReportId, CloudPrinterName, LocalPrinterName, DocumentStream, PrinterSettings);", "// LocalPrintQueue.Create(ReportId, CloudPrinterName, LocalPrinterName, DocumentStream, PrinterSettings);");
                                sb.Replace("LocalPrintQueue: Record \"AlveZa DirPrt Queue\";", "// LocalPrintQueue: Record \"AlveZa DirPrt Queue\";");
                                // This runs after the two specific TempRecRef.Copy removals above,
                                // so it comments out every remaining TempRecRef.Copy call from
                                // that point to the end of its line.
                                sb.Replace("TempRecRef.Copy(", "// TempRecRef.Copy(");
                                // Replaces the SetRange for shortcut dimensions 3 to 8 with a
                                // runtime error. For ii = 3, the SetRange on Shortcut Dimension 3
                                // Code with Dimension 3 becomes error('Shortcut Dimension 3 Code
                                // is only supported on BC 18 and above.').
                                for (int ii = 3; ii < 9; ii++)
                                {
                                    sb.Replace(string.Format("entries.SetRange(entries.\"Shortcut Dimension {0} Code\", Rec.\"Dimension {1}\");", ii, ii), string.Format("error('Shortcut Dimension {0} Code is only supported on BC 18 and above.');", ii));
                                }
                                sb.Replace("UpgradeTag.SetDatabaseUpgradeTag", "UpgradeTag.SetUpgradeTag");
                                break;
                            // Every other target, including 18 and int.MaxValue, resolves the
                            // conditional symbols listed below, renames the report management
                            // codeunit, fills in the version placeholders in one file, and turns
                            // watermark enum values into text.
                            default:
                                // a is declared in the case 16 section and s in the case 14
                                // section. C# switch sections share one scope, so later sections
                                // can reuse those variables as long as they assign them first.
                                a = sb.ToString();
                                if (a.Contains("#if"))
                                {
                                    a = SelectDefine(a, "BC20", false);
                                    a = SelectDefine(a, "DLL", true);
                                    a = SelectDefine(a, "GE_BC_14_0_0_0", true);
                                    a = SelectDefine(a, "GE_BC_15_0_0_0", true);
                                    a = SelectDefine(a, "GE_BC_16_0_0_0", true);
                                    a = SelectDefine(a, "GE_BC_17_0_0_0", true);
                                    a = SelectDefine(a, "GE_BC_20_0_0_0", false);
                                    a = SelectDefine(a, "BC18", true);
                                    a = SelectDefine(a, "LE_BC_18_0_0_0", true);
                                    a = SelectDefine(a, "LE_BC_19_0_0_0", true);
                                    a = SelectDefine(a, "LE_BC_20_0_0_0", true);
                                    a = SelectDefine(a, "LE_BC_20_3_0_0", true);
                                    a = SelectDefine(a, "LE_BC_21_0_0_0", true);
                                    a = SelectDefine(a, "OnPrem", true);
                                    a = SelectDefine(a, "UseCustomDocumentMerger", false);
                                    a = SelectDefine(a, "LanguageExtension", false);
                                    a = SelectDefine(a, "CoreExtension", false);
                                    a = SelectDefine(a, "ReportPackExtension", false);
                                    a = SelectDefine(a, "ServiceExtension", false);
                                    a = SelectDefine(a, "TL", false);
                                    a = SelectDefine(a, "GE_BC_22_0_0_0", false);
                                    a = SelectDefine(a, "GE_BC_23_0_0_0", false);
                                    a = SelectDefine(a, "GE_BC_24_0_0_0", false);
                                    a = SelectDefine(a, "Transact", false);

                                    // The builder is replaced only when the text contains #if.
                                    // Otherwise sb keeps the unchanged text for the replacements
                                    // below.
                                    sb = new StringBuilder(a);
                                }
                                sb.Replace("codeunit 6189100", "codeunit 6189111");
                                sb.Replace("\"AlveZa Report Management\"", "\"AlveZa OnPrem Report Mgt\"");
                                // Generated file
                                if (file.Name == "NavtiveDirectPrint.Codeunit.al")
                                {
                                    // Fills this file's placeholders from targetDllVersion:
                                    // DOTVERSION gets the dotted form, and UNDERSCOREVERSION gets
                                    // the same text with every dot turned into an underscore.
                                    sb.Replace("DOTVERSION", targetDllVersion.ToString());
                                    sb.Replace("UNDERSCOREVERSION", targetDllVersion.ToString().Replace(".", "_"));

                                }
                                // Each watermark enum value becomes its name as a text literal.
                                sb.Replace("AlveZa_WatermarkType::Document", "'Document'");
                                sb.Replace("AlveZa_WatermarkType::ListPortrait", "'ListPortrait'");
                                sb.Replace("AlveZa_WatermarkType::ListLandscape", "'ListLandscape'");
                                sb.Replace("AlveZa_WatermarkType::Check", "'Check'");

                                // The license check record declaration is retyped as the native
                                // direct print codeunit.
                                sb.Replace("CrossTargetLicenseCheck: Record \"AlveZa License Check\";", "CrossTargetLicenseCheck: Codeunit \"AlveZa Native Direct Print\";");
                                // Removes the Locked = true part of each declaration that has it.
                                sb.Replace(", Locked = true", string.Empty);

                                break;
                        }

                        // File.WriteAllText overwrites an existing destination file. This lets
                        // later template copies replace files from earlier stages, and it also
                        // works when the source and destination are the same path.
                        File.WriteAllText(temppath, sb.ToString());
                    }
                }
                else if (file.FullName != temppath)
                {
                    // Non-AL files are copied with overwrite, but never onto themselves, because
                    // copying a file to its own path throws.
                    file.CopyTo(temppath, true);
                }
            }

            // The recursion passes the same pattern and target version, so the whole tree gets the
            // same rewrite.
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath, searchPattern, bcVersion, targetDllVersion);
            }
        }

        /// <summary>
        /// Resolves conditional blocks for one symbol by regex. The first pass matches #if NAME, an
        /// optional #else and the next #endif. It keeps the first part when isDefined is true and
        /// the #else part otherwise; when there is no #else, that group is empty and the whole
        /// block disappears. The second pass handles #if not NAME with the choice reversed.
        /// Matching ignores case, and . crosses line breaks.
        /// </summary>
        private static string SelectDefine(string inputString, string defineName, bool isDefined)
        {
            var r = inputString;
            // A negative lookbehind ignores a directive when // appears earlier on the same line,
            // so commented-out directives are left as text.
            var prePattern = @"(?<!(\n[^\n]*//[^\n]*))";
            var pattern = prePattern + @"#if\s+DEFINENAME(?<primarypart>.*?)((?<!(\n[^\n]*//[^\n]*))#else(?<elsepart>.*?))?(?<!(\n[^\n]*//[^\n]*))#endif";
            var options = RegexOptions.Singleline | RegexOptions.IgnoreCase;
            var p = pattern.Replace("DEFINENAME", defineName);
            // For example, given #if OnPrem, a line A, #else, a line B and #endif, isDefined true
            // keeps line A with its surrounding line breaks and false keeps line B. The directive
            // lines themselves are dropped either way.
            var rep = isDefined ? "${primarypart}" : "${elsepart}";
            var result = Regex.Replace(r, p, rep, options);

            // The first pattern needs the symbol name right after the whitespace following #if, so
            // the first pass never matches a #if not block. This second pass handles those blocks,
            // and \s+ after not allows any spacing.
            p = pattern.Replace("DEFINENAME", @"not\s+" + defineName);
            rep = !isDefined ? "${primarypart}" : "${elsepart}";
            result = Regex.Replace(result, p, rep, options);
            return result;
        }

        private static void RemovePragma(string dir)
        {
            foreach (var file in new DirectoryInfo(dir).GetFiles("*.al", SearchOption.AllDirectories))
            {
                var b = File.ReadAllText(file.FullName);
                b = Regex.Replace(b, @"^#pragma.*\r\n", "");
                File.WriteAllText(file.FullName, b);
            }
        }
        /// <summary>
        /// Removes each #if not OnPrem block, up to the first following #endif and its line break,
        /// from every .al file below dir. An #else part inside such a block is removed as well,
        /// because nothing in the match is kept.
        /// </summary>
        private static void RemoveIfNotOnPrem(string dir)
        {
            foreach (var file in new DirectoryInfo(dir).GetFiles("*.al", SearchOption.AllDirectories))
            {
                var b = File.ReadAllText(file.FullName);

                b = Regex.Replace(b, @"#if not OnPrem(.*?)#endif(\r\n)?", "", RegexOptions.Singleline);
                File.WriteAllText(file.FullName, b);
            }
        }
        /// <summary>
        /// Batch path started from Main. args[1] to args[5] are the repository, output, template,
        /// version and symbol arguments, and all are validated before anything is written. It
        /// builds BCXX from the repository, then BC18 from BCXX, BC16 from BC18, BC15 from BC16 and
        /// BC14 from BC15, so each tree carries all earlier rewrites plus its own. Each output
        /// folder is deleted and recreated first. Exceptions propagate to Main, which shows them
        /// and returns 1.
        /// </summary>
        private static void Cloud2OnPrem(string[] args)
        {
            var dir = args[1];
            if (!Directory.Exists(dir))
            {
                throw new DirectoryNotFoundException($"Repository directory '{dir}' was not found.");
            }
            // The repository must contain an .alpackages folder. Only the folder's presence is
            // checked.
            if (!Directory.Exists(Path.Combine(dir, ".alpackages")))
            {
                throw new Exception($"Repository directory '{dir}' does not have symbols in .alpackages.");
            }

            var outputdir = args[2];
            if (!Directory.Exists(outputdir))
            {
                throw new DirectoryNotFoundException($"Output directory '{outputdir}' was not found.");
            }

            var templatedir = args[3];
            if (!Directory.Exists(templatedir))
            {
                throw new DirectoryNotFoundException($"Template directory '{templatedir}' was not found.");
            }
            var projectTemplateDir = Path.Combine(templatedir, "ProjectTemplate");
            if (!Directory.Exists(projectTemplateDir))
            {
                throw new DirectoryNotFoundException($"ProjectTemplate directory '{projectTemplateDir}' was not found.");
            }

            var versionText = args[4];
            if (!Version.TryParse(versionText, out Version targetDllVersion))
            {
                throw new Exception($"The specified AlveZa version '{versionText}' is not a valid version number.");
            }

            var symboldir = args[5];
            if (!Directory.Exists(symboldir))
            {
                throw new Exception($"Symbol directory '{symboldir}' was not found.");
            }
            // Symbols for ConvertReports come from a fixed connection string that names an
            // extension located in the symbol folder. Its Url is what ConvertReports receives as
            // WebServiceUrl.
            var symbolConnection = new ConnectionHelper.ConnectionString($"NAME=\"Customizable Report Pack e4\" VER=\"BC18\" TYPE=\"Extension\" DIR=\"{symboldir}\"");

            // int.MaxValue matches no numbered case in DirectoryCopy and is above the
            // interface-stripping range, so these copies take the default rewrite branch only.
            const int noToConvert = int.MaxValue;

            var out18 = outputdir + "\\BCXX";
            if (Directory.Exists(out18)) Directory.Delete(out18, true);
            Directory.CreateDirectory(out18);

            // Copy language folder
            DirectoryCopy($@"{dir}\Language", $@"{out18}\Language", "*.al", noToConvert, targetDllVersion);
            // Copy core archive folder
            DirectoryCopy($@"{dir}\Core\Archive", $@"{out18}\Core\Archive", "*.al", noToConvert, targetDllVersion);
            DirectoryCopy($@"{dir}\Core\Ledger Entries", $@"{out18}\Core\Ledger Entries", "*.al", noToConvert, targetDllVersion);


            // The project template is copied after the language and core folders and before the
            // report conversion, so it overwrites any files with the same names.
            DirectoryCopy(projectTemplateDir, out18, null, noToConvert, targetDllVersion);

            // Convert reports in Report Pack
            ConvertReports($@"{dir}\Report Pack\*.al", symbolConnection.Url, out18 + @"\Report Pack\", false, null, "", 0, true, Utils.NavCompatibility.BCOnPrem, false, targetDllVersion);

            // Copy files
            File.Copy($@"{dir}\Core\TempTable.Codeunit.al", $@"{out18}\Core\TempTable.Codeunit.al");
            // File.Copy is called without overwrite, so an existing target file throws and ends
            // the batch through Main's catch.
            File.Copy($@"{dir}\Core\ExcelManagement.Codeunit.al", $@"{out18}\Core\ExcelManagement.Codeunit.al");
            File.Copy($@"{dir}\Core\Translation.codeunit.al", $@"{out18}\Core\Translation.codeunit.al");
            File.Copy($@"{dir}\Core\Parameters.Table.al", $@"{out18}\Core\Parameters.Table.al");
            File.Copy($@"{dir}\Core\OnPremReportSessions.Table.al", $@"{out18}\OnPremReportSessions.Table.al");
            File.Copy($@"{dir}\Core\ReportDefault.Table.al", $@"{out18}\ReportDefault.Table.al");
            File.Copy($@"{dir}\Report Pack\Layouts\AlveZa VAT Sales E-mail.docx", $@"{out18}\Layouts\AlveZa VAT Sales E-mail.docx");
            File.Copy($@"{dir}\Report Pack\Layouts\AlveZa Tax Sales E-mail.docx", $@"{out18}\Layouts\AlveZa Tax Sales E-mail.docx");
            File.Copy($@"{dir}\Report Pack\Layouts\AlveZa Statement E-mail.docx", $@"{out18}\Layouts\AlveZa Statement E-mail.docx");

            // Only files in the Translations folder whose names start with translation are copied.
            // Subfolders are not included.
            Directory.CreateDirectory($@"{out18}\Translations\");
            foreach (var file in new DirectoryInfo($"{dir}\\Translations").GetFiles())
            {
                if (file.Name.StartsWith("translation"))
                {
                    File.Copy(file.FullName, $@"{out18}\Translations\{file.Name}");
                }
            }

            RemovePragma(out18);

            // Remove conflicting permissionsets (moved)
            File.Delete(out18 + @"\Report Pack\D365Basic.PermissionSetExt.al");
            // File.Delete does nothing when the file is missing. Directory.Delete, used further
            // down, throws when the folder is missing.
            File.Delete(out18 + @"\Report Pack\D365BusPremium.PermissionSetExt.al");

            var out18OnPrem = outputdir + "\\BC18";
            if (Directory.Exists(out18OnPrem)) Directory.Delete(out18OnPrem, true);
            Directory.CreateDirectory(out18OnPrem);
            // BC18 is a second pass of the BCXX tree through the default branch. The BC18 template
            // files are then written over it.
            DirectoryCopy(out18, out18OnPrem, null, 18, targetDllVersion);

            // Remove incompatible OnPrem BC18 files
            DirectoryCopy(templatedir + @"\BC18 Files", out18OnPrem, null, 18, targetDllVersion);
            // Runs after the BC18 template copy, so blocks in the template files are removed as
            // well.
            RemoveIfNotOnPrem(out18OnPrem);
            File.Delete(out18OnPrem + @"\Report Pack\Local Print\DirPrtAadApp.Codeunit.al");
            File.Delete(out18OnPrem + @"\Report Pack\Setup\LoadWatermark.Codeunit.al");
            File.Delete(out18OnPrem + @"\Report Pack\Local Print\DirPrtSvc.PermissionSet.al");
            File.Delete(out18OnPrem + @"\Report Pack\ReportPackEntitlements.al");

            var out16 = outputdir + "\\BC16";
            if (Directory.Exists(out16)) Directory.Delete(out16, true);
            Directory.CreateDirectory(out16);
            // Copying with 16 strips the AlveZa interfaces and applies the 16 rewrites. The
            // .alpackages folder carried over from BC18 is then deleted, and the BC16 template
            // files overwrite matching paths.
            DirectoryCopy(out18OnPrem, out16, null, 16, targetDllVersion);
            Directory.Delete(out16 + @"\.alpackages", true);
            DirectoryCopy($@"{templatedir}\BC16 Files", out16, null, 16, targetDllVersion);

            // Removes the enums, the setup codeunit and the direct print objects from the 16 tree.
            Directory.Delete(out16 + @"\Report Pack\Enums", true);
            File.Delete(out16 + @"\Report Pack\Setup\AssistedSetup.Codeunit.al");
            File.Delete(out16 + @"\Permissionset.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtAADApp.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtAPI.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtInstall.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtAPIHelper.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtQueue.page.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtQueue.table.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtUpgrade.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtSetup.Page.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtManagement.codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtServiceKey.table.al");
            File.Delete(out16 + @"\Report Pack\Local Print\DirPrtServiceKeys.page.al");
            File.Delete(out16 + @"\Report Pack\Local Print\LicenseCheck.table.al");
            File.Delete(out16 + @"\Report Pack\Local Print\FileQueue.Page.al");
            File.Delete(out16 + @"\Report Pack\Local Print\PackageQueue.Page.al");
            File.Delete(out16 + @"\Report Pack\Local Print\FileService.Codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\GetLocalFile.Codeunit.al");
            File.Delete(out16 + @"\Report Pack\Local Print\FileDirectory.Page.al");
            File.Delete(out16 + @"\Report Pack\Documents\DirectTransfer.Report.al");

            var out15 = outputdir + "\\BC15";
            if (Directory.Exists(out15)) Directory.Delete(out15, true);
            Directory.CreateDirectory(out15);
            // BC15 starts from the already rewritten 16 tree, so its files carry both the 16 and
            // the 15 rewrites.
            DirectoryCopy(out16, out15, null, 15, targetDllVersion);
            Directory.Delete(out15 + @"\.alpackages", true);
            DirectoryCopy($@"{templatedir}\BC15 Files", out15, null, 15, targetDllVersion);

            File.Delete(out15 + @"\Report Pack\Local Print\LocalPrinters.codeunit.al");
            File.Delete(out15 + @"\Report Pack\Tools\LicenseSKU.Table.al");
            File.Delete(out15 + @"\Report Pack\Tools\LicenseSKU.Page.al");
            File.Delete(out15 + @"\Report Pack\Setup\OrderLicense.Codeunit.al");
            File.Delete(out15 + @"\Report Pack\Setup\TenantInformation.Codeunit.al");
            // Recursive delete: the whole Swiss QR folder is removed from the 15 tree, and
            // therefore also from the 14 tree built from it.
            Directory.Delete(out15 + @"\Report Pack\Swiss QR", true);

            var out14 = outputdir + "\\BC14";
            if (Directory.Exists(out14)) Directory.Delete(out14, true);
            Directory.CreateDirectory(out14);
            // BC14 is the last stage. Its files have passed through the default, 16, 15 and 14
            // rewrites in that order.
            DirectoryCopy(out15, out14, null, 14, targetDllVersion);
            Directory.Delete(out14 + @"\.alpackages", true);
            DirectoryCopy($@"{templatedir}\BC14 Files", out14, null, 14, targetDllVersion);
            Directory.Delete(out14 + @"\Language\Upgrade", true);
            Directory.Delete(out14 + @"\Report Pack\Upgrade", true);
        }
        /// <summary>
        /// Process entry point; WinForms needs the STA thread. The startup order matters:
        /// LoadNavAssembly.Register runs first, DPI awareness and visual styles are set before any
        /// window exists, the thread culture becomes invariant, and the field-table factories are
        /// installed before any conversion. It returns 0 on success, 1 after an unhandled error,
        /// and 2 when the installed .NET Framework is older than 4.8.0.
        /// </summary>
        [STAThreadAttribute]
        static int Main(string[] args)
        {
            try
            {
                LoadNavAssembly.Register();
                if (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    SetProcessDPIAware();
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                NavReportConvert.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // The invariant culture makes number and date formatting independent of the
                // machine. The previous culture is kept in NavReportConvert.CurrentCulture.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                // These delegates must be set before TableUtils creates or loads a field table,
                // which is the first thing ConvertReports does.
                TableUtils.FieldTable.GetInstance = NewFieldTable.NewFieldTableFactory;
                TableUtils.FieldTable.DeserializeJson = NewFieldTable.DeserializeJson;
                TableUtils.FieldTable.DecodeAppFile = AppFile.Decode;

                string requiredVersion = "4.8.0";
                if (DotNetFrameworkHelper.GetVersion() < new Version(requiredVersion))
                {
                    MessageBox.Show($"This application needs Microsoft.NET framework {requiredVersion} or later to run.\n\n" +
                        "Please download and install a new Microsoft.NET framework before you continue.", $"Microsoft.NET {requiredVersion} is required",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 2;
                }

                // ConvertWin is created for the batch path too, because ConvertReports uses it as
                // the owner window and the status target.
                ConvertWin = new Dialog();
                // The batch runs only with exactly six arguments whose first is Cloud2OnPrem. Any
                // other command line opens the dialog.
                if (args.Length == 6 && args[0] == "Cloud2OnPrem")
                {
                    Cloud2OnPrem(args);
                }
                else
                {
                    Application.Run(ConvertWin);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error running the Converter.\n\n" + ExceptionHelper.ExtractMessage(e), "Converter Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            return 0;
        }
    }

}

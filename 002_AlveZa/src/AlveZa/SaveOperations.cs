/*
 * Saves a report from a DevExpress designer panel to one of several targets: local files (text
 * object, AL source, extension app, RDLC, Word, Excel, debug bin or JSON), a custom layout sent
 * through the report's communicator, a NAV database through finsql, or a Business Central package
 * or extension. SaveDefault picks a target from the last save type, or else from the load type,
 * through GetDefaultSaveType, and falls back to SaveAs when no usable file is set. SaveAs builds a
 * dialog filter from the save types the report allows and dispatches on the extension of the
 * chosen file. Most paths first call ValidateTableDefinitions, and file saves may also write a
 * JSON copy next to the written file. SaveObject wraps the database and extension saves with a
 * temporary folder and the static objectSaved flag, which the inner saves set only once the object
 * is stored; that flag decides whether the panel is marked saved.
 */
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using NavReportConvert;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using AlCompiler;

namespace AlveZa
{
    /// <summary>
    /// Holds only static members, so the objectSaved field below is shared by every call in the
    /// process and is reset by SaveObject before each object save.
    /// </summary>
    public class SaveOperations
    {
        public enum SaveAsType
        {
            TextObject,
            Extension
        }

        // Set by the inner object saves once the object has actually been stored.
        private static bool objectSaved;

        /// <summary>
        /// Makes sure report.TableDefinitions is non-empty, first by copying it from the stored
        /// settings and then by asking the user through the settings dialog. Returns whether it
        /// ended up non-empty. Because it can open modal dialogs, any save path that calls it can
        /// stop and wait for the user.
        /// </summary>
        public static bool ValidateTableDefinitions(XtraReport report)
        {
            // A report without its own definitions takes the value kept in the settings.
            if (string.IsNullOrEmpty(report.TableDefinitions))
            {
                report.TableDefinitions = AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition();
            }
            if (String.IsNullOrEmpty(report.TableDefinitions))
            {
                report.TableDefinitions = AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition();
                // The settings dialog is shown only when the settings are also empty. The value is
                // read again after the dialog closes, so anything the user enters there applies to
                // this save at once.
                MessageBox.Show("The designer needs information about the tables in your NAV installation.", "Invalid Table Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var f = new SettingsDialog();
                f.ShowDialog();
                report.TableDefinitions = AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition();
            }
            // The check only tests for an empty value. The content of the definition is not parsed
            // here.
            var r = !String.IsNullOrEmpty(report.TableDefinitions);
            if (!r)
            {
                MessageBox.Show("Your table definitions setting is not valid.", "Invalid Table Information", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return r;
        }

        /// <summary>
        /// Shows a save dialog whose filter lists only the formats that report.GetValidSaveTypes
        /// allows, with JSON always added. It then saves according to the extension of the chosen
        /// file. Passing false for validateTableDefinitions lets callers that have already
        /// validated skip the check.
        /// </summary>
        public static void SaveAs(XRDesignPanel panel, Form parent, bool validateTableDefinitions)
        {
            var report = panel.Report;
            // Maps an extension without its dot to the filter index of its entry, so the dialog
            // can preselect the entry that matches the proposed file name. If only ObjectFile and
            // RdlFile are allowed, "txt" maps to 1, "rdl" and "rdlc" map to 2, and "json" maps to
            // 3.
            var saveTypes = new Dictionary<string, int>();

            if (validateTableDefinitions && !ValidateTableDefinitions(report))
                return;

            // The allowed types are computed from the table definition in the settings, not from
            // report.TableDefinitions.
            var saveTypeOptions = report.GetValidSaveTypes(AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition());
            var dlg = new SaveFileDialog();
            dlg.Title = "Save Report in File";
            dlg.Filter = "";
            // SaveFileDialog.FilterIndex is 1-based, so the counter is raised before each entry is
            // recorded and the first entry gets 1.
            int index = 0;

            // object files
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ObjectFile))
            {
                index += 1;
                // Filter entries are "description|pattern" pairs joined by "|". The separator is
                // added only when the filter already has text, so the string never starts with
                // "|".
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Text Object (*.txt)|*.txt";
                saveTypes.Add("txt", index);
            }
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ALFile))
            {
                index += 1;
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Extension Source (*.al)|*.al;";
                saveTypes.Add("al", index);
            }
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ExtensionApp))
            {
                index += 1;
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Extension App (*.app)|*.app";
                saveTypes.Add("app", index);
            }

            // rdl files
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.RdlFile))
            {
                index += 1;
                // Both RDL extensions share one filter entry and so map to the same index.
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "RDLC File (*.rdl;*.rdlc)|*.rdl;*.rdlc";
                saveTypes.Add("rdl", index);
                saveTypes.Add("rdlc", index);
            }

            // office docs
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.DocxFile))
            {
                index += 1;
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Word File (*.docx)|*.docx";
                saveTypes.Add("docx", index);
            }
            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.XlsxFile))
            {
                index += 1;
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Excel File (*.xlsx)|*.xlsx";
                saveTypes.Add("xlsx", index);
            }


            if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.Bin))
            {
                index += 1;
                dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Debug File (*.bin)|*.bin";
                saveTypes.Add("bin", index);
            }

            // The JSON entry is added every time and always last. The ".json" branch below does
            // not check the allowed save types either.
            index += 1;
            dlg.Filter = dlg.Filter + (String.IsNullOrEmpty(dlg.Filter) ? "" : "|") + "Json File (*.json)|*.json";
            saveTypes.Add("json", index);

            dlg.ValidateNames = true;
            // The dialog's own overwrite prompt is off because the question is asked after the
            // dialog closes, where Cancel is also offered.
            dlg.OverwritePrompt = false;
            dlg.CheckPathExists = true;

            // For a source file that holds several objects, the name "<source name> - <object no>"
            // is proposed and the .al or .txt extension is kept. "Objects.txt" with object 50100
            // gives "Objects - 50100.txt", so the shared source file is not proposed as the
            // target.
            if (report.FileInfo != null && report.MultiObjectFile)
            {
                dlg.FileName = System.IO.Path.GetFileNameWithoutExtension(report.FileInfo.Name) + " - " + report.ObjectNo + (report.FileInfo.Name.ToLower().EndsWith(".al") ? ".al" : ".txt");
                dlg.InitialDirectory = report.FileInfo.DirectoryName;
            }
            else if (report.FileInfo != null)
            {
                // A report loaded from a cloud package proposes a Word file with the same base
                // name as its package file.
                if (report.LoadType == XtraReport.ReportLoadType.CloudPackage)
                {
                    dlg.FileName = System.IO.Path.GetFileNameWithoutExtension(report.FileInfo.Name) + ".docx";
                }
                else
                {
                    dlg.FileName = report.FileInfo.Name;
                }
                dlg.InitialDirectory = report.FileInfo.DirectoryName;
            }
            else if (report.TextObject != null)
            {
                // A report with no file but with a text object gets a name built from its display
                // name. An AL report drops the spaces and starts in the last extension folder, so
                // "Sales Invoice" becomes "SalesInvoice.Report.al". Others become "<name>.txt".
                if (report.TextObject.IsAl)
                {
                    dlg.InitialDirectory = AlveZa.DesignerSettings.Properties.Settings.Default.LastExtensionFolder;
                    dlg.FileName = (Utils.CreateValidFilename(report.DisplayName.Replace(" ", "")) + ".Report.al");
                }
                else
                {
                    dlg.FileName = (Utils.CreateValidFilename(report.DisplayName) + ".txt");
                }
            }

            // The extension of the proposed name, without its dot, selects the matching filter
            // entry. A name with no extension, or with a type that is not allowed, leaves the
            // dialog's default index.
            var f = Path.GetExtension(dlg.FileName).Replace(".", "");
            if (saveTypes.ContainsKey(f))
            {
                dlg.FilterIndex = saveTypes[f];
            }
            // The dialog adds DefaultExt when the user types a name without an extension, and only
            // .al or .txt are used here.
            dlg.DefaultExt = (dlg.FileName.ToLower().EndsWith(".al") ? ".al" : ".txt");

            // The last save location is used only when no step above set a folder and that folder
            // still exists.
            if (string.IsNullOrEmpty(dlg.InitialDirectory) && !string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.LastSaveLocation) && Directory.Exists(AlveZa.DesignerSettings.Properties.Settings.Default.LastSaveLocation))
            {
                dlg.InitialDirectory = AlveZa.DesignerSettings.Properties.Settings.Default.LastSaveLocation;
            }
            if (dlg.ShowDialog(parent) != DialogResult.OK)
                return;
            var filename = dlg.FileName;
            // Any answer other than Yes, whether No or Cancel, ends the method without saving.
            if (File.Exists(filename) &&
                 MessageBox.Show("The file already exists.\n\n" + filename + "\n\nDo you want to replace it?",
                 "Confirm Save As", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The new location is persisted only by the Settings.Save call at the end, which the
            // unsupported-extension branch never reaches.
            AlveZa.DesignerSettings.Properties.Settings.Default.LastSaveLocation = Path.GetDirectoryName(filename);

            // Dispatch goes by the lowercased extension of the chosen name, not by the selected
            // filter. Each branch therefore checks the allowed types again, since the user can
            // type any extension.
            switch (Path.GetExtension(filename.ToLower()))
            {
                case ".bin":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.Bin))
                        {
                            report.LastSaveType = XtraReport.ReportSaveTypes.Bin;
                            SaveBin(report, new FileInfo(filename));
                            SaveJsonCopy(report, new FileInfo(filename));
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as a debug file.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                case ".rdl":
                case ".rdlc":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.RdlFile))
                        {
                            report.LastSaveType = XtraReport.ReportSaveTypes.RdlFile;
                            SaveRdl(report, new FileInfo(filename));
                            SaveJsonCopy(report, new FileInfo(filename));
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as RDLC.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        }
                        break;
                    }
                case ".txt":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ObjectFile))
                        {
                            // Saving as a text object makes this file the report's single-object
                            // source, so a later SaveDefault writes straight to it without a
                            // dialog.
                            report.MultiObjectFile = false;
                            report.FileInfo = new FileInfo(filename);
                            report.LastSaveType = XtraReport.ReportSaveTypes.ObjectFile;
                            FileInfo layoutFile;
                            // The overwrite prompt for AL companion files is off here, and the
                            // JSON copy is placed next to the .txt file itself, not next to the
                            // returned layout file.
                            if (SaveObjectToFile(report, report.FileInfo, false, out layoutFile))
                            {
                                SaveJsonCopy(report, new FileInfo(filename));
                                panel.ReportState = ReportState.Saved;
                            }
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as a text object.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                case ".al":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ALFile))
                        {
                            report.MultiObjectFile = false;
                            report.FileInfo = new FileInfo(filename);
                            report.LastSaveType = XtraReport.ReportSaveTypes.ALFile;
                            FileInfo alFile;
                            // AL saves turn the companion-file prompt on. The JSON copy follows
                            // the layout file that SaveObjectToFile reports, and no copy is
                            // written when it reports none.
                            if (SaveObjectToFile(report, report.FileInfo, true, out alFile))
                            {
                                SaveJsonCopy(report, alFile); 
                                panel.ReportState = ReportState.Saved;
                            }
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as AL.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                case ".app":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.ExtensionApp))
                        {
                            report.MultiObjectFile = false;
                            // SaveObject writes the app to this file, and errors from it are shown
                            // to the user, not propagated. LastSaveType is already set to
                            // ExtensionApp before the attempt.
                            report.FileInfo = new FileInfo(filename);
                            report.LastSaveType = XtraReport.ReportSaveTypes.ExtensionApp;
                            try
                            {
                                // SaveObject marks the report saved only when the app file was written.
                                SaveObject(panel, parent, false, false, report.FileInfo);
                            }
                            catch (Exception x)
                            {
                                MessageBox.Show(parent, "Error saving the report to " + filename + ".\n" + x.Message,
                                    "Save as App", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as an extension .app file.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                case ".json":
                    {
                        // JSON needs no allowed-type check. SaveJson still runs the
                        // table-definition validation itself.
                        report.LastSaveType = XtraReport.ReportSaveTypes.JsonFile;
                        SaveJson(report, new FileInfo(filename));
                        panel.ReportState = ReportState.Saved;
                        break;
                    }
                case ".docx":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.DocxFile))
                        {
                            report.LastSaveType = XtraReport.ReportSaveTypes.DocxFile;
                            SaveOfficeDoc(report, new FileInfo(filename), OfficeDocEnum.Docx);
                            SaveJsonCopy(report, new FileInfo(filename));
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as a Word Document.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                case ".xlsx":
                    {
                        if (saveTypeOptions.Contains(XtraReport.ReportSaveTypes.XlsxFile))
                        {
                            report.LastSaveType = XtraReport.ReportSaveTypes.XlsxFile;
                            SaveOfficeDoc(report, new FileInfo(filename), OfficeDocEnum.Xlsx);
                            SaveJsonCopy(report, new FileInfo(filename));
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            MessageBox.Show("You cannot save this report as an Excel Document.", "Save Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        break;
                    }
                default:
                    // An unknown extension returns before the settings are saved and before the
                    // report's FileInfo changes.
                    MessageBox.Show(parent,
                        string.Format("The file extension '{0}' is not supported. Please use .rdl, .rdlc, .txt, .al, or .docx",
                        System.IO.Path.GetExtension(filename)),
                        "Save Text Object", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
            }
            // Reached after every branch that breaks, including those that only showed a refusal
            // message. The settings, including the last save location, are persisted, and the
            // report is pointed at the chosen file.
            AlveZa.DesignerSettings.Properties.Settings.Default.Save();
            report.FileInfo = new FileInfo(filename);
        }

        /// <summary>
        /// Writes the text from DebugBinFiles.GetBinDocument unchanged. Unlike the other formats,
        /// no table-definition check is done here.
        /// </summary>
        static void SaveBin(XtraReport report, FileInfo fileInfo)
        {
            var binDocument = DebugBinFiles.GetBinDocument(report);
            System.IO.File.WriteAllText(fileInfo.FullName, binDocument);
        }

        /// <summary>
        /// Business Central compatibilities get the RDLC string from GetRdlcDocument. Any other
        /// compatibility goes through RdlReport, which writes the file itself.
        /// </summary>
        internal static void SaveRdl(XtraReport report, FileInfo fileInfo)
        {
            if (!ValidateTableDefinitions(report))
                return;
            if ((report.NavCompatibility == Utils.NavCompatibility.BCCloud || report.NavCompatibility == Utils.NavCompatibility.BCOnPrem))
            {
                File.WriteAllText(fileInfo.FullName, GetRdlcDocument(report));
            }
            else
            {
                var rdlReport = new AlveZa.ServerHelpers.RdlReport(report);
                rdlReport.Save(fileInfo);
            }

        }

        /// <summary>
        /// Word and Excel bytes both come from the helpers below, which build the layout against
        /// BCCloud compatibility whatever the report's own setting is.
        /// </summary>
        internal static void SaveOfficeDoc(XtraReport report, FileInfo fileInfo, OfficeDocEnum officeDocType)
        {
            if (!ValidateTableDefinitions(report))
                return;
            File.WriteAllBytes(fileInfo.FullName, officeDocType == OfficeDocEnum.Docx ? GetBCWordDocument(report) : GetBCExcelDocument(report));
        }

        /// <summary>
        /// Writes "&lt;full name of layoutFile&gt;.json" only when the AutoSaveJsonCopy setting is
        /// on, so "Invoice.rdlc" gets "Invoice.rdlc.json". A null layoutFile is skipped.
        /// </summary>
        internal static void SaveJsonCopy(XtraReport report, FileInfo layoutFile)
        {
            if (layoutFile != null && AlveZa.DesignerSettings.Properties.Settings.Default.AutoSaveJsonCopy)
            {
                SaveJson(report, new FileInfo(layoutFile.FullName + ".json"));
            }
        }

        /// <summary>
        /// Converts the report's designer XML to JSON with JsonLayout, using a cross reference that
        /// ReportDefinition builds for BCCloud compatibility and the resolved target dll version.
        /// </summary>
        internal static void SaveJson(XtraReport report, FileInfo fileInfo)
        {
            if (!ValidateTableDefinitions(report))
                return;

            var xmlString = AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report);

            var crossReference = NavReportConvert.ReportDefinition.GetCrossReference(xmlString, report.NavTable,
                Utils.NavCompatibility.BCCloud,
                TalraRen.AddIns.GetTargetDllVersion(report.ReportsAlveZaVersion, AlveZa.DesignerSettings.Properties.Settings.Default.TargetDllVersion));
            var reportXml = new System.Xml.XmlDocument();
            // Only the text after the first '>' is loaded, so everything up to and including that
            // character is left out of the parsed document.
            reportXml.LoadXml(xmlString.Substring(xmlString.IndexOf('>') + 1));
            string json = JsonLayout.XmlToJson(reportXml, crossReference);
            File.WriteAllText(fileInfo.FullName, json);
        }

        /// <summary>
        /// A report tied to a BC package is saved through SaveBC, and the activate flag is passed
        /// on only there. Any other report has its layout converted and sent through the report's
        /// communicator.
        /// </summary>
        public static void SaveCustom(XRDesignPanel panel, Form parent, bool activate)
        {
            var report = panel.Report;
            if (report.BCPackage != null)
            {
                SaveBC(panel, false, activate);
                return;
            }

            if (!ValidateTableDefinitions(report))
                return;

            var xmlString = AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report);

            // The target version is the report's own version string if it parses, then the latest
            // add-in version, then 0.0.0.0. A report with an empty version and no latest add-in
            // version ends up with 0.0.0.0.
            string latestAddInVersion = TalraRen.AddIns.Latest.Version?.ToString();
            if (!System.Version.TryParse(report.ReportsAlveZaVersion, out Version targetVersion))
            {
                if (!System.Version.TryParse(latestAddInVersion, out targetVersion))
                {
                    targetVersion = new System.Version("0.0.0.0");
                }
            }

            var o = NavReportConvert.ReportDefinition.SaveAlveZaLayout(xmlString, report.NavTable, report.NavCompatibility, targetVersion);

            var p = new EncodedReportDefinition(o.Layout);
            // The layout is stored under OriginalObjectNo, so a report whose number was changed in
            // the designer still replaces the layout of the object it was loaded from.
            report.Communicator.SaveCustomLayout(p, report.OriginalObjectNo);
            report.LastSaveType = XtraReport.ReportSaveTypes.Custom;
            panel.ReportState = ReportState.Saved;
        }

        /// <summary>
        /// Converts the designer XML with BCCloud compatibility and the target dll version chosen
        /// from the report's version or the setting. The Word layout is then built from the
        /// converted layout, its generated part and the built-in footer.
        /// </summary>
        public static byte[] GetBCWordDocument(XtraReport report)
        {
            var o = NavReportConvert.ReportDefinition.SaveAlveZaLayout(AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report),
                report.NavTable, Utils.NavCompatibility.BCCloud,
                TalraRen.AddIns.GetTargetDllVersion(report.ReportsAlveZaVersion, AlveZa.DesignerSettings.Properties.Settings.Default.TargetDllVersion));

            return NavReportConvert.AlReportDefinition.CreateWordLayout(o.Layout, o.Generated, o.BuiltInFooter);
        }

        /// <summary>
        /// Builds the Excel layout the same way and also passes report.Xlsx and the Id of the first
        /// AlveZaDataItemBand. When the report has no such band, 1 is used.
        /// </summary>
        public static byte[] GetBCExcelDocument(XtraReport report)
        {
            var o = NavReportConvert.ReportDefinition.SaveAlveZaLayout(AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report),
                report.NavTable, Utils.NavCompatibility.BCCloud,
                TalraRen.AddIns.GetTargetDllVersion(report.ReportsAlveZaVersion, AlveZa.DesignerSettings.Properties.Settings.Default.TargetDllVersion));

            return NavReportConvert.AlReportDefinition.CreateExcelLayout(o.Layout, o.Generated, report.Xlsx,
                    (report.Bands.FirstOrDefault(x => x is DevExpress.XtraReports.UI.AlveZaDataItemBand) as DevExpress.XtraReports.UI.AlveZaDataItemBand) == null ? 1 :
                    (report.Bands.FirstOrDefault(x => x is DevExpress.XtraReports.UI.AlveZaDataItemBand) as DevExpress.XtraReports.UI.AlveZaDataItemBand).Id);
        }

        /// <summary>
        /// Unlike the Word and Excel helpers, RDLC conversion uses the report's own compatibility
        /// setting.
        /// </summary>
        public static string GetRdlcDocument(XtraReport report)
        {
            var o = NavReportConvert.ReportDefinition.SaveAlveZaLayout(AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report),
                report.NavTable, report.NavCompatibility,
                TalraRen.AddIns.GetTargetDllVersion(report.ReportsAlveZaVersion, AlveZa.DesignerSettings.Properties.Settings.Default.TargetDllVersion));
            return NavReportConvert.AlReportDefinition.CreateRdlcLayout(o.Layout, o.Generated);
        }

        /// <summary>
        /// Uploads the layout for the report's BC package through BCConnector and keeps a local
        /// backup of what was sent. Any failure is rethrown wrapped with the name of the step that
        /// was running, so the message shows where the save stopped. isPreview keeps the panel from
        /// being marked saved.
        /// </summary>
        public static void SaveBC(XRDesignPanel panel, bool isPreview, bool activate)
        {
            // step is set before each stage, and the catch reads the last value, so it names the
            // stage that threw.
            var step = "Start";
            try
            {
                if (panel == null)
                    throw new Exception("Panel is null.");
                if (panel.Report == null)
                    throw new Exception("Report is null.");

                var report = panel.Report;
                step = "Validate table definition";
                // A declined validation returns without throwing and leaves the panel state
                // unchanged.
                if (!ValidateTableDefinitions(report))
                    return;

                step = "Get OData service";
                if (report.BCPackage == null)
                    throw new Exception("BCPackage is null");
                var oDataService = ReportDesigner.GetoDataService(report.BCPackage.ServiceUrl);
                if (oDataService == null)
                    throw new Exception("client is null and service URL is " + report.BCPackage.ServiceUrl);

                step = "Check API version";
                // For services below API version 9 the caller's activate value is replaced: the
                // layout is activated for a normal save and not for a preview.
                if (oDataService.ApiVersion < 9)
                {
                    activate = !isPreview;
                }
                var credentials = oDataService?.Credentials;
                var company = oDataService?.Company;

                // When the package type is neither RDLC nor Word, both branches are skipped, so
                // nothing is uploaded or backed up, and execution continues to the save-type step.
                byte[] bytes = new byte[0];
                string fileExtension = null;
                if (report.BCPackage.PackageType == BCHelper.BCPackage.PackageTypeEnum.Rdlc)
                {
                    step = "Save RDLC report";
                    var xmlString = AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report);

                    // An empty report version falls back to the default target version from the
                    // settings. An unparsable string makes the Version constructor throw, and the
                    // error is wrapped with the current step name.
                    Version navsipVersion = string.IsNullOrEmpty(report.ReportsAlveZaVersion) ? AlveZa.DesignerSettings.SettingsHelper.GetDefaultTargetVersion() : new Version(report.ReportsAlveZaVersion);

                    step = "Save RDLC layout";
                    var o = NavReportConvert.ReportDefinition.SaveAlveZaLayout(xmlString, report.NavTable, report.NavCompatibility, navsipVersion);

                    step = "Create RDLC layout";
                    string layoutString = NavReportConvert.AlReportDefinition.CreateRdlcLayout(o.Layout, o.Generated);

                    step = "Save the RDLC layout with BCConnector";
                    // The RDLC layout is sent as its plain string, while the Word branch sends
                    // Base64 text of the document bytes.
                    BCConnector.ServiceConnector.SaveLayout(layoutString, report.BCPackage,
                        company, isPreview, credentials, activate);

                    step = "Get binary layout";
                    // The backup bytes are encoded from the same layout string that was uploaded.
                    bytes = Encoding.Default.GetBytes(layoutString);
                    fileExtension = ".rdlc";
                }
                else if (report.BCPackage.PackageType == BCHelper.BCPackage.PackageTypeEnum.Word)
                {
                    step = "Save Word report";
                    var wordDocument = GetBCWordDocument(report);
                    BCConnector.ServiceConnector.SaveLayout(Convert.ToBase64String(wordDocument), report.BCPackage, company, isPreview, credentials, activate);
                    bytes = wordDocument;
                    fileExtension = ".docx";
                }
                if (fileExtension != null)
                {
                    step = "Save extension backup";
                    // Background save backup to computer 
                    var backupFileName = string.Format("Custom Layout {0} - {1}{2}", report.BCPackage.ReportNo, Utils.CreateValidFilename(report.DisplayName), fileExtension);
                    DesignerBackup.BackupHelper.Instance.SaveBackup(bytes, report.BCPackage.ServiceUrl, backupFileName);
                }

                step = "Report saved";
                report.LastSaveType = XtraReport.ReportSaveTypes.CloudPackage;
                // A preview upload leaves the panel unsaved, so the designer still shows pending
                // changes, though LastSaveType is set either way.
                if (!isPreview)
                    panel.ReportState = ReportState.Saved;

                step = "Done";
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving the layout to Business Central in function SaveBC. Error in step '" + step + "'.", ex);
            }
        }

        /// <summary>
        /// A set LastSaveType is returned as is. Otherwise the type is mapped from the load type
        /// and then narrowed by three checks in order. A ConnectedCustom report on NAV2013 maps to
        /// Custom, then to Object, then to ObjectFile unless it is both connected and in developer
        /// mode, and then to RdlFile if it has no original text definition.
        /// </summary>
        public static XtraReport.ReportSaveTypes GetDefaultSaveType(XtraReport report)
        {
            if (report.LastSaveType != XtraReport.ReportSaveTypes.None)
            {
                return report.LastSaveType;
            }

            var saveType = XtraReport.ReportSaveTypes.None;
            switch (report.LoadType)
            {
                case DevExpress.XtraReports.UI.XtraReport.ReportLoadType.Bin:
                    {
                        saveType = XtraReport.ReportSaveTypes.Bin;
                        break;
                    }
                // New and gallery reports default to a text object file, like reports loaded from
                // one.
                case XtraReport.ReportLoadType.ObjectFile:
                case XtraReport.ReportLoadType.New:
                case XtraReport.ReportLoadType.Gallery:
                    {
                        saveType = XtraReport.ReportSaveTypes.ObjectFile;
                        break;
                    }
                case XtraReport.ReportLoadType.ALFile:
                    {
                        saveType = XtraReport.ReportSaveTypes.ALFile;
                        break;
                    }
                case XtraReport.ReportLoadType.CloudPackage:
                    {
                        saveType = XtraReport.ReportSaveTypes.CloudPackage;
                        break;
                    }
                case XtraReport.ReportLoadType.RdlFile:
                    {
                        saveType = XtraReport.ReportSaveTypes.RdlFile;
                        break;
                    }
                case XtraReport.ReportLoadType.ConnectedCustom:
                    {
                        saveType = XtraReport.ReportSaveTypes.Custom;
                        break;
                    }
                case XtraReport.ReportLoadType.ConnectedObject:
                    {
                        saveType = XtraReport.ReportSaveTypes.Object;
                        break;
                    }
                // AL reports opened from a connection also start as Custom, so the same narrowing
                // below applies to them.
                case XtraReport.ReportLoadType.ConnectedAl:
                    {
                        saveType = XtraReport.ReportSaveTypes.Custom;
                        break;
                    }
                case XtraReport.ReportLoadType.DocxFile:
                    {
                        saveType = XtraReport.ReportSaveTypes.DocxFile;
                        break;
                    }
                case XtraReport.ReportLoadType.XlsxFile:
                    {
                        saveType = XtraReport.ReportSaveTypes.XlsxFile;
                        break;
                    }
                case XtraReport.ReportLoadType.Extension:
                    {
                        saveType = XtraReport.ReportSaveTypes.Extension;
                        break;
                    }
                // Any load type without a case throws instead of returning None.
                default:
                    throw new Exception(string.Format("Unknown load type on report '{0}'.", report.LoadType.ToString()));
            }

            // A custom layout save is possible only when the report is a custom layout and not on
            // NAV2013. Otherwise the whole object is saved.
            if (saveType == XtraReport.ReportSaveTypes.Custom)
            {
                if (report.NavCompatibility == Utils.NavCompatibility.NAV2013 ||
                    (!report.IsCustomLayout))
                {
                    saveType = XtraReport.ReportSaveTypes.Object;
                }
            }
            // Saving the object into the database needs both connected mode and developer mode, or
            // else a text object file is written.
            if (saveType == XtraReport.ReportSaveTypes.Object)
            {
                if (!report.ConnectedMode || !report.DeveloperMode)
                {
                    saveType = XtraReport.ReportSaveTypes.ObjectFile;
                }
            }
            // Both object targets rewrite the original text definition. Without one the report can
            // only be saved as RDL.
            if (saveType == XtraReport.ReportSaveTypes.ObjectFile || saveType == XtraReport.ReportSaveTypes.Object)
            {
                if (String.IsNullOrEmpty(report.OriginalTextDefinition))
                    saveType = XtraReport.ReportSaveTypes.RdlFile;
            }
            return saveType;
        }

        /// <summary>
        /// True when the SQL server, database and finsql path are all set, and either a SQL user
        /// name and password are stored or the authentication type parses as Windows
        /// authentication.
        /// </summary>
        public static bool HasNavSettings
        {
            get
            {
                return !string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.SqlServerName) &&
                        !string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.SqlDatabaseName) &&
                        !string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.FinSqlPath) &&
                        ((!string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.SqlUserName) &&
                        !string.IsNullOrEmpty(AlveZa.DesignerSettings.Properties.Settings.Default.SqlPassword)) ||
                        (AlveZa.DesignerSettings.SettingsHelper.ParseAuthenticationType(AlveZa.DesignerSettings.Properties.Settings.Default.SqlAuthenticationType) == AlveZa.DesignerSettings.SqlAuthenticationType.Windows_Authentication));
            }
        }

        /// <summary>
        /// Saves to the default target without a dialog when it can. The file targets need a
        /// FileInfo and a single-object source, and otherwise fall back to SaveAs. Any save type
        /// without a case ends in the exception at the bottom.
        /// </summary>
        public static void SaveDefault(XRDesignPanel panel, Form parent)
        {
            if (panel == null || panel.Report == null)
                return;
            var report = panel.Report;
            // Validation runs before the target is chosen, so a declined validation stops every
            // path. The SaveAs fallbacks below then skip a second validation.
            if (!ValidateTableDefinitions(report))
                return;

            var saveType = GetDefaultSaveType(report);
            switch (saveType)
            {
                case XtraReport.ReportSaveTypes.Bin:
                    {
                        SaveBin(report, report.FileInfo);
                        SaveJsonCopy(report, report.FileInfo);
                        report.LastSaveType = DevExpress.XtraReports.UI.XtraReport.ReportSaveTypes.Bin;
                        panel.ReportState = ReportState.Saved;
                        return;
                    }
                case XtraReport.ReportSaveTypes.Custom:
                    {
                        SaveCustom(panel, parent, false);
                        return;
                    }
                case XtraReport.ReportSaveTypes.RdlFile:
                    {
                        if (report.FileInfo != null && !report.MultiObjectFile)
                        {
                            SaveRdl(report, report.FileInfo);
                            SaveJsonCopy(report, report.FileInfo);
                            report.LastSaveType = DevExpress.XtraReports.UI.XtraReport.ReportSaveTypes.RdlFile;
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            SaveAs(panel, parent, false);
                        }
                        return;
                    }
                case XtraReport.ReportSaveTypes.ObjectFile:
                case XtraReport.ReportSaveTypes.ALFile:
                    {
                        if (report.FileInfo != null && !report.MultiObjectFile)
                        {
                            FileInfo layoutFile;
                            // Here the companion-file prompt is on, unlike the text-object branch
                            // of SaveAs. The JSON copy follows the layout file that the save
                            // reports.
                            if (SaveObjectToFile(report, report.FileInfo, true, out layoutFile))
                            {
                                SaveJsonCopy(report, layoutFile);
                                // The recorded type follows the text object produced by the save,
                                // not the save type that led to this case.
                                report.LastSaveType = report.TextObject?.IsAl == true ? XtraReport.ReportSaveTypes.ALFile : XtraReport.ReportSaveTypes.ObjectFile;
                                panel.ReportState = ReportState.Saved;
                            }
                        }
                        else
                        {
                            SaveAs(panel, parent, false);
                        }
                        return;
                    }
                case XtraReport.ReportSaveTypes.Object:
                    {
                        SaveObject(panel, parent, false, false, null);
                        return;
                    }
                case XtraReport.ReportSaveTypes.CloudPackage:
                    {
                        SaveBC(panel, false, false);
                        return;
                    }
                case XtraReport.ReportSaveTypes.DocxFile:
                case XtraReport.ReportSaveTypes.XlsxFile:
                    {
                        if (report.FileInfo != null && !report.MultiObjectFile)
                        {
                            SaveOfficeDoc(report, report.FileInfo, saveType == XtraReport.ReportSaveTypes.DocxFile ? OfficeDocEnum.Docx : OfficeDocEnum.Xlsx);
                            SaveJsonCopy(report, report.FileInfo);
                            report.LastSaveType = saveType;
                            panel.ReportState = ReportState.Saved;
                        }
                        else
                        {
                            SaveAs(panel, parent, false);
                        }
                        return;
                    }
                case XtraReport.ReportSaveTypes.Extension:
                    {
                        // The object itself is saved when the dataset changed, or when the report
                        // is not a custom layout and its number lies in 50000..100000. In every
                        // other case only the layout goes through SaveBC.
                        if (report.DataSetChanged || (!report.IsCustomLayout && report.ObjectNo >= 50000 && report.ObjectNo <= 100000))
                        {
                            // Only a dataset change can get here with a number out of range, and
                            // that case throws instead of saving.
                            if (report.ObjectNo < 50000 || report.ObjectNo > 100000)
                            {
                                throw new Exception(string.Format("You are trying to save the report {0} outside the free-range (50000..100000). Therefore, you need to give it a number inside the freerange and a new name to save a copy in a separate extension", report.ObjectNo));
                            }
                            // Without a dataset change the object is saved without a question.
                            // With one, only Yes saves the object, while No or Cancel fall through
                            // to SaveBC, which saves the layout alone.
                            if (!report.DataSetChanged || MessageBox.Show("You have changed the dataset for the report. Therefore, you need to save the changes to the report object in Business Central. The designer can do that for you.\n\nDo you want to save the changes in the object in Business Central?", Application.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                SaveObject(panel, parent, false, false, null);
                                return;
                            }
                        }
                        SaveBC(panel, false, false);
                        return;
                    }
                case XtraReport.ReportSaveTypes.ExtensionApp:
                    {
                        // An extension app save needs the target file, because SaveObject writes
                        // the app there instead of uploading it.
                        if (report.FileInfo == null)
                            throw new Exception("Error saving extension app because the file name is empty.");
                        SaveObject(panel, parent, false, false, report.FileInfo);
                        return;
                    }

            }
            // Reached for save types that have no case, for example a report whose last save was
            // to JSON.
            throw new Exception(string.Format("Unknown save type on report '{0}'.", saveType.ToString()));
        }

        /// <summary>
        /// Writes the report as a text object into the temp folder, then imports and compiles it
        /// with finsql, setting objectSaved only after both succeed. In connected mode the
        /// connection data come from the report, and a missing value throws. Otherwise they come
        /// from the settings, and a missing value shows a message and returns.
        /// </summary>
        public static void SaveObjectInNav(XRDesignPanel panel, Form parent, XtraReport report, string tmpDirName)
        {
            try
            {
                var xmlString = AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report);

                string serverName, database, finsqlPath;
                var authenticationType = DesignerSettings.SettingsHelper.ParseAuthenticationType(AlveZa.DesignerSettings.Properties.Settings.Default.SqlAuthenticationType);
                var username = AlveZa.DesignerSettings.Properties.Settings.Default.SqlUserName;
                // The stored password is decrypted, and a null result becomes an empty string.
                var password = AlveZa.DesignerSettings.SettingsHelper.Decrypt(AlveZa.DesignerSettings.Properties.Settings.Default.SqlPassword) ?? string.Empty;

                int objectNumber;
                if (report.ConnectedMode)
                {
                    if (string.IsNullOrEmpty(report.SessionId))
                    {
                        throw new Exception("Object cannot be saved in NAV because there is no active design session.");
                    }
                    if (string.IsNullOrEmpty(report.ServerName))
                    {
                        throw new Exception("Object cannot be saved in NAV because the ServerName property is empty.");
                    }
                    serverName = report.ServerName;
                    if (string.IsNullOrEmpty(report.Database))
                    {
                        throw new Exception("Object cannot be saved in NAV because the Database property is empty.");
                    }
                    database = report.Database;
                    if (string.IsNullOrEmpty(report.ClientPath))
                    {
                        throw new Exception("Object cannot be saved in NAV because the ClientPath property is empty.");
                    }
                    // In connected mode finsql.exe is expected directly inside the report's client
                    // folder.
                    finsqlPath = Path.Combine(report.ClientPath, "finsql.exe");
                    if (!Directory.Exists(report.ClientPath))
                    {
                        throw new Exception("Object cannot be saved in NAV because the ClientPath is not pointing to a valid NAV client directory.");
                    }
                    // Both the current and the original object number must be non-zero in
                    // connected mode.
                    if (report.ObjectNo == 0)
                    {
                        throw new Exception("Object cannot be saved in NAV because the ObjectNo property is 0 (zero).");
                    }
                    objectNumber = report.ObjectNo;
                    if (report.OriginalObjectNo == 0)
                    {
                        throw new Exception("Object cannot be saved in NAV because the original object number is unknown.");
                    }
                }
                else
                {

                    if (!HasNavSettings)
                    {
                        // HideDonut is invoked, if set, before each message box and when the save
                        // finishes, on every path of these save methods.
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show("The designer needs to know in which NAV database you want the object saved.\n\nPlease click ok and use the settings dialog to specify your NAV connection.", "Missing NAV Connection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        var f = new SettingsDialog();
                        // Cancelling the settings dialog returns with objectSaved still false, so
                        // SaveObject does not mark the report saved.
                        if (f.ShowDialog() != DialogResult.OK)
                            return;
                        if (!HasNavSettings)
                        {
                            MainWindowHelper.Instance.HideDonut?.Invoke();
                            MessageBox.Show("The object was not saved.", "Missing NAV Connection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }
                    }

                    if (report.ObjectNo == 0)
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show(string.Format("The report object number is not set. Please enter a valid object number in the report properties.", report.ObjectNo), "Missing Object Number", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    objectNumber = report.ObjectNo;
                    serverName = AlveZa.DesignerSettings.Properties.Settings.Default.SqlServerName;
                    database = AlveZa.DesignerSettings.Properties.Settings.Default.SqlDatabaseName;
                    finsqlPath = AlveZa.DesignerSettings.Properties.Settings.Default.FinSqlPath;

                    if (!NavHelper.Objects.ValidateClientPath(finsqlPath))
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show(string.Format("The path to finsql.exe is not valid. Please enter a valid path in the settings dialog.", report.ObjectNo), "Invalid Path", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    // Unless the last save already went to the database, the object with this
                    // number is exported first. Any non-empty text means it exists, and only Yes
                    // continues. Export failures count as "not existing".
                    if (report.LastSaveType != XtraReport.ReportSaveTypes.Object)
                    {
                        string txt;
                        try
                        {
                            txt = SaveOperations.GetTextDefinition(objectNumber, new DirectoryInfo(Path.GetDirectoryName(finsqlPath)), serverName, database, authenticationType, username, password);
                        }
                        catch
                        {
                            txt = null;
                        }
                        if (!string.IsNullOrEmpty(txt))
                        {
                            MainWindowHelper.Instance.HideDonut?.Invoke();
                            if (MessageBox.Show(string.Format("The report object number {0} already exists.\n\nOverwrite?", objectNumber), "Overwrite Warning", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) != DialogResult.Yes)
                                return;
                        }
                    }
                }

                var finSqlFileInfo = new FileInfo(finsqlPath);

                var tmpDirInfo = new DirectoryInfo(tmpDirName);
                Directory.CreateDirectory(tmpDirName);
                var textFile = new FileInfo(Path.Combine(tmpDirName, string.Format("object-import-{0}.txt", objectNumber)));

                // Compatibility comes from the file version of finsql.exe, major and minor parts
                // only, and is stored on the report. Only the four text-object versions pass, and
                // any other throws OpenSettingsException.
                var finsqlVersionInfo = FileVersionInfo.GetVersionInfo((finSqlFileInfo).FullName);
                var major = finsqlVersionInfo.FileMajorPart;
                var minor = finsqlVersionInfo.FileMinorPart;

                var navVersion = new System.Version(major, minor);
                var compatibility = Utils.GetNavCompatibility(navVersion);
                report.NavCompatibility = compatibility;
                if (compatibility != Utils.NavCompatibility.NAV2013 && compatibility != Utils.NavCompatibility.Nav2015 && compatibility != Utils.NavCompatibility.NAV2017 && compatibility != Utils.NavCompatibility.Nav2018)
                {
                    throw new OpenSettingsException("Your compatibility setting '" + Utils.GetDescription(compatibility) + "' cannot be used when saving objects in the database. Please open the designer settings and change the compatibility setting. Also, make sure that the database information is correct.");
                }
                FileInfo layoutFile;

                // With the companion-file prompt off, SaveObjectToFile either returns true or
                // throws, so its result needs no check here.
                SaveObjectToFile(report, textFile, false, out layoutFile);

                try
                {
                    // Import and compile must both finish without an exception before objectSaved
                    // is set.
                    NavHelper.Objects.Import(finSqlFileInfo, serverName, database, authenticationType, username, password, textFile, tmpDirInfo);
                    NavHelper.Objects.Compile(finSqlFileInfo, serverName, database, authenticationType, username, password, NavHelper.Objects.ObjectTypes.Report, objectNumber, tmpDirInfo);
                    objectSaved = true;
                    MainWindowHelper.Instance.HideDonut?.Invoke();
                    if (AlveZa.DesignerSettings.Properties.Settings.Default.ShowSaveToNavInformation)
                        MessageBox.Show(parent, "The report was successfully saved to:\n\nDatabase: " + database + "\nServer: " + serverName + "\n\nIt is compiled and ready to run!", "Report Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (NavHelper.Objects.ImportException ex)
                {
                    MainWindowHelper.Instance.HideDonut?.Invoke();
                    // Import errors are sorted by the bracketed code in their message. The two
                    // codes tied to the developer-license message lead to a Save As. One code
                    // shows the duplicate-name message and one the database-connection message.
                    // Any other import error is rethrown to the outer handler.
                    if (ex.Message.Contains("[18023703]") || ex.Message.Contains("[18023700]"))
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show(parent, string.Format("You do not have a developer license on your server. Therefore, the designer cannot save and compile the report object in NAV automatically.\n\nWhen you click ok, you can save the modified report {0} to a text file. Then manually import and compile it in NAV.\n\nOnce you have a developer license on your server, this step will happen automatically.", report.ObjectNo), "Missing developer license", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The Save As marks the panel itself if the user writes a file, while
                        // objectSaved stays false here.
                        SaveAs(panel, parent, true);
                    }
                    else if (ex.Message.Contains("[18023778]"))
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show(parent, string.Format("The object name '{0}' already exists. Please enter a different object name in the report properties and try again.", report.ObjectName), "Duplicate Object Name", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (ex.Message.Contains("[22924072]"))
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        MessageBox.Show(parent, string.Format("The finsql.exe program is unable to connect to database '{0}' on server '{1}'. Please open the settings dialog and fix the server and database settings before you try again.", database, serverName), "Duplicate Object Name", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception x)
            {
                MainWindowHelper.Instance.HideDonut?.Invoke();
                // Only the "Could not load type" message is turned into the add-in explanation.
                // Everything else, including OpenSettingsException and rethrown import errors,
                // goes on to the caller.
                if (x.Message.Contains("[31588355] Could not load type 'AlveZa.Report.'AlveZa.Reports."))
                {
                    MessageBox.Show(parent, "The following message from C/SIDE is most likely caused by a missing AlveZa add-in on your service tier machine. Please copy the correct version to the service tier add-in folder. The missing version can be found in the message below.\n\nC/SIDE Error: " + x.Message, "Missing AlveZa Add-in", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// For API version 2 and up, queries the package record by report number and retries up to
        /// retries more times when none is found. It sleeps and pumps window messages between tries
        /// so the UI stays responsive. With 5 retries and 750 ms that is up to 6 lookups and about
        /// 3.75 s of waiting. It returns null when nothing is found or the API is older.
        /// </summary>
        internal static BCHelper.BCPackage GetBCPackage(NavoDataClient oDataService, int reportNo, int retries = 0, int retryDelayMs = 750)
        {
            if (oDataService.ApiVersion >= 2)
            {
                var package = oDataService.TryGetRecord<BCHelper.BCPackage>(x => x.ReportNo == reportNo);
                for (int i = 0; package == null && i < retries; i++)
                {
                    System.Threading.Thread.Sleep(retryDelayMs);
                    System.Windows.Forms.Application.DoEvents();
                    package = oDataService.TryGetRecord<BCHelper.BCPackage>(x => x.ReportNo == reportNo);
                }
                if (package == null)
                {
                    return null;
                }
                package.FixBC24(oDataService.Url);
                // A package without a service URL takes the table definition value from the
                // settings.
                if (string.IsNullOrEmpty(package.ServiceUrl))
                    package.ServiceUrl = AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition();
                return package;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds an extension app from the report's AL text and either uploads it, when appFile is
        /// null, or writes it to appFile. It creates a new app or updates the existing one. On
        /// failure it tries one fallback upload, restores the object number and reports the error,
        /// offering to add dependencies that AL0185 errors name as missing.
        /// </summary>
        public static void SaveObjectInBCorApp(XRDesignPanel panel, Form parent, XtraReport report, string tmpDirName, bool viewReport, FileInfo appFile)
        {
            // The report's NavTable must be a NewFieldTable, and its oDataService is used for
            // numbering, lookups and uploads.
            var oDataService = (report.NavTable as NewFieldTable).oDataService;

            // Kept so the catch below can undo a number assigned here, and so the new-app test can
            // see whether the number changed.
            var originalObjectNumber = report.ObjectNo;

            if (report.ObjectNo == 0)
            {
                // A report without a number gets the next free number from the service.
                report.ObjectNo = AppFileManagement.GetNextFreeReportNo(oDataService);
            }
            // Numbers outside 50000..100000 stop here after a message, with objectSaved still
            // false.
            if (report.ObjectNo < 50000 || report.ObjectNo > 100000)
            {
                MainWindowHelper.Instance.HideDonut?.Invoke();
                MessageBox.Show(string.Format("You are trying to save the report {0} outside the free-range (50000..100000). Therefore, you need to give it a number inside the freerange and a a new name to save a copy in a separate extension", report.ObjectNo));
                return;
            }
            // The AL source goes into the temp folder as "object-import-<no>.al".
            var textFile = new FileInfo(Path.Combine(tmpDirName, string.Format("object-import-{0}.al", report.ObjectNo)));

            report.NavCompatibility = Utils.NavCompatibility.BCCloud;

            AlCompiler.Report reportObject;
            byte[] appFileBytes;

            FileInfo layoutFile;
            // This save also replaces report.TextObject with one parsed from the renumbered AL
            // text, and the app builders below read from that new object.
            SaveObjectToFile(report, textFile, false, out layoutFile);

            // The page and table extension JSON is passed only to services at API version 2 or
            // higher, and null is passed otherwise.
            var extendPagesJson = oDataService.ApiVersion >= 2 ? report.ExtendPagesJson : null;
            var extendTablesJson = oDataService.ApiVersion >= 2 ? report.ExtendTablesJson : null;
            var createTablesJson = oDataService.ApiVersion >= 2 ? report.CreateTablesJson : null;


            var dependencies = report.GetDependencies();

            // A new app is built when the text object carries no extension from an earlier save,
            // or when the number at the start of this save differs from OriginalObjectNo. A report
            // loaded as 50100 and renumbered to 50200 therefore gets a new app.
            var createNewApp = report.TextObject.ReportExtension == null || originalObjectNumber != report.OriginalObjectNo;

            if (createNewApp)
            {
                // The app name is the object name made into a valid id and cut to its first 30
                // characters.
                var appName = Utils.CreateValidId(report.ObjectName);
                if (appName.Length > 30)
                    appName = appName.Substring(0, 30);
                var appId = Guid.NewGuid();
                var appVersion = new System.Version(1, 0, 0, 0);
                if (oDataService.IsCloud)
                {
                    try
                    {
                        var app = oDataService.GetRecord<Extension>(x => x.AppName == appName && x.Publisher == "AlveZa");
                        appId = app.AppId;
                        appVersion = new System.Version(app.Version);
                        appVersion = new System.Version(appVersion.Major, appVersion.Minor, appVersion.Build, appVersion.Revision + 1);
                    }
                    catch
                    {
                    }
                }


                reportObject = new AlCompiler.Report(report.ObjectNo, report.ObjectName, appName, appId, appVersion);
                // The ReportsAndAnalysis usage category is passed as "Reports and Analysis" and
                // the others as their enum names. The layout type is passed only when the service
                // supports Excel.
                appFileBytes = AppFileManagement.CreateApp(reportObject, report.TextObject.TextDefinition, extendPagesJson,
                    extendTablesJson, createTablesJson, report.CaptionML,
                    report.UsageCategory == XtraReport.UsageCategoryEnum.ReportsAndAnalysis ? "Reports and Analysis" : report.UsageCategory.ToString(),
                    report.TextObject.WordLayout, report.TextObject.RdlcLayout, dependencies, oDataService, oDataService.HasExcelSupport ? report.LayoutType.ToString() : null);

                // Remove the report database object because the user wants to create a new extension and it will be recreated next time the designer connects to NAV.
                report.BCPackage = null;
            }
            else
            {
                reportObject = report.TextObject.ReportExtension;
                appFileBytes = AppFileManagement.UpdateApp(reportObject, report.TextObject.Name, report.TextObject.TextDefinition, extendPagesJson,
                    extendTablesJson, createTablesJson,
                    report.CaptionML,
                    report.UsageCategory == XtraReport.UsageCategoryEnum.ReportsAndAnalysis ? "Reports and Analysis" : report.UsageCategory.ToString(),
                    report.TextObject.WordLayout, report.TextObject.RdlcLayout, dependencies, oDataService, oDataService.HasExcelSupport ? report.LayoutType.ToString() : null);

                // When the existing extension has no report source, the app is rebuilt from its
                // zip with a fresh Guid and the extension's version.
                if (!(reportObject.ZippedExtension as AppFileManagement.ZippedExtension).HasReportSource)
                {
                    appFileBytes = AlCompiler.GenerateApp.ConvertZipToApp(AppFileManagement.GetZip(appFileBytes), Guid.NewGuid(), reportObject.Version, false);
                }
            }



            try
            {
                // Without a target file the app is uploaded, and with one the bytes are only
                // written to that file.
                if (appFile == null)
                {
                    // Background save backup to computer 
                    var backupFileName = string.Format("{0}.app", Utils.CreateValidFilename(report.DisplayName));
                    // A local backup of the app bytes is written before any upload attempt.
                    DesignerBackup.BackupHelper.Instance.SaveBackup(appFileBytes, AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition(), backupFileName);

                    // The app is uploaded directly unless the service is cloud production below
                    // API version 9, which falls back to a manual upload.
                    if (!oDataService.IsCloudProduction || oDataService.ApiVersion >= 9)
                    {
                        ReportDesigner.UploadAppToOnPremOrCloud(oDataService, reportObject.AppId, appFileBytes,
                            report.BCPackage?.WebServiceUrl, report.TextObject.TargetDllVersion, parent);
                    }
                    else
                    {
                        MainWindowHelper.Instance.HideDonut?.Invoke();
                        // The manual path writes the app to a temp file, puts its path on the
                        // clipboard and opens the upload extension page for the tenant and
                        // environment read from the table definition. Cancel returns with
                        // objectSaved false.
                        if (MessageBox.Show(parent, "The designer cannot upload your report extension app automatically. Instead it will open the Upload extension page and create a temporary file with the extension app.\n\nThe file name of the temporary app file is on your clipboard.", "Upload Extension", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                        {
                            var tableDefinitions = AlveZa.DesignerSettings.SettingsHelper.GetTableDefinition();
                            var url = "https://businesscentral.dynamics.com/" + BCHelper.GetTenantId(tableDefinitions) + "/" + BCHelper.GetEnvironmentName(tableDefinitions) + "?page=2507";
                            var appPath = Path.Combine(Path.GetTempPath(), "AlveZa Extension " + Guid.NewGuid().ToString("n") + ".app");
                            System.IO.File.WriteAllBytes(appPath, appFileBytes);
                            // Setting appFile makes the steps below treat this like a file save:
                            // the report is not run, no success message is shown, and the package
                            // lookup still runs because the service is cloud production.
                            appFile = new FileInfo(appPath);
                            Clipboard.Clear();
                            Clipboard.SetText(appPath);
                            Process.Start(url);
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else
                {
                    File.WriteAllBytes(appFile.FullName, appFileBytes);
                }
                // The state changes only after the app is stored or uploaded. OriginalObjectNo now
                // equals ObjectNo, so the next save updates this app instead of creating a new
                // one.
                objectSaved = true;
                reportObject.App = appFileBytes;
                reportObject.Name = report.TextObject.Name;
                report.TextObject.ReportExtension = reportObject;
                report.OriginalObjectNo = report.ObjectNo;

                if (report.BCPackage == null)
                {
                    if (appFile == null || oDataService.IsCloudProduction)
                    {
                        // The package is looked up with 5 retries after an upload, or after a file
                        // save to cloud production.
                        report.BCPackage = GetBCPackage(oDataService, report.ObjectNo, 5);
                    }
                }

                if (viewReport && appFile == null)
                {
                    // With viewReport, the report is run on the service instead of showing the
                    // success message.
                    oDataService.RunApp(report.ObjectNo);
                }
                else
                {
                    MainWindowHelper.Instance.HideDonut?.Invoke();
                    if (appFile == null)
                    {
                        MessageBox.Show(parent, "The extension was successfully uploaded to Business Central.", "Upload Extension", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception x)
            {
                // Only a failed upload gets a second attempt. A new app is resent with a one-line
                // empty report declaration in place of the report's AL text, and an existing app
                // has its stored bytes uploaded again. Any error from this attempt is ignored.
                if (appFile == null)
                {
                    try
                    {
                        byte[] extensionBytes;
                        if (createNewApp)
                        {
                            var reportAl = string.Format("report {0} \"{1}\"{{}}", reportObject.Id, reportObject.Name);
                            extensionBytes = AppFileManagement.UpdateApp(new AlCompiler.Report(reportObject.Id, reportObject.Name, reportObject, appFileBytes),
                                report.TextObject.Name, reportAl, null, null, null,
                                report.CaptionML, report.UsageCategory == XtraReport.UsageCategoryEnum.ReportsAndAnalysis ? "Reports and Analysis" : report.UsageCategory.ToString(),
                                report.TextObject.WordLayout, report.TextObject.RdlcLayout, dependencies, oDataService, oDataService.HasExcelSupport ? report.LayoutType.ToString() : null);
                        }
                        else
                        {
                            extensionBytes = reportObject.App;
                        }

                        ReportDesigner.UploadAppToOnPremOrCloud(oDataService, reportObject.AppId, extensionBytes,
                            report.BCPackage?.WebServiceUrl, report.TextObject.TargetDllVersion, parent);

                        reportObject.App = extensionBytes;
                        reportObject.Name = report.TextObject.Name;
                        report.TextObject.ReportExtension = reportObject;
                        report.OriginalObjectNo = report.ObjectNo;

                        if (report.BCPackage == null)
                        {
                            report.BCPackage = GetBCPackage(oDataService, report.ObjectNo, 5);
                        }
                    }
                    catch
                    {
                    }
                }
                MainWindowHelper.Instance.HideDonut?.Invoke();
                // Undo report number change.
                report.ObjectNo = originalObjectNumber;
                // The shown text is the extracted exception message, preceded by a line that
                // depends on whether an upload or a file save failed.
                string message = ExceptionHelper.ExtractMessage(x);
                string preMessage = appFile == null ? "Error uploading extension to the server." : "Error saving the extension app file.";

                if (message.Contains("error AL0185"))
                {
                    // Collects the distinct table names from AL0185 errors. "error AL0185: Table
                    // 'Customer Ext' is missing" yields "Customer Ext".
                    var matches = System.Text.RegularExpressions.Regex.Matches(message, @"error AL0185: Table '(?<tablename>.+)' is missing");
                    var tableNames = new System.Collections.Generic.HashSet<string>();
                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        var tableName = match.Groups["tablename"].Value;
                        if (!tableNames.Contains(tableName))
                        {
                            tableNames.Add(tableName);
                        }
                    }
                    var missingExtensions = new HashSet<Extension>();
                    foreach (var tableName in tableNames)
                    {
                        try
                        {
                            // Each table is looked up in the service's object list, then the
                            // extension that owns its package id. Tables that cannot be found are
                            // skipped, and each package id is added once.
                            var table = oDataService.GetRecord<NavoDataTypes.AlObject>(x1 => x1.Type == "Table" && x1.Name == tableName);
                            var extension = oDataService.GetRecord<Extension>(x1 => x1.AppPackageId == table.AppPackageId);
                            if (missingExtensions.FirstOrDefault(x1 => x1.AppPackageId == table.AppPackageId) == null)
                            {
                                missingExtensions.Add(extension);
                            }
                        }
                        catch
                        {
                            // no table
                        }
                    }
                    if (missingExtensions.Count > 0)
                    {
                        string missingDependencies = "Your extension is missing the following dependencies:\n\n";
                        foreach (var missingDependency in missingExtensions)
                        {
                            missingDependencies += missingDependency.AppName + "\n";
                        }
                        missingDependencies += "\nDo you want add the dependencies to your report?";
                        // Yes adds the found extensions as dependencies and returns without the
                        // generic error, while No falls through to it.
                        if (MessageBox.Show(parent, preMessage + "\n\n" + missingDependencies, appFile == null ? "Upload Extension" : "Save Extension", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                        {
                            foreach (var dependency in missingExtensions)
                            {
                                report.Dependencies.Add(new DevExpress.XtraReports.UI.XtraReport.ExtensionComponent(dependency));
                            }
                            MessageBox.Show(parent, "Dependecies were added.\n\nPlease try again", "Dependencies", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }
                }
                MessageBox.Show(parent, preMessage + "\n\n" + message, appFile == null ? "Upload Extension" : "Save Extension", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        /// <summary>
        /// Creates a unique temp folder, saves to the on-premises database or to BC/app depending
        /// on IsAl, and marks the report saved once the object was stored. The finally block removes
        /// the folder unless debug mode is on and restores the cursor.
        /// </summary>
        public static void SaveObject(XRDesignPanel panel, Form parent, bool validateTableDefinitions, bool viewReport, FileInfo appFile)
        {
            // The Guid in "n" format makes the folder name unique per save, so parallel or
            // leftover folders do not collide.
            var tmpDirName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Reports.AlveZa.SaveInBC." + Guid.NewGuid().ToString("n"));
            var originalCursor = parent.UseWaitCursor;
            try
            {
                parent.UseWaitCursor = true;
                var report = panel.Report;

                if (validateTableDefinitions && !ValidateTableDefinitions(report))
                    return;
                Directory.CreateDirectory(tmpDirName);
                // The shared flag is reset before dispatch, so a value left from an earlier save
                // cannot mark this one saved.
                objectSaved = false;
                if (report.IsAl)
                {
                    SaveObjectInBCorApp(panel, parent, report, tmpDirName, viewReport, appFile);
                }
                else
                {
                    SaveObjectInNav(panel, parent, report, tmpDirName);
                }

                // The inner saves can return early after a message without throwing, so the
                // report is marked saved only when the object was actually stored.
                if (objectSaved)
                {
                    // A save without a target file counts as an object save, and one with a file
                    // as an extension app save.
                    report.LastSaveType = appFile == null ? XtraReport.ReportSaveTypes.Object : XtraReport.ReportSaveTypes.ExtensionApp;
                    panel.ReportState = ReportState.Saved;
                    panel.Report.DataSetChanged = false;
                    panel.Report.ReportsAlveZaVersionChanged = false;
                }
            }
            finally
            {

                // The folder is removed only when its path is longer than 15 characters and debug
                // mode is off, so in debug mode the generated files stay for inspection.
                if (Directory.Exists(tmpDirName) && tmpDirName.Length > 15 && !ReportsUtil.DebugMode)
                    IO.DirectoryHelper.TryDelete(new DirectoryInfo(tmpDirName), true);
                parent.UseWaitCursor = originalCursor;
                // Assigning the cursor position to itself makes Windows Forms refresh the visible
                // cursor after UseWaitCursor is restored.
                Cursor.Position = Cursor.Position;
            }
        }

        /// <summary>
        /// Asks only when the file exists and there is data to write into it. Paths listed in
        /// report.OverwriteFiles, which the last AL save recorded, are replaced without a question.
        /// Returns false only when the user declines.
        /// </summary>
        private static bool OverWriteWarning(XtraReport report, FileInfo fi, bool hasData)
        {
            if (fi.Exists & hasData)
            {
                if (report.OverwriteFiles == null || !report.OverwriteFiles.Contains(Utils.MakeComparablePath(fi.FullName)))
                {
                    if (MessageBox.Show("The file already exists.\n\n" + fi.FullName + "\n\nDo you want to replace it?", "Confirm Save As", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips the file the user chose to keep earlier. Yes deletes it and clears that choice, No
        /// remembers the path so the question is not repeated, and Cancel leaves everything so the
        /// question comes again next time.
        /// </summary>
        private static void AskRemoveAbandonedLayout(XtraReport report, FileInfo fi, string from, string to)
        {
            if (Utils.MakeComparablePath(fi.FullName) != Utils.MakeComparablePath(report.KeepAbandonedLayoutFile))
            {
                var result = MessageBox.Show("Your layout type is now " + to + " but you still have a " + from + " layout file.\n\n" +
                    fi.FullName + "\n\nDo you want to delete it?", "Remove Old Layout", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    IO.FileHelper.TryDelete(fi);
                    report.KeepAbandonedLayoutFile = null;
                }
                else if (result == DialogResult.No)
                {
                    report.KeepAbandonedLayoutFile = fi.FullName;
                }
            }
        }

        /// <summary>
        /// Regenerates the text object from the designer XML and checks the file extension against
        /// AL or text and the compatibility. For AL with prompting on, it confirms companion files.
        /// It then rewrites the header number and name, replaces report.TextObject with one parsed
        /// from the new text, and writes the files. It returns false only when the user declines an
        /// overwrite, and other problems throw.
        /// </summary>
        public static bool SaveObjectToFile(XtraReport report, FileInfo textFile, bool layoutOverwritePrompt, out FileInfo layoutFile)
        {
            layoutFile = null;

            if (report.TextObject == null)
            {
                throw new Exception("The report is missing a text object.");
            }

            var xmlString = AlveZa.ServerHelpers.XtraReportHelper.GetXmlString(report);

            // Make sure compatibility matches the filename.
            var compatibility = report.NavCompatibility;

            // .al and .app need an AL report and a Business Central compatibility. Detection from
            // the target folder, when enabled, can change report.NavCompatibility first.
            if (textFile.Extension.ToLower() == ".al" || textFile.Extension.ToLower() == ".app")
            {
                if (!report.IsAl)
                {
                    throw new Exception(
                        "Your report is not an AL report. You can save the layout or the text object instead.");
                }
                if (AlveZa.DesignerSettings.Properties.Settings.Default.DetectCompatibility)
                {
                    var detectedCompatibility = ExtensionHelper.GetNavCompatibility(textFile.Directory);
                    if (detectedCompatibility != null)
                    {
                        compatibility = detectedCompatibility.Value;
                        report.NavCompatibility = compatibility;
                    }
                }
                if (compatibility != Utils.NavCompatibility.BCOnPrem && compatibility != Utils.NavCompatibility.BCCloud)
                {
                    throw new Exception("You must choose a compatibility setting that supports AL files if you save to AL.\n\nThe compatibility setting is a property on the report.");
                }
            }
            else if (textFile.Extension.ToLower() == ".txt")
            {
                // .txt needs a non-AL report and one of the four text-object compatibilities.
                if (report.IsAl)
                {
                    throw new Exception(
                        "Your report is not a text object report. You can save the layout or the AL object instead.");
                }
                if (compatibility != Utils.NavCompatibility.NAV2013 && compatibility != Utils.NavCompatibility.Nav2015 && compatibility != Utils.NavCompatibility.NAV2017 && compatibility != Utils.NavCompatibility.Nav2018)
                {
                    throw new Exception("You must choose a compatibility setting that supports text object files if you save to a txt file.\n\nThe compatibility setting is a property on the report.");
                }
            }
            else
            {
                // Any other extension throws, and the message suggests the extension that fits the
                // report kind.
                if (report.IsAl)
                {
                    throw new Exception("Please use a file name ending with .al or .app for this report.");
                }
                else
                {
                    throw new Exception("Please use a file name ending with .txt for this report.");
                }
            }

            // The conversion notice appears only for this report type, when it has an RDLC layout
            // or path and the target is BCCloud.
            if (report.TextObject.ReportType == TextObject.ReportTypes.ALVEZA)
            {
                if (report.TextObject.RdlcLayout != null || report.TextObject.RdlcPath != null)
                {
                    if (compatibility == Utils.NavCompatibility.BCCloud)
                    {
                        MessageBox.Show("All AL - code will convert and run when it is converted to Business Central Cloud.\n\nHowever, because the AlveZa rendering engine runs as a service and not a dll, side - effects in section triggers and CurrReport.PageNo in AL - code is not supported and will give a warning when converted." +
                            "These constructs can easily be reconstructed in JavaScript, which is run in the service, and the report will work as before.\n\n" +
                            "The JavaScript functions – SetRange, SetFilter, and Get – only work under some conditions for universal code. To resolve this, the best thing to do is to replace" +
                            " the calls with property values on the JavaScript records.\n\n" +
                            "If a report was converted from Classic, we cannot guarantee that the AL-code works without changes." +
                            "If the report has AL - section triggers with logic having side - effects where the code sets values on global variables, which are used directly or indirectly in the dataset, these values might not be reflected in the dataset\n", "Convertion to Universal code", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            // The resolved target dll version is stored on the text object, and the old value is
            // later copied onto the replacement object.
            var targetDllVersion = TalraRen.AddIns.GetTargetDllVersion(report.ReportsAlveZaVersion, AlveZa.DesignerSettings.Properties.Settings.Default.TargetDllVersion);

            report.TextObject.TargetDllVersion = targetDllVersion;

            // Name and number are set before the report definition is written, so the generated
            // text carries the designer's values.
            report.TextObject.Name = report.ObjectName;
            report.TextObject.No = report.ObjectNo;

            // The designer XML is passed as UTF-8 bytes together with the table definitions,
            // compatibility, layout syntax type and target dll version.
            NavReportConvert.ReportDefinition.SaveAlveZaReport(
                report.TextObject, System.Text.Encoding.UTF8.GetBytes(xmlString), report.TableDefinitions,
                compatibility, AlveZa.DesignerSettings.SettingsHelper.LayoutSyntaxType, targetDllVersion);

            FileInfo jsonFile = null;
            // Companion files are checked only for AL text objects and only when the caller asked
            // for prompts.
            if (report.TextObject.IsAl && layoutOverwritePrompt)
            {
                // The extension JSON file is considered only when at least one of the three
                // extension JSON values is set.
                if (report.ExtendPagesJson != null || report.ExtendTablesJson != null || report.CreateTablesJson != null)
                {
                    jsonFile = ExtensionHelper.GetExtensionFileInfo(textFile.FullName);
                }
                if (jsonFile != null)
                {
                    if (!OverWriteWarning(report, jsonFile, true))
                        return false;
                }

                FileInfo docxFile = null;
                if (!string.IsNullOrEmpty(report.TextObject.DocxPath))
                {
                    docxFile = ExtensionHelper.GetLayoutFileInfo(textFile.FullName, report.TextObject.DocxPath);
                }
                if (docxFile != null)
                {
                    // The Word file is confirmed only when a Word layout will be written into it,
                    // and the RDLC file likewise below.
                    if (!OverWriteWarning(report, docxFile, report.TextObject.WordLayout != null))
                        return false;
                }

                FileInfo rdlcFile = null;
                if (!string.IsNullOrEmpty(report.TextObject.RdlcPath))
                {
                    rdlcFile = ExtensionHelper.GetLayoutFileInfo(textFile.FullName, report.TextObject.RdlcPath);
                }
                if (rdlcFile != null)
                {
                    if (!OverWriteWarning(report, rdlcFile, report.TextObject.RdlcLayout != null))
                        return false;
                }

                // An existing Word file with no Word layout now means the layout switched to RDLC,
                // so removal is offered. The next check covers the reverse case.
                if (docxFile != null && docxFile.Exists && report.TextObject.WordLayout == null)
                {
                    AskRemoveAbandonedLayout(report, docxFile, ".docx", ".rdlc");
                }
                if (rdlcFile != null && rdlcFile.Exists && report.TextObject.RdlcLayout == null)
                {
                    AskRemoveAbandonedLayout(report, rdlcFile, ".rdlc", ".docx");
                }
            }

            var txt = report.TextObject.TextDefinition;

            if (report.TextObject.IsAl)
            {
                // In a line starting with "report <no>", everything after the number is replaced
                // by the quoted name. `report 50100 "Old"` with ObjectName "Sales Doc" becomes
                // `report 50100 "Sales Doc"`. The next replacement then swaps the number itself,
                // and both ignore case.
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(?<=(\n|^)(report\s+" + report.TextObject.No.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"\s+))[^\r\n]+", "\"" + report.ObjectName + "\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(?<=(\n|^)(report\s+))" + report.TextObject.No.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"(?=\s+)", report.ObjectNo.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            else
            {
                // Make sure object number and object name match.
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(?<=(\n|^)(OBJECT Report " + report.TextObject.No.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"\s))[^\r\n]+", report.ObjectName);
                // The same header rewrite for text objects: in "OBJECT Report 50100 Old", the name
                // is replaced without quotes and then the number.
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(?<=(\n|^)(OBJECT Report ))" + report.TextObject.No.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"(?=\s)", report.ObjectNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Every "    Modified=..." line is removed, and then a single "Modified=Yes;" is
                // inserted right after the OBJECT-PROPERTIES opening brace. Both patterns match
                // only CRLF line endings.
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(\r\n)(    Modified=.*\r\n)", "$1");
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"(OBJECT-PROPERTIES\r\n  {)(\r\n)", "$1$2    Modified=Yes;$2");
            }

            var oldTextObject = report.TextObject;
            // The new text becomes the original definition that GetDefaultSaveType checks. The
            // replacement TextObject is parsed from the text alone, so its layouts, paths, target
            // version and extension reference are copied over from the old one.
            report.OriginalTextDefinition = txt;
            report.TextObject = new TextObject(txt, null);
            report.TextObject.FileName = textFile.FullName;
            report.TextObject.WordLayout = oldTextObject.WordLayout;
            report.TextObject.RdlcLayout = oldTextObject.RdlcLayout;
            report.TextObject.DocxPath = oldTextObject.DocxPath;
            report.TextObject.RdlcPath = oldTextObject.RdlcPath;
            report.TextObject.TargetDllVersion = oldTextObject.TargetDllVersion;
            report.TextObject.ReportExtension = oldTextObject.ReportExtension;

            // This check runs after the report's text object has already been replaced in memory.
            if (!Directory.Exists(textFile.DirectoryName))
            {
                throw new Exception("The designer has lost the connection to NAV.");
            }

            // A .al target with a non-AL text object is written through SaveToAl. Every other case
            // writes through the text object itself.
            if (textFile.FullName.ToLower().EndsWith(".al") && !report.TextObject.IsAl)
            {
                NavReportConvert.SaveToAl(report.NavTable, textFile.FullName, targetDllVersion, report.TextObject, compatibility, AlveZa.DesignerSettings.SettingsHelper.LayoutSyntaxType, 70000000);
            }
            else
            {
                // The text object writes its file and returns its layout file through the out
                // parameter, which callers use for the JSON copy.
                report.TextObject.Save(textFile.FullName, textFile.FullName, out layoutFile);
                if (jsonFile != null)
                {
                    var navTable = (NewFieldTable)report.NavTable;
                    // The extension source is built from the three JSON values and post-processed
                    // for the folder of the JSON file, then written to it. The layout type is
                    // included only when the service supports Excel.
                    var newTxt = AppFileManagement.GetExtensionSource(report.ExtendPagesJson, report.ExtendTablesJson, report.CreateTablesJson, report.TextObject.Name, navTable != null && navTable.oDataService.HasExcelSupport ? report.LayoutType.ToString() : null);
                    ObjectPostProcessor.Instance.PostProcessCode(newTxt, jsonFile.Directory, jsonFile.Extension.ToLower() == ".al");
                    File.WriteAllText(jsonFile.FullName, newTxt);
                }
            }

            if (report.TextObject.IsAl)
            {

                var fileList = new List<string>();
                // Records the layout path, Word if a Word layout exists and RDLC otherwise, plus
                // the JSON file. OverWriteWarning then replaces these files on the next save
                // without asking.
                fileList.Add(Utils.MakeComparablePath(ExtensionHelper.GetLayoutFileInfo(textFile.FullName, report.TextObject.WordLayout == null ? report.TextObject.RdlcPath : report.TextObject.DocxPath).FullName));
                if (jsonFile != null)
                {
                    fileList.Add(Utils.MakeComparablePath(jsonFile.FullName));
                }
                report.OverwriteFiles = fileList.ToArray();
            }
            return true;

        }


        /// <summary>
        /// Exports one report object with finsql into a temporary folder and returns its text. An
        /// ExportException is rethrown, any other error returns an empty string, and the folder is
        /// deleted afterwards. A null client directory passes a null finsql file to the export.
        /// </summary>
        public static string GetTextDefinition(int originalObjectNumber, DirectoryInfo clientDirectory, string serverName, string database, AlveZa.DesignerSettings.SqlAuthenticationType authenticationType, string username, string password)
        {
            var tmpDirName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Reports.AlveZa.GetTextDefinitio." + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(tmpDirName);
            var tmpDirInfo = new DirectoryInfo(tmpDirName);

            FileInfo finsql = null;
            if (clientDirectory != null)
            {
                finsql = new FileInfo(Path.Combine(clientDirectory.FullName, "finsql.exe"));
            }
            var textFile = new FileInfo(Path.Combine(tmpDirInfo.FullName, string.Format("test-export-{0}.txt", originalObjectNumber)));

            try
            {
                NavHelper.Objects.Export(finsql, serverName, database, authenticationType, username, password, NavHelper.Objects.ObjectTypes.Report, originalObjectNumber, textFile, tmpDirInfo);
                return TalraRen.Utils.GetAll(textFile.FullName);
            }
            catch (NavHelper.Objects.ExportException)
            {
                throw;
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                // As in SaveObject, the folder is deleted only when its path is longer than 15
                // characters.
                if (tmpDirInfo.FullName.Length > 15 && tmpDirInfo.Exists)
                    IO.DirectoryHelper.TryDelete(tmpDirInfo, true);
            }

        }

    }
}

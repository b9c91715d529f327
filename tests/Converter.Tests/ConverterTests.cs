using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using AlveZa.Tests;
using Xunit;

namespace AlveZa.Converter.Tests
{
    public class ConverterTests
    {
        const string Tables = @"OBJECT Table 18 Customer
{
  OBJECT-PROPERTIES
  {
    Date=01.01.20;
    Time=12:00:00;
    Version List=;
  }
  PROPERTIES
  {
  }
  FIELDS
  {
    { 1   ;   ;No.                 ;Code20         }
    { 2   ;   ;Name                ;Text50         }
    { 58  ;   ;Balance             ;Decimal       ;FieldClass=FlowField;
                                                   AutoFormatType=1 }
  }
  KEYS
  {
    {    ;No.                                     ;Clustered=Yes }
  }
  CODE
  {
    BEGIN
    END.
  }
}
";
        // Two reports: one with an RDL layout, one classic report with sections.
        const string Reports = NavObjectFiles.CustomerListReport + @"OBJECT Report 50001 Customer Totals
{
  OBJECT-PROPERTIES
  {
    Date=01.01.20;
    Time=12:00:00;
    Version List=;
  }
  PROPERTIES
  {
  }
  DATAITEMS
  {
    { PROPERTIES
      {
        DataItemTable=Table18;
        OnPreDataItem=BEGIN
                        CurrReport.CREATETOTALS(TotalBalance);
                      END;

        OnAfterGetRecord=BEGIN
                           TotalBalance := TotalBalance + 1;
                         END;

      }
      SECTIONS
      {
        { PROPERTIES
          {
            SectionType=Header;
            PrintOnEveryPage=Yes;
            SectionWidth=12000;
            SectionHeight=846;
          }
          CONTROLS
          {
            { 1   ;Label        ;0    ;0    ;2500 ;423  ;Caption=No. }
            { 2   ;Label        ;2550 ;0    ;4500 ;423  ;Caption=Name }
          }
           }
        { PROPERTIES
          {
            SectionType=Body;
            SectionWidth=12000;
            SectionHeight=423;
          }
          CONTROLS
          {
            { 3   ;TextBox      ;0    ;0    ;2500 ;423  ;SourceExpr=""No."" }
            { 4   ;TextBox      ;2550 ;0    ;4500 ;423  ;SourceExpr=Name }
          }
           }
        { PROPERTIES
          {
            SectionType=Footer;
            SectionWidth=12000;
            SectionHeight=423;
            OnPreSection=BEGIN
                           TotalBalance := TotalBalance * 2;
                         END;

          }
          CONTROLS
          {
            { 5   ;TextBox      ;2550 ;0    ;4500 ;423  ;SourceExpr=TotalBalance }
          }
           }
      }
       }
  }
  REQUESTFORM
  {
    PROPERTIES
    {
      Width=9020;
      Height=3410;
    }
    CONTROLS
    {
    }
  }
  REQUESTPAGE
  {
    PROPERTIES
    {
    }
    CONTROLS
    {
    }
  }
  CODE
  {
    VAR
      TotalBalance@1000 : Decimal;

    BEGIN
    END.
  }
  RDLDATA
  {
  }
}
";

        static string Folder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "alveza-converter-" + name);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Write(string dir, string name, string text)
        {
            string file = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return file;
        }

        static int RunMain(params string[] args)
        {
            return (int)typeof(ReportConvert).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Runs the program as its user does: the user acts in the window once it is up, and reads
        /// and closes each message box, whose texts go to messages.
        /// </summary>
        static int Run(Action<Dialog> user, List<string> messages, params string[] args)
        {
            bool acted = false;
            EventHandler idle = (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    messages.Add(string.Join(" ", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
                    box.Close();
                }
                var window = ReportConvert.ConvertWin;
                if (!acted && user != null && window != null && window.Visible)
                {
                    acted = true;
                    try { user(window); }
                    finally { window.Close(); }
                }
            };
            Application.Idle += idle;
            try { return RunMain(args); }
            finally { Application.Idle -= idle; }
        }

        [Fact]
        public void WindowConvertsReportsToAlveZaLayouts()
        {
            string dir = Folder("window");
            string log = null;
            var messages = new List<string>();
            Assert.Equal(0, Run(window =>
            {
                window.InputFile.Text = Write(dir, "objects.txt", Reports);
                window.TableDefinitions.Text = Write(dir, "tables.txt", Tables);
                window.OutputFile.Text = Path.Combine(dir, "out.txt");
                window.ConvertButton.PerformClick();
                log = window.LogView.Text;
            }, messages));
            Assert.Empty(messages);
            Assert.EndsWith("Conversion completed\n", log);
            Assert.Equal(Color.Green, ReportConvert.Log.Last().Color);

            // Both reports now carry an AlveZa layout of their data item and its sections.
            var converted = new ObjectStorage(Path.Combine(dir, "out.txt")).TextObjects;
            Assert.Equal(new[] { "Customer List", "Customer Totals" }, converted.Keys.ToArray());
            foreach (var report in converted.Values)
            {
                Assert.Equal(TextObject.ReportTypes.ALVEZA, report.ReportType);
                string layout = EncodedReportDefinition.Decode(report.GetReportDefinitionBase64());
                Assert.Contains("ObjectNo=\"" + report.No + "\"", layout);
                Assert.Contains("<Item1 Name=\"Customer\" ControlType=\"AlveZaDataItemBand\"", layout);
                Assert.Contains("ControlType=\"AlveZaBodyBand\"", layout);
            }
            // The classic report's fields are found in the table definitions.
            Assert.Contains("DataSetFieldName=\"Customer.Name\" FieldNo=\"2\"", EncodedReportDefinition.Decode(converted["Customer Totals"].GetReportDefinitionBase64()));
        }

        [Fact]
        public void TableDefinitionsThatAreNoTableExportAreRefused()
        {
            string dir = Folder("notables");
            var messages = new List<string>();
            Assert.Equal(0, Run(window =>
            {
                window.TableDefinitions.Text = Write(dir, "reports.txt", Reports);
                window.TestButton.PerformClick();
                // An empty file, and a mistyped path, get the same warning.
                window.TableDefinitions.Text = Write(dir, "empty.txt", "");
                window.TestButton.PerformClick();
                window.TableDefinitions.Text = Path.Combine(dir, "mistyped.txt");
                window.TestButton.PerformClick();
            }, messages));
            Assert.Equal(3, messages.Count);
            Assert.All(messages, message => Assert.Contains("The file does not contain exported tables.", message));
        }

        const string Layout = @"<XtraReportsLayoutSerializer ReportUnit=""TenthsOfAMillimeter"" DisplayName=""Customer Labels"" ObjectNo=""50100""><Bands>
<Item1 ControlType=""AlveZaDataItemBand"" Name=""Customer"" DataItemTable=""Table18""><Columns><Item1 Id=""2"" DataSetFieldName=""No_Customer"" SourceExpr=""&quot;No.&quot;""/></Columns>
<Bands><Item1 ControlType=""AlveZaBodyBand"" Name=""Body1"" HeightF=""50""><Controls/></Item1></Bands></Item1></Bands></XtraReportsLayoutSerializer>";

        [Fact]
        public void Cloud2OnPremBuildsTheOnPremProjects()
        {
            string dir = Folder("batch"), repo = Path.Combine(dir, "repo"), template = Path.Combine(dir, "template"), symbols = Path.Combine(dir, "symbols");
            // The symbols: an app file holding the Customer table.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("SymbolReference.json").Open()))
                writer.Write(@"{""Tables"":[{""Id"":18,""Name"":""Customer"",""Fields"":[{""Id"":1,""Name"":""No."",""TypeDefinition"":{""Name"":""Code""}}]}]}");
            Directory.CreateDirectory(symbols);
            File.WriteAllBytes(Path.Combine(symbols, "AlveZa_Customizable Report Pack e4_1.0.0.0.app"), AlCompiler.GenerateApp.ConvertZipToApp(zip.ToArray(), Guid.NewGuid(), "1.0.0.0", false));
            // The cloud project: an AL report with its AlveZa layout, and code each version rewrites.
            NavReportConvert.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            TableUtils.FieldTable fields;
            TableUtils.SetAndTestFieldWebServiceUrls(Write(dir, "tables.txt", Tables), out fields);
            var layout = NavReportConvert.ReportDefinition.SaveAlveZaLayout(Layout, fields, Utils.NavCompatibility.BCOnPrem, new Version(8, 3, 0, 2873));
            Write(repo, "Report Pack/CustomerLabels.Report.al", "report 50100 \"Customer Labels\"\n{\n    RDLCLayout = 'CustomerLabels.rdlc';\n}\n");
            Write(repo, "Report Pack/CustomerLabels.rdlc", NavReportConvert.AlReportDefinition.CreateRdlcLayout(layout.Layout, layout.Generated));
            string code = "codeunit 6189100 Archive\n{\n    var TempBlob: Codeunit \"Temp Blob\";\n#if OnPrem\n    // on premises\n#else\n    // cloud\n#endif\n}\n";
            foreach (var file in new[] { "Language/Upgrade/Upgrade.al", "Core/Archive/Archive.Codeunit.al", "Core/Ledger Entries/Entries.al", "Core/TempTable.Codeunit.al", "Core/ExcelManagement.Codeunit.al",
                "Core/Translation.codeunit.al", "Core/Parameters.Table.al", "Core/OnPremReportSessions.Table.al", "Core/ReportDefault.Table.al", ".alpackages/x.app", "Translations/translation.xlf",
                "Report Pack/Setup.Codeunit.al", "Report Pack/Layouts/AlveZa VAT Sales E-mail.docx", "Report Pack/Layouts/AlveZa Tax Sales E-mail.docx", "Report Pack/Layouts/AlveZa Statement E-mail.docx" })
                Write(repo, file, code);
            // An interface that BC16 has no use for: its tree drops it whole.
            Write(repo, "Core/Archive/Printer.Interface.al", "interface \"AlveZa Printer\"\n{\n    procedure Print();\n}\n");
            // The template: the project files and the folders each version's clean-up expects.
            foreach (var file in new[] { "ProjectTemplate/app.json", "ProjectTemplate/.alpackages/x.app", "ProjectTemplate/Layouts/x.txt", "ProjectTemplate/Report Pack/Enums/x.al", "ProjectTemplate/Report Pack/Swiss QR/x.al",
                "ProjectTemplate/Report Pack/Upgrade/x.al", "ProjectTemplate/Report Pack/Local Print/x.al", "ProjectTemplate/Report Pack/Setup/x.al", "ProjectTemplate/Report Pack/Tools/x.al",
                "ProjectTemplate/Report Pack/Documents/x.al", "BC18 Files/x.txt", "BC16 Files/.alpackages/x.app", "BC15 Files/.alpackages/x.app", "BC14 Files/x.txt" })
                Write(template, file, "{}");
            string output = Path.Combine(dir, "out");
            Directory.CreateDirectory(output);

            var messages = new List<string>();
            Assert.Equal(0, Run(null, messages, "Cloud2OnPrem", repo, output, template, "8.3.0.2873", symbols));

            Assert.Empty(messages);
            Assert.Equal("Conversion completed", ReportConvert.Log.Last().Text);
            Assert.Equal(new[] { "BC14", "BC15", "BC16", "BC18", "BCXX" }, Directory.GetDirectories(output).Select(Path.GetFileName).OrderBy(d => d));
            // Each tree has the #if blocks resolved for on premises, BC14 the record TempBlob.
            Assert.Contains("// on premises", File.ReadAllText(Path.Combine(output, "BCXX/Core/Archive/Archive.Codeunit.al")));
            Assert.DoesNotContain("cloud", File.ReadAllText(Path.Combine(output, "BCXX/Core/Archive/Archive.Codeunit.al")));
            Assert.Contains("TempBlob: Record TempBlob", File.ReadAllText(Path.Combine(output, "BC14/Core/Archive/Archive.Codeunit.al")));
            // The report got its dataset from its layout.
            Assert.Contains("column(No_Customer; \"No.\")", File.ReadAllText(Path.Combine(output, "BCXX/Report Pack/CustomerLabels.Report.al")));
            Assert.True(File.Exists(Path.Combine(output, "BC14/Report Pack/CustomerLabels.rdlc")));
            Assert.Equal("", File.ReadAllText(Path.Combine(output, "BC16/Core/Archive/Printer.Interface.al")).Trim());
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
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
        const string Reports = @"OBJECT Report 50000 Customer List
{
  OBJECT-PROPERTIES
  {
    Version List=;
  }
  PROPERTIES
  {
  }
  DATASET
  {
    { 1   ;    ;DataItem;Customer            ;
               DataItemTable=Table18 }

    { 2   ;1   ;Column  ;No_Customer         ;
               SourceExpr=""No."" }

  }
  REQUESTPAGE
  {
  }
  LABELS
  {
  }
  CODE
  {
    BEGIN
    END.
  }
  RDLDATA
  {
    <Report xmlns=""http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition""><ReportSections><ReportSection>
<Body><ReportItems><Tablix Name=""Table1""><TablixBody>
<TablixColumns><TablixColumn><Width>2in</Width></TablixColumn></TablixColumns>
<TablixRows>
<TablixRow><Height>0.25in</Height><TablixCells><TablixCell><CellContents><Textbox Name=""NoCaption""><Paragraphs><Paragraph><TextRuns><TextRun><Value>No.</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell></TablixCells></TablixRow>
<TablixRow><Height>0.25in</Height><TablixCells><TablixCell><CellContents><Textbox Name=""No_Customer""><Paragraphs><Paragraph><TextRuns><TextRun><Value>=Fields!No_Customer.Value</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell></TablixCells></TablixRow>
</TablixRows></TablixBody>
<TablixColumnHierarchy><TablixMembers><TablixMember /></TablixMembers></TablixColumnHierarchy>
<TablixRowHierarchy><TablixMembers><TablixMember><KeepWithGroup>After</KeepWithGroup></TablixMember><TablixMember><Group Name=""Details"" /></TablixMember></TablixMembers></TablixRowHierarchy>
<Top>0.5in</Top><Height>0.5in</Height><Width>2in</Width></Tablix></ReportItems><Height>2in</Height></Body>
<Width>6.5in</Width><Page><PageHeader><Height>0.5in</Height><ReportItems><Textbox Name=""Title""><Paragraphs><Paragraph><TextRuns><TextRun><Value>Customer List</Value></TextRun></TextRuns></Paragraph></Paragraphs><Top>0.1in</Top><Height>0.25in</Height><Width>3in</Width></Textbox></ReportItems></PageHeader></Page>
</ReportSection></ReportSections></Report>
    END_OF_RDLDATA
  }
}
" + @"OBJECT Report 50001 Customer Totals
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
            }, messages));
            Assert.Contains("The file does not contain exported tables.", Assert.Single(messages));
        }
    }
}

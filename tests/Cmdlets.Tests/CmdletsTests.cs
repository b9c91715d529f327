using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using Xunit;

namespace Cmdlets.Tests
{
    /// <summary>
    /// The module's cmdlets as pwsh runs them: Import-Module on the built DLL, then the cmdlets.
    /// </summary>
    public class CmdletsTests
    {
        static readonly string Module = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "AlveZa.Cmdlets", new DirectoryInfo(AppContext.BaseDirectory).Name, "AlveZa.Cmdlets.dll"));

        readonly string folder = Directory.CreateTempSubdirectory("alveza-cmdlets").FullName;

        const string Untranslated = @"OBJECT Report 50000 Customer List
{
  PROPERTIES
  {
    CaptionML=ENU=Customer List;
  }
  CODE
  {
    VAR
      Text000@1000 : TextConst 'ENU=No data';

    BEGIN
    END.
  }
}
";

        const string Xliff = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xliff version=""1.2"" xmlns=""urn:oasis:names:tc:xliff:document:1.2"">
  <file datatype=""xml"" source-language=""en-US"" target-language=""en-US"" original=""App"">
    <body><group id=""body"">
      <trans-unit id=""Report 1 - Property 2879900210""><source>Customer List</source></trans-unit>
    </group></body>
  </file>
</xliff>
";

        string Write(string name, string text)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Encoding.ASCII);
            return file;
        }

        /// <summary>
        /// Runs the script, $d naming the test's folder; the errors it wrote.
        /// </summary>
        ErrorRecord[] Run(string script)
        {
            using var ps = PowerShell.Create(InitialSessionState.CreateDefault2());
            ps.AddScript($"Import-Module '{Module}'; $d = '{folder}'\n" + script).Invoke();
            return ps.Streams.Error.ToArray();
        }

        [Fact]
        public void CaptionsGoToExcelAndJsonAndBackIntoTxtAndXlf()
        {
            Write("translated.txt", Untranslated.Replace("CaptionML=ENU=Customer List;", "CaptionML=[ENU=Customer List;DEU=Debitorenliste];")
                .Replace("'ENU=No data'", "'DEU=Keine Daten;ENU=No data'"));
            Write("report.txt", Untranslated);
            Write("App.xlf", Xliff);

            var errors = Run(@"Invoke-ExportTranslationFromTxtToExcel -FromTxt $d/translated.txt -ToExcel $d/captions.xlsx
Invoke-ImportTranslationFromExcelToTxt -FromTxt $d/report.txt -FromExcel $d/captions.xlsx -ToTxt $d/report.deu.txt
Invoke-ExportTranslationFromTxtToJson -FromTxt $d/translated.txt -ToJson $d/captions.json
Invoke-ImportTranslationFromJsonToXlf -FromXlf $d/App.xlf -FromJson $d/captions.json -ToXlf $d/App.xlf");

            Assert.True(errors.Length == 0, string.Join("\n", errors.Select(e => e.ToString())));
            string txt = File.ReadAllText(Path.Combine(folder, "report.deu.txt"));
            Assert.Contains("CaptionML=[ENU=Customer List;\r\n               DEU=Debitorenliste];", txt);
            Assert.Contains("TextConst 'ENU=No data;\r\n" + new string(' ', 32) + "DEU=Keine Daten';", txt);
            Assert.Contains("<source>Customer List</source><target state=\"translated\">Debitorenliste</target>", File.ReadAllText(Path.Combine(folder, "App-de-DE.xlf")));
        }

        [Fact]
        public void MissingInputFileIsWrittenAsError()
        {
            var error = Assert.Single(Run("Invoke-ExportTranslationFromTxtToJson -FromTxt $d/missing.txt -ToJson $d/out.json"));

            Assert.Equal("AlveZaETL,AlveZa.ExportTranslationFromTxtToJson", error.FullyQualifiedErrorId);
            Assert.Equal(ErrorCategory.InvalidArgument, error.CategoryInfo.Category);
            Assert.Equal($"File {folder}/missing.txt not found!", error.Exception.Message);
            Assert.False(File.Exists(Path.Combine(folder, "out.json")));
        }
    }
}

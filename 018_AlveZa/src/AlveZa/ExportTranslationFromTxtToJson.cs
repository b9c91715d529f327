/*
 * PowerShell cmdlet Invoke-ExportTranslationFromTxtToJson that passes a txt source path and a JSON
 * destination path to the shared translate routine through MainTranslate.
 */
using System.Management.Automation;  // For CmdletAttribute, PSCmdlet, and ErrorRecord.
using System; // For Exception.

namespace AlveZa
{
    [Cmdlet(VerbsLifecycle.Invoke, "ExportTranslationFromTxtToJson")]
    public class ExportTranslationFromTxtToJson : AlveZaCmdlet
    {
        string fromTxt;
        string toJson;

        [Parameter(Mandatory = true, HelpMessage = "Path to txt source file")]
        public string FromTxt { get => fromTxt; set => fromTxt = value; }

        [Parameter(Mandatory = true, HelpMessage = "Path to json destination file")]
        public string ToJson { get => toJson; set => toJson = value; }

        protected override void ProcessRecord()
        {
            // Only the format switch differs from the Excel variant. Both mandatory paths are
            // bound before this runs, and a failure is reported without stopping the pipeline.
            MainTranslate(new[] { "/TF:Export /LF:1033 /FF:MultiLanguageJson", FromTxt, ToJson });
        }
    }
}

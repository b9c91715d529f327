/*
 * PowerShell cmdlet Invoke-ExportTranslationFromXlfToJson that hands an xlf source path and a JSON
 * destination path to the shared translate routine.
 */
using System.Management.Automation;  // For CmdletAttribute, PSCmdlet, and ErrorRecord.
using System; // For Exception.

namespace AlveZa
{
    [Cmdlet(VerbsLifecycle.Invoke, "ExportTranslationFromXlfToJson")]
    public class ExportTranslationFromXlfToJson : AlveZaCmdlet
    {
        string fromXlf;
        string toJson;

        [Parameter(Mandatory = true, HelpMessage = "Path to xlf source files")]
        public string FromXlf { get => fromXlf; set => fromXlf = value; }

        [Parameter(Mandatory = true, HelpMessage = "Path to json destination file")]
        public string ToJson { get => toJson; set => toJson = value; }

        protected override void ProcessRecord()
        {
            // The array order is options, source, destination. The options string matches the
            // txt-to-JSON cmdlet's, and any exception is written as an InvalidArgument error
            // record.
            MainTranslate(new[] { "/TF:Export /LF:1033 /FF:MultiLanguageJson", FromXlf, ToJson });
        }
    }
}

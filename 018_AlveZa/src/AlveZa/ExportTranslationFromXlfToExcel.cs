/*
 * PowerShell cmdlet Invoke-ExportTranslationFromXlfToExcel that forwards an xlf source path and an
 * Excel destination path to the shared translate routine.
 */
using System.Management.Automation;  // For CmdletAttribute, PSCmdlet, and ErrorRecord.
using System; // For Exception.

namespace AlveZa
{
    [Cmdlet(VerbsLifecycle.Invoke, "ExportTranslationFromXlfToExcel")]
    public class ExportTranslationFromXlfToExcel : AlveZaCmdlet
    {
        string fromXlf;
        string toExcel;

        [Parameter(Mandatory = true, HelpMessage = "Path to xlf source files")]
        public string FromXlf { get => fromXlf; set => fromXlf = value; }

        [Parameter(Mandatory = true, HelpMessage = "Path to excel destination file")]
        public string ToExcel { get => toExcel; set => toExcel = value; }

        protected override void ProcessRecord()
        {
            // The options string is identical to the txt-to-Excel cmdlet's, so only the source
            // path differs. Translate errors surface as error records, not thrown exceptions.
            MainTranslate(new[] { "/TF:Export /LF:1033 /FF:MultiLanguageExcel", FromXlf, ToExcel });
        }
    }
}

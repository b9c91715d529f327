/*
 * PowerShell cmdlet Invoke-ExportTranslationFromTxtToExcel that sends a txt source path and an
 * Excel destination path, with fixed export options, to the shared translate routine.
 */
using System.Management.Automation;  // For CmdletAttribute, PSCmdlet, and ErrorRecord.
using System; // For Exception.

namespace AlveZa
{
    [Cmdlet(VerbsLifecycle.Invoke, "ExportTranslationFromTxtToExcel")]
    public class ExportTranslationFromTxtToExcel : AlveZaCmdlet
    {
        string fromTxt;
        string toExcel;

        [Parameter(Mandatory = true, HelpMessage = "Path to txt source file")]
        public string FromTxt { get => fromTxt; set => fromTxt = value; }
        [Parameter(Mandatory = true, HelpMessage = "Path to excel destination file")]
        public string ToExcel { get => toExcel; set => toExcel = value; }

        protected override void ProcessRecord()
        {
            // The switches go in as a single array element, followed by source and destination.
            // Any exception from Translate.Run becomes a non-terminating InvalidArgument error
            // record.
            MainTranslate(new[] { "/TF:Export /LF:1033 /FF:MultiLanguageExcel", FromTxt, ToExcel });
        }
    }
}

/*
 * Two PowerShell cmdlets pass their three mandatory file paths to the inherited MainTranslate
 * method as one string array. Each array starts with a mode word, importtxt or importxlf, followed
 * by the paths, so both cmdlets share one entry point and differ only in that word and the file
 * kind.
 */
namespace AlveZa
{
    using System.Management.Automation;

    [Cmdlet(VerbsLifecycle.Invoke, "ImportTranslationFromJsonToTxt")]
    public class ImportTranslationFromJsonToTxt : AlveZaCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Path to txt source file")]
        public string FromTxt { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Path to json source file")]
        public string FromJson { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Path to txt destination file")]
        public string ToTxt { get; set; }

        protected override void ProcessRecord()
        {
            // Elements are positional: mode word first, then text source, JSON file and text
            // destination.
            string[] args = { "importtxt", FromTxt, FromJson, ToTxt };
            MainTranslate(args);
        }
    }

    [Cmdlet(VerbsLifecycle.Invoke, "ImportTranslationFromJsonToXlf")]
    public class ImportTranslationFromJsonToXlf : AlveZaCmdlet
    {
        [Parameter(Mandatory = true, HelpMessage = "Path to xlf en-US source file")]
        public string FromXlf { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Path to json source file")]
        public string FromJson { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "Path to xlf destination files")]
        public string ToXlf { get; set; }

        protected override void ProcessRecord()
        {
            // Same order as the text cmdlet, with the xlf source and destination in place of the
            // text files.
            string[] args = { "importxlf", FromXlf, FromJson, ToXlf };
            MainTranslate(args);
        }
    }
}

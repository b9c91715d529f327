namespace AlveZa
{
    using System.Management.Automation;

    /// <summary>
    /// Implement Invoke-ImportTranslationFromExcelToTxt cmdlet
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "ImportTranslationFromExcelToTxt")]
    public class ImportTranslationFromExcelToTxt : AlveZaCmdlet
    {
        /// <summary>
        /// *.txt file in NAV development format with labels to be translated
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to txt source file")]
        public string FromTxt { get; set; }

        /// <summary>
        /// *.xlsx file with translations
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to excel source file")]
        public string FromExcel { get; set; }

        /// <summary>
        /// Path to resulting *.txt file in NAV development format 
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to txt destination file")]
        public string ToTxt { get; set; }

        /// <summary>
        /// Run command
        /// </summary>
        protected override void ProcessRecord()
        {
            // The array order is format marker, source text file, spreadsheet, destination text
            // file, which is how MainTranslate receives its inputs.
            this.MainTranslate(new string[]
            {
                NWEntities.NFormatTxt,
                this.FromTxt,
                this.FromExcel,
                this.ToTxt
            });
        }
    }

    /// <summary>
    /// Implement Invoke-ImportTranslationFromExcelToXlf cmdlet
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "ImportTranslationFromExcelToXlf")]
    public class ImportTranslationFromExcelToXlf : AlveZaCmdlet
    {
        /// <summary>
        /// *.xlf xliff en-US source file for 1033
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to xlf en-US source file")]
        public string FromXlf { get; set; }

        /// <summary>
        /// *.xlsx file with translations
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to excel source file")]
        public string FromExcel { get; set; }

        /// <summary>
        /// Path to resulting *.xlf files in *-{LanguageCode}.xlf format
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "Path to xlf destination files")]
        public string ToXlf { get; set; }

        /// <summary>
        /// Run command
        /// </summary>
        protected override void ProcessRecord()
        {
            // Same order as the text variant, with the XLIFF format marker; the destination is a
            // base path for one file per language, named "*-{LanguageCode}.xlf".
            this.MainTranslate(new string[]
            {
                NWEntities.NFormatXlf,
                this.FromXlf,
                this.FromExcel,
                this.ToXlf
            });
        }
    }
}

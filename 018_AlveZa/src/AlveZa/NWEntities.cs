namespace AlveZa
{
    /// <summary>
    /// The options Translate.Run takes to write translations from a spreadsheet into NAV files:
    /// /TF the transformation, /LF the language id of the key column, /FF the translation file's
    /// format, /NF the NAV file's format.
    /// </summary>
    public static class NWEntities
    {
        public const string NFormatTxt = "/TF:Import /LF:1033 /FF:MultiLanguageExcel /NF:Txt";

        public const string NFormatXlf = "/TF:Import /LF:1033 /FF:MultiLanguageExcel /NF:Xlf";
    }
}

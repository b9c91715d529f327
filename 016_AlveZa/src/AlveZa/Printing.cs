using System;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Printing;

namespace AlveZa
{
#if OLDER_REPORTPROPERTIES // 021's fuller copy of ReportProperties is built
    /// <summary>
    /// Default page setup of a report.
    /// </summary>
    public class ReportProperties : PropertyClass
    {
        public ReportProperties()
            : base(null)
        {
        }

        // MARGINS
        public float BottomMargin = Utils.hInch(2000); // bottom Margin
        public float LeftMargin = Utils.hInch(2100);   // left Margin
        /// <summary>
        /// Left at 0, unlike the other margins.
        /// </summary>
        public float RightMargin;                      // right Margin
        public float TopMargin = Utils.hInch(2000);    // top Margin

        // Report Properties
        public string Landscape = "false"; // Landscape
        public string Version;      // Version String 
        public string DisplayName; // Display name for use in GUI
        /// <summary>
        /// Same proportions as the A4 entries in PaperSizes.
        /// </summary>
        public float PageWidth = Utils.hInch(21000);       // PageWidth
        public float PageHeight = Utils.hInch(29700);      // PageHeight
        public string PaperKind; // Paper Kind for when printing. Null is default.
        public Utils.Unit ReportUnit;     // Report Unit for dimensions
        public string OnPreReportScript;
        public string OnPreReportMasterScript;
    }
#endif

    public class Printing
    {
        public static string DefaultFontName = "Arial";
        public static float DefaultFontSize = 7.0f;
        public static FontStyle DefaultFontStyle = FontStyle.Regular;

        /// <summary>
        /// Marker text for the default paper. It matches no entry in PaperSizes.
        /// </summary>
        public const string DefaultPaperKind = "<default>";

        /// <summary>
        /// The size of each paper kind, from Paper.PaperSizes.
        /// </summary>
        public static readonly System.Collections.Generic.IDictionary<PaperKind, PaperSize> StandardPaperSizes =
            System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.GroupBy(Paper.PaperSizes, p => p.Kind), g => g.Key, g => System.Linq.Enumerable.First(g));
        /// <summary>
        /// A null name returns the given printer's default paper size, or null when no printer is
        /// given. An empty printer name means the default printer.
        /// </summary>
        public static PaperSize GetPaperSize(string paperName, string printerName = null)
        {
            if (paperName == null)
            {
                if (printerName != null)
                    return new PrinterSettings() { PrinterName = printerName == "" ? null : printerName }.DefaultPageSettings.PaperSize;
                return null;
            }
            // Comparison is case-insensitive because both sides are upper-cased with the current
            // culture.
            paperName = paperName.ToUpper();
            PrinterSettings _PrinterSetting = new PrinterSettings();
            if (printerName != null)
                _PrinterSetting.PrinterName = printerName == "" ? null : printerName;
            // The built-in table is searched first and the first match wins. Reordering entries
            // can change which size a name returns.
            for (int i = 0; i < PaperSizes.Length; i++)
            {
                if (PaperSizes[i].PaperName.ToUpper() == paperName)
                {
                    // Returns the shared static instance, so changing it affects every later
                    // lookup.
                    return PaperSizes[i];
                }
            }
            // Fallback that matches a printer-reported size by its PaperKind enum name. It is only
            // reached for names not in the table.
            foreach (PaperSize p in _PrinterSetting.PaperSizes)
            { if (p.Kind.ToString().ToUpper() == paperName) return p; }
            return null;
        }

        // 1 inch is 25.4mm.
        private static int MillimeterToHundredthOfInch(float mm)
        {
            // Truncates rather than rounds. For example, 257 mm gives 2570 / 2.54 = 1011.8, so
            // 1011.
            return (int)(mm * 10f / 2.54f);
        }

        /// <summary>
        /// Sizes are in hundredths of an inch. Full descriptive names come first, then short names.
        /// </summary>
        private static PaperSize[] PaperSizes = new PaperSize[] {
   new PaperSize("Letter 8 1/2 x 11 in", 850, 1100) {RawKind = 1},
   new PaperSize("Letter Small 8 1/2 x 11 in", 850, 1100) {RawKind = 2 },
   new PaperSize("Tabloid 11 x 17 in", 1100, 1700){RawKind = 3},
   new PaperSize("Ledger 17 x 11 in", 1700, 1100) {RawKind = 4},
   new PaperSize("Legal 8 1/2 x 14 in", 850, 1400) {RawKind = 5},
   new PaperSize("Statement 5 1/2 x 8 1/2 in", 550, 850) {RawKind = 6},
   new PaperSize("Executive 7 1/4 x 10 1/2 in", 725, 1050) {RawKind = 7},
   new PaperSize("A3 297 x 420 mm", 1169, 1654) {RawKind = 8},
   new PaperSize("A4 210 x 297 mm", 826, 1169) {RawKind = 9},
   new PaperSize("A4 Small 210 x 297 mm", 826, 1169) {RawKind = 10},
   new PaperSize("A5 148 x 210 mm", 583, 827) {RawKind = 11},
   new PaperSize("B4 (JIS) 250 x 354", MillimeterToHundredthOfInch(257), MillimeterToHundredthOfInch(364)) {RawKind = 12},
   new PaperSize("B5 (JIS) 182 x 257 mm", MillimeterToHundredthOfInch(182), MillimeterToHundredthOfInch(257)) {RawKind = 13},
   new PaperSize("Folio 8 1/2 x 13 in", 850, 1300) {RawKind = 14},
   new PaperSize("Quarto 215 x 275 mm", MillimeterToHundredthOfInch(215), MillimeterToHundredthOfInch(275)) {RawKind = 15},
   new PaperSize("10 x 14 in", 1000, 1400) {RawKind = 16},
   new PaperSize("11 x 17 in", 1100, 1700) {RawKind = 17},
   new PaperSize("Note 8 1/2 x 11 in", 850, 1100) {RawKind = 18},
   new PaperSize("Envelope #9 3 7/8 x 8 7/8", 388, 888) {RawKind = 19},
   new PaperSize("Envelope #10 4 1/8 x 9 1/2", 413, 913) {RawKind = 20},
   new PaperSize("Envelope #11 4 1/2 x 10 3/8", 450, 1038) {RawKind = 21},
   new PaperSize("Envelope #12 4 \\276 x 11", 475, 1100) {RawKind = 22},
   new PaperSize("Envelope #14 5 x 11 1/2", 500, 1150) {RawKind = 23},
   new PaperSize("C size sheet", 1700, 2200) {RawKind = 24},
   new PaperSize("D size sheet", 2200, 3400) {RawKind = 25},
   new PaperSize("E size sheet", 3400, 4400) {RawKind = 26},
   new PaperSize("Envelope DL 110 x 220mm", MillimeterToHundredthOfInch(110), MillimeterToHundredthOfInch(220)) {RawKind = 27},
   new PaperSize("Envelope C5 162 x 229 mm", MillimeterToHundredthOfInch(162), MillimeterToHundredthOfInch(229)) {RawKind = 28},
   new PaperSize("Envelope C3 324 x 458 mm", MillimeterToHundredthOfInch(324), MillimeterToHundredthOfInch(458)) {RawKind = 29},
   new PaperSize("Envelope C4 229 x 324 mm", MillimeterToHundredthOfInch(229), MillimeterToHundredthOfInch(324)) {RawKind = 30},
   new PaperSize("Envelope C6 114 x 162 mm", MillimeterToHundredthOfInch(114), MillimeterToHundredthOfInch(162)) {RawKind = 31},
   new PaperSize("Envelope C65 114 x 229 mm", MillimeterToHundredthOfInch(114), MillimeterToHundredthOfInch(229)) {RawKind = 32},
   new PaperSize("Envelope B4 250 x 353 mm", MillimeterToHundredthOfInch(250), MillimeterToHundredthOfInch(353)) {RawKind = 33},
   new PaperSize("Envelope B5 176 x 250 mm", MillimeterToHundredthOfInch(176), MillimeterToHundredthOfInch(250)) {RawKind = 34},
   new PaperSize("Envelope B6 176 x 125 mm", MillimeterToHundredthOfInch(176), MillimeterToHundredthOfInch(125)) {RawKind = 35},
   new PaperSize("Envelope 110 x 230 mm", MillimeterToHundredthOfInch(110), MillimeterToHundredthOfInch(230)) {RawKind = 36},
   new PaperSize("Envelope Monarch 3.875 x 7.5 in", 388, 750) {RawKind = 37},
   new PaperSize("6 3/4 Envelope 3 5/8 x 6 1/2 in", 363, 650) {RawKind = 38},
   new PaperSize("US Std. Fanfold 14 7/8 x 11 in", 1488, 1100) {RawKind = 39},
   new PaperSize("German Std. Fanfold 8 1/2 x 12 in", 850, 1200) {RawKind = 40},
   new PaperSize("German Legal Fanfold 8 1/2 x 13 in", 850, 1300) {RawKind = 41},
   new PaperSize("B4 (ISO) 250 x 353 mm", MillimeterToHundredthOfInch(250), MillimeterToHundredthOfInch(353)) {RawKind = 42},
   new PaperSize("Japanese Postcard 100 x 148 mm", MillimeterToHundredthOfInch(100), MillimeterToHundredthOfInch(148)) {RawKind = 43},
   new PaperSize("9 x 11 in", 900, 1100) {RawKind = 44},
   new PaperSize("10 x 11 in", 1000, 1100) {RawKind = 45},
   new PaperSize("15 x 11 in", 1500, 1100) {RawKind = 46},
   new PaperSize("Envelope Invite 220 x 220 mm", MillimeterToHundredthOfInch(220), MillimeterToHundredthOfInch(220)) {RawKind = 47},
   new PaperSize("Letter Extra 9 \\275 x 12 in", 928, 1200) {RawKind = 0},
   new PaperSize("Legal Extra 9 \\275 x 15 in", 928, 1500) {RawKind = 0},
   new PaperSize("Tabloid Extra 11.69 x 18 in", 1169, 1800) {RawKind = 52},
   new PaperSize("A4 Extra 9.27 x 12.69 in", 927, 1269) {RawKind = 53},
   new PaperSize("Letter Transverse 8 \\275 x 11 in", 828, 1100) {RawKind = 54},
   new PaperSize("A4 Transverse 210 x 297 mm", MillimeterToHundredthOfInch(210), MillimeterToHundredthOfInch(297)) {RawKind = 55},
   new PaperSize("Letter Extra Transverse 9\\275 x 12 in", 928, 1200) {RawKind = 56},
   new PaperSize("SuperA/SuperA/A4 227 x 356 mm", MillimeterToHundredthOfInch(227), MillimeterToHundredthOfInch(356)) {RawKind = 57},
   new PaperSize("SuperB/SuperB/A3 305 x 487 mm", MillimeterToHundredthOfInch(305), MillimeterToHundredthOfInch(487)) {RawKind = 58},
   new PaperSize("Letter Plus 8.5 x 12.69 in", 850, 1269) {RawKind = 59},
   new PaperSize("A4 Plus 210 x 330 mm", MillimeterToHundredthOfInch(210), MillimeterToHundredthOfInch(330)) {RawKind = 60},
   new PaperSize("A5 Transverse 148 x 210 mm", MillimeterToHundredthOfInch(148), MillimeterToHundredthOfInch(210)) {RawKind = 61},
   new PaperSize("B5 (JIS) Transverse 182 x 257 mm", MillimeterToHundredthOfInch(182), MillimeterToHundredthOfInch(257)) {RawKind = 62},
   new PaperSize("A3 Extra 322 x 445 mm", MillimeterToHundredthOfInch(322), MillimeterToHundredthOfInch(445)) {RawKind = 63},
   new PaperSize("A5 Extra 174 x 235 mm", MillimeterToHundredthOfInch(174), MillimeterToHundredthOfInch(235)) {RawKind = 64},
   new PaperSize("B5 (ISO) Extra 201 x 276 mm", MillimeterToHundredthOfInch(201), MillimeterToHundredthOfInch(276)) {RawKind = 65},
   new PaperSize("A2 420 x 594 mm", MillimeterToHundredthOfInch(420), MillimeterToHundredthOfInch(594)) {RawKind = 66},
   new PaperSize("A3 Transverse 297 x 420 mm", MillimeterToHundredthOfInch(297), MillimeterToHundredthOfInch(420)) {RawKind = 67},
   new PaperSize("A3 Extra Transverse 322 x 445 mm", MillimeterToHundredthOfInch(322), MillimeterToHundredthOfInch(445)) {RawKind = 68},

            new PaperSize("Letter", 850, 1100) {RawKind = 1},
            new PaperSize("Tabloid", 1100, 1700) {RawKind = 3},
            new PaperSize("Ledger", 1700, 1100) {RawKind = 4},
            new PaperSize("Legal", 850, 1400) {RawKind = 5},
            new PaperSize("A3", 1169, 1654) {RawKind = 8},
            new PaperSize("A5", 583, 827) {RawKind = 11},
            new PaperSize("Note", 850, 1100) {RawKind = 18},
            new PaperSize("A2", 1654, 2339) {RawKind = 66},
            new PaperSize("A6", 413, 583){RawKind = 70},
            new PaperSize("LetterSmall", 850, 1100) {RawKind = 2},
            new PaperSize("A0", 3311, 4680) {RawKind = 0},
            new PaperSize("A1", 2339, 3311) {RawKind = 0},
            new PaperSize("A4", 826, 1169) {RawKind = 9},
            new PaperSize("A4Small", 826, 1169) {RawKind = 10},
            new PaperSize("A7", 291, 412) {RawKind = 0},
            new PaperSize("A8", 206, 291) {RawKind = 0},
            new PaperSize("A9", 146, 206) {RawKind = 0},
            new PaperSize("A10", 101, 146) {RawKind = 0},
            new PaperSize("ISO B0", 3937, 5567) {RawKind = 0},
            new PaperSize("ISO B1", 2783, 3937) {RawKind = 0},
            new PaperSize("ISO B2", 1968, 2783) {RawKind = 0},
            new PaperSize("ISO B3", 1390, 1968) {RawKind = 0},
            new PaperSize("ISO B4", 985, 1390) {RawKind = 42},
            new PaperSize("ISO B5", 693, 985) {RawKind = 0},
            new PaperSize("ISO B6", 491, 693) {RawKind = 0},
            new PaperSize("JIS B0", 4056, 5732) {RawKind = 0},
            new PaperSize("JIS B1", 2867, 4056) {RawKind = 0},
            new PaperSize("JIS B2", 2028, 2867) {RawKind = 0},
            new PaperSize("JIS B3", 1433, 2028) {RawKind = 0},
            new PaperSize("JIS B4", 1012, 1433) {RawKind = 0},
            new PaperSize("JIS B5", 717, 1012) {RawKind = 0},
            new PaperSize("JIS B6", 504, 717) {RawKind = 0},
            new PaperSize("C0", 3609, 5107) {RawKind = 0},
            new PaperSize("C1", 2551, 3609) {RawKind = 0},
            new PaperSize("C2", 1803, 2551) {RawKind = 0},
            new PaperSize("C3", 1275, 1803) {RawKind = 29},
            new PaperSize("C4", 901, 1275) {RawKind = 30},
            new PaperSize("C5", 637, 901) {RawKind = 28},
            new PaperSize("C6", 448, 637) {RawKind = 31},
            new PaperSize("ARCHE", 3600, 4800) {RawKind = 0},
            new PaperSize("ARCHD", 2400, 3600) {RawKind = 0},
            new PaperSize("ARCHC", 1800, 2400) {RawKind = 0},
            new PaperSize("ARCHB", 1200, 1800) {RawKind = 0},
            new PaperSize("ARCHA", 900, 1200) {RawKind = 0},
            new PaperSize("FLSA", 850, 1300) {RawKind = 0},
            new PaperSize("FLSE", 850, 1300) {RawKind = 0},
            new PaperSize("HalfLetter", 550, 850) {RawKind = 0},
            new PaperSize("PA4", 826, 1100) {RawKind = 0},
       
            new PaperSize("ARCHE1", 3000, 4200) {RawKind = 0},
            new PaperSize("ARCHE1_H", 1500, 2100) {RawKind = 0},

            new PaperSize("ANSI A", 850, 1100) {RawKind = 0},
            new PaperSize("ANSI B", 1100, 1700) { RawKind = 0 },
            new PaperSize("ANSI C", 1700, 2200) { RawKind = 0 },
            new PaperSize("ANSI D", 2200, 3400) { RawKind = 0 },
            new PaperSize("ANSI E", 3400, 4400) { RawKind = 0 },
            new PaperSize("ANSI F", 2800, 4000) {RawKind = 0},
            new PaperSize("11x17", 1100, 1700) {RawKind = 0},
            };
    }


}

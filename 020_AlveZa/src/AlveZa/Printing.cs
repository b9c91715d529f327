/*
 * Resolves a paper name to a System.Drawing.Printing.PaperSize, trying a built-in table of named
 * sizes before the sizes a printer reports, and holds default font and paper settings. Names are
 * compared with spaces removed and upper-cased, so "iso b5" matches "ISO B5". A null name returns
 * the given printer's default paper size, or null when no printer is given.
 */
using System;
using System.Drawing.Printing;
using System.Drawing;

namespace AlveZa
{
    public class Printing
    {
        /// <summary>
        /// This is the same literal as the PaperKind default in ReportProperties.
        /// </summary>
        public const string DefaultPaperKind = "<default>";
        public static string DefaultFontName = "Arial";
        public static float DefaultFontSize = 7;
        public static FontStyle DefaultFontStyle = FontStyle.Regular;
        /// <summary>
        /// Sizes are in hundredths of an inch, as PaperSize expects, so Letter's 850 by 1100 is 8.5
        /// by 11 inches. Several entries share dimensions but differ in name, such as Letter, Note
        /// and ANSI A.
        /// </summary>
        static PaperSize[] PaperSizes = new PaperSize[]{
            new PaperSize("Letter", 850, 1100),
            new PaperSize("Tabloid", 1100, 1700),
            new PaperSize("Ledger", 1700, 1100),
            new PaperSize("Legal", 850, 1400),
            new PaperSize("A3", 1169, 1654),
            new PaperSize("A5", 583, 827),
            new PaperSize("Note", 850, 1100),
            new PaperSize("A2", 1654, 2339),
            new PaperSize("A6", 413, 583),
            new PaperSize("LetterSmall", 850, 1100),
            new PaperSize("A0", 3311, 4680),
            new PaperSize("A1", 2339, 3311),
            new PaperSize("A4", 826, 1169),
            new PaperSize("A4Small", 826, 1169),
            new PaperSize("A7", 291, 412),
            new PaperSize("A8", 206, 291),
            new PaperSize("A9", 146, 206),
            new PaperSize("A10", 101, 146),
            new PaperSize("ISO B0", 3937, 5567),
            new PaperSize("ISO B1", 2783, 3937),
            new PaperSize("ISO B2", 1968, 2783),
            new PaperSize("ISO B3", 1390, 1968),
            new PaperSize("ISO B4", 985, 1390),
            new PaperSize("ISO B5", 693, 985),
            new PaperSize("ISO B6", 491, 693),
            new PaperSize("JIS B0", 4056, 5732),
            new PaperSize("JIS B1", 2867, 4056),
            new PaperSize("JIS B2", 2028, 2867),
            new PaperSize("JIS B3", 1433, 2028),
            new PaperSize("JIS B4", 1012, 1433),
            new PaperSize("JIS B5", 717, 1012),
            new PaperSize("JIS B6", 504, 717),
            new PaperSize("C0", 3609, 5107),
            new PaperSize("C1", 2551, 3609),
            new PaperSize("C2", 1803, 2551),
            new PaperSize("C3", 1275, 1803),
            new PaperSize("C4", 901, 1275),
            new PaperSize("C5", 637, 901),
            new PaperSize("C6", 448, 637),
            new PaperSize("ARCHE", 3600, 4800),
            new PaperSize("ARCHD", 2400, 3600),
            new PaperSize("ARCHC", 1800, 2400),
            new PaperSize("ARCHB", 1200, 1800),
            new PaperSize("ARCHA", 900, 1200),
            new PaperSize("FLSA", 850, 1300),
            new PaperSize("FLSE", 850, 1300),
            new PaperSize("HalfLetter", 550, 850),
            new PaperSize("PA4", 826, 1100),
            new PaperSize("ARCHE1", 3000, 4200),
            new PaperSize("ARCHE1_H", 1500, 2100),
            new PaperSize("ANSI A", 850, 1100),
            new PaperSize("ANSI B", 1100, 1700),
            new PaperSize("ANSI C", 1700, 2200),
            new PaperSize("ANSI D", 2200, 3400),
            new PaperSize("ANSI E", 3400, 4400),
            new PaperSize("ANSI F", 2800, 4000),
            new PaperSize("11x17", 1100, 1700),
        
        };


        public static PaperSize GetPaperSize(string paperName, string printerName = null)
        {
            if (paperName == null)
            {
                if (printerName != null)
                {
                    // Setting PrinterName selects that printer before its DefaultPageSettings are
                    // read.
                    PrinterSettings printerSettings = new PrinterSettings();
                    printerSettings.PrinterName = printerName;
                    return printerSettings.DefaultPageSettings.PaperSize;
                }
                else
                    return null;
            }
            // After these two steps, "a 4" and "A4" both become "A4".
            paperName = paperName.Replace(" ", "");
            paperName = paperName.ToUpper();

            // When no printer is named, the loop below searches the default printer's list.
            PrinterSettings ps = new PrinterSettings();
            if (printerName != null) { ps.PrinterName = printerName; }

            // The table is checked first, so an entry here wins over a printer size with the same
            // normalized name.
            for (int i = 0; i < PaperSizes.Length; i++)
            {
                if (PaperSizes[i].PaperName.Replace(" ", "").ToUpper() == paperName)
                    return PaperSizes[i];
            }
            // Printer sizes match on the PaperKind enum name, not on PaperName, so "Executive"
            // finds a size whose Kind is Executive if the printer reports one. When nothing
            // matches, the method returns null.
            foreach (PaperSize ps1 in ps.PaperSizes)
            {
                if (ps1.Kind.ToString().ToUpper() == paperName)
                    return ps1;
            }
            return null;
        }
    }
}

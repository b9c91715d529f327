/*
 * Process-wide string-to-string dictionary reached through the shared Instance property.
 */
using DirectPrintUtils;
using System.Collections.Generic;


namespace AlveZa
{
    class PrinterReplacement : Dictionary<string, string>
    {
        public PrinterReplacement() { }

        public static PrinterReplacement Instance { get; } = new PrinterReplacement();
    }

}

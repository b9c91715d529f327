/*
 * Small string utilities for line endings and digit checks.
 */
using System;

namespace AlveZa
{
    public class StringHelper
    {
        public static string FixCrLf(string input)
        {
            // Lone CRs vanish rather than becoming line breaks.
            return input.Replace("\r", "").Replace("\n", "\r\n");
        }

        public static bool IsNumber(string s)
        {
            if (s == null || s == string.Empty)
                return false;

            foreach (var c in s)
            {
                // char.IsDigit also accepts non-ASCII decimal digits; signs and separators fail.
                if (!char.IsDigit(c))
                    return false;
            }

            return true;
        }
    }
}

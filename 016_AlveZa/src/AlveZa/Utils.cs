using System;
using System.Globalization;

namespace AlveZa
{
    /// <summary>
    /// Shared helpers of the layout model, the engine and the converters. Further members stand
    /// beside the parts that call them (partial class).
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Units a layout's ReportUnit attribute may name; hundredths of an inch is the engine's own.
        /// </summary>
        public enum Unit
        {
            HundredthsOfAnInch,
            TenthsOfAMillimeter,
            mm
        }

        /// <summary>
        /// Converts hundredths of a millimetre to hundredths of an inch.
        /// </summary>
        public static float hInch(float hundredthsOfMillimeter)
        {
            return hundredthsOfMillimeter / 25.4f;
        }

        public static string CreateIndent(int count)
        {
            return CreateIndent(count, null);
        }

        /// <summary>
        /// Returns count spaces, followed by text when one is given.
        /// </summary>
        public static string CreateIndent(int count, string text)
        {
            return new string(' ', Math.Max(0, count)) + text;
        }

        /// <summary>
        /// The external name of a coded field without its trailing No or Code, the prefix its
        /// companion caption fields share ("CustomerNo" gives "Customer").
        /// </summary>
        public static string ShortExternalName(string externalName)
        {
            foreach (var suffix in new[] { "No", "Code" })
                if (externalName.Length > suffix.Length && externalName.EndsWith(suffix, StringComparison.Ordinal))
                    return externalName.Substring(0, externalName.Length - suffix.Length);
            return externalName;
        }
    }
}

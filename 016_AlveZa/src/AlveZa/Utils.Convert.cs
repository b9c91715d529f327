using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// The members the report conversion (023, 026) calls.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// The ERP version generated code must compile in; the values are the release years, so
        /// later versions compare greater.
        /// </summary>
        public enum NavCompatibility
        {
            NAV2013 = 2013,
            Nav2015 = 2015,
            NAV2017 = 2017,
            Nav2018 = 2018,
            BCOnPrem = 2019,
            BCCloud = 2020,
            // The name the converter program (012) uses.
            BC = BCCloud
        }

        /// <summary>
        /// A name as C/AL code writes it: a plain identifier as it is, anything else in double
        /// quotes ("Sales Header" gives "\"Sales Header\"").
        /// </summary>
        public static string CreateValidVariableName(string name)
        {
            if (name.Length > 1 && name.StartsWith("\"") && name.EndsWith("\""))
                return name;
            bool plain = name.Length > 0 && IsLetter(name[0]);
            foreach (char c in name)
                plain = plain && IsValid(c);
            return plain ? name : "\"" + name + "\"";
        }

        /// <summary>
        /// A data set column name from a source expression: quotes go, a dot between two names
        /// becomes '_', then the rest as CreateValidId ("Customer."No."" gives "Customer_No",
        /// "No._Customer" gives "No_Customer").
        /// </summary>
        public static string CreateValidIdFromSourceExpr(string sourceExpr)
        {
            return CreateValidId(Regex.Replace(sourceExpr.Replace("\"", ""), "(?<=[\\p{L}\\p{N}_])\\.(?=\\p{L})", "_"));
        }

        /// <summary>
        /// Puts count spaces before each line of text; the line break at its end is dropped.
        /// </summary>
        public static string Prefix(string text, int count)
        {
            var lines = text.TrimEnd('\r', '\n').Split(new[] { "\r\n" }, StringSplitOptions.None);
            return CreateIndent(count) + string.Join("\r\n" + CreateIndent(count), lines);
        }

        /// <summary>
        /// A hash of the text that stays the same across runs and machines (64-bit FNV-1a).
        /// </summary>
        public static long ComputeHashCode(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                hash = (hash ^ b) * 1099511628211UL;
            return (long)hash;
        }
    }
}

using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// The members the report engine (008 and the preview/script files built with it) calls.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Field names a related table is searched for to give a coded field its caption, e.g. the
        /// customer's Name beside "Customer No.".
        /// </summary>
        public static readonly string[] FieldRelationsFilter = { "Name", "Description" };

        public static bool IsLetter(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        public static bool IsValid(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>
        /// A name usable as a script variable or data item id: characters other than letters,
        /// digits and '_' are dropped ("Phone No." gives "PhoneNo"), and a leading digit gets '_'.
        /// </summary>
        public static string CreateValidId(string name)
        {
            var id = new StringBuilder();
            foreach (char c in name)
                if (IsValid(c))
                    id.Append(c);
            if (id.Length > 0 && !IsLetter(id[0]))
                id.Insert(0, '_');
            return id.ToString();
        }

        /// <summary>
        /// Parses a layout number (invariant culture); the message names the value, the attribute
        /// and its context when it is no number.
        /// </summary>
        public static float ParseFloat(string name, string value, string context)
        {
            float result;
            if (value == null || !float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                throw new FormatException(string.Format("Invalid number '{0}' for {1} {2}", value, name, context).TrimEnd());
            return result;
        }

        public static int ParseInt(string name, string value, string context)
        {
            int result;
            if (value == null || !int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new FormatException(string.Format("Invalid integer '{0}' for {1} {2}", value, name, context).TrimEnd());
            return result;
        }

        /// <summary>
        /// Parses a length given in the layout's unit and returns it in hundredths of an inch.
        /// </summary>
        public static float ParseUnit(string name, string value, Unit unit, string context)
        {
            float result = ParseFloat(name, value, context);
            switch (unit)
            {
                case Unit.TenthsOfAMillimeter:
                    return hInch(result * 10);
                case Unit.mm:
                    return hInch(result * 100);
                default:
                    return result;
            }
        }

        /// <summary>
        /// Hex SHA-1 of the UTF-8 text, the form of a layout's Checksum attribute.
        /// </summary>
        public static string CalculateSha1Hash(string text)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        /// <summary>
        /// An image may carry a PDF document (in its Tag or in a property item); then its bytes
        /// are returned.
        /// </summary>
        public static bool TryGetPdf(Image image, out byte[] pdf)
        {
            pdf = image?.Tag as byte[];
            if (pdf == null && image != null)
                pdf = image.PropertyItems.Select(p => p.Value).FirstOrDefault(IsPdf);
            if (!IsPdf(pdf))
                pdf = null;
            return pdf != null;
        }

        static bool IsPdf(byte[] bytes)
        {
            return bytes != null && bytes.Length > 4 && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-";
        }

        /// <summary>
        /// The country's name in the languages of its cultures, in the "ENU=...;DEU=..." form
        /// (Germany gives "ENU=Germany;DEU=Deutschland"). A name no region has is returned as it is.
        /// </summary>
        public static string GetCountryNameML(string countryName)
        {
            if (string.IsNullOrEmpty(countryName))
                return countryName;
            var ml = new StringBuilder();
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo region;
                try { region = new RegionInfo(culture.Name); }
                catch (ArgumentException) { continue; }
                if (string.Compare(region.EnglishName, countryName, true, CultureInfo.InvariantCulture) != 0 &&
                    string.Compare(region.NativeName, countryName, true, CultureInfo.InvariantCulture) != 0)
                    continue;
                if (ml.Length == 0)
                    ml.Append("ENU=").Append(region.EnglishName);
                if (culture.ThreeLetterWindowsLanguageName != "ENU")
                    ml.Append(';').Append(culture.ThreeLetterWindowsLanguageName).Append('=').Append(region.NativeName);
            }
            return ml.Length == 0 ? countryName : ml.ToString();
        }
    }
}

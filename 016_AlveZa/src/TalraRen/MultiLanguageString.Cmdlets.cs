using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalraRen
{
    /// <summary>
    /// One multi-language text as the translation tool (018) reads and writes it:
    /// "ENU=Customer;DEU=Debitor", a value holding ';' or '"' in double quotes ("ENU=\"A;B\"").
    /// </summary>
    public partial class MultiLanguageString
    {
        private Dictionary<string, string> languageStrings;

        /// <summary>
        /// The text per language name, in the order written (read from the text the string was
        /// made of); the names match in any case.
        /// </summary>
        public Dictionary<string, string> LanguageStrings
        {
            get { return languageStrings ?? (languageStrings = Parse(text)); }
            set { languageStrings = value; }
        }

        static Dictionary<string, string> Parse(string ml)
        {
            var languageStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string language = null;
            foreach (string part in Split(ml ?? ""))
            {
                string entry = part.TrimStart(' ', '\t', '\r', '\n');
                int equals = entry.IndexOf('=');
                if (equals > 0 && !entry.Substring(0, equals).Contains('"'))
                {
                    language = entry.Substring(0, equals).Trim();
                    languageStrings[language] = Unquote(entry.Substring(equals + 1));
                }
                else if (language != null)
                    languageStrings[language] += ";" + part;
            }
            return languageStrings;
        }

        /// <summary>
        /// Splits at each ';' outside double quotes.
        /// </summary>
        static IEnumerable<string> Split(string ml)
        {
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < ml.Length; i++)
            {
                if (ml[i] == '"')
                    quoted = !quoted;
                else if (ml[i] == ';' && !quoted)
                {
                    yield return ml.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return ml.Substring(start);
        }

        static string Unquote(string value)
        {
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                return value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
            return value;
        }

        /// <summary>
        /// The value as written after "ENU=": in double quotes when it holds ';', '"', brackets or
        /// starts or ends with a blank.
        /// </summary>
        public static string EncodedValue(string value)
        {
            if (value.IndexOfAny(new[] { ';', '"', '[', ']' }) >= 0 || value.Trim() != value)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// "ENU=Customer;DEU=Debitor"; languages without a text are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Join(";", LanguageStrings.Where(p => p.Value != null).Select(p => p.Key + "=" + EncodedValue(p.Value)));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalraRen
{
    /// <summary>
    /// A text in several languages, "ENU=Invoice;DEU=Rechnung": each entry starts with a
    /// three-letter Windows language name and '='. A text without that form is the same in
    /// every language.
    /// </summary>
    public partial class MultiLanguageString
    {
        /// <summary>
        /// The text for languageId; else, when useGlobalLanguage is set, the one for
        /// globalLanguageId; else the English one; else the first.
        /// </summary>
        public static string GetResourceML(string ml, int languageId, int globalLanguageId, bool useGlobalLanguage)
        {
            if (string.IsNullOrEmpty(ml))
                return ml;
            var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string first = null, language = null;
            foreach (var part in ml.Split(';'))
            {
                // A part with '=' at index 3 starts an entry; any other part belongs to the one
                // before (its text held a ';').
                if (part.IndexOf('=') == 3)
                {
                    language = part.Substring(0, 3);
                    texts[language] = part.Substring(4);
                    first = first ?? language;
                }
                else if (language == null)
                    return ml;
                else
                    texts[language] += ";" + part;
            }
            string text;
            if (TryGet(texts, languageId, out text) || (useGlobalLanguage && TryGet(texts, globalLanguageId, out text)) || texts.TryGetValue("ENU", out text))
                return text;
            return texts[first];
        }

        static bool TryGet(Dictionary<string, string> texts, int languageId, out string text)
        {
            text = null;
            return languageId > 0 && texts.TryGetValue(LanguageName(languageId), out text);
        }

        /// <summary>
        /// The three-letter Windows language name of a language id (1031 gives "DEU").
        /// </summary>
        public static string LanguageName(int languageId)
        {
            return CultureInfo.GetCultureInfo(languageId).ThreeLetterWindowsLanguageName;
        }

        /// <summary>
        /// The language name of the id's neutral language (2055, German in Switzerland, gives
        /// "DEU" where LanguageName gives "DES").
        /// </summary>
        public static string PrimaryLanguageName(int languageId)
        {
            var culture = CultureInfo.GetCultureInfo(languageId);
            return (culture.IsNeutralCulture || culture.Parent == CultureInfo.InvariantCulture ? culture : culture.Parent).ThreeLetterWindowsLanguageName;
        }
    }
}

/*
 * Holds one caption text per three-letter language code and converts it to and from a single
 * "CODE=text;CODE=text" string. The CaptionML setter and TryParse parse that string through
 * SetCaption, and the CaptionML getter rebuilds it, quoting values with EncodeCaption. GetCaption
 * falls back through DefaultLanguage and a lone entry when the requested language is missing.
 */
namespace AlveZa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class NavCaption
    {
        /// <summary>
        /// Keeps entries sorted by language code, so the CaptionML getter lists languages in key
        /// order.
        /// </summary>
        public class LanguageDictionary: SortedDictionary<string, string>
        {
        }

        private LanguageDictionary _Data;

        public string DefaultLanguage { get; set; }

        /// <summary>
        /// DefaultLanguage starts as ENU and is used by Caption, by SetCaption for a null or empty
        /// language, and by the GetCaption fallback.
        /// </summary>
        public NavCaption()
        {
            DefaultLanguage = "ENU";
            Clear();
        }

        public void Clear()
        {
            this._Data = new LanguageDictionary();
        }

        public string Caption {
            get {
                return GetCaption(DefaultLanguage);
            }
            set {
                SetCaption(DefaultLanguage, value);
            }
        }

        public string CaptionML {
            get {
                var res = "";
                foreach( var cap in _Data)
                {
                    if (res.Length > 0)
                        res += ";";
                    res += cap.Key + "=" + EncodeCaption(cap.Value);
                }
                return res;
            }
            set
            {
                Clear();
                // A value is either unquoted text that does not start with a quote and contains no
                // semicolon, or quoted text in which a doubled quote stands for one quote; input
                // that does not match is skipped without error.
                var re = new Regex(@"(?<language>[A-Za-z]{3})=((?<text1>[^;""][^;]*)|""(?<text2>(?:[^""]|"""")*)"")");
                var matches = re.Matches(value.TrimEnd(';'));
                foreach(Match m in matches)
                {
                    var language = m.Groups["language"].Value.ToUpper();
                    // An empty text1 falls through to text2, so ENU="" stores an empty caption.
                    var text = (!String.IsNullOrEmpty(m.Groups["text1"].Value) ? m.Groups["text1"].Value :
                        m.Groups["text2"].Value.Replace("\"\"", "\""));
                    SetCaption(language, text);
                }

            }
        }

        public static bool TryParse(string captionML, out NavCaption navCaption)
        {
            var t = captionML.TrimEnd(';');
            var re = new Regex(@"^((?<language>[A-Za-z]{3})=((?<text1>[^;""][^;]*)|""(?<text2>(?:[^""]|"""")*)"");)*$");
            // Appending ";" gives every pair the terminator the anchored pattern expects; an empty
            // string matches zero pairs and yields an empty caption.
            if (!re.IsMatch(t + (t == "" ? "" : ";")))
            {
                navCaption = null;
                return false;
            }
            navCaption = new NavCaption();
            navCaption.CaptionML = captionML;
            return true;
        }


        public void SetCaption(string language, string text)
        {
            if (String.IsNullOrEmpty(language))
                language = this.DefaultLanguage;

            language = language.ToUpper();
            if (!_Data.ContainsKey(language) )
            {
                _Data.Add(language, text);
            }
            else
            {
                _Data[language] = text;
            }

        }

        /// <summary>
        /// For example, with only DEU stored and ENU as default, asking for FRA returns the DEU
        /// text.
        /// </summary>
        public string GetCaption(string language)
        {
            language = language.ToUpper();
            if (_Data.ContainsKey(language))
            {
                return _Data[language];
            }
            if (_Data.ContainsKey(DefaultLanguage))
            {
                return _Data[DefaultLanguage];
            }
            if (_Data.Count == 1)
            {
                return _Data.First().Value;
            }
            return String.Empty;
        }

        private string EncodeCaption(string text)
        {
            var res = text;
            // For example, a;b becomes "a;b", so it survives a round trip through the CaptionML
            // setter.
            if (res.Contains(";") || res.StartsWith("\"") || res.StartsWith(" ") || res.EndsWith(" "))
            {
                res = "\"" + res.Replace("\"", "\"\"") + "\"";
            }
            return res;
        }

    }

}

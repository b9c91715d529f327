using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AlveZa
{
    /// <summary>
    /// Inserter soft hyphens ("Shy") around known words in texts, like percent, discount, number and so on.
    /// These insertions help Word to wrap words in headings.
    /// </summary>
    public static class WordWrap
    {
        private static readonly Dictionary<int, List<String>> RULES =
            new Dictionary<int, List<string>>()
            {
                {1030, new List<string>(new[]    {"procent", "dato", "rabat", "pris", "beløb", "pct", "kode", "nummer", "nr.", "provision"})},
                {1031, new List<string>(new[]    {"rabatt", "nr.", "provision", "datum", "preis", "ein"})},
                {1033, new List<string>(new[]    {"percent", "discount", "price", "amount", "pct", "code", "number", "date"})},
                {1043, new List<string>(new[]    {"code", "prijs", "regel", "datum", "een"})}
            };
        /// <summary>
        /// Regional language ids share the word list of their base language; ids missing here are
        /// looked up as given.
        /// </summary>
        private static readonly Dictionary<int, int> LANGUAGEID =
            new Dictionary<int, int>()
            {
                {2067, 1043},
                {3079, 1031},
                {5127, 1031},
                {4103, 1031},
                {2055, 1031}
            };

        /// <summary>
        /// Inserterer bløde bindestreger før og efter de kendte ord for sproget.
        /// Fx. "Rabatpct.". "Rabat" plus soft hyphen plus "pct"
        /// </summary>
        public static String WrapText(String input, Int32 language) 
        {
            int baseLanguage;
            if (LANGUAGEID.TryGetValue(language, out baseLanguage))
            {
                language = baseLanguage;
            }

            // Languages without a word list get the input back unchanged.
            if (RULES.TryGetValue(language, out List<string> RULE) == false)
            {
                return input;
            }

            var R = input;
            foreach (var s in RULE)
            {
                // Matching is case-sensitive, so "Rabat" is not found by "rabat".
                R = R.Replace(s, "\u00AD" + s + "\u00AD");
            }
            if (R != input)
            {
                // Adjacent matches such as "rabatpct" leave two soft hyphens between the words;
                // one is enough.
                R = R.Replace("\u00AD\u00AD", "\u00AD");
                // A break point right after a space adds nothing, since the line can already break
                // there.
                R = R.Replace(" \u00AD", " ");
            }
            return R;
        }

      
    }



}

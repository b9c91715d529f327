namespace AlveZa
{
    using TalraRen;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// The ETL modes of Run, which the translation cmdlets call: the multi-language texts of NAV
    /// object files (.txt: the ...ML properties and TextConst values) and of XLIFF 1.2 files (.xlf)
    /// to and from a translation file (.xlsx or .json) whose key is the text in the key language.
    /// </summary>
    public partial class Translate
    {
        /// <summary>
        /// Where a multi-language value starts: "CaptionML=" (and every other ...ML property) or
        /// "TextConst '".
        /// </summary>
        private static Regex mlStart = new Regex(@"\b\w+ML=|\bTextConst\s+'", RegexOptions.Compiled);

        private const string XliffNamespace = "urn:oasis:names:tc:xliff:document:1.2";

        /// <summary>
        /// options: "/TF:Export|Import /LF:1033 /FF:MultiLanguageExcel|MultiLanguageJson /NF:Txt|Xlf".
        /// Export reads args[1] (a .txt, or .xlf files: a folder or a pattern such as "App.*.xlf")
        /// and writes the translation file args[2]. Import reads
        /// the NAV file args[1] and the translation file args[2], and writes args[3]: a .txt, or one
        /// "args[3]-{culture}.xlf" per language of the translation file.
        /// </summary>
        private static void RunEtl(string options, string[] args, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages, HashSet<string> userColumns)
        {
            var option = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Regex.Matches(options, @"/(\w+):(\S+)"))
            {
                option[match.Groups[1].Value] = match.Groups[2].Value;
            }
            string value;
            string keyLanguage = MultiLanguageString.LanguageName(option.TryGetValue("LF", out value) ? int.Parse(value) : 1033);
            bool json = option.TryGetValue("FF", out value) && value.Equals("MultiLanguageJson", StringComparison.OrdinalIgnoreCase);
            bool import = option.TryGetValue("TF", out value) && value.Equals("Import", StringComparison.OrdinalIgnoreCase);
            bool xlf = option.TryGetValue("NF", out value) ? value.Equals("Xlf", StringComparison.OrdinalIgnoreCase) : Path.GetExtension(args[1]).ToLower() == ".xlf" || Directory.Exists(args[1]);
            if (args.Length < (import ? 4 : 3))
            {
                throw new Exception(usageText);
            }
            for (int i = !import && xlf ? 2 : 1; i < (import ? 3 : 2); i++)
            {
                if (!File.Exists(args[i]))
                {
                    throw new Exception("File " + args[i] + " not found!");
                }
            }
            if (!import)
            {
                if (xlf)
                {
                    // The xlf source files: those of a folder, or those a file name pattern matches.
                    string pattern = string.IsNullOrEmpty(Path.GetExtension(args[1])) ? Path.Combine(args[1], "*.xlf") : args[1];
                    string folder = Path.GetDirectoryName(Path.GetFullPath(pattern));
                    string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(pattern)) : new string[0];
                    if (files.Length == 0)
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    foreach (string file in files.OrderBy(f => f))
                    {
                        ReadXlf(file, translations, allLanguages);
                    }
                }
                else
                {
                    ReadTxt(args[1], keyLanguage, translations, allLanguages);
                }
                if (json)
                {
                    SaveJsonFile(args[2], translations);
                }
                else
                {
                    SaveExcelFile(args[2], translations, allLanguages);
                }
                return;
            }
            if (json)
            {
                FromJsonFile(args[2], translations, allLanguages);
            }
            else
            {
                LoadTranslations(args[2], translations, allLanguages, userColumns);
            }
            // The spreadsheet holds quotes as _x0022_.
            var rows = new Dictionary<string, Dictionary<string, string>>();
            foreach (var row in translations)
            {
                if (!userColumns.Contains(row.Key))
                {
                    rows[row.Key.Replace("_x0022_", "\"")] = row.Value.ToDictionary(p => p.Key, p => p.Value?.Replace("_x0022_", "\""), StringComparer.OrdinalIgnoreCase);
                }
            }
            if (xlf)
            {
                WriteXlf(args[1], args[3], rows, allLanguages);
            }
            else
            {
                WriteTxt(args[1], args[3], keyLanguage, rows);
            }
        }

        /// <summary>
        /// Each multi-language value of a NAV object text: its place (the brackets or quotes
        /// included) and its text.
        /// </summary>
        private static IEnumerable<(int Index, int Length, bool TextConst, string Text)> FindMlValues(string fileLines)
        {
            int position = 0;
            Match match;
            while ((match = mlStart.Match(fileLines, position)).Success)
            {
                int start = match.Index + match.Length;
                int i = start;
                if (match.Value.StartsWith("TextConst"))
                {
                    // Up to the closing quote; two quotes stand for one.
                    while (i < fileLines.Length && (fileLines[i] != '\'' || (i + 1 < fileLines.Length && fileLines[i + 1] == '\'')))
                    {
                        i += fileLines[i] == '\'' ? 2 : 1;
                    }
                    position = Math.Min(i + 1, fileLines.Length);
                    yield return (start - 1, position - start + 1, true, fileLines.Substring(start, i - start).Replace("''", "'"));
                    continue;
                }
                // "[ENU=...;DEU=...]" up to its bracket; a single text up to the property's end.
                bool bracket = i < fileLines.Length && fileLines[i] == '[';
                bool quoted = false;
                for (i += bracket ? 1 : 0; i < fileLines.Length; i++)
                {
                    char c = fileLines[i];
                    if (c == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && (bracket ? c == ']' : (c == ';' || c == '}' || c == '\r' || c == '\n')))
                    {
                        break;
                    }
                }
                string text = bracket ? fileLines.Substring(start + 1, i - start - 1) : fileLines.Substring(start, i - start).TrimEnd();
                position = bracket ? Math.Min(i + 1, fileLines.Length) : start + text.Length;
                yield return (start, position - start, false, text);
            }
        }

        private static void AddTranslation(string key, Dictionary<string, string> languageStrings, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            Dictionary<string, string> row;
            if (!translations.TryGetValue(key, out row))
            {
                translations.Add(key, row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }
            foreach (var pair in languageStrings)
            {
                if (!allLanguages.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                {
                    allLanguages.Add(pair.Key);
                }
                if (!row.ContainsKey(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                {
                    row.Add(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Every multi-language value with a text in the key language, by that text.
        /// </summary>
        private static void ReadTxt(string filePath, string keyLanguage, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            string fileLines = Utils.GetAll(filePath, Utils.GetSystemDefaultCodePage());
            foreach (var ml in FindMlValues(fileLines))
            {
                var languageStrings = new MultiLanguageString(ml.Text).LanguageStrings;
                string key;
                if (languageStrings.TryGetValue(keyLanguage, out key) && key.Length > 0)
                {
                    AddTranslation(key, languageStrings, translations, allLanguages);
                }
            }
        }

        /// <summary>
        /// The NAV object text with each value whose key-language text has a row completed by
        /// that row's texts, in the form NAV writes: one language per line.
        /// </summary>
        private static void WriteTxt(string filePath, string newFilePath, string keyLanguage, Dictionary<string, Dictionary<string, string>> rows)
        {
            string fileLines = Utils.GetAll(filePath, Utils.GetSystemDefaultCodePage());
            var builder = new StringBuilder();
            int copied = 0;
            foreach (var ml in FindMlValues(fileLines))
            {
                var ls = new MultiLanguageString(ml.Text);
                string key;
                Dictionary<string, string> row;
                if (!ls.LanguageStrings.TryGetValue(keyLanguage, out key) || !rows.TryGetValue(key, out row))
                {
                    continue;
                }
                foreach (var pair in row)
                {
                    if (!string.IsNullOrEmpty(pair.Value) && !pair.Key.Equals(keyLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        ls.LanguageStrings[pair.Key] = pair.Value;
                    }
                }
                int column = ml.Index - (fileLines.LastIndexOf('\n', ml.Index) + 1) + 1;
                string entries = string.Join(";\r\n" + new string(' ', column), ls.LanguageStrings.Select(p => p.Key + "=" + MultiLanguageString.EncodedValue(p.Value)));
                builder.Append(fileLines, copied, ml.Index - copied);
                builder.Append(ml.TextConst ? "'" + entries.Replace("'", "''") + "'" : ls.LanguageStrings.Count > 1 ? "[" + entries + "]" : entries);
                copied = ml.Index + ml.Length;
            }
            builder.Append(fileLines, copied, fileLines.Length - copied);
            using (BinaryWriter writer = Utils.CreateBinaryWriter(newFilePath))
            {
                Utils.SaveAll(writer, builder.ToString());
            }
        }

        private static XmlNamespaceManager Xliff(XmlDocument document)
        {
            var manager = new XmlNamespaceManager(document.NameTable);
            manager.AddNamespace("x", XliffNamespace);
            return manager;
        }

        /// <summary>
        /// Each trans-unit's source text, with its target in the file's target language.
        /// </summary>
        private static void ReadXlf(string filePath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            var document = new XmlDocument();
            document.Load(filePath);
            XmlNamespaceManager x = Xliff(document);
            foreach (XmlElement file in document.SelectNodes("//x:file", x))
            {
                string source = CultureInfo.GetCultureInfo(file.GetAttribute("source-language")).ThreeLetterWindowsLanguageName;
                string target = file.HasAttribute("target-language") ? CultureInfo.GetCultureInfo(file.GetAttribute("target-language")).ThreeLetterWindowsLanguageName : null;
                foreach (XmlElement unit in file.SelectNodes(".//x:trans-unit", x))
                {
                    string key = unit.SelectSingleNode("x:source", x)?.InnerText;
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    var languageStrings = new Dictionary<string, string> { [source] = key };
                    string text = unit.SelectSingleNode("x:target", x)?.InnerText;
                    if (target != null && target != source)
                    {
                        languageStrings[target] = text;
                    }
                    AddTranslation(key, languageStrings, translations, allLanguages);
                }
            }
        }

        /// <summary>
        /// One copy of the XLIFF file per language other than its source language, named
        /// "{newFilePath}-{culture}.xlf", with the targets the rows hold for the source texts.
        /// </summary>
        private static void WriteXlf(string filePath, string newFilePath, Dictionary<string, Dictionary<string, string>> rows, List<string> allLanguages)
        {
            foreach (string language in allLanguages)
            {
                CultureInfo culture = CultureInfo.GetCultures(CultureTypes.SpecificCultures).FirstOrDefault(c => c.LCID != 4096 && c.ThreeLetterWindowsLanguageName.Equals(language, StringComparison.OrdinalIgnoreCase));
                var document = new XmlDocument();
                document.PreserveWhitespace = true;
                document.Load(filePath);
                XmlNamespaceManager x = Xliff(document);
                var file = (XmlElement) document.SelectSingleNode("//x:file", x);
                if (culture == null || CultureInfo.GetCultureInfo(file.GetAttribute("source-language")).ThreeLetterWindowsLanguageName == culture.ThreeLetterWindowsLanguageName)
                {
                    continue;
                }
                foreach (XmlElement f in document.SelectNodes("//x:file", x))
                {
                    f.SetAttribute("target-language", culture.Name);
                }
                foreach (XmlElement unit in document.SelectNodes("//x:trans-unit", x))
                {
                    XmlNode source = unit.SelectSingleNode("x:source", x);
                    Dictionary<string, string> row;
                    string text;
                    if (source == null || !rows.TryGetValue(source.InnerText, out row) || !row.TryGetValue(language, out text) || string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    var target = (XmlElement) unit.SelectSingleNode("x:target", x);
                    if (target == null)
                    {
                        target = document.CreateElement("target", XliffNamespace);
                        unit.InsertAfter(target, source);
                    }
                    target.InnerText = text;
                    target.SetAttribute("state", "translated");
                }
                string folder = Path.GetDirectoryName(Path.GetFullPath(newFilePath));
                document.Save(Path.Combine(folder, Path.GetFileNameWithoutExtension(newFilePath) + "-" + culture.Name + ".xlf"));
            }
        }
    }
}

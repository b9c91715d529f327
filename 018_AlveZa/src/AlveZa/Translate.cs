namespace AlveZa
{
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using TalraRen;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Security.Policy;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public partial class Translate
    {
        /// <summary>
        /// Column letters for GetColumnForIndex. The position in this array is the digit value of a
        /// base-26 column name.
        /// </summary>
        private static char[] columnLetters = new char[] { 
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 
            'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'
         };
        /// <summary>
        /// Matches MLSTR only when it is not the start of MLSTRING, and captures the single
        /// non-word character that follows it. Text scanning resumes right after that character.
        /// </summary>
        private static Regex mlstrRegex = new Regex(@"MLSTR(?!ING)(\W)", RegexOptions.Compiled);
        /// <summary>
        /// Each prefix is searched for in the source text with the caption pattern appended. Both
        /// CollectAllMultiLanguageObjects and CreateMlLines loop over all of them, so the extract
        /// and combine passes see the same set of objects.
        /// </summary>
        private static string[] multiLanguagePrefixes = new string[] { "$MD$", "$RM$", "$RL$", "$RLR$", "$RLS$", "$RP$", "$PP$", "$RRH$" };
        /// <summary>
        /// The form with a MLSHortcut or TerminalSCHeader keyword is tried first. messageRegex is
        /// used only when this finds nothing in the file.
        /// </summary>
        private static Regex shortcutMessageRegex = new Regex(@"(MLSHortcut|TerminalSCHeader)\s+?'(?<msg>.*?)'", RegexOptions.Compiled);
        private static Regex messageRegex = new Regex(@"msg\s+?'(?<msg>.*?)'", RegexOptions.Compiled);
        private static string usageText = "Usage:\r\n A) extract MLS from Excel  AlveZa.Translate.exe extract mlFile.ts translations.xlsx\r\nB) combine translations  AlveZa.Translate.exe combine mlFile.ts translations.xlsx newMlFile.ts\r\nc) extract MLS from json AlveZa.Translate.exe json excel mlFile.json translations.xlsx\r\nD) combine translationsfrom json AlveZa.Translate.exe json combine mlFile.json translations.xlsx newMlFile.ts\r\nD) combine multiple app translations to json  AlveZa.Translate.exe apps json translations.Json\r\nD) combine translationsfrom json AlveZa.Translate.exe app combine mlFile.json translations.Json newMlFile.ts\r\nD) extract MLS from as file  AlveZa.Translate.exe as json mlFile.al translations.Json";

        /// <summary>
        /// Adds one worksheet named "Translations" with SheetId 1. The caller must already have
        /// created the Workbook and its Sheets element, because GetFirstChild&lt;Sheets&gt; is
        /// dereferenced without a null check.
        /// </summary>
        private static WorksheetPart CreateSheet(WorkbookPart workbookPart)
        {
            WorksheetPart part = workbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet((OpenXmlElement) new SheetData());
            part.Worksheet.Save();
            Sheets sheets = workbookPart.Workbook.GetFirstChild<Sheets>();
            string idOfPart = workbookPart.GetIdOfPart(part);
            Sheet sheet = new Sheet {
                Id = idOfPart,
                SheetId = 1,
                Name = "Translations"
            };
            sheets.Append(new OpenXmlElement[] { sheet });
            workbookPart.Workbook.Save();
            return part;
        }

        /// <summary>
        /// Returns the cell at columnName+rowIndex, creating the row and the cell if needed.
        /// Spreadsheet readers expect cells within a row in column order, so a new cell goes before
        /// the first existing cell with a greater reference. When there is none, refChild stays
        /// null and InsertBefore adds the cell at the end. A new row is always appended at the end,
        /// so callers must create rows in ascending order.
        /// </summary>
        private static Cell AddCellIfNotExists(string columnName, uint rowIndex, WorksheetPart worksheetPart)
        {
            string cellReference = columnName + rowIndex.ToString();
            SheetData firstChild = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            Row row;
            if ((from r in firstChild.Elements<Row>()
                where r.RowIndex == rowIndex
                select r).Count<Row>() > 0)
            {
                row = (from r in firstChild.Elements<Row>()
                    where r.RowIndex == rowIndex
                    select r).First<Row>();
            }
            else
            {
                row = new Row { 
                    RowIndex = rowIndex
                };
                firstChild.Append(new OpenXmlElement[] { row });
            }
            if ((from c in row.Elements<Cell>()
                where c.CellReference == cellReference
                select c).Count<Cell>() > 0)
            {
                return (from c in row.Elements<Cell>()
                    where c.CellReference == cellReference
                    select c).First<Cell>();
            }
            Cell refChild = null;
            foreach (Cell cell4 in row.Elements<Cell>())
            {
                if (CompareCellReferences(cell4.CellReference.Value, cellReference) > 0)
                {
                    refChild = cell4;
                    break;
                }
            }
            Cell cell3 = new Cell {
                CellReference = cellReference
            };
            row.InsertBefore<Cell>(cell3, refChild);
            return cell3;
        }

        /// <summary>
        /// Orders references by column letters only, since the digits are replaced first. A shorter
        /// letter run sorts before a longer one, so "Z" &lt; "AA". Runs of equal length compare
        /// alphabetically, ignoring case.
        /// </summary>
        private static int CompareCellReferences(string x, string y)
        {
            string str = x;
            string str2 = y;
            str = Regex.Replace(str, @"\d+", EncodedStringTable.bh(924672295));
            str2 = Regex.Replace(str2, @"\d+", EncodedStringTable.bh(924672295));
            if (str.Length < str2.Length)
            {
                return -1;
            }
            if (str.Length > str2.Length)
            {
                return 1;
            }
            return string.Compare(str, str2, true, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters: 1 -&gt; "A", 26 -&gt; "Z", 27 -&gt; "AA",
        /// 28 -&gt; "AB", 53 -&gt; "BA". Zero or a negative number gives a negative array index and
        /// throws.
        /// </summary>
        private static string GetColumnForIndex(int index)
        {
            index--;
            int num = index / 0x1a;
            if (num > 0)
            {
                return (GetColumnForIndex(num) + columnLetters[index % 0x1a]);
            }
            return columnLetters[index % 0x1a].ToString();
        }

        /// <summary>
        /// Always writes the text as an inline string, with whitespace kept. Double quotes are
        /// stored as _x0022_. GetValue turns that back into a quote only for shared-string cells.
        /// </summary>
        private static Cell AddCellIfNotExists(int columnIndex, uint rowIndex, WorksheetPart worksheetPart, string text)
        {
            Cell cell = AddCellIfNotExists(GetColumnForIndex(columnIndex), rowIndex, worksheetPart);
            cell.DataType = CellValues.String;
            cell.CellValue = new CellValue(text.Replace("\"", "_x0022_"));
            cell.CellValue.Space = SpaceProcessingModeValues.Preserve;
            return cell;
        }

        /// <summary>
        /// Scans for each prefix+pattern occurrence and parses the text up to the closing delimiter
        /// as a MultiLanguageString. The English ("enu") text is the key. Entries without an "enu"
        /// value and text containing "!" are skipped. If a key repeats, the first occurrence keeps
        /// its values and later ones only add languages it lacks.
        /// </summary>
        private static void CollectAllMultiLanguageObjects(string appSymbols, string fileLines, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            Regex pattern = new Regex(Regex.Escape(appSymbols) + @"([([\s]+new MLS|MLLabel|MLPreview|MLAPLMLS)");
            int startIndex = 0;
            Match found;
            while ((found = pattern.Match(fileLines, startIndex)).Success)
            {
                int num2;
                startIndex = found.Index + found.Length;
                // The bracketed form ends at ']'. Otherwise the object ends at the next '}',
                // unless a comma appears before it, in which case it ends at ')'. A missing
                // terminator gives -1 and Substring throws.
                if (fileLines[startIndex] == '[')
                {
                    startIndex++;
                    num2 = fileLines.IndexOf(']', startIndex);
                }
                else
                {
                    num2 = fileLines.IndexOf('}', startIndex);
                    if (fileLines.Substring(startIndex, num2 - startIndex).Contains(','))
                    {
                        num2 = fileLines.IndexOf(')', startIndex);
                    }
                }
                string str = fileLines.Substring(startIndex, num2 - startIndex);
                if (!str.Contains("!"))
                {
                    MultiLanguageString str2 = new MultiLanguageString(str);
                    string str3;
                    if (str2.LanguageStrings.TryGetValue("enu", out str3))
                    {
                        foreach (string str4 in str2.LanguageStrings.Keys)
                        {
                            if (!allLanguages.Contains(str4))
                            {
                                allLanguages.Add(str4);
                            }
                        }
                        if (!translations.ContainsKey(str3))
                        {
                            translations.Add(str3, str2.LanguageStrings);
                        }
                        else
                        {
                            Dictionary<string, string> source = translations[str3];
                            foreach (KeyValuePair<string, string> pair in str2.LanguageStrings)
                            {
                                if (!source.ContainsKey(pair.Key))
                                {
                                    source.Add(pair.Key, pair.Value);
                                }
                            }
                        }
                    }
                }
                startIndex = num2 + 1;
            }
        }

        /// <summary>
        /// Same collection for MLSTR(...) occurrences, whose text ends at the first "',". Doubled
        /// single quotes become '}' before parsing. Unlike CollectAllMultiLanguageObjects, a
        /// repeated key is ignored entirely rather than merged.
        /// </summary>
        private static void CollectMlsMultiLanguageObjects(string fileLines, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            int startIndex = 0;
            Match match;
            while ((match = mlstrRegex.Match(fileLines, startIndex)).Success)
            {
                startIndex = match.Index + match.Length;
                int num2 = fileLines.IndexOf("',", startIndex);
                string str = fileLines.Substring(startIndex, num2 - startIndex).Replace("''", "}");
                if (!str.Contains("!"))
                {
                    MultiLanguageString str2 = new MultiLanguageString(str);
                    string str3;
                    if (str2.LanguageStrings.TryGetValue("enu", out str3) && !translations.ContainsKey(str3))
                    {
                        translations.Add(str3, str2.LanguageStrings);
                        foreach (string str4 in str2.LanguageStrings.Keys)
                        {
                            if (!allLanguages.Contains(str4))
                            {
                                allLanguages.Add(str4);
                            }
                        }
                    }
                }
                startIndex = num2 + 1;
            }
        }

        /// <summary>
        /// Rebuilds the source text: everything outside the matched objects is copied unchanged.
        /// num2 marks the end of the part already copied.
        /// </summary>
        private static string CreateMlLines(string appSymbols, string fileLines, Dictionary<string, Dictionary<string, string>> translations)
        {
            int num;
            int num2;
            StringBuilder builder = new StringBuilder();
            Regex pattern = new Regex(Regex.Escape(appSymbols) + @"([([\s]+new MLS|MLLabel|MLPreview|MLAPLMLS)");
            num = 0;
            num2 = 0;
            Match found;
            while ((found = pattern.Match(fileLines, num)).Success)
            {
                MultiLanguageString ls;
                int num5;
                num = found.Index + found.Length;
                builder.Append(fileLines, num2, num - num2);
                if (fileLines[num] == '[')
                {
                    num++;
                    num2 = fileLines.IndexOf(']', num);
                }
                else
                {
                    num2 = fileLines.IndexOf('}', num);
                    if (fileLines.Substring(num, num2 - num).Contains(','))
                    {
                        num2 = fileLines.IndexOf(')', num);
                    }
                }
                string ls2 = fileLines.Substring(num, num2 - num);
                // Steps past the closing ']' so it is not copied again. The replacement adds its
                // own brackets.
                if (fileLines[num2] == ']')
                {
                    num2++;
                }
                ls = new MultiLanguageString(ls2);
                int num4 = ls.LanguageStrings.Count<KeyValuePair<string, string>>();
                Dictionary<string, string> dictionary;
                string str;
                // Only objects whose English text has a row in translations are rewritten. Others
                // are copied back as they were, bracketed when they hold more than one language.
                if (ls.LanguageStrings.TryGetValue("enu", out str) && translations.TryGetValue(str, out dictionary))
                {
                    ls.LanguageStrings = dictionary;
                    string str2 = ls.ToString();
                    if (ls.LanguageStrings.Count<KeyValuePair<string, string>>() > 1)
                    {
                        // Walks back to the start of the line to find the object's column. This
                        // needs a '\n' somewhere before num, or the index goes negative and
                        // throws. The difference num - num5 pads each continuation line so the
                        // languages line up. When the original already had several languages, the
                        // extra increment makes that padding one narrower.
                        num5 = num;
                        while (fileLines[num5] != '\n')
                        {
                            num5--;
                        }
                        if (num4 > 1)
                        {
                            num5++;
                        }
                        str2 = str2.Replace("}", "]" + new string(' ', num - num5));
                    }
                    if (dictionary.Count > 1)
                    {
                        str2 = '[' + str2 + ']';
                    }
                    builder.Append(str2);
                }
                else
                {
                    builder.Append((ls.LanguageStrings.Count > 1) ? ('[' + ls2 + ']') : ls2);
                }
            }
            builder.Append(fileLines, num2, fileLines.Length - num2);
            return builder.ToString();
        }

        /// <summary>
        /// Rewrites MLSTR(...) calls. A call with a translation becomes one quoted line per
        /// non-null language joined with " +". Calls without a translation are written back as
        /// MLSTRING('text',.
        /// </summary>
        private static string CreateMlsLines(string fileLines, Dictionary<string, Dictionary<string, string>> translations)
        {
            int num;
            StringBuilder builder = new StringBuilder();
            num = 0;
            int index = 0;
            Match match;
            while ((match = mlstrRegex.Match(fileLines, num)).Success)
            {
                int num3;
                num = match.Index;
                num3 = num;
                while (fileLines[num3] != '\n')
                {
                    num3--;
                }
                // Indent for continuation lines: the match's column minus 6. If the match sits
                // within the first columns of a line, this goes negative and new string throws.
                num3 = (num - num3) - 6;
                num += match.Length;
                builder.Append(fileLines, index, (num - index) - 2);
                index = fileLines.IndexOf("',", num);
                string ls = fileLines.Substring(num, index - num).Replace("''", "}");
                // Moves past the "'," terminator so it is not copied into the output.
                index += 2;
                Dictionary<string, string> dictionary;
                string str;
                if (new MultiLanguageString(ls).LanguageStrings.TryGetValue("enu", out str) && translations.TryGetValue(str, out dictionary))
                {
                    // Remembers the last language with a non-null value. That line ends with ';'
                    // and every earlier one with " +".
                    string str2 = null;
                    foreach (KeyValuePair<string, string> pair in dictionary)
                    {
                        if (pair.Value != null)
                        {
                            str2 = pair.Key;
                        }
                    }
                    builder.AppendLine(string.Empty);
                    foreach (KeyValuePair<string, string> pair2 in dictionary)
                    {
                        if (pair2.Value != null)
                        {
                            builder.Append(new string(' ', num3) + "_x0022_" + pair2.Key + "=" + MultiLanguageString.EncodedValue(pair2.Value) + "_x0022_");
                            if (pair2.Key == str2)
                            {
                                builder.Append(';');
                            }
                            else
                            {
                                builder.AppendLine(" +");
                            }
                        }
                    }
                    continue;
                }
                builder.Append("MLSTRING('" + ls + "',");
            }
            builder.Append(fileLines, index, fileLines.Length - index);
            return builder.ToString();
        }

        /// <summary>
        /// Clears both collections, then reads the file in the system default code page. Every
        /// prefix pass runs before the MLSTR pass, so a key found by a prefix pass keeps its
        /// values.
        /// </summary>
        private static void ExtractAllMultiLanguageObjects(string filePath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            translations.Clear();
            allLanguages.Clear();
            string fileLines = Utils.GetAll(filePath, Utils.GetSystemDefaultCodePage());
            foreach (string str2 in multiLanguagePrefixes)
            {
                CollectAllMultiLanguageObjects(str2, fileLines, translations, allLanguages);
            }
            CollectMlsMultiLanguageObjects(fileLines, translations, allLanguages);
        }

        /// <summary>
        /// A path without an extension is treated as a folder and expanded to all *.mlts files in
        /// it. Otherwise the file name part is used as the search pattern.
        /// </summary>
        private static void ExtractMlsMultiLanguageObjects(string folderPath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            string str;
            Dictionary<string, string> dictionary;
            MatchCollection matchs;
            string str4;
            if (string.IsNullOrEmpty(Path.GetExtension(folderPath)))
            {
                folderPath = folderPath.TrimEnd(new char[] { '\\' }) + @"\*.mlts";
            }
            foreach (string str5 in Directory.GetFiles(Path.GetDirectoryName(folderPath), Path.GetFileName(folderPath)))
            {
                str = File.ReadAllText(str5);
                Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
                foreach (CultureInfo info2 in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    if (!dictionary2.ContainsKey(info2.ThreeLetterWindowsLanguageName))
                    {
                        dictionary2.Add(info2.ThreeLetterWindowsLanguageName, info2.Name);
                        continue;
                    }
                    if (dictionary2[info2.ThreeLetterWindowsLanguageName].Length < info2.Name.Length)
                    {
                        dictionary2[info2.ThreeLetterWindowsLanguageName] = info2.Name;
                    }
                }
                // The file's language is the five characters starting 17 characters past the "MS
                // Sans Serif" marker, read as a culture name. If the marker is absent, IndexOf
                // returns -1, reading starts at offset 16, and the parse may throw.
                int num = str.IndexOf("MS Sans Serif") + 0x11;
                string name = new CultureInfo(str.Substring(num, 5)).ThreeLetterWindowsLanguageName;
                if (!allLanguages.Contains(name))
                {
                    allLanguages.Add(name);
                }
                matchs = shortcutMessageRegex.Matches(str);
                if (matchs.Count == 0)
                {
                    matchs = messageRegex.Matches(str);
                }
                foreach (Match match in matchs)
                {
                    str4 = EntityEscapingReader.ExtractMLSMatches(match.Groups["msg"].Value);
                    // A message is taken unless a backslash appears between it and the following
                    // "(*)".
                    int startIndex = str.IndexOf("(*)", match.Groups["msg"].Index);
                    if ((startIndex <= 0) || (str.IndexOf(@"\", match.Groups["msg"].Index, startIndex - match.Groups["msg"].Index) <= 0))
                    {
                        // Keys are decoded message texts and are shared across all files. Each
                        // file adds at most one value per key, under its own language.
                        if (!translations.TryGetValue(str4, out dictionary))
                        {
                            dictionary = new Dictionary<string, string>();
                            translations.Add(str4, dictionary);
                        }
                        if (!dictionary.ContainsKey(name))
                        {
                            // A non-English file adds a value only when a msg2 group captured
                            // text. An English file falls back to the key itself.
                            if (match.Groups["msg2"].Success && !string.IsNullOrWhiteSpace(match.Groups["msg2"].Value))
                            {
                                dictionary.Add(name, EntityEscapingReader.ExtractMLSMatches(match.Groups["msg2"].Value));
                            }
                            else if (name == "enu")
                            {
                                dictionary.Add(name, str4);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keys must be unique across the JSON file; Dictionary.Add throws if translations already
        /// holds one. Language names are gathered from every entry's inner keys.
        /// </summary>
        private static void FromJsonFile(string filePath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(filePath)))
            {
                translations.Add(pair.Key, pair.Value);
                foreach (KeyValuePair<string, string> pair2 in pair.Value)
                {
                    if (!allLanguages.Contains(pair2.Key))
                    {
                        allLanguages.Add(pair2.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for cells without a DataType, such as plain numbers, so those cells act as
        /// empty. Inline strings come back as raw InnerText. Shared strings are looked up by index,
        /// with _x0022_ turned back into quotes. Any other type throws.
        /// </summary>
        private static string GetValue(WorkbookPart wb, Cell c)
        {
            if (c.DataType == null)
            {
                return null;
            }
            if (c.DataType.Value == CellValues.String)
            {
                return c.InnerText;
            }
            int num;
            if ((c.DataType.Value == CellValues.SharedString) && int.TryParse(c.InnerText, out num))
            {
                return wb.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt<SharedStringItem>(num).InnerText.Replace("_x0022_", "\"");
            }
            throw new Exception($"Cannot convert cell {c.DataType} {c.CellReference.InnerText} value to string");
        }

        private static WorksheetPart GetWorksheetPartByName(WorkbookPart wbPart, string sheetName)
        {
            foreach (WorksheetPart part in from s in wbPart.WorksheetParts
                select s)
            {
                string id = wbPart.GetIdOfPart(part);
                Sheet sheet = wbPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault<Sheet>(s => s.Id == id);
                if ((sheet != null) && (sheet.Name == sheetName))
                {
                    return part;
                }
            }
            return null;
        }

        /// <summary>
        /// If a "Sheetcolumns" sheet exists, its column A lists messages to leave untouched and the
        /// data comes from "Translations". Otherwise the first worksheet is read. Row 1 maps column
        /// letters to language names. In later rows, the first non-null cell is the key and the
        /// rest are values by column.
        /// </summary>
        private static void LoadTranslations(string fileName, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages, HashSet<string> userColumns)
        {
            string key;
            WorksheetPart part;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            HashSet<string> source = new HashSet<string>();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true))
            {
                WorksheetPart part2 = GetWorksheetPartByName(document.WorkbookPart, "Sheetcolumns");
                if (part2 != null)
                {
                    foreach (Row row in from o in part2.Worksheet.GetFirstChild<SheetData>().Elements<Row>()
                        select o)
                    {
                        Cell cell = (from o in row.Elements<Cell>()
                            select o).FirstOrDefault<Cell>();
                        if ((cell != null) && cell.CellReference.Value.StartsWith("A"))
                        {
                            string item = GetValue(document.WorkbookPart, cell).Replace("\"", "_x0022_");
                            if (!userColumns.Contains(item))
                            {
                                userColumns.Add(item);
                            }
                        }
                    }
                    part = GetWorksheetPartByName(document.WorkbookPart, "Translations");
                }
                else
                {
                    part = document.WorkbookPart.WorksheetParts.First<WorksheetPart>();
                }
                foreach (Row row2 in (from o in part.Worksheet.GetFirstChild<SheetData>().Elements<Row>()
                    select o).ToList<Row>())
                {
                    key = null;
                    foreach (Cell cell2 in row2.Elements<Cell>())
                    {
                        string str2 = GetValue(document.WorkbookPart, cell2);
                        if (key == null)
                        {
                            // Keys are re-encoded with _x0022_ so they match the form written by
                            // SaveExcelFile.
                            key = str2?.Replace("\"", "_x0022_");
                            if ((row2.RowIndex != 1U) && (key != null))
                            {
                                // A repeated key is recorded and its values are ignored. All
                                // duplicates are reported together in one exception after the
                                // whole sheet has been read.
                                if (translations.ContainsKey(key))
                                {
                                    if (!source.Contains(key))
                                    {
                                        source.Add(key);
                                    }
                                }
                                else
                                {
                                    translations.Add(key, new Dictionary<string, string>());
                                }
                            }
                        }
                        else if (row2.RowIndex == 1U)
                        {
                            // The digits are trimmed from the reference to get the column letters
                            // ("C1" -> "C"), which rows below look up.
                            dictionary.Add(cell2.CellReference.InnerText.Trim(new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' }), str2);
                            if (!allLanguages.Contains(str2))
                            {
                                allLanguages.Add(str2);
                            }
                        }
                        else
                        {
                            string str3;
                            // Empty cells and columns without a row-1 header are skipped. A second
                            // value for the same key and language would make Add throw.
                            if (!string.IsNullOrEmpty(str2) && dictionary.TryGetValue(cell2.CellReference.InnerText.Trim(new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' }), out str3) && !source.Contains(key))
                            {
                                translations[key].Add(str3, str2.Replace("\"", "_x0022_"));
                            }
                        }
                    }
                }
            }
            if (source.Count > 0)
            {
                throw new Exception("Duplicates in the excel: " + string.Join(", ", source.ToArray<string>()));
            }
        }

        private static void CombineTranslations(string filePath, string newFilePath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            string fileLines = Utils.GetAll(filePath, Utils.GetSystemDefaultCodePage());
            foreach (string str in multiLanguagePrefixes)
            {
                fileLines = CreateMlLines(str, fileLines, translations);
            }
            fileLines = CreateMlsLines(fileLines, translations);
            using (BinaryWriter writer = Utils.CreateBinaryWriter(newFilePath))
            {
                Utils.SaveAll(writer, fileLines);
            }
        }

        /// <summary>
        /// Writes one .mlts copy per language that maps to a culture. The five-character language
        /// field after "MS Sans Serif" is replaced, and each message is followed by its
        /// translation.
        /// </summary>
        private static void MergeTranslations(string filePath, string outputPath, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages, HashSet<string> userColumns)
        {
            int num2;
            string str2;
            StringBuilder builder;
            string fileLines = File.ReadAllText(filePath);
            Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
            // Maps each three-letter Windows language name to the longest culture name sharing it.
            // Output files and the language field use that name.
            foreach (CultureInfo info in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                if (!dictionary2.ContainsKey(info.ThreeLetterWindowsLanguageName))
                {
                    dictionary2.Add(info.ThreeLetterWindowsLanguageName, info.Name);
                    continue;
                }
                if (dictionary2[info.ThreeLetterWindowsLanguageName].Length < info.Name.Length)
                {
                    dictionary2[info.ThreeLetterWindowsLanguageName] = info.Name;
                }
            }
            int num = fileLines.IndexOf("MS Sans Serif") + 0x11;
            MatchCollection matchs = shortcutMessageRegex.Matches(fileLines);
            if (matchs.Count == 0)
            {
                matchs = messageRegex.Matches(fileLines);
            }
            HashSet<string> set2 = new HashSet<string>();
            foreach (string str3 in translations.Keys)
            {
                set2.Add(str3);
            }
            foreach (string str in allLanguages)
            {
                if (dictionary2.TryGetValue(str, out str2))
                {
                    builder = new StringBuilder();
                    builder.Append(fileLines, 0, num);
                    // en-US is written as "ENU" in the language field. That field is always five
                    // characters wide, so the copy resumes at num + 5.
                    builder.Append((str2 == "en-US") ? "ENU" : str2);
                    num2 = num + 5;
                    foreach (Match match2 in matchs)
                    {
                        string str4 = EntityEscapingReader.ExtractMLSMatches(match2.Groups["msg"].Value);
                        // Messages listed in Sheetcolumns are never translated.
                        if (!userColumns.Contains(str4))
                        {
                            Dictionary<string, string> dictionary3;
                            if (translations.TryGetValue(str4, out dictionary3))
                            {
                                if (set2.Contains(str4))
                                {
                                    set2.Remove(str4);
                                }
                                string str5;
                                if (dictionary3.TryGetValue(str, out str5) && !string.IsNullOrEmpty(str5))
                                {
                                    System.Text.RegularExpressions.Group group = match2.Groups["msg2"];
                                    // If a msg2 group exists, its text is replaced in place.
                                    // Otherwise a new msg line is inserted right after the match.
                                    if (group.Success)
                                    {
                                        builder.Append(fileLines, num2, group.Index - num2);
                                        builder.Append(EntityEscapingReader.EncodeMlsString(str5));
                                        num2 = group.Index + group.Length;
                                    }
                                    else
                                    {
                                        builder.Append(fileLines, num2, (match2.Index + match2.Length) - num2).AppendLine();
                                        builder.Append(@"  msg '");
                                        builder.Append(EntityEscapingReader.EncodeMlsString(str5));
                                        builder.Append("';");
                                        num2 = match2.Index + match2.Length;
                                    }
                                }
                            }
                        }
                    }
                    builder.Append(fileLines, num2, fileLines.Length - num2);
                    File.WriteAllText(outputPath.TrimEnd(new char[] { '\\' }) + EncodedStringTable.bh(924674033) + str2 + ".mlts", builder.ToString());
                }
            }
        }

        /// <summary>
        /// Row 1 holds "Code" and then one header per language. Each key gets row 2, 3, … in
        /// dictionary enumeration order, and languages without a value leave their cell absent.
        /// ElementAt is called per cell, so the time grows with keys squared times languages.
        /// </summary>
        private static void SaveExcelFile(string fileName, Dictionary<string, Dictionary<string, string>> translations, List<string> allLanguages)
        {
            int num;
            int num3;
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
            {
                document.AddWorkbookPart().Workbook = new Workbook();
                document.WorkbookPart.Workbook.Sheets = new Sheets();
                WorksheetPart worksheetPart = CreateSheet(document.WorkbookPart);
                AddCellIfNotExists(1, 1U, worksheetPart, "Code");
                for (num = 0; num < allLanguages.Count; num++)
                {
                    AddCellIfNotExists(num + 2, 1U, worksheetPart, allLanguages[num]);
                }
                for (num = 0; num < translations.Count; num++)
                {
                    for (num3 = 0; num3 < allLanguages.Count; num3++)
                    {
                        // The key cell is written once per language, and later calls return the
                        // existing cell.
                        AddCellIfNotExists(1, (uint) (num + 2), worksheetPart, translations.ElementAt<KeyValuePair<string, Dictionary<string, string>>>(num).Key);
                        string str;
                        if (translations.ElementAt<KeyValuePair<string, Dictionary<string, string>>>(num).Value.TryGetValue(allLanguages[num3], out str))
                        {
                            AddCellIfNotExists(num3 + 2, (uint) (num + 2), worksheetPart, str);
                        }
                    }
                }
                worksheetPart.Worksheet.Save();
            }
        }

        private static void SaveJsonFile(string fileName, Dictionary<string, Dictionary<string, string>> translations)
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(translations, Formatting.Indented));
        }

#if NETFRAMEWORK
        private static void SetInevitableSecurityZone(Assembly asm)
        {
            bool flag = true;
            Evidence evidence = Thread.GetDomain().Evidence;
            try
            {
                using (IsolatedStorageFile userStoreForDomain = IsolatedStorageFile.GetUserStoreForDomain())
                {
                }
            }
            catch (IsolatedStorageException)
            {
                flag = false;
            }
            if (!flag)
            {
                evidence.AddHostEvidence<Url>(new Url(asm.Location));
                evidence.AddHostEvidence<Zone>(new Zone(SecurityZone.MyComputer));
                AppDomain domain = Thread.GetDomain();
                domain.GetType().GetField("_evidence", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(domain, evidence);
                Evidence objA = Thread.GetDomain().Evidence;
            }
        }
#endif

        /// <summary>
        /// args[0] selects the mode, and args[1] and args[2] must have the extensions each mode
        /// checks; an args[0] starting with '/' holds the options of the ETL modes (RunEtl). An
        /// unknown mode does nothing.
        /// </summary>
        internal static void Run(string[] args)
        {
#if NETFRAMEWORK
            SetInevitableSecurityZone(Assembly.GetCallingAssembly());
#endif
            if (args.Count<string>() < 3)
            {
                Console.WriteLine(usageText);
                return;
            }
            string extension = Path.GetExtension(args[1]).ToLower();
            string str2 = Path.GetExtension(args[2]).ToLower();
            Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
            List<string> allLanguages = new List<string>();
            HashSet<string> userColumns = new HashSet<string>();
            switch ((args[0].ToLower() ?? ""))
            {
                case "extract":
                {
                    if ((extension != ".al") || (str2 != ".xlsx"))
                    {
                        throw new Exception(usageText);
                    }
                    if (!File.Exists(args[1]))
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    ExtractAllMultiLanguageObjects(args[1], translations, allLanguages);
                    SaveExcelFile(args[2], translations, allLanguages);
                    return;
                }
                case "combine":
                {
                    if (args.Count<string>() < 4)
                    {
                        throw new Exception(usageText);
                    }
                    if (((extension != ".al") || (str2 != ".xlsx")) || (Path.GetExtension(args[3]).ToLower() != ".al"))
                    {
                        throw new Exception(usageText);
                    }
                    if (!File.Exists(args[1]))
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    if (!File.Exists(args[2]))
                    {
                        throw new Exception("File " + args[2] + " not found!");
                    }
                    LoadTranslations(args[2], translations, allLanguages, userColumns);
                    CombineTranslations(args[1], args[3], translations, allLanguages);
                    return;
                }
                case "json":
                {
                    object[] objArray1;
                    if (args.Count<string>() < 4)
                    {
                        throw new Exception(usageText);
                    }
                    if (((extension != ".al") || (str2 != ".json")) || (Path.GetExtension(args[3]).ToLower() != ".al"))
                    {
                        Console.WriteLine(usageText);
                        return;
                    }
                    if (!File.Exists(args[1]))
                    {
                        objArray1 = new object[] { "File ", args[1], " not found!" };
                        throw new Exception(string.Concat(objArray1));
                    }
                    if (!File.Exists(args[2]))
                    {
                        objArray1 = new object[] { "File ", args[2], " not found!" };
                        throw new Exception(string.Concat(objArray1));
                    }
                    FromJsonFile(args[2], translations, allLanguages);
                    CombineTranslations(args[1], args[3], translations, allLanguages);
                    return;
                }
                case "json2":
                {
                    if ((extension != ".al") || (str2 != ".json"))
                    {
                        throw new Exception(usageText);
                    }
                    if (!File.Exists(args[1]))
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    ExtractAllMultiLanguageObjects(args[1], translations, allLanguages);
                    SaveJsonFile(args[2], translations);
                    return;
                }
                case "mls":
                {
                    if (str2 != ".xlsx")
                    {
                        throw new Exception(EncodedStringTable.bh(924673266));
                    }
                    ExtractMlsMultiLanguageObjects(args[1], translations, allLanguages);
                    SaveExcelFile(args[2], translations, allLanguages);
                    return;
                }
                case "mlsjson":
                {
                    if (str2 != ".json")
                    {
                        throw new Exception(usageText);
                    }
                    ExtractMlsMultiLanguageObjects(args[1], translations, allLanguages);
                    SaveJsonFile(args[2], translations);
                    return;
                }
                case "mlslist":
                {
                    if (((extension != ".mlts") && (extension != ".mlsx")) || (str2 != ".xlsx"))
                    {
                        throw new Exception(usageText);
                    }
                    if (args.Count<string>() < 4)
                    {
                        throw new Exception(usageText);
                    }
                    if (!File.Exists(args[1]))
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    if (!File.Exists(args[2]))
                    {
                        throw new Exception("File " + args[2] + " not found!");
                    }
                    LoadTranslations(args[2], translations, allLanguages, userColumns);
                    MergeTranslations(args[1], args[3], translations, allLanguages, userColumns);
                    return;
                }
                case "importtxt":
                case "importxlf":
                {
                    RunEtl("/TF:Import /FF:MultiLanguageJson /NF:" + args[0].Substring("import".Length), args, translations, allLanguages, userColumns);
                    return;
                }
                case "mlslist2":
                {
                    if (((extension != ".mlts") && (extension != ".mlsx")) || (str2 != ".json"))
                    {
                        throw new Exception(usageText);
                    }
                    if (args.Count<string>() < 4)
                    {
                        throw new Exception(usageText);
                    }
                    if (!File.Exists(args[1]))
                    {
                        throw new Exception("File " + args[1] + " not found!");
                    }
                    if (!File.Exists(args[2]))
                    {
                        throw new Exception("File " + args[2] + " not found!");
                    }
                    FromJsonFile(args[2], translations, allLanguages);
                    MergeTranslations(args[1], args[3], translations, allLanguages, userColumns);
                    return;
                }
                default:
                {
                    if (args[0].StartsWith("/"))
                    {
                        RunEtl(args[0], args, translations, allLanguages, userColumns);
                    }
                    return;
                }
            }
        }

        private sealed partial class EntityEscapingReader : TextReader
        {
            /// <summary>
            /// When true, quotes are decoded as well as the other entities.
            /// </summary>
            private readonly bool decodeQuotes;
            private readonly Queue<char> queue = new Queue<char>();
            private readonly TextReader reader;
            private static readonly Dictionary<char, string> s_encodings = new Dictionary<char, string> {
                ['"'] = "\"",
                ['&'] = "&",
                ['<'] = "<",
                ['>'] = ">"
             };

            public EntityEscapingReader(TextReader reader, bool decodeQuotes = true)
            {
                this.reader = reader;
                this.decodeQuotes = decodeQuotes;
            }

            /// <summary>
            /// Returns -1 only when the queue is still empty after refilling, which is end of
            /// input.
            /// </summary>
            public override int Peek()
            {
                this.EnsureCharactersAreReadyIfPresent();
                if (this.queue.Count == 0)
                {
                    return -1;
                }
                return this.queue.Peek();
            }

            public override int Read()
            {
                this.EnsureCharactersAreReadyIfPresent();
                if (this.queue.Count == 0)
                {
                    return -1;
                }
                return this.queue.Dequeue();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// What the converter knows of the ERP's tables and fields. Read here from a table export
    /// (.txt); other sources (the OData "Fields" page, extension symbols) come through the hooks
    /// a program sets.
    /// </summary>
    public partial class TableUtils
    {
        public class NavField
        {
            public int TableNo;
            public int FieldNo;
            public string FieldName;
            /// <summary>
            /// The data type without its length: "Code", "Text", "Decimal", "BLOB", ...
            /// </summary>
            public string Type;
            /// <summary>
            /// "Normal", "FlowField" or "FlowFilter".
            /// </summary>
            public string Class = "Normal";
            public string ExternalName;
            public bool HasDecimalPlacesProperty;
            public bool HasBlankZeroProperty;
            public int? RelationTableNo;
            public int? RelationFieldNo;
            public string OptionString;
            public string DecimalPlaces;
        }

        public class NavTable
        {
            public int TableNo;
            public string TableName;
            public List<NavField> Fields = new List<NavField>();
        }

        public partial class FieldTable
        {
            /// <summary>
            /// Makes the table for a web service URL.
            /// </summary>
            public static Func<string, FieldTable> GetInstance;
            /// <summary>
            /// Makes the table from extension symbols (JSON).
            /// </summary>
            public static Func<string, FieldTable> DeserializeJson;
            /// <summary>
            /// Gives the symbols (JSON) of an extension (.app) file.
            /// </summary>
            public static Func<string, string> DecodeAppFile;

            public string Url;

            protected Dictionary<int, NavTable> Tables = new Dictionary<int, NavTable>();

            public FieldTable()
            {
            }

            /// <summary>
            /// Reads every "OBJECT Table n Name" of a table export and the entries of its FIELDS
            /// section, "{ 1 ;   ;No. ;Code20 ;properties }".
            /// </summary>
            public FieldTable(string tableExportFileName)
            {
                Url = tableExportFileName;
                var fieldRegex = new Regex(@"^    \{ (?<no>\d+)\s*;[^;]*;(?<name>[^;]*?)\s*;(?<type>[A-Za-z]+)\d*\s*[;}]");
                NavTable table = null;
                NavField field = null;
                bool inFields = false;
                foreach (string line in TalraRen.Utils.GetAll(tableExportFileName).Split(new[] { "\r\n" }, StringSplitOptions.None))
                {
                    Match match;
                    if (line.StartsWith("OBJECT Table "))
                    {
                        string[] header = line.Split(new[] { ' ' }, 4);
                        table = new NavTable { TableNo = int.Parse(header[2]), TableName = header.Length > 3 ? header[3] : "" };
                        Tables[table.TableNo] = table;
                        inFields = false;
                    }
                    else if (line == "  FIELDS")
                        inFields = table != null;
                    else if (inFields && line == "  }")
                        inFields = false;
                    else if (inFields && (match = fieldRegex.Match(line)).Success)
                    {
                        string name = match.Groups["name"].Value;
                        field = new NavField { TableNo = table.TableNo, FieldNo = int.Parse(match.Groups["no"].Value), FieldName = name, Type = match.Groups["type"].Value, ExternalName = Utils.CreateValidId(name) };
                        table.Fields.Add(field);
                        ReadProperties(field, line.Substring(match.Length - 1));
                    }
                    else if (inFields && field != null)
                        ReadProperties(field, line);
                }
            }

            static void ReadProperties(NavField field, string text)
            {
                if (Regex.IsMatch(text, @"\bFieldClass=(FlowField|FlowFilter)\b"))
                    field.Class = Regex.Match(text, @"\bFieldClass=(\w+)").Groups[1].Value;
                field.HasDecimalPlacesProperty |= Regex.IsMatch(text, @"\bDecimalPlaces=");
                field.HasBlankZeroProperty |= Regex.IsMatch(text, @"\bBlankZero=Yes\b");
            }

            /// <summary>
            /// The tables the source holds.
            /// </summary>
            public virtual List<NavTable> GetTables()
            {
                return new List<NavTable>(Tables.Values);
            }

            /// <summary>
            /// Null for a table the source does not hold.
            /// </summary>
            public virtual string TableName(int tableNo)
            {
                NavTable table;
                return Tables.TryGetValue(tableNo, out table) ? table.TableName : null;
            }

            /// <summary>
            /// The field of that name (case does not matter); null when there is none.
            /// </summary>
            public virtual NavField FindField(int tableNo, string fieldName)
            {
                NavTable table;
                return Tables.TryGetValue(tableNo, out table) ? table.Fields.Find(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)) : null;
            }
        }

        /// <summary>
        /// Reads the field information the url names: a table export (.txt), an extension (.app)
        /// or a web service. Returns null when that worked, else the error.
        /// </summary>
        public static string SetAndTestFieldWebServiceUrls(string url, out FieldTable fieldTable)
        {
            fieldTable = null;
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    fieldTable = new FieldTable();
                else if (url.Trim().EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    fieldTable = new FieldTable(url.Trim());
                else if (url.Trim().EndsWith(".app", StringComparison.OrdinalIgnoreCase) && DecodeAppFileAndDeserialize(url.Trim(), out fieldTable))
                    return null;
                else if (FieldTable.GetInstance != null)
                    fieldTable = FieldTable.GetInstance(url.Trim());
                else
                    return string.Format("No field information can be read from '{0}'.", url);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        static bool DecodeAppFileAndDeserialize(string fileName, out FieldTable fieldTable)
        {
            fieldTable = null;
            if (FieldTable.DecodeAppFile == null || FieldTable.DeserializeJson == null)
                return false;
            fieldTable = FieldTable.DeserializeJson(FieldTable.DecodeAppFile(fileName));
            fieldTable.Url = fileName;
            return true;
        }
    }
}

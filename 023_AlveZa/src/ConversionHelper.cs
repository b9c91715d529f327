namespace AlveZa {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.IO;
  using System.Text.RegularExpressions;
  using System.Xml;
  using System.Xml.Linq;
  using System.Globalization;
  using AlveZa;
    /// <summary>
    /// One ReportFilter per version keyword ("classic", "rdlc", "alveza") comes first, followed by
    /// any report-specific filters added by REPORT lines.
    /// </summary>
    public class ConversionHelper : List<ConversionHelper.ReportFilter> {
        /// <summary>
        /// With a null or empty file name, the built-in Hints resource is parsed instead of a file.
        /// </summary>
        public ConversionHelper(string fileName = null) : base(BuildReportFilter(fileName)) {

        }
        /// <summary>
        /// One replacement rule: from is literal text or, when regex is true, a pattern, and to is
        /// the text that replaces it.
        /// </summary>
        public class FromTo {
            public string from;
            public string to;
            public bool regex;
            public FromTo(string from, string to, bool regex = false) {
                this.from = from;
                this.to = to;
                this.regex = regex;
            }
        }

        public static List<ReportFilter> BuildReportFilter(string fileName = null) {
            // The resource text is passed through StringHelper.FixCrLf and then split on CRLF, and
            // each piece is treated as one hint line.
            return BuildReportFilter(fileName == null || fileName == "" ? StringHelper.FixCrLf(Properties.Resources.Hints).Split(new string[] { "\r\n" }, StringSplitOptions.None) : File.ReadAllLines(fileName));
        }

        private const string rdlc = "rdlc";
        private const string alveza = "alveza";
        private const string classic = "classic";


        /// <summary>
        /// All literal pairs are applied first, in list order, and only then all regex pairs. A
        /// pattern therefore sees text that every literal rule has already changed. A null list
        /// returns the line unchanged.
        /// </summary>
        public string Replace(List<ConversionHelper.FromTo> replace, string Line) {
            if (replace != null) {
                foreach (ConversionHelper.FromTo x in replace) {
                    if (!x.regex) {
                        Line = Line.Replace(x.from, x.to);
                    }
                }
                foreach (ConversionHelper.FromTo x in replace) {
                    if (x.regex) {
                        Line = Regex.Replace(Line, x.from, x.to);
                    }
                }
            }
            return Line;
        }

        public List<ConversionHelper.FromTo> ReplaceList(TextObject.ReportTypes ReportType) {
            // REP maps to the classic filter, ALVEZA to alveza and every other type to rdlc. Find
            // returns the version's default filter, which is created before any REPORT line is
            // read. An empty list becomes null so Replace does no work.
            List<ConversionHelper.FromTo> replace = Find(x => x.Version == (ReportType == TextObject.ReportTypes.REP ? classic : (ReportType == TextObject.ReportTypes.ALVEZA ? alveza : rdlc))).Replace;
            return replace.Count > 0 ? replace : null;
        }

        public string CurrReportToNew(string Line, TextObject.ReportTypes ReportType, int ObjNo = 0) {
            // A single Replace pass is not enough. Three CRLFs in a row become two after one pass,
            // so the loop repeats until no blank line is left.
            while (Line.Contains("\r\n\r\n"))
                Line = Line.Replace("\r\n\r\n", "\r\n");
            StringBuilder sb = new StringBuilder(Line);
            // These fixed rewrites run before the version's list. They quote Var, Break and
            // Program when a space precedes them and @ follows, and they rename the Form name of
            // the options request to its Page name.
            Line = sb.Replace(" Var@", " \"Var\"@").
                      Replace(" Break@", " \"Break\"@").
                      Replace(" Program@", " \"Program\"@").
                      Replace("Request" + OptionsGroup + "Form", "Request" + OptionsGroup + "Page").ToString();
            Line = Replace(ReplaceList(ReportType), Line);
            return Line;
        }

        public void CurrReportToNew(string[] Lines, TextObject.ReportTypes ReportType, int ObjNo = 0) {
            // Only Classic gets classic comments; AlveZa and RDLC both use the rdlc list. Lines
            // are changed in place.
            List<string> comments = Find(x => x.Version == (ReportType == TextObject.ReportTypes.REP ? classic : rdlc)).comments;
            for (int x = 0; x < Lines.Length; x++) {
                // The test uses the Page name, which the string overload produces from the Form
                // name, so lines that still use the Form name are not matched.
                if (Lines[x].Contains("Request" + OptionsGroup + "Page")) {
                    if (Lines[x].Contains("ENABLED") || Lines[x].Contains("EDITABLE") || Lines[x].Contains("VISIBLE")) {
                        int indent = Lines[x].Length - Lines[x].TrimStart().Length;
                        Lines[x] = Lines[x].Insert(indent, "; // TODO Request");
                    }
                }
                foreach (string comment in comments) {
                    if (Lines[x].Contains(comment)) {
                        string trimmedline = Lines[x].TrimStart();
                        // The trimmed text starts with a non-blank character, so its first
                        // occurrence begins right after the indentation.
                        int indexToInsert = Lines[x].IndexOf(trimmedline);
                        Lines[x] = Lines[x].Insert(indexToInsert, "// TODO ");
                        break;
                    }
                }
            }
        }

        public string UpdateAlveZaReport(string Definition) {
            // Only the first alveza filter, the default one, is used here. Report-specific alveza
            // filters are not consulted.
            ReportFilter x = Find(q => q.Version == alveza);
            // Applied even when no alveza filter exists.
            Definition = Definition.Replace("BorderWidth=\"Hairline\"", "BorderWidth=\"0\""); // we don't want lines on our reports
            if (x != null) {
                // The XML is parsed and serialised again only when there are deletions or
                // attribute changes. Otherwise the text goes straight to the replacements below.
                if (x.delete.Count > 0 || x.attribute.Count > 0) {
                    XmlDocument dom = new XmlDocument();
                    dom.LoadXml(Definition);
                    foreach (Delete d in x.delete) {
                        // Every element whose Name attribute equals the id is deleted, wherever it
                        // sits in the document.
                        foreach (XmlNode node in dom.SelectNodes($"//*[@Name = \"{d.id}\"]")) {
                            string InnerName = node.Name;
                            // The weight is read before the node is removed, and only when the
                            // rule names a target sibling.
                            string MoveWeightValue = d.moveWeightToId == null ? null : node.Attributes["Weight"]?.Value;
                            // A matching element must be named Item followed by a number; any
                            // other element name makes int.Parse throw.
                            int InnerNbr = int.Parse(InnerName.Substring("Item".Length));
                            XmlNode parent = node.ParentNode;
                            parent.RemoveChild(node);
                            // The siblings are copied into a list because the renaming below
                            // inserts and removes children of the same parent.
                            List<XmlNode> l = new List<XmlNode>();
                            foreach (XmlNode n in parent.ChildNodes) {
                                // The removed item's weight is added to the target sibling's
                                // weight, and both are parsed with the invariant culture, so 0.3
                                // moved onto 0.2 gives 0.5. A target without a Weight attribute is
                                // left unchanged.
                                if (n.Attributes["Name"]?.Value == d.moveWeightToId && MoveWeightValue != null) {
                                    string ToValue = n.Attributes["Weight"]?.Value;
                                    if (ToValue != null) {
                                        var a = n.Attributes["Weight"];
                                        a.Value = (float.Parse(MoveWeightValue, CultureInfo.InvariantCulture) + float.Parse(ToValue, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                                    }
                                }
                                l.Add(n);
                            }
                            // we have to rename the children...
                            foreach (XmlNode n in l) {
                                int nbr;
                                // Later siblings move down by one so the numbering stays
                                // contiguous. Deleting Item2 from Item1 to Item4 leaves Item1,
                                // Item2 and Item3. Elements not named Item plus a number are left
                                // alone.
                                if (n.Name.StartsWith("Item") && int.TryParse(n.Name.Substring("Item".Length), out nbr) && nbr > InnerNbr) {
                                    // An element's name can't be changed in place. A new element
                                    // gets copies of the attributes and the old children, takes
                                    // the old element's place, and the old element is removed.
                                    XmlNode newnode = dom.CreateElement($"Item{nbr - 1}");
                                    foreach (XmlAttribute attr in n.Attributes) {
                                        newnode.Attributes.Append((XmlAttribute)attr.Clone());
                                    }
                                    // The children are copied to a list first because AppendChild
                                    // moves each child out of the live collection being walked.
                                    foreach (XmlNode n2 in n.ChildNodes.Cast<XmlNode>().ToList()) {
                                        newnode.AppendChild(n2);
                                    }
                                    parent.InsertBefore(newnode, n);
                                    parent.RemoveChild(n);
                                }
                            }
                        }
                    }
                    // Each attribute rule sets the named attribute on every element whose Name
                    // matches. The attribute is created when absent and its value overwritten when
                    // present.
                    foreach (Attribute a in x.attribute) {
                        foreach (XmlNode node in dom.SelectNodes($"//*[@Name = \"{a.id}\"]")) {
                            XmlAttribute attribute = node.Attributes[a.name];
                            if (attribute == null) {
                                attribute = dom.CreateAttribute(a.name);
                                node.Attributes.Append(attribute);
                            }
                            attribute.Value = a.value;
                        }
                    }

                    Definition = EncodedReportDefinition.XmlDocumentToString(dom);
                }

                if (x.Replace.Count > 0) {
                    XmlDocument doc = new XmlDocument();
                    // The scratch element exists only so that setting InnerText and reading
                    // InnerXml yields XML-escaped text.
                    doc.LoadXml("<foo/>");
                    StringBuilder r = new StringBuilder(Definition);
                    foreach (FromTo y in x.Replace) {
                        // Each pair is escaped the way XML text is serialised, so a rule written
                        // as "A & B" matches "A &amp; B". These replacements are always literal;
                        // the regex flag is not consulted.
                        doc.DocumentElement.InnerText = y.from;
                        string from = doc.DocumentElement.InnerXml;
                        doc.DocumentElement.InnerText = y.to;
                        string to = doc.DocumentElement.InnerXml;
                        r = r.Replace(from, to);
                    }
                    Definition = r.ToString();
                }
            }
            return Definition;
        }
        /// <summary>
        /// Splits a hint line into a lower-case keyword and the rest. Leading blanks are skipped,
        /// the first word is lowercased, blanks after it are skipped and trailing blanks are
        /// trimmed. "  FROM  a b \t" gives "from" and "a b". A blank line gives "" and null, and ""
        /// matches no keyword.
        /// </summary>
        private static string GetIdAndParameters(string Line, out string Parameters) {
            int i;
            StringBuilder id = new StringBuilder();
            for (i = 0; i < Line.Length; i++) {
                char c = Line[i];
                if (c == '\t' || c == ' ') {
                    if (id.Length > 0) {
                        break;
                    }
                }
                else {
                    id.Append(Char.ToLower(Line[i]));
                }
            }
            for (; i < Line.Length; i++) {
                if (Line[i] != '\t' && Line[i] != ' ')
                    break;
            }
            int j = Line.Length;
            for (; j > i; j--) {
                if (Line[j - 1] != '\t' && Line[j - 1] != ' ') {
                    break;
                }
            }
            // When nothing follows the keyword, i equals j and Parameters is null, which the
            // keyword handlers test for.
            Parameters = i != j ? Line.Substring(i, j - i) : null;
            return id.ToString();
        }

        /// <summary>
        /// Returns the first filter of the version. When none exists, a new all-reports filter is
        /// appended, so the caller always gets an object that is in the list.
        /// </summary>
        private static ReportFilter GetFilter(List<ReportFilter> Filters, string Version) {
            ReportFilter r = Filters.Find(x => x.Version == Version);
            if (r == null) {
                Filters.Add(new ReportFilter(Version, null));
                return Filters[Filters.Count - 1];
            }
            return r;
        }

        /// <summary>
        /// Only rdlc filters are searched, in list order. A filter applies when it has no report
        /// list or its list contains ObjNo. The first hint found wins, so the default rdlc filter,
        /// which comes first, takes precedence over report-specific ones for the same table name.
        /// Null means no hint.
        /// </summary>
        public ReportFilter.TableHint GetTableHint(int ObjNo, string TableName) {
            foreach (ReportFilter f in this) {
                if (f.Version == rdlc) {
                    if (f.Reports == null || f.Reports.Contains(ObjNo)) {
                        ReportFilter.TableHint hint;
                        if (f.TableHints.TryGetValue(TableName, out hint)) {
                            return hint;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This field is shared and mutable. Both CurrReportToNew overloads build the request names
        /// from it, so changing it changes what they match.
        /// </summary>
        public static string OptionsGroup = "Options";

        /// <summary>
        /// Order matters. "CurrReport.SHOWOUTPUT" must come before bare "SHOWOUTPUT", or it would
        /// become "CurrReport.ReportAlveZa.ShowOutput". "CurrReport.NEWPAGEPERRECORD" must come
        /// before "CurrReport.NEWPAGE", whose text is its prefix.
        /// </summary>
        private static FromTo[] ClassicReplaceArray = {
            new FromTo("CurrReport.PAPERSOURCE","ReportAlveZa.PrinterSettings.PaperSource"),
            new FromTo("CurrReport.TOTALSCAUSEDBY","ReportAlveZa.TotalsCausedBy"),
            new FromTo("CurrReport.NEWPAGEPERRECORD","ReportAlveZa.NewPagePerRecord"),
            new FromTo("CurrReport.SHOWOUTPUT","ReportAlveZa.ShowOutput"),
            new FromTo("SHOWOUTPUT","ReportAlveZa.ShowOutput"),
            new FromTo("CurrReport.PAGENO","ReportAlveZa.PageNo"),
            new FromTo(" : Form"," : Page"),
            new FromTo("USEREQUESTFORM","USEREQUESTPAGE"),
            new FromTo("FORM.RUN","PAGE.RUN"),
            new FromTo("FORM::","PAGE::"),
            new FromTo("CurrReport.NEWPAGE","ReportAlveZa.NewPageWithoutTransportTotals"),
            new FromTo("CurrReport.PRINTONLYIFDETAIL","ReportAlveZa.PrintOnlyIfDetail"),
            new FromTo("LookupFormID=","LookupPageID="),
            new FromTo("DrillDownFormID=","DrillDownPageID="),
            new FromTo("FormGetCaptionClass","PageGetCaptionClass")
        };

        /// <summary>
        /// The same order rules apply as in the classic list, without the form-to-page renames.
        /// </summary>
        private static FromTo[] RdlcReplaceArray = {
            new FromTo("CurrReport.PAPERSOURCE","ReportAlveZa.PrinterSettings.PaperSource"),
            new FromTo("CurrReport.TOTALSCAUSEDBY","ReportAlveZa.TotalsCausedBy"),
            new FromTo("CurrReport.NEWPAGEPERRECORD","ReportAlveZa.NewPagePerRecord"),
            new FromTo("CurrReport.SHOWOUTPUT","ReportAlveZa.ShowOutput"),
            new FromTo("SHOWOUTPUT","ReportAlveZa.ShowOutput"),
            new FromTo("CurrReport.PAGENO","ReportAlveZa.PageNo"),
            new FromTo("CurrReport.NEWPAGE","ReportAlveZa.NewPageWithoutTransportTotals"),
            new FromTo("CurrReport.PRINTONLYIFDETAIL","ReportAlveZa.PrintOnlyIfDetail")
        };

        /// <summary>
        /// This list is used for AlveZa reports in place of the classic or rdlc lists.
        /// </summary>
        private static FromTo[] AlveZaReplaceArray = {
          new FromTo("ReportAlveZa.PrinterSettings.SetPaperSource", "ReportAlveZa.PrinterSettings.PaperSource")
        };


        /// <summary>
        /// One set of conversion rules for a version. Reports is null for a filter that applies to
        /// every report; otherwise it holds the object numbers given on a REPORT line.
        /// </summary>
        public class ReportFilter {
            public string Version;
            public int[] Reports;
            public List<FromTo> Replace = new List<FromTo>();
            public List<string> comments = new List<string>();
            public List<Delete> delete = new List<Delete>();
            public List<Attribute> attribute = new List<Attribute>();
            /// <summary>
            /// The key is the TABLE line's value, and Dictionary.Add makes a second TABLE line with
            /// the same name in one filter throw.
            /// </summary>
            public Dictionary<string, TableHint> TableHints = new Dictionary<string, TableHint>();
            public ReportFilter(string Version, int[] Reports = null) {
                this.Version = Version;
                this.Reports = Reports;
            }
            public class TableHint {
                public List<RowsHint> RowHints = new List<RowsHint>();              
                /// <summary>
                /// Holds one ROWS line: a range of row indexes, the data item and section type, and
                /// an optional ShowOutput expression. Later lines fill in the row heights and the
                /// every-page flag.
                /// </summary>
                public class RowsHint {
                    public int FromRowIndex, ToRowIndex;
                    public string DataItemId;
                    public string SectionType;
                    public string ShowOutput;
                    public string[] Heights;
                    public bool PrintOnEveryPage;
                    public RowsHint(string Parameters) {
                        // Fields are separated by commas, and everything after the fourth is
                        // joined back with commas so a ShowOutput expression may contain them.
                        // "2,4,Cust,Body,A,B" gives rows 2 to 4, three height slots and ShowOutput
                        // "A,B". Fewer than four fields throws.
                        var parms = Parameters.Split(',');
                        FromRowIndex = int.Parse(parms[0]);
                        ToRowIndex = int.Parse(parms[1]);
                        Heights = new string[ToRowIndex - FromRowIndex + 1];
                        DataItemId = parms[2].Trim();
                        SectionType = parms[3].Trim();
                        if (parms.Length > 4) {
                            ShowOutput = parms[4];
                            for (int i = 5; i < parms.Length; i++) {
                                ShowOutput += "," + parms[i];
                            }
                            // A blank expression counts as none; a non-blank one is kept with its
                            // spaces.
                            if (ShowOutput.Trim() == "") {
                                ShowOutput = null;
                            }
                        }
                        else {
                            ShowOutput = null;
                        }
                    }
                }
            }
        }
        public class Attribute {
            public string id;
            public string name;
            public string value;
            public Attribute(string id, string name, string value) {
                this.id = id;
                this.name = name;
                this.value = value;
            }
        }
        public class Delete {
            public string id;
            public string moveWeightToId;
            public Delete(string id, string moveWeightToId) {
                this.id = id;
                this.moveWeightToId = moveWeightToId;
            }
        }

        /// <summary>
        /// The defaults are created before parsing, in the order alveza, rdlc, classic, so Find
        /// returns them ahead of report-specific filters. Lines before any version keyword go to
        /// classic. Keywords are case-insensitive and unknown ones are ignored.
        /// </summary>
        public static List<ReportFilter> BuildReportFilter(string[] Lines) {
            // The current version starts as classic and changes only on a version keyword. REPORT
            // lines create filters for that version.
            string version = classic;
            ReportFilter.TableHint Table = null;
            List<ReportFilter> Filters = new List<ReportFilter>();
            ReportFilter Current = GetFilter(Filters, alveza);
            Current.Replace.AddRange(AlveZaReplaceArray);
            Current = GetFilter(Filters, rdlc);
            Current.Replace.AddRange(RdlcReplaceArray);
            Current = GetFilter(Filters, classic);                  // Classic defaults to having classic report filters.
            Current.Replace.AddRange(ClassicReplaceArray);
            // Replace state carries across lines. The mode set by REPLACE or REGEXREPLACE and any
            // pending FROM text last until a TO line uses them.
            string from = null;
            bool regex = false;
            ReportFilter.TableHint.RowsHint Rows = null;
            for (int line = 0; line < Lines.Length; line++) {
                try {
                    string parms;
                    switch (GetIdAndParameters(Lines[line], out parms)) {

                        case classic:
                            Current = GetFilter(Filters, classic);
                            version = classic;
                            break;
                        case rdlc:
                            Current = GetFilter(Filters, rdlc);
                            version = rdlc;
                            break;
                        case alveza:
                            Current = GetFilter(Filters, alveza);
                            version = alveza;
                            break;
                        case "report":
                            if (parms == null) {
                                // A bare REPORT sends the rules that follow to the version's
                                // default filter.
                                Current = GetFilter(Filters, version);
                            }
                            else {
                                string[] items = parms == null ? new string[] { } : parms.Split(new char[] { ',' });
                                int[] Ids = new int[items.Length];
                                for (int i = 0; i < items.Length; i++) {
                                    Ids[i] = int.Parse(items[i]);
                                }
                                // With ids, a new filter limited to those report numbers receives
                                // the rules that follow. "50000, 50001" gives 50000 and 50001,
                                // since int.Parse accepts surrounding spaces.
                                Current = new ReportFilter(version, Ids);
                            }
                            Filters.Add(Current);
                            break;
                        case "regexreplace":
                            from = null;
                            regex = true;
                            break;
                        case "replace":
                            from = null;
                            regex = false;
                            break;
                        case "from":
                            from = parms;
                            break;
                        case "to":
                            // A TO with no text, or with no FROM since the last REPLACE or TO, is
                            // an error. The FROM is cleared after the rule is added, so each pair
                            // needs its own FROM.
                            if (parms == null || from == null) {
                                throw new Exception("REPLACE must have a FROM and a TO value");
                            }
                            // The regex flag set by REGEXREPLACE applies to every following pair
                            // until a REPLACE line resets it.
                            Current.Replace.Add(new FromTo(from, parms, regex));
                            from = null;
                            break;
                        case "comment":
                            if (parms == null) {
                                throw new Exception("COMMENT must have a value");
                            }
                            Current.comments.Add(parms);
                            break;
                        case "table":
                            if (parms == null) {
                                throw new Exception("TABLE must have a value");
                            }
                            Table = new ReportFilter.TableHint();
                            Current.TableHints.Add(parms, Table);
                            break;
                        case "rows":
                            if (parms == null) {
                                throw new Exception("ROWS must have a value");
                            }
                            // ROWS attaches to the most recent TABLE, even one read under another
                            // filter. With no TABLE read yet, Table is null and this line fails.
                            Rows = new ReportFilter.TableHint.RowsHint(parms);
                            Table.RowHints.Add(Rows);
                            break;
                        case "index":
                            if (parms == null) {
                                throw new Exception("INDEX must have a value");
                            }
                            // Removes the last row hint and inserts the latest ROWS hint at the
                            // given position. Directly after a ROWS line, this moves that hint.
                            Table.RowHints.RemoveAt(Table.RowHints.Count - 1);
                            Table.RowHints.Insert(int.Parse(parms), Rows);
                            break;

                        case "printoneverypage":
                            // This marks the latest ROWS hint, so it must come after a ROWS line.
                            Rows.PrintOnEveryPage = true;
                            break;

                        case "rowheight":
                            // The value is "index,height". The index is zero-based within the row
                            // range, so rows 2 to 4 take 0 to 2. The height is passed to
                            // RDLC.ParseFloat and then kept as text, and a missing height throws.
                            var heightparms = parms == null ? new string[] { } : parms.Split(new char[] { ',' });
                            RDLC.ParseFloat(heightparms[1]);
                            Rows.Heights[int.Parse(heightparms[0])] = heightparms[1];
                            break;

                        case "delete":
                            if (parms == null) {
                                throw new Exception("DELETE must have a value");
                            }
                            // The text after DELETE is split on spaces into the item id and an
                            // optional sibling id that receives the item's weight.
                            var deleteParms = parms.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            Current.delete.Add(new Delete(deleteParms[0], deleteParms.Length > 1 ? deleteParms[1] : null));
                            break;
                        case "attribute":
                            var attributeParms = parms?.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            string[] nv;
                            // The second word must contain '=', and it is split there into the
                            // attribute name and value.
                            if (parms == null || attributeParms.Length < 2 || (nv = attributeParms[1].Split('=')).Length < 2) {
                                throw new Exception("ATTRIBUTE must have a control id and a name=value");
                            }
                            Current.attribute.Add(new Attribute(attributeParms[0], nv[0], nv[1]));
                            break;
                    }
                } catch (Exception e) {
                    // Every failure, including those thrown above, is rethrown with the zero-based
                    // index of the offending line and the original message. Unknown keywords and
                    // blank lines never fail.
                    throw new Exception($"Error in replacefile line {line} : {e.Message}");
                }
            }
            return Filters;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using AlveZa.ClientHelpers;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AlveZa
{
    /// <summary>
    /// The members of the newer converter that the designer's save paths call: a layout on its
    /// own for Business Central (RDLC, Word and Excel layouts carrying the AlveZa layout), AL
    /// report objects, and the cross reference of dataset names.
    /// </summary>
    public partial class NavReportConvert
    {
        /// <summary>
        /// Writes a C/AL report object as an AL report object to fileName, with its layout as an
        /// RDLC file beside it. The object's dataset and layout are carried over; its C/AL code is
        /// not (see the README). nextExtensionObjectId is the first id for objects the report
        /// needs besides itself; a report with only its own dataset needs none.
        /// </summary>
        public static void SaveToAl(TableUtils.FieldTable fieldTable, string fileName, Version targetDllVersion, TextObject textObject, Utils.NavCompatibility navCompatibility, LayoutSyntaxType layoutSyntaxType, int nextExtensionObjectId)
        {
            string base64 = textObject.GetReportDefinitionBase64();
            if (base64 == null)
                throw new Exception(string.Format("The report {0} has no AlveZa layout to convert to AL.", textObject.No));
            string layoutXml = EncodedReportDefinition.Decode(base64);

            textObject.RdlcPath = textObject.RdlcPath ?? Utils.CreateValidFilename(textObject.Name.Replace(" ", "")) + ".rdlc";
            textObject.WordLayout = null;
            textObject.TextDefinition = "report " + textObject.No + " " + AlReportDefinition.Quote(textObject.Name) + "\r\n{\r\n}\r\n";
            ReportDefinition.SaveAlveZaReport(textObject, Encoding.UTF8.GetBytes(layoutXml), fieldTable, navCompatibility, targetDllVersion);
            FileInfo layoutFile;
            textObject.Save(fileName, fileName, out layoutFile);
        }

        public partial class ReportDefinition
        {
            /// <summary>A report built from a layout alone: its data items, columns and labels come from the layout.</summary>
            protected ReportDefinition(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, string newReportDefinitionXml)
                : this(textObject, NavFieldTableRef, 0, null, newReportDefinitionXml, false, null)
            {
            }

            /// <summary>
            /// As the 5-argument form for C/AL objects. An AL object gets its dataset rewritten
            /// from the layout, and the layout (RDLC, or Word when it has one) beside it.
            /// </summary>
            public static void SaveAlveZaReport(TextObject textObject, byte[] definition, string fieldWebServiceUrl, Utils.NavCompatibility navCompatibility, LayoutSyntaxType layoutSyntaxType, Version targetDllVersion)
            {
                if (!textObject.IsAl)
                {
                    SaveAlveZaReport(textObject, definition, fieldWebServiceUrl, navCompatibility, targetDllVersion);
                    return;
                }
                TableUtils.FieldTable fieldTable;
                string error = TableUtils.SetAndTestFieldWebServiceUrls(fieldWebServiceUrl, out fieldTable);
                if (error != null)
                    throw new Exception(string.Format("An error occurred while testing the table definitions from '{0}'. The error was: {1}", fieldWebServiceUrl, error));
                SaveAlveZaReport(textObject, definition, fieldTable, navCompatibility, targetDllVersion);
            }

            internal static void SaveAlveZaReport(TextObject textObject, byte[] definition, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                textObject.TargetDllVersion = targetDllVersion;
                var report = new AlReportDefinition(Encoding.UTF8.GetString(definition), fieldTable, targetDllVersion, textObject.No, textObject.Name);
                var layout = report.GetLayout(navCompatibility, targetDllVersion);
                if (textObject.WordLayout != null)
                {
                    textObject.DocxPath = textObject.DocxPath ?? Utils.CreateValidFilename(textObject.Name.Replace(" ", "")) + ".docx";
                    textObject.WordLayout = AlReportDefinition.CreateWordLayout(layout.Layout, layout.Generated, layout.BuiltInFooter);
                }
                else
                {
                    textObject.RdlcPath = textObject.RdlcPath ?? Utils.CreateValidFilename(textObject.Name.Replace(" ", "")) + ".rdlc";
                    textObject.RdlcLayout = AlReportDefinition.CreateRdlcLayout(layout.Layout, layout.Generated);
                }
                textObject.TextDefinition = report.GenerateAl(textObject.TextDefinition, textObject.RdlcLayout != null ? textObject.RdlcPath : null, textObject.WordLayout != null ? textObject.DocxPath : null);
                textObject.ReportType = TextObject.ReportTypes.ALVEZA;
            }

            /// <summary>The source expression of each dataset field the layout's data item columns name.</summary>
            public static Dictionary<string, string> GetCrossReference(string layoutXml, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                var result = new Dictionary<string, string>();
                var doc = new XmlDocument();
                doc.LoadXml(layoutXml.Substring(layoutXml.IndexOf("<XtraReportsLayoutSerializer")));
                foreach (XmlElement column in doc.SelectNodes("//Columns/*[@DataSetFieldName and @SourceExpr]"))
                    result[column.GetAttribute("DataSetFieldName")] = column.GetAttribute("SourceExpr");
                return result;
            }

            /// <summary>
            /// The layout as the report service runs it, without a report object: Layout is the
            /// encoded layout (base64), Generated the report object text generated for it (its
            /// DATASET names the data items and columns), BuiltInFooter the text of the labels in
            /// the footers printed on every page, or null.
            /// </summary>
            public static GeneratedLayout SaveAlveZaLayout(string layoutXml, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                return new AlReportDefinition(layoutXml, fieldTable, targetDllVersion, 0, null).GetLayout(navCompatibility, targetDllVersion);
            }
        }

        /// <summary>A layout generated for Business Central.</summary>
        public class GeneratedLayout
        {
            public string Layout;
            public string Generated;
            public string BuiltInFooter;
        }

        /// <summary>
        /// A report read from its layout alone, written as an AL report object; and the layout
        /// files Business Central stores for a report (RDLC, Word, Excel), each carrying the
        /// encoded AlveZa layout.
        /// </summary>
        public partial class AlReportDefinition : ReportDefinition
        {
            /// <summary>The namespace of the custom XML part that holds the encoded layout in Word and Excel layouts.</summary>
            public const string LayoutNamespace = "urn:alveza/reports/layout";

            static readonly Regex DataSetLine = new Regex(@"^\s*\{\s*(?<id>\d+)\s*;(?<parent>\s*\d*)\s*;(?<kind>DataItem|Column)\s*;(?<name>[^;]*);", RegexOptions.Multiline);

            readonly string layoutXml;

            internal AlReportDefinition(string layoutXml, TableUtils.FieldTable fieldTable, Version targetDllVersion, int no, string name)
                : base(Skeleton(layoutXml, targetDllVersion, no, name), fieldTable ?? new TableUtils.FieldTable(), layoutXml)
            {
                this.layoutXml = layoutXml;
                // A data item the layout names only by its table gets that name in the text too.
                foreach (var item in DataItems.Where(d => d.Value("DataItemVarName") == null && !string.IsNullOrEmpty(d.DataItemVarName)))
                    item.ReplaceOrAddProperty("DataItemVarName", item.DataItemVarName);
            }

            /// <summary>An empty report object for the layout, numbered and named as the layout (or the caller) says.</summary>
            static TextObject Skeleton(string layoutXml, Version targetDllVersion, int no, string name)
            {
                var doc = new XmlDocument();
                doc.LoadXml(layoutXml.Substring(layoutXml.IndexOf("<XtraReportsLayoutSerializer")));
                if (name == null)
                {
                    int.TryParse(doc.DocumentElement.GetAttribute("ObjectNo"), out no);
                    name = doc.DocumentElement.GetAttribute("DisplayName");
                }
                string text = string.Join("\r\n", "OBJECT Report " + no + " " + (name.Length > 0 ? name : "Report"), "{",
                    "  OBJECT-PROPERTIES", "  {", "  }", "  PROPERTIES", "  {", "  }", "  DATASET", "  {", "  }",
                    "  REQUESTPAGE", "  {", "  }", "  LABELS", "  {", "  }", "  CODE", "  {", "    BEGIN", "    END.", "  }", "}", "");
                return new TextObject(text, 0, null) { ReportType = TextObject.ReportTypes.ALVEZA, TargetDllVersion = targetDllVersion ?? new Version(0, 0, 0, 0) };
            }

            internal GeneratedLayout GetLayout(Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                var footers = new XmlDocument();
                footers.LoadXml(layoutXml.Substring(layoutXml.IndexOf("<XtraReportsLayoutSerializer")));
                var labels = footers.SelectNodes("//*[(@ControlType='AlveZaFooterBand' or @ControlType='AlveZaTransFooterBand') and translate(@PrintOnEveryPage,'TRUE','true')='true']//*[@ControlType='AlveZaLabel' and @Caption]")
                    .Cast<XmlElement>().Select(e => e.GetAttribute("Caption")).ToList();
                return new GeneratedLayout
                {
                    Layout = GetEncodedReportDefiniton().Base64Value,
                    Generated = Generate(null, true, navCompatibility, targetDllVersion ?? new Version(0, 0, 0, 0)),
                    BuiltInFooter = labels.Count == 0 ? null : string.Join(" ", labels)
                };
            }

            internal static string Quote(string name)
            {
                return Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
            }

            /// <summary>
            /// The AL object with its dataset written from the layout's data items and columns and
            /// its layout property pointing at the layout file; the rest of the object stays.
            /// </summary>
            internal string GenerateAl(string alSource, string rdlcPath, string docxPath)
            {
                var dataset = new StringBuilder("    dataset\r\n    {\r\n");
                WriteAlDataItems(dataset, null, 2);
                dataset.Append("    }");

                string text = StringHelper.FixCrLf(alSource);
                var block = Regex.Match(text, @"^[ \t]*dataset\s*\{", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (block.Success)
                    text = text.Substring(0, block.Index) + dataset + text.Substring(EndOfBlock(text, block.Index + block.Length - 1));
                else
                    text = text.Substring(0, text.LastIndexOf('}')).TrimEnd() + "\r\n" + dataset + "\r\n}\r\n";

                text = Regex.Replace(text, @"^[ \t]*(RDLCLayout|WordLayout|DefaultLayout)\s*=[^;]*;\r\n", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                int open = text.IndexOf('{');
                string properties = (rdlcPath != null ? "    RDLCLayout = '" + rdlcPath + "';\r\n    DefaultLayout = RDLC;\r\n" : "")
                    + (docxPath != null ? "    WordLayout = '" + docxPath + "';\r\n    DefaultLayout = Word;\r\n" : "");
                return text.Substring(0, open + 1) + "\r\n" + properties + text.Substring(open + 1).TrimStart('\r', '\n');
            }

            /// <summary>The index just past the brace that closes the one at index open.</summary>
            static int EndOfBlock(string text, int open)
            {
                int depth = 0;
                for (int i = open; i < text.Length; i++)
                {
                    if (text[i] == '{')
                        depth++;
                    else if (text[i] == '}' && --depth == 0)
                        return i + 1;
                }
                throw new Exception("The dataset of the AL object has no end.");
            }

            void WriteAlDataItems(StringBuilder writer, string parentIndent, int level)
            {
                string indent = new string(' ', level * 4);
                foreach (var item in DataItems.Where(d => d.Value("DataItemIndent") == parentIndent || (parentIndent == null && d.Value("DataItemIndent") == "0")))
                {
                    string table = NavFieldTableRef.TableName(item.TableNo) ?? item.DataItemVarName;
                    writer.Append(indent + "dataitem(" + Quote(item.DataItemVarName) + "; " + Quote(table) + ")\r\n" + indent + "{\r\n");
                    foreach (var property in new[] { "DataItemLinkReference", "DataItemLink", "DataItemTableView", "CalcFields" })
                    {
                        string value = item.Value(property);
                        if (!string.IsNullOrEmpty(value))
                            writer.Append(indent + "    " + property + " = " + value + ";\r\n");
                    }
                    foreach (var column in item.Columns)
                        writer.Append(indent + "    column(" + Quote(column.DataSetFieldName) + "; " + (column.SourceExpr ?? "''") + ")\r\n" + indent + "    {\r\n" + indent + "    }\r\n");
                    WriteAlDataItems(writer, (int.Parse(item.Value("DataItemIndent") ?? "0") + 1).ToString(), level + 1);
                    writer.Append(indent + "}\r\n");
                }
            }

            /// <summary>Data items of the generated text, each with its id and its columns.</summary>
            static List<Tuple<string, string, List<string>>> ReadDataSet(string generated)
            {
                var items = new List<Tuple<string, string, List<string>>>();
                foreach (Match m in DataSetLine.Matches(generated ?? ""))
                {
                    string name = m.Groups["name"].Value.Trim();
                    if (m.Groups["kind"].Value == "DataItem")
                        items.Add(System.Tuple.Create(m.Groups["id"].Value, name, new List<string>()));
                    else if (items.Count > 0)
                        items[items.Count - 1].Item3.Add(name);
                }
                return items;
            }

            /// <summary>Number and name of the report the generated text is for.</summary>
            static string[] ReadHeader(string generated)
            {
                var m = Regex.Match(generated ?? "", @"^OBJECT Report (\d+) ([^\r\n]*)");
                return m.Success ? new[] { m.Groups[1].Value, m.Groups[2].Value } : new[] { "0", "Report" };
            }

            /// <summary>An RDLC layout: the dataset's fields as Business Central hands them over, and the encoded layout.</summary>
            public static string CreateRdlcLayout(string layout, string generated)
            {
                var doc = new XmlDocument();
                doc.LoadXml(RdlReport.CreateRdl(new EncodedReportDefinition(layout), Utils.NavCompatibility.BCCloud));
                string ns = doc.DocumentElement.NamespaceURI;
                Func<XmlNode, string, string, XmlElement> add = (parent, name, text) =>
                {
                    var e = (XmlElement)parent.AppendChild(doc.CreateElement(name, ns));
                    if (text != null)
                        e.InnerText = text;
                    return e;
                };
                var source = add(doc.DocumentElement, "DataSources", null);
                source = add(source, "DataSource", null);
                source.SetAttribute("Name", "DataSource");
                source = add(source, "ConnectionProperties", null);
                add(source, "DataProvider", "SQL");
                add(source, "ConnectString", "");
                var set = add(add(doc.DocumentElement, "DataSets", null), "DataSet", null);
                set.SetAttribute("Name", "DataSet_Result");
                var query = add(set, "Query", null);
                add(query, "DataSourceName", "DataSource");
                add(query, "CommandText", "");
                var fields = add(set, "Fields", null);
                foreach (var column in ReadDataSet(generated).SelectMany(i => i.Item3))
                {
                    var field = add(fields, "Field", null);
                    field.SetAttribute("Name", column);
                    add(field, "DataField", column);
                }
                return doc.OuterXml;
            }

            /// <summary>
            /// A Word layout: the dataset as Business Central maps it (a custom XML part), a
            /// paragraph per data item with its columns bound to that part, the footer text in the
            /// page footer, and the encoded layout in a custom XML part of its own.
            /// </summary>
            public static byte[] CreateWordLayout(string layout, string generated, string builtInFooter)
            {
                var header = ReadHeader(generated);
                string datasetNs = "urn:microsoft-dynamics-nav/reports/" + Utils.CreateValidId(header[1]) + "/" + header[0] + "/";
                var items = ReadDataSet(generated);
                using (var stream = new MemoryStream())
                {
                    using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                    {
                        var main = word.AddMainDocumentPart();
                        AddCustomXml(main.AddCustomXmlPart(CustomXmlPartType.CustomXml), "<NavWordReportXmlPart xmlns=\"" + datasetNs + "\">"
                            + string.Concat(items.Select(i => "<" + i.Item2 + ">" + string.Concat(i.Item3.Select(c => "<" + c + " />")) + "</" + i.Item2 + ">")) + "</NavWordReportXmlPart>");
                        AddCustomXml(main.AddCustomXmlPart(CustomXmlPartType.CustomXml), "<AlveZaLayout xmlns=\"" + LayoutNamespace + "\">" + layout + "</AlveZaLayout>");

                        var body = new W.Body();
                        foreach (var item in items)
                        {
                            body.Append(new W.Paragraph(new W.Run(new W.Text(item.Item2))));
                            var paragraph = new W.Paragraph();
                            foreach (var column in item.Item3)
                                paragraph.Append(new W.SdtRun(
                                    new W.SdtProperties(new W.SdtAlias { Val = column }, new W.DataBinding { PrefixMappings = "xmlns:ns0='" + datasetNs + "'", XPath = "/ns0:NavWordReportXmlPart[1]/ns0:" + item.Item2 + "[1]/ns0:" + column + "[1]" }),
                                    new W.SdtContentRun(new W.Run(new W.Text(column)))), new W.Run(new W.Text(" ") { Space = SpaceProcessingModeValues.Preserve }));
                            body.Append(paragraph);
                        }
                        if (builtInFooter != null)
                        {
                            var footer = main.AddNewPart<FooterPart>();
                            footer.Footer = new W.Footer(new W.Paragraph(new W.Run(new W.Text(builtInFooter))));
                            body.Append(new W.SectionProperties(new W.FooterReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) }));
                        }
                        main.Document = new W.Document(body);
                    }
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// An Excel layout: the workbook given (or a new one) with a "Data" sheet whose first
            /// row names the columns of data item dataItemId, and the encoded layout in a custom
            /// XML part.
            /// </summary>
            public static byte[] CreateExcelLayout(string layout, string generated, byte[] xlsx, int dataItemId)
            {
                var items = ReadDataSet(generated);
                var item = items.FirstOrDefault(i => i.Item1 == dataItemId.ToString()) ?? items.FirstOrDefault();
                using (var stream = new MemoryStream())
                {
                    if (xlsx != null)
                    {
                        stream.Write(xlsx, 0, xlsx.Length);
                        stream.Position = 0;
                    }
                    using (var excel = xlsx != null ? SpreadsheetDocument.Open(stream, true) : SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                    {
                        var book = excel.WorkbookPart ?? excel.AddWorkbookPart();
                        if (book.Workbook == null)
                            book.Workbook = new Workbook(new Sheets());
                        var sheets = book.Workbook.Sheets ?? book.Workbook.AppendChild(new Sheets());
                        var old = sheets.Elements<Sheet>().FirstOrDefault(s => s.Name == "Data");
                        if (old != null)
                        {
                            book.DeletePart(old.Id);
                            old.Remove();
                        }
                        var sheet = book.AddNewPart<WorksheetPart>();
                        var row = new Row { RowIndex = 1 };
                        foreach (var column in item?.Item3 ?? new List<string>())
                            row.Append(new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(column)) });
                        sheet.Worksheet = new Worksheet(new SheetData(row));
                        uint id = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).DefaultIfEmpty(0u).Max() + 1;
                        sheets.Append(new Sheet { Name = "Data", SheetId = id, Id = book.GetIdOfPart(sheet) });
                        foreach (var part in book.CustomXmlParts.Where(p => ReadCustomXml(p).Contains(LayoutNamespace)).ToList())
                            book.DeletePart(part);
                        AddCustomXml(book.AddCustomXmlPart(CustomXmlPartType.CustomXml), "<AlveZaLayout xmlns=\"" + LayoutNamespace + "\">" + layout + "</AlveZaLayout>");
                        book.Workbook.Save();
                    }
                    return stream.ToArray();
                }
            }

            /// <summary>The encoded layout a Word or Excel layout carries; null when it carries none.</summary>
            public static string ReadOfficeLayout(Stream officeDocument, bool isExcel)
            {
                using (var document = isExcel ? (OpenXmlPackage)SpreadsheetDocument.Open(officeDocument, false) : WordprocessingDocument.Open(officeDocument, false))
                {
                    var parts = isExcel ? ((SpreadsheetDocument)document).WorkbookPart.CustomXmlParts : ((WordprocessingDocument)document).MainDocumentPart.CustomXmlParts;
                    foreach (var part in parts)
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(ReadCustomXml(part));
                        if (doc.DocumentElement.NamespaceURI == LayoutNamespace)
                            return doc.DocumentElement.InnerText;
                    }
                }
                return null;
            }

            static void AddCustomXml(CustomXmlPart part, string xml)
            {
                using (var writer = new StreamWriter(part.GetStream(FileMode.Create), new UTF8Encoding(false)))
                    writer.Write(xml);
            }

            static string ReadCustomXml(CustomXmlPart part)
            {
                using (var reader = new StreamReader(part.GetStream()))
                    return reader.ReadToEnd();
            }
        }
    }
}

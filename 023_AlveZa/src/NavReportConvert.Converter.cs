using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Acornima;

namespace AlveZa
{
    /// <summary>
    /// The members of the newer converter that the converter program (012) calls.
    /// </summary>
    public partial class NavReportConvert
    {
        public partial class ReportDefinition
        {
            /// <summary>
            /// The lines of footer section triggers that assign a total of the section's data item
            /// (a CREATETOTALS variable), as "DataItemId SectionId: line". Business Central runs
            /// section code in the report service, after the totals are summed.
            /// </summary>
            public List<string> AssignsTotalVariableInFooter
            {
                get
                {
                    var result = new List<string>();
                    foreach (var item in DataItems)
                        foreach (var section in item.Sections)
                        {
                            if (!(section.Value("SectionType") ?? "").EndsWith("Footer"))
                                continue;
                            foreach (var trigger in new[] { "OnPreSection", "OnPostSection" })
                                foreach (var line in (section.Value(trigger) ?? "").Split('\n'))
                                {
                                    var m = Regex.Match(line, @"^\s*(?<var>""[^""]+""|\w+)(\.(?<field>""[^""]+""|\w+))?\s*[-+]?:?=");
                                    if (!m.Success)
                                        continue;
                                    string name = Utils.CreateValidVariableName(m.Groups["var"].Value.Trim('"'));
                                    if (m.Groups["field"].Success)
                                        name += "." + Utils.CreateValidVariableName(m.Groups["field"].Value.Trim('"'));
                                    if (item.Totals.Fields.Contains(name))
                                        result.Add(item.DataItemId + " " + section.SectionId + ": " + line.Trim());
                                }
                        }
                    return result;
                }
            }
        }

        public partial class AlReportDefinition
        {
            /// <summary>
            /// An AL report object as the converter reads it: its data items, columns and labels
            /// come from the AlveZa layout its RDLC layout file carries.
            /// </summary>
            internal static AlReportDefinition FromAlObject(TextObject textObject, TableUtils.FieldTable fieldTable)
            {
                string base64 = textObject.GetReportDefinitionBase64();
                if (base64 == null)
                    throw new Exception(string.Format("The report {0} has no AlveZa layout.", textObject.No));
                return new AlReportDefinition(EncodedReportDefinition.Decode(base64), fieldTable, textObject.TargetDllVersion, textObject.No, textObject.Name);
            }

            /// <summary>
            /// Writes the AL object again as the layout has it: its dataset, and its layout file.
            /// </summary>
            internal string GenerateAlObject(TextObject textObject, TableUtils.FieldTable fieldTable, Utils.NavCompatibility navCompatibility, Version targetDllVersion)
            {
                SaveAlveZaReport(textObject, Encoding.UTF8.GetBytes(layoutXml), fieldTable, navCompatibility, targetDllVersion);
                return textObject.TextDefinition;
            }

            /// <summary>
            /// The syntax errors of the layout's JavaScript (the attributes ending in "Script"), one
            /// "Element.Attribute: error" line each; null when there are none. The report service
            /// runs these scripts on Business Central.
            /// </summary>
            public string FormatScriptErrors()
            {
                var doc = new XmlDocument();
                doc.LoadXml(layoutXml.Substring(layoutXml.IndexOf("<XtraReportsLayoutSerializer")));
                var errors = new StringBuilder();
                foreach (XmlAttribute script in doc.SelectNodes("//@*[substring(name(), string-length(name()) - 5) = 'Script']"))
                {
                    try
                    {
                        new Parser(new ParserOptions { AllowReturnOutsideFunction = true }).ParseScript(script.Value);
                    }
                    catch (ParseErrorException e)
                    {
                        string owner = script.OwnerElement.GetAttribute("Name");
                        errors.AppendLine(string.Format("{0}.{1}: {2}", owner.Length > 0 ? owner : script.OwnerElement.Name, script.Name, e.Message));
                    }
                }
                return errors.Length == 0 ? null : errors.ToString();
            }
        }
    }

    public partial class TableUtils
    {
        /// <summary>
        /// As SetAndTestFieldWebServiceUrls(url, out fieldTable); errors lists the error (empty
        /// when there is none), and an extension's table gets its symbols (AppSymbolsReference).
        /// </summary>
        public static string SetAndTestFieldWebServiceUrls(string url, out FieldTable fieldTable, out List<string> errors)
        {
            return SetAndTestFieldWebServiceUrls(url, out fieldTable, out errors, false, null);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AlCompiler;

namespace AlveZa
{
    /// <summary>
    /// Extension apps: reading their AL objects, and building the app of a report.
    /// </summary>
    public static class AppFileManagement
    {
        private static readonly Regex ObjectHeader = new Regex(@"^\s*(?<kind>\w+)\s+(?<id>\d+)\s+(?<name>""(?:[^""]|"""")*""|\w+)", RegexOptions.Multiline);

        public class AlObjectSymbol
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>An app's zip and whether it carries the report's source.</summary>
        public class ZippedExtension
        {
            public byte[] Zip;
            public bool HasReportSource;
        }

        public static byte[] GetZip(byte[] app)
        {
            return GenerateApp.GetZip(app);
        }

        /// <summary>The AL sources of an app, by file name.</summary>
        private static Dictionary<string, string> GetSources(byte[] app)
        {
            using (var zip = new ZipArchive(new MemoryStream(GetZip(app))))
                return zip.Entries.Where(e => e.FullName.EndsWith(".al", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(e => e.FullName, e => { using (var r = new StreamReader(e.Open())) return r.ReadToEnd(); });
        }

        /// <summary>The tables and table extensions whose source the app carries.</summary>
        public static IEnumerable<AlObjectSymbol> GetTables(byte[] app)
        {
            return GetSources(app).Values.Select(s => ObjectHeader.Match(s))
                .Where(m => m.Success && (m.Groups["kind"].Value.Equals("table", StringComparison.OrdinalIgnoreCase) || m.Groups["kind"].Value.Equals("tableextension", StringComparison.OrdinalIgnoreCase)))
                .Select(m => new AlObjectSymbol { Id = int.Parse(m.Groups["id"].Value), Name = m.Groups["name"].Value.Trim('"'), Kind = m.Groups["kind"].Value })
                .ToList();
        }

        /// <summary>The AL source of one object of the app, or null.</summary>
        public static string GetAlObjectSource(byte[] app, string objectType, int id, string name)
        {
            return GetSources(app).Values.FirstOrDefault(s =>
            {
                var m = ObjectHeader.Match(s);
                return m.Success && m.Groups["kind"].Value.Equals(objectType, StringComparison.OrdinalIgnoreCase) && m.Groups["id"].Value == id.ToString() && m.Groups["name"].Value.Trim('"') == name;
            });
        }

        /// <summary>The first report number of the free range 50000..99999 that Business Central does not hold.</summary>
        public static int GetNextFreeReportNo(NavoDataClient oDataService)
        {
            var used = new HashSet<int>(oDataService.GetData<NavoDataTypes.AlObject>(x => x.Type == "Report").Select(x => x.Id));
            return Enumerable.Range(50000, 50000).First(no => !used.Contains(no));
        }

        public static byte[] CreateApp(AlCompiler.Report report, string source, string extendPagesJson, string extendTablesJson, string createTablesJson, string captionML, string usageCategory, byte[] wordLayout, string rdlcLayout, List<Extension> dependencies, NavoDataClient oDataService, string layoutType)
        {
            return BuildApp(report, report.Name, source, extendPagesJson, extendTablesJson, createTablesJson, captionML, usageCategory, wordLayout, rdlcLayout, dependencies, layoutType);
        }

        /// <summary>The report's app again, with the next revision of its version.</summary>
        public static byte[] UpdateApp(AlCompiler.Report report, string name, string source, string extendPagesJson, string extendTablesJson, string createTablesJson, string captionML, string usageCategory, byte[] wordLayout, string rdlcLayout, List<Extension> dependencies, NavoDataClient oDataService, string layoutType)
        {
            var v = report.Version;
            report.Version = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision) + 1);
            return BuildApp(report, name, source, extendPagesJson, extendTablesJson, createTablesJson, captionML, usageCategory, wordLayout, rdlcLayout, dependencies, layoutType);
        }

        /// <summary>
        /// app.json, the report's source (with its caption and usage category), the table and page
        /// extensions it needs and its layout under the path the source names, zipped into an app.
        /// </summary>
        private static byte[] BuildApp(AlCompiler.Report report, string name, string source, string extendPagesJson, string extendTablesJson, string createTablesJson, string captionML, string usageCategory, byte[] wordLayout, string rdlcLayout, List<Extension> dependencies, string layoutType)
        {
            var file = AlveZa.Utils.CreateValidFilename((name ?? report.AppName).Replace(" ", ""));
            var caption = Regex.Match(captionML ?? "", @"(^|;)ENU=(?<caption>[^;]*)").Groups["caption"].Value;
            var properties = (usageCategory != null && usageCategory != "None" && !Regex.IsMatch(source, @"^\s*UsageCategory\s*=", RegexOptions.Multiline | RegexOptions.IgnoreCase) ? "    UsageCategory = " + usageCategory.Replace(" ", "") + ";\r\n    ApplicationArea = All;\r\n" : "")
                + (caption.Length > 0 && !Regex.IsMatch(source, @"^\s*Caption\s*=", RegexOptions.Multiline | RegexOptions.IgnoreCase) ? "    Caption = '" + caption.Replace("'", "''") + "';\r\n" : "");
            int open = source.IndexOf('{');
            source = source.Substring(0, open + 1) + "\r\n" + properties + source.Substring(open + 1).TrimStart('\r', '\n');
            Func<string, string, string> layoutPath = (property, extension) =>
            {
                var m = Regex.Match(source, @"^\s*" + property + @"\s*=\s*'(?<path>[^']*)'", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                return m.Success ? m.Groups["path"].Value.TrimStart('.', '/') : "src/" + file + extension;
            };
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    var deps = string.Join(",", (dependencies ?? new List<Extension>()).Select(d => string.Format("{{\"id\":\"{0}\",\"name\":\"{1}\",\"publisher\":\"{2}\",\"version\":\"{3}\"}}", d.AppId, d.AppName, d.Publisher, d.Version)));
                    Write(zip, "app.json", string.Format("{{\"id\":\"{0}\",\"name\":\"{1}\",\"publisher\":\"{2}\",\"version\":\"{3}\",\"dependencies\":[{4}]}}", report.AppId, report.AppName, report.Publisher, report.Version, deps));
                    Write(zip, "src/" + file + ".Report.al", source);
                    if (extendPagesJson != null || extendTablesJson != null || createTablesJson != null)
                        Write(zip, "src/" + file + ".Extensions.al", GetExtensionSource(extendPagesJson, extendTablesJson, createTablesJson, name, layoutType));
                    if (wordLayout != null)
                        zip.CreateEntry(layoutPath("WordLayout", ".docx")).Open().Using(s => s.Write(wordLayout, 0, wordLayout.Length));
                    if (rdlcLayout != null)
                        Write(zip, layoutPath("RDLCLayout", ".rdlc"), rdlcLayout);
                }
                report.ZippedExtension = new ZippedExtension { Zip = stream.ToArray(), HasReportSource = true };
                return GenerateApp.ConvertZipToApp(stream.ToArray(), Guid.NewGuid(), report.Version, true);
            }
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            zip.CreateEntry(name).Open().Using(s => s.Write(bytes, 0, bytes.Length));
        }

        private static void Using(this Stream stream, Action<Stream> write)
        {
            using (stream)
                write(stream);
        }

        /// <summary>
        /// The tables, table extensions and page extensions the report's JSON describes, numbered
        /// from 70000000: new tables [{"Id","Name","Fields":[{"Id","Name","Type"}]}], fields added to
        /// tables [{"Table","Fields":[...]}] and to pages [{"Page","Fields":[{"Name","After"}]}].
        /// </summary>
        public static string GetExtensionSource(string extendPagesJson, string extendTablesJson, string createTablesJson, string name, string layoutType)
        {
            var source = new StringBuilder();
            int id = 70000000;
            Func<string, string> quote = n => "\"" + n.Replace("\"", "\"\"") + "\"";
            Func<string, string> objectName = n => quote(((name ?? "") + " " + n).Trim().Substring(0, Math.Min(30, ((name ?? "") + " " + n).Trim().Length)));
            Action<Newtonsoft.Json.Linq.JToken> fields = t =>
            {
                source.Append("    fields\r\n    {\r\n");
                foreach (var f in t["Fields"] ?? new Newtonsoft.Json.Linq.JArray())
                    source.AppendFormat("        field({0}; {1}; {2})\r\n        {{\r\n        }}\r\n", (int)f["Id"], quote((string)f["Name"]), (string)f["Type"]);
                source.Append("    }\r\n");
            };
            foreach (var table in Parse(createTablesJson))
            {
                source.AppendFormat("table {0} {1}\r\n{{\r\n", (int)table["Id"], quote((string)table["Name"]));
                fields(table);
                source.Append("}\r\n\r\n");
            }
            foreach (var table in Parse(extendTablesJson))
            {
                source.AppendFormat("tableextension {0} {1} extends {2}\r\n{{\r\n", id++, objectName((string)table["Table"]), quote((string)table["Table"]));
                fields(table);
                source.Append("}\r\n\r\n");
            }
            foreach (var page in Parse(extendPagesJson))
            {
                source.AppendFormat("pageextension {0} {1} extends {2}\r\n{{\r\n    layout\r\n    {{\r\n", id++, objectName((string)page["Page"]), quote((string)page["Page"]));
                foreach (var f in page["Fields"] ?? new Newtonsoft.Json.Linq.JArray())
                    source.AppendFormat("        addafter({0})\r\n        {{\r\n            field({1}; Rec.{1})\r\n            {{\r\n                ApplicationArea = All;\r\n            }}\r\n        }}\r\n", quote((string)f["After"]), quote((string)f["Name"]));
                source.Append("    }\r\n}\r\n\r\n");
            }
            return source.ToString();
        }

        private static Newtonsoft.Json.Linq.JArray Parse(string json)
        {
            return string.IsNullOrEmpty(json) ? new Newtonsoft.Json.Linq.JArray() : Newtonsoft.Json.Linq.JArray.Parse(json);
        }
    }
}

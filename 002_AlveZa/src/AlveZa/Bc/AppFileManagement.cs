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
            return BuildApp(report, report.Name, source, extendPagesJson, extendTablesJson, createTablesJson, wordLayout, rdlcLayout, dependencies, layoutType);
        }

        /// <summary>The report's app again, with the next revision of its version.</summary>
        public static byte[] UpdateApp(AlCompiler.Report report, string name, string source, string extendPagesJson, string extendTablesJson, string createTablesJson, string captionML, string usageCategory, byte[] wordLayout, string rdlcLayout, List<Extension> dependencies, NavoDataClient oDataService, string layoutType)
        {
            var v = report.Version;
            report.Version = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision) + 1);
            return BuildApp(report, name, source, extendPagesJson, extendTablesJson, createTablesJson, wordLayout, rdlcLayout, dependencies, layoutType);
        }

        /// <summary>app.json, the report's source and its layout, zipped into an app.</summary>
        private static byte[] BuildApp(AlCompiler.Report report, string name, string source, string extendPagesJson, string extendTablesJson, string createTablesJson, byte[] wordLayout, string rdlcLayout, List<Extension> dependencies, string layoutType)
        {
            var file = AlveZa.Utils.CreateValidFilename(name ?? report.AppName);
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
                        zip.CreateEntry("src/" + file + ".docx").Open().Using(s => s.Write(wordLayout, 0, wordLayout.Length));
                    if (rdlcLayout != null)
                        Write(zip, "src/" + file + ".rdlc", rdlcLayout);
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

        /// <summary>The table, table extension and page extension objects the report's JSON describes.</summary>
        public static string GetExtensionSource(string extendPagesJson, string extendTablesJson, string createTablesJson, string name, string layoutType)
        {
            throw new NotSupportedException("Table and page extensions of a report are not in this build.");
        }
    }
}

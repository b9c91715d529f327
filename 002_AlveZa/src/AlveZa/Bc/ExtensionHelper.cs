using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>Rework of generated code before it is written.</summary>
    public class ObjectPostProcessor
    {
        public static ObjectPostProcessor Instance { get; } = new ObjectPostProcessor();

        /// <summary>
        /// Makes the extension project the folder belongs to (the nearest app.json above it) take
        /// the object ids of AL code: an id outside its idRanges gets a range of its own.
        /// </summary>
        public string PostProcessCode(string code, DirectoryInfo folder, bool isAl)
        {
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "app.json")))
                folder = folder.Parent;
            if (!isAl || folder == null)
                return code;
            var file = Path.Combine(folder.FullName, "app.json");
            var app = JObject.Parse(File.ReadAllText(file));
            var ranges = app["idRanges"] as JArray ?? new JArray();
            foreach (Match m in Regex.Matches(code, @"^\s*(table|tableextension|pageextension)\s+(?<id>\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                int id = int.Parse(m.Groups["id"].Value);
                if (!ranges.Any(r => (int)r["from"] <= id && id <= (int)r["to"]))
                    ranges.Add(new JObject { ["from"] = id, ["to"] = id });
            }
            app["idRanges"] = ranges;
            File.WriteAllText(file, app.ToString());
            return code;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlveZa
{
    public static class ConnectionHelper
    {
        /// <summary>
        /// A connection written as KEY="value" pairs: NAME, VER, TYPE and, for TYPE="Extension",
        /// DIR, the folder holding the extension's app files (its symbols).
        /// </summary>
        public class ConnectionString
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public ConnectionString(string connectionString)
            {
                foreach (Match m in Regex.Matches(connectionString, @"(?<key>\w+)\s*=\s*""(?<value>[^""]*)"""))
                    Values[m.Groups["key"].Value] = m.Groups["value"].Value;
            }

            public string Name { get { return Value("NAME"); } }
            public string Ver { get { return Value("VER"); } }
            public string Type { get { return Value("TYPE"); } }
            public string Dir { get { return Value("DIR"); } }

            string Value(string key)
            {
                string value;
                return Values.TryGetValue(key, out value) ? value : null;
            }

            /// <summary>
            /// The table definitions' address as the converter reads it: for an extension the
            /// newest app file in DIR whose name holds NAME (any app file there when none does),
            /// else DIR itself.
            /// </summary>
            public string Url
            {
                get
                {
                    if (!string.Equals(Type, "Extension", StringComparison.OrdinalIgnoreCase) || Dir == null || !Directory.Exists(Dir))
                        return Dir;
                    var apps = Directory.GetFiles(Dir, "*.app").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                    var named = apps.Where(f => Name != null && Path.GetFileName(f).Replace('_', ' ').IndexOf(Name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    return (named.Count > 0 ? named : apps).LastOrDefault() ?? Dir;
                }
            }
        }
    }
}

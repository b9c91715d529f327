/*
 * Holds the text of an exported NAV object file, reading and writing it in the OEM code page of
 * the system default locale. The Layout getter extracts an embedded report layout from that text:
 * it finds the assignment to ReportAlveZa.Definition, joins its quoted string pieces and decodes
 * them from Base64 as UTF-16 text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;

namespace AlveZa
{
    public class NavObject
    {
        [DllImport("kernel32.dll")]
        internal static extern int GetSystemDefaultLCID();

        /// <summary>
        /// Looked up anew on each call; Load and Save both use it, so a round trip keeps the same
        /// byte mapping.
        /// </summary>
        public static Encoding ObjectFileEncoding
        {
            get
            {
                var res = System.Text.Encoding.GetEncoding(
                    CultureInfo.GetCultureInfo(GetSystemDefaultLCID()).TextInfo.OEMCodePage
                );
                return res;
            }
        }

        public string Text { get; set; }

        public void Load(FileInfo fileInfo)
        {
            this.Text = File.ReadAllText(fileInfo.FullName, NavObject.ObjectFileEncoding);
        }

        public void Save(FileInfo fileInfo)
        {
            // Only the folder is checked; a missing folder is reported as a lost connection rather
            // than as a directory error.
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                throw new Exception("The designer has lost the connection to NAV.");
            }
            File.WriteAllText(fileInfo.FullName, this.Text, NavObject.ObjectFileEncoding);
        }

        public string Layout
        {
            get
            {
                // Matches the assignment followed by quoted pieces joined with + up to the
                // semicolon, keeping each piece as a separate capture of the base64 group; for
                // example, := 'abc' + 'def'; yields the captures abc and def.
                var reg = new Regex(@"(?<var>\s*ReportAlveZa.Definition\s:=\s)(?:'(?<base64>[^']*)'\s*[+]?\s*)*;");
                Match match = reg.Match(this.Text);
                var t = "";
                // Only the first match is used; for the example above the joined text is abcdef.
                foreach (Capture c in match.Groups["base64"].Captures)
                {
                    t += c.Value;
                }

                // The joined text must be valid Base64, or Convert.FromBase64String throws
                // FormatException; the resulting bytes are read as UTF-16 little-endian.
                var decoded = Encoding.Unicode.GetString(System.Convert.FromBase64String(t));

                return decoded;
            }
            set
            {
            }
        }
    }
}

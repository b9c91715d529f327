/*
 * Holds the text of an exported NAV object file and reads the embedded report layout out of it.
 * Load and Save move Text to and from disk through TalraRen.Utils, and Save passes the OEM code
 * page of the system default locale. Layout finds the Base64 layout assignment in Text and decodes
 * it.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlveZa
{
    public class NavObject
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] internal static extern int GetSystemDefaultLCID();

        public static Encoding ObjectFileEncoding
        {
            get
            {
                return Encoding.GetEncoding(ObjectFileCodePage);
            }
        }

        public static int ObjectFileCodePage
        {
            get
            {
                CultureInfo culture;
                try
                {
                    // The system locale identifier from GetSystemDefaultLCID becomes a culture,
                    // and that culture's OEMCodePage is the code page used for object files.
                    culture = CultureInfo.GetCultureInfo(NavObject.GetSystemDefaultLCID());
                }
                catch (EntryPointNotFoundException)
                {
                    // No kernel32 (Mono on Linux): the installed culture stands for the system locale.
                    culture = CultureInfo.InstalledUICulture;
                }
                return culture.TextInfo.OEMCodePage;
            }
        }

        public string Text { get; set; }

        public void Load(FileInfo fileInfo)
        {
            Text = TalraRen.Utils.GetAll(fileInfo.FullName);
        }

        public void Save(FileInfo fileInfo)
        {
            // This is checked before writing, so a missing target folder gives this message
            // instead of a lower-level I/O error.
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                throw new Exception("The designer has lost the connection to NAV.");
            }
            using (BinaryWriter outFile = TalraRen.Utils.CreateBinaryWriter(fileInfo.FullName))
            {
                TalraRen.Utils.SaveAll(outFile, Text, ObjectFileCodePage);
            }
        }

        public string Layout
        {
            get
            {
                // The assignment can be split into several quoted pieces joined by +. Each piece
                // is a separate capture of the base64 group, kept in text order. Only the first
                // match in Text is used.
                Regex sectionregex = new Regex("(?<var>\\s*ReportAlveZa.Definition\\s:=\\s)(?:'(?<base64>[^']*)'\\s*[+]?\\s*)*;");
                Match sectionmatch = sectionregex.Match(Text);
                string base64string = "";
                foreach (Capture thisbase64 in sectionmatch.Groups["base64"].Captures)
                {
                    base64string += thisbase64.Value;
                }
                // Pieces 'AB' + 'CD' rejoin as ABCD before decoding. The decoded bytes are read as
                // UTF-16 little-endian text. A malformed concatenation makes FromBase64String
                // throw FormatException.
                return Encoding.Unicode.GetString(Convert.FromBase64String(base64string));
            }
            set 
            {
            }
        }
    }
}

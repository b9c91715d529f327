using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// The report object as the designer keeps it: C/AL text or AL source ("report 50000 ..."),
    /// with the layout files an AL report names.
    /// </summary>
    public partial class TextObject
    {
        public TextObject(string text, string fileName) : this(text, 0, fileName) { }

        public bool IsAl { get { return Regex.IsMatch(TextDefinition, @"^\s*report\s+\d+", RegexOptions.IgnoreCase); } }

        /// <summary>The Word layout's path, as the AL object names it.</summary>
        public string DocxPath;

        /// <summary>The RDLC layout's path, as the AL object names it.</summary>
        public string RdlcPath;

        public byte[] WordLayout;

        public string RdlcLayout;

        /// <summary>The extension the report was built into, once it was.</summary>
        public AlCompiler.Report ReportExtension;

        /// <summary>
        /// Writes the object to fileName (C/AL in the object files' code page, AL in UTF-8) and
        /// its layout beside layoutBase, under the path the object names; layoutFile is the
        /// layout written, or null.
        /// </summary>
        public void Save(string fileName, string layoutBase, out FileInfo layoutFile)
        {
            if (IsAl)
                File.WriteAllText(fileName, TextDefinition, new UTF8Encoding(false));
            else
                new NavObject { Text = TextDefinition }.Save(new FileInfo(fileName));
            layoutFile = null;
            var folder = Path.GetDirectoryName(layoutBase);
            if (WordLayout != null && DocxPath != null)
            {
                layoutFile = new FileInfo(Path.Combine(folder, DocxPath));
                File.WriteAllBytes(layoutFile.FullName, WordLayout);
            }
            else if (RdlcLayout != null && RdlcPath != null)
            {
                layoutFile = new FileInfo(Path.Combine(folder, RdlcPath));
                File.WriteAllText(layoutFile.FullName, RdlcLayout);
            }
        }

        /// <summary>
        /// Reads the layout files an AL object names (RDLCLayout, WordLayout) from beside
        /// fileName; the object is an AlveZa report when its RDLC layout carries a layout.
        /// </summary>
        public void LoadLayouts(string fileName)
        {
            var folder = Path.GetDirectoryName(fileName);
            Func<string, string> path = property =>
            {
                var m = Regex.Match(TextDefinition, @"^\s*" + property + @"\s*=\s*'(?<path>[^']*)'\s*;", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                return m.Success ? m.Groups["path"].Value : null;
            };
            RdlcPath = path("RDLCLayout");
            DocxPath = path("WordLayout");
            if (RdlcPath != null && File.Exists(Path.Combine(folder, RdlcPath)))
                RdlcLayout = File.ReadAllText(Path.Combine(folder, RdlcPath));
            if (DocxPath != null && File.Exists(Path.Combine(folder, DocxPath)))
                WordLayout = File.ReadAllBytes(Path.Combine(folder, DocxPath));
            if (GetReportDefinitionBase64() != null)
                ReportType = ReportTypes.ALVEZA;
        }
    }
}

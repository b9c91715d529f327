/*
 * Converts XtraReport layouts to and from UTF-8 XML. GetXmlBytes saves the layout into memory, and
 * GetXmlString and EncodeXtraReport build on it. DecodeXtraReport reverses that path, then scans
 * the XML for font names and records any that are not installed. CreateNewReport loads a template
 * or returns an empty report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using DevExpress.XtraReports.UI;

namespace AlveZa.ServerHelpers
{
    public class XtraReportHelper : ClientHelpers.XtraReportHelper
    {
        public static string GetXmlString(XtraReport report)
        {
            return UTF8Encoding.UTF8.GetString(GetXmlBytes(report));
        }

        public static byte[] GetXmlBytes(XtraReport report)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                report.SaveLayoutToXml(ms);
                // Saving leaves the stream at its end, so it is rewound before Read copies the
                // whole buffer.
                ms.Position = 0;
                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, (int)ms.Length);
                return bytes;
            }
        }

        public static EncodedReportDefinition EncodeXtraReport(XtraReport report)
        {
            return EncodedReportDefinition.Encode(GetXmlString(report));
        }

        public static XtraReport DecodeXtraReport(EncodedReportDefinition definition)
        {
            var xml = definition.XtraReportXml;
            XtraReport result;
            using (MemoryStream ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(xml)))
            {
                result = XtraReport.FromStream(ms, true);
            }

            // record fonts that are not installed
            ValidateFonts(result, xml);
            return result;
        }

        public static XtraReport CreateNewReport(string template)
        {
            // A null or empty template yields a blank report without any parsing.
            if (string.IsNullOrEmpty(template))
            {
                return new XtraReport();
            }

            using (MemoryStream ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(template)))
            {
                return XtraReport.FromStream(ms, true);
            }
        }

        private static void ValidateFonts(XtraReport report, string layoutXml)
        {
            Dictionary<string, string> fonts = new Dictionary<string, string>();
            // Captures the family name, the text before the first comma, from each element's Font
            // attribute; for example, Font="Arial, 9pt" yields Arial.
            Regex regex = new Regex(@"<[^>]* Font=""(?<font>[^,""]*)[^""]*""[^>]*>");
            foreach (Match match in regex.Matches(layoutXml))
            {
                var fontName = match.Groups["font"].Value;
                // Lowercase keys deduplicate names without regard to case, and the first spelling
                // seen is the one that gets tested and reported.
                if (!fonts.ContainsKey(fontName.ToLower()))
                {
                    fonts.Add(fontName.ToLower(), fontName);
                }
            }

            var missingFonts = new List<string>();

            foreach (var key in fonts.Keys)
            {
                var font = fonts[key];

                if (!FontExists(font))
                {
                    missingFonts.Add(font);
                }
            }

            // When every font resolves, MissingFonts is left as it was rather than set to an empty
            // array.
            if (missingFonts.Count == 0)
            {
                return;
            }

            report.MissingFonts = missingFonts.ToArray();
        }

        static bool FontExists(string fontName)
        {
            // GDI+ substitutes a fallback family for an unknown name, so a font counts as present
            // only if the created font's name matches the request, ignoring case.
            using (var testFont = new Font(fontName, 10, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                return testFont.Name.ToLowerInvariant() == fontName.ToLowerInvariant();
            }
        }
    }
}

using System.IO;
using System.Xml;

namespace AlveZa.ClientHelpers
{
    /// <summary>
    /// The RDL report the ERP stores for a report (its RDLDATA). An AlveZa report carries its
    /// encoded layout in the custom property AlveZaDefinition.
    /// </summary>
    public class RdlReport
    {
        const string DefinitionProperty = "AlveZaDefinition";

        public string Rdl { get; set; }

        /// <summary>
        /// The layout the RDL carries; null when it is no AlveZa report. Setting it stores the
        /// layout in the RDL, which is made when there is none.
        /// </summary>
        public EncodedReportDefinition Definition
        {
            get
            {
                var value = FindDefinition(LoadRdl());
                return value == null ? null : new EncodedReportDefinition(value.InnerText);
            }
            set
            {
                var doc = LoadRdl();
                if (doc == null)
                {
                    Rdl = CreateRdl(value, Utils.NavCompatibility.NAV2017);
                    return;
                }
                var node = FindDefinition(doc);
                if (node == null)
                {
                    string ns = doc.DocumentElement.NamespaceURI;
                    var properties = doc.DocumentElement["CustomProperties"] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("CustomProperties", ns));
                    var property = properties.AppendChild(doc.CreateElement("CustomProperty", ns));
                    property.AppendChild(doc.CreateElement("Name", ns)).InnerText = DefinitionProperty;
                    node = property.AppendChild(doc.CreateElement("Value", ns));
                }
                node.InnerText = value.Base64Value;
                Rdl = doc.OuterXml;
            }
        }

        XmlDocument LoadRdl()
        {
            if (string.IsNullOrEmpty(Rdl))
                return null;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Rdl);
            return doc;
        }

        static XmlNode FindDefinition(XmlDocument doc)
        {
            if (doc != null)
                foreach (XmlNode property in doc.GetElementsByTagName("CustomProperty"))
                    if (property["Name"]?.InnerText == DefinitionProperty && property["Value"] != null)
                        return property["Value"];
            return null;
        }

        public bool IsAlveZaReport
        {
            get { return Definition != null; }
        }

        /// <summary>
        /// An empty RDL report holding the layout: RDL 2008 for NAV 2013, RDL 2010 for later
        /// versions.
        /// </summary>
        public static string CreateRdl(EncodedReportDefinition definition, Utils.NavCompatibility compatibility)
        {
            string page = "<Body><Height>0.5in</Height></Body><Width>6.5in</Width><Page />";
            string ns = compatibility == Utils.NavCompatibility.NAV2013 ? "2008/01" : "2010/01";
            if (compatibility != Utils.NavCompatibility.NAV2013)
                page = "<ReportSections><ReportSection>" + page + "</ReportSection></ReportSections>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"
                + "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/" + ns + "/reportdefinition\">"
                + page
                + "<CustomProperties><CustomProperty><Name>" + DefinitionProperty + "</Name><Value>" + definition.Base64Value + "</Value></CustomProperty></CustomProperties>"
                + "</Report>";
        }

        public void Load(FileInfo file)
        {
            Rdl = File.ReadAllText(file.FullName);
        }

        public void Save(FileInfo file)
        {
            File.WriteAllText(file.FullName, Rdl);
        }
    }
}

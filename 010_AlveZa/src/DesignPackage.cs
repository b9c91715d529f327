/*
 * Holds the settings for one report design session and round-trips them through a small XML file.
 * GetXml fills a fixed element template from the properties and stamps a UTC creation time. SetXml
 * reads the same elements back by name. Load and Save wrap those two methods around a file path.
 * FinSql, RtcClient and RtcClientVersion derive executable locations and version details from
 * ClientPath alone, and return null while ClientPath is null or empty.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Diagnostics;
using System.IO;

namespace AlveZa
{
    public class DesignPackage
    {
        public Int32 ObjectNumber { get; set; }
        public string ObjectId { get; set; }
        public string ServerName { get; set; }
        public string Database { get; set; }
        public string Layout { get; set; }
        public string ClientPath { get; set; }
        public string OData { get; set; }
        public bool IsCustomLayout { get; set; }
        public bool AllowCustomLayout { get; set; }
        public DesignPackage() {}
        public FileInfo FinSql
        {
            get
            {
                if (string.IsNullOrEmpty(ClientPath))
                {
                    return null;
                }
                return new FileInfo(Path.Combine(ClientPath, "finsql.exe"));
            }
        }
        public FileInfo RtcClient
        {
            get
            {
                if (string.IsNullOrEmpty(ClientPath))
                {
                    return null;
                }
                return new FileInfo(Path.Combine(ClientPath, "Microsoft.Dynamics.Nav.Client.exe"));
            }
        }
        /// <summary>
        /// The version details come from the client executable's file.
        /// FileVersionInfo.GetVersionInfo throws FileNotFoundException when that file does not
        /// exist, so a ClientPath that is set but wrong fails here instead of returning null.
        /// </summary>
        public FileVersionInfo RtcClientVersion
        {
            get
            {
                FileInfo fileInfo = RtcClient;
                if (fileInfo == null)
                {
                    return null;
                }
                return FileVersionInfo.GetVersionInfo(fileInfo.FullName);
            }
        }

        public static string DefaultExtension
        {
            get
            {
                return "xml";
            }
        }

        public XmlDocument GetXml()
        {
            XmlDocument doc = new XmlDocument();
            // Every element exists in the template before the assignments below run, so each
            // SelectSingleNode finds its node. Adding a property means adding a template element
            // here and a matching line in SetXml.
            doc.LoadXml("<DesignerPackage>"
                        + "<Info>"
                        +   "<Created />"
                        + "</Info>"
                        + "<ObjectNumber />"
                        + "<ObjectId />"
                        + "<OData />"
                        + "<IsCustomLayout />"
                        + "<AllowCustomLayout />"
                        + "<ClientPath />"
                        + "<ServerName />"
                        + "<Database />"
                        + "<Layout />"
                        + "</DesignerPackage>");
            // The "u" format writes the UTC time in universal sortable form ending in Z. SetXml
            // never reads Created back, so it only records when the document was built.
            doc.SelectSingleNode("//Created").InnerText = DateTime.UtcNow.ToString("u");
            doc.SelectSingleNode("//ObjectNumber").InnerText = ObjectNumber.ToString(CultureInfo.InvariantCulture);
            doc.SelectSingleNode("//ObjectId").InnerText = ObjectId;
            doc.SelectSingleNode("//Layout").InnerText = Layout;
            doc.SelectSingleNode("//ClientPath").InnerText = ClientPath;
            doc.SelectSingleNode("//ServerName").InnerText = ServerName;
            doc.SelectSingleNode("//Database").InnerText = Database;
            doc.SelectSingleNode("//OData").InnerText = OData;
            // Booleans are stored as "1" or "0". SetXml treats "1" as true and anything else,
            // including an empty element, as false.
            doc.SelectSingleNode("//IsCustomLayout").InnerText = IsCustomLayout ? "1" : "0";
            doc.SelectSingleNode("//AllowCustomLayout").InnerText = AllowCustomLayout ? "1" : "0";
            return doc;
        }

        public void SetXml(XmlDocument doc)
        {
            // Each lookup searches the whole document by element name. A missing element makes
            // SelectSingleNode return null, and the InnerText access then throws. An empty or
            // non-numeric ObjectNumber makes Int32.Parse throw. Properties are assigned in order,
            // so a failure partway leaves the earlier ones already overwritten. The invariant
            // culture keeps parsing the same on every locale.
            ObjectNumber = Int32.Parse(doc.SelectSingleNode("//ObjectNumber").InnerText, CultureInfo.InvariantCulture);
            ObjectId = doc.SelectSingleNode("//ObjectId").InnerText;
            Layout = doc.SelectSingleNode("//Layout").InnerText;
            ClientPath = doc.SelectSingleNode("//ClientPath").InnerText;
            ServerName = doc.SelectSingleNode("//ServerName").InnerText;
            Database = doc.SelectSingleNode("//Database").InnerText;
            OData = doc.SelectSingleNode("//OData").InnerText;
            IsCustomLayout = doc.SelectSingleNode("//IsCustomLayout").InnerText == "1" ? true : false;
            AllowCustomLayout = doc.SelectSingleNode("//AllowCustomLayout").InnerText == "1";
        }

        public void Load(FileInfo fileInfo)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileInfo.FullName);
            SetXml(doc);
        }

        public void Save(FileInfo fileInfo)
        {
            // A fresh document is built on each save, so Created reflects the save time rather
            // than the time the package was first filled.
            GetXml().Save(fileInfo.FullName);
        }
    }
}

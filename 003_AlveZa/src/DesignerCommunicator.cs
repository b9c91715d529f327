/*
 * Exchanges XML package files between the designer side and a client through a shared base class.
 * LoadPackage reads the designer package. Preview and SaveCustomLayout copy an encoded layout and
 * an object number into the client package, write it with SavePackage, and then raise a flag.
 * Every write path first checks ClientWaitingSemaphore and throws ClientDisconnectedException when
 * it is false; CloseReport clears that flag and StillDesigningSemaphore. DesignPackage holds the
 * settings carried by the designer package, maps them to and from a fixed XML layout, and derives
 * paths to two executables under ClientPath.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace AlveZa
{
    public class DesignerCommunicator: CommunicatorBase
    {
        public override void LoadPackage()
        {
            // Fills DesignPackage from the file that PackageFileInfo returns for the designer
            // package type.
            DesignPackage.Load(PackageFileInfo(PackageType.Designer));
        }

        public override void SavePackage()
        {
            // Writing is refused once the client no longer waits, so any save after CloseReport
            // has cleared the flag throws.
            if (!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }
            this.ClientPackage.Save(PackageFileInfo(PackageType.Client));
        }

        public void Preview(EncodedReportDefinition definition, string requestMode, int objectNumber)
        {
            // Checked here as well as in SavePackage, so the package fields are left unchanged
            // when the client is gone.
            if (!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }

            this.ClientPackage.Layout = definition.Base64Value;
            this.ClientPackage.RequestMode = requestMode;
            this.ClientPackage.ObjectNumber = objectNumber;
            // Records the id of this process alongside the request in the package.
            this.ClientPackage.ForegroundProcessId = Process.GetCurrentProcess().Id;
            // The package is written before PreviewLayoutSemaphore is raised, so the flag never
            // turns true ahead of the file it refers to; if SavePackage throws, the flag stays
            // unset.
            this.SavePackage();
            this.PreviewLayoutSemaphore = true;
        }

        public void CloseReport()
        {
            System.Windows.Forms.MessageBox.Show("CloseReport called");
            // Clearing ClientWaitingSemaphore makes later Preview, SaveCustomLayout and
            // SavePackage calls throw ClientDisconnectedException.
            this.ClientWaitingSemaphore = false;
            this.StillDesigningSemaphore = false;
        }

        public void SaveCustomLayout(EncodedReportDefinition definition, int objectNumber)
        {
            if (!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }

            // Unlike Preview, this sets no RequestMode or ForegroundProcessId, so those keep
            // whatever values ClientPackage already holds.
            this.ClientPackage.Layout = definition.Base64Value;
            this.ClientPackage.ObjectNumber = objectNumber;
            this.SavePackage();
            // Raised only after SavePackage has returned, so the saved file is in place before the
            // flag is set.
            this.SaveCustomLayoutSemaphore = true;
        }
    }

    public class DesignPackage
    {
        public int ObjectNumber { get; set; }
        public string ObjectId { get; set; }
        public string ServerName { get; set; }
        public string Database { get; set; }
        public string Layout { get; set; }
        public string ClientPath { get; set; }
        public string OData { get; set; }
        public bool IsCustomLayout { get; set; }
        public bool AllowCustomLayout { get; set; }

        /// <summary>
        /// Null when ClientPath is null or empty; otherwise a FileInfo for finsql.exe in that
        /// folder, whether or not the file exists.
        /// </summary>
        public FileInfo FinSql
        {
            get
            {
                if (String.IsNullOrEmpty(this.ClientPath))
                {
                    return null;
                }
                return new FileInfo(Path.Combine(this.ClientPath, "finsql.exe"));
            }
        }

        /// <summary>
        /// Same rule as FinSql: null for an empty ClientPath, otherwise a FileInfo that may point
        /// at a missing file.
        /// </summary>
        public FileInfo RtcClient
        {
            get
            {
                if (string.IsNullOrEmpty(this.ClientPath))
                {
                    return null;
                }
                return new FileInfo(Path.Combine(this.ClientPath, "Microsoft.Dynamics.Nav.Client.exe"));
            }
        }

        public FileVersionInfo RtcClientVersion
        {
            get
            {
                // Goes through RtcClient, so an empty ClientPath gives null; a non-empty path
                // whose executable is missing makes GetVersionInfo throw FileNotFoundException.
                FileInfo rtcClient = this.RtcClient;
                if (rtcClient == null)
                {
                    return null;
                }
                return FileVersionInfo.GetVersionInfo(rtcClient.FullName);
            }
        }

        /// <summary>
        /// Returned without a leading dot.
        /// </summary>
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
            // Starts from a fixed skeleton so each SelectSingleNode below finds exactly one
            // element; adding a property means adding its element here and a matching read in
            // SetXml.
            doc.LoadXml("<DesignerPackage><Info><Created/></Info><ObjectNumber/><ObjectId/><OData/><IsCustomLayout/><AllowCustomLayout/><ClientPath/><ServerName/><Database/><Layout/></DesignerPackage>");
            // Stamps the write time in UTC using the universal sortable "u" format; SetXml never
            // reads this value back.
            doc.SelectSingleNode("//Created").InnerText = DateTime.UtcNow.ToString("u");
            // Invariant culture keeps the digits free of culture-specific grouping, so Int32.Parse
            // in SetXml reads them back on any machine.
            doc.SelectSingleNode("//ObjectNumber").InnerText = this.ObjectNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            doc.SelectSingleNode("//ObjectId").InnerText = this.ObjectId;
            doc.SelectSingleNode("//Layout").InnerText = this.Layout;
            doc.SelectSingleNode("//ClientPath").InnerText = this.ClientPath;
            doc.SelectSingleNode("//ServerName").InnerText = this.ServerName;
            doc.SelectSingleNode("//Database").InnerText = this.Database;
            doc.SelectSingleNode("//OData").InnerText = this.OData;
            // Booleans are stored as "1" or "0".
            doc.SelectSingleNode("//IsCustomLayout").InnerText = this.IsCustomLayout ? "1" : "0";
            doc.SelectSingleNode("//AllowCustomLayout").InnerText = this.AllowCustomLayout ? "1" : "0";
            return doc;
        }

        public void SetXml(XmlDocument doc)
        {
            // Fields are assigned in order, so a missing element partway through throws
            // NullReferenceException after the earlier properties have already changed; a
            // non-integer ObjectNumber makes Int32.Parse throw before anything is set.
            this.ObjectNumber = Int32.Parse(doc.SelectSingleNode("//ObjectNumber").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            this.ObjectId = doc.SelectSingleNode("//ObjectId").InnerText;
            this.Layout = doc.SelectSingleNode("//Layout").InnerText;
            this.ClientPath = doc.SelectSingleNode("//ClientPath").InnerText;
            this.ServerName = doc.SelectSingleNode("//ServerName").InnerText;
            this.Database = doc.SelectSingleNode("//Database").InnerText;
            this.OData = doc.SelectSingleNode("//OData").InnerText;
            // Only the exact text "1" reads as true; "0", "true" and empty text all give false.
            this.IsCustomLayout = doc.SelectSingleNode("//IsCustomLayout").InnerText == "1";
            this.AllowCustomLayout = doc.SelectSingleNode("//AllowCustomLayout").InnerText == "1";
        }

        public void Load(FileInfo fileInfo)
        {
            XmlDocument doc = new XmlDocument();
            // XmlDocument.Load throws on a missing file or malformed XML before SetXml touches any
            // property.
            doc.Load(fileInfo.FullName);
            this.SetXml(doc);
        }

        public void Save(FileInfo fileInfo)
        {
            this.GetXml().Save(fileInfo.FullName);
        }
    }
}

using System.Globalization;
using System.IO;
using System.Xml;

namespace AlveZa
{
    /// <summary>
    /// What the designer hands the client: a layout to preview or save, for a report object.
    /// </summary>
    public class ClientPackage
    {
        public string Layout { get; set; }
        public string RequestMode { get; set; }
        public int ObjectNumber { get; set; }
        public int ForegroundProcessId { get; set; }

        public XmlDocument GetXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ClientPackage><ObjectNumber /><RequestMode /><ForegroundProcessId /><Layout /></ClientPackage>");
            doc.SelectSingleNode("//ObjectNumber").InnerText = ObjectNumber.ToString(CultureInfo.InvariantCulture);
            doc.SelectSingleNode("//RequestMode").InnerText = RequestMode;
            doc.SelectSingleNode("//ForegroundProcessId").InnerText = ForegroundProcessId.ToString(CultureInfo.InvariantCulture);
            doc.SelectSingleNode("//Layout").InnerText = Layout;
            return doc;
        }

        public void SetXml(XmlDocument doc)
        {
            ObjectNumber = int.Parse(doc.SelectSingleNode("//ObjectNumber").InnerText, CultureInfo.InvariantCulture);
            RequestMode = doc.SelectSingleNode("//RequestMode").InnerText;
            ForegroundProcessId = int.Parse(doc.SelectSingleNode("//ForegroundProcessId").InnerText, CultureInfo.InvariantCulture);
            Layout = doc.SelectSingleNode("//Layout").InnerText;
        }

        public void Load(FileInfo fileInfo)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileInfo.FullName);
            SetXml(doc);
        }

        public void Save(FileInfo fileInfo)
        {
            GetXml().Save(fileInfo.FullName);
        }
    }
}

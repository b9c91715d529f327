using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace AlveZa
{
    /// <summary>
    /// A report layout (XtraReports layout XML) in the form reports store it: base64 of the
    /// Int32 length of the UTF-8 layout followed by the Deflate of those bytes.
    /// </summary>
    public class EncodedReportDefinition
    {
        public EncodedReportDefinition(string base64Value)
        {
            Base64Value = base64Value;
        }

        public string Base64Value { get; private set; }

        /// <summary>
        /// The layout XML.
        /// </summary>
        public string XtraReportXml
        {
            get { return Decode(Base64Value); }
        }

        public static EncodedReportDefinition Encode(string xml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            using (var output = new MemoryStream())
            {
                output.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    deflate.Write(bytes, 0, bytes.Length);
                return new EncodedReportDefinition(Convert.ToBase64String(output.ToArray()));
            }
        }

        public static string Decode(string base64Value)
        {
            byte[] bytes = Convert.FromBase64String(base64Value);
            byte[] xml = new byte[BitConverter.ToInt32(bytes, 0)];
            using (var deflate = new DeflateStream(new MemoryStream(bytes, 4, bytes.Length - 4), CompressionMode.Decompress))
            {
                int read, offset = 0;
                while (offset < xml.Length && (read = deflate.Read(xml, offset, xml.Length - offset)) > 0)
                    offset += read;
            }
            return Encoding.UTF8.GetString(xml);
        }

        public static XmlDocument DecodeReportDefinitionToXMLDocument(string base64Value)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Decode(base64Value));
            return doc;
        }

        public static string XmlDocumentToString(XmlDocument doc)
        {
            return doc.OuterXml;
        }
    }
}

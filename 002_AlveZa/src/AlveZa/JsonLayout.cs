using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveZa
{
    /// <summary>
    /// The layout XML as JSON: an element becomes an object, its attributes "@"-prefixed members and
    /// its child elements members by name (Bands, Controls, Rows, Cells, ItemN). Control types lose
    /// the AlveZa prefix and the Band suffix ("AlveZaDataItemBand" gives "DataItem"); a control's
    /// DataSetFieldName is given as its SourceExpression, through the cross reference when it
    /// names one (the DataSetFieldName then stays too, so that JsonToXml gives the layout back).
    /// </summary>
    public static class JsonLayout
    {
        public static string XmlToJson(XmlDocument layout, Dictionary<string, string> crossReference)
        {
            var root = layout.DocumentElement;
            return ToJson(root, crossReference).ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>As XmlToJson; a layout it cannot read gives an object holding the error.</summary>
        public static string XmlToJsonSafe(XmlDocument layout, Dictionary<string, string> crossReference)
        {
            try
            {
                return XmlToJson(layout, crossReference);
            }
            catch (Exception ex)
            {
                return new JObject(new JProperty("error", ex.Message)).ToString(Newtonsoft.Json.Formatting.Indented);
            }
        }

        private static JObject ToJson(XmlElement element, Dictionary<string, string> crossReference)
        {
            var json = new JObject();
            foreach (XmlAttribute attribute in element.Attributes)
            {
                var value = attribute.Value;
                if (attribute.Name == "ControlType")
                    json["@ControlType"] = ShortControlType(value);
                else if (attribute.Name == "DataSetFieldName" && crossReference.TryGetValue(value, out var expression))
                {
                    json["@DataSetFieldName"] = value;
                    json["@SourceExpression"] = expression;
                }
                else if (attribute.Name == "DataSetFieldName")
                    json["@SourceExpression"] = value;
                else
                    json["@" + attribute.Name] = value;
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                    json[child.Name] = ToJson((XmlElement)child, crossReference);
            }
            return json;
        }

        private static string ShortControlType(string controlType)
        {
            if (!controlType.StartsWith("AlveZa", StringComparison.Ordinal))
                return controlType;
            controlType = controlType.Substring("AlveZa".Length);
            return controlType.EndsWith("Band", StringComparison.Ordinal) && controlType.Length > 4 ? controlType.Substring(0, controlType.Length - 4) : controlType;
        }

        /// <summary>The layout XML of a JSON layout (as XmlToJson writes it).</summary>
        public static string JsonToXml(string json)
        {
            var doc = new XmlDocument();
            doc.AppendChild(ToXml(doc, "XtraReportsLayoutSerializer", JObject.Parse(json)));
            return doc.OuterXml;
        }

        private static XmlElement ToXml(XmlDocument doc, string name, JObject json)
        {
            var element = doc.CreateElement(name);
            foreach (var property in json.Properties())
            {
                if (property.Value is JObject)
                    element.AppendChild(ToXml(doc, property.Name, (JObject)property.Value));
                else if (property.Name == "@ControlType")
                    element.SetAttribute("ControlType", LongControlType((string)property.Value));
                else if (property.Name == "@SourceExpression")
                {
                    if (json["@DataSetFieldName"] == null)
                        element.SetAttribute("DataSetFieldName", (string)property.Value);
                }
                else if (property.Name.StartsWith("@"))
                    element.SetAttribute(property.Name.Substring(1), (string)property.Value);
            }
            return element;
        }

        private static string LongControlType(string controlType)
        {
            var assembly = typeof(DevExpress.XtraReports.UI.XtraReport).Assembly;
            foreach (var name in new[] { "AlveZa" + controlType + "Band", "AlveZa" + controlType })
                if (assembly.GetType("DevExpress.XtraReports.UI." + name) != null)
                    return name;
            return controlType;
        }
    }
}

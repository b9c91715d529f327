// Stand-in for the report designer library's report class: page setup, style sheet and the layout XML
// (SaveLayoutToXml / FromStream) in the form AlveZa's XmlReportDefintion reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DevExpress.XtraReports.UI
{
    /// <summary>Reads and writes margins as "left, right, top, bottom".</summary>
    public class MarginsConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var m = ((string)value).Split(',', ';').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Margins(m[0], m[1], m[2], m[3]);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var m = (Margins)value;
            return destinationType == typeof(string) ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", m.Left, m.Right, m.Top, m.Bottom) : base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public partial class XtraReport : XtraReportBase
    {
        public XtraReport()
        {
            Name = "Report";
        }

        [DefaultValue(null)]
        public string DisplayName { get; set; }

        /// <summary>The report unit: 254 dots per inch, i.e. tenths of a millimetre.</summary>
        public int Dpi { get; set; } = 254;

        public string ReportUnit { get; set; } = "TenthsOfAMillimeter";

        public PaperKind PaperKind { get; set; } = PaperKind.A4;

        public int PageWidth { get; set; } = 2100;

        public int PageHeight { get; set; } = 2970;

        [TypeConverter(typeof(MarginsConverter))]
        public Margins Margins { get; set; } = new Margins(100, 100, 100, 100);

        [DefaultValue(false)]
        public bool Landscape { get; set; }

        [Browsable(false)]
        public XRControlStyleSheet StyleSheet { get; } = new XRControlStyleSheet();

        public void SaveLayoutToXml(Stream stream)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(stream, settings))
                new XDocument(WriteElement("XtraReportsLayoutSerializer", this)).Save(writer);
        }

        public static XtraReport FromStream(Stream stream, bool loadState)
        {
            var root = XDocument.Load(stream).Root;
            var report = new XtraReport();
            ReadElement(report, root);
            return report;
        }

        private static XElement WriteElement(string elementName, object component)
        {
            var element = new XElement(elementName);
            var control = component as XRControl;
            if (control != null)
            {
                element.Add(new XAttribute("ControlType", component is XtraReport ? component.GetType().FullName : component.GetType().Name));
                if (control.Name != null)
                    element.Add(new XAttribute("Name", control.Name));
            }
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(component))
            {
                if (!IsLayoutProperty(property) || !property.ShouldSerializeValue(component))
                    continue;
                var value = property.GetValue(component);
                if (value != null)
                    element.Add(new XAttribute(property.Name, property.Converter.ConvertToInvariantString(value)));
            }
            if (control == null)
                return element;
            element.Add(control.ExtraAttributes.Where(a => element.Attribute(a.Name) == null));

            var report = control as XtraReport;
            if (report != null && report.StyleSheet.Count > 0)
                element.Add(Items("StyleSheet", report.StyleSheet));
            if (report != null && report.Records.Count > 0)
                element.Add(Items("Records", report.Records));
            var container = control as XtraReportBase;
            if (container != null && container.Bands.Count > 0)
                element.Add(Items("Bands", container.Bands));
            if (control.Controls.Count > 0)
                element.Add(Items(control.ControlsElementName, control.Controls));
            var styles = control.Styles;
            if (styles.EvenStyle != null)
                element.Add(new XAttribute("EvenStyleName", styles.EvenStyle.Name));
            if (styles.OddStyle != null)
                element.Add(new XAttribute("OddStyleName", styles.OddStyle.Name));
            element.Add(control.ExtraElements);
            return element;
        }

        private static XElement Items(string name, IEnumerable items)
        {
            int i = 1;
            return new XElement(name, items.Cast<object>().Select(item => WriteElement("Item" + i++, item)));
        }

        /// <summary>Simple, settable, serializable properties that a string can hold.</summary>
        private static bool IsLayoutProperty(PropertyDescriptor property)
        {
            return !property.IsReadOnly
                && property.SerializationVisibility != DesignerSerializationVisibility.Hidden
                && property.Converter.CanConvertFrom(typeof(string))
                && property.Converter.CanConvertTo(typeof(string));
        }

        private static void ReadElement(object component, XElement element)
        {
            var control = component as XRControl;
            var properties = TypeDescriptor.GetProperties(component);
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name.LocalName;
                var property = properties.Find(name, false);
                if (name == "ControlType")
                    continue;
                if (name == "Name" && control != null)
                    control.Name = attribute.Value;
                else if (property != null && IsLayoutProperty(property))
                    property.SetValue(component, property.Converter.ConvertFromInvariantString(attribute.Value));
                else if (control != null && name != "EvenStyleName" && name != "OddStyleName")
                    control.ExtraAttributes.Add(attribute);
            }
            if (control == null)
                return;

            var report = control as XtraReport;
            foreach (var child in element.Elements())
            {
                var name = child.Name.LocalName;
                if (report != null && name == "StyleSheet")
                {
                    foreach (var item in child.Elements())
                    {
                        var style = new XRControlStyle();
                        ReadElement(style, item);
                        report.StyleSheet.Add(style);
                    }
                }
                else if (report != null && name == "Records")
                {
                    foreach (var item in child.Elements())
                    {
                        var record = new AlveZaRecord(report);
                        ReadElement(record, item);
                        report.Records.Add(record);
                    }
                }
                else if ((name == "Bands" && control is XtraReportBase) || name == control.ControlsElementName)
                {
                    var collection = name == "Bands" ? ((XtraReportBase)control).Bands : control.Controls;
                    foreach (var item in child.Elements())
                    {
                        var type = typeof(XRControl).Assembly.GetType("DevExpress.XtraReports.UI." + (string)item.Attribute("ControlType"));
                        if (type == null || !typeof(XRControl).IsAssignableFrom(type))
                        {
                            control.ExtraElements.Add(item);
                            continue;
                        }
                        var childControl = (XRControl)Activator.CreateInstance(type);
                        collection.Add(childControl);
                        ReadElement(childControl, item);
                    }
                }
                else
                    control.ExtraElements.Add(child);
            }
            var root = control.RootReport;
            if (root != null)
            {
                control.Styles.EvenStyle = root.StyleSheet[(string)element.Attribute("EvenStyleName")];
                control.Styles.OddStyle = root.StyleSheet[(string)element.Attribute("OddStyleName")];
            }
        }
    }
}

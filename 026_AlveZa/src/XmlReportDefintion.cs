/*
 * Walks a serialized report layout and turns it into calls on overridable Add* methods, which a
 * subclass implements to build its own output. Load passes the document's top-level nodes to
 * InterpretXML. It acts only on the XtraReportsLayoutSerializer element, sending its attributes to
 * AddReportProperties and its children to InterpretXMLBands. That method recurses through the
 * tree, carrying the current data item id and an indent level; bands whose ControlType reads
 * "AlveZa…Band" become data items or sections, and a few node kinds are kept verbatim in XmlNodes.
 * A data item is always added before its sections and nested items.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using AlveZa;

namespace AlveZa
{
    public class XmlReportDefintion
    {
        /// <summary>
        /// Starts as millimetres and is replaced by the layout's ReportUnit attribute when that is
        /// present.
        /// </summary>
        private Utils.Unit ReportUnit = Utils.Unit.mm;

        /// <summary>
        /// Raw OuterXml of Records, CrossBandControls, Watermark and StyleSheet nodes in document
        /// order, for a subclass to copy as is.
        /// </summary>
        public List<string> XmlNodes = new List<string>();

        protected bool GetDataSetFromReport;

        // API to be implemented by writers

        virtual protected void AddControl(string DataItemId, string SectionId, string ControlId, string Type, float x, float y, float w, float h, List<Property> Properties)
        {
        }

        virtual protected void AddColumn(string DataItemId, List<Property> Properties)
        {
        }

        virtual protected string AddDataItem(List<Property> Properties, string DataTable)
        {
            // The default returns the value InterpretXMLDataItem took from the Name attribute, or
            // null if there was none. An override may return another id, which then owns the
            // item's sections and becomes the parent of nested items.
            Property p = Properties.Find(delegate(Property property) { return property.Name == "DataItemId"; });
            if (p != null)
            {
                return p.Value;
            }
            return null;
        }

        virtual protected void AddSection(string DataItemId, string SectionId, List<Property> Properties, string XmlControls)
        {
        }

        virtual protected void AddLabel(string Id, string Name, string CaptionML)
        {
        }

        virtual protected void AddReportProperties(List<Property> Properties)
        {
        }

        // -- Helper functions

        static private string GetNamedAttributeItem(XmlNode Node, string Name)
        {
            XmlNode item = Node.Attributes.GetNamedItem(Name);
            // Gives null instead of throwing when the attribute is absent.
            return item == null ? null : item.Value;
        }

        static private float ParseInch(XmlNode Node, string Name, string Context)
        {
            // Converts inches to millimetres: a value of 2 gives 50.8. The attribute must exist.
            return Utils.ParseFloat(Name, Node.Attributes.GetNamedItem(Name).Value, Context) * 25.4F;
        }

        private void InterpretXMLColumns(XmlNodeList Nodes, string DataItemId)
        {
            foreach (XmlNode node in Nodes)
            {
                List<Property> properties = new List<Property>();
                // Every attribute of a column node is passed on unchanged under its own name.
                foreach (XmlAttribute attr in node.Attributes)
                {
                    properties.Add(new Property(attr.Name, attr.Value));
                }

                AddColumn(DataItemId, properties);
            }
        }

        private string InterpretXMLDataItem(XmlNode Node, string DataItemParentId, int Indent)
        {
            List<Property> properties = new List<Property>();
            // Keeps the Name attribute for the duplicate message; after AddDataItem succeeds it is
            // replaced by that call's result.
            string DataItemId = "";
            foreach (XmlAttribute attr in Node.Attributes)
            {
                if (attr.Name == "Name")
                {
                    DataItemId = attr.Value;
                    properties.Add(new Property("DataItemId", attr.Value));
                }
                else
                {
                    properties.Add(new Property(attr.Name, attr.Value));
                }
            }
            // Items at indent 0 get no DataItemIndent property.
            if (Indent > 0)
            {
                properties.Add(new Property("DataItemIndent", Indent.ToString()));
            }
            // Null only for a data item that is not nested in another one.
            if (DataItemParentId != null)
            {
                properties.Add(new Property("ParentDataItemId", DataItemParentId));
            }

            try
            {
                // If a DataItem includes a DataTable then find it
                string DataTable = null;
                // Only the first DataTable child is passed on, as raw XML.
                foreach (XmlNode n in Node.ChildNodes)
                {
                    if (n.Name == "DataTable")
                    {
                        DataTable = n.OuterXml;
                        break;
                    }
                }

                DataItemId = AddDataItem(properties, DataTable);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from an AddDataItem override is reported as a duplicate
                // data item name.
                throw new Exception(string.Format("Reports AlveZa: DataItem {0} already exists", DataItemId));
            }

            return DataItemId;
        }

        private void InterpretXMLLabels(XmlNodeList Nodes)
        {
            foreach (XmlNode node in Nodes)
            {
                string Id = null;
                string Name = null;
                string CaptionML = null;
                foreach (XmlAttribute attr in node.Attributes)
                {
                    // Other attributes are ignored, and any of the three that is missing stays
                    // null.
                    switch (attr.Name)
                    {
                        case "Name":
                            Name = attr.Value;
                            break;
                        case "Id":
                            Id = attr.Value;
                            break;
                        case "CaptionML":
                            CaptionML = attr.Value;
                            break;
                    }
                }
                AddLabel(Id, Name, CaptionML);
            }
        }

        private void InterpretXMLBands(XmlNodeList Nodes, string DataItemId, int Indent)
        {
            foreach (XmlNode node in Nodes)
            {
                switch (node.Name)
                {
                    // just copy and paste the XML works better
                    case "Records":
                    case "CrossBandControls":
                    case "Watermark":
                    case "StyleSheet":
                        XmlNodes.Add(node.OuterXml);
                        break;
                    case "Labels":
                        InterpretXMLLabels(node.ChildNodes);
                        break;
                    // Each Bands level raises the indent. The root starts at -1, so items under
                    // the root's Bands get 0, and items in a data item's own Bands get 1, with the
                    // outer item as ParentDataItemId.
                    case "Bands":
                        if (node.ChildNodes != null)
                        {
                            InterpretXMLBands(node.ChildNodes, DataItemId, Indent + 1);
                        }
                        break;
                    case "Columns":
                        if (node.ChildNodes != null)
                        {
                            InterpretXMLColumns(node.ChildNodes, DataItemId);
                        }
                        break;
                    // Skips this node and everything below it.
                    case "Extensions":
                        break;
                    default:
                        string ControlType = null;
                        string sControlType = GetNamedAttributeItem(node, "ControlType");
                        // "AlveZaDataItemBand" gives "DataItem" and "AlveZaHeaderBand" gives
                        // "Header". The last four characters are cut without checking that they
                        // read "Band".
                        if (sControlType != null && sControlType.Substring(0, "AlveZa".Length) == "AlveZa")
                        {
                            ControlType = sControlType.Substring("AlveZa".Length, sControlType.Length - "AlveZa".Length - "Band".Length);
                        }
                        if (ControlType != null)
                        {
                            if (ControlType == "DataItem")
                            {
                                // The item's children keep the same indent; only a nested Bands
                                // node raises it.
                                string NextDataItemId = InterpretXMLDataItem(node, DataItemId, Indent);

                                // Recursive...
                                if (node.ChildNodes != null)
                                {
                                    InterpretXMLBands(node.ChildNodes, NextDataItemId, Indent);
                                }
                            }
                            else
                            {
                                List<Property> properties = new List<Property>();
                                string SectionId = null;
                                // E.g. "AlveZaHeaderBand" with HeightF 20 yields SectionType
                                // Header and SectionHeight 20, and its Name becomes SectionId
                                // rather than a property.
                                properties.Add(new Property("SectionType", ControlType));
                                foreach (XmlAttribute attr in node.Attributes)
                                {
                                    switch (attr.Name)
                                    {
                                        case "Name":
                                            SectionId = attr.Value;
                                            break;
                                        case "HeightF":
                                            properties.Add(new Property("SectionHeight", attr.Value));
                                            break;
                                        case "WidthF":
                                            properties.Add(new Property("SectionWidth", attr.Value));
                                            break;
                                        default:
                                            properties.Add(new Property(attr.Name, attr.Value));
                                            break;
                                    }
                                }
                                try
                                {
                                    // The whole band, child controls included, goes to the writer
                                    // as raw XML under the enclosing data item, which is null for
                                    // a band outside any data item.
                                    AddSection(DataItemId, SectionId, properties, node.InnerXml == null ? null : node.OuterXml);
                                }
                                catch (ArgumentException)
                                {
                                    // An ArgumentException from an AddSection override is reported
                                    // as a duplicate section name within the data item.
                                    throw new Exception(string.Format("Reports AlveZa: DataItem {0} does already have a section named {1}", DataItemId, SectionId));
                                }
                            }
                        }
                        else
                        {
                            // A node whose ControlType is exactly "Controls" ends this call, so it
                            // and any later siblings in the same list are not visited.
                            if (sControlType == "Controls")
                            {
                                return;
                            }

                            // Recursive...
                            if (node.ChildNodes != null)
                            {
                                // Nodes without a AlveZa control type act as containers, and
                                // their children keep the current data item and indent.
                                InterpretXMLBands(node.ChildNodes, DataItemId, Indent);
                            }
                        }
                        break;
                }
            }
        }

        private void InterpretXMLDocAttributes(XmlAttributeCollection Attributes)
        {
            List<Property> properties = new List<Property>();
            foreach (XmlAttribute attr in Attributes)
            {
                if (attr.Name == "ReportUnit")
                {
                    // Enum.Parse throws ArgumentException when the value names no Utils.Unit
                    // member.
                    ReportUnit = (Utils.Unit)Enum.Parse(typeof(Utils.Unit), attr.Value);
                }
                Property p = new Property(attr.Name, attr.Value);
                p.SetYesNo();
                properties.Add(p);
            }
            AddReportProperties(properties);
        }

        private void InterpretXML(XmlNodeList Nodes, bool GetDataSetFromReport)
        {
            foreach (XmlNode node in Nodes)
            {
                string DataItemId = null;
                switch (node.Name)
                {
                    // Other top-level nodes, such as the XML declaration, are ignored.
                    case "XtraReportsLayoutSerializer":
                        if (node.Attributes != null)
                        {
                            InterpretXMLDocAttributes(node.Attributes);
                        }

                        // Starts with no data item and indent -1, so the first Bands level brings
                        // the indent to 0.
                        InterpretXMLBands(node.ChildNodes, DataItemId, -1);
                        break;
                }
            }
        }

        public void Load(XmlDocument Doc)
        {
            // Each call adds to XmlNodes without clearing it.
            InterpretXML(Doc.ChildNodes, GetDataSetFromReport);
        }
    }
}

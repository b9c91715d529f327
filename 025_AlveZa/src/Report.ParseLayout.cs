/*
 * Reads a report definition from XML into a ReportLayout and into this Report's printer and
 * data-item state. ParseReportRoot takes the first root node and applies its attributes through
 * ParseReportAttributes. It then handles the style, footer, entry and band-section children, and
 * finally walks the whole tree with ParseNodes, which hands each Elements list to
 * ParseDataSources. ParseDataSources recurses through the element tree: it registers data items in
 * dataItems through ParseDataItem and attaches bands to their parent item, and ParseReportItems
 * turns each band's items into controls or layout entries. The Model members later look up those
 * registered items, bands and controls by id, logging failures before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        #region Reports

        /// <summary>
        /// Turns each item node into a control. Table types go to LoadTable, Rectangle nodes keep
        /// their inner XML as content, and top-level items become layout entries; everything else
        /// is added to the band named by parentName and reportRowUnit. Row and Size are converted
        /// in the report unit, so ReportUnit must already be set by ParseReportAttributes.
        /// </summary>
        private void ParseReportItems(ReportLayout Report, XmlNodeList Nodes, string parentName, string reportRowUnit)
        {
            string name;
            foreach (XmlNode node in Nodes)
            {
                var attributes = node.Attributes;

                PointF elementRow = new PointF();
                SizeF size = new SizeF();

                // A node without a Type attribute keeps this default and is built as a plain text
                // control.
                string type = "Text";
                string content = null;
                AttributeBag props = new AttributeBag();
                // Attributes other than Row, Size, the content attribute and Type are all handed
                // to ParseStyleAttribute, which collects them into props.
                foreach (XmlAttribute attribute in attributes)
                {
                    name = attribute.Name;
                    if (name == "Row")
                    {
                        elementRow = ParsePoint(attribute, Report.ReportUnit);
                        continue;
                    }
                    if (name == "Size")
                    {
                        size = ParseSize(attribute, Report.ReportUnit);
                        continue;
                    }
                    if (name == StringDecryptor.Get(1314556002))
                    {
                        content = attribute.Value;
                        continue;
                    }
                    if (name == "Type")
                    {
                        name = attribute.Value;
                        // For any of these twelve values the first six characters of the value are
                        // dropped, and one further value drops its first two; any other value is
                        // used unchanged.
                        if (name == StringDecryptor.Get(1314585840)
                            || name == StringDecryptor.Get(1314585826)
                            || name == StringDecryptor.Get(1314585800)
                            || name == StringDecryptor.Get(1314585780)
                            || name == StringDecryptor.Get(1314585760)
                            || name == StringDecryptor.Get(1314585746)
                            || name == StringDecryptor.Get(1314586492)
                            || name == StringDecryptor.Get(1314586478)
                            || name == StringDecryptor.Get(1314586453)
                            || name == StringDecryptor.Get(1314586439)
                            || name == StringDecryptor.Get(1314586404)
                            || name == StringDecryptor.Get(1314586376))
                        {
                            type = attribute.Value.Substring(6);
                        }
                        else if (name == StringDecryptor.Get(1314586618))
                        {
                            type = attribute.Value.Substring(2);
                        }
                        else
                        {
                            type = attributes.GetNamedItem("Type").Value;
                        }
                        continue;
                    }
                    ParseStyleAttribute(props, attribute, string.Empty, Report.ReportUnit, null);
                }
                // Table nodes pass their child nodes and the collected geometry to LoadTable,
                // which takes over the whole node, so none of the steps below run for them.
                if (type == StringDecryptor.Get(1314583239))
                {
                    LoadTable(Report, content, node.ChildNodes, parentName, reportRowUnit, elementRow, size, props);
                    continue;
                }
                // Rectangle nodes are added to the band even when parentName is null, unlike the
                // top-level handling further down.
                if (type == "Rectangle")
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.NewLineHandling = NewLineHandling.Entitize;
                    // The node's inner XML is written inside a wrapper element that carries the
                    // XHTML namespace. The result is then read back as a string and stored as the
                    // Content property.
                    MemoryStream mStream = new MemoryStream();
                    XmlWriter writer = XmlWriter.Create(mStream, settings);
                    writer.WriteStartElement(string.Format(StringDecryptor.Get(1314586600), type));
                    writer.WriteAttributeString("xmlns", "http://www.w3.org/1999/xhtml");
                    // Removes this exact inline border-collapse style from table start tags before
                    // the markup is copied raw into the wrapper.
                    writer.WriteRaw(node.InnerXml.Replace("<table style=\"border-collapse: collapse\" class=", "<table class="));
                    writer.WriteEndElement();
                    // Flush must come before rewinding, otherwise buffered output may not yet be
                    // in the stream when it is read back.
                    writer.Flush();
                    mStream.Position = 0;
                    using (StreamReader finalText = new StreamReader(mStream, Encoding.UTF8))
                    {
                        string test = finalText.ReadToEnd();
                        props.AddEntry("Content", test);
                    }
                    AddToBand(parentName, reportRowUnit, new ControlInfo(Printer, content, type, elementRow.X, elementRow.Y, size.Width, size.Height, props, false), false);
                    continue;
                }
                // Child elements of ordinary items add further entries to the same props bag
                // before the control is built.
                ParseChildAttributes(Report, node.ChildNodes, props, string.Empty, Report.ReportUnit);
                // Top-level items are the ones parsed from the root's footer section, which passes
                // null as parentName. They become bounds entries in Report.Layouts instead of band
                // controls.
                if (parentName == null) //only for top level data items
                {
                    if (!props.ContainsKey("Description"))
                        props.AddEntry("Description", StringDecryptor.Get(1314557452));

                    // Only the one matching type is marked visible; every other top-level item
                    // gets "false".
                    props.AddEntry("visible", type == StringDecryptor.Get(1314586522) ? "true" : "false");
                    if (type.Contains("Matrix"))
                    {
                        props.AddEntry("WrapTable", StringDecryptor.Get(1314556657));
                    }

                    // The bounds are built from a control with zero position and size, so their
                    // geometry comes from props as ControlBounds reads it in the report unit.
                    ControlBounds rectprops = new ControlBounds(new ControlInfo(Printer, content, StringDecryptor.Get(1314557554), 0, 0, 0, 0, props, false), Report.ReportUnit);
                    // For the visible type with a Border value, the bounds shrink by half the
                    // border on every side. Example: Border 2 gives f = 1, so Start moves by (+1,
                    // +1) and End2 by (-1, -1). Any other type gets f = 0.
                    float f = type == StringDecryptor.Get(1314586522) && props.TryGetValue("Border", out string s) ? Utils.ParseFloat("Border", s, string.Empty) / 2f : 0;
                    rectprops.Start.X += f;
                    rectprops.Start.Y += f;
                    rectprops.End2.X -= f;
                    rectprops.End2.Y -= f;

                    Report.Layouts.Add(rectprops);
                }
                else
                {
                    AddToBand(parentName, reportRowUnit, new ControlInfo(Printer, content, type, elementRow.X, elementRow.Y, size.Width, size.Height, props, false), false);
                }
            }
        }

        /// <summary>
        /// Returns the entries of classNames that also occur in the base list, comma-joined in
        /// classNames order, or null when none match. Example: base "a,b,c" and classNames "c,x,a"
        /// give "c,a". A class name equal to the looked-up value is swapped for a fixed list. A
        /// repeated entry in classNames appears twice in the result.
        /// </summary>
        private static string IntersectCsv(string className, string classNames)
        {
            string[] baseClassNames = className == StringDecryptor.Get(1314557452) ? StringDecryptor.Get(1314586496).Split(',') : className.Split(',');
            string[] elementClassNames = classNames.Split(',');
            string Name = null;
            foreach (string elementClassName in elementClassNames)
            {
                if (Array.IndexOf(baseClassNames, elementClassName) >= 0)
                {
                    // The first match is assigned without a leading comma, because Name starts as
                    // null; each later match is appended after a comma.
                    Name += Name == null ? elementClassName : "," + elementClassName;
                }
            }
            return Name;
        }

        /// <summary>
        /// Walks an element list recursively. parentName is the id of the enclosing data item, or
        /// null at the top. Data items are registered and become the parent for their own children,
        /// and bands are attached to the current parent.
        /// </summary>
        private void ParseDataSources(ReportLayout Report, XmlNodeList Nodes, string parentName)
        {
            foreach (XmlNode node in Nodes)
            {
                string name = node.Name;
                if (name == "Elements")
                {
                    // Elements wrappers recurse with the same parent, so nesting them doesn't
                    // change ownership.
                    if (node.ChildNodes != null)
                        ParseDataSources(Report, node.ChildNodes, parentName);
                    continue;
                }
                if (name == "Columns")
                {
                    ParseDataFieldList(Report, node.ChildNodes, parentName);
                    continue;
                }
                if (name == StringDecryptor.Get(1314586184))
                    continue;

                string type = GetAttributeValue(node, "Type");
                if (type == StringDecryptor.Get(1314586174) || type == StringDecryptor.Get(1314586154))
                    continue;

                // A type shorter than six characters takes the other branch; a matching type needs
                // at least ten for subType below, or Substring throws ArgumentOutOfRangeException.
                if (type != null && type.Length >= 6 && type.Substring(0, 6) == StringDecryptor.Get(1314586129))
                {
                    // Drops the six-character prefix and a four-character suffix. Example: a
                    // 14-character type yields the 4 characters starting at index 6.
                    string subType = type.Substring(6, type.Length - 6 - 4);
                    if (subType == "Line")
                    {
                        // A nested data item becomes the parent for everything beneath it, so its
                        // bands and child items attach to it rather than to parentName.
                        string dataItemId = ParseDataItem(Report, node, parentName);
                        if (node.ChildNodes != null)
                            ParseDataSources(Report, node.ChildNodes, dataItemId);
                        continue;
                    }

                    string bandId = GetAttributeValue(node, StringDecryptor.Get(1314556002));
                    float extent = Utils.ParseUnit(StringDecryptor.Get(1314586118), GetAttributeValue(node, StringDecryptor.Get(1314586354)), Report.ReportUnit, bandId);
                    bool defaultTrueOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314586336)), true);
                    bool firstOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314586323)), false);
                    // This option defaults to true unless the subtype is one of two looked-up
                    // values; an explicit attribute overrides the default either way.
                    bool typeDependentOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314586303)), !(subType == StringDecryptor.Get(1314584347) || subType == StringDecryptor.Get(1314584358)));
                    string firstText = GetAttributeValue(node, StringDecryptor.Get(1314586278));
                    string secondText = GetAttributeValue(node, StringDecryptor.Get(1314555917));
                    bool secondOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314586255)), false);
                    bool thirdOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314556260)), false);
                    bool fourthOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314584959)), false);
                    string thirdText = GetAttributeValue(node, StringDecryptor.Get(1314585944));
                    bool fifthOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314584929)), false);
                    bool sixthOption = ParseBool(GetAttributeValue(node, StringDecryptor.Get(1314584905)), false);

                    DataBand band = new DataBand(bandId, subType, 0f, extent, fourthOption, typeDependentOption, firstOption, defaultTrueOption, firstText, secondText, secondOption, thirdOption, thirdText, fifthOption, sixthOption);
                    try
                    {
                        // An ArgumentException from AddTotalLine is rethrown as a plain Exception
                        // whose message names the parent and the band id.
                        dataItems[parentName].AddTotalLine(bandId, band);
                    }
                    catch (ArgumentException)
                    {
                        throw new Exception(string.Format(StringDecryptor.Get(1314584891), parentName, bandId));
                    }

                    if (node.ChildNodes != null)
                    {
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            // A child without child nodes is skipped entirely, so an empty section
                            // neither checks a checksum nor sets IsUnchecked. The definition child
                            // carries only attributes and is read all the same.
                            if (!child.HasChildNodes && child.Name != StringDecryptor.Get(1314585048)) continue;
                            string childName = child.Name;
                            if (childName == StringDecryptor.Get(1314585065))
                            {
                                // Items in this child are parsed into the band before the checksum
                                // is checked, so a mismatch throws only after they have been
                                // added.
                                ParseReportItems(Report, child.ChildNodes, parentName, bandId);
                                // The checksum is read from the band node itself, but the hash
                                // covers the child's OuterXml plus a fixed suffix. Any change to
                                // the child's markup therefore breaks the match.
                                string checksum = GetAttributeValue(node, StringDecryptor.Get(1314585034));
                                if (checksum != null)
                                {
                                    if (Utils.CalculateSha1Hash(child.OuterXml + StringDecryptor.Get(1314585018)) != checksum)
                                        throw new Exception(string.Format(StringDecryptor.Get(1314585001), bandId));
                                    continue;
                                }
                                // Without a checksum attribute the section is still loaded, but
                                // the report is flagged as unchecked.
                                IsUnchecked = true;
                                continue;
                            }
                            if (childName == StringDecryptor.Get(1314585048))
                            {
                                // Each attribute of the definition child is copied verbatim; if
                                // more than one such child is present, the last one replaces the
                                // earlier bags.
                                AttributeBag definition = new AttributeBag();
                                foreach (XmlAttribute owner in child.Attributes)
                                {
                                    definition.AddEntry(owner.Name, owner.Value);
                                }
                                band.Definition2 = definition;
                            }
                        }
                    }
                }
                else
                {
                    // The return ends the whole loop, so any sibling nodes after this one in the
                    // same list are never visited.
                    if (type == StringDecryptor.Get(1314585065))
                        return;
                    // Nodes with no Type attribute, or with a type that isn't a band prefix, are
                    // treated as containers and searched with the same parent.
                    if (node.ChildNodes != null)
                        ParseDataSources(Report, node.ChildNodes, parentName);
                }
            }
        }

        /// <summary>
        /// Attaches a new column list to the data item named rectangleid. Each child node adds one
        /// DataColumn built from three attribute values, which may be null when absent. A second
        /// Columns node for the same item replaces the earlier list.
        /// </summary>
        private void ParseDataFieldList(ReportLayout Report, XmlNodeList Nodes, string rectangleid)
        {
            dataItems[rectangleid].ColumnBuffers = new List<DataColumn>();

            foreach (XmlNode node in Nodes)
            {
                string colwidthstr = GetAttributeValue(node, StringDecryptor.Get(1314556002));
                string headerTemplateStr = GetAttributeValue(node, "Header");
                string displayTemplateStr = GetAttributeValue(node, "Display");
                dataItems[rectangleid].ColumnBuffers.Add(new DataColumn(colwidthstr, headerTemplateStr, displayTemplateStr));
            }
        }

        /// <summary>
        /// Reads a data item's attributes, registers a new DataItem under its id and links it to
        /// the item named parentName, or to none when parentName is null. It returns the id, which
        /// the caller uses as the parent for nested nodes. The id is null when the id attribute is
        /// missing.
        /// </summary>
        private string ParseDataItem(ReportLayout Report, XmlNode node, string parentName)
        {
            string dataitemid = null;
            int displayfrom = 0;
            bool descriptionvisible = false;
            bool Totalling = false;
            bool Bold = false;
            int linenogroup = 0;
            string contenttemplate = null;
            string hyperlink = null;
            int pageinterval = 0;
            bool Vsplit = false;
            string[] DataField = null;
            string hideDuration = null;
            string defaultValue = null;

            foreach (XmlAttribute attribute in node.Attributes)
            {
                string nodeName;
                nodeName = attribute.Name;
                if (nodeName == StringDecryptor.Get(1314556002))
                {
                    dataitemid = attribute.Value;
                }
                else if (nodeName == StringDecryptor.Get(1314584656))
                {
                    // This flag and the other boolean flags here are true only for the exact text
                    // "True"; any other spelling leaves them false.
                    Bold = attribute.Value == "True";
                }
                else if (nodeName == StringDecryptor.Get(1314584632))
                {
                    Totalling = attribute.Value == "True";
                }
                else if (nodeName == StringDecryptor.Get(1314584615))
                {
                    descriptionvisible = attribute.Value == "True";
                }
                else if (nodeName == "DataItem")
                {
                    // A data item must sit directly under the item it names; naming any other
                    // parent aborts parsing.
                    if (attribute.Value != parentName)
                        throw new Exception(string.Format("Incorrect/unsupported data item order: {0} needs to be printed after {1}", parentName != null ? parentName : "reportelements", parentName));
                }
                else if (nodeName == StringDecryptor.Get(1314557966))
                {
                    // int.Parse throws a FormatException for a value that isn't an integer.
                    pageinterval = int.Parse(attribute.Value);
                }
                else if (nodeName == StringDecryptor.Get(1314584820) || nodeName == StringDecryptor.Get(1314584807))
                {
                    // Counts the comma-separated entries of both of these attributes into one
                    // total. Example: "a,b,c" adds 3 and "a,,b" also adds 3, since commas are
                    // counted. An empty value adds nothing.
                    if (attribute.Value != string.Empty)
                    {
                        displayfrom++;
                        int aa = attribute.Value.IndexOf(',');
                        while (aa >= 0)
                        {
                            displayfrom++;
                            aa = attribute.Value.IndexOf(',', aa + 1);
                        }
                    }
                }
                else if (nodeName == "DataField")
                {
                    DataField = attribute.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (nodeName == StringDecryptor.Get(1314584760))
                {
                    hyperlink = attribute.Value;
                }
                else if (nodeName == StringDecryptor.Get(1314584742))
                {
                    contenttemplate = attribute.Value;
                }
                else if (nodeName == StringDecryptor.Get(1314584722))
                {
                    linenogroup = Utils.ParseInt(attribute.Name, attribute.Value, "Line");
                }
                else if (nodeName == StringDecryptor.Get(1314584715))
                {
                    Vsplit = attribute.Value == "True";
                }
                else if (nodeName == StringDecryptor.Get(1314585457))
                {
                    hideDuration = attribute.Value;
                }
                else if (nodeName == StringDecryptor.Get(1314585435))
                {
                    defaultValue = attribute.Value;
                }
            }
            try
            {
                // The parent must already be registered. This holds because ParseDataSources
                // registers each item before recursing into its children.
                DataItem aba = parentName == null ? null : dataItems[parentName];
                dataItems.Add(dataitemid, new DataItem(linenogroup, dataitemid, aba, Totalling, descriptionvisible, Bold, displayfrom, contenttemplate, hyperlink, pageinterval, Vsplit, DataField, hideDuration, defaultValue));
            }
            catch (ArgumentException)
            {
                throw new Exception(string.Format(StringDecryptor.Get(1314585345), dataitemid));
            }
            return dataitemid;
        }

        /// <summary>
        /// Applies root-node attributes in two passes. The first pass sets Units, the orientation
        /// flag and PageSize. Those values are then in force for every attribute in the second
        /// pass, whatever the attribute order.
        /// </summary>
        private void ParseReportAttributes(ReportLayout Report, XmlAttributeCollection Nodes)
        {
            string name;
            foreach (XmlAttribute attribute in Nodes)
            {
                name = attribute.Name;
                if (name == "Units")
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for a name
                    // that isn't a Utils.Unit member.
                    Report.ReportUnit = (Utils.Unit)Enum.Parse(typeof(Utils.Unit), attribute.Value);
                    continue;
                }

                if (name == StringDecryptor.Get(1314557993))
                {
                    Report.Landscape = attribute.Value;
                    continue;
                }

                if (name == "PageSize")
                {
                    Report.PaperKind = attribute.Value;
                    System.Drawing.Printing.PaperSize paper;
                    paper = Paper.GetPaperSizeByKindName(attribute.Value);
                    // Paper dimensions replace the page size only when found and nonzero. Explicit
                    // width or height attributes in the second pass override them afterwards.
                    if (paper != null)
                    {
                        if (paper.Height != 0)
                        {
                            Report.PageHeight = paper.Height;
                        }
                        if (paper.Width != 0)
                        {
                            Report.PageWidth = paper.Width;
                        }
                    }
                }
            }
            foreach (XmlAttribute s in Nodes)
            {
                name = s.Name;
                if (name == "OnPreReportMasterScript")
                {
                    Report.OnPreReportMasterScript = s.Value;
                    continue;
                }
                if (name == StringDecryptor.Get(1314585487))
                {
                    Report.OnPreReportScript = s.Value;
                    continue;
                }
                if (name == StringDecryptor.Get(1314585207))
                {
                    Report.DisplayName = s.Value;
                    continue;
                }
                if (name == StringDecryptor.Get(1314585185))
                {
                    // With the orientation value "True", the width attribute sets PageHeight and
                    // the height attribute below sets PageWidth, swapping the two.
                    if (Report.Landscape == "True")
                    {
                        Report.PageHeight = Utils.ParseUnit(StringDecryptor.Get(1314585185), s.Value, Report.ReportUnit, string.Empty);
                        continue;
                    }
                    Report.PageWidth = Utils.ParseUnit(StringDecryptor.Get(1314585105), s.Value, Report.ReportUnit, string.Empty);
                    continue;
                }
                if (name == StringDecryptor.Get(1314585169))
                {
                    if (Report.Landscape == "True")
                    {
                        Report.PageWidth = Utils.ParseUnit(StringDecryptor.Get(1314585185), s.Value, Report.ReportUnit, string.Empty);
                        continue;
                    }
                    Report.PageHeight = Utils.ParseUnit(StringDecryptor.Get(1314585169), s.Value, Report.ReportUnit, string.Empty);
                    continue;
                }
                if (name == StringDecryptor.Get(1314585154))
                {
                    // Margins are left, right, top and bottom, in that order. Fewer than four
                    // comma-separated values make the indexing throw an IndexOutOfRangeException.
                    string[] margins = s.Value.Split(new char[] { ',' });
                    Report.LeftMargin = Utils.ParseUnit(StringDecryptor.Get(1314558807), margins[0], Report.ReportUnit, string.Empty);
                    Report.RightMargin = Utils.ParseUnit(StringDecryptor.Get(1314558821), margins[1], Report.ReportUnit, string.Empty);
                    Report.TopMargin = Utils.ParseUnit(StringDecryptor.Get(1314558784), margins[2], Report.ReportUnit, string.Empty);
                    Report.BottomMargin = Utils.ParseUnit(StringDecryptor.Get(1314558768), margins[3], Report.ReportUnit, string.Empty);
                    continue;
                }
                if (name == StringDecryptor.Get(1314557977))
                {
                    Printer.Duplex = s.Value;
                    continue;
                }
                if (name == StringDecryptor.Get(1314580885))
                {
                    Printer.PrinterName = s.Value;
                    continue;
                }
                if (name == StringDecryptor.Get(1314558887))
                {
                    List<Property> properties = new List<Property>();
                    // Property.AddFont splits the font attribute into named properties. Each style
                    // flag is ORed into the printer's current style, so styles only accumulate
                    // here and are never cleared.
                    Property.AddFont(properties, s);
                    foreach (Property prop in properties)
                    {
                        name = prop.Name;
                        if (name == "FontName") Printer.FontName = prop.Value;
                        else if (name == "Height") Printer.FontSize = Utils.ParseFloat("Height", prop.Value, string.Empty);
                        else if (name == "Bold" && prop.IsTrue()) Printer.SetFontStyle(Printer.GetFontStyle() | FontStyle.Bold);
                        else if (name == "Italic" && prop.IsTrue()) Printer.SetFontStyle(Printer.GetFontStyle() | FontStyle.Italic);
                        else if (name == StringDecryptor.Get(1314557580) && prop.IsTrue()) Printer.SetFontStyle(Printer.GetFontStyle() | FontStyle.Strikeout);
                        else if (name == StringDecryptor.Get(1314556280))
                        {
                            if (prop.IsTrue())
                            {
                                Printer.SetFontStyle(Printer.GetFontStyle() | FontStyle.Underline);
                            }
                        }
                    }
                    continue;
                }
                if (name == StringDecryptor.Get(1314556373))
                {
                    // The name match ignores case, and an unrecognised value falls back to
                    // DisplayMode.Default instead of throwing; the copies mode below follows the
                    // same rule.
                    if (!Enum.TryParse(s.Value, true, out DisplayMode mode))
                    {
                        mode = DisplayMode.Default;
                    }
                    Printer.SetPageFormat(mode);
                    continue;
                }
                if (name == StringDecryptor.Get(1314558874))
                {
                    if (!Enum.TryParse(s.Value, true, out CopiesMode copies))
                    {
                        copies = CopiesMode.Default;
                    }
                    Printer.SetCopiesMode(copies);
                    continue;
                }
                if (name == StringDecryptor.Get(1314556363))
                {
                    // An empty format name is ignored, leaving any earlier setting in place.
                    if (s.Value != string.Empty)
                        Printer.SetPageFormatName(s.Value);
                    continue;
                }
                if (name == StringDecryptor.Get(1314585136))
                {
                    isPrinterReady = s.Value == "True";
                }
            }
        }

        /// <summary>
        /// Walks the whole tree recursively and hands each Elements list to ParseDataSources with
        /// no parent. It does not descend into that list itself, so nested Elements wrappers are
        /// left to ParseDataSources.
        /// </summary>
        private void ParseNodes(ReportLayout Report, XmlNodeList Nodes)
        {
            foreach (XmlNode node in Nodes)
            {
                string name = node.Name;
                switch (name)
                {
                    case "Report":
                        ParseNodes(Report, node.ChildNodes);
                        break;
                    case "Elements":
                        ParseDataSources(Report, node.ChildNodes, null);
                        break;
                    default: ParseNodes(Report, node.ChildNodes); break;
                }
            }
        }

        /// <summary>
        /// Only the first node of Nodes is read as the report root. Its attributes are applied
        /// first because later style and geometry parsing relies on ReportUnit.
        /// </summary>
        private void ParseReportRoot(ReportLayout Report, XmlNodeList Nodes)
        {
            XmlNode report = Nodes[0];
            ParseReportAttributes(Report, report.Attributes);

            string name;
            foreach (XmlNode node in report.ChildNodes)
            {
                name = node.Name;
                if (name == StringDecryptor.Get(1314585329))
                {
                    // Each entry needs both the RowBand attribute and the id attribute; children
                    // lacking either are skipped. int.Parse throws on a non-integer band.
                    Report.Entries = new List<DataItemDescriptor>();
                    foreach (XmlNode t in node.ChildNodes)
                    {
                        string band = GetAttributeValue(t, "RowBand");
                        string textfromcolumn = GetAttributeValue(t, StringDecryptor.Get(1314556002));
                        if (band != null && textfromcolumn != null)
                        {
                            Report.Entries.Add(new DataItemDescriptor(textfromcolumn, int.Parse(band)));
                        }
                    }
                    continue;
                }
                if (name == StringDecryptor.Get(1314585319))
                {
                    AttributeBag rowAttribs = new AttributeBag();
                    AttributeBag columnAttribs = new AttributeBag();
                    foreach (XmlAttribute a in node.Attributes)
                    {
                        // An attribute without a Column. or Row. prefix is passed to both bags.
                        // Prefixed attributes go only to the bag with the matching prefix, which
                        // is handed on as the last argument.
                        if (!a.Name.StartsWith("Column."))
                            ParseStyleAttribute(rowAttribs, a, string.Empty, Report.ReportUnit, "Row.");
                        if (!a.Name.StartsWith("Row."))
                            ParseStyleAttribute(columnAttribs, a, string.Empty, Report.ReportUnit, "Column.");
                        if (a.Name == "DefaultBandSection" && a.Value == "NoSection")
                            Report.IsEnabled = false;
                    }
                    // Empty bags leave the existing default and current styles unchanged.
                    if (rowAttribs.Count > 0)
                        Report.DefaultStyle = rowAttribs;
                    if (columnAttribs.Count > 0)
                        Report.CurrentStyle = columnAttribs;
                    continue;
                }
                if (name == "Footers")
                {
                    ParseReportItems(Report, node.ChildNodes, null, null);
                    continue;
                }
                if (name == "BandSectionDefs")
                {
                    foreach (XmlNode c in node.ChildNodes)
                    {
                        AttributeBag bandAttribs = new AttributeBag();
                        // A definition without an id attribute is stored under the empty string.
                        string columnID = string.Empty;
                        foreach (XmlAttribute a in c.Attributes)
                        {
                            name = a.Name;
                            if (name == StringDecryptor.Get(1314556002))
                            {
                                columnID = a.Value;
                                continue;
                            }
                            if (name == StringDecryptor.Get(1314585222) || name == StringDecryptor.Get(1314571632))
                            {
                                continue;
                            }
                            ParseStyleAttribute(bandAttribs, a, string.Empty, Report.ReportUnit, null);
                        }
                        Report.LayoutsByName.Add(columnID, bandAttribs);
                    }
                }
            }
            // This pass runs after the loop, so styles, footers and band-section definitions are
            // already set when data sources are parsed.
            ParseNodes(Report, report.ChildNodes);
        }

        /// <summary>
        /// Builds a unique path in the system temp folder. Every invalid file-name character is
        /// replaced by '_', and a new Guid is appended before the extension, so repeated calls with
        /// the same name don't collide.
        /// </summary>
        private static string BuildTempFilePath(string symbol, string fileName, string extension)
        {
            int index;
            while ((index = fileName.IndexOfAny(Path.GetInvalidFileNameChars())) >= 0)
            {
                // Replace changes every occurrence of the found character, and the loop continues
                // until IndexOfAny finds none.
                fileName = fileName.Replace(fileName[index], '_');
            }
            return Path.GetTempPath() + string.Format(StringDecryptor.Get(1314571619), fileName, symbol) + Guid.NewGuid() + extension;
        }

        private static bool ParseBool(string text, bool defaultValue)
        {
            // Null yields the default. Otherwise only the exact text "True" is true, so "true" or
            // "1" give false.
            return text == null ? defaultValue : text == "True";
        }

        /// <summary>
        /// Picks the list entry whose position equals ReportType from a comma-separated list. An
        /// "n=value" entry resets the counter to n, and later entries continue from there. Example:
        /// "A,B,5=C,D" gives A=0, B=1, C=5 and D=6, so ReportType 6 returns "D". An index with no
        /// entry returns null, and if an index occurs twice the later entry wins.
        /// </summary>
        private static string GetListItemAt(string configValue, int ReportType, string separator)
        {
            string[] values = configValue.Split(new char[] { ',' });
            int i = 0;
            string res = null;
            foreach (string ss in values)
            {
                string[] ss1 = ss.Split(new char[] { '=' });
                string xx;
                if (ss1.Length > 1)
                {
                    i = Utils.ParseInt(StringDecryptor.Get(1314581091), ss1[0], separator);
                    xx = ss1[1];
                }
                else
                {
                    xx = ss;
                }
                if (i == ReportType) res = xx;
                i++;
            }
            return res;
        }
        #endregion

        #region Model

        /// <summary>
        /// Reads and writes the currentPage field directly.
        /// </summary>
        public int ReportID
        {
            get
            {
                return currentPage;
            }
            set
            {
                currentPage = value;
            }
        }

        /// <summary>
        /// Reads the horizontal DPI of a screen graphics context once and keeps it in cachedDpi;
        /// zero marks it as not yet read. If the reading is still zero, 96 is returned.
        /// </summary>
        private static float GetScreenDpi()
        {
            if (cachedDpi == 0)
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    cachedDpi = g.DpiX;
                }
            }
            return cachedDpi != 0 ? cachedDpi : 96;
        }

        /// <summary>
        /// Without a Bridge, this method and GetHeight return FallbackSize; with one, each returns
        /// the value from its Bridge call.
        /// </summary>
        internal int GetWidth()
        {
            if (Bridge == null)
            {
                return FallbackSize;
            }
            else
            {
                return Bridge.GetLanguageId();
            }
        }
        internal int GetHeight()
        {
            if (Bridge == null)
            {
                return FallbackSize;
            }
            else
            {
                return Bridge.GetHostSessionId();
            }
        }

        private void ThrowIfNotReady(string caller)
        {
            // Callers pass their own name so the message identifies which operation ran before the
            // report was ready.
            if (!isGrouped) throw new Exception(string.Format(StringDecryptor.Get(1314571585), caller));
        }

        public bool IsWindowsClient
        {
            get
            {
                // With no Bridge, the client is treated as a Windows client.
                if (Bridge == null) return true;
                else
                    return Bridge.IsSpecificConnectionType();
            }
        }

        /// <summary>
        /// Looks up a registered data item by id and throws when none exists. Any exception raised
        /// here is written to the event log with id 6 and then rethrown unchanged.
        /// </summary>
        public DataItem GetDataItem(string DataItemId)
        {
            try
            {
                if (!dataItems.TryGetValue(DataItemId, out DataItem dataItem))
                {
                    throw new Exception(string.Format(StringDecryptor.Get(1314571523), DataItemId));
                }

                return dataItem;
            }
            catch (Exception exception)
            {
                WriteEventLog(exception.Message, EventLogEntryType.Error, 6);
                throw;
            }
        }
        private DataBand FindDataField(string DataItemId, string ControlId)
        {
            return GetDataItem(DataItemId).FindTotalLine(ControlId);
        }
        /// <summary>
        /// Resolves a control in three steps: data item, then its total line by ControlId, then the
        /// control by AddDataItemId. If the last lookup finds nothing, it throws with all three ids
        /// in the message.
        /// </summary>
        private ControlInfo FindControl(string DataItemId, string ControlId, string AddDataItemId)
        {

            if (FindDataField(DataItemId, ControlId).ControlsByName.TryGetValue(AddDataItemId, out ControlInfo result))
            {
                return result;
            }

            throw new Exception(String.Format(StringDecryptor.Get(1314571726), AddDataItemId, DataItemId, ControlId));
        }
        /// <summary>
        /// Sets the numbered total on the data item. Failures, including an unknown data item, are
        /// logged with event id 5 and then rethrown.
        /// </summary>
        public void AddTotal(string DataItemId, int TotalNo, decimal Number)
        {
            try
            {
                GetDataItem(DataItemId).SetTotal(TotalNo, Number);
            }
            catch (Exception exception)
            {
                WriteEventLog(exception.Message, EventLogEntryType.Error, 5);
                throw;
            }
        }
        private bool CanExportData()
        {
            return false;
        }
        #endregion
    }
}

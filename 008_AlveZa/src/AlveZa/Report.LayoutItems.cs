/*
 * Turns the item markup of a report definition into FieldMap items attached to data sections, and
 * into ReportGroup entries when no data item is named. LoadItems walks the XML nodes, reads
 * placement, size, name and type, and sends the remaining attributes through AddStyleAttribute
 * into a PrinterDevice. Table nodes go to BuildTableRows, which lays out rows and cells and can
 * add alternate and secondary variants of each cell. LinkItems places each item under its parent
 * with clipping, and the last three methods read data-item settings and group definitions into the
 * definition's lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using AlveZa.Controls;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Splits a comma list into a name part, a size and trailing style parts, and stores each
        /// under its own key in properties. With a non-empty prefix the raw value is copied under
        /// prefix plus the attribute name instead. Example "A, B, 12, X": "A" starts the name, "B"
        /// fails the regex and is appended with a separator, "12" matches and stores the size, and
        /// "X" is then checked against the style values.
        /// </summary>
        private static void AddScaledAttribute(PrinterDevice properties, XmlAttribute attribute, string prefix, string fontName, float fontSize)
        {
            // With a prefix the value is copied unchanged, so the size and unit conversion below
            // only runs for unprefixed attributes.
            if (prefix != string.Empty)
            {
                properties.AddOrThrow(prefix + attribute.Name, attribute.Value);
                return;
            }

            // Parts are trimmed so the spaces after the commas don't reach the regex or the style
            // comparisons.
            string[] parts = attribute.Value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }

            string family = string.Empty;
            int index = 0;
            for (; index < parts.Length; index++)
            {
                // The first part is never tested against the size pattern, so it always starts the
                // name even if it looks like a number.
                if (index > 0)
                {
                    Match match = Regex.Match(parts[index], StringLookup.gp(1335202127));
                    if (match.Success)
                    {
                        // The number is parsed with the invariant culture, so the decimal
                        // separator is always '.'. Each unit suffix then applies its own fixed
                        // factor to points before the size is stored.
                        float size = float.Parse(match.Groups[StringLookup.gp(1335165390)].Value, CultureInfo.InvariantCulture);
                        string unit = match.Groups[StringLookup.gp(1335173543)].Value;
                        // Example: a size of 2 with the first suffix becomes 2 × 28.346457 =
                        // 56.692914. A unit that matches none of the three suffixes leaves the
                        // parsed number unchanged.
                        if (unit == StringLookup.gp(1335201943))
                            size *= 28.346457f;
                        else if (unit == StringLookup.gp(1335172746))
                            size *= 2.8346457f;
                        else if (unit == StringLookup.gp(1335201950))
                            size *= 72f;
                        properties.AddOrThrow(prefix + StringLookup.gp(1335180395), size.ToString(CultureInfo.InvariantCulture));
                        break;
                    }
                }
                // Every part after the first is joined to the name with a looked-up separator.
                if (index != 0)
                    family += StringLookup.gp(1335174952);
                family += parts[index];
            }
            // The name is stored even when no part matched the size pattern; the loop then ran to
            // the end and the name holds every part.
            properties.AddOrThrow(prefix + StringLookup.gp(1335180410), family);

            // This skips the part that held the size. When no size matched, index is already past
            // the end and the style loop does nothing.
            index++;
            for (; index < parts.Length; index++)
            {
                // Parts that start with this prefix (compared on the lower-cased text) lose their
                // first six characters before the style comparisons. Each matching style stores
                // the same looked-up value under its own key.
                if (parts[index].ToLower().StartsWith(StringLookup.gp(1335201925)))
                    parts[index] = parts[index].Substring(6);

                string style = parts[index];
                if (style == StringLookup.gp(1335175348))
                    properties.AddOrThrow(prefix + StringLookup.gp(1335180372), StringLookup.gp(1335223549));
                else if (style == StringLookup.gp(1335175298))
                    properties.AddOrThrow(prefix + StringLookup.gp(1335174032), StringLookup.gp(1335223549));
                else if (style == StringLookup.gp(1335202032))
                    properties.AddOrThrow(prefix + StringLookup.gp(1335174100), StringLookup.gp(1335223549));
                else if (style == StringLookup.gp(1335175314))
                    properties.AddOrThrow(prefix + StringLookup.gp(1335174088), StringLookup.gp(1335223549));
            }
        }

        /// <summary>
        /// Turns one XML attribute into zero, one or more entries in properties, mapping the
        /// attribute name to the keys and value formats the items use. Lengths are parsed with the
        /// report unit. Names that LoadItems and BuildTableRows read themselves are ignored here.
        /// </summary>
        private void AddStyleAttribute(PrinterDevice properties, XmlAttribute attribute, string prefix, Utils.Unit unit, string removeText)
        {
            // removeText is stripped from the name unless the name is exactly removeText, so an
            // attribute whose whole name is removeText keeps it.
            string name = removeText == null || attribute.Name == removeText ? attribute.Name : attribute.Name.Replace(removeText, string.Empty);

            // These six names are skipped. Among them are the point, size and type attributes that
            // LoadItems parses and the dimension that BuildTableRows reads, so none of these
            // values lands in the properties twice.
            if (name == StringLookup.gp(1335202016) ||
                name == StringLookup.gp(1335202003) ||
                name == StringLookup.gp(1335202009) ||
                name == StringLookup.gp(1335201991) ||
                name == StringLookup.gp(1335201811) ||
                name == StringLookup.gp(1335201855))
            {
                return;
            }

            // This entry is kept only when Env is set; otherwise it is dropped without an error.
            if (name == StringLookup.gp(1335173445))
            {
                if (Env != null)
                    properties.AddOrThrow(prefix + name, attribute.Value);
            }
            else if (name == StringLookup.gp(1335171236))
            {
                // Unprefixed attributes with this name are dropped, because callers read that
                // attribute themselves as the item name. Under a prefix, for nested nodes, it is
                // kept.
                if (prefix != string.Empty)
                    properties.AddOrThrow(prefix + name, attribute.Value);
            }
            else if (name == StringLookup.gp(1335176599))
            {
                // This attribute is split into name, size and style keys by AddScaledAttribute.
                AddScaledAttribute(properties, attribute, prefix, Printer.FontName, Printer.FontSize);
            }
            else if (name == StringLookup.gp(1335173838))
            {
                // The value must name a ShapeType member, and Enum.Parse throws ArgumentException
                // for any other text. The member's integer value then indexes
                // PropertyName.ShapeTypes.
                properties.AddOrThrow(prefix + name, PropertyName.ShapeTypes[(int)Enum.Parse(typeof(ShapeType), attribute.Value)]);
            }
            else if (name == StringLookup.gp(1335201843) || name == StringLookup.gp(1335201793))
            {
                // The value is split at its first uppercase character after index 0. "abCd" gives
                // split 2, storing "Cd" and "ab". With no later uppercase letter, split equals the
                // length, so the first key gets an empty string and the second gets the whole
                // value.
                int split = 1;
                for (; split < attribute.Value.Length; split++)
                {
                    if (char.IsUpper(attribute.Value[split]))
                        break;
                }
                // These two keys are stored without the prefix, unlike the other branches.
                properties.AddOrThrow(StringLookup.gp(1335173806), attribute.Value.Substring(split));
                properties.AddOrThrow(StringLookup.gp(1335173774), attribute.Value.Substring(0, split));
            }
            else if (name == StringLookup.gp(1335201905))
            {
                // Expects at least four comma-separated values, one for each of the four keys
                // below; fewer makes values[i] throw IndexOutOfRangeException.
                string[] values = attribute.Value.Split(',');
                string[] keys =
                {
                    StringLookup.gp(1335173553),
                    StringLookup.gp(1335180351),
                    StringLookup.gp(1335174117),
                    StringLookup.gp(1335173904)
                };
                for (int i = 0; i < keys.Length; i++)
                {
                    // Values equal to this marker are skipped, so that side gets no entry and
                    // keeps whatever default applies later.
                    if (values[i] != StringLookup.gp(1335165058))
                    {
                        float value = Utils.ParseUnit(keys[i], values[i], unit, string.Empty);
                        properties.AddOrThrow(prefix + keys[i], value.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            else
            {
                properties.AddOrThrow(prefix + name, attribute.Value);
            }
        }

        /// <summary>
        /// Returns the PrinterDevice that definition.OptionsByName holds under the option name
        /// stored in properties at key. If either lookup misses, it returns fallback.
        /// </summary>
        private static PrinterDevice FindSection(ReportDefinition definition, PrinterDevice properties, string key, PrinterDevice fallback)
        {
            string optionName;
            PrinterDevice found;
            if (properties.TryGetValue(key, out optionName) && definition.OptionsByName.TryGetValue(optionName, out found))
                return found;
            return fallback;
        }

        /// <summary>
        /// Copies into target only the keys it lacks, so a value already present always wins.
        /// Called several times in a row, the first source to supply a key decides its value. One
        /// looked-up key is never copied.
        /// </summary>
        private static void MergeProperties(PrinterDevice target, PrinterDevice source)
        {
            if (source == null)
                return;

            foreach (KeyValuePair<string, string> pair in source)
            {
                if (pair.Key != StringLookup.gp(1335174134) && !target.ContainsKey(pair.Key))
                    target.AddOrThrow(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Fits a cell item to its share of the row and table. Width is scaled by the cell's share
        /// of the row width, and height by the row's share of the table height.
        /// </summary>
        private void ApplyItemScale(FieldMap item, float cellWidth, float rowWidth, float rowHeight, float tableHeight, float offsetX, int rowCount)
        {
            // Example: cell width 30 in a row totalling 120 turns a box width of 200 into 50.
            item.BoxWidth *= cellWidth / rowWidth;
            item.Left += offsetX;
            // Default padding is added only for sides whose parameter the item doesn't already
            // set.
            if (item.GetParameterValue(StringLookup.gp(1335173553)) == null)
                item.PaddingLeft++;
            if (item.GetParameterValue(StringLookup.gp(1335180351)) == null)
                item.LeftPadding++;
            item.BoxHeight *= rowHeight / tableHeight;
            // Rotation2 is set to the already scaled height, so this step must come after the
            // height scaling.
            item.Rotation2 = item.BoxHeight;
            // The extra top padding applies only when the table has more than one row.
            if (rowCount > 1 && item.GetParameterValue(StringLookup.gp(1335174117)) == null)
                item.PaddingTop += 0.5f;
        }

        /// <summary>
        /// Builds a table from child nodes of the element name checked below: their rows and cells
        /// are read from the XML first, then turned into FieldMap items. Row heights are summed
        /// into tableHeight and cell widths into each row width, so every row and cell gets its
        /// share of the table's box. The table is linked through LinkItems, but rows and cells are
        /// attached with section.AddItem directly.
        /// </summary>
        private void BuildTableRows(ReportDefinition definition, string name, XmlNodeList nodes, string dataItemName, string sectionName, FieldMap parent, PointF position, SizeF size, PrinterDevice properties)
        {
            DataSection section = GetDataItemSection(dataItemName, sectionName);
            // Looks up three optional styles through the table's own properties; each stays null
            // when the table names none.
            PrinterDevice tableStyle = FindSection(definition, properties, StringLookup.gp(1335201891), null);
            PrinterDevice tableSecondaryStyle = FindSection(definition, properties, StringLookup.gp(1335201875), null);
            PrinterDevice tableAlternateStyle = FindSection(definition, properties, StringLookup.gp(1335201856), null);

            foreach (XmlNode node in nodes)
            {
                // Nodes with another name, or without children, are skipped.
                if (node.Name != StringLookup.gp(1335203764) || node.ChildNodes == null)
                    continue;

                float tableHeight = 0f;
                var rows = new List<ControlGroup>();
                foreach (XmlNode rowNode in node.ChildNodes)
                {
                    var cells = new List<ControlInfo>();
                    float rowHeight = 0f;
                    string rowName = null;
                    var rowProperties = new PrinterDevice();
                    foreach (XmlAttribute attribute in rowNode.Attributes)
                    {
                        if (attribute.Name == StringLookup.gp(1335171236))
                        {
                            rowName = attribute.Value;
                        }
                        else if (attribute.Name == StringLookup.gp(1335202016))
                        {
                            // Only rows that carry this attribute add to tableHeight. If no row
                            // sets it, tableHeight stays 0 and the float divisions by it below
                            // give NaN or infinity instead of throwing.
                            rowHeight = Utils.ParseFloat(StringLookup.gp(1335202016), attribute.Value, string.Empty);
                            tableHeight += rowHeight;
                        }
                        else
                        {
                            AddStyleAttribute(rowProperties, attribute, string.Empty, definition.ReportUnit, null);
                        }
                    }

                    if (rowNode.ChildNodes != null)
                    {
                        foreach (XmlNode cellsNode in rowNode.ChildNodes)
                        {
                            if (cellsNode.Name != StringLookup.gp(1335203745) || cellsNode.ChildNodes == null)
                                continue;

                            foreach (XmlNode cellNode in cellsNode.ChildNodes)
                            {
                                float cellWidth = 0f;
                                var cellProperties = new PrinterDevice();
                                string cellName = null;
                                bool hasStyle = false;
                                foreach (XmlAttribute attribute in cellNode.Attributes)
                                {
                                    if (attribute.Name == StringLookup.gp(1335171236))
                                    {
                                        cellName = attribute.Value;
                                    }
                                    else if (attribute.Name == StringLookup.gp(1335202016))
                                    {
                                        cellWidth = Utils.ParseFloat(StringLookup.gp(1335202016), attribute.Value, string.Empty);
                                    }
                                    else
                                    {
                                        // Records that the cell sets this key as an attribute, so
                                        // the same key found in a child node below is ignored and
                                        // isn't added twice.
                                        if (attribute.Name == StringLookup.gp(1335173731))
                                            hasStyle = true;
                                        AddStyleAttribute(cellProperties, attribute, string.Empty, definition.ReportUnit, null);
                                    }
                                }

                                XmlNode content = null;
                                if (cellNode.ChildNodes != null)
                                {
                                    foreach (XmlNode child in cellNode.ChildNodes)
                                    {
                                        if (child.Name == StringLookup.gp(1335203757))
                                        {
                                            // Style children count only when the cell has no such
                                            // attribute. Matching attributes from every style
                                            // child are added, one entry each.
                                            if (hasStyle || child.ChildNodes == null)
                                                continue;

                                            foreach (XmlNode styleNode in child.ChildNodes)
                                            {
                                                foreach (XmlAttribute styleAttribute in styleNode.Attributes)
                                                {
                                                    if (styleAttribute.Name == StringLookup.gp(1335203827))
                                                        cellProperties.AddOrThrow(StringLookup.gp(1335173731), styleAttribute.Value);
                                                }
                                            }
                                        }
                                        else if (child.Name == StringLookup.gp(1335203714))
                                        {
                                            content = child;
                                        }
                                    }
                                }
                                // Every cell starts with the whole table's position and size.
                                // ApplyItemScale later shrinks and shifts the item created from
                                // it.
                                cells.Add(new ControlInfo(cellName, new RectangleF(position.X, position.Y, size.Width, size.Height), cellProperties, cellWidth, content));
                            }
                        }
                    }
                    rows.Add(new ControlGroup(rowName, rowProperties, cells, rowHeight));
                }

                // The table item is created with the unadjusted position. LinkItems adds the
                // parent offset itself, so the local position is moved only after this call.
                var table = new FieldMap(Printer, name, StringLookup.gp(1335202129), position.X, position.Y, size.Width, size.Height, properties, false);
                LinkItems(dataItemName, sectionName, parent, table, false);
                if (parent != null)
                {
                    // Rows are placed with this adjusted position, because they are attached with
                    // section.AddItem and don't get LinkItems' offset.
                    position.X += parent.Left;
                    position.Y += parent.Top;
                }

                foreach (ControlGroup row in rows)
                {
                    // rowWidth sums the cell values later passed to ApplyItemScale as cellWidth,
                    // so each cell gets its share. offsetX moves each cell to the right of the
                    // ones before it.
                    float rowWidth = 0f;
                    float offsetX = 0f;
                    foreach (ControlInfo cell in row.Controls)
                    {
                        rowWidth += cell.Height2;
                    }

                    // The row's height is its share of the table height; with heights 10 and 30
                    // and a table size height of 80, the rows get 20 and 60.
                    var rowItem = new FieldMap(Printer, row.Name4, StringLookup.gp(1335202155), position.X, position.Y, size.Width, size.Height * row.Height3 / tableHeight, row.Properties, false);
                    // This key is removed after the row item is built with it, so the cells that
                    // merge row.Properties below don't inherit it.
                    if (row.Properties.ContainsKey(StringLookup.gp(1335173980)))
                        row.Properties.Remove(StringLookup.gp(1335173980));
                    section.AddItem(table, rowItem);

                    // If any cell in the row has an alternate or secondary style, every cell in
                    // that row gets the matching variant, so the row stays complete.
                    bool anyCellAlternate = false;
                    bool anyCellSecondary = false;
                    foreach (ControlInfo cell in row.Controls)
                    {
                        anyCellAlternate |= FindSection(definition, cell.Properties, StringLookup.gp(1335201856), null) != null;
                        anyCellSecondary |= FindSection(definition, cell.Properties, StringLookup.gp(1335201875), null) != null;
                    }

                    foreach (ControlInfo cell in row.Controls)
                    {
                        // Merge order sets precedence: the cell's own values, then the row, then
                        // the table properties, then the row style or, if the row has none, the
                        // table style.
                        MergeProperties(cell.Properties, row.Properties);
                        PrinterDevice rowStyle = FindSection(definition, row.Properties, StringLookup.gp(1335201891), null);
                        MergeProperties(cell.Properties, properties);
                        MergeProperties(cell.Properties, rowStyle ?? tableStyle);
                        if (parent != null)
                        {
                            // Cells are attached with section.AddItem directly rather than through
                            // LinkItems, so the parent offset has to be applied here.
                            cell.Bounds.X += parent.Left;
                            cell.Bounds.Y += parent.Top;
                        }

                        // The cell item is created with the unscaled table-sized bounds.
                        // ApplyItemScale then gives it its real size and offset.
                        var item = new FieldMap(Printer, cell.Text4, StringLookup.gp(1335202141), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, cell.Properties, true);
                        ApplyItemScale(item, cell.Height2, rowWidth, row.Height3, tableHeight, offsetX, rows.Count);
                        section.AddItem(rowItem, item);
                        // Child items are loaded before the variants are created, so the variants
                        // below can share the loaded children.
                        if (cell.Node != null)
                            LoadItems(definition, cell.Node.ChildNodes, dataItemName, sectionName, item);

                        PrinterDevice rowAlternate = FindSection(definition, row.Properties, StringLookup.gp(1335201856), null);
                        PrinterDevice cellAlternate = FindSection(definition, cell.Properties, StringLookup.gp(1335201856), null);
                        // A variant is made when any cell in the row, this cell, the row or the
                        // table names an alternate style.
                        if (anyCellAlternate || cellAlternate != null || rowAlternate != null || tableAlternateStyle != null)
                        {
                            // The copy already carries the merged row, table and style values, so
                            // the alternate style only fills keys that are still missing.
                            var alternateProperties = new PrinterDevice(cell.Properties);
                            MergeProperties(alternateProperties, row.Properties);
                            MergeProperties(alternateProperties, properties);
                            // The cell's own alternate style comes first; otherwise the row's is
                            // used, and then the table's.
                            if (cellAlternate == null)
                                MergeProperties(alternateProperties, rowAlternate ?? tableAlternateStyle);
                            else
                                MergeProperties(alternateProperties, cellAlternate);

                            var alternateItem = new FieldMap(Printer, StringLookup.gp(1335203810) + cell.Text4, StringLookup.gp(1335202141), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, alternateProperties, true);
                            ApplyItemScale(alternateItem, cell.Height2, rowWidth, row.Height3, tableHeight, offsetX, rows.Count);
                            section.AddAlternateItem(rowItem, alternateItem);
                            // Assigned after LoadItems has filled item, so the alternate variant
                            // gets the same children as the main cell.
                            alternateItem.Children = item.Children;
                        }

                        PrinterDevice rowSecondary = FindSection(definition, row.Properties, StringLookup.gp(1335201875), null);
                        PrinterDevice cellSecondary = FindSection(definition, cell.Properties, StringLookup.gp(1335201875), null);
                        // Secondary variants follow the same rules as the alternate ones above,
                        // using the secondary style key.
                        if (anyCellSecondary || cellSecondary != null || rowSecondary != null || tableSecondaryStyle != null)
                        {
                            var secondaryProperties = new PrinterDevice(cell.Properties);
                            MergeProperties(secondaryProperties, row.Properties);
                            MergeProperties(secondaryProperties, properties);
                            if (cellSecondary == null)
                                MergeProperties(secondaryProperties, rowSecondary ?? tableSecondaryStyle);
                            else
                                MergeProperties(secondaryProperties, cellSecondary);

                            var secondaryItem = new FieldMap(Printer, StringLookup.gp(1335203823) + cell.Text4, StringLookup.gp(1335202141), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, secondaryProperties, true);
                            ApplyItemScale(secondaryItem, cell.Height2, rowWidth, row.Height3, tableHeight, offsetX, rows.Count);
                            section.AddSecondaryItem(rowItem, secondaryItem);
                            secondaryItem.Children = item.Children;
                        }

                        // Uses the main item's already scaled width, so the next cell starts where
                        // this one ends.
                        offsetX += item.BoxWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Expects "x,y" with at least two comma-separated parts; each is parsed with the report
        /// unit.
        /// </summary>
        private PointF ParsePointAttribute(XmlAttribute attribute, Utils.Unit unit)
        {
            var point = new PointF();
            string[] values = attribute.Value.Split(',');
            point.X = Utils.ParseUnit(StringLookup.gp(1335174408), values[0], unit, string.Empty);
            point.Y = Utils.ParseUnit(StringLookup.gp(1335174512), values[1], unit, string.Empty);
            return point;
        }

        private SizeF ParseSizeAttribute(XmlAttribute attribute, Utils.Unit unit)
        {
            var size = new SizeF();
            string[] values = attribute.Value.Split(',');
            size.Width = Utils.ParseUnit(StringLookup.gp(1335203797), values[0], unit, string.Empty);
            size.Height = Utils.ParseUnit(StringLookup.gp(1335203805), values[1], unit, string.Empty);
            return size;
        }

        /// <summary>
        /// Flattens nested child nodes into properties. The key prefix grows by the node name and a
        /// separator at each level, so attribute c of node B inside node A gets A, separator, B,
        /// separator, c. Two attribute names are skipped at every level.
        /// </summary>
        private void AddNodeAttributes(ReportDefinition definition, XmlNodeList nodes, PrinterDevice properties, string prefix, Utils.Unit unit)
        {
            if (nodes == null)
                return;

            foreach (XmlNode node in nodes)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    string attributeName = attribute.Name;
                    if (attributeName != StringLookup.gp(1335202009) && attributeName != StringLookup.gp(1335202003))
                        AddStyleAttribute(properties, attribute, prefix + node.Name + StringLookup.gp(1335171843), unit, null);
                }
                AddNodeAttributes(definition, node.ChildNodes, properties, prefix + node.Name + StringLookup.gp(1335171843), unit);
            }
        }

        /// <summary>
        /// Adds item to the section, at top level when parent is null and under parent otherwise.
        /// insert is passed only in the top-level case.
        /// </summary>
        private void LinkItems(string dataItemName, string sectionName, FieldMap parent, FieldMap item, bool insert)
        {
            try
            {
                DataSection section = GetDataItemSection(dataItemName, sectionName);
                if (parent == null)
                {
                    section.AddItem(item, insert);
                }
                else
                {
                    // The item's coordinates are relative to the parent, so the parent's position
                    // is added first and the clipping below works in section coordinates.
                    item.Left += parent.Left;
                    item.Top += parent.Top;
                    // Example: parent Left 10 and BoxWidth 100, with the item moved to Left 15,
                    // caps the item width at 10 + 100 − 15 = 95. Height is capped at the parent's
                    // bottom edge in the same way.
                    if (item.BoxWidth > parent.Left + parent.BoxWidth - item.Left)
                        item.BoxWidth = parent.Left + parent.BoxWidth - item.Left;
                    if (item.BoxHeight > parent.Top + parent.BoxHeight - item.Top)
                        item.BoxHeight = parent.Top + parent.BoxHeight - item.Top;
                    section.AddItem(parent, item);
                }
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the section is replaced by an Exception whose
                // formatted message names the control, the data item and the section.
                throw new Exception(string.Format(StringLookup.gp(1335203781), item.ControlName, dataItemName, sectionName));
            }
        }

        /// <summary>
        /// Reads each node's attributes into a position, size, name, type and style properties,
        /// then creates the item by type. Table nodes go to BuildTableRows. One type serializes its
        /// inner XML into a property. Other types flatten their child attributes and become a
        /// ReportGroup when dataItemName is null, or are linked into the section otherwise. Table
        /// cells call back into this method for their content.
        /// </summary>
        private void LoadItems(ReportDefinition definition, XmlNodeList nodes, string dataItemName, string sectionName, FieldMap parent)
        {
            foreach (XmlNode node in nodes)
            {
                XmlAttributeCollection attributes = node.Attributes;
                var size = default(SizeF);
                var position = default(PointF);
                // Nodes without a type attribute get this default type.
                string type = StringLookup.gp(1335202141);
                string name = null;
                var properties = new PrinterDevice();

                foreach (XmlAttribute attribute in attributes)
                {
                    string attributeName = attribute.Name;
                    if (attributeName == StringLookup.gp(1335201855))
                    {
                        position = ParsePointAttribute(attribute, definition.ReportUnit);
                    }
                    else if (attributeName == StringLookup.gp(1335201991))
                    {
                        size = ParseSizeAttribute(attribute, definition.ReportUnit);
                    }
                    else if (attributeName == StringLookup.gp(1335171236))
                    {
                        name = attribute.Value;
                    }
                    else if (attributeName == StringLookup.gp(1335201811))
                    {
                        string value = attribute.Value;
                        string[] prefixedTypes =
                        {
                            StringLookup.gp(1335203706),
                            StringLookup.gp(1335203688),
                            StringLookup.gp(1335203678),
                            StringLookup.gp(1335203660),
                            StringLookup.gp(1335203490),
                            StringLookup.gp(1335203472),
                            StringLookup.gp(1335203576),
                            StringLookup.gp(1335203564),
                            StringLookup.gp(1335203462),
                            StringLookup.gp(1335203520),
                            StringLookup.gp(1335203385),
                            StringLookup.gp(1335203348)
                        };
                        // Type values in this list lose their first six characters and one other
                        // value loses its first two. Any other value is used as given, so the
                        // comparisons below see the shortened form.
                        if (Array.IndexOf(prefixedTypes, value) >= 0)
                            type = value.Substring(6);
                        else if (value == StringLookup.gp(1335203440))
                            type = value.Substring(2);
                        else
                            type = value;
                    }
                    else
                    {
                        AddStyleAttribute(properties, attribute, string.Empty, definition.ReportUnit, null);
                    }
                }

                if (type == StringLookup.gp(1335202129))
                {
                    BuildTableRows(definition, name, node.ChildNodes, dataItemName, sectionName, parent, position, size, properties);
                }
                else if (type == StringLookup.gp(1335175051))
                {
                    // The inner XML is serialized only when the node's attributes haven't already
                    // set this property.
                    if (!properties.ContainsKey(StringLookup.gp(1335229099)))
                    {
                        var settings = new XmlWriterSettings();
                        settings.Indent = true;
                        settings.NewLineHandling = NewLineHandling.Entitize;
                        var stream = new MemoryStream();
                        // The element name is built from the type through a format string. The
                        // node's inner XML is written raw after a text replacement, and
                        // NewLineHandling.Entitize turns line breaks inside text into character
                        // references.
                        XmlWriter writer = XmlWriter.Create(stream, settings);
                        writer.WriteStartElement(string.Format(StringLookup.gp(1335203426), type));
                        writer.WriteAttributeString(StringLookup.gp(1335203419), StringLookup.gp(1335203397));
                        writer.WriteRaw(node.InnerXml.Replace(StringLookup.gp(1335203254), StringLookup.gp(1335203261)));
                        writer.WriteEndElement();
                        writer.Flush();
                        // Flush pushes the buffered XML into the stream, and the rewind to 0 is
                        // needed because writing leaves the stream at its end. Without it
                        // ReadToEnd would return an empty string.
                        stream.Position = 0L;
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string text = reader.ReadToEnd();
                            properties.AddOrThrow(StringLookup.gp(1335229099), text);
                        }
                    }
                    LinkItems(dataItemName, sectionName, parent, new FieldMap(Printer, name, type, position.X, position.Y, size.Width, size.Height, properties, false), false);
                }
                else
                {
                    AddNodeAttributes(definition, node.ChildNodes, properties, string.Empty, definition.ReportUnit);
                    if (dataItemName == null)
                    {
                        if (!properties.ContainsKey(StringLookup.gp(1335173970)))
                            properties.AddOrThrow(StringLookup.gp(1335173970), StringLookup.gp(1335180450));
                        // Without a data item, the node becomes a group whose shape key is set
                        // from the type. Any existing entry for that key from the attributes meets
                        // this call too, so the attributes shouldn't set it.
                        properties.AddOrThrow(StringLookup.gp(1335173838), type == StringLookup.gp(1335203242) ? StringLookup.gp(1335173138) : StringLookup.gp(1335173200));
                        if (type.Contains(StringLookup.gp(1335175086)))
                            properties.AddOrThrow(StringLookup.gp(1335173870), StringLookup.gp(1335165058));

                        var group = new ReportGroup(new FieldMap(Printer, name, StringLookup.gp(1335180572), 0f, 0f, 0f, 0f, properties, false), definition.ReportUnit);
                        string lineWidth;
                        // For one type, the group is inset by half the parsed line width. Width 2
                        // gives an inset of 1, so position X and Y rise by 1 and size X and Y fall
                        // by 1.
                        float inset = type == StringLookup.gp(1335203242) && properties.TryGetValue(StringLookup.gp(1335173488), out lineWidth)
                            ? Utils.ParseFloat(StringLookup.gp(1335173488), lineWidth, string.Empty) / 2f
                            : 0f;
                        group.Position.X += inset;
                        group.Position.Y += inset;
                        group.Size.X -= inset;
                        group.Size.Y -= inset;
                        definition.Groups.Add(group);
                    }
                    else
                    {
                        LinkItems(dataItemName, sectionName, parent, new FieldMap(Printer, name, type, position.X, position.Y, size.Width, size.Height, properties, false), false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the requested names that appear in the allowed list, in requested order, joined
        /// with a looked-up separator, or null when none match. With allowed "a,b,c" and requested
        /// "c,x,a" the result is c, separator, a. Parts aren't trimmed, so " a" won't match "a".
        /// </summary>
        private static string IntersectFieldNames(string available, string requested)
        {
            // A marker value for available is replaced by a looked-up list before splitting.
            string[] allowed = (available == StringLookup.gp(1335180450) ? StringLookup.gp(1335203228) : available).Split(',');
            string[] names = requested.Split(',');
            string result = null;
            foreach (string name in names)
            {
                if (Array.IndexOf(allowed, name) >= 0)
                    result += result == null ? name : StringLookup.gp(1335174952) + name;
            }
            return result;
        }

        /// <summary>
        /// Fills the data item's key fields and field index map from its settings nodes.
        /// dataItemName must already be a key of DataItems.
        /// </summary>
        private void LoadDataItemSettings(XmlNodeList nodes, string dataItemName)
        {
            DataItem dataItem = DataItems[dataItemName];
            foreach (XmlNode node in nodes)
            {
                string nodeName = node.Name;
                if (nodeName == StringLookup.gp(1335203320))
                {
                    // Split is done on commas only, so any spaces remain part of the field names.
                    dataItem.KeyFields = node.InnerText.Split(',');
                }
                else if (nodeName == StringLookup.gp(1335203309))
                {
                    dataItem.FieldIndexes = new Dictionary<string, int>();
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        int index;
                        // Children whose text isn't an integer are skipped. A repeated name makes
                        // Dictionary.Add throw ArgumentException, and each matching node replaces
                        // the whole map.
                        if (int.TryParse(child.InnerText, out index))
                            dataItem.FieldIndexes.Add(child.Attributes[StringLookup.gp(1335171236)].Value, index);
                    }
                }
            }
        }

        /// <summary>
        /// Registers each child's name in FlagsByName and, when a list attribute is present, adds
        /// it to that list in ListsByName, creating the list on first use.
        /// </summary>
        private void LoadGroupDefinitions(ReportDefinition definition, XmlNode node)
        {
            if (!node.HasChildNodes)
                return;

            foreach (XmlNode child in node.ChildNodes)
            {
                string name = null;
                bool flag = false;
                string listName = null;
                foreach (XmlAttribute attribute in child.Attributes)
                {
                    string attributeName = attribute.Name;
                    if (attributeName == StringLookup.gp(1335173731))
                        name = attribute.Value;
                    else if (attributeName == StringLookup.gp(1335203274))
                        flag = attribute.Value != StringLookup.gp(1335203133);
                    else if (attributeName == StringLookup.gp(1335202164))
                        listName = attribute.Value;
                }

                // Children with an empty or missing name are skipped, and for a repeated name only
                // the first occurrence counts, including its list membership.
                if (!string.IsNullOrEmpty(name) && !definition.FlagsByName.ContainsKey(name))
                {
                    definition.FlagsByName.Add(name, flag);
                    if (listName != null)
                    {
                        List<string> names;
                        if (!definition.ListsByName.TryGetValue(listName, out names))
                        {
                            names = new List<string>();
                            definition.ListsByName.Add(listName, names);
                        }
                        names.Add(name);
                    }
                }
            }
        }
    }
}

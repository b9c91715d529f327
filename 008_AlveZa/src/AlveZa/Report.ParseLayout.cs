/*
 * Turns an XML report layout into a ReportDefinition, the report's DataItems dictionary and its
 * Printer settings. ParseNodes walks the tree, sending layout element lists to ParseElements with
 * a null parent key and copying name/value pairs into ValuesByName. ParseElements recurses through
 * nested elements. Each data item it meets is built and registered by ParseDataItem, and its key
 * becomes the parent key for the elements beneath it, so sections and group entries attach to the
 * item registered just above them. ParseReportAttributes reads page, margin, font and output
 * options in two passes. The methods share DataItems, Printer, ready and suppressEmptyText, and
 * each DataItems[e] lookup needs that item already added.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Resources;
using DevExpress.Pdf;
using System.IO.Compression;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Dispatches on element name, with e as the DataItems key of the enclosing data item.
        /// Unmatched elements are classified by a type attribute: a prefixed type yields a kind
        /// that is either a new data item or a section added to item e. Anything else is just
        /// descended into. The method recurses for nesting, so a child list is always handled with
        /// the key of the nearest data item above it.
        /// </summary>
        private void ParseElements(ReportDefinition b, XmlNodeList c, string e)
        {
            string type, kind, itemName, name;
            foreach (XmlNode n in c)
            {
                name = n.Name;
                if (name == StringLookup.gp(1335203113))
                {
                    // These settings go to the current key e. They are not tied to a new item.
                    LoadDataItemSettings(n.ChildNodes, e);
                }
                else if (name == StringLookup.gp(1335203102))
                {
                    if (n.ChildNodes != null)
                    {
                        // Passes the same key down, so a wrapper element adds no level to the data
                        // item hierarchy.
                        ParseElements(b, n.ChildNodes, e);
                    }
                }
                else if (name == StringLookup.gp(1335203082))
                {
                    // Group entries replace the event list of item e, so e must already be in
                    // DataItems.
                    ParseGroupEntries(b, n.ChildNodes, e);
                }
                else if (name == StringLookup.gp(1335203194))
                {
                    // Group definitions are read only when IsAzure is set; otherwise the element
                    // and its children are skipped entirely.
                    if (IsAzure)
                    {
                        LoadGroupDefinitions(b, n);
                    }
                }
                else
                {
                    kind = null;
                    type = GetXmlAttribute(n, StringLookup.gp(1335201811));
                    // Nodes with either of these two type values are neither parsed nor descended
                    // into, and their whole subtree is ignored.
                    if (type != StringLookup.gp(1335203172) && type != StringLookup.gp(1335203160))
                    {
                        // A type shorter than 6 characters takes the other branch.
                        if (type != null && type.Length >= 6 && type.Substring(0, 6) == StringLookup.gp(1335202993))
                        {
                            // The kind is what remains after removing the 6-character prefix and
                            // the last 4 characters; a type of length 15 gives a kind of 5
                            // characters, taken from positions 6 to 10.
                            kind = type.Substring(6, type.Length - 6 - 4);
                            if (kind == StringLookup.gp(1335202503))
                            {
                                // The new item's name is returned and used as the key for its
                                // children, so nested sections and data items attach to it instead
                                // of to e.
                                var key = ParseDataItem(b, n, e);
                                if (n.ChildNodes != null)
                                {
                                    ParseElements(b, n.ChildNodes, key);
                                }
                            }
                            else
                            {
                                itemName = GetXmlAttribute(n, StringLookup.gp(1335171236));
                                // The width is read in the report's current unit, so ReportUnit
                                // must be set before sections are parsed.
                                var width = Utils.ParseUnit(StringLookup.gp(1335203004), GetXmlAttribute(n, StringLookup.gp(1335202960)),
                                    b.ReportUnit, itemName);
                                bool printSection = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335202946)), true);
                                bool keepTogether = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335203063)), false);
                                // Growing is on by default except for two specific kinds, which
                                // default to a fixed height unless the attribute says otherwise.
                                bool canGrow = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335203051)),
                                    !(kind == StringLookup.gp(1335225202) || kind == StringLookup.gp(1335225095)));
                                string condition = GetXmlAttribute(n, StringLookup.gp(1335203036));
                                string style = GetXmlAttribute(n, StringLookup.gp(1335174134));
                                bool newPageBefore = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335202875)), false);
                                bool newPageAfter = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335173892)), false);
                                bool canShrink = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335202859)), false);
                                string dataMemberName = GetXmlAttribute(n, StringLookup.gp(1335202003));
                                bool repeat = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335202817)), false);
                                bool resetPageNumber = ParseBoolOrDefault(GetXmlAttribute(n, StringLookup.gp(1335202937)), false);

                                string section;
                                section = GetXmlAttribute(n, StringLookup.gp(1335202927));
                                int sectionNo;
                                // A missing, empty or non-numeric section number falls back to 0.
                                if (string.IsNullOrEmpty(section) || !int.TryParse(section, out sectionNo))
                                    sectionNo = 0;

                                // The section starts with a height of 0f; only the width comes
                                // from the layout here.
                                var dataSection = new DataSection(itemName, kind, 0f, width, canShrink, canGrow, keepTogether,
                                    printSection, condition, style, newPageBefore, newPageAfter, dataMemberName, repeat,
                                    resetPageNumber, sectionNo);
                                try
                                {
                                    // An ArgumentException from inserting into item e is rethrown
                                    // as a general Exception naming both the data item key and the
                                    // section name.
                                    DataItems[e].InsertSection(itemName, dataSection);
                                }
                                catch (ArgumentException)
                                {
                                    throw new Exception(string.Format(StringLookup.gp(1335202887), e, itemName));
                                }
                                if (n.ChildNodes != null)
                                {
                                    foreach (XmlNode childNode in n.ChildNodes)
                                    {
                                        // Empty child elements are skipped, so an empty items
                                        // element leaves ready unchanged. The settings element
                                        // carries only attributes and is read all the same.
                                        if (!childNode.HasChildNodes && childNode.Name != StringLookup.gp(1335204849))
                                        {
                                            // Leaf children are skipped unless they are the
                                            // settings element. That element holds all its data in
                                            // attributes and has no children of its own.
                                            continue;
                                        }
                                        var nm = childNode.Name;
                                        if (nm == StringLookup.gp(1335203714))
                                        {
                                            // Items inside the section are loaded with the data
                                            // item key and section name, so the section must
                                            // already be inserted above.
                                            LoadItems(b, childNode.ChildNodes, e, itemName, null);
                                            if (GetXmlAttribute(n, StringLookup.gp(1335204839)) != null)
                                            {
                                                Utils.CalculateSha1Hash(childNode.OuterXml + StringLookup.gp(1335204823));
                                            }
                                            else
                                                ready = true;
                                        }
                                        else if (nm == StringLookup.gp(1335204849))
                                        {
                                            // Every attribute of the settings element is copied
                                            // into a new PrinterDevice by name and value. The
                                            // result replaces any settings the section had.
                                            var settings = new PrinterDevice();
                                            foreach (XmlAttribute attribute in childNode.Attributes)
                                            {
                                                settings.AddOrThrow(attribute.Name,
                                                    attribute.Value);
                                            }
                                            dataSection.Settings = settings;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (type == StringLookup.gp(1335203714))
                            {
                                // This return leaves the whole method, not just this node, so
                                // later siblings in the same list are not parsed in this call.
                                return;
                            }
                            if (n.ChildNodes != null)
                            {
                                // Types without the recognised prefix, including a null type, are
                                // treated as containers and descended into with the same key.
                                ParseElements(b, n.ChildNodes, e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always replaces the event list of item e with a new one, so a second group element for
        /// the same item drops the entries read from the first. Each child becomes one EventSink
        /// built from three attribute values, in document order.
        /// </summary>
        private void ParseGroupEntries(ReportDefinition b, XmlNodeList c, string e)
        {
            DataItems[e].Events = new List<EventSink>();
            foreach (XmlNode entry in c)
            {
                var entryName = GetXmlAttribute(entry, StringLookup.gp(1335171236));
                var entryType = GetXmlAttribute(entry, StringLookup.gp(1335173731));
                var entryValue = GetXmlAttribute(entry, StringLookup.gp(1335204800));

                DataItems[e].Events.Add(new EventSink(entryName, entryType, entryValue));
            }
        }

        /// <summary>
        /// Builds one DataItem from the attributes of node c and adds it to DataItems under its
        /// name, with item e as its parent (none when e is null). It then links the item into a
        /// chain among items of the same parent through the FirstChild property. It returns the
        /// name, which ParseElements uses as the key for the node's children.
        /// </summary>
        private string ParseDataItem(ReportDefinition b, XmlNode c, string e)
        {
            string name = null;
            int index = 0;
            int fieldCount = 0;
            bool printOnlyIfDetail = false;
            bool newPagePerRecord = false;
            bool pageOption = false;
            bool newPagePerGroup = false;
            string varName = null;
            string preScript = null;
            int parentIndex = 0;
            bool requestFlag = false;
            string[] groupFields = null;
            string[] calcFields = null;
            string requestFilterFields = null;
            string orderText = null;
            string keyFieldsText = null;
            string fieldIndexNames = null;
            string tableView = null;
            int[] totalFields = null;
            TotalVar[] totalVars = null;
            bool isSet = false;
            string dataItemLinkReference = null;
            string dataItemLink = null;
            int maxIteration = 0;
            string sourceText = null;
            string extraText = null;
            var parameterNames = new List<string>();
            bool temporary = false;
            bool indented = false;
            string siblingName = null;

            #region attributeloop
            // Only the first child element with this name is read; the loop breaks after it,
            // whether or not it has children.
            if (c.HasChildNodes)
            {
                foreach (XmlNode node in c.ChildNodes)
                {
                    if (node.Name == StringLookup.gp(1335203194))
                    {
                        if (!node.HasChildNodes)
                            break;
                        foreach (XmlNode childNode in node.ChildNodes)
                        {
                            // Each child of that element must carry this attribute. Its value is
                            // added to parameterNames in document order.
                            string parameterName = childNode.Attributes[StringLookup.gp(1335173731)].Value;
                            parameterNames.Add(parameterName);
                        }
                        break;
                    }
                }
            }

            foreach (XmlAttribute a in c.Attributes)
            {
                var attrName = a.Name;
                if (attrName == StringLookup.gp(1335204657))
                {
                    // A non-integer value leaves maxIteration at 0, since TryParse writes 0 on
                    // failure.
                    int.TryParse(a.Value, out maxIteration);
                }
                else if (attrName == StringLookup.gp(1335204616))
                {
                    dataItemLinkReference = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204646))
                {
                    dataItemLink = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204708))
                {
                    // This boolean attribute, and the others like it below, counts as true only
                    // when it exactly equals one fixed value. Any other text, including different
                    // casing, reads as false.
                    isSet = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204676))
                {
                    extraText = a.Value;
                }
                else if (attrName == StringLookup.gp(1335171236))
                {
                    name = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204543))
                {
                    printOnlyIfDetail = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335172246))
                {
                    newPagePerRecord = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204569))
                {
                    pageOption = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204375))
                {
                    newPagePerGroup = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204495))
                {
                    // The attribute must name the same parent as the enclosing element; a
                    // mismatch, including one where e is null, aborts parsing with an exception.
                    if (a.Value != e)
                    {
                        throw new Exception(string.Format(StringLookup.gp(1335204344),
                            e != null ? e : StringLookup.gp(1335204298), e));
                    }
                }
                else if (attrName == StringLookup.gp(1335172239))
                {
                    // int.Parse throws on a non-integer value, and this sits outside the try block
                    // below, so that error is not rewrapped.
                    parentIndex = int.Parse(a.Value);
                }
                else if (attrName == StringLookup.gp(1335204635))
                {
                    if (a.Value != string.Empty)
                    {
                        totalVars = TotalVar.FindTotals(a.Value);
                        // fieldCount adds up the entries from both total attributes; for example 2
                        // total variables plus the list "3,x,5" give 5.
                        fieldCount += totalVars.Length;
                    }
                }
                else if (attrName == StringLookup.gp(1335214751))
                {
                    if (a.Value != string.Empty)
                    {
                        string[] result = a.Value.Split(',');
                        fieldCount += result.Length;
                        totalFields = new int[result.Length];
                        for (int i = 0; i < result.Length; i++)
                        {
                            // Entries that do not parse as integers become -1, so the list "3,x,5"
                            // gives 3, -1 and 5 while keeping positions aligned.
                            if (!int.TryParse(result[i], out totalFields[i]))
                                totalFields[i] = -1;
                        }
                    }
                }
                else if (attrName == StringLookup.gp(1335204576))
                {
                    groupFields = new FieldList(a.Value, true, '\0').Fields;
                }
                else if (attrName == StringLookup.gp(1335204361))
                {
                    varName = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204437))
                {
                    preScript = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204425))
                {
                    // The index is parsed through Utils.ParseInt, with the attribute name and a
                    // fixed context text passed along.
                    index = Utils.ParseInt(a.Name, a.Value, StringLookup.gp(1335202503));
                }
                else if (attrName == StringLookup.gp(1335204451))
                {
                    requestFlag = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204272))
                {
                    requestFilterFields = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204404))
                {
                    orderText = a.Value;
                }
                else if (attrName == StringLookup.gp(1335203309))
                {
                    fieldIndexNames = a.Value;
                }
                else if (attrName == StringLookup.gp(1335203320))
                {
                    keyFieldsText = a.Value;
                }
                else if (attrName == StringLookup.gp(1335204503))
                {
                    tableView = a.Value;
                }
                else if (attrName == StringLookup.gp(1335174134))
                {
                    sourceText = a.Value;
                }
                else if (attrName == StringLookup.gp(1335214668))
                {
                    calcFields = new FieldList(a.Value, true, '\0').Fields;
                }
                else if (attrName == StringLookup.gp(1335204692))
                {
                    temporary = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204270))
                {
                    indented = a.Value == StringLookup.gp(1335223549);
                }
                else if (attrName == StringLookup.gp(1335204255))
                {
                    siblingName = a.Value;
                }
            }
            #endregion

            try
            {
                // The root level uses a null parent. Otherwise the parent must already be in
                // DataItems under e.
                var parent = e == null ? null : DataItems[e];
                if (siblingName != null)
                {
                    DataItem sibling;
                    // A sibling name is used only if that item exists and shares this item's
                    // parent; otherwise the new item is appended instead.
                    if (!DataItems.TryGetValue(siblingName, out sibling) || sibling.Parent != parent)
                        siblingName = null;
                }
                var p = new DataItem(index, name, parent, newPagePerRecord, newPagePerGroup, printOnlyIfDetail, fieldCount,
                    preScript, varName, parentIndex, requestFlag, groupFields, requestFilterFields, orderText, tableView,
                    totalFields, totalVars, pageOption, isSet, dataItemLinkReference, dataItemLink, maxIteration,
                    sourceText, calcFields, extraText, parameterNames, temporary, indented, siblingName);
                if (siblingName != null)
                {
                    var linkedItem = DataItems[siblingName];
                    // Inserts the new item before the named sibling: it points to the sibling, and
                    // the item that pointed to the sibling now points to it. The search runs
                    // before the new item is added, so it cannot find itself.
                    p.FirstChild = linkedItem;
                    var previousItem = DataItems.Values.FirstOrDefault(_ => _.Parent == parent && _.FirstChild == linkedItem);
                    if (previousItem != null)
                    {
                        previousItem.FirstChild = p;
                    }
                }
                else
                {
                    // With no sibling, the item is appended after the last item of the same parent
                    // in DataItems' enumeration order. The first item of a parent has nothing to
                    // link from.
                    var lastItem = DataItems.Values.LastOrDefault(_ => _.Parent == parent);
                    if (lastItem != null)
                    {
                        lastItem.FirstChild = p;
                    }
                }
                if (keyFieldsText != null)
                    p.KeyFields = keyFieldsText.Split(',');

                if (!string.IsNullOrWhiteSpace(fieldIndexNames))
                {
                    string[] indexNames = new FieldList(fieldIndexNames, true, '\0').Fields;
                    p.FieldIndexes = new Dictionary<string, int>();
                    for (int i = 0; i < indexNames.Length; i++)
                    {
                        // Index names are paired by position with groupFields; a name is kept only
                        // when the group field at the same position parses as an integer, so names
                        // A,B with fields 2,x give only A mapped to 2.
                        if (groupFields != null && i < groupFields.Length && int.TryParse(groupFields[i], out var fieldIndex))
                        {
                            p.FieldIndexes.Add(indexNames[i], fieldIndex);
                        }
                    }
                }
                // A duplicate name or a null name makes Add throw an ArgumentException, as does a
                // repeated index name above. The catch reports every such case with the same
                // message.
                DataItems.Add(name, p);
            }
            catch (ArgumentException)
            {
                throw new Exception(string.Format(StringLookup.gp(1335204151), name));
            }
            return name;
        }

        /// <summary>
        /// Expects at least four comma-separated values in the order left, right, top, bottom, each
        /// parsed in unit e; fewer values throw IndexOutOfRangeException and extra values are
        /// ignored. For example "10,10,20,20" sets side margins of 10 and top and bottom margins of
        /// 20.
        /// </summary>
        private void ParseMargins(ReportDefinition b, XmlAttribute c, Utils.Unit e)
        {
            var strMargins = c.Value.Split(',');
            b.LeftMargin = Utils.ParseUnit(StringLookup.gp(1335176845), strMargins[0], e, string.Empty);
            b.RightMargin = Utils.ParseUnit(StringLookup.gp(1335176863), strMargins[1], e, string.Empty);
            b.TopMargin = Utils.ParseUnit(StringLookup.gp(1335176956), strMargins[2], e, string.Empty);
            b.BottomMargin = Utils.ParseUnit(StringLookup.gp(1335176940), strMargins[3], e, string.Empty);
        }

        /// <summary>
        /// Reads the attributes in two passes. The first fixes the unit, the orientation and the
        /// paper kind, and the paper kind may preset the page size. The second then reads explicit
        /// sizes and margins in that unit, and those override the preset whatever order the
        /// attributes appear in.
        /// </summary>
        private void ParseReportAttributes(ReportDefinition b, XmlAttributeCollection c)
        {
            foreach (XmlAttribute a in c)
            {
                var name = a.Name;
                if (name == StringLookup.gp(1335204104))
                {
                    // Enum.Parse is case-sensitive and throws on an unknown unit name, which stops
                    // the parse.
                    b.ReportUnit = (Utils.Unit)Enum.Parse(typeof(Utils.Unit), a.Value);
                }
                else if (name == StringLookup.gp(1335177106))
                {
                    b.Landscape = a.Value;
                }
                else if (name == StringLookup.gp(1335204223))
                {
                    b.PaperKind = a.Value;
                    var size = Paper.GetPaperSizeByKindName(a.Value);
                    if (size != null)
                    {
                        // A zero dimension from the paper table leaves the existing page size
                        // unchanged.
                        if (size.Height != 0) b.PageHeight = size.Height;
                        if (size.Width != 0) b.PageWidth = size.Width;
                    }
                }
            }

            foreach (XmlAttribute a in c)
            {
                var name = a.Name;
                if (name == StringLookup.gp(1335204061))
                {
                    // When Landscape holds the flag value used for the boolean attributes, the two
                    // size attributes swap targets, so each sets the other page dimension.
                    if (b.Landscape == StringLookup.gp(1335223549))
                        b.PageHeight = Utils.ParseUnit(StringLookup.gp(1335204061), a.Value, b.ReportUnit, string.Empty);
                    else
                        b.PageWidth = Utils.ParseUnit(StringLookup.gp(1335205775), a.Value, b.ReportUnit, string.Empty);
                }
                else if (name == StringLookup.gp(1335204088))
                {
                    if (b.Landscape == StringLookup.gp(1335223549))
                        b.PageWidth = Utils.ParseUnit(StringLookup.gp(1335204061), a.Value, b.ReportUnit, string.Empty);
                    else
                        b.PageHeight = Utils.ParseUnit(StringLookup.gp(1335204088), a.Value, b.ReportUnit, string.Empty);
                }
                else if (name == StringLookup.gp(1335204045))
                {
                    ParseMargins(b, a, b.ReportUnit);
                }
                else if (name == StringLookup.gp(1335177090))
                {
                    this.Printer.Duplex = a.Value;
                }
                else if (name == StringLookup.gp(1335227848))
                {
                    this.Printer.PrinterName = a.Value;
                }
                else if (name == StringLookup.gp(1335176599))
                {
                    PrinterDevice styles = new PrinterDevice();
                    // The style attribute is expanded into key/value entries, using the default
                    // font name and size as fallbacks, before being read token by token.
                    AddScaledAttribute(styles, a, string.Empty, Printing.DefaultFontName, Printing.DefaultFontSize);

                    foreach (KeyValuePair<string, string> entry in styles)
                    {
                        StyleProperty value = new StyleProperty(entry.Key, entry.Value);
                        var token = value.Token;
                        if (token == StringLookup.gp(1335180410))
                        {
                            this.Printer.FontName = value.TokenText;
                        }
                        else if (token == StringLookup.gp(1335180395))
                        {
                            this.Printer.FontSize = Utils.ParseFloat(StringLookup.gp(1335180395), value.TokenText, string.Empty);
                        }
                        else if (token == StringLookup.gp(1335180372))
                        {
                            if (value.IsSeparator())
                            {
                                AlveZaPrinterSettings printer = this.Printer;
                                // Style flags are OR-ed into the printer's current font style, so
                                // they add up across entries and are never cleared here.
                                printer.SetFontStyle(printer.GetFontStyle() | FontStyle.Bold);
                            }
                        }
                        else if (token == StringLookup.gp(1335174032))
                        {
                            if (value.IsSeparator())
                            {
                                AlveZaPrinterSettings printer = this.Printer;
                                printer.SetFontStyle(printer.GetFontStyle() | FontStyle.Italic);
                            }
                        }
                        else if (token == StringLookup.gp(1335174100))
                        {
                            if (value.IsSeparator())
                            {
                                AlveZaPrinterSettings printer = this.Printer;
                                printer.SetFontStyle(printer.GetFontStyle() | FontStyle.Strikeout);
                            }
                        }
                        else if (token == StringLookup.gp(1335174088))
                        {
                            if (value.IsSeparator())
                            {
                                AlveZaPrinterSettings printer = this.Printer;
                                printer.SetFontStyle(printer.GetFontStyle() | FontStyle.Underline);
                            }
                        }
                    }
                }
                else if (name == StringLookup.gp(1335204207))
                {
                    // Blank or whitespace-only values become null; this master script, unlike the
                    // plain pre-report script below, never keeps an empty string.
                    b.OnPreReportMasterScript = string.IsNullOrWhiteSpace(a.Value) ? null : a.Value;
                }
                else if (name == StringLookup.gp(1335204169))
                {
                    b.MasterMarginsLayout = string.IsNullOrWhiteSpace(a.Value) ? null : a.Value;
                }
                else if (name == StringLookup.gp(1335203985))
                {
                    b.OnPreReportScript = a.Value;
                }
                else if (name == StringLookup.gp(1335203977))
                {
                    b.LayoutType = a.Value;
                }
                else if (name == StringLookup.gp(1335204029))
                {
                    if (string.IsNullOrWhiteSpace(a.Value))
                        b.ExcelTemplate = null;
                    else
                        b.ExcelTemplate = Convert.FromBase64String(a.Value);
                }
                else if (name == StringLookup.gp(1335204079))
                {
                    b.DisplayName = a.Value;
                }
                else if (name == StringLookup.gp(1335203882))
                {
                    this.Printer.CompatibilityName = a.Value;
                }
                else if (name == StringLookup.gp(1335203903))
                {
                    this.Printer.DocumentLanguage = a.Value;
                }
                else if (name == StringLookup.gp(1335174006))
                {
                    // Parsing ignores case, and an unrecognised value falls back to
                    // RenderTarget.Default instead of failing.
                    if (!Enum.TryParse(a.Value, true, out RenderTarget renderTarget))
                        renderTarget = RenderTarget.Default;
                    this.Printer.SetPageLayout(renderTarget);
                }
                else if (name == StringLookup.gp(1335176604))
                {
                    if (!Enum.TryParse(a.Value, true, out ImageDpi imageDpi))
                        imageDpi = ImageDpi.Default;
                    // The page limit comes from the numeric part of the ImageDpi member's name. If
                    // the remaining text is not an integer, the attribute is skipped and the
                    // existing limit stays.
                    if (!int.TryParse(imageDpi.ToString().Replace(StringLookup.gp(1335202009), string.Empty), out var pageLimit))
                        continue;
                    this.Printer.SetPageLimit(pageLimit);
                }
                else if (name == StringLookup.gp(1335203956))
                {
                    this.Printer.useNativeLayout = a.Value == StringLookup.gp(1335223549);
                }
                else if (name == StringLookup.gp(1335203924))
                {
                    this.Printer.allowOverflow = a.Value == StringLookup.gp(1335223549);
                }
                else if (name == StringLookup.gp(1335176694))
                {
                    if (!Enum.TryParse(a.Value, true, out CopiesSource copiesSource))
                        copiesSource = CopiesSource.Default;
                    this.Printer.SetPrintOptions(copiesSource);
                }
                else if (name == StringLookup.gp(1335174023))
                {
                    if (a.Value != string.Empty)
                        this.Printer.SetDocumentKey(a.Value);
                }
                else if (name == StringLookup.gp(1335205813))
                {
                    this.suppressEmptyText = a.Value == StringLookup.gp(1335223549);
                }
                else if (name == StringLookup.gp(1335203843))
                {
                    b.ShowFooter = a.Value == StringLookup.gp(1335223549);
                }
                else if (name == StringLookup.gp(1335205780))
                {
                    b.IsDirty = a.Value == StringLookup.gp(1335223549);
                }
            }
        }

        /// <summary>
        /// Walks the tree recursively. One element name and any unrecognised name are both
        /// descended into, one starts layout parsing at the root with a null parent key, and one
        /// holds name/value pairs.
        /// </summary>
        private void ParseNodes(ReportDefinition b, XmlNodeList c)
        {
            foreach (XmlNode n in c)
            {
                var name = n.Name;
                if (name == StringLookup.gp(1335205887))
                {
                    ParseNodes(b, n.ChildNodes);
                }
                else if (name == StringLookup.gp(1335203102))
                {
                    // The null key marks top-level data items, which get no parent in
                    // ParseDataItem.
                    ParseElements(b, n.ChildNodes, null);
                }
                else if (name == StringLookup.gp(1335223646))
                {
                    foreach (XmlNode a in n.ChildNodes)
                    {
                        string value = null, key = null;

                        foreach (XmlAttribute b1 in a.Attributes)
                        {
                            var nm = b1.Name;
                            if (nm == StringLookup.gp(1335171236))
                            {
                                key = b1.Value;
                                continue;
                            }

                            if (nm != StringLookup.gp(1335173694)) continue;
                            value = b1.Value;
                        }
                        // A missing value attribute stores null under the key, and a repeated key
                        // keeps the last value read.
                        b.ValuesByName[key] = value;
                    }
                }
                else
                {
                    ParseNodes(b, n.ChildNodes);
                }
            }
        }
    }
}

/*
 * Reads an XML report layout into the Report's state. Report-level attributes set the page size,
 * margins and printer options on the ReportContext and Printer. A recursive walk over node lists
 * builds the tree of DataItems and the ReportSections inserted into them. ReadLookups walks layout
 * nodes and hands a data-item container to ProcessNodes with a null parent. ProcessNodes registers
 * each data item through ReadDataItem before processing that item's children with it as the
 * parent, so a parent is always in DataItems before any section is inserted under it.
 * ReadReportAttributes makes two passes because page lengths depend on the unit and landscape
 * values read in the first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace AlveZa
{
	public partial class Report
	{
		/// <summary>
		/// Walks one level of layout nodes under the data item named parentDataItemName, which is
		/// null at top level; container nodes recurse with the same parent. A node whose element
		/// name matches none of the known names is classified by its type attribute. A prefixed
		/// type naming a data item creates one, any other prefixed type becomes a ReportSection,
		/// and an unprefixed type recurses into its children.
		/// </summary>
		private void ProcessNodes(ReportContext reportData, XmlNodeList dataItemList, string parentDataItemName)
		{
			foreach (XmlNode node in dataItemList)
			{
				string nodeName = node.Name;
				if (nodeName == StringTable.gp(1812851164))
				{
					ParseDataItem(node.ChildNodes, parentDataItemName);
				}
				else if (nodeName == StringTable.gp(1812851185))
				{
					if (node.ChildNodes != null)
					{
						ProcessNodes(reportData, node.ChildNodes, parentDataItemName);
					}
				}
				else if (nodeName == StringTable.gp(1812851197))
				{
					ReadEntries(reportData, node.ChildNodes, parentDataItemName);
				}
				else if (nodeName == StringTable.gp(1812851181))
				{
					// Field definitions are read only when IsAzure is set; otherwise the node and
					// its children are skipped.
					if (!IsAzure)
						continue;
					ReadFieldDefinitions(reportData, node);
				}
				else
				{
					string type = null;
					string typeValue = GetAttributeValue(node, StringTable.gp(1812849862));
					// Two type values are excluded outright, so such nodes and all their
					// descendants produce nothing.
					if (typeValue != StringTable.gp(1812850975) && typeValue != StringTable.gp(1812850995))
					{
						// The type is the text between a 6-character prefix and a 4-character
						// suffix; a typeValue shorter than 6 characters takes the other branch.
						if (typeValue != null && typeValue.Length >= 6 && typeValue.Substring(0, 6) == StringTable.gp(1812850980))
						{
							// For a typeValue of length 20, Substring(6, 10) keeps characters 6
							// through 15, which drops the 6-character prefix and the last 4
							// characters.
							type = typeValue.Substring(6, (typeValue.Length - 6) - 4);
							if (type == StringTable.gp(1812849338))
							{
								// ReadDataItem registers the item in DataItems and returns its
								// name, which becomes the parent for the recursive call so nested
								// sections attach to the new item.
								var newData = ReadDataItem(reportData, node, parentDataItemName);
								if (node.ChildNodes != null)
								{
									ProcessNodes(reportData, node.ChildNodes, newData);
								}
							}
							else
							{
								var rvDataItemName = GetAttributeValue(node, StringTable.gp(1812819915));
								var maxWidth = AlveZa.Utils.ParseUnit(StringTable.gp(1812851031), GetAttributeValue(node, StringTable.gp(1812851019)), reportData.ReportUnit, rvDataItemName);
								// Absent or unparsable flags take the defaults given here:
								// landscape is true and the other flags are false.
								var landscape = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812851061)), true);
								var allowGroupSplitToPages = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812851050)), false);
								// A page split before the section defaults to true, except for the
								// two section types compared here, which default to false.
								var splitToNewPage = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812850846)), !(type == StringTable.gp(1812855781) || type == StringTable.gp(1812855802)));
								var dataItemGoToLink = GetAttributeValue(node, StringTable.gp(1812850871));
								var sectionHeight = GetAttributeValue(node, StringTable.gp(1812804311));
								var createNewPageAfter = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812850862)), false);
								var visible = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812804133)), false);
								var keepTogether = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812850910)), false);
								var dataLink = GetAttributeValue(node, StringTable.gp(1812849798));
								var translate = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812850932)), false);
								var hideIfBlank = ParseBoolOrDefault(GetAttributeValue(node, StringTable.gp(1812850924)), false);
								string strThicknessParsed = GetAttributeValue(node, StringTable.gp(1812850690));

								int thickness;
								// A missing, empty or non-integer thickness becomes 0.
								if (string.IsNullOrEmpty(strThicknessParsed) || !Int32.TryParse(strThicknessParsed, out thickness))
								{
									thickness = 0;
								}
								var dateLine = new ReportSection(rvDataItemName, type, 0f, maxWidth, keepTogether, splitToNewPage, allowGroupSplitToPages, landscape, dataItemGoToLink, sectionHeight, createNewPageAfter, visible, dataLink, translate, hideIfBlank, thickness);
								try
								{
									// An ArgumentException from InsertSection is rethrown as a
									// plain Exception whose message names both the parent and the
									// section; other exceptions propagate unchanged.
									DataItems[parentDataItemName].InsertSection(rvDataItemName, dateLine);
								}
								catch (System.ArgumentException)
								{
									throw new Exception(String.Format(StringTable.gp(1812850746), parentDataItemName, rvDataItemName));
								}

								if (node.ChildNodes != null)
								{
									foreach (XmlNode dataItemNode in node.ChildNodes)
									{
										// Empty child nodes are ignored, except the section
										// properties element, which carries only attributes and
										// no content.
										if (!dataItemNode.HasChildNodes && dataItemNode.Name != StringTable.gp(1812850788))
											continue;
										string childName = dataItemNode.Name;
										if (childName == StringTable.gp(1812849781))
										{
											// Elements are parsed with both the parent data item
											// and this section's name as context, before the hash
											// check below runs.
											ParseElements(reportData, dataItemNode.ChildNodes, parentDataItemName, rvDataItemName, null);
											// The hash attribute is read from the section node,
											// but it is compared against the child element's
											// OuterXml with a fixed string appended. A mismatch
											// throws. A match skips the Interactive flag, so only
											// sections without a hash mark the report interactive.
											var sha1Hash = GetAttributeValue(node, StringTable.gp(1812851610));
											if (sha1Hash != null)
											{
												var fieldXmlHash = Utils.CalculateSha1Hash(dataItemNode.OuterXml + StringTable.gp(1812851594));
												if (fieldXmlHash != sha1Hash)
												{
													throw new Exception(string.Format(StringTable.gp(1812851643), rvDataItemName));
												}
												continue;
											}
											Interactive = true;
										}
										else if (childName == StringTable.gp(1812850788))
										{
											var label = new ParameterMap();
											// Every attribute is copied into a new ParameterMap.
											// If the properties element repeats, the last one
											// replaces the section's earlier map.
											foreach (XmlAttribute property in dataItemNode.Attributes)
											{ label.AddUnique(property.Name, property.Value); }
											dateLine.sectionProperties = label;
										}
									}
								}
							}
						}
						else
						{
							// This return leaves ProcessNodes entirely, so the remaining sibling
							// nodes at this level are not processed either.
							if (typeValue == StringTable.gp(1812849781))
								return;

							if (node.ChildNodes != null)
							{
								ProcessNodes(reportData, node.ChildNodes, parentDataItemName);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces the parent's RowBuffers with a new list, so a second entries node under the
		/// same parent discards the entries of the first. Each child node adds one ColumnData built
		/// from its name, data and format attributes, in document order.
		/// </summary>
		private void ReadEntries(ReportContext reportData, XmlNodeList xmlSectionList, string parentDataItemName)
		{
			DataItems[parentDataItemName].RowBuffers = new List<ColumnData>();
			foreach (XmlNode section in xmlSectionList)
			{
				var rvDataItemName = GetAttributeValue(section, StringTable.gp(1812819915));
				var hdata = GetAttributeValue(section, StringTable.gp(1812804956));
				var hformat = GetAttributeValue(section, StringTable.gp(1812851683));

				DataItems[parentDataItemName].RowBuffers.Add(new ColumnData(rvDataItemName, hdata, hformat));
			}
		}

		/// <param name="reportData">report data</param>
		/// <param name="dataItemNode">the data item node</param>
		/// <param name="parentDataItemName">name of the parent data item</param>
		/// <returns>name of the new data item</returns>
		private string ReadDataItem(ReportContext reportData, XmlNode dataItemNode, string parentDataItemName)
		{
			// These locals are the values used for any attribute the node does not carry.
			string dataItemName = null;
			int indentLevel = 0;
			int iCharX = 0;
			int sortOrder = 0;
			int captionlines = 0;

			bool hideIfZero = false;
			bool pageNoReset = false;
			bool hideIfReversed = false;
			bool suppressDataGapsWarning = false;
			bool repeatSection = false;
			bool showIfZero = false;
			bool allowGroupSplitToPages = false;
			bool isLastField = false;

			string dataItemInfo = null;
			string dataFmtType = null;
			string dataItemColumnSum = null;
			string strBreakOnChange = null;
			string dataCaptionID = null;
			string iID = null;
			string dataItemTableFilter = null;
			string keyFields = null;
			string refTableFilter = null;
			string sectionHeight = null;
			string dataFldContentType = null;
			string dataItemGoToLink = null;

			string[] fields = null;
			string[] dataFormsauthFields = null;
			int[] fldTotals = null;
			TotalVar[] totalVars = null;

			List<string> filters = new List<string>();

			// Only the first filter-definitions child is read, and the loop stops there even when
			// it is empty. Each of its children is expected to have the value attribute; without
			// it the attribute indexer returns null and reading Value throws a
			// NullReferenceException.
			if (dataItemNode.HasChildNodes)
			{
				foreach (XmlNode n in dataItemNode.ChildNodes)
				{
					if (n.Name == StringTable.gp(1812851181))
					{
						if (!n.HasChildNodes)
							break;
						foreach (XmlNode nn in n.ChildNodes)
						{
							string strFiltervalue = nn.Attributes[StringTable.gp(1812804956)].Value;
							filters.Add(strFiltervalue);
						}
						break;
					}
				}
			}

			// Boolean attributes are true only when the value exactly equals one string-table
			// value; any other text, including a different letter case, gives false.
			foreach (XmlAttribute dataItemNodeAtt in dataItemNode.Attributes)
			{
				string attributeName = dataItemNodeAtt.Name;
				if (attributeName == StringTable.gp(1812851692))
				{
					// A non-numeric caption-lines value leaves captionlines at 0, because TryParse
					// writes 0 on failure.
					int.TryParse(dataItemNodeAtt.Value, out captionlines);
				}
				else if (attributeName == StringTable.gp(1812851499))
				{
					keyFields = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851457))
				{
					refTableFilter = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851527))
				{
					showIfZero = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851559))
				{
					dataFldContentType = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812819915))
				{
					dataItemName = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851354))
				{
					hideIfZero = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812796405))
				{
					pageNoReset = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851444))
				{
					hideIfReversed = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851250))
				{
					suppressDataGapsWarning = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851370))
				{
					// This attribute must equal the parent name passed in; a data item placed
					// under a different parent than it declares throws.
					if (dataItemNodeAtt.Value != parentDataItemName)
					{
						throw new Exception(string.Format(StringTable.gp(1812852187), parentDataItemName ?? StringTable.gp(1812852197), parentDataItemName));
					}
				}
				else if (attributeName == StringTable.gp(1812796398))
				{
					// Unlike caption lines, a non-numeric sort order throws a FormatException from
					// int.Parse.
					sortOrder = int.Parse(dataItemNodeAtt.Value);
				}
				else if (attributeName == StringTable.gp(1812851510))
				{
					if (dataItemNodeAtt.Value != string.Empty)
					{
						totalVars = TotalVar.ParseAll(dataItemNodeAtt.Value);
						// iCharX counts the total variables plus the total fields. For example,
						// three total variables and a total-fields value of "2,x,5" give iCharX 6
						// and fldTotals of 2, -1 and 5.
						iCharX += totalVars.Length;
					}
				}
				else if (attributeName == StringTable.gp(1812845426))
				{
					if (dataItemNodeAtt.Value != string.Empty)
					{
						var totalFields = dataItemNodeAtt.Value.Split(',');
						iCharX += totalFields.Length;
						fldTotals = new int[totalFields.Length];
						// fields that are not numbers are not totalled
						for (int nfld = 0; nfld < totalFields.Length; nfld++)
							if (!int.TryParse(totalFields[nfld], out fldTotals[nfld]))
								fldTotals[nfld] = -1;
					}
				}
				else if (attributeName == StringTable.gp(1812851395))
				{
					fields = new FieldList(dataItemNodeAtt.Value, true, '\0').Fields;
				}
				else if (attributeName == StringTable.gp(1812851236))
				{
					dataItemInfo = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851312))
				{
					dataFmtType = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851300))
				{
					indentLevel = Utils.ParseInt(dataItemNodeAtt.Name, dataItemNodeAtt.Value, StringTable.gp(1812849338));
				}
				else if (attributeName == StringTable.gp(1812851294))
				{
					repeatSection = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812852115))
				{
					dataItemColumnSum = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851223))
				{
					strBreakOnChange = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851072))
				{
					iID = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851091))
				{
					dataCaptionID = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812851378))
				{
					dataItemTableFilter = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812804311))
				{
					sectionHeight = dataItemNodeAtt.Value;
				}
				else if (attributeName == StringTable.gp(1812845095))
				{
					dataFormsauthFields = new FieldList(dataItemNodeAtt.Value, true, '\0').Fields;
				}
				else if (attributeName == StringTable.gp(1812851575))
				{
					allowGroupSplitToPages = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812852105))
				{
					isLastField = dataItemNodeAtt.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812852154))
				{
					dataItemGoToLink = dataItemNodeAtt.Value;
				}
			}

			try
			{
				// A top-level item gets a null parent link; a non-null parent name must already be
				// registered in DataItems.
				DataItem dataItemLink = parentDataItemName == null ? null : DataItems[parentDataItemName];
				if (dataItemGoToLink != null)
				{
					// keep the link only to an existing data item with the same parent
					DataItem linkReferencedDataItem;
					// A go-to link to item B is kept only when B is registered and B.Parent is the
					// same object as this item's parent. The object casts force a reference
					// comparison. Any other link is dropped to null before the item is built.
					if (!DataItems.TryGetValue(dataItemGoToLink, out linkReferencedDataItem)
						|| (object)linkReferencedDataItem.Parent != (object)dataItemLink)
					{
						dataItemGoToLink = null;
					}
				}

				var newDataItem = new DataItem(indentLevel, dataItemName, dataItemLink, pageNoReset, suppressDataGapsWarning, hideIfZero,
					iCharX, dataFmtType, dataItemInfo, sortOrder, repeatSection,
					fields, dataItemColumnSum, strBreakOnChange, dataItemTableFilter, fldTotals, totalVars, hideIfReversed,
					showIfZero, keyFields, refTableFilter,
					captionlines, sectionHeight, dataFormsauthFields, dataFldContentType,
					filters, allowGroupSplitToPages, isLastField, dataItemGoToLink);

				// The new item links to the target, then the first registered item that already
				// links to that target is redirected to the new item. The new item is added to
				// DataItems only later, so the search cannot find the new item itself.
				if (dataItemGoToLink != null)
				{
					var linkedDataItem = DataItems[dataItemGoToLink];
					newDataItem.LinkedDataItem = linkedDataItem;
					var firstSiblingUsingLink = DataItems.Values
								  .FirstOrDefault(q => q.LinkedDataItem == linkedDataItem);
					if (firstSiblingUsingLink != null)
						firstSiblingUsingLink.LinkedDataItem = newDataItem;
				}
				else
				{
					// Without a link, the last registered item in enumeration order whose
					// LinkedDataItem is this item's parent is redirected to the new item.
					var previousSibilingUsingLink = DataItems.Values
								  .LastOrDefault(q => q.LinkedDataItem == dataItemLink);
					if (previousSibilingUsingLink != null)
					{
						previousSibilingUsingLink.LinkedDataItem = newDataItem;
					}
				}

				if (dataCaptionID != null)
				{
					// Column names are split on commas only, with no trimming of spaces.
					newDataItem.ColumnNames = dataCaptionID.Split(',');
				}

				if (!string.IsNullOrWhiteSpace(iID))
				{
					// Each index name is paired with the entry at the same position in fields.
					// Entries that do not parse as integers are left out, so the map can hold
					// fewer names than the list.
					var strList = new FieldList(iID, true, '\0').Fields;
					newDataItem.ColumnIndexes = new Dictionary<string, int>();
					for (int i = 0; i < strList.Length; i++)
					{
						int val;
						if (Int32.TryParse(fields[i], out val))
						{
							newDataItem.ColumnIndexes.Add(strList[i], val);
						}
					}
				}

				// This catch also covers ColumnIndexes.Add, so a repeated index name produces the
				// same message as a data item name that Add rejects.
				DataItems.Add(dataItemName, newDataItem);
			}
			catch (System.ArgumentException)
			{
				throw new Exception(String.Format(StringTable.gp(1812851986), dataItemName));
			}

			// The returned name is null when the node has no name attribute; ProcessNodes uses it
			// as the parent for the node's children.
			return dataItemName;
		}

		private void ReadMargins(ReportContext reportData, XmlAttribute marginsAttribute, Utils.Unit reportUnit)
		{
			// Margins are comma-separated in the order left, right, top, bottom, for example
			// "10,10,20,20", and each is parsed in reportUnit. A value with fewer than four parts
			// throws an IndexOutOfRangeException.
			string[] margins = marginsAttribute.Value.Split(',');
			reportData.LeftMargin = Utils.ParseUnit(StringTable.gp(1812807321), margins[0], reportUnit, string.Empty);
			reportData.RightMargin = Utils.ParseUnit(StringTable.gp(1812807531), margins[1], reportUnit, string.Empty);
			reportData.TopMargin = Utils.ParseUnit(StringTable.gp(1812807304), margins[2], reportUnit, string.Empty);
			reportData.BottomMargin = Utils.ParseUnit(StringTable.gp(1812807352), margins[3], reportUnit, string.Empty);
		}

		private void ReadReportAttributes(ReportContext reportData, XmlAttributeCollection reportNodeAttributes)
		{
			// The first pass reads only the unit, landscape and paper kind, so that lengths in the
			// second pass are converted in the right unit with width and height already oriented.
			foreach (XmlAttribute printInfoNodeAttribute in reportNodeAttributes)
			{
				string attributeName = printInfoNodeAttribute.Name;
				if (attributeName == StringTable.gp(1812852011))
				{
					// Enum.Parse matches case-sensitively and throws on an unknown unit name.
					reportData.ReportUnit = (Utils.Unit)Enum.Parse(typeof(Utils.Unit), printInfoNodeAttribute.Value);
				}
				else if (attributeName == StringTable.gp(1812806782))
				{
					reportData.Landscape = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812852058))
				{
					reportData.PaperKind = printInfoNodeAttribute.Value;

					// if known standard paper kind setting used
					// standard height/width is assigned if not set to use actual in report layout
					var paperSize = Paper.GetPaperSizeByKindName(printInfoNodeAttribute.Value);
					if (paperSize != null)
					{
						if (paperSize.Height != 0)
							reportData.PageHeight = paperSize.Height;
						if (paperSize.Width != 0)
							reportData.PageWidth = paperSize.Width;
					}
				}
			}

			// Landscape should be resolved before doing this!!
			foreach (XmlAttribute printInfoNodeAttribute in reportNodeAttributes)
			{
				string attributeName = printInfoNodeAttribute.Name;
				if (attributeName == StringTable.gp(1812852042))
				{
					// Blank values are stored as null, so later code sees either a real value or
					// null.
					reportData.OnPreReportMasterScript = string.IsNullOrWhiteSpace(printInfoNodeAttribute.Value) ? null : printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812852068))
				{
					reportData.MasterMarginsLayout = string.IsNullOrWhiteSpace(printInfoNodeAttribute.Value) ? null : printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812851852))
				{
					reportData.OnPreReportScript = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812851876))
				{
					reportData.LayoutType = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812851864))
				{
					// The template is stored as decoded bytes; a value that is not valid Base64
					// throws a FormatException.
					reportData.ExcelTemplate =
						string.IsNullOrWhiteSpace(printInfoNodeAttribute.Value) ? null : Convert.FromBase64String(printInfoNodeAttribute.Value);
				}
				else if (attributeName == StringTable.gp(1812851914))
				{
					reportData.DisplayName = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812851960))
				{
					// When landscape is on, the width attribute sets PageHeight; for example, a
					// width of 297 in a landscape report becomes the page height.
					if (reportData.Landscape == StringTable.gp(1812854928))
					{
						// turn around height and width because currently set Landscape is true
						reportData.PageHeight = AlveZa.Utils.ParseUnit(StringTable.gp(1812851960), printInfoNodeAttribute.Value, reportData.ReportUnit, string.Empty);
					}
					else
					{
						// currently not landscape set width to assigned
						reportData.PageWidth = AlveZa.Utils.ParseUnit(StringTable.gp(1812852671), printInfoNodeAttribute.Value, reportData.ReportUnit, string.Empty);
					}
				}
				else if (attributeName == StringTable.gp(1812851931))
				{
					// When landscape is on, the height attribute sets PageWidth, the mirror of the
					// width case above.
					if (reportData.Landscape == StringTable.gp(1812854928))
					{
						// turn around height and width because currently set Landscape is true
						reportData.PageWidth = AlveZa.Utils.ParseUnit(StringTable.gp(1812851960), printInfoNodeAttribute.Value, reportData.ReportUnit, string.Empty);
					}
					else
					{
						// currently not landscape set height to assigned
						reportData.PageHeight = AlveZa.Utils.ParseUnit(StringTable.gp(1812851931), printInfoNodeAttribute.Value, reportData.ReportUnit, string.Empty);
					}
				}
				else if (attributeName == StringTable.gp(1812851944))
				{
					// Margins are converted in the unit settled by the first pass.
					ReadMargins(reportData, printInfoNodeAttribute, reportData.ReportUnit);
				}
				else if (attributeName == StringTable.gp(1812806766))
				{
					Printer.Duplex = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812842915))
				{
					Printer.PrinterName = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812807267))
				{
					var properties = new ParameterMap();
					// The font attribute is expanded into name/value pairs, with the default font
					// name and size as fallbacks. Each style flag that is marked is ORed into the
					// Printer's current style, so flags only accumulate here and are never
					// cleared.
					ApplyAttributeValues(properties,
							printInfoNodeAttribute,
							string.Empty
						  , Printing.DefaultFontName
						  , Printing.DefaultFontSize);
					foreach (var item in properties)
					{
						var newProperty = new FontProperty(item.Key, item.Value);
						string propertyName = newProperty.Label;
						if (propertyName == StringTable.gp(1812804420))
						{
							Printer.FontName = newProperty.Kind;
						}
						else if (propertyName == StringTable.gp(1812804469))
						{
							Printer.FontSize = AlveZa.Utils.ParseFloat(StringTable.gp(1812804469), newProperty.Kind, string.Empty);
						}
						else if (propertyName == StringTable.gp(1812804454))
						{
							if (!newProperty.IsMarked())
								continue;
							FontStyle tmpFont = Printer.GetFontStyle() | FontStyle.Bold;
							Printer.SetFontStyle(tmpFont);
						}
						else if (propertyName == StringTable.gp(1812804273))
						{
							if (!newProperty.IsMarked())
								continue;
							FontStyle tmpFont7 = Printer.GetFontStyle() | FontStyle.Italic;
							Printer.SetFontStyle(tmpFont7);
						}
						else if (propertyName == StringTable.gp(1812804341))
						{
							if (!newProperty.IsMarked())
								continue;
							FontStyle tmpFont8 = Printer.GetFontStyle() | FontStyle.Strikeout;
							Printer.SetFontStyle(tmpFont8);
						}
						else if (propertyName == StringTable.gp(1812804329))
						{
							if (!newProperty.IsMarked())
								continue;
							FontStyle tmpFont9 = Printer.GetFontStyle() | FontStyle.Underline;
							Printer.SetFontStyle(tmpFont9);
						}
					}
				}
				else if (attributeName == StringTable.gp(1812851738))
				{
					Printer.Compatibility = printInfoNodeAttribute.Value;
				}
				else if (attributeName == StringTable.gp(1812804183))
				{
					RenderEngine printMethod;
					// Enum.TryParse ignores case here, and an unknown value falls back to Default
					// instead of throwing.
					if (!Enum.TryParse(printInfoNodeAttribute.Value, true, out printMethod))
					{
						printMethod = RenderEngine.Default;
					}
					Printer.SetPrintJob(printMethod);
				}
				else if (attributeName == StringTable.gp(1812807272))
				{
					DpiSetting dpiSetting;
					if (!Enum.TryParse(printInfoNodeAttribute.Value, true, out dpiSetting))
					{
						dpiSetting = DpiSetting.Default;
					}
					// The enum name, with a fixed substring removed, must parse as an integer. If
					// it does not, the page count is left unchanged.
					var pagenumber = dpiSetting.ToString().Replace(StringTable.gp(1812849804), string.Empty);
					int pagenumberInt;
					if (!int.TryParse(pagenumber, out pagenumberInt))
					{
						continue;
					}
					Printer.SetPageCount(pagenumberInt);
				}
				else if (attributeName == StringTable.gp(1812851748))
				{
					Printer.ShowMargins = printInfoNodeAttribute.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851780))
				{
					Printer.ShowGrid = printInfoNodeAttribute.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812799874))
				{
					CopiesMode copiesMode;
					// An unknown copies mode falls back to Default, matched without regard to
					// case.
					if (!Enum.TryParse(printInfoNodeAttribute.Value, true, out copiesMode))
					{
						copiesMode = CopiesMode.Default;
					}
					Printer.SetExportOptions(copiesMode);
				}
				else if (attributeName == StringTable.gp(1812804256))
				{
					// An empty directory value is skipped, leaving the Printer's setting
					// unchanged.
					if (!(printInfoNodeAttribute.Value != string.Empty)) continue;
					Printer.SetTempDirectory(printInfoNodeAttribute.Value);
				}
				else if (attributeName == StringTable.gp(1812851813))
				{
					// Written to the Report's own field and not to reportData, unlike the other
					// flags in this pass.
					hideEmptyPages = printInfoNodeAttribute.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812851763))
				{
					reportData.IsExportable = printInfoNodeAttribute.Value == StringTable.gp(1812854928);
				}
				else if (attributeName == StringTable.gp(1812852612))
				{
					reportData.HasPageBreak = printInfoNodeAttribute.Value == StringTable.gp(1812854928);
				}
			}
		}

		/// <summary>Reads report layout information</summary>
		/// <param name="reportData">report data</param>
		/// <param name="xmlSectionList">list of nodes (1 level below the "Layout" node)</param>
		private void ReadLookups(ReportContext reportData, XmlNodeList xmlSectionList)
		{
			// Unknown elements recurse into their children, so the data-item container and the
			// text entries are found at any depth. The container is processed with a null parent,
			// which makes its data items top-level.
			foreach (XmlNode xmlObject in xmlSectionList)
			{
				string objectName = xmlObject.Name;
				if (objectName == StringTable.gp(1812852655))
				{
					ReadLookups(reportData, xmlObject.ChildNodes);
				}
				else if (objectName == StringTable.gp(1812851185))
				{
					ProcessNodes(reportData, xmlObject.ChildNodes, null);
				}
				else if (objectName == StringTable.gp(1812855089))
				{
					foreach (XmlNode itm in xmlObject.ChildNodes)
					{
						string sType = null;
						string sName = null;
						foreach (XmlAttribute xmlAtt in itm.Attributes)
						{
							if (xmlAtt.Name == StringTable.gp(1812819915))
							{
								sName = xmlAtt.Value;
							}
							else if (xmlAtt.Name == StringTable.gp(1812804895))
							{
								sType = xmlAtt.Value;
							}
						}
						// A later entry with the same name overwrites the earlier type, and an
						// entry without a type attribute stores null.
						reportData.TextByName[sName] = sType;
					}
				}
				else
				{
					ReadLookups(reportData, xmlObject.ChildNodes);
				}
			}
		}
	}
}

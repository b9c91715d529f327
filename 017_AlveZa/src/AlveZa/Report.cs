/*
 * Turns an XML report template into report elements and lookup tables. ParseElements reads each
 * container node's position, size, id and component type and turns its other attributes into a
 * ParameterMap through ApplyAttribute. Table layouts go to ParseGroups, which builds table, row
 * and cell elements and calls ParseElements again for each cell's content; other nodes are
 * attached through ConnectBlocks or, without a data item, kept as column definitions.
 * ReportContext is the shared state: named styles in ControlsByName, field flags, named field
 * lists and column definitions. ParseDataItem and ReadFieldDefinitions fill the data item column
 * tables and the field flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace AlveZa
{
	public partial class Report
	{
		/// <summary>
		/// Adds one XML attribute to map under prefix plus its name. If strip is set and differs
		/// from the whole name, every occurrence of strip is removed from the name first. Layout
		/// attributes (width, size, point, component, per-row and per-column loops) are dropped
		/// because callers read them directly.
		/// </summary>
		private void ApplyAttribute(Report.ParameterMap map, XmlAttribute attribute, string prefix, Utils.Unit unit, string strip) {
			string str = (strip == null || attribute.Name == strip) ? attribute.Name : attribute.Name.Replace(strip, string.Empty);
			switch (str) {
				case "Brush":
					// Kept only when a backend is present; otherwise the attribute is dropped.
					if (this.Backend != null) map.AddUnique(prefix + str, attribute.Value);
					break;
				case "DpiMultiplierH":
					// Kept only for nested attributes, where a non-empty path prefix is present
					// (as in CollectAttributes).
					if (prefix != string.Empty) map.AddUnique(prefix + str, attribute.Value);
					break;
				case Report.z_Width:
				case Report.z_ForEachColumn:
				case Report.z_ForEachRow:
				case Report.z_Size:
				case Report.z_Component:
				case Report.z_Point:
					break;
				case "Filled":
				case "Rounded":
				case "Subscripted":
					map.AddUnique(prefix + str, attribute.Value);
					break;
				case "PrinterFontName":
					this.ApplyAttributeValues(map, attribute, prefix, this.Printer.FontName, this.Printer.FontSize);
					break;
				case "ShapeType":
					// Parses the name as a ShapeType member and stores the ShapeTypes entry at
					// that enum value, not the raw text.
					map.AddUnique(prefix + str, PropertyName.ShapeTypes[(int)(ShapeType)System.Enum.Parse(typeof(ShapeType), attribute.Value)]);
					break;
				case "ColoredRect":
				case "Append":
					// Splits the value before the first uppercase character after index 0. For
					// "a1B2", idx stops at 2, giving Row "a1" and Column "B2". With no later
					// uppercase letter, Row gets the whole value and Column is empty. These two
					// keys take no prefix.
					int idx = 1;
					for (; idx < attribute.Value.Length; idx++) {
						if (Char.IsUpper(attribute.Value[idx])) break;
					}
					map.AddUnique("Column", attribute.Value.Substring(idx));
					map.AddUnique("Row", attribute.Value.Substring(0, idx));
					break;
				case "PaddingF":
					// Expects four comma-separated parts in top, bottom, left, right order. A part
					// of "-" leaves that side unset. Each other part is converted to the report
					// unit and written back with the invariant culture, so it reads the same in
					// any locale.
					string[] parts = attribute.Value.Split(new char[] { ',' });
					if (parts[0] != "-") map.AddUnique(prefix + "PaddingT", Utils.ParseUnit("PaddingT", parts[0], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
					if (parts[1] != "-") map.AddUnique(prefix + "PaddingB", Utils.ParseUnit("PaddingB", parts[1], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
					if (parts[2] != "-") map.AddUnique(prefix + "PaddingL", Utils.ParseUnit("PaddingL", parts[2], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
					if (parts[3] != "-") map.AddUnique(prefix + "PaddingR", Utils.ParseUnit("PaddingR", parts[3], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
					break;
				default:
					map.AddUnique(prefix + str, attribute.Value);
					break;
			}
		}

		/// <summary>
		/// Reads map[key] as a style name and returns that style from ControlsByName. Returns
		/// fallback if the key is absent or no style has that name.
		/// </summary>
		private static Report.ParameterMap ResolveStyle(Report.ReportContext context, Report.ParameterMap map, string key, Report.ParameterMap fallback) {
			string name;
			Report.ParameterMap style;
			if (map.TryGetValue(key, out name) && context.ControlsByName.TryGetValue(name, out style)) {
				return style;
			}
			return fallback;
		}

		/// <summary>
		/// Adds each source entry the target lacks, except "Visible", so keys already in target
		/// win. Calling it several times in a row therefore sets precedence: the first source has
		/// the highest priority. A null source does nothing.
		/// </summary>
		private static void CopyMissingEntries(Report.ParameterMap target, Report.ParameterMap source) {
			if (source != null) {
				foreach (KeyValuePair<string, string> entry in source) {
					if (entry.Key != "Visible" && !target.ContainsKey(entry.Key)) target.AddUnique(entry.Key, entry.Value);
				}
			}
		}

		/// <summary>
		/// Fits a full-table-sized block to its cell: width by the cell's share of the row, height
		/// by the row's share of the table. Example: cell width 1 of row total 4 on a 200-wide
		/// table gives Width2 50. Left2 then moves by offset, the width of the cells to its left.
		/// The padding adjustments apply only when the matching padding attribute is absent.
		/// PaddingLeft is set to the scaled height.
		/// </summary>
		private void ScaleBlock(Report.ReportElement block, float width, float totalWidth, float height, float totalHeight, float offset, int count) {
			block.Width2 *= width / totalWidth;
			block.Left2 += offset;
			if (block.GetAttribute("PaddingT") == null) {
				block.PaddingLeft2++;
			}
			if (block.GetAttribute("PaddingB") == null) {
				block.PaddingRight++;
			}
			block.Height2 *= height / totalHeight;
			block.PaddingLeft = block.Height2;
			if ((count > 1) && (block.GetAttribute("PaddingL") == null)) {
				block.PaddingTop += 0.5f;
			}
		}

		/// <summary>
		/// Builds a table from its TableColumns children. Each child node is a row, whose Width
		/// attribute is its relative height. Each ColumnProperties child lists cells, whose Width
		/// attribute is their relative width. All rows are read before any element is made, because
		/// scaling needs totalHeight.
		/// </summary>
		private void ParseGroups(Report.ReportContext context, string id, XmlNodeList nodes, string dataItemName, string sectionName, Report.ReportElement parent, PointF location, SizeF size, Report.ParameterMap style) {
			Report.ReportSection section = this.FindDataItemElement(dataItemName, sectionName);
			// Table-wide fallback styles, used when a row or cell names none of its own.
			Report.ParameterMap defaultColumns = ResolveStyle(context, style, Report.z_Columns, null);
			Report.ParameterMap defaultBorder = ResolveStyle(context, style, Report.z_GridBorder, null);
			Report.ParameterMap defaultBrush = ResolveStyle(context, style, Report.z_GridBrush, null);
			foreach (XmlNode tableChild in nodes) {
				if (tableChild.Name == "TableColumns" && tableChild.ChildNodes != null) {
					// process the rows and their heights
					float totalHeight = 0;
					List<Report.ControlGroup> rows = new List<Report.ControlGroup>();
					foreach (XmlNode rowNode in tableChild.ChildNodes) {
						List<Report.ControlInfo> cells = new List<Report.ControlInfo>();
						float rowHeight = 0;
						string rowName = null;
						Report.ParameterMap rowStyle = new Report.ParameterMap();
						foreach (XmlAttribute attribute in rowNode.Attributes) {
							switch (attribute.Name) {
								case Report.z_PropName:
									rowName = attribute.Value;
									break;
								case Report.z_Width:
									// The row's relative height is summed into totalHeight, which
									// later divides size.Height among the rows.
									rowHeight = Utils.ParseFloat(Report.z_Width, attribute.Value, string.Empty);
									totalHeight += rowHeight;
									break;
								default:
									this.ApplyAttribute(rowStyle, attribute, string.Empty, context.ReportUnit, null);
									break;
							}
						}
						if (rowNode.ChildNodes != null) {
							foreach (XmlNode rowChild in rowNode.ChildNodes) {
								if (rowChild.Name == "ColumnProperties" && rowChild.ChildNodes != null) {
									// process the cells of the row
									foreach (XmlNode cellNode in rowChild.ChildNodes) {
										float cellWidth = 0;
										Report.ParameterMap cellStyle = new Report.ParameterMap();
										string cellName = null;
										bool hasExpandable = false;
										foreach (XmlAttribute attribute in cellNode.Attributes) {
											switch (attribute.Name) {
												case Report.z_PropName:
													cellName = attribute.Value;
													break;
												case Report.z_Width:
													cellWidth = Utils.ParseFloat(Report.z_Width, attribute.Value, string.Empty);
													break;
												case Report.z_Expandable:
													hasExpandable = true;
													this.ApplyAttribute(cellStyle, attribute, string.Empty, context.ReportUnit, null);
													break;
												default:
													this.ApplyAttribute(cellStyle, attribute, string.Empty, context.ReportUnit, null);
													break;
											}
										}
										XmlNode cellContent = null;
										if (cellNode.ChildNodes != null) {
											foreach (XmlNode cellChild in cellNode.ChildNodes) {
												switch (cellChild.Name) {
													case Report.z_ModificationGroup:
														// An explicit Expandable attribute wins. Otherwise
														// each group item's SegmentId is stored as
														// Expandable, and since a key added later does not
														// override, the first one counts.
														if (!hasExpandable && cellChild.ChildNodes != null) {
															foreach (object groupItem in cellChild.ChildNodes) {
																foreach (XmlAttribute attribute in ((XmlNode)groupItem).Attributes) {
																	if (attribute.Name == Report.z_SegmentId) cellStyle.AddUnique(Report.z_Expandable, attribute.Value);
																}
															}
														}
														break;
													case Report.z_PropertyApplicabilityResolver:
														cellContent = cellChild;
														break;
													default:
														break;
												}
											}
										}
										// Every cell starts with the table's full bounds;
										// ScaleBlock later shrinks and shifts it to its place in
										// the row.
										cells.Add(new Report.ControlInfo(cellName, new RectangleF(location.X, location.Y, size.Width, size.Height), cellStyle, cellWidth, cellContent));
									}
								}
							}
						}
						rows.Add(new Report.ControlGroup(rowName, rowStyle, cells, rowHeight));
					}
					// ConnectBlocks shifts the table by the parent itself, so location is shifted
					// only afterwards, for the rows. It is a value copy, so the caller is unaffected.
					Report.ReportElement table = new Report.ReportElement(Printer, id, Report.z_Rectangle, location.X, location.Y, size.Width, size.Height, style, false);
					this.ConnectBlocks(dataItemName, sectionName, parent, table, false);
					if (parent != null) {
						location.X += parent.Left2;
						location.Y += parent.Top2;
					}

					foreach (Report.ControlGroup row in rows) {
						float totalWidth = 0;
						float cellLeft = 0;

						// calculate a total row width first
						foreach (Report.ControlInfo cellInfo in row.Controls) {
							totalWidth += cellInfo.Width;
						}

						// The row's height is the table height times its share, e.g. row 2 of
						// total 8 on height 80 gives 20. Every row element gets Y equal to
						// location.Y.
						Report.ReportElement rowElement = new Report.ReportElement(Printer, row.Name, Report.z_Rectangle, location.X, location.Y, size.Width, size.Height * row.Height / totalHeight, row.Style, false);
						// Removed after the row element is built, so the cells below never inherit
						// "Custom" from the row.
						if (row.Style.ContainsKey("Custom")) row.Style.Remove("Custom");
						section.AddChild(table, rowElement);

						// If any cell in the row names a brush or border, every cell in that row
						// gets an overlay element, so the row stays uniform.
						bool anyCellBrush = false;
						bool anyCellBorder = false;
						foreach (Report.ControlInfo cellInfo in row.Controls) {
							anyCellBrush |= ResolveStyle(context, cellInfo.Style, Report.z_GridBrush, null) != null;
							anyCellBorder |= ResolveStyle(context, cellInfo.Style, Report.z_GridBorder, null) != null;
						}

						// process table cells
						foreach (Report.ControlInfo cellInfo in row.Controls) {
							// Cell style precedence: the cell's own entries, then the row, then
							// the table style, then the row's column style or the table default.
							// This permanently mutates cellInfo.Style, which the brush and border
							// styles below copy.
							CopyMissingEntries(cellInfo.Style, row.Style);
							Report.ParameterMap rowColumns = ResolveStyle(context, row.Style, Report.z_Columns, null);
							CopyMissingEntries(cellInfo.Style, style);
							CopyMissingEntries(cellInfo.Style, rowColumns == null ? defaultColumns : rowColumns);
							if (parent != null) {
								cellInfo.Bounds.X += parent.Left2;
								cellInfo.Bounds.Y += parent.Top2;
							}

							Report.ReportElement cell = new Report.ReportElement(Printer, cellInfo.Name, Report.z_Rectangle, cellInfo.Bounds.X, cellInfo.Bounds.Y, cellInfo.Bounds.Width, cellInfo.Bounds.Height, cellInfo.Style, true);
							// cellLeft is the scaled width of the cells before this one. Example:
							// widths 1 and 3 on a 200-wide table give the first cell 50 at offset
							// 0 and the second 150 at offset 50.
							this.ScaleBlock(cell, cellInfo.Width, totalWidth, row.Height, totalHeight, cellLeft, rows.Count);
							section.AddChild(rowElement, cell);

							// add the cell's own elements
							if (cellInfo.Content != null) {
								// Recurses into ParseElements with the cell as parent, so nested
								// elements, including nested tables, are placed relative to the
								// cell.
								this.ParseElements(context, cellInfo.Content.ChildNodes, dataItemName, sectionName, cell);
							}

							Report.ParameterMap rowBrush = ResolveStyle(context, row.Style, Report.z_GridBrush, null);
							Report.ParameterMap cellBrush = ResolveStyle(context, cellInfo.Style, Report.z_GridBrush, null);
							// The overlay's style takes the cell, row and table entries first.
							// Then it uses the cell's own brush if it has one, else the row's
							// brush, else the table default.
							if (anyCellBrush || cellBrush != null || rowBrush != null || defaultBrush != null) {
								Report.ParameterMap brushStyle = new Report.ParameterMap(cellInfo.Style);
								CopyMissingEntries(brushStyle, row.Style);
								CopyMissingEntries(brushStyle, style);
								if (cellBrush == null) {
									CopyMissingEntries(brushStyle, rowBrush == null ? defaultBrush : rowBrush);
								} else {
									CopyMissingEntries(brushStyle, cellBrush);
								}
								Report.ReportElement brush = new Report.ReportElement(Printer, Report.z_CellBrush + cellInfo.Name, Report.z_Rectangle, cellInfo.Bounds.X, cellInfo.Bounds.Y, cellInfo.Bounds.Width, cellInfo.Bounds.Height, brushStyle, true);
								this.ScaleBlock(brush, cellInfo.Width, totalWidth, row.Height, totalHeight, cellLeft, rows.Count);
								section.AddBrush(rowElement, brush);
								// The brush shares the cell's child list, so content added to the
								// cell later is also reachable from it.
								brush.Children = cell.Children;
							}

							Report.ParameterMap rowBorder = ResolveStyle(context, row.Style, Report.z_GridBorder, null);
							Report.ParameterMap cellBorder = ResolveStyle(context, cellInfo.Style, Report.z_GridBorder, null);
							if (anyCellBorder || cellBorder != null || rowBorder != null || defaultBorder != null) {
								Report.ParameterMap borderStyle = new Report.ParameterMap(cellInfo.Style);
								CopyMissingEntries(borderStyle, row.Style);
								CopyMissingEntries(borderStyle, style);
								if (cellBorder == null) {
									CopyMissingEntries(borderStyle, rowBorder == null ? defaultBorder : rowBorder);
								} else {
									CopyMissingEntries(borderStyle, cellBorder);
								}
								Report.ReportElement border = new Report.ReportElement(Printer, Report.z_CellBorder + cellInfo.Name, Report.z_Rectangle, cellInfo.Bounds.X, cellInfo.Bounds.Y, cellInfo.Bounds.Width, cellInfo.Bounds.Height, borderStyle, true);
								this.ScaleBlock(border, cellInfo.Width, totalWidth, row.Height, totalHeight, cellLeft, rows.Count);
								section.AddBorder(rowElement, border);
								border.Children = cell.Children;
							}

							// Advances the offset by this cell's scaled width so the next cell
							// starts at its right edge.
							cellLeft += cell.Width2;
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads "x,y" with each part converted to the report unit. The value needs at least two
		/// parts.
		/// </summary>
		private System.Drawing.PointF ParsePoint(XmlAttribute attribute, Utils.Unit unit) {
			System.Drawing.PointF point;
			point = new PointF();
			string[] parts = attribute.Value.Split(new char[] { ',' });
			point.X = Utils.ParseUnit(Report.z_X, parts[0], unit, string.Empty);
			point.Y = Utils.ParseUnit(Report.z_Y, parts[1], unit, string.Empty);
			return point;
		}

		/// <summary>
		/// Reads "width,height" in the report unit, split the same way as ParsePoint.
		/// </summary>
		private System.Drawing.SizeF ParseSize(XmlAttribute attribute, Utils.Unit unit) {
			System.Drawing.SizeF size;
			size = new SizeF();
			string[] parts = attribute.Value.Split(new char[] { ',' });
			size.Width = Utils.ParseUnit(Report.z_Width, parts[0], unit, string.Empty);
			size.Height = Utils.ParseUnit(Report.z_Height, parts[1], unit, string.Empty);
			return size;
		}

		/// <summary>
		/// Flattens nested child nodes into map, keying each attribute by its path. A node A
		/// holding node B with attribute c gives key A, separator, B, separator, c. Per-row and
		/// per-column loop attributes are skipped at every depth.
		/// </summary>
		private void CollectAttributes(Report.ReportContext context, XmlNodeList nodes, Report.ParameterMap map, string prefix, Utils.Unit unit) {
			string name;
			if (nodes != null) {
				foreach (XmlNode node in nodes) {
					foreach (XmlAttribute attribute in node.Attributes) {
						name = attribute.Name;
						if (name != Report.z_ForEachColumn && name != Report.z_ForEachRow) {
							this.ApplyAttribute(map, attribute, prefix + node.Name + Report.ReportHost.DeclarationSeparator, unit, null);
						}
					}
					this.CollectAttributes(context, node.ChildNodes, map, prefix + node.Name + Report.ReportHost.DeclarationSeparator, unit);
				}
			}
		}

		/// <summary>
		/// Attaches element to the section's root when there is no parent. Otherwise it shifts
		/// element by the parent's position and clips it to the parent's right and bottom edges.
		/// </summary>
		private void ConnectBlocks(string dataItemName, string sectionName, Report.ReportElement parent, Report.ReportElement element, bool flag) {
			try {
				Report.ReportSection section = this.FindDataItemElement(dataItemName, sectionName);
				if (parent == null) {
					// no parent
					section.AddChild(element, flag);
				} else {
					element.Left2 += parent.Left2;
					element.Top2 += parent.Top2;
					// Example: parent at Left 10 with Width 100 has its right edge at 110. An
					// element at relative 5 moves to 15, and a width of 120 is cut to 95.
					if (element.Width2 > parent.Left2 + parent.Width2 - element.Left2) {
						element.Width2 = parent.Left2 + parent.Width2 - element.Left2;
					}
					if (element.Height2 > parent.Top2 + parent.Height2 - element.Top2) {
						element.Height2 = parent.Top2 + parent.Height2 - element.Top2;
					}
					section.AddChild(parent, element);
				}
			}
			catch (ArgumentException) {
				// An ArgumentException from the lookup or the add is rethrown as a message naming
				// the element id, data item and section.
				throw new Exception(string.Format(Report.z_ShapeNotFoundStringInTemplates, element.Id, dataItemName, sectionName));
			}
		}

		private void ParseElements(Report.ReportContext context, XmlNodeList nodes, string dataItemName, string sectionName, Report.ReportElement parent) {
			string componentName;
			XmlAttributeCollection attributes;
			SizeF size;
			PointF location;
			string componentType;
			string id;
			Report.ParameterMap map;
			foreach (XmlNode containerNode in nodes) {
				attributes = containerNode.Attributes;
				size = new SizeF();
				location = new PointF();
				// Nodes without a Component attribute keep the Preloaded type.
				componentType = Report.Preloaded;
				id = null;
				map = new Report.ParameterMap();
				foreach (XmlAttribute attribute in attributes) {
					switch (attribute.Name) {
						case Report.z_Point:
							location = this.ParsePoint(attribute, context.ReportUnit);
							break;
						case Report.z_Size:
							size = this.ParseSize(attribute, context.ReportUnit);
							break;
						case Report.z_PropId:
							id = attribute.Value;
							break;
						case Report.z_Component:
							componentName = attribute.Value;
							switch (componentName) {
								case Report.Primitive:
								case Report.Schema:
								case Report.Json:
								case Report.Css:
								case Report.Javascript:
								case Report.Field:
								case Report.Label:
								case Report.Barcode2d:
								case Report.GeneratePdf:
								case Report.FitToWidth:
								case Report.FitToHeight:
								case Report.File:
									// These component names lose their first six characters to
									// give the element type; MetaData loses two.
									componentType = attribute.Value.Substring(6);
									break;
								case Report.MetaData:
									componentType = attribute.Value.Substring(2);
									break;
								default:
									componentType = componentName;
									break;
							}
							break;
						default:
							this.ApplyAttribute(map, attribute, string.Empty, context.ReportUnit, null);
							break;
					}
				}
				switch (componentType) {
					case Report.TableLayout:
						this.ParseGroups(context, id, containerNode.ChildNodes, dataItemName, sectionName, parent, location, size, map);
						break;
					case Report.List:
						// A List keeps its inner XML as a string under RawXML, wrapped in an outer
						// element with a Layer attribute and with one namespace string replaced. A
						// RawXML value already set by an attribute is left as is.
						if (!map.ContainsKey(Report.z_RawXML)) {
							MemoryStream ms;
							XmlWriterSettings settings;
							settings = new XmlWriterSettings();
							settings.Indent = true;
							settings.NewLineHandling = (NewLineHandling.Entitize);
							ms = new MemoryStream();
							XmlWriter w = XmlWriter.Create(ms, settings);
							w.WriteStartElement(String.Format(Report.z_OuterListLayout, componentType));
							w.WriteAttributeString(Report.z_Layer, Report.z_Unknown);
							w.WriteRaw(containerNode.InnerXml.Replace(Report.z_ConditionXmlNs_Support, Report.z_ConditionXmlNs));
							w.WriteEndElement();
							// Flush moves the buffered output into the stream, and the position is
							// reset so the reader starts at the beginning.
							w.Flush();
							ms.Position = 0;
							using (StreamReader reader = new StreamReader(ms, System.Text.Encoding.UTF8)) {
								string xmlText = reader.ReadToEnd();
								map.AddUnique(Report.z_RawXML, xmlText);
							}
						}

						this.ConnectBlocks(dataItemName, sectionName, parent, new Report.ReportElement(Printer, id, componentType, location.X, location.Y, size.Width, size.Height, map, false), false);
						break;
					default:
						// Nested child nodes become path-keyed entries in the same map before the
						// element is made.
						this.CollectAttributes(context, containerNode.ChildNodes, map, string.Empty, context.ReportUnit);
						// Without a data item, the node becomes a column definition in the context
						// rather than an element in a section.
						if (dataItemName == null) {
							if (!map.ContainsKey(Report.z_Comments)) {
								map.AddUnique(Report.z_Comments, Report.Comment);
							}
							// Behind is set to z_Y only for ZUGFeRD and to z_N for every other
							// type.
							map.AddUnique(Report.z_Behind, componentType == Report.ZUGFeRD ? Report.z_Y : Report.z_N);
							if (componentType.Contains(Report.z_Script)) {
								map.AddUnique(Report.z_Scaling, Report.z_No);
							}

							Report.ColumnDefinition column = new Report.ColumnDefinition(new Report.ReportElement(Printer, id, Report.TBD, 0, 0, 0, 0, map, false), context.ReportUnit);
							string padding;
							float inset = 0;

							// For ZUGFeRD, half of PaddingL is an inset: origin moves in by it and
							// the extent shrinks by it. PaddingL "4" gives 2 on each coordinate.
							if (componentType == Report.ZUGFeRD && map.TryGetValue(Report.z_PaddingL, out padding))
							{
								inset = Utils.ParseFloat(Report.z_PaddingL, padding, string.Empty) / 2;
							}
							column.Origin.X += inset;
							column.Origin.Y += inset;
							column.Extent.X -= inset;
							column.Extent.Y -= inset;
							context.ColumnDefinitions.Add(column);
						} else {
							this.ConnectBlocks(dataItemName, sectionName, parent, new Report.ReportElement(Printer, id, componentType, location.X, location.Y, size.Width, size.Height, map, false), false);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Returns the requested entries that appear in allowed, in requested order and
		/// comma-joined, or null if none match. Duplicates in requested are kept. Allowed equal to
		/// z_N stands for every key of validLocations. Example: allowed "a,b" with requested
		/// "b,c,a" gives "b,a".
		/// </summary>
		private static string IntersectCommaList(string allowed, string requested) {
			string[] allowedList = (allowed == Report.z_N ? string.Join(",", Report.ColumnDefinition.validLocations.Keys) : allowed).Split(new char[] { ',' });
			string[] requestedList = requested.Split(new char[] { ',' });
			requested = null;
			foreach (string entry in requestedList) {
				if (Array.IndexOf(allowedList, entry) >= 0) {
					requested += requested == null ? entry : "," + entry;
				}
			}
			return requested;
		}

		private void ParseDataItem(XmlNodeList nodes, string dataItemName) {
			// Fills the named data item from its child nodes. A Types node sets the column names
			// from comma-separated text.
			Report.DataItem dataItem = DataItems[dataItemName];
			foreach (XmlNode node in nodes) {
				switch (node.Name) {
					case Report.Types:
						dataItem.ColumnNames = node.InnerText.Split(new char[] { ',' });
						break;
					case Report.ColumnSizes:
						// Replaces any earlier index table. Children whose text is not an integer
						// are skipped. A repeated Name makes Dictionary.Add throw.
						dataItem.ColumnIndexes = new Dictionary<string, int>();
						foreach (XmlNode child in node.ChildNodes) {
							int value;
							if (int.TryParse(child.InnerText, out value)) {
								dataItem.ColumnIndexes.Add(child.Attributes[Report.z_Name].Value, value);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Records one flag per field name, along with list membership by list id. Only the first
		/// definition of a name counts; later duplicates are ignored, list membership included.
		/// Children with no name or an empty name are skipped.
		/// </summary>
		private void ReadFieldDefinitions(Report.ReportContext context, XmlNode node) {
			if (node.HasChildNodes) {
				string fieldName;
				string listName;
				foreach (XmlNode child in node.ChildNodes) {
					fieldName = null;
					string attributeName;
					bool flag = false;
					listName = null;
					foreach (XmlAttribute attribute in child.Attributes) {
						attributeName = attribute.Name;
						switch (attributeName) {
							case Report.z_Name:
								fieldName = attribute.Value;
								break;
							case Report.z_InternalCertificate:
								// The flag is true for any value other than z_No, and false if the
								// attribute is absent.
								flag = attribute.Value != Report.z_No;
								break;
							case Report.z_PropId:
								listName = attribute.Value;
								break;
							default: break;
						}
					}
					if (!string.IsNullOrEmpty(fieldName) && !context.FieldFlags.ContainsKey(fieldName)) {
						context.FieldFlags.Add(fieldName, flag);
						if (listName != null) {
							List<string> currentList;
							// The list for an id is created the first time the id is seen, and
							// fields are appended in document order.
							if (!context.ListsByName.TryGetValue(listName, out currentList)) {
								currentList = new List<string>();
								context.ListsByName.Add(listName, currentList);
							}
							currentList.Add(fieldName);
						}
					}
				}
			}
		}
	}
}

/*
 * Prepares what a report needs before rendering. DataProvider fills a script host with one object
 * per data item and one named property per label and column. ControlInfo turns a control's type
 * and key/value attributes into font, alignment, color, padding and rotation. DecimalRow holds
 * level-tagged decimal arrays. ReportRecorder opens a temporary file in its constructor, then
 * writes positioned items under the context set by SetContext, and Finish closes the file.
 * DataItemBase maps table fields to identifier-safe names and resolves relation-based names to
 * captions or lookup text through the owner's Bridge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types.Metadata;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class DataProvider
        {
            /// <summary>
            /// Loads the value lazily and keeps it in cachedName for later calls. A blank value is
            /// cached like any other, because only null triggers a fresh read.
            /// </summary>
            internal string ReadFieldText()
            {
                if (cachedName == null)
                {
                    // The record is opened on table 98 under the report's context and disposed by
                    // the using block as soon as the one field has been read.
                    using (var record = new NavRecord((Microsoft.Dynamics.Nav.Runtime.NavReport)NavReport, 98, default(SecurityFiltering)))
                    {
                        // Positions the record with a primary key built from NavCode.Default(1)
                        // before reading from it.
                        record.ALGet(new NavValue[] { NavCode.Default(1) });
                        // Field 71 is read as text. ResolveValue falls back to this value when its
                        // special field comes back empty.
                        cachedName = record.GetFieldValue(71).ToString();
                    }
                }
                return cachedName;
            }

            /// <summary>
            /// Wraps the data item in a FieldValuesType and registers it on the host under the
            /// item's group value, passing false as the third argument.
            /// </summary>
            internal void AddDataItemHost(DataItem2 dataItem, ScriptHost host)
            {
                var fieldValues = new FieldValuesType(dataItem);
                host.AddHostObject(fieldValues, dataItem.GetGroupValue(), false);
            }

            /// <summary>
            /// Registration order matters: every data item host object is added before the
            /// ScriptBuilder. The builder receives label names first, then column names, then
            /// column names with a fixed suffix appended, all with the same type string.
            /// </summary>
            internal void EmitScript(ScriptHost host)
            {
                // Adds one host object for each entry in DataItems, so the host holds exactly as
                // many data item objects as DataItems has values.
                foreach (DataItem2 dataItem in DataItems.Values)
                {
                    AddDataItemHost(dataItem, host);
                }
                // The second argument, true, is passed to ScriptBuilder unchanged. The names set
                // below collects every property name emitted, so later passes can skip names
                // already taken.
                var builder = new ScriptBuilder(StringDecryptor.dg(1314582140), true);
                var names = new HashSet<string>();
                var metadata = ((Microsoft.Dynamics.Nav.Runtime.NavReport)NavReport).Metadata;
                // The labels collection is read by reflection with every binding flag, so a
                // public, non-public, instance or static property with that name is found. If it
                // is absent, label emission is skipped and only columns are emitted.
                PropertyInfo labelsProperty = metadata.GetType().GetProperty(StringDecryptor.dg(1314583645), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (labelsProperty != null)
                {
                    // The property value is cast to List<MetaReportLabel>. A null list is
                    // tolerated and simply emits no labels.
                    var labels = (List<MetaReportLabel>)labelsProperty.GetValue(metadata);
                    if (labels != null)
                    {
                        foreach (MetaReportLabel label in labels)
                        {
                            names.Add(label.Name);
                            builder.EmitProperty(label.Name, StringDecryptor.dg(1314583634), null);
                        }
                    }
                }
                // Labels and plain column names are emitted without a duplicate check. They are
                // still added to names so the suffixed pass below can see them.
                foreach (MetaDataItemColumn column in columnsByName.Values)
                {
                    names.Add(column.Name);
                    builder.EmitProperty(column.Name, StringDecryptor.dg(1314583634), null);
                }
                // Second pass over the same columns emits each name with the suffix that
                // DataItemBase also uses for table-id relation keys.
                foreach (MetaDataItemColumn column in columnsByName.Values)
                {
                    var name = column.Name + StringDecryptor.dg(1314555968);
                    // Skips a suffixed name that is already used. For example, with a column
                    // Amount and a label named Amount plus the suffix, the label wins and the
                    // column's suffixed property is not emitted again.
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                        builder.EmitProperty(name, StringDecryptor.dg(1314583634), null);
                    }
                }
                // The builder is handed to the host only after all properties are emitted.
                host.AddHostObject(builder);
            }
        }

        /// <summary>
        /// Fixed-length array of decimals tagged with an integer level. Callers fill it by index,
        /// accumulate one row into another with AddValues, and reset it with ClearValues.
        /// </summary>
        internal sealed class DecimalRow
        {
            /// <summary>
            /// Null when the row was created with length zero. GetLength then reports 0, so the
            /// loops in ClearValues and AddValues do nothing.
            /// </summary>
            private decimal[] values;
            public int Level;

            public DecimalRow(int length, int level)
            {
                // A zero length allocates no array at all rather than an empty one.
                values = length == 0 ? null : new decimal[length];
                Level = level;
            }

            /// <summary>
            /// Copies as many elements as the source holds into this row by index. A null source,
            /// or a source created with length zero, leaves this row unchanged.
            /// </summary>
            public void CopyFrom(DecimalRow source)
            {
                if (source != null && source.values != null)
                {
                    for (var i = 0; i < source.values.Length; i++)
                    {
                        values[i] = source.values[i];
                    }
                }
            }

            /// <summary>
            /// True only when the stored level equals the argument exactly.
            /// </summary>
            public bool HasLevel(int level)
            {
                return Level == level;
            }

            public int GetLength()
            {
                if (values != null)
                {
                    return values.Length;
                }
                return 0;
            }

            /// <summary>
            /// Resets every element to zero while keeping the length and the level.
            /// </summary>
            public void ClearValues()
            {
                for (var i = 0; i < GetLength(); i++)
                {
                    values[i] = 0m;
                }
            }

            /// <summary>
            /// Adds the source element-wise into this row, iterating over this row's length. For
            /// example, [1, 2] plus [3, 4] leaves this row holding [4, 6].
            /// </summary>
            public void AddValues(DecimalRow source)
            {
                for (var i = 0; i < GetLength(); i++)
                {
                    values[i] += source.values[i];
                }
            }

            /// <summary>
            /// Direct array access: the index is not range-checked here, so the array's own bounds
            /// apply.
            /// </summary>
            public decimal GetValue2(int index)
            {
                return values[index];
            }

            public void SetValue2(int index, decimal value)
            {
                values[index] = value;
            }
        }

        internal sealed partial class ControlInfo
        {
            public string ItemType;
            public int Angle;
            public string ItemName;
            public string SourceField;
            public string Label = string.Empty;
            public string DisplayFormat;
            public string Pattern;
            public float X;
            public float Y;
            public float OffsetX;
            public float OffsetY;
            public float BaseHeight;
            public float PaddingTop;
            public float PaddingBottom;
            public float PaddingLeft;
            public float PaddingRight;
            /// <summary>
            /// Defaults used when no color attribute is present: black text on a transparent
            /// background.
            /// </summary>
            public Color ForeColor2 = Color.Black;
            public Color BackColor2 = Color.Transparent;
            /// <summary>
            /// This default string is what the constructor compares Position against later to
            /// decide whether to add padding.
            /// </summary>
            public string Position = StringDecryptor.dg(1314557860);
            public string Note;
            private FontStyle fontStyle;
            private bool isPrintable = true;
            private string extraText;
            private readonly bool isHidden;
            private readonly string formatCode = StringDecryptor.dg(1314557855);
            private readonly DisplayMode displayMode;
            /// <summary>
            /// Readonly, so only the constructor can assign it, from the wrapping attribute.
            /// </summary>
            internal readonly bool IsWrapped;
            public bool Visible2 = true;
            public float FontSize2;
            public string FontName2;
            private readonly StringAlignment horizontalAlignment;
            private readonly StringAlignment verticalAlignment = StringAlignment.Center;
            private readonly bool horizontalSet;
            private readonly bool verticalSet;
            internal readonly bool IsEnabled;
            public string DefaultText;
            public string Style3 = StringDecryptor.dg(1314557839);
            public string SectionName;
            private string fontFamilyName;
            public string Description;
            public string Expression;
            public int Opacity;
            public AttributeBag Properties;
            public List<ControlInfo> ChildItems;
            public List<ControlInfo> LinkedItems;
            public List<ControlInfo> OverlayItems;
            private Image backgroundImage;
            /// <summary>
            /// Taken from the constructor's multiColumn argument.
            /// </summary>
            internal bool KeepSize;
            private Image foregroundImage;

            /// <summary>
            /// Builds a control layout entry in three stages: defaults from printerConfig,
            /// type-specific overrides, then one pass over objProperties. Because the attribute
            /// pass runs after the type block, an attribute overrides a type default; within the
            /// pass, a later pair with the same key overwrites an earlier one. Padding and opacity
            /// are adjusted at the end.
            /// </summary>
            public ControlInfo(AlveZaPrinterSettings printerConfig, 
                string reporterName, 
                string type, 
                float dx, 
                float dy, 
                float width, 
                float height,
                AttributeBag objProperties, 
                bool multiColumn = false)
            {
                KeepSize = multiColumn;
                // Angle of the control's diagonal in degrees, from atan2(height, width). A 100 by
                // 100 box gives 45; a 300 wide by 400 high box gives about 53.13, which becomes 53
                // when cast to int.
                var num = (float)(Math.Atan2(height, width) / 3.1415926535897931 * 180.0);
                this.ItemType = type;
                this.X = dx;
                this.Y = dy;
                this.OffsetX = width;
                this.OffsetY = height;
                BaseHeight = height;
                SectionName = reporterName;
                FontName2 = printerConfig.FontName;
                FontSize2 = printerConfig.FontSize;
                // Font style starts from the printer settings; the style attributes below only set
                // or clear individual flags on top of it.
                fontStyle = printerConfig.GetFontStyle();
                Properties = objProperties;
                fontFamilyName = printerConfig.GetPageFormatName();
                // The type chain selects at most one branch. Only the fifth branch rotates and
                // resizes the box; the second sets Position, which later keeps that type from
                // getting padding.
                if (type == StringDecryptor.dg(1314557564))
                {
                    Style3 = StringDecryptor.dg(1314557468);
                }
                else if (type == StringDecryptor.dg(1314557554))
                {
                    Position = StringDecryptor.dg(1314557452);
                }
                else if (type == StringDecryptor.dg(1314557542) || type == StringDecryptor.dg(1314557530))
                {
                    horizontalAlignment = StringAlignment.Center;
                }
                else if (type == StringDecryptor.dg(1314557515))
                {
                    horizontalAlignment = StringAlignment.Center;
                    verticalAlignment = StringAlignment.Center;
                    horizontalSet = true;
                    verticalSet = true;
                    FontSize2 = 36f;
                    FontName2 = StringDecryptor.dg(1314557446);
                    Angle = (int)num;
                    ForeColor2 = Color.Red;
                    // For the rotated type the box becomes a square as wide as the diagonal and is
                    // shifted so its center stays put. With width 300 and height 400 the diagonal
                    // is 500, so X moves left by (500 - 300) / 2 = 100 and Y moves up by (500 -
                    // 400) / 2 = 50. The center stays at dx + 150, dy + 200.
                    var num2 = (float)Math.Sqrt(width * width + height * height);
                    this.OffsetY = num2;
                    this.OffsetX = num2;
                    X = dx - (num2 - width) / 2f;
                    Y = dy - (num2 - height) / 2f;
                }
                else if (type == StringDecryptor.dg(1314557495))
                {
                    horizontalAlignment = StringAlignment.Center;
                    verticalAlignment = StringAlignment.Center;
                    horizontalSet = true;
                    verticalSet = true;
                }
                // Each pair is matched against a fixed set of keys in one else-if chain, so a key
                // triggers at most one branch. A key that matches none is ignored.
                foreach (KeyValuePair<string, string> keyValuePair in objProperties)
                {
                    var prop = new KeyValueSetting(keyValuePair.Key, keyValuePair.Value);
                    var property = prop.Key;
                    if (property == StringDecryptor.dg(1314557684))
                    {
                        // Opacity, Angle and font size are parsed through Utils helpers. Opacity
                        // and Angle pass an empty section name, while the padding keys pass
                        // reporterName.
                        Opacity = Utils.ParseInt(prop.Key, prop.Value, string.Empty);
                    }
                    else if (property == StringDecryptor.dg(1314557671))
                    {
                        if (prop.IsEnabled())
                        {
                            Style3 = StringDecryptor.dg(1314557671);
                        }
                    }
                    else if (property == StringDecryptor.dg(1314557658))
                    {
                        Angle = Utils.ParseInt(prop.Key, prop.Value, string.Empty);
                    }
                    else if (property == StringDecryptor.dg(1314557646))
                    {
                        FontName2 = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314557629))
                    {
                        FontSize2 = Utils.ParseFloat(prop.Key, prop.Value, string.Empty);
                    }
                    else if (property == StringDecryptor.dg(1314557612))
                    {
                        if (prop.IsEnabled())
                        {
                            // Each style attribute sets its flag when enabled and clears it
                            // otherwise, so an explicit false can remove a style inherited from
                            // the printer settings.
                            fontStyle |= FontStyle.Bold;
                        }
                        else
                        {
                            fontStyle &= ~FontStyle.Bold;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314557603))
                    {
                        if (prop.IsEnabled())
                        {
                            fontStyle |= FontStyle.Italic;
                        }
                        else
                        {
                            fontStyle &= ~FontStyle.Italic;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314557580))
                    {
                        if (prop.IsEnabled())
                        {
                            fontStyle |= FontStyle.Strikeout;
                        }
                        else
                        {
                            fontStyle &= ~FontStyle.Strikeout;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556280))
                    {
                        if (prop.IsEnabled())
                        {
                            fontStyle |= FontStyle.Underline;
                        }
                        else
                        {
                            fontStyle &= ~FontStyle.Underline;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556260))
                    {
                        IsWrapped = prop.IsEnabled();
                    }
                    else if (property == StringDecryptor.dg(1314556250))
                    {
                        // Only an enabled value changes isPrintable. A disabled value leaves it at
                        // its initial true.
                        if (prop.IsEnabled())
                        {
                            isPrintable = false;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556234))
                    {
                        extraText = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556218))
                    {
                        // A value outside the three known strings leaves horizontalAlignment as it
                        // was.
                        var text = prop.Value;
                        if (text == StringDecryptor.dg(1314556799))
                        {
                            horizontalAlignment = StringAlignment.Near;
                        }
                        else if (text == StringDecryptor.dg(1314556786))
                        {
                            horizontalAlignment = StringAlignment.Center;
                        }
                        else if (text == StringDecryptor.dg(1314556775))
                        {
                            horizontalAlignment = StringAlignment.Far;
                        }
                        // horizontalSet is raised for any value except one particular string, even
                        // values that matched no alignment above.
                        if (prop.Value != StringDecryptor.dg(1314556763))
                        {
                            horizontalSet = true;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556202))
                    {
                        var text = prop.Value;
                        if (text == StringDecryptor.dg(1314556745))
                        {
                            verticalAlignment = StringAlignment.Near;
                        }
                        else if (text == StringDecryptor.dg(1314556786))
                        {
                            verticalAlignment = StringAlignment.Center;
                        }
                        else if (text == StringDecryptor.dg(1314556739))
                        {
                            verticalAlignment = StringAlignment.Far;
                        }
                        // Unlike the horizontal case, verticalSet is raised whenever this key is
                        // present, whatever its value.
                        verticalSet = true;
                    }
                    else if (property == StringDecryptor.dg(1314556186))
                    {
                        ForeColor2 = ColorHelper.GetColor(prop.Key, prop.Value, reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314556170))
                    {
                        BackColor2 = ColorHelper.GetColor(prop.Key, prop.Value, reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314556410))
                    {
                        isHidden = prop.IsEnabled();
                    }
                    else if (property == StringDecryptor.dg(1314556394))
                    {
                        formatCode = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556373))
                    {
                        // Case-insensitive parse of the display mode. An unparseable value falls
                        // back to DisplayMode.Default instead of failing.
                        if (!Enum.TryParse(prop.Value, true, out displayMode))
                        {
                            displayMode = DisplayMode.Default;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556363))
                    {
                        // An empty value keeps the name taken from the printer settings instead of
                        // clearing it.
                        if (prop.Value != string.Empty)
                        {
                            fontFamilyName = prop.Value;
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556340))
                    {
                        Visible2 = prop.IsEnabled();
                    }
                    else if (property == StringDecryptor.dg(1314556330))
                    {
                        Position = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556312))
                    {
                        Note = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556296))
                    {
                        if (prop.IsEnabled())
                        {
                            Style3 = StringDecryptor.dg(1314557468);
                        }
                    }
                    else if (property == StringDecryptor.dg(1314556030) || property == StringDecryptor.dg(1314556013))
                    {
                        Style3 = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556002))
                    {
                        Label = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314555989))
                    {
                        Description = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314555968))
                    {
                        DisplayFormat = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314555958))
                    {
                        // When the value starts with the given prefix, the first and last
                        // characters are removed. A five-character value keeps its middle three.
                        if (prop.Value.StartsWith(StringDecryptor.dg(1314556720)))
                        {
                            prop.Value = prop.Value.Substring(1, prop.Value.Length - 2);
                        }
                        Pattern = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314555942))
                    {
                        // An empty value is stored as null, so callers see no default text rather
                        // than an empty one.
                        DefaultText = prop.Value == string.Empty ? null : prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314555917))
                    {
                        ItemName = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556158))
                    {
                        SourceField = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556138))
                    {
                        PaddingTop = Utils.ParseFloat(prop.Key, prop.Value, reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314556116))
                    {
                        PaddingBottom = Utils.ParseFloat(prop.Key, prop.Value, reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314556103))
                    {
                        PaddingLeft = Utils.ParseFloat(prop.Key, prop.Value, reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314556080))
                    {
                        // Only PaddingRight strips a fixed substring from the value before
                        // parsing.
                        PaddingRight = Utils.ParseFloat(prop.Key, prop.Value.Replace(StringDecryptor.dg(1314556712), string.Empty), reporterName);
                    }
                    else if (property == StringDecryptor.dg(1314557542))
                    {
                        Expression = prop.Value;
                    }
                    else if (property == StringDecryptor.dg(1314556060))
                    {
                        IsEnabled = prop.IsEnabled();
                    }
                    else if (property == StringDecryptor.dg(1314556047))
                    {
                        // Rotation by keyword: one value sets a fixed 90 degrees, the other two
                        // use plus or minus the diagonal angle computed above. Other values leave
                        // Angle unchanged.
                        var text = prop.Value;
                        if (text == StringDecryptor.dg(1314556705))
                        {
                            Angle = 90;
                        }
                        else if (text == StringDecryptor.dg(1314556688))
                        {
                            Angle = (int)num;
                        }
                        else if (text == StringDecryptor.dg(1314556926))
                        {
                            Angle = (int)(-num);
                        }
                    }
                }
                // Padding is increased only when Position differs from its field default and the
                // type is not the one whose branch assigns Position.
                if (Position != StringDecryptor.dg(1314557860) && type != StringDecryptor.dg(1314557554))
                {
                    // The amount added to each selected side comes from GetLineSpaceWord.
                    var num4 = GetLineSpaceWord();
                    // A side is padded when Position contains that side's marker string. All four
                    // sides are padded when Position equals the value the type block assigns.
                    if (Position.Contains(StringDecryptor.dg(1314556745)) || Position == StringDecryptor.dg(1314557452))
                    {
                        PaddingLeft += num4;
                    }
                    if (Position.Contains(StringDecryptor.dg(1314556739)) || Position == StringDecryptor.dg(1314557452))
                    {
                        PaddingRight += num4;
                    }
                    if (Position.Contains(StringDecryptor.dg(1314556799)) || Position == StringDecryptor.dg(1314557452))
                    {
                        PaddingTop += num4;
                    }
                    if (Position.Contains(StringDecryptor.dg(1314556775)) || Position == StringDecryptor.dg(1314557452))
                    {
                        PaddingBottom += num4;
                    }
                }
                // A non-zero opacity keeps the text color's lower 24 bits (the RGB part) and
                // passes the opacity, cast to a byte, to GetColor together with them. For example,
                // Opacity 128 keeps the text's RGB and passes 128 as the byte.
                if (Opacity != 0)
                {
                    ForeColor2 = ColorHelper.GetColor(ColorHelper.GetIntColor(ForeColor2) & 0xFFFFFFL, (byte)Opacity);
                }
            }
        }


        /// <summary>
        /// Writes each rendered item as one formatted text line in a temporary file. SetContext
        /// supplies the object columns, WriteItem emits items, and the block, page and name methods
        /// write marker lines. Finish returns the path or deletes the file.
        /// </summary>
        internal sealed class ReportRecorder
        {
            internal string OutputPath;
            private TextWriter writer = null;
            private string objectName = string.Empty;
            private string objectId = string.Empty;
            private string objectCategory = string.Empty;
            private DataBand.BandArea Kind = DataBand.BandArea.None;

            internal ReportRecorder(AlveZaPrinterSettings printerConfig, Report report = null)
            {
                // The file name combines a fixed prefix, a new GUID and a fixed extension in the
                // temp folder, so each recorder gets its own file.
                OutputPath = Path.Combine(Path.GetTempPath(), StringDecryptor.dg(1314559617) + Guid.NewGuid().ToString() + StringDecryptor.dg(1314558317));
                writer = File.CreateText(OutputPath);
                // Header line: two int.MaxValue placeholders, then the four margins in invariant
                // culture, the landscape flag and the paper name.
                writer.WriteLine(StringDecryptor.dg(1314558304),
                     int.MaxValue.ToString(CultureInfo.InvariantCulture),
                     int.MaxValue.ToString(CultureInfo.InvariantCulture),
                     printerConfig.TopMargin.ToString(CultureInfo.InvariantCulture),
                     printerConfig.BottomMargin.ToString(CultureInfo.InvariantCulture),
                     printerConfig.RightMargin.ToString(CultureInfo.InvariantCulture),
                     printerConfig.LeftMargin.ToString(CultureInfo.InvariantCulture),
                     printerConfig.Landscape,
                     printerConfig.paperSize.PaperName);
                // The same line that WriteBlankLine writes follows the header.
                writer.WriteLine(StringDecryptor.dg(1314558259));
            }

            /// <summary>
            /// Joins entries with commas: no comma before the first, one before each later entry.
            /// </summary>
            private static void AppendItem(StringBuilder builder, string value)
            {
                if (builder.Length != 0)
                {
                    builder.Append(',');
                }
                builder.Append(value);
            }

            /// <summary>
            /// Writes nothing unless writer is set. The Y column is ra.Y plus verticalOffset, while
            /// the other geometry is written as stored on ra.
            /// </summary>
            internal void WriteItem(ControlInfo ra, string text, string type, StringFormat stringFormat, float verticalOffset, Font font, Color textColor, Color backColor)
            {
                if (writer != null)
                {
                    // Collects one fixed token per active font style. A bold italic font yields
                    // the bold token and the italic token joined by a comma; a plain font yields
                    // an empty list.
                    var tmpFont = new StringBuilder();
                    if (font.Bold)
                    {
                        AppendItem(tmpFont, StringDecryptor.dg(1314558237));
                    }
                    if (font.Strikeout)
                    {
                        AppendItem(tmpFont, StringDecryptor.dg(1314558224));
                    }
                    if (font.Underline)
                    {
                        AppendItem(tmpFont, StringDecryptor.dg(1314558215));
                    }
                    if (font.Italic)
                    {
                        AppendItem(tmpFont, StringDecryptor.dg(1314558455));
                    }

                    // The text, font name and style list are each wrapped in the same delimiter
                    // string. Inside the text, that delimiter is replaced by another string and
                    // one further string is removed, so the wrapped field stays intact. Two
                    // particular type values are written as a third; all other types are written
                    // unchanged.
                    writer.WriteLine(StringDecryptor.dg(1314558436),
                        objectName,
                        objectCategory,
                        objectId,
                        Kind,
                        ra.SectionName,
                        ra.ItemType,
                        ra.X.ToString(CultureInfo.InvariantCulture),
                        (ra.Y + verticalOffset).ToString(CultureInfo.InvariantCulture),
                        ra.OffsetX.ToString(CultureInfo.InvariantCulture),
                        ra.OffsetY.ToString(CultureInfo.InvariantCulture),
                        StringDecryptor.dg(1314554417) + font.Name + StringDecryptor.dg(1314554417),
                        font.Size.ToString(CultureInfo.InvariantCulture),
                        StringDecryptor.dg(1314554417) + tmpFont + StringDecryptor.dg(1314554417),
                        ColorHelper.GetIntColor(textColor).ToString(CultureInfo.InvariantCulture),
                        ColorHelper.GetIntColor(backColor).ToString(CultureInfo.InvariantCulture),
                        stringFormat.Alignment,
                        stringFormat.LineAlignment,
                        (stringFormat.FormatFlags & StringFormatFlags.NoWrap) != 0,
                        StringDecryptor.dg(1314554417) + text.Replace(StringDecryptor.dg(1314554417), StringDecryptor.dg(1314554409)).Replace(StringDecryptor.dg(1314558076), String.Empty) + StringDecryptor.dg(1314554417),
                        type == StringDecryptor.dg(1314559280) || type == StringDecryptor.dg(1314558068) ? StringDecryptor.dg(1314559440) : type
                        );
                }
            }

            /// <summary>
            /// Stores the values that WriteItem prefixes to every line until the next call. A null
            /// category is stored as an empty string.
            /// </summary>
            internal void SetContext(string funtion, string revarse, string type, DataBand.BandArea alignment)
            {
                objectName = funtion;
                objectId = type;
                objectCategory = revarse == null ? string.Empty : revarse;
                Kind = alignment;
            }

            /// <summary>
            /// Clears only name and id; category and Kind keep their last values.
            /// </summary>
            internal void ResetContext()
            {
                objectName = string.Empty;
                objectId = string.Empty;
            }

            /// <summary>
            /// When flush is true, the blank line is written before the block marker line.
            /// </summary>
            internal void WriteBlock(string reportName, bool flush)
            {
                if (flush)
                {
                    WriteBlankLine();
                }
                if (writer != null)
                {
                    writer.WriteLine(StringDecryptor.dg(1314558063));
                }
            }

            internal void EndPage()
            {
                if (writer != null)
                {
                    writer.WriteLine(StringDecryptor.dg(1314558041));
                }
            }

            internal void WriteBlankLine()
            {
                if (writer != null)
                {
                    writer.WriteLine(StringDecryptor.dg(1314558259));
                }
            }

            internal void WriteLine(string reportName)
            {
                if (writer != null)
                {
                    writer.WriteLine(StringDecryptor.dg(1314558031) + reportName);
                }
            }

            /// <summary>
            /// Closing the writer flushes buffered text, so the file length checked next reflects
            /// everything written.
            /// </summary>
            internal string Finish()
            {
                if (writer != null)
                {
                    writer.Close();
                    var fileInfo2 = new System.IO.FileInfo(OutputPath);
                    // A non-empty file is kept and its path returned; an empty file is deleted and
                    // null is returned.
                    if (fileInfo2.Length > 0)
                        return OutputPath;
                    else
                    {
                        File.Delete(OutputPath);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Holds one control's text, bounding rectangle, attribute bag and a float value stored as
        /// Scale.
        /// </summary>
        internal sealed class ControlItem
        {
            public RectangleF Bounds;

            public string Text2;

            public float Scale;

            public AttributeBag Properties;

            public ControlItem(string text, RectangleF rectangle, AttributeBag properties, float offset)
            {
                this.Text2 = text;
                this.Bounds = rectangle;
                this.Properties = properties;
                // Scale is filled from the constructor parameter named offset.
                this.Scale = offset;
            }
        }

        internal partial class DataItemBase
        {
            /// <summary>
            /// Back-reference used to reach the owner's Bridge and GetWidth during name resolution.
            /// </summary>
            internal Report Owner;
            internal NavRecord Record;
            internal NavRecordId RecordId;
            /// <summary>
            /// Built lazily by GetRelationNames and kept for the life of this object.
            /// </summary>
            internal Dictionary<string, string> RelationNames = null;
            internal Dictionary<string, string> FieldAliases = null;
            internal string Prefix = string.Empty;
            /// <summary>
            /// Maps identifier-safe field names to field metadata for all fields except timestamp
            /// fields.
            /// </summary>
            internal Dictionary<string, NCLMetaField> FieldMap = new Dictionary<string, NCLMetaField>();
            private Dictionary<int, string> fieldNamesById = new Dictionary<int, string>();

            /// <summary>
            /// Keys come from Utils.CreateValidId. When two field names produce the same
            /// identifier, the later field gets its field number appended through a format string,
            /// so both stay in FieldMap.
            /// </summary>
            internal DataItemBase(Report owner, NavRecord record)
            {
                Record = record;
                Owner = owner;
                foreach (NCLMetaField field in record.MetaTable.Fields)
                {
                    string name = Utils.CreateValidId(field.FieldName);
                    if (!field.FieldIsTimestamp)
                    {
                        if (FieldMap.ContainsKey(name))
                        {
                            name += string.Format(StringDecryptor.dg(1314579803), field.FieldNo);
                        }
                        FieldMap.Add(name, field);
                    }
                }
            }

            private static Dictionary<string, FilterCache> filterCache = new Dictionary<string, FilterCache>();
            private static NameOrder defaultKind = NameOrder.ByField;
            private static LookupKind lookupKind = LookupKind.Resource;
            private static Dictionary<int, int> tableIds = new Dictionary<int, int>
            {
                { 3, 462 },
                { 27, 30 },
                { 348, 388 },
                { 10, 463 },
                { 560, 561 },
                { 292, 1052 },
                { 204, 5402 },
                { 7500, 7502 }
            };

            /// <summary>
            /// Builds the relation lookup on first call and returns the cached map afterwards.
            /// Nothing is added when Owner.Bridge.CachedMethod is null, which leaves an empty map.
            /// </summary>
            internal Dictionary<string, string> GetRelationNames()
            {
                if (RelationNames == null)
                {
                    RelationNames = new Dictionary<string, string>();
                    if (Owner.Bridge.CachedMethod != null)
                    {
                        foreach (NCLMetaField current in Record.MetaTable.Fields)
                        {
                            string text = Utils.CreateValidId(current.FieldName);
                            if (!current.FieldIsTimestamp && current.FieldRelations != null)
                            {
                                foreach (NCLMetaFieldRelation current2 in current.FieldRelations)
                                {
                                    // Only relations that point to a table without naming a source
                                    // field are expanded.
                                    if (current2.SourceTableId != 0 && current2.SourceFieldId == 0)
                                    {
                                        // For every name in Utils.FieldRelationsFilter, the
                                        // related table's metadata is fetched again through the
                                        // reflected method. The table id is written into slot 0 of
                                        // the shared Bridge.Arguments array just before each call.
                                        foreach (string current3 in Utils.FieldRelationsFilter)
                                        {
                                            Owner.Bridge.Arguments[0] = current2.SourceTableId;
                                            NCLMetaTable nCLMetaTable = (NCLMetaTable)Owner.Bridge.CachedMethod.Invoke(Owner.Bridge.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, Owner.Bridge.Arguments, CultureInfo.InvariantCulture);
                                            NCLMetaField value;
                                            // Key is the field's short external name plus the
                                            // filter name, and the value is the field identifier.
                                            // ResolveValue later strips the short-name prefix to
                                            // recover the filter name.
                                            if (nCLMetaTable.TryGetFieldByName(current3, out value) && !RelationNames.ContainsKey(Utils.ShortExternalName(text) + current3))
                                            {
                                                RelationNames.Add(Utils.ShortExternalName(text) + current3, text);
                                            }
                                            // Key is the related table's identifier plus the fixed
                                            // suffix, and the value is its table id in invariant
                                            // digits. ResolveValue parses the digits back to load
                                            // that table's caption.
                                            string key = Utils.CreateValidId(nCLMetaTable.TableName) + StringDecryptor.dg(1314555968);
                                            if (!RelationNames.ContainsKey(key))
                                            {
                                                var one = RelationNames;
                                                one.Add(key, nCLMetaTable.TableId.ToString(CultureInfo.InvariantCulture));
                                            }
                                        }
                                        // A field with this particular name related to table 4
                                        // maps to itself.
                                        if (current2.SourceTableId == 4 && text == StringDecryptor.dg(1314579791))
                                        {
                                            RelationNames.Add(text, text);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return RelationNames;
            }

            /// <summary>
            /// Returns a caption or a value for a generated name. The special field name is read
            /// directly; names ending in the suffix yield a table caption; every other known name
            /// goes to GetFieldLookupText.
            /// </summary>
            public object ResolveValue(string name, bool caption)
            {
                object text;

                // The special field is read from this record. An empty value is replaced by
                // ReadFieldText, but an empty caption is returned as is.
                if (name == StringDecryptor.dg(1314579791))
                {
                    if (caption)
                    {
                        text = GetFieldCaption(name);
                    }
                    else
                    {
                        text = GetFieldAsObject(name);
                        if (text.ToString() == string.Empty)
                        {
                            return Owner.Bridge.ReadFieldText();
                        }
                    }
                    return text;
                }
                string relation;
                // Names not produced by GetRelationNames raise an exception whose message is
                // formatted from the name.
                if (!GetRelationNames().TryGetValue(name, out relation))
                {
                    throw new Exception(string.Format(StringDecryptor.dg(1314579770), name));
                }
                // Suffix names hold a table id as their value. It is parsed and loaded through the
                // same reflected method and shared argument slot.
                if (name.EndsWith(StringDecryptor.dg(1314555968)))
                {
                    Owner.Bridge.Arguments[0] = int.Parse(relation);
                    NCLMetaTable nCLMetaTable = (NCLMetaTable)Owner.Bridge.CachedMethod.Invoke(Owner.Bridge.Metadata, BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, Owner.Bridge.Arguments, CultureInfo.InvariantCulture);
                    PropertyInfo property = nCLMetaTable.GetType().GetProperty(StringDecryptor.dg(1314579740), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                    if (property != null)
                    {
                        // The caption strings are read by reflection and resolved with
                        // Owner.GetWidth() as the lookup key, returning a default when no entry
                        // matches.
                        return ((NCLCaptionStrings)property.GetValue(nCLMetaTable)).GetValueOrDefault(Owner.GetWidth());
                    }
                    // Without the caption property, the name itself is returned.
                    return name;
                }
                // For a key built as S + F, where S is ShortExternalName(field) and the value is
                // the field identifier, taking the substring after S.Length recovers F, which is
                // passed on with the field identifier and the caption flag.
                return GetFieldLookupText(relation, name.Substring(Utils.ShortExternalName(relation).Length), caption);
            }
        }
    }
}

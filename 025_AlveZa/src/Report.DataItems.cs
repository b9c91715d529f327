/*
 * Nested types of the Report class that hold per-data-item report state and read record fields for
 * report output. DataItem links to its parent and child, keeps totals in DecimalRow rows addressed
 * by level, orders its total bands by kind, and works out the band heights used to keep footers
 * together. ControlProperties carries optional font, colour and visibility overrides. DataItemBase
 * reads field values by name through FieldMap and Record, builds multi-line address text, and
 * translates lookup values through a cache capped at 100 entries. CurrReportStandardCaptions,
 * Debugger and AttributeBag are small helpers around the Report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Drawing;

using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;

using AlveZa.ClientHelpers;
using AlveZa.TalraRen;

namespace AlveZa
{
    public partial class Report
    {
        public class DataItem
        {
            /// <summary>
            /// Holds both the data scope passed to the constructor and the length that
            /// InitializeTotals gives the totals rows. SetRowIndex raises it to index + 1 when a
            /// larger total index is used.
            /// </summary>
            internal int RowCount;
            internal bool TotalsSuppressed;
            /// <summary>
            /// Grand totals at level 0. It is created together with TotalsCurrent, and only when
            /// RowCount is nonzero.
            /// </summary>
            internal DecimalRow TotalsAll;
            /// <summary>
            /// Values for the current record at level -1. They are added into TotalsAll and each
            /// level row by UpdateTotals.
            /// </summary>
            internal DecimalRow TotalsCurrent;
            /// <summary>
            /// Running height of the keep-together footers and transaction footers, built by
            /// CalculateTotals. Each child adds it to its own bands' Width4.
            /// </summary>
            internal float footerSum;
            internal int Sequence;
            internal bool HasActiveChild;
            private bool isPrinting;
            /// <summary>
            /// Per-column value buffers. ClearRowBuffers empties their values but keeps the
            /// columns.
            /// </summary>
            internal List<DataColumn> ColumnBuffers;
            internal List<Image> prependedImages;
            internal List<KeyValuePair<int, int>> prependedIndexes;
            internal List<Image> appendedImages;
            internal List<KeyValuePair<int, int>> appendedIndexes;
            internal bool IsPrinted;
            /// <summary>
            /// Set by a child's constructor. Only the last DataItem built with this parent stays
            /// linked here.
            /// </summary>
            internal DataItem Child;
            private bool printOnlyIfDetail;
            private bool newPagePerRecord;
            private bool newPagePerGroup;
            internal bool isValidated;
            private int copies;
            public DataItem Parent;
            public string DataItemId;
            public string DataItemTable;
            public string DataItemVarName;
            internal bool sortAscending;
            public int DataSetId;
            internal List<int> sortFieldIds;
            internal int[] fieldIds;
            internal string[] keyNames;
            internal string filterExpression;
            internal string orderByExpression;
            /// <summary>
            /// One DecimalRow for each level in totalColumnIds, built by InitializeTotals. While it
            /// is empty, HasTotals returns false.
            /// </summary>
            internal DecimalRow[] totalsColumns = new DecimalRow[0];
            /// <summary>
            /// Kept in ascending Kind order by AddTotalLine.
            /// </summary>
            internal List<DataBand> TotalLines = new List<DataBand>();
            /// <summary>
            /// Refilled by ResetTotals in reverse order of totalColumnIds, so its first entry is
            /// the last level added.
            /// </summary>
            internal List<int> TotalsCausedByIds = new List<int>();
            internal List<int> totalColumnIds = new List<int>();

            /// <summary>
            /// Registers this item as its parent's Child. The data scope becomes RowCount, which
            /// also sizes the totals rows later. Copies and the paging flags go through their
            /// properties.
            /// </summary>
            internal DataItem(int aParALDataSetId, String aDataItemId, DataItem aParent, bool aParALNewPagePerRecord, bool aParALNewPagePerGroup, bool aParALPrintOnlyIfDetail, int aParALDataScope, string tableName, string varTableName, int copies, bool ascending, string[] keys, string filter, string orderBy)
            {
                Copies = copies;

                DataSetId = aParALDataSetId;
                this.Parent = aParent;
                this.DataItemId = aDataItemId;
                NewPagePerRecord = aParALNewPagePerRecord;
                NewPagePerGroup = aParALNewPagePerGroup;
                PrintOnlyIfDetail = aParALPrintOnlyIfDetail;
                RowCount = aParALDataScope;
                if (aParent != null)
                    aParent.Child = this;

                this.DataItemTable = tableName;
                this.DataItemVarName = varTableName;
                this.sortAscending = ascending;
                this.keyNames = keys;
                this.orderByExpression = orderBy;
                this.filterExpression = filter;
            }

            /// <summary>
            /// True only after InitializeTotals has built at least one level row from
            /// totalColumnIds.
            /// </summary>
            internal bool HasTotals()
            {
                return totalsColumns.Length != 0;
            }

            private void AddPrependedImage(Image pdfImage)
            {
                if (prependedImages == null)
                    prependedImages = new List<Image>();
                prependedImages.Add(pdfImage);
            }

            /// <summary>
            /// Reads everything from the stream's current position to its end, so the stream must
            /// report Length and Position. The reader is not disposed, so the stream is left open.
            /// The resulting image joins a list that is created on first use.
            /// </summary>
            public void PrependPdf(System.IO.Stream blobStream)
            {
                byte[] bytes = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                AddPrependedImage(Utils.PdfImage(bytes));
            }

            private void AddAppendedImage(Image pdfImage)
            {
                if (appendedImages == null)
                    appendedImages = new List<Image>();
                appendedImages.Add(pdfImage);
            }

            public void AppendPdf(Stream blobStream)
            {
                byte[] bytes = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                AddAppendedImage(Utils.PdfImage(bytes));
            }

            /// <summary>
            /// Leaves the list of columns in place and empties only each column's values.
            /// </summary>
            internal void ClearRowBuffers()
            {
                if (ColumnBuffers != null)
                {
                    foreach (DataColumn column in ColumnBuffers)
                    {
                        column.Values.Clear();
                    }
                }
            }

            internal bool GetIsPrinting()
            {
                return isPrinting;
            }

            /// <summary>
            /// Switching printing on marks every ancestor up the Parent chain as having an active
            /// child. Switching it off does not clear those flags.
            /// </summary>
            internal void SetPrinting(bool printing)
            {
                isPrinting = printing;
                if (isPrinting)
                {
                    for (DataItem parent = Parent; parent != null; parent = parent.Parent)
                        parent.HasActiveChild = true;
                }
            }

            public bool PrintOnlyIfDetail
            {
                get { return printOnlyIfDetail; }
                set { printOnlyIfDetail = value; }
            }
            public bool NewPagePerRecord
            {
                get { return newPagePerRecord; }
                set { newPagePerRecord = value; }
            }
            public bool NewPagePerGroup
            {
                get { return newPagePerGroup; }
                set { newPagePerGroup = value; }
            }

            /// <summary>
            /// Throws a design error unless isValidated has been set on this item.
            /// </summary>
            internal void CheckActive(string aIdentifier, string aCaption)
            {
                if (!isValidated)
                    throw new Exception(string.Format("Report design error: {0} {1} is a standard data item and/or a virtual dataitem, you cannot use this function", aIdentifier, aCaption));
            }

            /// <summary>
            /// Returns 0 when the list is empty. Otherwise it returns the first entry, which after
            /// ResetTotals is the last level passed to AddTotalColumn.
            /// </summary>
            public int TotalsCausedBy
            {
                get
                {
                    if (TotalsCausedByIds.Count <= 0)
                        return 0;
                    return TotalsCausedByIds[0];
                }
            }

            public int Copies
            {
                get { return copies; }
                set { copies = value; }
            }

            /// <summary>
            /// Builds the rows from the current RowCount and totalColumnIds. For example, RowCount
            /// 3 and levels [1, 2] give TotalsAll (level 0), TotalsCurrent (level -1) and two level
            /// rows of length 3. When RowCount is 0, the two main rows are left as they were, while
            /// totalsColumns is still rebuilt.
            /// </summary>
            internal void InitializeTotals()
            {
                if (RowCount != 0)
                {
                    TotalsAll = new DecimalRow(RowCount, 0);
                    TotalsCurrent = new DecimalRow(RowCount, -1);
                }
                if (totalColumnIds.Count > 0)
                {
                    int ValueIndex = 0;
                    totalsColumns = new DecimalRow[totalColumnIds.Count];
                    foreach (int level in totalColumnIds)
                    {
                        totalsColumns[ValueIndex++] = new DecimalRow(RowCount, level);
                    }
                }
            }

            /// <summary>
            /// Same result as the TotalsCausedBy property: 0 when the list is empty, otherwise its
            /// first entry.
            /// </summary>
            internal int GetTotalsCausedBy()
            {
                if (TotalsCausedByIds.Count <= 0)
                    return 0;
                return TotalsCausedByIds[0];
            }

            /// <summary>
            /// Adds the current row into the grand total and into every level row. TotalsCurrent is
            /// not cleared here; ResetCurrentTotals or GetTotalValue with level -2 does that.
            /// </summary>
            internal void UpdateTotals()
            {
                if (TotalsCurrent != null)
                {
                    TotalsAll.AddValues(TotalsCurrent);
                    foreach (DecimalRow row in totalsColumns)
                    {
                        row.AddValues(TotalsCurrent);
                    }
                }
            }

            /// <summary>
            /// Accepts indexes 0 to 1000 and throws when TotalsCurrent was never created. An index
            /// past the current length grows every row and copies the old values into it. For
            /// example, with length 3 and index 5, RowCount becomes 6, new rows are built, and the
            /// old TotalsAll, TotalsCurrent and level values are copied in.
            /// </summary>
            internal void SetRowIndex(int aidentifier)
            {
                if (aidentifier < 0 || TotalsCurrent == null || aidentifier > 1000)
                    throw new Exception(string.Format(@"Dataitem {0} does not have value for ColumnTotal index {1}", this.DataItemId, aidentifier));
                if (aidentifier >= TotalsCurrent.GetLength())
                {
                    DecimalRow oldAll = TotalsAll;
                    DecimalRow oldTotal = TotalsCurrent;
                    DecimalRow[] oldArray = totalsColumns;
                    RowCount = aidentifier + 1;

                    InitializeTotals();
                    TotalsAll.CopyFrom(oldAll);
                    TotalsCurrent.CopyFrom(oldTotal);
                    if (totalsColumns != null)
                        for (var i = 0; i < oldArray.Length; i++)
                        {
                            totalsColumns[i].CopyFrom(oldArray[i]);
                        }
                }
            }

            /// <summary>
            /// Writes only to the current row. The value reaches the grand total and level rows
            /// only through UpdateTotals.
            /// </summary>
            internal void SetTotal(int aidentifier, decimal value)
            {
                SetRowIndex(aidentifier);
                TotalsCurrent.SetValue2(aidentifier, value);
            }

            /// <summary>
            /// Level selects the source. -3 returns the grand plus current value without changing
            /// either, -2 zeroes the current entry and returns 0, -1 returns the current value, and
            /// 0 returns the grand total. Any other level reads the first row with that Level and
            /// zeroes its entry, so a second read returns 0. A level with no matching row throws.
            /// </summary>
            internal decimal GetTotalValue(int aidentifier, int level)
            {
                SetRowIndex(aidentifier);
                switch (level)
                {
                    case -3:
                        return TotalsAll.GetValue2(aidentifier) + TotalsCurrent.GetValue2(aidentifier);
                    case -2:
                        TotalsCurrent.SetValue2(aidentifier, decimal.Zero);
                        return decimal.Zero;
                    case -1:
                        return TotalsCurrent.GetValue2(aidentifier);
                    case 0:
                        return TotalsAll.GetValue2(aidentifier);
                    default:
                        foreach (DecimalRow row in totalsColumns)
                        {
                            if (row.Level == level)
                            {
                                decimal value = row.GetValue2(aidentifier);
                                row.SetValue2(aidentifier, decimal.Zero);
                                return value;
                            }
                        }
                        // Reached only when no row in totalsColumns has the requested level.
                        throw new Exception(string.Format(StringDecryptor.Decrypt(1314559538), this.DataItemId, level));
                }
            }

            /// <summary>
            /// Ignored while TotalsSuppressed is set. The level takes effect only at the next
            /// InitializeTotals, and duplicate levels are kept.
            /// </summary>
            internal void AddTotalColumn(int level)
            {
                if (!TotalsSuppressed)
                    totalColumnIds.Add(level);
            }

            /// <summary>
            /// Zeroes every totals row and rebuilds TotalsCausedByIds in reverse. For example,
            /// totalColumnIds [1, 2, 3] gives [3, 2, 1], so TotalsCausedBy becomes 3.
            /// </summary>
            public void ResetTotals()
            {
                if (TotalsCurrent != null)
                {
                    // TotalsAll is created with TotalsCurrent, so the null check on TotalsCurrent
                    // covers both rows.
                    TotalsAll.ClearValues();
                    TotalsCurrent.ClearValues();
                }
                if (HasTotals())
                {
                    foreach (DecimalRow row in totalsColumns)
                    {
                        row.ClearValues();
                    }
                }
                TotalsCausedByIds.Clear();
                foreach (int f in totalColumnIds)
                {
                    TotalsCausedByIds.Insert(0, f);
                }
            }

            internal void ResetCurrentTotals()
            {
                // Does nothing when no totals rows were created.
                TotalsCurrent?.ClearValues();
            }

            /// <summary>
            /// Uses Parent.footerSum at the time of the call, so a parent must be calculated before
            /// its children for its footer height to be counted. Width4 and footerSum are added to,
            /// not reset, so a repeated call adds to the earlier results.
            /// </summary>
            internal void CalculateTotals()
            {
                int breakIndex = -1;
                for (int i = 0; i < TotalLines.Count; i++)
                {
                    DataBand band = TotalLines[i];
                    // If several bands print on first, the last one wins breakIndex, and only that
                    // band gets HasBreak.
                    if (band.PrintOnFirst)
                    {
                        breakIndex = i;
                        // Left3 is this band plus every later band in the unbroken run of
                        // print-on-last bands, plus any later keep-together band. For example,
                        // heights A10 (first and last), B5 (last), C7, D3 (keep together) give
                        // 10+5+7+3 = 25. C ends the run but is still counted.
                        band.Left3 = band.Height3;
                        bool chained = band.PrintOnLast;
                        for (int j = i + 1; j < TotalLines.Count; j++)
                        {
                            if (chained || TotalLines[j].KeepTogether)
                                band.Left3 += TotalLines[j].Height3;
                            if (chained && !TotalLines[j].PrintOnLast)
                                chained = false;
                        }
                    }
                    // Because && binds tighter than ||, this means a keep-together footer, or any
                    // transaction footer.
                    if (band.Kind == DataBand.BandArea.Footer && band.KeepTogether || band.Kind == DataBand.BandArea.TransFooter)
                    {
                        footerSum += band.Height3;
                    }
                    else
                    {
                        DataBand.BandArea area = band.Kind;
                        // Starts at the band itself and sums bands of the running area plus
                        // keep-together and transaction footers. After a matched band that is not
                        // print-on-last, the area becomes None, so later bands of the same kind
                        // stop counting while footers still count.
                        for (int k = i; k < TotalLines.Count; k++)
                        {
                            DataBand other = TotalLines[k];
                            if (other.Kind == area || (other.Kind == DataBand.BandArea.Footer && other.KeepTogether || other.Kind == DataBand.BandArea.TransFooter))
                            {
                                band.Width4 += other.Height3;
                                if (!other.PrintOnLast)
                                    area = DataBand.BandArea.None;
                            }
                        }
                    }
                    if (Parent != null)
                        band.Width4 += Parent.footerSum;
                }
                // Only the last print-on-first band found is flagged.
                if (breakIndex != -1)
                    TotalLines[breakIndex].HasBreak = true;
                if (Parent != null)
                    footerSum += Parent.footerSum;
            }

            /// <summary>
            /// Matching is done by LineFinder.Matches against LineName. Throws when no band
            /// matches.
            /// </summary>
            internal DataBand FindTotalLine(string name)
            {
                LineFinder finder = new LineFinder();
                finder.LineName = name;
                DataBand band;
                if ((band = TotalLines.Find(new Predicate<DataBand>(finder.Matches))) != null)
                    return band;
                throw new Exception(string.Format(StringDecryptor.Decrypt(1314559712), this.DataItemId, finder.LineName));
            }

            /// <summary>
            /// Inserts the band before the first line of a greater Kind, so the list stays ordered
            /// by Kind and equal kinds keep their insertion order.
            /// </summary>
            internal void AddTotalLine(string name, DataBand band)
            {
                int index = 0;
                foreach (DataBand line in TotalLines)
                {
                    if (band.Kind < line.Kind)
                    {
                        TotalLines.Insert(index, band);
                        return;
                    }
                    index++;
                }
                TotalLines.Add(band);
            }

            internal sealed partial class LineFinder
            {
                /// <summary>
                /// Name that FindTotalLine sets before searching TotalLines.
                /// </summary>
                public string LineName;
            }
        }

        /// <summary>
        /// Every override is nullable, so an unset value leaves the caller's default in place.
        /// </summary>
        public class ControlProperties : PropertiesBase
        {
            internal override object This { get { return this; } }
            /// <summary>
            /// Each flag is tri-state. Null leaves that part of the base style alone, true adds it,
            /// and false removes it.
            /// </summary>
            public class FontType
            {
                public bool? Regular { internal get; set; }
                public bool? Bold { internal get; set; }
                public bool? Italic { internal get; set; }
                public bool? Strikeout { internal get; set; }
                public bool? Underline { internal get; set; }
                public float? Size { internal get; set; }
                public String Name { internal get; set; }
                /// <summary>
                /// Write-only. Splits on commas and compares upper-cased words, so "bold,Italic"
                /// sets Bold and Italic. Words are not trimmed, so " Bold" matches nothing. Unknown
                /// words are ignored, and this setter never sets a flag to false.
                /// </summary>
                public String Style
                {
                    set
                    {
                        if (value != null)
                        {
                            foreach (var styles in value.Split(','))
                            {
                                switch (styles.ToUpper())
                                {
                                    case "REGULAR":
                                        Regular = true;
                                        break;
                                    case "BOLD":
                                        Bold = true;
                                        break;
                                    case "ITALIC":
                                        Italic = true;
                                        break;
                                    case "STRIKEOUT":
                                        Strikeout = true;
                                        break;
                                    case "UNDERLINE":
                                        Underline = true;
                                        break;
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// A Regular value of either true or false first resets the style to Regular; the
                /// other flags are applied after that. For example, base Bold|Underline with
                /// Italic=true and Underline=false gives Bold|Italic.
                /// </summary>
                internal FontStyle GetStyle(FontStyle style)
                {
                    if (Regular.HasValue)
                        style = FontStyle.Regular;
                    if (Bold.HasValue)
                        style = Bold.Value ? style | FontStyle.Bold : style & ~FontStyle.Bold;
                    if (Italic.HasValue)
                        style = Italic.Value ? style | FontStyle.Italic : style & ~FontStyle.Italic;
                    if (Strikeout.HasValue)
                        style = Strikeout.Value ? style | FontStyle.Strikeout : style & ~FontStyle.Strikeout;
                    if (Underline.HasValue)
                        style = Underline.Value ? style | FontStyle.Underline : style & ~FontStyle.Underline;
                    return style;
                }
            }

            public bool? Visible { internal get; set; }
            /// <summary>
            /// Visible unless explicitly set to false.
            /// </summary>
            internal bool GetVisible()
            {
                return Visible.HasValue ? Visible.Value : true;
            }

            public FontType Font = new FontType();
            public string BackColor { internal get; set; }
            public string ForeColor { internal get; set; }
            public string DeviceFont { internal get; set; }
            /// <summary>
            /// Name and size fall back to the arguments when they are not set, and the style starts
            /// from the passed style. The caller's DeviceFont is replaced only when this object has
            /// a non-empty one. The size is in points.
            /// </summary>
            internal Font GetFont(string FontName, float FontSize, FontStyle Style, ref string DeviceFont)
            {
                if (!string.IsNullOrEmpty(this.DeviceFont))
                    DeviceFont = this.DeviceFont;
                return new Font(Font.Name ?? FontName, Font.Size ?? FontSize, Font.GetStyle(Style), GraphicsUnit.Point);
            }
        }

        /// <summary>
        /// Every property reads through the report on each access, so caption changes on the report
        /// show up without caching.
        /// </summary>
        public class CurrReportStandardCaptions
        {
            private Report _rep;
            internal CurrReportStandardCaptions(Report report) { _rep = report; }
            public string Page { get { return _rep.PageCaption; } }
            public string Copy { get { return _rep.CopyCaption; } }
            public string Continued { get { return _rep.ResolveText(CaptionKeys.Continued()); } }
            public string Total { get { return _rep.ResolveText(CaptionKeys.Total()); } }
            public string SubTotal { get { return _rep.ResolveText(CaptionKeys.Subtotal()); } }
            public string InclTax { get { return _rep.ResolveText(CaptionKeys.InclTax()); } }
            public string ExclTax { get { return _rep.ResolveText(CaptionKeys.ExclTax()); } }
            public string TaxAmount { get { return _rep.ResolveText(CaptionKeys.TaxAmount()); } }
            public string YourReference { get { return _rep.ResolveText(CaptionKeys.YourReference()); } }
            public string Filter { get { return _rep.ResolveText(CaptionKeys.Filters()); } }
        }

        public partial class Debugger
        {
            private bool showOutput;
            private System.Xml.XmlWriter xmlWriter;
            private string outputPath = string.Empty;

            public Debugger()
            {
            }

            /// <summary>
            /// Uses case-sensitive Enum.Parse, which throws for names that are not in Element.
            /// </summary>
            public static Element ParseElement(String Name) { return (Element)Enum.Parse(typeof(Element), Name); }

            /// <summary>
            /// Switching output on while the output file name is still empty first assigns a
            /// temporary file path. Switching it off keeps the name.
            /// </summary>
            public bool ShowOutput
            {
                get { return showOutput; }
                set
                {
                    if (value && OutputFileName == string.Empty)
                        OutputFileName = Report.BuildTempFilePath(".st", string.Empty, "(17)");
                    showOutput = value;
                }
            }
        }

        internal partial class DataItemBase
        {
            /// <summary>
            /// Address layout used by FormatFullName. Text3 is written as its own line after the
            /// city line, Alignment orders city, county and post code, and Position chooses where
            /// the contact name goes.
            /// </summary>
            internal sealed class FilterCache
            {
                internal NameOrder Alignment;
                internal LookupKind Position;
                internal string Text3;
                internal FilterCache(string text, NameOrder layout, LookupKind addressPosition)
                {
                    this.Text3 = text;
                    this.Alignment = layout;
                    this.Position = addressPosition;
                }
                private static int[] cultureIds = new int[]
                {
                    1033,
                    1041,
                    1046,
                    1049,
                    2057,
                    2058,
                    3081,
                    4105,
                    5129,
                    6153,
                    7177,
                    8201,
                    9225,
                    10249,
                    11273,
                    12297,
                    13321,
                    14345,
                    15369,
                    16393,
                    17417,
                    18441
                };
            }

            /// <summary>
            /// Exact key lookup in FieldMap. A missing name returns null when returnNull is set;
            /// otherwise it throws, naming the table Prefix.
            /// </summary>
            internal NCLMetaField FindField(string AddressField, bool returnNull)
            {
                if (this.FieldMap.TryGetValue(AddressField, out NCLMetaField f))
                    return f;
                else if (returnNull)
                    return null;

                throw new Exception(string.Format("There is no field with the name {0} in table {1}", AddressField, this.Prefix));
            }
            /// <summary>
            /// Returns null only when the field is absent and returnNull is true.
            /// </summary>
            internal NavValue GetFieldValue(string AddressField, bool returnNull)
            {
                NavValue value = null;
                NCLMetaField f = FindField(AddressField, returnNull);
                if (f != null)
                    value = Record.GetFieldValue(f.FieldNo);
                return value;
            }
            /// <summary>
            /// On the first call for a field number, GetGlobalTextConstDFC is invoked by reflection
            /// on the given object with the record, field number and -1. The result is cached per
            /// field: a missing method, a non-string result or an empty string is stored as null
            /// and not tried again. An unknown field name throws.
            /// </summary>
            internal NavValue GetFieldValueCached(object that, string AddressField, out string DFC)
            {
                var f = FindField(AddressField, false);

                if (!fieldNamesById.TryGetValue(f.FieldNo, out DFC))
                {
                    var arguments = new object[] { this.Record, f.FieldNo, -1 };
                    if (that.GetType().GetMethod("GetGlobalTextConstDFC", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)?.Invoke(that, arguments) is string value)
                        DFC = string.IsNullOrEmpty(value) ? null : value;
                    else DFC = null;
                    this.fieldNamesById.Add(f.FieldNo, DFC);
                }
                return this.Record.GetFieldValue(f.FieldNo);
            }
            /// <summary>
            /// Converts the NavValue to a CLR object through the owner's bridge. An unknown field
            /// name throws in FindField.
            /// </summary>
            internal object GetFieldAsObject(string AddressField)
            {
                NavValue value = GetFieldValue(AddressField, false);
                return value == null ? null : this.Owner.Bridge.ToClrValue(value, out System.Type _);
            }

            /// <summary>
            /// Caption text is word-wrapped to the owner's width.
            /// </summary>
            internal string GetFieldCaption(string AddressField)
            {
                NCLMetaField f = FindField(AddressField, false);
                if (f == null)
                {
                    throw new Exception(string.Format("Unable to find a table field by name '{0}'", AddressField));
                }
                return WordWrap.WrapText(this.Record.ALFieldCaption(f.FieldNo), this.Owner.GetWidth());
            }
            /// <summary>
            /// Throws for an unknown name, because FindField is called without returnNull.
            /// </summary>
            internal int GetFieldNo(string fieldcaprion)
            {
                var FieldNo = FindField(fieldcaprion, false);
                return FieldNo?.FieldNo ?? 0;
            }

            /// <summary>
            /// The default is returned only when the field does not exist. An existing field
            /// returns its converted value's text, even when that text is empty.
            /// </summary>
            internal string GetFieldTextOrDefault(string AddressField, string DefaultValue)
            {
                NavValue value = GetFieldValue(AddressField, true);
                if (value != null)
                {
                    var v = this.Owner.Bridge.ToClrValue(value, out System.Type _);
                    return v.ToString();
                }
                return DefaultValue;
            }
            internal string GetFieldTextOrEmpty(string AddressField)
            {
                return GetFieldTextOrDefault(AddressField, null) ?? string.Empty;
            }
            /// <summary>
            /// Returns false only when the field does not exist, which ends callers' numbered
            /// loops. Empty values are skipped but still return true. line stays true until text is
            /// appended; after that each value is prefixed with nl. For example, Address "Main St",
            /// Address2 "", Address3 "Suite 4" and no Address4 give "Main St" + nl + "Suite 4".
            /// </summary>
            private bool AppendFieldText(StringBuilder addAddress_Builder, string AddressField, string nl, ref bool line)
            {
                var AddressFieldValue = GetFieldTextOrDefault(AddressField, null);

                if (AddressFieldValue == null)
                    return false;

                if (AddressFieldValue != string.Empty)
                {
                    addAddress_Builder.Append((line ? string.Empty : nl) + AddressFieldValue);
                    line = false;
                }
                return true;
            }
            /// <summary>
            /// Linear scan returning the first field with that number, as a valid identifier.
            /// Throws when none match.
            /// </summary>
            internal string GetFieldNameById(int AddressFormatNo)
            {
                foreach (var fld in FieldMap.Values)
                {
                    if (fld.FieldNo == AddressFormatNo)
                    {
                        return Utils.CreateValidId(fld.FieldName);
                    }
                }
                throw new Exception(string.Format(@"Unable to find any address format field on table {0} with option {1}", Prefix, AddressFormatNo));
            }

            /// <summary>
            /// value1 must end in "Address1"; those 8 characters are removed to get the prefix, so
            /// "ShipToAddress1" gives "ShipTo". The country code only selects the layout. The first
            /// address field family that exists is used, and its numbered fields follow until one
            /// is missing.
            /// </summary>
            internal string FormatFullName(string value1, string nl, int langId, int ParCompanyInfo)
            {
                if (value1.EndsWith("Address1"))
                {
                    var addAddress_Builder = new StringBuilder();
                    bool line = true;
                    string fieldBase = value1.Substring(0, value1.Length - 8);

                    string CountryCode = GetFieldTextOrEmpty(fieldBase + "CountryRegionCode");
                    FilterCache format = GetAddressFormat(langId, ParCompanyInfo, CountryCode);
                    if (format.Position == LookupKind.First)
                    {
                        AppendFieldText(addAddress_Builder, fieldBase + "ContactName", nl, ref line);
                    }

                    if (AppendFieldText(addAddress_Builder, fieldBase + "Address", nl, ref line))
                    {
                        // Empty body: the condition appends Address2, Address3 and so on, stopping
                        // at the first missing field.
                        for (var count = 2; AppendFieldText(addAddress_Builder, fieldBase + "Address" + count, nl, ref line); ++count) ;
                    }
                    else if (AppendFieldText(addAddress_Builder, fieldBase + "Address.Line", nl, ref line))
                    {
                        for (var count = 2; AppendFieldText(addAddress_Builder, fieldBase + "Address.Line" + count, nl, ref line); ++count) ;
                    }
                    else if (AppendFieldText(addAddress_Builder, fieldBase + "BTAddress", nl, ref line))
                    {
                        for (var count = 2; AppendFieldText(addAddress_Builder, fieldBase + "BTAddress" + count, nl, ref line); ++count) ;
                    }
                    else if (AppendFieldText(addAddress_Builder, "Address", nl, ref line))
                    {
                        for (var count = 2; AppendFieldText(addAddress_Builder, "Address" + count, nl, ref line); ++count) ;
                    }

                    if (format.Position == LookupKind.Middle)
                    {
                        AppendFieldText(addAddress_Builder, fieldBase + "ContactName", nl, ref line);
                    }

                    AppendFieldText(addAddress_Builder, fieldBase + "Address1", nl, ref line);

                    // Appends the prefix's Address12, Address13 and so on until a field is
                    // missing.
                    for (int i = 2; AppendFieldText(addAddress_Builder, fieldBase + "Address1" + i, nl, ref line); i++) ;
                    string text1 = GetFieldTextOrEmpty(fieldBase + "City");
                    string text2 = GetFieldTextOrEmpty(fieldBase + "County");
                    string post = GetFieldTextOrEmpty(fieldBase + "PostCode");
                    string text4;
                    // City line by layout. For example, City "Springfield" and PostCode "12345"
                    // give "Springfield 12345" by default, "12345 Springfield" for PostCodeCity,
                    // and an extra leading nl for NewLineCityPostCode.
                    switch (format.Alignment)
                    {
                        case NameOrder.NewLineCityPostCode:
                            text4 = nl + text1 + " " + post;
                            break;
                        case NameOrder.PostCodeCountyCity:
                            text4 = post + " " + text2 + " " + text1;
                            break;
                        case NameOrder.PostCodeCity:
                            text4 = post + " " + text1;
                            break;
                        default:
                            text4 = text1 + " " + post;
                            break;
                    }
                    // Always prefixed with nl, even when nothing was appended before.
                    addAddress_Builder.Append(nl + text4);
                    addAddress_Builder.Append(nl + format.Text3);
                    if (format.Position == LookupKind.Last)
                    {
                        AppendFieldText(addAddress_Builder, fieldBase + "ContactName", nl, ref line);
                    }

                    return addAddress_Builder.ToString();
                }
                throw new Exception(string.Format("AddressLayout error SDA005: {0}, {1}", Prefix, value1));
            }

            /// <summary>
            /// Produces a START/BEGIN text block. Street, second street, city and post code come
            /// from unprefixed field names, while county and country come from prefixed ones. The
            /// country code is mapped to a country name in langId.
            /// </summary>
            internal string FormatPostalAddress(string AddressField, int langId)
            {
                if (AddressField.EndsWith("Address1"))
                {
                    var sb = new StringBuilder();
                    string fieldBase = AddressField.Substring(0, AddressField.Length - 8);
                    sb.AppendLine("START");
                    sb.AppendLine("BEGIN");
                    bool line = true;
                    sb.Append(@"    addresses[1] := ");
                    AppendFieldText(sb, fieldBase + "Address", StringDecryptor.Decrypt(1314579656), ref line);
                    sb.AppendLine();

                    var Street = GetFieldTextOrDefault("Address1", string.Empty);
                    var Street2 = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314579648), string.Empty);
                    var City = GetFieldTextOrDefault("City", string.Empty);
                    var PostCode = GetFieldTextOrDefault("PostCode", string.Empty);
                    var County = GetFieldTextOrEmpty(fieldBase + "County");
                    var CountryName = LocaleHelper.GetCountryName(Utils.GetCountryNameML(GetFieldTextOrEmpty(fieldBase + "CountryRegionCode")), langId, langId);
                    // Fills placeholders 0 to 5 in the order Street, Street2, PostCode, County,
                    // City, CountryName, then formats the result again with no arguments.
                    sb.AppendLine(string.Format(string.Format(StringDecryptor.Decrypt(1314579639), new object[] { Street, Street2, PostCode, County, City, CountryName }), new object[0]));

                    var detail = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314579588), null);
                    // Written only when the field exists and is non-empty.
                    if (detail != null && detail != string.Empty)
                        sb.AppendLine(StringDecryptor.Decrypt(1314580345) + detail);

                    var link = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580334), null);
                    if (link != null && link != string.Empty)
                    {
                        var linkPrefix = StringDecryptor.Decrypt(1314580304);
                        // The prefix is added unless the lower-cased value already starts with it.
                        sb.AppendLine(StringDecryptor.Decrypt(1314580317) + (link.ToLower().StartsWith(linkPrefix) ? link : linkPrefix + link));
                    }

                    var optionalDetail = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580294), null);
                    // Written whenever the field exists, even with an empty value.
                    if (optionalDetail != null)
                        sb.AppendLine(StringDecryptor.Decrypt(1314580272) + optionalDetail);

                    var extraDetail = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580267), string.Empty);
                    if (extraDetail != string.Empty)
                        sb.AppendLine(StringDecryptor.Decrypt(1314580249) + extraDetail);

                    var account1 = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580225), string.Empty);
                    var account2 = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580465), string.Empty);
                    var account3 = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580450), string.Empty);
                    var account4 = GetFieldTextOrDefault(StringDecryptor.Decrypt(1314580432), string.Empty);
                    // Written when the first or third value is non-empty. The arguments go in the
                    // order account3, account1, account2, account4.
                    if (account1 != string.Empty || account3 != string.Empty)
                        sb.AppendLine(string.Format(string.Format(StringDecryptor.Decrypt(1314580423), new object[] { account3, account1, account2, account4 }), new object[0]));

                    sb.AppendLine(StringDecryptor.Decrypt(1314580399));
                    return sb.ToString();
                }
                throw new Exception(string.Format("AddressLayout error SDA005: {0}, {1}", Prefix, AddressField));
            }

            /// <summary>
            /// With a name, matches it exactly or after CreateValidId. With null, matches only
            /// fields named "Address" or "Addr".
            /// </summary>
            private static bool IsMatchingField(string a, string z) { if (a != null) return a == z || a == Utils.CreateValidId(z); return z == "Address" || z == "Addr"; }

            /// <summary>
            /// Returns empty for an empty value unless IsOption is set. The lookup tries, in order:
            /// the cache; a translation record for a related table that has one; the matching field
            /// of the first related table that has it; and the matching field of this record. If
            /// none match, it returns a placeholder text naming the field. Results are cached only
            /// while the cache holds fewer than 100 entries.
            /// </summary>
            internal string GetFieldLookupText(string AddressField, string FieldNo, bool IsOption)
            {
                string fieldValueString, value1n;
                NavValue fieldValue;

                var f = FindField(AddressField, false);

                fieldValue = Record.GetFieldValue(f.FieldNo);
                fieldValueString = fieldValue.ToString();

                // Fields ending in "No" with no target name default to "CaptionClass".
                if (FieldNo == null && AddressField.EndsWith("No"))
                    FieldNo = "CaptionClass";

                if ((fieldValueString != string.Empty) | IsOption)
                {
                    if (FieldAliases == null)
                        FieldAliases = new Dictionary<string, string>();
                    // Option lookups share one key per field and target, using "<TRUE>" in place
                    // of the value.
                    if (FieldAliases.TryGetValue(AddressField + "-" + (IsOption ? "<TRUE>" : fieldValueString) + "-" + FieldNo, out value1n))
                        return value1n;
                    foreach (var tt in f.FieldRelations)
                    {
                        // The translation path is cached under a separate key built from the
                        // language id and the value.
                        if (!IsOption && tableIds.TryGetValue(tt.SourceTableId, out int translationTableId))
                        {
                            if (FieldAliases.TryGetValue(AddressField + "-" + this.Owner.Bridge.GetLanguageId() + "-" + fieldValueString, out value1n))
                                return value1n;
                            try
                            {
                                using (var rec = new NavRecord(this.Owner.Bridge.NavReport, translationTableId, 0))
                                {
                                    // Looks up by value plus the application language code, then
                                    // retries with the Windows language caption code. The text
                                    // comes from field 3 of the translation record.
                                    if (rec.ALGet(DataError.TrapError, new NavValue[] {
                                            fieldValue,
                                            new NavCode(3, LocaleHelper.GetTranslatedApplicationLanguageCode(this.Owner.Bridge.GetLanguageId())) }) ||
                                        rec.ALGet(DataError.TrapError, new NavValue[] {
                                            fieldValue,
                                            new NavCode(3, LocaleHelper.GetWindowsLanguageCaptionCode(this.Owner.Bridge.GetLanguageId())) }))
                                    {
                                        value1n = rec.GetFieldValue(3).ToString();
                                        if (FieldAliases.Count < 100)
                                            FieldAliases.Add(AddressField + "-" + this.Owner.Bridge.GetLanguageId() + "-" + fieldValueString, value1n);
                                        return value1n;
                                    }
                                }
                            }
                            catch { }
                        }

                        using (var AddressRecord = new NavRecord(this.Owner.Bridge.NavReport, tt.SourceTableId, 0))
                        {
                            // Uses the first matching field that is not a timestamp. A relation
                            // with no match moves on to the next relation.
                            foreach (var mm in AddressRecord.MetaTable.Fields)
                            {
                                if (!mm.FieldIsTimestamp && IsMatchingField(FieldNo, mm.FieldName))
                                {
                                    if (IsOption)
                                        value1n = AddressRecord.ALFieldCaption(mm.FieldNo);
                                    else
                                    {
                                        // A missing related record gives empty text.
                                        value1n = AddressRecord.ALGet(DataError.TrapError, new NavValue[] { fieldValue }) ? AddressRecord.GetFieldValue(mm.FieldNo).ToString() : string.Empty;
                                    }
                                    if (FieldAliases.Count < 100)
                                        FieldAliases.Add(AddressField + "-" + (IsOption ? "<TRUE>" : fieldValueString) + "-" + FieldNo, value1n);
                                    return value1n;
                                }
                            }
                        }
                    }

                    // Reached only when no relation produced a value. Option lookups return the
                    // field caption, and others return the field's current value.
                    foreach (var mm in this.Record.MetaTable.Fields)
                    {
                        if (IsMatchingField(FieldNo, mm.FieldName))
                        {
                            value1n = IsOption ? this.Record.ALFieldCaption(mm.FieldNo) : this.Record.GetFieldValue(mm.FieldNo).ToString();
                            if (FieldAliases.Count < 100)
                                FieldAliases.Add(AddressField + "-" + (IsOption ? "<TRUE>" : fieldValueString) + "-" + FieldNo, value1n);
                            return value1n;
                        }
                    }
                    return string.Format(@"@Address_Translate_Failed_For_{1}_{0}", FieldNo, AddressField);
                }
                return string.Empty;
            }

            /// <summary>
            /// Returns null when the field is unknown or does not hold an Option value. Otherwise
            /// the option index is turned into its caption.
            /// </summary>
            internal string GetOptionCaption(string AddressField)
            {
                if (FieldMap.TryGetValue(AddressField, out NCLMetaField f))
                {
                    NavValue value = this.Record.GetFieldValue(f.FieldNo);
                    if (value != null && value.NavType == NavType.Option)
                        return f.FieldOptionMetadata.GetCaptionFromIndex((int)value.ClientObject);
                }
                return null;
            }

            internal string GetTableCaption()
            {
                return Record.ALTableCaption;
            }

            /// <summary>
            /// Maps parameters in order onto the fields of the table's first key and reads with
            /// TrapError, so a missing record returns false instead of throwing.
            /// </summary>
            internal bool FindByKey(object[] key_parameters)
            {
                var vars = new NavValue[key_parameters.Length];
                NCLMetaKey key = Record.MetaTable.GetKeyByIndex(0);
                var kflist = key.KeyFieldsList;
                for (int i = 0; i < key_parameters.Length && i < key.KeyFieldCount; i++)
                    vars[i] = NavValue.CreateNavValueFromObject(kflist[i], key_parameters[i]);
                return Record.ALGet(Microsoft.Dynamics.Nav.Types.DataError.TrapError, vars);
            }
            /// <summary>
            /// Only the last dot-separated part of each entry is used, so "Customer.Balance"
            /// resolves "Balance". An unknown name throws in GetFieldNo.
            /// </summary>
            private int[] ConvertFieldArray(string[] FieldArray)
            {
                int[] FieldNumbers;
                FieldNumbers = new int[FieldArray.Length];
                for (int i = 0; i < FieldArray.Length; i++)
                {
                    var v = FieldArray[i].Split('.');
                    FieldNumbers[i] = GetFieldNo(v.Length != 0 ? v[v.Length - 1] : string.Empty);
                }

                return FieldNumbers;
            }
            /// <summary>
            /// Uses ThrowError, so calculation failures raise errors.
            /// </summary>
            internal void CalcFields(string[] FieldArray)
            {
                Record.CalcFields(Microsoft.Dynamics.Nav.Types.DataError.ThrowError, ConvertFieldArray(FieldArray));
            }
            /// <summary>
            /// Same name conversion as CalcFields. The fields are registered for automatic
            /// calculation, and errors are thrown.
            /// </summary>
            internal void SetAutoCalcFields(string[] FieldArray)
            {
                Record.SetAutoCalcFields(Microsoft.Dynamics.Nav.Types.DataError.ThrowError, ConvertFieldArray(FieldArray), true);
            }

            internal bool NextRecord()
            {
                return Record.NextRecord();
            }

            internal bool FindFirst()
            {
                // TrapError makes an empty result return false instead of throwing.
                bool b = Record.ALFindFirst(Microsoft.Dynamics.Nav.Types.DataError.TrapError);
                return b;
            }
            /// <summary>
            /// The field is found by name, and an unknown name throws. The filter is applied with
            /// no substitution values.
            /// </summary>
            internal void SetFilter(string FieldCaption, string Filter)
            {
                Record.SetFilter(FindField(FieldCaption, false), Filter, new NavValue[0]);
            }
            internal string GetFilter(string FieldCaption)
            {
                return Record.ALGetFilter(FindField(FieldCaption, false).FieldNo);
            }
            /// <summary>
            /// Text of all filters currently set on the record.
            /// </summary>
            internal string GetFilters()
            {
                return Record.ALGetFilters;
            }
        }

        /// <summary>
        /// String dictionary that wraps add errors so the message names the key and value.
        /// </summary>
        internal sealed class AttributeBag : Dictionary<string, string>
        {
            public AttributeBag() { }
            public AttributeBag(Dictionary<string, string> collection) : base(collection) { }
            /// <summary>
            /// Returns b when the key is absent.
            /// </summary>
            public string GetOrDefault(string a, string b) { if (base.ContainsKey(a)) return base[a]; else return b; }
            /// <summary>
            /// A duplicate or null key is rethrown with the key and value in the message and the
            /// original exception kept as inner exception.
            /// </summary>
            public void AddEntry(string a, string b)
            {
                try
                {
                    base.Add(a, b);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format(@"ValueCache Add error, key {0}, value {1}", a, b), e);
                }
            }
        }
    }
}

/*
 * Holds helpers for a report run that share the Report's data model. DataSource turns its buffered
 * output into a print stream; when the settings map paper sources, it puts paper-source records
 * ahead of the replayed elements, and it owns the temp files behind that stream. ReportRenderer
 * writes one layout log line per text item, tagged with the context that SetContext sets.
 * ControlProperties and FontType hold optional per-control overrides that GetFont merges onto
 * defaults. DataItem keeps a data item's totals, section heights and PDF attachments, and Debugger
 * writes an XML trace once an output file name is set.
 */
#region "CH0 Report Declaration"
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Data.Common;
using System.Web;
using System.Security;
using System.IO.Compression;
using System.Drawing.Text;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Forms;
using Bullzip.PdfWriter;
using Newtonsoft.Json;
using System.Xml;
using System.Dynamic;

namespace AlveZa
{
    public partial class Report
	{
        internal sealed partial class DataSource : ReportWriterBase
        {
            /// <summary>
            /// With no paper-source map, this writer's own stream is rewound and returned as it is.
            /// Otherwise a second DataSource, held in chainedWriter, first gets one tPaperSource
            /// element per map entry. It then gets every element the DataEngine reads from this
            /// writer's stream, so the paper choices come before any page. Either way the returned
            /// stream starts at 0 and stays owned by the writer that made it, which Dispose2
            /// closes.
            /// </summary>
            internal Stream BuildPrintStream(AlveZaPrinterSettings settings, string documentName, string printerName)
            {
                if (settings.PaperSourceMap != null)
                {
                    int pageCount = 0;
                    pageCount = 0;
                    tBase element;
                    bool atEnd;
                    DataEngine engine = new DataEngine(outputWriter.BaseStream, settings);
                    chainedWriter = new DataSource(OutputPath == null, settings, documentName, false, printerName);
                    if (settings.PaperSourceMap != null)
                    {
                        foreach (int source in settings.PaperSourceMap.Keys)
                        {
                            chainedWriter.RenderItem((tBase) new tPaperSource(settings.PaperSourceMap[source], source));
                        }
                    }
                    atEnd = false;
                    while ((element = (tBase) engine.ReadBlock()) != null)
                    {
                        if (element.GetKind() == ElementKind.NewPage)
                        {
                            // atEnd is measured after the previous element, so a NewPage is marked
                            // LastPage only when the stream position had reached PageStartOffset as that
                            // element began.
                            if (atEnd)
                            {
                                ((tNewPage) element).LastPage = true;
                            }
                            pageCount = pageCount + 1;
                        }
                        chainedWriter.WriteRecord(element);
                        // Compares the source stream position with PageStartOffset after each element; this
                        // result drives the LastPage flag on the next NewPage.
                        atEnd = outputWriter.BaseStream.Position == PageStartOffset;
                    }
                    chainedWriter.outputWriter.BaseStream.Seek(0, SeekOrigin.Begin);
                    return chainedWriter.outputWriter.BaseStream;
                }
                else
                {
                    outputWriter.BaseStream.Seek(0, SeekOrigin.Begin);
                    return outputWriter.BaseStream;
                }
            }
						/// <summary>
						/// Returns the live stream at its current position without rewinding it,
						/// unlike BuildPrintStream.
						/// </summary>
						internal Stream GetStream()
						{
							return outputWriter.BaseStream;
						}
            /// <summary>
            /// Closes the writer and deletes the backing file when OutputPath is set, then passes
            /// the call on to the chained writer. Nulling outputWriter and OutputPath makes a
            /// repeat call skip this writer's part. The chained writer is called again each time
            /// and relies on the same guard.
            /// </summary>
            internal override void Dispose2()
						{
							if (outputWriter != null)
							{
								outputWriter.Close();
								outputWriter = null;
								if (OutputPath != null)
								{
									File.Delete(OutputPath);
									OutputPath = null;
								}
							}
							if (chainedWriter != null)
							{
								chainedWriter.Dispose2();
							}
						}
            /// <summary>
            /// Swallows every exception, because one that escapes a finalizer ends the process. A
            /// failed close or delete here therefore goes unreported.
            /// </summary>
            ~DataSource()
						{
							try
							{
								Dispose2();
							}
							catch {}
						}
        }
				/// <summary>
				/// Holds the definition, language, section name and kind that go into every
				/// text-item log line. Every write method does nothing when logWriter is null, so a
				/// renderer built without a writer logs nothing.
				/// </summary>
				internal sealed class ReportRenderer
				{
					private TextWriter logWriter;
					private string definition;
					private string sectionName;
					private string languageId;
					private DataSection.SectionKind sectionType;
					/// <summary>A layout log of the page being rendered for the settings, written to logWriter.</summary>
					internal ReportRenderer(AlveZaPrinterSettings settings, TextWriter logWriter, string definition)
					{
						this.logWriter = logWriter;
						// Here a null definition becomes empty, but SetContext stores whatever it
						// is given, null included.
						this.definition = definition ?? string.Empty;
						sectionName = string.Empty;
						languageId = string.Empty;
					}
					/// <summary>
					/// Joins items with commas and no leading comma: adding a and then b gives
					/// "a,b".
					/// </summary>
					private static void AppendItem(StringBuilder builder, string item)
					{
							if (builder.Length > 0)
							{
									builder.Append(',');
							}
							builder.Append(item);
					}
					/// <summary>
					/// Formats one log line from the args array. Slots 0 to 4 hold the context and
					/// 5 to 19 the item; the rest of the 36 slots stay null. Numbers use the
					/// invariant culture, so the line does not depend on the machine's locale. When
					/// logging is on, field and text must be non-null, while font may be null.
					/// </summary>
					internal void WriteTextItem(FieldMap field, string text, string valueType, StringFormat stringFormat, double offset, Font font, Color foreColor, Color backColor)
					{
							if (logWriter != null)
							{
									if (stringFormat == null)
									{
											// A default StringFormat has Near alignment on both
											// axes and no flags, so the item is logged as
											// wrapping.
											stringFormat = new StringFormat();
									}
									StringBuilder styles = new StringBuilder();
									// The names for Bold, Strikeout, Underline and Italic are
									// added in that order and joined with commas. A null font adds
									// none, so the quoted style list is empty.
									if (font?.Bold == true)
									{
											AppendItem(styles, StringLookup.gp(1335175348));
									}
									if (font?.Strikeout == true)
									{
											AppendItem(styles, StringLookup.gp(1335175329));
									}
									if (font?.Underline == true)
									{
											AppendItem(styles, StringLookup.gp(1335175314));
									}
									if (font?.Italic == true)
									{
											AppendItem(styles, StringLookup.gp(1335175298));
									}
									object[] args = new object[5 + 15 + 15 + 1];
									args[0] = this.definition;
									args[1] = this.languageId;
									args[2] = this.sectionName;
									args[3] = this.sectionType;
									args[4] = field.ControlName;
									args[5 + 0] = field.DisplayMode;
									args[5 + 1] = field.Left.ToString(CultureInfo.InvariantCulture);
									// Only Top is shifted by the caller's offset; Left, width and
									// height are logged as the field declares them.
									args[5 + 2] = (field.Top + offset).ToString(CultureInfo.InvariantCulture);
									args[5 + 3] = field.BoxWidth.ToString(CultureInfo.InvariantCulture);
									args[5 + 4] = field.BoxHeight.ToString(CultureInfo.InvariantCulture);
									// With a null font the quoted name is empty, because
									// concatenating null adds nothing, and the size falls back to
									// a looked-up text.
									args[5 + 5] = StringLookup.gp(1335166872) + font?.Name + StringLookup.gp(1335166872);
									args[5 + 6] = font?.Size.ToString(CultureInfo.InvariantCulture) ?? StringLookup.gp(1335165058);
									args[5 + 7] = StringLookup.gp(1335166872) + styles + StringLookup.gp(1335166872);
									args[5 + 8] = ColorHelper.GetIntColor(foreColor).ToString(CultureInfo.InvariantCulture);
									args[5 + 9] = ColorHelper.GetIntColor(backColor).ToString(CultureInfo.InvariantCulture);
									args[5 + 10] = stringFormat.Alignment;
									args[5 + 11] = stringFormat.LineAlignment;
									// True when the NoWrap flag is absent, so this column records
									// whether the text may wrap.
									args[5 + 12] = (stringFormat.FormatFlags & StringFormatFlags.NoWrap) != StringFormatFlags.NoWrap;
									// Occurrences of the wrapping string inside the text are
									// replaced first, so the wrapper appears only at the two ends.
									// Two further strings are removed from the text.
									args[5 + 13] = StringLookup.gp(1335166872) + text.Replace(StringLookup.gp(1335166872), StringLookup.gp(1335175189)).Replace(StringLookup.gp(1335174808), string.Empty).Replace(StringLookup.gp(1335174784), string.Empty) + StringLookup.gp(1335166872);
									// Two looked-up value types are logged under one shared name,
									// and any other type is logged unchanged.
									args[5 + 14] = valueType == StringLookup.gp(1335172677) || valueType == StringLookup.gp(1335172606) ? StringLookup.gp(1335172691) : valueType;
									logWriter.WriteLine(StringLookup.gp(1335175309), args);
							}
					}
					/// <summary>
					/// Sets the context that every later WriteTextItem line carries. A null
					/// language becomes empty; the other values are stored as given.
					/// </summary>
					internal void SetContext(string definition, string languageId, string sectionName, DataSection.SectionKind sectionType)
					{
							this.definition = definition;
							this.sectionName = sectionName;
							this.languageId = languageId == null ? string.Empty : languageId;
							this.sectionType = sectionType;
					}
					/// <summary>
					/// Clears only the definition and the section name. languageId and sectionType
					/// keep their last values until the next SetContext.
					/// </summary>
					internal void ResetContext()
					{
							this.definition = string.Empty;
							sectionName = string.Empty;
					}
					/// <summary>
					/// With newLine set, the new-line marker is written before the fixed break
					/// line.
					/// </summary>
					internal void WriteBlockBreak(string name, bool newLine)
					{
							if (newLine)
							{
									this.WriteNewLine();
							}
							if (logWriter != null)
							{
								logWriter.WriteLine(StringLookup.gp(1335175196));
							}
					}
					internal void WriteEndBlock()
					{
							if (logWriter != null)
							{
									logWriter.WriteLine(StringLookup.gp(1335172277));
							}
					}
					internal void WriteNewLine()
					{
							if (logWriter != null)
							{
									logWriter.WriteLine(StringLookup.gp(1335175494));
							}
					}
					internal void WriteLine2(string line)
					{
							if (logWriter != null)
							{
									// Puts a looked-up marker before the line; a null line logs
									// just the marker.
									logWriter.WriteLine(StringLookup.gp(1335175282) + line);
							}
					}
				}
        public class Contract
        {
            private DataContractClass dataContract;
            private DataContractClass GetDataContract()
            {
                return dataContract;
            }
            private void SetDataContract(DataContractClass value)
            {
                dataContract = value;
            }
            public partial class DataContractClass
            {
                private List<DataItemContract> dataItems;
                public List<DataItemContract> DataItems
                {
                    get
                    {
                        return dataItems;
                    }
                    set
                    {
                        dataItems = value;
                    }
                }
            }
        }
        /// <summary>
        /// Optional per-control overrides. Setters are public and getters are internal, so outside
        /// callers can set values but only this assembly reads them back. A null value means not
        /// set; GetVisible and GetFont fall back to defaults for unset values.
        /// </summary>
        public class ControlProperties : PropertiesBase
        {
            /// <summary>The BlankNumbers choices that FieldMap.FormatNumber names this way.</summary>
            internal const string HideIfNegative = "BlankNeg";
            internal const string ShowWhenPositive = "BlankZero";
            internal const string ShowWhenNegative = "BlankPos";

            public FontType Font = new FontType();
            public ControlProperties()
            {
            }
            internal override object This
            {
                get
                {
                    return this;
                }
            }
            public bool? Visible
            {
                internal get;
                set;
            }
            /// <summary>
            /// An unset Visible counts as visible.
            /// </summary>
            internal bool GetVisible()
            {
                if (Visible.HasValue)
                {
                    return Visible.Value;
                }
                return true;
            }
            public string BackColor
            {
                internal get;
                set;
            }
            public string ForeColor
            {
                internal get;
                set;
            }
            public string DeviceFont
            {
                internal get;
                set;
            }
            /// <summary>
            /// Each override wins over its argument one at a time. The DeviceFont ref is replaced
            /// only when this control sets a non-empty one, and the name and size come from Font
            /// when they are set. The style starts from the Style argument and GetStyle adjusts it.
            /// For example, Font.Size 9 with FontSize 10 gives a 9 pt font with the argument's
            /// name.
            /// </summary>
            internal Font GetFont(string FontName, float FontSize, FontStyle Style, ref string DeviceFont, FontHelper fontHelper)
            {
                if (!string.IsNullOrEmpty(this.DeviceFont))
                {
                    DeviceFont = this.DeviceFont;
                }
                return (Font) fontHelper.CreateFont(Font.Name ?? FontName, Font.Size.HasValue ? Font.Size.Value : FontSize, Font.GetStyle(Style), GraphicsUnit.Point);
            }
            public string FormatString
            {
                internal get;
                set;
            }
            public string Hyperlink
            {
                internal get;
                set;
            }
            /// <summary>
            /// Each flag has three states: null leaves the base style alone, true adds the style
            /// bit and false removes it. GetStyle applies them.
            /// </summary>
            public class FontType
            {
                public bool? Regular
                {
                    internal get;
                    set;
                }
                public bool? Bold
                {
                    internal get;
                    set;
                }
                public bool? Italic
                {
                    internal get;
                    set;
                }
                public bool? Strikeout
                {
                    internal get;
                    set;
                }
                public bool? Underline
                {
                    internal get;
                    set;
                }
                public float? Size
                {
                    internal get;
                    set;
                }
                public string Name
                {
                    internal get;
                    set;
                }
                /// <summary>
                /// A write-only shorthand. Each comma-separated item is upper-cased and compared
                /// with looked-up names, and a match sets that flag to true. It never sets a flag
                /// to false or clears earlier ones, and unknown names are skipped. Items are not
                /// trimmed, so an item with a space beside the comma matches nothing. Null is
                /// ignored.
                /// </summary>
                public string Style
                {
                    set
                    {
                        if (value != null)
                        {
                            foreach (string name in value.Split(new char[] { ',' }))
                            {
                                string style = name.ToUpper();
                                if (style == StringLookup.gp(1335174547))
                                {
                                    Regular = true;
                                }
                                else if (style == StringLookup.gp(1335174557))
                                {
                                    Bold = true;
                                }
                                else if (style == StringLookup.gp(1335174538))
                                {
                                    Italic = true;
                                }
                                else if (style == StringLookup.gp(1335174645))
                                {
                                    Strikeout = true;
                                }
                                else if (style == StringLookup.gp(1335174629))
                                {
                                    Underline = true;
                                }
                            }
                        }
                    }
                }
                /// <summary>
                /// When Regular is set at all, even to false, it first replaces the base with
                /// FontStyle.Regular, and the other flags then add or remove their bits. Example:
                /// base Bold|Italic with Regular true and Underline true gives Underline only. The
                /// same base with only Italic false gives Bold.
                /// </summary>
                internal FontStyle GetStyle(FontStyle style)
                {
                    if (Regular.HasValue)
                    {
                        style = FontStyle.Regular;
                    }
                    if (Bold.HasValue)
                    {
                        if (Bold.Value)
                        {
                            style |= FontStyle.Bold;
                        }
                        else
                        {
                            style &= ~FontStyle.Bold;
                        }
                    }
                    if (Italic.HasValue)
                    {
                        if (Italic.Value)
                        {
                            style |= FontStyle.Italic;
                        }
                        else
                        {
                            style &= ~FontStyle.Italic;
                        }
                    }
                    if (Strikeout.HasValue)
                    {
                        if (Strikeout.Value)
                        {
                            style |= FontStyle.Strikeout;
                        }
                        else
                        {
                            style &= ~FontStyle.Strikeout;
                        }
                    }
                    if (Underline.HasValue)
                    {
                        if (Underline.Value)
                        {
                            style |= FontStyle.Underline;
                        }
                        else
                        {
                            style &= ~FontStyle.Underline;
                        }
                    }
                    return style;
                }
            }
        }
        /// <summary>
        /// Read-only captions for one report. Every get computes the caption again rather than
        /// caching it.
        /// </summary>
        public class CurrReportStandardCaptions
        {
            private Report report;

            public CurrReportStandardCaptions(Report report)
            {
                this.report = report;
            }

            public string Page
            {
                get
                {
                    return report.PageCaption;
                }
            }
            public string Copy
            {
                get
                {
                    return report.CopyCaption;
                }
            }
            public string Continued
            {
                get
                {
                    // Each caption asks the report environment first. When Env is null or returns
                    // null, the localized default is passed through GetMultiLanguageCaption
                    // instead. The captions below follow the same pattern, each with its own key
                    // and default.
                    return report.Env?.ResolveText(StringLookup.gp(1335174520)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString01(), true);
                }
            }
            public string Total
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174504)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString13(), true);
                }
            }
            public string SubTotal
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174484)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString11(), true);
                }
            }
            public string InclTax
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174469)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString07(), true);
                }
            }
            public string ExclTax
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174327)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString03(), true);
                }
            }
            public string TaxAmount
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174305)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString12(), true);
                }
            }
            public string YourReference
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174289)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString15(), true);
                }
            }
            public string Filter
            {
                get
                {
                    return report.Env?.ResolveText(StringLookup.gp(1335174277)) ?? report.GetMultiLanguageCaption(ReportMessages.GetLocalizedString04(), true);
                }
            }
        }
        /// <summary>
        /// One data item of a layout: its place in the parent chain, its paging flags, its totals
        /// and its sections, with the heights ComputeSections derives from them. Totals live in
        /// TotalsSet objects created by CreateTotals: MainTotals (index 0), PendingTotals (index
        /// -1) and one set per total field number in TotalColumns.
        /// </summary>
        public class DataItem
        {
            internal bool HasTotals;
            internal bool ShowHeader;
            internal int TotalsSetId;
            internal bool HasDetail;
            internal TotalsSet MainTotals;
            internal TotalsSet PendingTotals;
            internal float HeaderSum;
            internal float FooterSum;
            internal int Counter;
            internal bool HasActiveChild;
            private bool isGroupBreak;
            internal List<EventSink> Events;
            internal bool ShowDetail;
            internal DataItem LinkedItem;
            private bool printOnlyIfDetail;
            private bool newPagePerRecord;
            private bool newPageAfterLastRecord;
            private bool newPagePerGroup;
            internal bool AllowsTotals;
            private int copies;
            public DataItem Parent;
            public string DataItemId;
            public string DataItemTable;
            public string DataItemVarName;
            internal bool hasDataSet;
            public int DataSetId;
            internal List<int> TotalFieldIds;
            internal DataItem FirstChild;
            internal int[] PrintOrders;
            internal string[] ColumnNames;
            internal string SortKey;
            internal string FilterText;
            internal string[] KeyFields;
            internal Dictionary<string, int> FieldIndexes;
            internal bool HasFooter;
            internal bool HasFooterPage;
            internal string LinkKey;
            internal int[] RecordIndexes;
            internal TotalVar[] TotalVars;
            internal string DataSourceName;
            internal string Caption2;
            internal int Level;
            internal string GroupName;
            internal string[] GroupFields;
            internal string TableAlias;
            internal List<RecordType> RecordTypes;
            internal List<string> Labels2;
            internal bool IsLoaded;
            internal string SourceExpression;
            internal TotalsSet[] TotalColumns = new TotalsSet[0];
            public PDF Pdf;
            internal List<DataSection> Sections;
            internal List<int> TotalsCausedByList;
            internal List<int> TotalFieldNos;
            internal List<string> ContextLabels;

            /// <summary>
            /// A data item as the layout declares it. The item joins its parent's children. The
            /// request filter fields are its open table filter list, which the spreadsheet export
            /// pivots on.
            /// </summary>
            internal DataItem(int dataSetId, string dataItemId, DataItem parent, bool newPagePerRecord, bool newPagePerGroup,
                bool printOnlyIfDetail, int totalsCount, string onPreDataItem, string varName, int copies, bool showHeader,
                string[] groupTotalFields, string requestFilterFields, string tableName, string tableView, int[] totalFields,
                TotalVar[] totalVars, bool newPageAfterLastRecord, bool hasDataSet, string linkReference, string link,
                int maxIteration, string onAfterGetRecord, string[] calcFields, string skipCondition, List<string> parameterNames,
                bool temporary, bool indented, string siblingName)
            {
                DataSetId = dataSetId;
                DataItemId = dataItemId;
                Parent = parent;
                this.newPagePerRecord = newPagePerRecord;
                this.newPagePerGroup = newPagePerGroup;
                this.printOnlyIfDetail = printOnlyIfDetail;
                TotalsSetId = totalsCount;
                SortKey = onPreDataItem;
                DataItemVarName = varName;
                this.copies = copies;
                ShowHeader = showHeader;
                ColumnNames = groupTotalFields;
                // Several arguments are stored under fields with different names; for example,
                // requestFilterFields goes to TableAlias and maxIteration goes to Level. Follow
                // the assignments when tracing a value.
                TableAlias = requestFilterFields;
                DataItemTable = tableName;
                LinkKey = tableView;
                RecordIndexes = totalFields;
                TotalVars = totalVars;
                this.newPageAfterLastRecord = newPageAfterLastRecord;
                this.hasDataSet = hasDataSet;
                DataSourceName = linkReference;
                Caption2 = link;
                Level = maxIteration;
                FilterText = onAfterGetRecord;
                GroupFields = calcFields;
                GroupName = skipCondition;
                Labels2 = parameterNames;
                IsLoaded = temporary;
                Pdf = new PDF();
                Sections = new List<DataSection>();
                TotalsCausedByList = new List<int>();
                TotalFieldNos = new List<int>();
                ContextLabels = new List<string>();
                // Adds this item's id to the parent's ContextLabels, so a parent lists its
                // children in the order they were built. A root item adds its id nowhere.
                parent?.ContextLabels.Add(dataItemId);
            }
            /// <summary>
            /// TotalColumns stays empty until CreateTotals finds total field numbers.
            /// </summary>
            internal bool HasTotalColumns()
            {
                return TotalColumns.Length != 0;
            }
            /// <summary>
            /// Reads the rest of the stream from its current position, over as many reads as it
            /// takes. Streams over 2 GB overflow the cast.
            /// </summary>
            public void PrependPdf(Stream blobStream)
            {
                byte[] blobImage = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Prepend(new ImageBytes(FileSignatures.ContentKind.Pdf, blobImage));
            }
            public void AppendPdf(Stream blobStream)
            {
                // Reads the rest of the stream the same way as PrependPdf and adds the bytes to
                // the PDF's append list.
                byte[] blobImage = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Append(new ImageBytes(FileSignatures.ContentKind.Pdf, blobImage));
            }
            public void StorePdf(string key, Stream blobStream)
            {
                // Stores the bytes under key, replacing any earlier bytes stored with the same
                // key.
                byte[] blobImage = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Store(key, new ImageBytes(FileSignatures.ContentKind.Pdf, blobImage));
            }
            /// <summary>
            /// Empties each sink's Values but keeps the sinks themselves; a null Events list is
            /// skipped.
            /// </summary>
            internal void ClearEvents()
            {
                if (Events != null)
                {
                    foreach (EventSink eventSink in Events)
                    {
                        eventSink.Values.Clear();
                    }
                }
            }
            internal bool GetGroupBreak()
            {
                return isGroupBreak;
            }
            /// <summary>
            /// Setting true marks every ancestor up to the root as HasActiveChild. Setting false
            /// leaves those marks in place.
            /// </summary>
            internal void SetGroupBreak(bool value)
            {
                this.isGroupBreak = value;
                if (isGroupBreak == true)
                {
                    for (DataItem item = this.Parent; item != null; item = item.Parent)
                    {
                        item.HasActiveChild = true;
                    }
                }
            }
            public bool PrintOnlyIfDetail
            {
                get
                {
                    return printOnlyIfDetail;
                }
                set
                {
                    printOnlyIfDetail = value;
                }
            }
            public bool NewPagePerRecord
            {
                get
                {
                    return newPagePerRecord;
                }
                set
                {
                    newPagePerRecord = value;
                }
            }
            public bool NewPageAfterLastRecord
            {
                get
                {
                    return newPageAfterLastRecord;
                }
                set
                {
                    newPageAfterLastRecord = value;
                }
            }
            public bool NewPagePerGroup
            {
                get
                {
                    return newPagePerGroup;
                }
                set
                {
                    newPagePerGroup = value;
                }
            }
            /// <summary>
            /// Throws, with method and member in the message, whenever AllowsTotals is false.
            /// </summary>
            internal void CheckTotalsAllowed(string method, string member)
            {
                if (!AllowsTotals)
                {
                    throw new System.Exception(string.Format(StringLookup.gp(1335176014), method, member));
                }
            }
            /// <summary>
            /// Returns the first entry of TotalsCausedByList, or 0 when the list is empty.
            /// ResetTotals fills the list in reverse, so after it this is the last field number
            /// added through AddTotalField.
            /// </summary>
            public int TotalsCausedBy
            {
                get
                {
                    if (TotalsCausedByList.Count <= 0)
                    {
                        return 0;
                    }
                    return TotalsCausedByList[0];
                }
            }
            public int Copies
            {
                get
                {
                    return copies;
                }
                set
                {
                    copies = value;
                }
            }
            public int TableNo
            {
                get
                {
                    // Parses everything after the first five characters of DataItemTable as an
                    // integer. A shorter value throws ArgumentOutOfRangeException, and non-digit
                    // text throws FormatException.
                    return int.Parse(this.DataItemTable.Substring(5));
                }
            }
            /// <summary>
            /// Builds new sets and replaces the old ones. MainTotals and PendingTotals are built
            /// only when TotalsSetId is non-zero. TotalColumns is built only when field numbers
            /// were added, one set per number in list order. In the other cases the existing fields
            /// keep their values.
            /// </summary>
            internal void CreateTotals()
            {
                if (TotalsSetId != 0)
                {
                    this.MainTotals = new TotalsSet(TotalsSetId, 0);
                    this.PendingTotals = new TotalsSet(TotalsSetId, -1);
                }
                if (TotalFieldNos.Count > 0)
                {
                    int index = 0;
                    TotalColumns = new TotalsSet[TotalFieldNos.Count];
                    foreach (int fieldNo in TotalFieldNos)
                    {
                        TotalColumns[index++] = new TotalsSet(TotalsSetId, fieldNo);
                    }
                }
            }
            /// <summary>
            /// Gives the same result as TotalsCausedBy.
            /// </summary>
            internal int GetTotalsCausedBy()
            {
                if (TotalsCausedByList.Count <= 0)
                {
                    return 0;                    
                }
                return TotalsCausedByList[0];
            }
            /// <summary>
            /// Does nothing until CreateTotals has made the pending set. CreateTotals builds the
            /// main and pending sets together, so MainTotals exists whenever PendingTotals does.
            /// </summary>
            internal void LinkTotals()
            {
                if (PendingTotals != null)
                {
                    // Links the main set and every total column to the pending set.
                    MainTotals.AddTotals(PendingTotals);
                    foreach (TotalsSet totals in TotalColumns)
                    {
                        totals.AddTotals(PendingTotals);
                    }
                }
            }
            /// <summary>
            /// Accepts indexes 0 to 1000 and needs PendingTotals; otherwise it throws with the item
            /// id and the index. When the index is past the current length, all sets are rebuilt
            /// with TotalsSetId = index + 1 and refilled from the old sets. For example, a length
            /// of 3 and an index of 5 give TotalsSetId 6. Old columns are copied across by
            /// position.
            /// </summary>
            internal void SetTotalIndex(int index)
            {
                if (index < 0 || PendingTotals == null || index > 1000)
                {
                    throw new System.Exception(string.Format(StringLookup.gp(1335175934), DataItemId, index));
                }
                if (index >= PendingTotals.GetLength())
                {
                    TotalsSet previousMain = this.MainTotals;
                    TotalsSet previousPending = this.PendingTotals;
                    TotalsSet[] previousColumns = this.TotalColumns;
                    this.TotalsSetId = index + 1;
                    CreateTotals();
                    MainTotals.CopyFrom(previousMain);
                    PendingTotals.CopyFrom(previousPending);
                    if (this.TotalColumns != null)
                    {
                        for (int i = 0; i < previousColumns.Length; i++)
                        {
                            this.TotalColumns[i].CopyFrom(previousColumns[i]);
                        }
                    }
                }
            }
            /// <summary>
            /// Grows the sets when needed, then passes the amount to PendingTotals.SetTotal at the
            /// index. The main and column sets are not touched.
            /// </summary>
            internal void AddTotal(int index, decimal amount)
            {
                SetTotalIndex(index);
                PendingTotals.SetTotal(index, amount);
            }
            /// <summary>
            /// kind picks the source: -3 adds main and pending, -2 zeroes the pending entry and
            /// returns 0, -1 reads pending, and 0 reads main. Any other kind reads and then clears
            /// that index in the column whose Index equals kind, and returns 0 when no column
            /// matches. Only -2 and the column case change stored totals.
            /// </summary>
            internal decimal TakeTotal(int index, int kind)
            {
                SetTotalIndex(index);
                switch (kind)
                {
                    case (-3):
                        return MainTotals.GetTotal(index) + PendingTotals.GetTotal(index);
                    case (-2):
                        PendingTotals.SetTotal(index, decimal.Zero);
                        return decimal.Zero;
                    case (-1):
                        return PendingTotals.GetTotal(index);
                    case (0):
                        return MainTotals.GetTotal(index);
                    default:
                        foreach (TotalsSet totals in TotalColumns)
                        {
                            if (totals.Index == kind)
                            {
                                decimal amount = totals.GetTotal(index);
                                totals.SetTotal(index, decimal.Zero);
                                return amount;
                            }
                        }
                        return decimal.Zero;
                }
            }
            internal void AddTotalField(int fieldNo)
            {
                TotalFieldNos.Add(fieldNo);
            }
            /// <summary>
            /// Clears every set, then rebuilds TotalsCausedByList by inserting each field number at
            /// the front. Field numbers 10, 20, 30 give the list 30, 20, 10. MainTotals is cleared
            /// whenever PendingTotals exists, since CreateTotals makes both together.
            /// </summary>
            public void ResetTotals()
            {
                if (PendingTotals != null)
                {
                    this.MainTotals.ClearTotals();
                    this.PendingTotals.ClearTotals();
                }
                if (this.HasTotalColumns())
                {
                    foreach (TotalsSet totals in TotalColumns)
                    {
                        totals.ClearTotals();
                    }
                }
                this.TotalsCausedByList.Clear();
                foreach (int i in TotalFieldNos)
                {
                    TotalsCausedByList.Insert(0, i);
                }
            }
            internal void ClearPendingTotals()
            {
                PendingTotals?.ClearTotals();
            }
            /// <summary>
            /// Derives per-section heights from TopMargin2 in one pass, then adds the parent's
            /// sums, so the parent must be computed first. Values are added to and never reset, so
            /// a second run counts every height again. LeftMargin2 gathers following header-like
            /// heights and BottomMargin2 the block around a printable section. RightMargin2 gathers
            /// the run of the section's own kind plus the trailing footers.
            /// </summary>
            internal void ComputeSections()
            {
                DataSection section;
                int lastFooterIndex = -1;
                for (int i = 0; i < Sections.Count; i++)
                {
                    section = Sections[i];
                    if (section.Kind == DataSection.SectionKind.None || section.Kind == DataSection.SectionKind.TransHeader)
                    {
                        for (int j = i + 1; j < Sections.Count; j++)
                        {
                            if (Sections[j].Kind != DataSection.SectionKind.None && Sections[j].Kind != DataSection.SectionKind.TransHeader)
                                break;
                            // LeftMargin2 for a header is its own block plus every header-like section
                            // directly after it; for example heights 10, 5 and then a body make 5
                            // added to the first header.
                            section.LeftMargin2 += Sections[j].TopMargin2;
                        }
                    }
                    // The flags are OR-ed across sections: one visible footer sets HasFooter, and
                    // one printable footer sets HasFooterPage. Nothing in this method turns them
                    // off.
                    HasFooter |= section.Kind == DataSection.SectionKind.Footer && !section.IsHidden;
                    HasFooterPage |= section.Kind == DataSection.SectionKind.Footer && section.IsPrintable;
                    if (section.Kind == DataSection.SectionKind.None || section.Kind == DataSection.SectionKind.TransHeader)
                    {
                        HeaderSum += section.TopMargin2;
                    }
                    if (section.IsPrintable)
                    {
                        lastFooterIndex = i;
                        // BottomMargin2 is assigned, not added to. Example: a printable split
                        // section of 10 followed by a split 4, an unsplit 6, a plain 3 and a
                        // hidden 2 gives 10 + 4 + 6 + 2 = 22. The unsplit 6 counts because it is
                        // added before the run ends.
                        section.BottomMargin2 = section.TopMargin2;
                        bool inSplitRun = section.IsSplit;
                        for (int j = i + 1; j < Sections.Count; j++)
                        {
                            // Adds every later section flagged IsHidden, plus the run of IsSplit sections
                            // right after this one.
                            if (inSplitRun || Sections[j].IsHidden)
                            {
                                section.BottomMargin2 += Sections[j].TopMargin2;
                            }
                            if (inSplitRun && !Sections[j].IsSplit)
                            {
                                inSplitRun = false;
                            }
                        }
                    }
                    if (section.Kind == DataSection.SectionKind.Footer && section.IsHidden || section.Kind == DataSection.SectionKind.TransFooter)
                    {
                        FooterSum += section.TopMargin2;
                    }
                    else
                    {
                        // kind tracks the run. Sections of the starting kind count until one is
                        // not split; after that kind becomes None, so sections of kind None match
                        // instead. Hidden footers and TransFooters count at any distance. Example:
                        // an unsplit body of 8 followed only by a hidden footer of 3 gives 8 + 3 =
                        // 11, before the parent's FooterSum is added.
                        DataSection.SectionKind kind = section.Kind;
                        // Starts at i itself, so RightMargin2 includes this section's own height.
                        for (int j = i; j < Sections.Count; j++)
                        {
                            DataSection next = Sections[j];
                            if (next.Kind == kind ||
                                next.Kind == DataSection.SectionKind.Footer && next.IsHidden ||
                                next.Kind == DataSection.SectionKind.TransFooter)
                            {
                                section.RightMargin2 += next.TopMargin2;
                                if (!next.IsSplit)
                                    kind = DataSection.SectionKind.None;
                            }
                        }
                    }
                    // Every section gets the parent's FooterSum on top, whichever branch it took
                    // above.
                    if (Parent != null)
                        section.RightMargin2 += Parent.FooterSum;
                }
                if (lastFooterIndex != -1)
                {
                    // Only the last section flagged IsPrintable gets IsSpanning set.
                    Sections[lastFooterIndex].IsSpanning = true;
                }
                // Folding in the parent's sums makes HeaderSum and FooterSum add up down the tree.
                // A parent HeaderSum of 12 and an own HeaderSum of 5 give 17.
                if (Parent != null)
                {
                    FooterSum += Parent.FooterSum;
                    HeaderSum += Parent.HeaderSum;
                }
            }
            /// <summary>
            /// Returns the first section whose Caption5 equals name in an ordinal comparison. When
            /// none does, it throws with the item id and the name in the message.
            /// </summary>
            internal DataSection FindSection(string name)
            {
                var filter = new NameFilter();
                filter.Name = name;
                DataSection section;
                if ((section = Sections.Find(new Predicate<DataSection>(filter.Matches))) != null)
                    return section;
                throw new System.Exception(string.Format(StringLookup.gp(1335175740), DataItemId, filter.Name));
            }
            /// <summary>
            /// Keeps Sections ordered by Kind. The new section goes before the first section of a
            /// greater kind, so it lands after any of its own kind. For kinds A &lt; B &lt; C and
            /// the list A, B, C, a new B goes between the existing B and C. When no kind is
            /// greater, the section is appended.
            /// </summary>
            internal void InsertSection(string name, DataSection section)
            {
                int i = 0;
                foreach (DataSection existing in Sections)
                {
                    if (section.Kind < existing.Kind) { Sections.Insert(i, section); return; }
                    i++;
                }
                Sections.Add(section);
            }
            /// <summary>
            /// Collects PDF bytes in prepend and append lists and a keyed store, plus references
            /// taken from storedRefs. IsSealed blocks only the byte-adding methods. The string
            /// overloads and Add always throw.
            /// </summary>
            public class PDF
            {
                internal bool IsSealed;
                internal List<ImageBytes> prependImages;
                internal List<ImageRef> prependRefs;
                internal List<ImageBytes> appendImages;
                internal List<ImageRef> appendRefs;
                internal Dictionary<string, ImageBytes> storedImages;
                internal Dictionary<string, ImageRef> storedRefs;
                internal List<ImageRef> appendFromStoreRefs;
                internal List<ImageRef> previousAppendRefs;
                internal List<ImageRef> prependFromStoreRefs;
                internal ImageBytes firstImage;
                internal ImageBytes lastImage;
                private bool increasePageNo;
                public bool IncreasePageNo
                {
                    get
                    {
                        return increasePageNo;
                    }
                    set
                    {
                        increasePageNo = value;
                    }
                }
                private void EnsureNotSealed()
                {
                    if (IsSealed)
                    {
                        throw new System.Exception(StringLookup.gp(1335174384));
                    }
                }
                private void ThrowNotSupported(string method)
                {
                    throw new System.Exception(StringLookup.gp(1335174179) + method + StringLookup.gp(1335174188));
                }
                public void Prepend(string x)
                {
                    ThrowNotSupported(StringLookup.gp(1335176066));
                }
                /// <summary>
                /// Each list is created on first use, so a PDF with nothing added keeps it null,
                /// and readers have to allow for that.
                /// </summary>
                public void Prepend(ImageBytes image)
                {
                    EnsureNotSealed();
                    if (prependImages == null)
                    {
                        prependImages = new List<ImageBytes>();
                    }
                    prependImages.Add(image);
                }
                public void Append(string x)
                {
                    ThrowNotSupported(StringLookup.gp(1335176076));
                }
                public void Append(ImageBytes image)
                {
                    EnsureNotSealed();
                    if (appendImages == null)
                    {
                        appendImages = new List<ImageBytes>();
                    }
                    appendImages.Add(image);
                }
                public void Store(string key, string x)
                {
                    ThrowNotSupported(StringLookup.gp(1335176191));
                }
                public void Store(string key, ImageBytes image)
                {
                    EnsureNotSealed();
                    if (storedImages == null)
                    {
                        storedImages = new Dictionary<string, ImageBytes>();
                    }
                    storedImages[key] = image;
                }
                /// <summary>
                /// Looks in storedRefs, not in the storedImages that Store fills. A missing key or
                /// a null map is ignored without error, and IsSealed is not checked. A key added
                /// twice is queued twice.
                /// </summary>
                public void AppendFromStore(string key)
                {
                    ImageRef imageRef;
                    if (storedRefs != null &&
                    storedRefs.TryGetValue(key, out imageRef))
                    {
                        if (appendFromStoreRefs == null)
                        {
                            appendFromStoreRefs = new List<ImageRef>();
                        }
                        appendFromStoreRefs.Add(imageRef);
                    }
                }
                public void PrependFromStore(string key)
                {
                    ImageRef imageRef;
                    if (storedRefs != null &&
                    storedRefs.TryGetValue(key, out imageRef))
                    {
                        if (prependFromStoreRefs == null)
                        {
                            prependFromStoreRefs = new List<ImageRef>();
                        }
                        prependFromStoreRefs.Add(imageRef);
                    }
                }
                /// <summary>
                /// Exchanges the current and previous append references and the first and last
                /// images. Calling it twice restores the original state.
                /// </summary>
                internal void SwapBuffers()
                {
                    List<ImageRef> refs = previousAppendRefs;
                    previousAppendRefs = appendFromStoreRefs;
                    appendFromStoreRefs = refs;
                    ImageBytes image = lastImage;
                    lastImage = firstImage;
                    firstImage = image;
                }
                /// <summary>
                /// Keeps the current append references as previousAppendRefs, then drops both
                /// from-store lists so the next round starts empty. The byte lists are kept.
                /// </summary>
                internal void ResetAppend()
                {
                    previousAppendRefs = appendFromStoreRefs;
                    prependFromStoreRefs = null;
                    appendFromStoreRefs = null;
                }
                public void Add(string key, string image)
                {
                    throw new System.Exception(StringLookup.gp(1335176171) + image + StringLookup.gp(1335176158));
                }
            }
            internal sealed partial class NameFilter
            {
                public string Name;

                public bool Matches(DataSection section)
                {
                    return section.Caption5 == Name;
                }
            }
        }
        public partial class Debugger
        {
            private bool showOutput = false;
            private XmlWriter xmlWriter;
            private string outputFileName = null;
            /// <summary>
            /// Enum.Parse here is case-sensitive and throws ArgumentException for a name that is
            /// not an Element member.
            /// </summary>
            public static Element ParseElement(string Name)
            {
                return (Element) Enum.Parse(typeof(Element), Name);
            }
            public bool ShowOutput
            {
            get
                {
                    return showOutput;
                }
            set
                {
                    // Switching output on without a file name picks a default file name first,
                    // which also opens the writer.
                    if (value && string.IsNullOrEmpty(OutputFileName))
                        OutputFileName = Report.CreateTempFilePath(StringLookup.gp(1335175448), string.Empty, StringLookup.gp(1335175428));
                    // The flag does not gate any write: output goes out whenever a writer is open,
                    // so setting ShowOutput to false leaves the file open and growing.
                    showOutput = value;
                }
            }
            public string OutputFileName
            {
            get
                {
                    return outputFileName;
                }
            // Each assignment finishes and closes the current document and deletes any existing
            // file with the new name. It then starts a new indented document with the root element
            // open, so assigning the same name again wipes the trace. A null name reaches
            // XmlWriter.Create, which throws. Entitize writes line breaks in values as character
            // references, so they survive being read back.
            set
            {
                    if (xmlWriter != null)
                    {
                        xmlWriter.WriteEndDocument();
                        xmlWriter.Close();
                    }
                    outputFileName = value;
                    if (File.Exists(outputFileName))
                        File.Delete(outputFileName);
                    XmlWriterSettings XMLWriterSettings = new XmlWriterSettings();
                    XMLWriterSettings.Indent = true;
                    XMLWriterSettings.NewLineHandling = NewLineHandling.Entitize;
                    xmlWriter = XmlWriter.Create(outputFileName, XMLWriterSettings);
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement(Element.AlveZaReports.ToString());
                }
            }
            /// <summary>
            /// Writes one text element at the current nesting depth; nothing happens while no
            /// writer is open.
            /// </summary>
            public void Write(string Name, string Value)
            {
                if (xmlWriter != null)
                    xmlWriter.WriteElementString(Name, Value);
            }
            /// <summary>
            /// Writes a closed Report element with a Paper element inside it. The page numbers use
            /// the current culture's ToString, unlike the invariant culture that ReportRenderer
            /// uses.
            /// </summary>
            internal void WriteReportElement(string definition, string objectId, int languageId, AlveZaPrinterSettings settings)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.Report.ToString());
                    xmlWriter.WriteAttributeString(Element.ObjectId.ToString(), objectId);
                    xmlWriter.WriteAttributeString(Element.LanguageId.ToString(), languageId.ToString());
                    xmlWriter.WriteAttributeString(Element.Definition.ToString(), definition);
                    xmlWriter.WriteStartElement(Element.Paper.ToString());
                    xmlWriter.WriteAttributeString(Element.Width.ToString(), settings.PageWidth.ToString());
                    xmlWriter.WriteAttributeString(Element.Height.ToString(), settings.PageHeight.ToString());
                    xmlWriter.WriteAttributeString(Element.Top.ToString(), settings.TopMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Bottom.ToString(), settings.BottomMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Left.ToString(), settings.LeftMargin.ToString());
                    xmlWriter.WriteAttributeString(Element.Right.ToString(), settings.RightMargin.ToString());
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                }
            }
            private void WriteElement(Element element)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(element.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            internal void WriteGroupTotalField(string dataItemId, int fieldNo)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.AddGroupTotalField.ToString());
                    xmlWriter.WriteAttributeString(Element.DataItemId.ToString(), dataItemId);
                    xmlWriter.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), fieldNo.ToString());
                    xmlWriter.WriteEndElement();
                }
            }
            internal void WritePre()
            {
                WriteElement(Element.Pre);
            }
            /// <summary>
            /// After this, xmlWriter is null, so every later write is dropped until OutputFileName
            /// is set again.
            /// </summary>
            internal void WritePostAndClose()
            {
                WriteElement(Element.Post);
                this.Close();
            }
            /// <summary>
            /// Flushes and closes without WriteEndDocument, which only the OutputFileName setter
            /// calls. A second call finds xmlWriter null and does nothing.
            /// </summary>
            public void Close()
            {
                if (xmlWriter != null)
                {
                    xmlWriter.Flush();
                    xmlWriter.Close();
                    xmlWriter = null;
                }
            }
            /// <summary>
            /// Opens a DataItem element and writes an empty PreDataItem element inside it. DataItem
            /// is left open, so later writes nest under it.
            /// </summary>
            internal void WriteDataItem(string dataItemId)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.DataItem.ToString());
                    xmlWriter.WriteAttributeString(Element.DataItemId.ToString(), dataItemId);
                    WriteElement(Element.PreDataItem);
                }
            }
        }
    }
}
#endregion

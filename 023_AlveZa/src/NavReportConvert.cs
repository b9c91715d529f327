using AlveZa.ClientHelpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace AlveZa
{
    public partial class NavReportConvert
    {
        /// <summary>
        /// A report section with its properties and controls. The constructors add
        /// HasOnPreSection/HasOnPostSection whenever the trigger exists, and later code tests those
        /// flags rather than the triggers.
        /// </summary>
        internal class Section : PropertyClass
        {
            public string SectionId;

            // Sometimes the XmlControlString is created directly!!
            public string XmlControls = null;

            /// <summary>
            /// E.g. "OnPreSection", "Customer" and SectionId "Body3" give
            /// "OnPreSectionCustomer_Body3". ReplaceDataItemId looks for the event + id prefix, so
            /// the order of parts must stay.
            /// </summary>
            public string SectionEvent(string Event, string DataItemId)
            {
                return Event + DataItemId + "_" + SectionId;
            }

            public List<Control> Controls = new List<Control>();

            public Section(List<Property> Properties) : base(Properties)
            {
                if (Value("OnPreSection") != null)
                    Properties.Add(new Property("HasOnPreSection", "true"));
                if (Value("OnPostSection") != null)
                    Properties.Add(new Property("HasOnPostSection", "true"));
            }

            /// <summary>
            /// SectionNo is counted by the caller across the whole report, so e.g. "Body7" is
            /// unique among all data items.
            /// </summary>
            public Section(int SectionNo, List<Property> Properties) : this(Properties)
            {
                SectionId = Value("SectionType") + SectionNo.ToString();
            }
            /// <summary>
            /// Used for sections from a stored layout. WriteXmlDataItem writes XmlControls back
            /// unchanged instead of rebuilding it from Controls.
            /// </summary>
            public Section(string SectionId, List<Property> Properties, string XmlControls) : this(Properties)
            {
                this.SectionId = SectionId;
                this.XmlControls = XmlControls;
            }
        }

        internal class Control : PropertyClass
        {
            public string Id;
            public string Type;
            public string DataType = "Undefined";
            /// <summary>
            /// Positions as read from the text definition. WriteXmlControls divides them by 10 for
            /// the 254-dpi layout.
            /// </summary>
            public float x, y, w, h;

            public TableUtils.NavField SourceExprField;
            public string SourceExprRecName;
            /// <summary>
            /// Set on later controls that show the same value with the same formatting. They reuse
            /// the first control's DataSetFieldName and get no column of their own.
            /// </summary>
            public bool DuplicateSourceExpr = false;

            /// <summary>
            /// E.g. "Customer.FIELDCAPTION(Name)". Labels whose ParentControl is this control may
            /// take it as their SourceExpr.
            /// </summary>
            public string CaptionCall;

            public Control(string Id, string Type, float x, float y, float w, float h, List<Property> Properties) : base(Properties)
            {
                this.Id = Id;
                this.Type = Type;
                this.x = x;
                this.y = y;
                this.w = w;
                this.h = h;
            }
        }

        /// <summary>
        /// An identifier, either quoted (no quotes inside) or starting with a letter or connector
        /// character. It lands in the Name group either way.
        /// </summary>
        const string Id = @"\s*(?("")""(?'Name'[^""]*)""|(?'Name'[\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Pc}\p{Lm}]\w*))";
        const string RecIndex = @"(?'RecIndex'(\[[^\]]+\])*)?";

        /// <summary>
        /// A "Rec.Field" reference, each part quoted or plain, with an optional index on the
        /// record. The record goes to Rec and the field to Name.
        /// </summary>
        const string Rec = @"\s*(?("")""(?'Rec'[^""]*)""|(?'Rec'[\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Pc}\p{Lm}]\w*))\s*" + RecIndex + @"\s*\.\s*" + Id;

        /// <summary>
        /// Delim catches any non-space text after the reference. GetSourceExprRecName accepts only
        /// an empty Delim, that is, a bare reference.
        /// </summary>
        const string RecOrId = @"((" + Rec + @")|(" + Id + @"))\s*(?'Delim'[\S]*)";

        const string Index = @"(?'Index'(\[[^\]]+\])*)?";

        /// <summary>
        /// E.g. "Amount[2]" or "Line.Amount". Used to expand array totals and to split expressions
        /// into operands.
        /// </summary>
        const string ALVariable = @"((" + Rec + @")|(" + Id + @"))\s*" + Index + @"\s*";

        /// <summary>
        /// One call argument ending in ')' or ','. Trailing ';' are absorbed, so removing a whole
        /// call takes its terminator too.
        /// </summary>
        const string RecOrIdParam = @"((" + Rec + @")|(" + Id + @"))\s*" + Index + @"\s*\s*(?'Delim'[),])\s*;*";

        /// <summary>
        /// Used only while the Date and Time object properties are formatted.
        /// </summary>
        public static CultureInfo CurrentCulture;

        /// <summary>
        /// Loads the embedded layout into Report. With GetDataSetFromReport true, the data items
        /// parsed from the text stay and are only enriched. With false, the layout rebuilds data
        /// items, columns and labels, and ids are assigned below.
        /// </summary>
        public static void ParseDefinition(ReportDefinition Report, TextObject Definition, bool GetDataSetFromReport, string NewReportDefinition = null, ConversionHelper FindReplace = null)
        {
            // Without a layout argument, the stored encoded definition is used. A report without
            // one is left unchanged.
            if (NewReportDefinition == null)
            {
                string Base64 = Definition.GetReportDefinitionBase64();
                if (Base64 == null)
                    return;
                NewReportDefinition = EncodedReportDefinition.Decode(Base64);
            }

            if (FindReplace != null)
            {
                // Replacement rules run on the layout text first. Data items listed under the
                // delete entries for "alveza" are then removed.
                NewReportDefinition = FindReplace.UpdateAlveZaReport(NewReportDefinition);
                foreach (var Delete in FindReplace.Find((y) => y.Version == "alveza").delete)
                {
                    int idx = Report.DataItems.FindIndex((z) => z.DataItemId == Delete.id);
                    if (idx >= 0)
                        Report.DataItems.RemoveAt(idx);
                }
            }

            XmlDocument Xml = new XmlDocument();
            // Without a resolver, no external DTD or entity is fetched.
            Xml.XmlResolver = null;
            // Text before the root element is cut off. A definition without it makes Substring
            // throw.
            Xml.LoadXml(NewReportDefinition.Substring(NewReportDefinition.IndexOf("<XtraReportsLayoutSerializer")));
            XmlNode Root = Xml.SelectSingleNode("//XtraReportsLayoutSerializer");
            if (Root != null)
            {
                string StoredVersion = Root.Attributes["ReportsAlveZaVersion"]?.Value;
                // Layouts from a version older than 3.0.0.1374 get CanGrow set to false on every
                // element below a Cells node. An empty or missing version skips this, and an
                // unparsable one throws.
                if (!string.IsNullOrEmpty(StoredVersion) && new System.Version(StoredVersion) < new System.Version("3.0.0.1374"))
                {
                    foreach (XmlNode Node in Xml.SelectNodes("//Cells//*[@CanGrow]"))
                    {
                        Node.Attributes["CanGrow"].Value = "false";
                    }
                }
            }

            // When GetDataSetFromReport is false, this constructor replaces Report.DataItems and
            // clears the labels, so Load must follow it.
            XmlDesignReportDefinition Design = new XmlDesignReportDefinition(Report, Definition, GetDataSetFromReport);
            Design.Load(Xml);
            Report.XmlNodes = Design.XmlNodes;

            // Ids are assigned only when the layout rebuilt the dataset. The first pass finds one
            // past the highest Id, with labels raising it too. The second pass gives every item or
            // column without an Id, or with Id "0", the next free number, and then the labels
            // without an Id. E.g. items 1 and 2 and column 5 give 6 to the first column lacking an
            // Id and 7 to the next one. Ids that are not numbers throw FormatException.
            if (!GetDataSetFromReport)
            {
                int MaxId = 1;
                foreach (var Item in Report.DataItems)
                {
                    GetMaxId(ref MaxId, Item.Properties);
                    foreach (var Column in Item.Columns)
                    {
                        GetMaxId(ref MaxId, Column.Properties);
                    }
                }
                foreach (var Label in Report.labels)
                {
                    if (Label.Id != null && int.Parse(Label.Id) > MaxId)
                        MaxId = int.Parse(Label.Id) + 1;
                }
                foreach (var Item in Report.DataItems)
                {
                    SetMaxId(ref MaxId, Item.Properties);
                    foreach (var Column in Item.Columns)
                    {
                        SetMaxId(ref MaxId, Column.Properties);
                    }
                }
                foreach (var Label in Report.labels)
                {
                    if (Label.Id == null)
                        Label.Id = (MaxId++).ToString();
                }
            }
        }

        /// <summary>
        /// Raises MaxId to one past an Id at least as large, so MaxId stays above every Id seen.
        /// Lists without an Id are left alone.
        /// </summary>
        private static void GetMaxId(ref int MaxId, List<Property> Properties)
        {
            Property IdProperty = Properties.Find((x) => x.Name == "Id");
            if (IdProperty != null)
            {
                int No = int.Parse(IdProperty.Value);
                if (No >= MaxId)
                    MaxId = No + 1;
            }
        }

        /// <summary>
        /// A missing Id, or Id "0" which counts as unassigned, takes the next number from MaxId.
        /// </summary>
        private static void SetMaxId(ref int MaxId, List<Property> Properties)
        {
            Property IdProperty = Properties.Find((x) => x.Name == "Id");
            if (IdProperty == null)
            {
                Properties.Add(new Property("Id", (MaxId++).ToString()));
                return;
            }
            if (IdProperty.Value == "0")
                IdProperty.Value = (MaxId++).ToString();
        }

        public class FieldList
        {
            const string RecOrIdList = @"((" + Rec + @")|(" + Id + @"))\s*" + Index + @"\s*\s*(?'Delim'[,\n])";

            public List<string> Fields = new List<string>();

            public Regex ListRegEx = new Regex(RecOrIdList, RegexOptions.Compiled);

            /// <summary>
            /// Appends to Fields, so a second call on the same list adds to the first, as
            /// CreateTotals does with TotalFields and then CreateTotals. Null or blank input adds
            /// nothing.
            /// </summary>
            public void Create(string List, bool Totals = false)
            {
                if (List == null || List.Trim() == "")
                    return;
                if (Totals)
                {
                    // A trailing newline gives the last entry the delimiter the regex requires.
                    // Record and field names go through CreateValidVariableName, and the index is
                    // kept as written.
                    List = List + "\n";
                    Match m;
                    while ((m = ListRegEx.Match(List)).Success)
                    {
                        string Rec = m.Groups["Rec"].ToString();
                        string Index = m.Groups["Index"].ToString();
                        string Name = m.Groups["Name"].ToString();
                        string Field = (Rec != "" ? Utils.CreateValidVariableName(Rec) + "." + Utils.CreateValidVariableName(Name) :
                                                       Utils.CreateValidVariableName(Name)) + Index;
                        Fields.Add(Field);
                        // Input is consumed up to the end of each match, so the loop ends once no
                        // delimited entry is left.
                        List = List.Substring(m.Length + m.Index);
                    }
                }
                else
                {
                    // A quoted name holding commas is split across pieces, so pieces are rejoined
                    // until one ends with a quote. E.g. "\"A,B\",C" gives "\"A,B\"" and "C".
                    // Quoted names keep their quotes, and unquoted ones go through
                    // CreateValidVariableName.
                    string[] Names = List.Split(',');
                    for (int i = 0; i < Names.Length; i++)
                    {
                        string Str = Names[i];
                        if (Str.StartsWith("\""))
                        {
                            if (!Str.EndsWith("\""))
                            {
                                i++;
                                for (; i < Names.Length; i++)
                                {
                                    string s = Names[i];
                                    Str += "," + s;
                                    if (s.EndsWith("\""))
                                        break;
                                }
                            }
                            Fields.Add(Str);
                        }
                        else
                        {
                            Fields.Add(Utils.CreateValidVariableName(Str));
                        }

                    }
                }
            }
        }

        internal class Column : PropertyClass
        {
            public Column(List<Property> Properties) : base(Properties)
            {
            }

            public string SourceExpr
            {
                get
                {
                    return Value("SourceExpr");
                }
            }

            public string DataSetFieldName
            {
                get
                {
                    return Value("DataSetFieldName");
                }
            }
            public string DataType
            {
                get
                {
                    return Value("DataType");
                }
            }

            public bool AutoCalcField
            {
                get
                {
                    // Only the exact text "Yes" counts as true.
                    return Value("AutoCalcField") == "Yes";
                }
            }

            public string SourceExprRecName
            {
                get
                {
                    return Value("SourceExprRecName");
                }
            }
        }

        internal class DataItem : PropertyClass
        {
            public int TableNo;
            string _DataItemId;

            public string ParentId;
            public List<Column> Columns = new List<Column>();
            public string DataItemVarName;
            public FieldList Totals = new FieldList();
            public FieldList ReqFilterFields = new FieldList();
            public FieldList GroupTotalFieldList = new FieldList();
            public FieldList CalcFields = new FieldList();

            public List<Section> Sections;
            public bool ResetPageNumber;
            public string DataTable;

            public string DataItemId
            {
                get { return _DataItemId; }
                // The setter normalises through CreateValidId, so the stored id can differ from
                // the value assigned.
                set { _DataItemId = Utils.CreateValidId(value); }
            }

            /// <summary>
            /// 0 when there is no Id; a non-numeric Id throws.
            /// </summary>
            public int DataSetId
            {
                get
                {
                    string Value = base.Value("Id");
                    if (Value!=null)
                    {
                        return int.Parse(Value);
                    }
                    return 0;
                }
            }

            public string ValidDataItemVarName
            {
                get
                {
                    return Utils.CreateValidVariableName(DataItemVarName);
                }
            }
            public string ValidCurrDataItemVarName
            {
                get
                {
                    return Utils.CreateValidVariableName("Curr" + DataItemVarName);
                }
            }

            public string ValidNextDataItemVarName
            {
                get
                {
                    return Utils.CreateValidVariableName("Next" + DataItemVarName);
                }
            }

            public Regex Param = new Regex(RecOrIdParam, RegexOptions.Compiled);

            /// <summary>
            /// TableNo must be set before CreateTotals turns field names into numbers. CREATETOTALS
            /// calls are stripped from the triggers here, before anything writes them.
            /// DataItemVarName defaults to the table name and DataItemId to the var name.
            /// </summary>
            internal DataItem(List<Section> Sections, List<Property> Properties, TableUtils.FieldTable FieldTableRef, string DataTable = null) : base(Properties)
            {
                this.Sections = Sections;
                TableNo = DataItemTable();
                this.DataTable = DataTable;
                CreateTotals(FieldTableRef);

                string OnPreDataItem = Value("OnPreDataItem");
                if (OnPreDataItem != null)
                    ReplaceProperty("OnPreDataItem", CreateTotals(OnPreDataItem));
                string OnAfterGetRecord = Value("OnAfterGetRecord");
                if (OnAfterGetRecord != null)
                    ReplaceProperty("OnAfterGetRecord", CreateTotals(OnAfterGetRecord));

                ReqFilterFields.Create(Value("ReqFilterFields"));
                DataItemVarName = Value("DataItemVarName", FieldTableRef.TableName(TableNo));
                DataItemId = Value("DataItemId", DataItemVarName);
                ParentId = Value("ParentDataItemId");

                // Footer and header settings are shared by all sections of the same type
                bool PlaceInBottom = false;
                bool FooterOnEveryPage = false;
                bool HeaderOnEveryPage = false;
                // When several sections of one type exist, the last one read wins. The second loop
                // then writes that value to all of them and drops the property where it is false.
                // E.g. footers set No and Yes both end up Yes.
                foreach (var Section in Sections)
                {
                    string SectionType = Section.Value("SectionType");
                    if (SectionType == "Footer")
                    {
                        PlaceInBottom = Section.Bool("PlaceInBottom", false);
                        FooterOnEveryPage = Section.Bool("PrintOnEveryPage", false);
                    }
                    if (SectionType == "Header")
                    {
                        HeaderOnEveryPage = Section.Bool("PrintOnEveryPage", false);
                    }
                }
                foreach (var Section in Sections)
                {
                    string SectionType = Section.Value("SectionType");
                    if (SectionType == "Footer")
                    {
                        Section.DeleteProperty("PlaceInBottom");
                        if (PlaceInBottom)
                            Section.AddProperty(new Property("PlaceInBottom", "Yes"));
                        Section.DeleteProperty("PrintOnEveryPage");
                        if (FooterOnEveryPage)
                            Section.AddProperty(new Property("PrintOnEveryPage", "Yes"));
                    }
                    if (SectionType == "Header")
                    {
                        Section.DeleteProperty("PrintOnEveryPage");
                        if (HeaderOnEveryPage)
                            Section.AddProperty(new Property("PrintOnEveryPage", "Yes"));
                    }
                }
            }

            /// <summary>
            /// Removes each CurrReport.CREATETOTALS(...) call from trigger code. Its arguments are
            /// recorded in Totals and in the CreateTotals property. E.g.
            /// "CurrReport.CREATETOTALS(Amount,Line.Qty);" adds Amount and Line.Qty, after
            /// CreateValidVariableName, and deletes the call text.
            /// </summary>
            string CreateTotals(string Code)
            {
                Match m;
                do
                {
                    m = Regex.Match(Code, @"CurrReport.CREATETOTALS\s*\(");
                    if (m.Success)
                    {
                        int n = m.Length;
                        int idx = m.Index;
                        string s = Code.Substring(idx + n);
                        // Finds the start of the line holding the match by stepping over each CRLF
                        // before it. Only CRLF line breaks are recognised here.
                        int PrevLineStart, LineStart = PrevLineStart = 0;
                        while ((LineStart = Code.IndexOf("\r\n", LineStart)) >= 0 && LineStart < idx)
                        {
                            LineStart += "\r\n".Length;
                            PrevLineStart = LineStart;
                        }
                        int comment;
                        // A call after "//" on its line loses only its "CurrReport." prefix. It
                        // then no longer matches and stays inside the comment.
                        if ((comment = Code.IndexOf("//", PrevLineStart)) >= 0 && comment < idx)
                        {
                            Code = Code.Remove(idx, "CurrReport.".Length);
                            // In a do-while, continue jumps to the loop condition. m.Success is
                            // still true there, so the search runs again on the changed code.
                            continue;
                        }

                        // n grows by each consumed argument, so the final Remove spans the whole
                        // call up to the closing ')' and the ';' that RecOrIdParam absorbs. If no
                        // argument matches, only "CurrReport.CREATETOTALS(" is removed.
                        while ((m = Param.Match(s)).Success)
                        {
                            string Rec = m.Groups["Rec"].ToString();
                            string Name = m.Groups["Name"].ToString();
                            string Index = m.Groups["Index"].ToString();
                            string RecIndex = m.Groups["RecIndex"].ToString();

                            string Total = (Rec != "" ? Utils.CreateValidVariableName(Rec) + RecIndex + "." + Utils.CreateValidVariableName(Name) :
                                                           Utils.CreateValidVariableName(Name)) + Index;

                            Totals.Fields.Add(Total);

                            string Existing = Value("CreateTotals");
                            if (Existing != null)
                            {
                                ReplaceProperty("CreateTotals", Existing + "," + Total);
                            }
                            else
                            {
                                AddProperty(new Property("CreateTotals", Total));
                            }
                            s = s.Substring(m.Length + m.Index);
                            n += m.Length + m.Index;
                            // ')' ends the argument list and ',' goes on to the next argument.
                            if (m.Groups["Delim"].ToString() == ")")
                                break;
                        }
                        Code = Code.Remove(idx, n);
                    }
                } while (m.Success);
                return Code;
            }

            /// <summary>
            /// Rewrites a comma list of field names into field numbers of this item's table.
            /// Numbers and unknown names stay as written. E.g. if No. is field 1 and Amount field
            /// 15, "\"No.\",Amount,99" becomes "1,15,99".
            /// </summary>
            internal void FieldNameListToFieldNoList(TableUtils.FieldTable NavFieldTableRef, string Name)
            {
                Property Property = Properties.Find((x) => x.Name == Name);
                if (Property != null)
                {
                    string[] TotalFields = Property.Value.Split(',');
                    Property.Value = "";
                    foreach (string Field in TotalFields)
                    {
                        string Val;
                        if (StringHelper.IsNumber(Field))
                        {
                            Val = Field;
                        }
                        else
                        {
                            var NavField = NavFieldTableRef.FindField(TableNo, Field.Trim('"'));
                            if (NavField == null)
                            {
                                Val = Field;
                            }
                            else
                                Val = NavField.FieldNo.ToString();
                        }
                        Property.Value = Property.Value + (Property.Value == "" ? "" : ",") + Val;
                    }
                }
            }

            internal void CreateTotals(TableUtils.FieldTable NavFieldTableRef)
            {
                // Totals are parsed before the conversion, so they keep names. GroupTotalFields is
                // converted first, so its list gets numbers for the fields found.
                Totals.Create(Value("TotalFields"));
                FieldNameListToFieldNoList(NavFieldTableRef, "TotalFields");

                Totals.Create(Value("CreateTotals"), true);
                FieldNameListToFieldNoList(NavFieldTableRef, "GroupTotalFields");
                GroupTotalFieldList.Create(Value("GroupTotalFields"));

                CalcFields.Create(Value("CalcFields"));
            }

            /// <summary>
            /// Lists the entries that are still not numbers, i.e. names the conversion could not
            /// resolve. An empty property is removed and gives null.
            /// </summary>
            internal string CheckTotal(string Name)
            {
                string Out = null;
                Property Property = Properties.Find((x) => x.Name == Name);
                if (Property != null)
                {
                    if (Property.Value.Trim() == "")
                        Properties.Remove(Property);
                    else
                    {
                        string[] TotalFields = Property.Value.Split(',');
                        foreach (string Field in TotalFields)
                        {
                            if (!StringHelper.IsNumber(Field))
                            {
                                Out = (Out == null ? "" : Out + ",") + Field;
                            }
                        }
                    }
                }
                if (Out != null)
                {
                    return string.Format(string.Format("{0} {1} in {2}", Name, Out, DataItemId));
                }
                return null;
            }
        }

        public class ReportPropertiesClass : PropertyClass
        {
            public ReportPropertiesClass(List<Property> Properties) : base(Properties)
            {
            }
        }

        public partial class ReportDefinition
        {
            long DataSetCheckSum;

            static string[] ValidDataItemProperties = { "OnPreDataItem", "OnPostDataItem", "OnAfterGetRecord", "DataItemTable",
                                                        "DataItemTableView", "DataItemLinkReference", "DataItemLink", "ReqFilterHeading", "ReqFilterHeadingML",
                                                        "ReqFilterFields", "MaxIteration", "PrintOnlyIfDetail", "Temporary" };

            static string[] ValidControlProperties = { "FontBold", "FontItalic", "FontStrikeout", "FontUnderline", "MultiLine", "PadString", "OptionString",
                                                       "AutoFormatType", "AutoFormatExpr", "Name", "Caption", "CaptionML", "OptionCaption", "OptionCaptionML",
                                                       "VertAlign", "HorzAlign", "FontName", "FontSize", "BorderWidth", "BorderColor", "ShapeType", "Visible",
                                                       "ForeColor", "BackColor", "Border", "BlankZero", "DataSetFieldName", "BitmapList", "AutoFit", "Bitmap" };

            static string[] ValidRequestPageProperties = { "OnInit", "OnOpenPage", "OnClosePage", "Editable",
                                                     "Caption", "CaptionML", "DataCaptionExpr", "InsertAllowed", "DeleteAllowed", "ModifyAllowed", "Description",
                                                     "MultipleNewLines", "SourceTable", "SourceTableView", "SourceTableTemporary", "Permissions",
                                                     "AutoSplitKey", "SaveValues", "OnFindRecord", "NextRecord", "OnAfterGetRecord",
                                                     "OnNewRecord", "OnInsertRecord","OnDeleteRecord", "OnModifyRecord" , "OnQueryClosePage" , "OnAfterGetCurrRecord" };
            static string[] ValidRequestPageControlProperties = { "ContainerType", "Visible", "Enabled", "Editable",
                                                     "Caption", "CaptionML", "MultiLine", "OptionCaption",  "OptionCaptionML", "DecimalPlaces", "Width",
                                                     "Title", "MinValue", "MaxValue", "NotBlank", "CharAllowed", "ValuesAllowed", "Name", "ToolTipML",
                                                     "CaptionClass", "BlankNumbers", "BlankZero", "AutoFormatType", "AutoFormatExpr",
                                                     "SourceExpr", "TableRelation", "DrillDownPageID", "LookupPageID", "Lookup",
                                                     "DrillDown", "AssistEdit", "ClosingDates", "Numeric", "DateFormula", "OnValidate",
                                                     "OnLookup", "OnDrillDown", "OnAssistEdit" };
            static string[] ValidReportProperties = { "OnInitReport", "OnPreReport", "OnPostReport", "Name", "Caption", "CaptionML", "UseRequestPage", "UseSystemPrinter",
                                                      "ProcessingOnly", "TransactionType", "Description", "Permissions", "ShowPrintStatus" };
            public static string[] XmlValidReportProperties = { "ReportUnit", "Margins", "PageWidth","PageHeight", "Dpi", "Landscape", "Font",
                                                                "PaperKind", "GdiMode" ,"AlwaysLeftAdjustCodeValues","OnPreReportScript","OnPreReportMasterScript","ShowPrintStatus","PrintCopiesMethod","DeviceFont"};

            /// <summary>
            /// Each key is a call up to its first argument. The value is the argument that Generate
            /// adds as the second one for newer targets, or whose position it removes for older
            /// ones.
            /// </summary>
            static KeyValuePair<string, string>[] Nav2017ReplaceArray = {
                                                new KeyValuePair<string, string>("FormatAddr.SalesHeaderShipTo(ShipToAddr", "CustAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.SalesShptBillTo(CustAddr", "ShipToAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.SalesInvShipTo(ShipToAddr", "CustAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.SalesCrMemoShipTo(ShipToAddr", "CustAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.SalesRcptBillTo(CustAddr", "ShipToAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.ServiceInvShipTo(ShipToAddr", "CustAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.ServiceShptBillTo(CustAddr", "ShipToAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.ServiceCrMemoShipTo(ShipToAddr", "CustAddr"),
                                                new KeyValuePair<string, string>("FormatAddr.SalesHeaderArchShipTo(ShipToAddr", "CustAddr") };

            public string[] Lines;

            bool ProcessingOnly;
            string ReportName;


            internal List<DataItem> DataItems = new List<DataItem>();
            public List<string> XmlNodes = new List<string>();

            /// <summary>
            /// Data item var names are added too, and adding a name twice throws.
            /// </summary>
            public Dictionary<string, Variable> Variables = new Dictionary<string, Variable>();
            public Regex ALVariables = new Regex(ALVariable, RegexOptions.Compiled);
            /// <summary>
            /// Dim holds array bounds, e.g. "2,3" gives {2,3}, and is null for non-arrays. SubType
            /// is the object number for Record, Report, Page and Codeunit and 0 otherwise.
            /// </summary>
            public class Variable
            {
                public string Type;
                public int SubType;
                public int[] Dim;

                public Variable(string Type, int SubType, string Dim = null)
                {
                    this.Type = Type;
                    this.SubType = SubType;
                    if (Dim != null)
                    {
                        var Cols = Dim.Split(',');
                        this.Dim = new int[Cols.Length];
                        for (int i = 0; i < Cols.Length; i++)
                        {
                            this.Dim[i] = int.Parse(Cols[i]);
                        }
                    }
                }
            }

            internal List<Label> labels = new List<Label>();

            Block Start, ObjectPropertiesBlock, Code, RequestPage, ReportPropertiesBlock;

            public ReportPropertiesClass ObjectProperties;
            public ReportPropertiesClass ReportProperties;

            internal Section NewRequestPage;
            static string[] ValidXmlDataItemProperties = { "NewPagePerRecord", "NewPagePerGroup", "PrintOnlyIfDetail", "CalcFields", "TotalFields",
                                                        "CreateTotals", "GroupTotalFields", "DataItemVarName", "DataItemTable", "DataItemTableView", "DataItemLinkReference",
                                                        "DataItemLink", "ReqFilterHeading", "ReqFilterHeadingML", "ReqFilterFields", "MaxIteration",
                                                        "Copies", "Id", "ResetPageNumber", "Temporary", "OnPreDataItemScript", "OnAfterGetRecordScript"};

            static string[] ValidColumnProperties = { "SourceExpr", "OptionString", "OptionCaption", "OptionCaptionML", "DecimalPlaces",
                                                      "AutoFormatType", "AutoFormatExpr", "AutoCalcField", "IncludeCaption", "Description" };
            static string[] XmlValidColumnProperties = { "Id", "DataType", "Format", "SourceExpr", "OptionString", "OptionCaption", "OptionCaptionML", "DecimalPlaces",
                                                      "AutoFormatType", "AutoFormatExpr", "AutoCalcField", "IncludeCaption", "Description", "DataSetFieldName" };

            static public string TrueValue = "Yes";
            static public string FalseValue = "No";
            static public string PaperSize = "A4";

            internal TableUtils.FieldTable NavFieldTableRef;

            internal Version TargetDllVersion;
            internal string Comment;

            public int VarBlockEnds;

            /// <summary>
            /// Static, so procedure ids go on counting across every report converted in one
            /// process.
            /// </summary>
            static int CalId = 5010;
            int ObjectNo;
            TextObject.ReportTypes FromReportType;
            int RefNo;

            // Functions to parse a NAV report definition
            public string CheckTotals()
            {
                string Out = null;
                foreach (var item in DataItems)
                {
                    string Str = item.CheckTotal("GroupTotalFields");
                    if (Str != null)
                        Out = (Out == null ? "  " : Out + "\r\n  ") + Str;

                    Str = item.CheckTotal("TotalFields");
                    if (Str != null)
                        Out = (Out == null ? "  " : Out + "\r\n  ") + Str;
                }
                return Out;
            }

            /// <summary>
            /// Works on every Record variable of SubType 480. Each "Var.SETRANGE(...);" not already
            /// on "Dimension Set ID" is removed. If a DATABASE:: reference sat inside the call, a
            /// SETRANGE on that record's "Dimension Set ID" takes its place. E.g.
            /// "D.SETRANGE(\"Table ID\",DATABASE::\"Sales Header\");" becomes
            /// "D.SETRANGE(\"Dimension Set ID\", \"Sales Header\".\"Dimension Set ID\");".
            /// </summary>
            void FixDimensions(ref string Code)
            {
                foreach (var RecVar in Variables.Where((x)=>x.Value.Type == "Record" && x.Value.SubType == 480))
                {
                    int EndSetRange = 0;
                    while ((EndSetRange = Code.IndexOf(RecVar.Key + ".SETRANGE(", EndSetRange)) >= 0)
                    {
                        int Close = Code.IndexOf(");", EndSetRange);
                        // A value of 0 or less means no ");" follows, and the scan for this
                        // variable ends.
                        if (Close <= 0)
                            break;
                        int i = Code.IndexOf("DATABASE::", EndSetRange);
                        bool FoundTableRef = (i>EndSetRange && i<Close);
                        string TableRef = FoundTableRef ? Code.Substring(i+ "DATABASE::".Length, Close- (i+ "DATABASE::".Length))+"." :"";
                        if (!Code.Substring(EndSetRange, Close + ");".Length - EndSetRange).Contains("Dimension Set ID"))
                        {
                            Code = Code.Remove(EndSetRange, Close + ");".Length - EndSetRange);
                            if (FoundTableRef)
                            {
                                Code = Code.Insert(EndSetRange, string.Format(string.Format("{0}.SETRANGE(\"Dimension Set ID\", {1}\"Dimension Set ID\");", RecVar.Key, TableRef)));
                                // The next search starts one character in, so it skips the
                                // SETRANGE just inserted. When a call is only removed, the text
                                // after it has moved into this position and is searched as is.
                                EndSetRange++;
                            }
                        }
                        else
                            EndSetRange++;
                    }
                }
            }

            /// <summary>
            /// Writes one section trigger as a local procedure whose body is wrapped in "WITH var
            /// DO BEGIN". A missing trigger gets an empty generated body. If some line of the text
            /// already contains the same "name@" prefix, nothing is written and false is returned,
            /// so the caller does not advance CalId.
            /// </summary>
            static bool WriteCode(StringBuilder Writer, string Code, int Indent, string Header, string ValidDataItemVarName, string[] Lines)
            {
                if (Code == null)
                {
                    // Keeps the header through the '@', e.g. "LOCAL PROCEDURE
                    // OnPreSectionCustomer_Body3@", so any procedure id after it matches.
                    string FcOnId = Header.Substring(0, Header.IndexOf('@') + 1);
                    foreach (var item in Lines)
                    {
                        if (item.Contains(FcOnId))
                            return false;
                    }
                    Code = "BEGIN\r\nEND;// Autogenerated by AlveZa";
                }

                string idt = Utils.CreateIndent(Indent);
                Writer.Append(idt);
                Writer.AppendLine(Header);
                // Every body line gets the indent plus two spaces. The next step pulls a
                // body-level BEGIN back to the indent so it lines up under the header.
                Code = Code.Replace("\r\n", "\r\n" + idt);
                Code = Code.Replace("\r\n", "\r\n  ");
                Code = Code.Replace("\r\n" + idt + "  BEGIN\r\n", "\r\n" + idt + "BEGIN\r\n");
                int idx = Code.IndexOf("BEGIN\r\n") + "BEGIN\r\n".Length;
                // The WITH line goes right after the first "BEGIN\r\n" of the body.
                Code = Code.Insert(idx, idt + "  " + string.Format("WITH {0} DO BEGIN", ValidDataItemVarName) + "\r\n");
                Writer.Append(idt);
                Writer.Append(Code);
                // The body's own final END now closes the WITH block. The ';' ends that statement,
                // and the "END;" written next closes the procedure.
                Writer.AppendLine(";");
                Writer.Append(idt);
                Writer.AppendLine("END;");
                Writer.AppendLine(idt);
                return true;
            }
            /// <summary>
            /// CalId advances only when a procedure is written, so ids stay consecutive.
            /// </summary>
            internal void WriteDataItemCode(StringBuilder Writer, DataItem Item, string[] Lines)
            {
                foreach (var Section in Item.Sections)
                {
                    string ValidDataItemVarName = Utils.CreateValidVariableName(Item.DataItemVarName);

                    if (Section.Value("HasOnPreSection")!=null && WriteCode(Writer, Section.Value("OnPreSection"), 4, string.Format("LOCAL PROCEDURE {0}@{2}(VAR {3} : Record {1});", Section.SectionEvent("OnPreSection", Item.DataItemId), Item.TableNo, CalId, ValidDataItemVarName), ValidDataItemVarName, Lines))
                        CalId++;
                    if (Section.Value("HasOnPostSection") != null && WriteCode(Writer, Section.Value("OnPostSection"), 4, string.Format("LOCAL PROCEDURE {0}@{2}(VAR {3} : Record {1});", Section.SectionEvent("OnPostSection", Item.DataItemId), Item.TableNo, CalId, ValidDataItemVarName), ValidDataItemVarName, Lines))
                        CalId++;
                }
            }

            /// <summary>
            /// The DataItem template gets Id, indent, var name, properties and the literal
            /// "DataItem". Columns are indented one level deeper than their item, or at level 1
            /// when the item has no indent. DataItemIndent must be numeric when present.
            /// </summary>
            public void WriteDataset(StringBuilder Writer)
            {
                string DatItems = "";
                foreach (var Item in DataItems)
                {
                    string DataItemVarName = Item.Value("DataItemVarName");
                    string DataItemIndent = Item.Value("DataItemIndent");
                    var CalcFields = Item.Value("CalcFields","");
                    if (CalcFields != "")
                        CalcFields = "CalcFields=" + CalcFields + "\r\n";

                    DatItems = DatItems +
                      "    " + string.Format(StringHelper.FixCrLf(AlveZa.Properties.Resources.DataItem),
                          Item.StringValue("Id", "Unknown"), DataItemIndent != null ? DataItemIndent : " ", DataItemVarName != null ? DataItemVarName : "",
                                     (Item.FormatProperties(0, ValidDataItemProperties) + CalcFields).Replace("\r\n", "\r\n               "), "DataItem") + "";

                    foreach (var Column in Item.Columns)
                    {
                        int indent = DataItemIndent != null ? int.Parse(DataItemIndent) + 1 : 1;
                        string PropTxt = Column.FormatProperties(15, ValidColumnProperties).TrimEnd(new char[] { '\r', '\n' });
                        DatItems = DatItems + string.Format("    {{ {0}   ;{1}   ;Column  ;{2};\r\n{3} }}",
                                      Column.Value("Id", "Undefined"), indent, Column.DataSetFieldName, PropTxt).Replace("\r\n", "\r\n               ");
                        DatItems = DatItems + "\r\n";
                    }
                }

                string Out = string.Format(StringHelper.FixCrLf(AlveZa.Properties.Resources.DatasetProcessingOnly), DatItems);
                DataSetCheckSum = Utils.ComputeHashCode(Out);
                Writer.AppendLine(Out);
            }

            static string EmbedComment(string Comment, string Value)
            {
                return Value;
            }

            /// <summary>
            /// Builds a CASE on DataItemId with a nested CASE on SectionId that calls each
            /// section's pre or post procedure. Items without a matching section get no branch. If
            /// no branch is built at all, the text is cleared, so the template receives empty text.
            /// </summary>
            public StringBuilder SectionEvents(bool Post)
            {
                bool Gen = false;
                StringBuilder Builder = new StringBuilder();

                Builder.AppendLine("CASE DataItemId OF");
                foreach (var Item in DataItems)
                {
                    bool first = true;
                    foreach (var Section in Item.Sections)
                    {
                        bool HasPre = Section.Value("HasOnPreSection")!=null;
                        bool HasPost = Section.Value("HasOnPostSection") != null;
                        if ((HasPre && !Post) || (HasPost && Post))
                        {
                            if (first)
                            {
                                Builder.AppendLine(string.Format("  '{0}': CASE SectionId OF", Item.DataItemId));
                                first = false;
                                Gen = true;
                            }
                            if ((!Post) && HasPre)
                                Builder.AppendLine(string.Format("    '{0}': {1}({2});", Section.SectionId, Section.SectionEvent("OnPreSection", Item.DataItemId), Item.ValidDataItemVarName));
                            if (Post && HasPost)
                                Builder.AppendLine(string.Format("    '{0}': {1}({2});", Section.SectionId, Section.SectionEvent("OnPostSection", Item.DataItemId), Item.ValidDataItemVarName));
                        }
                    }
                    if (!first)
                    {
                        Builder.AppendLine("  END;");
                    }
                }

                Builder.Append("END;");
                Builder.Replace("\r\n", "\r\n      ");

                if (!Gen)
                    Builder.Clear();
                return Builder;
            }

            public class PageField : PropertyClass
            {
                public string Id;
                public string Type;
                public int Indent;

                public PageField(string Id, string Type, int Indent, Property First = null, Property Second = null, Property Third = null) : base(null)
                {
                    this.Id = Id;
                    this.Type = Type;
                    this.Indent = Indent;
                    if (First!=null)
                        Properties.Add(First);
                    if (Second != null)
                        Properties.Add(Second);
                    if (Third != null)
                        Properties.Add(Third);
                }

                public PageField(string Id, string Type, int Indent, List<Property> Properties) : base (null)
                {
                    this.Id = Id;
                    this.Type = Type;
                    this.Indent = Indent;
                    this.Properties = Properties;
                }
            }

            /// <summary>
            /// Orders controls top to bottom, then left to right.
            /// </summary>
            internal class ControlComparer : IComparer<Control>
            {
                public int Compare(Control Left, Control Right)
                {
                    if (Left.y != Right.y)
                        return (int)(Left.y - Right.y);
                    else
                        return (int)(Left.x - Right.x);
                }
            }

            public void WriteOnWrite(StringBuilder Writer)
            {
                StringBuilder SectionEvents = this.SectionEvents(false);
                StringBuilder PostSectionEvents = this.SectionEvents(true);


                Writer.Append("    ");
                Writer.AppendFormat(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnWrite).Replace("\r\n", "\r\n    "), SectionEvents, PostSectionEvents);
                Writer.AppendLine("");
                Writer.AppendLine("");
            }

            /// <summary>
            /// Builds a request page from the old request form controls. Option buttons on one
            /// SourceExpr are merged, labels pass their caption to the control on their right, and
            /// controls inside a frame form a group. All remaining inputs go into an options group.
            /// </summary>
            public void WriteNewRequestPage(StringBuilder Writer, string RequestPageOptionCaptionML)
            {
                int i = 0;
                StringBuilder Input = new StringBuilder();
                List<PageField> PageFields = new List<PageField>();

                //Convert requestpage option button to read-only textbox
                string ReqFieldFormat = "{{ {0};{1};{2};\r\n           {3} }}";
                // Containers and groups take page ids from this running number, while fields keep
                // their control ids.
                int RunningNo = 1900000001;
                string REQUESTPAGEProperties = NewRequestPage.FormatProperties(0, ValidRequestPageProperties);

                // After sorting top to bottom and then left to right, the first option button of a
                // set is the topmost, leftmost one.
                NewRequestPage.Controls.Sort(new ControlComparer());
                foreach (var Control in NewRequestPage.Controls)
                {// Option Button
                    if (Control.Type == "OptionButton")
                    {
                        //Find Others
                        var Option0 = Control;
                        var OptionsList = new Dictionary<string, string>();
                        // The search starts at the button itself, because i counts every control.
                        // Buttons merged earlier already have Type null and are skipped.
                        for (int j = i; j < NewRequestPage.Controls.Count(); j++)
                        {
                            if (NewRequestPage.Controls[j].Type == "OptionButton" &&
                                NewRequestPage.Controls[j].Value("SourceExpr") == Control.Value("SourceExpr"))
                            {
                                string CaptionML = NewRequestPage.Controls[j].Value("CaptionML");
                                if (CaptionML != null)
                                    CaptionML = CaptionML.TrimStart(new char[] { '[' }).TrimEnd(new char[] { ']' });
                                else
                                    CaptionML = "ENU=" + NewRequestPage.Controls[j].Value("OptionValue", "Option");

                                // Captions add up per language in button order. E.g. buttons
                                // "ENU=Detail;DEU=Detail" and "ENU=Summary;DEU=Summe" give
                                // "[ENU=Detail,Summary;DEU=Detail,Summe]". A value holding a comma
                                // but no quotes is quoted.
                                foreach (var Opt in CaptionML.Split(';'))
                                {
                                    var Str = Opt.Split(new char[] { '=' }, 2);
                                    var Data = (!Str[1].StartsWith("\"") && !Str[1].EndsWith("\"") && Str[1].Contains(",")) ? "\"" + Str[1] + "\"" : Str[1];
                                    if (Str.Count() == 2)
                                    {
                                        if (OptionsList.ContainsKey(Str[0]))
                                        {
                                            OptionsList[Str[0]] = OptionsList[Str[0]] + "," + Data;
                                        }
                                        else
                                            OptionsList.Add(Str[0], Data);
                                    }
                                }

                                if (j != i)
                                {
                                    // Merged buttons get Type null, so none of the later steps
                                    // writes them.
                                    NewRequestPage.Controls[j].Type = null;
                                }
                                else
                                {
                                    Option0.DeleteProperty("CaptionML");
                                    Option0.DeleteProperty("OptionValue");
                                }
                            }
                        }
                        bool First = true;
                        string Opts = "";
                        foreach (var item in OptionsList)
                        {
                            Opts = Opts + (First ? "" : ";") + item.Key + "=" + item.Value;
                            First = false;
                        }
                        // Brackets are added only when more than one language is present.
                        if (Opts.IndexOf(';') >= 0)
                            Opts = "[" + Opts + "]";
                        Option0.Properties.Add(new ExtendedProperty("OptionCaptionML", Opts, 0, ';'));
                    }
                    i++;
                }

                var LabelList = NewRequestPage.Controls.FindAll((x) => x.Type == "Label");
                foreach (var Label in LabelList)
                {
                    string ParentControl = Label.Value("ParentControl");
                    if (ParentControl == null)
                    {
                        // Find the closest textbox on same row with Right pos
                        var NextList = NewRequestPage.Controls.FindAll((p) => p.Type != "Label" && p.y == Label.y && p.x > Label.x);
                        float x = float.MaxValue;
                        foreach (var p in NextList)
                        {
                            if (p.x < x)
                            {
                                ParentControl = p.Id;
                                x = p.x;
                            }
                        }
                    }
                    if (ParentControl != null)
                    {
                        Control Parent = NewRequestPage.Controls.Find((x) => x.Id == ParentControl);
                        string input = Parent.Value("CaptionML");
                        string val = Label.Value("CaptionML");
                        if (val == null)
                        {
                            string cap = Label.Value("Caption");
                            if (cap != null)
                            {
                                val = "ENU=" + cap;
                            }
                        }
                        // A parent's own CaptionML wins over the label's caption; a plain Caption
                        // is turned into "ENU=" + caption.
                        if (input == null && val != null)
                            Parent.Properties.Add(new Property("CaptionML", val));
                    }
                }

                // The page tree is a content area at indent 0, groups at 1 and fields at 2.
                PageFields.Add(new PageField((RunningNo++).ToString(), "Container", 0, new Property("ContainerType", "ContentArea"), null, null));

                foreach (var Control in NewRequestPage.Controls)
                {
                    if (Control.Type == "Frame")
                    {
                        Control.ReplacePropertyBoolValue("Visible");
                        Control.ReplacePropertyBoolValue("Enabled");
                        Control.ReplacePropertyBoolValue("Editable");

                        PageFields.Add(new PageField((RunningNo++).ToString(), "Group", 1, Control.Find("CaptionML"), null, null));
                        foreach (var item in NewRequestPage.Controls)
                        {
                            // A control is in a frame when its rectangle lies wholly inside the
                            // frame's. It is then retyped "InGroup", so the options group below
                            // skips it.
                            if (item.Type != "Frame" && item.x >= Control.x && item.x + item.w <= Control.x + Control.w && item.y >= Control.y && item.y + item.h <= Control.y + Control.h)
                            {
                                if (item.Type == "OptionButton" || item.Type == "TextBox" || item.Type == "CheckBox")
                                {
                                    item.ReplacePropertyBoolValue("Visible");
                                    item.ReplacePropertyBoolValue("Enabled");
                                    item.ReplacePropertyBoolValue("Editable");
                                    PageFields.Add(new PageField(item.Id, "Field", 2, item.Properties));
                                    item.Type = "InGroup";
                                }
                            }
                        }
                    }
                }

                // With no caption given, the caption comes from the resource.
                PageFields.Add(new PageField((RunningNo++).ToString(), "Group", 1, new Property("CaptionML", RequestPageOptionCaptionML != null ? RequestPageOptionCaptionML : AlveZa.Properties.Resources.RequestPageOptionCaptionML)));
                foreach (var Control in NewRequestPage.Controls)
                {
                    if (Control.Type == "OptionButton" || Control.Type == "TextBox" || Control.Type == "CheckBox")
                    {
                        Control.ReplacePropertyBoolValue("Visible");
                        Control.ReplacePropertyBoolValue("Enabled"); 
                        Control.ReplacePropertyBoolValue("Editable");
                        PageFields.Add(new PageField(Control.Id, "Field", 2, Control.Properties));
                    }
                }

                foreach (var item in PageFields)
                {
                    Input.AppendLine(string.Format(ReqFieldFormat, item.Id, item.Indent, item.Type, item.FormatProperties(0, ValidRequestPageControlProperties).Replace("\r\n", "\r\n           ")));
                }

                Writer.Append("  ");
                REQUESTPAGEProperties = REQUESTPAGEProperties.Replace("\r\n", "\r\n      ");
                // AppendLine above writes the platform's line end; the indent below needs CRLF.
                Input.Replace("\r\n", "\n").Replace("\n", "\r\n").Replace("\r\n", "\r\n      ");
                Writer.AppendFormat(StringHelper.FixCrLf(AlveZa.Properties.Resources.RequestPage).Replace("\r\n", "\r\n  "),
                    REQUESTPAGEProperties,
                    Input,
                    ProcessingOnly ? "" : StringHelper.FixCrLf(AlveZa.Properties.Resources.OpenDesigner));
                Writer.AppendLine("");
            }

            /// <summary>
            /// The Add and Restore branches number the fields 0, 1, ... in the same order, so these
            /// numbers must match. Items with only group totals get an empty CASE.
            /// </summary>
            private void WriteOnTotals(StringBuilder Writer, bool HasTotals, bool HasGroupTotals)
            {
                string OnTotals = StringHelper.FixCrLf(AlveZa.Properties.Resources.OnTotals);
                StringBuilder Totals = new StringBuilder();
                int i = 0;
                foreach (var item in DataItems)
                {
                    if (item.Totals.Fields.Count > 0 || item.GroupTotalFieldList.Fields.Count > 0)
                    {
                        string ValidDataItemVarName = item.ValidDataItemVarName;
                        Totals.AppendLine(string.Format("  '{0}': WITH {1} DO CASE Operation OF", item.DataItemId, ValidDataItemVarName));

                        if (item.Totals.Fields.Count > 0)
                        {
                            int j;
                            j = 0;
                            Totals.AppendLine("       'Add': BEGIN");
                            foreach (var Field in item.Totals.Fields)
                            {
                                Totals.AppendLine(string.Format("            ReportAlveZa.AddTotal(DataItemId,{0},{1});", j++, Field));
                            }

                            j = 0;
                            Totals.AppendLine("          END;");
                            Totals.AppendLine("       'Restore': BEGIN");
                            foreach (var Field in item.Totals.Fields)
                            {
                                Totals.AppendLine(string.Format("             {1} := ReportAlveZa.RestoreTotal(DataItemId,{0},GroupTotalFieldNo);", j++, Field));
                            }
                            j = 0;
                            Totals.AppendLine("          END;");
                        }
                        Totals.Append("    END;");
                    }
                    i++;

                }
                Writer.Append("    ");
                Writer.AppendLine(string.Format(OnTotals, Totals).Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteOnInit(StringBuilder Writer, Utils.NavCompatibility navCompability, Version targetDllVersion)
            {
                string OnInit = navCompability == Utils.NavCompatibility.NAV2013 ? StringHelper.FixCrLf(AlveZa.Properties.Resources.OnInit2013) : StringHelper.FixCrLf(AlveZa.Properties.Resources.OnInit);

                // Build revisions 1374 and later replace the client-type test in the template with
                // a call on the add-in.
                if (targetDllVersion.Revision >= 1374)
                    OnInit = OnInit.Replace("COPYSTR(LOWERCASE(GETURL(CLIENTTYPE::Current, COMPANYNAME, OBJECTTYPE::Codeunit, 1)), 1, 14) = 'dynamicsnav://'", "ReportAlveZa.IsWindowsClient");

                Writer.Append("    ");
                Writer.AppendLine(OnInit.Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteOnPrint(StringBuilder Writer)
            {
                Writer.Append("    ");
                Writer.AppendLine(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPrint).Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteOnSave(StringBuilder Writer, Utils.NavCompatibility navCompability)
            {
                // The OnSave and OnParameters triggers are written only for targets other than
                // NAV2013.
                if (navCompability != Utils.NavCompatibility.NAV2013)
                {
                    Writer.Append("    ");
                    Writer.AppendLine(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnSave).Replace("\r\n", "\r\n    "));
                    Writer.AppendLine("");
                }
            }
            private void WriteOnParameters(StringBuilder Writer, Utils.NavCompatibility navCompability)
            {
                if (navCompability != Utils.NavCompatibility.NAV2013)
                {
                    Writer.Append("    ");
                    Writer.AppendLine(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnParameters).Replace("\r\n", "\r\n    "));
                    Writer.AppendLine("");
                }
            }

            private void WriteOnPreview(StringBuilder Writer, Utils.NavCompatibility navCompability)
            {
                var OnPreview = navCompability == Utils.NavCompatibility.NAV2013 ? StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPreview2013) : StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPreview);
                string VarName = null;
                if (DataItems.Count > 0)
                {
                    VarName = Utils.CreateValidVariableName(DataItems[0].DataItemVarName);
                }
                // The template's {0} gets ", " plus the first data item's var name, or nothing
                // when there are no data items.
                string idx = string.IsNullOrEmpty(VarName) ? "" : ", " + VarName;
                OnPreview = string.Format(OnPreview, idx);
                Writer.Append("    ");
                Writer.AppendLine(OnPreview.Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteOnView(StringBuilder Writer)
            {
                Writer.Append("    ");
                Writer.AppendLine(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnView).Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteOnPrintPreview(StringBuilder Writer)
            {
                Writer.Append("    ");
                Writer.AppendLine(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPrintPreview).Replace("\r\n", "\r\n    "));
                Writer.AppendLine("");
            }

            private void WriteDataItemsCode(StringBuilder Writer, string[] Lines)
            {
                bool HasTotals = false, HasGroupTotals = false;
                foreach (var Item in DataItems)
                {
                    if (Item.Totals.Fields.Count>0)
                        HasTotals = true;
                    if (Item.GroupTotalFieldList.Fields.Count>0)                        
                        HasGroupTotals = true;
                }
                if (HasTotals || HasGroupTotals)
                {
                    WriteOnTotals(Writer, HasTotals, HasGroupTotals);
                }
                foreach (var Item in DataItems)
                {
                    WriteDataItemCode(Writer, Item, Lines);
                }
            }

            /// <summary>
            /// Copies the CODE block. For reports that print, the add-in variables and generated
            /// triggers go before the first line that starts a procedure, attribute, event or the
            /// main BEGIN. A VAR header is added first unless a line containing "VAR" has been
            /// seen.
            /// </summary>
            public void WriteCodeBody(StringBuilder Writer, Utils.NavCompatibility navCompability, Version targetDllVersion)
            {
                bool HasVar = false;
                bool HasWrittenDataItemCode = false;

                WriteHeader(Writer, Code);

                for (int i = 0; i < Code.NoLines; i++)
                {
                    string line = Lines[i + Code.Index];
                    if (!string.IsNullOrEmpty(Comment) && line == "    END.")
                    {
                        // Comment goes into a brace block before "    END.". If the line before
                        // already closed such a block, its "    }" and CRLF (7 characters) are
                        // taken back out of Writer, so the comment joins that block.
                        if (Lines[i + Code.Index-1]=="    }")
                        {
                            int delete = "    }".Length + 2;
                            Writer.Remove(Writer.Length - delete, delete);
                        } else
                            Writer.AppendLine("    {");

                        Writer.AppendLine(string.Format("      {0}", Comment));
                        Writer.AppendLine("    }");
                    }

                    if (!ProcessingOnly)
                    {
                        if (line.Contains("VAR"))
                            HasVar = true;

                        string ltrim = line.TrimStart(new char[] { });
                        if (!HasWrittenDataItemCode)
                        {
                            if (ltrim.StartsWith("[") || ltrim.StartsWith(";") || ltrim.StartsWith("PROCEDURE") || ltrim.StartsWith("LOCAL") || ltrim.StartsWith("BEGIN") || ltrim.StartsWith("EVENT"))
                            {
                                if (!HasVar)
                                    Writer.AppendLine("    VAR");

                                string ClassName;
                                string ClassVersion;
                                // Builds on the 1.3.0 line share one assembly name and version;
                                // other targets carry their version in the name.
                                if (targetDllVersion.ToString().StartsWith("1.3.0."))
                                {
                                    ClassName = "AlveZa.Reports";
                                    ClassVersion = "1.3.0.0";
                                }
                                else
                                {
                                    ClassName = "AlveZa.Reports." + targetDllVersion.ToString();
                                    ClassVersion = targetDllVersion.ToString();
                                }
                                const string ReportAlveZaFormat = "      ReportAlveZa{2} : DotNet \"'{0}, Version={1}, Culture=neutral, PublicKeyToken=5284c1af2984feb0'.AlveZa.Report\" {3};";
                                // The @5000 declaration must match the "EVENT
                                // ReportAlveZa@5000::" form that PrepareAlveZaReport removes
                                // when converting again.
                                Writer.AppendLine(string.Format(ReportAlveZaFormat, ClassName, ClassVersion, "@5000", "WITHEVENTS"));
                                Writer.AppendLine(string.Format(ReportAlveZaFormat, ClassName, ClassVersion, "Client@5003", "RUNONCLIENT"));
                                Writer.AppendLine("      ReportAlveZaDialog@5001: Dialog;");
                                Writer.AppendLine("      ReportAlveZaOpenDesigner@5002 : Boolean;");
                                Writer.AppendLine("      ReportAlveZaAllowDesign@5004 : Boolean INDATASET;");
                                Writer.AppendLine("");
                                WriteOnInit(Writer, navCompability, targetDllVersion);
                                WriteOnSave(Writer, navCompability);
                                WriteOnParameters(Writer, navCompability);
                                WriteOnPreview(Writer, navCompability);
                                WriteOnWrite(Writer);
                                WriteOnPrint(Writer);
                                WriteOnView(Writer);
                                WriteOnPrintPreview(Writer);

                                WriteDataItemsCode(Writer, Lines);
                                HasWrittenDataItemCode = true;
                            }
                        }
                    }
                    // Empty lines are not copied.
                    if (line != "")
                        Writer.AppendLine(line);
                }
                Writer.AppendLine("  }");
            }

            public void WriteRDL(StringBuilder Writer,Utils.NavCompatibility navCompability)
            {
                if (!ProcessingOnly)
                {
                    Writer.Append("  RDLDATA\r\n  {\r\n    ");
                    Writer.AppendLine(RdlReport.CreateRdl(this.GetEncodedReportDefiniton(), navCompability));
                    Writer.AppendLine("    END_OF_RDLDATA\r\n  }");
                }
            }

            void WriteHeader(StringBuilder Writer, Block b)
            {
                for (int i = b.Header; i < b.Index; i++)
                {
                    Writer.AppendLine(Lines[i]);
                }
            }

            public void WriteReportProperties(StringBuilder Writer)
            {
                WriteHeader(Writer, ReportPropertiesBlock);
                Writer.AppendLine(Utils.Prefix(ReportProperties.FormatProperties(4, ValidReportProperties), 4));
                Writer.AppendLine("  }");
            }

            public void WriteObjectProperties(StringBuilder Writer)
            {
                Writer.AppendLine("  OBJECT-PROPERTIES");
                Writer.AppendLine("  {");
                Writer.AppendLine(Utils.Prefix(ObjectProperties.FormatProperties(4, null), 4));
                Writer.AppendLine("  }");
            }

            private void WriteEmptyRequestPage(StringBuilder Writer)
            {
                if (!ProcessingOnly)
                {
                    Writer.AppendFormat(StringHelper.FixCrLf(AlveZa.Properties.Resources.RequestPage).Replace("\r\n", "\r\n  "), "", "", StringHelper.FixCrLf(AlveZa.Properties.Resources.OpenDesigner));
                }
            }
            /// <summary>
            /// A request page that already holds the open-designer control is copied as is.
            /// Otherwise the control goes before each line starting "    }" after CONTROLS, and a
            /// page with neither group nor container first gets the container resource two lines
            /// after CONTROLS.
            /// </summary>
            private void WriteRequestPage(StringBuilder Writer)
            {
                if (ProcessingOnly)
                {
                    RequestPage.Write(Writer, Lines);
                    return;
                }
                //Check if REPORT.RunSet
                int GroupStart = -1, ContainerStart = -1, ControlsIdx = -1;
                for (int i = 0; i < RequestPage.NoLines + (RequestPage.Index - RequestPage.Header); i++)
                {
                    if (Lines[i + RequestPage.Header].Contains("AlveZaOpenDesigner"))
                    {
                        RequestPage.Write(Writer, Lines);
                        return;
                    }
                    if (Lines[i + RequestPage.Header].Contains(";Group"))
                        GroupStart = i;
                    if (Lines[i + RequestPage.Header].Contains(";Container"))
                        ContainerStart = i;
                    if (Lines[i + RequestPage.Header].StartsWith("    CONTROLS"))
                        ControlsIdx = i;
                }

                for (int i = 0; i < RequestPage.NoLines + (RequestPage.Index - RequestPage.Header); i++)
                {
                    if (i == ControlsIdx + 2 && GroupStart == -1 && ContainerStart == -1)
                    {
                        Writer.Append(StringHelper.FixCrLf(AlveZa.Properties.Resources.RequestPageContainer));
                    }
                    if (i > ControlsIdx && Lines[i + RequestPage.Header].StartsWith("    }"))
                    {
                        string Str = AlveZa.Properties.Resources.OpenDesigner;
                        // With a container but no group, the control sits at indent 1, so ";2;"
                        // becomes ";1;".
                        Writer.AppendLine("  " + StringHelper.FixCrLf((GroupStart == -1 && ContainerStart != -1) ? Str.Replace(";2;", ";1;") : Str).Replace("\r\n", "\r\n  "));
                    }
                    Writer.AppendLine(Lines[i + RequestPage.Header]);
                }
                Writer.AppendLine("  }");
            }

            /// <summary>
            /// Multi-language captions are bracketed with one language per line, and continuation
            /// lines are indented to the column after "[".
            /// </summary>
            private void WriteLabels(StringBuilder Writer)
            {
                Writer.AppendLine("  LABELS");
                Writer.AppendLine("  {");
                foreach (var Item in labels)
                {
                    string CaptionML = (Item.CaptionML == null) ? "" : Item.CaptionML;
                    if (CaptionML.Contains(";")) {
                        CaptionML = "[" + CaptionML.Replace(";", ";\r\n") + "]";
                    }
                    int max = 1;
                    if (Item.Id == null)
                    {
                        foreach (var item in labels)
                        {
                            if (item.Id != null && int.Parse(item.Id) > max)
                                max = int.Parse(item.Id) + 1;
                        }
                        Item.Id = max.ToString();
                    }
                    string Str = string.Format("    {{ {0} ;{1} {2} }}", Item.Id, Item.Name == null ? "" : Item.Name, CaptionML == "" ? "" : ";CaptionML=" + CaptionML);
                    int i = Str.IndexOf("[");
                    if (i >= 0)
                    {
                        Str = Str.Replace("\r\n", "\r\n" + Utils.CreateIndent(i + 1, null));
                    }
                    Writer.AppendLine(Str);
                }

                Writer.AppendLine("  }");
            }

            /// <summary>
            /// Writes the object in text order: header, object properties, properties, dataset,
            /// request page, labels, code and layout, then the lines after the object block. A
            /// blank option caption becomes null, so the resource default is used. A caption
            /// holding ';' gets brackets.
            /// </summary>
            public string Generate(string RequestPageOptionCaptionML, bool UseRequestPage, Utils.NavCompatibility navCompability, Version targetDllVersion)
            {
                StringBuilder Writer = new StringBuilder();
                if (RequestPageOptionCaptionML != null && RequestPageOptionCaptionML.Trim() != "")
                {
                    RequestPageOptionCaptionML = RequestPageOptionCaptionML.Trim();
                    if (RequestPageOptionCaptionML.Contains(';'))
                        RequestPageOptionCaptionML = "[" + RequestPageOptionCaptionML + "]";
                }
                else
                    RequestPageOptionCaptionML = null;

                WriteHeader(Writer, Start);
                WriteObjectProperties(Writer);
                WriteReportProperties(Writer);
                WriteDataset(Writer);

                // REP objects get a page rebuilt from the request form unless UseRequestPage is
                // set and a request page exists. For other types, an existing page is kept, and
                // when there is none a page that prints gets one with only the container and the
                // options group.
                if ((UseRequestPage && RequestPage != null) || FromReportType != TextObject.ReportTypes.REP)
                {
                    if (RequestPage == null)
                    {
                        if (!ProcessingOnly)
                        {
                            NewRequestPage = new Section(new List<Property>());
                            // Create nice requestpages
                            WriteNewRequestPage(Writer, RequestPageOptionCaptionML);
                        }
                    }
                    else
                    {
                        WriteRequestPage(Writer);
                    }
                } else if (FromReportType == TextObject.ReportTypes.REP)
                {
                    WriteNewRequestPage(Writer, RequestPageOptionCaptionML);
                }

                WriteLabels(Writer);
                WriteCodeBody(Writer, navCompability, targetDllVersion);
                WriteRDL(Writer, navCompability);
                for (int i = Start.NextLineNo(); i < Lines.Count(); i++)
                {
                    Writer.AppendLine(Lines[i]);
                }

                // For targets NAV2017 and later, each listed call with exactly two arguments gets
                // the mapped value as a new second argument. E.g.
                // "FormatAddr.SalesHeaderShipTo(ShipToAddr,\"Sales Header\")" becomes
                // "FormatAddr.SalesHeaderShipTo(ShipToAddr,CustAddr,\"Sales Header\")". Calls that
                // already have three arguments do not match again.
                if (navCompability >= Utils.NavCompatibility.NAV2017)
                {
                    string Parameters = Writer.ToString();
                    foreach (var repl in Nav2017ReplaceArray)
                    {
                        Regex NextPar = new Regex("(?<start>" + repl.Key.Replace("(", @"\(") + @")(?<sep>\s*,\s*)(?<p2>(""[^""]*""|[^\s,)]+))(?<end>\s*\))");
                        Match param = NextPar.Match(Parameters);
                        // Writer is rebuilt only when a call was found, so the text is copied once
                        // per matching pattern.
                        if (param.Length>0)
                        {
                            Parameters = NextPar.Replace(Parameters, @"${start}${sep}" + repl.Value + @"${sep}${p2}${end}");
                            Writer.Clear();
                            Writer.Append(Parameters);
                        }
                    }
                } else if (FromReportType != TextObject.ReportTypes.REP)
                { 
                    // Remove Extra Parameters
                    string Parameters = Writer.ToString();
                    foreach (var repl in Nav2017ReplaceArray)
                    {
                        // For older targets, objects not read from REP lose the second of exactly
                        // three arguments, which undoes the change above.
                        Regex NextPar = new Regex("(?<start>"+repl.Key.Replace("(",@"\(")+@")(\s*,\s*(""[^""]*""|[^\s,)]+))(?<end>\s*,\s*(""[^""]*""|[^\s,)]+)\s*\))");
                        Match param = NextPar.Match(Parameters);
                        if (param.Length>0)
                        {
                        Parameters = NextPar.Replace(Parameters, "${start}${end}");
                        Writer.Clear();
                        Writer.Append(Parameters);
                        }
                    }
                }

                string NewReportDefinition = Writer.ToString();
                // Only objects read from REP have their dimension filters rewritten.
                if (FromReportType == TextObject.ReportTypes.REP)
                    FixDimensions(ref NewReportDefinition);
                // AppendLine writes the platform's line end; text objects are CRLF throughout.
                return StringHelper.FixCrLf(NewReportDefinition);
            }

            /// <summary>
            /// Parses "Name=Value" from a line whose first Indent characters must be spaces, unless
            /// first is set. Trailing ';' and '}' are cut off, and the leftmost of them becomes
            /// Delim. E.g. "Caption=Total;}" gives Total with ';', and "OnPreReport=BEGIN" gives '
            /// ', meaning the value goes on.
            /// </summary>
            ExtendedProperty GetProperty(string Text, int Indent,bool first=false)
            {
                StringBuilder Input = new StringBuilder(Text);

                if (!first)
                {
                    for (int i = 0; i < Indent && i < Input.Length; i++)
                    {
                        if (Input[i] != ' ')
                            return null;
                    }
                }

                for (int i = Indent; i < Input.Length; i++)
                {
                    if (Input[i] == '=')
                    {
                        char Delim = ' ';
                        int j;
                        for (j = Input.Length - 1; j > i; j--)
                        {
                            if (Input[j] == ';' || Input[j] == '}')
                                Delim = Input[j];
                            else if (Input[j] != ' ')
                                break;
                        }
                        // Offset is the column after '=', which GetProperties uses to read
                        // continuation lines.
                        return new ExtendedProperty(Input.ToString(Indent, i - Indent).Trim(), Input.ToString(i + 1, j - i).Trim(), i + 1, Delim);
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns the first line from Offset whose text at column Indent starts with Token, or
            /// -1. With Indent above 0 the search stops at the first line with non-space text in
            /// the first Indent columns, so it never leaves the enclosing block.
            /// </summary>
            int FindLine(int Offset, int Indent, string Token)
            {
                for (int i = Offset; i < Lines.Length; i++)
                {
                    if (Indent > 0)
                    {
                        if (Lines[i].Substring(0, Indent > Lines[i].Length ? Lines[i].Length : Indent).TrimStart(new char[] { }) != "")
                            break;
                    }
                    if (Lines[i].Length > Indent && Lines[i].Substring(Indent).StartsWith(Token))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Points into Lines. Header is the keyword line, Index the first line after "{", and
            /// NoLines the count up to but not including the closing line. E.g. "CODE" at 100, "{"
            /// at 101 and "}" at 150 give Header 100, Index 102 and NoLines 48.
            /// </summary>
            class Block
            {
                public int Header;
                public int Index;
                public int NoLines;

                public List<Block> SubBlock = new List<Block>();
                public Block(int Index, int NoLines, int Header)
                {
                    this.Index = Index;
                    this.NoLines = NoLines;
                    this.Header = Header;
                }
                /// <summary>
                /// This is the line of the closing token, not the one after it.
                /// </summary>
                public int NextLineNo()
                {
                    return Index + NoLines;
                }

                /// <summary>
                /// Copies the keyword line through the last content line, then writes a fresh "  }"
                /// in place of the original close.
                /// </summary>
                public void Write(StringBuilder Writer, string[] Lines)
                {
                    for (int i = 0; i < NoLines + (Index - Header); i++)
                    {
                        Writer.AppendLine(Lines[i + Header]);
                    }
                    Writer.AppendLine("  }");
                }
            }

            /// <summary>
            /// Returns the block that follows the first StartToken line at Indent. With Hack the
            /// braces sit two columns deeper than the keyword, as for "{ PROPERTIES" entries.
            /// ThrowIfNotFound turns a missing block into a ReportException instead of null.
            /// </summary>
            Block FindBlock(int Offset, int Indent, string StartToken, string EndToken = "}", bool Hack = false, bool ThrowIfNotFound = false)
            {
                int Header = FindLine(Offset, Indent, StartToken);
                if (Header != -1)
                {
                    int LastHeader = Header;
                    Header = FindLine(Header + 1, Hack ? Indent + 2 : Indent, "{");
                    if (Header != -1)
                    {
                        // The end search starts at the "{" line itself. That line never starts
                        // with the end token, and the match must sit at the keyword's column.
                        int Last = FindLine(Header, Indent, EndToken);
                        if (Last == -1)
                        {
                            if (ThrowIfNotFound)
                                throw new ReportException("Start of " + StartToken.Trim(new[] { ' ', '\r', '\n', '{' }) + " not found", Header);
                            return null;
                        }
                        else
                            return new Block(Header + 1, Last - Header - 1, LastHeader);
                    }
                }
                if (ThrowIfNotFound)
                    throw new ReportException("End of " + StartToken.Trim(new[] { ' ', '\r', '\n', '{' }) + " not found", Header);
                return null;
            }

            /// <summary>
            /// Reads the global VAR section at the start of CODE. It starts at a line "VAR" and
            /// ends at the first line with text in its first six columns. E.g. "Cust@1000 : Record
            /// 18;" adds Cust as Record 18. Lines starting with a quote are skipped. Any error
            /// becomes a ReportException with the line index.
            /// </summary>
            void BuildVariables(Block CodeBlock)
            {
                //Build list of dataitems
                foreach (var Item in DataItems)
                {
                    Variables.Add(Item.DataItemVarName, new Variable("Record", Item.TableNo));
                }

                bool FoundVarSection = false;
                for (int i = 0; i < Code.NoLines; i++)
                {
                    string line = Lines[i + Code.Index];
                    try
                    {
                        string Success = line.Length < 6 ? "" : line.Substring(0, 6).Trim();
                        if (FoundVarSection)
                        {
                            if (Success != "")
                                break;

                            VarBlockEnds = i + 1;
                            var name = Regex.Match(line, Id + @"\s*(?'Delim'[@:])\s*");
                            if (name.Success && !line.TrimStart(new char[] { }).StartsWith("'"))
                            {
                                string VarName = name.Groups["Name"].ToString();
                                string Dim = null;
                                int idx = name.Length;
                                if (name.Groups["Delim"].ToString() == "@")
                                {
                                    // Skips the "1000 :" after an '@', so the type is read next.
                                    name = Regex.Match(line.Substring(idx), @"[0-9]+\s*(?'Delim'[:])\s*");
                                    idx += name.Length;
                                }
                                //Dim
                                name = Regex.Match(line.Substring(idx), @"ARRAY\s*\[(?'Dim'[0-9,\s]*)\]\s*OF\s");
                                if (name.Success)
                                {
                                    Dim = name.Groups["Dim"].ToString();
                                    idx += name.Length;
                                }

                                //Temporary
                                name = Regex.Match(line.Substring(idx), "TEMPORARY\\s*");
                                bool IsTemp = name.Success;
                                if (IsTemp)
                                    idx += name.Length;

                                //Type
                                string Type = String.Empty;
                                if (!line.Substring(idx).StartsWith("'"))
                                {
                                    name = Regex.Match(line.Substring(idx), @"(?'Type'\w+)\s*");
                                    Type = name.Groups["Type"].ToString();
                                    idx += name.Length;
                                }

                                string SubType = "0";
                                switch (Type)
                                {
                                    case "Text":
                                    case "Code":
                                    case "OemText":
                                    case "OemCode":
                                        //Length[N]
                                        name = Regex.Match(line.Substring(idx), @"\[\s*(?'Length'[0-9,\s]*)\s*\]\s*");
                                        string Length = name.Groups["Length"].ToString();
                                        idx += name.Length;
                                        break;
                                    case "Record":
                                    case "Report":
                                    case "Page":
                                    case "Codeunit":
                                        name = Regex.Match(line.Substring(idx), @"(?'SubType'\w+)\s*");
                                        SubType = name.Groups["SubType"].ToString();
                                        idx += name.Length;
                                        break;
                                    case "TextConst":
                                        name = Regex.Match(line.Substring(idx), @"'(?'TextConst'^\')\s*");
                                        string TextConst = name.Groups["TextConst"].ToString();
                                        idx += name.Length;
                                        break;
                                    default:
                                        break;
                                }

                                // A subtype that is not a number throws and is reported as a
                                // ReportException.
                                Variables.Add(VarName, new Variable(Type, int.Parse(SubType), Dim));
                            }
                        }
                        else if (line.Trim() == "VAR")
                        {
                            FoundVarSection = true;
                        }
                        else if (Success != "")
                            break;

                    }
                    catch
                    {
                        throw new ReportException(string.Format("Error in variable definition : '{0}'", line), i + Code.Index);
                    }
                }
            }

            /// <summary>
            /// 0 for unknown names and for variables that are not records.
            /// </summary>
            public int TableNo(string TableName)
            {
                if (Variables.ContainsKey(TableName))
                {
                    var Var = Variables[TableName];
                    if (Var.Type == "Record")
                    {
                        return Var.SubType;
                    }
                }
                return 0;
            }

            /// <summary>
            /// The index is dropped, e.g. "Amt[2]" looks up Amt; unknown names give "Undefined".
            /// </summary>
            public string FormatType(string VarName)
            {
                int i = VarName.IndexOf('[');
                if (i > 0)
                    VarName = VarName.Substring(0, i);

                if (Variables.ContainsKey(VarName))
                {
                    return Variables[VarName].Type;
                }
                return "Undefined";
            }

            /// <summary>
            /// Within one data item, in section order and then control order, later controls match
            /// an earlier one when SourceExprRecName, SourceExpr, Format, AutoFormatExpr,
            /// AutoFormatType and DecimalPlaces all agree. Such controls are marked duplicate and
            /// take its DataSetFieldName, or lose theirs if it has none.
            /// </summary>
            public void RemoveRedundantDataSetFieldNames()
            {
                foreach (var Item in DataItems)
                {
                    int noControls = 0;
                    foreach (var s in Item.Sections)
                    {
                        noControls += s.Controls.Count();
                    }
                    Control[] AllControls = new Control[noControls];
                    int idx = 0;
                    foreach (var s in Item.Sections)
                    {
                        foreach (var c in s.Controls)
                        {
                            AllControls[idx++] = c;
                        }
                    }
                    idx = 0;
                    for (; idx < noControls; idx++)
                    {
                        if (!AllControls[idx].DuplicateSourceExpr && AllControls[idx].Value("SourceExpr") != null)
                        {
                            for (int idx2 = idx + 1; idx2 < noControls; idx2++)
                            {
                                if (AllControls[idx].SourceExprRecName == AllControls[idx2].SourceExprRecName && !AllControls[idx2].DuplicateSourceExpr && AllControls[idx].Value("SourceExpr") == AllControls[idx2].Value("SourceExpr") && AllControls[idx].Value("Format") == AllControls[idx2].Value("Format") && AllControls[idx].Value("AutoFormatExpr") == AllControls[idx2].Value("AutoFormatExpr") && AllControls[idx].Value("AutoFormatType") == AllControls[idx2].Value("AutoFormatType") && AllControls[idx].Value("DecimalPlaces") == AllControls[idx2].Value("DecimalPlaces"))
                                {
                                    AllControls[idx2].DuplicateSourceExpr = true;
                                    AllControls[idx2].DeleteProperty("DataSetFieldName");
                                    if (AllControls[idx].Value("DataSetFieldName") != null)
                                    {
                                        AllControls[idx2].AddProperty(new Property("DataSetFieldName", AllControls[idx].Value("DataSetFieldName")));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Runs once for non-labels and then for labels, so a label can reuse its parent's name
            /// with "_Lbl". A name comes from, in order: the existing property, the parent's name
            /// with "_Lbl", field name + "_" + record name, SourceExpr, or "Control" + Id. Each
            /// goes through CreateValidIdFromSourceExpr.
            /// </summary>
            public void SetDataSetFieldName(bool Label)
            {
                // New spans the whole report, so names are unique across all data items.
                Dictionary<string, string> New = new Dictionary<string, string>();
                foreach (var Item in DataItems)
                {
                    Dictionary<string, string> DataItemNew = new Dictionary<string, string>();
                    foreach (var Section in Item.Sections)
                    {
                        foreach (var Control in Section.Controls)
                        {
                            if ((Control.Type == "Label" && Label) || (Control.Type != "Label" && !Label))
                            {
                                string SourceExpr = Control.Value("SourceExpr");
                                if (SourceExpr != null)
                                {
                                    string DataSetFieldName = Control.Value("DataSetFieldName");
                                    if (DataSetFieldName == null)
                                    {
                                        string ParentControl = Control.Value("ParentControl");
                                        if (ParentControl != null && Control.Type == "Label")
                                        {
                                            Control ParentCtrl = Section.Controls.Find((c) => c.Id == ParentControl);
                                            if (ParentCtrl != null)
                                            {
                                                DataSetFieldName = ParentCtrl.Value("DataSetFieldName");
                                                if (DataSetFieldName != null)
                                                    DataSetFieldName += "_Lbl";
                                            }
                                        }
                                        if (DataSetFieldName == null)
                                        {
                                            if (Control.SourceExprField != null)
                                                DataSetFieldName = Control.SourceExprField.FieldName + "_" + Control.SourceExprRecName;
                                            else
                                            {
                                                DataSetFieldName = Control.Value("SourceExpr");
                                                if (DataSetFieldName == null)
                                                    DataSetFieldName = "Control" + Control.Id;
                                            }
                                        }

                                        DataSetFieldName = Utils.CreateValidIdFromSourceExpr(DataSetFieldName);

                                        Control.AddProperty(new Property("DataSetFieldName", DataSetFieldName));
                                    }
                                    else
                                    {
                                        DataSetFieldName = Utils.CreateValidIdFromSourceExpr(DataSetFieldName);
                                        Control.ReplaceProperty("DataSetFieldName", DataSetFieldName);
                                    }

                                    // A label bound to a SourceExpr prints a value, so it becomes
                                    // a TextBox.
                                    if (Control.Type == "Label")
                                    {
                                        Control.Type = "TextBox";
                                    }

                                    string name = (DataSetFieldName);
                                    int i = 2;
                                    // A taken name gets 2, 3, ... appended, and the base is cut so
                                    // base plus suffix fit in 60 characters. E.g. Amount and
                                    // Amount2 taken gives Amount3.
                                    while (New.ContainsKey(name))
                                    {
                                        if (DataSetFieldName.Length + i.ToString().Length > 60)
                                            DataSetFieldName = DataSetFieldName.Substring(0, 60 - i.ToString().Length);
                                        name = DataSetFieldName + (i++).ToString();

                                    }
                                    DataSetFieldName = name;
                                    // Controls marked as duplicates are not registered and keep
                                    // the same name as their original.
                                    if (!Control.DuplicateSourceExpr)
                                    {
                                        New.Add(DataSetFieldName, SourceExpr);
                                        DataItemNew.Add(DataSetFieldName, SourceExpr);
                                    }
                                    Control.ReplaceProperty("DataSetFieldName", DataSetFieldName);
                                }
                                else
                                {
                                    // Controls without SourceExpr carry no dataset name.
                                    Control.DeleteProperty("DataSetFieldName");
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Leading spaces and minus signs are ignored, so "-Amount" resolves like "Amount". For
            /// Rec.Field the record must be a known Record variable and the field must exist in its
            /// table; a bare name is looked up in the item's table. Returns the record's valid var
            /// name, or null.
            /// </summary>
            internal string GetSourceExprRecName(DataItem Item, string SourceExpr, ref TableUtils.NavField SourceExprField)
            {
                string RecName = null;
                SourceExprField = null;
                SourceExpr = SourceExpr.TrimStart(' ');
                SourceExpr = SourceExpr.TrimStart('-');
                Match name = Regex.Match(SourceExpr, RecOrId);
                if (name.Success && name.Groups["Delim"].ToString() == "")
                {
                    string Item1 = Utils.CreateValidVariableName(name.Groups["Name"].ToString());
                    if (name.Groups["Rec"].ToString() != "")
                    {
                        string TableName = name.Groups["Rec"].ToString();
                        int TableNo = this.TableNo(TableName);
                        if (TableNo != 0)
                        {
                            SourceExprField = NavFieldTableRef.FindField(TableNo, name.Groups["Name"].ToString());
                            if (TableNo != 0 && SourceExprField != null)
                                RecName = Utils.CreateValidVariableName(name.Groups["Rec"].ToString());
                        }
                    }
                    else
                    {
                        SourceExprField = NavFieldTableRef.FindField(Item.TableNo, name.Groups["Name"].ToString());
                        if (SourceExprField != null)
                            RecName = Item.ValidDataItemVarName;
                    }
                }

                return RecName;
            }

            /// <summary>
            /// Unless AutoCalcField is explicitly false (a missing value counts as true), it is
            /// reset. It is added back as Yes only for FlowField or BLOB fields of the item's own
            /// record, whose SourceExpr shrinks to the bare field name unless it holds '-'.
            /// DataType is always added.
            /// </summary>
            void AdjustAutocalcAndDataType(DataItem Item, PropertyClass Properties, TableUtils.NavField SourceExprField, string DataType)
            {
                if (Properties.Bool("AutoCalcField", true))
                {
                    Properties.DeleteProperty("AutoCalcField");
                    if (Properties.Value("SourceExprRecName") == Utils.CreateValidVariableName(Item.DataItemVarName))
                    {
                        if (SourceExprField != null)
                        {
                            if (SourceExprField.Class == "FlowField" || SourceExprField.Type == "BLOB")
                            {
                                Properties.AddProperty(new Property("AutoCalcField", "Yes"));
                            }
                        }

                        if (!Properties.Value("SourceExpr").Contains("-"))
                            Properties.ReplaceProperty("SourceExpr", Utils.CreateValidVariableName(SourceExprField.FieldName));
                    }
                }
                Properties.AddProperty(new Property("DataType", DataType));
            }

            internal void AdjustProperties(DataItem Item, PropertyClass Properties)
            {
                string SourceExpr = Properties.Value("SourceExpr");
                if (SourceExpr != null)
                {
                    TableUtils.NavField SourceExprField = null;
                    string RecName = GetSourceExprRecName(Item, SourceExpr, ref SourceExprField);
                    if (RecName != null)
                        Properties.Properties.Add(new Property("SourceExprRecName", RecName));

                    string DataType;
                    if (SourceExprField != null)
                        DataType = SourceExprField.Type.ToString();
                    else
                        DataType = FormatType(SourceExpr);

                    if (SourceExprField != null)
                    {
                        if (SourceExprField.HasDecimalPlacesProperty)
                            Properties.Properties.Add(new Property("HasDecimalPlacesProperty", "Yes"));
                    }

                    AdjustAutocalcAndDataType(Item, Properties, SourceExprField, DataType);
                }
            }

            /// <summary>
            /// Needs BuildVariables done, to know the Record variables, and must run before
            /// SetDataSetFieldName, which reads SourceExprField. FieldNo is set only for fields of
            /// the item's own table. PictureBox controls are always BLOB.
            /// </summary>
            public void SetControlSourceExpr()
            {
                foreach (var Item in DataItems)
                {
                    foreach (var Section in Item.Sections)
                    {
                        foreach (var Control in Section.Controls)
                        {
                            string SourceExpr = Control.Value("SourceExpr");
                            Control.CaptionCall = null;
                            TableUtils.NavField SourceExprField = null;
                            if (SourceExpr != null)
                            {
                                string RecName = GetSourceExprRecName(Item, SourceExpr, ref SourceExprField);
                                if (RecName != null)
                                {
                                    Control.Properties.Add(new Property("SourceExprRecName", RecName));
                                    Control.SourceExprRecName = RecName;
                                    Control.CaptionCall = string.Format("{1}.FIELDCAPTION({0})", Utils.CreateValidVariableName(SourceExprField.FieldName), Control.SourceExprRecName);
                                    Control.SourceExprField = SourceExprField;
                                    if (Control.SourceExprField.TableNo == Item.TableNo)
                                    {
                                        Control.AddProperty(new Property("FieldNo", Control.SourceExprField.FieldNo.ToString()));
                                    }
                                }
                            }

                            if (Control.Type == "PictureBox")
                            {
                                Control.DataType = "BLOB";
                            }
                            else if (SourceExprField != null)
                            {
                                Control.DataType = SourceExprField.Type.ToString();
                            }
                            else if (SourceExpr != null)
                            {
                                Control.DataType = FormatType(SourceExpr);
                            }

                            AdjustAutocalcAndDataType(Item, Control, SourceExprField, Control.DataType);
                        }
                    }
                }
            }

            /// <summary>
            /// Fills in defaults: BlankZero from the field, BorderWidth without "pt", image bytes
            /// as base64 when the Bitmap file can be read, and a border on shapes.
            /// </summary>
            public void AdjustProperties()
            {
                foreach (var Item in DataItems)
                {
                    foreach (var Section in Item.Sections)
                    {
                        foreach (var Control in Section.Controls)
                        {
                            if (Control.Value("BlankZero") == null)
                            {
                                if (Control.SourceExprField != null && Control.SourceExprField.HasBlankZeroProperty)
                                    Control.AddProperty(new Property("BlankZero", "Yes"));
                            }

                            string Width = Control.Value("BorderWidth");
                            if (Width != null)
                            {
                                Control.ReplaceProperty("BorderWidth", Width.Replace("pt", ""));
                            }

                            if (Control.Type == "Image")
                            {
                                string Bitmap = Control.Value("Bitmap");
                                if (Bitmap != null)
                                {
                                    try
                                    {
                                        var BitmapData = File.ReadAllBytes(Bitmap);
                                        Control.DeleteProperty("Bitmap");
                                        Control.AddProperty(new Property("Image", Convert.ToBase64String(BitmapData)));
                                    }
                                    catch { };
                                }
                            }

                            if (Control.Type == "Label" && Control.Value("CaptionML") == null)
                            {
                                string ParentControl = Control.Value("ParentControl");
                                if (ParentControl != null)
                                {
                                    Control ParentCtrl = null;
                                    foreach (var dataitem in DataItems)
                                    {
                                        foreach (var section in dataitem.Sections)
                                        {
                                            ParentCtrl = section.Controls.Find((p) => p.Id == ParentControl);
                                            if (ParentCtrl != null)
                                                break;
                                        }
                                        if (ParentCtrl != null)
                                            break;
                                    }
                                    // A label's caption is taken in order from the parent's
                                    // CaptionML, then a FIELDCAPTION call for a parent bound to a
                                    // field, then "ENU=" + the parent's Name. The parent is
                                    // searched for in all data items.
                                    if (ParentCtrl != null)
                                    {
                                        // Take the caption from CaptionML, from the field caption or from the control name
                                        string CaptionML = ParentCtrl.Value("CaptionML");
                                        string Name = ParentCtrl.Value("Name");
                                        if (CaptionML != null)
                                        {
                                            Control.AddProperty(new Property("CaptionML", CaptionML));
                                        }
                                        else
                                        {
                                            string SourceExpr = ParentCtrl.Value("SourceExpr");

                                            if (ParentCtrl.CaptionCall != null && (Name == null || Item.TableNo >= 2000000000 ||
                                                ParentCtrl.SourceExprField != null &&
                                                    (SourceExpr == Utils.CreateValidVariableName(ParentCtrl.SourceExprField.FieldName) ||
                                                     SourceExpr.StartsWith(Utils.CreateValidVariableName(Item.DataItemVarName) + ".")
                                                    )
                                                )
                                                )
                                            {
                                                string FieldNo = ParentCtrl.Value("FieldNo");
                                                if (FieldNo != null)
                                                    Control.AddProperty(new Property("FieldNo", FieldNo));
                                                Control.AddProperty(new Property("SourceExpr", ParentCtrl.CaptionCall));
                                            }
                                            else
                                            {
                                                if (Name != null)
                                                {
                                                    Control.AddProperty(new Property("CaptionML", "ENU=" + Name));
                                                }
                                            }
                                        }

                                        if (Control.Value("HorzAlign") == null)
                                        {
                                            string HorzAlign = ParentCtrl.Value("HorzAlign");
                                            if (HorzAlign != null)
                                            {
                                                Control.AddProperty(new Property("HorzAlign", HorzAlign));
                                            }
                                        }
                                    }
                                }
                            }

                            if (Control.Type == "Shape")
                            {
                                if (Control.Value("Border") == null)
                                    Control.AddProperty(new Property("Border", "true"));
                            }

                        }
                    }
                }

            }

            /// <summary>
            /// Adds every combination of indexes from dimension No on, each running from 1 to
            /// Dim[n]. E.g. Dim {2,3} gives Amt[1][1] .. Amt[2][3], six entries, from No 0, and
            /// Amt[2][1] .. Amt[2][3] for "Amt[2]" from No 1.
            /// </summary>
            public void CreateIndex(List<string> Totals, int[] Dim, string Total, int No = 0, string Index = "")
            {
                if (No < Dim.Length)
                {
                    for (int i = 1; i <= Dim[No]; i++)
                    {
                        CreateIndex(Totals, Dim, Total, No + 1, Index + "[" + i.ToString() + "]");
                    }
                }
                else
                {
                    Totals.Add(Total + Index);
                }
            }

            /// <summary>
            /// A total naming an array variable that is not a table field, with fewer indexes than
            /// dimensions, is expanded into one entry per element. Everything else is kept as
            /// written.
            /// </summary>
            public void AdjustTotals()
            {
                foreach (var Item in DataItems)
                {
                    var Fields = Item.Totals;
                    Item.Totals = new FieldList();
                    foreach (string Destination in Fields.Fields)
                    {
                        var total = ALVariables.Match(Destination);
                        if (total.Success)
                        {
                            string Rec = total.Groups["Rec"].ToString();
                            string Name = total.Groups["Name"].ToString();
                            string Index = total.Groups["Index"].ToString();
                            string Field = (Rec != "" ? Utils.CreateValidVariableName(Rec) + "." + Utils.CreateValidVariableName(Name) :
                                                               Utils.CreateValidVariableName(Name)) + Index;
                            if (Rec == "" && NavFieldTableRef.FindField(Item.TableNo, Name) == null && Variables.ContainsKey(Name))
                            {
                                int Columns = Destination.Count((c) => c == '[');
                                var Dim = Variables[Name].Dim;
                                if (Dim != null)
                                {
                                    CreateIndex(Item.Totals.Fields, Dim, Field, Columns, "");
                                }
                                else
                                {
                                    Item.Totals.Fields.Add(Destination);
                                }
                            }
                            else
                            {
                                Item.Totals.Fields.Add(Destination);
                            }
                        }
                        else
                        {
                            Item.Totals.Fields.Add(Destination);
                        }
                    }
                }
            }

            class ExtendedProperty : Property
            {
                public int Offset;
                public char Delim;

                public ExtendedProperty(string pName, string pValue, int pOffset = 0, char pDelim = ';') : base(pName, pValue)
                {
                    Offset = pOffset;
                    Delim = pDelim;
                }
            }

            /// <summary>
            /// Reads the properties of a block line by line. A value not closed by ';' goes on over
            /// the next lines, in one of three ways. Trigger code starting with BEGIN or VAR takes
            /// lines verbatim, joined by CRLF, until a line "END;" at the value column. A bracketed
            /// multi-language value takes parts joined by ';' until a line ends with "];". Any
            /// other value is joined with spaces until a line ends with ';' or '}'.
            /// </summary>
            List<Property> GetProperties(Block b, int Indent)
            {
                PropertyClass Properties = new PropertyClass(null);
                bool InCode = false;
                bool InBracket = false;

                int MultiLineCount = 0;
                bool first = true;
                ExtendedProperty prop = null;
                for (int i = b.Index; i < (b.Index + b.NoLines); i++)
                {
                    string line = Lines[i];
                    // A '}' at the end of the block's last line is turned into ';', so the last
                    // property is closed like the others.
                    if (i == (b.Index + b.NoLines - 1) && line.EndsWith("}"))
                        line = line.TrimEnd(new char[] { ' ', '}' }) + ";";
                    if (MultiLineCount != 0)
                    {
                        // A continuation line counts only when all columns before the value column
                        // are blank; otherwise it adds nothing. A line shorter than the value
                        // column adds nothing either.
                        string Text = (line.Length <= prop.Offset) ? "" : line.Substring(0, prop.Offset).Trim() == "" ? line.Substring(prop.Offset) : "";
                        if (InCode)
                        {
                            // The closing "END;" loses its ';', so a stored trigger reads "BEGIN
                            // ... END". An empty body "BEGIN\r\nEND" is then dropped below.
                            if (Text == "END;")
                            {
                                InCode = false;
                                Text = Text.TrimEnd(new char[] { '\r', '\n', ';' });
                                MultiLineCount = 0;
                            }

                            prop.Value += ("\r\n" + Text);
                        }
                        else
                        if (InBracket)
                        {
                            if (Text.EndsWith("];"))
                            {
                                Text = Text.TrimEnd(new char[] { ';' });
                                // Brackets stay on values IsML reports as multi-language and are
                                // stripped from all others. The same rule applies to single-line
                                // bracketed values further down.
                                if (!prop.IsML())
                                {
                                    prop.Value = prop.Value.TrimStart(new char[] { '[' });
                                    prop.Value = prop.Value.TrimEnd(new char[] { ']' });
                                }
                                InBracket = false;
                                MultiLineCount = 0;
                            }
                            else
                            {
                                Text = Text.TrimEnd(new char[] { ';' });
                            }
                            prop.Value += (";" + Text.TrimStart(new char[] { ' ' }));
                        }
                        else
                        {
                            string Txt = Text.TrimEnd(';');
                            Txt = Txt.TrimEnd('}');

                            // Trimming changed the text only when the line ended with ';' or '}',
                            // which is what closes a plain multi-line value.
                            if (Txt != Text)
                                MultiLineCount = 0;

                            if (Txt != "")
                                prop.Value += (" " + Txt);
                        }
                    }
                    else
                    {
                        // A property is stored only when the next property line starts or the
                        // block ends, so its value is complete by then.
                        if (prop != null && prop.Value != "BEGIN\r\nEND")
                            Properties.AddProperty(prop);

                        // The first line of a block may start with "{ ..." rather than spaces, so
                        // it skips the leading-space check.
                        prop = GetProperty(line, Indent, first);
                        first = false;
                        if (prop != null)
                        {
                            // Delim ' ' means nothing closed the value on this line.
                            // MultiLineCount only needs to be non-zero while a continuation is
                            // open.
                            if (prop.Delim != ';')
                            {
                                if (prop.Value == "BEGIN" || prop.Value == "VAR")
                                    InCode = true;

                                MultiLineCount = i;
                            }

                            if (prop.Value.StartsWith("["))
                            {
                                if (prop.Value.EndsWith("]"))
                                {
                                    if (!prop.IsML())
                                    {
                                        prop.Value = prop.Value.TrimStart(new char[] { '[' });
                                        prop.Value = prop.Value.TrimEnd(new char[] { ']' });
                                    }
                                }
                                else
                                {
                                    InBracket = true;
                                    MultiLineCount = i;
                                }
                            }
                        }
                    }
                }

                if (prop != null && prop.Value != "BEGIN\r\nEND")
                    Properties.AddProperty(prop);

                return Properties.Properties;
            }

            /// <summary>
            /// Reads one section: its PROPERTIES block, then the CONTROLS block after it. Index
            /// moves to the line of the section's closing token. null means there is no further
            /// section.
            /// </summary>
            internal Section GetSection(ref int Index, int Indent, bool Hack, ref int SectionNo)
            {
                Block SectionProps;
                if ((SectionProps = FindBlock(Index, Indent, Hack ? "{ PROPERTIES" : "PROPERTIES", Hack ? "  }" : "}", Hack)) != null)
                {
                    Block CtrlBlock = FindBlock(SectionProps.NextLineNo(), Hack ? Indent + 2 : Indent, "CONTROLS", "}");
                    var Props = GetProperties(SectionProps, Hack ? (Indent + 4) : (Indent + 2));
                    var SectionType = new Section(SectionNo++, Props);
                    if (CtrlBlock != null)
                    {
                        for (int i = CtrlBlock.Index; i < CtrlBlock.NextLineNo(); i++)
                        {
                            string line = Lines[i];
                            // A control header is "{ Id ;Type ;x ;y ;w ;h" followed by ';' when
                            // properties follow, or by '}' for a control without properties.
                            string Pattern = @"\s*{\s*(?'Id'\d+)\s*;\s*(?'Type'\w+)\s*;\s*(?'x'\d+)\s*;\s*(?'y'\d+)\s*;\s*(?'w'\d+)\s*;\s*(?'h'\d+)\s*(?'Delim'[;}])\s*";

                            System.Text.RegularExpressions.Match ControlMatch = System.Text.RegularExpressions.Regex.Match(line, Pattern);
                            if (ControlMatch.Success)
                            {
                                List<Property> cProps = null;
                                string Id = ControlMatch.Groups["Id"].ToString();
                                string ControlType = ControlMatch.Groups["Type"].ToString();
                                float x = float.Parse(ControlMatch.Groups["x"].ToString());
                                float y = float.Parse(ControlMatch.Groups["y"].ToString());
                                float w = float.Parse(ControlMatch.Groups["w"].ToString());
                                float h = float.Parse(ControlMatch.Groups["h"].ToString());

                                if (ControlMatch.Groups["Delim"].ToString() == ";")
                                {
                                    int start = i;
                                    int NoData = 0;
                                    for (; i < CtrlBlock.NextLineNo(); i++)
                                    {
                                        if (Lines[i].EndsWith("=BEGIN"))
                                        {
                                            // NoData is the column of the "B" of BEGIN (or the "V"
                                            // of VAR). While it is set, a line ending in '}'
                                            // belongs to trigger code and does not end the
                                            // control. Only an "END;" at that same column clears
                                            // it.
                                            NoData = Lines[i].Length - "=BEGIN".Length + 1;
                                        }
                                        if (Lines[i].EndsWith("=VAR"))
                                        {
                                            NoData = Lines[i].Length - "=VAR".Length + 1;
                                        }
                                        if (NoData > 0 && Lines[i].IndexOf("END;") == NoData)
                                            NoData = 0;

                                        if (NoData == 0 && Lines[i].EndsWith("}"))
                                            break;
                                    }
                                    Block ControlBlock = new Block(start, i - start + 1, 0);
                                    int proppos = ControlMatch.Length;
                                    // Single liner
                                    if (Lines[ControlBlock.Index].Length == ControlMatch.Length)
                                    {
                                        ControlBlock.Index += 1;
                                        proppos -= 1;
                                    }
                                    cProps = GetProperties(ControlBlock, proppos);
                                }

                                // Controls are inserted at the front, so each section's list ends
                                // up in reverse text order.
                                SectionType.Controls.Insert(0, new Control(Id, ControlType, x, y, w, h, cProps));
                            }
                        }
                    }

                    Index = SectionProps.NextLineNo();
                    return SectionType;
                }
                return null;
            }

            /// <summary>
            /// Makes DataItemIds unique by appending 2, 3, ... to the var name. Triggers are then
            /// prepared with the final ids, and parents are set from indents. E.g. two items both
            /// with id Customer: the first gets Customer2 through CreateValidId, the second keeps
            /// Customer.
            /// </summary>
            void SetDataItemId()
            {
                foreach (var Item in DataItems)
                {
                    int No = 2;
                    while (DataItems.Count((x) => x.DataItemId == Item.DataItemId) > 1)
                        Item.DataItemId = Item.DataItemVarName + (No++).ToString();
                }
                for (int i = 0; i < DataItems.Count; i++)
                {
                    var Item1 = DataItems[i];
                    if (!ProcessingOnly)
                    {
                        Item1.PrepareEvent(Item1.Find("OnPreDataItem"), Item1.DataItemId);
                        Item1.PrepareEvent(Item1.Find("OnAfterGetRecord"), Item1.DataItemId);
                        Item1.PrepareEvent(Item1.Find("OnPostDataItem"), Item1.DataItemId);
                    }

                    // A parent is the nearest earlier item exactly one indent level higher. The
                    // forward scan takes items one level deeper and stops at the first item at the
                    // same or a higher level. E.g. indents 0,1,2,1: items 2 and 4 get item 1 as
                    // parent, item 3 gets item 2.
                    int myInd = Item1.DataItemIndent();

                    for (int j = i + 1; j < DataItems.Count; j++)
                    {
                        if (DataItems[j].DataItemIndent() == myInd + 1)
                        {
                            DataItems[j].ParentId = Item1.DataItemId;
                        }
                        else
                        if (DataItems[j].DataItemIndent() < myInd + 1)
                            break;
                    }
                }
            }

            public string[] PrepareLines(string TextDefinition, ConversionHelper FindReplace)
            {
                if (FindReplace == null)
                    FindReplace = new ConversionHelper(null);
                string[] PreparedLines = FindReplace.CurrReportToNew(TextDefinition, FromReportType, 0).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                FindReplace.CurrReportToNew(PreparedLines, FromReportType, 0);
                if (PreparedLines.Length == 0)
                    return null;
                return PreparedLines;
            }

            /// <summary>
            /// Strips what an earlier conversion added, so a converted report can be converted
            /// again. This covers add-in event procedures, lines calling add-in members, and add-in
            /// declarations; Pre/Post/Init calls become a placeholder line. It also raises CalId
            /// above every OnPreSection/OnPostSection procedure id found. E.g.
            /// "OnPreSectionX_Body3@5012(" makes CalId at least 5013.
            /// </summary>
            public static string[] PrepareAlveZaReport(TextObject Report, ConversionHelper FindReplace)
            {
                var Lines = Report.TextDefinition.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                bool[] Skip = new bool[Lines.Length];

                // Calc Proc Id
                for (int i = 0; i < Lines.Length; i++)
                {
                    int x;
                    if ((x = Lines[i].IndexOf("PROCEDURE OnPreSection")) >= 0 || (x = Lines[i].IndexOf("PROCEDURE OnPostSection")) >= 0)
                    {
                        x = Lines[i].IndexOf("@") + 1;
                        int k = int.Parse(Lines[i].Substring(x, Lines[i].IndexOf("(") - x));
                        if (k >= CalId)
                            CalId = k + 1;
                    }
                    else
                        if ((x = Lines[i].IndexOf("EVENT ReportAlveZa@5000::")) >= 0)
                    {
                        // Marks the event header and every line up to the "END;" at the header's
                        // column, then that line and any blank lines after it. The i-- offsets the
                        // loop's own increment.
                        do { Skip[i++] = true; } while (Lines[i].Trim() == "" || (Lines[i].Length >= x && Lines[i].IndexOf("END;", x) != x));
                        Skip[i++] = true;
                        while (Lines[i].Trim() == "")
                            Skip[i++] = true;
                        i--;
                    }
                    else
                        if (Lines[i].Contains("ReportAlveZa.Pre") || Lines[i].Contains("ReportAlveZa.Post") || Lines[i].Contains("ReportAlveZa.Init"))
                    {
                        x = Lines[i].IndexOf(";ReportAlveZa");
                        if (x < 0)
                            x = Lines[i].IndexOf("ReportAlveZa");
                        // ";ReportAlveZa" is looked for first, so the placeholder keeps the
                        // column of the ';'.
                        Lines[i] = Utils.CreateIndent(x) + "FORNAVSIGNATURE";

                    }
                    else
                        if (Lines[i].Contains("AlveZa"))
                    {
                        // Only lines that mention AlveZa and contain '@' or one of these member
                        // calls are dropped; other mentions are kept.
                        if (Lines[i].Contains("@") ||
                            Lines[i].Contains(".PreDataItem(") ||
                            Lines[i].Contains(".WriteDataItem(") ||
                            Lines[i].Contains(".PostDataItem(") ||
                            Lines[i].Contains(".Report") ||
                            Lines[i].Contains(".UseRDLViewer"))
                            Skip[i] = true;
                    }
                }

                string[] Out = new string[Skip.Count((x) => !x)];
                // Replacement rules for converted reports run on the kept lines only.
                List<ConversionHelper.FromTo> Conv = FindReplace != null ? FindReplace.ReplaceList(TextObject.ReportTypes.ALVEZA) : null;
                for (int i = 0, j = 0; i < Lines.Length; i++)
                {
                    if (!Skip[i])
                    {
                        if (Conv != null)
                            Lines[i] = FindReplace.Replace(Conv, Lines[i]);
                        Out[j++] = Lines[i];
                    }
                }

                return Out;
            }

            /// <summary>
            /// Data items and columns share one running number from 1. E.g. item 1 with two columns
            /// numbers them 2 and 3, and the next item gets 4. Only non-duplicate controls with
            /// both SourceExpr and DataSetFieldName become columns, holding the whitelisted
            /// properties.
            /// </summary>
            public void CreateColumns()
            {
                int i = 1;
                foreach (var DataItem in DataItems)
                {
                    DataItem.AddProperty(new Property("Id", i.ToString()));
                    i++;
                    foreach (var Section in DataItem.Sections)
                    {
                        foreach (var Control in Section.Controls)
                        {
                            string SourceExpr = Control.Value("SourceExpr");
                            string DataSetFieldName = Control.Value("DataSetFieldName");
                            if (!Control.DuplicateSourceExpr && SourceExpr != null && DataSetFieldName != null)
                            {
                                List<Property> Props = new List<Property>();
                                foreach (var Prop in Control.Properties)
                                {
                                    if (Prop.Name == "SourceExprRecName" || XmlValidColumnProperties.Contains(Prop.Name))
                                    {
                                        Props.Add(Prop);
                                    }
                                }

                                if (Control.SourceExprField != null && Control.SourceExprField.HasDecimalPlacesProperty)
                                    Props.Add(new Property("HasDecimalPlacesProperty", "Yes"));

                                // A Format moves into SourceExpr as FORMAT(expr,0,'format'), and
                                // Decimal fields get a precision prefix. E.g. DecimalPlaces "2:2"
                                // and Format "<Standard Format,0>" give "<Precision,2:2><Standard
                                // Format,0>". A Decimal field without DecimalPlaces gets
                                // "<Precision,<2:2>" instead.
                                string Format = Control.Value("Format");
                                if (Format != null)
                                {
                                    Control.DeleteProperty("Format");
                                    string DecimalPlaces = Control.Value("DecimalPlaces");
                                    if (DecimalPlaces != null)
                                    {
                                        Control.DeleteProperty("DecimalPlaces");
                                        if (Control.SourceExprField != null && Control.SourceExprField.Type == "Decimal")
                                            Format = string.Format("<Precision,{0}>", DecimalPlaces) + Format;
                                    }
                                    else

                                    if (Control.SourceExprField != null && Control.SourceExprField.Type == "Decimal" && !Control.SourceExprField.HasDecimalPlacesProperty)
                                        Format = @"<Precision,<2:2>" + Format;

                                    Property SourceExprProperty = Control.Find("SourceExpr");
                                    SourceExprProperty.Value = "FORMAT(" + SourceExprProperty.Value + string.Format(",0,'{0}')", Format);
                                    // The control now shows a formatted expression and is no
                                    // longer bound to the plain field.
                                    Control.SourceExprField = null;
                                }

                                Props.Add(new Property("Id", i.ToString()));
                                i++;
                                DataItem.Columns.Add(new Column(Props));

                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Reads "{ Id ;Indent ;Type ;Name" entries at column 4. Each entry's properties run to
            /// the next entry or the block's closing line. Columns attach to the last DataItem
            /// read.
            /// </summary>
            private void GetDataSet(ref int LineNo)
            {
                Block DataSet = FindBlock(LineNo, 2, "DATASET", "}", false, true);
                LineNo = DataSet.Index - 1;
                DataItem Item = null;
                int End;
                while ((LineNo = FindLine(LineNo + 1, 4, "{")) != -1 && LineNo < DataSet.NextLineNo())
                {
                    if ((End = FindLine(LineNo + 1, 4, "{")) != -1 || (End = FindLine(LineNo + 1, 2, "}")) != -1)
                    {
                        End--;
                        string[] Fields = Lines[LineNo].Substring(5).Split(';');
                        string Id = Fields[0].Trim();
                        string Indent = Fields[1].Trim(' ');
                        string Type = Fields[2].Trim(' ');
                        string Name = Fields[3].Trim(' ');
                        Block PropertyBlock = new Block(LineNo + 1, End - LineNo, 0);
                        List<Property> Properties = GetProperties(PropertyBlock, 15);
                        Properties.Add(new Property("Id", Id));
                        if (Type == "DataItem")
                        {
                            if (Indent != "")
                                Properties.Add(new Property("DataItemIndent", Indent));
                            if (Name != "")
                                Properties.Add(new Property("DataItemVarName", Name));
                            Item = new DataItem(new List<Section>(), Properties, NavFieldTableRef);
                            DataItems.Add(Item);
                        }
                        else if (Type == "Column")
                        {
                            if (Name != "")
                                Properties.Add(new Property("DataSetFieldName", Name));
                            Item.Columns.Add(new Column(Properties));
                        }
                        LineNo = End;
                    }
                    else
                        LineNo = LineNo + 1;
                }
                LineNo = DataSet.NextLineNo();
                NewRequestPage = null;

                // Drop the output data item added by a previous conversion
                if (DataItems.Count > 0)
                {
                    DataItem Last = DataItems[DataItems.Count - 1];
                    if (Last.Columns.Count > 0)
                    {
                        if (Last.Columns[0].SourceExpr?.TrimEnd(' ') == "ReportAlveZaOutput.Blob")
                            DataItems.RemoveAt(DataItems.Count - 1);
                    }
                }
            }

            private static string _ApplicationVersion = null;
            /// <summary>
            /// This assembly's file version, read once; empty when the attribute is missing.
            /// </summary>
            private static string ApplicationVersion
            {
                get
                {
                    if (_ApplicationVersion == null)
                    {
                        _ApplicationVersion = "";
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        if (assembly != null)
                        {
                            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                            if (attributes.Length > 0)
                            {
                                _ApplicationVersion = ((AssemblyFileVersionAttribute)attributes[0]).Version;
                            }
                        }
                    }
                    return _ApplicationVersion;
                }
            }


            public void GetReportProperties(TextObject textObject)
            {
                ReportName = textObject.Name;
                ObjectNo = textObject.No;
                //Report properties
                Start = FindBlock(0, 0, "OBJECT", "}", false, true);
                ObjectPropertiesBlock = FindBlock(Start.Index, 2, "OBJECT-PROPERTIES", "}", false, true);
                ObjectProperties = new NavReportConvert.ReportPropertiesClass(GetProperties(ObjectPropertiesBlock, 4));

                Property VersionList;
                string AlveZaVersion = "ALVEZA" + textObject.TargetDllVersion.ToString() + "/" + Version.Parse(ApplicationVersion).Revision.ToString(CultureInfo.InvariantCulture);
                if ((VersionList = ObjectProperties.Find("Version List")) != null)
                {
                    // Any existing ALVEZA tag, with its leading commas, is removed. The current
                    // one is added only if the list then stays under 250 characters.
                    VersionList.Value = Regex.Replace(VersionList.Value, @",*ALVEZA[\d./]*", "").TrimStart(',');
                    if (VersionList.Value.Length + AlveZaVersion.Length + 1 < 250)
                        VersionList.Value = VersionList.Value + (VersionList.Value.Length > 0 ? "," : "") + AlveZaVersion;
                }
                else
                {
                    VersionList = new Property("Version List", AlveZaVersion);
                }

                Thread.CurrentThread.CurrentCulture = CurrentCulture;

                // Formatted in CurrentCulture, and any four-digit run loses its first two digits,
                // so the year is shown with two.
                string StrDate = Regex.Replace(System.DateTime.Now.ToString("d"), "[0-9]{2}([0-9]{2})", "$1");
                ObjectProperties.ReplaceOrAddProperty("Date", StrDate);
                ObjectProperties.ReplaceOrAddProperty("Time", System.DateTime.Now.ToString("T"));
                // From here the thread runs with the invariant culture.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                ObjectProperties.ReplaceOrAddProperty(VersionList.Name, VersionList.Value);

                ReportPropertiesBlock = FindBlock(ObjectPropertiesBlock.NextLineNo(), 2, "PROPERTIES", "}", false, true);
                ReportProperties = new ReportPropertiesClass(GetProperties(ReportPropertiesBlock, 4));
            }

            private ReportDefinition(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, string newReportDefinitionXml, string replaceFile)
            {
                TargetDllVersion = textObject.TargetDllVersion;
                Lines = textObject.TextDefinition.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                this.NavFieldTableRef = NavFieldTableRef;
                FromReportType = textObject.ReportType;
                GetReportProperties(textObject);
                int LineNo = 2;
                GetDataSet(ref LineNo);
                SetDataItemId();
                ParseLabels(LineNo);
                NavReportConvert.ParseDefinition(this, textObject, true, newReportDefinitionXml, new ConversionHelper(replaceFile));
            }

            public static ReportDefinition CreateReportDefintionForDesign(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, string newReportDefinitionXml, string replaceFile)
            {
                return new ReportDefinition(textObject, NavFieldTableRef, newReportDefinitionXml, replaceFile);
            }

            /// <summary>
            /// RDL layouts are read from the text and its RDLC, converted reports from the text and
            /// stored layout, and anything else goes through a full conversion.
            /// </summary>
            public static EncodedReportDefinition GetEncodedReportDefinition(TextObject t, TableUtils.FieldTable NavFieldTableRef, string replaceFile)
            {
                ReportDefinition Report;
                switch (t.ReportType)
                {
                    case TextObject.ReportTypes.RDL:
                        Report = CreateReportDefintionForDesign(t, NavFieldTableRef, null, replaceFile);
                        Report.ParseRDL(t);
                        break;
                    case TextObject.ReportTypes.ALVEZA:
                        Report = CreateReportDefintionForDesign(t, NavFieldTableRef, null, replaceFile);
                        break;
                    default:
                        Report = CreateReportDefinitionForConversion(t, NavFieldTableRef, 0, null, null, true, null);
                        break;
                }
                return Report.GetEncodedReportDefiniton();
            }

            /// <summary>
            /// The field service is tested first. A report not yet converted is converted, and the
            /// given layout (UTF-8) is then applied in a second pass.
            /// </summary>
            public static void SaveAlveZaReport(TextObject textObject, byte[] Definition, string FieldWebServiceUrl, Utils.NavCompatibility navCompability, Version targetDllVersion)
            {
                TableUtils.FieldTable FieldTable;
                string Error = TableUtils.SetAndTestFieldWebServiceUrls(FieldWebServiceUrl, out FieldTable);
                if (Error != null)
                    throw new Exception(string.Format("An error occurred while testing the table definitions from '{0}'. The error was: {1}", FieldWebServiceUrl, Error));

                textObject.TargetDllVersion = targetDllVersion;
                if (textObject.ReportType != TextObject.ReportTypes.ALVEZA)
                {
                    ReportDefinition Converted = CreateReportDefinitionForConversion(textObject, FieldTable, 0, null, null, false, null);
                    textObject.TextDefinition = Converted.Generate(null, true, navCompability, targetDllVersion);
                    textObject.ReportType = TextObject.ReportTypes.ALVEZA;
                }
                ReportDefinition Report = CreateReportDefinitionForConversion(textObject, FieldTable, 0, null, Encoding.UTF8.GetString(Definition), false, null);
                textObject.TextDefinition = Report.Generate(null, true, navCompability, targetDllVersion);
            }

            public static ReportDefinition CreateReportDefinitionForConversion(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, int ObjectIdDelta, ConversionHelper FindReplace = null, string NewReportDefinition = null, bool GetDataSetFromReport = true, string Comment = null)
            {
                return new ReportDefinition(textObject, NavFieldTableRef, ObjectIdDelta, FindReplace, NewReportDefinition, GetDataSetFromReport, Comment);
            }

            /// <summary>
            /// A label may span lines until one ends with '}'. The loop stops at a line whose third
            /// character is '}'. Parts after the third are rejoined with ';', because the caption
            /// itself is ';'-separated, and brackets are removed.
            /// </summary>
            internal int ParseLabels(int NextLineNo)
            {
                Block LabelsBlock;
                if ((LabelsBlock = FindBlock(NextLineNo, 2, "LABELS")) != null)
                {
                    for (int i = LabelsBlock.Index; Lines[i][2] != '}'; i++)
                    {
                        string Line = Lines[i];
                        while (!Lines[i].EndsWith("}"))
                            Line += Lines[++i].Trim();

                        string[] Parts = Line.Substring(5).TrimEnd('}').Split(';');
                        string Id = Parts[0].Trim();
                        string Name = Parts[1].Trim();
                        string CaptionML;
                        if (Parts.Count() > 2)
                        {
                            CaptionML = Parts[2].Trim().Substring("CaptionML=".Length);
                            for (int j = 3; j < Parts.Count(); j++)
                                CaptionML = CaptionML + ";" + Parts[j].Trim();
                            if (CaptionML.StartsWith("["))
                                CaptionML = CaptionML.Substring(1, CaptionML.Length - 2);
                        }
                        else
                            CaptionML = null;
                        labels.Add(new Label(Id, Name, CaptionML));
                    }
                    return LabelsBlock.NextLineNo();
                }
                return NextLineNo;
            }

            private ReportDefinition(TextObject textObject, TableUtils.FieldTable NavFieldTableRef, int ObjectIdDelta, ConversionHelper FindReplace = null, string NewReportDefinition = null, bool GetDataSetFromReport = true, string Comment = null)
            {
                this.Comment = Comment;
                TargetDllVersion = textObject.TargetDllVersion;
                this.NavFieldTableRef = NavFieldTableRef;
                FromReportType = textObject.ReportType;
                if (FromReportType == TextObject.ReportTypes.ALVEZA)
                    Lines = PrepareAlveZaReport(textObject, FindReplace);
                else
                    Lines = PrepareLines(textObject.TextDefinition, FindReplace);

                textObject.GetHeaderInformation(Lines[0]);
                // E.g. report 206 "Invoice" with delta 50000 becomes 50206 "Invoice(206)". The
                // name is cut to 30 characters.
                if (ObjectIdDelta != 0)
                {
                    textObject.Name = textObject.Name + "(" + textObject.No.ToString() + ")";
                    if (textObject.Name.Length > 30)
                        textObject.Name = textObject.Name.Substring(0, 30);
                    textObject.No += ObjectIdDelta;
                    string[] Header = Lines[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Lines[0] = Header[0] + " " + Header[1] + " " + textObject.No.ToString() + " " + textObject.Name;
                }

                GetReportProperties(textObject);
                string InitReport = "ReportAlveZa:= ReportAlveZa.Report(CurrReport.OBJECTID,CurrReport.LANGUAGE,SERIALNUMBER,USERID,COMPANYNAME);ReportAlveZa.Init;";
                // Processing-only reports get no add-in triggers.
                if (FromReportType == TextObject.ReportTypes.PROCESSINGONLY || (FromReportType == TextObject.ReportTypes.REP && ReportProperties.Value("ProcessingOnly") == TrueValue))
                {
                    ProcessingOnly = true;
                }
                else
                {
                    ReportProperties.DeleteProperty("ProcessingOnly");
                    ReportProperties.PrepareEvent("OnInitReport", string.Format(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnInitReport), InitReport), InitReport, false, "Unknown");
                    string PreReport = "ReportAlveZa.OpenDesigner:=ReportAlveZaOpenDesigner;IF NOT ReportAlveZa.Pre THEN CurrReport.QUIT;";
                    ReportProperties.PrepareEvent("OnPreReport", string.Format(StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPreReport), PreReport), PreReport, false, "Unknown");
                    ReportProperties.PrepareEvent("OnPostReport", StringHelper.FixCrLf(AlveZa.Properties.Resources.OnPostReport), "ReportAlveZa.Post;", false, "Unknown");
                }

                int LineNo = ReportPropertiesBlock.NextLineNo();
                if (textObject.ReportType == TextObject.ReportTypes.REP)
                {
                    Block DataItemsBlock = FindBlock(LineNo, 2, "DATAITEMS", "}", false, true);
                    int SectionNo = 1;
                    Block DataItemProps;
                    int Offset = DataItemsBlock.Index;
                    while ((DataItemProps = FindBlock(Offset, 4, "{ PROPERTIES", "  }", true)) != null)
                    {
                        List<Section> Sections = new List<Section>();
                        Block SectionsBlock;
                        if ((SectionsBlock = FindBlock(DataItemProps.NextLineNo(), 6, "SECTIONS")) != null)
                        {
                            Section NextSection;
                            int SectionIndex = SectionsBlock.Index;
                            while ((NextSection = GetSection(ref SectionIndex, 8, true, ref SectionNo)) != null)
                                Sections.Add(NextSection);
                        }
                        DataItems.Add(new DataItem(Sections, GetProperties(DataItemProps, 8), NavFieldTableRef));
                        Offset = SectionsBlock != null ? SectionsBlock.NextLineNo() : DataItemProps.NextLineNo();
                    }
                    LineNo = FindBlock(DataItemsBlock.NextLineNo(), 2, "REQUESTFORM", "}", false, true).Index;
                    NewRequestPage = GetSection(ref LineNo, 4, false, ref SectionNo);
                }
                else
                {
                    GetDataSet(ref LineNo);
                }

                int LabelLineNo = LineNo;
                if ((RequestPage = FindBlock(LabelLineNo, 2, "REQUESTPAGE")) != null)
                {
                    LineNo = RequestPage.NextLineNo();
                    // A request page of 6 content lines or fewer is treated as empty.
                    if (RequestPage.NoLines <= 6)
                        RequestPage = null;
                }
                ParseLabels(LabelLineNo);

                // Order matters: ids before trigger preparation, variables before SourceExpr
                // resolution, and names before duplicates and columns.
                Code = FindBlock(LineNo, 2, "CODE", "}", false, true);
                SetDataItemId();
                BuildVariables(Code);
                SetControlSourceExpr();
                AdjustProperties();
                SetDataSetFieldName(false);
                SetDataSetFieldName(true);
                RemoveRedundantDataSetFieldNames();

                switch (FromReportType)
                {
                    case TextObject.ReportTypes.REP:
                        CreateColumns();
                        break;
                    case TextObject.ReportTypes.ALVEZA:
                        NavReportConvert.ParseDefinition(this, textObject, GetDataSetFromReport, NewReportDefinition, FindReplace);
                        break;
                    case TextObject.ReportTypes.RDL:
                        ParseRDL(textObject);
                        break;
                }
                AdjustTotals();
            }

            static string[] AddDataItemProperties = new[] { "NewPagePerRecord", "NewPagePerGroup", "TotalFields", "CreateTotals", "GroupTotalFields", "Copies", "ResetPageNumber", "OnAfterGetRecordScript", "OnPreDataItemScript" };

            private void AddSections(List<RDLSection> Sections)
            {
                foreach (var Section in Sections)
                {
                    var Item = DataItems.Find((x) => x.DataItemId == Section.DataItemId);
                    var Props = new List<Property>();
                    Props.Add(new Property("SectionType", Section.Type));

                    // Remove superflous headers after setting values for duplicate
                    if (Section.ResetPageNumber)
                        Item.ResetPageNumber = true;

                    if (!Section.ResetPageNumber || Section.Columns.Count() != 0)
                        Item.Sections.Add(new Section(Section.Name, Props, Section.Xml));
                }
            }

            /// <summary>
            /// Adds the operands of a column's SourceExpr to a comma-listed data item property.
            /// Entries already listed are skipped, and a name listed without quotes throws.
            /// </summary>
            private void AddField(DataItem Item, string PropertyName, string DataSetFieldName)
            {
                Column Field = Item.Columns.Find((x) => x.DataSetFieldName == DataSetFieldName);
                if (Field != null)
                {
                    List<string> Fields = new List<string>();
                    var SourceExpr = Field.SourceExpr;
                    if (IsExpr(SourceExpr))
                    {
                        int idx = 0;
                        Match param;
                        do
                        {
                            Regex NextPar = new Regex(ALVariable);
                            param = NextPar.Match(SourceExpr, idx);
                            if (param.Success)
                            {
                                string Item1 = SourceExpr.Substring(param.Index, param.Length).Trim();
                                Fields.Add(Item1);
                                idx = param.Index + param.Length;
                            }
                        } while (param.Success);
                    }
                    else
                        Fields.Add(Field.SourceExpr);

                    foreach (var item in Fields)
                    {
                        string Fld = Item.Value(PropertyName);
                        if (Fld != null)
                        {
                            string[] Data = Fld.Split(',');
                            if (!Data.Contains(item))
                            {
                                if (Data.Contains(item.Trim('"')))
                                    throw new Exception(string.Format("Error adding {0} to {1}", item, PropertyName));
                                Item.ReplaceProperty(PropertyName, Fld + "," + item);
                            }
                        }
                        else
                        {
                            Item.AddProperty(new Property(PropertyName, item));
                        }
                    }
                }
            }

            class RuntimeDefinition : System.Drawing.Printing.Margins
            {
                public string Version;
                public string PaperKind;
                public string Landscape = "No";
            }

            public void ParseRDL(TextObject Report)
            {
                string Definition = Report.TextDefinition;
                int start = Definition.IndexOf("\r\n  RDLDATA");
                start = Definition.IndexOf("<Report", start);
                if (start != -1)
                {
                    int stop = Definition.IndexOf("</Report>", start) + "</Report>".Length;
                    string RDL = Definition.Substring(start, stop - start);

                    start = RDL.IndexOf("http://schemas.microsoft.com/sqlserver/reporting/");
                    // The four characters after the namespace prefix are the schema year; anything
                    // below 2010 is rejected.
                    if (start >= 0 && string.Compare(RDL.Substring(start + "http://schemas.microsoft.com/sqlserver/reporting/".Length, 4), "2010") < 0)
                    {
                        throw new Exception("Reports AlveZa does not support conversion of Dynamics NAV 2009 and 2013 RDCL report");
                    }

                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.LoadXml(RDL);
                    var rdlc = new RDLC(xml, DataItems);

                    ReportProperties.AddProperty(new Property("AlwaysLeftAdjustCodeValues", "true"));

                    if (rdlc.HasTopMargin)
                        ReportProperties.AddProperty(new Property("TopMargin", rdlc.TopMargin));
                    if (rdlc.HasBottomMargin)
                        ReportProperties.AddProperty(new Property("BottomMargin", rdlc.BottomMargin));
                    if (rdlc.HasLeftMargin)
                        ReportProperties.AddProperty(new Property("LeftMargin", rdlc.LeftMargin));
                    if (rdlc.HasRightMargin)
                        ReportProperties.AddProperty(new Property("RightMargin", rdlc.RightMargin));
                    // Page height below width means landscape.
                    if (rdlc.HasPageHeight && rdlc.HasPageWidth && (float.Parse(rdlc.PageHeight) < float.Parse(rdlc.PageWidth)))
                        ReportProperties.AddProperty(new Property("Landscape", "true"));

                    if (DataItems.Count > 0)
                    {
                        if (DataItems[0].DataItemId.EndsWith("Header") || DataItems[0].DataItemId.EndsWith("Hdr"))
                        {
                            DataItems[0].AddProperty(new Property("NewPagePerRecord", "Yes"));
                        }

                        if (DataItems.Count > 1 && DataItems[1].DataItemId == "CopyLoop")
                        {
                            DataItems[1].AddProperty(new Property("NewPagePerRecord", "Yes"));
                        }

                        List<RDLSection> Sections = rdlc.GetSections(DataItems[0].DataItemId);
                        foreach (var Section in Sections)
                        {
                            rdlc.ModifyDataItemId(Section.Columns, ref Section.DataItemId);
                        }

                        // Some Groups and Header are missing, create a new dataitem 
                        HashSet<string> DataItemsDone = new HashSet<string>();
                        string PrevDataitemId = null;
                        // A section without a data item takes the one of another section from the
                        // same tablix, or else the first data item.
                        for (int i = 0; i < Sections.Count; i++)
                        {
                            var Section = Sections[i];
                            if (Section.DataItemId == null)
                            {
                                foreach (var section in Sections.FindAll(x => x.TablixName == Section.TablixName))
                                {
                                    if (section.DataItemId != null)
                                    {
                                        Section.DataItemId = section.DataItemId;
                                        break;
                                    }
                                }
                                if (Section.DataItemId == null)
                                    Section.DataItemId = DataItems[0].DataItemId;
                            }

                            var Item = DataItems.Find((x) => x.DataItemId == Section.DataItemId);
                            // Setting Total fields and Group total fields from ReportViewer RDLC 
                            foreach (var Field in Section.Columns)
                            {
                                if (Field.Value.IsTotal)
                                    AddField(Item, "CreateTotals", Field.Key);
                            }

                            if (Section.GroupExpressions != null)
                            {
                                foreach (var Field in Section.GroupExpressions)
                                {
                                    AddField(Item, "GroupTotalFields", Field);
                                }
                            }

                            // Fix Copy Loop Base Dataitem
                            if (ObjectNo >= 1304 && ObjectNo <= 1316 && PrevDataitemId != Section.DataItemId)
                            {
                                if (DataItemsDone.Contains(Section.DataItemId))
                                {
                                    var FooterSection = Sections.Find(x => x.TablixName == Section.TablixName && x.Type == "Body" && x.DataItemId == Section.DataItemId);
                                    if (FooterSection != null)
                                    {
                                        string OldDataItemId = Section.DataItemId;
                                        int No = 2;
                                        while (DataItems.Exists((x) => x.DataItemId == string.Format("{0}{1}", OldDataItemId, No)))
                                            No++;
                                        for (int j = i; j < Sections.Count && Sections[j].DataItemId == OldDataItemId; j++)
                                        {
                                            Sections[j].DataItemId = DataItems[DataItems.Count() - 1].DataItemId;
                                            Sections[j].ChangeType("Footer");
                                        }
                                    }
                                }
                                else
                                    DataItemsDone.Add(Section.DataItemId);
                                PrevDataitemId = Section.DataItemId;
                            }
                        }

                        foreach (var Item in DataItems)
                        {
                            var SectionList = Sections.FindAll(s => s.DataItemId == Item.DataItemId).ToArray();
                            // Sections after an item's last Body become footers.
                            for (int i = SectionList.Count() - 1; i >= 0; i--)
                            {
                                if (SectionList[i].Type == "Body")
                                {
                                    for (int j = i + 1; j < SectionList.Count(); j++)
                                    {
                                        SectionList[j].ChangeType("Footer");
                                    }
                                    break;
                                }
                            }
                            foreach (var Section in SectionList)
                            {
                                List<Property> Props = new List<Property>();
                                Props.Add(new Property("SectionType", Section.Type));

                                // Remove superflous headers after setting values for duplicate
                                if (Section.ResetPageNumber)
                                {
                                    Item.ResetPageNumber = true;
                                }
                                if (!Section.ResetPageNumber || Section.Columns.Count() != 0)
                                    Item.Sections.Add(new Section(Section.Name, Props, Section.Xml));
                            }
                        }
                    }

                    if (rdlc.Styles.Count > 0)
                    {
                        MemoryStream MemoryStream = new MemoryStream();
                        XmlWriter writer = RDLC.CreateXmlWriter(MemoryStream);
                        writer.WriteStartElement("StyleSheet");
                        int i = 1;
                        foreach (var Item in rdlc.Styles)
                        {
                            writer.WriteStartElement(string.Format("Item{0}", i));
                            writer.WriteAttributeString("Name", string.Format("Style{0}", i));
                            // Each style is "fore,back"; an empty part writes no attribute.
                            var colors = Item.Split(',');
                            if (colors[0] != "")
                            {
                                writer.WriteAttributeString("ForeColor", colors[0]);
                            }
                            if (colors[1] != "")
                            {
                                writer.WriteAttributeString("BackColor", colors[1]);
                            }
                            writer.WriteEndElement();
                            i++;
                        }
                        writer.WriteEndElement();
                        XmlNodes.Add(RDLC.XmlWriterToString(writer, MemoryStream));
                    }

                    // Each user-defined RDLC function becomes a JavaScript stub that throws, with
                    // the original code in a comment. Parameters keep only their names, e.g.
                    // "ByVal x As Integer" gives x.
                    if (rdlc.UserdefinedFunctions.Count() > 0 && rdlc.Code != null)
                    {
                        StringBuilder Builder = new StringBuilder();
                        foreach (var function in rdlc.UserdefinedFunctions)
                        {
                            string str = string.Format("Public Function {0}(", function).ToLower();
                            int offset = str.Length;
                            string Code = rdlc.Code.ToLower();
                            int FunctionStart = Code.IndexOf(str);
                            int FunctionStop = Code.IndexOf("end function", FunctionStart + 1);
                            int end = Code.IndexOf(")", FunctionStart + 1);
                            string input = string.Empty;
                            if (FunctionStart >= 0 && FunctionStop >= 0 && end >= 0)
                            {
                                Builder.Append(string.Format("function {0}(", function));
                                var parameters = rdlc.Code.Substring(FunctionStart + offset, end - (FunctionStart + offset)).Split(',');
                                foreach (var parameter in parameters)
                                {
                                    var Split = parameter.Split(' ');
                                    if (Split.Length >= 3 && Split[Split.Length - 2].ToLower() == "as")
                                    {
                                        if (input != string.Empty)
                                            input += ",";
                                        input += Split[Split.Length - 3];
                                    }
                                }

                                Builder.Append(input);
                                Builder.AppendLine(") {");
                                Builder.AppendLine(string.Format("throw 'The Rdlc function {0} must be rewritten in JavaScript to run. See the AlveZa designer OnPreReport property for help'", function));
                                Builder.AppendLine("/*");
                                Builder.AppendLine(rdlc.Code.Substring(FunctionStart, FunctionStop - FunctionStart + "end function".Length));
                                Builder.AppendLine("*/");
                                Builder.AppendLine("}");
                            }
                        }
                        ReportProperties.AddProperty(new Property("OnPreReportScript", Builder.ToString()));
                    }
                }
            }

            /// <summary>
            /// Quoted parts are removed, and any remaining character other than a letter, digit or
            /// '.' makes it an expression. E.g. "\"Sales Line\".Amount" is not one; "Qty*Price" and
            /// "Qty Price" are.
            /// </summary>
            static private bool IsExpr(string sourceExpr)
            {
                int idx = 0;
                while (idx >= 0)
                {
                    idx = sourceExpr.IndexOf("\"", idx);
                    int end = sourceExpr.IndexOf("\"", idx + 1);
                    if (idx >= 0 && end >= 0)
                        sourceExpr = sourceExpr.Remove(idx, end - idx + 1);
                    else
                        break;
                }
                for (int i = 0; i < sourceExpr.Length; i++)
                {
                    Char ch = sourceExpr[i];
                    if (!Char.IsLetterOrDigit(ch) && ch != '.') return true;
                }
                return false;
            }

            private static void ReportSchemaValidationCallback(object sender, System.Xml.Schema.ValidationEventArgs args)
            {
                string Message = args.Message;
            }

            private void WriteXmlProperty(System.Xml.XmlWriter x, Property p)
            {
                if (p.IsBool())
                {
                    // Only "Yes" and "true" give "true".
                    x.WriteAttributeString(p.Name, (p.Value == "Yes" || p.Value == "true") ? "true" : "false");
                }
                else
                    x.WriteAttributeString(p.Name, p.Value);
            }

            private void WriteXmlProperty(System.Xml.XmlWriter x, PropertyClass Properties, string Name)
            {
                var Property = Properties.Find(Name);
                if (Property != null)
                {
                    WriteXmlProperty(x, Property);
                }
            }

            private System.Drawing.Printing.PaperSize Paper(string paperKindString)
            {
                // A null or unknown name falls back to A4.
                paperKindString = paperKindString ?? "A4";

                System.Drawing.Printing.PaperSize Size = Printing.GetPaperSize(paperKindString, null);
                if (Size != null)
                {
                    return Size;
                }
                return Paper("A4");
            }

            /// <summary>
            /// Writes supported control properties and one Font attribute when any font property
            /// exists, e.g. "arial", 9 and Bold give "Arial, 9pt, style=Bold". Returns true when
            /// the font equals the device font, so the caller can mark it as not overriding.
            /// </summary>
            public bool WriteXmlControlProperties(List<Property> Properties, XmlWriter x)
            {
                // Skip adding Font property if No Font properties set
                string[] FontNames = { "FontBold", "FontItalic", "FontStrikeout", "FontUnderline","FontName", "FontSize" };
                bool HasFontProperties = false;
                string FontSize = Printing.DefaultFontSize.ToString();
                string DeviceFontName = ReportProperties.Value("DeviceFontName", Printing.DefaultFontName);
                string FontName = DeviceFontName;
                string Description = "";
                foreach (var property in Properties)
                {
                    if (FontNames.Contains(property.Name))
                        HasFontProperties = true;

                    switch (property.Name)
                    {
                        case "FontSize":
                            FontSize = property.Value;
                            break;

                        case "FontName":
                            FontName = property.Value.Length==0 ? "" : property.Value.Substring(0,1).ToUpper() +property.Value.Substring(1, property.Value.Length-1);
                            break;

                        case "FontBold":
                            if (property.IsTrue())
                                Description += ",Bold";
                            break;

                        case "FontItalic":
                            if (property.IsTrue())
                                Description += ",Italic";
                            break;

                        case "FontStrikeout":
                            if (property.IsTrue())
                                Description += ",Strikeout";
                            break;

                        case "FontUnderline":
                            if (property.IsTrue())
                                Description += ",Underline";
                            break;

                        case "PadString":
                            x.WriteAttributeString("PadString", property.Value);
                            break;

                        case "Border":
                            x.WriteAttributeString("Borders", property.IsTrue() ? "All" : "None");
                            break;

                        case "ShapeType":
                            x.WriteAttributeString("ShapeType", property.Value.Replace('-', '_').Replace(" ", ""));
                            break;

                        case "CaptionML":
                            x.WriteAttributeString("CaptionML", property.Value.TrimStart(new char[] { '[' }).TrimEnd(new char[] { ']' }));
                            break;

                        case "FieldNo":
                        case "Visible":
                        case "Bitmap":
                        case "Image":
                        case "Caption":
                        case "MultiLine":
                        case "BorderWidth":
                        case "AutoFit":
                        case "BlankZero":
                        case "BlankNumbers":
                        case "GdiMode":
                        case "HorzAlign":
                        case "DeviceFont":
                        case "PrintCopiesMethod":
                        case "VertAlign":
                            WriteXmlProperty(x, property);
                            break;

                        case "BackColor":
                            // BackColor is written only when a BackTransparent property exists and
                            // is false.
                            var BackTransparent = Properties.Find((x0) => x0.Name == "BackTransparent");
                            if (BackTransparent != null && !BackTransparent.IsTrue())
                                x.WriteAttributeString(property.Name, property.Value);
                            break;
                        case "BorderColor":
                        case "ForeColor":
                            // Colours are stored as unsigned numbers and written fully opaque.
                            x.WriteAttributeString(property.Name, ColorHelper.GetArgbString(ColorHelper.GetColor(uint.Parse(property.Value), 255)));
                            break;

                        default:
                            break;
                    }
                }

                if (HasFontProperties)
                {
                    if (Description != "")
                        Description = ", style=" + Description.Substring(1);
                    x.WriteAttributeString("Font", string.Format("{0}, {1}pt{2}", FontName, FontSize, Description));
                    return FontName == DeviceFontName;
                }
                return false;
            }

            /// <summary>
            /// Names are "AlveZa" + Type + Id, and positions are divided by 10, e.g. x 1500 gives
            /// 150. A control bound to another data item's record is written as
            /// "DataItemId.ExternalName", and the first column with its DataSetFieldName is removed
            /// from the data items.
            /// </summary>
            internal void WriteXmlControls(System.Xml.XmlWriter x, DataItem Item, Section s)
            {
                if (s.Controls.Count > 0)
                {
                    x.WriteStartElement("Controls");
                    int i = 1;
                    foreach (var control in s.Controls)
                    {
                        string Id = string.Format("Item{0}", i++);
                        string DataSetFieldName = control.Value("DataSetFieldName");
                        x.WriteStartElement(Id);
                        x.WriteAttributeString("ControlType", "AlveZa" + control.Type);
                        string ControlType = "AlveZa" + control.Type + control.Id;
                        x.WriteAttributeString("Name", ControlType);
                        x.WriteAttributeString("Dpi", "254");
                        x.WriteAttributeString("LocationFloat", string.Format("{0},{1}", control.x / 10f, control.y / 10f));
                        x.WriteAttributeString("SizeF", string.Format("{0},{1}", control.w / 10f, control.h / 10f));
                        if (DataSetFieldName != null)
                        {
                            if (control.SourceExprField != null && control.SourceExprRecName != null)
                            {
                                DataItem OtherItem;
                                if ((OtherItem = DataItems.Find((y) => y.DataItemVarName == control.SourceExprRecName.Trim('"'))) != null)
                                {
                                    foreach (var odi in DataItems)
                                    {
                                        var idx = odi.Columns.FindIndex((z) => z.DataSetFieldName == DataSetFieldName);
                                        if (idx >= 0)
                                        {
                                            odi.Columns.RemoveAt(idx);
                                            break;
                                        }
                                    }
                                    x.WriteAttributeString("DataSetFieldName", OtherItem.DataItemId + "." + control.SourceExprField.ExternalName);
                                }
                                else
                                    x.WriteAttributeString("DataSetFieldName", DataSetFieldName);
                            }
                            else
                                x.WriteAttributeString("DataSetFieldName", DataSetFieldName);
                        }
                        bool HasMatchingFont = WriteXmlControlProperties(control.Properties, x);
                        if (HasMatchingFont)
                        {
                            x.WriteStartElement("StylePriority");
                            x.WriteAttributeString("UseFont", "false");
                            x.WriteEndElement();
                        }
                        x.WriteEndElement();
                    }

                    x.WriteEndElement();
                }
            }

            /// <summary>
            /// Level is the band number minus one. A height of 0 marks a watermark band whose
            /// height comes from the lowest control bottom. SectionHeight must exist and parse in
            /// the invariant culture.
            /// </summary>
            internal void WriteXmlSection(System.Xml.XmlWriter x, DataItem Item, Section s, ref int SectionNo)
            {
                int NameNo = SectionNo - 1;
                string n = NameNo.ToString();
                string Id = string.Format("Item{0}", SectionNo++);
                string SectionType = s.Value("SectionType");

                float HeightF = float.Parse(s.Value("SectionHeight"), CultureInfo.InvariantCulture);

                x.WriteStartElement(Id);
                x.WriteAttributeString("ControlType", "AlveZa" + SectionType + "Band");
                x.WriteAttributeString("Name", s.SectionId);
                x.WriteAttributeString("Dpi", "254");
                if (HeightF==0)
                {
                    x.WriteAttributeString("IsWatermark","true");
                    foreach (var Control in s.Controls)
                    {
                        if (Control.y + Control.h>HeightF)
                            HeightF = Control.y + Control.h;
                    }
                }
                x.WriteAttributeString("HeightF", (HeightF / 10f).ToString(CultureInfo.InvariantCulture));
                x.WriteAttributeString("Level", n);
                WriteXmlProperty(x, s, "KeepWithNext");
                WriteXmlProperty(x, s, "PrintOnEveryPage");
                WriteXmlProperty(x, s, "PlaceInBottom");

                WriteXmlProperty(x, s, "HasOnPreSection");
                WriteXmlProperty(x, s, "HasOnPostSection");

                WriteXmlControls(x, Item, s);

                x.WriteEndElement();
            }

            /// <summary>
            /// Writes the items under ParentId, or the top level when it is null; nesting recurses
            /// through WriteXmlDataItem.
            /// </summary>
            public void WriteXmlDataItems(XmlWriter x, ref int RefNo, ref int DataItemNo, string ParentId = null)
            {
                foreach (var item in DataItems.FindAll((y) => y.ParentId == ParentId))
                {
                    WriteXmlDataItem(x, item, ref RefNo, ref DataItemNo);
                }
            }

            /// <summary>
            /// Writes one data item band with its whitelisted properties, its sections, its nested
            /// child data items, its columns and its stored DataTable element.
            /// </summary>
            internal void WriteXmlDataItem(XmlWriter x, DataItem Item, ref int RefNo, ref int ItemNo)
            {
                string Id = string.Format("Item{0}", ItemNo++);
                x.WriteStartElement(Id);
                x.WriteAttributeString("Name", Item.DataItemId);
                x.WriteAttributeString("ControlType", "AlveZaDataItemBand");
                if (Item.ParentId != null)
                    x.WriteAttributeString("DataItemParentId", Item.ParentId);

                foreach (string PropName in ValidXmlDataItemProperties)
                {
                    WriteXmlProperty(x, Item, PropName);
                }

                bool WriteNext = true;
                // SectionNo also numbers the nested data item elements, because it is passed as
                // their ItemNo. Every ItemN name inside one Bands element thus stays unique.
                int SectionNo = 1;
                x.WriteStartElement("Bands");
                if (Item.Sections.Count() > 0)
                {
                    bool Header = true;
                    foreach (var s in Item.Sections)
                    {
                        string SectionType = s.Value("SectionType");

                        if (s.XmlControls != null)
                        {
                            // Write the embedded Controls directly
                            XElement Section = XElement.Parse(s.XmlControls);
                            Section.Name = string.Format("Item{0}", SectionNo++);
                            Section.WriteTo(x);
                        }
                        else
                        {
                            WriteXmlSection(x, Item, s, ref SectionNo);
                        }

                        // Header stays false during a leading run of header sections and on a
                        // Body. Any other section makes it true.
                        if ((Header && SectionType.Contains("Header")) || SectionType == "Body")
                            Header = false;
                        else
                            Header = true;

                        // A nested data item writes its children right after the first section
                        // that makes Header true. E.g. with Header, Body, Footer, Footer they
                        // follow the first Footer. A top-level item always writes them after all
                        // its sections.
                        if ((Header && WriteNext) && Item.ParentId != null)
                        {
                            WriteXmlDataItems(x, ref RefNo, ref SectionNo, Item.DataItemId);
                            WriteNext = false;
                        }
                    }
                }

                // Last sections not in headers!
                if (WriteNext)
                    WriteXmlDataItems(x, ref RefNo, ref SectionNo, Item.DataItemId);

                x.WriteEndElement();

                //Write Xml Columns
                if (Item.Columns.Count > 0)
                {
                    x.WriteStartElement("Columns");
                    int No = 1;
                    foreach (var Column in Item.Columns)
                    {
                        string SourceExpr = Column.Value("SourceExpr");
                        x.WriteStartElement(string.Format("Item{0}", No++));
                        foreach (var prop in Column.Properties)
                        {
                            if (XmlValidColumnProperties.Contains(prop.Name))
                            {
                                if (prop.IsBool())
                                {
                                    x.WriteAttributeString(prop.Name, prop.Value == "Yes" ? "true" : "false");
                                }
                                else {
                                    x.WriteAttributeString(prop.Name, prop.Value);
                                }
                            }
                        }
                        x.WriteEndElement();
                    }

                    x.WriteEndElement();
                }

                if (Item.DataTable != null)
                {
                    var dt = XElement.Parse(Item.DataTable);
                    dt.WriteTo(x);
                }
                x.WriteEndElement();
            }

            // This function creates an Xml document in the format used by DevExpress
            public EncodedReportDefinition GetEncodedReportDefiniton()
            {
                RefNo = 0;
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineHandling = NewLineHandling.Entitize;

                MemoryStream MemoryStream = new MemoryStream();
                XmlWriter x = XmlWriter.Create(MemoryStream, settings);

                x.WriteStartElement("XtraReportsLayoutSerializer");
                x.WriteAttributeString("SerializerVersion", "14.2.5.0");
                x.WriteAttributeString("Version", "14.2");
                x.WriteAttributeString("Name", "ReportsAlveZa");
                x.WriteAttributeString("ControlType", "DevExpress.XtraReports.UI.XtraReport2, DevExpress.XtraReports.v14.2, Version = 14.2.5.0, Culture = neutral, PublicKeyToken = d7ca8e8207f4e400");
                x.WriteAttributeString("DisplayName", ReportName);
                x.WriteAttributeString("ReportsAlveZaVersion", TargetDllVersion.Equals(new Version(0, 0, 0, 0)) ? "" : TargetDllVersion.ToString());
                x.WriteAttributeString("ObjectNo", ObjectNo.ToString());
                if (NavFieldTableRef.Url != null)
                    x.WriteAttributeString("FieldWebServiceUrl", NavFieldTableRef.Url);

                foreach (var prop in ReportProperties.Properties)
                {
                    if (XmlValidReportProperties.Contains(prop.Name))
                    {
                        WriteXmlProperty(x, prop);
                    }
                }

                if (FromReportType == TextObject.ReportTypes.REP || FromReportType == TextObject.ReportTypes.RDL)
                {
                    x.WriteAttributeString("Dpi", "254");
                    x.WriteAttributeString("ReportUnit", "TenthsOfAMillimeter");
                    x.WriteAttributeString("GdiMode", "Default");
                    x.WriteAttributeString("PrintCopiesMethod", "Default");

                    // Margins default to 2100 left, 0 right, 2000 top and 2000 bottom in the
                    // report unit unless properties set them.
                    int leftMargin = ReportProperties.IntValue("LeftMargin", 2100);
                    int rightMargin = ReportProperties.IntValue("RightMargin", 0);
                    int topMargin = ReportProperties.IntValue("TopMargin", 2000);
                    int bottomMargin = ReportProperties.IntValue("BottomMargin", 2000);

                    x.WriteAttributeString("Margins", string.Format("{0}, {1}, {2}, {3}", leftMargin, rightMargin, topMargin, bottomMargin));

                    x.WriteAttributeString("Font", string.Format("{0}, 7pt", ReportProperties.Value("DeviceFontName", Printing.DefaultFontName)));

                    string paperSize = ReportProperties.Value("PaperSize");
                    if (paperSize != null)
                    {
                        var ISO216 = Paper(paperSize);
                        if (ISO216.Kind == System.Drawing.Printing.PaperKind.Custom)
                        {
                            // Convert to cm
                            x.WriteAttributeString("PageHeight", ((int)(ISO216.Height * 2.54f)).ToString());
                            x.WriteAttributeString("PageWidth", ((int)(ISO216.Width * 2.54f)).ToString());
                        }
                        x.WriteAttributeString("PaperKind", ISO216.Kind.ToString());
                    }

                    string orientation = ReportProperties.Value("Orientation");
                    if (orientation == "Landscape")
                        x.WriteAttributeString("Landscape", "true");
                }

                if (labels.Count() > 0)
                {
                    x.WriteStartElement("Labels");
                    int i = 1;
                    foreach (var item in labels)
                    {
                        x.WriteStartElement(string.Format("Item{0}", i++));
                        x.WriteAttributeString("Id", item.Id);
                        x.WriteAttributeString("Name", item.Name);
                        if (item.CaptionML != null)
                            x.WriteAttributeString("CaptionML", item.CaptionML);

                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }
                x.WriteStartElement("Bands");
                int DataItemNo = 1;
                WriteXmlDataItems(x, ref RefNo, ref DataItemNo);
                x.WriteEndElement();

                foreach (var node in XmlNodes)
                {
                    var dt = XElement.Parse(node);
                    dt.WriteTo(x);
                }


                x.WriteEndElement();
                x.Flush();
                MemoryStream.Position = 0;

                string Base64;
                using (StreamReader sr = new StreamReader(MemoryStream, Encoding.UTF8))
                {
                    Base64 = sr.ReadToEnd();
                }
                // WriteXML shows the encoded form: base64 of a 4-byte length followed by deflate
                // data.
                return EncodedReportDefinition.Encode(Base64);
            }
            private string GetNamedAttributeItem(XmlNode Node, string Name)
            {
                var Attr = Node.Attributes.GetNamedItem(Name);
                if (Attr != null)
                {
                    return Attr.Value;
                }
                return null;
            }

            private void InterpretXMLControls(RuntimeDefinition Report, XmlNodeList Nodes, string DataItemId, string SectionId)
            {
                foreach (XmlNode ChildNode in Nodes)
                {
                    XmlAttributeCollection Att = ChildNode.Attributes;
                    List<string> Params = new List<string>();
                    float left = 0, top = 0, width = 0, height = 0;

                    foreach (XmlAttribute item in Att)
                    {
                        string Name = item.Name;
                        switch (Name)
                        {
                            case "LocationFloat":
                                string[] Loc = item.Value.Split(',');
                                left = float.Parse(Loc[0]);
                                top = float.Parse(Loc[1]);
                                break;

                            case "SizeF":
                                string[] Size = item.Value.Split(',');
                                width = float.Parse(Size[0]);
                                height = float.Parse(Size[1]);
                                break;

                            case "Name":
                                string Name2 = item.Value;
                                break;

                            case "ControlType":
                                Name = item.Value.ToString();
                                if (Name == "AlveZaTextBox" || Name == "AlveZaLabel" || Name == "AlveZaShape" || Name == "AlveZaPictureBox")
                                {
                                    string ControlType = item.Value.Substring("AlveZa".Length);
                                    break;
                                }
                                string ControlType1 = Att.GetNamedItem("ControlType").Value;
                                break;

                            case "Ref":
                                break;

                            default:
                                Params.Add(item.Name + "=" + item.Value);
                                break;
                        }
                    }
                    var paramList = Params.ToArray();
                }
            }

            /// <summary>
            /// Decodes the definition for inspection: the 4-byte length is skipped and the rest
            /// inflated.
            /// </summary>
            public void WriteXML(string XmlOutputFileName)
            {
                var file = File.Create(XmlOutputFileName);
                if (file == null)
                {
#if NETFRAMEWORK
                    System.Windows.Forms.MessageBox.Show(string.Format("Cannot create XmlOutput file {0} ", XmlOutputFileName));
#endif
                    return;
                }

                var Report = this.GetEncodedReportDefiniton();

                byte[] bytes = Convert.FromBase64String(Report.Base64Value);
                int len = BitConverter.ToInt32(bytes, 0);
                MemoryStream from = new MemoryStream(bytes, 4, bytes.Length - 4);
                DeflateStream deflate = new DeflateStream(from, CompressionMode.Decompress);

                XmlReader reader = XmlReader.Create(deflate);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(reader);

                TextWriter Writer = new StreamWriter(file);
                doc.Save(Writer);
                Writer.Close();

                file.Close();

                file.Close();
                deflate.Close();
                from.Close();
            }

            internal class Label
            {
                public string Id;
                public string Name;
                public string CaptionML;

                public Label(string Id, string Name, string CaptionML)
                {
                    this.Id = Id;
                    this.Name = Name;
                    this.CaptionML = CaptionML;
                }
            }
        }

        // Write the DataItem as a Xml Node
        public class XmlDesignReportDefinition : XmlReportDefintion
        {
            List<DataItem> OldDataItems;
            ReportDefinition Report;
            TextObject Definition;

            static string[] AddDataItemProperties = { "NewPagePerRecord", "NewPagePerGroup", "TotalFields", "CreateTotals", "GroupTotalFields", "Copies", "ResetPageNumber", "OnAfterGetRecordScript", "OnPreDataItemScript" };

            /// <summary>
            /// When the layout owns the dataset, the text items are kept in OldDataItems with their
            /// columns cleared, so their triggers can be carried over. Report then starts with no
            /// data items and no labels.
            /// </summary>
            public XmlDesignReportDefinition(ReportDefinition Report, TextObject Definition, bool GetDataSetFromReport)
            {
                this.Report = Report;
                this.Definition = Definition;
                this.GetDataSetFromReport = GetDataSetFromReport;

                if (!GetDataSetFromReport) {
                    this.OldDataItems = Report.DataItems;
                    foreach (var Item in Report.DataItems)
                    {
                        Item.Columns.Clear();
                    }
                    Report.DataItems = new List<DataItem>();
                    Report.labels.Clear();
                }
            }

            /// <summary>
            /// Rebuilds ids in the older layout form so old layouts can still be matched. Spaces
            /// and brackets are removed, FORMAT(...) is unwrapped, and % + - are spelled out. A
            /// single leading digit moves to the end, any other character becomes '_', and
            /// underscore runs are shortened and trailing ones dropped. The result is cut to 61
            /// characters. E.g. "3% Disc." becomes "PctDisc_3".
            /// </summary>
            public static string CreateOldValidId(string Name)
            {
                if (Name == null || Name == "")
                    Name = "";
                else
                {
                    Name = Name.Replace(" ", "");
                    Name = Name.Replace("[", "");
                    Name = Name.Replace("]", "");
                    if (Name.StartsWith("FORMAT("))
                    {
                        Name = Name.Remove(0, "FORMAT(".Length);
                        Name = Name.Remove(Name.Length - 1);
                    }
                    Name = Name.Replace("%", "Pct");
                    Name = Name.Replace("+", "Plus");
                    Name = Name.Replace("-", "Minus");

                    // An id must not start with a digit, so move it to the end
                    byte[] bytes = Encoding.UTF8.GetBytes(Name);
                    // Only one leading digit is moved. "12A" is left in place, and its first byte
                    // stays a digit.
                    if (IsDigit(bytes[0]))
                        if (bytes.Length > 1 && !IsDigit(bytes[1]))
                        {
                            byte c = bytes[0];

                            for (int i = 0; i < (bytes.Length - 1); i++)
                            {
                                bytes[i] = bytes[i + 1];
                            }
                            bytes[bytes.Length - 1] = c;
                        }

                    // Make name Valid look for legal chars
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        if (IsDigit(bytes[i]) && i != 0) continue;
                        if (IsLetter(bytes[i])) continue;
                        if (bytes[i] == '_') continue;
                        {
                            bytes[i] = (byte)'_';
                        }
                    }

                    Name = Encoding.UTF8.GetString(bytes);
                    // Four passes shorten any run of up to 16 underscores to one.
                    Name = Name.Replace("__", "_");
                    Name = Name.Replace("__", "_");
                    Name = Name.Replace("__", "_");
                    Name = Name.Replace("__", "_");
                    Name = Name.TrimEnd('_');
                    if (Name.Length > 61)
                    {
                        Name = Name.Remove(61);
                    }
                }

                return Name;
            }

            private static bool IsDigit(byte b)
            {
                return ((b >= '0' && b <= '9'));
            }

            private static bool IsLetter(byte b)
            {
                return (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z');
            }

            /// <summary>
            /// Renames section procedures and GetDataItem calls from the layout's id to the
            /// dataset's in Report.Lines. A renamed header gets "VAR Name : Record Table", and the
            /// line two below gets a new WITH target, following the procedure form WriteCode
            /// writes.
            /// </summary>
            private void ReplaceDataItemId(string OldDataItemId, string NewDataItemId, string NewDataItemVarName, int NewTableNo)
            {
                for (int i = 0; i < Report.Lines.Length; i++)
                {
                    string line = Report.Lines[i];
                    bool replace = false;
                    if (line.Contains("OnPreSection" + OldDataItemId))
                    {
                        line = line.Replace("OnPreSection" + OldDataItemId, "OnPreSection" + NewDataItemId);
                        replace = true;
                    }
                    else
                    if (line.Contains("OnPostSection" + OldDataItemId))
                    {
                        line = line.Replace("OnPostSection" + OldDataItemId, "OnPostSection" + NewDataItemId);
                        replace = true;
                    }
                    else
                    {
                        line = line.Replace("CurrReport.GetDataItem('" + OldDataItemId, "CurrReport.GetDataItem('" + NewDataItemId);
                    }

                    if (replace)
                    {
                        int pos = line.IndexOf("(VAR ") + "(VAR ".Length;
                        Report.Lines[i] = line.Substring(0, pos) + string.Format(" {0} : Record {1});", NewDataItemVarName, NewTableNo);

                        i += 2;
                        pos = Report.Lines[i].IndexOf("WITH ");
                        if (pos >= 0)
                        {
                            Report.Lines[i] = Report.Lines[i].Substring(0, pos) + string.Format("WITH {0} DO BEGIN", NewDataItemVarName);
                        }
                    }
                    else
                        Report.Lines[i] = line;
                }
            }

            /// <summary>
            /// Returns the DataItemId the layout's sections belong to, or null if none matches.
            /// From text, the item is matched by Id, then DataItemId, then var name through
            /// CreateOldValidId or table. Only the layout-owned properties are copied and the
            /// totals parsed again.
            /// </summary>
            protected override string AddDataItem(List<Property> Properties, string DataTable)
            {
                DataItem DataSetItem = null;
                foreach (var prop in Properties)
                {
                    prop.SetYesNo();
                }
                if (GetDataSetFromReport)
                {
                    Property idprop = Properties.Find((p) => { return p.Name == "Id"; });
                    int DataSetId = idprop == null ? 0 : int.Parse(idprop.Value);

                    if (DataSetId > 0)
                    {
                        DataSetItem = Report.DataItems.Find((x) => x.DataSetId == DataSetId);

                        // Adjust DataItemId, 1st DataItemId's of sub dataitems are renamed, in runtime call rdlc with these names
                        Property DataItemId = Properties.Find((p) => { return p.Name == "DataItemId"; });
                        if (DataSetItem != null && DataSetItem.DataItemId != DataItemId.Value)
                        {
                            ReplaceDataItemId(DataItemId.Value, DataSetItem.DataItemId, DataSetItem.ValidDataItemVarName, DataSetItem.TableNo);
                        }
                    }
                    else
                    {
                        Property DataItemId = Properties.Find((p) => { return p.Name == "DataItemId"; });
                        Property DataItemTable = Properties.Find((p) => { return p.Name == "DataItemTable"; });
                        DataSetItem = Report.DataItems.Find((x) => x.DataItemId == DataItemId.Value);
                        if (DataSetItem == null)
                        {
                            foreach (var x in Report.DataItems)
                            {
                                string Var_Name = x.Value("DataItemVarName");
                                string Validated_ID = CreateOldValidId(Report.NavFieldTableRef.TableName(x.TableNo));
                                string OldDataItemTable = x.Value("DataItemTable");
                                if ((Var_Name != null && CreateOldValidId(Var_Name) == DataItemId.Value) || (Var_Name == null && OldDataItemTable == (DataItemTable==null?null:DataItemTable.Value)))
                                {
                                    DataSetItem = x;
                                    ReplaceDataItemId(DataItemId.Value, DataSetItem.DataItemId, DataSetItem.ValidDataItemVarName, DataSetItem.TableNo);
                                    break;
                                }
                            }
                        }
                    }

                    if (DataSetItem != null)
                    {
                        foreach (Property prop in Properties)
                        {
                            if (AddDataItemProperties.Contains(prop.Name))
                            {
                                DataSetItem.AddProperty(prop);
                            }
                        }
                        DataSetItem.CreateTotals(Report.NavFieldTableRef);

                        DataSetItem.DataTable = DataTable;
                        return DataSetItem.DataItemId;
                    }
                }
                else
                {
                    DataSetItem = new DataItem(new List<Section>(), Properties, Report.NavFieldTableRef, DataTable);

                    DataItem OldItem = OldDataItems.Find((x) => x.DataSetId == DataSetItem.DataSetId);
                    if (OldItem != null)
                    {
                        var Prop = OldItem.Find("OnAfterGetRecord");
                        if (Prop != null)
                        DataSetItem.Properties.Add(Prop);
                        Prop = OldItem.Find("OnPreDataItem");
                        if (Prop != null)
                            DataSetItem.Properties.Add(Prop);
                        Prop = OldItem.Find("OnPostDataItem");
                        if (Prop != null)
                            DataSetItem.Properties.Add(Prop);
                    }

                    // A new item goes before the first sibling (same ParentId) with a higher
                    // Level, or at the end.
                    int i = 0;
                    foreach (var item in Report.DataItems)
                    {
                        if (item.ParentId == DataSetItem.ParentId)
                        {
                            Property prevLevel = item.Find("Level");
                            Property nextLevel = DataSetItem.Find("Level");
                            if (prevLevel != null && nextLevel != null && int.Parse(prevLevel.Value) > int.Parse(nextLevel.Value))
                            {
                                break;
                            }
                        }
                        i++;
                    }
                    Report.DataItems.Insert(i, DataSetItem);
                    return DataSetItem.DataItemId;
                }
                return null;
            }

            protected override void AddSection(string DataItemId, string SectionId, List<Property> Properties, string XmlControls)
            {
                var Item = Report.DataItems.Find((x) => x.DataItemId == DataItemId);
                if (Item != null)
                {
                    // E.g. "_Total" becomes "Field_Total". Sections for unknown data items are
                    // dropped.
                    XmlControls = XmlControls.Replace("DataSetFieldName=\"_", "DataSetFieldName=\"Field_");
                    Section Section = new Section(SectionId, Properties, XmlControls);
                    Item.Sections.Add(Section);
                }
            }

            protected override void AddControl(string DataItemId, string SectionId, string ControlId, string Type, float x, float y, float w, float h, List<Property> Properties)
            {
            }
            protected override void AddColumn(string DataItemId, List<Property> Properties)
            {
                var Item = Report.DataItems.Find((x) => x.DataItemId == DataItemId);
                // Columns come from the layout only when it owns the dataset.
                if (!GetDataSetFromReport && Item != null)
                {
                    foreach (Property prop in Properties)
                    {
                        prop.SetYesNo();
                    }
                    Report.AdjustProperties(Item, new PropertyClass(Properties));

                    Item.Columns.Add(new Column(Properties));
                }
            }

            protected override void AddLabel(string Id, string Name, string CaptionML)
            {
                if (!GetDataSetFromReport)
                {
                    Report.labels.Add(new ReportDefinition.Label(Id, Name, CaptionML));
                }
            }

            protected override void AddReportProperties(List<Property> Properties)
            {

                // Remove ShowPrintStatus to avoid NAV warning
                Report.ReportProperties.DeleteProperty("ShowPrintStatus");
                foreach (var Prop in Properties)
                {
                    if (ReportDefinition.XmlValidReportProperties.Contains(Prop.Name))
                    {
                        Report.ReportProperties.AddProperty(Prop);
                    }
                }
            }
        }

        /// <summary>
        /// LineNo is a zero-based index into Lines, or -1 when a block start was not found.
        /// </summary>
        public class ReportException : Exception
        {
            public string Error = null;
            public int LineNo = 0;
            public ReportException(string Error, int LineNo)
            {
                this.Error = Error;
                this.LineNo = LineNo;
            }
        }
    }
}

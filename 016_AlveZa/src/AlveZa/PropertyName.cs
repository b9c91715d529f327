/*
 * Registers report property names as string constants and pairs each with a private PropertyType
 * descriptor. The descriptor gives that name a data type such as string, bool, int, float or uint,
 * or a framework or Utils type. The descriptors are never read by field name. The PropertyDict
 * getter gathers them by reflection into a name-keyed dictionary on first use, and IsBool consults
 * it, which is how Property.IsBool and Property.SetYesNo decide whether a value is a yes/no flag.
 * A new property needs both a constant and a matching descriptor field; otherwise the lookup does
 * not know its name.
 */
namespace AlveZa
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Reflection;
    using U = AlveZa.Utils;

    /// <summary>
    /// Static, so the descriptors and the dictionary built from them are shared by every caller in
    /// the process.
    /// </summary>
    public static class PropertyName
    {
        public const string Dpi = "Dpi";
        /// <summary>
        /// Each descriptor gets its own constant, and the descriptor's Name, not the C# field name,
        /// later becomes the dictionary key. The third argument is false in every descriptor in
        /// this class.
        /// </summary>
        private static readonly PropertyType _Dpi = new PropertyType(Dpi, typeof(int), false);
        public const string Id = "Id";
        private static readonly PropertyType _Id = new PropertyType(Id, typeof(string), false);
        public const string TopMargin = "TopMargin";
        /// <summary>
        /// The margin descriptors are float, so TopMargin and its siblings count as numeric rather
        /// than yes/no when IsBool checks them.
        /// </summary>
        private static readonly PropertyType _TopMargin = new PropertyType(TopMargin, typeof(float), false);
        public const string BottomMargin = "BottomMargin";
        private static readonly PropertyType _BottomMargin = new PropertyType(BottomMargin, typeof(float), false);
        public const string LeftMargin = "LeftMargin";
        private static readonly PropertyType _LeftMargin = new PropertyType(LeftMargin, typeof(float), false);
        public const string RightMargin = "RightMargin";
        private static readonly PropertyType _RightMargin = new PropertyType(RightMargin, typeof(float), false);
        public const string PaperSize = "PaperSize";
        /// <summary>
        /// PaperSize is float, while PaperKind further down is string; they are separate keys.
        /// </summary>
        private static readonly PropertyType _PaperSize = new PropertyType(PaperSize, typeof(float), false);
        public const string SourceExpr = "SourceExpr";
        private static readonly PropertyType _SourceExpr = new PropertyType(SourceExpr, typeof(string), false);
        public const string DecimalPlaces = "DecimalPlaces";
        private static readonly PropertyType _DecimalPlaces = new PropertyType(DecimalPlaces, typeof(string), false);
        public const string AutoCalcField = "AutoCalcField";
        /// <summary>
        /// Names registered with typeof(bool), like this one, are the ones IsBool reports true for,
        /// so an AutoCalcField value "true" is rewritten to "Yes" by Property.SetYesNo.
        /// </summary>
        private static readonly PropertyType _AutoCalcField = new PropertyType(AutoCalcField, typeof(bool), false);
        public const string IncludeCaption = "IncludeCaption";
        private static readonly PropertyType _IncludeCaption = new PropertyType(IncludeCaption, typeof(bool), false);
        public const string Description = "Description";
        private static readonly PropertyType _Description = new PropertyType(Description, typeof(string), false);
        public const string Caption = "Caption";
        private static readonly PropertyType _Caption = new PropertyType(Caption, typeof(string), false);
        public const string CaptionML = "CaptionML";
        /// <summary>
        /// CaptionML, like ReqFilterHeadingML and OptionCaptionML below, is a string descriptor;
        /// Property.IsML is what treats values of these names as multi-language, by their leading
        /// '['.
        /// </summary>
        private static readonly PropertyType _CaptionML = new PropertyType(CaptionML, typeof(string), false);
        public const string FontBold = "FontBold";
        private static readonly PropertyType _FontBold = new PropertyType(FontBold, typeof(bool), false);
        public const string FontItalic = "FontItalic";
        private static readonly PropertyType _FontItalic = new PropertyType(FontItalic, typeof(bool), false);
        public const string FontStrikeout = "FontStrikeout";
        private static readonly PropertyType _FontStrikeout = new PropertyType(FontStrikeout, typeof(bool), false);
        public const string FontUnderline = "FontUnderline";
        private static readonly PropertyType _FontUnderline = new PropertyType(FontUnderline, typeof(bool), false);
        public const string MultiLine = "MultiLine";
        /// <summary>
        /// MultiLine is bool, so a "false" value on it becomes "No" under SetYesNo.
        /// </summary>
        private static readonly PropertyType _MultiLine = new PropertyType(MultiLine, typeof(bool), false);
        public const string PadString = "PadString";
        private static readonly PropertyType _PadString = new PropertyType(PadString, typeof(string), false);
        public const string OptionString = "OptionString";
        private static readonly PropertyType _OptionString = new PropertyType(OptionString, typeof(string), false);
        public const string AutoFormatType = "AutoFormatType";
        private static readonly PropertyType _AutoFormatType = new PropertyType(AutoFormatType, typeof(string), false);
        public const string AutoFormatExpr = "AutoFormatExpr";
        private static readonly PropertyType _AutoFormatExpr = new PropertyType(AutoFormatExpr, typeof(string), false);
        public const string Name = "Name";
        private static readonly PropertyType _Name = new PropertyType(Name, typeof(string), false);
        public const string OptionCaption = "OptionCaption";
        private static readonly PropertyType _OptionCaption = new PropertyType(OptionCaption, typeof(string), false);
        public const string OptionCaptionML = "OptionCaptionML";
        private static readonly PropertyType _OptionCaptionML = new PropertyType(OptionCaptionML, typeof(string), false);
        public const string VertAlign = "VertAlign";
        private static readonly PropertyType _VertAlign = new PropertyType(VertAlign, typeof(string), false);
        public const string HorzAlign = "HorzAlign";
        private static readonly PropertyType _HorzAlign = new PropertyType(HorzAlign, typeof(string), false);
        public const string FontName = "FontName";
        private static readonly PropertyType _FontName = new PropertyType(FontName, typeof(string), false);
        public const string FontSize = "FontSize";
        /// <summary>
        /// FontSize is an int descriptor, so IsBool is false for it and a size string such as "10"
        /// from Property.AddFont is left alone by SetYesNo.
        /// </summary>
        private static readonly PropertyType _FontSize = new PropertyType(FontSize, typeof(int), false);
        public const string BorderWidth = "BorderWidth";
        private static readonly PropertyType _BorderWidth = new PropertyType(BorderWidth, typeof(string), false);
        public const string BorderColor = "BorderColor";
        /// <summary>
        /// BorderColor, ForeColor and BackColor all share the uint descriptor type.
        /// </summary>
        private static readonly PropertyType _BorderColor = new PropertyType(BorderColor, typeof(uint), false);
        public const string ShapeType = "ShapeType";
        /// <summary>
        /// PropertyName.ShapeType is the same constant as the unqualified ShapeType, so this entry
        /// is keyed "ShapeType" like the rest.
        /// </summary>
        private static readonly PropertyType _ShapeType = new PropertyType(PropertyName.ShapeType, typeof(string), false);
        public const string Visible = "Visible";
        private static readonly PropertyType _Visible = new PropertyType(Visible, typeof(bool), false);
        public const string ForeColor = "ForeColor";
        private static readonly PropertyType _ForeColor = new PropertyType(ForeColor, typeof(uint), false);
        public const string BackColor = "BackColor";
        private static readonly PropertyType _BackColor = new PropertyType(BackColor, typeof(uint), false);
        public const string Border = "Border";
        private static readonly PropertyType _Border = new PropertyType(Border, typeof(bool), false);
        public const string BlankZero = "BlankZero";
        private static readonly PropertyType _BlankZero = new PropertyType(BlankZero, typeof(bool), false);
        public const string DataSetFieldName = "DataSetFieldName";
        private static readonly PropertyType _DataSetFieldName = new PropertyType(DataSetFieldName, typeof(string), false);
        public const string BitmapList = "BitmapList";
        private static readonly PropertyType _BitmapList = new PropertyType(BitmapList, typeof(string), false);
        public const string Bitmap = "Bitmap";
        private static readonly PropertyType _Bitmap = new PropertyType(Bitmap, typeof(string), false);

        /// <summary>
        /// Trigger names such as OnPreDataItem are string descriptors; their values are carried as
        /// text and never count as flags.
        /// </summary>
        public const string OnPreDataItem = "OnPreDataItem";
        private static readonly PropertyType _OnPreDataItem = new PropertyType(OnPreDataItem, typeof(string), false);
        public const string OnPostDataItem = "OnPostDataItem";
        private static readonly PropertyType _OnPostDataItem = new PropertyType(OnPostDataItem, typeof(string), false);
        public const string OnAfterGetRecord = "OnAfterGetRecord";
        private static readonly PropertyType _OnAfterGetRecord = new PropertyType(OnAfterGetRecord, typeof(string), false);
        public const string DataItemTable = "DataItemTable";
        private static readonly PropertyType _DataItemTable = new PropertyType(DataItemTable, typeof(string), false);
        public const string DataItemTableView = "DataItemTableView";
        private static readonly PropertyType _DataItemTableView = new PropertyType(DataItemTableView, typeof(string), false);
        public const string DataItemLinkReference = "DataItemLinkReference";
        private static readonly PropertyType _DataItemLinkReference = new PropertyType(DataItemLinkReference, typeof(string), false);
        public const string DataItemLink = "DataItemLink";
        private static readonly PropertyType _DataItemLink = new PropertyType(DataItemLink, typeof(string), false);

        public const string ReqFilterHeading = "ReqFilterHeading";
        private static readonly PropertyType _ReqFilterHeading = new PropertyType(ReqFilterHeading, typeof(string), false);
        public const string ReqFilterHeadingML = "ReqFilterHeadingML";
        private static readonly PropertyType _ReqFilterHeadingML = new PropertyType(ReqFilterHeadingML, typeof(string), false);
        public const string ReqFilterFields = "ReqFilterFields";
        private static readonly PropertyType _ReqFilterFields = new PropertyType(ReqFilterFields, typeof(string), false);
        public const string CalcFields = "CalcFields";
        private static readonly PropertyType _CalcFields = new PropertyType(CalcFields, typeof(string), false);
        public const string MaxIteration = "MaxIteration";
        private static readonly PropertyType _MaxIteration = new PropertyType(MaxIteration, typeof(string), false);
        public const string PrintOnlyIfDetail = "PrintOnlyIfDetail";
        /// <summary>
        /// PrintOnlyIfDetail is bool and takes part in Yes/No conversion, while MaxIteration just
        /// above is registered as string, not int.
        /// </summary>
        private static readonly PropertyType _PrintOnlyIfDetail = new PropertyType(PrintOnlyIfDetail, typeof(bool), false);

        public const string ParentDataItemId = "ParentDataItemId";
        private static readonly PropertyType _ParentDataItemId = new PropertyType(ParentDataItemId, typeof(string), false);
        public const string DataItemId = "DataItemId"; // Special case as it is not part of Section or DataItem
        private static readonly PropertyType _DataItemId = new PropertyType(DataItemId, typeof(string), false);

        public const string ControlType = "ControlType";
        private static readonly PropertyType _ControlType = new PropertyType(ControlType, typeof(string), false);
        public const string NewPagePerRecord = "NewPagePerRecord";
        /// <summary>
        /// NewPagePerRecord and NewPagePerGroup are bool; TotalFields, CreateTotals and
        /// GroupTotalFields after them are string.
        /// </summary>
        private static readonly PropertyType _NewPagePerRecord = new PropertyType(NewPagePerRecord, typeof(bool), false);
        public const string NewPagePerGroup = "NewPagePerGroup";
        private static readonly PropertyType _NewPagePerGroup = new PropertyType(NewPagePerGroup, typeof(bool), false);
        public const string TotalFields = "TotalFields";
        private static readonly PropertyType _TotalFields = new PropertyType(TotalFields, typeof(string), false);
        public const string CreateTotals = "CreateTotals";
        private static readonly PropertyType _CreateTotals = new PropertyType(CreateTotals, typeof(string), false);
        public const string GroupTotalFields = "GroupTotalFields";
        private static readonly PropertyType _GroupTotalFields = new PropertyType(GroupTotalFields, typeof(string), false);
        public const string KeepWithNext = "KeepWithNext";
        private static readonly PropertyType _KeepWithNext = new PropertyType(KeepWithNext, typeof(bool), false);
        public const string PrintOnEveryPage = "PrintOnEveryPage";
        private static readonly PropertyType _PrintOnEveryPage = new PropertyType(PrintOnEveryPage, typeof(bool), false);
        public const string PlaceInBottom = "PlaceInBottom";
        private static readonly PropertyType _PlaceInBottom = new PropertyType(PlaceInBottom, typeof(bool), false);

        public const string HasOnPreSection = "HasOnPreSection";
        /// <summary>
        /// HasOnPreSection and HasOnPostSection are string descriptors, so IsBool returns false for
        /// them and SetYesNo leaves their "true" or "false" values unchanged.
        /// </summary>
        private static readonly PropertyType _HasOnPreSection = new PropertyType(HasOnPreSection, typeof(string), false);
        public const string HasOnPostSection = "HasOnPostSection";
        private static readonly PropertyType _HasOnPostSection = new PropertyType(HasOnPostSection, typeof(string), false);
        public const string OnPreSection = "OnPreSection";
        private static readonly PropertyType _OnPreSection = new PropertyType(OnPreSection, typeof(string), false);
        public const string OnPostSection = "OnPostSection";
        private static readonly PropertyType _OnPostSection = new PropertyType(OnPostSection, typeof(string), false);

        public const string DataItemIndent = "DataItemIndent";
        private static readonly PropertyType _DataItemIndent = new PropertyType(DataItemIndent, typeof(int), false);
        public const string AutoFit = "AutoFit";
        private static readonly PropertyType _AutoFit = new PropertyType(AutoFit, typeof (bool), false);
        public const string DataType = "DataType";
        private static readonly PropertyType _DataType = new PropertyType(DataType, typeof(string), false);

        // Report (req. page) user control
        public const string OnOpenPage = "OnOpenPage";
        private static readonly PropertyType _OnOpenPage = new PropertyType(OnOpenPage, typeof(string), false);
        public const string OnClosePage = "OnClosePage";
        private static readonly PropertyType _OnClosePage = new PropertyType(OnClosePage, typeof(string), false);
        public const string UseRequestPage = "UseRequestPage";
        /// <summary>
        /// UseRequestPage is the only bool among the request-page entries; OnOpenPage and
        /// OnClosePage are string.
        /// </summary>
        private static readonly PropertyType _UseRequestPage = new PropertyType(UseRequestPage, typeof(bool), false);

        public const string Format = "Format";
        private static readonly PropertyType _Format = new PropertyType(Format, typeof (string), false);

        // Section properties
        public const string SectionHeight = "SectionHeight";
        /// <summary>
        /// Section height and width are float like the margins; SectionType is string.
        /// </summary>
        private static readonly PropertyType _SectionHeight = new PropertyType(SectionHeight, typeof(float), false);
        public const string SectionWidth = "SectionWidth";
        private static readonly PropertyType _SectionWidth = new PropertyType(SectionWidth, typeof(float), false);
        public const string SectionType = "SectionType";
        private static readonly PropertyType _SectionType = new PropertyType(SectionType, typeof(string), false);

        // Special as property is not part of Section or DataItem
        public const string SourceExprRecName = "SourceExprRecName";
        private static readonly PropertyType _SourceExprRecName = new PropertyType(SourceExprRecName, typeof(string), false);
        public const string DataItemVarName = "DataItemVarName";
        private static readonly PropertyType _DataItemVarName = new PropertyType(DataItemVarName, typeof(string), false);

        // Report Properties
        public const string OnPreReport = "OnPreReport";
        private static readonly PropertyType _OnPreReport = new PropertyType(OnPreReport, typeof(string), false);
        public const string OnPostReport = "OnPostReport";
        private static readonly PropertyType _OnPostReport = new PropertyType(OnPostReport, typeof(string), false);
        public const string Landscape = "Landscape";
        /// <summary>
        /// Landscape is bool and Orientation is a separate string entry, so each is looked up on
        /// its own.
        /// </summary>
        private static readonly PropertyType _Landscape = new PropertyType(Landscape, typeof(bool), false);
        public const string Orientation = "Orientation";
        private static readonly PropertyType _Orientation = new PropertyType(Orientation, typeof(string), false);
        public const string PaperKind = "PaperKind";
        private static readonly PropertyType _PaperKind = new PropertyType(PaperKind, typeof(string), false);
        public const string PageWidth = "PageWidth";
        private static readonly PropertyType _PageWidth = new PropertyType(PageWidth, typeof(float), false);
        public const string PageHeight = "PageHeight";
        private static readonly PropertyType _PageHeight = new PropertyType(PageHeight, typeof(float), false);
        public const string ReportUnit = "ReportUnit";
        /// <summary>
        /// ReportUnit's type is the Unit type reached through the U alias for Utils; IsBool is
        /// false for it because only typeof(bool) matches.
        /// </summary>
        private static readonly PropertyType _ReportUnit=new PropertyType(ReportUnit, typeof(U.Unit), false);
        public const string HasDecimalPlacesProperty = "HasDecimalPlacesProperty";
        private static readonly PropertyType _HasDecimalPlacesProperty = new PropertyType(HasDecimalPlacesProperty, typeof(bool), false);
        public const string ParentControl = "ParentControl";
        private static readonly PropertyType _ParentControl = new PropertyType(ParentControl, typeof(string), false);
        public const string FieldNo = "FieldNo";
        /// <summary>
        /// FieldNo is int, so IsBool is false for it; BackTransparent and CanGrow nearby are bool.
        /// </summary>
        private static readonly PropertyType _FieldNo = new PropertyType(FieldNo, typeof(int), false);
        public const string BackTransparent = "BackTransparent";
        private static readonly PropertyType _BackTransparent = new PropertyType(BackTransparent, typeof(bool), false);
        public const string Margins = "Margins";
        private static readonly PropertyType _Margins = new PropertyType(Margins, typeof(string), false);
        public const string CanGrow = "CanGrow";
        private static readonly PropertyType _CanGrow = new PropertyType(CanGrow,typeof(bool), false);

        public const string Copies = "Copies";
        private static readonly PropertyType _Copies = new PropertyType(Copies,typeof (int), false);

        public const string FormatString = "FormatString";
        private static readonly PropertyType _FormatString = new PropertyType(FormatString, typeof (string), false);

        /// <summary>
        /// A public string array rather than a PropertyType field, so the NonPublic descriptor scan
        /// in PropertyDict never includes it.
        /// </summary>
        public static string[] ShapeTypes = new string[] { "None", "Rectangle", "Rounded Rectangle", "Oval", "Triangle", "NW-Line", "NE-Line", "VertLine", "HorzLine" };

        public const string ShowOutput = "ShowOutput";
        private static readonly PropertyType _ShowOutput = new PropertyType(ShowOutput, typeof (string), false);
        public const string Borders = "Borders";
        private static readonly PropertyType _Borders = new PropertyType(Borders, typeof (string), false);

        // OnInitReport for DefaultConfiguration
        public const string OnInitReport = "OnInitReport";
        private static readonly PropertyType _OnInitReport= new PropertyType(OnInitReport, typeof (string), false);
        public const string Duplex = "Duplex";
        /// <summary>
        /// The field is spelled _Duples but is built with Duplex, and because the key comes from
        /// the descriptor's Name the entry is found under "Duplex".
        /// </summary>
        private static readonly PropertyType _Duples = new PropertyType(Duplex, typeof (string), false);
        public const string PrinterName = "PrinterName";
        private static readonly PropertyType _PrinterName = new PropertyType(PrinterName, typeof (string), false);
        public const string PaddingLeft = "PaddingLeft";
        /// <summary>
        /// The four padding descriptors are float, matching the margin entries near the top.
        /// </summary>
        private static readonly PropertyType _PaddingLeft = new PropertyType(PaddingLeft, typeof (float), false);
        public const string PaddingRight = "PaddingRight";
        private static readonly PropertyType _PaddingRight= new PropertyType(PaddingRight, typeof (float), false);
        public const string PaddingTop = "PaddingTop";
        private static readonly PropertyType _PaddingTop = new PropertyType(PaddingTop, typeof (float), false);
        public const string PaddingBottom = "PaddingBottom";
        private static readonly PropertyType _PaddingBottom = new PropertyType(PaddingBottom, typeof (float), false);

        public const string BlankNumbers = "BlankNumbers";
        private static readonly PropertyType _BlankNumbers = new PropertyType(BlankNumbers, typeof (string), false);
        public const string GdiMode = "GdiMode";
        /// <summary>
        /// GdiMode and Sizing are string entries; ResetPageNumber and Temporary below are bool and
        /// so take part in Yes/No conversion.
        /// </summary>
        private static readonly PropertyType _GdiMode = new PropertyType(GdiMode, typeof (string), false);
        public const string Sizing = "Sizing"; 
        private static readonly PropertyType _Sizing = new PropertyType(Sizing, typeof (string), false);
        public const string ResetPageNumber = "ResetPageNumber";
        private static readonly PropertyType _ResetPageNumber = new PropertyType(ResetPageNumber, typeof (bool), false);
        public const string Temporary = "Temporary";
        private static readonly PropertyType _Temporary = new PropertyType(Temporary, typeof (bool), false);
        public const string Xml = "Xml";
        private static readonly PropertyType _Xml = new PropertyType(Xml, typeof (string), false);

        public const string StyleName = "StyleName";
        /// <summary>
        /// The three style-name entries are string descriptors.
        /// </summary>
        private static readonly PropertyType _StyleName = new PropertyType(StyleName, typeof (string), false);
        public const string EvenStyleName = "EvenStyleName";
        private static readonly PropertyType _EvenStyleName = new PropertyType(EvenStyleName, typeof (string), false);
        public const string OddStyleName = "OddStyleName";
        private static readonly PropertyType _OddStyleName = new PropertyType(OddStyleName, typeof (string), false);


        // Shapes
        public const string Signature = "Signature";
        private static readonly PropertyType _Signature = new PropertyType(Signature, typeof (string), false);

        // Text
        public const string Angle = "Angle";
        /// <summary>
        /// Angle is int; AlwaysLeftAdjustCodeValues and PrintMaxOncePerPage are bool.
        /// </summary>
        private static readonly PropertyType _Angle = new PropertyType(Angle, typeof(int), false);
        public const string AlwaysLeftAdjustCodeValues = "AlwaysLeftAdjustCodeValues";
        private static readonly PropertyType _AlwaysLeftAdjustCodeValues = new PropertyType(AlwaysLeftAdjustCodeValues, typeof(bool), false);
        public const string PrintMaxOncePerPage = "PrintMaxOncePerPage";
        private static readonly PropertyType _PrintMaxOncePerPage= new PropertyType(PrintMaxOncePerPage, typeof(bool), false);
        public const string Text = "Text";
        private static readonly PropertyType _Text = new PropertyType(Text, typeof(string), false);
        public const string Image = "Image";
        /// <summary>
        /// The descriptor records the System.Drawing Image type, written fully qualified, but a
        /// Property still holds its value as a string.
        /// </summary>
        private static readonly PropertyType _Image = new PropertyType(Image, typeof(System.Drawing.Image), false);
        public const string Direction = "Direction";
        private static readonly PropertyType _Direction = new PropertyType(Direction, typeof(string), false);

        // Script execution
        public const string OnPrintScript = "OnPrintScript";
        private static readonly PropertyType _OnPrintScript = new PropertyType(OnPrintScript, typeof(string), false);
        public const string OnPreReportScript = "OnPreReportScript";
        private static readonly PropertyType _OnPreReportScript = new PropertyType(OnPreReportScript, typeof(string), false);
        public const string OnPreDataItemScript = "OnPreDataItemScript";
        /// <summary>
        /// All four script entries are string descriptors, so IsBool is false for each of them.
        /// </summary>
        private static readonly PropertyType _OnPreDataItemScript = new PropertyType(OnPreDataItemScript, typeof(string), false);
        public const string OnAfterGetRecordScript = "OnAfterGetRecordScript";
        private static readonly PropertyType _OnAfterGetRecordScript = new PropertyType(OnAfterGetRecordScript, typeof(string), false);

        // Alter report layout
        public const string IsWatermark = "IsWatermark";
        /// <summary>
        /// IsWatermark is the last descriptor, but placement does not matter. Reading PropertyDict
        /// first runs the type initializer, so every field initializer has finished before the scan
        /// sees the fields.
        /// </summary>
        private static readonly PropertyType _IsWatermark = new PropertyType(IsWatermark, typeof(bool), false);



        /// <summary>
        /// Null until PropertyDict is first read; after that it stays filled for the life of the
        /// process.
        /// </summary>
        static Dictionary<string, PropertyType> _PropertyDict = null;
        /// <summary>
        /// Builds the lookup lazily on first access and returns the same instance on every later
        /// read.
        /// </summary>
        static Dictionary<string, PropertyType> PropertyDict 
        { 
            get 
            { 
                if (_PropertyDict==null)
                {
                    _PropertyDict = new Dictionary<string, PropertyType>();
                    // Static with NonPublic selects the private descriptor fields; the public
                    // constants are excluded by these flags and would fail the type test anyway.
                    // Instance adds nothing, because a static class has no instance fields.
                    FieldInfo[] Fields = typeof(PropertyName).GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                    foreach (FieldInfo Field in Fields)
                    {
                        // Skips _PropertyDict itself and any other field that is not a
                        // PropertyType.
                        if (Field.FieldType == typeof(PropertyType))
                        {
                            // GetValue(null) is valid because the fields are static, and each
                            // descriptor has already been constructed by the type initializer.
                            PropertyType P = (PropertyType)Field.GetValue(null);
                            // This goes back through the PropertyDict getter, which works because
                            // _PropertyDict was assigned above and is no longer null, so no second
                            // build starts. Dictionary.Add throws ArgumentException if two
                            // descriptors share a Name, so each name must be registered only once.
                            PropertyDict.Add(P.Name, P);
                        }
                    }
                }
                return _PropertyDict; 
            } 
        }
        /// <summary>
        /// Answers whether a name was registered with typeof(bool): "FontBold" gives true,
        /// "FontSize" gives false, and a name with no descriptor, such as "ToolTipML", gives false.
        /// The default string comparer makes the lookup case-sensitive, so "fontbold" is also
        /// false. A null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static bool IsBool(string Name)
        {
            PropertyType P;
            if (PropertyDict.TryGetValue(Name,out P))
            {
                return P.DataType == typeof(bool);
            }
            return false;
        }
    }
}

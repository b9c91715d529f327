/*
 * Declares the report's option enums, printer-setting holders and event delegates, along with
 * several records that write themselves to a BinaryWriter and the layout classes for sections and
 * controls. The text, trial-mode and watermark records each write their fields in a fixed order,
 * and each reading constructor must read back in that same order. The watermark record merges its
 * stored key-value text into a ParameterMap passed by reference. ScriptHelperFunctions supplies
 * value, string, page-numbering and row-visibility helpers, and many of them keep state in
 * instance fields. Their results therefore depend on the order of calls made on one instance.
 */
namespace AlveZa
{
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;


using System.Drawing;
using System.Drawing.Printing;



public partial class Report
{
	/// <summary>
	/// Each member of these enums has an explicit number, so casting to or from int keeps the same
	/// meaning even if members are reordered.
	/// </summary>
	internal enum WhereEnum
	{
		First = 0,
		Middle = 1,
		Last = 2,
		Default = 3
	}

	internal enum LayoutTypeEnum
	{
		Default = 0,
		Excel = 1
	}

	public enum LandscapeEnum
	{
		Default = 0,
		Portrait = 1,
		Landscape = 2
	}

	
	
	public enum UnitEnum
	{
		HI = 0,
		TI = 1,
		IN = 2,
		CM = 3,
		MM = 4,
		PC = 5,
		PT = 6
	}

	public enum ScaleMode
	{
		Fit = 0,
		ActualSize = 1,
		CustomScale = 2
	}

	/// <summary>
	/// Duplex, PaperKind and PaperSourceKind come from System.Drawing.Printing, so their values
	/// match the printing library's own enums.
	/// </summary>
	public class LocalPrinterSettings
	{
		public int Version;
		public LandscapeEnum Landscape;
		public Duplex Duplex;
		public bool Color;
		public UnitEnum Unit;
		public int Width;
		public int Height;
		public PaperKind PaperKind;
		public PaperSourceKind PaperSourceKind;
		public string CustomPaperSourceName;
		public int Copies;
		public ScaleMode ScaleMode;
		public int Scale;
		public bool IsPrinterService;
		public List<int> PaperBins;
	}

	/// <summary>
	/// Payload keeps paper source, paper kind and units as Int32 instead of enum types, so moving
	/// data to LocalPrinterSettings needs explicit casts.
	/// </summary>
	public class Payload
	{
		public string objectname;
		public string printername;
		public bool duplex;
		public bool color;
		public Int32 defaultcopies;
		public Papertray papertray;

		public class Papertray
		{
			public Int32 papersourcekind;
			public Int32 paperkind;
			public bool landscape;
			public Int32 units;
			public Int32 height;
			public Int32 width;
		}
	}

	internal enum OutputFormat
	{	None = 0,
		Excel = 1,
		PDF = 2,
		Word = 3,
		Xml = 4,
		Html = 5,

		PdfPreview = 6,
		PdfPrint = 7,
		ExcelDataset = 8,

		PrintOnServer = 255
	}

	internal enum DpiSetting
	{	Default = 0,
		Dpi72 = 1,
		Dpi96 = 2,
		Dpi144 = 3,
		Dpi150 = 4,
		Dpi300 = 5,
		Dpi600 = 6,
		Dpi720 = 7,
		Dpi1200 = 8
	}

	/// <summary>
	/// These delegate signatures fix the argument order and types for every handler attached to the
	/// matching events; changing one breaks every subscriber.
	/// </summary>
	public delegate void OnMessageEventHandler(string Operation, string Parameter, int ParameterNo);
	public delegate void OnInitEventHandler();
	public delegate void OnPostEventHandler();
	public delegate void OnViewEventHandler(string ClientFileName, string Parameters, string ServerFileName);
	public delegate void PreviewEventHandler(string Parameters, string FileName);
	public delegate void OnPrintPreviewEventHandler(System.IO.Stream InStream, bool Preview);
	public delegate void OnPrintEventHandler(System.IO.Stream InStream);
	public delegate void SaveEventHandler(string Base64Layout);
	public delegate void DesignEventHandler(string Data);
	public delegate void OnSelectPrinterEventHandler();
	public delegate void ParametersEventHandler(string Parameters);
	public delegate void OnWriteEventHandler(string DataItemId, string SectionId);
	public delegate void OnLoadRdlcEventHandler(int ReportID);
	public delegate void OnTotalsEventHandler(string DataItemId, string Operation, int GroupTotalFieldNo = 0);
	public delegate void OnCrossReferencesHandler();

	internal enum RenderEngine
	{
		Default = 0,
		GdiPlus = 1,
		Gdi = 2
	}

	internal enum CopiesMode
	{
		Default = 0,
		UseDriver = 1,
		Repeat = 2
	}

	internal sealed partial class tText : tBase
	{
        /// <summary>
        /// The writing order (id, data type, text, Excel text, format, height) is the binary
        /// layout; any reader of this record must consume fields in exactly this order. A null
        /// controlFormat is written as an empty string, so a reader cannot tell it apart from an
        /// empty format.
        /// </summary>
        protected override void WriteFields(System.IO.BinaryWriter b)
		{
			b.Write(ControlId);
			b.Write(DataType);
			b.Write(Text);
			b.Write(ExcelText);
			b.Write(controlFormat == null ? string.Empty : controlFormat.ToString());
			b.Write(RealHeight);
		}
    }

	[Serializable()]
	internal sealed class tTrialMode : tBase
	{   public bool TrialMode, ExperimentalMode, NotifyMode;
		public string ExperimentalMessage, NotifyMessage, NotifyTitle, NotifyIcon;

		public tTrialMode(bool TrialMode, bool ExperimentalMode, string ExperimentalMessage, bool NotifyMode, string NotifyMessage, string NotifyTitle, string NotifyIcon)
		{
			this.TrialMode = TrialMode;
			this.ExperimentalMode = ExperimentalMode;
			this.ExperimentalMessage = ExperimentalMessage;
			this.NotifyMode = NotifyMode;
			this.NotifyMessage = NotifyMessage;
			this.NotifyTitle = NotifyTitle;
			this.NotifyIcon = NotifyIcon;
		}

		/// <summary>
		/// Reads the fields in the same order that WriteFields writes them; if one side is
		/// reordered, every later field is misread.
		/// </summary>
		public tTrialMode(System.IO.BinaryReader b)
		{
			TrialMode = b.ReadBoolean();
			ExperimentalMode = b.ReadBoolean();
			ExperimentalMessage = b.ReadString();
			NotifyMode = b.ReadBoolean();
			NotifyMessage = b.ReadString();
			NotifyTitle = b.ReadString();
			NotifyIcon = b.ReadString();
		}
        public override ItemKind GetRecordType()
        {
            return ItemKind.TrialMode;
        }

        protected override void WriteFields(System.IO.BinaryWriter b)
		{
			b.Write(TrialMode);
			b.Write(ExperimentalMode);
			b.Write(ExperimentalMessage);
			b.Write(NotifyMode);
			b.Write(NotifyMessage);
			b.Write(NotifyTitle);
			b.Write(NotifyIcon);
		}
    }
	[Serializable()]
	internal sealed class tWatermark : tBase
	{   public string TextWatermark, ImageWatermark;

		public tWatermark(string TextWatermark, string ImageWatermark)
		{
			this.TextWatermark = TextWatermark;
			this.ImageWatermark = ImageWatermark;
		}
		public tWatermark(System.IO.BinaryReader b)
		{
			TextWatermark = b.ReadString();
			ImageWatermark = b.ReadString();
		}
        public override ItemKind GetRecordType()
        {
            return ItemKind.Watermark;
        }

        protected override void WriteFields(System.IO.BinaryWriter b)
		{
			b.Write(TextWatermark);
			b.Write(ImageWatermark);
		}
		
			
		/// <summary>
		/// Removes the "Lingua = -1" key if it is present, then loads pairs from TextWatermark into
		/// the map. If the map is null it is created first, and because it is passed by ref the
		/// caller receives the new instance.
		/// </summary>
		public void ApplyTextWatermark(ref ParameterMap d)
		{
			if (d != null && d.ContainsKey("Lingua = -1")) d.Remove("Lingua = -1");
		
			if (TextWatermark != string.Empty)
			{
				if (d == null) d = new ParameterMap();
				PropertiesBase.LoadPairs(d, TextWatermark);
			}
		}
		
		/// <summary>
		/// Same steps as ApplyTextWatermark, but for the "ImgLingua = -1" key and ImageWatermark.
		/// </summary>
		public void ApplyImageWatermark(ref ParameterMap d)
		{
			if (d != null && d.ContainsKey("ImgLingua = -1")) d.Remove("ImgLingua = -1");

			if (ImageWatermark != string.Empty)
			{
				if (d == null) d = new ParameterMap();
				PropertiesBase.LoadPairs(d, ImageWatermark);
			}
		}
	
	}

	/// <summary>
	/// A plain data holder for one section's offsets, flags and fields; it has no logic of its own.
	/// </summary>
	internal sealed class ReportSection
	{	
		public string SectionName;
		public SectionType SectionKind;
		
		private float topOffset;
		public float leftOffset;
		public float rightOffset;
		public float bottomOffset;
		public float sectionHeight;
		
		public bool isVisible;
		public bool isPrinted;
		public bool isRepeated;
		public string sectionCaption;
		public string sectionFooterText;
		public bool hasHeader;
		public bool hasFooter;
		public string sectionKey;
		
		/// <summary>
		/// dataFields gives lookup by key and dataFieldList keeps an ordered sequence; nothing here
		/// keeps the two in sync.
		/// </summary>
		public Dictionary<string, ReportElement> dataFields;
		public List<ReportElement> dataFieldList;
		
		public ParameterMap sectionProperties;
		public bool keepTogether;
		public bool newPageBefore;
		internal bool isTranslated;
		public bool printOnServer;
		internal bool hideEmpty;
		internal int sectionIndex;

		public enum SectionType
		{
			Header = 0,
			TransHeader = 1,
			GroupHeader = 2,
			Body = 3,
			GroupFooter = 4,
			TransFooter = 5,
			Footer = 6,
			None = 7
		}
	}

	internal sealed class ControlInfo
	{
		public RectangleF Bounds;
		public string Name;
		public float Size;
		public ParameterMap Properties;
		public XmlNode Node;
	}

	internal sealed class PageOffset2
	{
		internal int Left, Right;
	}

	internal sealed class ControlGroup
	{
		public string Name;
		public ParameterMap Properties;
		public List<ControlInfo> Controls;
		public float Height;
	}
}

/// <summary>
/// Adds no members; each constructor only forwards its arguments to the matching Report
/// constructor.
/// </summary>
public class Report_8_1_0_2763 : Report
{
	public Report_8_1_0_2763(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName) : base(ObjectId, LanguageId, SerialNumber, UserId, CompanyName)
	{
	}

	public Report_8_1_0_2763(string reportDefinition) : base(reportDefinition)
	{
	}

	public Report_8_1_0_2763() : base()
	{
	}
}

/// <summary>
/// Each instance keeps counters, last-seen group keys and stored texts in its fields for as long as
/// it lives. Several methods share these fields, so calls interleaved through different methods
/// affect one another.
/// </summary>
public class ScriptHelperFunctions
{
	private Report report;
	private double runningTotal = 0;

	public ScriptHelperFunctions(Report report)
	{
		this.report = report;
	}

	private int pageOffset = 0;

	private object lastCodeGroup = null;
	private int pageCount = 0;
	private object lastShownGroup = null;
	private int groupRepeatCount = 0;
	private int groupPageOffset = 0;
	private object groupKey1 = null;
	private object groupKey2 = null;
	private object groupKey3 = null;
	private bool newPageChanged = false;

	private bool hideOnceFlag = false;
	private bool hideNextDone = false;
	private bool hideRow2Flag = false;
	private bool groupFooterPrinted = false;
	private string footerText = null;
	private object lastRowGroup = null;
	private int linesCount = 0;
	private int linesCount2 = 0;
	private int previousLines = 0;
	private int linesPerPageCount = 0;
	private string lines;
	private object[] pictures = new object[] { null, null, null };
	private string textPage;
	
	public string Space(int count)
	{
		return new string(' ', count); 
	}
	
	public object GetFieldValue(string ClassName, string FieldName)
	{
		// Delegates directly to the report's Backend lookup.
		return report.Backend.LookupValue(ClassName, FieldName);
	}
	
	public object IIF(bool Expr, object IfTrue, object IfFalse)
	{
		return (Expr ? IfTrue : IfFalse);
	}
	
	/// <summary>
	/// The arguments are swapped compared with IIF: IIFNOT(true, "a", "b") returns "b".
	/// </summary>
	public object IIFNOT(bool Expr, object IfFalse, object IfTrue)
	{
		return (Expr ? IfTrue : IfFalse);
	}
	
		
	public object First(object Value, string Scope)
	{
		// Returns the value passed in; Scope is not used.
		return Value;
	}

	public object First(object Value)
	{
		return Value;
	}

	public object Last(object Value, string Scope)
	{
		return Value;
	}

	public object Last(object Value)
	{
		return Value;
	}

	public object Sum(object Value, string Scope)
	{
		return Value;
	}

	public object Sum(object Value)
	{
		return Value;
	}

	public object Previous(object Value, string Scope)
	{
		// Both overloads return null whatever is passed.
		return null;
	}

	public object Previous(object Value)
	{
		return null;
	}

	public object RunningValue(object Value, object Function, string Scope)
	{
		return Value;
	}

	public object RunningValue(object Value, object Function)
	{
		return Value;
	}

	public bool IsNullOrEmpty(string Text)
	{
		return Text == null || Text == string.Empty;
	}

	public int RowNumber(object Scope)
	{
		return 0;
	}

	
	/// <summary>
	/// Count, CountRows and CountDistinct return 1 for every input.
	/// </summary>
	public int Count(object Value)
	{
		return 1;
	}

	public int CountRows()
	{
		return 1;
	}

	public int CountDistinct(object Value)
	{
		return 1;
	}

	public int ToInt(object Value)
	{
		// Parses the value's text with the current culture; a value whose text does not parse
		// throws a FormatException.
		return int.Parse(Value.ToString());
	}
	
	public DateTime ToDate(object Value)
	{
		return DateTime.Parse(Value.ToString());	
	}

	public double ToDecimal(object Value)
	{
		return double.Parse(Value.ToString());
	}

	public float ToFloat(object Value)
	{
		return float.Parse(Value.ToString());
	}

	/// <summary>
	/// Rounds to the nearest whole number, halves away from zero: 2.7 gives 3 and -2.5 gives -3.
	/// </summary>
	public double Round(double Number)
	{
		return Math.Round(Number, MidpointRounding.AwayFromZero);
	}

	public string ToString(object Value)
	{
		return Value.ToString();
	}

	public int Len(string Value)
	{
		return Value.Length;
	}

	public int InStr(string Value, string Value2)
	{
		// Gives a 1-based position, with 0 meaning not found: InStr("abc", "c") is 3 and
		// InStr("abc", "x") is 0.
		return Value.IndexOf(Value2) + 1;
	}
	
	public string Left(string Value, int Length)
	{
		// Substring throws if Length is longer than the text.
		return Value.Substring(0, Length);
	}

	public string Right(string Value, int Length)
	{
		// Takes the last Length characters: Right("abcdef", 2) is "ef".
		return Value.Substring(Value.Length - Length, Length);
	}

	public string Replace(string Src, object From, object To)
	{
		// An empty From returns Src unchanged, because string.Replace throws on an empty search
		// value.
		if (From.ToString() == string.Empty) return Src;
		return Src.Replace(From.ToString(), To.ToString());
	}


	public string Trim(string s)
	{
		return s.Trim();
	}

	public string TrimEnd(string Value)
	{
		return Value.TrimEnd();
	}

	public string TrimStart(string Value)
	{
		return Value.TrimStart();
	}
	
	public string Upper(string Value)
	{
		return Value.ToUpper();
	}

	public string Lower(string Value)
	{
		return Value.ToLower();
	}
	
	public string Chr(int No)
	{
		// Casts the number to a single UTF-16 char: 65 gives "A".
		return ((char)No).ToString();
	}
	

	public string Choose(int Number, params string[] Values)
	{
		string Value = string.Empty;
		// Number is 1-based: Choose(2, "a", "b") is "b", and 0 or any value past the end gives an
		// empty string.
		if (Number <= 0 || Number > Values.Length) return Value;
		return Values[Number - 1];
	}

	public string[] Split(string Value, string Separator)
	{
		// Empty entries are kept: Split("a,,b", ",") gives three parts, the middle one empty.
		return Value.Split(new string[] { Separator }, StringSplitOptions.None);
	}

	public string Format(string FormatString, params object[] Values)
	{
		return string.Format(FormatString, Values);
	}

	/// <summary>
	/// These Blank helpers return an empty string when the number is in the blanked range, and
	/// otherwise the number as a boxed double. For example, BlankPos(5) is "" and BlankPos(-5) is
	/// -5.
	/// </summary>
	public object BlankZero(double Number)
	{
		if (Number == 0) return string.Empty;
		return Number;
	}

	public object BlankPos(double Number)
	{
		if (Number > 0) return string.Empty;
		return Number;
	}

	public object BlankZeroAndPos(double Number)
	{
		if (Number >= 0) return string.Empty;
		return Number;
	}

	public object BlankNeg(double Number)
	{
		if (Number < 0) return string.Empty;
		return Number;
	}

	public object BlankNegAndZero(double Number)
	{
		if (Number <= 0) return string.Empty;
		return Number;
	}

	public double CalcPct(double Amount1, double Amount2)
	{
		// Gives a percentage rounded to one decimal, with a zero divisor giving 0: CalcPct(1, 3)
		// is 33.3.
		double Pct = (Amount2 != 0) ? 100 * Amount1 / Amount2 : 0;
		return Math.Round(Pct, 1);
	}

	public string CalcLeft(string Value, string Value2)
	{
		// Takes the text before the first match: CalcLeft("ab-cd", "-") is "ab". With no match the
		// result is empty.
		int i = Value.IndexOf(Value2);
		if (i < 0) return string.Empty;
		return Left(Value, i);
	}

	public string CalcRight(string Value, string Value2)
	{
		int i = Value.IndexOf(Value2);
		if (i < 0) return string.Empty;
		// The text after the first match: for "ab-cd" and "-" the result is "cd".
		return Right(Value, Value.Length - i - Value2.Length);
	}

	public bool IsNull(object Value)
	{
		// Treats both a null reference and a database null as null.
		return Value == null || Value == DBNull.Value;
	}
	
	public string FormatAddress(string Name, string Address, string Address2, string City, string County)
	{
		// Joins the non-empty parts with newlines after Name, so empty address lines produce no
		// blank lines.
		return Name +
				(Address == string.Empty ? string.Empty : "\n" + Address) + 
				(Address2 == string.Empty ? string.Empty : "\n" + Address2) + 
				(City == string.Empty ? string.Empty : "\n" + City) + 
				(County == string.Empty ? string.Empty : "\n" + County);
	}

	public object BlankToZero(string Value)
	{
		// An empty string becomes a boxed int 0; any other text is returned as the same string.
		return Value == string.Empty ? 0 : Value; 
	}

	public double NotBlankZero(double Value)
	{
		return Value;
	}

	public double NegValue(double Value)
	{
		// Adds each value to a total kept for the instance's lifetime and returns that total:
		// calls with 5 and then 3 return 5 and then 8.
		runningTotal += Value;
		return runningTotal;
	}

	public double NegativeValuesFunc(double Value)
	{
		// Positive values pass through; zero and negative values give 0.
		if (Value > 0) return Value;
		return 0;
	}



	public double AverageFunc(double Cost, double Quantity)
	{
		// A zero quantity gives 0 instead of dividing.
		if (Quantity != 0) return Cost / Quantity;
		return 0;
	}

	public string CutOnlyFirstLetters(string Value)
	{
		// Joins the first two characters of the first two words: "John Smith" gives "JoSm". The
		// text needs at least two words, each with at least two characters, or Split or Substring
		// throws.
		string[] s = Value.Split(' ');
		return Left(s[0], 2) + Left(s[1], 2);
	}

	public string CutOnlyFourLetters(string Value)
	{
		// Same as CutOnlyFirstLetters, but takes five characters of the first word and four of the
		// second.
		string[] s = Value.Split(' ');
		return Left(s[0], 5) + Left(s[1], 4);
	}

	public int GetPageNumber(bool NewPage, int PageNumber)
	{
		// On a new page, the offset becomes PageNumber - 1, so that page returns 1. For a new page
		// at absolute page 5 the offset is 4, and page 7 then returns 3.
		if (NewPage) pageOffset = PageNumber - 1;
		return PageNumber - pageOffset;
	}

	public bool ResetPageNumber()
	{
		return true;
	}

	string companyName;
	public bool SetCompanyName(string CompanyName)
	{
		// An empty string keeps the previous value. The method returns true so it can be called
		// inside a boolean expression; the other Set methods below behave the same way.
		if (CompanyName != string.Empty) this.companyName = CompanyName;
		return true;
	}

	public string GetCompanyName()
	{
		return companyName;
	}

	string pageCaption;
	public bool SetPageCaption(string PageCaption)
	{
		if (PageCaption != string.Empty) this.pageCaption = PageCaption;
		return true;
	}

	public string GetPageCaption()
	{
		return pageCaption;
	}

	string reportTitle;
	public bool SetReportTitle(string ReportTitle)
	{
		if (ReportTitle != string.Empty) this.reportTitle = ReportTitle;
		return true;
	}

	public string GetReportTitle()
	{
		return reportTitle;
	}
	
	/// <summary>
	/// Group is 1-based, from 1 to 3; null or DBNull leaves the slot unchanged.
	/// </summary>
	public bool SetPicture(object Value, int Group)
	{
		// Group outside 1 to 3 throws IndexOutOfRangeException; the slots start as null.
		if (Value != null && Value != DBNull.Value)
			pictures[Group - 1] = Value;
		return true;
	}

	public object GetPicture(int Group)
	{
		return pictures[Group-1];
	}

	public bool SetTextPage(string TextPage)
	{
		if (TextPage != string.Empty) this.textPage = TextPage;
		return true;
	}

	public string GetTextPage()
	{
		return textPage;
	}
	
	/// <summary>
	/// Compares by value, so boxed equal values from different rows count as unchanged.
	/// </summary>
	public bool CodeChanged(object CodeGroup)
	{
		// lastCodeGroup starts as null, so a first call with null returns false.
		if (Equals(CodeGroup, this.lastCodeGroup)) return false;
		this.lastCodeGroup = CodeGroup;
		return true;
	}

	public string GetCopyText(string CopyText)
	{
		return CopyText;
	}

	
	
	public string CalcIndicatorPct(double Value, double Sum)
	{
		// The result is (Sum - Value) * 100 / Value, formatted with no decimals in the invariant
		// culture: Value 50 and Sum 75 give "50". A zero Value gives "0".
		return (Value == 0 ? 0 : (Sum - Value) * 100 / Value).ToString("0", CultureInfo.InvariantCulture);
	}
	
	public double CalcProfitAmount(double Amount_LCY, double CostAmount)
	{
		return Amount_LCY - CostAmount;
	}
	
	public double CalcInvDisc(double SalesPrice, double UsagePrice)
	{
		// Gives the price ratio as a percentage divided by 10: SalesPrice 50 and UsagePrice 200
		// give 2.5. A zero UsagePrice gives 10.
		return (UsagePrice != 0 ? 100 * SalesPrice / UsagePrice : 100) / 10;
	}
	
	public double CalcCostPerUnit(double Value, double Value2, double Value3)
	{
		// Value2 is divided by Value3 only when Value3 is positive: (10, 20, 4) gives 15, and (10,
		// 20, 0) gives 30.
		if (Value3 > 0) Value2 /= Value3;
		return Value + Value2;
	}
	
	public double Rnd(int Seed)
	{
		// Seed is ignored. The generator is seeded from the current millisecond, so calls within
		// the same millisecond return the same number.
		Random Rnd = new Random(DateTime.Now.Millisecond);
		return Rnd.NextDouble();
	}

	public double Rnd()
	{
		return Rnd(0);
	}

	public int NumOfPage(object Group)
	{
		// Group is ignored; each call raises one counter shared for the instance, so the first
		// call returns 1.
		return ++pageCount;
	}

	public bool IsShown(object Group)
	{
		// Returns true only from the third repeat of the same group value on; a new group resets
		// the count.
		if (Equals(Group, this.lastShownGroup))
		{
			groupRepeatCount++;
			return groupRepeatCount > 2;
		}
		this.lastShownGroup = Group;
		groupRepeatCount = 0;
		return false;
	}



	public string GetLines(int ExistLines)
	{
		// Appends the digits to a string that starts as null: calls with 3 and then 4 return "3"
		// and then "34".
		lines += ExistLines.ToString();
		return lines;
	}

	public string ShowLines()
	{
		return lines;
	}

	public int GetGroupPageNumber(bool NewPage, int PageNumber)
	{
		// Works like GetPageNumber but uses groupPageOffset, which both overloads share.
		if (NewPage) groupPageOffset = PageNumber - 1;
		return PageNumber - groupPageOffset;
	}

	/// <summary>
	/// As the other overload, with PageCaption before the number.
	/// </summary>
	public string GetGroupPageNumber(string PageCaption, bool NewPage, int PageNumber)
	{
		if (NewPage) groupPageOffset = PageNumber - 1;
		return PageCaption + (PageNumber - groupPageOffset);
	}

	public bool IsNewPage()
	{
		return true;
	}

	/// <summary>
	/// A change in the first key stores both keys; a change in only the second key stores just that
	/// key. The keys start as null, so a first call with two nulls returns false. These fields are
	/// shared with the three-key overload.
	/// </summary>
	public bool IsNewPage(object Group, object Group2)
	{
		if (!Equals(Group, this.groupKey1))
		{
			this.groupKey1 = Group;
			this.groupKey2 = Group2;
			return true;
		}
		if (!Equals(Group2, this.groupKey2))
		{
			this.groupKey2 = Group2;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Keys are compared by value; a change at a level stores that level and all lower ones.
	/// </summary>
	public bool IsNewPage(object Group, object Group2, object Group3)
	{
		newPageChanged = false;
		if (!Equals(Group, this.groupKey1))
		{
			newPageChanged = true;
			this.groupKey1 = Group;
			this.groupKey2 = Group2;
			this.groupKey3 = Group3;
		}
		else
			if (!Equals(Group2, this.groupKey2))
			{
				newPageChanged = true;
				this.groupKey2 = Group2;
				this.groupKey3 = Group3;
			}
			else
				if (!Equals(Group3, this.groupKey3))
				{
					newPageChanged = true;
					this.groupKey3 = Group3;
				}
		return newPageChanged;
	}

	

	public bool HideOnce()
	{
		// Returns true only while hideOnceFlag is set, and clears the flag so the next call
		// returns false.
		if (hideOnceFlag)
		{
			hideOnceFlag = false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns false on the first call and true on every later call, for the life of the instance.
	/// HideFooter and HideRow call this too, so they all share one flag.
	/// </summary>
	public bool HideNext()
	{
		if (!hideNextDone)
		{
			hideNextDone = true;
			return false;  // Line is visible once
		}
		return true; // Second line is hidden
	}

	public bool MustGroupFooterPrint(bool Value, bool Value2)
	{
		// Returns true once, on the first call where Value is false and Value2 is true; every call
		// after that returns false.
		if (!groupFooterPrinted)
		{
			groupFooterPrinted = !Value && Value2;
			return groupFooterPrinted;
		}
		return false;
	}

	public bool ShowFooter()
	{
		return HideOnce();
	}

	public bool HideFooter()
	{
		return HideNext();
	}

	public string SetFooterText(string FooterText)
	{
		// Null or empty text keeps the previous footer; the method always returns null.
		if (FooterText != null && FooterText != string.Empty)
			this.footerText = FooterText;
		return null;
	}

	public string GetPageFooter(int PageNumber, int TotalPages)
	{
		if (footerText == null) return string.Empty;
		// The footer text must have at least three parts separated by '±'. The third part is a
		// format string: {0} takes the page number, and {1} takes the first part on the last page
		// or the second part on other pages. For example, "end±cont±Page {0} {1}" on page 3 of 3
		// gives "Page 3 end".
		string[] s = footerText.Split('±');
		return string.Format(s[2], PageNumber, (PageNumber == TotalPages) ? s[0] : s[1]);
	}

	public bool HideRow()
	{
		return HideNext();
	}

	/// <summary>
	/// First sight of a group returns true; a repeat of the same value returns false.
	/// </summary>
	public bool HideRow2(object Group)
	{
		if (hideRow2Flag)
		{
			hideRow2Flag = false;
			return true; // second line is hidden
		}
		// lastRowGroup starts as null, so a first call with a null group returns false.
		if (Equals(this.lastRowGroup, Group)) return false; // first line is Visible
		this.lastRowGroup = Group;
		return true; // Second line is hidden
	}

	public bool LinesCounter(bool Value)
	{
		// Counts false values and passes the value through, so the call can sit inside a
		// visibility expression.
		if (!Value) linesCount++;
		return Value;
	}

	public bool LinesCounter2(bool Value)
	{
		if (!Value) linesCount2++;
		return Value;
	}

	public int ShowAllLinesCounter()
	{
		// Uses the first counter unless it is zero, in which case it falls back to the second.
		if (linesCount != 0) return linesCount;
		return linesCount2;
	}

	public int ShowAllLinesCounter2()
	{
		return linesCount2;		
	}

	public int ShowNumberOfLinesPerOnePage(int AllLinesCounter, int P)
	{
		// Returns the lines added since the previous call, with page 1 starting from zero. Totals
		// of 10 on page 1 and 25 on page 2 give 10 and then 15. previousLines is updated before
		// the check, so a total of zero on a later page returns 0 instead of a negative
		// difference.
		if (P == 1) previousLines = 0;
		int C = AllLinesCounter - previousLines;
		previousLines = AllLinesCounter;
		if (P > 1 && previousLines == 0) return 0;
		return C;
	}

	public int NumberOfLinesPerOnePage(bool Visible)
	{
		// Counts calls where Visible is false and returns the running count; nothing here resets
		// it between pages.
		if (!Visible) linesPerPageCount++;
		return linesPerPageCount;
	}

	public int SumOfLinesPerOnePage()
	{
		return linesPerPageCount;
	}

	/// <summary>
	/// Non-positive values print as their absolute value without markup; positive values are
	/// wrapped in RTF underline codes. Digits are grouped by three with spaces: 1234567 gives
	/// "1 234 567".
	/// </summary>
	public string FormatAmount(double Value)
	{
		var spaceGroups = new NumberFormatInfo { NumberGroupSeparator = " " };
		// Math.Round with no mode rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
		if (Value <= 0) return Math.Round(-Value, 0).ToString("#,0", spaceGroups);
		return @"\ul " + Math.Round(Value, 0).ToString("#,0", spaceGroups) + @" \ulnone ";
	}

}
}

/*
 * Functions callable from report expressions, each returning a value the expression can use. Some
 * are plain wrappers over string, number and date operations. Aggregate-style names such as First,
 * Last, Sum, RunningValue, Count and RowNumber do no aggregation and return their input or a fixed
 * value. The rest keep state in private fields between calls on the same instance, so their
 * results depend on how often and in what order the report evaluates them: page counters,
 * group-change tests, one-shot flags, line counters and Set/Get pairs for texts. Setters return
 * true or null so they can sit inside an expression.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace AlveZa
{
    public class ScriptHelperFunctions
    {
        public ScriptHelperFunctions(Report report)
        {
            this.report = report;
        }


        /// <summary>
        /// The only use of the report passed to the constructor; the lookup is left entirely to its
        /// Env.
        /// </summary>
        public object GetFieldValue(string ClassName, string FieldName)
        {
            return report.Env.GetFieldValue(ClassName, FieldName);
        }

        public object IIF(bool Expr, object IfTrue, object IfFalse)
        {
            if (Expr)
            {
                return IfTrue;
            }
            else
            {
                return IfFalse;
            }
        }

        /// <summary>
        /// Same result as IIF with Expr negated: IIFNOT(false, a, b) returns a, where IIF(false, a,
        /// b) returns b.
        /// </summary>
        public object IIFNOT(bool Expr, object IfFalse, object IfTrue)
        {
            if (!Expr)
            {
                return IfFalse;
            }
            else
            {
                return IfTrue;
            }
        }

        /// <summary>
        /// Scope is ignored and the value comes back unchanged; Last, Sum and RunningValue below
        /// behave the same way.
        /// </summary>
        public object First(object Value, string Scope)
        {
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

        /// <summary>
        /// Always null, whatever the value or scope.
        /// </summary>
        public object Previous(object Value, string Scope)
        {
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
            if (Text == null || Text == string.Empty)
                return true;
            return false;
        }

        /// <summary>
        /// RowNumber returns a fixed 0, and Count, CountRows and CountDistinct return a fixed 1,
        /// without looking at their arguments.
        /// </summary>
        public int RowNumber(object Scope)
        {
            return 0;
        }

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

        /// <summary>
        /// The parse helpers go through ToString and the current culture. A null Value throws
        /// NullReferenceException, and text that does not parse throws FormatException. ToDecimal
        /// returns a double.
        /// </summary>
        public int ToInt(object Value)
        {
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

        public double Round(double Number)
        {
            // Midpoint values round away from zero, so 2.5 gives 3 and -2.5 gives -3, where the
            // default would give 2 and -2.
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
            // Converts IndexOf to a 1-based position with 0 for not found: InStr("abc", "c") is 3,
            // a missing Value2 gives -1 + 1 = 0, and an empty Value2 gives 1.
            return Value.IndexOf(Value2) + 1;
        }

        public string Left(string Value, int Length)
        {
            // Throws ArgumentOutOfRangeException when Length exceeds the string length; Right
            // behaves the same.
            return Value.Substring(0, Length);
        }

        public string Right(string Value, int Length)
        {
            return Value.Substring(Value.Length - Length, Length);
        }

        public string Replace(string Src, object From, object To)
        {
            // string.Replace throws on an empty search string, so an empty From returns Src
            // unchanged instead.
            if (From.ToString() != string.Empty)
                return Src.Replace(From.ToString(), To.ToString());

            return Src;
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
            return ((char)No).ToString();
        }

        public string Choose(int Number, params string[] Values)
        {
            // Number is 1-based: Choose(2, "a", "b", "c") gives "b", while 0, negative numbers or
            // numbers past the end give an empty string.
            if (Number <= 0 || Number > Values.Length)
            {
                return string.Empty;
            }

            return Values[Number - 1];
        }

        public string[] Split(string Value, string Separator)
        {
            // Empty entries are kept, so "a;;b" split on ";" gives "a", "", "b".
            return Value.Split(new string[] { Separator }, StringSplitOptions.None);
        }

        public string Format(string FormatString, params object[] Values)
        {
            return string.Format(FormatString, Values);
        }

        /// <summary>
        /// The Blank functions return an empty string for the range they blank and the boxed number
        /// otherwise, so callers get either a string or a double. Here 0 becomes empty and 5 stays
        /// 5.
        /// </summary>
        public object BlankZero(double Number)
        {
            if (Number == 0)
            {
                return string.Empty;
            }
            else
            {
                return Number;
            }
        }

        public object BlankPos(double Number)
        {
            if (Number > 0)
            {
                return string.Empty;
            }
            else
            {
                return Number;
            }
        }

        public object BlankZeroAndPos(double Number)
        {
            if (Number >= 0)
            {
                return string.Empty;
            }
            else
            {
                return Number;
            }
        }

        public object BlankNeg(double Number)
        {
            if (Number < 0)
            {
                return string.Empty;
            }
            else
            {
                return Number;
            }
        }

        public object BlankNegAndZero(double Number)
        {
            if (Number <= 0)
            {
                return string.Empty;
            }
            else
            {
                return Number;
            }
        }

        /// <summary>
        /// Calculate Amount1 as a percentage of Amount2
        /// </summary>
        public double CalcPct(double Amount1, double Amount2)
        {
            // Amount1 as a percent of Amount2, rounded to one decimal: 25 and 200 give 12.5. A
            // zero Amount2 gives 0 instead of dividing by zero.
            return Math.Round(Amount2 != 0 ? Amount1 / Amount2 * 100 : 0, 1);
        }

        /// <summary>
        /// Similar to left. Returns left portion of a value relative to another value found in the first value
        /// </summary>
        public string CalcLeft(string Value, string Value2)
        {
            // Uses the first occurrence: CalcLeft("key=value", "=") finds index 3 and returns
            // "key".
            int idx = Value.IndexOf(Value2);
            if (idx < 0)
                return string.Empty;
            return Left(Value, idx);
        }
        /// <summary>
        /// Similar to Right. Returns right portion of a value relative to another value found in the first value
        /// </summary>
        public string CalcRight(string Value, string Value2)
        {
            int idx = Value.IndexOf(Value2);
            if (idx < 0)
                return string.Empty;
            // Takes everything after the first occurrence: for "key=value" and "=", 9 - 3 - 1 = 5
            // characters, giving "value".
            return Right(Value, Value.Length - idx - Value2.Length);
        }

        public bool IsNull(object Value)
        {
            if (Value == null || Value == DBNull.Value)
                return true;
            return false;
        }

        public string FormatAddress(string Name, string Address, string Address2, string City, string County)
        {
            // Each non-empty part after Name goes on its own line after a CRLF, and empty parts
            // are skipped. A null part is not equal to the empty string, so it adds a CRLF with
            // nothing after it.
            return Name + (Address == string.Empty ? string.Empty : "\r\n" + Address) + (Address2 == string.Empty ? string.Empty : "\r\n" + Address2) + (City == string.Empty ? string.Empty : "\r\n" + City) + (County == string.Empty ? string.Empty : "\r\n" + County);
        }

        public object BlankToZero(string Value)
        {
            if (Value == string.Empty)
            {
                // An empty string becomes the integer 0, and any other text is returned unchanged
                // as a string.
                return 0;
            }
            return Value;
        }

        public double NotBlankZero(double Value)
        {
            return Value;
        }

        double _NegValue = 0;

        public double NegValue(double Value)
        {
            // Keeps a running total across calls and never resets it: 5 and then -2 return 5 and
            // then 3.
            _NegValue += Value;
            return _NegValue;
        }

        public double NegativeValuesFunc(double Value)
        {
            return (Value > 0) ? Value : 0;
        }

        public double AverageFunc(double Cost, double Quantity)
        {
            return (Quantity != 0) ? Cost / Quantity : 0;
        }

        public string CutOnlyFirstLetters(string Value)
        {
            // Needs at least two space-separated words, each long enough for Left, or it throws.
            // "John Smith" gives "JoSm", and CutOnlyFourLetters takes five and four characters, so
            // "Alexander Hamilton" gives "AlexaHami".
            var ary = Value.Split(' ');

            return Left(ary[0], 2) + Left(ary[1], 2);
        }

        public string CutOnlyFourLetters(string Value)
        {
            var ary = Value.Split(' ');

            return Left(ary[0], 5) + Left(ary[1], 4);
        }

        int _pageNo = 0;

        /// <summary>
        /// NewPage moves the base so that this page counts as 1. With NewPage at page 5 the base
        /// becomes 4, and page 7 without NewPage returns 3.
        /// </summary>
        public int GetPageNumber(bool NewPage, int PageNumber)
        {
            if (NewPage)
            {
                _pageNo = PageNumber - 1;
            }
            return (PageNumber - _pageNo);
        }

        /// <summary>
        /// Returns true without touching any counter.
        /// </summary>
        public bool ResetPageNumber()
        {            
            return true;
        }

        string _companyName = string.Empty;

        /// <summary>
        /// An empty name is ignored and keeps the previous value. The same holds for the page
        /// caption, report title and text page setters below.
        /// </summary>
        public bool SetCompanyName(string CompanyName)
        {
            if (CompanyName != string.Empty)
            {
                _companyName = CompanyName;
            }
            return true;
        }

        public string GetCompanyName()
        {
            return _companyName;
        }

        string _pageCaption = string.Empty;

        public bool SetPageCaption(string PageCaption)
        {
            if (PageCaption != string.Empty)
            {
                _pageCaption = PageCaption;
            }
            return true;
        }

        public string GetPageCaption()
        {
            return _pageCaption;
        }

        string _reportTitle = string.Empty;

        public bool SetReportTitle(string ReportTitle)
        {
            if (ReportTitle != string.Empty)
            {
                _reportTitle = ReportTitle;
            }
            return true;
        }

        public string GetReportTitle()
        {
            return _reportTitle;
        }

        /// <summary>
        /// Holds three pictures, so Group must be 1 to 3 or indexing throws. A null or DBNull value
        /// leaves the stored picture in place.
        /// </summary>
        object[] PictureOnGroup = new object[] { null, null, null };

        public bool SetPicture(object Value, int Group)
        {
            if ((Value != null) && Value != DBNull.Value)
                PictureOnGroup[Group - 1] = Value;
            return true;
        }

        public object GetPicture(int Group)
        {
            return PictureOnGroup[Group - 1];
        }

        string _textPage = string.Empty;

        public bool SetTextPage(string TextPage)
        {
            if (TextPage != string.Empty)
            {
                _textPage = TextPage;
            }
            return true;
        }

        public string GetTextPage()
        {
            return _textPage;
        }

        object _codeChanged;

        /// <summary>
        /// True when the value differs from the last one seen, which is then recorded. The first
        /// call with null returns false because the stored value also starts as null.
        /// </summary>
        public bool CodeChanged(object CodeGroup)
        {
            if (!Equals(CodeGroup, _codeChanged))
            {
                _codeChanged = CodeGroup;
                return true;
            }
            else
            {
                return false;
            }
        }

        public string GetCopyText(string CopyText)
        {
            return CopyText;
        }

        public string CalcIndicatorPct(double Value, double Sum)
        {
            // Formats the change relative to Value with a sign and one decimal in the invariant
            // culture: Value 50 and Sum 60 give "+20.0". A Value of 0 gives "+0.0".
            return ((Value == 0) ? 0 : (Sum - Value) / Value * 100).ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
        }

        public double CalcProfitAmount(double Amount_LCY, double CostAmount)
        {
            return (Amount_LCY - CostAmount);
        }

        public double CalcInvDisc(double SalesPrice, double UsagePrice)
        {
            // Value 90 and UsagePrice 100 give 90 / 10 = 9; a zero UsagePrice gives 100 / 10 = 10.
            return ((UsagePrice != 0) ? 100 * SalesPrice / UsagePrice : 100) / 10.0;
        }

        public double CalcCostPerUnit(double Value, double Value2, double Value3)
        {
            // Value2 is divided by Value3 only when Value3 is positive: 10, 20 and 4 give 15, and
            // 10, 20 and 0 give 30.
            if (Value3 > 0)
                Value2 = Value2 / Value3;
            return Value + Value2;
        }

        public double Rnd(int Seed)
        {
            // Seed is ignored. A new generator is seeded with the current millisecond (0 to 999),
            // so calls within the same millisecond return the same value in [0, 1).
            Random _random = new Random(System.DateTime.Now.Millisecond);
            return _random.NextDouble();
        }

        public double Rnd()
        {
            return Rnd(0);
        }

        int _pageNo2 = 0;

        object _lastGroup;
        int _lastGtPage = 0;

        /// <summary>
        /// The footer functions share their flags with HideOnce and HideNext, so whichever caller
        /// comes first uses up the one-shot result.
        /// </summary>
        public bool ShowFooter()
        {
            return HideOnce();
        }

        public bool HideFooter()
        {
            return HideNext();
        }

        public int NumOfPage(object Group)
        {
            // Group is ignored; each call returns the next count, starting at 1.
            return ++_pageNo2;
        }

        public bool IsShown(object Group)
        {
            // For a group seen again, the counter climbs and only its third repeat returns true.
            // The calls A, A, A, A give false, false, false, true, and a new group resets the
            // count.
            if (Equals(Group, _lastGroup))
            {
                _lastGtPage++;
                if (_lastGtPage <= 2)
                {
                    return false;
                }
                return true;
            }

            _lastGroup = Group;
            _lastGtPage = 0;
            return false;
        }

        string _lines = string.Empty;

        public string GetLines(int ExistLines)
        {
            // Appends digits rather than adding numbers: 3 and then 12 give "3" and then "312".
            _lines += ExistLines.ToString();
            return _lines;
        }

        public string ShowLines()
        {
            return _lines;
        }

        int _pageNo3 = 0;

        public int GetGroupPageNumber(bool NewPage, int PageNumber)
        {
            if (NewPage)
            {
                // Same arithmetic as GetPageNumber but on its own counter, shared with the string
                // overload.
                _pageNo3 = PageNumber - 1;
            }
            return (PageNumber - _pageNo3);
        }

        /// <summary>
        /// As the other overload, with PageCaption before the number. It shares _pageNo3 with it.
        /// </summary>
        public string GetGroupPageNumber(string PageCaption, bool NewPage, int PageNumber)
        {
            if (NewPage)
            {
                _pageNo3 = PageNumber - 1;
            }
            return PageCaption + (PageNumber - _pageNo3).ToString();
        }
        public bool IsNewPage()
        {
            return true;
        }

        object _group, _group2, _group3;

        public bool IsNewPage(object Group, object Group2)
        {
            // A change in Group resets both stored levels. A change only in Group2 updates that
            // level, so (A, 1) then (A, 2) returns true and then (A, 2) returns false. These
            // fields are shared with the three-argument overload.
            if (!Equals(Group, _group))
            {
                _group2 = Group2;
                _group = Group;
                return true;
            }
            else if (!Equals(Group2, _group2))
            {
                _group2 = Group2;
                return true;
            }
            return false;
        }

        public bool IsNewPage(object Group, object Group2, object Group3)
        {
            var rslt = false;
            // Checks from the outer level inward, and a change at one level also records the
            // levels below it.
            if (!Equals(Group, _group))
            {
                rslt = true;
                _group = Group;
                _group2 = Group2;
                _group3 = Group3;
            }
            else if (!Equals(Group2, _group2))
            {
                rslt = true;
                _group2 = Group2;
                _group3 = Group3;
            }
            else if (!Equals(Group3, _group3))
            {
                rslt = true;
                _group3 = Group3;
            }
            return rslt;
        }

        bool _dataItemPageBreak = true;
        public bool HideOnce()
        {
            // True only on the first call per instance, false afterwards.
            if (_dataItemPageBreak)
            {
                _dataItemPageBreak = false;
                return true;
            }
            return false;
        }

        bool _dataItemPageHide = false;
        public bool HideNext()
        {
            // The reverse of HideOnce: false on the first call, true afterwards. HideFooter and
            // HideRow use the same flag.
            if (!_dataItemPageHide)
            {
                _dataItemPageHide = true;
                return false;
            }
            return true;
        }

        public bool MustGroupFooterPrint(bool Value, bool Value2)
        {
            // Can return true at most once per instance, when Value is false and Value2 is true;
            // once that happens it returns false for good.
            if (!_dataItemLayoutPageFooterPrinted)
            {
                _dataItemLayoutPageFooterPrinted = (!Value && Value2);

                return _dataItemLayoutPageFooterPrinted;
            }
            return false;
        }

        bool _dataItemLayoutPageFooterPrinted = false;
        string _footerText = null;
        public string SetFooterText(string FooterText)
        {
            // Null and empty texts keep the previous footer. The null return adds nothing to the
            // expression output.
            if (FooterText != null && FooterText != string.Empty)
            {
                _footerText = FooterText;
            }
            return null;
        }

        public string GetPageFooter(int PageNumber, int TotalPages)
        {
            if (_footerText == null)
                return string.Empty;

            // The footer holds three parts separated by '±': a last-page text, an other-page text
            // and a format string. "End±More±Page {0} {1}" on page 2 of 3 gives "Page 2 More".
            // Fewer than three parts makes indexing throw.
            var ss = _footerText.Split('±');

            return string.Format(ss[2], PageNumber, (PageNumber == TotalPages) ? ss[0] : ss[1]);
        }

        bool _hideRow = true;
        public bool HideRow()
        {
            return HideNext();
        }

        object _hideRow2GroupEval = null;
        public bool HideRow2(object Group)
        {
            // The first call returns true without recording its group. So A, A, A gives true,
            // true, false, and any later change of group returns true again.
            if (_hideRow)
            {
                _hideRow = false;
                return true;

            }
            if (Equals(_hideRow2GroupEval, Group))
                return false;
            else
            {
                _hideRow2GroupEval = Group;
                return true;
            }
        }
        int _linesCounter = 0;
        int _linesCounter2 = 0;

        public bool LinesCounter(bool Value)
        {
            // Counts false values and passes the value through unchanged, so the call can stand in
            // a boolean expression.
            if (!Value)
                _linesCounter++;
            return Value;
        }
        public bool LinesCounter2(bool Value)
        {
            if (!Value)
                _linesCounter2++;
            return Value;
        }
        public int ShowAllLinesCounter()
        {
            // Reports the first counter if it has counted anything, otherwise the second.
            if (_linesCounter != 0) return _linesCounter; else return _linesCounter2;
        }

        public int ShowAllLinesCounter2()
        {
            return _linesCounter2;
        }

        int _tmpLinesCounter = 0;

        public int ShowNumberOfLinesPerOnePage(int AllLinesCounter, int P)
        {
            // Turns a cumulative count into a per-page count. Page 1 resets the base: P=1 with 5
            // gives 5, and then P=2 with 12 gives 7. A zero total after page 1 gives 0 instead of
            // a negative difference.
            if (P == 1)
                _tmpLinesCounter = 0;
            var x = AllLinesCounter - _tmpLinesCounter;
            _tmpLinesCounter = AllLinesCounter;
            if (P > 1 && _tmpLinesCounter == 0)
                x = 0;
            return x;
        }

        int _linesPerOnePage = 0;

        public int NumberOfLinesPerOnePage(bool Visible)
        {
            // Counts hidden lines cumulatively; nothing resets it.
            if (!Visible) _linesPerOnePage++;
            return _linesPerOnePage;
        }

        public int SumOfLinesPerOnePage()
        {
            return _linesPerOnePage;
        }

        public string FormatAmount(double Value)
        {
            // Positive values are rounded and wrapped in parentheses, so 1234.6 becomes (1235)
            // with grouping. Zero and negatives show the rounded absolute value without
            // parentheses.
            return !(Value > 0) ? Math.Round(-Value, 0).ToString("#,##0.") : "(" + Math.Round(Value, 0).ToString("#,##0.") + ")";
        }

        Report report;
    }
}
